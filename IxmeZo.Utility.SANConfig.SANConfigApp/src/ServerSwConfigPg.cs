using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Lists the software installed on a server and marks which items its SAN type and roles
	/// require. Next succeeds only when every required item is installed.
	/// </summary>
	public class ServerSwConfigPg : WizardPage
	{
        private SANDescriptor sanDesc;
        private SANServer device;
        private bool xmlNodeCreated;
        private String swConfig = "";
        private ArrayList rolesList = new ArrayList();
        private bool gvfsmswInstalled;
        private bool fsmswInstalled;
        private bool fsclientswInstalled;
        private System.Windows.Forms.ListView swlistView;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button verifyBtn;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private ValidationReportFrm report = new ValidationReportFrm();
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label osVersion;
        private System.ComponentModel.IContainer components;

		public ServerSwConfigPg()
		{
			// This call is required by the Windows.Forms Designer.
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
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ServerSwConfigPg));
            this.swlistView = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this.verifyBtn = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.osVersion = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // swlistView
            // 
            this.swlistView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
            this.swlistView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                         this.columnHeader1,
                                                                                         this.columnHeader2,
                                                                                         this.columnHeader4,
                                                                                         this.columnHeader5});
            this.swlistView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.swlistView.Location = new System.Drawing.Point(8, 112);
            this.swlistView.MultiSelect = false;
            this.swlistView.Name = "swlistView";
            this.swlistView.Size = new System.Drawing.Size(524, 144);
            this.swlistView.TabIndex = 0;
            this.swlistView.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 174;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Version";
            this.columnHeader2.Width = 121;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Required";
            this.columnHeader4.Width = 91;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Installed";
            this.columnHeader5.Width = 85;
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.SystemColors.Control;
            this.label1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label1.Location = new System.Drawing.Point(80, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(448, 40);
            this.label1.TabIndex = 2;
            this.label1.Text = "Install all software identified as \"Required\" in the list below if it isn\'t alrea" +
                "dy installed.";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // verifyBtn
            // 
            this.verifyBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.verifyBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.verifyBtn.Location = new System.Drawing.Point(428, 288);
            this.verifyBtn.Name = "verifyBtn";
            this.verifyBtn.Size = new System.Drawing.Size(120, 23);
            this.verifyBtn.TabIndex = 4;
            this.verifyBtn.Text = "Check &Software";
            this.verifyBtn.Click += new System.EventHandler(this.VerifyBtn_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(24, 24);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(40, 32);
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.osVersion);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.swlistView);
            this.groupBox2.Controls.Add(this.pictureBox1);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Location = new System.Drawing.Point(8, 16);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(540, 264);
            this.groupBox2.TabIndex = 6;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Installed software";
            // 
            // osVersion
            // 
            this.osVersion.Location = new System.Drawing.Point(128, 72);
            this.osVersion.Name = "osVersion";
            this.osVersion.Size = new System.Drawing.Size(400, 32);
            this.osVersion.TabIndex = 4;
            this.osVersion.Text = "<Unknown>";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(8, 72);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(104, 23);
            this.label3.TabIndex = 3;
            this.label3.Text = "Operating System :";
            // 
            // label2
            // 
            this.label2.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.label2.Location = new System.Drawing.Point(236, 288);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(184, 23);
            this.label2.TabIndex = 7;
            this.label2.Text = "Check software currently installed :";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ServerSwConfigPg
            // 
            this.Controls.Add(this.label2);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.verifyBtn);
            this.Name = "ServerSwConfigPg";
            this.Size = new System.Drawing.Size(556, 376);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// Returns false only when the base page refuses or the device is not a SANServer. If the
        /// software list cannot be read, the page still activates, but Check is disabled and only
        /// Back is offered.
        /// </summary>
        protected internal override bool OnSetActive()
        {
            if (!base.OnSetActive())
			{
				return false;
			}

            // Re-enabled on every activation because DisablePage may have turned it off on an
            // earlier visit.
            verifyBtn.Enabled = true;

            // Get the SAN config
            sanDesc = Wizard.GetSANConfig(); 
            // Get the device config
            device = Wizard.GetDeviceConfig() as SANServer; 
            if (device == null)
            {
                return false;
            }
            // Set the wizard title
            if (this.Wizard.IsNavigableWizard)
            {
            	this.Wizard.SetWizardButtons (WizardButton.Back | WizardButton.Next);            
                this.Wizard.Text = "Software Configuration - " + device.Hostname; 
            }

            //Call PopulateInstalledSoftwareList to populate the list with software on the server
            // clear any items in the listview first
            swlistView.Items.Clear();
            // PopulateInstalledSoftwareList appends items, so the list is cleared just before it
            // runs.
            if (!PopulateInstalledSoftwareList())
            {
                receiveFocusMessage = 
                    String.Format("Unable to retrieve the software configuration from '{0}'. Please check the name of the device and connectivity to the machine.",
                    device.Hostname);
                DisablePage();
                return true;
            }
            return true;
        }

        private void DisablePage()
        {
            verifyBtn.Enabled = false;
            if (this.Wizard.IsNavigableWizard)
            {
                this.Wizard.SetWizardButtons(WizardButton.Back);
            }
        }

        /// <summary>
        /// Rebuilds the report from the flags set by the last list population. Returns "" when all
        /// checks pass; otherwise it shows the report and returns null.
        /// </summary>
        protected internal override string OnWizardNext()
        {
            // Clear the reoprt and re-check the software list items
            report.ClearAll();

            // The bool result is always true; the outcome is read from report.AllSuccess.
            ValidateInstalledSoftware();
            if (report.AllSuccess)
            {
                // Add the sware config node just incase it has not been added already
                CreateSoftwareConfigurationNode();
                return "";
            }
            else
            {
                report.ShowDialog();
                return null;
            }
        }	

        /// <summary>
        /// K2 server software is always checked. The file system server and client are checked only
        /// on a non-K2 SAN where this host has the FS role. The flags come from the last
        /// PopulateInstalledSoftwareList. A component missing from that list leaves its flag at its
        /// earlier value, which is false at first.
        /// </summary>
        private bool ValidateInstalledSoftware()
        {
            // check that we have the required software to go ahead
            //  GV Server, FS Manager, FS Client
            //
            // Check that the IxmeZo server software is installed
            if (gvfsmswInstalled)
            {
                report.AddLine(true,"IxmeZo K2 server software is installed."); 
            }
            else
            {
                report.AddLine(false,"IxmeZo K2 server software is not installed."); 
            }

            // If K2 torage then we need to use local copies of FSM and client 
            // don't check for them
            if (sanDesc.SANType != SANTypeEnum.SAN_Type_K2.ToString() 
                    && rolesList.IndexOf(RoleTypeEnum.FS.ToString()) != -1)
            {
                // Check that the IxmeZo File System Manager software is installed
                if (fsmswInstalled)
                {
                    report.AddLine(true,"SNFS File System Server server software is installed."); 
                }
                else
                {
                    report.AddLine(false,"SNFS File System Server server software is not installed."); 
                }

                // Check that the IxmeZo File System Client software is installed
                if (fsclientswInstalled)
                {
                    report.AddLine(true,"SNFS File System client server software is installed."); 
                }
                else
                {
                    report.AddLine(false,"SNFS File System client server software is not installed."); 
                }
            }
            
            return true;
        }

        /// <summary>
        /// Returns true only when the server itself supplied the configuration. After a failure in
        /// a non-navigable wizard, the list is still filled from the SAN config, but false is
        /// returned.
        /// </summary>
        private bool PopulateInstalledSoftwareList()
        {

            XmlNodeList resultNodes = null;
            XmlDocument swconfXmlDoc = new XmlDocument();
            // With no resolver, loading the XML never fetches external DTDs or entities.
            swconfXmlDoc.XmlResolver = null;
            bool success = false; 

            // Retrieve the roles for this Server
            String buildString = String.Format("/SAN/Device[@Hostname='{0}']/Roles/Role", device.Hostname);
            XmlNodeList nodeList = sanDesc.SANConfigXmlDoc.SelectNodes(buildString);
            foreach (XmlNode roleNode in nodeList)
            {
                String roleType = roleNode.Attributes.GetNamedItem("RoleType").Value;
                // rolesList is never cleared, so each call appends the roles again. Only IndexOf
                // membership tests read it, so the duplicates do not change results.
                rolesList.Add (roleType); 
            }

            // Try to get the software config from the server
            try
            {
                // swConfig keeps the last string the server returned, or is emptied when that
                // fails; OnKillActive copies it into the SAN config.
                if (device.SoftwareConfiguration.GetSoftwareConfiguration(ref swConfig))
                {
                    swconfXmlDoc.LoadXml(swConfig);
                    resultNodes = swconfXmlDoc.SelectNodes("//SoftwareConfiguration/SoftwareComponent");
                    success = true;
                }
            }
            catch(Exception ex)
            {
                // Failures in retrieval or parsing are logged and handled as "no configuration
                // from the server".
                log.Write(ex.Message);
                swConfig = "";
            }

            // If we did not get a software config from the server for some reason then get 
            // The config from the XML file
            if (!(success))
            {
                // if we're not being used as a navigable wizard
                // try to get the default values from the config file
                if (!this.Wizard.IsNavigableWizard)
                {
                    buildString = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/SoftwareConfiguration/SoftwareComponent", device.Hostname);
                    resultNodes = sanDesc.SANConfigXmlDoc.SelectNodes(buildString); 
                }
                else
                {
                    return false; 
                }
            }

            // Loop through the list 
            foreach (XmlElement swnode in resultNodes)
            {
                // Check if this is the Operating System node
                // The OS node should no be added to the list, but the version is shown in the
                // SUMMARY section 
                if (swnode.Attributes.GetNamedItem("Label").Value == 
                    SoftwareDescription.OS)
                {
                    // Set the OS version in the text box 
                    osVersion.Text = swnode.Attributes.GetNamedItem ("Version").Value;
                }
                else
                {
                    // create the listview item
                    string req = ""; 
                    ListViewItem item = new ListViewItem();
                    item.Text = swnode.Attributes.GetNamedItem("Label").Value;
                    // Installed must be "true" or "false" in any case. Anything else throws
                    // FormatException, which is outside the try and not caught here.
                    bool swInstalled = Boolean.Parse(swnode.Attributes.GetNamedItem("Installed").Value);

                    // Check check whether it's a required software item - in which case mark it as Required
                    if (item.Text == SoftwareDescription.GVK2SRVSW)
                    {
                        // K2 server software is required whatever the SAN type or roles.
                        req = "Yes"; 
                        if (swInstalled)
                            gvfsmswInstalled = true;
                        else
                            gvfsmswInstalled = false; 
                    }

                    if (item.Text == SoftwareDescription.FSSSW)
                    {
                        // Required only on a non-K2 SAN with the FS role; the installed flag is
                        // recorded either way.
                        if (sanDesc.SANType != SANTypeEnum.SAN_Type_K2.ToString())
                        {
                            if (rolesList.IndexOf(RoleTypeEnum.FS.ToString()) != -1)
                            {
                                req = "Yes"; 
                            }
                        }
                        if (swInstalled)
                            fsmswInstalled = true;
                        else
                            fsmswInstalled = false; 

                    }

                    if (item.Text == SoftwareDescription.FSCLIENT)
                    {
                        // The client is required on a non-K2 SAN when the host holds FS or BRIDGE.
                        if (sanDesc.SANType != SANTypeEnum.SAN_Type_K2.ToString())
                        {
                            if ((rolesList.IndexOf(RoleTypeEnum.FS.ToString()) != -1) || (rolesList.IndexOf(RoleTypeEnum.BRIDGE.ToString()) != -1))
                            {
                                req = "Yes"; 
                            }
                        }
                        if (swInstalled)
                            fsclientswInstalled = true;
                        else
                            fsclientswInstalled = false; 

                    }

                    // Sub-items must follow the column order Version, Required, Installed. req
                    // stays empty for items that are not required.
                    item.SubItems.Add(swnode.Attributes.GetNamedItem("Version").Value);
                    item.SubItems.Add(req); 
                    if (swInstalled)
                    {
                        item.SubItems.Add("Installed");
                    }
                    else
                    {
                        item.SubItems.Add("Not installed"); 
                    }
                    swlistView.Items.Add (item); 
                }
            }
            return success; 
        }

        /// <summary>
        /// Adds the SoftwareConfiguration node on Back as well, so OnKillActive finds it whichever
        /// way the page is left.
        /// </summary>
        protected internal override string OnWizardBack()
        {
            // Add the sware config node just incase it has not been added already
            CreateSoftwareConfigurationNode();
            return "";
        }		

        /// <summary>
        /// Replaces the children of this host's SoftwareConfiguration element with those from the
        /// server. That element must already exist; otherwise SelectSingleNode gives null and the
        /// assignment throws. Skipped when the server never returned a configuration.
        /// </summary>
        protected internal override bool OnKillActive()
        {
            if (sanDesc != null && device != null)
            {
                //  update the Software Component information 
                //  overwrite the old values with the new ones
                if (this.swConfig != string.Empty)
                {
                    XmlDocument sdoc = new XmlDocument();
                    sdoc.XmlResolver = null;
                    sdoc.LoadXml(this.swConfig); 

                    XmlElement snewnode = (XmlElement) sdoc.SelectSingleNode("//SoftwareConfiguration");

                    string buildString = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/SoftwareConfiguration", device.Hostname);
                    XmlElement xelem = (XmlElement) sanDesc.SANConfigXmlDoc.SelectSingleNode(buildString);

                    xelem.InnerXml =  snewnode.InnerXml; 
                }
                
                // Restore to the static 
                // We do this here rather than on the OnWizardNext button so that the back button works
                Wizard.SetSANConfig(sanDesc);
                Wizard.SetDeviceConfig(device); 
            }
            return true ;
        }

        /// <summary>
        /// The flag is per page instance and keeps repeated Next or Back from appending more than
        /// one element. The host's DeviceConfiguration element must exist.
        /// </summary>
        private void CreateSoftwareConfigurationNode()
        {
            if (!this.xmlNodeCreated)
            {
                // Create the subnode for the software config 
                string buildString = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname);
                XmlElement swconfigNode = (XmlElement) sanDesc.SANConfigXmlDoc.SelectSingleNode(buildString); 
                XmlElement configSubNode =  sanDesc.SANConfigXmlDoc.CreateElement("SoftwareConfiguration");
                swconfigNode.AppendChild(configSubNode); 

                // Set the configNodeCreated flag so that we don't keep adding the software nodes
                // every time we hit next (in cases where software is added on the client,
                // which is possible in the build bordwalk
                this.xmlNodeCreated = true; 
            }
        }

        /// <summary>
        /// After a successful read, shows the report whether or not the checks pass. When the read
        /// fails, it shows the retrieval message instead.
        /// </summary>
        private void VerifyBtn_Click(object sender, System.EventArgs e)
        {
            // clear the report in case it had contents in it before
            report.ClearAll();

            // clear the previous listview items
            swlistView.Items.Clear();
            // Get the software again
            if (PopulateInstalledSoftwareList())
            {
                ValidateInstalledSoftware();
                report.ShowDialog();
            }
            else
            {
                receiveFocusMessage = 
                    String.Format("Unable to retrieve the software configuration from '{0}'. Please check the name of the device and connectivity to the machine.",
                    device.Hostname);
                DisplayReceiveFocusMessage();
            }
        }
	}
}
