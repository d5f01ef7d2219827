/*
 * Watches a folder tree laid out like a P2 card under a configured source directory and turns each
 * finished clip into a movie asset through the media manager. The constructor reads registry
 * settings, checks the license, prepares the source folder, credentials, log, media manager and
 * destination bin, then starts a background thread that calls FindNewP2Files once per poll
 * interval. Each pass parses the clip XML files in CONTENTS\CLIP, copies the matching video and
 * audio MXF essence into raw files, generates index files and a track XML for an editor, moves the
 * media into the destination folder and deletes the sources. Most failures rename the XML to
 * .failed and delete the partly built asset; StopImportMonitor sets the flag that ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using System.Xml;
using System.IO;
using IxmeZo.Mseries.AppServer;
using IxmeZo.Mseries.Security;
using IxmeZo.Mseries.AppServerLog;
using IxmeZo.Mseries.MediaMgr;
using IxmeZo.Mseries.TransferQueue;
using IxmeZo.Mseries.Editor;
using Microsoft.Win32;

using Interop.LicenseServer;
using Interop.IndexFileGenerator;

namespace P2Import
{
    /// <summary>
    /// Fields are filled in the constructor and then read by the monitor thread; StopImportMonitor
    /// writes only the stop flag.
    /// </summary>
    public class P2Import
    {
        /// <summary>
        /// Registry DelInterval in days, converted to seconds in the constructor, so 2 becomes
        /// 172800.
        /// </summary>
        private int m_fileDelIntvl = 0;
        /// <summary>
        /// Registry PollInterval in seconds, converted to milliseconds for Thread.Sleep, so 5
        /// becomes 5000.
        /// </summary>
        private int m_newFileIntvl = 0;
        /// <summary>
        /// Tested by the monitor loop only before each sleep, not during a pass.
        /// </summary>
        private bool m_stopImportMonitorFlag;
        /// <summary>
        /// Filled by GetLastCreatedFileInfo with the XML files that share the newest creation time;
        /// it must be created before that call runs.
        /// </summary>
        private ArrayList m_doneFiles;
        private int m_hUserToken;
        private IXfrQueue m_iXfrQueue;
        private IMediaMgr m_iMediaMgr;
        private IAppServerLog m_logger;

        /// <summary>
        /// Root of the card layout; the CLIP, VIDEO and AUDIO paths are built from it, and raw and
        /// index files are written directly into it before being moved.
        /// </summary>
        private string m_sourceBin = string.Empty;
        /// <summary>
        /// Expected as "first\rest", split at the first backslash: SetMediaManager turns "V:\Clips"
        /// into the bin "edl/cmf//local/V:/Clips", and FindNewP2Files into the folder
        /// "V:\media\Clips\&lt;name&gt;.cmf".
        /// </summary>
        private string m_destBin = string.Empty;

        /// <summary>
        /// Newest .xml creation time in the source root, or the current time when that folder is
        /// empty.
        /// </summary>
        private DateTime m_lastCreateTime = DateTime.MinValue;
        private string m_lastCreateFile = string.Empty;
        private string m_P2XmlSourceBin = string.Empty;
        private string m_P2VideoSourceBin = string.Empty;
        private string m_P2AudioSourceBin = string.Empty;

        /// <summary>
        /// The order of steps matters: anything that fails before SetAppServerLog is reported
        /// through the event log fallback, and the thread starts last so it never sees unset
        /// fields.
        /// </summary>
        public P2Import(IAppServer iAppServer, IXfrQueue iXfrQueue)
        {
            // Every setting comes from values under this key; Registry.GetValue returns the given
            // default when a value name is absent.
            string registryKey = @"HKEY_LOCAL_MACHINE\Software\IxmeZo Group\P2Import";

            // A missing Enable value leaves the import enabled; only a value that converts to
            // false, such as a DWORD of 0, stops construction.
            object P2ImportEnabled = Registry.GetValue(registryKey, "Enable", null);
            if ((P2ImportEnabled != null) && (false == Convert.ToBoolean(P2ImportEnabled)))
            {
                throw new Exception("P2Import is not enabled");
            }

            // Checked before any other setting is read, so an unlicensed system fails here
            // whatever the registry holds.
            if (!IsLicensed())
            {
                throw new Exception("Brightwave P2 Movie Import is not licensed");
            }

            m_sourceBin = (string)Registry.GetValue(registryKey, "SrcBin", "");
            m_destBin = (string)Registry.GetValue(registryKey, "DstBin", "");
            m_fileDelIntvl = Convert.ToInt32(Registry.GetValue(registryKey, "DelInterval", 0));
            m_newFileIntvl = Convert.ToInt32(Registry.GetValue(registryKey, "PollInterval", 0));

            // Both paths must be non-empty and both intervals non-zero, or construction throws
            // after logging; since m_logger is not set yet, the message goes to the Windows event
            // log.
            if ((m_sourceBin == "") || (m_destBin == "") || (m_fileDelIntvl == 0) || (m_newFileIntvl == 0))
            {
                LogMessageAndThrowException("Brightwave P2 Movie Import failed to start because it has not been configured correctly.");
            }

            // Fixed sub-folders of the card layout holding clip XML files, video MXF files and
            // audio MXF files.
            m_P2XmlSourceBin = m_sourceBin + @"\CONTENTS\CLIP";
            m_P2VideoSourceBin = m_sourceBin + @"\CONTENTS\VIDEO";
            m_P2AudioSourceBin = m_sourceBin + @"\CONTENTS\AUDIO";

            // Logged before SetAppServerLog runs, so this debug message reaches the event log as
            // Information.
            LogMessage(EntryPtMsgType.Err_DebugMessage, String.Format("P2SourceBin is {0}", m_P2XmlSourceBin));

            // Convert it to Seconds
            m_fileDelIntvl *= 86400;

            // Convert it to milliseconds
            m_newFileIntvl *= 1000;

            // Only the root is created; the CONTENTS sub-folders are not, and FindNewP2Files just
            // returns while CLIP is missing.
            try
            {
                // Make sure the source directory exists
                // Create it if necessary
                if (!Directory.Exists(m_sourceBin))
                {
                    Directory.CreateDirectory(m_sourceBin);
                }
            }
            catch (Exception ex)
            {
                string exceptionMsg = String.Format("Unable to open the source directory. Ex: {0}", ex.Message);
                LogMessageAndThrowException(exceptionMsg);
            }
            // The token obtained here is stored in m_hUserToken; any failure aborts construction.
            try
            {
                UserCredentials creds = new UserCredentials("movie", "PASSWORD_PLACEHOLDER", ".", false);
                m_hUserToken = creds.GetUserToken();
            }
            catch (Exception ex)
            {
                string exceptionMsg = String.Format("Setting UserCredentials failed. Ex: {0}", ex.Message);
                LogMessageAndThrowException(exceptionMsg);
            }

            // Create the AppServerLog
            SetAppServerLog(iAppServer);
            // Create the Media Manager
            SetMediaManager(iAppServer);
            SetTransferQueue(iXfrQueue);

            // Must exist before GetLastCreatedFileInfo, which clears and adds to it.
            m_doneFiles = new ArrayList();

            try
            {
                GetLastCreatedFileInfo();
            }
            catch (Exception ex)
            {
                LogMessageAndThrowException(string.Format("GetLastCreateFileInfo throws exception. Brightwave XML Movie Import failed to start. Exception: {0}", ex.Message));
            }

            // Cleared before the thread starts so its first loop test sees false.
            m_stopImportMonitorFlag = false;
            try
            {
                Thread oMonitorThread;

                oMonitorThread = new Thread(new ThreadStart(P2ImportMonitor));
                // A background thread does not keep the process alive once the foreground threads
                // end.
                oMonitorThread.IsBackground = true;
                oMonitorThread.Start();
            }
            catch (Exception ex)
            {
                string exceptionMsg = String.Format("Creating and starting new thread for P2ImportMonitor failed. Ex: {0}", ex.Message);
                LogMessageAndThrowException(exceptionMsg);
            }
        }

        /// <summary>
        /// Only sets the flag and does not wait: a flag set during a sleep still allows one more
        /// pass before the thread exits.
        /// </summary>
        public void StopImportMonitor()
        {
            LogMessage(EntryPtMsgType.Err_Info, "StopImportMonitor is called");
            m_stopImportMonitorFlag = true;
        }

        /// <summary>
        /// Accepts a name only if it is non-empty, holds no character from GetInvalidFileNameChars
        /// (which includes the path separators) and is not made only of dots: "A0001" passes,
        /// "A/01" and ".." fail. Both clip names become parts of file and asset paths.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.Trim('.').Length > 0;
        }

        /// <summary>
        /// Replaces the last dot with an underscore and appends ".idx": "D:\src\0001AB.A1" becomes
        /// "D:\src\0001AB_A1.idx". Writing, moving and deleting index files all go through this
        /// mapping, so they stay in step. A name with no dot, or a dot only at position 0, throws,
        /// and every exception is rethrown as a plain Exception with a prefix.
        /// </summary>
        private string GetIndexFileName(string strMediaFile)
        {
            try
            {
                int extIndex;

                extIndex = strMediaFile.LastIndexOf('.');
                if (extIndex <= 0)
                {
                    throw new Exception(String.Format("Invalid media file name '{0}'.", strMediaFile));
                }

                return String.Format("{0}_{1}.idx", strMediaFile.Substring(0, extIndex), strMediaFile.Substring(extIndex + 1));
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("GetIndexFileName() exception. Ex: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Returns true for any non-zero handle from the license server; since the handle is
        /// unsigned, the &lt;= 0 test only catches 0.
        /// </summary>
        private bool IsLicensed()
        {
            ILicenseHandler lh;
            uint hLic;

            lh = new LicenseHandlerClass();
            hLic = lh.LcFindLicense("K2-P2ImportService", 0);

            if (hLic <= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Scans only the top level of the source root, not the CLIP folder, and only names whose
        /// extension is exactly ".xml", compared case-sensitively here. With files present but no
        /// .xml among them, the time stays DateTime.MinValue.
        /// </summary>
        private void GetLastCreatedFileInfo()
        {
            String[] allFiles;

            allFiles = Directory.GetFiles(m_sourceBin);
            if (allFiles.Length == 0)
            {
                // There is no file in source bin yet. 
                // Use the current time as last create time. 
                m_lastCreateTime = DateTime.Now;
                return;
            }

            foreach (string strFile in allFiles)
            {
                FileInfo fileInfo;

                fileInfo = new FileInfo(strFile);

                // only care about xml files
                if (fileInfo.Extension != ".xml")
                {
                    continue;
                }

                // Trace with a.xml at t1, then b.xml and c.xml both at a later t2: b replaces a
                // and clears the list, then c ties and is added, giving last file b and list [c].
                // The result depends on the order GetFiles returns.
                if (fileInfo.CreationTime > m_lastCreateTime)
                {
                    m_lastCreateTime = fileInfo.CreationTime;
                    m_lastCreateFile = strFile;
                    if (m_doneFiles.Count != 0)
                    {
                        m_doneFiles.RemoveRange(0, m_doneFiles.Count);
                    }
                }
                else if (fileInfo.CreationTime == m_lastCreateTime)
                {
                    // this happens when there are two or more
                    // files created in the same second.
                    m_doneFiles.Add(strFile);
                }
            }
        }

        // Create the app server log instance and store it in our member variable
        public void SetAppServerLog(IAppServer appServer)
        {
            m_logger = appServer.CreateLog("P2Import");
            // A null log is reported but not fatal; LogMessage then keeps writing to the event
            // log.
            if (m_logger == null)
            {
                LogMessage(EntryPtMsgType.Err_Error, "CreateLog for P2Import failed. returned null");
            }
        }

        public void SetTransferQueue(IXfrQueue iXferQueue)
        {
            m_iXfrQueue = iXferQueue;
        }

        // Create the Media Manager instance and store it in our member variable
        public void SetMediaManager(IAppServer appServer)
        {
            // A null media manager is fatal, unlike a null log.
            m_iMediaMgr = appServer.CreateMediaMgr("P2Import");
            if (m_iMediaMgr == null)
            {
                LogMessageAndThrowException("CreateMediaMgr for P2Import failed. returned null");
            }

            try
            {
                // Example: "V:\Clips" gives temp "V:/Clips", the bin checked is
                // "edl/cmf//local/V:/Clips", and CreateBin receives "V:" and "Clips". With no
                // backslash, index is -1, Substring throws, and the catch turns that into a
                // startup failure.
                string temp = m_destBin.Replace('\\', '/');
                int index = temp.IndexOf('/');
                string cmf = string.Format("edl/cmf//local/{0}", temp);

                if (!m_iMediaMgr.BinExists(cmf))
                {
                    m_iMediaMgr.CreateBin(temp.Substring(0, index), temp.Substring(index + 1));
                    LogMessage(EntryPtMsgType.Err_Info, string.Format("Destination bin {0} has been created", m_destBin));
                }
                else
                {
                    LogMessage(EntryPtMsgType.Err_Info, string.Format("Destination bin {0} already exists. Won't create new bin", m_destBin));
                }
            }
            catch (Exception ex)
            {
                LogMessageAndThrowException(string.Format("Preparing destination bins failed. Exception: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Logs at critical level to the app server log, or as Error to the event log when no log
        /// exists yet, then always throws, so callers never continue past it.
        /// </summary>
        private void LogMessageAndThrowException(string errMsg)
        {
            if (m_logger != null)
            {
                m_logger.LogMsg(EntryPtMsgType.Err_CriticalError, 0, errMsg);
            }
            else
            {
                EventLog.WriteEntry("P2Import", errMsg, EventLogEntryType.Error);
            }

            throw new Exception(errMsg);
        }

        /// <summary>
        /// Without the app server log, maps Err_Error to Error, Err_Warning to Warning and every
        /// other type, debug messages included, to Information in the event log.
        /// </summary>
        private void LogMessage(EntryPtMsgType msgType, string errMsg)
        {
            if (m_logger != null)
            {
                m_logger.LogMsg(msgType, 0, errMsg);
            }
            else
            {
                if (msgType == EntryPtMsgType.Err_Error)
                {
                    EventLog.WriteEntry("P2Import", errMsg, EventLogEntryType.Error);
                }
                else if (msgType == EntryPtMsgType.Err_Warning)
                {
                    EventLog.WriteEntry("P2Import", errMsg, EventLogEntryType.Warning);
                }
                else
                {
                    EventLog.WriteEntry("P2Import", errMsg, EventLogEntryType.Information);
                }
            }
        }

        /// <summary>
        /// Sleeps first, so the first scan runs one poll interval after start. Exceptions from a
        /// pass are logged at debug level and the loop continues; the outer catch only sees
        /// failures outside FindNewP2Files, after which no further passes run.
        /// </summary>
        private void P2ImportMonitor()
        {
            try
            {
                while (!m_stopImportMonitorFlag)
                {
                    Thread.Sleep(m_newFileIntvl);

                    try
                    {
                        FindNewP2Files();
                    }
                    catch (Exception ex)
                    {
                        string exceptionMsg = String.Format("FindNewP2Files throws exception. Ex: {0}", ex.Message);
                        LogMessage(EntryPtMsgType.Err_DebugMessage, exceptionMsg);
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage(EntryPtMsgType.Err_Error, string.Format("P2ImportMonitor has stopped unexpectedly. No more files will be imported. Ex: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Runs one scan of the CLIP folder. For each XML it checks that the file is free, parses
        /// the clip metadata under the first matching namespace, maps the codec to track and format
        /// names, waits until every MXF file can be opened, creates an editor for the new asset,
        /// copies each MXF to a raw file, generates index files, loads the movie XML, adds memo
        /// metadata, moves the media into the destination and finally deletes the sources and the
        /// XML.
        /// </summary>
        public void FindNewP2Files()
        {
            // Raw and index files written into the source root for the current clip; the catch
            // deletes them if the import fails.
            List<string> toBeDeleted = new List<string>();
            // Declared outside the loop so the catch can detach and delete the asset being built;
            // reset to null after each success and each failure.
            ISimpleEditor2 simpleEditor = null;

            try
            {
                // No CLIP folder means no card content yet; the pass ends quietly.
                if (!Directory.Exists(m_P2XmlSourceBin))
                {
                    return;
                }

                String[] filesList = Directory.GetFiles(m_P2XmlSourceBin);

                foreach (string cFile in filesList)
                {
                    // Each XML is imported in its own try, so a bad file is renamed .failed alone and
                    // the pass goes on with the next one.
                    toBeDeleted.Clear();
                    try
                    {
                    string videoFormat = string.Empty;
                    int duration = 0;
                    string clipName = string.Empty;
                    string userClipName = string.Empty;
                    string newVideoTrackFileName = string.Empty;
                    string newVideoIndexFileName = string.Empty;
                    string extendedCmfName = string.Empty;
                    int offsetToVideo = 0;
                    string videoExt = string.Empty;
                    string videoClass = "Unknown";

                    try
                    {
                        // FileMode.Open neither creates nor truncates. The open fails, for
                        // example, while another process holds the file without sharing it for
                        // writing, and any failure skips the file until the next pass without
                        // renaming it.
                        FileStream myStream = File.Open(cFile, FileMode.Open, FileAccess.Write);
                        // If we could open this exclusively, then the file must not be in use by 
                        // the FTP server
                        myStream.Close();
                    }
                    catch (Exception)
                    {
                        // The file must be in use by the FTP server. 
                        // Skip it and process it next time
                        continue;
                    }
                    // Comes after the open test, so every file in the folder is opened; .failed
                    // files are dropped here on each later pass.
                    FileInfo fi = new FileInfo(cFile);

                    // only care about xml files
                    if (string.Compare(fi.Extension, ".xml", true) != 0)
                    {
                        continue;
                    }

                    LogMessage(EntryPtMsgType.Err_DebugMessage, string.Format("Processing XML File {0}", cFile));

                    XmlDocument myDXDocument = new XmlDocument();
                    // With no resolver, external DTDs and entities are not fetched while loading.
                    myDXDocument.XmlResolver = null;
                    XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(myDXDocument.NameTable);
                    xmlnsManager.AddNamespace("ns", "urn:schemas-Professional-Plug-in:P2:ClipMetadata:v3.1");
                    myDXDocument.Load(cFile);

                    // The version 3.1 namespace is tried first; the block below retries with 3.0,
                    // 2.0, 1.0 and then no namespace, binding the same "ns" prefix each time so
                    // every later query uses whichever one matched.
                    XmlNode clipContent = myDXDocument.SelectSingleNode("//ns:P2Main/ns:ClipContent", xmlnsManager);
                    if (clipContent == null)
                    {
                        xmlnsManager.AddNamespace("ns", "urn:schemas-Professional-Plug-in:P2:ClipMetadata:v3.0");
                        clipContent = myDXDocument.SelectSingleNode("//ns:P2Main/ns:ClipContent", xmlnsManager);

                        if (clipContent == null)
                        {
                            xmlnsManager.AddNamespace("ns", "urn:schemas-Professional-Plug-in:P2:ClipMetadata:v2.0");
                            clipContent = myDXDocument.SelectSingleNode("//ns:P2Main/ns:ClipContent", xmlnsManager);
                        }

                        if (clipContent == null)
                        {
                            xmlnsManager.AddNamespace("ns", "urn:schemas-Professional-Plug-in:P2:ClipMetadata:v1.0");
                            clipContent = myDXDocument.SelectSingleNode("//ns:P2Main/ns:ClipContent", xmlnsManager);
                        }

                        if (clipContent == null)
                        {
                            xmlnsManager.AddNamespace("ns", "");
                            clipContent = myDXDocument.SelectSingleNode("//ns:P2Main/ns:ClipContent", xmlnsManager);
                        }

                        // No ClipContent under any namespace: the XML is renamed .failed and the
                        // next file is taken.
                        if (clipContent == null)
                        {
                            LogMessage(EntryPtMsgType.Err_Info, string.Format("XML File {0} is not a valid P2 XML. Rename it to {0}.failed", cFile));
                            fi.MoveTo(cFile + ".failed");
                            continue;
                        }
                    }

                    // A missing ClipName, Duration, VideoFormat, Codec, FrameRate or
                    // StartByteOffset node throws a NullReferenceException. The catch below renames
                    // the XML .failed and the pass goes on.
                    clipName = clipContent.SelectSingleNode("./ns:ClipName", xmlnsManager).InnerText;

                    // UserClipName is optional; a missing node leaves the empty string, and the
                    // clip name is used instead.
                    try
                    {
                        userClipName = clipContent.SelectSingleNode("./ns:ClipMetadata/ns:UserClipName", xmlnsManager).InnerText;
                    }
                    catch (Exception)
                    { }

                    if (userClipName == string.Empty)
                    {
                        userClipName = clipName;
                    }

                    // Both names are checked because clipName builds the MXF and raw file names
                    // while userClipName builds the asset name and destination folder.
                    if (!IsPlainFileName(clipName) || !IsPlainFileName(userClipName))
                    {
                        LogMessage(EntryPtMsgType.Err_Info, string.Format("XML File {0} contains an invalid clip name. Rename it to {0}.failed", cFile));
                        fi.MoveTo(cFile + ".failed");
                        continue;
                    }

                    int index = m_destBin.IndexOf('\\');
                    // Example with m_destBin "V:\Clips" and user name "Interview": destCmf is
                    // "V:\media\Clips\Interview.cmf", the folder that receives the raw and index
                    // files at the end.
                    string destCmf = Path.GetFullPath(string.Format("{0}\\media\\{1}\\{2}.cmf", m_destBin.Substring(0, index), m_destBin.Substring(index + 1), userClipName));
                    // A non-numeric Duration throws FormatException, which the per-file catch
                    // handles by renaming the XML .failed.
                    duration = Convert.ToInt32(clipContent.SelectSingleNode("./ns:Duration", xmlnsManager).InnerText);

                    LogMessage(EntryPtMsgType.Err_Info, string.Format("New Asset Name = {0}, duration = {1} frames", clipName, duration));

                    XmlNode videoNode = clipContent.SelectSingleNode("./ns:EssenceList/ns:Video", xmlnsManager);
                    if (videoNode == null)
                    {
                        LogMessage(EntryPtMsgType.Err_Info, string.Format("XML File {0} does not contain video track. Rename it to {0}.failed", cFile));
                        fi.MoveTo(cFile + ".failed");
                        continue;
                    }

                    LogMessage(EntryPtMsgType.Err_DebugMessage, "Found Video Node");

                    // Only MXF-wrapped clips are imported, compared case-insensitively.
                    if (string.Compare(videoNode.SelectSingleNode("./ns:VideoFormat", xmlnsManager).InnerText, "MXF", true) != 0)
                    {
                        LogMessage(EntryPtMsgType.Err_Info, string.Format("XML File {0} is not MXF format. Rename it to {0}.failed", cFile));
                        fi.MoveTo(cFile + ".failed");
                        continue;
                    }

                    XmlNode codecNode = videoNode.SelectSingleNode("./ns:Codec", xmlnsManager);
                    String codecInfo = codecNode.InnerText;

                    XmlNode frameNode = videoNode.SelectSingleNode("./ns:FrameRate", xmlnsManager);
                    string frameRate = frameNode.InnerText;

                    LogMessage(EntryPtMsgType.Err_DebugMessage, string.Format("codecInfo = {0}", codecInfo));
                    string trackType = string.Empty;
                    string segmentType = string.Empty;
                    string fileType = string.Empty;
                    String ext = string.Empty;
                    // The codec text picks the track, segment and file type names and the raw file
                    // extension. AVC-I also reads the Class attribute of Codec, later parsed as an
                    // integer, so a missing or non-numeric attribute fails the import through the
                    // catch.
                    if (codecInfo.Contains("AVC-I"))
                    {
                        trackType = "PdrAvciVideoTrack";
                        segmentType = "AvciSegment";
                        fileType = "FileTypeAvciVideo";

                        videoClass = codecNode.Attributes["Class"].Value;
                        ext = ".I0";
                    }
                    else if (codecInfo.Contains("DV25"))
                    {
                        trackType = "PdrDvcpro25Track";
                        segmentType = "DVCPRO25Segment";
                        fileType = "FileTypeDvcpro25Video";
                        videoClass = "Unknown";
                        ext = ".D0";
                    }
                    else if (codecInfo.Contains("DV50"))
                    {
                        trackType = "PdrDvcpro50Track";
                        segmentType = "DVCPRO50Segment";
                        fileType = "FileTypeDvcpro50Video";
                        videoClass = "Unknown";
                        ext = ".E0";
                    }
                    else if (codecInfo.Contains("DV100"))
                    {
                        trackType = "PdrDvcproHdTrack";
                        segmentType = "DVCPROHDSegment";
                        fileType = "FileTypeDvcproHdVideo";
                        videoClass = "Unknown";
                        ext = ".F0";
                    }
                    else
                    {
                        LogMessage(EntryPtMsgType.Err_Info, string.Format("Unrecognized video format {0}. Rename it to {1}.failed", codecInfo, cFile));
                        fi.MoveTo(cFile + ".failed");
                        continue;
                    }

                    // Every accepted format doubles Duration, so 300 becomes 600, which then sets
                    // the track lengths, the index clip length and MarkOut. 1080 and 720 are told
                    // apart by the codec text, while other sizes fall back to the FrameRate node;
                    // any other rate renames the XML .failed.
                    if (codecInfo.Contains("1080"))
                    {
                        if (codecInfo.Contains("59.94i"))
                        {
                            videoFormat = "Format1080_29_97Hz_2To1";
                            duration *= 2;
                        }
                        else if (codecInfo.Contains("50i"))
                        {
                            videoFormat = "Format1080_25Hz_2To1";
                            duration *= 2;
                        }
                        else
                        {
                            LogMessage(EntryPtMsgType.Err_Info, string.Format("XML File {0} is 1080i, but framerate is not 59.94i or 50i. Rename it to {0}.failed", cFile));
                            fi.MoveTo(cFile + ".failed");
                            continue;
                        }
                    }
                    else if (codecInfo.Contains("720"))
                    {
                        if (codecInfo.Contains("59.94p"))
                        {
                            videoFormat = "Format720_59_94Hz_1To1";
                            duration *= 2;
                        }
                        else if (codecInfo.Contains("50p"))
                        {
                            videoFormat = "Format720_50Hz_1To1";
                            duration *= 2;
                        }
                        else
                        {
                            LogMessage(EntryPtMsgType.Err_Info, string.Format("XML File {0} is 720p, but framerate is not 59.94p or 50p. Rename it to {0}.failed", cFile));
                            fi.MoveTo(cFile + ".failed");
                            continue;
                        }
                    }
                    else
                    {
                        if (frameRate.Contains("59.94"))
                        {
                            videoFormat = "Format525_60Hz_2To1";
                            duration *= 2;
                        }
                        else if (frameRate.Contains("50"))
                        {
                            videoFormat = "Format625_50Hz_2To1";
                            duration *= 2;
                        }
                        else
                        {
                            LogMessage(EntryPtMsgType.Err_Info, string.Format("XML File {0} contains unrecognized videoformat/framerate. Renaming it to {0}.failed", cFile));
                            fi.MoveTo(cFile + ".failed");
                            continue;
                        }
                    }

                    // Video is read from VIDEO\<clipName>.mxf, and its raw copy is named clipName
                    // plus the codec extension, such as "0001AB.I0", in the source root.
                    string strVideoTrackFileName = m_P2VideoSourceBin + @"\" + clipName + @".mxf";
                    newVideoTrackFileName = clipName + ext;

                    XmlNode videoIndexNode = clipContent.SelectSingleNode("./ns:EssenceList/ns:Video/ns:VideoIndex/ns:StartByteOffset", xmlnsManager);
                    // Byte offset of the essence inside the MXF file; the raw copy starts reading
                    // here.
                    offsetToVideo = Convert.ToInt32(videoIndexNode.InnerText);

                    // Look for audio tracks
                    XmlNodeList audioNodes = clipContent.SelectNodes("./ns:EssenceList/ns:Audio", xmlnsManager);
                    if (audioNodes == null)
                    {
                        LogMessage(EntryPtMsgType.Err_Info, string.Format("XML File {0} does not contain any audio track. Rename it to {0}.failed", cFile));
                        fi.MoveTo(cFile + ".failed");
                        continue;
                    }

                    // With no Audio nodes the arrays are empty and the movie is built from the
                    // video track alone.
                    int numAudioTracks = audioNodes.Count;
                    LogMessage(EntryPtMsgType.Err_DebugMessage, string.Format("Found {0} Audio Nodes", numAudioTracks));

                    string[] strAudioTrackFileName = new string[numAudioTracks];
                    string[] newAudioTrackFileName = new string[numAudioTracks];
                    int[] offsetToAudio = new int[numAudioTracks];
                    int[] audioSampleRate = new int[numAudioTracks];
                    int[] audioSampleSize = new int[numAudioTracks];
                    // Audio file names pad the index to two digits below 10: clip "0001AB" gives
                    // AUDIO\0001AB03.mxf for i = 3 and AUDIO\0001AB12.mxf for i = 12, with raw
                    // names "0001AB.A3" and "0001AB.A12".
                    for (int i = 0; i < audioNodes.Count; i++)
                    {
                        if (i < 10)
                        {
                            strAudioTrackFileName[i] = m_P2AudioSourceBin + @"\" + clipName + @"0" + i + @".mxf";
                        }
                        else
                        {
                            strAudioTrackFileName[i] = m_P2AudioSourceBin + @"\" + clipName + i + @".mxf";
                        }
                        newAudioTrackFileName[i] = clipName + ".A" + i;

                        audioSampleRate[i] = Convert.ToInt32(audioNodes[i].SelectSingleNode("./ns:SamplingRate", xmlnsManager).InnerText);
                        audioSampleSize[i] = Convert.ToInt32(audioNodes[i].SelectSingleNode("./ns:BitsPerSample", xmlnsManager).InnerText);
                        offsetToAudio[i] = Convert.ToInt32(audioNodes[i].SelectSingleNode("./ns:AudioIndex/ns:StartByteOffset", xmlnsManager).InnerText);
                        LogMessage(EntryPtMsgType.Err_DebugMessage, string.Format("Audio{0} file name = {1}, sampleRate = {2}, bitsPerSample = {3}, startOffSet = {4}",
                            i, strAudioTrackFileName[i], audioSampleRate[i], audioSampleSize[i], offsetToAudio[i]));
                    }

                    // Check that the P2 video and audio files are there
                    // Don't start the import until all files are done with FTP
                    try
                    {
                        // If any data file fails to open, the XML is left as it is and retried
                        // next pass; nothing has been created for the clip yet.
                        FileStream myStream = File.Open(strVideoTrackFileName, FileMode.Open, FileAccess.Write);
                        myStream.Close();
                        for (int k = 0; k < numAudioTracks; k++)
                        {
                            myStream = File.Open(strAudioTrackFileName[k], FileMode.Open, FileAccess.Write);
                            myStream.Close();
                        }
                    }
                    catch (Exception)
                    {
                        LogMessage(EntryPtMsgType.Err_Info, string.Format("Data files for clip {0} is not ready yet. Will wait and try again later.", userClipName));
                        continue;
                    }

                    bool importOK = true;
                    // With "V:\Clips" and "Interview" the asset URI is
                    // "edl/cmf//local/V:/Clips/Interview".
                    String strNewAssetName = String.Format("edl/cmf//local/{0}/{1}", m_destBin.Replace('\\', '/'), userClipName);

                    //
                    // Check if clip already exists 
                    //
                    if (m_iMediaMgr.AssetExists(strNewAssetName))
                    {
                        // The XML is renamed before the throw, so the catch finds no file to
                        // rename; simpleEditor is still null here, so no asset is deleted.
                        fi.MoveTo(cFile + ".failed");
                        throw (new Exception(String.Format("Clip {0} already exists.  Will not import.", strNewAssetName)));
                    }

                    // From here on, any failure makes the catch delete this asset by its URI.
                    simpleEditor = (ISimpleEditor2)m_iMediaMgr.CreateEditor(strNewAssetName);

                    bool prepareRawOK = false;
                    if (trackType == "PdrAvciVideoTrack")
                    {
                        // AVC-I goes through the per-frame rewrite in PrepareRawAVCIFile with the
                        // Class as an integer; DV codecs are copied straight from the offset.
                        prepareRawOK = PrepareRawAVCIFile(strVideoTrackFileName, m_sourceBin + @"\" + newVideoTrackFileName, offsetToVideo, Int32.Parse(videoClass), codecInfo);
                    }
                    else
                    {
                        prepareRawOK = PrepareRawDataFile(strVideoTrackFileName, m_sourceBin + @"\" + newVideoTrackFileName, offsetToVideo);
                    }

                    if (prepareRawOK == false)
                    {
                        importOK = false;
                    }
                    else
                    {
                        // Each raw file is recorded only after it has been prepared; a failing
                        // audio track stops the loop, leaving the later tracks unprepared.
                        toBeDeleted.Add(m_sourceBin + @"\" + newVideoTrackFileName);
                        for (int j = 0; j < numAudioTracks; j++)
                        {
                            prepareRawOK = PrepareRawDataFile(strAudioTrackFileName[j], m_sourceBin + @"\" + newAudioTrackFileName[j], offsetToAudio[j]);
                            if (prepareRawOK == false)
                            {
                                importOK = false;
                                break;
                            }
                            toBeDeleted.Add(m_sourceBin + @"\" + newAudioTrackFileName[j]);
                        }
                    }

                    string indexDataVideo = string.Empty;
                    int sampleRate = 0;
                    int samplesSize = 0;
                    int dvType = 0;

                    // A failed preparation renames the XML first and then throws, so the catch
                    // deletes the asset and the recorded raw files but does not rename again.
                    if (!importOK)
                    {
                        LogMessage(EntryPtMsgType.Err_Info, string.Format("XML File {0} is not imported. Rename it to {0}.failed", cFile));
                        fi.MoveTo(cFile + ".failed");
                        throw (new Exception(String.Format("Raw data files for clip {0} could not be prepared.", userClipName)));
                    }
                    else
                    {
                        int startTimecode = 0;
                        int clipLength = duration;

                        IndexFileGenObjClass indexObj = new IndexFileGenObjClass();

                        if (trackType == "PdrAvciVideoTrack")
                        {
                            indexObj.GenerateAvcIntraVideoIndexFile(GetIndexFileName(m_sourceBin + @"\" + newVideoTrackFileName),
                                m_sourceBin + @"\" + newVideoTrackFileName, videoFormat, startTimecode, clipLength, out indexDataVideo, out sampleRate, out samplesSize);
                        }
                        else
                        {
                            // A non-zero dvType switches the class to "DVCAM", which is later
                            // written as DVCompressionType.
                            indexObj.GenerateDvVideoIndexFile(GetIndexFileName(m_sourceBin + @"\" + newVideoTrackFileName),
                            m_sourceBin + @"\" + newVideoTrackFileName, videoFormat, startTimecode, clipLength, out indexDataVideo, out dvType, out sampleRate);
                            if (dvType != 0)
                            {
                                videoClass = "DVCAM";
                            }

                        }

                        toBeDeleted.Add(GetIndexFileName(m_sourceBin + @"\" + newVideoTrackFileName));
                        for (int j = 0; j < numAudioTracks; j++)
                        {
                            // Audio index files are generated from the video format, sample size
                            // and clip length; the raw audio path itself is not passed.
                            indexObj.GenerateAudioIndexFile(GetIndexFileName(m_sourceBin + @"\" + newAudioTrackFileName[j]),
                            videoFormat, "PCM", audioSampleSize[j], startTimecode, clipLength);
                            toBeDeleted.Add(GetIndexFileName(m_sourceBin + @"\" + newAudioTrackFileName[j]));
                        }

                        LogMessage(EntryPtMsgType.Err_DebugMessage, string.Format("Processing new file {0}: Data files are ready.", userClipName));
                        String properties = "";

                        // append audio tracks
                        for (int i = 0; i < numAudioTracks; i++)
                        {
                            // Audio tracks are numbered from 1 and come before the video track in
                            // the XML, each with its own sample rate and size; the video track
                            // uses the rate and size returned by the index generator.
                            properties = AppendTrackInfoToXml(properties, "PdrAudioTrack", i + 1, duration,
                                 newAudioTrackFileName[i], audioSampleRate[i], audioSampleSize[i], videoFormat, indexDataVideo, videoClass,
                                string.Empty, string.Empty);
                        }
                        properties = AppendTrackInfoToXml(properties, trackType, 0, duration, newVideoTrackFileName, sampleRate, samplesSize,
                            videoFormat, indexDataVideo, videoClass, fileType, segmentType);

                        // The user clip name is escaped for the attribute; MarkOut equals the
                        // doubled duration, so the whole clip is marked.
                        String sxXml = String.Format("<?xml version=\"1.0\" ?><XML xmlns=\"PdrDB__1.0\"><Header Version=\"1.0\" /><Data><Movie MovieName=\"{0}\" MarkIn=\"0\" MarkOut=\"{1}\" VideoFormat=\"{2}\" ThumbnailMark=\"-1\"><Attributes Construction=\"StreamConstruction\" />{3}</Movie></Data></XML>",
                            System.Security.SecurityElement.Escape(userClipName), duration, videoFormat, properties);

                        simpleEditor.FromXml(sxXml);

                        try
                        {
                            // Memo text of the form "Key:Value" becomes a metadata extension:
                            // "Rating:4" adds the integer 4 and "Keywords:sea,boat" adds the
                            // string "sea,boat". Keys are case-sensitive, so other keys, text with
                            // no colon and text starting with a colon are ignored. Any error here,
                            // such as a non-numeric rating, is dropped without failing the import.
                            XmlNode memoList = clipContent.SelectSingleNode("./ns:ClipMetadata/ns:MemoList", xmlnsManager);

                            if (memoList != null)
                            {
                                XmlNodeList memos = memoList.SelectNodes("ns:Memo", xmlnsManager);

                                for (int i = 0; i < memos.Count; i++)
                                {
                                    string text = memos[i].SelectSingleNode("ns:Text", xmlnsManager).InnerText;

                                    int pos = text.IndexOf(':');
                                    if (pos > 0)
                                    {
                                        string key = text.Substring(0, pos);
                                        string value = text.Substring(pos + 1, text.Length - pos - 1);

                                        if (key.Equals("Rating"))
                                        {
                                            simpleEditor.CreateExtension("", -1, "Thomson", "Metadata", key, "1", Convert.ToInt32(value));
                                        }
                                        else if (key.Equals("Keywords"))
                                        {
                                            simpleEditor.CreateExtension("", -1, "Thomson", "Metadata", key, "1", value);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string errStr = ex.Message;
                        }

                        // Raw and index files are moved into destCmf, used as a folder, video
                        // first and then each audio track; index paths go through GetIndexFileName
                        // on both sides so their names match.
                        File.Move(m_sourceBin + @"\" + newVideoTrackFileName, destCmf + @"\" + newVideoTrackFileName);
                        File.Move(GetIndexFileName(m_sourceBin + @"\" + newVideoTrackFileName),
                            GetIndexFileName(destCmf + @"\" + newVideoTrackFileName));

                        for (int k = 0; k < numAudioTracks; k++)
                        {
                            File.Move(m_sourceBin + @"\" + newAudioTrackFileName[k], destCmf + @"\" + newAudioTrackFileName[k]);
                            File.Move(GetIndexFileName(m_sourceBin + @"\" + newAudioTrackFileName[k]),
                                GetIndexFileName(destCmf + @"\" + newAudioTrackFileName[k]));
                        }

                        // Set only after every media and index file is in place; the editor is
                        // then detached and cleared so that a later catch cannot delete the
                        // finished asset.
                        simpleEditor.SetProperty("clearconstructionstate", 0x00800000);

                        simpleEditor.Detach();
                        simpleEditor = null;

                        try
                        {
                            // The source MXF files are removed once the import has completed. Any
                            // error during the delete is ignored.
                            File.Delete(strVideoTrackFileName);
                            for (int j = 0; j < numAudioTracks; j++)
                            {
                                File.Delete(strAudioTrackFileName[j]);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        LogMessage(EntryPtMsgType.Err_Info, string.Format("New Movie {0} is imported. Removing file {1}", strNewAssetName, cFile));

                        File.Delete(cFile);
                    }
                    }
                    catch (Exception ex)
                    {
                // Per-clip failure path: logs the error, detaches and deletes the asset if an
                // editor is open, removes this clip's recorded files, and renames the XML .failed
                // if it still exists; the loop then moves to the next XML.
                String exceptionMsg = String.Format("Import failed: {0}", ex.Message);
                LogMessage(EntryPtMsgType.Err_Error, exceptionMsg);

                if (simpleEditor != null)
                {
                    // The URI is read before Detach; a failure while deleting the asset is
                    // ignored.
                    string uri = (string)simpleEditor.GetProperty("URI");
                    simpleEditor.Detach();

                    try
                    {
                        m_iMediaMgr.DeleteAsset(uri);
                        LogMessage(EntryPtMsgType.Err_Info, "Deleted " + uri + " after import failure.");
                    }
                    catch { }
                }

                // The list holds only this clip's files; it is cleared before each XML.
                foreach (string s in toBeDeleted)
                {
                    if (File.Exists(s))
                    {
                        File.Delete(s);
                    }
                }
                simpleEditor = null;
                if (File.Exists(cFile))
                {
                    LogMessage(EntryPtMsgType.Err_Info, string.Format("XML File {0} is not imported. Rename it to {0}.failed", cFile));
                    File.Move(cFile, cFile + ".failed");
                }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only by errors outside the per-file try, such as listing the folder.
                LogMessage(EntryPtMsgType.Err_Error, String.Format("Import failed: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Returns curXml with one Track element appended. Audio uses trackNumber in the PCM
        /// template; "PdrAvciVideotrack" is compared case-insensitively, so it matches
        /// "PdrAvciVideoTrack"; any other type fills a DV template whose element names come from
        /// trackType, fileType and segmentType. Video templates always write TrackNumber "1", and
        /// IndexFileName is derived from fileName. aspectRatio and videoClass are written as given;
        /// the caller passes indexDataVideo as aspectRatio.
        /// </summary>
        private string AppendTrackInfoToXml(string curXml, string trackType, int trackNumber, int clipLength,
            string fileName, int sampleRate, int sampleSize, string videoFormat,
            string aspectRatio, string videoClass, string fileType, string segmentType)
        {

            string track = string.Empty;

            if (String.Compare(trackType, "PdrAudioTrack", true) == 0)
            {
                track = string.Format("<Track TrackType=\"PdrAudioTrack\" TrackNumber=\"{0}\" TrackLength=\"{1}\"><Segment Duration=\"{1}\" StartPosition=\"0\" NumExtensions=\"0\"><MediaSegment FileType=\"FileTypeAudio\" MediaIn=\"0\" MediaOut=\"{1}\" FileName=\"{2}\" IndexFileName=\"{3}\" SampleRate=\"{4}\" SampleSize=\"{5}\" VideoFormat=\"{6}\"><AudioSegment AudioFormat=\"PCM\" /></MediaSegment></Segment></Track>",
                    trackNumber.ToString(), clipLength.ToString(), fileName, GetIndexFileName(fileName), sampleRate.ToString(), sampleSize.ToString(), videoFormat);
            }
            else if (String.Compare(trackType, "PdrTimeCodeTrack", true) == 0)
            {
                track = string.Format("<Track TrackType=\"PdrTimeCodeTrack\" TrackNumber=\"1\"><Segment><MediaSegment FileType=\"FileTypeTimecode\"><TimecodeSegment DropFrame=\"0\" /></MediaSegment></Segment></Track>");
            }
            else if (String.Compare(trackType, "PdrAvciVideotrack", true) == 0)
            {
                track = string.Format("<Track TrackType=\"PdrAvciVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\"><Segment Duration=\"{0}\" StartPosition=\"0\"><MediaSegment FileType=\"FileTypeAvciVideo\" MediaIn=\"0\" MediaOut=\"{0}\" FileName=\"{1}\" IndexFileName=\"{2}\" SampleRate=\"{3}\" SampleSize=\"{4}\" VideoFormat=\"{5}\"><AvciSegment AspectRatio=\"{6}\"><AvciParameters Class=\"{7}\"/></AvciSegment></MediaSegment></Segment></Track>",
                    clipLength.ToString(), fileName, GetIndexFileName(fileName), sampleRate, sampleSize, videoFormat, aspectRatio, videoClass);

            }
            else
            {
                track = string.Format("<Track TrackType=\"{8}\" TrackNumber=\"1\" TrackLength=\"{0}\"><Segment Duration=\"{0}\" StartPosition=\"0\"><MediaSegment FileType=\"{9}\" MediaIn=\"0\" MediaOut=\"{0}\" FileName=\"{1}\" IndexFileName=\"{2}\" SampleRate=\"{3}\" SampleSize=\"{4}\" VideoFormat=\"{5}\"><{10} AspectRatio=\"{6}\"><DVParameters DVCompressionType=\"{7}\"/></{10}></MediaSegment></Segment></Track>",
                    clipLength.ToString(), fileName, GetIndexFileName(fileName), sampleRate, sampleSize, videoFormat, aspectRatio, videoClass, trackType, fileType, segmentType);

            }
            

            return curXml + track;
        }

        /// <summary>
        /// Reads the 512-byte header plus the first 6 frame bytes at the offset, steps back 6
        /// bytes, then for each frameSize block writes the saved 518 bytes followed by the block
        /// minus its first 6 bytes. Each output block is therefore frameSize + 512 bytes: for 1080
        /// at 59.94 with class 50, a 232448-byte read gives 232960 bytes written.
        /// </summary>
        private bool PrepareRawAVCIFile(string inputFile, string outputFile, int startingOffset, int avciClass, string codec)
        {
            LogMessage(EntryPtMsgType.Err_DebugMessage, string.Format("PrepareRawAVCI {0} {1}", inputFile, outputFile));
            // A missing input or an existing output returns false before anything is written.
            if (!File.Exists(inputFile))
            {
                LogMessage(EntryPtMsgType.Err_Warning, string.Format("Input file {0} doesn't exist. Can't import.", inputFile));
                return false;
            }

            if (File.Exists(outputFile))
            {
                LogMessage(EntryPtMsgType.Err_Warning, string.Format("Output file {0} already exists. Can't import.", outputFile));
                return false;
            }

            try
            {
                int header = 512;
                int frameHeader = 6;
                byte[] frameHeaderInfo = new byte[header + frameHeader];

                // The buffer must hold the largest size GetFrameSize returns, 568320 bytes.
                byte[] wholeBuffer = new byte[573440];
                int bytesRead = 0;
                int startingPosition = startingOffset;
                int frameSize = GetFrameSize(avciClass, codec);

                FileStream inputStream = File.Open(inputFile, FileMode.Open, FileAccess.Read);

                inputStream.Position = startingPosition;

                BinaryReader inStream = new BinaryReader(inputStream);

                FileStream outputStream = File.Create(outputFile);
                BinaryWriter outStream = new BinaryWriter(outputStream);
                bytesRead = inStream.Read(frameHeaderInfo, 0, header + frameHeader);
                // Steps back so the first block starts 512 bytes after the offset, at the six
                // bytes just saved.
                inputStream.Position -= frameHeader;

                // The loop stops when a read returns 0 at the end of the file; a last short block
                // is still written with the saved header in front.
                while ((bytesRead = inStream.Read(wholeBuffer, 0, frameSize)) > 0)
                {
                    outStream.Write(frameHeaderInfo, 0, header + frameHeader);
                    outStream.Write(wholeBuffer, frameHeader, bytesRead - frameHeader);

                    // First read has different offset. Should start from the beginning after
                    // the first loop
                    startingPosition = 0;
                }

                inputStream.Close();
                outputStream.Close();

                return true;
            }
            catch (Exception ex)
            {
                LogMessage(EntryPtMsgType.Err_Warning, string.Format("Preparing AVC-I Raw file exception. InputFile {0}. Exception details: {1}", inputFile, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Copies the input from startingOffset to the end in 512 KiB blocks. Example: a
        /// 1,000,000-byte file with offset 4096 takes reads of 524288 and 471616 bytes and yields a
        /// 995904-byte output.
        /// </summary>
        private bool PrepareRawDataFile(string inputFile, string outputFile, int startingOffset)
        {
            if (!File.Exists(inputFile))
            {
                LogMessage(EntryPtMsgType.Err_Warning, string.Format("Input file {0} doesn't exist. Can't import.", inputFile));
                return false;
            }

            // An existing output returns false, so a raw file left over in the source root blocks
            // that clip until it is removed.
            if (File.Exists(outputFile))
            {
                LogMessage(EntryPtMsgType.Err_Warning, string.Format("Output file {0} already exists. Can't import.", outputFile));
                return false;
            }

            try
            {
                byte[] wholeBuffer = new byte[512 * 1024];
                int bytesRead = 0;
                int startingPosition = startingOffset;

                FileStream inputStream = File.Open(inputFile, FileMode.Open, FileAccess.Read);

                inputStream.Position = startingPosition;

                BinaryReader inStream = new BinaryReader(inputStream);

                FileStream outputStream = File.Create(outputFile);
                BinaryWriter outStream = new BinaryWriter(outputStream);

                while ((bytesRead = inStream.Read(wholeBuffer, 0, 512 * 1024)) > 0)
                {
                    outStream.Write(wholeBuffer, 0, bytesRead);

                    // First read has different offset. Should start from the beginning after
                    // the first loop
                    startingPosition = 0;
                }

                inputStream.Close();
                outputStream.Close();

                return true;
            }
            catch (Exception ex)
            {
                LogMessage(EntryPtMsgType.Err_Warning, string.Format("Preparing raw data file exception. InputFile {0}. Exception details: {1}", inputFile, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Chooses a fixed block size from the codec text and class: "59.94" and "1080" select
        /// among four pairs of totals, class 50 takes the smaller of the pair and any other class
        /// the larger, and 512 is subtracted from each. Example: codec text with "720" and "50p"
        /// and class 100 gives 284672 - 512 = 284160. Text with neither "59.94" nor "1080" falls to
        /// the last branch.
        /// </summary>
        private int GetFrameSize(int avciClass, string codec)
        {
            int header = 512;
            int frameSize = 0;

            if (codec.Contains("59.94"))
            {
                if (codec.Contains("1080"))
                {
                    if (avciClass == 50) { frameSize = 232960 - header; }
                    else { frameSize = 472576 - header; }
                }
                else
                {
                    if (avciClass == 50) { frameSize = 116736 - header; }
                    else { frameSize = 236544 - header; }
                }
            }
            else
            {
                if (codec.Contains("1080"))
                {
                    if (avciClass == 50) { frameSize = 281088 - header; }
                    else { frameSize = 568832 - header; }
                }
                else
                {
                    if (avciClass == 50) { frameSize = 140800 - header; }
                    else { frameSize = 284672 - header; }
                }
            }

            return frameSize;
        }
    }
}
