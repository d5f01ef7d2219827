namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// Online state of the service a SAN-config object manages.
    /// </summary>
    public interface IDeviceState
    {
        bool IsOnline();
        bool TakeOffline();
        bool BringOnline();
    }
}
