namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// A K2 machine as a device: power, network and system type.
    /// </summary>
    public interface IDevice
    {
        bool Reboot();
        bool Shutdown();
        bool GetNetworkConfiguration(ref string networkConfiguration);
        bool SetNetworkConfiguration(string macAddress, string ipAddress, string subnetMask, bool enableDhcp, out bool rebootRequired);
        bool SetK2SystemType(string systemType);
    }
}
