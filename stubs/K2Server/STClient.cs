// Stand-in for a Mac client's licence client (URI STClient). The licence server is not here: no
// licence is held and a checkout is always refused. The licensing servers are kept per host in
// the station folder.
using System;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace K2Server
{
    public class STClient : MarshalByRefObject, ILicensingClient
    {
        const string ServersFile = "licensingservers.txt";

        public bool IsLicensed()
        {
            return false;
        }

        public bool CheckoutLicense()
        {
            return false;
        }

        public bool CheckinLicense()
        {
            return false;
        }

        public bool GetLicensingServers(out string server1, out string server2)
        {
            // No servers file yet: empty names.
            server1 = HostState.GetValue(ServersFile, "Server1") ?? string.Empty;
            server2 = HostState.GetValue(ServersFile, "Server2") ?? string.Empty;
            return server1.Length > 0;
        }

        public bool WriteLicensingServersFile(string server1, string server2)
        {
            HostState.SetValue(ServersFile, "Server1", server1 ?? "");
            HostState.SetValue(ServersFile, "Server2", server2 ?? "");
            return true;
        }
    }
}
