/*
 * Declares calls for a Mac client: converting, registering and mounting an Xsan volume, and
 * reporting its OS and software. All but SanConfigChanged return a bool.
 */
namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// A Mac client: Xsan volume, registration and software.
    /// </summary>
    public interface IMacClient
    {
        bool ConvertXSan();
        /// <summary>
        /// The EX forms here and below add a file system name to the plain form's arguments.
        /// </summary>
        bool ConvertXSanEX(string fileSystemName);
        bool GetOperatingSystemInformation(ref string osType, ref string osVersion);
        bool GetSoftwareConfiguration(ref string softwareConfiguration, bool isIScsiClient);
        /// <summary>
        /// The three registration fields come back through out parameters.
        /// </summary>
        bool GetXsanRegistration(out string serialNumber, out string registeredTo, out string organization);
        bool RegisterXsan(string serialNumber, string registeredTo, string organization);
        bool RegisterXsanEX(string serialNumber, string registeredTo, string organization, string fileSystemName);
        bool MountDefault();
        bool UnMountDefault();
        bool MountXsanVolume(string volumeName);
        bool UnMountXsanVolume();
        void SanConfigChanged();
    }
}
