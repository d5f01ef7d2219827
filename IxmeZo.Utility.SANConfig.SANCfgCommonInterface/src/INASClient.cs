namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// The high-resolution media share a NAS client uses.
    /// </summary>
    public interface INASClient
    {
        bool CheckHighResShare(string deviceType, string shareUNC, string domain, string password, string user, string fileSystemName, out string expectedValue);
        bool SetHighResShare(string deviceType, string shareUNC, string domain, string password, string user, string fileSystemName, out string errorDetails);
    }
}
