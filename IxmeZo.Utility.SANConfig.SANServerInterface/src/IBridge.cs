using System.Collections;

namespace IxmeZo.Utility.SANConfig.SANServerInterface
{
    /// <summary>
    /// The iSCSI bridge on a K2 server: its HBAs and the media drives it exposes as targets.
    /// </summary>
    public interface IBridge
    {
        bool ConfigureiSCSIMediaDrives(out int drivesAdded, out int drivesRemoved);
        bool EnumerateiSCSIMediaDrives(ref ArrayList exposedDrives, ref ArrayList unexposedDrives);
        string GetFCHBAInformation();
        bool GetISCSIHBAConfiguration(ref string hbaConfiguration);
        bool GetToeBandwidth(out int bandwidth);
        bool SetFSConfigurationFile(string configuration);
        bool SetISCSIHBAConfiguration(string macAddress, string ipAddress, string subnetMask);
        bool WritePersistentTargetName(string targetName);
    }
}
