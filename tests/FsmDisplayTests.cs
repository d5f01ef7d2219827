/*
 * Starts MetadataSrv.exe from a temporary root, with its config bound to one loopback address, a
 * registry of its own and a heartbeat file that marks it active. FsmDisplay is then checked
 * against it, together with the K2Server.exe of the shared "K2Server" fixture. FsmDisplayTests
 * reaches the fixture's objects through remoting proxies at the Server address. Its constructor
 * sets the file system server back to priority 0 and brings the client online, so each test starts
 * from a primary, online server. Watching hosts the display in a form and stops its monitor
 * afterwards. Click answers the message boxes a button opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Windows.Forms;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.FSMDisplay;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANServerInterface;
using Xunit;

namespace K2Tools.Tests
{
    /// <summary>
    /// MetadataSrv.exe on one loopback address with its failover monitor running: the file
    /// system's heartbeat block (in /dev/shm, where the OpenFileMapping stand-in opens it) says
    /// this server is the active one.
    /// </summary>
    public class FailoverMetadataServer : IDisposable
    {
        /// <summary>
        /// Eight hex characters make the root folder unique; its name doubles as the file system
        /// name and the heartbeat file's suffix.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "fsm" + Guid.NewGuid().ToString("N").Substring(0, 8));
        readonly string heartbeat;
        readonly Process process;

        public FailoverMetadataServer(string address)
        {
            string name = Path.GetFileName(root), bin = MetadataServerProcess.Bin;
            heartbeat = "/dev/shm/cvfs_hmon_" + name;
            // The block is 128 bytes; apart from the flag set below, every byte is zero.
            byte[] block = new byte[128];
            block[12] = 1;                                              // hmon_active
            File.WriteAllBytes(heartbeat, block);
            // The registry tree under root is what MONO_REGISTRY_PATH points the server at. The
            // values name drive 0's path and the file system name that the heartbeat file carries.
            string vfs = Path.Combine(root, "registry/LocalMachine/software/ixmezo group/man/vfs");
            Directory.CreateDirectory(vfs);
            Directory.CreateDirectory(Path.Combine(root, "V:"));
            File.WriteAllText(Path.Combine(vfs, "values.xml"), "<values>\n<value name=\"0\" type=\"string\">" + root + "/V:</value>\n" +
                "<value name=\"0FileSystemName\" type=\"string\">" + name + "</value>\n</values>");
            // The exe is copied into root so that the rewritten .exe.config beside it is the one
            // the runtime loads.
            File.Copy(Path.Combine(bin, "MetadataSrv.exe"), Path.Combine(root, "MetadataSrv.exe"));
            File.WriteAllText(Path.Combine(root, "MetadataSrv.exe.config"),
                File.ReadAllText(Path.Combine(bin, "MetadataSrv.exe.config")).Replace("127.0.0.1", address));
            ProcessStartInfo start = new ProcessStartInfo("mono", "MetadataSrv.exe")
            {
                WorkingDirectory = root, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // The server's other assemblies are loaded from bin, and MONO_IOMAP=all lets
            // Windows-style paths resolve case- and separator-insensitively.
            start.EnvironmentVariables["MONO_PATH"] = bin;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            ManualResetEvent serving = new ManualResetEvent(false);
            process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine, so no output line is lost before
            // readiness is detected.
            process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("running on TCP port")) serving.Set(); };
            process.BeginOutputReadLine();
            Assert.True(serving.WaitOne(60000), "MetadataSrv.exe did not start");
        }

        public void Dispose()
        {
            // Dispose can run twice (a test disposes early and again in finally). The exit, file
            // and folder checks make the second call do nothing harmful.
            if (!process.HasExited)
            {
                process.StandardInput.WriteLine();                      // "Press any key to close"
                if (!process.WaitForExit(15000))
                    process.Kill();
            }
            File.Delete(heartbeat);
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }
    }

    // FSMDisplay (Server Control Panel): the FsmDisplay pane as MainForm shows it, watching a
    // server on a loopback address of its own, against K2Server.exe and MetadataSrv.exe.
    [Collection("K2Server")]
    public class FsmDisplayTests : IDisposable
    {
        const string Server = "127.0.0.5";
        readonly K2ServerFixture k2;
        readonly UserCredentials credentials = new UserCredentials("root", "secret", "", false);

        public FsmDisplayTests(K2ServerFixture k2)
        {
            this.k2 = k2;
            // The display reads the SAN config port from this static field, so it must match the
            // fixture's port.
            MainForm.sanConfigPort = k2.Port;
            FileSystemServer.SetFileSystemServerPriority(0);
            FSClient.BringOnline();
        }

        public void Dispose()
        {
            // Clears credentials left in the call context, so they do not carry over to the next
            // test on this thread.
            CallContext.FreeNamedDataSlot("UserCredentials");
        }

        T Get<T>(string uri)
        {
            // Unlike the fixture's Get, the proxy targets the Server address. The properties below
            // make a new proxy on each use.
            return (T)Activator.GetObject(typeof(T), "http://" + Server + ":" + k2.Port + "/" + uri);
        }

        IDeviceState FSClient { get { return Get<IDeviceState>("FSClient"); } }
        IFileSystemServer FileSystemServer { get { return Get<IFileSystemServer>("FileSystemServer"); } }

        static void Watching(Action<FsmDisplay> use)
        {
            Form form = new Form();
            FsmDisplay display = new FsmDisplay();
            form.Controls.Add(display);
            form.Show();
            // The finally block stops the display's monitor and closes the form even when an
            // assertion inside use fails.
            display.Initialize(Server, new UserCredentials("root", "secret", "", false), true);
            try { use(display); }
            finally
            {
                display.RunMonitor = false;
                form.Close();
            }
        }

        static Control Find(FsmDisplay display, string name)
        {
            // Searches nested controls and takes the first match; a missing name throws
            // IndexOutOfRangeException.
            return display.Controls.Find(name, true)[0];
        }

        // Clicks button while a timer answers the message box it asks with answer; gives the
        // captions asked.
        static List<string> Click(Control button, DialogResult answer)
        {
            List<string> asked = new List<string>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // The timer ticks on the UI thread while the modal box runs its own message loop.
                // Setting DialogResult closes the box. Checking for None keeps one box from being
                // counted twice.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (!f.InvokeRequired && f.Modal && f.Visible && f.DialogResult == DialogResult.None)
                    {
                        asked.Add(f.Text);
                        f.DialogResult = answer;
                    }
            };
            timer.Start();
            ((Button)button).PerformClick();
            // The timer is disposed only after PerformClick returns, which happens once every box
            // it opened has been answered.
            timer.Dispose();
            return asked;
        }

        [Fact]
        public void WatchShowsTheServerStateAndFollowsItsChanges()
        {
            FailoverMetadataServer metadata = new FailoverMetadataServer(Server);
            try
            {
                Watching(display =>
                {
                    Assert.True(SanConfigAppTests.Eventually(() => Find(display, "mdStatusLabel").Text == "This Metadata Service is running."
                        && Find(display, "fmStatusLabel").Text == "This Failover Monitor is primary."
                        && Find(display, "fssStatusLabel").Text == "This File System Server is primary."));
                    // Priority 1 should turn the file system server into a backup, and the display
                    // should follow.
                    FileSystemServer.SetFileSystemServerPriority(1);
                    Assert.True(SanConfigAppTests.Eventually(() => Find(display, "fssStatusLabel").Text == "This File System Server is backup."));
                    // Stopping the metadata server should show the service stopped, the failover
                    // monitor unknown and Start enabled.
                    metadata.Dispose();
                    Assert.True(SanConfigAppTests.Eventually(() => Find(display, "mdStatusLabel").Text == "This Metadata Service is stopped."
                        && Find(display, "fmStatusLabel").Text == "This Failover Monitor is unknown."));
                    Assert.True(Find(display, "startButton").Enabled);
                });
            }
            finally { metadata.Dispose(); }
        }

        [Fact]
        public void StartBringsTheFileSystemOnlineAndStartsTheMetadataService()
        {
            string service = Path.Combine(k2.Station, "services", "MetadataService");
            // Marks the metadata service stopped and takes the file system offline, so Start has
            // both things to do.
            File.WriteAllText(service, "State=Stopped\n");
            FSClient.TakeOffline();
            string station = Environment.GetEnvironmentVariable("K2_STATION");
            // K2_STATION points the Start path at the fixture's station; the previous value is put
            // back even on failure.
            Environment.SetEnvironmentVariable("K2_STATION", k2.Station);
            try
            {
                Watching(display =>
                {
                    Assert.True(SanConfigAppTests.Eventually(() => Find(display, "startButton").Enabled));
                    ((Button)Find(display, "startButton")).PerformClick();
                });
            }
            finally { Environment.SetEnvironmentVariable("K2_STATION", station); }
            // These are checked after Watching returns, since the click runs synchronously on the
            // UI thread.
            Assert.True(FSClient.IsOnline());
            Assert.Contains("State=Running", File.ReadAllText(service));
        }

        [Fact]
        public void StopAsksThenTakesTheFileSystemOffline()
        {
            using (new FailoverMetadataServer(Server))
                Watching(display =>
                {
                    Assert.True(SanConfigAppTests.Eventually(() => Find(display, "stopButton").Enabled && Find(display, "fssStatusLabel").Text.EndsWith("primary.")));
                    // Cancelling the warning must leave the file system online; only OK takes it
                    // offline.
                    Assert.Equal(new[] { "Warning!" }, Click(Find(display, "stopButton"), DialogResult.Cancel));
                    Assert.True(FSClient.IsOnline());
                    Assert.Equal(new[] { "Warning!" }, Click(Find(display, "stopButton"), DialogResult.OK));
                    Assert.False(FSClient.IsOnline());
                    Assert.True(SanConfigAppTests.Eventually(() => Find(display, "fssStatusLabel").Text == "This File System Server is stopped."));
                });
        }

        [Fact]
        public void LoginIsCheckedWithTheCredentialsAndAFailedConnectIsTriedAgain()
        {
            using (ServerInterface server = new ServerInterface())
            {
                // Without credentials, Initialize returns the login error text and the server
                // stays uninitialized.
                Assert.Equal("Invalid User/Password", server.Initialize(Server, null));
                Assert.False(server.IsInitialized);
                Assert.NotEqual("Invalid User/Password", server.Initialize(Server, credentials));   // the database of the server is not here
                Assert.True(server.IsInitialized);
            }
        }
    }
}
