namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Server roles; the member name is the RoleType text of a Role in the SAN XML.
    /// A role is known under several names: the roles pages write it under one and the summary,
    /// software and system pages and the SiteConfig import test or write it under others (FTP /
    /// MediaFilesystemServerFtpShare, ISCSIBridge / iSCSIBridge, ...). Those names share one
    /// value, so ToString() of any of them gives the name the K2 server roles page writes. The
    /// members are kept in ascending value order, with that name at the place of its group that
    /// the name lookup of ToString() reaches first.
    /// </summary>
    public enum RoleTypeEnum
    {
        FS = 0,
        SNFSServer = FS,
        FileSystem = FS,
        NRM = FS,
        FileSystemServer = FS,

        ISCSIBridge = 1,
        BRIDGE = ISCSIBridge,
        iSCSIBridge = ISCSIBridge,

        MEDIADB = 2,
        Database = MEDIADB,
        MediaFilesystemServer = MEDIADB,
        KDBServer = MEDIADB,
        RoleDB = MEDIADB,

        MediaFilesystemServerFtpShare = 3,
        FTP = MediaFilesystemServerFtpShare,

        MediaFilesystemServerNasShare = 4,
        NAS = MediaFilesystemServerNasShare,

        HTTPProxyServer = 5,
        HTTP = HTTPProxyServer,
        ProxyHttpServer = HTTPProxyServer,

        PRIMARYMD = 6
    }
}
