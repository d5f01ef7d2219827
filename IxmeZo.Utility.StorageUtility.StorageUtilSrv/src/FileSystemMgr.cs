using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.ServiceProcess;
using System.Threading;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.SnfsCommonUtil;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	public class FileSystemMgr : MarshalByRefObject, IFileSystemMgr2, IFileSystemMgr
	{
		private ConfigFile		m_cnfgFile;
		private string			m_cvfsRoot;
		/// <summary>
		/// Null until GetLogicalDisksInfo or CreateConfigFilesEx fills it. Entries are string[5] in
		/// the layout described in GetLogicalDisksInfo.
		/// </summary>
		private ArrayList		m_logicalDisksList;
		private bool			m_bIsSummit;
		// Mono has no system directory; there the Windows one is taken as a path like any other.
		private static readonly string SystemDirectory = Environment.SystemDirectory.Length > 0 ? Environment.SystemDirectory : Path.GetFullPath(@"C:\Windows\System32");

		public FileSystemMgr()
		{
			m_bIsSummit	= Utils.IsSummit();
			m_cvfsRoot	= CvfsUtils.GetSnfsInstallDir();
			m_cnfgFile	= new ConfigFile(m_cvfsRoot, false, m_bIsSummit, SnfsCommon.GetFileSystemName());
		}

		#region IFileSystemMgr Members
		public string CheckFileSystem()
		{
			try
			{
				// A failure to stop is ignored, and the check still runs.
				CvfsUtils.StopFileSystem(m_cvfsRoot);
				Thread.Sleep(2500);
			}
			catch
			{}

			string retVal;
			string fsName = SnfsCommon.GetFileSystemName();
			try
			{
				// If the check throws, the file system is not restarted and stays stopped.
				retVal = Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvfsck", fsName);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to check the file system \"" + fsName + "\". " + e.Message);
			}

			try
			{
				CvfsUtils.StartFileSystem(m_cvfsRoot);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to start the file system \"" + fsName + "\" after checking. " + e.Message);
			}

			return retVal;
		}

		public string CreateConfigFiles(bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk, int customLevel)
		{
			return CreateConfigFilesEx2(windowSecurity, rtios, disksInfoList, redundant, metaDisk, journalDisk, customLevel, 1, 1);
		}

		public string CreateConfigFilesEx2(bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk, int customLevel, int numOfMediaStripes, int numOfRanks)
		{
			if (redundant)
			{
				if (metaDisk.Length <= 0 || journalDisk.Length <= 0)
					throw new ArgumentException("The disk for metadata stripe or journal stripe is not specified.");
			}

			try
			{
				string fsName = SnfsCommon.GenerateFileSystemName(false);
				m_cnfgFile = new ConfigFile(m_cvfsRoot, false, m_bIsSummit, fsName);
				m_cnfgFile.SetRedundant(redundant);
				m_cnfgFile.SetRtios(rtios, customLevel);
				ArrayList disksList = new ArrayList();
	
				// find the smallest LUN
				long sizeMin = Int64.MaxValue;
				foreach (string[] disksInfo in disksInfoList)
				{
					if (!disksInfo[0].Equals(metaDisk) && !disksInfo[0].Equals(journalDisk))
					{
						long curVal = Convert.ToInt64(disksInfo[2]);
						if (curVal < sizeMin)
							sizeMin = curVal;
					}
				}
				// modify the number of sectors if needed
				foreach (string[] disksInfo in disksInfoList)
				{
					if (!disksInfo[0].Equals(metaDisk) && !disksInfo[0].Equals(journalDisk))
						disksInfo[2] = sizeMin.ToString();
					disksList.Add(disksInfo);
				}

				m_cnfgFile.CreateDiskAndTypeSections(disksList);
				// With a custom level other than 0, the metadata and journal disks stay in the
				// media stripe list.
				if (redundant && customLevel == 0)
				{
					// remove metadata and journal disks from the media stripe
					IEnumerator diskEnum = disksList.GetEnumerator();
					while (diskEnum.MoveNext())
					{
						string[] disksInToMove = (string[])diskEnum.Current;
						if (disksInToMove[0] == metaDisk || disksInToMove[0] == journalDisk)
						{
							disksList.Remove(disksInToMove);
							diskEnum = disksList.GetEnumerator();
						}
					}
					m_cnfgFile.SetMetaStripeDisk  (metaDisk);
					m_cnfgFile.SetJournalStripeDisk (journalDisk);
				}

				// Several media stripes need the "Fill" allocation strategy. Later bandwidth
				// expansion checks for it.
				if (numOfMediaStripes > 1)
					m_cnfgFile.GetGlobalSection().SetAttribute("AllocationStrategy", "Fill");

				m_cnfgFile.SetWinSecurity(windowSecurity);
				m_cnfgFile.SetMediaStripeDisks(disksList, numOfMediaStripes, numOfRanks);
			}
			catch(Exception e)
			{
				throw new Exception("Failed to create the configuration files. " + e.Message);
			}

			return m_cnfgFile.ToString();
		}

		///<summary>
		/// Create the file system.
		///<param name="configFile">The string contains configFile.</param>
		///<param name="priFsm">The ip address of FSM.</param>
		///<param name="priority">The priority of FSM.</param>
		///</summary>
		public void CreateFileSystem(string configFile, string priFsm, int priority)
		{
			// The server is started so that StopFileSystem has a running service to act on. The
			// pauses leave time for the state change.
			CvfsUtils.StartFsServer(m_cvfsRoot);
			Thread.Sleep(500);
			
			CvfsUtils.StopFileSystem(m_cvfsRoot);
			Thread.Sleep(2500);		

	
			try
			{
				SetRegistrySettings();
			}
			catch (Exception e)
			{
				throw new Exception("Failed to set the registry settings. " + e.Message);
			}

			// "mount" the file system with a new file system name before we create the new config file
			// so the FSM doesn't try to update the old cfg files with the new cfg when the File 
			// system gets mounted after rebooting
			string fsName = SnfsCommon.GenerateFileSystemName(false);
			string fsLocalMetaFile;
			try
			{
				// A stale localmetafile under the new name is removed before the file system is
				// made.
				fsLocalMetaFile = m_cvfsRoot + "\\data\\" + fsName + "\\localmetafile";
				if (File.Exists(fsLocalMetaFile))
					File.Delete(fsLocalMetaFile);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to delete the old local metadata file: " + m_cvfsRoot 
					+ "\\data\\" + fsName + "\\localmetafile. "
					+ e.Message);
			}


			// create the fsmlist file before we label the drives which we want to create the
			// file system on because it may cause some problem if we label the drive
			// before the fsmlist file is created. There will be a valid problem here; we'll
			// label them before having saved their corresponding file systems...
			try
			{
				CreateFsmlistFile(priFsm, priority);
			}
			catch(Exception e)
			{
				throw new Exception("Failed to create the \"fsmlist\" file. " + e.Message);
			}
		
			try
			{
				// This writes from m_logicalDisksList, so GetLogicalDisksInfo, LabelDrives or
				// CreateConfigFilesEx must have run on this instance first. Otherwise the list is
				// null and this step fails.
				CreateCvlabelsFile();
			}
			catch (Exception e)
			{
				throw new Exception("Failed to create the \"cvlabels\" file. " + e.Message);
			}
		
			try
			{
				CvfsUtils.LabelAllDrives(m_cvfsRoot);
				Thread.Sleep(500);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to label the drives. " + e.Message);
			}
		
			try
			{
				StreamWriter sw = new StreamWriter(m_cvfsRoot + "\\config\\" + fsName + ".cfg", false);
				sw.Write(configFile);
				sw.Close();			
			}
			catch(Exception e)
			{
				throw new Exception("Failed to create " + fsName + ".cfg file. " + e.Message);
			}
			// On shared storage, the cfg is given 10 seconds before the file system is made.
			if (! Utils.IsStandalone())
				Thread.Sleep(10000);

			CvfsUtils.MakeFileSystem(m_cvfsRoot, fsName);

			// initialize MediaDB on new MetaData on the standalone system
			if (Utils.IsStandalone() && !m_bIsSummit)
			{
				MediaDBUtils.ReInitializeDB();
			}
		}

		public string DeleteUnreferencedFiles()
		{
			string mxDir = GetMxDir();
			return CvfsUtils.DeleteUnreferencedFiles(mxDir);
		}

		public string DeleteUnreferencedMovies()
		{
			string mxDir = GetMxDir();
			return MediaDBUtils.DeleteUnreferencedMovies(mxDir);
		}

		public void ExpandFileSystemBandwidth()
		{
			throw new Exception("Obsolete funcion is call. Please check the software version of the FSM and Control Point PC, and make sure they have the same build.");
		}

		///<summary>
		/// Obsolete; always throws an exception.
		///</summary>
		public void ExpandFileSystemCapacity()
		{
			throw new Exception("Obsolete funcion is call. Please check the software version of the FSM and Control Point PC, and make sure they have the same build.");
		}

		///<summary>
		/// Read the current configuration file.
		///<returns>The content of the configuration file.</returns>
		///</summary>
		public string GetCnfgFile()
		{
			string fsName = SnfsCommon.GetFileSystemName();
			StreamReader sr = new StreamReader(m_cvfsRoot + "\\config\\" + fsName + ".cfg");
			string result = sr.ReadToEnd();
			sr.Close();
			return result;
		}
		
		///<summary>
		/// Get the parameter.
		///<param name="strKey">The key name inside the global section.</param>
		///<param name="strValue">The value of the key.</param>
		/// Return true when successful.
		///</summary>
		public bool GetFileSystemParameter(string strKey, out string strValue)
		{
			string fsName = SnfsCommon.GetFileSystemName();
			ConfigFile iconfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fsName);
			return iconfgFile.GetGlobalSection().GetAttribute(strKey, out strValue);
		}

		///<summary>
		/// Get logical disks information.
		///<returns>The arraylist contains information about logical disks,same as the arraylist in createConfigFiles method.</returns>
		///</summary>
		public ArrayList GetLogicalDisksInfo()
		{
			string diskNamePrefix = SnfsCommon.GenerateDiskLabelPrefix(false);
			m_logicalDisksList = new ArrayList();
			try
			{
				string cvLabelVal = Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-L -G");
				// Need to do this or the returned string will not be
				// correct. (bug in ExecuteProc)
				Thread.Sleep(10);
				int counter = 0;
				string[] logicalDrivesArray = cvLabelVal.Split(new char[] {'\r', '\n'});
				foreach (string val in logicalDrivesArray)
				{
					if (val == null || val.Length <= 0)
						continue;

					string strDisk = val;

					if (strDisk.IndexOf("Windows") > 0)
						continue;

					// lun name
					int index = strDisk.IndexOf(" ");
					// The LUN name is the first space-delimited field. TrimStart removes the
					// leading letters of "PhysicalDrive", so "PhysicalDrive3" gives 3. A line with
					// no space throws here.
					string strLunName = strDisk.Substring(0, index);
					string strDiskNum = strLunName.TrimStart(new char[] {'P','h','y','s','i','c','a','l','D','r','i','v','e'});
					int diskNum = Convert.ToInt32(strDiskNum);
					if (CvfsUtils.IsSystemDrive(diskNum))
						continue;

					// number of sectors
					index = val.IndexOf(" ");
					strDisk = val.Substring(0, index);

					// "Sectors Max " is tried first; plain "Sectors " is the fallback. Lines
					// matching neither are skipped.
					string pattern = "Sectors Max ";		// SNFS 2.5.2
					int sectorIndex = val.IndexOf(pattern);
					if (sectorIndex < 0)
					{
						pattern = "Sectors ";
						sectorIndex = val.IndexOf(pattern);
					}

					if (sectorIndex >= 0)		// defence against misformed SNFS LUN names
					{
						strDisk = val.Remove(0, sectorIndex + pattern.Length);
						index = strDisk.IndexOf(" ");
						string nSector = strDisk.Substring(0, index);
						nSector = nSector.Trim();

						// seril number
						string serialPattern = "Serial '";
						index = val.IndexOf(serialPattern);
						string serialNumber = val.Remove(0, index + serialPattern.Length);
						index = serialNumber.IndexOf("'");
						serialNumber = serialNumber.Substring(0, index);
						serialNumber = serialNumber.Trim();
						// Only "iStorage 1000" LUNs keep their real serial. All others share
						// "MegaRAID", which CreateCnfgFileForBWExpansionEx later uses to group
						// ranks.
						if (val.IndexOf("iStorage 1000")< 0)
						{
							serialNumber = "MegaRAID";
						}

						if (Convert.ToInt64(nSector) > 0)
						{
							// sector size
							string ssPattern = "Sector Size ";
							index = val.IndexOf(ssPattern);
							string sectorSize = val.Remove(0, index + ssPattern.Length);
							index = sectorSize.IndexOf(",");
							sectorSize = sectorSize.Substring(0, index);
							sectorSize = sectorSize.Trim();

							// Entry layout, used throughout this class: [0] label, [1] LUN name,
							// [2] sectors, [3] sector size, [4] serial. The counter only advances
							// for kept disks, so labels run prefix0, prefix1 and so on without
							// gaps.
							string[] logicalDiskInfo 
								= {diskNamePrefix + counter, strLunName, nSector, sectorSize, serialNumber};
							m_logicalDisksList.Add(logicalDiskInfo);
							counter++;
						}
					}
				}
			}
			catch(Exception e)
			{
				throw e;
			}

			return m_logicalDisksList;
		}

		///<summary>
		/// Determine whether this is summit system or not.
		///<returns>It returns 0 if the storage system is Summit type, or 
		/// 1 if it is Standalone Type.</returns>
		///</summary>
		public int GetSystemType()
		{
			if (m_bIsSummit)
				return 0;

			return 1;
		}

		///<summary>
		/// Checks whether filebased write filter enabled.
		///<returns>True returned if the filter enabled, or returns false if it isn't enabled.</returns>
		///</summary>
		public bool IsWriteFilterEnabled()
		{
			if (File.Exists(SystemDirectory + "\\FBWFMGR.exe") == false)
				return false;

			string output = Utils.ExecuteProc(SystemDirectory + "\\FBWFMGR.exe", "/displayConfig");
			string[] lines = output.Split('\n');
			bool foundCurKSession = false;
			foreach (string line in lines)
			{
				// Only the line right after "current session" is read. It reports enabled only if
				// it holds both "filter state" and "enabled".
				if (foundCurKSession)
				{
					if (line.IndexOf("filter state") != -1 && line.IndexOf("enabled") != -1)
						return true;
					else
						return false;
				}

				if (line.IndexOf("current session") != -1)
					foundCurKSession = true;
			}

			return false;
		}

		///<summary>
		/// Set the file write filter based on the give value.
		///<exception cref="Exception">Thrown when the filter manager is missing or the command fails.</exception>
		///</summary>
		public void SetWriteFilter(bool bEnable)
		{
			if(File.Exists(SystemDirectory + "\\FBWFMGR.exe") == false)
				throw new Exception("FBWFMgr doesn't exist.");

			string command = "";
			string expectedOutput = "";
			if (bEnable)
			{
				command = "/enable";
				expectedOutput = "File-based write filter will be enabled on the next reboot";
			}
			else
			{
				command = "/disable";
				expectedOutput = "File-based write filter will be disabled on the next reboot";
			}

			string output = Utils.ExecuteProc(SystemDirectory + "\\FBWFMGR.exe", command);
			// The expected text says the change takes effect on the next reboot. Any other output
			// is treated as failure.
			if(output.StartsWith(expectedOutput) == false)
				throw new Exception("The command failed with message: " + expectedOutput);
		}

		///<summary>
		/// Determine whether FSM is local host or remote host.
		///<returns>It returns true when the system is standalone, otherwise false.</returns>
		///</summary>
		public bool IsStandalone()
		{
			return Utils.IsStandalone();
		}

		public void Login()
		{
			UserCredentials userCredentials = (UserCredentials) CallContext.GetData("UserCredentials");
			if (userCredentials == null)
			{
				throw new AuthenticationException("No user credentials found.");
			}
			// Only the exception from IsInRole is acted on; its return value is not used. If the
			// local K2Administrators check also throws, the exception reaches the caller.
			try
			{
				userCredentials.IsInRole("BUILTIN\\Administrators");
			}
			catch (NotInRoleException)
			{
				string hostName = Environment.MachineName;
				userCredentials.IsInRole(hostName + "\\K2Administrators");
			}
		}

		public void ReinitializeFS()
		{
			CvfsUtils.StartFsServer(m_cvfsRoot);
			Thread.Sleep(500);
			
			CvfsUtils.StopFileSystem(m_cvfsRoot);
			Thread.Sleep(3000);
	
			string fsName = SnfsCommon.GenerateFileSystemName(true);
			// Reinitialization needs an existing cfg under the name from
			// GenerateFileSystemName(true).
			if (!File.Exists(m_cvfsRoot + "\\config\\" + fsName + ".cfg"))
				throw new Exception(m_cvfsRoot + "\\config\\" + fsName + ".cfg does not exist.");

			try
			{
				// delete the localmetadata file, if existing
				string fsLocalMetaFile = m_cvfsRoot + "\\data\\" + fsName + "\\localmetafile";
				if (File.Exists(fsLocalMetaFile))
					File.Delete(fsLocalMetaFile);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to delete the old local metadata file: " + m_cvfsRoot 
					+ "\\data\\" + fsName + "\\localmetafile. "
					+ e.Message);
			}

			CvfsUtils.MakeFileSystem(m_cvfsRoot, fsName);

			// initialize MediaDB on new MetaData on the standalone system if this is not a summit
			if (Utils.IsStandalone() && !m_bIsSummit)
			{
				MediaDBUtils.ReInitializeDB();
			}
		}

		public int SearchUnreferencedFiles()
		{
			string mxDir = GetMxDir();
			return CvfsUtils.SearchUnreferencedFiles(mxDir);
		}

		public int SearchUnreferencedMovies()
		{
			string mxDir = GetMxDir();
			return MediaDBUtils.SearchUnreferencedMovies(mxDir);
		}

		///<summary>
		/// Set the configfile of file system.
		///<param name="strFileContent">The content of the new config file.</param>
		///</summary>
		public void SetCnfgFile(string strFileContent)
		{
			CvfsUtils.StopFileSystem(m_cvfsRoot);
			Thread.Sleep(2500);

			// The current cfg is kept under the first free number. If _0 and _1 already exist, it
			// moves to _2.keep. File.Move throws if there is no current cfg, and then nothing new
			// is written.
			int counter = 0;
			string fsName = SnfsCommon.GetFileSystemName();
			string strSecFileName = m_cvfsRoot + "\\config\\" + fsName + "_" + counter + ".cfg.keep";
			while (File.Exists(strSecFileName))
			{
				counter++;
				strSecFileName = m_cvfsRoot + "\\config\\" + fsName + "_" + counter + ".cfg.keep";
			}
			
			File.Move(m_cvfsRoot + "\\config\\" + fsName + ".cfg", strSecFileName);

			StreamWriter sw = new StreamWriter(m_cvfsRoot + "\\config\\" + fsName + ".cfg", false);
			sw.Write(strFileContent);
			sw.Close();
		}

		///<summary>
		/// Set the parameter.
		///<param name="strKey">The key name inside the global section.</param>
		///<param name="strValue">The value to set.</param>
		///</summary>
		public bool SetFileSystemParameter(string strKey, string strValue)
		{
			string fsName = SnfsCommon.GetFileSystemName();
			ConfigFile iconfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fsName);
			if (!iconfgFile.GetGlobalSection().SetAttribute(strKey,strValue))
				return false;

			iconfgFile.WriteToFile();
			return true;
		}

		///<summary>
		/// Set the registry settings.
		///</summary>
		public void SetRegistrySettings()
		{
			SnfsDeviceTypeEnum deviceType;
			// The checks run in priority order: DLC server, DLC client, standalone, shared. An
			// empty drive letter falls back to "V".
			if (SnfsCommon.IsDlcServer())
				deviceType = SnfsDeviceTypeEnum.DLC_SERVER;
			else if (SnfsCommon.IsDlcClient())
				deviceType = SnfsDeviceTypeEnum.DLC_CLIENT;
			else if (IsStandalone())
				deviceType = SnfsDeviceTypeEnum.LOCAL_STORE;
			else
				deviceType = SnfsDeviceTypeEnum.SHARED_STORE;

			string letter = SnfsCommon.GetDriveLetter();
			if (letter == string.Empty)
				letter = "V";

			string fsName = SnfsCommon.GenerateFileSystemName(false);

			SnfsCommon snfsCommon = new SnfsCommon();
			snfsCommon.CreateFileSystemClientParameters(deviceType, letter, fsName);
		}

		#endregion

		/// <summary>
		/// A null lease keeps this remoted object alive for as long as the process runs.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	
		/// <summary>
		/// Add the new disks to the disk cluster vector 
		/// </summary>
		/// <param name="newList"></param>
		/// <param name="orginalList"></param>
		private void AddNewDisksToStripeSection(ArrayList newList, ArrayList orginalList)
		{
			// The whole cluster is dropped if any of its disks already sits in an existing stripe
			// group. This keeps a repeated run from adding the same group twice.
			foreach (ArrayList mediaStripeList in orginalList)
			{
				foreach (string diskNameToCheck in newList)
				{
					if (mediaStripeList.Contains(diskNameToCheck))
						return;
				}
			}

			orginalList.Add(newList);
		}

		/// <summary>
		/// Add the new disk to the disk section if it doesn't exist in the disk section.
		/// </summary>
		/// <param name="newDisk"></param>
		private void AddNewDiskToDiskSection(ConfigFile cnfgFile, Disk newDisk, DiskSection diskSection)
		{
			// Disks are matched by name, so a disk already listed is not added twice.
			ArrayList diskList = diskSection.GetDiskList();
			foreach (Disk disk in diskList)
			{
				if (disk.GetDiskName().Equals(newDisk.GetDiskName()))
					return;
			}

			cnfgFile.AddNewDisk(newDisk);
		}

		///<summary>
		/// Create CVFS file, named cvlabels. This method will be called before labeldrives. 
		///</summary>
		private void CreateCvlabelsFile()
		{
			LabelFile cvlabels = new LabelFile();
			foreach (string[] logicalDisk in m_logicalDisksList)
			{
				string[] labelInfo = new string[3];
				labelInfo[0] = logicalDisk[0];
				labelInfo[1] = logicalDisk[1];
				labelInfo[2] = logicalDisk[2];
				cvlabels.AddLabel(labelInfo);
			}
			cvlabels.WriteToFile();
		}

		/// <summary>
		/// Create cvlabels. This method will be called before labeldrives. 
		/// </summary>
		/// <param name="logicalDrivesList"></param>
		private void CreateCvlabelsFile(ArrayList logicalDrivesList)
		{
			LabelFile	cvlabels = new LabelFile();
			foreach (string[] logicalDisk in logicalDrivesList)
			{
				string[] labelInfo = new string[3];
				labelInfo[0] = logicalDisk[0];
				labelInfo[1] = logicalDisk[1];
				labelInfo[2] = logicalDisk[2];
				cvlabels.AddLabel(labelInfo);
			}
			cvlabels.WriteToFile();
		}

		/// <summary>
		/// Create fsmlist file. 
		/// </summary>
		/// <param name="primaryFsm"></param>
		private void CreateFsmlistFile(string primaryFsm, int priority)
		{
			if (primaryFsm.ToLower().Equals(Environment.MachineName.ToLower()) ||
				primaryFsm.ToLower().Equals("localhost"))
			{
				// On a standalone, non-DLC-server system, a local primary FSM is replaced by the
				// loopback address.
				if (Utils.IsStandalone() && !SnfsCommon.IsDlcServer())
					primaryFsm = Utils.STR_LOOPBACK_IP;
			}

			// The fsmlist line is "name . priority". The rewritten primaryFsm reaches only the
			// nameservers file.
			string fsName = SnfsCommon.GenerateFileSystemName(true);
			StreamWriter sw = new StreamWriter(m_cvfsRoot + "\\config\\fsmlist", false);
			sw.WriteLine(fsName + " . " + priority);
			sw.Close();

			if (Utils.IsStandalone())
			{
				SnfsCommon snfsCommon = new SnfsCommon();
				if (SnfsCommon.IsDlcServer())
					snfsCommon.WriteFSNameserversFile("localhost", Utils.STR_LOOPBACK_IP);
				else
					snfsCommon.WriteFSNameserversFile(primaryFsm, string.Empty);
			}
		}

		private string GetMxDir()
		{
			return Path.GetFullPath("C:\\profile");
		}

		///<summary>
		/// Returns the next available Logical drive number. This is usefull when
		/// installing more media volumes.
		///<returns>Returns the next available logical drive number.</returns>
		///</summary>
		private int GetNextAvailableLogicalDriveNum()
		{
			int returnVal = 0;
			try
			{
				string cvLabelVal = Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-l -G");
				string[] logicalDrivesArray = cvLabelVal.Split(new char[] {'\r', '\n'});
			
				foreach (string val in logicalDrivesArray)
				{
					if (val == null || val.Length <= 0)
						continue;
				
					// Only the number after the last "K2Disk" and before the closing quote counts.
					// A line starting with "K2Disk" is skipped because index 0 fails the test. For
					// example, labels up to K2Disk5 give 6. With none found, the result is 1.
					int index = val.LastIndexOf("K2Disk");
					string diskName = val;

					if (index <= 0)
						continue;

					diskName = diskName.Substring(index + ("K2Disk").Length, diskName.Length - index - ("K2Disk").Length);
					index = diskName.IndexOf("\"");
					if (index <= 0)
						continue;

					int diskNum = Convert.ToInt32(diskName.Substring(0, index));
					if (diskNum > returnVal)
						returnVal = diskNum;
				}
			}
			catch (Exception e)
			{
				throw e;
			}
			return returnVal + 1;
		}

		/// <summary>
		/// Handle the error during the updating expanded drives to file system cfg.
		/// </summary>
		/// <param name="newDiskList"></param>
		/// <exception cref="Exception"></exception>
		private void HandleUpdateError(ArrayList newDiskList)
		{
			try
			{
				// 1) Unlabel the new drives.

				foreach (string[] logicalDisk in newDiskList)
				{
					// The new drives are unlabeled one by one. The first failure stops the loop,
					// and later drives keep their labels.
					Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-fG -u " + logicalDisk[0]);
				}
			}
			catch (Exception e)
			{
				throw new Exception("Failed to undo the labels after expanding failed. " + e.Message);
			}
		}

		/// <summary>
		/// need to read the current config file, add new LUNs and rites back it to the file
		/// </summary>
		private void UpdateConfigFileForCapacityExpansion(ArrayList newDisksList)
		{
			string fsName = SnfsCommon.GetFileSystemName();
			ConfigFile iconfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fsName);

			// get stripe groups
			StripeSection stripeSection = iconfgFile.GetStripeSection();
			ArrayList stripeSections = stripeSection.GetMediaStripeDisks();
			int numDisksForStripe = stripeSection.GetNumOfDisksForMediaStripe();

			// check the number of new LUNs
			if (newDisksList.Count < numDisksForStripe)
				throw new Exception("There is not enough new LUNs to expand the file system.");

			// modify disk and disktype sections
			foreach (string[] newDisk in newDisksList)
			{
				string sectors = newDisk[2];
				string sectorSize = newDisk[3];

				DiskSection diskSection = iconfgFile.GetDiskSection();
				DiskTypeSection diskTypeSection = iconfgFile.GetDiskTypeSection();
				ArrayList diskTypeList = diskTypeSection.GetDiskTypeList();
				bool bDiskTypeExist = false;
				foreach (DiskType diskType in diskTypeList)
				{
					if (sectors == diskType.GetSectors() && sectorSize == diskType.GetSectorSize())
					{
						bDiskTypeExist = true;
						Disk newDisk2 = new Disk(newDisk[0], "UP", diskType.GetDiskType());
						AddNewDiskToDiskSection(iconfgFile, newDisk2, diskSection);
						break;
					}
				}

				if (!bDiskTypeExist)
				{
					// add a new disk type
					DiskType diskType = new DiskType(CvfsUtils.STRDISKTYPE + diskTypeSection.GetNextTypeIndex(), sectors, sectorSize);
					iconfgFile.AddNewDiskType(diskType);
					// add a new disk
					Disk newDisk2 = new Disk(newDisk[0], "UP", diskType.GetDiskType());
					AddNewDiskToDiskSection(iconfgFile, newDisk2, diskSection);
				}
			}

			// modify the stripe disk ordering
			int index = 1;
			ArrayList diskCluster = new ArrayList();
			foreach (string[] moveignDisk in newDisksList)
			{
				diskCluster.Add(moveignDisk[0]);
				if (index % numDisksForStripe == 0)
				{
					AddNewDisksToStripeSection(diskCluster, stripeSections);
					diskCluster = new ArrayList();
				}
				index++;
			} // for each disks that needs to be moved.

			StreamWriter sw = new StreamWriter(m_cvfsRoot + "\\config\\" + fsName + ".cfg", false);
			sw.Write(iconfgFile.ToString());
			sw.Close();
		}

		/// <summary>
		/// Gets the newly added disks. This will iterate through the logical drives,
		/// compair its strDisk serial number with all the drivenames serial number if they are
		/// the same, it will skip that item, otherwise, that item is considered a newly installed
		/// drive and will be added to the expand configuration file
		/// </summary>
		/// <returns>ArrayList, containing the new disks information.</returns>
		private ArrayList GetNewDisks(bool bByBW)
		{
			string sectors = "";
			if (bByBW)
			{
				// find the size of disks in the first vstripe
				string oldFsName = SnfsCommon.GenerateFileSystemName(true);
				ConfigFile iconfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, oldFsName);

				// get media stripe groups
				StripeSection stripeSection = iconfgFile.GetStripeSection();
				ArrayList mediaStripeGroup = stripeSection.GetMediaStripeDisks();

				// we only need the first disk in the first vstirpe
				string firstDiskName = "";
				// Only the first disk of the first media group is read. An empty group list leaves
				// the name empty, and the disk-type lookup then fails.
				foreach (ArrayList stripeDisks in mediaStripeGroup)
				{
					firstDiskName = (string)stripeDisks[0];
					break;
				}

				DiskSection ds = iconfgFile.GetDiskSection();
				string diskType = ds.GetDiskType(firstDiskName);
				if (diskType.Equals(""))
					throw new Exception("Failed to get disk type of the existing VStripe disks.");

				DiskTypeSection dts = iconfgFile.GetDiskTypeSection();
				sectors = dts.GetNumSectors(diskType);
				if (sectors.Equals(""))
					throw new Exception("Failed to get the number of sectors configured for existing VStripe disks.");
			}
			ArrayList disksInfoList 	= new ArrayList();
			int curLogicalDriveNum 		= GetNextAvailableLogicalDriveNum();
			string cvLabelVal 			= Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-L -G");
			string diskNamePrefix 		= SnfsCommon.GenerateDiskLabelPrefix(true);
			string[] logicalDrivesArray = cvLabelVal.Split(new char[] {'\r', '\n'});
			
			foreach (string val in logicalDrivesArray)
			{
				if (val == null || val.Length <= 0)
					continue;

				string strDisk = val;

				// search for physical disk
				int unknownIndex = val.IndexOf("unknown");
				// Only unlabeled LUNs are taken: lines with "unknown" after the start and a
				// "Sectors Max " field.
				int sectorIndex = val.IndexOf("Sectors Max ");
				if (unknownIndex > 0 && sectorIndex > 0)
				{
					// lun name
					int index = val.IndexOf(" ");
					string strLunName = val.Substring(0, index);
					// Trim removes the letters of "PhysicalDrive" from both ends, leaving the
					// drive number.
					string strDiskNum = strLunName.Trim(new char[] {'P','h','y','s','i','c','a','l','D','r','i','v','e'});
					if (CvfsUtils.IsSystemDrive(Convert.ToInt32(strDiskNum)))
						continue;

					// number of sectors
					index = val.IndexOf("Sectors Max ");
					strDisk = val.Remove(0, index + "Sectors Max ".Length);
					index = strDisk.IndexOf(" ");
					string nSector = strDisk.Substring(0, index);
					nSector = nSector.Trim();
					if (Convert.ToInt64(nSector) <= 0)
						continue;

					// sector size
					string ssPattern = "Sector Size ";
					index = val.IndexOf(ssPattern);
					string sectorSize = val.Remove(0, index + ssPattern.Length);
					index = sectorSize.IndexOf(",");
					sectorSize = sectorSize.Substring(0, index);
					sectorSize = sectorSize.Trim();

					// set sectors 
					string[] diskEntry = new string[5];
					diskEntry[0] = diskNamePrefix + curLogicalDriveNum;
					diskEntry[1] = strLunName;
					// For bandwidth expansion, a new LUN must be at least as large as the first
					// existing media disk. It is then declared with that disk's sector count so
					// the stripe stays uniform.
					if (bByBW)
					{
						// make sure new LUNs are bigger than the existing ones
						long sectorsTmp = Convert.ToInt64(nSector);
						long sectorsExist = Convert.ToInt64(sectors);
						if (sectorsTmp < sectorsExist)
							throw new Exception("The new LUN is too small compared to the existing VStripe disks.");

						// set sectors same as the existing VStirpe disks
						diskEntry[2] = sectors;
					}
					else
					{
						diskEntry[2] = nSector;
					}
					diskEntry[3] = sectorSize;

					string serialPattern = "Serial '";
					index = val.IndexOf(serialPattern);
					string serialNumber = val.Remove(0, index + serialPattern.Length);
					index = serialNumber.IndexOf("'");
					serialNumber = serialNumber.Substring(0, index);
					serialNumber = serialNumber.Trim();
					if (val.IndexOf("iStorage 1000")< 0)
					{
						serialNumber = "MegaRAID";
					}
					diskEntry[4] = serialNumber;
					disksInfoList.Add(diskEntry);

					curLogicalDriveNum++;
				} // if (strDisk.IndexOf("unknown") >= 0);
			} // foreach (string val in logicalDrivesArray)
			return disksInfoList;
		}

		private void SetJournalStripeDisk(string journalDisk)
		{
			m_cnfgFile.SetJournalStripeDisk(journalDisk);
		}

		private void SetMediaStripeDisks(ArrayList mediaDisksList)
		{
			m_cnfgFile.SetMediaStripeDisks(mediaDisksList);
		}

		private void SetMetaStripeDisk(string metaDisk)
		{
			m_cnfgFile.SetMetaStripeDisk(metaDisk);
		}
		#region Methods obsolete
		public string CreateConfigFilesEx(bool reserved, bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk)
		{
			if (redundant)
			{
				// Redundant mode relabels exactly two freshly found LUNs. The first becomes the
				// metadata stripe and the second the journal stripe, replacing the metaDisk and
				// journalDisk arguments.
				GetLogicalDisksInfo();
				if (m_logicalDisksList.Count != 2)
					throw new Exception("For Isolated Metadata Custom K2 System, it must have two LUNs for metadata stripe and journal stripe.");
				ArrayList stripeLUNs = CheckDisksInfo(ref disksInfoList);
				metaDisk = ((string[])stripeLUNs[0])[0];
				journalDisk = ((string[])stripeLUNs[1])[0];
				CreateCvlabelsFile(stripeLUNs);
				CvfsUtils.LabelAllDrives(m_cvfsRoot);
			}
			else
			{
				m_logicalDisksList = (ArrayList)disksInfoList.Clone();
			}

			try
			{
				string fsName = SnfsCommon.GenerateFileSystemName(false);
				m_cnfgFile	= new ConfigFile(m_cvfsRoot, false, m_bIsSummit, fsName);
				m_cnfgFile.SetRedundant(redundant);
				ArrayList disksList = new ArrayList();
	
				// find the smallest LUN
				long sizeMin = Int64.MaxValue;
				foreach (string[] disksInfo in disksInfoList)
				{
					if (!disksInfo[0].Equals(metaDisk) && !disksInfo[0].Equals(journalDisk))
					{
						long curVal = Convert.ToInt64(disksInfo[2]);
						if (curVal < sizeMin)
							sizeMin = curVal;
					}
				}
				// modify the number of sectors if needed
				foreach (string[] disksInfo in disksInfoList)
				{
					if (!disksInfo[0].Equals(metaDisk) && !disksInfo[0].Equals(journalDisk))
						disksInfo[2] = sizeMin.ToString();
					disksList.Add(disksInfo);
				}

				m_cnfgFile.CreateDiskAndTypeSections(disksList);
				if (redundant)
				{
					// remove metadata and journal disks from the media stripe
					IEnumerator diskEnum = disksList.GetEnumerator();
					while (diskEnum.MoveNext())
					{
						string[] disksInToMove = (string[])diskEnum.Current;
						if (disksInToMove[0] == metaDisk || disksInToMove[0] == journalDisk)
						{
							disksList.Remove(disksInToMove);
							diskEnum = disksList.GetEnumerator();
						}
					}
					m_cnfgFile.SetMetaStripeDisk  (metaDisk);
					m_cnfgFile.SetJournalStripeDisk (journalDisk);
				}

				m_cnfgFile.SetWinSecurity(windowSecurity);
				m_cnfgFile.SetRtios(rtios, 0);
				m_cnfgFile.SetMediaStripeDisks(disksList);
			}
			catch(Exception e)
			{
				throw new Exception("Failed to create the configuration files. " + e.Message);
			}

			return m_cnfgFile.ToString();
		}

		///<summary>
		/// Create the file system.
		///<param name="configFile">The string contains configFile.</param>
		///<param name="fsm">The ip address of FSM.</param>
		///<param name="priority">The priority of FSM.</param>
		///</summary>
		public void CreateFileSystemWithoutLabeling(string configFile, string fsm, int priority)
		{
			CvfsUtils.StartFsServer(m_cvfsRoot);
			Thread.Sleep(500);
			
			CvfsUtils.StopFileSystem(m_cvfsRoot);
			Thread.Sleep(3000);

			string fsName = SnfsCommon.GenerateFileSystemName(false);

			// "mount" the file system with a new file system name before we create the new config file
			// so the FSM doesn't try to update the old cfg files with the new cfg when the File 
			// system gets mounted after rebooting
			string fsLocalMetaFile;
			try
			{
				fsLocalMetaFile = m_cvfsRoot + "\\data\\" + fsName + "\\localmetafile";
				if (File.Exists(fsLocalMetaFile))
					File.Delete(fsLocalMetaFile);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to delete the old local metadata file: " + m_cvfsRoot 
					+ "\\data\\" + fsName + "\\localmetafile. "
					+ e.Message);
			}

			// create the fsmlist file before we label the drives which we want to create the
			// file system on because it may cause some problem if we label the drive
			// before the fsmlist file is created. There will be a valid problem here; we'll
			// label them before having saved their corresponding file systems...
			try
			{
				if (fsm.ToLower().Equals(Environment.MachineName.ToLower()))
					fsm = "localhost";
				StreamWriter sw = new StreamWriter(m_cvfsRoot + "\\config\\fsmlist", false);
				// Unlike CreateFsmlistFile, this line names the FSM host, written as "localhost"
				// when it is this machine.
				sw.WriteLine(fsName + " " + fsm + " " + priority);
				sw.Close();
			}
			catch(Exception e)
			{
				throw new Exception("Failed to create the \"fsmlist\" file. " + e.Message);
			}

			try
			{
				StreamWriter sw = new StreamWriter(m_cvfsRoot + "\\config\\" + fsName + ".cfg", false);
				sw.Write(configFile);
				sw.Close();			
			}
			catch(Exception e)
			{
				throw new Exception("Failed to create " + fsName + ".cfg file. " + e.Message);
			}

			CvfsUtils.MakeFileSystem(m_cvfsRoot, fsName);
		}
		#endregion Methods obsolete
		#region New methods
		public void LabelDrives()
		{
			GetLogicalDisksInfo();
			CreateCvlabelsFile();
			CvfsUtils.LabelAllDrives(m_cvfsRoot);
		}
		#endregion New methods

		///<summary>
		/// 
		///<param name="disksInfoList">Can be empty.</param> 
		/// Returns the logical disks that need to be labeled.
		///</summary>
		private ArrayList CheckDisksInfo(ref ArrayList disksInfoList)
		{
			ArrayList logicalDisksToLabel = new ArrayList();
			if (disksInfoList.Count == 0)
			{
				foreach (string[] logicalDisk in m_logicalDisksList)
				{
					disksInfoList.Add(logicalDisk);
					logicalDisksToLabel.Add(logicalDisk);
				}
			}
			else
			{
				//get the largest number used for labeling
				bool bIsMultiSAN = false;
				int largestDiskCount = -1;
				string strDrive;
				string strTmp;
				int index;
				foreach (string[] disksInfo in disksInfoList)
				{
					// A name containing "_K2Disk" switches the whole batch to the multi-SAN
					// prefix.
					bIsMultiSAN	= bIsMultiSAN || disksInfo[0].Contains("_K2Disk");
					index		= disksInfo[0].LastIndexOf("K2Disk");
					if (index >= 0)
					{
						// 6 is the length of "K2Disk". "Shared_K2Disk12" gives "12". Text after
						// the number makes Convert.ToInt32 throw.
						strTmp = disksInfo[0].Substring(index + 6, disksInfo[0].Length - index - 6);
						int diskCount = Convert.ToInt32(strTmp);
						if (diskCount > largestDiskCount)
							largestDiskCount = diskCount;
					}
				}

				if (bIsMultiSAN)
					strDrive = SnfsCommon.GenerateDiskLabelPrefix(true);
				else
					strDrive = "K2Disk";

				// update drives that need to be updated
				foreach (string[] logicalDisk in m_logicalDisksList)
				{
					largestDiskCount++;
					logicalDisk[0] = strDrive + largestDiskCount;
					disksInfoList.Add(logicalDisk);
					logicalDisksToLabel.Add(logicalDisk);
				}
			}

			return logicalDisksToLabel;
		}

		private void StopServices(UserCredentials userCredentials)
		{
			int fsServerCount = 0;
			SnfsCommon snfsCommon = new SnfsCommon();
			ArrayList serverHostnames = new ArrayList();
			snfsCommon.GetFSServers(ref serverHostnames);
			fsServerCount = serverHostnames.Count;
			if (fsServerCount == 0)
				throw new Exception("No file system server names found in the " + m_cvfsRoot + "config\\fsnameservers file.");

			else if (fsServerCount == 1)
			{
				//Probably a standalone system
				if (IsLocalMachine((string)serverHostnames[0]))
					return;
				throw new Exception("The content of " + m_cvfsRoot + "config\\fsnameservers file is not valid.");
			}
			
			else if (fsServerCount == 2)
			{
				// Impersonation comes before any ServiceController call, because remote hosts are
				// reached with the caller's account.
				userCredentials.Impersonate();
				if (IsLocalMachine((string)serverHostnames[0]))
				{
					StopFailOverMonitorService((string)serverHostnames[1]);
					Thread.Sleep(15000);
					StopFailOverMonitorService((string)serverHostnames[0]);
					StopFsServices((string)serverHostnames[1]);
				}
				else
				{
					StopFailOverMonitorService((string)serverHostnames[0]);
					Thread.Sleep(15000);
					StopFailOverMonitorService((string)serverHostnames[1]);
					StopFsServices((string)serverHostnames[0]);
				}
			}

			else //more than 2 servers
			{
				userCredentials.Impersonate();
				// With more than two servers, only the file system services on remote hosts are
				// stopped. Failover monitors are left running.
				foreach (string hostname in serverHostnames)
				{
					if (!IsLocalMachine(hostname))
						StopFsServices(hostname);
				}
			}
		}

		private void StopFsServices(string hostname)
		{
			try
			{
				// CvfsRPCPM is stopped before CvfsPM.
				ServiceController sRPCPM = new ServiceController("CvfsRPCPM", hostname);
				if (sRPCPM.Status.Equals(ServiceControllerStatus.Running))
					sRPCPM.Stop();
			}
			catch(InvalidOperationException e)
			{
				// A service missing on the host counts as already stopped. Any other
				// InvalidOperationException is rethrown.
				if (e.Message.IndexOf("not found") < 0)
					throw e;
			}
		
			try
			{
				ServiceController sPM = new ServiceController("CvfsPM", hostname);
				if (sPM.Status.Equals(ServiceControllerStatus.Running))
					sPM.Stop();
			}
			catch(InvalidOperationException e)
			{
				if (e.Message.IndexOf("not found") < 0)
					throw e;
			}
		}

		private void StopFailOverMonitorService(string hostname)
		{
			try
			{
				ServiceController sRPCPM = new ServiceController("FailoverSvc", hostname);
				if (sRPCPM.Status.Equals(ServiceControllerStatus.Running))
					sRPCPM.Stop();
			}
			catch(InvalidOperationException e)
			{
				if (e.Message.IndexOf("not found") < 0)
					throw e;
			}
		}

		private bool IsLocalMachine(string hostname)
		{
			// The host name is compared case-insensitively. The addresses are compared by exact
			// string, against the addresses this machine's own name resolves to.
			if (hostname.ToLower().Equals(Environment.MachineName.ToLower()))
				return true;

			IPHostEntry hostEntry = Dns.Resolve(Environment.MachineName);
			foreach (IPAddress address in hostEntry.AddressList)
			{
				if (hostname.Equals(address.ToString()))
					return true;
			}

			return false;
		}

		
		///<summary>
		/// Get the drives currently labeled.
		///<returns>The string contains the drive information.</returns>
		///</summary>
		public string GetCurDriveLabels()
		{
			string result = "";
			string cvLabelVal = Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-l -G");
			// Need to do this or the returned string will not be
			// correct. (bug in ExecuteProc)
			Thread.Sleep(10);
			string[] logicalDrivesArray = cvLabelVal.Split(new char[] {'\r', '\n'});
			foreach (string val in logicalDrivesArray)
			{
				if (val == null || val.Length <= 0)
					continue;
				if (val.IndexOf("Windows") > 0)
					continue;

				int index = val.IndexOf(" ");
				string strLunName = val.Substring(0, index);
				string strDiskNum = strLunName.TrimStart(new char[] {'P','h','y','s','i','c','a','l','D','r','i','v','e'});
				int diskNum = Convert.ToInt32(strDiskNum);
				if (CvfsUtils.IsSystemDrive(diskNum))
					continue;

				// Labeled lines are returned joined with CRLF. Lines mentioning "Windows" and
				// system drives are left out.
				result = result + val + "\r\n";
			}

			return result;
		}

		///<summary>
		/// Create new label file to be used for expansion.
		///<param name="newDisksList">This parameter specifies how many disks will be added to the
		/// storage.</param>
		///<param name="bByBW">Specifies whether it expands the system by bundwidth or capacity.
		///True for by bundwidth expansion, otherwise specifies by capacity expansion.</param>
		///<returns>Returns the new label file when successed, or returns error message.</returns>
		///</summary>
		public string CreateNewLabelFile(ref ArrayList newDisksList, bool bByBW)
		{
			try
			{
				newDisksList = GetNewDisks(bByBW);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to find all the available disks. " + e.Message);
			}

			if (newDisksList.Count <= 0)
				throw new Exception("There are no new disks found.");

			if (!bByBW)
			{
				ConfigFile iconfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, SnfsCommon.GetFileSystemName());
				StripeSection stripeSection = iconfgFile.GetStripeSection();
				ArrayList mediaStripeGroup = stripeSection.GetMediaStripeDisks();
				int numDisksForStripe = ((ArrayList)mediaStripeGroup[0]).Count;
				// The number of new LUNs must be a whole multiple of the first group's size. For
				// example, a 4-disk group allows 4, 8 or 12 new LUNs. The config must have at
				// least one media stripe group, or the index throws.
				if (newDisksList.Count % numDisksForStripe != 0)
					throw new Exception("To expand file system by capacity, the number of new LUNs must be X times of the number of existing LUNs in the first stripe group.");
			}

			try
			{
				LabelFile newLabel = new LabelFile();

				foreach (string[] disk in newDisksList)
					newLabel.AddLabel(disk);

				newLabel.WriteToFile();

				return newLabel.ToString();
			}
			catch (Exception e)
			{
				throw new Exception("Failed to generate new label file for expansion. " + e.Message);
			}
		}

		///<summary>
		/// Label drives from the file.
		///<returns>The currently labeled drives after labeling from file.</returns>
		///</summary>
		public string LabelDrivesFromFile()
		{
			CvfsUtils.LabelAllDrives(m_cvfsRoot);
			Thread.Sleep(1000);
			return GetCurDriveLabels();
		}

		///<summary>
		/// Create file system instore expansion config file for bandwidth expansion.
		///<param name="newDisksList">The list contains all the new disks.</param>
		///<returns>The instore expansion config.</returns>
		///</summary>
		public string CreateCnfgFileForBWExpansion(ArrayList newDisksList)
		{
			string fsName = SnfsCommon.GetFileSystemName();
			ConfigFile iconfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fsName);

			// get stripe groups
			StripeSection stripeSection = iconfgFile.GetStripeSection();
			ArrayList mediaStripeGroup = stripeSection.GetMediaStripeDisks();
			// Bandwidth expansion is refused if the file system has more than one media stripe
			// group.
			if (mediaStripeGroup.Count > 1)
				throw new Exception("There is more than one media stripes in the file system. You are not allowed to expand this file system by bandwidth.");

			foreach (string[] disk in newDisksList)
			{
				string sectors		= disk[2];
				string sectorSize	= disk[3];

				DiskTypeSection diskTypeSection = iconfgFile.GetDiskTypeSection();
				ArrayList diskTypeList = diskTypeSection.GetDiskTypeList();
				bool bDiskTypeExist = false;
				foreach (DiskType diskType in diskTypeList)
				{
					if (sectors == diskType.GetSectors() && sectorSize == diskType.GetSectorSize())
					{
						bDiskTypeExist = true;
						Disk newDisk = new Disk(disk[0], "UP", diskType.GetDiskType());
						iconfgFile.AddNewDisk(newDisk);
						break;
					}
				}

				if (!bDiskTypeExist)
				{
					// add a new disk type
					DiskType diskType = new DiskType(CvfsUtils.STRDISKTYPE + diskTypeSection.GetNextTypeIndex(), sectors, sectorSize);
					iconfgFile.AddNewDiskType(diskType);
					// add a new disk and a new media stripe group
					Disk newDisk = new Disk(disk[0], "UP", diskType.GetDiskType());
					iconfgFile.AddNewDisk(newDisk);
				}
			}

			// ExpandByBandwidth places the new disks into the single existing media stripe group.
			stripeSection.ExpandByBandwidth(newDisksList);

			return iconfgFile.ToString();
		}

		public string CreateCnfgFileForBWExpansionEx(ArrayList newDisksList, int numOfRanks, int numOfStripeGroups)
		{
			string fsName = SnfsCommon.GetFileSystemName();
			ConfigFile iconfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fsName);
			GlobalSection globalSection = iconfgFile.GetGlobalSection();

			// get stripe groups
			StripeSection stripeSection = iconfgFile.GetStripeSection();
			ArrayList mediaStripeGroup = stripeSection.GetMediaStripeDisks();

			// phys disk name -> lun names
			Hashtable disksPerRank = new Hashtable();
			ArrayList ranks = new ArrayList();
			foreach (string[] disk in newDisksList)
			{
				string rankName = disk[4];
				// LUNs are grouped into ranks by their serial number minus its last four
				// characters. For example, serials "AB120001" and "AB120002" both fall in rank
				// "AB12". Any serial shorter than four characters throws. Every non-"iStorage
				// 1000" disk carries the serial "MegaRAID", so all of them land in one rank,
				// "Mega".
				rankName = rankName.Substring(0, rankName.Length - 4);

				if (!disksPerRank.ContainsKey(rankName))
				{
					disksPerRank[rankName] = new ArrayList();
					ranks.Add(rankName);
				}

				((ArrayList)disksPerRank[rankName]).Add(disk);
			}

			string s = string.Empty;
			globalSection.GetAttribute("AllocationStrategy", out s);
			int groupCount = stripeSection.GetMediaStripeDisks().Count;
			// With more than one group, the groups must match numOfStripeGroups and the config
			// must use the "Fill" strategy. "Fill" is set when a config is first built with
			// several media stripes; capacity expansion switches it to "Round".
			if (groupCount != numOfStripeGroups && groupCount != 1)
				throw new Exception("The number of stripe groups does not match the number of LUNs/rank. This configuration is not supported for expansion by bandwidth unless there is only one stripe group.");
			if (groupCount > 1 && s.Trim().ToLower() != "fill")
				throw new Exception("This system does not have a 'Fill' allocation strategy and so has probably been expanded by capacity. This configuration is not supported for expansion by bandwidth.");

			for (int i = 0; i < groupCount; i++)
			{
				foreach (string rank in ranks)
				{
					ArrayList eachRank = (ArrayList)disksPerRank[rank];
					// This uses integer division. A rank of 6 LUNs over 2 groups gives 3 per
					// group: group 0 takes entries 0-2 and group 1 takes 3-5. With 7 LUNs, the
					// seventh is not placed in any group.
					int numOfLUNs = eachRank.Count / groupCount;
					int range = i * numOfLUNs;
					int max = range + numOfLUNs;

					for (int j = range; j < max; j++)
					{
						string[] disk = (string[])eachRank[j];

						string sectors		= disk[2];
						string sectorSize	= disk[3];
		
						DiskTypeSection diskTypeSection = iconfgFile.GetDiskTypeSection();
						ArrayList diskTypeList = diskTypeSection.GetDiskTypeList();
						bool bDiskTypeExist = false;
						foreach (DiskType diskType in diskTypeList)
						{
							if (sectors == diskType.GetSectors() && sectorSize == diskType.GetSectorSize())
							{
								bDiskTypeExist = true;
								Disk newDisk = new Disk(disk[0], "UP", diskType.GetDiskType());
								iconfgFile.AddNewDisk(newDisk);
								break;
							}
						}
		
						if (!bDiskTypeExist)
						{
							// add a new disk type
							DiskType diskType = new DiskType(CvfsUtils.STRDISKTYPE + diskTypeSection.GetNextTypeIndex(), sectors, sectorSize);
							iconfgFile.AddNewDiskType(diskType);

							// add a new disk
							Disk newDisk = new Disk(disk[0], "UP", diskType.GetDiskType());
							iconfgFile.AddNewDisk(newDisk);
						}

						ArrayList mediaStripe = (ArrayList)mediaStripeGroup[i];
						if (! mediaStripe.Contains(disk[0]))
							mediaStripe.Add(disk[0]);

					} // for all disks of the rank
				} // for each rank
			} // for each stripe group stripe

			return iconfgFile.ToString();
		}


		///<summary>
		/// Create file system instore expansion config file for capacity expansion.
		///<param name="newDiskList">The list contains all the new disks.</param>
		///<returns>The instore expansion config.</returns>
		///</summary>
		public string CreateCnfgFileForCapacityExpansion(ArrayList newDiskList)
		{
			string fsName = SnfsCommon.GetFileSystemName();
			ConfigFile iconfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fsName);

			// get stripe groups
			StripeSection stripeSection = iconfgFile.GetStripeSection();
			ArrayList stripeSections = stripeSection.GetMediaStripeDisks();
			int numDisksForStripe = stripeSection.GetNumOfDisksForMediaStripe();

			// check the number of new LUNs
			if (newDiskList.Count < numDisksForStripe)
				throw new Exception("There is not enough new LUNs to expand the file system by capacity.");

			// modify disk and disktype sections
			foreach (string[] newDisk in newDiskList)
			{
				string sectors = newDisk[2];
				string sectorSize = newDisk[3];

				DiskSection diskSection = iconfgFile.GetDiskSection();
				DiskTypeSection diskTypeSection = iconfgFile.GetDiskTypeSection();
				ArrayList diskTypeList = diskTypeSection.GetDiskTypeList();
				bool bDiskTypeExist = false;
				foreach (DiskType diskType in diskTypeList)
				{
					if (sectors == diskType.GetSectors() && sectorSize == diskType.GetSectorSize())
					{
						bDiskTypeExist = true;
						Disk newDisk2 = new Disk(newDisk[0], "UP", diskType.GetDiskType());
						AddNewDiskToDiskSection(iconfgFile, newDisk2, diskSection);
						break;
					}
				}

				if (!bDiskTypeExist)
				{
					// add a new disk type
					DiskType diskType = new DiskType(CvfsUtils.STRDISKTYPE + diskTypeSection.GetNextTypeIndex(), sectors, sectorSize);
					iconfgFile.AddNewDiskType(diskType);
					// add a new disk
					Disk newDisk2 = new Disk(newDisk[0], "UP", diskType.GetDiskType());
					AddNewDiskToDiskSection(iconfgFile, newDisk2, diskSection);
				}
			}

			// modify the stripe disk ordering
			int index = 1;
			ArrayList newListItems = new ArrayList();
			foreach (string[] newDisk in newDiskList)
			{
				newListItems.Add(newDisk[0]);
				if (index % numDisksForStripe == 0)
				{
					AddNewDisksToStripeSection(newListItems, stripeSections);
					newListItems = new ArrayList();
				}
				index++;
			} // for each disks that needs to be moved.

			// set the allocation strategy
			GlobalSection globalSection = iconfgFile.GetGlobalSection();
			globalSection.SetAttribute("AllocationStrategy", "Round");

			return iconfgFile.ToString();
		}

		///<summary>
		/// Create new spe config file on the local disk. This is supposed to be more of a backup
		/// in case something goes very very wrong during the expandfs to remedy the sitatuation.
		///<param name="strConfigFileContent">The string contains all the content.</param>
		///</summary>
		public void WriteNewConfigFileToDisk(string strConfigFileContent)
		{
			string fsName = SnfsCommon.GetFileSystemName();
			// This overwrites the live cfg. The backup variant writes ".cfg.backup" instead.
			StreamWriter sw = new StreamWriter(m_cvfsRoot + "\\config\\" + fsName + ".cfg", false);
			sw.Write(strConfigFileContent);
			sw.Close();
		}

		///<summary>
		/// Create new spe config file on the local disk. This is supposed to be more of a backup
		/// in case something goes very very wrong during the expandfs to remedy the sitatuation.
		///<param name="strConfigFileContent">The string contains all the content.</param>
		///</summary>
		public void WriteBackupConfigFileToDisk(string strConfigFileContent)
		{
			string fsName = SnfsCommon.GetFileSystemName();
			StreamWriter sw = new StreamWriter(m_cvfsRoot + "\\config\\" + fsName + ".cfg.backup", false);
			sw.Write(strConfigFileContent);
			sw.Close();
		}

		public string ExpandFS()
		{
			UserCredentials userCredentials = (UserCredentials) CallContext.GetData("UserCredentials");
			if (userCredentials == null)
			{
				throw new AuthenticationException("No user credentials found.");
			}
			// Make sure we have the servise account to execute
			// the commands below.
			StopServices(userCredentials);

			try
			{
				CvfsUtils.StopFileSystem(m_cvfsRoot);
				Thread.Sleep(2500);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to stop the file sytem before expansion. " + e.Message);
			}
			return CvfsUtils.UpdateFileSystem(m_cvfsRoot);
		}

		///<summary>
		/// Add new spe to the specific stripe groups.
		///<returns>The output of the file system updates.</returns>
		///<exception cref="Exception"></exception>
		///</summary>
		public string ExpandFsEx(string oldCfgFileStr, string newCfgFileStr)
		{
			UserCredentials userCredentials = (UserCredentials) CallContext.GetData("UserCredentials");
			if (userCredentials == null)
			{
				throw new AuthenticationException("No user credentials found.");
			}
			// Make sure we have the service account to execute
			// the commands below.
			StopServices(userCredentials);
			string fsName = SnfsCommon.GetFileSystemName();

			// old cfg file
			ConfigFile oldCfgFile 		= new ConfigFile(m_cvfsRoot, false, m_bIsSummit, fsName);
			oldCfgFile.SetConfigFile(m_cvfsRoot, oldCfgFileStr, m_bIsSummit, fsName);
			StripeSection oldStripeSection = oldCfgFile.GetStripeSection();
			ArrayList oldStripeGroups = oldStripeSection.GetMediaStripeDisks();

			// This replaces the content of the shared m_cnfgFile, so a later ToString on this
			// instance returns the new expansion config.
			m_cnfgFile.SetConfigFile(m_cvfsRoot, newCfgFileStr, m_bIsSummit, fsName);
			StripeSection newStripeSection = m_cnfgFile.GetStripeSection();
			ArrayList newStripeGroups = newStripeSection.GetMediaStripeDisks();

			ConfigFile diffCfgFile = new ConfigFile(m_cvfsRoot, false, m_bIsSummit, fsName);
			diffCfgFile.SetConfigFile(m_cvfsRoot, newCfgFileStr, m_bIsSummit, fsName);
			StripeSection diffStripeSection = diffCfgFile.GetStripeSection();
			ArrayList diffStripeGroups = diffStripeSection.GetMediaStripeDisks();

			// The diff config starts from the new content with the old stripe groups copied over
			// it, so that new groups are brought in one at a time below. It assumes the new config
			// has at least as many media stripe groups as the old one.
			for (int i=0; i<oldStripeGroups.Count; i++)
				diffStripeGroups[i] = oldStripeGroups[i];

			string output = string.Empty;
			for (int i = 0; i < newStripeGroups.Count; i++)
			{
				// Each pass swaps in one new group, writes the cfg and runs the update. If a step
				// fails, only this slot is put back, so the file on disk matches what the file
				// system last accepted. In the first pass the whole old cfg is rewritten instead.
				ArrayList oldStripeGroup = (ArrayList)diffStripeGroups[i];
				diffStripeGroups[i] = (ArrayList)newStripeGroups[i];
				diffCfgFile.WriteToFile();

				try
				{
					CvfsUtils.StopFileSystem(m_cvfsRoot);
					Thread.Sleep(2500);
				}
				catch (Exception e)
				{
					if (i == 0)
						oldCfgFile.WriteToFile();
					else
					{
						diffStripeGroups[i] = oldStripeGroup;
						diffCfgFile.WriteToFile();
					}

					throw new Exception("Failed to stop the file sytem before expansion. " + e.Message);
				}

				try
				{
					output = output + CvfsUtils.UpdateFileSystem(m_cvfsRoot) + "\n";
				}
				catch (Exception e)
				{
					if (i == 0)
					{
						oldCfgFile.WriteToFile();
						throw new Exception("Expanding the first stripe group failed. The cfg file has been reverted to the state it was in before expansion. You will need to reboot to get the file system back. You can retry the expansion after you unlabel the new disks.   " + e.Message);
					}
					else
					{
						diffStripeGroups[i] = oldStripeGroup;
						diffCfgFile.WriteToFile();
						throw new Exception("Expanding a stripe group failed. The cfg file has been reverted to the known working state. Do not override the current cfg in anyway or you may destroy the file system. Please call IxmeZo service to finish the expansion manually. Do not retry the expansion.    " + e.Message);
					}
				}

				try
				{
					CvfsUtils.StopFsServer(m_cvfsRoot);
					Thread.Sleep(2500);
				}
				catch (Exception e)
				{
					throw new Exception("Failed to stop the file sytem services after expansion. " + e.Message);
				}

				try
				{
					CvfsUtils.StartFsServer(m_cvfsRoot);
					Thread.Sleep(2500);
				}
				catch (Exception e)
				{
					throw new Exception("Failed to stop the file sytem servies after expansion. " + e.Message);
				}
			} //for (int i = 0; i < newStripeGroups.Count; i++)

			return output;
		}
		#region Patches
		#region Methods obsolete

		///<summary>
		/// Get the number of existing disks in the system.
		///</summary>
		private int GetExistingDisks()
		{
			int numDisks = 0;
			string cvLabelVal = Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-l -G");
			string[] logicalDrivesArray = cvLabelVal.Split(new char[] {'\r', '\n'});
			foreach (string val in logicalDrivesArray)
			{
				// A line counts only if both "SNFS" and "K2Disk" appear after the first character.
				int index = val.IndexOf("SNFS");
				int index2 = val.IndexOf("K2Disk");
				if (index > 0 && index2 > 0)
					numDisks++;
			}

			return numDisks;
		}
		#endregion Methods obsolete
		#endregion Patches
	}
}
