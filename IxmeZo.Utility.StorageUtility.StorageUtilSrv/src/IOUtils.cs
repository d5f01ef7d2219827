/*
 * Internal enumerations with explicitly set integer values, for disk-array bind states, disk
 * states, LUN RAID bind types, LUN states and LUN roles.
 */
namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	internal enum NEC_BIND_STATE
	{
		UNFORMATTED				= 0,
		FORMATTING				= 1,	
		FORMAT_FAIL				= 2,	
		/// <summary>
		/// The values skip 3, so NORMAL_END is 4. Any code that stores or compares the raw numbers
		/// relies on these exact values.
		/// </summary>
		NORMAL_END				= 4
	};
	internal enum DiskState
	{
		DISK_ONLINE				= 0,
		DISK_OFFLINE			= 1,
		DISK_MISSING			= 2,
		DISK_FAULT				= 3,
		DISK_HOTSPARE			= 4,
		DISK_REBUILDING			= 5,
		DISK_INITIALIZING		= 6,
		DISK_FORMATTING 		= 7,
		DISK_NOT_READY			= 8,
		DISK_UNKNOWN_STATE		= 9
	};
	internal enum LunBindType 
	{
		R3_LUN					= 0,
		R5_LUN					= 1,
		R1_LUN					= 2,
		R6_LUN					= 3,
		HOTSPARE_LUN			= 4,
		R0_LUN					= 5,
		OTHER					= 6
	};
	internal enum LunState
	{
		LUN_ONLINE				= 0,
		LUN_OFFLINE				= 1,
		LUN_CRITICAL			= 2,
		LUN_MISSING_DRIVE		= 3,
		LUN_DEGRADED			= 4,
		LUN_BINDING				= 5,
		LUN_REBUILDING			= 6,
		LUN_INITIALIZING		= 7,
		LUN_CONSISTANCY_CHECKING= 8,
		LUN_REINITIALIZING		= 9,
		LUN_UNKNOWN				= 10
	};
	internal enum LunType
	{
		LunData	 				= 0,
		LunHotSpare   			= 1,
		LunUnused				= 2
	};

}
