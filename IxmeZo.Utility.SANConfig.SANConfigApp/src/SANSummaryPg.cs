/*
 * A wizard page shows a summary of the SAN descriptor it gets from the wizard each time it is
 * activated: name, a description built from the type, the live-production state, and counts of
 * servers, switches and clients. For Production SANs it also shows multicast IP and port base
 * inputs. The apply button writes these into the descriptor and its XML, saves the descriptor, and
 * then walks every SUMMIT_CLIENT device in that XML. Each host is queried over .NET Remoting at
 * MainForm.sanConfigPort and sorted into skipped, already-matching or to-be-set lists, and the
 * last group is updated and rebooted after the user confirms. The field sanDesc is the shared
 * state: OnSetActive sets it and the button path reads it, so the button relies on a prior
 * activation.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.MxClientInterface;
using System.Runtime.Remoting;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    public class SANSummaryPg : WizardPage
    {
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label sanName;
        private System.Windows.Forms.Label descriptiveText;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label svrCount;
        private System.Windows.Forms.Label swCount;
        private System.Windows.Forms.Label clientCount;
        /// <summary>
        /// Replaced on every activation with the wizard's current descriptor; the click handler and
        /// proxy helpers read and write this same object.
        /// </summary>
        private SANDescriptor sanDesc;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label numFcSwitches;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label lbl_option;
        private System.Windows.Forms.GroupBox groupBox1;
        /// <summary>
        /// The designer limits this to 192..255 with 192 as the start value; it starts hidden and
        /// is shown only for Production SANs.
        /// </summary>
        private System.Windows.Forms.NumericUpDown ipBaseBox;
        private System.Windows.Forms.Button baseButton;
        private System.Windows.Forms.Label portBaseLabel;
        /// <summary>
        /// The designer limits this to 31820..31825 with 31820 as the start value; it starts
        /// hidden, like the IP box.
        /// </summary>
        private System.Windows.Forms.NumericUpDown portBaseBox;
        private System.Windows.Forms.Label ipBaseLabel;
        
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public SANSummaryPg()
        {
            InitializeComponent();
        }
        
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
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
            this.sanName = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.descriptiveText = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.svrCount = new System.Windows.Forms.Label();
            this.swCount = new System.Windows.Forms.Label();
            this.clientCount = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.numFcSwitches = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.lbl_option = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.baseButton = new System.Windows.Forms.Button();
            this.portBaseLabel = new System.Windows.Forms.Label();
            this.portBaseBox = new System.Windows.Forms.NumericUpDown();
            this.ipBaseLabel = new System.Windows.Forms.Label();
            this.ipBaseBox = new System.Windows.Forms.NumericUpDown();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.portBaseBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ipBaseBox)).BeginInit();
            this.SuspendLayout();
            // 
            // sanName
            // 
            this.sanName.BackColor = System.Drawing.SystemColors.Control;
            this.sanName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.sanName.Location = new System.Drawing.Point(16, 24);
            this.sanName.Name = "sanName";
            this.sanName.Size = new System.Drawing.Size(536, 23);
            this.sanName.TabIndex = 0;
            this.sanName.Text = "<Unknown>";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(28, 92);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(80, 23);
            this.label2.TabIndex = 1;
            this.label2.Text = "Description :";
            // 
            // descriptiveText
            // 
            this.descriptiveText.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right));
            this.descriptiveText.Location = new System.Drawing.Point(224, 92);
            this.descriptiveText.Name = "descriptiveText";
            this.descriptiveText.Size = new System.Drawing.Size(316, 23);
            this.descriptiveText.TabIndex = 2;
            this.descriptiveText.Text = "<Unknown>";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(28, 158);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(160, 23);
            this.label1.TabIndex = 3;
            this.label1.Text = "Number of servers :";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(28, 196);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(168, 23);
            this.label3.TabIndex = 4;
            this.label3.Text = "Number of Ethernet switches :";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(28, 275);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(152, 23);
            this.label4.TabIndex = 5;
            this.label4.Text = "Number of clients :";
            // 
            // svrCount
            // 
            this.svrCount.Location = new System.Drawing.Point(225, 152);
            this.svrCount.Name = "svrCount";
            this.svrCount.Size = new System.Drawing.Size(188, 23);
            this.svrCount.TabIndex = 6;
            // 
            // swCount
            // 
            this.swCount.Location = new System.Drawing.Point(225, 192);
            this.swCount.Name = "swCount";
            this.swCount.Size = new System.Drawing.Size(100, 23);
            this.swCount.TabIndex = 7;
            // 
            // clientCount
            // 
            this.clientCount.Location = new System.Drawing.Point(224, 272);
            this.clientCount.Name = "clientCount";
            this.clientCount.Size = new System.Drawing.Size(100, 23);
            this.clientCount.TabIndex = 8;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(22, 171);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(152, 23);
            this.label5.TabIndex = 0;
            this.label5.Text = "Number of FC switches :";
            // 
            // numFcSwitches
            // 
            this.numFcSwitches.Location = new System.Drawing.Point(217, 168);
            this.numFcSwitches.Name = "numFcSwitches";
            this.numFcSwitches.Size = new System.Drawing.Size(100, 23);
            this.numFcSwitches.TabIndex = 1;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(21, 60);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(95, 13);
            this.label6.TabIndex = 2;
            this.label6.Text = "Production Option:";
            // 
            // lbl_option
            // 
            this.lbl_option.Location = new System.Drawing.Point(217, 57);
            this.lbl_option.Name = "lbl_option";
            this.lbl_option.Size = new System.Drawing.Size(217, 23);
            this.lbl_option.TabIndex = 3;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.baseButton);
            this.groupBox1.Controls.Add(this.portBaseLabel);
            this.groupBox1.Controls.Add(this.portBaseBox);
            this.groupBox1.Controls.Add(this.ipBaseLabel);
            this.groupBox1.Controls.Add(this.ipBaseBox);
            this.groupBox1.Controls.Add(this.lbl_option);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.numFcSwitches);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Location = new System.Drawing.Point(8, 64);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(540, 289);
            this.groupBox1.TabIndex = 9;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Summary";
            // 
            // baseButton
            // 
            this.baseButton.Location = new System.Drawing.Point(376, 247);
            this.baseButton.Name = "baseButton";
            this.baseButton.Size = new System.Drawing.Size(123, 23);
            this.baseButton.TabIndex = 8;
            this.baseButton.Text = "Apply Multicast Base";
            this.baseButton.UseVisualStyleBackColor = true;
            this.baseButton.Visible = false;
            this.baseButton.Click += new System.EventHandler(this.baseButton_Click);
            // 
            // portBaseLabel
            // 
            this.portBaseLabel.AutoSize = true;
            this.portBaseLabel.Location = new System.Drawing.Point(191, 249);
            this.portBaseLabel.Name = "portBaseLabel";
            this.portBaseLabel.Size = new System.Drawing.Size(98, 13);
            this.portBaseLabel.TabIndex = 7;
            this.portBaseLabel.Text = "Multicast Port Base";
            this.portBaseLabel.Visible = false;
            // 
            // portBaseBox
            // 
            this.portBaseBox.Location = new System.Drawing.Point(295, 247);
            this.portBaseBox.Maximum = new decimal(new int[] {
            31825,
            0,
            0,
            0});
            this.portBaseBox.Minimum = new decimal(new int[] {
            31820,
            0,
            0,
            0});
            this.portBaseBox.Name = "portBaseBox";
            this.portBaseBox.Size = new System.Drawing.Size(62, 20);
            this.portBaseBox.TabIndex = 6;
            this.portBaseBox.Value = new decimal(new int[] {
            31820,
            0,
            0,
            0});
            this.portBaseBox.Visible = false;
            // 
            // ipBaseLabel
            // 
            this.ipBaseLabel.AutoSize = true;
            this.ipBaseLabel.Location = new System.Drawing.Point(21, 249);
            this.ipBaseLabel.Name = "ipBaseLabel";
            this.ipBaseLabel.Size = new System.Drawing.Size(89, 13);
            this.ipBaseLabel.TabIndex = 5;
            this.ipBaseLabel.Text = "Multicast IP Base";
            this.ipBaseLabel.Visible = false;
            // 
            // ipBaseBox
            // 
            this.ipBaseBox.Location = new System.Drawing.Point(116, 247);
            this.ipBaseBox.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
            this.ipBaseBox.Minimum = new decimal(new int[] {
            192,
            0,
            0,
            0});
            this.ipBaseBox.Name = "ipBaseBox";
            this.ipBaseBox.Size = new System.Drawing.Size(46, 20);
            this.ipBaseBox.TabIndex = 4;
            this.ipBaseBox.Value = new decimal(new int[] {
            192,
            0,
            0,
            0});
            this.ipBaseBox.Visible = false;
            // 
            // SANSummaryPg
            // 
            this.Controls.Add(this.clientCount);
            this.Controls.Add(this.swCount);
            this.Controls.Add(this.svrCount);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.descriptiveText);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.sanName);
            this.Controls.Add(this.groupBox1);
            this.Name = "SANSummaryPg";
            this.Size = new System.Drawing.Size(556, 376);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.portBaseBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ipBaseBox)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

		protected internal override bool OnSetActive()
		{
			// If the base refuses activation, no control is touched and the page does not
			// activate.
			if (!base.OnSetActive())
				return false;

			// get the new Desc
			sanDesc = Wizard.GetSANConfig();
			
			// Starts empty, so a SANType that matches no branch below gets only the redundancy or
			// system suffix appended.
			string desc = "";
			// With no descriptor, the labels keep whatever text they already had (the designer
			// sets "<Unknown>"), yet activation still succeeds.
			if (sanDesc != null)
			{
				sanName.Text = sanDesc.SANName;

				// create a descriptive string
				if (sanDesc.SANType == SANTypeEnum.Level_1.ToString())
					desc = "Level 1 ";
				else if (sanDesc.SANType == SANTypeEnum.Level_2.ToString())
					desc = "Level 2 ";
				else if (sanDesc.SANType == SANTypeEnum.Level_3.ToString())
					desc = "Level 3 ";
				else if (sanDesc.SANType == SANTypeEnum.Near_Line.ToString())
					desc = "Nearline ";
				else if (sanDesc.SANType == SANTypeEnum.SUMMIT_FAULT_TOLERANT.ToString())
					desc = "Custom Fault Tolerant ";
				else if (sanDesc.SANType == SANTypeEnum.SUMMIT_METADATA.ToString())
					desc = "Custom Isolated Metadata ";
				else if (sanDesc.SANType == SANTypeEnum.Production.ToString())
				{
					// Production SANs are split further by CustomSANType against constants held on
					// CreateSANPg1; any other value gets the generic text.
					if (sanDesc.CustomSANType == CreateSANPg1.TYPE4)
						desc = "Level 10 ";
					else if (sanDesc.CustomSANType == CreateSANPg1.TYPE5)
						desc = "Level 20 ";
					else if (sanDesc.CustomSANType == CreateSANPg1.TYPE6)
						desc = "Level 30 ";
					else
						desc = "Online or Production ";
				}
				else if (sanDesc.SANType == SANTypeEnum.EDIUS_WORKGROUP.ToString())
					desc = "Edius Workgroup ";
                else if (sanDesc.SANType == SANTypeEnum.STORAGE_WORKGROUP.ToString())
                    desc = "Workgroup Storage ";
                else if (sanDesc.SANType == SANTypeEnum.PROXY_STORAGE.ToString())
                    desc = "Proxy Storage ";
                else if (sanDesc.SANType == SANTypeEnum.SMB_STORAGE.ToString())
                    desc = "Third Party SMB (CIFS) Storage ";

				// These four types get a plain suffix with no redundancy wording; every other
				// type, unmatched ones included, is worded from Redundant. Example: Level_2 with
				// Redundant true gives "Level 2 Redundant K2 system".
				if( (sanDesc.SANType != SANTypeEnum.SUMMIT_FAULT_TOLERANT.ToString()) &&
					(sanDesc.SANType != SANTypeEnum.SUMMIT_METADATA.ToString()) &&
					(sanDesc.SANType != SANTypeEnum.Near_Line.ToString()) &&
                    (sanDesc.SANType != SANTypeEnum.PROXY_STORAGE.ToString()) )
				{
					if (sanDesc.Redundant)
						desc += "Redundant K2 system";
					else
						desc += "Non redundant K2 system";
				}
				else
					desc += "K2 System";
			
				descriptiveText.Text = desc;

				// create a string indicating if this is Live production mode or not
				if (sanDesc.IsLiveProduction)
					lbl_option.Text = "Live Production mode enabled";
				else
					lbl_option.Text = "Live Production mode not enabled";

                // Only Production SANs expose the multicast base controls and the apply button.
                if (sanDesc.SANType == SANTypeEnum.Production.ToString())
                {
                    ipBaseBox.Visible = true;
                    ipBaseLabel.Visible = true;
                    portBaseBox.Visible = true;
                    portBaseLabel.Visible = true;
                    baseButton.Visible = true;
                    // NumericUpDown throws ArgumentOutOfRangeException when Value is outside
                    // Minimum..Maximum, so the stored bases must lie in 192..255 and 31820..31825.
                    ipBaseBox.Value = (decimal)sanDesc.IPBase;
                    portBaseBox.Value = (decimal)sanDesc.PortBase;
                }
                // set the values for the controls on the form
				int svrCnt = sanDesc.GetServerCount();

                // The server label shows one total that also includes the separately counted
                // Stratus servers.
                svrCnt += sanDesc.GetStratusServerCount();

				svrCount.Text = svrCnt.ToString();
              
                 swCount.Text = sanDesc.GetEthernetSwitchCount().ToString();
					numFcSwitches.Text = sanDesc.GetFCSwitchCount().ToString();

				// calculate the number of clients
				int count = 0;
				// The client total is the sum of six device counts; for example 2 iSCSI + 1 MX
				// iSCSI + 0 + 3 + 0 + 0 gives 6.
				count = sanDesc.GetiSCSIClientCount() + sanDesc.GetMXiSCSIClientCount() + sanDesc.GetK2ApplianceCount() +
                        sanDesc.GetSummitSCSIClientCount() + sanDesc.GetMacClientCount() + sanDesc.GetStratusIOApplianceCount();

                clientCount.Text = count.ToString();

            }
			
			return true;
		}

        /// <summary>
        /// Stores the chosen bases in both the descriptor object and its XML, saves, and then
        /// pushes them to the client devices.
        /// </summary>
        private void baseButton_Click(object sender, EventArgs e)
        {
            // Finds the SAN root element whose UniqueId matches this descriptor, so the new
            // attributes land on that element.
            string xpathQuery = string.Format("/SAN[@UniqueId='{0}']", sanDesc.UniqueId);
            XmlElement sanElement = sanDesc.SANConfigXmlDoc.SelectSingleNode(xpathQuery) as XmlElement;

            // The decimal values are cast to uint; the box ranges keep them positive and small.
            sanDesc.IPBase = (uint)ipBaseBox.Value;
            sanDesc.PortBase = (uint)portBaseBox.Value;

            sanElement.SetAttribute("MulticastIPBase", sanDesc.IPBase.ToString());
            sanElement.SetAttribute("MulticastPortBase", sanDesc.PortBase.ToString());

            // The configuration is saved before any client is contacted, so the stored bases
            // persist even if the client updates are cancelled or fail.
            sanDesc.SaveSanConfig(false);
            SetSummitProxyConfiguration();
        }

        private void SetSummitProxyConfiguration()
        {
            // list holds hosts to set and reboot, alreadySetList holds hosts already matching, and
            // writeFilterList holds hosts that are skipped.
            ArrayList list = new ArrayList(), alreadySetList = new ArrayList(), writeFilterList = new ArrayList();


            try
            {
                XmlNodeList deviceList = null;
                string xpathQuery = string.Format("/SAN/Device");
                // Selects every Device child of the SAN root; only devices whose DeviceType
                // attribute equals SUMMIT_CLIENT are processed.
                deviceList = sanDesc.SANConfigXmlDoc.SelectNodes(xpathQuery);

                if (deviceList != null)
                {
                    foreach (XmlElement dev in deviceList)
                    {
                        string hostname = dev.GetAttribute("Hostname");
                        string deviceType = dev.GetAttribute("DeviceType");

                        if (DeviceTypeEnum.SUMMIT_CLIENT.ToString() == deviceType)
                        {
                            // WriteFilterEnabled returns false when the host cannot be reached, so
                            // such a host continues here; GetProxyConfiguration then fails as well
                            // and the host goes to list.
                            if (!WriteFilterEnabled(hostname))
                            {
                                            // get the current configuration for that client
                                            // if we can't get the information, its probably hosed so put it into the set list
                                            uint currentIPAddressStart = 0, currentUDPPortStart = 0;
                                            // A host whose current values cannot be read is queued
                                            // to be rewritten rather than skipped.
                                            if (!GetProxyConfiguration(hostname, ref currentIPAddressStart, ref currentUDPPortStart))
                                            {
                                                list.Add(hostname);
                                            }


                                else if (currentIPAddressStart == sanDesc.IPBase && currentUDPPortStart == sanDesc.PortBase)
                                        {
                                            // The IP base and the port base must both equal the
                                            // new values for a host to be left alone.
                                            alreadySetList.Add(hostname);
                                        }
                                        else
                                        {
                                            list.Add(hostname);
                                        }
                            }
                            else
                            {
                                writeFilterList.Add(hostname);
                            }

                            }
                        }
                    }

                {
                    string s, msg;

                    // Answering No here ends the operation before any host is changed.
                    if (writeFilterList.Count > 0)
                    {
                        s = ListToString(writeFilterList);
                        msg = string.Format("The following Summit clients will not be set because either the write filter is on or the unit is offline:. Do you want to continue?\n{0}", s);
                        if (MessageBox.Show(msg, "Multicast Proxy Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                        {
                            return;
                        }
                    }

                    // write the list of clients that are already set to the current proxy configuration
                    if (alreadySetList.Count > 0)
                    {
                        s = ListToString(alreadySetList);
                        msg = string.Format("The following Summit clients are already set to the correct configuration and will NOT need to changed or rebooted: {0}.", s);
                        MessageBox.Show(msg, "Multicast Proxy Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    // The confirm, set and reboot steps run only when some host needs changing;
                    // otherwise an information box says none do.
                    if (list.Count > 0)
                    {
                        s = ListToString(list);
                        msg = string.Format("The following Summits will have their proxy configuration information set and automatically rebooted. Do you want to continue?\n{0}", s);
                        if (MessageBox.Show(msg, "Multicast Proxy Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                        {
                            return;
                        }

                        foreach (string hostname in list)
                        {
                            // A host is rebooted only after its set call succeeds; a failure gives
                            // a warning and the loop moves on to the next host.
                            if (SetProxyConfiguration(hostname, sanDesc.IPBase, sanDesc.PortBase))
                            {
                                // reboot each device
                        RestartDevice(hostname);
                            }
                            else
                            {
                                MessageBox.Show("Unable to set the proxy configuration the device: " + hostname + ". Manually shutdown the Summit Client.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                        }
                    else
                        {
                            MessageBox.Show("There are no Summits connected to the system that need to be configured.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                  }
            catch (Exception ex)
            {
                // Any exception from the XML walk or the dialogs ends the method; it is only
                // logged, and the user sees no message.
                log.Write("SetSummitProxyConfiguration() " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the remote write-filter state only when GetState reports success; a failed call
        /// or any exception gives false. The state starts true, but that value is overwritten or
        /// ignored.
        /// </summary>
        private bool WriteFilterEnabled(string hostname)
        {
            try
            {
                bool state = true;
                Type gmsType = typeof(IWriteFilter);
                string url = string.Format("http://{0}:{1}/WriteFilterMgr", hostname, MainForm.sanConfigPort);
                // Activator.GetObject only builds a remoting proxy; the host is first contacted by
                // the GetState call, so connection errors surface there.
                IxmeZo.Utility.SANConfig.MxClientInterface.IWriteFilter iWriteFilter = (IxmeZo.Utility.SANConfig.MxClientInterface.IWriteFilter)Activator.GetObject(gmsType, url);

                if (iWriteFilter.GetState(ref state))
                    return state;
            }
            catch (Exception ex)
            {
                log.Write("WriteFilterEnabled() " + ex.Message);
            }
            return false; // return false, if the function fails
        }

        /// <summary>
        /// Reads the host's multicast IP and UDP port start through the MxServer endpoint and
        /// returns the remote success flag, or false on an exception.
        /// </summary>
        private bool GetProxyConfiguration(string hostname, ref uint IPAddressStart, ref uint UDPPortStart)
        {
            try
            {
                Type gmsType = typeof(IMxConfiguration);
                string url = string.Format("http://{0}:{1}/MxServer", hostname, MainForm.sanConfigPort);
                IxmeZo.Utility.SANConfig.MxClientInterface.IMxConfiguration iConfig = (IxmeZo.Utility.SANConfig.MxClientInterface.IMxConfiguration)Activator.GetObject(gmsType, url);
                return iConfig.GetProxyConfiguration(ref IPAddressStart, ref UDPPortStart);
            }
            catch (Exception ex)
            {
                log.Write("GetProxyConfiguration() " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Sends the new IP and UDP port start to the host's MxServer endpoint and returns the
        /// remote result, or false on an exception.
        /// </summary>
        private bool SetProxyConfiguration(string hostname, uint IPAddressStart, uint UDPPortStart)
        {
            try
            {
                Type gmsType = typeof(IMxConfiguration);
                string url = string.Format("http://{0}:{1}/MxServer", hostname, MainForm.sanConfigPort);
                IxmeZo.Utility.SANConfig.MxClientInterface.IMxConfiguration iConfig = (IxmeZo.Utility.SANConfig.MxClientInterface.IMxConfiguration)Activator.GetObject(gmsType, url);
                return (iConfig.SetProxyConfiguration(IPAddressStart, UDPPortStart));
            }
            catch (Exception ex)
            {
                log.Write("SetProxyConfiguration() " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Asks the host's SANDevice endpoint to reboot; a false result or an exception both show a
        /// warning to shut the device down manually.
        /// </summary>
        private void RestartDevice(string hostname)
        {
            Type deviceType = typeof(IDevice);
            string deviceUrl = string.Format("http://{0}:{1}/SANDevice", hostname, MainForm.sanConfigPort);

            // This builds the proxy outside the try, while the Reboot call inside it is what
            // reaches the host.
            IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IDevice iDevice = Activator.GetObject(deviceType, deviceUrl) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IDevice;
            try
            {
                if (!iDevice.Reboot ())
                {
                    MessageBox.Show("Unable to reboot the device. Manually shutdown the K2 Media Client.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception)
            {
                // its probably being shutdown and waiting for timeout
                MessageBox.Show("Unable to restart the device. Manually shutdown the K2 Media Client.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Joins the entries with newlines and drops the last one. For example, ["a","b"] gives
        /// "a\nb", and an empty list gives "".
        /// </summary>
        private string ListToString(ArrayList list)
        {
            string ret = "";

            foreach (string s in list)
            {
                ret += s + "\n";
            }

            // Trims the trailing newline left by the loop; the length check leaves an empty result
            // untouched.
            if (ret.Length > 0)
                ret = ret.Substring(0, ret.Length - 1);

            return ret;
        }
	}
}
