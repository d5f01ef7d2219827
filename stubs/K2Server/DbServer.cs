// Stand-in for the K2 server's DbServer object (URI DbServer): the media database role. No
// database server is here: the role's state and the media database's use are kept per host in
// the station folder.
using System;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANServerInterface;

namespace K2Server
{
    public class DbServer : MarshalByRefObject, IDbServer, IServerRoleState
    {
        const string SettingsFile = "dbserver.txt";
        const string MediaDatabaseFile = "mediadb.txt";

        public bool ClearMediaDatabase()
        {
            HostState.Delete(MediaDatabaseFile);
            return true;
        }

        public bool GetDatabaseUsage(out bool inUse)
        {
            inUse = HostState.ReadLines(MediaDatabaseFile).Count > 0;
            return true;
        }

        public bool GetDbConfiguration(ref bool installed, ref string schemaVersion)
        {
            installed = HostState.GetValue(SettingsFile, "Enabled") == true.ToString();
            schemaVersion = HostState.GetValue(SettingsFile, "SchemaVersion") ?? string.Empty;
            return true;
        }

        public bool Enable()
        {
            HostState.SetValue(SettingsFile, "Enabled", true.ToString());
            return true;
        }

        public bool Disable()
        {
            HostState.SetValue(SettingsFile, "Enabled", false.ToString());
            return true;
        }
    }
}
