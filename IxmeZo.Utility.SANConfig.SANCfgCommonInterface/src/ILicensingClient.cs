namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// The licence client on a machine and the licensing servers it uses.
    /// </summary>
    public interface ILicensingClient
    {
        bool IsLicensed();
        bool CheckoutLicense();
        bool CheckinLicense();
        bool GetLicensingServers(out string server1, out string server2);
        bool WriteLicensingServersFile(string server1, string server2);
    }
}
