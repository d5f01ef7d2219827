/*
 * Wizard page that sets up a server as a primary or backup iSCSI bridge. It lists the server's
 * iSCSI ports, lets the user change a port's IP address and subnet mask, and checks and records
 * the bridge setup in the shared SAN configuration XML (sanDesc). OnSetActive reads the stored
 * role and fills the port list from the live port XML loaded into xdoc, falling back to the stored
 * configuration when needed. OnWizardNext and the Check button run a similar chain of checks; each
 * check adds a success or failure line to the shared report form, and the chain writes the bridge
 * node and any newly detected ports into sanDesc. New ports get logical ids and the bridge gets a
 * SubnetId, chosen so that same-role bridges on one masked subnet share one id space; the bridge
 * node must exist before ports are reconciled, because new ports are appended under it.
 */
namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    using IxmeZo.Utility.SANConfig.CommonLib;
    using IxmeZo.Utility.ServerUtil;
    using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing;
    using System.Net;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.XPath;

    public class BridgePg : WizardPage
    {
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label5;
        /// <summary>
        /// xdoc is created once here and reused afterwards. Each PopulateiSCSIPorts call reloads it
        /// with LoadXml, which replaces its content, and the later reconcile steps read the
        /// detected ports from it.
        /// </summary>
        public BridgePg()
        {
            this.xdoc = new System.Xml.XmlDocument();
            this.InitializeComponent();
        }

        /// <summary>
        /// When this server is not the primary file system server (names compared trimmed and
        /// lower-cased), the file system config is copied to it first. A copy failure ends the
        /// method with a failure line before any drive is configured. Media drives are then
        /// configured as iSCSI targets, and the added and removed counts become one report line.
        /// For example, 2 removed and 0 added gives only the removal sentence, plus the reboot hint
        /// when the wizard is not navigable.
        /// </summary>
        private bool ConfigureTargetDrives()
        {
            bool flag = true;
            string str = this.sanDesc.GetFSServerName(true);
            if (str.Trim().ToLower() != this.device.Hostname.Trim().ToLower())
            {
                string str2 = this.CopyFSConfigFile(str);
                if (string.Empty != str2)
                {
                    this.report.AddLine(false, str2);
                    return false;
                }
                this.report.AddLine(true, "Successfully copied file system config file.");
            }
            int deviceCount = 0;
            int numRemoved = 0;
            // Both counts come back through out parameters; they are only read when the call
            // reports success.
            if (this.device.ISCSIBridgeConfiguration.ConfigureiSCSIMediaDrives(out deviceCount, out numRemoved))
            {
                this.trapper.ReportChange("ConfigureiSCSIMediaDrives(): added " + deviceCount + " removed " + numRemoved);
                string line = string.Empty;
                if (numRemoved != 0)
                {
                    line = line + numRemoved + " iSCSI media drive targets have been removed as iSCSI targets.";
                }
                if (deviceCount != 0)
                {
                    line = line + deviceCount + " iSCSI media drive targets have been added as iSCSI targets.";
                }
                // The reboot hint is added only outside the navigable wizard, and only when at
                // least one target was added or removed.
                if (!base.Wizard.IsNavigableWizard && ((numRemoved != 0) || (deviceCount != 0)))
                {
                    line = line + " Reboot the server for changes to take effect.";
                }
                // When both counts are zero no line is added, so an unchanged drive set leaves no
                // success line here.
                if (line != string.Empty)
                {
                    this.report.AddLine(true, line);
                }
                // flag is never changed after being set to true, so a successful configure call
                // always returns true.
                return flag;
            }
            this.report.AddLine(false, "Could not add media drives as iSCSI targets. Check if the server can see the configured LUNs");
            return false;
        }

        private uint GetSubnet(string ipAddr, string subnetMask)
        {
            IPAddress address = IPAddress.Parse(ipAddr);
            IPAddress address2 = IPAddress.Parse(subnetMask);
            uint num = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
            return (num & BitConverter.ToUInt32(address2.GetAddressBytes(), 0));
        }

        /// <summary>
        /// Designer-style layout. It builds the redundancy group (primary and backup radio buttons)
        /// and the port group: the port list with MAC, IP, subnet and bandwidth columns, the
        /// Modify, View Target Drives and Check buttons, and the two adapter labels. It also wires
        /// the three button Click handlers. Positions and sizes are in pixels, many written in hex.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager manager = new System.Resources.ResourceManager(typeof(BridgePg));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.backupBtn = new System.Windows.Forms.RadioButton();
            this.primaryBtn = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.checkBtn = new System.Windows.Forms.Button();
            this.modifyBtn = new System.Windows.Forms.Button();
            this.iscsiLabel = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.fcLabel = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.iscsiPortListView = new System.Windows.Forms.ListView();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.configureBtn = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            base.SuspendLayout();
            this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox1.Controls.Add(this.backupBtn);
            this.groupBox1.Controls.Add(this.primaryBtn);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new Point(8, 8);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(550, 0x2c);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Bridge redundancy";
            this.backupBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.backupBtn.Location = new Point(0x1c8, 20);
            this.backupBtn.Name = "backupBtn";
            this.backupBtn.Size = new Size(0x40, 0x10);
            this.backupBtn.TabIndex = 1;
            this.backupBtn.Text = "Backup";
            this.primaryBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.primaryBtn.Location = new Point(360, 20);
            this.primaryBtn.Name = "primaryBtn";
            this.primaryBtn.Size = new Size(0x48, 0x10);
            this.primaryBtn.TabIndex = 0;
            this.primaryBtn.Text = "Primary";
            this.label1.Location = new Point(0x10, 20);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x100, 20);
            this.label1.TabIndex = 7;
            this.label1.Text = "Specify if this bridge is a primary or backup bridge";
            this.groupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox2.Controls.Add(this.checkBtn);
            this.groupBox2.Controls.Add(this.modifyBtn);
            this.groupBox2.Controls.Add(this.iscsiLabel);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.fcLabel);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.pictureBox1);
            this.groupBox2.Controls.Add(this.iscsiPortListView);
            this.groupBox2.Controls.Add(this.configureBtn);
            this.groupBox2.Location = new Point(8, 60);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(550, 0x114);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "iSCSI and Fibre Channel port configuration";
            this.checkBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.checkBtn.FlatStyle = FlatStyle.System;
            this.checkBtn.Location = new Point(0xe8, 0xbc);
            this.checkBtn.Name = "checkBtn";
            this.checkBtn.TabIndex = 5;
            this.checkBtn.Text = "&Check";
            this.checkBtn.Click += new EventHandler(this.checkBtn_Click);
            this.modifyBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.modifyBtn.FlatStyle = FlatStyle.System;
            this.modifyBtn.Location = new Point(8, 0xbc);
            this.modifyBtn.Name = "modifyBtn";
            this.modifyBtn.TabIndex = 3;
            this.modifyBtn.Text = "&Modify...";
            this.modifyBtn.Click += new EventHandler(this.modifyBtn_Click);
            this.iscsiLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.iscsiLabel.Location = new Point(0x98, 0xfc);
            this.iscsiLabel.Name = "iscsiLabel";
            this.iscsiLabel.Size = new Size(0x180, 0x10);
            this.iscsiLabel.TabIndex = 6;
            this.iscsiLabel.Text = "<iSCSI adapter not detected>";
            this.label5.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label5.Location = new Point(8, 0xfc);
            this.label5.Name = "label5";
            this.label5.Size = new Size(0x88, 0x10);
            this.label5.TabIndex = 7;
            this.label5.Text = "iSCSI adapter :";
            this.fcLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.fcLabel.Location = new Point(0x98, 0xe4);
            this.fcLabel.Name = "fcLabel";
            this.fcLabel.Size = new Size(0x180, 0x10);
            this.fcLabel.TabIndex = 6;
            this.fcLabel.Text = "<FC board not detected>";
            this.fcLabel.TextAlign = ContentAlignment.MiddleLeft;
            this.label3.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label3.Location = new Point(8, 0xe4);
            this.label3.Name = "label3";
            this.label3.Size = new Size(0x88, 0x10);
            this.label3.TabIndex = 7;
            this.label3.Text = "Fibre Channel adapter :";
            this.label3.TextAlign = ContentAlignment.MiddleLeft;
            this.label2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.label2.Location = new Point(0x48, 20);
            this.label2.Name = "label2";
            this.label2.Size = new Size(0x1ce, 0x1c);
            this.label2.TabIndex = 7;
            this.label2.Text = "The following list identifies all the iSCSI ports found on this device. Modify the IP address and subnet by selecting the appropriate row and clicking the modify button";
            this.pictureBox1.Image = (Image) manager.GetObject("pictureBox1.Image");
            this.pictureBox1.Location = new Point(0x10, 20);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(0x20, 0x20);
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            this.iscsiPortListView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.iscsiPortListView.Columns.AddRange(new ColumnHeader[] { this.columnHeader2, this.columnHeader3, this.columnHeader4, this.columnHeader5 });
            this.iscsiPortListView.FullRowSelect = true;
            this.iscsiPortListView.Location = new Point(8, 0x38);
            this.iscsiPortListView.MultiSelect = false;
            this.iscsiPortListView.Name = "iscsiPortListView";
            this.iscsiPortListView.Size = new Size(0x216, 0x7c);
            this.iscsiPortListView.TabIndex = 2;
            this.iscsiPortListView.View = View.Details;
            this.columnHeader2.Text = "MAC Address";
            this.columnHeader2.Width = 0x74;
            this.columnHeader3.Text = "IP Address";
            this.columnHeader3.Width = 0x6a;
            this.columnHeader4.Text = "Subnet";
            this.columnHeader4.Width = 0x7d;
            this.columnHeader5.Text = "Bandwidth Subscribed";
            this.columnHeader5.Width = 0xa6;
            this.configureBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.configureBtn.FlatStyle = FlatStyle.System;
            this.configureBtn.Location = new Point(0x58, 0xbc);
            this.configureBtn.Name = "configureBtn";
            this.configureBtn.Size = new Size(0x88, 0x17);
            this.configureBtn.TabIndex = 4;
            this.configureBtn.Text = "&View Target Drives...";
            this.configureBtn.Click += new EventHandler(this.configureBtn_Click);
            base.Controls.Add(this.groupBox2);
            base.Controls.Add(this.groupBox1);
            base.Name = "BridgePg";
            base.Size = new Size(0x236, 0x178);
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Fills the port list and the iSCSI adapter label, and returns false only when no port
        /// source can be used. The live port XML from the device is preferred. The stored SAN
        /// configuration is used instead when the live read failed outside the navigable wizard, or
        /// whenever portConfigChanged was set by a Modify. Inside the navigable wizard a failed
        /// live read ends the method, since that mode has no fallback.
        /// </summary>
        private bool PopulateiSCSIPorts()
        {
            XmlNodeList list = null;
            bool flag = false;
            // Cleared before the attempt so that a failed read leaves it false, even if an earlier
            // call had succeeded.
            this.portsDetected = false;
            try
            {
                // The raw XML returns through the ref field and is loaded into xdoc, which
                // VerifyiSCSIPorts, DeterminePortIdentifiers, AddNewPorts and modifyBtn_Click read
                // later.
                if (this.device.ISCSIBridgeConfiguration.GetISCSIPortConfiguration(ref this.iscsiPortConfig))
                {
                    this.xdoc.LoadXml(this.iscsiPortConfig);
                    list = this.xdoc.SelectNodes("//iSCSIBridgeConfiguration/iSCSIHBA");
                    flag = true;
                }
            }
            catch (System.Exception exception)
            {
                base.log.Write("PopulateiSCSIPorts() " + exception.Message);
            }
            // portsDetected gates VerifyiSCSIPorts, so it must reflect only this latest attempt.
            this.portsDetected = flag;
            // Cache rule: the stored nodes are used if the live read failed outside the navigable
            // wizard, or if portConfigChanged is set. For example, a live read can succeed and the
            // list still comes from the cache after a Modify.
            if (((!flag && !base.Wizard.IsNavigableWizard) || this.portConfigChanged))
            {
                try
                {
                    string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIBridgeConfiguration/iSCSIHBA", this.device.Hostname);
                    list = this.sanDesc.SANConfigXmlDoc.SelectNodes(xpath);
                }
                catch (System.Exception exception1)
                {
                    base.log.Write("PopulateiSCSIPorts() " + exception1.Message);
                    // With neither source available the user is told that both failed, and the
                    // caller disables the page.
                    base.receiveFocusMessage = string.Format("Unable to connect to server '{0}' and also cannot read local cache. See the event log for more details.", this.device.Hostname);
                    base.DisplayReceiveFocusMessage();
                    return false;
                }
            }
            else if (!flag && base.Wizard.IsNavigableWizard)
            {
                base.receiveFocusMessage = string.Format("Unable to connect to server '{0}'. See the event log for more details.", this.device.Hostname);
                // The message is stored in receiveFocusMessage either way, but it is displayed now
                // only when the page is visible.
                if (base.Visible)
                {
                    base.DisplayReceiveFocusMessage();
                }
                return false;
            }
            foreach (XmlElement element in list)
            {
                ListViewItem item = new ListViewItem();
                // Each port element must carry MACAddress, IPAddress and SubnetMask attributes,
                // because GetNamedItem returns null for a missing attribute and Value is read at
                // once.
                item.Text = element.Attributes.GetNamedItem("MACAddress").Value;
                item.SubItems.Add(element.Attributes.GetNamedItem("IPAddress").Value);
                item.SubItems.Add(element.Attributes.GetNamedItem("SubnetMask").Value);
                // Live port XML is matched by MAC to the stored port to get its subscribed
                // bandwidth, and shows 0 when the port is not stored yet. Cached elements carry
                // BandwidthSubscribed themselves.
                if (flag && !this.portConfigChanged)
                {
                    string attribute = element.GetAttribute("MACAddress");
                    string str2 = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIBridgeConfiguration/iSCSIHBA[@MACAddress='{1}']", this.device.Hostname, attribute);
                    XmlNode node = this.sanDesc.SANConfigXmlDoc.SelectSingleNode(str2);
                    if (node == null)
                    {
                        item.SubItems.Add("0 MB\\sec");
                    }
                    else
                    {
                        item.SubItems.Add(node.Attributes.GetNamedItem("BandwidthSubscribed").Value + " MB\\sec");
                    }
                }
                else
                {
                    item.SubItems.Add(element.Attributes.GetNamedItem("BandwidthSubscribed").Value + " MB\\sec");
                }
                this.iscsiPortListView.Items.Add(item);
            }
            // The adapter label comes from the first port's Label attribute; an empty list shows
            // the not-detected text that VerifyiSCSIAdapterExists tests for.
            if (list.Count > 0)
            {
                this.iscsiLabel.Text = list[0].Attributes.GetNamedItem("Label").Value;
            }
            else
            {
                this.iscsiLabel.Text = "<Not detected>";
            }
            return true;
        }

        /// <summary>
        /// Runs each time the page is shown. It reloads the SAN configuration and device from the
        /// wizard, sets the role buttons, then fills the ports and the FC label. It returns false
        /// when the base refuses or the device is not a SANServer. A port read failure disables the
        /// page but still returns true, so the page shows with its message.
        /// </summary>
        protected internal override bool OnSetActive()
        {
            if (!base.OnSetActive())
            {
                return false;
            }
            this.sanDesc = base.Wizard.GetSANConfig();
            this.device = base.Wizard.GetDeviceConfig() as SANServer;
            if (this.device == null)
            {
                return false;
            }
            if (base.Wizard.IsNavigableWizard)
            {
                base.Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Next);
                base.Wizard.Text = "iSCSI Bridge Server Configuration - " + this.device.Hostname;
            }
            else
            {
                this.label1.Text = "Primary or backup bridge server selection";
            }
            // Needed because PopulateiSCSIPorts only appends rows; without the clear, each return
            // to the page would duplicate them.
            this.iscsiPortListView.Items.Clear();
            string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIBridgeConfiguration", this.device.Hostname);
            XmlElement element = this.sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath) as XmlElement;
            if (element != null)
            {
                // bool.Parse accepts True or False in any letter case and throws on anything else,
                // including the empty string GetAttribute returns for a missing attribute.
                bool flag = bool.Parse(element.GetAttribute("IsPrimary"));
                if (flag)
                {
                    this.primaryBtn.Checked = true;
                }
                else
                {
                    this.backupBtn.Checked = true;
                }
                // Outside the navigable wizard, a role already stored is shown but cannot be
                // changed.
                if (!base.Wizard.IsNavigableWizard)
                {
                    this.primaryBtn.Enabled = false;
                    this.backupBtn.Enabled = false;
                }
            }
            else
            {
                // With no stored bridge node, the role is preselected by comparing the hostname,
                // ignoring case, with the file system server names. The backup match only counts
                // for a redundant SAN. If neither name matches, no button is checked, and Next,
                // Back, Modify and Check then refuse to go on.
                string fSServerName = this.sanDesc.GetFSServerName(true);
                string backupFSServerName = this.sanDesc.GetFSServerName(false);
                if (string.Compare(this.device.Hostname, fSServerName, true) == 0)
                {
                    this.primaryBtn.Checked = true;
                }
                if (this.sanDesc.Redundant && (string.Compare(this.device.Hostname, backupFSServerName, true) == 0))
                {
                    this.backupBtn.Checked = true;
                }
            }
            // A non-redundant SAN that is not of the MDS type always uses the primary role, and
            // the role group is hidden.
            if (!this.sanDesc.Redundant && (this.sanDesc.SANType != SANTypeEnum.Raid_iSCSI_MDS.ToString()))
            {
                this.primaryBtn.Checked = true;
                this.groupBox1.Visible = false;
            }
            if (!this.PopulateiSCSIPorts())
            {
                this.DisablePage();
                return true;
            }
            // The FC label is filled only after the ports were read successfully.
            this.CheckFCCardExists();
            return true;
        }

        /// <summary>
        /// Disables every input on the page; in the navigable wizard only Back stays available, so
        /// the user cannot move forward from a page with no port data.
        /// </summary>
        private void DisablePage()
        {
            this.primaryBtn.Enabled = false;
            this.backupBtn.Enabled = false;
            this.iscsiPortListView.Enabled = false;
            this.modifyBtn.Enabled = false;
            this.configureBtn.Enabled = false;
            this.checkBtn.Enabled = false;
            if (base.Wizard.IsNavigableWizard)
            {
                base.Wizard.SetWizardButtons(WizardButton.Back);
            }
        }

        /// <summary>
        /// Runs when the page is left in either direction. It reconciles the ports and hands
        /// sanDesc and device back to the wizard. It is skipped when either is null, for example
        /// when OnSetActive found no SANServer. The report lines VerifyiSCSIPorts adds here are not
        /// shown.
        /// </summary>
        protected internal override bool OnKillActive()
        {
            if ((this.sanDesc != null) && (this.device != null))
            {
                this.VerifyiSCSIPorts();
                base.Wizard.SetSANConfig(this.sanDesc);
                base.Wizard.SetDeviceConfig(this.device);
            }
            return true;
        }

        /// <summary>
        /// A role must be chosen before going back. The bridge node is written first so that the
        /// choice is kept in the configuration. null is returned when the check fails; an empty
        /// string is returned once the node is written.
        /// </summary>
        protected internal override string OnWizardBack()
        {
            if (!this.primaryBtn.Checked && !this.backupBtn.Checked)
            {
                MessageBox.Show("Select the primary or backup setting for this iSCSI bridge server. If this is your primary file system server select the primary setting or else select the backup setting.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }
            this.CreateiSCSIBridgeConfigurationNode();
            return "";
        }

        protected internal override string OnWizardNext()
        {
            // Cleared first so that lines from an earlier Next or Check do not mix into this run.
            this.report.ClearAll();
            if (!this.primaryBtn.Checked && !this.backupBtn.Checked)
            {
                MessageBox.Show("You must select the primary or backup setting for this bridge.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return null;
            }
            // Each step runs whatever the earlier ones reported, since their return values are
            // ignored; the whole run is judged by report.AllSuccess at the end.
            this.VerifyPrimaryOrBackupRole();
            this.VerifyiSCSIAdapterExists();
            this.VerifyFCAdapterExists();
            this.VerifyiSCSIPortSettings();
            this.ConfigureTargetDrives();
            this.WriteTargetName();
            // Must come before VerifyiSCSIPorts. AddNewPorts appends new ports under this bridge
            // node and, with no node, fails into its error message box instead of storing them.
            this.CreateiSCSIBridgeConfigurationNode();
            this.VerifyiSCSIPorts();
            // The cross-role and same-device subnet rules apply only to a redundant SAN or the MDS
            // SAN type.
            if (this.sanDesc.Redundant || (this.sanDesc.SANType == SANTypeEnum.Raid_iSCSI_MDS.ToString()))
            {
                this.ValidateAllSubnets();
            }
            // An empty string is returned only when every line succeeded; otherwise the report is
            // shown and null keeps the page.
            if (this.report.AllSuccess)
            {
                return "";
            }
            this.report.ShowDialog();
            return null;
        }

        /// <summary>
        /// Reconciles this server's stored ports with the ports detected on it, held in xdoc. Any
        /// stored port whose MAC is absent from xdoc is removed, so xdoc must already hold the
        /// detected ports when this runs. Nothing is changed when the live port list could not be
        /// read.
        /// </summary>
        private void VerifyiSCSIPorts()
        {
            bool portRemoved = false;
            if (!this.portsDetected)
            {
                this.report.AddLine(false, "The iSCSI ports could not be verified because the port list could not be read from the server.");
                return;
            }
            try
            {
                string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIBridgeConfiguration/iSCSIHBA[@MACAddress]", this.device.Hostname);
                XmlNodeList configuredPorts = this.sanDesc.SANConfigXmlDoc.SelectNodes(xpath);
                ArrayList removedPorts = new ArrayList();
                foreach (XmlElement element in configuredPorts)
                {
                    string macAddress = element.GetAttribute("MACAddress");
                    string ipAddress = element.GetAttribute("IPAddress");
                    string subnetMask = element.GetAttribute("SubnetMask");
                    string bandwidth = element.GetAttribute("BandwidthSubscribed");
                    string macXPath = string.Format("//iSCSIBridgeConfiguration/iSCSIHBA[@MACAddress='{0}']", macAddress);
                    if (this.xdoc.SelectSingleNode(macXPath) == null)
                    {
                        // A stored port that is missing by MAC may be the same port with a new
                        // MAC. A detected port with the same IP and mask receives the stored
                        // bandwidth, set on the xdoc element so that AddNewPorts copies it into
                        // the stored port.
                        string ipXPath = string.Format("//iSCSIBridgeConfiguration/iSCSIHBA[@IPAddress='{0}' and @SubnetMask='{1}']", ipAddress, subnetMask);
                        XmlNode replacement = this.xdoc.SelectSingleNode(ipXPath);
                        if (replacement != null)
                        {
                            XmlAttribute attribute = this.xdoc.CreateAttribute("BandwidthSubscribed");
                            attribute.Value = bandwidth;
                            replacement.Attributes.SetNamedItem(attribute);
                            this.report.AddLine(true, "Replaced iSCSI port with old MAC address " + macAddress);
                        }
                        // The old entry is removed even when a replacement was found. Setting
                        // portRemoved makes DeterminePortIdentifiers run, and AddNewPorts then
                        // stores the replacement under its new MAC.
                        removedPorts.Add(element);
                        this.report.AddLine(true, "Removed iSCSI port with MAC address " + macAddress + " since it wasn't detected on the server");
                        this.trapper.ReportChange("Removed iSCSI port " + macAddress);
                        portRemoved = true;
                    }
                }
                // Removal waits for a second loop so that configuredPorts is not changed while it
                // is being enumerated.
                foreach (XmlElement removed in removedPorts)
                {
                    removed.ParentNode.RemoveChild(removed);
                }
                XmlNodeList detectedPorts = this.xdoc.SelectNodes("//iSCSIBridgeConfiguration/iSCSIHBA");
                // New identifiers are assigned when nothing was stored yet, when a port was
                // removed, or when more ports are detected than were stored. For example, 2 stored
                // ports and 3 detected ones trigger the assignment.
                if ((configuredPorts.Count == 0) || portRemoved || (detectedPorts.Count > configuredPorts.Count))
                {
                    this.DeterminePortIdentifiers();
                }
                this.report.AddLine(true, "The iSCSI ports were successfully verified.");
            }
            catch (System.Exception exception)
            {
                base.log.Write("VerifyiSCSIPorts() " + exception.Message);
                this.report.AddLine(false, "An error occurred while verifying the iSCSI ports. See the event log for more information.");
            }
        }

        /// <summary>
        /// Creates this server's iSCSIBridgeConfiguration node with IsPrimary taken from the
        /// buttons. When the node already exists, only its IsPrimary is updated from the buttons,
        /// so no second node is appended. The device's DeviceConfiguration node must exist, or
        /// AppendChild is called on null.
        /// </summary>
        private void CreateiSCSIBridgeConfigurationNode()
        {
            string bridgeXPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIBridgeConfiguration", this.device.Hostname);
            XmlElement existing = this.sanDesc.SANConfigXmlDoc.SelectSingleNode(bridgeXPath) as XmlElement;
            if (existing != null)
            {
                existing.SetAttribute("IsPrimary", this.primaryBtn.Checked ? bool.TrueString : bool.FalseString);
                this.xmlNodeCreated = true;
                return;
            }
            // xmlNodeCreated is set after the first creation or update and is never cleared in
            // this class. Once it is set, later calls that find no node return without creating
            // one.
            if (this.xmlNodeCreated)
            {
                return;
            }
            string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration", this.device.Hostname);
            XmlElement deviceConfig = (XmlElement) this.sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
            XmlElement bridgeConfig = this.sanDesc.SANConfigXmlDoc.CreateElement("iSCSIBridgeConfiguration");
            XmlAttribute isPrimary = this.sanDesc.SANConfigXmlDoc.CreateAttribute("IsPrimary");
            if (this.primaryBtn.Checked)
            {
                isPrimary.Value = bool.TrueString;
            }
            else
            {
                isPrimary.Value = bool.FalseString;
            }
            bridgeConfig.Attributes.SetNamedItem(isPrimary);
            deviceConfig.AppendChild(bridgeConfig);
            this.xmlNodeCreated = true;
        }

        /// <summary>
        /// An empty string from the device sets the not-detected text that VerifyFCAdapterExists
        /// tests for. An exception is only logged, and the label keeps its current text.
        /// </summary>
        private void CheckFCCardExists()
        {
            try
            {
                string fcInfo = this.device.ISCSIBridgeConfiguration.GetFCCardInformation();
                if (fcInfo != string.Empty)
                {
                    this.fcLabel.Text = fcInfo;
                }
                else
                {
                    this.fcLabel.Text = "<Not detected>";
                }
            }
            catch (System.Exception exception)
            {
                base.log.Write("CheckFCCardExists() " + exception.Message);
            }
        }

        /// <summary>
        /// Chooses LogicalIds for newly detected ports and the SubnetId for this bridge. It gathers
        /// the ids held by stored ports in the same role pool (every device whose bridge node has
        /// the same IsPrimary, this one included) that share a masked subnet with any detected
        /// port. It then fills gaps or continues after the highest id. Example: matching ids 0 and
        /// 2 with one new port give it 1; ids 0 and 1 give it 2 under the existing SubnetId; no
        /// matching ids start at 0 under a fresh SubnetId.
        /// </summary>
        private void DeterminePortIdentifiers()
        {
            int nextId = 0;
            XmlNodeList poolPorts = null;
            ArrayList usedIds = new ArrayList();
            ArrayList freeIds = new ArrayList();
            bool isPrimary = false;
            // With neither button checked, isPrimary stays false, the same as the backup role.
            if (this.primaryBtn.Checked)
            {
                isPrimary = true;
            }
            else if (this.backupBtn.Checked)
            {
                isPrimary = false;
            }
            int subnetId = 0;
            // IsPrimary is matched as bool.ToString() text, True or False, which is the text
            // CreateiSCSIBridgeConfigurationNode writes.
            string xpath = string.Format("/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration[@IsPrimary='{0}']/iSCSIHBA", isPrimary.ToString());
            try
            {
                poolPorts = this.sanDesc.SANConfigXmlDoc.SelectNodes(xpath);
                if (poolPorts.Count > 0)
                {
                    XmlNodeList detectedPorts = this.xdoc.SelectNodes("//iSCSIBridgeConfiguration/iSCSIHBA");
                    foreach (XmlElement poolPort in poolPorts)
                    {
                        string poolIp = poolPort.Attributes.GetNamedItem("IPAddress").Value;
                        string poolMask = poolPort.Attributes.GetNamedItem("SubnetMask").Value;
                        uint poolSubnet = this.GetSubnet(poolIp, poolMask);
                        foreach (XmlElement detectedPort in detectedPorts)
                        {
                            string detectedIp = detectedPort.Attributes.GetNamedItem("IPAddress").Value;
                            string detectedMask = detectedPort.Attributes.GetNamedItem("SubnetMask").Value;
                            uint detectedSubnet = this.GetSubnet(detectedIp, detectedMask);
                            if (poolSubnet == detectedSubnet)
                            {
                                // The SubnetId comes from the matching pool port's bridge node;
                                // later matches overwrite it, so the last matching bridge that has
                                // a SubnetId wins.
                                if (poolPort.ParentNode.Attributes.GetNamedItem("SubnetId") != null)
                                {
                                    subnetId = int.Parse(poolPort.ParentNode.Attributes.GetNamedItem("SubnetId").Value);
                                }
                                int logicalId = int.Parse(poolPort.GetAttribute("LogicalId"));
                                // A pool port can match several detected ports, so IndexOf keeps
                                // each id once. LogicalId must be integer text for int.Parse.
                                if (usedIds.IndexOf(logicalId) == -1)
                                {
                                    usedIds.Add(logicalId);
                                }
                            }
                        }
                    }
                    // Walks the sorted ids and records values that were skipped over. Example:
                    // used ids {0, 2} leave freeIds [1] and nextId 3. Used ids {0, 1, 2} leave no
                    // free ids and nextId 3.
                    usedIds.Sort();
                    foreach (int id in usedIds)
                    {
                        while (id > nextId)
                        {
                            freeIds.Add(nextId);
                            nextId++;
                        }
                        nextId++;
                    }
                }
                // Any gap means some ids on this subnet are free; the list overload hands them out
                // in order under the subnet's existing SubnetId.
                if (freeIds.Count > 0)
                {
                    this.AddNewPorts(freeIds, subnetId);
                }
                else
                {
                    int newSubnetId;
                    // nextId of 0 means no same-role stored port shares a subnet with any detected
                    // port, so the bridge gets a new SubnetId. Otherwise it joins the subnet id
                    // found above.
                    if (nextId == 0)
                    {
                        newSubnetId = this.GetNextSubnetId(isPrimary);
                    }
                    else
                    {
                        newSubnetId = subnetId;
                    }
                    this.AddNewPorts(nextId, newSubnetId);
                }
            }
            catch (XPathException)
            {
                // On an XPath error the new ports are numbered from nextId as reached so far,
                // under a fresh SubnetId for the pool.
                int newSubnetId = this.GetNextSubnetId(isPrimary);
                this.AddNewPorts(nextId, newSubnetId);
            }
        }

        /// <summary>
        /// Appends every detected port not yet stored under this device's bridge node, matched by
        /// MAC through a path relative to that node, and hands out the ids in newIds in order.
        /// Ports beyond the end of the list get LogicalId -1; with newIds [1] and two new ports,
        /// the first gets 1 and the second -1. The bridge's SubnetId is then created or overwritten
        /// with subnetId.
        /// </summary>
        private void AddNewPorts(ArrayList newIds, int subnetId)
        {
            try
            {
                int index = 0;
                string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIBridgeConfiguration", this.device.Hostname);
                XmlNode bridgeConfig = this.sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
                XmlNodeList detectedPorts = this.xdoc.SelectNodes("//iSCSIBridgeConfiguration/iSCSIHBA");
                foreach (XmlElement port in detectedPorts)
                {
                    string macAddress = port.GetAttribute("MACAddress");
                    string portXPath = string.Format("iSCSIHBA[@MACAddress='{0}']", macAddress);
                    if (bridgeConfig.SelectSingleNode(portXPath) == null)
                    {
                        string logicalId = "-1";
                        if (index < newIds.Count)
                        {
                            logicalId = newIds[index].ToString();
                        }
                        index++;
                        // The attributes are set on the xdoc element itself, so xdoc keeps
                        // LogicalId and the default bandwidth as well.
                        port.SetAttribute("LogicalId", logicalId);
                        if (port.Attributes.GetNamedItem("BandwidthSubscribed") == null)
                        {
                            port.SetAttribute("BandwidthSubscribed", "0");
                        }
                        // A node owned by xdoc cannot be appended into another document directly
                        // (AppendChild throws ArgumentException), so a deep copy with its
                        // attributes is imported first.
                        XmlNode imported = this.sanDesc.SANConfigXmlDoc.ImportNode(port, true);
                        bridgeConfig.AppendChild(imported);
                        this.report.AddLine(true, "Added iSCSI port with the MAC address " + macAddress);
                        this.trapper.ReportChange("Added iSCSI port " + logicalId + " MAC " + macAddress);
                    }
                }
                // SubnetId is written whether or not any port was added.
                if (bridgeConfig.Attributes.GetNamedItem("SubnetId") == null)
                {
                    XmlAttribute attribute = this.sanDesc.SANConfigXmlDoc.CreateAttribute("SubnetId");
                    attribute.Value = subnetId.ToString();
                    bridgeConfig.Attributes.SetNamedItem(attribute);
                }
                else
                {
                    bridgeConfig.Attributes.GetNamedItem("SubnetId").Value = subnetId.ToString();
                }
            }
            catch (System.Exception exception)
            {
                // Errors here, such as a missing bridge node that leaves bridgeConfig null, are
                // logged and shown in a message box; they are not added to the report.
                base.log.Write("AddNewPorts(newIds) " + exception.Message);
                MessageBox.Show("An error occurred while attempting to save the port configuration. See the event log for more information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Works like the list overload, but gives new ports consecutive ids from startFromId:
        /// starting at 3 with two new ports gives 3 and 4. SubnetId is created or overwritten with
        /// nextSubnetId.
        /// </summary>
        private void AddNewPorts(int startFromId, int nextSubnetId)
        {
            int nextId = startFromId;
            try
            {
                string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIBridgeConfiguration", this.device.Hostname);
                XmlNode bridgeConfig = this.sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
                XmlNodeList detectedPorts = this.xdoc.SelectNodes("//iSCSIBridgeConfiguration/iSCSIHBA");
                foreach (XmlElement port in detectedPorts)
                {
                    string macAddress = port.GetAttribute("MACAddress");
                    string portXPath = string.Format("iSCSIHBA[@MACAddress='{0}']", macAddress);
                    if (bridgeConfig.SelectSingleNode(portXPath) == null)
                    {
                        string logicalId = nextId.ToString();
                        port.SetAttribute("LogicalId", logicalId);
                        nextId++;
                        if (port.Attributes.GetNamedItem("BandwidthSubscribed") == null)
                        {
                            port.SetAttribute("BandwidthSubscribed", "0");
                        }
                        XmlNode imported = this.sanDesc.SANConfigXmlDoc.ImportNode(port, true);
                        bridgeConfig.AppendChild(imported);
                        this.report.AddLine(true, "Added iSCSI port with the MAC address " + macAddress);
                        this.trapper.ReportChange("Added iSCSI port " + logicalId + " MAC " + macAddress);
                    }
                }
                if (bridgeConfig.Attributes.GetNamedItem("SubnetId") == null)
                {
                    XmlAttribute attribute = this.sanDesc.SANConfigXmlDoc.CreateAttribute("SubnetId");
                    attribute.Value = nextSubnetId.ToString();
                    bridgeConfig.Attributes.SetNamedItem(attribute);
                }
                else
                {
                    bridgeConfig.Attributes.GetNamedItem("SubnetId").Value = nextSubnetId.ToString();
                }
            }
            catch (System.Exception exception)
            {
                base.log.Write("AddNewPorts() " + exception.Message);
                MessageBox.Show("An error occurred while attempting to update the configuration XML. See the event log for more information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Like ConfigureTargetDrives, this copies the file system config to a server that is not
        /// the primary one first. A copy error is shown, but the target drive dialog still opens
        /// for this host.
        /// </summary>
        private void configureBtn_Click(object sender, EventArgs e)
        {
            string primaryServer = this.sanDesc.GetFSServerName(true);
            if (primaryServer.Trim().ToLower() != this.device.Hostname.Trim().ToLower())
            {
                string error = this.CopyFSConfigFile(primaryServer);
                if (string.Empty != error)
                {
                    MessageBox.Show(error, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            TargetDriveConfig config = new TargetDriveConfig();
            config.BridgeServer = this.device.Hostname;
            config.Log = base.log;
            config.ShowDialog();
        }

        /// <summary>
        /// Lets the user retype the IP address and mask of the selected port. When subnet rules
        /// apply, the new subnet is checked against the other role's pool. The change is then sent
        /// to the device and mirrored into xdoc, the stored configuration and the list row.
        /// MultiSelect is off, so the loop handles at most one row.
        /// </summary>
        private void modifyBtn_Click(object sender, EventArgs e)
        {
            // Outside the navigable wizard the user must confirm first; answering No leaves
            // everything unchanged.
            if (!base.Wizard.IsNavigableWizard && (MessageBox.Show("Before you change the IP address of this iSCSI port, you must remove all iSCSI clients that are configured to use the current IP configuration to correctly manage iSCSI load balancing. Continue to change the IP configuration ?", "K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.No))
            {
                return;
            }
            if (!this.primaryBtn.Checked && !this.backupBtn.Checked)
            {
                MessageBox.Show("You must select the primary or backup setting for this bridge.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            foreach (int index in this.iscsiPortListView.SelectedIndices)
            {
                // Columns 0 to 2 hold the MAC, IP and mask, in the order PopulateiSCSIPorts adds
                // them.
                string macAddress = this.iscsiPortListView.Items[index].SubItems[0].Text;
                string ipAddress = this.iscsiPortListView.Items[index].SubItems[1].Text;
                string subnetMask = this.iscsiPortListView.Items[index].SubItems[2].Text;
                ModifyIP dialog = new ModifyIP();
                dialog.IPAddress = ipAddress;
                dialog.SubnetMask = subnetMask;
                dialog.MACAddress = macAddress;
                dialog.AllowDHCPConfigurationEdit(false);
                // Cancelling the dialog skips this row without any change.
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    continue;
                }
                ipAddress = dialog.IPAddress;
                subnetMask = dialog.SubnetMask;
                // A primary bridge is checked against the backup pool (IsPrimary False) and a
                // backup bridge against the primary pool. A conflict shows the report and returns
                // before the device is changed.
                if (this.sanDesc.Redundant || (this.sanDesc.SANType == SANTypeEnum.Raid_iSCSI_MDS.ToString()))
                {
                    this.report.ClearAll();
                    if (this.primaryBtn.Checked)
                    {
                        if (!this.ValidateSubnet(ipAddress, subnetMask, false))
                        {
                            this.report.ShowDialog();
                            return;
                        }
                    }
                    else if (!this.ValidateSubnet(ipAddress, subnetMask, true))
                    {
                        this.report.ShowDialog();
                        return;
                    }
                }
                try
                {
                    if (this.device.ISCSIBridgeConfiguration.SetISCSIPortConfiguration(macAddress, ipAddress, subnetMask))
                    {
                        this.trapper.ReportChange("iSCSI port configuration change " + macAddress + " , " + ipAddress + " , " + subnetMask);
                        // A non-empty iscsiPortConfig means live port XML was read, so xdoc holds
                        // this MAC and can be updated.
                        if (this.iscsiPortConfig != string.Empty)
                        {
                            string portXPath = string.Format("//iSCSIBridgeConfiguration/iSCSIHBA[@MACAddress='{0}']", macAddress);
                            XmlElement port = (XmlElement) this.xdoc.SelectSingleNode(portXPath);
                            port.Attributes.GetNamedItem("IPAddress").Value = ipAddress;
                            port.Attributes.GetNamedItem("SubnetMask").Value = subnetMask;
                            string configXPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIBridgeConfiguration/iSCSIHBA[@MACAddress='{1}']", this.device.Hostname, macAddress);
                            XmlNode configPort = this.sanDesc.SANConfigXmlDoc.SelectSingleNode(configXPath);
                            string bandwidth = "0";
                            if (configPort != null)
                            {
                                configPort.Attributes.GetNamedItem("IPAddress").Value = ipAddress;
                                configPort.Attributes.GetNamedItem("SubnetMask").Value = subnetMask;
                                // The stored port's subscribed bandwidth is reset to 0 after its
                                // address changes.
                                configPort.Attributes.GetNamedItem("BandwidthSubscribed").Value = "0";
                            }
                            else
                            {
                                // With no stored port for this MAC, the bandwidth shown is taken
                                // from a stored port that already has the new address and mask;
                                // only the list row shows it.
                                string ipXPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIBridgeConfiguration/iSCSIHBA[@IPAddress='{1}' and @SubnetMask='{2}']", this.device.Hostname, ipAddress, subnetMask);
                                XmlNode samePort = this.sanDesc.SANConfigXmlDoc.SelectSingleNode(ipXPath);
                                if (samePort != null)
                                {
                                    bandwidth = samePort.Attributes.GetNamedItem("BandwidthSubscribed").Value;
                                }
                            }
                            this.iscsiPortListView.Items[index].SubItems[1].Text = ipAddress;
                            this.iscsiPortListView.Items[index].SubItems[2].Text = subnetMask;
                            if (bandwidth != "0")
                            {
                                this.iscsiPortListView.Items[index].SubItems[3].Text = bandwidth + " MB\\sec";
                            }
                            else
                            {
                                this.iscsiPortListView.Items[index].SubItems[3].Text = "0 MB\\sec";
                            }
                            // Makes the next PopulateiSCSIPorts read the stored configuration
                            // instead of the live port list.
                            this.portConfigChanged = true;
                            if (!base.Wizard.IsNavigableWizard)
                            {
                                MessageBox.Show("iSCSI port IP address and subnet mask successfully modified. Reboot the server for changes to take effect", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                            else
                            {
                                MessageBox.Show("iSCSI port IP address and subnet mask successfully modified.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                        }
                        else
                        {
                            MessageBox.Show("Error setting the iSCSI port configuration", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error setting the iSCSI port configuration", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
                catch (XPathException exception)
                {
                    // The device already accepted the change, so the row still shows the new
                    // values; only the XML update failed, and it is only logged.
                    this.iscsiPortListView.Items[index].SubItems[1].Text = ipAddress;
                    this.iscsiPortListView.Items[index].SubItems[2].Text = subnetMask;
                    base.log.Write("iSCSI configuration has taken effect on the device. Error updating XML configuration");
                    base.log.Write("Modify iSCSI port config " + exception.Message);
                }
                catch (System.Exception exception)
                {
                    // Any other failure is reported as a connection problem and logged; the row
                    // keeps its old values.
                    MessageBox.Show("Server connection error while attempting to set the iSCSI port configuration. Check network connectivity to the server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    base.log.Write("Modify iSCSI port config: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Runs the Next checks on demand and always shows the report, but does not write the
        /// target name. The FC check is skipped for the Raid_iSCSI SAN type, and the bridge node is
        /// created only in the navigable wizard.
        /// </summary>
        private void checkBtn_Click(object sender, EventArgs e)
        {
            if (!this.primaryBtn.Checked && !this.backupBtn.Checked)
            {
                MessageBox.Show("You must select the primary or backup setting for this bridge.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            this.report.ClearAll();
            this.VerifyPrimaryOrBackupRole();
            this.VerifyiSCSIAdapterExists();
            if (this.sanDesc.SANType != SANTypeEnum.Raid_iSCSI.ToString())
            {
                this.VerifyFCAdapterExists();
            }
            this.VerifyiSCSIPortSettings();
            this.ConfigureTargetDrives();
            if (base.Wizard.IsNavigableWizard)
            {
                this.CreateiSCSIBridgeConfigurationNode();
            }
            this.VerifyiSCSIPorts();
            if (this.sanDesc.Redundant || (this.sanDesc.SANType == SANTypeEnum.Raid_iSCSI_MDS.ToString()))
            {
                this.ValidateAllSubnets();
            }
            this.report.ShowDialog();
        }

        private string CreateDummyFSConfigFile()
        {
            string config = "[StripeGroup VStripe]\r\n";
            try
            {
                int port;
                ChannelSettings.GetStorageUtilityChannelSettings("IxmeZo K2 Config", out port);
                Type type = typeof(IFileSystemMgr);
                string url = string.Format("tcp://{0}:{1}/FileSystemMgr", this.device.Hostname, port);
                IFileSystemMgr fileSystemMgr = Activator.GetObject(type, url) as IFileSystemMgr;
                ArrayList disks = fileSystemMgr.GetLogicalDisksInfo();
                int nodeIndex = 0;
                // Each entry of the disk list must be a string array with at least one element.
                foreach (string[] disk in disks)
                {
                    config = config + "Node " + disk[0] + " " + nodeIndex + "\r\n";
                    nodeIndex++;
                }
            }
            catch (System.Exception exception)
            {
                base.log.Write("Failed to get logical disk information from server " + this.device.Hostname + " " + exception.Message);
                return null;
            }
            return config;
        }

        /// <summary>
        /// Returns string.Empty on success and a user-facing error text otherwise; callers test for
        /// string.Empty. The MDS types generate the config, other types fetch it from sourceSvr,
        /// and a null config maps to the missing-file message.
        /// </summary>
        private string CopyFSConfigFile(string sourceSvr)
        {
            try
            {
                string config;
                if ((this.sanDesc.SANType == SANTypeEnum.Raid_iSCSI_MDS.ToString()) || (this.sanDesc.SANType == SANTypeEnum.Raid_iSCSI_MDS_Redundant.ToString()))
                {
                    config = this.CreateDummyFSConfigFile();
                }
                else
                {
                    config = this.device.FSServerConfiguration.GetFSConfigurationFileFromServer(sourceSvr);
                }
                if (config == null)
                {
                    return "Could not locate file system config file in the SNFS install directory on " + sourceSvr + ". Make sure that default.cfg exists in the SNFS config directory on the primary server.";
                }
                if (!this.device.ISCSIBridgeConfiguration.SetFSConfigurationFile(config))
                {
                    return "Unable to save the file system config file from the server " + sourceSvr + " to the local root directory.";
                }
            }
            catch (System.Exception exception)
            {
                base.log.Write("CopyFSConfigFile() " + exception.Message);
                return "An error occurred while trying to copy file system config file from " + sourceSvr + ". Check the event log for more information.";
            }
            return string.Empty;
        }

        private bool VerifyiSCSIPortSettings()
        {
            bool allConfigured = true;
            foreach (ListViewItem item in this.iscsiPortListView.Items)
            {
                string ipAddress = item.SubItems[1].Text;
                if ((string.Compare(ipAddress, "0.0.0.0") == 0) || (ipAddress == string.Empty))
                {
                    allConfigured = false;
                    break;
                }
            }
            if (allConfigured)
            {
                this.report.AddLine(true, "All iSCSI ports have been configured.");
            }
            else
            {
                this.report.AddLine(false, "One or more iSCSI ports do not have an IP address configured. Please set an IP Address for all the iSCSI ports on this server.");
            }
            return allConfigured;
        }

        /// <summary>
        /// Relies on the label text set by PopulateiSCSIPorts. The not-detected text (any letter
        /// case) or an empty label fails. Returns true either way, because the outcome lives only
        /// in the report.
        /// </summary>
        private bool VerifyiSCSIAdapterExists()
        {
            if ((string.Compare(this.iscsiLabel.Text, "<Not detected>", true) == 0) || (this.iscsiLabel.Text == string.Empty))
            {
                this.report.AddLine(false, "Could not detect any iSCSI adapters on this server. Make sure that the iSCSI adapters are installed correctly.");
            }
            else
            {
                this.report.AddLine(true, "iSCSI adapter was detected.");
            }
            return true;
        }

        /// <summary>
        /// The Raid_iSCSI SAN type always passes, since it needs no Fibre Channel adapter. Returns
        /// true either way.
        /// </summary>
        private bool VerifyFCAdapterExists()
        {
            if ((this.sanDesc.SANType != SANTypeEnum.Raid_iSCSI.ToString()) && ((string.Compare(this.fcLabel.Text, "<Not detected>", true) == 0) || (this.fcLabel.Text == string.Empty)))
            {
                this.report.AddLine(false, "Could not detect any Fibre Channel adapters on this server. Make sure that the FC adapter is installed correctly.");
            }
            else
            {
                this.report.AddLine(true, "Fibre Channel adapter was detected.");
            }
            return true;
        }

        /// <summary>
        /// The chosen role must not contradict this server's file system role. A consistent role
        /// adds no line at all, and the method returns true either way.
        /// </summary>
        private bool VerifyPrimaryOrBackupRole()
        {
            string primaryServer = this.sanDesc.GetFSServerName(true);
            string backupServer = this.sanDesc.GetFSServerName(false);
            if (this.backupBtn.Checked && (string.Compare(this.device.Hostname, primaryServer, true) == 0))
            {
                this.report.AddLine(false, "This server is a primary file system server. It cannot be a backup bridge server. Change the bridge redundancy selection to primary");
            }
            else if (this.primaryBtn.Checked && (string.Compare(this.device.Hostname, backupServer, true) == 0))
            {
                this.report.AddLine(false, "This server is a backup file system server. It cannot be a primary bridge server. Change the bridge redundancy selection to backup");
            }
            return true;
        }

        /// <summary>
        /// Writes one of two fixed target names, the first when primary is checked and the second
        /// otherwise, and reports the outcome. Returns true either way.
        /// </summary>
        private bool WriteTargetName()
        {
            if (this.primaryBtn.Checked)
            {
                if (this.device.ISCSIBridgeConfiguration.WritePersistentTargetName("iqn.2004-11.com.ixmezogroup:agvtarget"))
                {
                    this.report.AddLine(true, "Wrote target name to the registry : iqn.2004-11.com.ixmezogroup:agvtarget");
                }
                else
                {
                    this.report.AddLine(false, "Could not write target name iqn.2004-11.com.ixmezogroup:agvtarget to the server registry");
                }
            }
            else if (this.device.ISCSIBridgeConfiguration.WritePersistentTargetName("iqn.2004-11.com.ixmezogroup:bgvtarget"))
            {
                this.report.AddLine(true, "Wrote target name to the registry : iqn.2004-11.com.ixmezogroup:bgvtarget");
            }
            else
            {
                this.report.AddLine(false, "Could not write target name  iqn.2004-11.com.ixmezogroup:bgvtarget to the server registry");
            }
            return true;
        }

        /// <summary>
        /// checkAgainstPrimaryPool selects the pool by its IsPrimary text, across every device. One
        /// failure line is added for each pool port on the same masked subnet, and valid becomes
        /// false. An exception is logged and valid is returned as computed so far.
        /// </summary>
        private bool ValidateSubnet(string ipAddress, string subnetMask, bool checkAgainstPrimaryPool)
        {
            bool valid = true;
            string xpath = string.Format("/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration[@IsPrimary='{0}']/iSCSIHBA", checkAgainstPrimaryPool.ToString());
            try
            {
                uint subnet = this.GetSubnet(ipAddress, subnetMask);
                XmlNodeList poolPorts = this.sanDesc.SANConfigXmlDoc.SelectNodes(xpath);
                if (poolPorts.Count > 0)
                {
                    foreach (XmlElement port in poolPorts)
                    {
                        string portIp = port.Attributes.GetNamedItem("IPAddress").Value;
                        string portMask = port.Attributes.GetNamedItem("SubnetMask").Value;
                        uint portSubnet = this.GetSubnet(portIp, portMask);
                        if (subnet == portSubnet)
                        {
                            this.report.AddLine(false, "Subnet conflict detected : iSCSI port " + ipAddress + " , " + subnetMask + " is on the same subnet as " + portIp + " , " + portMask + " Make sure that your primary and backup iSCSI ports are on different subnets.");
                            valid = false;
                        }
                    }
                }
            }
            catch (System.Exception exception)
            {
                base.log.Write("ValidateSubnet() " + exception.Message);
            }
            return valid;
        }

        /// <summary>
        /// Checks every stored port of this device against the other role's pool, and each port
        /// after the first against the first port's subnet. Example: ports on subnets X, X and Y
        /// add one same-device failure line. Errors are only logged, and it returns true.
        /// </summary>
        private bool ValidateAllSubnets()
        {
            try
            {
                string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIBridgeConfiguration/iSCSIHBA[@MACAddress]", this.device.Hostname);
                XmlNodeList ports = this.sanDesc.SANConfigXmlDoc.SelectNodes(xpath);
                int count = 0;
                string firstIp = string.Empty;
                string firstMask = string.Empty;
                uint firstSubnet = 0;
                foreach (XmlElement port in ports)
                {
                    string ipAddress = port.Attributes.GetNamedItem("IPAddress").Value;
                    string subnetMask = port.Attributes.GetNamedItem("SubnetMask").Value;
                    if (count == 0)
                    {
                        firstIp = ipAddress;
                        firstMask = subnetMask;
                        firstSubnet = this.GetSubnet(firstIp, firstMask);
                    }
                    if (this.primaryBtn.Checked)
                    {
                        this.ValidateSubnet(ipAddress, subnetMask, false);
                    }
                    else
                    {
                        this.ValidateSubnet(ipAddress, subnetMask, true);
                    }
                    if (count != 0)
                    {
                        uint subnet = this.GetSubnet(ipAddress, subnetMask);
                        if (subnet != firstSubnet)
                        {
                            this.report.AddLine(false, "Subnet conflict detected : All iSCSI ports on this device must be on the same subnet");
                        }
                    }
                    count++;
                }
            }
            catch (System.Exception exception)
            {
                base.log.Write("ValidateAllSubnets() " + exception.Message);
            }
            return true;
        }

        /// <summary>
        /// Returns the smallest SubnetId not yet used in the pool by walking the sorted ids: {0, 1,
        /// 3} gives 2, {1, 2} gives 0, and none gives 0. Bridges without a SubnetId are ignored.
        /// Exceptions are swallowed, and the value reached so far is returned.
        /// </summary>
        private int GetNextSubnetId(bool primaryPool)
        {
            int nextId = 0;
            XmlNodeList bridgeConfigs = null;
            ArrayList usedIds = new ArrayList();
            string xpath = string.Format("/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration[@IsPrimary='{0}']", primaryPool.ToString());
            try
            {
                bridgeConfigs = this.sanDesc.SANConfigXmlDoc.SelectNodes(xpath);
                if (bridgeConfigs.Count > 0)
                {
                    foreach (XmlElement bridgeConfig in bridgeConfigs)
                    {
                        if (bridgeConfig.GetAttribute("SubnetId") != string.Empty)
                        {
                            int subnetId = int.Parse(bridgeConfig.GetAttribute("SubnetId"));
                            usedIds.Add(subnetId);
                        }
                    }
                    usedIds.Sort();
                    foreach (int id in usedIds)
                    {
                        if (id > nextId)
                        {
                            break;
                        }
                        nextId++;
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return nextId;
        }

        protected override void Dispose(bool disposing)
        {
            // components is only disposed when it was set; base.Dispose then releases the child
            // controls.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private Button checkBtn;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private Button configureBtn;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Set after a successful Modify. It makes PopulateiSCSIPorts read the stored configuration
        /// and take each port's bandwidth from its own attribute.
        /// </summary>
        private bool portConfigChanged;
        /// <summary>
        /// True only when the latest PopulateiSCSIPorts loaded live port XML; without it
        /// VerifyiSCSIPorts adds a failure line and changes nothing.
        /// </summary>
        private bool portsDetected;
        private PictureBox pictureBox1;
        private RadioButton primaryBtn;
        private RadioButton backupBtn;
        private ListView iscsiPortListView;
        private Label iscsiLabel;
        private Label fcLabel;
        private Button modifyBtn;
        /// <summary>
        /// Raw port XML filled by GetISCSIPortConfiguration; modifyBtn_Click treats a non-empty
        /// value as a sign that xdoc holds the live ports.
        /// </summary>
        private string iscsiPortConfig = "";
        private SANDescriptor sanDesc;
        private SANServer device;
        /// <summary>
        /// One report form is shared by every check; lines accumulate until ClearAll.
        /// </summary>
        private ValidationReportFrm report = new ValidationReportFrm();
        /// <summary>
        /// Holds the ports detected on the device. The reconcile and id steps add LogicalId and
        /// BandwidthSubscribed to its elements before copying them into sanDesc.
        /// </summary>
        private System.Xml.XmlDocument xdoc;
        /// <summary>
        /// Set once the bridge node has been created or updated; CreateiSCSIBridgeConfigurationNode
        /// uses it to avoid appending a second node.
        /// </summary>
        private bool xmlNodeCreated;
    }
}
