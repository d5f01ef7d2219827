using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Threading;
using IxmeZo.Utility.ServerUtil;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("K2Tools.Tests.K2TestFramework", "K2Tools.Tests")]

namespace K2Tools.Tests
{
    /// <summary>
    /// K2Server.exe (the K2 server's SAN-config service stand-in) started once for the tests of the
    /// "K2Server" collection: run from bin/ with a station folder of its own (Station), the tool
    /// stand-ins on its PATH, the MSiSCSI and CvfsPM services installed and running and the file
    /// system software installed (CvfsRoot Station/cvfs, as the README's start does). Get&lt;T&gt;
    /// gives a proxy to one of its objects at http://localhost:&lt;SAN config port&gt;/&lt;uri&gt;.
    /// Given an address, it stands for a second K2 machine on this one: its channels listen on that
    /// address alone, it has a registry of its own in its station, and san names the station of the
    /// machine whose labelled LUNs its SAN also shows (K2_SAN).
    /// </summary>
    public class K2ServerFixture : IDisposable
    {
        public readonly string Station = Path.Combine(Path.GetTempPath(), "k2server-" + Guid.NewGuid().ToString("N"));
        public readonly string Cvfs;
        public readonly int Port;
        readonly Process host;
        readonly string address;

        public K2ServerFixture() : this(null, null)
        {
        }

        internal K2ServerFixture(string address, string san)
        {
            this.address = address;
            string bin = AppServerTests.Bin;
            Directory.CreateDirectory(Path.Combine(Station, "services"));
            foreach (string service in new[] { "MSiSCSI", "CvfsPM" })
                File.WriteAllText(Path.Combine(Station, "services", service), "State=Running\n");
            Cvfs = Path.Combine(Station, "cvfs");
            InstallSnfs();

            int tcpPort, timeout;
            ChannelSettings.GetSANConfigChannelSettings("K2Tools.Tests", out Port, out tcpPort, out timeout);

            // Another test run's host may hold the port for a while: wait for it to end.
            for (int i = 0; i < 300 && PortInUse(); i++)
                Thread.Sleep(1000);
            ProcessStartInfo psi = new ProcessStartInfo("mono", "K2Server.exe \"" + Station + "\" " + address)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = bin };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (address != null)
                psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Station, "registry");
            if (san != null)
                psi.EnvironmentVariables["K2_SAN"] = san;
            psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(bin, "..", "stubs", "Windows", "Tools")) + ":" + Environment.GetEnvironmentVariable("PATH");
            host = new Process { StartInfo = psi };
            ManualResetEvent ready = new ManualResetEvent(false);
            StringBuilder output = new StringBuilder();
            host.OutputDataReceived += (sender, e) => { if (e.Data != null && e.Data.StartsWith("K2Server: serving")) ready.Set(); };
            host.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            host.Exited += (sender, e) => ready.Set();
            host.EnableRaisingEvents = true;
            host.Start();
            host.BeginOutputReadLine();
            host.BeginErrorReadLine();
            ready.WaitOne(60000);
            Assert.False(host.HasExited, "K2Server.exe did not start: " + output);
        }

        /// <summary>
        /// The file system software with nothing made on it: CvfsRoot with the tool stand-ins, and
        /// the SAN's disks as the cvlabel stand-in starts them.
        /// </summary>
        public void InstallSnfs()
        {
            Process.Start("rm", "-rf \"" + Cvfs + "\" \"" + Station + "/SNFS\"").WaitForExit();
            foreach (string dir in new[] { "bin", "config", "data" })
                Directory.CreateDirectory(Path.Combine(Cvfs, dir));
            string tools = Path.Combine(AppServerTests.Bin, "..", "stubs", "Windows", "Tools");
            foreach (string tool in new[] { "cvlabel", "cvmkfs", "cvadmin", "cvfsck", "cvupdatefs", "instsvc", "rmsvc" })
                Process.Start("cp", "-p " + tools + "/" + tool + " " + Cvfs + "/bin/").WaitForExit();
            if (address == null)
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ADIC\CentraVision File System\1"))
                    key.SetValue("CvfsRoot", Cvfs);
            else
            {
                // A machine of its own keeps the key in its own registry.
                ProcessStartInfo psi = new ProcessStartInfo("mono", "Examples.exe RegistryEx \"Software\\ADIC\\CentraVision File System\\1\" CvfsRoot \"" + Cvfs + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppServerTests.Bin };
                psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Station, "registry");
                Process.Start(psi).WaitForExit();
            }
        }

        bool PortInUse()
        {
            try
            {
                new TcpClient(address ?? "127.0.0.1", Port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public T Get<T>(string uri)
        {
            return (T)Activator.GetObject(typeof(T), "http://localhost:" + Port + "/" + uri);
        }

        public void Dispose()
        {
            if (!host.HasExited)
                host.Kill();
            host.WaitForExit();
            Process.Start("rm", "-rf \"" + Station + "\"").WaitForExit();
            // The programs under test register listening channels in this process (SANConfigApp's main form):
            // a thread blocked in their accept would keep the test domain from unloading.
            foreach (IChannel channel in ChannelServices.RegisteredChannels)
                if (channel is IChannelReceiver)
                    ChannelServices.UnregisterChannel(channel);
        }
    }

    /// <summary>
    /// xunit's framework with the binary HTTP client channel the K2 programs call their servers with
    /// registered before any test runs, for the whole run. A call to an http URL with no HTTP channel
    /// registered makes Mono load the SOAP "http client" channel of machine.config, and Mono keeps
    /// that URL's proxy for the rest of the process: every later call to it would be SOAP, which the
    /// binary servers don't answer. A client channel alone has nothing listening, so the fixtures'
    /// Dispose leaves it registered.
    /// </summary>
    public class K2TestFramework : XunitTestFramework
    {
        public K2TestFramework(IMessageSink messageSink) : base(messageSink)
        {
            // Mono's HTTP remoting client keeps each call's connection: the default limit of two
            // per host would stall the third call.
            Hashtable props = new Hashtable();
            props["name"] = "K2Tools.Tests";
            props["clientConnectionLimit"] = 1000;
            // Ahead of the programs' own HTTP channels (priority 1), which a fixture's Dispose removes.
            props["priority"] = 2;
            ChannelServices.RegisterChannel(new HttpClientChannel(props, new BinaryClientFormatterSinkProvider()), false);
        }
    }

    [CollectionDefinition("K2Server")]
    public class K2ServerCollection : ICollectionFixture<K2ServerFixture>
    {
    }
}
