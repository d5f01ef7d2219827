/*
 * Defines the data contract types that WCF serializes for the SAN and device queries. A K2SAN
 * describes one SAN. A K2SANDevice nests a DeviceConfiguration, whose bridge, FTP and iSCSI client
 * sections in turn hold lists of TOE entries. Every class is a plain property over a private
 * field, with no validation and no shared state, so whatever values a caller sets go onto the wire
 * unchanged. The list classes derive from List<T> and carry CollectionDataContract, so each
 * serializes as a sequence of its element type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Atlas.SoftwareConfiguration.Services.Contracts
{
    #region Summary

    /// <summary>
    /// Contains data classes, which are used by both server and client.
    /// </summary>

    #endregion

    #region K2SAN
    [DataContract]
    public class K2SAN
    {
        #region Fields

        /// <summary>
        /// Backs Name and accepts null or empty strings; nothing here requires a SAN to have a
        /// name.
        /// </summary>
        private string sanName;
        /// <summary>
        /// Defaults to Level10, the first member of K2SANType, so a K2SAN whose type is never set
        /// still serializes as Level10.
        /// </summary>
        private K2SANType sanType;
        private bool isRedundant;
        /// <summary>
        /// Nothing in K2SAN or K2SANList checks that this id is unique within a list.
        /// </summary>
        private string uniqueId;

        #endregion
        /// <summary>
        /// DataMember is on the property, so the element is named after the property, not the
        /// field. With no Order set, DataContractSerializer writes members alphabetically, so K2SAN
        /// goes out as IsRedundant, K2SANTypeProperty, Name, SANUniqueId.
        /// </summary>
        [DataMember]
        public string Name
        {
            get { return sanName; }
            set { sanName = value; }

        }
        /// <summary>
        /// The property name is the wire element name, so renaming it breaks existing clients
        /// unless DataMember's Name is set to the old name.
        /// </summary>
        [DataMember]
        public K2SANType K2SANTypeProperty
        {
            get { return sanType; }
            set { sanType = value; }
        }
        [DataMember]
        public bool IsRedundant
        {
            get { return isRedundant; }
            set { isRedundant = value; }
        }
        [DataMember]
        public string SANUniqueId
        {
            get { return uniqueId; }
            set { uniqueId = value; }
        }
        

    }
    #endregion

    #region K2SANDevice
    /// <summary>
    /// All reference fields start null, so a device built without DeviceConfig or SoftwareRoles
    /// serializes those members as nil, and readers must check for null.
    /// </summary>
    [DataContract]
    public class K2SANDevice
    {
        private string hostName;
        /// <summary>
        /// Defaults to K2Server, the first member of K2SANDeviceType, rather than Unknown.
        /// </summary>
        private K2SANDeviceType devType;
        private DeviceConfiguration devCfg;
        /// <summary>
        /// May hold several roles for one device; duplicates are not rejected.
        /// </summary>
        private K2SANConfigSoftwareRoleList roles;

        [DataMember]
        public string Name
        {
            get { return hostName; }
            set { hostName = value; }

        }
        [DataMember]
        public K2SANDeviceType K2DeviceTypeProperty
        {
            get { return devType; }
            set { devType = value; }
        }
        [DataMember]
        public K2SANConfigSoftwareRoleList SoftwareRoles
        {
            get { return roles; }
            set { roles = value; }
        }
        [DataMember]
        public DeviceConfiguration DeviceConfig
        {
            get { return devCfg; }
            set { devCfg = value; }
        }
        
    }

	#endregion

    #region DeviceConfiguration
	/// <summary>
	/// Each of the three sections may be null. Nothing here ties which sections are present to the
	/// device type or to its roles.
	/// </summary>
	[DataContract]
    public class DeviceConfiguration
    {
        private K2iSCSIBridgeConfiguration bridgeCfg;
		private K2FtpServerConfiguration ftpSvrCfg;
		private K2iSCSIClientConfiguration iscsiClientCfg;

        [DataMember]
        public K2iSCSIBridgeConfiguration K2iSCSIBridgeConfigurationProperty
        {
            get { return bridgeCfg; }
            set { bridgeCfg = value; }
        }
        [DataMember]
        public K2FtpServerConfiguration K2FtpServerConfigurationProperty
        {
            get { return ftpSvrCfg; }
            set { ftpSvrCfg = value; }
        }
        [DataMember]
        public K2iSCSIClientConfiguration K2iSCSIClientConfigurationProperty
        {
            get { return iscsiClientCfg; }
            set { iscsiClientCfg = value; }
        }
        
    }

	#endregion

    #region K2SANConfigSoftwareRole
	[DataContract]
    public class K2SANConfigSoftwareRole
    {
        private K2SANRoleType roleId;

        [DataMember]
        public K2SANRoleType K2SoftwareRoleTypeProperty
        {
            get { return roleId; }
            set { roleId = value; }
        }
        
    }

	#endregion

    #region K2iSCSIBridgeConfiguration
	[DataContract]
    public class K2iSCSIBridgeConfiguration
    {
        /// <summary>
        /// Lists the TOE ports on the bridge; it stays null until assigned, not empty.
        /// </summary>
        private iSCSITOEList iSCSIPorts;
        /// <summary>
        /// Defaults to false when not set.
        /// </summary>
        private bool isPrimaryField;
        [DataMember]
        public bool IsPrimary
        {
            get { return isPrimaryField; }
            set { isPrimaryField = value; }
        }
        [DataMember]
        public iSCSITOEList iSCSITOEs
        {
            get { return iSCSIPorts; }
            set { iSCSIPorts = value; }
        }

    }

	#endregion

    #region K2FtpServerConfiguration
	[DataContract]
    public class K2FtpServerConfiguration
    {
		/// <summary>
		/// Plain ints that default to 0; no range or sign is enforced.
		/// </summary>
		private int maxStreamCountField;
		private int dataSocketTimeout;

        [DataMember]
        public int MaxStreamCount
        {
            get { return maxStreamCountField; }
            set { maxStreamCountField = value; }
        }
        [DataMember]
        public int DataSocketTimeout
        {
            get { return dataSocketTimeout; }
            set { dataSocketTimeout = value; }
        }

	}

	#endregion

    #region K2iSCSIClientConfiguration
	[DataContract]
    public class K2iSCSIClientConfiguration
    {
		/// <summary>
		/// TOE addresses assigned to this client, as opposed to the ports a bridge exposes in
		/// iSCSITOEList.
		/// </summary>
		private AssignediSCSITOEList assignedToes;
		/// <summary>
		/// Both bandwidth inputs can be set at once; this class does not choose between them.
		/// </summary>
		private GenericiSCSIClientBandwidthInput genericiSCSIClientBandwidthInput;
		private MXiSCSIClientBandwidthInput mXiSCSIClientBandwidthInput;
		/// <summary>
		/// Stored as given; it is not derived from either bandwidth input.
		/// </summary>
		private int bandwidthSubscription;
		/// <summary>
		/// Defaults to false when not set.
		/// </summary>
		private bool primaryPool;

        [DataMember]
        public AssignediSCSITOEList AssignedTOEs
        {
            get { return assignedToes; }
            set { assignedToes = value; }
        }
        [DataMember]
        public GenericiSCSIClientBandwidthInput GenericiSCSIClientBandwidthInput
        {
            get { return genericiSCSIClientBandwidthInput; }
            set { genericiSCSIClientBandwidthInput = value; }
        }
        [DataMember]
        public MXiSCSIClientBandwidthInput MXiSCSIClientBandwidthInput
        {
            get { return mXiSCSIClientBandwidthInput; }
            set { mXiSCSIClientBandwidthInput = value; }
        }
        [DataMember]
        public int BandwidthSubscription
        {
            get { return bandwidthSubscription; }
            set { bandwidthSubscription = value; }
        }
        [DataMember]
        public bool PrimaryPool
        {
            get { return primaryPool; }
            set { primaryPool = value; }
        }

	}

	#endregion

    #region AssignediSCSITOE
	[DataContract]
    public class AssignediSCSITOE
    {
		private string iPAddressField;

        [DataMember]
        public string IPAddress
        {
            get { return iPAddressField; }
            set { iPAddressField = value; }
        }
	}

	#endregion

    #region GenericiSCSIClientBandwidthInput
	[DataContract]
	public class GenericiSCSIClientBandwidthInput
    {
		private int estimatedBandwidth;

        [DataMember]
        public int EstimatedBandwidth
        {
            get { return estimatedBandwidth; }
            set { estimatedBandwidth = value; }
        }
	}

	#endregion

    #region MXiSCSIClientBandwidthInput
    /// <summary>
    /// Holds raw sizing inputs as ints. None of the values is derived from the others here.
    /// </summary>
    [DataContract]
    public class MXiSCSIClientBandwidthInput
    {
		private int numEncodeChannelsField;
		private int numDecodeChannelsField;
		private int numVidTrksField;
		private int numAudTrksField;
		private int numAncTrksField;
		/// <summary>
		/// Defaults to PCM16Bit, the first AudioType member, not Unknown, so an unset audio type
		/// cannot be told apart from a real PCM16Bit choice.
		/// </summary>
		private AudioType audioTypeField;
		/// <summary>
		/// Defaults to DV25, the first VideoFormat member.
		/// </summary>
		private VideoFormat encVideoTypeField;
		private int vidEncBitrateField;
		private int maxDecoderBitrateField;
		/// <summary>
		/// Stored independently of the channel, track and bitrate fields; changing those does not
		/// update this value.
		/// </summary>
		private int totalBandwidthField;

        [DataMember]
        public int NumEncodeChannels
        {
            get { return numEncodeChannelsField; }
            set { numEncodeChannelsField = value; }
        }
        [DataMember]
        public int NumDecodeChannels
        {
            get { return numDecodeChannelsField; }
            set { numDecodeChannelsField = value; }
        }
        [DataMember]
        public int NumVidTrks
        {
            get { return numVidTrksField; }
            set { numVidTrksField = value; }
        }
        [DataMember]
        public int NumAudTrks
        {
            get { return numAudTrksField; }
            set { numAudTrksField = value; }
        }
        [DataMember]
        public int NumAncTrks
        {
            get { return numAncTrksField; }
            set { numAncTrksField = value; }
        }
        [DataMember]
        public AudioType AudioTypeProperty
        {
            get { return audioTypeField; }
            set { audioTypeField = value; }
        }
        [DataMember]
        public VideoFormat EncVideoFormat
        {
            get { return encVideoTypeField; }
            set { encVideoTypeField = value; }
        }
        [DataMember]
        public int VidEncBitrate
        {
            get { return vidEncBitrateField; }
            set { vidEncBitrateField = value; }
        }
        [DataMember]
        public int MaxDecoderBitrate
        {
            get { return maxDecoderBitrateField; }
            set { maxDecoderBitrateField = value; }
        }
        [DataMember]
        public int TotalBandwidth
        {
            get { return totalBandwidthField; }
            set { totalBandwidthField = value; }
        }

	}

	#endregion

    #region iSCSITOE
	[DataContract]
    public class iSCSITOE
    {
		/// <summary>
		/// Fields with no access modifier are private by default in C#.
		/// </summary>
		string mACAddressField;
		string iPAddressField;
		string subnetMaskField;
		/// <summary>
		/// Defaults to 0 when not set.
		/// </summary>
		int bandwidthSubscribedField;

        [DataMember]
        public string MACAddress
        {
            get { return mACAddressField; }
            set { mACAddressField = value; }
        }
        [DataMember]
        public string IPAddress
        {
            get { return iPAddressField; }
            set { iPAddressField = value; }
        }
        [DataMember]
        public string SubnetMask
        {
            get { return subnetMaskField; }
            set { subnetMaskField = value; }
        }
        [DataMember]
        public int BandwidthSubscribed
        {
            get { return bandwidthSubscribedField; }
            set { bandwidthSubscribedField = value; }
        }

	}

    #endregion

    #region K2SANDeviceList
    /// <summary>
    /// CollectionDataContract makes the serializer treat the type as a collection and fill it
    /// through List&lt;T&gt;.Add when reading. The serializer needs the parameterless constructor
    /// below.
    /// </summary>
    [CollectionDataContract]
    public class K2SANDeviceList : List<K2SANDevice>
    {
        public K2SANDeviceList()
        {
        }
    }
	#endregion

    #region K2SANList
    /// <summary>
    /// Returned by GetAllSANs; an empty list serializes as an empty collection element.
    /// </summary>
    [CollectionDataContract]
    public class K2SANList : List<K2SAN>
    {
        public K2SANList()
        {
        }
    }
	#endregion

    #region K2SANConfigSoftwareRoleList
	/// <summary>
	/// Role entries are serialized in list order.
	/// </summary>
	[CollectionDataContract]
    public class K2SANConfigSoftwareRoleList : List<K2SANConfigSoftwareRole>
    {
        public K2SANConfigSoftwareRoleList()
        {
		}
	}

	#endregion

    #region iSCSITOEList
    [CollectionDataContract]
    public class iSCSITOEList : List<iSCSITOE>
    {
        public iSCSITOEList()
        {
        }
    }
    #endregion

    #region AssignediSCSITOEList
    [CollectionDataContract]
    public class AssignediSCSITOEList : List<AssignediSCSITOE>
    {
        public AssignediSCSITOEList()
        {
        }
    }

	#endregion

	#region Enumerations

	/// <summary>
	/// The enums here have no DataContract attribute, so the serializer includes every member by
	/// name. Reordering members therefore leaves the wire names alone but changes each underlying
	/// int and which member is the default.
	/// </summary>
	public enum AudioType
	{
		PCM16Bit,

		PCM24Bit,

		/// <summary>
		/// Unknown is last, so default(AudioType) is PCM16Bit, not Unknown.
		/// </summary>
		Unknown,
	}

	public enum K2SANDeviceType
	{

		K2Server,

		EthernetSwitch,

		GenericiSCSIClient,

		K2MediaClient,

		FCSwitch,

		RAID,

		K2Appliance,

		K2Summit,

		MacClient,

		STRATUSServer,

		/// <summary>
		/// Unknown is last, so an unset device type reads as K2Server.
		/// </summary>
		Unknown,
	}

	/// <summary>
	/// Default value is FsServer, the first member.
	/// </summary>
	public enum K2SANRoleType
	{

		FsServer,

		DbServer,

		iSCSIBridge,

		FTPServer,

		NASServer,

		ProxyHttpServer,

		Unknown,
	}

	/// <summary>
	/// Has no Unknown member; an unset SAN type reads as Level10.
	/// </summary>
	public enum K2SANType
	{

		Level10,

		Level20,

		Level30,

		Custom,

		Nearline,

		EdiusWorkgroup,

		WorkgroupStorage,

		LoResProxy,
	}

	/// <summary>
	/// Unknown is last, so default(VideoFormat) is DV25.
	/// </summary>
	public enum VideoFormat
	{

		DV25,

		DV50,

		DV100,

		MPEG2,

		MPEG4,

		Unknown,
	}

	#endregion
}
