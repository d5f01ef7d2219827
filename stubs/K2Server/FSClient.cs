// Stand-in for the K2 machine's FSClient object (URI FSClient): the file-system client of the
// machine this K2Server.exe is. Its file system name, drive and name servers are where the Storage
// Utility server keeps them (SnfsCommon: the SNFS registry key and <CvfsRoot>/config/fsnameservers);
// its role and online state are kept per host in the station folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SnfsCommonUtil;

namespace K2Server
{
    public class FSClient : MarshalByRefObject, IFileSystemClient, IServerRoleState, IDeviceState, IPurge
    {
        const string NameServersFile = "fsnameservers";
        const string SettingsFile = "fsclient.txt";
        readonly SnfsCommon snfs = new SnfsCommon();

        List<string> Servers()
        {
            ArrayList servers = new ArrayList();
            snfs.GetFSServers(ref servers);
            return servers.Cast<string>().ToList();
        }

        static void WriteServers(List<string> servers)
        {
            File.WriteAllLines(HostState.SnfsConfig(NameServersFile), servers);
        }

        public bool AddFSServer(string server)
        {
            List<string> servers = Servers();
            if (!servers.Contains(server))
                servers.Add(server);
            WriteServers(servers);
            return true;
        }

        public bool ModifyFSServer(string oldServer, string newServer)
        {
            List<string> servers = Servers();
            int index = servers.IndexOf(oldServer);
            if (index < 0)
                return false;
            servers[index] = newServer;
            WriteServers(servers);
            return true;
        }

        public bool GetFSServers(ref ArrayList servers)
        {
            servers = new ArrayList(Servers());
            return true;
        }

        /// <summary>
        /// Keeps the file system name recorded for this machine.
        /// </summary>
        public bool CreateFileSystemClientParameters(DeviceTypeEnum deviceType, string param1)
        {
            string fileSystemName;
            GetFileSystemName(out fileSystemName);
            return CreateFileSystemClientParametersEx(deviceType, param1, fileSystemName);
        }

        /// <summary>
        /// Every device of a K2 SAN mounts the file system from the shared storage.
        /// </summary>
        public bool CreateFileSystemClientParametersEx(DeviceTypeEnum deviceType, string param1, string fileSystemName)
        {
            snfs.CreateFileSystemClientParameters(SnfsDeviceTypeEnum.SHARED_STORE, param1, fileSystemName);
            return true;
        }

        /// <summary>
        /// D: to Z:, less the file system's own drive.
        /// </summary>
        public bool GetAvailableDriveLetters(out string[] driveLetters)
        {
            string used = SnfsCommon.GetDriveLetter();
            driveLetters = Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => ((char)c).ToString())
                .Where(letter => !used.StartsWith(letter, StringComparison.OrdinalIgnoreCase)).ToArray();
            return true;
        }

        public bool GetFileSystemName(out string fileSystemName)
        {
            // No client parameters recorded (they give the drive and the name together): an empty name.
            fileSystemName = SnfsCommon.GetDriveLetter().Length > 0 ? SnfsCommon.GetFileSystemName() : string.Empty;
            return fileSystemName.Length > 0;
        }

        /// <summary>
        /// The drive is there while the client is online with a file system configured.
        /// </summary>
        public bool IsFSDriveAccessible()
        {
            string name;
            return IsOnline() && GetFileSystemName(out name);
        }

        public bool ShareFSDrive()
        {
            if (SnfsCommon.GetDriveLetter().Length == 0)
                return false;
            HostState.SetValue(SettingsFile, "Shared", true.ToString());
            return true;
        }

        public bool ValidateFileSystemClientConfiguration(DeviceTypeEnum deviceType)
        {
            string fileSystemName;
            return GetFileSystemName(out fileSystemName) && Servers().Count > 0;
        }

        public bool WriteFSNameserversFile(string server1, string server2)
        {
            snfs.WriteFSNameserversFile(server1, server2);
            return true;
        }

        public bool Enable() { return SetFlag("Enabled", true); }
        public bool Disable() { return SetFlag("Enabled", false); }

        /// <summary>
        /// Online unless taken offline.
        /// </summary>
        public bool IsOnline()
        {
            return HostState.GetValue(SettingsFile, "Online") != false.ToString();
        }

        public bool TakeOffline() { return SetFlag("Online", false); }
        public bool BringOnline() { return SetFlag("Online", true); }

        static bool SetFlag(string key, bool value)
        {
            HostState.SetValue(SettingsFile, key, value.ToString());
            return true;
        }

        public bool Purge()
        {
            File.Delete(HostState.SnfsConfig(NameServersFile));
            HostState.Delete(SettingsFile);
            return true;
        }
    }
}
