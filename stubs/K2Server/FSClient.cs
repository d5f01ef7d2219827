// Stand-in for the K2 machine's FSClient object (URI FSClient): the file-system client's servers,
// parameters, name-servers file, role and online state, kept per host in the station folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace K2Server
{
    public class FSClient : MarshalByRefObject, IFileSystemClient, IServerRoleState, IDeviceState, IPurge
    {
        const string ServersFile = "fsservers.txt";
        const string NameServersFile = "fsnameservers.txt";
        const string SettingsFile = "fsclient.txt";

        public bool AddFSServer(string server)
        {
            List<string> servers = HostState.ReadLines(ServersFile);
            if (!servers.Contains(server))
                servers.Add(server);
            HostState.WriteLines(ServersFile, servers);
            return true;
        }

        public bool ModifyFSServer(string oldServer, string newServer)
        {
            List<string> servers = HostState.ReadLines(ServersFile);
            int index = servers.IndexOf(oldServer);
            if (index < 0)
                return false;
            servers[index] = newServer;
            HostState.WriteLines(ServersFile, servers);
            return true;
        }

        public bool GetFSServers(ref ArrayList servers)
        {
            servers = new ArrayList(HostState.ReadLines(ServersFile));
            return true;
        }

        public bool CreateFileSystemClientParameters(DeviceTypeEnum deviceType, string param1)
        {
            HostState.SetValue(SettingsFile, "DeviceType", deviceType.ToString());
            HostState.SetValue(SettingsFile, "Drive", param1);
            return true;
        }

        public bool CreateFileSystemClientParametersEx(DeviceTypeEnum deviceType, string param1, string fileSystemName)
        {
            CreateFileSystemClientParameters(deviceType, param1);
            HostState.SetValue(SettingsFile, "FileSystemName", fileSystemName);
            return true;
        }

        /// <summary>
        /// D: to Z:, less the file system's own drive.
        /// </summary>
        public bool GetAvailableDriveLetters(out string[] driveLetters)
        {
            string used = HostState.GetValue(SettingsFile, "Drive") ?? "";
            driveLetters = Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => ((char)c).ToString())
                .Where(letter => !used.StartsWith(letter, StringComparison.OrdinalIgnoreCase)).ToArray();
            return true;
        }

        public bool GetFileSystemName(out string fileSystemName)
        {
            // No file system configured yet: an empty name.
            fileSystemName = HostState.GetValue(SettingsFile, "FileSystemName") ?? string.Empty;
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
            if (HostState.GetValue(SettingsFile, "Drive") == null)
                return false;
            HostState.SetValue(SettingsFile, "Shared", true.ToString());
            return true;
        }

        public bool ValidateFileSystemClientConfiguration(DeviceTypeEnum deviceType)
        {
            return HostState.GetValue(SettingsFile, "DeviceType") == deviceType.ToString()
                && HostState.ReadLines(ServersFile).Count > 0;
        }

        public bool WriteFSNameserversFile(string server1, string server2)
        {
            HostState.WriteLines(NameServersFile, new[] { server1, server2 }.Where(s => !string.IsNullOrEmpty(s)));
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
            HostState.Delete(ServersFile, NameServersFile, SettingsFile);
            return true;
        }
    }
}
