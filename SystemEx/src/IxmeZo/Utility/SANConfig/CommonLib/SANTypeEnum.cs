namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// SAN types; the member name is the SANType text of the SAN XML.
    /// Some types are known under several names: the configuration application writes a type
    /// under one and tests it under another (Nearline / nearline / Near_Line, ...). Those names
    /// share one value, so ToString() of any of them gives the name that is written. The
    /// members are kept in ascending value order, with that name at the place of its group
    /// that the name lookup of ToString() reaches first.
    /// </summary>
    public enum SANTypeEnum
    {
        SAN_TYPE_AXIOM_MDC1 = 0,
        SAN_TYPE_AXIOM_MDC2 = 1,

        nearline = 2,
        Near_Line = nearline,
        Nearline = nearline,

        Edius = 3,
        EDIUS_WORKGROUP = Edius,

        WorkgroupStorage = 4,
        STORAGE_WORKGROUP = WorkgroupStorage,

        PROXY_STORAGE = 5,
        ProxyStorage = PROXY_STORAGE,
        strStore = PROXY_STORAGE,

        ThirdParty = 6,
        ThirdPartyCIFS = ThirdParty,
        SMB_STORAGE = ThirdParty,
        ThirdPartyNAS = ThirdParty,

        Level2 = 7,
        Level_2 = Level2,

        Level3 = 8,
        Level_3 = Level3,

        AVSTORE = 9,
        B1 = 10,
        B2 = 11,
        B3 = 12,
        CIFS = 13,
        ClientControlOnly = 14,
        CUSTOM = 15,
        DDN = 16,
        DIRECTATTACH = 17,
        EONSTOR = 18,
        FileEnable = 19,
        Generic = 20,
        IOApp = 21,
        iSCSIConnectedK2SAN = 22,
        iSCSIOnlySAN = 23,
        IsolatedMetadataFailover = 24,
        IsolatedMetadataSan = 25,
        Jaguar = 26,
        k2egSan = 27,
        k2iSCSISummit = 28,
        k2opengear = 29,
        K2SAN = 30,
        K2System = 31,
        Level2AppServer = 32,
        Level_1 = 33,
        localAgents = 34,
        MDMServerWithProxy = 35,
        Mediator = 36,
        MFIO = 37,
        MFIO25 = 38,
        MFIORED = 39,
        MIO = 40,
        MIORED = 41,
        MIORED25 = 42,
        MIOStratus = 43,
        MNA = 44,
        Native = 45,
        NativeLevel2 = 46,
        nearlineServer = 47,
        NonSAN = 48,
        OEMIsolated = 49,
        OEMNearline = 50,
        OEMTriple = 51,
        OEMTripleIsolatedMetadata = 52,
        OEMTripleIsolatedMetadataFtp = 53,
        Production = 54,
        PROMISERAID_MD = 55,
        QNLESan = 56,
        Raid_iSCSI = 57,
        Raid_iSCSI_MDS = 58,
        Raid_iSCSI_MDS_Redundant = 59,
        SAA = 60,
        SAN_HA = 61,
        SAN_Type_K2 = 62,
        SANLAN = 63,
        ServerOnlyControlOnly = 64,
        SnFs = 65,
        SNFSCluster = 66,
        STFS = 67,
        Stratus = 68,
        StorNextContent = 69,
        StorNextProduction = 70,
        SUMMIT_FAULT_TOLERANT = 71,
        SUMMIT_METADATA = 72,
        SummitContent = 73,
        SummitProduction = 74,
        XSanFCAttached = 75,
        XsanSAN = 76,
        Xstore = 77
    }
}
