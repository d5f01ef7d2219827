/*
 * Drives the configuration program's system tree in process, as its main window would, to create,
 * import, rename, remove, save and report on systems, and also starts the program in separate
 * processes. Tests write systems under a per-test name prefix into the shared known-systems file
 * and its per-system XML files. Dispose removes every list entry whose name starts with that
 * prefix, along with their files. Dialogs opened during a call are closed by Answering, whose
 * timer ticks inside the modal loops the call starts. Tests that touch the data store start it
 * with StartDataStore and use Eventually to wait for its asynchronous copies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Atlas.SoftwareConfiguration.ServiceAccess;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANConfigApp;
using IxmeZo.Utility.ServerUtil;
using Xunit;

namespace K2Tools.Tests
{
    // K2 System Configuration (SANConfigApp): the K2-system jobs, driven through the tree and its nodes as the
    // window does, every dialog answered by the test. The known-systems list is the machine's
    // K2Config.xml; each test uses systems of its own names and removes them.
    [Collection("K2Config.xml")]
    public class SanConfigAppTests : IDisposable
    {
        /// <summary>
        /// Shared application-data folder holding the known-systems file and one name.xml per
        /// system; tests read and write it directly.
        /// </summary>
        static readonly string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxmeZo");
        static readonly string knownSystems = Path.Combine(dir, "K2Config.xml");
        /// <summary>
        /// Parent of the folder holding this test assembly; the program's executable, its report
        /// stylesheet and the stubs folder are found from it.
        /// </summary>
        static readonly string bin = Path.GetDirectoryName(Path.GetDirectoryName(typeof(SanConfigAppTests).Assembly.Location));
        /// <summary>
        /// Per-test prefix: "T" plus the first 8 hex digits of a GUID, for example T3f9a0c12, so
        /// Dispose can find every system this test made, including derived names such as the prefix
        /// plus "b".
        /// </summary>
        readonly string name = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Fresh temporary folder handed to the data store process as its storage.
        /// </summary>
        readonly string store = Path.Combine(Path.GetTempPath(), "k2store" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Texts of every message box answered, plus exception messages the wizard test catches;
        /// assertions count and search it.
        /// </summary>
        readonly List<string> messages = new List<string>();
        /// <summary>
        /// Set only by StartDataStore; Dispose kills it when present.
        /// </summary>
        Process dataStore;

        /// <summary>
        /// Makes sure the known-systems file exists before WriteSystem, KnownSystem or Dispose
        /// loads it; the channel values read out are discarded.
        /// </summary>
        public SanConfigAppTests()
        {
            int http, tcp, timeout;
            // MainForm_Load makes K2Config.xml this way when it is missing.
            ChannelSettings.GetSANConfigChannelSettings("IxmeZo K2 Config", out http, out tcp, out timeout);
        }

        public void Dispose()
        {
            // Waiting for exit makes sure the process has ended before the cleanup goes on.
            if (dataStore != null) { dataStore.Kill(); dataStore.WaitForExit(); }
            XmlDocument list = new XmlDocument();
            list.Load(knownSystems);
            // Matching by prefix also removes renamed and apostrophe-named systems; the prefix
            // itself never contains a quote, so splicing it into the single-quoted XPath literal
            // keeps the expression valid.
            foreach (XmlNode san in list.SelectNodes("/Settings/KnownSystems/System[starts-with(@Name,'" + name + "')]"))
            {
                // Each system's XML file is named from its Name attribute; File.Delete does
                // nothing when the file is absent.
                File.Delete(Path.Combine(dir, ((XmlElement)san).GetAttribute("Name") + ".xml"));
                san.ParentNode.RemoveChild(san);
            }
            list.Save(knownSystems);
            // Also removes a system file written under the bare prefix when no list entry matched
            // it.
            File.Delete(Path.Combine(dir, name + ".xml"));
        }

        // Runs act while a timer answers each modal window: message boxes get reply and their
        // texts are kept in messages; other windows are filled and closed by answer.
        void Answering(Action act, Func<Form, DialogResult> answer, DialogResult reply = DialogResult.Yes)
        {
            // Each modal form is answered once; without this, later ticks would set DialogResult
            // again while the form closes.
            HashSet<Form> seen = new HashSet<Form>();
            // A Windows Forms timer ticks on the UI thread and keeps ticking inside the modal loop
            // that act opens, which is how dialogs get answered while act is blocked in
            // ShowDialog.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // Copied to a list because answering a form closes it and changes
                // Application.OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!f.Modal || !f.Visible || !seen.Add(f))
                        continue;
                    // A form type with a private instance field msgbox_text is treated as a
                    // message box, and its text is read from that field.
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        messages.Add((string)text.GetValue(f));
                        f.DialogResult = reply;
                    }
                    else
                    {
                        // Setting DialogResult on a modal form closes it with that result; answer
                        // may return None to keep the form open, and must be non-null whenever act
                        // opens anything other than a message box.
                        f.DialogResult = answer(f);
                    }
                }
            };
            timer.Start();
            // Disposing in finally stops the timer even when act throws, so it cannot answer the
            // dialogs of a later test.
            try { act(); }
            finally { timer.Dispose(); }
        }

        static T Find<T>(Control parent, string control) where T : Control
        {
            // Searches all descendants by name and takes the first that is visible or not a
            // button, so a hidden button of the same name is passed over; First throws when
            // nothing matches.
            return (T)parent.Controls.Find(control, true).First(c => c.Visible || !(c is Button));
        }

        static void Click(Control parent, string button)
        {
            // PerformClick raises the button's click handlers as a user click would.
            Find<Button>(parent, button).PerformClick();
        }

        // A tree as MainForm holds it, logged on as the login dialog asks.
        SANTreeView LoggedOnTree()
        {
            // Initialize shows the login dialog modally, so it runs inside Answering; the answer
            // fills user and password, clicks OK and returns the result the click set, keeping it
            // rather than overriding it.
            SANTreeView tree = new SANTreeView();
            Answering(() => tree.Initialize(new MainForm()), dlg =>
            {
                Find<TextBox>(dlg, "inUsername").Text = "K2\\admin";
                Find<TextBox>(dlg, "inPassword").Text = "secret";
                Click(dlg, "buttonOK");
                return dlg.DialogResult;
            });
            return tree;
        }

        string WriteSystem(string sanName, string sanType, string devices)
        {
            // The same id goes into the system file and the list entry, linking them; the caller
            // gets it back to compare after a rename or in logged events.
            string id = Guid.NewGuid().ToString();
            // sanName is spliced raw into the XML, and devices is placed as the SAN element's
            // children.
            File.WriteAllText(Path.Combine(dir, sanName + ".xml"), "<SAN SANType=\"" + sanType + "\" IsRedundant=\"False\" Label=\"" + sanName +
                "\" CustomSANType=\"\" UniqueId=\"" + id + "\">" + devices + "</SAN>");
            XmlDocument list = new XmlDocument();
            list.Load(knownSystems);
            XmlElement san = list.CreateElement("System");
            san.SetAttribute("Name", sanName);
            san.SetAttribute("UniqueId", id);
            // Expects the KnownSystems element to be present already; the constructor's settings
            // call is what creates the file.
            list.SelectSingleNode("/Settings/KnownSystems").AppendChild(san);
            list.Save(knownSystems);
            return id;
        }

        static SANNode Node(SANTreeView tree, string sanName)
        {
            // Single throws when no top-level node, or more than one, has that text.
            return tree.Nodes.Cast<SANNode>().Single(n => n.Text == sanName);
        }

        static XmlElement KnownSystem(string sanName)
        {
            XmlDocument list = new XmlDocument();
            list.Load(knownSystems);
            // Double quotes delimit the name in the XPath so names containing an apostrophe still
            // match; the result is null when no entry has that name.
            return list.SelectSingleNode("/Settings/KnownSystems/System[@Name=\"" + sanName + "\"]") as XmlElement;
        }

        void StartDataStore()
        {
            // The folder is created before the services host is saved as loopback, so the program
            // reaches the data store started locally.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Media", "STRATUS"));
            new NetworkConfigurationSettingsDlg().SaveServicesHost("127.0.0.1");
            // The store process serves the per-test folder; Dispose kills it.
            dataStore = AtlasTests.StartDataStore(store);
        }

        // Pumps the window messages until condition holds or the seconds are up.
        internal static bool Eventually(Func<bool> condition, int seconds = 30)
        {
            // Checks up to ten times per second: the default 30 seconds is 300 rounds of 100 ms,
            // each pumping pending window messages first so UI-thread work can finish.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            // The condition is evaluated once more, so a success during the last sleep still
            // counts.
            return condition();
        }

        [Fact]
        public void StartUpAsksTheLoginShowsKnownSystemsAndRunsOnce()
        {
            // A server with a bracketed hostname and an MX client; the tree must build one node
            // per device in file order, server first.
            WriteSystem(name, "Production", "<Device DeviceType=\"K2Server\" Hostname=\"[K2 Server1]\"/><Device DeviceType=\"MXiSCSIClient\" Hostname=\"mx1\"/>");
            SANTreeView tree = LoggedOnTree();
            SANNode san = Node(tree, name);
            Assert.Equal(new[] { typeof(SANServer), typeof(MX) }, san.Nodes.Cast<DeviceNode>().Select(n => n.Tag.GetType()));

            // A second copy of the program quits at once while the first waits at its login.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "SANConfigApp.exe") + "\"") { UseShellExecute = false };
            // mono runs the executable without the shell, so the process id is the program's own
            // and matches its lock entry.
            using (Process first = Process.Start(start))
            {
                // Both finally blocks kill a copy that is still running, whatever the assertions
                // did.
                try
                {
                    // The first copy's single-instance lock, a POSIX lock listed under its process id.
                    Assert.True(Eventually(() => File.ReadAllText("/proc/locks").Contains(" " + first.Id + " ")));
                    // The second copy starts only once the first holds its lock.
                    using (Process second = Process.Start(start))
                    {
                        try
                        {
                            // Waits up to 20 seconds for the second copy to end, while the first
                            // must still be running.
                            Assert.True(second.WaitForExit(20000));
                            Assert.False(first.HasExited);
                        }
                        finally { if (!second.HasExited) second.Kill(); }
                    }
                }
                finally { if (!first.HasExited) first.Kill(); }
            }
        }

        // Every system and page keeps a trap generator whose event log watches its file. At exit
        // Mono finalises all objects in no set order: a log finalised after its watcher ended the
        // program, after File > Exit and its saves, with a crash report and exit code 255.
        [Fact]
        public void TrapLogsLetTheProgramExitCleanly()
        {
            // The Mono C# evaluator loads the executable as a reference, creates ten trap logs and
            // exits, so their finalisers run at process exit.
            ProcessStartInfo start = new ProcessStartInfo("csharp", "-r:\"" + Path.Combine(bin, "SANConfigApp.exe") + "\" -e " +
                "'for (int i = 0; i < 10; i++) new IxmeZo.Utility.SANConfig.SANConfigApp.TrapGenerator().CreateLog(\"IxmeZo K2 Config\");'")
                { UseShellExecute = false, RedirectStandardError = true };
            using (Process program = Process.Start(start))
            {
                // Standard error is read to its end before waiting, so a full pipe cannot block
                // the child; any FATAL line or a non-zero exit code fails the test.
                Assert.DoesNotContain("FATAL", program.StandardError.ReadToEnd());
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
            }
        }

        [Fact]
        public void NewK2SystemWizardCreatesTheSystemAndRefusesAKnownName()
        {
            // An apostrophe in the name, as in "Bob's K2", is taken like any other character.
            string name = this.name + "'s K2";
            SANTreeView tree = LoggedOnTree();
            // The pages are driven from a posted call, so that the message boxes they open are
            // answered by the timer.
            Func<Form, DialogResult> wizard = host =>
            {
                // Runs for each new wizard host: fills the name and picks the type constant, then
                // posts the rest and returns None so the host stays open.
                Find<TextBox>(host, "sanName").Text = name;
                Find<ComboBox>(host, "typeCombo").SelectedItem = CreateSANPg1.TYPE8;
                host.BeginInvoke(new Action(() =>
                {
                    // A failure of Next is recorded as a message instead of escaping from the
                    // posted call.
                    try { Click(host, "m_nextButton"); }
                    catch (Exception e) { messages.Add(e.Message); }
                    // Any message, such as a refused duplicate name, cancels the wizard, and the
                    // test then checks the message.
                    if (messages.Count > 0)
                    {
                        Click(host, "m_cancelButton");
                        return;
                    }
                    ListView types = Find<ListView>(host, "typeslistView");
                    // The first two entries of the device type list are added one at a time; the
                    // assertions show them to be a server and an Ethernet switch.
                    types.Items[0].Selected = true;
                    Click(host, "selectDevice");
                    types.Items[1].Selected = true;
                    Click(host, "selectDevice");
                    Click(host, "m_nextButton");
                    Click(host, "m_finishButton");
                }));
                return DialogResult.None;
            };
            // CreateSAN runs the wizard modally, so it is started inside Answering.
            Answering(tree.CreateSAN, wizard);
            Assert.Empty(messages);
            // Device types in document order: the server first, then the switch, as selected.
            Assert.Equal(new[] { "K2Server", "EthernetSwitch" }, Node(tree, name).sanDesc.SANConfigXmlDoc.SelectNodes("/SAN/Device/@DeviceType").Cast<XmlNode>().Select(a => a.Value));
            XmlDocument saved = new XmlDocument();
            saved.Load(Path.Combine(dir, name + ".xml"));
            // The type constant chosen on the first page is stored as Nearline in the saved file.
            Assert.Equal("Nearline", saved.DocumentElement.GetAttribute("SANType"));
            Assert.NotNull(KnownSystem(name));

            // A second run with the same name must stop at Next with an "already exists" message
            // and leave one node of that name.
            Answering(tree.CreateSAN, wizard);
            Assert.Contains(messages, m => m.Contains("already exists"));
            Assert.Single(tree.Nodes.Cast<SANNode>(), n => n.Text == name);
        }

        [Fact]
        public void ImportSiteConfigMakesSystemsAndDevices()
        {
            string scsd = Path.Combine(Path.GetTempPath(), name + ".scsd");
            // A site description with one site named after the test, one server device carrying a
            // bridge role container and one client device; each element carries its own namespace.
            File.WriteAllText(scsd, @"<SystemDescription xmlns='urn:ProductFrame.IxmeZo.com:SystemDescription-1.0'><Sites><Site>
  <Name xmlns='urn:ProductFrame.IxmeZo.com:Site-1.0'>" + name + @"</Name><Guid xmlns='urn:ProductFrame.IxmeZo.com:Site-1.0'>" + Guid.NewGuid() + @"</Guid>
  <Groups xmlns='urn:ProductFrame.IxmeZo.com:Site-1.0'><Group><Devices><Device xmlns='urn:ProductFrame.IxmeZo.com:Group-1.0'>
    <Hostname xmlns='urn:ProductFrame.IxmeZo.com:Device-1.0'>server1</Hostname><DeviceType xmlns='urn:ProductFrame.IxmeZo.com:Device-1.0' Id='K2Server'/>
    <RoleContainers xmlns='urn:ProductFrame.IxmeZo.com:Device-1.0'><RoleContainer><TypeReference xmlns='urn:ProductFrame.IxmeZo.com:PluginDataContainer-1.0' Id='K2iSCSIBridge'/></RoleContainer></RoleContainers>
  </Device><Device xmlns='urn:ProductFrame.IxmeZo.com:Group-1.0'>
    <Hostname xmlns='urn:ProductFrame.IxmeZo.com:Device-1.0'>client1</Hostname><DeviceType xmlns='urn:ProductFrame.IxmeZo.com:Device-1.0' Id='K2Client'/>
  </Device></Devices></Group></Groups></Site></Sites></SystemDescription>");
            SANTreeView tree = LoggedOnTree();
            // The import shows a dialog, closed by clicking button1 with OK as the result; the
            // source file is deleted right after.
            Answering(() => tree.ImportSiteConfig(scsd), dlg => { Click(dlg, "button1"); return DialogResult.OK; });
            File.Delete(scsd);

            SANNode san = Node(tree, name);
            // The server device becomes a SANServer and the client an MX, in the order given.
            Assert.Equal(new[] { typeof(SANServer), typeof(MX) }, san.Nodes.Cast<DeviceNode>().Select(n => n.Tag.GetType()));
            // The bridge role container on server1 is stored as an iSCSIBridge role in the system
            // XML.
            Assert.Equal("iSCSIBridge", san.sanDesc.SANConfigXmlDoc.SelectSingleNode("/SAN/Device[@Hostname='server1']/Roles/Role/@RoleType").Value);
            Assert.NotNull(KnownSystem(name));
        }

        [Fact]
        public void RenameAndRemoveASystem()
        {
            // The data store is needed because removal also deletes the system's copy there.
            StartDataStore();
            string id = WriteSystem(name, "Production", "");
            SANTreeView tree = LoggedOnTree();
            SANNode san = Node(tree, name);
            // The rename dialog gets the name plus "b"; returning its own result keeps what the OK
            // click set.
            Answering(san.RenameSAN, dlg =>
            {
                Find<TextBox>(dlg, "nameTextBox").Text = name + "b";
                Click(dlg, "okButton");
                return dlg.DialogResult;
            });
            Assert.Equal(name + "b", san.Text);
            Assert.Null(KnownSystem(name));
            // The rename keeps the UniqueId and moves both the list entry and the system file to
            // the new name.
            Assert.Equal(id, KnownSystem(name + "b").GetAttribute("UniqueId"));
            Assert.True(File.Exists(Path.Combine(dir, name + "b.xml")));

            // Seeds the store with a list entry and a system file under the new name, so removal
            // has a copy to delete.
            File.WriteAllText(Path.Combine(store, "K2Config.xml"), "<Settings><KnownSystems><System Name='" + name + "b' UniqueId='" + id + "'/></KnownSystems></Settings>");
            File.WriteAllText(Path.Combine(store, name + "b.xml"), "<SAN/>");
            // Only message boxes are expected, so answer is null; each is answered Yes, and
            // exactly two must appear.
            Answering(san.RemoveSAN, null);
            Assert.Equal(2, messages.Count);
            Assert.DoesNotContain(tree.Nodes.Cast<SANNode>(), n => n.Text.StartsWith(name));
            Assert.Null(KnownSystem(name + "b"));
            Assert.False(File.Exists(Path.Combine(dir, name + "b.xml")));
            // The store copy goes away asynchronously, so it is polled for.
            Assert.True(Eventually(() => !File.Exists(Path.Combine(store, name + "b.xml"))));
        }

        [Fact]
        public void AddDeviceGivesEachTypeItsNodeAndPagesAndKeepsTheServerLimit()
        {
            // An empty system with no devices, so the first server added below is its only one.
            WriteSystem(name, "Level2", "");
            SANTreeView tree = LoggedOnTree();
            SANNode san = Node(tree, name);
            // Expected class for each index of the type list: selecting index i gives classes[i],
            // with MX coming up for three indices.
            Type[] classes = { typeof(SANServer), typeof(EthSwitch), typeof(iScsiClient), typeof(MX), typeof(FCSwitch),
                typeof(K2Appliance), typeof(MX), typeof(MacClient), typeof(StratusServer), typeof(MX) };
            for (int i = 0; i < classes.Length; i++)
            {
                // The lambda reads i while this iteration is still running, since Answering
                // returns only after the dialog closes.
                Answering(san.AddDevice, dlg =>
                {
                    Find<ListBox>(dlg, "typesListBox").SelectedIndex = i;
                    return DialogResult.OK;
                });
                // The newest device node is taken to be the last of the system's children.
                DeviceNode node = (DeviceNode)san.Nodes[san.Nodes.Count - 1];
                Assert.IsAssignableFrom(classes[i], node.Tag);
                // Every device must offer a configuration form holding at least one wizard page;
                // using disposes the form.
                using (Form page = node.GetConfigurationPage())
                    Assert.NotEmpty(page.Controls.OfType<WizardPage>());
            }
            Assert.Empty(messages);

            // An eleventh add, the dialog accepted as it opens, must end in the one-server message
            // and leave the server count at 1.
            Answering(san.AddDevice, dlg => DialogResult.OK);
            Assert.Contains(messages, m => m.Contains("already has a K2 Server"));
            Assert.Equal(1, san.sanDesc.GetServerCount());
        }

        [Fact]
        public void ISCSIAssignmentsReportIsWrittenAndShown()
        {
            WriteSystem(name, "Production", "<Device DeviceType='K2Server' Hostname='bridge1'><DeviceConfiguration><iSCSIBridgeConfiguration IsPrimary='True'>" +
                "<iSCSIHBA IPAddress='10.1.1.5' SubnetMask='255.255.255.0' LogicalId='0' BandwidthSubscribed='120'/></iSCSIBridgeConfiguration></DeviceConfiguration></Device>" +
                "<Device DeviceType='MXiSCSIClient' Hostname='client7'><DeviceConfiguration><iSCSIInitiatorConfiguration BandwidthSubscription='120'><Toe1 IPAddress='10.1.1.5'/>" +
                "</iSCSIInitiatorConfiguration></DeviceConfiguration></Device>");
            SANNode san = Node(LoggedOnTree(), name);
            string work = Path.Combine(Path.GetTempPath(), name);
            Directory.CreateDirectory(work);
            File.Copy(Path.Combine(bin, "PortAssignments.xsl"), Path.Combine(work, "PortAssignments.xsl"));
            File.Copy(Path.Combine(bin, "..", "stubs", "Windows", "Tools", "IExplore.exe"), Path.Combine(work, "IExplore.exe"));
            Process.Start("chmod", "+x \"" + Path.Combine(work, "IExplore.exe") + "\"").WaitForExit();
            string before = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("K2_STATION", work);
            Environment.CurrentDirectory = work;
            try { san.PortAssignments(); }
            finally { Environment.CurrentDirectory = before; }

            string html = File.ReadAllText(Path.Combine(work, "PortAssignments.html"));
            // Row cells: port address, mask, an empty cell, subscribed bandwidth and the client
            // hostname.
            Assert.Contains("<td>10.1.1.5</td><td>255.255.255.0</td><td></td><td>120</td><td>client7</td>", html);
            Assert.True(Eventually(() => File.Exists(Path.Combine(work, "iexplore.log"))));
            Assert.EndsWith("\\PortAssignments.html", File.ReadAllText(Path.Combine(work, "iexplore.log")).Trim());
            Directory.Delete(work, true);
        }

        [Fact]
        public void SaveWritesTheSystemTrapsAndStoresItAndSyncSendsTheList()
        {
            StartDataStore();
            string id = WriteSystem(name, "Production", "<Device DeviceType='K2Server' Hostname='localhost'><DeviceConfiguration>" +
                "<FileSystemServerConfiguration FSServerPriority='0'/></DeviceConfiguration></Device>");
            SANNode san = Node(LoggedOnTree(), name);
            // The local file is deleted so the save has to write it again.
            File.Delete(Path.Combine(dir, name + ".xml"));
            // One second back allows for event time stamps coarser than DateTime.Now.
            DateTime start = DateTime.Now.AddSeconds(-1);
            san.sanDesc.SaveSanConfig(true);

            Assert.True(File.Exists(Path.Combine(dir, name + ".xml")));
            // A change trap with the system's id as its first replacement string must be logged at
            // or after start.
            Assert.Contains(LibrariesTests.Entries("IxmeZo K2 Config"), e =>
                e.InstanceId == TrapGenerator.SAN_CONFIG_CHANGE && e.TimeGenerated >= start && e.ReplacementStrings[0] == id);
            Assert.True(Eventually(() => File.Exists(Path.Combine(store, name + ".xml"))));

            // The store copy is removed so that only Sync Now can bring it back, along with the
            // list file.
            File.Delete(Path.Combine(store, name + ".xml"));
            // The dialog is shown non-modally so the button click runs directly; Eventually then
            // waits for the copies.
            using (ResyncOptionsDlg sync = new ResyncOptionsDlg())
            {
                sync.Show();
                Click(sync, "btnSyncNow");
            }
            Assert.True(Eventually(() => File.Exists(Path.Combine(store, name + ".xml")) && File.Exists(Path.Combine(store, "K2Config.xml"))));
            Assert.Contains(name, File.ReadAllText(Path.Combine(store, "K2Config.xml")));
        }

        [Fact]
        public void StratusNetworkConfigurationSetsTheServicesHost()
        {
            // Loopback first, so the dialog opens showing a known value; it is restored at the end
            // for the other tests.
            new NetworkConfigurationSettingsDlg().SaveServicesHost("127.0.0.1");
            using (NetworkConfigurationSettingsDlg dlg = new NetworkConfigurationSettingsDlg())
            {
                dlg.Show();
                Assert.Equal("127.0.0.1", Find<TextBox>(dlg, "hostTextBox").Text);
                Find<TextBox>(dlg, "hostTextBox").Text = "storehost";
                Click(dlg, "okButton");
                Assert.Equal(DialogResult.OK, dlg.DialogResult);
            }
            // OK saves the typed host, which the services-access library then reads back.
            Assert.Equal("storehost", CommonServiceAccess.GetSoftwareConfigurationServicesHost());
            new NetworkConfigurationSettingsDlg().SaveServicesHost("127.0.0.1");
        }
    }
}
