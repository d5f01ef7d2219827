using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using IxmeZo.Utility.SANConfig.MxClientInterface;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANConfigApp;
using Microsoft.Win32;
using Xunit;
using static K2Tools.Tests.SanConfigServersTests;

namespace K2Tools.Tests
{
    // K2 System Configuration (SANConfigApp): the client devices of a K2 system, configured from their tree
    // nodes as the window does against K2Server.exe. Each system has a configured K2 server
    // (127.0.0.2: an iSCSI bridge whose ports are on this machine's subnet, file system, database
    // and FTP roles) and one client, localhost; the wizards are driven page by page, every dialog
    // answered by the test. The systems are saved into the machine's K2Config.xml and removed.
    [Collection("K2Server")]
    public class SanConfigClientsTests : IDisposable
    {
        readonly K2ServerFixture k2;
        /// <summary>
        /// Per-test system label: "C" plus the first 8 hex digits of a GUID.
        /// </summary>
        readonly string name = "C" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly List<string> messages = new List<string>();
        readonly TcpListener portal;
        /// <summary>
        /// The first up, non-loopback IPv4 address and its mask; System gives them to the bridge
        /// port so client and bridge share a subnet.
        /// </summary>
        readonly string nic, mask;

        public SanConfigClientsTests(K2ServerFixture k2)
        {
            this.k2 = k2;
            // Static, so every call in these tests that goes through MainForm reaches this
            // fixture's port.
            MainForm.sanConfigPort = k2.Port;
            // The client's own address: the K2 server stand-in reports this machine's adapters.
            UnicastIPAddressInformation address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).First(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            nic = address.Address.ToString();
            mask = address.IPv4Mask.ToString();
            // localhost starts from this machine's adapters, whatever an earlier test set on it
            File.Delete(Path.Combine(k2.Station, "K2Server", "localhost", "network.xml"));
            // The bridge's iSCSI portal, which the initiator stand-in connects to.
            portal = new TcpListener(IPAddress.Any, 3260);
            portal.Start();
            // The software a K2 client has installed.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group"))
                if (key.GetValue("version") == null)
                    key.SetValue("version", "9.0");
            // Creates the key if absent and closes the handle at once; only its existence matters.
            Registry.LocalMachine.CreateSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\iSCSI").Close();
        }

        public void Dispose()
        {
            portal.Stop();
            ForgetSystem(name);
        }

        // The system's node with its devices, as the tree builds it from the system XML.
        SANNode System(string clientType, string clientConfiguration = "", TreeView tree = null)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<SAN SANType='Level2' IsRedundant='False' Label='" + name + "' CustomSANType='' LiveProduction='False' MulticastIPBase='192' MulticastPortBase='31820' UniqueId='" + Guid.NewGuid() + "'>" +
                "<Device DeviceType='K2Server' Hostname='127.0.0.2'><Roles><Role RoleType='FileSystemServer'/><Role RoleType='iSCSIBridge'/><Role RoleType='MediaFilesystemServer'/>" +
                "<Role RoleType='MediaFilesystemServerFtpShare' NumFTPClients='0'/></Roles><DeviceConfiguration><FileSystemServerConfiguration FSServerPriority='0'/>" +
                "<iSCSIBridgeConfiguration IsPrimary='True' SubnetId='1'><iSCSIHBA MACAddress='00:11:22:33:44:55' IPAddress='" + nic + "' SubnetMask='" + mask + "' LogicalId='0' BandwidthSubscribed='0'/></iSCSIBridgeConfiguration>" +
                "<DatabaseServerConfiguration/><FtpServerConfiguration/></DeviceConfiguration></Device>" +
                "<Device DeviceType='" + clientType + "' Hostname='localhost'>" + clientConfiguration + "</Device></SAN>");
            SANNode san = new SANNode();
            (tree ?? new TreeView()).Nodes.Add(san);
            san.Initialize(xml);
            return san;
        }

        static DeviceNode Client(SANNode san)
        {
            // Single fails unless exactly one device node has the hostname localhost.
            return san.Nodes.Cast<DeviceNode>().Single(n => n.Hostname == "localhost");
        }

        // Runs action from the message loop, not inside the timer's tick: a timer does not tick
        // again while its tick runs, so the windows the action opens could not be answered.
        static void Post(Control window, Action action)
        {
            window.BeginInvoke(action);
        }

        XmlElement Element(SANNode san, string path)
        {
            // Returns null when nothing matches, because casting a null node yields null; some
            // assertions check for that.
            return (XmlElement)((SANDescriptor)san.Tag).SANConfigXmlDoc.SelectSingleNode(path);
        }

        string HostFile(string host, string file)
        {
            string path = Path.Combine(k2.Station, "K2Server", host, file);
            // A missing file reads as an empty string, so Contains checks against it fail.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        // Runs act while a timer answers the windows it opens: message boxes (Yes or OK) and the
        // validation reports are closed and their texts kept in messages, the bandwidth dialogs
        // get a client's channels, and the wizard is taken page by page (input first, then
        // Modify on an unassigned iSCSI page, then Finish or Next), cancelled after 30 pages.
        void Answering(Action act, Action<Form> input = null)
        {
            // True while a posted wizard step is pending, so a tick never queues a second step
            // before the first has run.
            bool busy = false;
            // Counts wizard steps, not distinct pages: a page that stays after Next is counted
            // again.
            int pages = 0;
            HashSet<Form> seen = new HashSet<Form>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Modality is not required, so report and bandwidth windows are handled too;
                    // the main window is skipped.
                    if (!f.Visible || f is MainForm)
                        continue;
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        // Each message box is recorded and answered Yes once.
                        if (seen.Add(f)) { messages.Add((string)text.GetValue(f)); f.DialogResult = DialogResult.Yes; }
                    }
                    else if (f is ValidationReportFrm)
                    {
                        // A page shows its one report again each time.
                        messages.AddRange(Find<ListView>(f, "reportListView").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
                        // Closed instead of given a DialogResult; the second column of each report
                        // row holds the message text.
                        f.Close();
                    }
                    else if (f is MXiSCSIClientBandwidthInputDlg)
                    {
                        if (!seen.Add(f)) continue;
                        // A client's channels: 2 encode, 2 decode, 1 video track, 4 audio tracks
                        // and a decode bitrate of 30; calculate then assign are posted so any
                        // message box they open is answered.
                        Find<NumericUpDown>(f, "numEncodeChnls").Value = 2;
                        Find<NumericUpDown>(f, "numDecodeChnls").Value = 2;
                        Find<NumericUpDown>(f, "numVidTrks").Value = 1;
                        Find<NumericUpDown>(f, "numAudTrks").Value = 4;
                        Find<NumericUpDown>(f, "decodeBitrate").Value = 30;
                        Post(f, () => { Click(f, "calculateBtn"); Click(f, "assignBtn"); });
                    }
                    else if (f is iSCSIClientBandwidthCalcFrm)
                    {
                        if (!seen.Add(f)) continue;
                        // An estimate of 30, which the generic client test then finds as its
                        // subscription.
                        Find<TextBox>(f, "estimatedBw").Text = "30";
                        Post(f, () => Click(f, "assignBtn"));
                    }
                    else if (f is WizardPageHost && f.Modal && !busy)
                    {
                        busy = true;
                        Post(f, () =>
                        {
                            // busy is cleared in finally, even when a click throws, so the next
                            // tick can take another step.
                            try
                            {
                                // After 30 steps the wizard is cancelled, ending a run that keeps
                                // failing validation.
                                if (++pages > 30) { Click(f, "m_cancelButton"); return; }
                                // input runs on every step, so it has to check whether the page
                                // has its controls.
                                if (input != null) input(f);
                                // A null result means the page lacks that control; a subscription
                                // reading 0 is modified before moving on, which opens the
                                // bandwidth dialogs handled above.
                                Label subscription = Find<Label>(f, "currentSubscription");
                                if (subscription != null && subscription.Text == "0")
                                    Click(f, "modifyBtn");
                                else if (Find<Button>(f, "m_finishButton") != null)
                                    Click(f, "m_finishButton");
                                else
                                    Click(f, "m_nextButton");
                            }
                            finally { busy = false; }
                        });
                    }
                }
            };
            timer.Start();
            try { act(); }
            finally { timer.Dispose(); }
        }

        [Fact]
        public void K2MediaClientIsConfiguredPageByPage()
        {
            // A media client starting with no configuration, taken through every page.
            SANNode san = System("MXiSCSIClient");
            Answering(Client(san).Configure);

            Assert.Contains("Label=\"K2 Media Client\" Version=\"", Element(san, "/SAN/Device[@Hostname='localhost']/DeviceConfiguration/SoftwareConfiguration").OuterXml);
            string db1 = "", db2 = "";
            // The fixture's database configuration must name the server as first database server.
            k2.Get<IMxDbConfiguration>("MxDbConfiguration").GetDatabaseServers(ref db1, ref db2);
            Assert.Equal("127.0.0.2", db1);
            Assert.Contains("Added " + nic + " as an iSCSI target portal for localhost.", messages);
            Assert.Equal("127.0.0.2", Element(san, "/SAN/Device[@Hostname='localhost']/DeviceConfiguration/DatabaseClientConfiguration").GetAttribute("FTPHost"));
            string ftpHost = "";
            k2.Get<IMxConfiguration>("MxServer").GetFTPHost(ref ftpHost);
            Assert.Equal("127.0.0.2", ftpHost);
            XmlElement initiator = Element(san, "/SAN/Device[@Hostname='localhost']/DeviceConfiguration/iSCSIInitiatorConfiguration");
            Assert.Equal(nic, initiator.SelectSingleNode("Toe1/@IPAddress").Value);
            Assert.Equal("2", initiator.SelectSingleNode("MXiSCSIClientBandwidthInput/@NumEncodeChannels").Value);
            // The client's subscription is added to the bridge port, which started at 0.
            Assert.Equal(initiator.GetAttribute("BandwidthSubscription"), Element(san, "//iSCSIHBA").GetAttribute("BandwidthSubscribed"));
            Assert.Contains(nic + " 3260", File.ReadAllText(Path.Combine(k2.Station, "iSCSI", "portals")));
            // One FTP client is counted against the server's FTP-share role, up from 0.
            Assert.Equal("1", Element(san, "//Role[@RoleType='MediaFilesystemServerFtpShare']").GetAttribute("NumFTPClients"));
            Assert.Contains("Reboot initiated successfully.", messages);
        }

        [Fact]
        public void GenericClientAndK2ApplianceAreConfigured()
        {
            SANNode generic = System("iSCSIClient");
            Answering(Client(generic).Configure);
            // 30 comes from the estimate typed in the calculation dialog.
            Assert.Equal("30", Element(generic, "//iSCSIInitiatorConfiguration").GetAttribute("BandwidthSubscription"));
            Assert.NotNull(Element(generic, "//iSCSIInitiatorConfiguration/GenericiSCSIClientBandwidthInput"));

            // Cleared so the appliance run's messages stand alone.
            messages.Clear();
            SANNode appliance = System("K2Appliance");
            Answering(Client(appliance).Configure, page =>
            {
                // Chooses the scan option on whichever page has it.
                RadioButton scan = Find<RadioButton>(page, "k2scanBtn");
                if (scan != null) scan.Checked = true;
            });
            Assert.Contains("K2 Media Client", Element(appliance, "//Device[@Hostname='localhost']/DeviceConfiguration/SoftwareConfiguration").InnerXml);
            Assert.Contains("BindAddress=localhost", HostFile("localhost", "ftp.txt"));
            Assert.Equal("127.0.0.2", Element(appliance, "//Device[@Hostname='localhost']/DeviceConfiguration/DatabaseClientConfiguration").GetAttribute("DbServer1"));
            Assert.NotNull(Element(appliance, "//Device[@Hostname='localhost']/DeviceConfiguration/iSCSIInitiatorConfiguration/Toe1"));
        }

        [Fact]
        public void SummitIsConfiguredAndItsWriteFilterSwitched()
        {
            SANNode san = System("SummitClient");
            // The write filter on: enabled, and on since the last reboot.
            IWriteFilter filter = k2.Get<IWriteFilter>("WriteFilterMgr");
            filter.Enable();
            k2.Get<IDevice>("SANDevice").Reboot();
            Answering(Client(san).Configure);
            bool enabled = true;
            // GetState returns true on success and fills enabled with the state, which must now be
            // off.
            Assert.True(filter.GetState(ref enabled));
            Assert.False(enabled);
            // Asked once: the reboot it asks for turns the filter off.
            Assert.Single(messages, m => m.StartsWith("You must turn off the write filter"));
            Assert.NotNull(Element(san, "/SAN/Device[@Hostname='localhost']/DeviceConfiguration"));
            Assert.Contains("Reboot initiated successfully.", messages);

            // A Summit is a DeviceBase (an MX): its proxy settings go to the Summit's MxServer.
            Assert.True(Assert.IsAssignableFrom<MX>(Client(san).Tag).SetProxyConfiguration("localhost", 200, 31822));
            uint ipBase = 0, portBase = 0;
            k2.Get<IMxConfiguration>("MxServer").GetProxyConfiguration(ref ipBase, ref portBase);
            Assert.Equal(new uint[] { 200, 31822 }, new[] { ipBase, portBase });

            messages.Clear();
            // The summary page is shown non-modally; only the switch button's message boxes go
            // through Answering.
            using (Form summary = Client(san).GetConfigurationPage())
            {
                summary.Show();
                CheckBox box = Find<CheckBox>(summary, "writeFilterCheckBox");
                Assert.False(box.Checked);
                box.Checked = true;
                Answering(() => Click(summary, "writeFilterButton"));
            }
            Assert.True(filter.GetState(ref enabled));
            Assert.True(enabled);
            Assert.Contains("Reboot initiated successfully. Please wait until the device reboots before resuming.", messages);
            // The write filter is the machine's: it is left off, as the other tests expect.
            filter.Disable();
        }

        [Fact]
        public void MacClientRegistersXsanAndStopsAtTheRefusedLicence()
        {
            Directory.CreateDirectory(Path.Combine(k2.Station, "K2Server", "localhost"));
            File.WriteAllText(Path.Combine(k2.Station, "K2Server", "localhost", "macclient.txt"), "OSType=MacOSX\nOSVersion=10.6.8\n");
            SANNode san = System("MacClient");
            Answering(Client(san).Configure, page =>
            {
                TextBox serial = Find<TextBox>(page, "serialTextBox");
                // Fills serial, registered-to and organisation on the page that has them.
                if (serial != null) { serial.Text = "XSAN-1"; Find<TextBox>(page, "registeredToBox").Text = "Studio"; Find<TextBox>(page, "organizationBox").Text = "News"; }
                TextBox server = Find<TextBox>(page, "stServer1");
                if (server != null) server.Text = "127.0.0.2";
            });
            Assert.Contains("SerialNumber=XSAN-1", HostFile("localhost", "macclient.txt"));
            Assert.Contains("Server1=127.0.0.2", HostFile("localhost", "licensingservers.txt"));
            // The licence is refused, so the wizard stops there and no device configuration is
            // stored.
            Assert.Contains("The client could not be licenced. Check the log on the client for more details.", messages);
            Assert.Null(Element(san, "//Device[@Hostname='localhost']/DeviceConfiguration"));
        }

        [Fact]
        public void ClientPageIsEditedFromItsNodeAndTheClientRemoved()
        {
            // A client already configured with 10 subscribed, with the server's port and FTP count
            // set to match, so the edit and the removal have totals to change.
            SANNode san = System("MXiSCSIClient", "<DeviceConfiguration><NetworkConfiguration><NetworkAdapter Label='eth0' IPAddress='" + nic + "' SubnetMask='" + mask + "'/></NetworkConfiguration>" +
                "<DatabaseClientConfiguration DbServer1='127.0.0.2' DbServer2='' FTPHost='127.0.0.2'/>" +
                "<iSCSIInitiatorConfiguration BandwidthSubscription='10'><Toe1 IPAddress='" + nic + "'/></iSCSIInitiatorConfiguration></DeviceConfiguration>",
                new SANTreeView());
            Element(san, "//iSCSIHBA").SetAttribute("BandwidthSubscribed", "10");
            Element(san, "//Role[@RoleType='MediaFilesystemServerFtpShare']").SetAttribute("NumFTPClients", "1");
            // Registers the database server with the fixture so removal has an entry to clear.
            k2.Get<IMxDbConfiguration>("MxDbConfiguration").AddDatabaseServers("127.0.0.2", "");
            DeviceNode client = Client(san);
            ConfigPageNode iscsi = client.Nodes.Cast<ConfigPageNode>().Single(n => n.Text == "iSCSI Client");
            using (Form page = iscsi.GetConfigurationPage())
            {
                page.Show();
                // Modify opens the bandwidth dialogs, which Answering fills with its fixed channel
                // counts.
                Answering(() => Click(page, "modifyBtn"));
                page.Close();
            }
            // The recalculated 37 replaces 10 on the client and on the bridge port alike.
            Assert.Equal("37", Element(san, "//iSCSIInitiatorConfiguration").GetAttribute("BandwidthSubscription"));
            Assert.Equal("37", Element(san, "//iSCSIHBA").GetAttribute("BandwidthSubscribed"));
            string db1 = "", db2 = "";

            // Removal must return the port's subscription and the FTP count to 0, clear the
            // database servers and delete the portal list.
            Answering(client.RemoveDevice);
            Assert.Null(Element(san, "/SAN/Device[@Hostname='localhost']"));
            Assert.Equal("0", Element(san, "//iSCSIHBA").GetAttribute("BandwidthSubscribed"));
            Assert.Equal("0", Element(san, "//Role[@RoleType='MediaFilesystemServerFtpShare']").GetAttribute("NumFTPClients"));
            k2.Get<IMxDbConfiguration>("MxDbConfiguration").GetDatabaseServers(ref db1, ref db2);
            Assert.Equal("", db1);
            Assert.False(File.Exists(Path.Combine(k2.Station, "iSCSI", "portals")));
        }
    }
}
