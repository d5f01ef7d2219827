// Stand-in for the K2 server's SAN-config service (the Windows service on each K2 machine that
// serves the SAN configuration objects over .NET Remoting). It serves the project's own objects
// (MxClientInterface, iScsiClientInterface, SANCfgMgr) and the plain stand-ins of this folder for
// the objects no folder implements.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Microsoft.Win32;

using IxmeZo.Utility.SANConfig.MxClientInterface;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;
using IxmeZo.Utility.SANConfig.SANCfgMgr;
using IxmeZo.Utility.ServerUtil;
using IxmeZo.Utility.StorageUtility.StorageUtilSrv;

namespace K2Server
{
    /// <summary>
    /// K2Server.exe [stationFolder [address]]: serves until it is killed. The state of the
    /// stand-ins is kept under stationFolder/K2Server/&lt;host name&gt;; stationFolder (default
    /// ../station) is also handed to the tool stand-ins as K2_STATION. With an address, the
    /// channels listen on it alone, so that a second K2 machine can be served on this one under
    /// another loopback address.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string station = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("..", "station"));
            Environment.SetEnvironmentVariable("K2_STATION", station);
            string address = args.Length > 1 ? args[1] : null;
            HostState.Root = Path.Combine(station, "K2Server");

            // Every Windows machine has this key; the software inventory of MxServer lists it.
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall").Close();

            // SANConfigMgr is one object for the life of the host: it registers a channel of its own.
            LifetimeServices.LeaseTime = TimeSpan.Zero;

            int httpPort, tcpPort, timeout;
            ChannelSettings.GetSANConfigChannelSettings("IxmeZo K2 Config", out httpPort, out tcpPort, out timeout);
            RegisterHttpChannel(httpPort, address);

            // The project's own objects.
            Serve(typeof(MxClientConfiguration), "MxServer");
            Serve(typeof(MxDbConfiguration), "MxDbConfiguration");
            Serve(typeof(WriteFilterMgr), "WriteFilterMgr");
            Serve(typeof(iScsiInitiatorConfiguration), "iScsiInitiator");
            Serve(typeof(NewsConfiguration), "NewsConfiguration");
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(SANConfigMgr), "SANConfigMgr", WellKnownObjectMode.Singleton);

            // Stand-ins for the objects no folder implements.
            Serve(typeof(SANServer), "SANServer");
            Serve(typeof(SANDevice), "SANDevice");
            Serve(typeof(Gateway), "Gateway");
            Serve(typeof(FileSystemServer), "FileSystemServer");
            Serve(typeof(FSClient), "FSClient");
            Serve(typeof(Bridge), "Bridge");
            Serve(typeof(DbServer), "DbServer");
            Serve(typeof(FtpServer), "FtpServer");
            Serve(typeof(FailoverMonitor), "FailoverMonitor");
            Serve(typeof(NASClient), "NASClient");
            Serve(typeof(MacClient), "MacClient");
            Serve(typeof(STClient), "STClient");

            // Storage Utility objects (TcpChannel on StorageUtility.xml's port): one object each, as they
            // keep bind tokens and the disks found between calls.
            int storageUtilityPort;
            ChannelSettings.GetStorageUtilityChannelSettings("IxmeZo K2 Config", out storageUtilityPort);
            IDictionary tcpProps = new Hashtable();
            tcpProps["name"] = "StorageUtility";
            tcpProps["port"] = storageUtilityPort;
            if (address != null)
                tcpProps["bindTo"] = address;
            BinaryServerFormatterSinkProvider tcpProvider = new BinaryServerFormatterSinkProvider();
            tcpProvider.TypeFilterLevel = TypeFilterLevel.Full;
            ChannelServices.RegisterChannel(new TcpChannel(tcpProps, null, tcpProvider), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(StorageMgr), "StorageMgr", WellKnownObjectMode.Singleton);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(FileSystemMgr), "FileSystemMgr", WellKnownObjectMode.Singleton);

            Console.WriteLine("K2Server: serving on http port " + httpPort + ", state in " + HostState.Root);
            Thread.Sleep(Timeout.Infinite);
        }

        static void Serve(Type type, string uri)
        {
            RemotingConfiguration.RegisterWellKnownServiceType(type, uri, WellKnownObjectMode.SingleCall);
        }

        /// <summary>
        /// It listens on every address of the machine unless given one: bound to 127.0.0.1 alone, Mono's listener
        /// refuses the requests addressed to "localhost". The channel is named so that it does not take the default name "http" that
        /// SANConfigMgr's own channel uses.
        /// </summary>
        static void RegisterHttpChannel(int port, string address)
        {
            // Mono's listener does not report a port that is taken: fail here instead.
            TcpListener probe = new TcpListener(address == null ? IPAddress.Any : IPAddress.Parse(address), port);
            probe.Start();
            probe.Stop();
            IDictionary props = new Hashtable();
            props["name"] = "K2Server";
            props["port"] = port;
            if (address != null)
                props["bindTo"] = address;
            // Mono 6.8's HTTP remoting client keeps each call's connection; the default limit of
            // two per host would stall the third call this host makes (SANConfigMgr to SANServer).
            props["clientConnectionLimit"] = 1000;
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
            HostNameSinkProvider hostNameProvider = new HostNameSinkProvider();
            hostNameProvider.Next = serverProvider;
            ChannelServices.RegisterChannel(new HttpChannel(props, new BinaryClientFormatterSinkProvider(), hostNameProvider), false);
        }
    }
}
