// Stand-in for the K2 server's FailoverMonitor object (URI FailoverMonitor): the failover
// settings of a redundant server pair, kept per host in the station folder.
using System;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANServerInterface;

namespace K2Server
{
    public class FailoverMonitor : MarshalByRefObject, IFailoverMonitor, IPurge
    {
        const string SettingsFile = "failover.txt";

        static bool Set(string key, string value)
        {
            HostState.SetValue(SettingsFile, key, value);
            return true;
        }

        public bool SetRedundantName(string name) { return Set("RedundantName", name); }
        public bool SetStartupMode(string mode) { return Set("StartupMode", mode); }
        public bool SetSwitchAddress(string ipAddress) { return Set("SwitchAddress", ipAddress); }

        public bool Purge()
        {
            HostState.Delete(SettingsFile);
            return true;
        }
    }
}
