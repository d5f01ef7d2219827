/*
 * Drives the K2 System Configuration app's tree nodes, wizards and pages against K2Server
 * fixtures, then checks the files the server writes under its station folder, the system's XML and
 * the message texts shown. Each test builds a system with System, which records it so Dispose can
 * release its lock and remove it from K2Config.xml. UI actions run inside Answering, where a timer
 * answers every dialog on the window thread. Programs the app launches are shell scripts written
 * into the tools folder, which Answering makes the working directory. IsolatedMetadataTests uses
 * an instance of the first class as a helper over two fixtures of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANServerInterface;
using IxmeZo.Utility.SANConfig.MxClientInterface;
using IxmeZo.Utility.SANConfig.SANConfigApp;
using Microsoft.Win32;
using Xunit;

namespace K2Tools.Tests
{
    // K2 System Configuration (SANConfigApp): the K2 servers of a system, configured from their tree nodes as
    // the window does against K2Server.exe (server localhost), every dialog answered by the test.
    [Collection("K2Server")]
    public class SanConfigServersTests : IDisposable
    {
        /// <summary>
        /// The app's data folder: it holds K2Config.xml and one saved file for each system, named
        /// after its label.
        /// </summary>
        static readonly string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxmeZo");
        readonly K2ServerFixture k2;
        /// <summary>
        /// An "S" followed by the first 8 hex digits of a new GUID, so each test instance gets its
        /// own label and saved file name.
        /// </summary>
        readonly string name = "S" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Texts of the message boxes and validation report rows that Answering closed, in order.
        /// It is internal so IsolatedMetadataTests can read it.
        /// </summary>
        internal readonly List<string> messages = new List<string>();
        /// <summary>
        /// The answer given to the "Would you like to remove all" prompt. It is No unless a test
        /// sets Yes before removing a device.
        /// </summary>
        DialogResult keep = DialogResult.No;
        /// <summary>
        /// Every system this instance built or connected, kept so Dispose can release the lock each
        /// one holds.
        /// </summary>
        readonly List<SANNode> sans = new List<SANNode>();

        /// <summary>
        /// Registry values are written only when neither "version" nor "Version" is present, so a
        /// value already on the machine is kept. The app is pointed at the fixture's port before
        /// any node is built.
        /// </summary>
        public SanConfigServersTests(K2ServerFixture k2)
        {
            this.k2 = k2;
            MainForm.sanConfigPort = k2.Port;
            // The software a K2 server has installed: the K2 software and the file system.
            foreach (string key in new[] { "Software\\IxmeZo Group", "Software\\ADIC\\CentraVision File System\\1" })
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                    if (k.GetValue("version") == null && k.GetValue("Version") == null)
                        k.SetValue(key.StartsWith("Software\\IxmeZo") ? "version" : "Version", "9.0");
        }

        public void Dispose()
        {
            // A lock the wizard took is renewed by a thread that, once the server is gone, retries
            // in a catch block the test domain's unload can't abort: it is released here.
            foreach (SANNode san in sans)
                if (san.sanDesc.SanLock != null)
                    san.sanDesc.SanLock.Dispose();
            // Runs after the locks are released. xUnit builds one instance per test, so each
            // test's system is removed after that test.
            ForgetSystem(name);
        }

        // Takes the system off the machine's known systems and deletes its saved copy.
        internal static void ForgetSystem(string name)
        {
            // ForgetSystem loads the known-systems list and removes every System element with this
            // label.
            XmlDocument list = new XmlDocument();
            list.Load(Path.Combine(dir, "K2Config.xml"));
            foreach (XmlNode san in list.SelectNodes("/Settings/KnownSystems/System[@Name='" + name + "']"))
                san.ParentNode.RemoveChild(san);
            list.Save(Path.Combine(dir, "K2Config.xml"));
            // The list is saved before the system's own file is deleted. File.Delete does nothing
            // when the file is missing.
            File.Delete(Path.Combine(dir, name + ".xml"));
        }

        /// <summary>
        /// Builds a SAN node from XML: the given type and device elements, this instance's label,
        /// multicast bases 192 and 31820, and a fresh UniqueId. The node is placed in a new tree
        /// view before Initialize runs.
        /// </summary>
        internal SANNode System(string sanType, string devices)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<SAN SANType='" + sanType + "' IsRedundant='False' Label='" + name + "' CustomSANType='' LiveProduction='False' MulticastIPBase='192' MulticastPortBase='31820' UniqueId='" + Guid.NewGuid() + "'>" + devices + "</SAN>");
            SANNode san = new SANNode();
            new SANTreeView().Nodes.Add(san);
            san.Initialize(xml);
            // The credentials the node's calls to the server carry.
            san.sanDesc.UserCredentials = new UserCredentials("admin", "secret", "K2", false);
            // Recorded so Dispose can release any lock taken on this system.
            sans.Add(san);
            return san;
        }

        static DeviceNode Server(SANNode san, string host = "localhost")
        {
            // Every child of the SAN node is cast to DeviceNode. Single throws when no device, or
            // more than one, has the host name.
            return san.Nodes.Cast<DeviceNode>().Single(n => n.Hostname == host);
        }

        internal static T Find<T>(Control parent, string control) where T : Control
        {
            // Searches all descendants and returns the first visible match, or null when there is
            // none. A control counts as visible only if its form is shown, which is why tests call
            // Show on a page before looking up its controls.
            return (T)parent.Controls.Find(control, true).FirstOrDefault(c => c.Visible);
        }

        internal static void Click(Control parent, string button)
        {
            // A missing, hidden or disabled button is skipped without an error, so input callbacks
            // can call Click on any page.
            Button b = Find<Button>(parent, button);
            if (b != null && b.Enabled)
                b.PerformClick();
        }

        XmlElement Element(SANNode san, string path)
        {
            // Returns null when the XPath matches nothing.
            return (XmlElement)san.sanDesc.SANConfigXmlDoc.SelectSingleNode(path);
        }

        string HostFile(string file, string host = "localhost")
        {
            // The folder where K2Server.exe writes for this host. A missing file reads as "", so
            // Contains assertions fail instead of throwing.
            string path = Path.Combine(k2.Station, "K2Server", host, file);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        // Runs act while a timer answers the windows it opens: message boxes (Yes) and validation
        // reports are closed with their texts kept in messages; each wizard page gets input, then
        // Finish or Next (cancelled when still open after a minute).
        internal void Answering(Action act, Action<Form> input = null)
        {
            // busy stops a second modal form from getting input while the input for another form
            // is still running; a nested modal loop would otherwise run posted answers inside it.
            // done turns off answers that were posted after act returned.
            bool busy = false, done = false;
            DateTime end = DateTime.Now.AddMinutes(1);
            Action<Form> answer = f =>
            {
                // Hidden forms and the main window are never answered.
                if (done || !f.Visible || f is MainForm)
                    return;
                // A message box is recognised by its private msgbox_text field, read by
                // reflection.
                FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null)
                {
                    string message = (string)text.GetValue(f);
                    // A box is recorded only while its result is None, so a box answered on an
                    // earlier tick and not yet closed is not counted twice. The result is cleared
                    // before the answer is set, so a value left over from an earlier showing does
                    // not stand.
                    if (f.DialogResult == DialogResult.None) messages.Add(message);
                    f.DialogResult = DialogResult.None;
                    // The remove-all prompt gets keep, the prompt to delete the saved XML gets OK,
                    // and any other box gets Yes.
                    f.DialogResult = message.StartsWith("Would you like to remove all") ? keep
                        : message.StartsWith("This will delete the saved XML") ? DialogResult.OK : DialogResult.Yes;
                }
                else if (f is ValidationReportFrm)
                {
                    // Shown again by the same page: its last result stays set.
                    f.DialogResult = DialogResult.None;
                    // Keeps the second column of every report row.
                    messages.AddRange(Find<ListView>(f, "reportListView").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
                    f.DialogResult = DialogResult.OK;
                }
                else if (f.Modal && !busy)
                {
                    busy = true;
                    try
                    {
                        // A wizard still open after a minute is cancelled, so a page that never
                        // accepts its input ends the test instead of hanging it.
                        if (f is WizardPageHost && DateTime.Now > end) { Click(f, "m_cancelButton"); return; }
                        // Input runs first, then Finish is clicked if it is visible, otherwise
                        // Next. Because Find sees only visible controls, a hidden Finish button
                        // falls back to Next.
                        if (input != null) input(f);
                        if (f is WizardPageHost)
                            Click(f, Find<Button>(f, "m_finishButton") != null ? "m_finishButton" : "m_nextButton");
                    }
                    finally { busy = false; }
                }
            };
            // A thread's timer posts the answers to the window thread, where every modal loop,
            // however nested, runs them.
            System.Threading.Timer timer = new System.Threading.Timer(delegate
            {
                try
                {
                    // A snapshot of the open forms is taken because the collection changes while
                    // forms open and close. The timer fires on a pool thread every 100 ms,
                    // starting after 100 ms. InvalidOperationException, raised when a handle goes
                    // away between the check and BeginInvoke, just skips that tick.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        if (f.IsHandleCreated && !f.IsDisposed)
                            f.BeginInvoke(answer, f);
                }
                catch (InvalidOperationException) { }
            }, null, 100, 100);
            // The programs the app starts are found in the working folder first.
            string before = Environment.CurrentDirectory;
            // CreateDirectory returns the folder, so the tools folder exists before it becomes the
            // working directory.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(k2.Station, "tools")).FullName;
            // act runs on the test thread, which owns the forms it creates, so their modal loops
            // pump the answers posted there.
            try { act(); }
            finally
            {
                // Windows still open when act returns are answered before the timer stops.
                for (int i = 0; i < 50 && Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Modal); i++) { Application.DoEvents(); Thread.Sleep(100); }
                // done is set before the timer is disposed, so answers still queued do nothing.
                done = true;
                timer.Dispose();
                Environment.CurrentDirectory = before;
            }
        }

        // StorageUtility.exe as the app starts it (from the working folder): it records its arguments and
        // exits with the code of what the user changed.
        string StorageUtility(StorageConfigurationCode exitCode, string program = "StorageUtility.exe")
        {
            // Writes a /bin/sh script under the program's name. The script writes all its
            // arguments to tools/args and exits with the enum's integer value.
            string tools = Path.Combine(k2.Station, "tools");
            Directory.CreateDirectory(tools);
            File.WriteAllText(Path.Combine(tools, program), "#!/bin/sh\necho \"$@\" > " + tools + "/args\nexit " + (int)exitCode + "\n");
            // chmod makes the script executable, so this helper needs a Unix host.
            Process.Start("chmod", "+x " + tools + "/" + program).WaitForExit();
            // Any args file from an earlier run is deleted, so the file's existence later proves
            // the app launched the program in this test.
            File.Delete(Path.Combine(tools, "args"));
            return Path.Combine(tools, "args");
        }

        // The file system Storage Utility makes on the server: StorageUtilSrv's CreateFileSystem on the
        // disks the SAN shows.
        void MakeFileSystem()
        {
            // Delegates to a helper built on this fixture.
            new StorageUtilSrvStation(k2).MakeFileSystem();
        }

        static void Check(Form page, string box)
        {
            // Ticks the box only if a visible one exists, so the same input can be applied to
            // every wizard page.
            CheckBox b = Find<CheckBox>(page, box);
            if (b != null) b.Checked = true;
        }

        // A configured server localhost (primary file system server, bridge, database, FTP) and,
        // when given, a second server.
        const string Configured = "<Device DeviceType='K2Server' Hostname='localhost'><Roles><Role RoleType='FileSystemServer'/><Role RoleType='iSCSIBridge'/>" +
            "<Role RoleType='MediaFilesystemServer'/><Role RoleType='MediaFilesystemServerFtpShare' NumFTPClients='0'/></Roles><DeviceConfiguration>" +
            "<SoftwareConfiguration/><NetworkConfiguration/><FileSystemServerConfiguration FSServerPriority='0'/><DatabaseServerConfiguration/><FtpServerConfiguration/></DeviceConfiguration></Device>";

        [Fact]
        public void K2ServerIsConfiguredPageByPage()
        {
            // A bare device element with no roles or configuration, so Configure opens the wizard.
            SANNode san = System("Level2", "<Device DeviceType='K2Server' Hostname='localhost'/>");
            MakeFileSystem();
            // The script exits with FileSysChanged. The returned path is the args file it will
            // write.
            string launched = StorageUtility(StorageConfigurationCode.FileSysChanged);
            // Two ports are written before the wizard reads the host's network settings.
            TwoPorts();
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(k2.Station, "K2Server", "localhost")).FullName, "fchba.txt"), "QLogic QLE2562");
            // On every page, the four role boxes are ticked wherever they appear. launchStorageMgr
            // is clicked until the script has written its args.
            Answering(Server(san).Configure, page =>
            {
                foreach (string box in new[] { "fsmCbx", "bridgeCbx", "dbCbx", "ftpCbx" }) Check(page, box);
                if (!File.Exists(launched)) Click(page, "launchStorageMgr");
            });
            // The app passes the host name followed by "0 0 0" to Storage Utility.
            Assert.StartsWith("localhost 0 0 0 ", File.ReadAllText(launched));
            Assert.Contains("FileSystem=True", HostFile("roles.txt"));
            Assert.Contains("Database=True", HostFile("roles.txt"));
            Assert.Contains("iqn.2004-11.com.ixmezogroup:agvtarget", HostFile("bridgetarget.txt"));
            // Recorded from the message box shown after the reboot at the end of the wizard.
            Assert.Contains("Reboot initiated successfully.", messages);
            Assert.NotNull(Element(san, "//Device[@Hostname='localhost']/DeviceConfiguration/FtpServerConfiguration"));
            // The system file written to the host carries the system's UniqueId.
            Assert.Contains("UniqueId", HostFile("san.xml"));

            // The configured server's page shows its file system servers, as the wizard wrote them.
            using (Form page = Server(san).Nodes.Cast<ConfigPageNode>().Single(n => n.Text == "File System Server").GetConfigurationPage())
            {
                page.Show();
                Assert.Equal("127.0.0.1", Find<TextBox>(page, "fsServer1").Text);
                Assert.Equal("Configured correctly", Find<Label>(page, "configState").Text);
            }

            // In a redundant system a file system server without the metadata role has no switch
            // address to give (its box is hidden): the roles page lets it on.
            SANNode redundant = System("Level2", "<Device DeviceType='K2Server' Hostname='localhost'/>");
            // Redundancy is switched on after Initialize, on the second system built by this test.
            redundant.sanDesc.Redundant = true;
            string after = null;
            // The first page without fsmCbx records its title and cancels, so after holds the
            // title of the page following the roles page.
            Answering(Server(redundant).Configure, page =>
            {
                if (Find<CheckBox>(page, "fsmCbx") != null) Check(page, "fsmCbx");
                else { after = page.Text; Click(page, "m_cancelButton"); }
            });
            // The switch-address message must not appear, even though the metadata role was not
            // chosen.
            Assert.DoesNotContain("You must enter the address of the ethernet switch.", messages);
            Assert.StartsWith("Software Configuration", after);

            // The bridge page of a server that can't be reached keeps its stored iSCSI port on Close.
            SANNode unreached = System("Level2", Configured.Replace("localhost", "bridge.invalid").Replace("<DatabaseServerConfiguration/>",
                "<iSCSIBridgeConfiguration IsPrimary='True'><iSCSIHBA MACAddress='00:11:22:33:44:01' IPAddress='10.1.1.5' SubnetMask='255.255.255.0' LogicalId='0' BandwidthSubscribed='120'/></iSCSIBridgeConfiguration>"));
            // A .invalid host name never resolves, so the bridge page cannot reach its server. The
            // bridge HBA uses the same MAC as eth1 in TwoPorts.
            using (Form page = Server(unreached, "bridge.invalid").Nodes.Cast<ConfigPageNode>().Single(n => n.Text == "iSCSI Bridge").GetConfigurationPage())
            {
                page.Show();
                page.Close();
                // Close leaves a message that would end the next modal loop at once: it is taken here.
                Application.DoEvents();
            }
            // The stored HBA is still in the system XML after Close.
            Assert.NotNull(Element(unreached, "//iSCSIHBA[@MACAddress='00:11:22:33:44:01']"));
        }

        [Fact]
        public void ReconfigureDropsTheSavedSettingsAndStartsTheWizardAgain()
        {
            SANNode san = System("Level2", Configured);
            DeviceNode server = Server(san);
            Form wizard = null;
            // The first form shown is stored and cancelled straight away.
            Answering(() => Run(server, "Reconfigure"), page => { wizard = page; Click(page, "m_cancelButton"); });
            Assert.IsType<WizardPageHost>(wizard);
            // Reconfigure removed the device's configuration element and its child page nodes
            // before the wizard opened.
            Assert.Null(Element(san, "//Device[@Hostname='localhost']/DeviceConfiguration"));
            Assert.Empty(server.Nodes);
        }

        [Fact]
        public void RetrieveConfigurationTakesTheSystemFromTheServerAndItsLock()
        {
            // Stores a system with the configured server on the K2 server, ready to be retrieved.
            k2.Get<ISANServer>("SANServer").SaveSANConfigurationFile("<SAN SANType='Level2' IsRedundant='False' Label='" + name + "' CustomSANType='' UniqueId='" + Guid.NewGuid() + "'>" + Configured + "</SAN>");
            SANTreeView tree = new SANTreeView();
            // Sets the tree's private credentials field by reflection, so ConnectSAN does not ask
            // for them.
            typeof(SANTreeView).GetField("userCredentials", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tree, new UserCredentials("admin", "secret", "K2", false));
            Answering(tree.ConnectSAN, dlg =>
            {
                // The connect dialog is given the host and closed with OK.
                Find<TextBox>(dlg, "serverTextBox").Text = "localhost";
                dlg.DialogResult = DialogResult.OK;
            });
            SANNode san = tree.Nodes.Cast<SANNode>().Single(n => n.Text == name);
            // Added so Dispose releases the lock this connect took.
            sans.Add(san);
            Assert.Equal("localhost", Server(san).Hostname);
            // The lock file written on the host contains a "|" separator.
            Assert.Contains("|", HostFile("gateway.lock"));
            Assert.True(File.Exists(Path.Combine(dir, name + ".xml")));
        }

        [Fact]
        public void SaveGoesToThePrimaryOrTheBackupWhenThePrimaryFails()
        {
            // localhost gets priority 1, while the second device, primary.invalid, keeps priority
            // 0 and cannot be reached, so the save falls to localhost.
            SANNode san = System("Level2", Configured.Replace("FSServerPriority='0'", "FSServerPriority='1'") +
                Configured.Replace("localhost", "primary.invalid"));
            san.sanDesc.SaveSanConfig(false);
            // localhost's san.xml lists the unreachable device too, so it received the whole
            // system.
            Assert.Contains("primary.invalid", HostFile("san.xml"));
        }

        [Fact]
        public void ServerIsShutDownRebootedAndRemovedWithItsSettings()
        {
            SANNode san = System("Level2", Configured);
            // A priority is set on the server so the check after removal shows it was cleared.
            k2.Get<IFileSystemServer>("FileSystemServer").SetFileSystemServerPriority(0);
            Answering(() => { Run(Server(san), "Shutdown"); Run(Server(san), "Reboot"); });
            Assert.Contains("Shutdown initiated successfully.", messages);
            // The host's power log gets one line for each command, shutdown and then reboot.
            Assert.Contains(" Shutdown\n", HostFile("power.txt"));
            Assert.Contains(" Reboot\n", HostFile("power.txt"));

            // Answers the remove-all prompt with Yes, so the server's settings are removed with
            // it.
            keep = DialogResult.Yes;
            Answering(Server(san).RemoveDevice);
            Assert.Null(Element(san, "/SAN/Device"));
            int priority;
            // Returns false once removal has cleared the server's priority.
            Assert.False(k2.Get<IFileSystemServer>("FileSystemServer").GetFileSystemServerPriority(out priority));
        }

        // The server's control port and a second port (its iSCSI port on a bridge).
        void TwoPorts()
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(k2.Station, "K2Server", "localhost")).FullName, "network.xml"), "<NetworkConfiguration>" +
                "<NetworkAdapter Label='eth0' MACAddress='00:11:22:33:44:00' IPAddress='127.0.0.1' SubnetMask='255.0.0.0' DHCPEnabled='False'/>" +
                "<NetworkAdapter Label='eth1' MACAddress='00:11:22:33:44:01' IPAddress='10.1.1.5' SubnetMask='255.255.255.0' DHCPEnabled='False'/></NetworkConfiguration>");
        }

        static void Run(SANTreeNodeBase node, string command)
        {
            // Invokes every command whose display name matches. An unknown name does nothing and
            // raises no error.
            foreach (SANTreeNodeCommand c in node.Commands)
                if (c.DisplayName == command)
                    c.Method();
        }

        [Fact]
        public void NetworkPageOfAConfiguredServerModifiesASecondPort()
        {
            // The two ports are written before the page is built, so it lists both.
            TwoPorts();
            SANNode san = System("Level2", Configured);
            ConfigPageNode network = Server(san).Nodes.Cast<ConfigPageNode>().Single(n => n.Text == "Network");
            using (Form page = network.GetConfigurationPage())
            {
                page.Show();
                // Row 1 is the second port, eth1.
                Find<ListView>(page, "portList").Items[1].Selected = true;
                Answering(() => Click(page, "modifyBtn"), dlg =>
                {
                    // Only the ModifyIP dialog gets the new address; other dialogs are left to
                    // Answering's defaults.
                    if (!(dlg is ModifyIP)) return;
                    Find<TextBox>(dlg, "ipTextBox").Text = "10.1.1.9";
                    dlg.DialogResult = DialogResult.OK;
                });
            }
            Assert.Contains("IPAddress=\"10.1.1.9\"", HostFile("network.xml"));
        }

        [Fact]
        public void StorageUtilityStartsOnThePrimaryAndARestripeIsDistributed()
        {
            // The database configuration is replaced by a primary bridge configuration.
            SANNode san = System("Level2", Configured.Replace("<DatabaseServerConfiguration/>", "<iSCSIBridgeConfiguration IsPrimary='True'/>"));
            MakeFileSystem();
            k2.Get<IPurge>("Bridge").Purge();
            string launched = StorageUtility(StorageConfigurationCode.FileRestripedChanged);
            // The run finishes in the background, so the wait happens inside act while the timer
            // keeps closing boxes. The test passes only once the expansion-reboot message has been
            // recorded.
            Answering(() => { Run(san, "Storage Utility"); Assert.True(SanConfigAppTests.Eventually(() => messages.Contains("Reboot localhost to complete your storage expansion"), 20)); });
            Assert.StartsWith("localhost 0 0 0 ", File.ReadAllText(launched));
            // The bridge exposes the drives of the file system Storage Utility made.
            ArrayList exposed = new ArrayList(), unexposed = new ArrayList();
            k2.Get<IBridge>("Bridge").EnumerateiSCSIMediaDrives(ref exposed, ref unexposed);
            // K2Disk3 is among the drives the bridge now exposes.
            Assert.Contains("K2Disk3", exposed.Cast<string>());
            Assert.Contains("RestripeTool=True", HostFile("ftp.txt"));
        }

        [Fact]
        public void ServerControlPanelStartsWithTheDatabaseServers()
        {
            SANNode san = System("Level2", Configured);
            // The script is written as FSMDisplay.exe, and its args file shows the launch.
            string launched = StorageUtility(StorageConfigurationCode.NoChange, "FSMDisplay.exe");
            Answering(() => { Run(san, "Server Control Panel"); Assert.True(SanConfigAppTests.Eventually(() => File.Exists(launched), 20)); });
            Assert.StartsWith("localhost ", File.ReadAllText(launched));
        }

        [Fact]
        public void MulticastBaseIsAppliedToTheSummitsOfAProductionSystem()
        {
            // A Production system with one SummitClient device.
            SANNode san = System("Production", "<Device DeviceType='SummitClient' Hostname='localhost'/>");
            k2.Get<IWriteFilter>("WriteFilterMgr").Disable();
            // The server starts at 192 and 31820, the bases in the system XML.
            k2.Get<IMxConfiguration>("MxServer").SetProxyConfiguration(192, 31820);
            using (Form page = san.GetConfigurationPage())
            {
                page.Show();
                Find<NumericUpDown>(page, "ipBaseBox").Value = 201;
                Find<NumericUpDown>(page, "portBaseBox").Value = 31823;
                // New bases, 201 and 31823, are applied with baseButton; its confirmation box is
                // answered Yes.
                Answering(() => Click(page, "baseButton"));
            }
            uint ipBase = 0, portBase = 0;
            k2.Get<IMxConfiguration>("MxServer").GetProxyConfiguration(ref ipBase, ref portBase);
            // The new bases reached the server, the system XML and the device's reboot log.
            Assert.Equal(new uint[] { 201, 31823 }, new[] { ipBase, portBase });
            Assert.Equal("201", Element(san, "/SAN").GetAttribute("MulticastIPBase"));
            Assert.Contains(" Reboot\n", HostFile("power.txt"));
        }

        [Fact]
        public void StratusServerIsConfiguredWithItsRoles()
        {
            // A B1 system with a StratusServer device; no role boxes are ticked.
            SANNode san = System("B1", "<Device DeviceType='StratusServer' Hostname='localhost'/>");
            MakeFileSystem();
            string launched = StorageUtility(StorageConfigurationCode.NoChange);
            // The only input clicks launchStorageMgr until the script has run.
            Answering(Server(san).Configure, page =>
            {
                if (!File.Exists(launched)) Click(page, "launchStorageMgr");
            });
            // FileSystem and HTTP roles are written even though no role box was ticked.
            Assert.Contains("FileSystem=True", HostFile("roles.txt"));
            Assert.Contains("HTTP=True", HostFile("roles.txt"));
            Assert.Contains("Reboot initiated successfully.", messages);
        }
    }

    // SANConfigApp's File System Server page of an isolated-metadata system, whose file system spans two K2
    // machines: the bridge (127.0.0.2) holds the media LUNs, the primary (127.0.0.1) two LUNs of its
    // own for the metadata and journal stripes. Each is a K2Server.exe of its own, so this class stays
    // out of the "K2Server" collection, whose server listens on every address.
    public class IsolatedMetadataTests : IDisposable
    {
        /// <summary>
        /// The bridge fixture listens on 127.0.0.2. primary is assigned in the constructor because
        /// a field initializer cannot read bridge.Station.
        /// </summary>
        readonly K2ServerFixture bridge = new K2ServerFixture("127.0.0.2", null), primary;
        readonly SanConfigServersTests app;

        public IsolatedMetadataTests()
        {
            primary = new K2ServerFixture("127.0.0.1", bridge.Station);
            // A helper over the primary fixture, whose constructor points the app at the primary's
            // port.
            app = new SanConfigServersTests(primary);
            // The bridge has the four LUNs the cvlabel stand-in starts with, the primary two.
            Directory.CreateDirectory(Path.Combine(primary.Station, "SNFS"));
            // Three drives: a system drive, then two 262144-sector drives labelled MD0001 and
            // MD0002 whose last column is "-".
            File.WriteAllText(Path.Combine(primary.Station, "SNFS", "disks"), "PhysicalDrive0 156301488 512 SYS0 Windows\nPhysicalDrive1 262144 512 MD0001 -\nPhysicalDrive2 262144 512 MD0002 -\n");
        }

        public void Dispose()
        {
            // The helper is disposed first to release its lock and remove the system, then the
            // fixtures in reverse order of creation.
            app.Dispose();
            primary.Dispose();
            bridge.Dispose();
        }

        [Fact]
        public void MakeFileSystemPutsTheStripesOnThePrimarysLunsAndTheMediaOnTheBridgesLabelledLuns()
        {
            SANNode san = app.System("IsolatedMetadataSan",
                "<Device DeviceType='K2Server' Hostname='127.0.0.2'><Roles><Role RoleType='iSCSIBridge'/></Roles><DeviceConfiguration><iSCSIBridgeConfiguration IsPrimary='True'/></DeviceConfiguration></Device>" +
                "<Device DeviceType='K2Server' Hostname='127.0.0.1'><Roles><Role RoleType='FileSystemServer'/></Roles><DeviceConfiguration>" +
                "<IsolatedMetadataFileSystemServerConfiguration FSServerPriority='0' RTIOS='0' WindowsSecurity='False'/></DeviceConfiguration></Device>");
            // The File System Server page belongs to the primary, 127.0.0.1.
            DeviceNode server = san.Nodes.Cast<DeviceNode>().Single(n => n.Hostname == "127.0.0.1");
            using (Form page = server.Nodes.Cast<ConfigPageNode>().Single(n => n.Text == "File System Server").GetConfigurationPage())
            {
                page.Show();
                // The first attempt runs before the bridge's LUNs are labelled, so it fails.
                app.Answering(() => SanConfigServersTests.Click(page, "makeFSBtn"));
                // The media LUNs labelled on the bridge, as its file system will name them.
                File.WriteAllText(Path.Combine(bridge.Station, "labels"), string.Concat(Enumerable.Range(0, 4).Select(n => "K2Disk" + n + "\tPhysicalDrive" + (n + 1) + "\t1048576\n")));
                // cvlabel runs from the bridge's file system folder, with the bridge's station as
                // its working folder and as K2_STATION, and the test waits for it to exit.
                ProcessStartInfo cvlabel = new ProcessStartInfo(Path.Combine(bridge.Cvfs, "bin", "cvlabel"), "-f -G -r labels") { UseShellExecute = false, WorkingDirectory = bridge.Station };
                cvlabel.EnvironmentVariables["K2_STATION"] = bridge.Station;
                Process.Start(cvlabel).WaitForExit();
                // The second attempt runs after labelling and succeeds.
                app.Answering(() => SanConfigServersTests.Click(page, "makeFSBtn"));
            }
            // Confirmation prompts are dropped and trailing whitespace trimmed, leaving the
            // failure text and then the success text.
            Assert.Equal(new[] { "Failed to make the new file system.\r\nDisk K2Disk0 has no volume label.", "Succeeded to make the new file system." },
                app.messages.Where(m => !m.StartsWith("Are you sure")).Select(m => m.TrimEnd()));
            // "\r" is removed so the patterns, written with "\n", match either line ending.
            string cfg = File.ReadAllText(Path.Combine(primary.Cvfs, "config", "default.cfg")).Replace("\r", "");
            // "[^\[]*" keeps each match inside one section. The metadata stripe is on the
            // primary's first LUN, now K2Disk4.
            Assert.Matches(@"\[StripeGroup MetaStripe\][^\[]*\nNode K2Disk4 0\n", cfg);
            Assert.Matches(@"\[StripeGroup JournalStripe\][^\[]*\nNode K2Disk5 0\n", cfg);
            // The media stripe holds the bridge's four disks in order, numbered 0 to 3.
            Assert.Matches(@"\[StripeGroup VStripe\][^\[]*\nNode K2Disk0 0\nNode K2Disk1 1\nNode K2Disk2 2\nNode K2Disk3 3\n", cfg);
            // The primary's two LUNs get the names after the bridge's four: MD0001 becomes K2Disk4
            // and MD0002 becomes K2Disk5.
            Assert.Contains("MD0001 K2Disk4\nPhysicalDrive2 262144 512 MD0002 K2Disk5\n", File.ReadAllText(Path.Combine(primary.Station, "SNFS", "disks")));
            // The file system's disk list names all six disks in order.
            Assert.Equal("K2Disk0 K2Disk1 K2Disk2 K2Disk3 K2Disk4 K2Disk5", File.ReadAllText(Path.Combine(primary.Cvfs, "data", "default", "disks")).Trim().Replace("\n", " "));
        }
    }
}
