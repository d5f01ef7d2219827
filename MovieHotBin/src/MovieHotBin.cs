/*
 * Watches a source folder for XML movie descriptions, turns each one into a movie asset in a
 * destination bin and moves the media it names into that movie's folder. The constructor reads its
 * settings from the registry, checks the license, prepares both folders, seeds the "newest file
 * seen" mark from the files already present and starts a background thread that polls the folder.
 * Each poll snapshots and clears the list of files already handled at the newest creation time,
 * starts one thread per new XML file and purges old XML files. Each import thread waits until the
 * file can be read, builds a file map, generates index files and movie XML per track, creates the
 * asset through the media manager and moves the media and index files. It then deletes the XML
 * file; if any step before that failed, it moves the media back and deletes the partial asset.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using IxmeZo.Mseries.AppServer;
using IxmeZo.Mseries.AppServerLog;
using IxmeZo.Mseries.MediaMgr;
using IxmeZo.Mseries.Editor;
using IxmeZo.Mseries.Security;
using IxmeZo.Mseries.TransferQueue;

using System.IO;

using System.Xml;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using Interop.LicenseServer;
using Interop.IndexFileGenerator;  

namespace MovieHotBin
{
	public class MovieHotBin
	{
		/// <summary>
		/// Folder polled for XML files; media and generated index files also live here until the
		/// import moves them.
		/// </summary>
		private String m_sourceBin = String.Empty;
		/// <summary>
		/// Destination bin as "volume\bin", such as "V:\News"; both the asset path and the media
		/// folder path are split at its first backslash.
		/// </summary>
		private String m_destBin = String.Empty;
		/// <summary>
		/// Read as days, stored as seconds by the constructor; older XML files are purged once they
		/// pass this age.
		/// </summary>
		private int m_fileDelIntvl;
		/// <summary>
		/// Read as seconds, stored as milliseconds; it is the sleep between polls.
		/// </summary>
		private int m_newFileIntvl;
		/// <summary>
		/// Highest creation time accepted so far; a poll imports only XML files created after it,
		/// or at it and not yet handled.
		/// </summary>
		private DateTime m_lastCreateTime = DateTime.MinValue;
		/// <summary>
		/// The file whose creation time set the mark above, so a file with that same time is not
		/// imported twice.
		/// </summary>
		private String m_lastCreateFile = String.Empty;
	    /// <summary>
	    /// Set by StopImportMonitor; checked once per poll and by the wait loop in ImportFile.
	    /// </summary>
	    private bool m_stopImportMonitorFlag;
		/// <summary>
		/// Other files that share the exact creation time of the mark; FindNewFiles copies and
		/// clears it at the start of each pass and adds to it again during the pass.
		/// </summary>
		private System.Collections.ArrayList m_doneFiles;
		/// <summary>
		/// Token fetched in the constructor for the local account used by imports.
		/// </summary>
		private int m_hUserToken;
		/// <summary>
		/// Set from the constructor argument; the poll loop treats a null value as "not ready yet".
		/// </summary>
		private IXfrQueue m_iXfrQueue;
		private IMediaMgr m_iMediaMgr;
		private IAppServerLog m_logger;

		/// <summary>
		/// Any failure here throws, so no poll thread is left running unless every earlier step
		/// succeeded. The steps depend on each other: the bins must be read before the bin checks,
		/// the logger is attached before the media manager so its errors reach the server log, and
		/// the mark must be seeded before the thread starts.
		/// </summary>
		public MovieHotBin(IAppServer iAppServer, IXfrQueue iXfrQueue)
		{
			// Get settings from the registry
			//
			String keyName = @"HKEY_LOCAL_MACHINE\Software\IxmeZo Group\XmlImport";
			// A missing "Enable" value gives null and leaves the import enabled; only a value that
			// converts to false stops it.
			Object enableObject = Microsoft.Win32.Registry.GetValue(keyName, "Enable", null);
			if (enableObject != null && !Convert.ToBoolean(enableObject))
			{
				throw new System.Exception("XmlImport is not enabled");
			}

			// Check license
			//
			if (!IsLicensed())
			{
				throw new System.Exception("Fabrikam XML Movie Import is not licensed");
			}

			// Continue to initialize
			//
			m_sourceBin = (String) Microsoft.Win32.Registry.GetValue(keyName, "SrcBin", "");
			// A missing value yields the "" or 0 default, which the check below rejects.
			m_destBin = (String) Microsoft.Win32.Registry.GetValue(keyName, "DstBin", "");
			m_fileDelIntvl = Convert.ToInt32(Microsoft.Win32.Registry.GetValue(keyName, "DelInterval", 0));
			m_newFileIntvl = Convert.ToInt32(Microsoft.Win32.Registry.GetValue(keyName, "PollInterval", 0));

			// Both folders and both intervals are required; a zero interval would make the poll
			// loop spin without sleeping or purge every older file at once.
			if (m_sourceBin == "" || m_destBin == "" || m_fileDelIntvl == 0 || m_newFileIntvl == 0)
			{
				LogMessageAndThrowException("Fabrikam XML Movie Import failed to start because it has not been configured correctly.");
			}

			// Days to seconds: 7 becomes 7 * 86400 = 604800, which is compared against file age
			// with AddSeconds.
			m_fileDelIntvl *= 60 * 60 * 24;	// in seconds
			// Seconds to milliseconds for Thread.Sleep: 30 becomes 30000.
			m_newFileIntvl *= 1000;			// in milliseconds
		
			// Open the source directory.
			//
			try
			{
				// The source folder is created if it is missing, so a fresh setup can start with
				// just the registry values.
				if (!Directory.Exists(m_sourceBin))
				{
					Directory.CreateDirectory(m_sourceBin);
				}
			}
			catch (Exception e)
			{
				String msg = String.Format("Unable to open the source directory. Ex: {0}", e.Message);
				LogMessageAndThrowException(msg);
			}

			// Get the user info for impersonation
			//
			try
			{
				// Only the token is kept; DoImportFile builds its own credentials when it deletes
				// the XML file.
				UserCredentials userCred = new UserCredentials("movie", "MOVIE_ACCOUNT_PASSWORD", ".", false);
				m_hUserToken = userCred.GetUserToken();
			}
			catch (Exception e)
			{
				String msg = String.Format("Setting UserCredentials failed. Ex: {0}", e.Message);
				LogMessageAndThrowException(msg);
			}

			// Attach to service stuffs
			//
			SetAppServerLog(iAppServer);
			// SetMediaManager uses m_destBin, which was read above, and it creates the destination
			// bin if it is missing.
			SetMediaManager(iAppServer);
			SetTransferQueue(iXfrQueue);

			// Get the last created file.
			//
			m_doneFiles = new System.Collections.ArrayList();
			// With an empty m_doneFiles list, existing XML files at the newest creation time are
			// recorded as handled, so a restart does not import them again.
			try
			{
				GetLastCreatedFileInfo();
			}
			catch (Exception ex)
			{
				LogMessageAndThrowException("GetLastCreateFileInfo throws exception. Fabrikam XML Movie Import failed to start. Exception: " + ex.Message);
			}

			// Start monitoring file inport
			//
			m_stopImportMonitorFlag = false;
			// A background thread does not keep the process alive on shutdown; the constructor
			// returns as soon as the thread starts.
			System.Threading.Thread importMonitor;
			try
			{
				importMonitor = new System.Threading.Thread(ImportMonitor);
				importMonitor.IsBackground = true;
				importMonitor.Start();
			}
			catch (Exception e)
			{
				String msg = String.Format("Creating and starting new thread for ImportMonitor failed. Ex: {0}", e.Message);
				LogMessageAndThrowException(msg);
			}
		}

		/// <summary>
		/// Only raises the flag: the poll thread notices it after its current sleep and pass, so
		/// stopping can take up to one poll interval.
		/// </summary>
		public void StopImportMonitor()
		{
			LogMessage(EntryPtMsgType.eMsgDebug, "StopImportMonitor is called");
			m_stopImportMonitorFlag = true;
		}

		/// <summary>
		/// Runs on the background thread for the lifetime of the service. It sleeps first and then
		/// scans, so the first scan happens one interval after start.
		/// </summary>
		private void ImportMonitor()
		{
			try
			{
				Int32 count = 0;
				// Each exception thrown by a single pass is caught inside the loop, so one bad
				// pass does not end polling; only an exception outside that inner try reaches the
				// outer handler and ends the thread.
				while (m_stopImportMonitorFlag == false)
				{
					// Delay and wait until it's the next time that we need to check for a new file.
					System.Threading.Thread.Sleep(m_newFileIntvl);
				
					// Check to see if we have initialized.
					if (m_iXfrQueue == null)
					{
						// With the queue still null, the loop waits through the first ten
						// intervals; on the eleventh it logs and sets the stop flag, and the
						// continue then ends the loop.
						if (count == 10)
						{
							LogMessage(EntryPtMsgType.eMsgError, "XfrQueue is not initialized. Fabrikam XML Movie Inport Service failed.");
							StopImportMonitor();
						}
						++count;
						continue;
					}

					// Import any new files.
					try
					{
						// Each new file gets its own import thread, so this returns without
						// waiting for any import to finish.
						FindNewFiles();
					}
					catch (Exception ex)
					{
						String retMsg = String.Format("FindNewFiles throws exception. Ex: {0}", ex.Message);
						LogMessage(EntryPtMsgType.eMsgInfo, retMsg);
					}
				}
			}
			catch (Exception ex)
			{
				LogMessage(EntryPtMsgType.eMsgError, "FileImportWatcher has stopped unexpectedly. No more files will be imported. Ex: " + ex.Message);
			}
		}


		/// <summary>
		/// Sorts every XML file in the source folder into three cases against the mark kept from
		/// the previous pass: newer (import and move the mark), equal (import unless it was already
		/// handled) or older (purge once it exceeds the deletion age).
		/// </summary>
		public void FindNewFiles()
		{
			// The handled list is copied to an array and then emptied, so this pass compares
			// against the previous pass's names while it collects new ones into the list.
			Int32 count = m_doneFiles.Count;
			String[] doneFiles = null;
			// Local copies fix the comparison point for the whole pass, while the fields may move
			// forward as newer files are found.
			DateTime lastCreateTime = m_lastCreateTime;
			String lastCreateFile = m_lastCreateFile;
			
			if (count > 0)
			{
				doneFiles = new String[count];
				m_doneFiles.CopyTo(doneFiles);
				m_doneFiles.RemoveRange(0, count);
			}
	
			// Process files
			//
			// The time is taken before the listing, so that a file created while the folder is
			// scanned is newer than the time stored below.
			DateTime listTime = DateTime.Now;
			// GetFiles returns no fixed order, so which file ends up setting the mark depends on
			// listing order when several files are new.
			String[] importFileList = Directory.GetFiles(m_sourceBin);
			Boolean newFile = false;
			for (int i=0; i<importFileList.Length; ++i)
			{
				FileInfo file = new FileInfo(importFileList[i]);
				// The comparison is exact and case-sensitive, so "clip.XML" is neither imported
				// nor purged.
				if (file.Extension != ".xml")
				{
					continue;
				}

				// Compared with the mark as it stood when the pass began, so every file newer than
				// that is imported even if another file in this pass moved the field further.
				if (file.CreationTime > lastCreateTime)
				{
					// Compared with the field, which may already have advanced in this pass; a
					// file that ties it joins the handled list and a file between the two times is
					// imported without being recorded.
					if (file.CreationTime > m_lastCreateTime)
					{
						m_lastCreateTime = file.CreationTime;
						m_lastCreateFile = importFileList[i];
					}
					else if (file.CreationTime == m_lastCreateTime)
					{
						// A tie at the new mark is remembered so the next pass, which sees the
						// same time, will skip this file.
						m_doneFiles.Add(importFileList[i]);
					}
					newFile = true;
					// The file name is passed as the thread's start object; ImportFile casts it
					// back to a string.
					Thread tempThread = new Thread(ImportFile);
					tempThread.IsBackground = true;
					tempThread.Start(importFileList[i]);
				}
				else if (file.CreationTime == lastCreateTime)
				{
					// At the old mark, a file counts as handled if it set the mark or was in the
					// handled list copied at the start of the pass.
					Boolean done = false;
					if (importFileList[i] == lastCreateFile)
					{
						done = true;
					}
					else if (doneFiles != null)
					{
						for (int j=0; j<doneFiles.Length; ++j)
						{
							if (doneFiles[j] == importFileList[i])
							{
								done = true;
								break;
							}
						}
					}

					// A file with the old mark that was not handled yet (for example one that
					// arrived in the same clock tick as the last import) is imported now.
					if (done == false)
					{
						newFile = true;
						Thread tempThread = new Thread(ImportFile);
						tempThread.IsBackground = true;
						tempThread.Start(importFileList[i]);
					}
				}
				else if (file.CreationTime.AddSeconds(m_fileDelIntvl) < DateTime.Now && file.IsReadOnly == false)
				{
					// Reached only for files older than the mark. Example: with DelInterval 7, a
					// writable file created 8 days ago is deleted, while a read-only file is kept
					// forever.
					try
					{
						File.Delete(importFileList[i]);
						LogMessage(EntryPtMsgType.eMsgDebug, String.Format("Purged import file {0}", importFileList[i]));
					}
					catch (Exception ex)
					{
						LogMessage(EntryPtMsgType.eMsgError, String.Format("Failed to purge import file {0}. Ex: {1}", importFileList[i], ex.Message));
					}
				}

				// This runs for each XML file until the first import in this pass starts. Example:
				// an old file X listed before a new file Y sets the field to listTime, so Y starts
				// its import but does not move the mark; the next pass sees Y as older than
				// listTime and does not import it again.
				if (!newFile)
				{
					m_lastCreateTime = listTime;
				}
			}
		}

		/// <summary>
		/// Runs on its own thread per file. Every failure is logged here and goes no further, so
		/// one bad file does not affect the others.
		/// </summary>
		private void ImportFile(object fileNameObj)
		{
			try
			{
				String xmlFileName = (String) fileNameObj;

				// Form the destination bin path
				int indexOfSlash = m_destBin.IndexOf('\\');
				// The extension check in FindNewFiles guarantees ".xml" is at the end, so the text
				// between the last separator and it is the clip name.
				int indexOfDotXml = xmlFileName.LastIndexOf(".xml");
				int lastIndexOfSlash = xmlFileName.LastIndexOf(Path.DirectorySeparatorChar);
				// Example: m_destBin "V:\News" and file "C:\hot\clip1.xml" give
				// "V:\media\News\clip1.cmf". A bin without a backslash makes Substring throw,
				// which is logged below.
				String destFilePath = 
					Path.GetFullPath(String.Format("{0}\\media\\{1}\\{2}.cmf", m_destBin.Substring(0, indexOfSlash), m_destBin.Substring(indexOfSlash+1), xmlFileName.Substring(lastIndexOfSlash+1, indexOfDotXml - lastIndexOfSlash -1)));

				LogMessage(EntryPtMsgType.eMsgDebug, String.Format("DestFilePath is {0}", destFilePath));

				// A non-empty folder for this clip name stops the import before anything is moved
				// or created; an empty or missing folder lets it continue.
				if (Directory.Exists(destFilePath) && Directory.GetFiles(destFilePath).Length != 0)
				{
					throw new Exception(
						String.Format("Destination aleady contains clip {0}. Will not import {1}", 
						xmlFileName.Substring(lastIndexOfSlash+1, indexOfDotXml - lastIndexOfSlash -1), xmlFileName));
				}

				// Wait until the file is done being written.
				while (!m_stopImportMonitorFlag)
				{
					try
					{
						// Opening with FileShare.Read fails while another process still holds the
						// file open for writing, so a successful open means the writer is done.
						FileStream fileStream = new FileStream(xmlFileName, FileMode.Open, FileAccess.Read, FileShare.Read); 
						fileStream.Close();
						break;
					}
					catch (Exception)
					{
						// If the FileStream throws an exception, that means someone else is writing it still.  
						// Wait more before trying again.
						Thread.Sleep(15000);
					}
				}
				
				// Also reached if the stop flag ends the wait above, since the loop just exits and
				// falls through.
				DoImportFile(xmlFileName, destFilePath);
			}
			catch (Exception ex)
			{
				LogMessage(EntryPtMsgType.eMsgError, String.Format("ImportFile({0}) exception. Ex: {1}", (String) fileNameObj, ex.Message));
			}
		}

		/// <summary>
		/// Turns one XML file into an asset. bFlag becomes true once the asset exists, so the
		/// cleanup after the try runs only for failures before that point. The zero-length return
		/// skips the cleanup entirely, leaving that file where it is until it is old enough to
		/// purge.
		/// </summary>
		private void DoImportFile(String xmlFileName, String destFilePath)
		{
			// True means the asset exists or already existed; the cleanup then leaves the media
			// and the asset alone, even if deleting the XML file fails later.
			bool bFlag = false;
			// Maps each FileName attribute to where that media file will live in the destination;
			// the failure cleanup uses it to move files back.
			Hashtable fileMap = new Hashtable();
			ISimpleEditor2 movieEditor = null;
			String movieAsset = "";

			try
			{
				FileInfo fileInfo = new FileInfo(xmlFileName);
				// An empty file is skipped without an error being thrown; since its time is now at
				// or below the mark, later polls do not retry it.
				if (fileInfo.Length == 0)
				{
					LogMessage(EntryPtMsgType.eMsgError, String.Format("{0} file size is 0. Will not import it", xmlFileName));
					return;
				}
				else
				{
					// Build a filename map.  
					// Key = if source file had a full path, what are the contents of this node w/o any directory 
					// e.g. if source node is "S:\Xqs\Media\0000020d_00.mxf", key would be "0000020d_00.mxf"
					// Value = full path to the dest file e.g. "S:\Xqs\Local\comport\0000020d_00.mxf".   
					// Current assumption is that we will never have duplicate keys.  If that is wrong, then this needs to be key="destfilename" and value="srcfilename".

					// Step 1. Create a XmlDocument
					//
					XmlDocument xmlDoc = new XmlDocument();
					// With no resolver, the loader fetches no external DTDs or entities named in
					// the file.
					xmlDoc.XmlResolver = null;
					XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
					// The input elements are in this default namespace, and XPath needs a prefix
					// to match them, so every query uses "ns:".
					nsmgr.AddNamespace("ns", "PdrDB__1.0");
					xmlDoc.Load(xmlFileName);

					// Step 2.  create fileMap 
					BuildFileMap(xmlDoc, nsmgr, destFilePath, fileMap);

					// Step 3. Parse the xml
					//
					String strMovieXml, strVideoFormat;
					Int32 nDropFrame;
					GenerateMovieXml(xmlDoc, 
								nsmgr, 
								out strMovieXml, 
								out strVideoFormat, 
								out nDropFrame, 
								out movieAsset,
								fileMap);

					// Example: bin "V:\News" and MovieName "clip1" give
					// "edl/cmf//local/V:/News/clip1". The asset is named from MovieName, while the
					// media folder was named from the XML file name.
					movieAsset = String.Format("edl/cmf//local/{0}/{1}", m_destBin.Replace('\\','/'), movieAsset);
					// The whole generated movie XML is written to the Windows event log as an
					// information entry for each import.
					EventLog.WriteEntry("MovieHotBin", strMovieXml);
				
					// When the asset already exists, nothing is created or moved, but the XML file
					// is still deleted below and its media stays in the source folder.
					if (m_iMediaMgr.AssetExists(movieAsset) == false)
					{
						// Step 4. Create new Movie
						//
                        movieEditor = (ISimpleEditor2)m_iMediaMgr.CreateEditor(movieAsset);
						// The asset is filled before the media is moved; a failure in RenameFiles
						// leaves bFlag false, so the cleanup moves the media back and deletes the
						// asset.
						movieEditor.FromXml(strMovieXml);
						// Moves each media file and its index file into the clip folder; on the
						// first failure it throws and the files already moved are handled by the
						// cleanup.
						RenameFiles(xmlDoc, nsmgr, destFilePath);
						LogMessage(EntryPtMsgType.eMsgDebug, String.Format("New movie '{0}' is created successfully", movieAsset));

						// Mark the movie done adding media
						//
						
						movieEditor.SetProperty("clearconstructionstate", 8388608);
						
						// Detaching and clearing the reference here keeps the detach after the
						// catch from running a second time.
						movieEditor.Detach();
						movieEditor = null;
						bFlag = true;
					}
					else
					{
						// The movie was there before this file: the cleanup below must not undo it.
						bFlag = true;
					}

					// Step 5. Delete the XML file
					//
					try
					{		
						// New credentials for the same local account; deleting the file while
						// impersonating that account runs under its file rights.
						UserCredentials uc = new UserCredentials("movie", "MOVIE_ACCOUNT_PASSWORD", "", false);
						if (uc != null)
						{
							// The using block ends the impersonation when the delete finishes or
							// throws.
							using(uc.Impersonate())
							{
								File.Delete(xmlFileName);
							}
						}
						else
						{
							throw new Exception("Create UserCredentials failed. XML File " + xmlFileName + " will not be deleted");
						}
					} 
					catch (Exception ex)
					{
						LogMessage(EntryPtMsgType.eMsgDebug, String.Format("Delete XML file {0} failed. Ex: {1}", xmlFileName, ex.Message));
						// The rethrown error reaches the outer catch and is logged again as an
						// error; bFlag is already true, so the media and asset are kept.
						throw ex;
					}
				}
			}
			catch (Exception e)
			{
				LogMessage(EntryPtMsgType.eMsgError, String.Format("DoImportFile() exception for file {0}. Ex: {1}", xmlFileName, e.Message));
			}

			// Runs when an exception left the editor attached after CreateEditor.
			if (movieEditor != null)
			{
				// Just in case.
				movieEditor.Detach();
				movieEditor = null;
			}

			// Cleanup if the import failed.  
			// No *Construction flag set to delete the partial movie asset so manually delete it if the import failed
			if (bFlag == false)
			{
				// Cleanup for a failure before the asset was finished: media goes back to the
				// source folder and the partial asset is deleted.
				try
				{
					// Step 1. Try and move all media files back to the source directory.
					IDictionaryEnumerator id = fileMap.GetEnumerator();
					while (id.MoveNext()) 
					{
						try
						{
							String mediaSegPath = (String) id.Key;
							String cmfPath = (String) id.Value;

							// Move the file back to the local dir
							String localPath = String.Format("{0}\\{1}", m_sourceBin, GetMediaFileName(mediaSegPath));  
							// Only map entries whose destination file exists are moved back, so a
							// failure before RenameFiles moves nothing; each move's error is
							// ignored so the remaining files are still tried.
							if (File.Exists(cmfPath))
							{
								File.Move(cmfPath, localPath);
								LogMessage(EntryPtMsgType.eMsgDebug, String.Format("Clean up media file from {0} to {1}.", cmfPath, localPath));
							}
						}
						catch (Exception){}
					}
				}
				catch 
				{
					LogMessage(EntryPtMsgType.eMsgError, String.Format("Failed to clean up media files after the failed import."));
				}

				try
				{
					// Step 2. Delete the asset
					if (movieAsset.Length > 0)
					{
						// An empty name means the failure came before GenerateMovieXml set it, so
						// there is no asset to delete.
						m_iMediaMgr.DeleteAsset(movieAsset);
					}
				}
				catch 
				{
					LogMessage(EntryPtMsgType.eMsgError, String.Format("Failed to delete {0} after the failed import.", movieAsset));
				}
			}

			fileMap.Clear();
		}

		/// <summary>
		/// Builds the complete movie XML from the input's Movie element. Each track adds its
		/// fragment through FormTrackXmlDocument, and a single index generator object is shared by
		/// all tracks. nDropFrame is overwritten by every track, so it ends holding the value from
		/// the last track: 0 unless that track is a timecode track.
		/// </summary>
		private void GenerateMovieXml(XmlDocument xmlDoc,
							XmlNamespaceManager nsmgr, 
							out String strMovieXml,
							out String strVideoFormat, 
							out Int32 nDropFrame,
							out String strMovieName,
							Hashtable fileMap)
		{
			strMovieXml = String.Empty;
			strVideoFormat = String.Empty;
			strMovieName = String.Empty;
			nDropFrame = 0;

			try
			{
				// Parse the Movie node and get all of its attributes.
				//
				XmlNode xNodeMovie = xmlDoc.SelectSingleNode("//ns:XML/ns:Data/ns:Movie", nsmgr);
				// A missing Movie element or attribute raises NullReferenceException, which is
				// wrapped and rethrown below.
				strVideoFormat = xNodeMovie.Attributes["VideoFormat"].Value;
				strMovieName = xNodeMovie.Attributes["MovieName"].Value;
				Int32 nMarkIn = Convert.ToInt32(xNodeMovie.Attributes["MarkIn"].Value);
				Int32 nMarkOut =  Convert.ToInt32(xNodeMovie.Attributes["MarkOut"].Value);

				// The Movie element is left open here; the final format closes it after the
				// tracks. Only MovieName is escaped: the other values are copied or converted as
				// given.
				String strTrackXml = String.Format("<Movie MovieName=\"{0}\" MarkIn=\"{1}\" MarkOut=\"{2}\" VideoFormat=\"{3}\"><Attributes Construction=\"StreamConstruction\" />", 
					System.Security.SecurityElement.Escape(strMovieName), 
					nMarkIn, 
					nMarkOut, 
					strVideoFormat);

				// Parse the Track nodes.
				//
				XmlNodeList trackNodeList = xNodeMovie.SelectNodes("ns:Track", nsmgr);
				// With no tracks, the movie holds only its attributes, and no index generator is
				// created.
				if (trackNodeList.Count > 0)
				{
					IndexFileGenObjClass idxFileGen = new IndexFileGenObjClass();
					foreach (XmlNode trackNode in trackNodeList)
					{
						// Plain string concatenation in track order, so the output lists the
						// tracks in the same order as the input file.
						strTrackXml += FormTrackXmlDocument(idxFileGen,
															xmlDoc,
															nsmgr,
															trackNode,
															strVideoFormat,
															out nDropFrame, 
															fileMap);
					}
				}

				// Xml for a movie...part 1
				strMovieXml = String.Format("<?xml version=\"1.0\" ?> <XML xmlns=\"PdrDB__1.0\"> <Header Version=\"1.0\" /> <Data>{0}</Movie></Data></XML>", strTrackXml);
			}
			catch (Exception ex)
			{
				// Only the message is kept: the original exception type and stack trace are lost.
				throw new Exception(String.Format("GenerateMovieXml() exception. Ex: {0}", ex.Message));
			}
		}

		/// <summary>
		/// Example: "C:\hot\clip_00.mxf" gives "C:\hot\clip_00_mxf.idx"; the extension becomes part
		/// of the name, so media files that differ only in extension get different index files.
		/// </summary>
		private String GetIndexFileName(String strMediaFile)
		{
			try
			{
				Int32 pos = strMediaFile.LastIndexOf('.');
				// No dot (-1) or a dot in the first character (0) has no usable base name, so both
				// throw.
				if (pos <= 0)
				{
					throw new System.Exception(String.Format("Invalid media file name '{0}'.", strMediaFile));
				}
				return String.Format("{0}_{1}.idx", strMediaFile.Substring(0, pos), strMediaFile.Substring(pos+1));
			}
			catch (Exception ex)
			{
				throw new Exception(String.Format("GetIndexFileName() exception. Ex: {0}", ex.Message));
			}
		}

		/// <summary>
		/// Example: "S:/Xqs/Media/a.mxf" and "S:\Xqs\Media\a.mxf" both give "a.mxf"; with no
		/// separator, LastIndexOf returns -1 and the whole string is returned.
		/// </summary>
		private static String GetMediaFileName(String fileName)
		{
			String name = fileName.Replace('/', '\\');
			return name.Substring(name.LastIndexOf('\\') + 1);
		}


		/// <summary>
		/// First runs the index generator that matches the track type, writing the index file next
		/// to the media in the source folder and collecting rates, sizes and aspect ratios. It then
		/// builds Track, Segment and MediaSegment XML from those values. TrackLength and Duration
		/// are both MediaOut minus MediaIn: MediaIn 100 and MediaOut 400 give 300.
		/// </summary>
		private String BuildTrackXml(
								String trackType, 
								XmlNamespaceManager nsmgr,
								IndexFileGenObjClass idxFileGen,
								XmlDocument xmlDoc,
								XmlNode trackNode,
								String strVideoFormat,
								Hashtable fileMap)
		{
			String strTrackXml = String.Empty;
			try
			{	
				// Get common stuffs
				String label = String.Empty;
				// A missing TrackLabel produces Track elements without that attribute rather than
				// an empty one.
				if (trackNode.Attributes["TrackLabel"] != null)
				{
					label = trackNode.Attributes["TrackLabel"].Value;
				}
				
				// Only the first media segment of each track is read.
				XmlNode mediaSegNode = trackNode.SelectSingleNode("./ns:Segment/ns:MediaSegment", nsmgr);
				Int32 mediaIn = Convert.ToInt32(mediaSegNode.Attributes["MediaIn"].Value);	
				Int32 mediaOut = Convert.ToInt32(mediaSegNode.Attributes["MediaOut"].Value);
				String origFileName = mediaSegNode.Attributes["FileName"].Value;

				// The index generators read the media from the source folder, whatever directory
				// the input path names.
				String source = m_sourceBin + "\\" + GetMediaFileName(origFileName);
                
				// Generate Index File Name
				String idxFileName = GetIndexFileName(source);

				// Each generator fills only some of these; the rest keep their 0 or empty defaults
				// and are written as such into the XML.
				Int32 sampleRate = 0;
				Int32 sampleSize = 0;
				String audioFormat = String.Empty;
				String dvAspectRatio = String.Empty;
				String dnxAspectRatio = String.Empty;
				String mpgAspectRatio = String.Empty;
				String mpgSegmentXml = String.Empty;
				String dnxSegmentXml = String.Empty;
				// This nDropFrame is local and comes from the DV index generator; it is separate
				// from the timecode track value read in FormTrackXmlDocument.
				Int32 nDropFrame = 0;
				Int32 mpgIsD10 = 0;
                String avcAspectRatio = String.Empty;

				// Pass the origFileName onto GenerateIndexFiles to get the BER
				if (trackType == "PdrAncillaryDataTrack")
				{
					// Only GenIndex
					idxFileGen.GenerateAncDataIndexFile(idxFileName, source, mediaIn, mediaOut, out sampleRate, out sampleSize);
				}
				else if (trackType == "PdrAudioTrack")
				{
					XmlNode audioSegmentNode = mediaSegNode.SelectSingleNode("ns:AudioSegment", nsmgr);
					audioFormat = audioSegmentNode.Attributes["AudioFormat"].Value;
					sampleSize = Convert.ToInt32(mediaSegNode.Attributes["SampleSize"].Value);
					sampleRate = Convert.ToInt32(mediaSegNode.Attributes["SampleRate"].Value);
					idxFileGen.GenerateAudioIndexFile(idxFileName, strVideoFormat, audioFormat, sampleSize, mediaIn, mediaOut);
				}
				else if (trackType == "PdrDvcpro25Track" || trackType == "PdrDvcpro50Track" || trackType == "PdrDvcproHdTrack")
				{
					idxFileGen.GenerateDvVideoIndexFile(idxFileName, source, strVideoFormat, mediaIn, mediaOut, 
						out dvAspectRatio, out nDropFrame, out sampleRate);
				}
				else if (trackType == "PdrMpegStdDefVideoTrack")
				{
					XmlNode MpegSegmentNode = mediaSegNode.SelectSingleNode("ns:MpegSegment", nsmgr);
					// A missing MpegSegment or compression attribute leaves the flag at 0, as does
					// any value other than "D10".
					if (MpegSegmentNode != null && MpegSegmentNode.Attributes["MpegCompressionType"] != null)
					{
						if (MpegSegmentNode.Attributes["MpegCompressionType"].Value == "D10")
						{
							mpgIsD10 = 1;
						}
					}

					idxFileGen.CreateMpegVideoIndexFile(idxFileName, source, strVideoFormat, mediaIn, mediaOut, 
						mpgIsD10,
						out mpgAspectRatio, out sampleRate, out sampleSize, out mpgSegmentXml);
				}
				else if (trackType == "PdrMpegHiDefVideoTrack")
				{
					// High-definition MPEG always passes 0 for the D10 flag.
					idxFileGen.CreateMpegVideoIndexFile(idxFileName, source, strVideoFormat, mediaIn, mediaOut, 0,
						out mpgAspectRatio, out sampleRate, out sampleSize, out mpgSegmentXml);
				}
				else if (trackType == "PdrAvciVideoTrack")
				{
					idxFileGen.GenerateAvcIntraVideoIndexFile(idxFileName, source, strVideoFormat, mediaIn, mediaOut, 
						out avcAspectRatio, out sampleRate, out sampleSize);
				}
				else if (trackType == "PdrAvcVideoTrack")
				{
					idxFileGen.GenerateAvcVideoIndexFile(idxFileName, source, strVideoFormat, mediaIn, mediaOut, 
						out avcAspectRatio, out sampleRate, out sampleSize, out mpgSegmentXml);
				}
				else if (trackType == "PdrDnxHdVideoTrack")
				{
					idxFileGen.GenerateDnxHdVideoIndexFile(idxFileName, source, strVideoFormat, mediaIn, mediaOut,
                        out dnxAspectRatio, out sampleRate, out sampleSize, out dnxSegmentXml);
				}
				else
				{
					// FormTrackXmlDocument only passes known types, so this branch throws only if
					// the two type lists fall out of step.
					LogMessageAndThrowException(String.Format("Unknown track type '{0}' in XML.  Import failed.", trackType));
				}

				// Build the xml...
				String strSegmentXml;
				String strMediaSegmentXml;
				
				// In the XML built below, FileName keeps the input's original path, while
				// IndexFileName is the generated path in the source folder.
				if (trackType == "PdrAncillaryDataTrack")
				{	
					strMediaSegmentXml = String.Format("<MediaSegment FileType=\"FileTypeAncillaryData\" MediaIn=\"{0}\" MediaOut=\"{1}\" FileName=\"{2}\" IndexFileName=\"{3}\" SampleRate=\"{4}\" SampleSize=\"{5}\" VideoFormat=\"{6}\"><AncillaryDataSegment /></MediaSegment>",
						mediaIn, 
						mediaOut, 
						origFileName, 
						idxFileName, 
						sampleRate, 
						sampleSize,
						strVideoFormat);

					// The ancillary, audio and MPEG segments carry NumExtensions="0"; the DV,
					// AVC-Intra, AVC and DNxHD segments omit it.
					strSegmentXml = String.Format("<Segment Duration=\"{0}\" StartPosition=\"0\" NumExtensions=\"0\">{1}</Segment>", 
						mediaOut - mediaIn, 
						strMediaSegmentXml);
					
					// Depends on if we have a track label or not.
					if (label.Length == 0)
					{
						strTrackXml = String.Format("<Track TrackType=\"PdrAncillaryDataTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>", 
							mediaOut - mediaIn, 
							strSegmentXml);
					}
					else
					{
						strTrackXml = String.Format("<Track TrackType=\"PdrAncillaryDataTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>", 
							label, 
							mediaOut - mediaIn, 
							strSegmentXml);
					}
				}
				else if (trackType == "PdrAudioTrack")
				{
					strMediaSegmentXml = String.Format("<MediaSegment FileType=\"FileTypeAudio\" MediaIn=\"{0}\" MediaOut=\"{1}\" FileName=\"{2}\" IndexFileName=\"{3}\" SampleRate=\"{4}\" SampleSize=\"{5}\" VideoFormat=\"{6}\"><AudioSegment AudioFormat=\"{7}\" /></MediaSegment>", 
						mediaIn, 
						mediaOut, 
						origFileName, 
						idxFileName, 
						sampleRate, 
						sampleSize, 
						strVideoFormat,
						audioFormat);

					strSegmentXml = String.Format("<Segment Duration=\"{0}\" StartPosition=\"0\" NumExtensions=\"0\">{1}</Segment>", 
						mediaOut - mediaIn, 
						strMediaSegmentXml);

					// Audio is the only type that copies TrackNumber from the input; every other
					// type is written as track 1.
					Int32 trackNum = Convert.ToInt32(trackNode.Attributes["TrackNumber"].Value);
					if (label.Length == 0)
					{
						strTrackXml = String.Format("<Track TrackType=\"PdrAudioTrack\" TrackNumber=\"{0}\" TrackLength=\"{1}\">{2}</Track>", 
							trackNum, 
							mediaOut - mediaIn, 
							strSegmentXml);
					}
					else
					{
						strTrackXml = String.Format("<Track TrackType=\"PdrAudioTrack\" TrackNumber=\"{0}\" TrackLabel=\"{1}\" TrackLength=\"{2}\">{3}</Track>", 
							trackNum, 
							label, 
							mediaOut - mediaIn,
							strSegmentXml);
					}
				}
				else if (trackType == "PdrDvcpro25Track" || trackType == "PdrDvcpro50Track" || trackType == "PdrDvcproHdTrack")
				{
					// A non-zero drop-frame value from the DV generator forces the DVCPRO25 file
					// type, a 25000000 sample size and the DVCAM parameters, whichever of the
					// three DV track types this is.
					if (nDropFrame != 0)
					{
						// This hack is mainly to fix SD SPH 50PAL clip (dv2a, dv2i) which comes with DF dv2n .npl file.  
						// For these clips, the timecode track inside  is dropframe while the media is not
						//
						strMediaSegmentXml = String.Format("<MediaSegment FileType=\"FileTypeDvcpro25Video\" MediaIn=\"{0}\" MediaOut=\"{1}\" FileName=\"{2}\" IndexFileName=\"{3}\" SampleRate=\"{4}\" SampleSize=\"{5}\" VideoFormat=\"{6}\"><DVCPRO25Segment AspectRatio=\"{7}\"><DVParameters DVCompressionType=\"DVCAM\" /></DVCPRO25Segment></MediaSegment>", 
							mediaIn, 
							mediaOut, 
							origFileName, 
							idxFileName, 
							sampleRate, 
							25000000,
							strVideoFormat,
							dvAspectRatio);
					}
					else
					{
						String mediaSegFileType = String.Empty;
						String dvSegment = String.Empty;
						Int32 dvSampleSize = 0;
						// Sample size follows the track type: 25000000, 50000000 or 100000000.
						if (trackType == "PdrDvcpro25Track")
						{
							mediaSegFileType = "FileTypeDvcpro25Video";
							dvSegment = String.Format("<DVCPRO25Segment AspectRatio=\"{0}\" />", dvAspectRatio);
							dvSampleSize = 25000000;
						}
						else if (trackType == "PdrDvcpro50Track")
						{
							mediaSegFileType = "FileTypeDvcpro50Video";
							dvSegment = String.Format("<DVCPRO50Segment AspectRatio=\"{0}\" />", dvAspectRatio);
							dvSampleSize = 50000000;
						}
						else
						{
							mediaSegFileType = "FileTypeDvcproHdVideo";
							dvSegment = String.Format("<DVCPROHDSegment AspectRatio=\"{0}\" />", dvAspectRatio);
							dvSampleSize = 100000000;
						}

						strMediaSegmentXml = String.Format("<MediaSegment FileType=\"{0}\" MediaIn=\"{1}\" MediaOut=\"{2}\" FileName=\"{3}\" IndexFileName=\"{4}\" SampleRate=\"{5}\" SampleSize=\"{6}\" VideoFormat=\"{7}\">{8}</MediaSegment>", 
							mediaSegFileType,
							mediaIn, 
							mediaOut, 
							origFileName, 
							idxFileName, 
							sampleRate, 
							dvSampleSize,
							strVideoFormat,
							dvSegment);  
					}
					
					// The DV segment carries no NumExtensions attribute, unlike the audio and MPEG
					// segments.
					strSegmentXml = String.Format("<Segment Duration=\"{0}\" StartPosition=\"0\">{1}</Segment>", 
						mediaOut - mediaIn, 
						strMediaSegmentXml);
					
					if (label.Length == 0)
					{
						strTrackXml = String.Format("<Track TrackType=\"{0}\" TrackNumber=\"1\" TrackLength=\"{1}\">{2}</Track>", 
							trackType, 
							mediaOut - mediaIn, 
							strSegmentXml);
					}
					else
					{
						strTrackXml = String.Format("<Track TrackType=\"{0}\" TrackNumber=\"1\" TrackLabel=\"{1}\" TrackLength=\"{2}\">{3}</Track>", 
							trackType, 
							label, 
							mediaOut - mediaIn,
							strSegmentXml);
					}
				}
				else if (trackType == "PdrMpegStdDefVideoTrack")
				{
					String mpgSegmentXml2 = String.Format("<MpegSegment AspectRatio=\"{0}\">{1}</MpegSegment>", 
						mpgAspectRatio, 
						mpgSegmentXml);

					strMediaSegmentXml = String.Format("<MediaSegment FileType=\"FileTypeMpegVideo\" MediaIn=\"{0}\" MediaOut=\"{1}\" FileName=\"{2}\" IndexFileName=\"{3}\" SampleRate=\"{4}\" SampleSize=\"{5}\" VideoFormat=\"{6}\">{7}</MediaSegment>", 
						mediaIn, 
						mediaOut, 
						origFileName, 
						idxFileName, 
						sampleRate, 
						sampleSize,
						strVideoFormat,
						mpgSegmentXml2);

					strSegmentXml = String.Format("<Segment Duration=\"{0}\" StartPosition=\"0\" NumExtensions=\"0\">{1}</Segment>", 
						mediaOut - mediaIn, 
						strMediaSegmentXml);
					
					if (label.Length == 0)
					{
						strTrackXml = String.Format("<Track TrackType=\"PdrMpegStdDefVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>", 
							mediaOut - mediaIn, 
							strSegmentXml);
					}
					else
					{
						strTrackXml = String.Format("<Track TrackType=\"PdrMpegStdDefVideoTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>", 
							label, 
							mediaOut - mediaIn,
							strSegmentXml);
					}
				}
				else if (trackType == "PdrMpegHiDefVideoTrack")
				{
					String mpgSegmentXml2 = String.Format("<MpegHiDefSegment AspectRatio=\"{0}\">{1}</MpegHiDefSegment>", 
						mpgAspectRatio, 
						mpgSegmentXml);

					strMediaSegmentXml = String.Format("<MediaSegment FileType=\"FileTypeMpegHiDefVideo\" MediaIn=\"{0}\" MediaOut=\"{1}\" FileName=\"{2}\" IndexFileName=\"{3}\" SampleRate=\"{4}\" SampleSize=\"{5}\" VideoFormat=\"{6}\">{7}</MediaSegment>", 
						mediaIn, 
						mediaOut, 
						origFileName, 
						idxFileName, 
						sampleRate, 
						sampleSize,
						strVideoFormat,
						mpgSegmentXml2);

					strSegmentXml = String.Format("<Segment Duration=\"{0}\" StartPosition=\"0\" NumExtensions=\"0\">{1}</Segment>", 
						mediaOut - mediaIn, 
						strMediaSegmentXml);
					
					if (label.Length == 0)
					{
						strTrackXml = String.Format("<Track TrackType=\"PdrMpegHiDefVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>", 
							mediaOut - mediaIn, 
							strSegmentXml);
					}
					else
					{
						strTrackXml = String.Format("<Track TrackType=\"PdrMpegHiDefVideoTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>", 
							label, 
							mediaOut - mediaIn,
							strSegmentXml);
					}
				}
                else if (trackType == "PdrAvciVideoTrack")
                {
                    string avciSegment = String.Empty;
                    string fileType = String.Empty;
                    Int32 avciSampleSize = sampleSize;
                    fileType = "FileTypeAvciVideo";
                    // Class is the sample size divided by one million with integer division:
                    // 100000000 gives 100 and 50000000 gives 50.
                    avciSegment = string.Format("<AvciSegment AspectRatio=\"{0}\"><AvciParameters Class=\"{1}\" /></AvciSegment>", avcAspectRatio, (sampleSize / 1000000));

                    strMediaSegmentXml = string.Format("<MediaSegment FileType=\"{0}\" MediaIn=\"{1}\" MediaOut=\"{2}\" FileName=\"{3}\" IndexFileName=\"{4}\" SampleRate=\"{5}\" SampleSize=\"{6}\" VideoFormat=\"{7}\">{8}</MediaSegment>",
                        fileType,
                        mediaIn,
                        mediaOut,
                        origFileName,
                        idxFileName,
                        sampleRate,
                        avciSampleSize,
                        strVideoFormat,
                        avciSegment);

                    strSegmentXml = string.Format("<Segment Duration=\"{0}\" StartPosition=\"0\">{1}</Segment>", mediaOut - mediaIn, strMediaSegmentXml);

                    if (label.Length == 0)
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrAvciVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>",
                            mediaOut - mediaIn,
                            strSegmentXml);
                    }
                    else
                    {
                        strTrackXml = string.Format("<Track TrackType=\"PdrAvciVideoTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>",
                            label,
                            mediaOut - mediaIn,
                            strSegmentXml);
                    }
                }

                else if (trackType == "PdrAvcVideoTrack")
                {
                    String avcSegment = String.Empty;
                    String fileType = String.Empty;
                    Int32 avcSampleSize = sampleSize;

                    fileType = "FileTypeAvcVideo";
                    // The extra segment XML from the AVC generator is nested inside AvcSegment.
                    avcSegment = String.Format("<AvcSegment AspectRatio=\"{0}\">{1}</AvcSegment>", avcAspectRatio, mpgSegmentXml);

                    strMediaSegmentXml = String.Format("<MediaSegment FileType=\"{0}\" MediaIn=\"{1}\" MediaOut=\"{2}\" FileName=\"{3}\" IndexFileName=\"{4}\" SampleRate=\"{5}\" SampleSize=\"{6}\" VideoFormat=\"{7}\">{8}</MediaSegment>",
                        fileType,
                        mediaIn,
                        mediaOut,
                        origFileName,
                        idxFileName,
                        sampleRate,
                        avcSampleSize,
                        strVideoFormat,
                        avcSegment);

                    strSegmentXml = String.Format("<Segment Duration=\"{0}\" StartPosition=\"0\">{1}</Segment>", mediaOut - mediaIn, strMediaSegmentXml);

                    if (label.Length == 0)
                    {
                        strTrackXml = String.Format("<Track TrackType=\"PdrAvcVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>",
                            mediaOut - mediaIn,
                            strSegmentXml);
                    }
                    else
                    {
                        strTrackXml = String.Format("<Track TrackType=\"PdrAvcVideoTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>",
                            label,
                            mediaOut - mediaIn,
                            strSegmentXml);
                    }
                }
                else if (trackType == "PdrDnxHdVideoTrack")
                {
                    String dnxHdSegment = String.Empty;
                    String fileType = String.Empty;
                    Int32 dnxHdSampleSize = sampleSize;

                    fileType = "FileTypeDnxHdVideo";
                    dnxHdSegment = String.Format("<DnxHdSegment AspectRatio=\"{0}\"></DnxHdSegment>", dnxAspectRatio);
                    
                    strMediaSegmentXml = String.Format("<MediaSegment FileType=\"{0}\" MediaIn=\"{1}\" MediaOut=\"{2}\" FileName=\"{3}\" IndexFileName=\"{4}\" SampleRate=\"{5}\" SampleSize=\"{6}\" VideoFormat=\"{7}\">{8}</MediaSegment>",
                        fileType,
                        mediaIn,
                        mediaOut,
                        origFileName,
                        idxFileName,
                        sampleRate,
                        dnxHdSampleSize,
                        strVideoFormat,
                        dnxHdSegment);

                    strSegmentXml = String.Format("<Segment Duration=\"{0}\" StartPosition=\"0\">{1}</Segment>", mediaOut - mediaIn, strMediaSegmentXml);

                    if (label.Length == 0)
                    {
                        strTrackXml = String.Format("<Track TrackType=\"PdrDnxHdVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\">{1}</Track>",
                            mediaOut - mediaIn,
                            strSegmentXml);
                    }
                    else
                    {
                        strTrackXml = String.Format("<Track TrackType=\"PdrDnxHdVideoTrack\" TrackNumber=\"1\" TrackLabel=\"{0}\" TrackLength=\"{1}\">{2}</Track>",
                            label,
                            mediaOut - mediaIn,
                            strSegmentXml);
                    }
                }
			}
			catch (Exception e)
			{
				// Any failure, including an unknown type, is logged as fatal and rethrown, so the
				// import of the whole file fails.
				LogMessageAndThrowException(String.Format("BuildTrackXml() for track {0} exception. Ex: {1}", trackType, e.Message));
			}

			// Reached only on success.
			return strTrackXml;
		}

		/// <summary>
		/// A track without a TimecodeSegment, or without its DropFrame attribute, throws instead of
		/// returning 0.
		/// </summary>
		private Int32 GetTcTrackInfo(XmlNode trackNode, XmlNamespaceManager nsmgr)
		{
			Int32 nDropFrame = 0;

			try
			{
				XmlNode TcSegmentNode = trackNode.SelectSingleNode("ns:Segment/ns:MediaSegment/ns:TimecodeSegment", nsmgr);
				// DropFrame must be an integer string such as "0" or "1"; Convert.ToInt32 throws
				// FormatException on other text.
				nDropFrame = Convert.ToInt32(TcSegmentNode.Attributes["DropFrame"].Value);
			}
			catch (Exception ex)
			{
				throw new Exception(String.Format("GetTcTrackInfo() exception. Ex: {0}", ex.Message));
			}

			return nDropFrame;
		}

		/// <summary>
		/// Dispatches one Track element by its TrackType. Timecode tracks produce no XML and only
		/// set nDropFrame, media tracks return their XML from BuildTrackXml, and any other type
		/// fails the whole import.
		/// </summary>
		private String FormTrackXmlDocument(IndexFileGenObjClass idxFileGen,
											XmlDocument xmlDoc,
											XmlNamespaceManager nsmgr, 
											XmlNode trackNode, 
											String strVideoFormat,
											out Int32 nDropFrame,
											Hashtable fileMap)
		{
			String strTrackXml = String.Empty;
			nDropFrame = 0;
			
			try
			{
				String trackType = trackNode.Attributes["TrackType"].Value;
                
                // For every type other than timecode, nDropFrame stays 0, which is why the caller
                // sees only the last track's value.
                if (trackType == "PdrTimeCodeTrack")
                {
                    nDropFrame = GetTcTrackInfo(trackNode, nsmgr);
                }
                else if (trackType == "PdrAncillaryDataTrack" 
                    || trackType == "PdrAudioTrack" 
                    || trackType == "PdrDvcpro25Track" || trackType == "PdrDvcpro50Track" || trackType == "PdrDvcproHdTrack"
                    || trackType == "PdrMpegStdDefVideoTrack"
                    || trackType == "PdrMpegHiDefVideoTrack" 
                    || trackType == "PdrAvciVideoTrack"
                    || trackType == "PdrAvcVideoTrack" || trackType == "PdrDnxHdVideoTrack" )
                {
                    strTrackXml = BuildTrackXml(trackType, nsmgr, idxFileGen, xmlDoc, trackNode, strVideoFormat, fileMap);
                }
				else 
                {
					// The thrown exception is caught just below and wrapped, so the message
					// reaches the caller prefixed twice.
					LogMessageAndThrowException(String.Format("Unsupported track type '{0}' in XML file.", trackType));
				}
				
			}
			catch (Exception e)
			{
				throw new Exception(String.Format("FormTrackXmlDocument() Exception. Ex: {0}", e.Message));
			}
			
			return strTrackXml;
		}

		/// <summary>
		/// Fills fileMap before anything is created, so the failure cleanup in DoImportFile knows
		/// where each media file would have been moved.
		/// </summary>
		private void BuildFileMap(XmlDocument xmlDoc, 
									XmlNamespaceManager nsmgr, 
									String destFilePath, 
									Hashtable fileMap)
		{
			try
			{
				// Parse the Movie node and get all of its attributes.
				//
				XmlNode xNodeMovie = xmlDoc.SelectSingleNode("//ns:XML/ns:Data/ns:Movie", nsmgr);

				// Parse the Track nodes.
				//
				XmlNodeList trackNodeList = xNodeMovie.SelectNodes("ns:Track", nsmgr);
				if (trackNodeList.Count > 0)
				{
					foreach (XmlNode trackNode in trackNodeList)
					{
						XmlNode mediaSegNode = trackNode.SelectSingleNode("./ns:Segment/ns:MediaSegment", nsmgr);
						String fileName = String.Empty;
						if (mediaSegNode.Attributes["FileName"] != null)
						{
							fileName = mediaSegNode.Attributes["FileName"].Value;
							if (fileName.Length > 0)
							{
								// The key is the FileName text exactly as written, path included;
								// only the value uses the leaf name.
								String key = fileName;
								key = key.Replace('/','\\');
								// Example: key "S:\Xqs\Media\0000020d_00.mxf" maps to
								// "<destFilePath>\0000020d_00.mxf".
								key = key.Substring(key.LastIndexOf('\\')+1);

								String value = String.Format("{0}\\{1}", destFilePath, key);
								// Hashtable.Add throws on a duplicate key, so two tracks naming
								// the same file fail the import here, before any asset is created.
								fileMap.Add(fileName, value);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				LogMessageAndThrowException(String.Format("BuildFileMap() exception: Ex: {0}", e.Message));
			}
		}

		/// <summary>
		/// Moves each track's media file and its index file from the source folder into the clip's
		/// destination folder. Files are located by leaf name in the source folder, as in
		/// BuildTrackXml. The first failure stops the loop; files moved before it stay in the
		/// destination for the caller's cleanup.
		/// </summary>
		private void RenameFiles(XmlDocument xmlDoc, 
								XmlNamespaceManager nsmgr, 
								String destFilePath)
		{
			try
			{
				// Parse the Movie node and get all of its attributes.
				//
				XmlNode xNodeMovie = xmlDoc.SelectSingleNode("//ns:XML/ns:Data/ns:Movie", nsmgr);

				// Parse the Track nodes.
				//
				XmlNodeList trackNodeList = xNodeMovie.SelectNodes("ns:Track", nsmgr);
				if (trackNodeList.Count > 0)
				{
					foreach (XmlNode trackNode in trackNodeList)
					{
						XmlNode mediaSegNode = trackNode.SelectSingleNode("./ns:Segment/ns:MediaSegment", nsmgr);
						String fileName = String.Empty;
						if (mediaSegNode.Attributes["FileName"] != null)
						{
							fileName = mediaSegNode.Attributes["FileName"].Value;
							if (fileName.Length > 0)
							{
								String source = fileName;
								source = source.Replace('/','\\');
								source = source.Substring(source.LastIndexOf('\\')+1);

								// Find the fully qualified source name. 
								String origFile = String.Format("{0}\\{1}", m_sourceBin, source);
								// File.Move does not create folders and throws if the target
								// exists, so a missing clip folder or a media file already present
								// fails here.
								String destFile = String.Format("{0}\\{1}", destFilePath, source);

								try
								{
									// The media file is moved before its index file; if the index
									// move fails, the media has already moved, and the cleanup can
									// move it back through the file map.
									File.Move(origFile, destFile);
									File.Move(GetIndexFileName(origFile), GetIndexFileName(destFile));
									LogMessage(EntryPtMsgType.eMsgDebug, String.Format("File {0} is renamed to {1}", origFile, destFile));
								}
								catch (Exception e)
								{
									// Caught by the outer handler below, which logs and throws
									// again, so one failure gives two fatal log entries.
									LogMessageAndThrowException(String.Format("Failed to move file from {0} to {1}. Ex: {2}", origFile, destFile, e.Message));
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				LogMessageAndThrowException(String.Format("RenameFiles() exception: Ex: {0}", e.Message));
			}
		}

		/// <summary>
		/// A fresh license handler is created for each check; the constructor is the only caller.
		/// </summary>
		private Boolean IsLicensed()
		{
			ILicenseHandler lh = new LicenseHandlerClass();

			uint rc = lh.LcFindLicense("K2-XmlImportService", 0);
			// rc is unsigned, so this is true only when the lookup returns 0.
			if (rc <= 0)
			{
				return false;
			}
			return true;  
        }
		
		/// <summary>
		/// Seeds the mark from the XML files already in the source folder: the newest creation time
		/// becomes the mark, that file its name, and any other files at the same time go into the
		/// handled list. A folder with files but no XML file leaves the mark at DateTime.MinValue,
		/// so the first poll imports every XML file that appears.
		/// </summary>
		private void GetLastCreatedFileInfo()
		{
			// The purpose of this function is to try to handle the situation of refreshing the application after import is done at least once.  Will not catch all cases.
			// Check each file in the directory.
			DateTime listTime = DateTime.Now;
			String[] fileList = Directory.GetFiles(m_sourceBin);
			// With an empty folder, the listing time is the mark, so only files created after
			// startup are imported.
			if (fileList.Length == 0)
			{
				// The source directory is empty.  Mark the time of the listing as the last modified file since everything else could be well...past.
				m_lastCreateTime = listTime;
				return;
			}

			for (int i=0; i<fileList.Length; ++i)
			{
				FileInfo file = new FileInfo(fileList[i]);
				if (file.Extension != ".xml")
				{
					continue;
				}

				// A newer file clears the handled list, since files at the older time no longer
				// tie the mark. Example: A at t1, then B and C at t2 give mark t2, file B and
				// handled list [C].
				if (file.CreationTime > m_lastCreateTime)
				{
					m_lastCreateTime = file.CreationTime;
					m_lastCreateFile = fileList[i];
					if (m_doneFiles.Count > 0)
					{
						m_doneFiles.RemoveRange(0, m_doneFiles.Count);
					}
				}
				else if (file.CreationTime == m_lastCreateTime)
				{
					// Files that tie the current mark are recorded; it starts at MinValue, so a
					// file can only tie it after some file has set it.
					m_doneFiles.Add(fileList[i]);
				}
			}
		}
		
		/// <summary>
		/// Sets the class level AppServer object to the AppServer object supplied by the 
		/// AppServer service. 
		/// </summary>
		/// <param name="appServer">AppServer App Service.</param>
		/// <remarks>Called by service interface containing this class.  Need this function to properly init access to AppServer object.</remarks>
		public void SetAppServerLog(IAppServer appServer)
		{
			// A null logger leaves LogMessage and LogMessageAndThrowException writing to the
			// Windows event log instead.
			m_logger = appServer.CreateLog("MovieHotBin");
			if (m_logger == null)
			{
				LogMessage(EntryPtMsgType.eMsgError, "CreateLog for MovieHotBin failed. returned null");
			}
		}
		
		/// <summary>
		/// Sets the class level TransferQueue object to the TransferQueue object supplied by the 
		/// TransferQueue service. 
		/// </summary>
		/// <param name="iXferQueue">Transfer queue App object.</param>
		/// <remarks>Called by service interface containing this class.  Need this function to properly init access to TransferQueue object.</remarks>
		public void SetTransferQueue(IXfrQueue iXferQueue)
		{
			// Only stored; ImportMonitor checks it for null before each scan.
			m_iXfrQueue = iXferQueue;
		}

		/// <summary>
		/// Sets the class level MediaManager object to the AppServer's MediaManager object supplied by the 
		/// AppServer service. 
		/// </summary>
		/// <param name="appServer">AppServer App Service.</param>
		/// <remarks>Note, the netwrok user must have admin and backup rights.
		///			Also, if network user is not a local user (i.e. its a domain account) and it needs to 
		///			be able to access network resources (i.e. file share) then that network user 
		///			must be part of the appropriate OS groups. This is why we are making the appserver's
		///			account on a named account rather than a "null", which is a vanilla Guest account.</remarks>
		public void SetMediaManager(IAppServer appServer)
		{
			// Unlike the log, a missing media manager is fatal, since every import creates assets
			// through it.
			m_iMediaMgr = appServer.CreateMediaMgr("MovieHotBin");

			if (m_iMediaMgr == null)
			{
				LogMessageAndThrowException("CreateMediaMgr for MovieHotBin failed. returned null");
			}

			// Make sure the destination bin exists.  Create it if not.
			try
			{
				// Assume the destination is always local
				String movieBin = m_destBin.Replace('\\','/');
				// The bin is split at its first separator. Example: "V:\News" becomes "V:/News"
				// and creates bin "News" on "V:"; "V:\A\B" would pass "A/B" as the bin name.
				Int32 indexOfSlash = movieBin.IndexOf('/');
				String asset = String.Format("edl/cmf//local/{0}", movieBin);
				if (m_iMediaMgr.BinExists(asset) == false)
				{
					// A destination without a separator makes Substring throw, which the catch
					// below turns into a fatal error.
					m_iMediaMgr.CreateBin(movieBin.Substring(0,indexOfSlash), movieBin.Substring(indexOfSlash+1));
					LogMessage(EntryPtMsgType.eMsgDebug, String.Format("Destination bin {0} has been created", m_destBin));
				}
				else
				{
					LogMessage(EntryPtMsgType.eMsgDebug, String.Format("Destination bin {0} already exists. Won't create new bin", m_destBin));
				}
			}
			catch (Exception e)
			{
				LogMessageAndThrowException(String.Format("Preparing destination bins failed. Exception: {0}", e.Message));
			}
		}

		/// <summary>
		/// Logs as fatal, or as an error event when no logger exists, and then always throws, so
		/// callers use it to end their current operation.
		/// </summary>
		private void LogMessageAndThrowException(String errMsg)
		{
			if (m_logger != null)
				m_logger.LogMsg(EntryPtMsgType.eMsgFatal, 0, errMsg);
			else
				EventLog.WriteEntry("MovieHotBin", errMsg, System.Diagnostics.EventLogEntryType.Error);

			// A plain Exception that carries only the message; callers that wrap it add their own
			// prefix.
			throw new System.Exception(errMsg);
		}

		/// <summary>
		/// Without a logger, errors and warnings keep their level in the event log, and every other
		/// type, including debug and fatal, is written as an information entry.
		/// </summary>
		private void LogMessage(EntryPtMsgType msgType, String errMsg)
		{
			if (m_logger != null)
			{
				m_logger.LogMsg(msgType, 0, errMsg);
			}
			else
			{
				if (msgType == EntryPtMsgType.eMsgError)
				{
					EventLog.WriteEntry("MovieHotBin", errMsg,  EventLogEntryType.Error);
				}
				else if (msgType == EntryPtMsgType.eMsgWarning)
				{
					EventLog.WriteEntry("MovieHotBin", errMsg,  EventLogEntryType.Warning);
				}
				else
				{
					EventLog.WriteEntry("MovieHotBin", errMsg);
				}
			}
		}
	}
}
