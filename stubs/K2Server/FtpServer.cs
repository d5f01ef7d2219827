// Stand-in for the K2 server's FtpServer object (URI FtpServer): the FTP role's settings, kept
// per host in the station folder.
using System;
using System.Net;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANServerInterface;

namespace K2Server
{
    public class FtpServer : MarshalByRefObject, IFtpServer, IServerRoleState, IPurge
    {
        const string SettingsFile = "ftp.txt";

        static bool Set(string key, object value)
        {
            HostState.SetValue(SettingsFile, key, value.ToString());
            return true;
        }

        public bool AddDatabaseServers(string server1, string server2)
        {
            return Set("DatabaseServer1", server1) && Set("DatabaseServer2", server2 ?? "");
        }

        /// <summary>
        /// The database server must at least be a name that resolves.
        /// </summary>
        public bool VerifyDatabaseServer(string server)
        {
            try
            {
                return !string.IsNullOrEmpty(server) && Dns.GetHostAddresses(server).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool GetFtpOverwrite(out int overwrite)
        {
            return int.TryParse(HostState.GetValue(SettingsFile, "Overwrite"), out overwrite);
        }

        public bool SetFtpOverwrite(int overwrite) { return Set("Overwrite", overwrite); }
        public bool SetASIClientParams() { return Set("ASIClientParams", true); }
        public bool SetBindAddress(string address) { return Set("BindAddress", address); }
        public bool SetCatchServerRtios(int rtios) { return Set("CatchServerRtios", rtios); }
        public bool SetFtpDataSocketTimeout(int timeout) { return Set("DataSocketTimeout", timeout); }
        public bool SetFtpPort(int port) { return Set("Port", port); }
        public bool SetFtpStreamCount(int count) { return Set("StreamCount", count); }
        public bool SetNearlineBehavior(bool nearline) { return Set("Nearline", nearline); }
        public bool SetupCatchServer() { return Set("CatchServer", true); }
        public bool SetupRestripeTool() { return Set("RestripeTool", true); }
        public bool Enable() { return Set("Enabled", true); }
        public bool Disable() { return Set("Enabled", false); }

        public bool Purge()
        {
            HostState.Delete(SettingsFile);
            return true;
        }
    }
}
