/*
 * Holds the shared static settings of the failover monitor: message-id building blocks, registry
 * key paths and value names, registry-backed defaults, and timing and retry values read by
 * FailoverMonitor, FssMon, IPMonitor and HeartBeatGenerator. Static field initializers run in
 * textual order, so a field built from another must stay below it, or it reads that field as 0.
 */
namespace IxmeZo.Mseries.MetadataSrv
{
	internal static class FOMConstants
	{
		//PORTAL Messages missing in the Portal_defines.h!
		public static uint PORTAL_NORMAL_MSG = 0x00000000;
		public static uint PORTAL_LOG_MSG = 0x01000000;
		public static uint PORTAL_INFORMATION_MSG = 0x02000000;
		public static uint PORTAL_WARNING_MSG = 0x04000000;
		public static uint PORTAL_ALARM_MSG = 0x06000000;
		public static uint PORTAL_INTERNAL_SYSTEM = 0x0B000;
		/// <summary>
		/// 0x20000000 + 0x0B000 gives 0x2000B000.
		/// </summary>
		public static uint PORTAL_MSG_BASE = 0x20000000 + PORTAL_INTERNAL_SYSTEM;

		public static int PORTAL_MSG_SHIFT = 0x10;
		/// <summary>
		/// Covers the type bits used by the NORMAL, LOG, INFORMATION, WARNING and ALARM values;
		/// ALARM (0x06000000) is the WARNING and INFORMATION bits together.
		/// </summary>
		public static uint PORTAL_MSGTYPE_MASK = 0x0F000000;
		public static uint PORTAL_MANSERVER = 0xF0u << PORTAL_MSG_SHIFT;
		/// <summary>
		/// 0xF0 &lt;&lt; 16 is 0x00F00000, and OR with 0x2000B000 gives 0x20F0B000.
		/// </summary>
		public static uint PORTAL_MANSERVER_MSG_BASE = PORTAL_MANSERVER | PORTAL_MSG_BASE;



		/// <summary>
		/// The added type bits don't overlap the base, so the sum acts as an OR: 0x20F0B000 +
		/// 0x02000000 + 0x01000000 = 0x23F0B000.
		/// </summary>
		public static uint PORTAL_MANSERVER_BACKUP_CFG = PORTAL_MANSERVER_MSG_BASE + PORTAL_INFORMATION_MSG + PORTAL_LOG_MSG + 0; /* %1 */
		public static uint PORTAL_MANSERVER_COM1_ERROR = PORTAL_MANSERVER_MSG_BASE + PORTAL_WARNING_MSG + 6;
		/// <summary>
		/// 0x20F0B000 + 0x06000000 + 3 = 0x26F0B003.
		/// </summary>
		public static uint PORTAL_MANSERVER_FSSVR_NOT_RESPONDING = PORTAL_MANSERVER_MSG_BASE + PORTAL_ALARM_MSG + 3;
		public static uint PORTAL_MANSERVER_FAILOVER_MONITOR_HEARTBEAT = PORTAL_MANSERVER_MSG_BASE + PORTAL_INFORMATION_MSG + 12; /* %1 %2 */
		public static uint PORTAL_MANSERVER_DEGRADED_MODE = PORTAL_MANSERVER_MSG_BASE + PORTAL_WARNING_MSG + 5;
		public static uint PORTAL_MANSERVER_FSS_VERSION = PORTAL_MANSERVER_MSG_BASE + PORTAL_INFORMATION_MSG + PORTAL_LOG_MSG + 16;

		public static uint PortalSetMsg2Normal(uint portalMsgId)
		{
			// Clears the type bits and sets none; for example 0x23F0B000 becomes 0x20F0B000.
			return (portalMsgId & ~PORTAL_MSGTYPE_MASK) | PORTAL_NORMAL_MSG;
		}

		public static uint PortalSetMsg2Warning(uint portalMsgId)
		{
			// For example 0x23F0B000 becomes 0x24F0B000.
			return (portalMsgId & ~PORTAL_MSGTYPE_MASK) | PORTAL_WARNING_MSG;
		}

		/// <summary>
		/// the location of the replication abort flag. 
		/// This key flag will have dword values
		/// 1 REPL_ABORTFLG_DEFAULT  <-- no machines have been powered off!
		/// 2 REPL_ABORTFLG_PRIMARY - the primary powered off the secondary machines during the previous run. 
		/// 3 REPL_ABORTFLG_SECONDARY
		/// </summary>
		public static  int REPL_ABORTFLG_DEFAULT = 1;
		public static  int REPL_ABORTFLG_PRIMARY = 2;
		public static  int REPL_ABORTFLG_SECONDARY = 3;
								

		public static int  BOOTSTRAP_DELAY = 10000;
		/// <summary>
		/// Written to the registry by FailoverMonitor.ReadConfiguration when PowerdownDelay is
		/// absent.
		/// </summary>
		public static int  POWERDOWN_DELAY = 90;
		/// <summary>
		/// Key paths are relative; callers prefix HKEY_LOCAL_MACHINE\.
		/// </summary>
		public static string MAN_KEY = @"Software\IxmeZo Group\MAN";
		public static string REDUNDANT_SERVER_LABEL  = "RedundantFSM";
		public static string ETHERNET_SWITCH_IP_LABEL = "EthernetSwitchIPAddress";
		public static string POWERDOWN_DELAY_LABEL = "PowerdownDelay";

		public static string REPL_ABORTFLAG_LABEL  = "ReplicationAbortFlag";

		public static    string  SNFS_KEY = @"Software\ADIC\CentraVision File System\1";
		public static    string  SQL_2K_DATA_ROOT = @"Software\Microsoft\MSSQLServer\Setup";
		public static    string  SQL_2K5_DATA_ROOT = @"Software\Microsoft\Microsoft SQL Server\MSSQL.1\Setup";
		public static    string  SQL_ROOT_VALUE = "SQLDataRoot";
		public static    string  CVFS_DIRECTORY_LABEL = "CvfsRoot";
		public static    string  CVFS_DEFAULT_PATH = @"D:\SNFS";
		public static    string  CVFS_KEY = @"Software\ADIC\CentraVision File System\1";
		public static    string  CVFS_REV_KEY = "CvfsRevision";
		public static    int	 CVFS_FAILOVER_CHECK_RETRIES = 25;


		/// <summary>
		/// Subkey under MAN_KEY that holds the file system name value.
		/// </summary>
		public static    string  MAN_DRIVES_KEY_NAME = "vfs";
		public static    string  FILE_SYSTEM_NAME_LABEL = "0FileSystemName";

		/// <summary>
		/// Milliseconds that FailoverMonitor.Initialize waits on the halt event before reading the
		/// active state; SYSMONITOR_FREQUENCY is its check loop period.
		/// </summary>
		public static    int  SYSMONITOR_BOOTSTRAP_WAIT = 7200;
		public static    int  SYSMONITOR_FREQUENCY = 1000;
		
		// Constants for source snfs fsm monitor
		public static    string FSS_CVFS_KEY = @"Software\ADIC\CentraVision File System\1";
		public static    string FSS_CVFS_CREATION_KEY = "CvfsCreationDate";
		public static    string FSS_CVFS_REV_KEY = "CvfsRevision";
		/// <summary>
		/// Joined with a space as the arguments passed to rmsvc.exe when redundancy is
		/// relinquished.
		/// </summary>
		public static    string FSS_CVFS_PARAM1 = "stoponly";
		public static    string FSS_CVFS_PARAM2 = "stealth";

		// Constants for all monitors
		public static    int DEFAULT_MONITOR_FREQUENCY = 3000;
		public static    int DEFAULT_MONITOR_RETRIES = 3;

		public static    int PEERFSM_MONITOR_FREQUENCY = 1000;
		public static    int PEERFSM_MONITOR_RETRIES = 3;

		
		/// <summary>
		/// The flag written for local consumption indicating 
		/// an incomplete replication operation. Secondary 
		/// RAID units might be uninitalized. 
		/// </summary>
		public static    int	SERIAL_REPL_IMCOMPLETE_FLAG = 1;
		public static    int	SERIAL_REPL_CLEAR_FLAG = 0;
		public static    int	SERIAL_REPL_FAIL_POWEROFF_FLAG = 2;


		// heartbeat's Frequency and Retry
		public static    int FSM_HEARTBEAT_DETECTED_COUNT = 3;
		/// <summary>
		/// Period in milliseconds of the heartbeat loop in both modes. HBG_SINGLE_MODE_FREQ is a
		/// tick divisor, not milliseconds.
		/// </summary>
		public static    int	HBG_DUAL_MODE_FRQ = 1000;
		public static    int	HBG_SINGLE_MODE_FREQ = 50;

		public static    int	HBG_REPL_INCOMPLETE_FLAG = 1;
		public static    int	HBG_REPL_CLEAR_FLAG = 0;

	}
}
