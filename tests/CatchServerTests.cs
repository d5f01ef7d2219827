/*
 * Runs CatchServerObj against a separate CatchServer.exe process that serves the spots folder on a
 * loopback port, with an AppServerSession rooted in a temporary station folder. Each test writes
 * the monitor config with WriteConfig, then builds the object through Start. Start skips the
 * constructor, sets the needed fields and makes the calls in order, then runs the bin monitor loop
 * on a background thread. Results appear asynchronously, so WaitFor polls for them. The config
 * sits at a fixed path shared across tests, so the collection attribute named after its folder
 * keeps such tests from running at the same time.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using IxmeZo.AppServer;
using IxmeZo.MediaMgr;
using Xunit;

namespace K2Tools.Tests
{
    // CatchServerObj's DG catch-server ingest against the DG catch server and AppService stand-ins
    [Collection("C:\\profile\\config")]
    public class CatchServerTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets a station folder of its
        /// own.
        /// </summary>
        readonly string station = Path.Combine(Path.GetTempPath(), "k2catch" + Guid.NewGuid().ToString("N"));
        readonly string spots;
        Process dgServer;
        string address;

        public CatchServerTests()
        {
            spots = Path.Combine(station, "spots");
            Directory.CreateDirectory(spots);
            // The media store lives under station/V:/media; the first test reads the ingested
            // clip's files from there.
            Directory.CreateDirectory(Path.Combine(station, "V:", "media"));
        }

        public void Dispose()
        {
            // Only tests that called StartDgServer have a process. It is given up to five seconds
            // to exit before its spots folder is deleted.
            if (dgServer != null) { dgServer.StandardInput.Close(); dgServer.WaitForExit(5000); }
            // Leaves the shared config with no systems, so a monitor still running in this process
            // follows no server of this test.
            WriteConfig(false, 100);
            Directory.Delete(station, true);
        }

        void StartDgServer()
        {
            // Binding port 0 lets the system pick a free port, which is released again so
            // CatchServer.exe can listen on it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            address = "127.0.0.1:" + port;
            dgServer = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppServerTests.Bin, "CatchServer.exe") + "\" \"" + spots + "\" " + port)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // Blocks until the server writes its first line; the content is ignored and only marks
            // that it has started.
            dgServer.StandardOutput.ReadLine();
        }

        void WriteConfig(bool withSystem, int capacity)
        {
            Directory.CreateDirectory("C:/profile/config");
            // A System entry of type "DG System" is added only when withSystem is true, so address
            // is read only then. The bin names Catch and default match the bins that Start
            // creates.
            File.WriteAllText("C:/profile/config/CatchServerMonitorConfig.xml", "<Config><Systems>"
                + (withSystem ? "<System><Address>" + address + "</Address><Type>DG System</Type></System>" : "")
                + "</Systems><K2><CatchServerBin>Catch</CatchServerBin><ShallowCopyBin>default</ShallowCopyBin><Capacity>" + capacity + "</Capacity></K2></Config>");
        }

        static object Field(object o, string name)
        {
            // GetField returns null for an unknown name, which makes GetValue throw a
            // NullReferenceException.
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>A CatchServerObj as its constructor builds it after the licence check.</summary>
        CatchServerObj.CatchServerObj Start(AppServerSession appServer)
        {
            // GetUninitializedObject runs neither the constructor nor field initialisers, so every
            // collection the code uses must be set below or it stays null.
            CatchServerObj.CatchServerObj obj = (CatchServerObj.CatchServerObj)FormatterServices.GetUninitializedObject(typeof(CatchServerObj.CatchServerObj));
            Type t = obj.GetType();
            BindingFlags f = BindingFlags.NonPublic | BindingFlags.Instance;
            t.GetField("m_engines", f).SetValue(obj, new ArrayList());
            t.GetField("m_serverMap", f).SetValue(obj, new Hashtable());
            obj.SetAppServerLog(appServer);
            obj.SetMediaManager(appServer);
            obj.SetTransferQueue(new XfrQueue(appServer.Store));
            // Reads the config file written just before; it runs after the log, media manager and
            // queue are set.
            t.GetMethod("GetConfiguration", f).Invoke(obj, null);
            // The helper takes the media manager that SetMediaManager stored in m_iMediaMgr, so it
            // must come after that call.
            CatchServerObj.MovieHelper helper = new CatchServerObj.MovieHelper(5, obj.GetLog(), (IxmeZo.Mseries.MediaMgr.IMediaMgr)Field(obj, "m_iMediaMgr"));
            t.GetField("m_movieHelper", f).SetValue(obj, helper);
            helper.CreateBin("Catch");
            helper.CreateBin("default");
            t.GetField("m_serverInfo", f).SetValue(obj, new Hashtable());
            obj.GetServerInfo();
            // The monitor is invoked by reflection and never stopped. As a background thread it
            // does not keep the process alive after the tests end.
            Thread monitor = new Thread(() => t.GetMethod("catchServerBinMonitorProc", f).Invoke(obj, null)) { IsBackground = true };
            monitor.Start();
            return obj;
        }

        static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Sleeps 100 ms between checks; for example, 30 seconds allows up to 300 sleeps. A
            // last check after the loop decides the result.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void SpotsOfTheDgServerAreIngestedAndShallowCopied()
        {
            File.WriteAllBytes(Path.Combine(spots, "AD1001.mpg"), new byte[] { 0, 0, 1, 0xB3, 0x2D, 0x01, 0xE0, 0x24, 0, 0, 1, 0, 9, 9 });
            StartDgServer();
            WriteConfig(true, 100);
            AppServerSession appServer = new AppServerSession(station);
            Start(appServer);
            IxmeZo.Mseries.MediaMgr.IMediaMgr mgr = appServer.CreateMediaMgr("test");
            // The shallow copy into default is the last step, so waiting for it covers the ingest
            // into Catch as well.
            Assert.True(WaitFor(() => mgr.AssetExists("V:/default/AD1001"), 30));
            Assert.True(mgr.AssetExists("V:/Catch/AD1001"));
            string xml = File.ReadAllText(Path.Combine(station, "V:", "media", "Catch", "AD1001.cmf", "AD1001.xml"));
            Assert.Contains("Name=\"Catch Server Attributes\"", xml);
            // The house id appears escaped, so it is stored as text inside the attribute's XML
            // value.
            Assert.Contains("&lt;house_id&gt;AD1001&lt;/house_id&gt;", xml);
            Assert.True(File.Exists(Path.Combine(station, "V:", "media", "Catch", "AD1001.cmf", "AD1001.mpg")));
        }

        [Fact]
        public void OldestClipsAreDeletedWhenTheCatchBinIsOverCapacity()
        {
            address = "127.0.0.1:1";
            // A capacity of 5 with seven clips forces two deletions.
            WriteConfig(false, 5);
            for (int i = 0; i < 7; i++)
                AppServerTests.AddClip(station, "Catch", "Spot" + i, true, true, "s.mpg");
            string table = Path.Combine(station, "AssetTable.txt");
            string[] lines = File.ReadAllLines(table);
            // Row 0 is left alone. Each later row gets a date one day later than the row before,
            // so Spot0 is oldest and Spot6 newest.
            for (int i = 1; i < lines.Length; i++)
                lines[i] = lines[i].Replace("2026-01-01T00:00:00", "2026-01-0" + (i + 1) + "T00:00:00");
            File.WriteAllLines(table, lines);
            // Two shallow copies of the oldest clip keep its media when it is deleted.
            IxmeZo.Mseries.MediaMgr.IMediaMgr mgr = new AppServerSession(station).CreateMediaMgr("test");
            mgr.CreateBin("V:", "default");
            mgr.CopyAsset("V:/Catch/Spot0", "V:/default/Spot0");
            mgr.CopyAsset("V:/Catch/Spot0", "V:/default/Again");
            Start(new AppServerSession(station));
            // The monitor runs on its own thread; waiting for the table to shrink shows that it
            // has deleted the oldest clips.
            Assert.True(WaitFor(() => File.ReadAllLines(table).Length == 5, 10));
            string left = File.ReadAllText(table);
            Assert.Contains("\tSpot5\t", left);
            Assert.Contains("\tSpot6\t", left);
            // Each copy still reports its one media file with none missing after the Catch clip is
            // gone.
            Assert.Contains("Media files:   1, 0 missing", (string)mgr.GetProperty("V:/default/Spot0", "summary"));
            Assert.Contains("Media files:   1, 0 missing", (string)mgr.GetProperty("V:/default/Again", "summary"));
        }

        [Fact]
        public void ServersAddedToOrRemovedFromTheConfigFileAreFollowedOrStopped()
        {
            StartDgServer();
            WriteConfig(false, 100);
            CatchServerObj.CatchServerObj obj = Start(new AppServerSession(station));
            ArrayList engines = (ArrayList)Field(obj, "m_engines");
            Assert.Empty(engines);
            WriteConfig(true, 100);
            // The monitor rereads the config while it runs. Adding the system should create an
            // engine, and removing it should stop that engine and clear the server map.
            Assert.True(WaitFor(() => engines.Count == 1, 25));
            CatchServerObj.BaseEngine engine = (CatchServerObj.BaseEngine)engines[0];
            WriteConfig(false, 100);
            Assert.True(WaitFor(() => engines.Count == 0, 25));
            Assert.True((bool)typeof(CatchServerObj.BaseEngine).GetField("m_stop", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine));
            Assert.Empty((Hashtable)Field(obj, "m_serverMap"));
        }
    }
}
