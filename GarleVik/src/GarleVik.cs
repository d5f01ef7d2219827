/*
 * Watches a source folder for EDL files and, for each new one, imports the .mpg media it lists
 * through a transfer queue into a temporary bin, builds one movie XML from those clips and creates
 * it as an asset in the destination bin. The constructor reads registry settings, seeds a
 * creation-time watermark from the folder, sets up the log, media manager and transfer queue, and
 * then starts a background polling thread. Each poll runs FindNewFiles, which compares creation
 * times with the watermark and starts one thread per new file. That thread waits in ImportFile
 * until the file can be opened, then runs DoImportFile under a lock on the instance, so imports
 * run one at a time. DoImportFile moves the EDL and its media into a per-file folder, transfers
 * each media file, builds the movie XML from the clips' own XML, moves the media files into the
 * movie directory, and deletes the temporary clips and source files.
 */
#region Using directives

using System;
using System.IO;
using System.Xml;
using System.Threading;
using System.Collections;
using IxmeZo.Mseries.AppServer;
using IxmeZo.Mseries.AppServerLog;
using IxmeZo.Mseries.MediaMgr;
using IxmeZo.Mseries.Editor;
using IxmeZo.Mseries.TransferQueue;
using Microsoft.Win32;
using Interop.LicenseServer;
using IxmeZo.Mseries.Security;

#endregion using directives

namespace GarleVik
{
    #region GarleVik

    /// <summary>
    /// This class represents the K2 Media Server Service that imports
    /// Melletor media.
    /// </summary>
    public class GarleVik
    {
        /// <summary>
        /// Registry key read by the constructor for SrcBin, DstBin, DelInterval and PollInterval.
        /// </summary>
        private const string asRegistryPath = "HKEY_LOCAL_MACHINE\\Software\\IxmeZo Group\\MelletorBin";
        /// <summary>
        /// Used as the event-log source when no app-server log exists, and as the name passed to
        /// CreateLog and CreateMediaMgr.
        /// </summary>
        private const string svName = "MelletorBinService";
        /// <summary>
        /// Feature name passed to the license lookup in IsLicensed; the constructor refuses to run
        /// when it finds no license.
        /// </summary>
        private const string M2LIC_MELLETOR_SERVICE = "K2-MelletorService";
        private const string DEFAULT_ADMIN_USER = "movie";
        private const string PWD = "<password>";
        private const string DOMAIN = ".";

        /// <summary>
        /// Folder polled for .edl files; media entries named in an EDL must resolve to a path
        /// inside it.
        /// </summary>
        private string m_sourceBin;
        /// <summary>
        /// Destination bin written as "dataset\group". Every split of it takes the text before the
        /// first backslash as the dataset and the rest as the group, so it must contain at least
        /// one backslash.
        /// </summary>
        private string m_destBin;
        /// <summary>
        /// Age after which older .edl files are purged, in seconds once the constructor has
        /// converted it from days.
        /// </summary>
        private int m_fileDelIntvl;
        /// <summary>
        /// Sleep between polls, in milliseconds once the constructor has converted it from seconds.
        /// </summary>
        private int m_newFileIntvl;
        /// <summary>
        /// May be null; LogMessage and LogMessageAndThrowException then write to the Windows event
        /// log instead.
        /// </summary>
        private IAppServerLog m_logger;
        private IXfrQueue m_iXfrQueue;
        private IMediaMgr m_iMediaMgr;
        /// <summary>
        /// Watermark: the creation time of the newest .edl seen. FindNewFiles treats files newer
        /// than it as new, and files equal to it as new only if they are not already recorded.
        /// </summary>
        private DateTime m_lastCreateTime;
        /// <summary>
        /// Full path of the file that set the watermark, so a later pass does not import it again
        /// at the same creation time.
        /// </summary>
        private string m_lastCreateFile;
        /// <summary>
        /// Other .edl paths that share the watermark time and were already handled. FindNewFiles
        /// empties it at the start of each pass and refills it for the new watermark.
        /// </summary>
        private ArrayList m_doneFiles;
        /// <summary>
        /// Set by StopImportMonitor; read by the polling loop and by the wait loop in each
        /// ImportFile thread.
        /// </summary>
        private bool m_stopImportMonitorFlag = false;

        /// <summary>
        /// Token returned by UserCredentials.GetUserToken in the constructor.
        /// </summary>
        private int m_hUserToken = 0;

        #region Public methods

        /// <summary>
        /// Standard constructor for obtaining information about media MPG files
        /// </summary>
        public GarleVik(IAppServer iappServer, IXfrQueue iXfrQueue)
        {
            // Set default value
            this.m_logger = null;
            // The steps below run in this order before the polling thread starts. Any failure
            // throws out of the constructor, so an unlicensed or misconfigured instance never
            // starts a thread. Messages logged before SetAppServerLog go to the event log because
            // m_logger is still null.
            this.m_iXfrQueue = null;
            this.m_iMediaMgr = null;

            // check if the melletor option is licensed
            if(IsLicensed() == false)
            {
                throw new Exception("MelletorBin Service is not licensed");
            }

            // Registry.GetValue returns its third argument when the value is absent. A missing
            // SrcBin therefore yields the literal "SrcBin", a relative folder, and only an
            // explicitly empty value fails this check.
            this.m_sourceBin = (string)Registry.GetValue(asRegistryPath, "SrcBin", "SrcBin");
            if (this.m_sourceBin == String.Empty)
            {
                throw new Exception("MelletorBin Service is not configured correctly. Missing 'SrcBin'");
            }

            // Here the default is empty, so a missing DstBin and an empty one both fail the check.
            this.m_destBin = (string)Registry.GetValue(asRegistryPath, "DstBin", String.Empty);
            if (this.m_destBin == String.Empty)
            {
                throw new Exception("MelletorBin Service is not configured correctly. Missing 'DstBin'");
            }

            this.m_fileDelIntvl = Convert.ToInt32(Registry.GetValue(asRegistryPath, "DelInterval", 0));
            if (this.m_fileDelIntvl == 0)
            {
                throw new Exception("MelletorBin Service is not configured correctly. Missing 'DelInterval'");
            }
            // Days to seconds, e.g. 7 becomes 604800; FindNewFiles adds this to a file's creation
            // time with AddSeconds.
            this.m_fileDelIntvl = this.m_fileDelIntvl * (60 * 60 * 24);

            this.m_newFileIntvl = Convert.ToInt32(Registry.GetValue(asRegistryPath, "PollInterval", 0));
            if (this.m_newFileIntvl == 0)
            {
                throw new Exception("MelletorBin Service is not configured correctly. Missing 'PollInterval'");
            }
            // Seconds to milliseconds for Thread.Sleep, e.g. 30 becomes 30000.
            this.m_newFileIntvl = this.m_newFileIntvl * 1000;

            try
            {
                // Create the source directory if it doesn't exist
                if (Directory.Exists(this.m_sourceBin) == false)
                {
                    // Only the source folder is created here; the destination bins are prepared in
                    // SetMediaManager.
                    Directory.CreateDirectory(this.m_sourceBin);
                }
            }
            catch (System.Exception ex)
            {
                string msg = System.String.Format("Prepare MelletorBin Directories Failed. Ex: {0}", ex.Message);
                // LogMessageAndThrowException logs and then throws, which makes the constructor
                // fail.
                LogMessageAndThrowException(msg);
            }

            this.m_stopImportMonitorFlag = false;

            // These must be reset before GetLastCreatedFileInfo runs, because it compares against
            // m_lastCreateTime and adds ties to m_doneFiles.
            this.m_doneFiles = new ArrayList();
            this.m_lastCreateTime = DateTime.MinValue;
            this.m_lastCreateFile = String.Empty;

            // obtain initial data about files to be process
            try
            {
                // Seeds the watermark from the files already present, so .edl files that exist at
                // start-up are treated as handled and are not imported.
                GetLastCreatedFileInfo();
            }
            catch (System.Exception ex)
            {
                LogMessageAndThrowException(String.Format("GetLastCreateFileInfo throws exception. MelletorBin service failed to start. Exception: {0}", ex.Message));
            }

			try
            {
                UserCredentials user = new UserCredentials(DEFAULT_ADMIN_USER, PWD, DOMAIN, false);
                m_hUserToken = user.GetUserToken();
            }
            catch (System.Exception ex)
            {
                string msg = String.Format("Setting UserCredentials failed. Ex: {0}", ex.Message);
                LogMessageAndThrowException(msg);
            }

            // Setup the system app server log
            this.SetAppServerLog(iappServer);

            // Setup the system media mananger
            this.SetMediaManager(iappServer);

            // Setup the system transfer queue
            this.SetTransferQueue(iXfrQueue);

            // create the FileImportWatcher thread
            try
            {
                // The thread is a background thread, so it does not keep the process alive. It is
                // started only after the transfer queue has been set, because the loop does
                // nothing while m_iXfrQueue is null.
                Thread fileImportWatchThread = new Thread(new ThreadStart(this.ImportMonitor));
                fileImportWatchThread.IsBackground = true;
                fileImportWatchThread.Start();
            }
            catch (System.Exception exCreateThread)
            {
                string msg = String.Format("Creating and starting new thread for ImportMonitor failed. Ex: {0}", exCreateThread.Message);
                LogMessageAndThrowException(msg);
            }
        }

        public void StopImportMonitor()
        {
            // Only raises the flag. The monitor loop notices it after its current sleep, and
            // ImportFile threads stop waiting, but an import already inside DoImportFile runs to
            // the end.
            this.m_stopImportMonitorFlag = true;
        }

        #endregion Public methods

        private void ImportMonitor()
        {
            try
            {
                int failedCount = 0;
                while (m_stopImportMonitorFlag == false)
                {
                    // Polling for new EDL files
                    Thread.Sleep(this.m_newFileIntvl);

                    // While no transfer queue is set, each poll does nothing and no files are
                    // scanned.
                    if (this.m_iXfrQueue == null)
                    {
                        if (failedCount == 10)
                        {
                            LogMessage(EntryPtMsgType.MsgAlarm, "XfrQueue is not initialized. MelletorBin Service failed.");
                            this.StopImportMonitor();
                        }
                    }
                    else
                    {
                        // Transfer queue has been initialized.
                        try
                        {
                            // An exception from one scan is logged as a diagnostic and the loop
                            // goes on with the next poll, so a single bad file does not stop
                            // monitoring.
                            this.FindNewFiles();
                        }
                        catch (System.Exception ex)
                        {
                            string msg = string.Format("FindNewFiles throws exception. Ex: {0}", ex.Message);
                            LogMessage(EntryPtMsgType.MsgDiagnostic, msg);
                        }
                    }
                }
            }
            catch (Exception exImportMonitor)
            {
                // Only exceptions that escape the loop itself land here; the thread then ends and
                // polling stops for good.
                LogMessage(EntryPtMsgType.MsgAlarm, String.Format("FileImportWatcher has stopped unexpectedly. No more files will be imported. Ex: {0}", exImportMonitor.Message));
            }

        }

        public void FindNewFiles()
        {
            // The tie list is copied and emptied, then rebuilt for the new watermark during this
            // pass. Example: with the watermark at 10:00 set by A.edl and B.edl recorded as a tie,
            // a file created at 10:05 is imported, C.edl at 10:00 is imported because it is
            // neither A nor B, and A and B are skipped.
            int lastCreatedCount = this.m_doneFiles.Count;
            // Stays null when the previous pass recorded no ties.
            string[] lastCreatedFileNames = null;

            DateTime lastCreatedFileTime = this.m_lastCreateTime;
            string lastCreatedFileFullName = this.m_lastCreateFile;

            if (lastCreatedCount > 0)
            {
                lastCreatedFileNames = new string[lastCreatedCount];
                this.m_doneFiles.CopyTo(lastCreatedFileNames);
                this.m_doneFiles.Clear();
            }

            // The time is taken before the listing, so that a file created while the folder is
            // scanned is newer than the time stored below.
            DateTime listTime = DateTime.Now;
            // GetFiles lists only the top level of the folder, so the per-file work folders that
            // DoImportFile creates inside it are not rescanned.
            string[] filesInFolder = Directory.GetFiles(this.m_sourceBin);

            bool startNewThread = false;
            foreach (string fileInFolderName in filesInFolder)
            {
                FileInfo fileInFolder = new FileInfo(fileInFolderName);
                // The extension comparison is exact and case-sensitive, so only lowercase ".edl"
                // files are considered.
                if (fileInFolder.Extension != ".edl") continue;

                // Compared with the watermark as it stood when this pass began, held in
                // lastCreatedFileTime, not with the field updated below.
                if (fileInFolder.CreationTime > lastCreatedFileTime)
                {

                    // Found a new time-stamped file
                    if (fileInFolder.CreationTime > this.m_lastCreateTime)
                    {
                        this.m_lastCreateTime = fileInFolder.CreationTime;
                        this.m_lastCreateFile = fileInFolderName;
                    }
                    else if (fileInFolder.CreationTime == this.m_lastCreateTime)
                    {
                        this.m_doneFiles.Add(fileInFolderName);
                    }
                    startNewThread = true;

                    // now that we know the file is completely downloaded
                    // start within a thread
                    Thread newFileThread = new Thread(new ParameterizedThreadStart(this.ImportFile));
                    newFileThread.IsBackground = true;
                    // Each file gets its own background thread. ImportFile waits for the copy to
                    // complete and DoImportFile takes a lock, so the actual imports still run one
                    // after another.
                    newFileThread.Start(fileInFolderName);
                    LogMessage(EntryPtMsgType.MsgInformational, "Found new file " + fileInFolderName);
                }
                else if (fileInFolder.CreationTime == lastCreatedFileTime)
                {
                    // Found a file with the same date-time stamp
                    // Check to see if the file was already imported, if not import the file 
                    bool isThisFileImported = false;
                    // At exactly the old watermark time, the file that set it and the recorded
                    // ties were handled in an earlier pass; any other file with that same time
                    // counts as new.
                    if (fileInFolderName == lastCreatedFileFullName)
                    {
                        isThisFileImported = true;
                    }
                    else
                    {
                        for (int i = 0; i < lastCreatedFileNames.Length; i++)
                        {
                            if (lastCreatedFileNames[i] == fileInFolderName)
                            {
                                isThisFileImported = true;
                                break;
                            }
                        }
                    }

                    if (isThisFileImported == false)
                    {
                        startNewThread = true;

                        // now that we know the file is completely downloaded
                        // start within a thread
                        Thread newFileThread = new Thread(new ParameterizedThreadStart(this.ImportFile));
                        newFileThread.IsBackground = true;
                        newFileThread.Start(fileInFolderName);
                        LogMessage(EntryPtMsgType.MsgInformational, "Found new file " + fileInFolderName);
                    }
                }
                else if ((fileInFolder.CreationTime.AddSeconds(this.m_fileDelIntvl) < System.DateTime.Now) &&
                    !fileInFolder.IsReadOnly)
                {
                    // This file is older than the configured acceptable window. Purge it
                    try
                    {
                        File.Delete(fileInFolderName);
                        LogMessage(EntryPtMsgType.MsgInformational, String.Format("Purged import file {0}", fileInFolderName));
                    }
                    catch (System.Exception exDeleteFile)
                    {
                        string strMsg = string.Format("Failed to purge import file {0}. Ex: {1}", fileInFolderName, exDeleteFile.Message);
                        LogMessage(EntryPtMsgType.MsgAlarm, strMsg);
                    }

                }
                // Until an import has started in this pass, the watermark is moved to the listing
                // time after each file. Once an import has started, it is left at the newest
                // creation time recorded above.
                if (startNewThread == false)
                {
                    this.m_lastCreateTime = listTime;
                }
            }
        }

        private void ImportFile(object fileNameObj)
        {
            string fileName = (string)fileNameObj;

            // wait until the file is copied completely 
            while (m_stopImportMonitorFlag == false)
            {
                try
                {
                    // Opening for read while allowing only other readers fails as long as any
                    // handle has the file open for writing, so a successful open means the writer
                    // has closed it.
                    FileStream fileStream = new FileStream(fileName,
                                                            FileMode.Open,
                                                            FileAccess.Read,
                                                            FileShare.Read);

                    fileStream.Close();
                    break;
                }
                catch (Exception e)
                {
                    // Retries every 15 seconds with no limit. If the stop flag is set the loop
                    // exits and DoImportFile still runs.
                    Thread.Sleep(15000);
                    continue;
                }
            }

            // Now import the file
            this.DoImportFile(fileName);
        }

        private void DoImportFile(string edlFileName)
        {
            try
            {
                // The work folder is the EDL path without its extension, e.g. ...\in\Show.edl
                // gives ...\in\Show. The last dot is always the one before "edl" because
                // FindNewFiles passes only .edl files.
                int extIndex = edlFileName.LastIndexOf('.');
                String newFolderName = edlFileName.Substring(0, extIndex);
                if (Directory.Exists(newFolderName) == false)
                {
                    Directory.CreateDirectory(newFolderName);
                }

                LogMessage(EntryPtMsgType.MsgInformational, string.Format("New folder {0} has been created.", newFolderName));

                // verify EDL file is not empty
                FileInfo fileInfo = new FileInfo(edlFileName);
                // An empty EDL is left in the source folder untouched, because nothing has been
                // moved yet.
                if (fileInfo.Length == 0)
                {
                    LogMessage(EntryPtMsgType.MsgAlarm, String.Format("{0} file size is 0. Will not import it", edlFileName));
                    return;
                }

                // Read entire file into string buffer
                StreamReader strRdr = new StreamReader(edlFileName);
                String fileContents = strRdr.ReadToEnd();
                strRdr.Close();

                // Check if this is valid edl file
                if (fileContents.Substring(0, 12) != "# TYPE = EDL")
                {
                    LogMessage(EntryPtMsgType.MsgAlarm, String.Format("File {0} does not start with '# TYPE = EDL'. It is not a valid EDL file. Will not import it", edlFileName));
                    return;
                }

                // Store list of media files in our own list
                Hashtable elementFiles = new Hashtable();   // index is an integer string represent the number of the segment starting from one, value is the file name of the segment
                ArrayList elementClips = new ArrayList();       // stores file name mpg or clip name
                // Slot 0 is a placeholder so that clip i in this list lines up with EDL entry
                // number i, which BuildMovieXml uses as its index. CleanupImportedClips skips the
                // placeholder because it is empty.
                elementClips.Add(String.Empty);     // we never use the first one

                // retrieve media file from and rename them
                GetMediaFilesInfo(ref edlFileName, newFolderName, fileContents, ref elementFiles);

                // Check, mdoify, and import media files.
                bool success = false;

                // Get the movie name from the EDL file name
                int aid = edlFileName.LastIndexOf('\\') + 1;
                // edlFileName now points into the work folder, because GetMediaFilesInfo moved the
                // EDL and updated the name by reference. The movie name is the text between the
                // last backslash and ".edl", so ...\in\Show\Show.edl gives Show.
                int alen = edlFileName.LastIndexOf(".edl") - aid;
                String movieName = edlFileName.Substring(aid, alen);

                // The same asset path that CreatePlayList later creates, e.g. DstBin "DS\Grp" and
                // movie Show give edl/cmf//local/DS/Grp/Show.
                String destinationLocation = String.Format("edl/cmf//local/{0}/{1}", m_destBin.Replace('\\', '/'), movieName);

                if (m_iMediaMgr.AssetExists(destinationLocation))
                {
                    LogMessage(EntryPtMsgType.MsgAlarm, String.Format("A program named {0} already exists. Will not import file {1}", movieName, edlFileName));
                    // Returning here leaves the moved media files and the EDL in the work folder.
                    return;
                }

                // Locking on the instance serialises the per-file import threads, so only one
                // movie's clips are being transferred, read and deleted in the temporary bin at a
                // time.
                lock (this)
                {
                    // import all media files in the folder
                    if (ImportMediaFiles(movieName, newFolderName, elementFiles, ref elementClips) == false)
                    {
                        // Deletes the clips transferred before the failure, then throws to the
                        // outer catch, which logs it. The media files and EDL stay in the work
                        // folder.
                        CleanupImportedClips(movieName, elementClips);
                        LogMessageAndThrowException("Error happened when importing individual media files. The imported media files are cleaned up.");
                    }

                    // After media are clips are created, create the player list
                    success = BuildMovieXml(edlFileName, fileContents, elementFiles, elementClips);

                    // cleanup the imported clips
                    CleanupImportedClips(movieName, elementClips);

                    // By this point the temporary clips have already been deleted whatever the
                    // outcome. Only after a successful build are the source media files, the EDL
                    // and the work folder removed.
                    if (success)
                    {
                        // Directory.Delete without the recursive flag throws if anything is still
                        // in the work folder. That is reported only as a warning, because the
                        // movie asset already exists.
                        try
                        {
                            // delete the media files in the folder
                            CleanupMediaFiles(newFolderName, elementFiles);

                            // Delete the physical EDL file
                            File.Delete(edlFileName);
                            LogMessage(EntryPtMsgType.MsgInformational, string.Format("{0} has been deleted successfully.", edlFileName));

                            // Delete the new source folder
                            Directory.Delete(newFolderName);
                            LogMessage(EntryPtMsgType.MsgInformational, string.Format("Temporary folder {0} has been deleted successfully.", newFolderName));
                        }
                        catch (System.Exception e)
                        {
                            LogMessage(EntryPtMsgType.MsgWarning, string.Format("Import is successful. But deleting the source media files or the edl files {0} failed", edlFileName));
                        }
                        return;
                    }
                    else
                    {
                        // Caught below and logged as an alarm; the work folder keeps the source
                        // files so the import can be examined.
                        throw new Exception("BuildMovieXml failed");
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure ends here, so no exception escapes the import thread.
                LogMessage(EntryPtMsgType.MsgAlarm, string.Format("DoImportFile() exception for file {0}. Ex: {1}", edlFileName, e.Message));
            }
        }

        private bool BuildMovieXml(String edlFileName, String edlFileContent, Hashtable elementFiles, ArrayList elementClips)
        {
            // newMovieDir stays empty until the section loop has finished. The catch below
            // therefore deletes a movie directory only when the failure came from CreatePlayList
            // or a later step.
            String newMovieDir = "";
            try
            {
                // Load base xml
                XmlDocument xmlDoc = new XmlDocument();
                XmlNamespaceManager nsMgr = new XmlNamespaceManager(xmlDoc.NameTable);
                // The template uses the default namespace PdrDB__1.0, so every XPath query must
                // use the "ns" prefix mapped here.
                nsMgr.AddNamespace("ns", "PdrDB__1.0");
                LoadXmlString(ref xmlDoc);

                // + Obtain some xml nodes
                XmlNode movieNode = xmlDoc.SelectSingleNode("//ns:XML/ns:Data/ns:Movie", nsMgr);

                // Split the destination bin into two parts, left is data set and right is group
                String strDataset = m_destBin.Substring(0, m_destBin.IndexOf('\\'));
                // "DS\Grp" gives dataset DS and group Grp. Without a backslash IndexOf returns -1,
                // Substring throws, and the catch below reports the failure.
                String strGroup = m_destBin.Substring(m_destBin.IndexOf('\\') + 1);
                int strIndex = edlFileName.LastIndexOf('\\');
                int strLen = edlFileName.LastIndexOf(".");

                // The program name should be the same as the name of EDL file minus extension
                String strProgramName = edlFileName.Substring(strIndex + 1, strLen - strIndex - 1);
                // The program name is the EDL file name without its extension, e.g.
                // ...\Show\Show.edl gives Show.
                AddMovieAttr(movieNode, strProgramName, strDataset, strGroup);

                // Edl file does not have a standard format. Sections are seperated by '#'
                // We parse the number of lines starting with ' file'
                char[] pSeparator = new char[1] { '#' };
                String[] lines = edlFileContent.Split(pSeparator);
                // A single piece means the content had no '#' at all.
                if (lines.Length <= 1)
                {
                    throw new Exception(String.Format("The file {0} is not a valid EDL file", edlFileName));
                }

                int old_cut = -1;
                int nMarkIn = 0;
                int nMarkOut = 0;
                String nSourceStart = String.Empty; // Probably will never read anything other than 00:00:00:00 for this application
                String nSourceEnd = String.Empty;
                int nIndex = 0;
                Hashtable filesToMove = new Hashtable();

                foreach (String line in lines)
                {
                    // find the beginning of a section, which may contain multiple segment
                    int lIndex = 0;
                    // A section is read only when a CRLF followed by "file" appears after its
                    // first character; the offset 6 skips those six characters. Example:
                    // "...\r\nfile2 00:00:00:00 00:00:10:00 100 400\r\n" gives elementIndex 2,
                    // source start "00:00:00:00", source end "00:00:10:00", mark-in 100 and
                    // mark-out 400.
                    if ((lIndex = line.IndexOf("\r\nfile")) > 0)
                    {
                        // Read the segment index from the line of text
                        int elementIndex = Convert.ToInt32(line.Substring(lIndex + 6, line.IndexOf(' ', lIndex + 6) - lIndex - 6));

                        lIndex = line.IndexOf(' ', lIndex + 6);
                        nSourceStart = line.Substring(lIndex + 1, line.IndexOf(' ', lIndex + 1) - lIndex - 1);

                        lIndex = line.IndexOf(' ', lIndex + 1);
                        nSourceEnd = line.Substring(lIndex + 1, line.IndexOf(' ', lIndex + 1) - lIndex - 1);

                        lIndex = line.IndexOf(' ', lIndex + 1);
                        nMarkIn = Convert.ToInt32(line.Substring(lIndex + 1, line.IndexOf(' ', lIndex + 1) - lIndex - 1));

                        lIndex = line.IndexOf(' ', lIndex + 1);
                        // Mark-out runs up to the CRLF that ends the line, so a file line needs
                        // all five fields separated by single spaces or Substring and Convert
                        // throw.
                        nMarkOut = Convert.ToInt32(line.Substring(lIndex + 1, line.IndexOf("\r\n", lIndex + 1) - lIndex - 1));

                        if (old_cut < 0)
                        {
                            old_cut = nMarkOut - nMarkIn;
                        }

                        // Entries whose listed name is not .mpg become black gaps on the tracks
                        // already present. Media entries use clip elementIndex, which lines up
                        // with the entry number because of the placeholder in slot 0.
                        if (!IsMediaFile((string)elementFiles[elementIndex.ToString()]))
                        {
                            AddBlackToList(xmlDoc, movieNode, nsMgr, nMarkIn, nMarkOut);
                        }
                        else
                        {
                            AddToList(xmlDoc, movieNode, (String)elementClips[elementIndex], nMarkIn, nMarkOut, nIndex, filesToMove);
                            // Counts media segments from 0; the value becomes the numeric suffix
                            // that RenameMediaFiles gives the moved files.
                            nIndex++;
                        }
                    }
                }

                // We are getting two track elements that are not intended to be returned.
                RemoveEmptyAudioTracks(movieNode, nsMgr);

                // For example "DS\media\Grp\Show.cmf\"; GetFullPath resolves it against the
                // process's current directory when it is relative.
                newMovieDir = Path.GetFullPath(String.Format("{0}\\media\\{1}\\{2}.cmf{3}",
                                    strDataset, strGroup, strProgramName, "\\"));

                // Create xml in K2
                CreatePlayList(xmlDoc, strProgramName, newMovieDir, filesToMove);

                return true;
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, String.Format("BuildMovieXml for {0} failed. Ex: {1}", edlFileName, e.Message));
                // Only the top-level files are deleted before the directory itself, and any error
                // during this cleanup is ignored.
                if (newMovieDir.Length > 0 && Directory.Exists(newMovieDir) == true)
                {
                    LogMessage(EntryPtMsgType.MsgInformational, String.Format("Deleting the content of {0}", newMovieDir));
                    try
                    {
                        DirectoryInfo directory = new DirectoryInfo(newMovieDir);
                        foreach (FileInfo file in directory.GetFiles())
                        {
                            System.IO.File.Delete(file.FullName);
                        }
                        Directory.Delete(newMovieDir);
                    }
                    catch
                    {
                    }
                }
                return false;
            }
        }

        private void RemoveEmptyAudioTracks(XmlNode movieNode, XmlNamespaceManager nsmgr)
        {
            // Removes every direct Track child of the movie, whatever its type, in which no
            // Segment has a MediaSegment. These are tracks built only from AddEmptySegment, such
            // as audio tracks above every clip's own audio count.
            XmlNodeList subTracks = movieNode.SelectNodes("ns:Track", nsmgr);

            XmlNodeList mediaSegments;
            foreach (XmlNode track in subTracks)
            {
                mediaSegments = track.SelectNodes("ns:Segment/ns:MediaSegment", nsmgr);
                if (mediaSegments.Count == 0)
                {
                    movieNode.RemoveChild(track);
                }
            }
        }

        private void CreatePlayList(XmlDocument xmlDoc, String movieName, string newMovieDir, Hashtable filesToMove)
        {
            try
            {
                ISimpleEditor simpleEditor = null;

                string str = xmlDoc.OuterXml;

                String destinationLocation = String.Format("edl/cmf//local/{0}/{1}", m_destBin.Replace('\\', '/'), movieName);
                // The asset must be created first, because its properties and the editor below are
                // looked up by this same path.
                m_iMediaMgr.CreateAssetFromXml(destinationLocation, str);

                // One call returns both properties in an object array, in the order they are
                // named: the drop-frame flag first, then the video format string.
                object[] result = (object[])m_iMediaMgr.GetProperty(destinationLocation,
                                                                    "dropFrame+videoFormatStr");
                
                bool dropFrame = (bool)result[0];
                string frameRate = (string)result[1];

                // Get the simple editor object
                simpleEditor = m_iMediaMgr.CreateEditor(destinationLocation);
                // Let's set timecode that is the same as rushes by default
                if (dropFrame == true)
                {
                    // Timecode starts at one hour. The separator is ',' for drop-frame and '.'
                    // otherwise.
                    simpleEditor.StripeTimecode("01:00:00,00");
                }
                else
                {
                    simpleEditor.StripeTimecode("01:00:00.00");
                }

                // Move the media files
                MoveMediaFiles(newMovieDir, filesToMove);

                // Make a thumbnail
                try
                {
                    // Media files are moved only after the asset and its timecode exist; the XML
                    // already holds their new paths from RenameMediaFiles. A thumbnail failure is
                    // only a warning.
                    simpleEditor.CreateThumbnail(0);
                }
                catch (Exception e)
                {
                    LogMessage(EntryPtMsgType.MsgWarning, string.Format("Failed to create thumbnail. Ex: {0}", e.Message));
                }

                // detach the player list
                simpleEditor.Detach();
                ((IDisposable)simpleEditor).Dispose();
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, String.Format("CreatePlayList() exception. Ex: {0}", e.Message));
                // Rethrown so that BuildMovieXml returns false and deletes the partly filled movie
                // directory.
                throw e;
            }
        }

        private void MoveMediaFiles(String newMovieDir, Hashtable filesToMove)
        {
            if (Directory.Exists(newMovieDir) == false)
            {
                Directory.CreateDirectory(newMovieDir);
            }
            
            // Keys are the original paths and values the new paths built by RenameMediaFiles. A
            // failed move propagates out, and files moved before it stay moved.
            IDictionaryEnumerator dictEnum = filesToMove.GetEnumerator();
            while (dictEnum.MoveNext())
            {
                string src = dictEnum.Key.ToString();
                string dst = dictEnum.Value.ToString();
                File.Move(src, dst);
            }
            // The map belongs to one BuildMovieXml call; clearing it leaves nothing behind for
            // later use.
            filesToMove.Clear();
        }

        private void AddMovieAttr(XmlNode movieNode, String movieName, String dataset, String group)
        {
            try
            {
                // These attributes must already exist, as they do in the template from
                // LoadXmlString; a missing one makes the indexer return null and the assignment
                // throw.
                movieNode.Attributes["MovieName"].Value = movieName;
                movieNode.Attributes["GroupName"].Value = group;
                movieNode.Attributes["DatasetName"].Value = dataset;
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, String.Format("AddMovieAttr() exception. Ex: {0}", e.Message));
                throw e;
            }
        }

        private void AddBlackToList(XmlDocument xmlDoc, XmlNode xmlNode, XmlNamespaceManager nsMgr, int nMarkInFrame, int nMarkOutFrame)
        {
            try
            {
                // The movie's tracks, which are built under XML/Data/Movie.
                XmlNodeList nList = xmlNode.SelectNodes("//ns:XML/ns:Data/ns:Movie/ns:Track", nsMgr);

                // Adds one empty segment to each track the movie already has. If black comes
                // before any media there are no tracks yet and nothing is added. The length is
                // doubled like the media marks in AddToList, e.g. marks 100 to 250 give 300.
                for(int i=0;i<nList.Count;i++)
                {
                    String trackNumber = nList[i].Attributes["TrackNumber"].Value;
                    String trackType = nList[i].Attributes["TrackType"].Value;

                    // NOTE: I am adding blank segements for video and audio tracks
                    AddEmptySegment(xmlDoc, xmlNode, nsMgr, trackType, (nMarkOutFrame - nMarkInFrame) * 2, trackNumber);
                }
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, String.Format("AddBlackToList() exception. Ex: {0}", e.Message));
                throw e;
            }
        }

        private void AddToList(XmlDocument xmlDoc, XmlNode movieNode, String clipName, int nInFrame, int nOutFrame, int index, Hashtable filesToMove)
        {
            try
            {
                // this is the path to the newly create file, which we will search for in DB
                String movieSrcName = String.Format("edl/cmf//local/{0}_Temp/{1}", m_destBin.Replace('\\', '/'), clipName);
                // Reads the XML of the clip that QueueImportRequest transferred into the "_Temp"
                // bin. The editor is detached and disposed before the text is parsed.
                ISimpleEditor simpleEditor = m_iMediaMgr.CreateEditor(movieSrcName);
                string oldMovieXml = string.Empty;
                simpleEditor.GetXml(String.Empty, ref oldMovieXml);
                simpleEditor.Detach();
                ((IDisposable)simpleEditor).Dispose();

                XmlDocument oldMovieXmldoc = new XmlDocument();
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(oldMovieXmldoc.NameTable);
                nsmgr.AddNamespace("ns", "PdrDB__1.0");
                oldMovieXmldoc.LoadXml(oldMovieXml);
                XmlNode oldMovieNode = oldMovieXmldoc.SelectSingleNode("//ns:XML/ns:Data/ns:Movie", nsmgr);
                int oldMarkIn = Convert.ToInt32(oldMovieNode.Attributes["MarkIn"].Value);
                int oldMarkOut = Convert.ToInt32(oldMovieNode.Attributes["MarkOut"].Value);

                // EDL marks are doubled before being compared with the clip's MarkIn and MarkOut.
                // For example, 100 to 400 becomes 200 to 800 and must lie within the clip's range,
                // otherwise the whole movie fails.
                if (nInFrame * 2 < oldMarkIn)
                {
                    throw new Exception(String.Format("The mark in value {0} in EDL file is beyond the movie mark in {1}.", nInFrame * 2, oldMarkIn));
                }
                if (oldMarkOut < nOutFrame * 2)
                {
                    throw new Exception(String.Format("The mark out value {0} in EDL file is beyond the movie mark out {1}.", nOutFrame * 2, oldMarkOut));
                }

                // We need to pass the old movie node in order to find the audio/video tracks and add them by our
                // function 'AddSegment'.        
                AddNewSegment(xmlDoc, movieNode, oldMovieNode, nsmgr, nInFrame * 2, nOutFrame * 2, index, filesToMove);
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, String.Format("AddToList() exception. Ex: {0}", e.Message));
                throw e;
            }
        }

        private void LoadXmlString(ref XmlDocument xmlDoc)
        {
            try
            {
                // The starting document has one empty Movie element under XML/Data, in default
                // namespace PdrDB__1.0 with MarkIn and MarkOut 0; tracks are appended to it as
                // segments arrive.
                String xmlStr = "<?xml version=\"1.0\" ?><XML xmlns=\"PdrDB__1.0\"><Header Version=\"1.0\"/><Data><Movie MovieName=\"\" GroupName=\"\" DatasetName=\"\" MarkIn=\"0\" MarkOut=\"0\"></Movie></Data></XML>";
                xmlDoc.LoadXml(xmlStr);
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Failed to load the starting movie XML file. Ex: {0}", e.Message));
            }
        }

        private int GetNumOfAudioTrack(XmlNode subMovieNode, XmlNamespaceManager nsmgr)
        {
            // NumAudio comes from the clip's TrackCount element; a missing element or attribute
            // throws.
            XmlNode trackCountNode = subMovieNode.SelectSingleNode("ns:TrackCount", nsmgr);
            return Convert.ToInt32(trackCountNode.Attributes["NumAudio"].Value);
        }

        private void CreateXMLAttribute(XmlDocument xmlDoc, XmlNode xmlNode, string attrName,
                                        string attrValue, string xmlNameSpaceUri)
        {
            // The attribute is created without a namespace. SetNamedItem replaces an existing
            // attribute of the same name instead of adding a second one.
            XmlNode attribute = xmlDoc.CreateNode(XmlNodeType.Attribute, attrName, "");
            attribute.Value = attrValue;
            xmlNode.Attributes.SetNamedItem(attribute);
        }

        private void AddNewSegment(XmlDocument xmlDoc, XmlNode movieNode, XmlNode subMovieNode, XmlNamespaceManager nsmgr,
                                    int nMarkIn, int nMarkOut, int index, Hashtable filesToMove)
        {
            try
            {
                // Copies each track of the clip into the movie, then pads audio up to track 16.
                // For example, NumAudio 4 adds empty audio tracks 5 to 16, so all clips end up
                // with the same track set. Tracks that stay empty to the end are dropped by
                // RemoveEmptyAudioTracks.
                XmlNodeList nodeList = subMovieNode.SelectNodes("ns:Track", nsmgr);
                foreach (XmlNode trackNode in nodeList)
                {
                    AddSegment(xmlDoc, movieNode, trackNode, nsmgr, nMarkIn, nMarkOut, index, filesToMove);
                }

                // Add empty audio tracks so that the XML looks like rushes.
                int audioTrackNum = GetNumOfAudioTrack(subMovieNode, nsmgr);
                for (int i = audioTrackNum + 1; i <= 16; i++)
                {
                    AddEmptySegment(xmlDoc, movieNode, nsmgr, "PdrAudioTrack", nMarkOut - nMarkIn, i.ToString());
                }
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, String.Format("AddNewSegment() exception. Ex: {0}", e.Message));
                throw e;
            }
        }

        private void AddEmptySegment(XmlDocument xmlDoc, XmlNode xmlNode, XmlNamespaceManager nsmgr, string trackType, int movieLength, String trackNumber)
        {
            try
            {
                // Builds a standalone Track with a single Segment and no MediaSegment, then merges
                // it through AddSegment. Index -1 and a null map are harmless there, because
                // RenameMediaFiles is only called when a MediaSegment is present.
                XmlNode trackNode = xmlDoc.CreateNode(XmlNodeType.Element, "Track", "PdrDB__1.0");
                CreateXMLAttribute(xmlDoc, trackNode, "TrackType", trackType, "PdrDB__1.0");
                CreateXMLAttribute(xmlDoc, trackNode, "TrackNumber", trackNumber, "PdrDB__1.0");
                CreateXMLAttribute(xmlDoc, trackNode, "TrackLength", movieLength.ToString(), "PdrDB__1.0");
                CreateXMLAttribute(xmlDoc, trackNode, "NumSegments", "1", "PdrDB__1.0");
                CreateXMLAttribute(xmlDoc, trackNode, "NumExtensions", "0", "PdrDB__1.0");

                XmlNode segmentNode = xmlDoc.CreateNode(XmlNodeType.Element, "Segment", "PdrDB__1.0");
                CreateXMLAttribute(xmlDoc, segmentNode, "SegmentIndex", "0", "PdrDB__1.0");
                CreateXMLAttribute(xmlDoc, segmentNode, "Duration", movieLength.ToString(), "PdrDB__1.0");
                CreateXMLAttribute(xmlDoc, segmentNode, "NaturalDuration", movieLength.ToString(), "PdrDB__1.0");
                CreateXMLAttribute(xmlDoc, segmentNode, "StartPosition", "0", "PdrDB__1.0");
                CreateXMLAttribute(xmlDoc, segmentNode, "NumExtensions", "0", "PdrDB__1.0");
                trackNode.AppendChild(segmentNode);

                AddSegment(xmlDoc, xmlNode, trackNode, nsmgr, 0, movieLength, -1, null);
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, String.Format("AddEmptySegment() exception. Ex:{0}", e.Message));
                throw e;
            }
        }

        private void AddSegment(XmlDocument xmlDoc, XmlNode movieNode, XmlNode trackNode, XmlNamespaceManager nsmgr,
                                int nMarkIn, int nMarkOut, int index, Hashtable filesToMove)
        {
            String mediaFileDir = "";
            try
            {
                bool bSameTrackFound = false;

                // A track is matched to an existing movie track by both its number and its type.
                long trackNum = Convert.ToInt32(trackNode.Attributes["TrackNumber"].Value);
                String trackType = trackNode.Attributes["TrackType"].Value;

                String dataSetName = m_destBin.Substring(0, m_destBin.IndexOf('\\'));
                String groupName = m_destBin.Substring(m_destBin.IndexOf('\\') + 1);

                // Duration and the media range are written into the source segment itself before
                // it is copied, so the clip's document is changed as well.
                XmlNode segmentNode = trackNode.SelectSingleNode("ns:Segment", nsmgr);

                // Set duration
                if (segmentNode.Attributes["Duration"] != null)
                {
                    segmentNode.Attributes["Duration"].Value = Convert.ToString(nMarkOut - nMarkIn);
                }

                // Set NaturalDuration
                if (segmentNode.Attributes["NaturalDuration"] != null)
                {
                    segmentNode.Attributes["NaturalDuration"].Value = Convert.ToString(nMarkOut - nMarkIn);
                }

                XmlNode mediaSegmentNode = segmentNode.SelectSingleNode("ns:MediaSegment", nsmgr);
                if (mediaSegmentNode != null)
                {
                    if (mediaSegmentNode.Attributes["MediaIn"] != null)
                    {
                        mediaSegmentNode.Attributes["MediaIn"].Value = nMarkIn.ToString();
                    }
                    if (mediaSegmentNode.Attributes["MediaOut"] != null)
                    {
                        mediaSegmentNode.Attributes["MediaOut"].Value = nMarkOut.ToString();
                    }
                    if (mediaSegmentNode.Attributes["MinMediaIn"] != null)
                    {
                        mediaSegmentNode.Attributes["MinMediaIn"].Value = nMarkIn.ToString();
                    }
                    if (mediaSegmentNode.Attributes["MaxMediaOut"] != null)
                    {
                        mediaSegmentNode.Attributes["MaxMediaOut"].Value = nMarkOut.ToString();
                    }
                }

                // Append the track to the movie
                XmlNodeList movieTrackNodeList = movieNode.SelectNodes("ns:Track", nsmgr);
                foreach (XmlNode movieTrackNode in movieTrackNodeList)
                {
                    long curTrackNum = Convert.ToInt32(movieTrackNode.Attributes["TrackNumber"].Value);
                    String curTrackType = movieTrackNode.Attributes["TrackType"].Value;

                    // same track
                    if (curTrackNum == trackNum && curTrackType == trackType)
                    {
                        // When the movie already has this track, the segment is placed at the
                        // track's current end. For example, TrackLength 300 and a segment of 200
                        // to 800 give StartPosition 300, TrackLength 900 and NumSegments 2.
                        int nNumSegement = Convert.ToInt32(movieTrackNode.Attributes["NumSegments"].Value);
                        long nTrackLength = Convert.ToInt32(movieTrackNode.Attributes["TrackLength"].Value);

                        // Avid altered 'NumSegments'
                        XmlNodeList segmentList = movieTrackNode.SelectNodes("ns:Segment", nsmgr);

                        // Modify source movie to include new video track
                        segmentNode.Attributes["StartPosition"].Value = nTrackLength.ToString();

                        bSameTrackFound = true;
                        // ImportNode copies the segment into the movie document, so the renaming
                        // below changes only the copy.
                        XmlNode segmentNode_xmlNode = xmlDoc.ImportNode(segmentNode, true);
                        XmlNode mediaSegmentNode_xmlNode = segmentNode_xmlNode.SelectSingleNode("ns:MediaSegment", nsmgr);
                        // trackNode has no parent when it was built standalone by AddEmptySegment.
                        if (mediaSegmentNode_xmlNode != null &&
                            trackNode.ParentNode != null)
                        {
                            mediaFileDir = Path.GetFullPath(String.Format("{0}\\media\\{1}\\{2}.cmf{3}",
                                    dataSetName, groupName, movieNode.Attributes["MovieName"].Value, "\\"));

                            RenameMediaFiles(mediaSegmentNode_xmlNode, mediaFileDir, index, filesToMove);
                        }

                        movieTrackNode.AppendChild(segmentNode_xmlNode);

                        nTrackLength += (nMarkOut - nMarkIn);
                        movieTrackNode.Attributes["TrackLength"].Value = nTrackLength.ToString();
                        movieTrackNode.Attributes["NumSegments"].Value = Convert.ToString(nNumSegement + 1);
                        break;  // Finish this loop
                    }
                }

                // First segment for this track number and type: the whole track is copied in, with
                // SegmentIndex 0 and a length equal to this segment.
                if (bSameTrackFound == false)
                {
                    XmlNode trackNodeNew = xmlDoc.ImportNode(trackNode, true);

                    XmlNode segmentNodeNew = trackNodeNew.SelectSingleNode("ns:Segment", nsmgr);
                    if (segmentNodeNew.Attributes["SegmentIndex"] != null)
                    {
                        segmentNodeNew.Attributes["SegmentIndex"].Value = "0";
                    }

                    if (segmentNodeNew.Attributes["SegmentCode"] != null)
                    {
                        segmentNodeNew.Attributes["SegmentCode"].Value = "1";
                    }

                    if (trackNodeNew.Attributes["TrackLength"] != null)
                    {
                        trackNodeNew.Attributes["TrackLength"].Value = Convert.ToString(nMarkOut - nMarkIn);
                    }

                    XmlNode mediaSegmentNode_xmlNode = segmentNodeNew.SelectSingleNode("ns:MediaSegment", nsmgr);
                    if (mediaSegmentNode_xmlNode != null)
                    {
                        mediaFileDir = Path.GetFullPath(String.Format("{0}\\media\\{1}\\{2}.cmf{3}",
                                dataSetName, groupName, movieNode.Attributes["MovieName"].Value, "\\"));

                        RenameMediaFiles(mediaSegmentNode_xmlNode, mediaFileDir, index, filesToMove);

                    }

                    movieNode.AppendChild(trackNodeNew);
                }
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, String.Format("AddSegment() exception. Ex:{0}", e.Message));
                throw e;
            }
        }

        private void RenameMediaFiles(XmlNode mediaSegmentNode, String newFilePath, int index, Hashtable filesToMove)
        {
            // Changing file name
            if (mediaSegmentNode.Attributes["FileName"] != null)
            {
                // Only the last path component is renamed and placed in the movie directory, e.g.
                // ...\clipA.ext with index 2 becomes <movie dir>clipA_2.ext; newFilePath already
                // ends with a separator.
                String mediaFileName = mediaSegmentNode.Attributes["FileName"].Value;
                String[] fileArray = mediaFileName.Split(Path.DirectorySeparatorChar);
                String filename = fileArray[fileArray.Length - 1];

                // A name without a dot makes LastIndexOf return -1 and Substring throw.
                int fileLen = filename.LastIndexOf('.');
                String newName = filename.Substring(0, fileLen) + "_" + (index) + filename.Substring(fileLen, (filename.Length - fileLen));
                String newFile = newFilePath + newName;

                // A file referenced by several segments or tracks is moved only once, and every
                // reference gets the name chosen the first time.
                if (filesToMove.ContainsKey(mediaFileName) == false)
                {
                    mediaSegmentNode.Attributes["FileName"].Value = newFile;
                    filesToMove.Add(mediaFileName, newFile);
                }
                else
                {
                    // The file name may be rename multiple times
                    IDictionaryEnumerator dictEnum = filesToMove.GetEnumerator();
                    while (dictEnum.MoveNext())
                    {
                        if (mediaFileName.Equals(dictEnum.Key.ToString()))
                        {
                            mediaSegmentNode.Attributes["FileName"].Value = dictEnum.Value.ToString();
                            break;
                        }
                    }
                }
            }

            // Changing file name
            if (mediaSegmentNode.Attributes["IndexFileName"] != null)
            {
                String mediaIndexFileName = mediaSegmentNode.Attributes["IndexFileName"].Value;
                String[] fileArray = mediaIndexFileName.Split(Path.DirectorySeparatorChar);
                String filename = fileArray[fileArray.Length - 1];

                int fileLen = filename.LastIndexOf('.');
                String name = filename.Substring(0, fileLen);
                // The index goes before the last underscore of the name, e.g. abc_v1.idx with
                // index 2 becomes abc_2_v1.idx. A name without an underscore makes Substring
                // throw.
                int nameLen = name.LastIndexOf('_');

                String newName = name.Substring(0, nameLen) + "_" + (index) + name.Substring(nameLen, (name.Length - nameLen)) + filename.Substring(fileLen, (filename.Length - fileLen));
                String newFile = newFilePath + newName;

                if (filesToMove.ContainsKey(mediaIndexFileName) == false)
                {
                    filesToMove.Add(mediaIndexFileName, newFile);
                    mediaSegmentNode.Attributes["IndexFileName"].Value = newFile;
                }
                else
                {
                    // The file name may be rename multiple times
                    IDictionaryEnumerator dictEnum = filesToMove.GetEnumerator();
                    while (dictEnum.MoveNext())
                    {
                        if (mediaIndexFileName.Equals(dictEnum.Key.ToString()))
                        {
                            mediaSegmentNode.Attributes["IndexFileName"].Value = dictEnum.Value.ToString();
                            break;
                        }
                    }
                }
            }
        }

        private void CleanupMediaFiles(String strFolder, Hashtable elementFiles)
        {
            if (elementFiles.Count == 0)
            {
                LogMessage(EntryPtMsgType.MsgInformational, "No media files found");
                return;
            }

            // Deletes folder\name for every entry, media or not; each failure is logged and the
            // remaining entries are still tried.
            IDictionaryEnumerator elementEnum = elementFiles.GetEnumerator();
            while (elementEnum.MoveNext())
            {
                try
                {
                    // Deleting the file
                    String strFileName = strFolder + "\\" + (String)elementFiles[elementEnum.Key];
                    File.Delete(strFileName);
                    LogMessage(EntryPtMsgType.MsgInformational, string.Format("Media file {0} has been deleted successfully.", strFileName));
                }
                catch (Exception e)
                {
                    LogMessage(EntryPtMsgType.MsgAlarm, String.Format("Failed to delete media file {0} after import. Ex: {1}",
                        elementFiles[elementEnum.Key], e.Message));
                }
            }
        }

        private void CleanupImportedClips(String movieName, ArrayList elementClips)
        {
            try
            {
                // Empty names, including the placeholder in slot 0, and "BLACK" are skipped. A
                // failure on one clip is swallowed so the remaining clips are still deleted.
                for (int index = 0; index < elementClips.Count; index++)
                {
                    try
                    {
                        String clipName = (String)elementClips[index];
                        if (clipName.Length > 0 && !clipName.Equals("BLACK"))
                        {
                            m_iMediaMgr.DeleteAsset(String.Format("edl/cmf//local/{0}_Temp/{1}", m_destBin.Replace('\\', '/'), clipName));
                            LogMessage(EntryPtMsgType.MsgInformational, string.Format("Clip {0} has been deleted successfully", clipName));
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, string.Format("CleanupImportedClips for {0} exception. Ex: {1}", movieName, e.Message));
            }
        }

        private void GetMediaFilesInfo(ref String fileName, String strFolder, String fileContent, ref Hashtable fileList)
        {
            try
            {

                // Only sections that start exactly with " file" are read here; entries are keyed
                // by their number as a string.
                char[] mySeperator = new char[1] { '#' };
                String[] elementList = fileContent.Split(mySeperator);
                if (elementList.Length <= 1)
                {
                    throw new Exception(String.Format("The file {0} is not a valid EDL file", fileName));
                }

                foreach (string element in elementList)
                {
                    // find the beginning of a section, which may contain multiple segment
                    if (element.StartsWith(" file"))
                    {
                        // The section text starts with " file", so the number runs from index 5 to
                        // the next space. For " file3 = a.mpg", entryPointID is 3 and media is
                        // "a.mpg", taken from two characters after '=' up to the first CRLF.
                        int entryPointID = Convert.ToInt32(element.Substring(5, element.IndexOf(' ', 5) - 5));
                        String media = element.Substring(element.IndexOf('=') + 2, element.IndexOf("\r\n") - element.IndexOf('=') - 2);

                        // A repeated entry number makes Hashtable.Add below throw, and the catch
                        // at the end of this method reports it.
                        String src = String.Format("{0}\\{1}", m_sourceBin, media);
                        String dst = String.Format("{0}\\{1}", strFolder, media);

                        // GetFullPath resolves ".." and similar segments, so an entry such as
                        // "..\x.mpg" is rejected before anything is moved.
                        if (!IsInsideFolder(m_sourceBin, src) || !IsInsideFolder(strFolder, dst))
                        {
                            throw new Exception(String.Format("Media entry {0} does not refer to a file inside {1}", media, m_sourceBin));
                        }

                        // If media is a file satisfied with mpg format, move it to the new folder for later processig
                        if (src.EndsWith(".mpg"))
                        {
                            // Rename the file
                            try
                            {
                                // Only .mpg files are moved into the work folder; other entries
                                // are recorded by name only.
                                File.Move(src, dst);
                            }
                            catch (Exception e)
                            {
                                throw new Exception(String.Format("Failed to rename file {0} to {1}. {2}", src, dst, e.Message));
                            }
                        }

                        // Put the file to the list, note: not every entry is a media file
                        fileList.Add(entryPointID.ToString(), media);
                    }
                }

                // Moving EDL file to the new folder
                int idx = fileName.LastIndexOf(Path.DirectorySeparatorChar);
                // The EDL is moved last, after all of its media, e.g. ...\in\Show.edl becomes
                // ...\in\Show\Show.edl.
                String fileDst = strFolder + "\\" + fileName.Substring(idx + 1, fileName.Length - idx - 1);
                try
                {
                    File.Move(fileName, fileDst);

                }
                catch (Exception e)
                {
                    throw new Exception(String.Format("Failed to rename file {0} to {1}. {2}", fileName, fileDst, e.Message));
                }

                // Change the file name stored in the fileName ref parameter
                fileName = fileDst;
            }
            catch (Exception e)
            {
                // Any failure is logged and rethrown; files moved before it stay in the work
                // folder.
                LogMessageAndThrowException(String.Format("Parsing EDL file {0} failed. Ex: {1}", fileName, e.Message));
            }
        }

        private static bool IsInsideFolder(String folder, String path)
        {
            // A trailing separator is added to the base so that a sibling such as C:\input does
            // not match C:\in. For example, C:\in\..\x.mpg resolves to C:\x.mpg, does not start
            // with C:\in\, and returns false. The comparison ignores case.
            String baseFull = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder.Replace('\\', Path.DirectorySeparatorChar))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            String full = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        private bool ImportMediaFiles(String movieName, String strFolder, Hashtable fileList, ref ArrayList clipList)
        {
            bool imported = false;
            try
            {
                // Entries are looked up by the numbers 1 to Count, which matches the keys only
                // when the EDL numbers its entries consecutively from 1.
                for (int i = 1; i <= fileList.Count; i++)
                {
                    // Only import mpg file
                    if (IsMediaFile((string)fileList[i.ToString()]))
                    {
                        string clipName = string.Empty;
                        imported = QueueImportRequest(movieName, strFolder, (string)fileList[i.ToString()], ref clipName);
                        if (imported == false)
                        {
                            // The first failed transfer stops the loop; clips already added to the
                            // list are deleted by the caller.
                            throw new Exception(String.Format("QueueImportRequest for clip {0} failed.", (string)fileList[i.ToString()]));
                        }
                        clipList.Add(clipName);
                    }
                    else
                    {
                        // Non-media entries are stored by their listed name so that list positions
                        // stay aligned with entry numbers.
                        clipList.Add((string)fileList[i.ToString()]);
                    }
                }
                imported = true;
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, String.Format("ImportMediaFile() exception. Ex: {0}", e.Message));
                imported = false;
            }
            return imported;
        }

        private bool QueueImportRequest(String movieName, String strFolder, String elementFileName, ref string clipName)
        {
            bool successfullyImported = false;
            try
            {
                // For example, work folder S:\in\Show and entry a.mpg give
                // localhost/mpgFile/S:\in\Show\a.mpg.
                string strSrcFile = string.Format(@"localhost/mpgFile/{0}\{1}", strFolder, elementFileName);

                int idx;
                // The clip name is the part after the last backslash, cut at its first dot, so
                // "sub\a.b.mpg" gives "a".
                if ((idx = elementFileName.LastIndexOf('\\')) > 0)
                {
                    elementFileName = elementFileName.Substring(idx + 1);
                }
                if ((idx = elementFileName.IndexOf('.')) > 0)
                {
                    clipName = elementFileName.Substring(0, idx);
                }
                else
                {
                    clipName = elementFileName;
                }

                // For example, DstBin "DS\Grp" and clip a give
                // localhost/explodedFile/DS/Grp_Temp/a, inside the temporary bin that
                // SetMediaManager created.
                string strDstFile = string.Format(@"localhost/explodedFile/{0}_Temp/{1}", m_destBin.Replace('\\', '/'), clipName);

                try
                {
                    int token;
                    m_iXfrQueue.AddXfrItem(strSrcFile, strDstFile, "Import File", out token);
                    // Blocks until the transfer finishes; DoImportFile holds its lock meanwhile,
                    // so transfers run one at a time.
                    successfullyImported = WaitForXfrDone(token, strSrcFile, strDstFile);

                    if (successfullyImported == true)
                    {
                        LogMessage(EntryPtMsgType.MsgInformational, string.Format("File {0} has been sucessfully imported.", strSrcFile));
                    }
                    else
                    {
                        LogMessage(EntryPtMsgType.MsgAlarm, string.Format("Failed to import file {0}.", strSrcFile));
                    }
                }
                catch (Exception e)
                {
                    throw new Exception(String.Format("Import from {0} to {1} failed. Ex: {2}", strSrcFile, strDstFile, e.Message));
                }
            }
            catch (Exception e)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, String.Format("QueueImportRequest() exception. Ex: {0}", e.Message));
            }
            return successfullyImported;
        }

        private bool WaitForXfrDone(int token, string srcUml, string destUml)
        {
            bool done = false;
            object xferState;
            int failedTimes = 0;

            // Five seconds waiting per loop.
            while (done == false)
            {
                // Every poll waits 5 seconds first. PENDING adds another 5 and TRANSFERRING
                // another 2, so those states are polled every 10 and 7 seconds.
                Thread.Sleep(5000);

                try
                {
                    this.m_iXfrQueue.GetXfrItemProperty(token, "state", out xferState);
                }
                catch (System.Exception eGetState)
                {
                    failedTimes++;
                    // Ten state reads in a row that fail end the wait; a single successful read
                    // resets the count to zero.
                    if (failedTimes == 10)
                    {
                        LogMessage(EntryPtMsgType.MsgAlarm, "WaitForXfrDone() failure. Can't get xfr status. Tried 10 times and giving up");
                        return false;
                    }
                    LogMessage(EntryPtMsgType.MsgWarning, "WaitForXfrDone(): can't get xfr status. will retry in 5 seconds");
                    continue;
                }

                failedTimes = 0;
                switch ((TransferState)xferState)
                {
                    case TransferState.PENDING_STATE:
                        {
                            Thread.Sleep(5000);
                        } break;
                    case TransferState.TRANSFERRING_STATE:
                        {
                            Thread.Sleep(2000);
                        } break;

                    case TransferState.DONE_STATE:
                        {
                            done = true;
                        } break;

                    case TransferState.ERROR_STATE:
                        {
                            // Starts as a boxed 0, so the cast in the message still works if the
                            // property call fails without assigning it.
                            object errorCode = 0;
                            try
                            {
                                this.m_iXfrQueue.GetXfrItemProperty(token, "errorcode", out errorCode);
                                LogMessage(EntryPtMsgType.MsgAlarm,
                                    string.Format("QueueImportRequest(): xfr failed with error code {0}.", ((int)errorCode).ToString()));
                            }
                            catch (System.Exception eGetCode)
                            {
                                LogMessage(EntryPtMsgType.MsgAlarm,
                                    string.Format("QueueImportRequest(): xfr failed. And getting error code failed with exception. Ex: {0}.",
                                    eGetCode.Message));
                            }
                            done = true;
                            return false;
                        }
                    case TransferState.ABORTED_STATE:
                        {
                            LogMessage(EntryPtMsgType.MsgInformational, string.Format("Xfr from {0} to {1} is aborted.",
                                srcUml, destUml));


                            done = true;
                            return false;

                        }
                }
                // DONE is the only state that returns true.
                if ((TransferState)xferState == TransferState.DONE_STATE)
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsMediaFile(string fileName)
        {
            try
            {
                // The name is resolved under the source folder only to read its extension; the
                // test is exact and case-sensitive. Any exception, such as invalid path
                // characters, counts as not media.
                FileInfo targetFile = new FileInfo(String.Format("{0}\\{1}", m_sourceBin, fileName));
                if (targetFile.Extension == ".mpg")
                {
                    return true;
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }

        #region Application server, media configuration, media manager and transfer queue setups

        public void SetAppServerLog(IAppServer appServer)
        {
            m_logger = appServer.CreateLog(svName);

            // A null log does not stop start-up; messages then go to the event log through
            // LogMessage.
            if (m_logger == null)
            {
                LogMessage(EntryPtMsgType.MsgAlarm, "CreateLog for MelletorBin failed. returned null");
            }
        }

        public void SetTransferQueue(IXfrQueue iXferQueue)
        {
            m_iXfrQueue = iXferQueue;
        }

        public void SetMediaManager(IAppServer appServer)
        {
            m_iMediaMgr = appServer.CreateMediaMgr(svName);

            if (m_iMediaMgr == null)
            {
                LogMessageAndThrowException("CreateMediaMgr for MelletorBin failed. returned null");
            }

            // For example, DstBin "DS\Grp" gives edl/cmf//local/DS/Grp; CreateBin takes the
            // dataset and group as separate arguments.
            string destinationBin = String.Format("edl/cmf//local/{0}", m_destBin.Replace('\\', '/'));
            try
            {
                if (m_iMediaMgr.BinExists(destinationBin) == false)
                {
                    int strIndex = m_destBin.IndexOf('\\');
                    m_iMediaMgr.CreateBin(m_destBin.Substring(0, strIndex), m_destBin.Substring(strIndex + 1));
                    LogMessage(EntryPtMsgType.MsgInformational, String.Format("Destination bin {0} has been created", m_destBin));
                }

                // A companion bin with "_Temp" added to the group receives the transferred clips,
                // e.g. DS and Grp_Temp; both bins must exist before any import.
                string newDestBin = String.Format("{0}_Temp", destinationBin);
                if (m_iMediaMgr.BinExists(newDestBin) == false)
                {
                    string newMiddleDestBin = String.Format("{0}_Temp", m_destBin);
                    int strIndex = newMiddleDestBin.IndexOf('\\');
                    m_iMediaMgr.CreateBin(newMiddleDestBin.Substring(0, strIndex), newMiddleDestBin.Substring(strIndex + 1));
                    LogMessage(EntryPtMsgType.MsgInformational, String.Format("Temp destination bin {0} has been created", newMiddleDestBin));
                }
            }
            catch (Exception e)
            {
                LogMessageAndThrowException(String.Format("Preparing destination bins failed. Exception: {0}", e.Message));
            }
        }

        #endregion Application server, media configuration, media manager and transfer queue setups

        #region Licensing
        private bool IsLicensed()
        {
            // Check if the MelleTor option is licensed
            ILicenseHandler licenseHandler = new LicenseHandlerClass();
            // A count of zero means no license was found; since the count is unsigned, "<= 0" only
            // ever matches zero.
            uint licCount = licenseHandler.LcFindLicense(M2LIC_MELLETOR_SERVICE, 0);

            if (licCount <= 0)
            {
                return false;
            }

            // The unit is licensed, return true
            return true;
        }
        #endregion Licensing

        private void GetLastCreatedFileInfo()
        {
            // The time is taken before listing, as in FindNewFiles.
            DateTime listTime = DateTime.Now;
            string[] filesInFolder = Directory.GetFiles(this.m_sourceBin);

            if (filesInFolder.Length == 0)
            {
                // An empty folder starts the watermark at the time of the listing.
                this.m_lastCreateTime = listTime;
                return;
            }

            // parse all the files to get the last created date
            foreach (string fileInFolderName in filesInFolder)
            {
                FileInfo fileInFolder = new FileInfo(fileInFolderName);
                if (fileInFolder.Extension != ".edl") continue;

                // Keeps the newest .edl creation time as the watermark. A newer file clears the
                // tie list, because the earlier ties belonged to an older time. For example, A at
                // 9:00, B and C both at 9:05 give watermark 9:05, with one of B or C as the last
                // file and the other as its tie, depending on listing order. A folder holding no
                // .edl files leaves the watermark at DateTime.MinValue.
                if (fileInFolder.CreationTime > this.m_lastCreateTime)
                {
                    this.m_lastCreateTime = fileInFolder.CreationTime;
                    this.m_lastCreateFile = fileInFolderName;
                    this.m_doneFiles.Clear();
                }
                else if (fileInFolder.CreationTime == this.m_lastCreateTime)
                {
                    this.m_doneFiles.Add(fileInFolderName);
                }
            }
        }

        private void LogMessage(EntryPtMsgType msgType, String errMsg)
        {
            if (m_logger != null)
            {
                m_logger.LogMsg(msgType, 0, errMsg);
            }
            else
            {
                // Without an app-server log, alarms become Error entries, warnings become Warning
                // entries, and all other types use the event log's default entry type.
                if (msgType == EntryPtMsgType.MsgAlarm)
                {
                    System.Diagnostics.EventLog.WriteEntry(svName, errMsg, System.Diagnostics.EventLogEntryType.Error);
                }
                else if (msgType == EntryPtMsgType.MsgWarning)
                {
                    System.Diagnostics.EventLog.WriteEntry(svName, errMsg, System.Diagnostics.EventLogEntryType.Warning);
                }
                else
                {
                    System.Diagnostics.EventLog.WriteEntry(svName, errMsg);
                }
            }
        }

        private void LogMessageAndThrowException(String errMsg)
        {
            if (m_logger != null)
            {
                // Logged as MsgCoding, or as an Error entry without a log; the same text is then
                // thrown so callers can add it to their own messages.
                m_logger.LogMsg(EntryPtMsgType.MsgCoding, 0, errMsg);
            }
            else
            {
                System.Diagnostics.EventLog.WriteEntry(svName, errMsg, System.Diagnostics.EventLogEntryType.Error);
            }
            throw new Exception(errMsg);
        }
    }
    #endregion GarleVik

}
