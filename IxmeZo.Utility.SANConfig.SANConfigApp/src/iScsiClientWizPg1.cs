/*
 * Runs the first page of a client-configuration wizard, where the user edits the client's
 * hostname, its storage access method and, for K2 appliances, the appliance type. OnSetActive
 * reads the SAN and device descriptors from the wizard and sets the controls from them and from
 * the SAN configuration XML. OnWizardNext writes the edits back into that XML, purges and prepares
 * the device over the network, changes the later wizard pages through ModifyPages and then hands
 * both descriptors back to the wizard. Flags kept on this instance stop repeated Back and Next
 * passes from adding the initiator page, the CIFS page or the DeviceConfiguration element twice.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using IxmeZo.Utility.SANConfig.CommonLib;

using DeviceBase = IxmeZo.Utility.SANConfig.SANConfigApp.MX;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    /// <summary>
    /// Wizard page whose OnSetActive and OnWizardNext overrides are called by the hosting wizard;
    /// it reads and writes shared state only through the Wizard property's get and set methods.
    /// </summary>
    public class iScsiClientWizPg1 : WizardPage
    {
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox devHostName;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.RadioButton iscsiBtn;
        private System.Windows.Forms.RadioButton fcBtn;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.RadioButton k2asiBtn;
        private System.Windows.Forms.RadioButton k2scanBtn;
        private System.Windows.Forms.RadioButton k2coderBtn;
        private System.Windows.Forms.RadioButton cifsBtn;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Taken from the wizard on each activation and handed back at the end of a successful
        /// OnWizardNext, so later pages see the changes made here.
        /// </summary>
        private SANDescriptor sanDesc;
        /// <summary>
        /// Also refreshed on every activation; its Hostname keeps the old name until OnWizardNext
        /// commits the new one, and the XPath lookups depend on that.
        /// </summary>
        private Device device;
        /// <summary>
        /// Set once the DeviceConfiguration child has been appended to this device's XML node, so
        /// going Back and Next again does not append a second one.
        /// </summary>
        private bool xmlCfgNodeCreated = false;
        /// <summary>
        /// Remembers the last choice made in ModifyPages so OnSetActive can check the same radio
        /// button when the user comes back to this page; before any choice it holds the enum
        /// default, iSCSI.
        /// </summary>
        private ConnectionType connectionType;
        /// <summary>
        /// True while this page has inserted an initiator configuration page into the wizard;
        /// ModifyPages uses it to add that page only once and to know when to remove it.
        /// </summary>
        private bool initiatorPgAdded = false;
        /// <summary>
        /// True while the CIFS client page stands in for the file system client page.
        /// </summary>
        private bool cifsPgAdded = false;
        

        /// <summary>
        /// Storage access methods offered by the radio buttons in the "Storage access" group.
        /// </summary>
        enum ConnectionType
        {
            iSCSI,
            FiberChannel,
            CIFS,
        };

        public iScsiClientWizPg1()
        {
            // This call is required by the Windows Form Designer.
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.devHostName = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.fcBtn = new System.Windows.Forms.RadioButton();
            this.iscsiBtn = new System.Windows.Forms.RadioButton();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.k2coderBtn = new System.Windows.Forms.RadioButton();
            this.k2scanBtn = new System.Windows.Forms.RadioButton();
            this.k2asiBtn = new System.Windows.Forms.RadioButton();
            this.label2 = new System.Windows.Forms.Label();
            this.cifsBtn = new System.Windows.Forms.RadioButton();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right));
            this.groupBox1.Controls.Add(this.devHostName);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(8, 16);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(540, 88);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Hostname";
            // 
            // devHostName
            // 
            this.devHostName.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right));
            this.devHostName.Location = new System.Drawing.Point(344, 40);
            this.devHostName.Name = "devHostName";
            this.devHostName.Size = new System.Drawing.Size(184, 20);
            this.devHostName.TabIndex = 0;
            this.devHostName.Leave += new System.EventHandler(this.devHostName_Leave);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 40);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(312, 24);
            this.label1.TabIndex = 1;
            this.label1.Text = "Enter the hostname or IP address of the client to configure :";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.cifsBtn);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.fcBtn);
            this.groupBox2.Controls.Add(this.iscsiBtn);
            this.groupBox2.Location = new System.Drawing.Point(8, 112);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(540, 96);
            this.groupBox2.TabIndex = 6;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Storage access";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(16, 32);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(360, 23);
            this.label3.TabIndex = 2;
            this.label3.Text = "Select the method by which this client will access the shared storage :";
            // 
            // fcBtn
            // 
            this.fcBtn.Location = new System.Drawing.Point(392, 42);
            this.fcBtn.Name = "fcBtn";
            this.fcBtn.Size = new System.Drawing.Size(104, 24);
            this.fcBtn.TabIndex = 1;
            this.fcBtn.Text = "Fibre Channel";
            // 
            // iscsiBtn
            // 
            this.iscsiBtn.Location = new System.Drawing.Point(392, 19);
            this.iscsiBtn.Name = "iscsiBtn";
            this.iscsiBtn.Size = new System.Drawing.Size(104, 24);
            this.iscsiBtn.TabIndex = 0;
            this.iscsiBtn.Text = "iSCSI";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.k2coderBtn);
            this.groupBox3.Controls.Add(this.k2scanBtn);
            this.groupBox3.Controls.Add(this.k2asiBtn);
            this.groupBox3.Controls.Add(this.label2);
            this.groupBox3.Location = new System.Drawing.Point(8, 216);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(540, 112);
            this.groupBox3.TabIndex = 7;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "K2 Appliance Type";
            this.groupBox3.Visible = false;
            // 
            // k2coderBtn
            // 
            this.k2coderBtn.Location = new System.Drawing.Point(368, 72);
            this.k2coderBtn.Name = "k2coderBtn";
            this.k2coderBtn.Size = new System.Drawing.Size(104, 24);
            this.k2coderBtn.TabIndex = 3;
            this.k2coderBtn.Text = "K2 Coder";
            // 
            // k2scanBtn
            // 
            this.k2scanBtn.Location = new System.Drawing.Point(368, 48);
            this.k2scanBtn.Name = "k2scanBtn";
            this.k2scanBtn.Size = new System.Drawing.Size(104, 24);
            this.k2scanBtn.TabIndex = 2;
            this.k2scanBtn.Text = "K2 Scan";
            // 
            // k2asiBtn
            // 
            this.k2asiBtn.Location = new System.Drawing.Point(368, 24);
            this.k2asiBtn.Name = "k2asiBtn";
            this.k2asiBtn.Size = new System.Drawing.Size(104, 24);
            this.k2asiBtn.TabIndex = 1;
            this.k2asiBtn.Text = "K2 ASI";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 32);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(272, 23);
            this.label2.TabIndex = 0;
            this.label2.Text = "Select the type of K2 Appliance you are configuring :";
            // 
            // cifsBtn
            // 
            this.cifsBtn.Location = new System.Drawing.Point(392, 66);
            this.cifsBtn.Name = "cifsBtn";
            this.cifsBtn.Size = new System.Drawing.Size(104, 24);
            this.cifsBtn.TabIndex = 3;
            this.cifsBtn.Text = "CIFS";
            this.cifsBtn.Visible = false;
            // 
            // iScsiClientWizPg1
            // 
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "iScsiClientWizPg1";
            this.Size = new System.Drawing.Size(556, 376);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        protected internal override bool OnSetActive()
        {
            // If the base class refuses activation, nothing on the page is reset.
            if (!base.OnSetActive())
            {
                return false;
            }

            // Both descriptors are fetched again on each activation, so changes made by other
            // pages are picked up.
            sanDesc = Wizard.GetSANConfig();
            device = Wizard.GetDeviceConfig();

            devHostName.Text = device.Hostname;

            if (device.DeviceType == DeviceTypeEnum.K2MediaClient.ToString())
            {
                this.Wizard.Text = "K2 Media Client Configuration - Page 1";
            }
            else if (device.DeviceType == DeviceTypeEnum.K2Summit.ToString())
            {
                this.Wizard.Text = "K2 Summit Client Configuration - Page 1";
            }
            else
            {
                this.Wizard.Text = "Client Configuration - Page 1";
            }

            // Xstore and Jaguar SANs allow only Fibre Channel and a NonSAN system allows only
            // CIFS, so the choice is fixed and the buttons are disabled; for other SAN types
            // connectionType keeps its earlier value.
            if (sanDesc.SANType == SANTypeEnum.Xstore.ToString() || sanDesc.SANType == SANTypeEnum.Jaguar.ToString())
            {
                connectionType = ConnectionType.FiberChannel;
                iscsiBtn.Enabled = false;
                fcBtn.Enabled = false;
                fcBtn.Checked = true;
            }
            else if (sanDesc.SANType == SANTypeEnum.NonSAN.ToString())
            {
                connectionType = ConnectionType.CIFS;
                iscsiBtn.Enabled = false;
                fcBtn.Enabled = false;
                cifsBtn.Enabled = false;
                cifsBtn.Checked = true;
                cifsBtn.Visible = true;
            }

            // Applied after the SAN-type block, so a NonSAN device on any real SAN ends up with
            // iSCSI even where Fibre Channel was just forced; the radio buttons share one group
            // box, so checking iSCSI clears the Fibre Channel check.
            if (device.DeviceType == DeviceTypeEnum.NonSAN.ToString() &&
                sanDesc.SANType != SANTypeEnum.NonSAN.ToString())
            {
                connectionType = ConnectionType.iSCSI;
                iscsiBtn.Checked = true;
                iscsiBtn.Enabled = false;
                fcBtn.Enabled = false;
                
            }

            // Restores the stored choice. Example: on a SAN that is not Xstore, Jaguar or NonSAN,
            // a user who picked Fibre Channel, pressed Next and then Back finds fcBtn checked
            // again.
            switch (connectionType)
            {
                case ConnectionType.iSCSI:
                    iscsiBtn.Checked = true;
                    break;
                case ConnectionType.FiberChannel:
                    fcBtn.Checked = true;
                    break;
                case ConnectionType.CIFS:
                    cifsBtn.Checked = true;
                    break;
                default:
                    break;
            }

            if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString())
            {
                this.groupBox3.Visible = true;
                // Finds this device's node in the SAN XML by its current hostname; if none is
                // found, no appliance button is checked here.
                string s = string.Format("//SAN//Device[@Hostname='{0}']", device.Hostname);
                XmlNode n = sanDesc.SANConfigXmlDoc.SelectSingleNode(s);
                if (n != null)
                {
                    if (n.Attributes.GetNamedItem("K2ApplianceType") != null)
                    {
                        string t = n.Attributes.GetNamedItem("K2ApplianceType").Value;
                        if (t == ApplianceTypeEnum.K2ASI.ToString())
                        {
                            this.k2asiBtn.Checked = true;
                        }
                        else if (t == ApplianceTypeEnum.K2Coder.ToString())
                        {
                            this.k2coderBtn.Checked = true;
                        }
                        else if (t == ApplianceTypeEnum.K2Scan.ToString())
                        {
                            this.k2scanBtn.Checked = true;
                        }
                        else
                        {
                            // An unrecognised appliance type value, like a missing attribute,
                            // falls back to K2 ASI.
                            this.k2asiBtn.Checked = true;
                        }
                    }
                    else
                    {
                        this.k2asiBtn.Checked = true;
                    }
                }
            }

            Wizard.SetWizardButtons(WizardButton.Next);
            return true;
        }

        protected internal override string OnWizardNext()
        {
            // An empty hostname is rejected here; other validation happens when the text box loses
            // focus.
            if (devHostName.Text == String.Empty)
            {
                MessageBox.Show("You must enter the hostname of this client.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }

            // A K2 Summit client with its write filter still on cannot go on; DisableWriteFilter
            // may ask for a reboot, and the user presses Next again afterwards.
            if (device.DeviceType == DeviceTypeEnum.K2Summit.ToString() && !DisableWriteFilter(devHostName.Text))
            {
                    return null;
            }

            // Modify the XML descriptor
            string s = string.Format("//SAN//Device[@Hostname='{0}']", device.Hostname);
            XmlNode n = null;
            
           
            try
            {
                // The query uses device.Hostname before it is updated below, so it finds the node
                // under its old name; the node's Hostname attribute is then renamed to the entered
                // text.
                n = sanDesc.SANConfigXmlDoc.SelectSingleNode(s);
                if (n != null)
                {
                    n.Attributes.GetNamedItem("Hostname").Value = devHostName.Text;
                    if (!xmlCfgNodeCreated)
                    {
                        XmlElement el = sanDesc.SANConfigXmlDoc.CreateElement("DeviceConfiguration");
                        n.AppendChild(el);
                        xmlCfgNodeCreated = true;
                    }

                    // Stores the selected appliance type, creating the attribute if the node lacks
                    // it; when neither K2 ASI nor K2 Scan is checked, K2 Coder is written.
                    if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString())
                    {
                        string atype = "";

                        if (k2asiBtn.Checked)
                        {
                            atype = ApplianceTypeEnum.K2ASI.ToString();
                        }
                        else if (k2scanBtn.Checked)
                        {
                            atype = ApplianceTypeEnum.K2Scan.ToString();
                        }
                        else
                        {
                            atype = ApplianceTypeEnum.K2Coder.ToString();
                        }

                        if (n.Attributes.GetNamedItem("K2ApplianceType") == null)
                        {
                            XmlAttribute attr = sanDesc.SANConfigXmlDoc.CreateAttribute("K2ApplianceType");
                            attr.Value = atype;
                            n.Attributes.SetNamedItem(attr);
                        }
                        else
                        {
                            n.Attributes.GetNamedItem("K2ApplianceType").Value = atype;
                        }
                    }
                }
            }
            catch (System.Xml.XPath.XPathException xe)
            {
                MessageBox.Show("Error modifying configuration XML. See the event log for more information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                log.Write(xe.Message);
                return null;
            }


            // From here on device.Hostname holds the new name, which RemoveInitiatorPg relies on
            // when it builds its own XPath query.
            device.Hostname = devHostName.Text;

            try
            {
                //Since a non-unique Mac client can not be added to the SAN, we'll check it now before doing the purge.
                if (device is MacClient)
                {
                    MacClient tmp = device as MacClient;
                    try
                    {
                        // A socket error from a Mac client stops the wizard on this page, while
                        // errors from other devices go to the outer catch and are only logged.
                        tmp.Purge();
                    }
                    catch (System.Net.Sockets.SocketException se)
                    {
                        //Not much else we can do here. 
                        MessageBox.Show(se.Message +  ". Please check the system's hosts files and make sure the K2 Config service is running on the Mac.");
                        return null;
                    }
                }
                else
                {
                    device.Purge();
                }


                // Set ftp bind interface to devices localhost on ANY appliance type
                if (device is K2Appliance)
                {
                    K2Appliance appl = device as K2Appliance;
                    // Every K2 appliance gets FTP enabled and bound to localhost; the
                    // catch-server, port and ASI steps run only when K2 ASI is selected.
                    appl.FtpConfiguration.Enable();
                    appl.FtpConfiguration.SetFtpBindAddress("localhost");

                    if (this.k2asiBtn.Checked)
                    {
                        appl.FtpConfiguration.ConfigureCatchServer();
                        appl.FtpConfiguration.SetCatchServerRtiosValue(10);
                        appl.FtpConfiguration.SetupFtpPort(10000);
                        appl.FtpConfiguration.SetupASIParameters();
                    }
                }

                // A custom SAN type, when set, is passed to the device's network configuration as
                // its system type.
                if (sanDesc.CustomSANType != string.Empty)
                {
                    device.NetworkConfiguration.SetSystemType(sanDesc.CustomSANType);
                }
            }
            catch (Exception se)
            {
                log.Write("Failed to purge the device before add it to the SAN. " + se.Message);
            }


            // The finish page is taken out before ModifyPages may append pages and is added again
            // afterwards, so it stays the last page. A generic iSCSI client gets its initiator
            // page here too.
            if (device.DeviceType == DeviceTypeEnum.K2MediaClient.ToString() ||
                device.DeviceType == DeviceTypeEnum.iScsiClient.ToString() ||
                device.DeviceType == DeviceTypeEnum.Mx.ToString() ||
                device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                device.DeviceType == DeviceTypeEnum.NonSAN.ToString() || 
                device.DeviceType == DeviceTypeEnum.K2Summit.ToString() ||
                device.DeviceType == DeviceTypeEnum.MAC.ToString())
            {
                Wizard.RemoveControl("ConfigFinishPg");
                // Adds or removes the initiator and CIFS pages to match the chosen access method;
                // it fails only if the user refuses to drop a saved iSCSI initiator configuration.
                if (!ModifyPages())
                {
                    return null;
                }
                Wizard.AddControl(new ConfigFinishPg());

            }

            // A K2 Summit on a Mediator SAN is given the SAN's base IP and port for the unicast
            // proxy; on failure the user may still choose to continue.
            if (device.DeviceType == DeviceTypeEnum.K2Summit.ToString() && sanDesc.SANType == SANTypeEnum.Mediator.ToString())
            {

                DeviceBase tmp = (DeviceBase)Wizard.GetDeviceConfig();
                //Let Summit registry know its IP and Port for Unicast Proxy.
                if (!tmp.SetProxyConfiguration(tmp.Hostname, sanDesc.IPBase, sanDesc.PortBase))
                {
                    if (MessageBox.Show("Error setting multicast proxy network information for this Summit. Do you want to continue anyway.?", "K2 System Configuration", MessageBoxButtons.YesNo) == DialogResult.No)
                        return null;
                }
            }

            //Set flushing mode for K2 Summit clients
            if (device.DeviceType == DeviceTypeEnum.K2Summit.ToString())
            {
                // A live production SAN sets flush mode 1 on the Summit and any other SAN sets
                // mode 0; if the remote call fails the page stays.
                if (sanDesc.IsLiveProduction)
                {
                    if (!SetFlushMode(devHostName.Text, 1))
                        return null;
                }
                else
                {
                    if (!sanDesc.IsLiveProduction)
                    {
                        if (!SetFlushMode(devHostName.Text, 0))
                            return null;
                    }
                }
            }

            // Hands the changed descriptors back so the pages added above read the new hostname
            // and XML.
            Wizard.SetSANConfig(sanDesc);
            Wizard.SetDeviceConfig(device);
            // Every failure path above returns null; the empty string is returned only after all
            // steps are done.
            return "";
        }

        /// <summary>
        /// Checks that the entered text is a well-formed address if it contains a dot, and that
        /// neither it nor its DNS counterpart already belongs to a device on the SAN. Returns false
        /// after showing a message; on a parse failure it also resets the text box.
        /// </summary>
        private bool ValidateHostOrIP()
        {
            // Any text containing a dot is treated as an IP address; a name with no dot is treated
            // as a hostname.
            if (devHostName.Text.IndexOf(".") != -1)
            {
                try
                {
                    IPAddress.Parse(devHostName.Text);
                }
                catch (ArgumentNullException)
                {
                    MessageBox.Show("You must enter a valid IP address.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    devHostName.Text = device.Hostname;
                    return false;
                }
                catch (FormatException)
                {
                    MessageBox.Show("You must enter a valid IP address.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    devHostName.Text = device.Hostname;
                    return false;
                }

                if (sanDesc.IsDeviceUnique(devHostName.Text))
                {
                    try
                    {
                        // A reverse lookup maps the address to a name so that a device registered
                        // by name is also caught as a duplicate.
                        IPHostEntry ihe = Dns.GetHostByAddress(devHostName.Text);
                        if (sanDesc.IsDeviceUnique(ihe.HostName))
                        {
                            return true;
                        }
                        else
                        {
                            MessageBox.Show("A device with that IP address already exists on this K2 system", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return false;
                        }
                    }
                    catch (Exception)   //GetHostByAddress() will fail if there's no DNS server. Use the unique test above.
                    {
                        return true;
                    }
                }
                else
                {
                    MessageBox.Show("A device with that IP address already exists on this K2 system", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
            }
            else
            {
                if (sanDesc.IsDeviceUnique(devHostName.Text))
                {
                    try
                    {
                        // Each address the name resolves to is checked; one match with an existing
                        // device rejects the name.
                        IPHostEntry ihe = Dns.GetHostByName(devHostName.Text);
                        foreach (IPAddress ip in ihe.AddressList)
                        {
                            if (!sanDesc.IsDeviceUnique(ip.ToString()))
                            {
                                MessageBox.Show("A device with that name already exists on this K2 system", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                return false;
                            }
                        }
                    }
                    catch (Exception)                           //GetHostByName() will fail if there's no DNS server. Use the unique test above.
                    {
                        return true;
                    }
                }
                else
                {
                    MessageBox.Show("A device with that name already exists on this K2 system", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
                // Reached when every resolved address is unused, or when the name resolves to no
                // addresses at all.
                return true;
            }
        }

        private void devHostName_Leave(object sender, System.EventArgs e)
        {
            // Comparing without case means that re-entering the current name in other letter case
            // skips validation.
            if(string.Compare(devHostName.Text, device.Hostname, true) == 0)
            {
                return;
            }
            if(!ValidateHostOrIP())
            {
                // A rejected entry is replaced by the hostname last committed, so the text box
                // never holds a name that failed validation.
                devHostName.Text = device.Hostname;
            }
        }

        /// <summary>
        /// Brings the wizard's page list in line with the checked radio buttons and records the
        /// choice in connectionType; returns false, with iSCSI re-checked, when the user keeps a
        /// saved initiator configuration.
        /// </summary>
        private bool ModifyPages()
        {
            //Need to know if it's a Mac client
            bool isMac = (device.DeviceType.ToString() == DeviceTypeEnum.MAC.ToString());

            if (iscsiBtn.Checked && !initiatorPgAdded)
            {
                if (isMac)
                {
                    // The Mac file system page is removed and added again after the initiator
                    // page, so it still follows the initiator page.
                    Wizard.RemoveControl("MacFSClientPg");
                    Wizard.AddControl(new MacIScsiInitiatorConfigPg());
                    Wizard.AddControl(new MacFSClientPg());
                }
                else
                {
                    Wizard.AddControl(new iScsiInitiatorConfigPg());
                }
                initiatorPgAdded = true;
            }
            else if (!iscsiBtn.Checked)
            {
                // For a Mac client the removal is attempted even when this page has not added an
                // initiator page.
                if (initiatorPgAdded || isMac)
                {
                    if (!RemoveInitiatorPg())
                    {
                        iscsiBtn.Checked = true;
                        return false;
                    }
                    initiatorPgAdded = false;
                }
            }

            if (cifsBtn.Checked && !cifsPgAdded)
            {
                if (!isMac)
                {
                    // For CIFS the file system client page is replaced by the CIFS client page;
                    // the reverse swap below restores it when CIFS is cleared.
                    Wizard.RemoveControl("FSClientPg");
                    Wizard.AddControl(new CIFSClientPg());
                    cifsPgAdded = true;
                }
            }
            else if (!cifsBtn.Checked && cifsPgAdded && !isMac)
            {
                Wizard.RemoveControl("CIFSClientPg");
                Wizard.AddControl(new FSClientPg());
                cifsPgAdded = false;
            }

            // Stored so that OnSetActive can restore this selection if the user returns to this
            // page.
            if (iscsiBtn.Checked)
            {
                connectionType = ConnectionType.iSCSI;
            }
            else if (fcBtn.Checked)
            {
                connectionType = ConnectionType.FiberChannel;
            }
            else if (cifsBtn.Checked)
            {
                connectionType = ConnectionType.CIFS;
            }

            return true;
        }

        /// <summary>
        /// Removes the initiator page from the wizard, first deleting any saved
        /// iSCSIInitiatorConfiguration element once the user agrees; returns false and changes
        /// nothing if the user declines.
        /// </summary>
        private bool RemoveInitiatorPg()
        {
            XmlNode n;
            // Built from device.Hostname, which OnWizardNext has already set to the new name,
            // matching the renamed Hostname attribute in the XML.
            string s = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration", device.Hostname);

            n = sanDesc.SANConfigXmlDoc.SelectSingleNode(s);
            if (n != null)
            {
                if (MessageBox.Show("Saved iSCSI Initiator configuration will be removed. Continue to remove ?", "K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    n.ParentNode.RemoveChild(n);
                }
                else
                {
                    return false;
                }
            }
            // Runs whether or not a saved configuration existed, so the page is dropped even when
            // nothing was stored.
            Wizard.RemoveControl("iScsiInitiatorConfigPg");

            return true;
        }

        /// <summary>
        /// Returns true only when the remote write filter is already off or its state cannot be
        /// read; if the user agrees to disable it, a reboot is requested and false is still
        /// returned so the page waits.
        /// </summary>
        private bool DisableWriteFilter(string hostName)
        {
            bool rc = false;
            bool enabled = true;

            try
            {
                Type objType = typeof(MxClientInterface.IWriteFilter);
                string url = String.Format("http://{0}:{1}/WriteFilterMgr", hostName, MainForm.sanConfigPort);
                // Activator.GetObject gives a remoting proxy for the WriteFilterMgr endpoint on
                // the client at the configured port; network errors show up on the first call and
                // land in the catch below.
                MxClientInterface.IWriteFilter wfmgr = (MxClientInterface.IWriteFilter)Activator.GetObject(objType, url);
                if (!wfmgr.GetState(ref enabled))
                {
                    // If GetState reports failure, the write filter is not treated as blocking and
                    // the wizard goes on.
                    return true;
                }

                if (enabled)
                {
                    if (MessageBox.Show("You must turn off the write filter before you proceed. This will require a reboot first. Continue ?", "K2 System Condfiguration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        if (wfmgr.Disable())
                        {
                            if (Shutdown(hostName))
                            {
                                //this is OK. Device's going down.
                                rc = false;
                            }
                            else
                            {
                                //this is not OK. Failed to shutdown the device
                                rc = false;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Cannot disable the write filter. Cannot proceed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            rc = false;
                        }
                    }
                    else
                    {
                        rc = false;     //Did not disable the write filter
                    }
                }
                else
                {
                    rc = true;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                rc = false;
            }

            return rc;
        }


        /// <summary>
        /// Sets the flushing mode through the remote MxServer object on the given host; any
        /// exception shows an error and returns false, otherwise the remote call's own result is
        /// returned.
        /// </summary>
        private bool SetFlushMode(string hostname, int mode)
        {
            bool retval = true;

            try
            {
                //Set the mode configuration on MxServer
                Type objType = typeof(MxClientInterface.IMxConfiguration);
                string url = String.Format("http://{0}:{1}/MxServer", hostname, MainForm.sanConfigPort);
                MxClientInterface.IMxConfiguration mx = Activator.GetObject(objType, url) as MxClientInterface.IMxConfiguration;

                retval = mx.SetFlushingMode(mode);
            }
            catch (Exception)
            {
                MessageBox.Show("Cannot write the flush mode", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                retval = false;
            }

            return retval;
        }


        /// <summary>
        /// Asks the remote SANDevice endpoint to reboot the host and tells the user the outcome;
        /// returns false if the reboot call reports failure or throws.
        /// </summary>
        private bool Shutdown(string hostname)
        {
            bool rc = true;

            Type objType = typeof(SANCfgCommonInterface.IDevice);
            string url = String.Format("http://{0}:{1}/SANDevice", hostname, MainForm.sanConfigPort);
            SANCfgCommonInterface.IDevice dev = Activator.GetObject(objType, url) as SANCfgCommonInterface.IDevice;
            try
            {
                if (!dev.Reboot())
                {
                    MessageBox.Show("Unable to reboot the device. Manually reboot the K2 Summit Client.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    rc = false;
                }
                else
                {
                    MessageBox.Show("Reboot initiated successfully. Please wait until the device reboots before resuming.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception)
            {
                rc = false;
                MessageBox.Show("Unable to reboot the device. Manually reboot the K2 Summit Client.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            return rc;
        }
    }
}
