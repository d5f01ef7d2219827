using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Atlas.SoftwareConfiguration.ServiceAccess;
using Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService;
using Xunit;

namespace K2Tools.Tests
{
    // ServiceAccess and K2ConfigDataStoreService's data-store agent against the K2ConfigInfoService stand-in
    public class AtlasTests : IDisposable
    {
        static readonly string serviceConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Northwind Media", "STRATUS", "ServiceConfiguration.xml");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty store folder.
        /// </summary>
        readonly string store = Path.Combine(Path.GetTempPath(), "k2store" + Guid.NewGuid().ToString("N"));
        Process dataStore;

        static void WriteServiceHost(string host)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(serviceConfig));
            // With a null host the appSettings section stays empty, and the first test expects
            // that to read back as an empty host.
            File.WriteAllText(serviceConfig, "<configuration><appSettings>" +
                (host == null ? "" : "<add key=\"ServiceHost\" value=\"" + host + "\"/>") + "</appSettings></configuration>");
        }

        // The K2ConfigInfoService stand-in on the store folder, once it answers on its port.
        internal static Process StartDataStore(string store)
        {
            // The first GetDirectoryName gives the test assembly's folder and the second gives its
            // parent, where K2ConfigInfoService.exe is expected.
            string bin = Path.GetDirectoryName(Path.GetDirectoryName(typeof(AtlasTests).Assembly.Location));
            Process dataStore = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "K2ConfigInfoService.exe") + "\" \"" + store + "\"")
            { UseShellExecute = false, RedirectStandardInput = true });
            // Polls port 8735 up to 100 times, 100 ms apart, for about 10 seconds in all. If the
            // port never answers, the process is returned anyway and the agent's first call fails
            // instead.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", 8735).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return dataStore;
        }

        public void Dispose()
        {
            if (dataStore != null && !dataStore.HasExited) { dataStore.Kill(); dataStore.WaitForExit(); }
        }

        [Fact]
        public void ServiceHostComesFromServiceConfiguration()
        {
            WriteServiceHost(null);
            Assert.Equal("", CommonServiceAccess.GetSoftwareConfigurationServicesHost());
            Exception ex = Assert.Throws<Exception>(() => new K2ConfigDataStoreAgent().SaveDataToStore("a.xml", "<a/>"));
            // The outer exception is a plain Exception, so the test checks the message of the
            // inner one.
            Assert.Equal("Service host is not configured", ex.InnerException.Message);
            // A missing file reads the same as a file without the key: an empty host, not an
            // exception.
            File.Delete(serviceConfig);
            Assert.Equal("", CommonServiceAccess.GetSoftwareConfigurationServicesHost());
            WriteServiceHost("127.0.0.1");
            Assert.Equal("127.0.0.1", CommonServiceAccess.GetSoftwareConfigurationServicesHost());
        }

        class TestServiceConfiguration : BaseServiceConfiguration
        {
            public TestServiceConfiguration(string binding) : base(binding, "storehost", "8735", "K2ConfigInfoService/DataStore") { }
            protected override string FileName { get { return "K2Tests." + Binding; } }
        }

        [Fact]
        public void ServiceConfigurationKeepsItsValuesAndBuildsTheUrl()
        {
            TestServiceConfiguration config = new TestServiceConfiguration("BasicHttpBinding");
            Assert.Equal("http://storehost:8735/K2ConfigInfoService/DataStore/", config.CompleteServiceURL);
            config.ServiceHostName = "otherhost";
            // A new instance with the same binding reads otherhost, so the changed host outlives
            // the instance and wins over the constructor's storehost.
            Assert.Equal("http://otherhost:8735/K2ConfigInfoService/DataStore/", new TestServiceConfiguration("BasicHttpBinding").CompleteServiceURL);
            Assert.StartsWith("net.tcp://", new TestServiceConfiguration("NetTcpBinding").CompleteServiceURL);
        }

        [Fact]
        public void AgentRoundTripsThroughTheDataStore()
        {
            WriteServiceHost("127.0.0.1");
            dataStore = StartDataStore(store);
            K2ConfigDataStoreAgent agent = new K2ConfigDataStoreAgent();
            agent.SaveDataToStore("SAN1.xml", "<SAN Name=\"SAN1\"/>");
            Assert.Equal("<SAN Name=\"SAN1\"/>", agent.RetrieveDataFromStore("SAN1.xml"));

            agent.ResyncSANListFromStore("<Settings><KnownSystems><System Name=\"SAN1\" UniqueId=\"u1\"/></KnownSystems></Settings>", false);
            // After the resync names SAN1 with UniqueId u1, removing u1 is expected to delete
            // SAN1.xml from the store folder.
            agent.RemoveDataFromStore("u1");
            Assert.False(File.Exists(Path.Combine(store, "SAN1.xml")));

            // the async forms report through their callbacks
            AutoResetEvent done = new AutoResetEvent(false);
            AsyncCompletedEventArgs result = null;
            agent.SaveDataToStoreAsync("SAN2.xml", "<SAN Name=\"SAN2\"/>", (s, e) => { result = e; done.Set(); });
            Assert.True(done.WaitOne(20000));
            Assert.Null(result.Error);
            string retrieved = null;
            agent.RetrieveDataFromStoreAsync("SAN2.xml", (s, e) => { retrieved = e.Result; done.Set(); });
            Assert.True(done.WaitOne(20000));
            Assert.Equal("<SAN Name=\"SAN2\"/>", retrieved);
            // An Assert that fails inside a callback runs on the callback's thread and skips
            // done.Set, so the failure shows as the next WaitOne returning false after 20 seconds.
            agent.ResyncSANListFromStoreAsync("<Settings><KnownSystems><System Name=\"SAN2\" UniqueId=\"u2\"/></KnownSystems></Settings>", true, (s, e) => { result = e; Assert.Null(e.Result); done.Set(); });
            Assert.True(done.WaitOne(20000));
            Assert.Null(result.Error);
            agent.RemoveDataFromStoreAsync("u2", (s, e) => { result = e; Assert.Null(e.Result); done.Set(); });
            Assert.True(done.WaitOne(20000));
            Assert.Null(result.Error);
            Assert.False(File.Exists(Path.Combine(store, "SAN2.xml")));
        }
    }
}
