using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;

namespace IxmeZo.Utility.SnfsCommonUtil
{
	/// <summary>
	/// Names and settings of the SNFS file system on this machine. They live under the SNFS
	/// registry key (CvfsRoot, DeviceType, DriveLetter, FileSystemName) and in the files of its config folder
	/// (fsnameservers).
	/// </summary>
	public class SnfsCommon
	{
		public const string SNFS_REGISTRY_LOCATION = @"Software\ADIC\CentraVision File System\1";
		public const string DEFAULT_FS_NAME = "default";
		public const string DISK_LABEL = "K2Disk";

		public static string GetCvfsRoot()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(SNFS_REGISTRY_LOCATION);
			string root = key == null ? null : (string)key.GetValue("CvfsRoot");
			if (root == null || root.Length == 0)
				throw new Exception("Installation directory of the file system software not found.");
			return root;
		}

		private static string GetSetting(string name)
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(SNFS_REGISTRY_LOCATION);
			object value = key == null ? null : key.GetValue(name);
			return value == null ? string.Empty : value.ToString();
		}

		/// <summary>
		/// The name of the file system this machine serves or mounts.
		/// </summary>
		public static string GetFileSystemName()
		{
			return GenerateFileSystemName(true);
		}

		/// <summary>
		/// The name for a file system: with bExisting, the one recorded for this machine by
		/// CreateFileSystemClientParameters, if any; otherwise the default name for a new one.
		/// </summary>
		public static string GenerateFileSystemName(bool bExisting)
		{
			string fsName = bExisting ? GetSetting("FileSystemName") : string.Empty;
			return fsName.Length > 0 ? fsName : DEFAULT_FS_NAME;
		}

		/// <summary>
		/// The prefix of the disk labels: K2Disk for the default file system, &lt;fs&gt;_K2Disk for
		/// any other, so that the disks of several SANs keep apart.
		/// </summary>
		public static string GenerateDiskLabelPrefix(bool bExisting)
		{
			string fsName = GenerateFileSystemName(bExisting);
			if (fsName == DEFAULT_FS_NAME)
				return DISK_LABEL;
			return fsName + "_" + DISK_LABEL;
		}

		/// <summary>
		/// The drive letter the file system is mounted on, or an empty string when none is set.
		/// </summary>
		public static string GetDriveLetter()
		{
			return GetSetting("DriveLetter");
		}

		public static bool IsDlcServer()
		{
			return GetSetting("DeviceType") == SnfsDeviceTypeEnum.DLC_SERVER.ToString();
		}

		public static bool IsDlcClient()
		{
			return GetSetting("DeviceType") == SnfsDeviceTypeEnum.DLC_CLIENT.ToString();
		}

		/// <summary>
		/// Records how this machine mounts the file system: its role, drive letter and file
		/// system name.
		/// </summary>
		public void CreateFileSystemClientParameters(SnfsDeviceTypeEnum deviceType, string driveLetter, string fsName)
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(SNFS_REGISTRY_LOCATION);
			key.SetValue("DeviceType", deviceType.ToString());
			key.SetValue("DriveLetter", driveLetter);
			key.SetValue("FileSystemName", fsName);
			key.Close();
		}

		/// <summary>
		/// Writes the file system name servers, one a line; an empty backup server is left out.
		/// </summary>
		public void WriteFSNameserversFile(string primaryServer, string backupServer)
		{
			StreamWriter sw = new StreamWriter(GetCvfsRoot() + "\\config\\fsnameservers", false);
			sw.WriteLine(primaryServer);
			if (backupServer != null && backupServer.Length > 0)
				sw.WriteLine(backupServer);
			sw.Close();
		}

		/// <summary>
		/// Adds the servers of the fsnameservers file to the list; returns false when there is no file.
		/// </summary>
		public bool GetFSServers(ref ArrayList fsServers)
		{
			string file = GetCvfsRoot() + "\\config\\fsnameservers";
			if (!File.Exists(file))
				return false;
			foreach (string line in File.ReadAllLines(file))
			{
				string server = line.Trim();
				if (server.Length > 0 && !server.StartsWith("#"))
					fsServers.Add(server);
			}
			return true;
		}
	}
}
