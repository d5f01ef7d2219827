/*
 * Two contracts for a file-system management service. IFileSystemMgr covers listing disks,
 * building configuration, creating and checking the file system, reading and writing its
 * parameters, removing unreferenced files and movies, and the write filter. IFileSystemMgr2
 * extends it with creation without labeling, drive labeling, and expansion by bandwidth or
 * capacity. Most results come back as strings or lists rather than bool flags.
 */
using System;
using System.Collections;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces
{
	/// <summary>
	/// The file-system side of the Storage Utility server (tcp://host:port/FileSystemMgr).
	/// </summary>
	public interface IFileSystemMgr
	{
		ArrayList GetLogicalDisksInfo();
		string CreateConfigFiles(bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk, int customLevel);
		/// <summary>
		/// Takes the parameters of CreateConfigFiles in the same order, with the media stripe and
		/// rank counts appended at the end.
		/// </summary>
		string CreateConfigFilesEx2(bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk, int customLevel, int numOfMediaStripes, int numOfRanks);
		void CreateFileSystem(string configFile, string priFsm, int priority);
		string CheckFileSystem();
		void ReinitializeFS();

		string GetCnfgFile();
		void SetCnfgFile(string strFileContent);
		bool GetFileSystemParameter(string strKey, out string strValue);
		bool SetFileSystemParameter(string strKey, string strValue);

		/// <summary>
		/// Each Search call returns a count, and the matching Delete call returns a string.
		/// </summary>
		int SearchUnreferencedFiles();
		string DeleteUnreferencedFiles();
		int SearchUnreferencedMovies();
		string DeleteUnreferencedMovies();

		bool IsWriteFilterEnabled();
		void SetWriteFilter(bool bEnable);
	}

	/// <summary>
	/// The older file-system creation calls and the expansion members added to IFileSystemMgr.
	/// </summary>
	public interface IFileSystemMgr2 : IFileSystemMgr
	{
		string CreateConfigFilesEx(bool reserved, bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk);
		void CreateFileSystemWithoutLabeling(string configFile, string fsm, int priority);

		string GetCurDriveLabels();
		string CreateNewLabelFile(ref ArrayList newDisksList, bool bByBW);
		string LabelDrivesFromFile();
		string CreateCnfgFileForBWExpansion(ArrayList newDisksList);
		string CreateCnfgFileForBWExpansionEx(ArrayList newDisksList, int numOfRanks, int numOfStripeGroups);
		string CreateCnfgFileForCapacityExpansion(ArrayList newDiskList);
		void WriteNewConfigFileToDisk(string strConfigFileContent);
		void WriteBackupConfigFileToDisk(string strConfigFileContent);
		string ExpandFS();
		/// <summary>
		/// Receives both the old and the new configuration text, while ExpandFS takes no arguments.
		/// </summary>
		string ExpandFsEx(string oldCfgFileStr, string newCfgFileStr);
	}
}
