/*
 * Declares the remoting contracts that the client reaches at the server's StorageMgr object.
 * CMainForm casts the proxy to IStorageMgr2. IStorageMgr2 extends IStorageMgr, so one reference
 * gives both sets of members. IStorageMgr covers discovery, binding and unbinding, identify
 * lights, disk firmware, network and SNMP settings, and browsing the microcode folder.
 * IStorageMgr2 adds controller checks, controller microcode loads, progress queries, slot lookup,
 * disabling, rebooting and dumps.
 */
using System;
using System.Collections;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces
{
	/// <summary>
	/// The RAID side of the Storage Utility server (tcp://host:port/StorageMgr).
	/// </summary>
	public interface IStorageMgr
	{
		void Initialize();
		string PopulateStorageTree();

		/// <summary>
		/// token is passed by ref, so a caller must assign it before calling BindLun. Unbind
		/// declares it out, so that caller need not.
		/// </summary>
		void BindLun(string vendorName, string controllerName, int bindType, ArrayList disksList, int fullBind, int lunsPerRank, int sysType, ref long token);
		void Unbind(string vendorName, string controllerName, int lunNum, out long token);
		/// <summary>
		/// GetStatus takes the token by value, and its results come back only through the two out
		/// integers.
		/// </summary>
		void GetStatus(long token, out int complete, out int percent);

		void IdentifyLun(string vendorName, string controllerName, string lunName);
		void StopIdentifyLun(string vendorName, string controllerName, string lunName);
		void IdentifyDisks(string vendorName, string controllerName, ArrayList diskNames);
		void StopIdentifyDisks(string vendorName, string controllerName, ArrayList diskNames);

		void LoadDiskFirmware(string strVendorName, string strControllerName, string strFile, int nDiskNum);
		/// <summary>
		/// The three addresses travel as uint values, not strings, in both the getter and the
		/// matching setter.
		/// </summary>
		void GetSnmpProperties(string strVendorName, string strControllerName, int slotNum, out uint ip1, out uint ip2, out uint ip3);
		void SetSnmpProperties(string strVendorName, string strControllerName, int slotNum, uint ip1, uint ip2, uint ip3);
		void GetNetworkProperties(string strVendorName, string strControllerName, int slotNum, out uint ipAddress, out uint subnetAddress, out uint gatewayAddress);
		void SetNetworkProperties(string strVendorName, string strControllerName, int slotNum, uint ipAddress, uint subnetAddress, uint gatewayAddress);
		void CheckDiskModePages(string strVendorName, string strControllerName, int nDiskNumber);
		void SetDiskModePages(string strVendorName, string strControllerName, int nDiskNumber);

		/// <summary>
		/// Both lists are out parameters, so the server supplies new ArrayList instances instead of
		/// filling lists that the caller passes in.
		/// </summary>
		void GetMicrocodeFiles(out ArrayList mcFiles, out ArrayList mcFolders);
		void OpenFolder(string folderToOpen, out ArrayList fileNameList, out ArrayList folderNameList);
	}

	/// <summary>
	/// The controller maintenance members added to IStorageMgr.
	/// </summary>
	public interface IStorageMgr2 : IStorageMgr
	{
		/// <summary>
		/// Every controller member takes vendor and controller names as strings. The primary
		/// integer picks one controller of a pair.
		/// </summary>
		bool CheckControllerUp(string vendorName, string controllerName, int primary);
		void LoadControllerMicrocode(string strVendorName, string strControllerName, string strFileName);
		void LoadControllerMicrocodeEx(string strVendorName, string strControllerName, string strFileName, int downloadType);
		void GetProgress(string strVendorName, string strControllerName, int nOperationType, out int nTotalProc, out int nExeProc, out int nNormalEndProc, out int nAbnormalEndProc, out int nPercent);
		void GetControllerSlot(string vendorName, string controllerName, out int slotNum, int primary);
		void DisableController(string strVendorName, string strControllerName, int primary);
		void RebootControllerAndWait(string strVendorName, string strControllerName, int primary);
		void GetControllerDump(string vendorName, string controllerName);
	}
}
