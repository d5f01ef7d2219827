using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using IxmeZo.Utility.SANConfig.SANCfgMgr;
using IxmeZo.Utility.ServerUtil;

namespace K2Tools.Examples
{
    // SANCfgMgr's SANConfigMgr as a remoting client: SANConfigMgr <K2 server host> <SAN UniqueId> prints the
    // summary of that known system's devices from the SANConfigMgr that K2Server.exe serves.
    public static class SANConfigMgr
    {
        public static void Run(string[] args)
        {
            int httpPort, tcpPort, timeout;
            ChannelSettings.GetSANConfigChannelSettings("IxmeZo K2 Config", out httpPort, out tcpPort, out timeout);
            Hashtable props = new Hashtable();
            props["timeout"] = timeout * 1000;
            ChannelServices.RegisterChannel(new HttpChannel(props, new BinaryClientFormatterSinkProvider(), null), false);
            ISANCfgMgr mgr = (ISANCfgMgr)Activator.GetObject(typeof(ISANCfgMgr), string.Format("http://{0}:{1}/SANConfigMgr", args[0], httpPort));
            Console.WriteLine(mgr.GetConfiguration(args[1]));
        }
    }
}
