namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Device types; the member name is the DeviceType text of a Device in the SAN XML.
    /// One kind of device is known under several names: the configuration application writes a
    /// device under one and tests it under another (K2Server / Server / SANSERVER, ...). Those
    /// names share one value, so ToString() of any of them gives the same text, the name that is
    /// written for new devices. The members are kept in ascending value order, with that
    /// name at the place of its group that the name lookup of ToString() reaches first.
    /// </summary>
    public enum DeviceTypeEnum
    {
        Server = 0,
        SANSERVER = Server,
        K2Server = Server,

        STRATUSSERVER = 1,
        Stratus_ = STRATUSSERVER,
        StratusCoreServicesServer = STRATUSSERVER,
        StratusServer = STRATUSSERVER,

        ETHSWITCH = 2,
        EthernetSwitch = ETHSWITCH,
        Switch = ETHSWITCH,

        iSCSICLIENT = 3,
        iScsiClient = iSCSICLIENT,
        GenericClient = iSCSICLIENT,
        GENERICISCSIINITIATOR = iSCSICLIENT,
        iSCSIClient = iSCSICLIENT,
        THIRD_PARTY = iSCSICLIENT,

        MX = 4,
        Mx = MX,
        MxClient = MX,
        K2MediaClient = MX,
        K2MEDIACLIENT = MX,
        MXiSCSIClient = MX,
        K2Client = MX,

        SUMMIT = 5,
        SUMMIT_CLIENT = SUMMIT,
        SummitSCSIClient = SUMMIT,
        SummitCapture = SUMMIT,
        K2Summit = SUMMIT,
        K2SUMMITPRODUCTIONCLIENT = SUMMIT,
        SummitClient = SUMMIT,
        K2SummitSanClient = SUMMIT,

        BROCADE = 6,
        FibreChannelSwitch = BROCADE,
        FCSwitch = BROCADE,
        HBA = BROCADE,

        K2APPLIANCE = 7,
        K2Appliance = K2APPLIANCE,
        APPLIANCE = K2APPLIANCE,

        MACCLIENT = 8,
        MAC = MACCLIENT,
        MacClient = MACCLIENT,
        Mac = MACCLIENT,
        MACINTOSH = MACCLIENT,

        QUANTUM = 9,
        StratusIOAppliance = QUANTUM,
        GVIO = QUANTUM,
        StratusIoAppliance = QUANTUM,

        ZeusServer = 10,
        NonSAN = 11,
        SanShare = 12,
        IOServer = 13,
        IOIngest = 14,
        IOMac = 15,
        IOXP = 16,
        IOLinux = 17,
        MacAvidClient = 18,
        MacFileSystemClient = 19,
        PriMDC = 20,
        SecMDC = 21,
    }
}
