/*
 * Loads the device's network configuration as XML into a private document and shows one list row
 * per NetworkAdapter element. The user can change a non-control port through a ModifyIP dialog
 * that writes straight to the device. OnSetActive takes the SANDescriptor and Device from the
 * wizard and fills the list. If loading fails, a navigable wizard leaves the page disabled;
 * otherwise the page falls back to the adapters saved in the SAN document and stays read-only.
 * Edits update the device, the local document and the row. OnKillActive copies the local
 * NetworkConfiguration children into the matching Device element of the SAN document, then hands
 * both objects back to the wizard.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Configuration;
using System.Xml.XPath;
using System.Xml;
using System.Text.RegularExpressions;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// ServerNetworkConfigPg :  This wizard page class retrieves the list of Ethernet ports
	/// on the device and displays them. It also lets the user modify the ports IP configuration.
	/// </summary>
	public class ServerNetworkConfigPg : WizardPage
	{
        /// <summary>
        /// Raw XML text returned by the device; while it is empty, OnKillActive and the Modify
        /// handler leave both XML documents untouched.
        /// </summary>
        private string nwConfig = "";
        private SANDescriptor sanDesc;
        private Device device;
        /// <summary>
        /// Set after a successful edit, so that the next population takes its rows from the SAN
        /// document instead of the freshly loaded device XML.
        /// </summary>
        private bool nwConfigChanged;
        /// <summary>
        /// Local copy of the device configuration, edited in place by the Modify handler and copied
        /// into the SAN document by OnKillActive.
        /// </summary>
        private XmlDocument xdoc;
        /// <summary>
        /// Per-instance guard so that CreateNetworkConfigurationNode appends its element at most
        /// once, however often Next or Back is pressed.
        /// </summary>
        private bool xmlNodeCreated;
        private System.Windows.Forms.ListView portList;
        private System.Windows.Forms.Label instructionText;
        private System.Windows.Forms.ColumnHeader columnHeaderPort;
        private System.Windows.Forms.ColumnHeader columnHeaderMAC;
        private System.Windows.Forms.ColumnHeader columnHeaderIP;
        private System.Windows.Forms.ColumnHeader columnHeaderSubnet;
        private System.Windows.Forms.ColumnHeader columnHeaderDHCP;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button modifyBtn;
		private System.ComponentModel.IContainer components;

		public ServerNetworkConfigPg()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			xdoc = new XmlDocument();
			// With no resolver, loading the device XML does not fetch external DTDs or entities.
			xdoc.XmlResolver = null;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose, not from a finalizer.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ServerNetworkConfigPg));
            this.portList = new System.Windows.Forms.ListView();
            this.columnHeaderPort = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderDHCP = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderMAC = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderIP = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderSubnet = new System.Windows.Forms.ColumnHeader();
            this.instructionText = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.modifyBtn = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // portList
            // 
            this.portList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.portList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderPort,
            this.columnHeaderDHCP,
            this.columnHeaderMAC,
            this.columnHeaderIP,
            this.columnHeaderSubnet});
            this.portList.FullRowSelect = true;
            this.portList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.portList.LabelEdit = true;
            this.portList.Location = new System.Drawing.Point(8, 88);
            this.portList.MultiSelect = false;
            this.portList.Name = "portList";
            this.portList.Size = new System.Drawing.Size(524, 184);
            this.portList.TabIndex = 0;
            this.portList.View = System.Windows.Forms.View.Details;
            // 
            // columnHeaderPort
            // 
            this.columnHeaderPort.Text = "Port";
            this.columnHeaderPort.Width = 96;
            // 
            // columnHeaderDHCP
            // 
            this.columnHeaderDHCP.Text = "DHCP";
            // 
            // columnHeaderMAC
            // 
            this.columnHeaderMAC.Text = "MAC Address";
            this.columnHeaderMAC.Width = 109;
            // 
            // columnHeaderIP
            // 
            this.columnHeaderIP.Text = "IP Address";
            this.columnHeaderIP.Width = 109;
            // 
            // columnHeaderSubnet
            // 
            this.columnHeaderSubnet.Text = "Subnet";
            this.columnHeaderSubnet.Width = 124;
            // 
            // instructionText
            // 
            this.instructionText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.instructionText.BackColor = System.Drawing.SystemColors.Control;
            this.instructionText.Location = new System.Drawing.Point(72, 16);
            this.instructionText.Name = "instructionText";
            this.instructionText.Size = new System.Drawing.Size(452, 56);
            this.instructionText.TabIndex = 2;
            this.instructionText.Text = "The following list identifies all the Ethernet ports found on this device. You c" +
                "an modify the IP address and subnet of all ports that are not DHCP enabled by se" +
                "lecting the appropriate row and clicking the \"Modify\" button.";
            this.instructionText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(24, 24);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.TabIndex = 3;
            this.pictureBox1.TabStop = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.modifyBtn);
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.Controls.Add(this.instructionText);
            this.groupBox1.Controls.Add(this.portList);
            this.groupBox1.Location = new System.Drawing.Point(8, 24);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(540, 312);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Network Configuration";
            // 
            // modifyBtn
            // 
            this.modifyBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.modifyBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.modifyBtn.Location = new System.Drawing.Point(8, 280);
            this.modifyBtn.Name = "modifyBtn";
            this.modifyBtn.TabIndex = 4;
            this.modifyBtn.Text = "&Modify...";
            this.modifyBtn.Click += new System.EventHandler(this.modifyBtn_Click);
            // 
            // ServerNetworkConfigPg
            // 
            this.Controls.Add(this.groupBox1);
            this.Name = "ServerNetworkConfigPg";
            this.Size = new System.Drawing.Size(556, 376);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

        #region OnSetActive OnKillActive OnWizardNext OnWizardBack
        /// <summary>
        /// Returns false only if the base page refuses or there is no device; a failed port load
        /// still returns true, leaving the page shown but disabled.
        /// </summary>
        protected internal override bool OnSetActive()
        {
            if (!base.OnSetActive())
                return (false);

            // Get the DeviceConfig and the SANDescriptor and Device
            sanDesc = Wizard.GetSANConfig();
            device = Wizard.GetDeviceConfig();

            // Without a device there is no hostname for the XPath queries and nothing to query, so
            // the page is not activated.
            if (device == null)
            {
                return (false);
            }

            if (Wizard.IsNavigableWizard)
            {
                Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Next);
                Wizard.Text = "Network Configuration - " + device.Hostname;
            }

            // The page can be activated repeatedly, and PopulateEthernetPorts only adds rows, so
            // old rows are cleared first.
            portList.Items.Clear();
            // A false result covers both a failed navigable load (no rows) and the read-only
            // fallback (rows from the saved configuration); either way, Modify is turned off.
            if (!PopulateEthernetPorts())
            {
                DisablePage();

                if (Wizard.IsNavigableWizard)
                {
                    Wizard.SetWizardButtons(WizardButton.Back);
                }
            }

            return (true);
        }

        /// <summary>
        /// Turns off Modify and, in a navigable wizard, leaves only Back available so the user
        /// cannot continue with an unreadable configuration.
        /// </summary>
        private void DisablePage()
        {
            modifyBtn.Enabled = false;

            if (Wizard.IsNavigableWizard)
            {
                Wizard.SetWizardButtons(WizardButton.Back);
            }
        }

        // Request the list of ethernet ports and display them
        bool PopulateEthernetPorts()
        {
            // Returns true only when the device's own XML was loaded; the fallback path may fill
            // rows yet still returns false.
            XmlNodeList nwAdapters = null;
            bool succeed = false;

            try
            {
                device.NetworkConfiguration.GetNetworkConfiguration(ref nwConfig);
                xdoc.LoadXml(nwConfig);
                // The descendant axis finds NetworkAdapter children of any NetworkConfiguration
                // element in the device XML.
                nwAdapters = xdoc.SelectNodes("//NetworkConfiguration/NetworkAdapter");
                succeed = true;
            }
            catch (Exception e)
            {
                log.Write("PopulateEthernetPorts: " + e.Message);
            }

            // Outside a navigable wizard, the saved SAN configuration stands in for the device,
            // and the warning tells the user the rows are read-only.
            if (!succeed && !Wizard.IsNavigableWizard)
            {
                try
                {
                    // The hostname is placed inside a single-quoted XPath literal to pick this
                    // device's adapters.
                    string path = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/NetworkConfiguration/NetworkAdapter", device.Hostname);
                    nwAdapters = sanDesc.SANConfigXmlDoc.SelectNodes(path);

                    // Display a message so the user knows this is read-only
                    MessageBox.Show("Unable to retrieve the network configuration from the " +
                        "device. This page will display read only information from the saved " +
                        "configuration", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception e)
                {
                    log.Write(e.Message);
                }
            }
            else if (!succeed && Wizard.IsNavigableWizard)
            {
                // The message is kept for the wizard to show, and the method returns before any
                // row is added.
                receiveFocusMessage = "Unable to retrieve the network configuration " +
                    "from the device";
                return (false);
            }
            else if (nwConfigChanged)
            {
                try
                {
                    string path = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/NetworkConfiguration/NetworkAdapter", device.Hostname);
                    nwAdapters = sanDesc.SANConfigXmlDoc.SelectNodes(path);
                }
                catch (Exception e)
                {
                    log.Write(e.Message);
                }
            }

            ListViewItem item;
            bool dhcpSetting;

            // Populate list view
            foreach (XmlElement adapter in nwAdapters)
            {
                item = new ListViewItem();
                item.Text = NicNames(adapter.GetAttribute("Label"));

                // Boolean.Parse accepts "True" or "False" in any case; an absent attribute yields
                // an empty string, and parsing it throws.
                dhcpSetting = Boolean.Parse(adapter.GetAttribute("DHCPEnabled"));
                if (dhcpSetting)
                {
                    // Row layout is Port, DHCP, MAC, IP, Subnet, which gives sub-item indices 0 to
                    // 4 that modifyBtn_Click reads back by position.
                    item.SubItems.Add("Yes");
                }
                else
                {
                    item.SubItems.Add("No");
                }

                item.SubItems.Add(adapter.GetAttribute("MACAddress"));
                item.SubItems.Add(adapter.GetAttribute("IPAddress"));
                item.SubItems.Add(adapter.GetAttribute("SubnetMask"));
                portList.Items.Add(item);
            }

            return (succeed);
        }

        protected internal override string OnWizardNext()
        {
            // Makes sure a NetworkConfiguration element exists under this device's
            // DeviceConfiguration in the SAN document.
            CreateNetworkConfigurationNode();

            // Return empty to tell the wizard manager that it can proceed
            // to the next page
            return ("");
        }

        protected internal override bool OnKillActive()
        {
            // Both objects come from OnSetActive; if activation stopped early, nothing is copied
            // or handed back.
            if (sanDesc != null && device != null)
            {
                // Only a successful device load supplies xdoc content worth copying; in fallback
                // mode the SAN document keeps its saved adapters.
                if (nwConfig != String.Empty)
                {
                    XmlElement root = (XmlElement)xdoc.SelectSingleNode("//NetworkConfiguration");
                    string path = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/NetworkConfiguration", device.Hostname);
                    XmlElement nwConfiguration = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(path);
                    // Replaces the children of the first matching SAN element; attributes on that
                    // element itself are left as they were.
                    nwConfiguration.InnerXml = root.InnerXml;
                }
                // The objects are returned to the wizard even when no XML was copied.
                Wizard.SetSANConfig(sanDesc);
                Wizard.SetDeviceConfig(device);
            }

            return (true);
        }

        protected internal override string OnWizardBack()
        {
            CreateNetworkConfigurationNode();

            // Return empty to tell the wizard manager that it can proceed
            // to the previous page
            return ("");
        }

        // Create the Network Configuration node
        private void CreateNetworkConfigurationNode()
        {
            if (!xmlNodeCreated)
            {
                // The device's DeviceConfiguration element must already exist in the SAN document,
                // since the result is cast and appended to without a check.
                string path = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname);
                XmlElement devcfg = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(path);
                XmlElement nwConfiguration = sanDesc.SANConfigXmlDoc.CreateElement("NetworkConfiguration");
                devcfg.AppendChild(nwConfiguration);
                xmlNodeCreated = true;
            }
        }
        #endregion

        #region Modify button
        // Modify the IP configuration
        private void modifyBtn_Click(object sender, EventArgs e)
        {
            // MultiSelect is off, so the collection holds zero or one index.
            ListView.SelectedIndexCollection indexes = portList.SelectedIndices;

            if (indexes.Count == 0)
            {
                MessageBox.Show("You must select a row to modify. Your control port should " +
                    "not be modified using this application. You may modify additional " +
                    "Ethernet ports if they are available");
                return;
            }

            foreach (int index in indexes)
            {
                // Don't edit the primary port because that could 'break' the connection
                // between the device and this application
                if (index == 0)
                {
                    MessageBox.Show("You cannot modify the control Ethernet port using " +
                        "this application. You may modify it using the operating " +
                        "system's network configuration tools on the device",
                        "K2 System Configuration", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    continue;
                }

                // Sub-item 1 is the DHCP column, so nicName holds "Yes" or "No"; sub-items 2 to 4
                // are MAC, IP and subnet.
                string nicName = portList.Items[index].SubItems[1].Text;
                string macAddress = portList.Items[index].SubItems[2].Text;
                string ipAddress = portList.Items[index].SubItems[3].Text;
                string subnet = portList.Items[index].SubItems[4].Text;

                ModifyIP modifyPort = new ModifyIP();
                modifyPort.IPAddress = ipAddress;
                modifyPort.SubnetMask = subnet;
                modifyPort.MACAddress = macAddress;

                if (nicName == "Yes")
                {
                    modifyPort.DHCP = true;
                }
                else
                {
                    modifyPort.DHCP = false;
                }

                // Use a flag for sanity checking
                bool performUpdate = false;
                // The dialog starts from the row's current values; only OK leads to any change.
                DialogResult result = modifyPort.ShowDialog();

                if (result == DialogResult.OK)
                {
                    // Sanity check
                    if (nicName == "Yes" && !modifyPort.DHCP)
                    {
                        if (MessageBox.Show(String.Format("Confirm if you would like to modify " +
                            "this port to have a static IP configuration with the IP address " +
                            "'{0}' and subnet mask '{1}'.", modifyPort.IPAddress, modifyPort.SubnetMask),
                            "K2 System Configuration", MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            performUpdate = true;
                        }
                    }
                    else if (nicName == "No" && modifyPort.DHCP)
                    {
                        if (MessageBox.Show("Confirm if you would like this port to be " +
                            "DHCP enabled.", "K2 System Configuration",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            performUpdate = true;
                        }
                    }
                    else if (ipAddress != modifyPort.IPAddress || subnet != modifyPort.SubnetMask)
                    {
                        if (MessageBox.Show(String.Format("Confirm if you would like to modify " +
                            "this port's IP configuration with the IP address " +
                            "'{0}' and subnet mask '{1}'.", modifyPort.IPAddress, modifyPort.SubnetMask),
                            "K2 System Configuration", MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            performUpdate = true;
                        }
                    }

                    // Update the IP configuration
                    if (performUpdate && ModifyNetworkConfiguration(macAddress, modifyPort.IPAddress,
                        modifyPort.SubnetMask, modifyPort.DHCP))
                    {
                        // Update the UI with the new network configuration settings
                        ipAddress = modifyPort.IPAddress;
                        subnet = modifyPort.SubnetMask;

                        // Update the xml document for the next page
                        if (nwConfig != String.Empty)
                        {
                            string path = String.Format("/NetworkConfiguration/NetworkAdapter[@MACAddress='{0}']",
                                macAddress);
                            XmlElement nwAdapter = (XmlElement)xdoc.SelectSingleNode(path);
                            nwAdapter.SetAttribute("IPAddress", ipAddress);
                            nwAdapter.SetAttribute("SubnetMask", subnet);
                            // bool.ToString writes "True" or "False", which Boolean.Parse reads
                            // back when the list is refilled.
                            nwAdapter.SetAttribute("DHCPEnabled", modifyPort.DHCP.ToString());
                            portList.Items[index].SubItems[1].Text = modifyPort.DHCP ? "Yes" : "No";
                            portList.Items[index].SubItems[3].Text = ipAddress;
                            portList.Items[index].SubItems[4].Text = subnet;
                            // Marks that the next population should read adapters from the SAN
                            // document.
                            nwConfigChanged = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the device reports success; an exception is logged and gives
        /// false with no message box.
        /// </summary>
        bool ModifyNetworkConfiguration(string macAddr, string ipAddr, string subnet, bool enableDhcp)
        {
            bool retVal = false;
            try
            {
                bool bRebootRequired = false;

                if (device.NetworkConfiguration.SetNetworkConfiguration(macAddr, ipAddr,
                    subnet, enableDhcp, out bRebootRequired))
                {
                    MessageBox.Show("Network configuration successfully modified.",
                        "K2 System Configuration");

                    // The reboot notice is shown only outside a navigable wizard.
                    if (bRebootRequired && !Wizard.IsNavigableWizard)
                    {
                        MessageBox.Show("This device will need to be rebooted for the " +
                            "network configuration to take effect.",
                            "K2 System Configuration");
                    }
                    retVal = true;
                }
                else
                {
                    MessageBox.Show("Network configuration could not be modified. " +
                        "Try changing this configuration manually on the device.",
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    retVal = false;
                }
            }
            catch (Exception e)
            {
                log.Write(e.Message);
                retVal = false;
            }
            return (retVal);
        }
        #endregion

        // Returns a more friendly NIC Name to display
        private string NicNames(string name)
        {
            // "en0" becomes "Control"; other names are matched by an unanchored en(\d?) pattern
            // and numbered from one higher.
            if (name == "en0")
            {
                return ("Control");
            }
            else
            {
                string pattern = @"en(\d?)";
                Regex myRegex = new Regex(pattern);
                Match myMatch = myRegex.Match(name);

                try
                {
                    if (myMatch.Success)
                    {
                        // At most one digit is captured, so "en1" and "en12" both give "Ethernet
                        // 2". A bare "en" captures nothing, int.Parse throws, the error is logged,
                        // and the original name is returned.
                        return (String.Format("Ethernet {0}", (int.Parse(myMatch.Groups[1].Value) + 1)));
                    }
                }
                catch (Exception e)
                {
                    log.Write(e.Message);
                }
            }
            // Default to the name passed in
            return (name);
        }
	}
}
