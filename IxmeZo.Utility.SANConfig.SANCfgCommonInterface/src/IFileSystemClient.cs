/*
 * Declares calls that set up and check a machine's client of a shared file system. They cover its
 * server list, client parameters, drive letters and share, and a nameservers file. Every call
 * returns a bool.
 */
using System.Collections;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// The shared file system's client on a machine.
    /// </summary>
    public interface IFileSystemClient
    {
        bool AddFSServer(string server);
        bool ModifyFSServer(string oldServer, string newServer);
        /// <summary>
        /// The list comes back through a ref ArrayList, so the call may fill or replace the
        /// caller's list variable.
        /// </summary>
        bool GetFSServers(ref ArrayList servers);
        bool CreateFileSystemClientParameters(DeviceTypeEnum deviceType, string param1);
        /// <summary>
        /// Takes the same device type and parameter as the plain form, plus a file system name.
        /// </summary>
        bool CreateFileSystemClientParametersEx(DeviceTypeEnum deviceType, string param1, string fileSystemName);
        bool GetAvailableDriveLetters(out string[] driveLetters);
        bool GetFileSystemName(out string fileSystemName);
        bool IsFSDriveAccessible();
        bool ShareFSDrive();
        bool ValidateFileSystemClientConfiguration(DeviceTypeEnum deviceType);
        bool WriteFSNameserversFile(string server1, string server2);
    }
}
