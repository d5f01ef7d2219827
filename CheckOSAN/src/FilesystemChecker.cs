using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace CheckOSAN
{
    /// <summary>
    /// Compares the media folders on disk with the database clip list. Each run either scans and
    /// writes a report, or deletes the folders that an earlier scan listed.
    /// </summary>
    class FilesystemChecker
    {
        static string fsCheckLogName = "FsErrorReport.log";
        // The separator follows the platform, so the report is found where it was written.
        static string logFolderPath = @"C:\logs".Replace('\\', Path.DirectorySeparatorChar);

        bool _verbose;

        public FilesystemChecker(bool verbose)
        {
            _verbose = verbose;
        }

        /// <summary>
        /// Returns the path to the log file.
        /// </summary>
        public string LogFilePath
        {
            get
            {
                return Path.Combine(logFolderPath, fsCheckLogName);
            }
        }

        /// <summary>
        /// Run the file system check.
        /// </summary>
        public void Run(bool nonInteractiveMode, bool reportValidMovies)
        {
            try
            {
                //If the log already exists & we want to delete, print delete style output
                Print("Beginning filesystem check at {0}.", DateTime.Now);
                // The report from the previous scan switches this run to deletion, which then
                // removes it.
                if (File.Exists(LogFilePath))
                {
                    PerformDeletion(nonInteractiveMode);
                }
                else
                {
                    PerformNewScan(reportValidMovies);
                }
                Print("Filesystem check completed at {0}.", DateTime.Now);
            }
            catch (Exception e)
            {
                // Both lines are logged before rethrowing, so the log keeps the failure whatever
                // the caller does next.
                Print("*** An exception occured during the file system check: {0}", e.Message);
                Print("*** Stack trace: {0}", e.StackTrace);
                throw e;
            }
        }
        
        private void PerformNewScan(bool reportValidMovies)
        {
            Print("{0} not found, performing new scan.", fsCheckLogName);

            // Delay load the lists if they're not already loaded
            ClipManager db = ClipManager.Instance;
            // Modified starts true and is set again after any deletion, so the lists are rebuilt
            // then. Otherwise lists loaded by an earlier check in the same process are reused.
            if (db.Modified)
                db.Init();

            // Create file that contains stats about valid movies
            TextWriter validWriter = null;
            if (reportValidMovies)
            {
                // Written to the current working directory, not under C:\logs with the report.
                validWriter = File.CreateText("FSValidFiles.log");
                validWriter.WriteLine("FileName\tCreationDate\tLastWriteDate\tSizeInKBytes");
            }

            // Scan file system for orphaned directories
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            List<Clip> orphanedDirs = new List<Clip>();
            foreach (Clip fsClip in db.ClipListFromFilesystem)
            {
                if (_verbose)
                    Print("Checking for clip '{0}' in bin '{1}'", fsClip.ClipName, fsClip.BinName);
                // Bin and clip names match case-insensitively. Each folder is compared against the
                // whole database list, so the cost grows with folders times entries.
                if (!IsClipInList(fsClip.ClipName, fsClip.BinName, db.ClipListFromDatabase))
                {
                    //Clip does not exist in the Database, but exists in the Filesystem?!

                    //Add to our list of directories to be removed
                    orphanedDirs.Add(fsClip);

                    //Notify about the orphaned input
                    Print("*** DB entry not found for {0}/{1}", fsClip.BinName, fsClip.ClipName);
                }
                else if (reportValidMovies)
                {
                    // Rebuilds the folder from the names the scan split out. For example, bin
                    // "news/local" and clip "a" give MediaRoot\news\local\a.cmf.
                    string path = $@"{ClipManager.MediaRoot}\{fsClip.BinName.Replace('/', '\\')}\{fsClip.ClipName}.cmf";
                    long clipSizeBytes = CalculateDiskUsage(path);
                    // For example, 1536 bytes gives 1.50 KB.
                    float clipSizeKBytes = clipSizeBytes / 1024f;

                    validWriter.WriteLine($"{path}\t{Directory.GetCreationTime(path)}\t" +
                        $"{Directory.GetLastWriteTime(path)}\t{clipSizeKBytes:f2}");
                }
            }
            stopwatch.Stop();

            // Handle orphaned files
            if (validWriter != null)
                validWriter.Close();

            Print("{0} orphaned media directories found [elapsed time {1}ms]", orphanedDirs.Count(), stopwatch.ElapsedMilliseconds);
            long deletedBytes = 0;
            // Overwrites any earlier report. The first column must be the full folder path,
            // because PerformDeletion deletes exactly that path. The report is written only once
            // every row is known, so a failed scan leaves no report for the next run to delete.
            TextWriter orphanedFilesWriter = new StringWriter();
            orphanedFilesWriter.WriteLine("FileName\tCreationDate\tLastWriteDate\tSizeInKBytes");
            foreach (Clip orphanedClip in orphanedDirs)
            {
                string path = $@"{ClipManager.MediaRoot}\{orphanedClip.BinName.Replace('/', '\\')}\{orphanedClip.ClipName}.cmf";

                long clip = CalculateDiskUsage(path);
                deletedBytes += clip;
                float clipSizeKBytes = clip / 1024f;

                //Write file to log in format FILE"\t"CREATION_DATE"\t"LAST_MODIFIED_DATE"\t"SIZE_KILOBYTES
                orphanedFilesWriter.WriteLine($"{path}\t{Directory.GetCreationTime(path)}\t" +
                    $"{Directory.GetLastWriteTime(path)}\t{clipSizeKBytes:f2}");
            }
            File.WriteAllText(LogFilePath, orphanedFilesWriter.ToString());
            Print("Results saved to {0}", LogFilePath);

            // For example, 3,145,728 bytes gives 3.00 MB.
            float deletedMB = deletedBytes / (1024f * 1024f);
            Print("Estimated disk usage of orphaned media: {0:f2} MB", deletedMB);

        }

        /// <summary>
        /// Calculates the disk usage of a directory.
        /// </summary>
        /// <param name="dirPath">The directory to be profiled.</param>
        /// <returns>Size of directory in bytes.</returns>
        private long CalculateDiskUsage(string dirPath)
        {
            long size = 0;
            // Only files directly in the folder are counted; subfolders add nothing. A missing
            // folder throws.
            foreach (string filePath in Directory.GetFiles(dirPath))
            {
                FileInfo fi = new FileInfo(filePath);
                size += fi.Length;
            }
            return size;
        }

        /// <summary>
        /// Determines if a clip in the movie's folder system exists in the movie database.
        /// </summary>
        /// <param name="clipName">Clip name.</param>
        /// <param name="binName">Folder path (relative to movie's root folder).</param>
        /// <param name="clipList">List of clips in movie database.</param>
        /// <returns>True if movie exists in database, otherwise false.</returns>
        private bool IsClipInList(string clipName, string binName, List<Clip> clipList)
        {
            bool found = false;
            foreach (Clip c in clipList)
            {
                if (String.Equals(c.BinName, binName, StringComparison.InvariantCultureIgnoreCase) &&
                    String.Equals(c.ClipName, clipName, StringComparison.InvariantCultureIgnoreCase))
                {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Performs a deletion of the orphaned folders found.
        /// </summary>
        /// <param name="nonInteractiveMode">If true, doesn't prompt for each file to be deleted.</param>
        private void PerformDeletion(bool nonInteractiveMode)
        {
            Print($"Reading list of orphaned directories from {fsCheckLogName}");
            TextReader reader = File.OpenText(LogFilePath);
            // Skips the header row written by the scan.
            reader.ReadLine();
            string fileLine = "";
            int filesToDelete = 0;
            int deletedFiles = 0;

            do
            {
                fileLine = reader.ReadLine();
                if (fileLine != null)
                {
                    // The greedy group keeps everything before the last three tab-separated
                    // fields, which is the folder path column.
                    Match match = Regex.Match(fileLine, @"(.*)\t.*\t.*\t.*");
                    string extractedFilePath = match.Groups[1].Value;

                    filesToDelete++;

                    bool delete = false;
                    if (!nonInteractiveMode)
                    {
                        Console.Write($"Proceed with deletion of {extractedFilePath} (Y/N)? ");
                        ConsoleKeyInfo confirmKeyInfo = Console.ReadKey();
                        Console.WriteLine();

                        if (confirmKeyInfo.Key == ConsoleKey.Y)
                            delete = true;
                    }

                    if (nonInteractiveMode || delete)
                    {
                        // A folder already gone is reported but not counted as deleted.
                        if (Directory.Exists(extractedFilePath))
                        {
                            Print("  Deleting '{0}'", extractedFilePath);
                            try
                            {
                                Directory.Delete(extractedFilePath, true);
                                // Counted only when the recursive delete of the whole .cmf folder
                                // succeeds.
                                deletedFiles++;
                            }
                            catch (Exception e)
                            {
                                Print("*** Unable to delete '{0}': {1}", extractedFilePath, e.Message);
                            }
                        }
                        else
                        {
                            Print("  Directory not found: '{0}'", extractedFilePath);
                        }
                    }
                }
            } while (fileLine != null);
            reader.Close();
            // The report is used up: the next run scans again.
            File.Delete(LogFilePath);
            // The folders on disk have changed, so the next scan must reload both lists.
            ClipManager.Instance.Modified = true;

            Print("Finished processing {0}, deleted {1} files out of {2}.", fsCheckLogName, deletedFiles, filesToDelete);
        }

        private void Print(string text, params object[] args)
        {
            Logger.Instance.Print(text, args);
        }
    }
}
