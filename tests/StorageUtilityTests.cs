/*
 * Drives the storage utility's main window and its M-Series forms from xUnit tests. The tests
 * click menu items by their text and answer every modal dialog from a WinForms timer. Assertions
 * then check the tree, the progress list, the exit code and the files left behind. The constructor
 * snapshots the station folder with cp and Dispose copies it back, so each test starts from the
 * same files. Private fields and handlers of the forms are reached by reflection. The second class
 * starts an external Python process on fixed telnet and FTP ports and runs the M-Series forms
 * directly against it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Windows.Forms;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.ServerUtil;
using IxmeZo.Utility.StorageUtility.StorageUtility;
using Xunit;

namespace K2Tools.Tests
{
    // StorageUtility: the main window on the StorageUtilSrv objects of K2Server.exe, and the M-Series
    // forms on the NEC controller stand-in, driven through their menus and buttons with every
    // dialog answered by the test. The station is put back as it was after each test.
    [Collection("K2Server")]
    public class StorageUtilityTests : IDisposable
    {
        /// <summary>
        /// Reflection mask for Get and the other lookups, so private instance fields and handlers
        /// such as okBtn_Click are found; static members fall outside it.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Static because xUnit builds a new instance of the class for each test; one station
        /// object is reused for as long as the fixture passed in stays the same.
        /// </summary>
        static StorageUtilSrvStation s_station;
        readonly StorageUtilSrvStation h;
        readonly string saved;

        public StorageUtilityTests(K2ServerFixture k2)
        {
            // The lock on the type object serialises the check-and-create, so two constructors
            // cannot each build a station.
            lock (typeof(StorageUtilityTests))
            {
                // A different fixture instance means a different server, so the cached station is
                // replaced rather than reused.
                if (s_station == null || s_station.K2 != k2)
                    s_station = new StorageUtilSrvStation(k2);
                h = s_station;
            }
            saved = k2.Station + ".saved";
            // cp -a keeps permissions and timestamps, so Dispose can restore the folder exactly as
            // it was before the test.
            Shell("cp -a '" + k2.Station + "' '" + saved + "'");
            // .NET Remoting throws if a second channel named "tcp" is registered, so the client
            // channel is added only once per process.
            if (ChannelServices.GetChannel("tcp") == null)
                ChannelServices.RegisterChannel(new TcpClientChannel(), false);
        }

        public void Dispose()
        {
            // The trailing "/." copies the snapshot's contents into the emptied station rather
            // than nesting the folder; && stops the chain at the first failing step, so the
            // snapshot is deleted only after a successful copy.
            Shell("rm -rf '" + h.Station + "'/* && cp -a '" + saved + "'/. '" + h.Station + "' && rm -rf '" + saved + "'");
        }

        static void Shell(string command)
        {
            // Waiting for exit means the next step sees the finished copy or delete; the exit code
            // is not looked at.
            Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false }).WaitForExit();
        }

        static T Get<T>(object o, string name)
        {
            // A missing field makes GetField return null and GetValue throw; a field of another
            // type fails in the cast.
            return (T)o.GetType().GetField(name, Any).GetValue(o);
        }

        static void Until(Func<bool> done, int seconds)
        {
            // Fails the test at once unless Eventually reports that done became true within the
            // given seconds.
            Assert.True(SanConfigAppTests.Eventually(done, seconds));
        }

        // Runs act while a timer answers the modal dialogs of this thread: message boxes get
        // reply(text) and their texts are returned; the utility's own dialogs go to fill.
        internal static List<string> Answering(Action act, Func<string, DialogResult> reply, Func<Form, DialogResult> fill = null)
        {
            // Texts of the message boxes, in the order they were answered; callers index into it,
            // e.g. said[0].
            List<string> messages = new List<string>();
            // A dialog can still be open on the next 100 ms tick after its DialogResult is set,
            // and this set keeps it from being answered twice.
            HashSet<Form> seen = new HashSet<Form>();
            // The WinForms timer ticks on this thread's message loop, which the modal dialog's own
            // loop keeps pumping while act is blocked inside ShowDialog.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // OpenForms is copied first because closing a dialog removes it from the
                // collection during the loop.
                foreach (Form f in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                {
                    // Skips forms owned by other threads, modeless or hidden forms, and the
                    // progress bar, which closes by itself.
                    if (f.InvokeRequired || !f.Modal || !f.Visible || f is CProgressBarForm || !seen.Add(f))
                        continue;
                    // Message boxes are told apart by their msgbox_text field; every other dialog
                    // goes to fill.
                    FieldInfo text = f.GetType().GetField("msgbox_text", Any);
                    if (text != null)
                        messages.Add((string)text.GetValue(f));
                    // Setting DialogResult on a modal form ends its ShowDialog call with that
                    // value.
                    f.DialogResult = text != null ? reply((string)text.GetValue(f)) : fill(f);
                }
            };
            timer.Start();
            // The timer is disposed even when act throws, so it cannot answer dialogs of a later
            // step.
            try { act(); }
            finally { timer.Dispose(); }
            return messages;
        }

        // Picks a file of the server's microcode folder in COpenFileForm.
        static DialogResult Pick(Form form, string file)
        {
            // The name alone is entered, as a file of the server's folder; okBtn_Click is invoked
            // directly with a null sender, as a button press would.
            Get<TextBox>(form, "selFileBox").Text = file;
            form.GetType().GetMethod("okBtn_Click", Any).Invoke(form, new object[] { null, EventArgs.Empty });
            // OK is returned so Answering does not overwrite a different result that the handler
            // may have set.
            return DialogResult.OK;
        }

        CMainForm Open()
        {
            int port;
            // The port comes from the utility's channel settings, read under the name
            // K2Tools.Tests.
            ChannelSettings.GetStorageUtilityChannelSettings("K2Tools.Tests", out port);
            CMainForm form = new CMainForm("localhost", port, 0, 0, 0, new UserCredentials("root", "secret", ".", false));
            form.Show();
            // Discovery fills the tree asynchronously, so the form is ready only once the root
            // node appears, with up to 30 seconds allowed.
            Until(() => Get<TreeView>(form, "storageTree").Nodes.Count > 0, 30);
            return form;
        }

        static void Click(CMainForm form, params string[] path)
        {
            ToolStripItemCollection items = Get<MenuStrip>(form, "mainMenu").Items;
            ToolStripMenuItem item = null;
            foreach (string text in path)
            {
                // Ampersands mark menu mnemonics, so "&Storage" matches "Storage"; First throws if
                // no item at that level has the text.
                item = System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<ToolStripMenuItem>(items), i => i.Text.Replace("&", "") == text);
                items = item.DropDownItems;
            }
            // Only the last item of the path is clicked; the earlier ones just lead to its
            // drop-down.
            item.PerformClick();
        }

        // The tree node under the given texts (each the start of a node's text).
        static TreeNode Node(CMainForm form, params string[] path)
        {
            // The path starts below the single root node, e.g. "K2-RC2" is a child of Nodes[0].
            TreeNodeCollection nodes = Get<TreeView>(form, "storageTree").Nodes[0].Nodes;
            TreeNode node = null;
            foreach (string text in path)
            {
                // StartsWith lets "LUN1" match a longer label, and the first node in tree order
                // wins.
                node = System.Linq.Enumerable.First(System.Linq.Enumerable.Cast<TreeNode>(nodes), n => n.Text.StartsWith(text));
                nodes = node.Nodes;
            }
            return node;
        }

        static string Row(CMainForm form, string item)
        {
            // The item is matched against the first column and its status is read from the second;
            // null means the row is not there yet, so Until keeps polling.
            foreach (ListViewItem row in Get<ListView>(Get<CProgressForm>(form, "m_progressForm"), "progressList").Items)
                if (row.Text == item)
                    return row.SubItems[1].Text;
            return null;
        }

        [Fact]
        public void StartEndsWithItsMessageAndFailureOnBadArgumentsOrAnUnreachableServer()
        {
            // Three arguments are too few, so Run shows its usage text and returns Failure.
            List<string> said = Answering(() => Assert.Equal((int)StorageConfigurationCode.Failure, CMainForm.Run(new string[] { "localhost", "0", "0" })), m => DialogResult.OK);
            Assert.StartsWith("Usage: StorageUtility.exe <server>", said[0]);

            UserCredentials user = new UserCredentials("root", "secret", ".", false);
            // The .invalid top-level domain is reserved and never resolves, so discovery fails
            // even though the argument count is accepted.
            said = Answering(() => Assert.Equal((int)StorageConfigurationCode.Failure,
                CMainForm.Run(new string[] { "unreachable.invalid", "0", "0", "0", user.User, user.Password, user.Domain })), m => DialogResult.OK);
            Assert.StartsWith("Failed to discover the storage system on unreachable.invalid.", said[0]);
        }

        [Fact]
        public void BindCheckedDisksThenUnbindTheLunAndBindAllTheFreeDisks()
        {
            CMainForm form = Open();
            // Part of the free disks, then, once that LUN is unbound, all of them.
            foreach (string[] disks in new[] { new[] { "Disk3", "Disk4" }, new[] { "Disk3", "Disk4", "Disk5" } })
            {
                foreach (string disk in disks)
                    Node(form, "K2-RC2", "Controller0", "Unbound", disk).Checked = true;
                Click(form, "Storage", "Bind Checked Disks", "RAID 5");
                Until(() => Row(form, "Binding on Controller0") == "Done", 30);
                Until(() => Node(form, "K2-RC2", "Controller0", "Bound").Nodes.Count == 2, 10);
                // Turns the disk names into the numbers the RAID XML stores, e.g. "Disk3 Disk4"
                // becomes "3 4".
                Assert.Equal(string.Join(" ", disks).Replace("Disk", ""), h.Raid("Vendor[@Name='K2-RC2']//Lun[@Num='1']/@Disks"));

                // Selecting LUN1 gives Unbind LUN the LUN to act on.
                Get<TreeView>(form, "storageTree").SelectedNode = Node(form, "K2-RC2", "Controller0", "Bound", "LUN1");
                // The confirmation is answered Yes, and its text must name LUN1.
                Assert.Contains("Unbinding LUN1", Answering(() => Click(form, "Storage", "Unbind LUN"), m => DialogResult.Yes)[0]);
                Until(() => Row(form, "Unbinding on Controller0") == "Done", 30);
                // The Bound node is back to one child, so the next round starts from the same free
                // disks.
                Until(() => Node(form, "K2-RC2", "Controller0", "Bound").Nodes.Count == 1, 10);
                // The free disks stand in one unbound LUN, as the window shows them.
                Assert.Equal("3 4 5", h.Raid("Vendor[@Name='K2-RC2']//Lun[@Bound='0']/@Disks"));
            }
            form.Close();
        }

        [Fact]
        public void LoadControllerMicrocodeAndDiskFirmwareFromTheServersFolder()
        {
            // A small file is placed in the server's microcode folder so the open-file dialog has
            // something to pick.
            File.WriteAllText(Path.Combine(h.Drive, "profile/microcode/RC6.bin"), "microcode");
            CMainForm form = Open();
            TreeView tree = Get<TreeView>(form, "storageTree");
            tree.SelectedNode = Node(form, "K2-RC6", "Controller0");
            // Both loads pick the same file through fill; only the progress row shows whether each
            // one finished.
            Answering(() => Click(form, "Storage", "Load Controller Microcode..."), m => DialogResult.OK, f => Pick(f, "RC6.bin"));
            Until(() => Row(form, "Loading Controller Microcode") == "Done", 30);
            Answering(() => Click(form, "Storage", "Load Disk Firmware to All Disks..."), m => DialogResult.OK, f => Pick(f, "RC6.bin"));
            Until(() => Row(form, "Loading disk firmware on Controller0") == "Done", 30);

            tree.SelectedNode = Node(form, "K2-RC6", "Controller0", "Unbound", "Disk0");
            // Loading to a single disk ends in one message box, whose text is the whole expected
            // list.
            List<string> said = Answering(() => Click(form, "Storage", "Load Disk Firmware to the Selected Disk..."), m => DialogResult.OK, f => Pick(f, "RC6.bin"));
            Assert.Equal(new List<string> { "The disk firmware was loaded to Disk0." }, said);
            // The window discovers the storage again after the load: closed before that ends, its
            // discovery reads (and saves) the RAID stand-in's state while Dispose puts the station back.
            Until(() => Get<ThreadInitStorageSys>(form, "m_initThread").GetXml() != "", 30);
            form.Close();
        }

        [Fact]
        public void DeleteUnreferencedFilesAndMoviesWithTheirReport()
        {
            // Three clips are added under default with different flags; only Orphan is checked by
            // name afterwards.
            AppServerTests.AddClip(h.Station, "default", "Known", true, true, "k.mpg");
            AppServerTests.AddClip(h.Station, "default", "Orphan", false, true, "o.mpg");
            AppServerTests.AddClip(h.Station, "default", "NoFolder", true, false);
            CMainForm form = Open();
            List<string> reports = new List<string>();
            // Report forms are read in the order they open, so reports[0] belongs to files and
            // reports[1] to movies.
            Func<Form, DialogResult> read = f => { reports.Add(((CReportForm)f).GetReportContent()); return DialogResult.OK; };

            // Each job asks exactly one confirmation, answered Yes; its report then goes to read.
            Assert.Equal(new List<string> { "1 unreferenced files were found. Delete them?" },
                Answering(() => Click(form, "File System", "Delete Unreferenced Files..."), m => DialogResult.Yes, read));
            Assert.Equal(new List<string> { "1 unreferenced movies were found. Delete them?" },
                Answering(() => Click(form, "File System", "Delete Unreferenced Movies..."), m => DialogResult.Yes, read));
            Assert.Contains("1 unreferenced files out of", reports[0]);
            Assert.Contains("1 unreferenced movies out of", reports[1]);
            // The second part is not rooted on Unix, so Path.Combine places it under the station
            // folder.
            Assert.False(Directory.Exists(Path.Combine(h.Station, "V:/media/default/Orphan.cmf")));
            form.Close();
        }

        [Fact]
        public void FileSystemJobsGiveTheExitCodeOfWhatChanged()
        {
            CMainForm form = Open();
            // Confirmations get Yes and every other dialog gets OK.
            Answering(() => Click(form, "File System", "Make New File System"), m => DialogResult.Yes, f => DialogResult.OK);
            Assert.Equal(StorageConfigurationCode.FileSysChanged, form.ExitCode);
            form.Close();

            // The station gets new disks, so the restripe that follows has something to add.
            h.AddDisks(5, 4);
            form = Open();
            List<string> reports = new List<string>();
            Answering(() => Click(form, "File System", "Expand by Bandwidth (Restripe)"), m => DialogResult.Yes,
                f => { reports.Add(((CReportForm)f).GetReportContent()); return DialogResult.OK; });
            Assert.Contains("File system 'default' was modified.", reports[0]);
            // The exit code follows the last change the window made, here the restripe.
            Assert.Equal(StorageConfigurationCode.FileRestripedChanged, form.ExitCode);

            // Nothing new to add: the expansion fails and the configuration change is reported.
            Assert.Contains("There are no new disks found.", Answering(() => Click(form, "File System", "Expand by Capacity (New Stripe Group)"), m => DialogResult.Yes)[1]);
            form.Close();
            // A new window is opened so ExitCode is read after this expansion alone.
            form = Open();
            Answering(() => Click(form, "File System", "Expand by Capacity (New Stripe Group)"), m => DialogResult.Yes);
            Assert.Equal(StorageConfigurationCode.FileSysConfigChange, form.ExitCode);
            form.Close();
    }

        // M-Series > Login Information: OK gives the window back (the dialog's Hide left it
        // disabled under Mono) and the next M-Series job logs in with the edited login, which the
        // stand-in refuses for a wrong password.
        [Fact]
        public void MSeriesLoginInformationIsUsedByTheNextJob()
        {
            // A unique temp folder keeps the process's state apart between tests and runs.
            string root = Path.Combine(Path.GetTempPath(), "mseries-" + Guid.NewGuid().ToString("N"));
            Process stub = StorageUtilityMSeriesTests.StartMSeries(root);
            try
            {
                CMainForm form = Open();
                // fill types the login and presses OK itself, then hands back the result that
                // click set.
                Answering(() => Click(form, "M-Series", "Login Information..."), m => DialogResult.OK, f =>
                {
                    Get<TextBox>(f, "usernameBox").Text = "admin";
                    Get<TextBox>(f, "passwordBox").Text = "wrong";
                    Get<TextBox>(f, "ip1TextBox").Text = "127.0.0.1";
                    Get<Button>(f, "okButton").PerformClick();
                    return f.DialogResult;
                });
                // The main window must be enabled again once the login dialog is gone.
                Assert.True(form.Enabled);
                string said = null;
                Answering(() => Click(form, "M-Series", "Collect Logs..."), m => DialogResult.OK, f =>
                {
                    // Waits inside the open dialog until its header reports the failed connection,
                    // then copies the output before closing with Cancel.
                    Until(() => Get<Label>(f, "headerLabel").Text == "Could not connect to the Primary Controller", 30);
                    said = Get<TextBox>(f, "outBox").Text;
                    return DialogResult.Cancel;
                });
                Assert.Contains("Login incorrect", said);
                form.Close();
            }
            finally { StorageUtilityMSeriesTests.Stop(stub, root); }
        }

    // StorageUtility's M-Series forms on the NEC controller stand-in (stubs/Devices/MSeries). A form runs its
    // steps from OnShown, so Show returns when they are done.
    public class StorageUtilityMSeriesTests
    {
        static List<string> Answering(Action act, Func<string, DialogResult> reply)
        {
            // No fill is given, so only message boxes are expected here.
            return StorageUtilityTests.Answering(act, reply);
        }

        // The NEC M-Series stand-in on two loopback addresses, with its state under root.
        internal static Process StartMSeries(string root)
        {
            // The static ports and log folder are set to match the arguments passed to the process
            // below.
            ThreadConnectionToMSeries.TelnetPort = 2323;
            ThreadConnectionToMSeries.FtpPort = 2121;
            ThreadConnectionToMSeries.LogFolder = Path.Combine(root, "downloaded");
            Process stub = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(AppServerTests.Bin, "..", "stubs", "Devices", "MSeries", "mseries.py")
                + "\" --root \"" + root + "\" --telnet-port 2323 --ftp-port 2121 --reboot-seconds 1") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Blocks until the process prints its ready line, so the forms never connect before it
            // listens.
            Assert.Equal("M-Series stand-in ready", stub.StandardOutput.ReadLine());
            return stub;
        }

        internal static void Stop(Process stub, string root)
        {
            // Kill and wait before deleting root, so no open file keeps the recursive delete from
            // finishing.
            stub.Kill();
            stub.WaitForExit();
            Directory.Delete(root, true);
        }

        [Fact]
        public void MSeriesLogsAreCollectedAndAControllerIsDisabled()
        {
            string root = Path.Combine(Path.GetTempPath(), "mseries-" + Guid.NewGuid().ToString("N"));
            Process stub = StartMSeries(root);
            try
            {
                // Two controller addresses, both on loopback.
                CMSeriesLogsForm logsForm = new CMSeriesLogsForm("admin", "admin", "127.0.0.1", "127.0.0.2");
                List<string> said = Answering(() => logsForm.Show(), m => DialogResult.Yes);
                Assert.StartsWith("The logs have been gathered successful.", said[0]);
                // Show runs the steps, so by the time it returns the reading thread must have
                // ended.
                Assert.False(((Thread)typeof(CMSeriesLogsForm).GetField("m_readThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(logsForm)).IsAlive);   // the session ends with the window
                string[] logs = Directory.GetFiles(Path.Combine(root, "downloaded", "127.0.0.1"));
                // Single also checks that exactly one log file came down for the first controller.
                Assert.Contains("controller 0: login admin", File.ReadAllText(Assert.Single(logs)));

                // The final false argument is passed through as given; the confirmation is
                // answered Yes.
                said = Answering(() => new CMSeriesDisableControllerForm("admin", "admin", "127.0.0.1", "127.0.0.2", false).Show(), m => DialogResult.Yes);
                Assert.StartsWith("Controller 2 has been disabled.", said[0]);
                // The disabled marker lands under ctrl1, while the message says Controller 2, so
                // the numbering differs by one.
                Assert.True(File.Exists(Path.Combine(root, "ctrl1", "disabled")));
                Assert.False(File.Exists(Path.Combine(root, "ctrl0", "disabled")));
            }
            finally { Stop(stub, root); }
        }

        // The firmware wizard's steps as Next runs them, with the folder of firmware files set as
        // the folder dialog would.
        class FirmwareWizard : CCommandLineForm
        {
            /// <summary>
            /// No second controller address is given; Run talks to controller 1 only.
            /// </summary>
            public FirmwareWizard() : base("admin", "admin", "127.0.0.1", "") { }

            /// <summary>
            /// Left empty so that Show does not start the steps; Run calls them in order instead.
            /// </summary>
            protected override void OnShown(EventArgs e) { }

            public void Run(string bin, string inf)
            {
                ConnectToController1();
                EnableUploadMode1();
                // The paths are set after upload mode and before the upload, where the wizard's
                // folder dialog would set them.
                m_binFilePath = bin;
                m_infFilePath = inf;
                UploadFirmware1();
                LoadFirmware1();
                WaitForReboot();
                ConnectToController2();
            }
        }

        [Fact]
        public void MSeriesFirmwareIsUploadedAndLoaded()
        {
            string root = Path.Combine(Path.GetTempPath(), "mseries-" + Guid.NewGuid().ToString("N"));
            Process stub = StartMSeries(root);
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "new"));
                File.WriteAllText(Path.Combine(root, "new", "m100.bin"), "image");
                // The version line is what controller 0 should end up reporting, here 1.2.
                File.WriteAllText(Path.Combine(root, "new", "m100.inf"), "Version=1.2\r\nFile=m100.bin\r\n");
                FirmwareWizard wizard = new FirmwareWizard();
                // The wizard is shown first so its steps run against a visible window.
                wizard.Show();
                List<string> said = Answering(() => wizard.Run(Path.Combine(root, "new", "m100.bin"), Path.Combine(root, "new", "m100.inf")), m => DialogResult.Yes);
                Assert.Equal(new List<string> { "Loading the firmware was successful. Do you want to close this Window?" }, said);
                Assert.Equal("1.2\n", File.ReadAllText(Path.Combine(root, "ctrl0", "firmware")));
                // Controller 1 keeps 1.0, which shows that the load reached controller 0 only.
                Assert.Equal("1.0\n", File.ReadAllText(Path.Combine(root, "ctrl1", "firmware")));
            }
            finally { Stop(stub, root); }
        }
    }
}
}
