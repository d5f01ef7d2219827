using System;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Enumerates the types of roles supported by the system.
	/// </summary>
	public enum SiteConfigRoleTypeIds
	{
		/// <summary>
		/// Indicates the K2FTPServer role.
		/// </summary>
		K2FTPServer = 0,
		/// <summary>
		/// Indicates the k2iSCSIBridge role.
		/// </summary>
		K2iSCSIBridge = 1,
		/// <summary>
		/// Indicates the K2DbServer role.
		/// </summary>
		K2DbServer = 2,
		/// <summary>
		/// Indicates the SNFSServer role.
		/// </summary>
		SNFSServer = 3,
		/// <summary>
		/// Indicates the HttpProxyServer role.
		/// </summary>
		ProxyHttpServer = 4,
		/// <summary>
		/// Indicates the NonK2iSCSIClient role.
		/// </summary>
		NonK2iSCSIClient = 5
	}

	/// <summary>
	/// Defines the delegate signature for the E2EWiz function that returns the icon index corresponding to a given tree row
	/// </summary>
	public delegate int delegateGetIconIndexForRow( int row );


	/// <summary>
	/// This struct represents a given toe
	/// </summary>
	public struct ToeInfoStruct
	{
		/// <summary>
		/// The name of the toe
		/// </summary>
		public string hostname;
		/// <summary>
		/// The ip of the K2 toe
		/// </summary>
		public string ipAddress;
		/// <summary>
		/// The subnetmask of the toe
		/// </summary>
		public string subnetMask;
		/// <summary>
		/// The logicalId of the toe
		/// </summary>
		public int logicalId;
		/// <summary>
		/// Total read BW of entire MxToe (in MB/s)
		/// </summary>
		public int subscribedBw;
		/// <summary>
		/// Total read BW of a given Toe (in MB/s)
		/// </summary>
		public int subscribableBw;
		/// <summary>
		/// The ID of the Subnet to which the toe is attached.
		/// </summary>
		public int subnetId;
	}

	/// <summary>
	/// Assigns a symbolic name to each of the constants in the state images manager's image list
	/// </summary>
	public enum TreeIconValues
	{
		/// <summary>
		/// Members take implicit values 0, 1, 2 and so on in declaration order, and each value is
		/// used as an index into the image list. Inserting or reordering a member shifts every
		/// later index, so new icons belong at the end.
		/// </summary>
		K2UnconfIcon,
		K2ConfIcon,
		K2OfflineIcon,
		SwitchUnconfIcon,
		SwitchConfIcon,
		SwitchOfflineIcon,
		MXUnconfIcon,
		MXConfIcon,
		MXOfflineIcon,
		IscsiClientUnconfIcon,
		IscsiClientConfIcon,
		IscsiClientOfflineIcon,
		PageIcon,
		SanIcon,
		ConnectSanAction,
		RenameSanAction,
		RemoveSanAction,
		AddDeviceAction,
		ConfigureAction,
		RemoveDeviceAction,
		RebootAction,
		ShutdownAction,
		LaunchSMAction,
		LaunchSvrDAction,
		FCSwitchUnconfIcon,
		FCSwitchConfIcon,
		FCSwitchOfflineIcon,
		iSCSIPortAssignmentsIcon,
		MacUnconfIcon,
		MacConfIcon,
		MacOfflineIcon       
	}

	/// <summary>
	/// Bitwise enumeration. Elements indicate the buttons to show on a given page. Use bitwise OR (i.e., |) to combine these elements.
	/// </summary>
	[System.Flags]
	public enum WizardButton
	{
		/// <summary>
		/// Each value is a distinct single bit, so combined buttons can be tested with a bitwise
		/// AND. A new button needs the next unused power of two, which is 0x20.
		/// </summary>
		None = 0x00,
		Back = 0x01,
		Next = 0x02,
		Finish = 0x04,
		/// <summary>
		/// This occupies its own bit apart from Finish, so a page may set either one or both.
		/// </summary>
		DisabledFinish = 0x08,
		Cancel = 0x10
	}
}
