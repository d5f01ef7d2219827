using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Linq;
using System.Text.RegularExpressions;

namespace CheckOSAN
{
    /// <summary>
    /// Checks each database clip for its media folder and for every file its XML lists. A later run
    /// deletes the reported entries and their folders.
    /// </summary>
    class DatabaseChecker
    {
        bool _verbose;

        //Log file names and paths
        static string DbCheckLogName = "DBErrorReport.log";
        // The separator follows the platform, so the report is found where it was written.
        static string logFolderPath = @"C:\logs".Replace('\\', Path.DirectorySeparatorChar);

        public DatabaseChecker(bool verbose)
        {
            _verbose = verbose;
        }

        /// <summary>
        /// Gets the path to the log file.
        /// </summary>
        public string LogFilePath
        {
            get
            {
                return Path.Combine(logFolderPath, DbCheckLogName);
            }
        }

        /// <summary>
        /// Runs the check.
        /// </summary>
        /// <param name="nonInteractiveMode">Indicates if the tool should run in a fully automated (non-interactive) mode</param>
        public void Run(bool nonInteractiveMode)
        {
            try
            {
                Print("");
                Print("Beginning database check at {0}.", DateTime.Now);

                //If the log already exists & we want to delete, print delete style output
                if (File.Exists(LogFilePath))
                {
                    // The report from the previous scan switches this run to deletion, which then
                    // removes it.
                    PerformDeletion(nonInteractiveMode);
                }
                else
                {
                    PerformNewScan();
                }
                
                Print("Database check completed at {0}.", DateTime.Now);
            }
            catch (Exception e)
            {
                Print("*** An exception occured during the database check: {0}", e.Message);
                Print("*** Stack trace: {0}", e.StackTrace);
                throw e;
            }
        }

        /// <summary>
        /// Performs a new scan of the Advantage database and filesystem.
        /// </summary>
        public void PerformNewScan()
        {
            Print("{0} not found, beginning new scan.", DbCheckLogName);

            // Delay load the lists if they're not already loaded
            if (ClipManager.Instance.Modified)
                ClipManager.Instance.Init();

            //Read in the database into memory & perform a check
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            List<Clip> orphanedMoviesList = new List<Clip>();
            // An entry is reported when its folder is missing or when CheckXmlFile fails. Either
            // way the database entry and its folder are deleted later.
            foreach (Clip dbClip in ClipManager.Instance.ClipListFromDatabase)
            {
                string fsPath = $@"{ClipManager.MediaRoot}\{dbClip.BinName.Replace('/', '\\')}\{dbClip.ClipName}.cmf";
                if (!Directory.Exists(fsPath))
                {
                    //Directory for clip does not exist
                    Print("*** Missing media directory: {0}", fsPath);
                    orphanedMoviesList.Add(dbClip);
                }
                else if (!CheckXmlFile(fsPath + @"\" + dbClip.ClipName + ".xml"))
                {
                    //Invalid, file is missing or corrupt
                    orphanedMoviesList.Add(dbClip);
                }
            }
            stopwatch.Stop();

            //Log all movie paths to file
            Print("{0} orphaned database entries found [elapsed time {1}ms].", orphanedMoviesList.Count, stopwatch.ElapsedMilliseconds);
            TextWriter logWriter = File.CreateText(LogFilePath);
            // Each row is "bin/clip<TAB>Id". PerformDeletion splits rows with a regex that depends
            // on this layout.
            logWriter.WriteLine("MovieName\tMovieId");
            foreach (Clip dbClip in orphanedMoviesList)
            {
                logWriter.WriteLine("{0}/{1}\t{2}", dbClip.BinName, dbClip.ClipName, dbClip.Id);
            }
            logWriter.Close();
            Print("Results saved to {0}", LogFilePath);
        }

        /// <summary>
        /// Checks a movie's XML file for all referenced files to ensure they exist in the movie directory.
        /// </summary>
        /// <param name="xmlFileName">Path to a movie's XML file.</param>
        /// <returns>True if everything was found, otherwise false.</returns>
        private bool CheckXmlFile(string xmlFileName)
        {
            if (_verbose)
                Print("Checking movie XML: {0}", xmlFileName);

            //Get the path to the movie directory
            string moviePath = Path.GetDirectoryName(xmlFileName);

            //Check to make sure the XML file exists
            if (!File.Exists(xmlFileName))
            {
                Print("*** Missing XML file for movie '{0}'", moviePath);
                return false;
            }
            
            //Read in the XML into an XML doc for easier parsing,
            //then check all file references to verify their existence
            bool success = true;
            // Read sharing lets the XML be read while another process holds it open for writing.
            FileStream fs = File.Open(xmlFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            TextReader reader = new StreamReader(fs);
            string xml = reader.ReadToEnd();
            reader.Close();
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while parsing.
            xmlDoc.XmlResolver = null;
            try
            {
                // An unparsable file fails the check, so the clip is reported.
                xmlDoc.LoadXml(xml);
            }
            catch
            {
                Print("*** Invalid XML file for movie '{0}'", moviePath);
                return false;
            }

            XmlNamespaceManager xnm = new XmlNamespaceManager(xmlDoc.NameTable);
            xnm.AddNamespace("x", "PdrDB__1.0");

            // A root element named Asset marks the version 8 layout. Anything else is read as
            // version 7, with namespaced MediaSegment nodes.
            bool ver8 = xmlDoc.SelectNodes("/Asset").Count > 0;
            if (_verbose)
                Print(" - Movie XML is version {0}", (ver8 ? "8" : "7"));

            XmlNodeList nodeList;
            if (ver8)
            {
                nodeList = xmlDoc.SelectNodes("//HiResFormat/MediaFile");
            }
            else
            {
                nodeList = xmlDoc.SelectNodes("//x:MediaSegment", xnm);
            }

            foreach (XmlNode node in nodeList)
            {
                string filename = null;
                string masterId = null;

                // A segment that names no file (a timecode track) has nothing to check.
                if (node.Attributes["FileName"] == null)
                    continue;

                if (ver8)
                {
                    filename = node.Attributes["FileName"].Value;
                    masterId = node.Attributes["MasterId"] == null ? null : node.Attributes["MasterId"].Value;
                }
                else
                {
                    filename = node.Attributes["FileName"].Value;
                    // Version 7 refers to another movie's media as "masterId/file". For example,
                    // "abc/f1.dat" gives master "abc" and file "f1.dat".
                    if (filename.Contains('/'))
                    {
                        string[] parts = filename.Split('/');
                        masterId = parts[0];
                        filename = parts[1];
                    }
                }

                if (_verbose)
                    Print(" - MediaFile: filename={0}, masterId={1}", filename, masterId);


                // A master id means the media lives in another movie's folder, which is found
                // through the database list.
                if (masterId != null)
                {
                    //External reference, look through list of movies to verify its existence
                    string sourceMoviePath = null;
                    if (!LookupMoviePath(masterId, out sourceMoviePath))
                    {
                        Print("*** Movie '{0}' referenced by movie '{1}' is missing.", masterId, moviePath);
                        // Failures set the result but the loop goes on, so every missing file in
                        // the movie is reported.
                        success = false;
                    }
                    else
                    {
                        //Found the movie, now check if the file is in the corresponding directory
                        string filePath = $@"{sourceMoviePath}\{filename}";
                        if (_verbose)
                            Print("  - Verifying presence of '{0}'", filePath);
                        if (!File.Exists(filePath))
                        {
                            Print("*** File '{0}' (in movie {1}) referenced by movie '{2}' is missing.", filePath, masterId, moviePath);
                            success = false;
                        }

                        // The index name swaps dots for underscores and adds .idx, so "f1.dat"
                        // gives "f1_dat.idx".
                        string indexFilePath = $@"{sourceMoviePath}\{filename.Replace('.', '_')}.idx";
                        if (!File.Exists(indexFilePath))
                        {
                            Print("*** Index file '{0}' (in movie {1}) referenced by movie '{2}' is missing.", indexFilePath, masterId, moviePath);
                            success = false;
                        }
                    }
                }
                else
                {
                    //Internal reference, check to see if the file is in the local folder
                    if (_verbose)
                        Print(" - Verifying presence of '{0}'", filename);
                    if (!File.Exists(moviePath + @"\" + filename))
                    {
                        Print("*** File '{0}' referenced by movie '{1}' is missing.", filename, moviePath);
                        success = false;
                    }

                    if (!File.Exists(moviePath + @"\" + filename.Replace('.', '_') + ".idx"))
                    {
                        Print("*** Index file for '{0}' referenced by movie '{1}' is missing.", filename, moviePath);
                        success = false;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Loops through the ClipsFromDatabase list, and returns the movie path for the id provided. Return value
        /// indicates if the movie was found.
        /// </summary>
        /// <param name="movieId">Id reference to search for.</param>
        /// <returns>Path to referenced movie.</returns>
        private bool LookupMoviePath(string movieId, out string moviePath)
        {
            moviePath = null;
            bool found = false;
            foreach (Clip clip in ClipManager.Instance.ClipListFromDatabase)
            {
                // Ids match exactly and case-sensitively, and the first match wins.
                if (clip.Id == movieId)
                {
                    moviePath = $@"{ClipManager.MediaRoot}\{clip.BinName.Replace("/", @"\")}\{clip.ClipName}.cmf";
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Offers the user the option to delete entries from the database based on an existing scan report.
        /// </summary>
        /// <param name="nonInteractiveMode">If true, doesn't prompt for each file to be deleted.</param>
        private void PerformDeletion(bool nonInteractiveMode)
        {
            Print("Reading list of orphaned movies from {0}.", DbCheckLogName);
            TextReader reader = File.OpenText(LogFilePath);
            reader.ReadLine(); //Get past header line
            string movieLine = "";
            int moviesToDelete = 0;
            int deletedMovies = 0;
            do
            {
                movieLine = reader.ReadLine();
                if (movieLine != null)
                {
                    // The greedy first group takes all bins, up to the last slash before the tab.
                    // For example, "news/local/a\t42" gives bin "news/local", name "a" and id
                    // "42".
                    Match match = Regex.Match(movieLine, @"(.*)/(.*)\t(.*)");
                    string extractedBin = match.Groups[1].Value;
                    string extractedName = match.Groups[2].Value;
                    string extractedId = match.Groups[3].Value;
                    string clipPath = $"{extractedBin}/{extractedName}";

                    moviesToDelete++;

                    bool delete = false;
                    if (!nonInteractiveMode)
                    {
                        Console.Write($"Proceed with deletion of {clipPath} ({extractedId}) (Y/N)? ");
                        ConsoleKeyInfo confirmKeyInfo = Console.ReadKey();
                        Console.WriteLine();
                        if (confirmKeyInfo.Key == ConsoleKey.Y)
                            delete = true;
                    }

                    if (nonInteractiveMode || delete)
                    {
                        Print("   Deleting ID {0} from database", extractedId);
                        // The folder is removed only after the database delete succeeds. The count
                        // reflects database deletions even when the folder delete then fails.
                        if (ClipManager.Instance.DeleteClipFromDatabase(clipPath))
                        {
                            deletedMovies++;
                            string dir = $@"{ClipManager.MediaRoot}\{clipPath.Replace('/', '\\')}.cmf";
                            if (Directory.Exists(dir))
                            {
                                Print("   Deleting '{0}' from filesystem", dir);
                                try
                                {
                                    Directory.Delete(dir, true);
                                }
                                catch (Exception e)
                                {
                                    Print("*** Unable to delete '{0}': {1}", dir, e.Message);
                                }
                            }
                        }
                    }
                }
            } while (movieLine != null);
            reader.Close();
            // The report is used up: the next run scans again.
            File.Delete(LogFilePath);
            // Entries and folders have changed, so the next scan must reload both lists.
            ClipManager.Instance.Modified = true;

            Print("Finished processing {0}, deleted {1} movies out of {2}.", DbCheckLogName, deletedMovies, moviesToDelete);
        }

        private void Print(string text, params object[] args)
        {
            Logger.Instance.Print(text, args);
        }
    }
}
