/*
 * Lets the user set a server's hostname, roles and storage access method, records the roles in the
 * shared SAN configuration XML, and pushes role and service settings to the server. OnSetActive
 * loads the SAN descriptor and the device from the Wizard, then seeds the controls from the SAN
 * type and from any Role elements already saved for that hostname. OnWizardNext validates the
 * input, takes the SAN lock, rebuilds rolesList, and rewrites the XML roles through
 * UpdateXMLRoles. It then adds or removes follow-on wizard pages through ModifyPages, applies
 * services on the server through ModifyRoles, and hands sanDesc and device back to the Wizard. The
 * *PgAdded flags persist across visits to this page, so each follow-on page is added once and
 * removed only when the user's choices change.
 */
using System;
using System.Net;
using System.Drawing;
using System.Collections;
using System.Xml;
using System.Windows.Forms;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Every failure path in OnWizardNext returns null, and success returns an empty string;
	/// sanDesc and device are set only by OnSetActive, so the other methods rely on it having run
	/// first.
	/// </summary>
	public class StratusServerRolesPg : WizardPage
	{
		// Members
		private SANDescriptor sanDesc;
		private StratusServer device;
        /// <summary>
        /// Holds role type names as strings. OnWizardNext rebuilds it on each press, and
        /// UpdateXMLRoles and ModifyRoles read it afterwards.
        /// </summary>
        private ArrayList rolesList = new ArrayList();
		/// <summary>
		/// Makes UpdateXMLRoles append a DeviceConfiguration element at most once for this page
		/// instance, even if Next is pressed several times.
		/// </summary>
		private bool xmlCfgNodeCreated = false;
		private bool xmlRolesNodeCreated = false;
		/// <summary>
		/// Records which follow-on pages this instance has added to the Wizard; ModifyPages
		/// compares these flags with the current selections to decide whether to add or remove each
		/// page.
		/// </summary>
		private bool fsPgAdded = false;
		private bool bridgePgAdded = false;
		private bool dbSvrPgAdded = false;
		private bool fsClientPgAdded = false;
		private bool ftpSvrPgAdded = false;
		/// <summary>
		/// Set when the iSCSI initiator page is added and cleared when Fibre Channel is chosen;
		/// OnSetActive reads it to restore the storage access choice when the user returns to this
		/// page.
		/// </summary>
		private bool iscsiClient = false;
		private bool initiatorPgAdded = false;
		private bool cifsClientPgAdded = false;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label instructionText;
		private System.Windows.Forms.TextBox serverHostname;
		private System.Windows.Forms.CheckBox fsmCbx;
		private System.Windows.Forms.CheckBox httpServerCbx;
		private System.Windows.Forms.CheckBox ftpCbx;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.RadioButton fcBtn;
		private System.Windows.Forms.RadioButton iscsiBtn;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.CheckBox snfsClientCbx;
		private System.Windows.Forms.RadioButton cifsBtn;
		private System.ComponentModel.IContainer components;

		// Constructor
		public StratusServerRolesPg()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StratusServerRolesPg));
            this.instructionText = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.snfsClientCbx = new System.Windows.Forms.CheckBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.ftpCbx = new System.Windows.Forms.CheckBox();
            this.httpServerCbx = new System.Windows.Forms.CheckBox();
            this.fsmCbx = new System.Windows.Forms.CheckBox();
            this.label2 = new System.Windows.Forms.Label();
            this.serverHostname = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.fcBtn = new System.Windows.Forms.RadioButton();
            this.iscsiBtn = new System.Windows.Forms.RadioButton();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.cifsBtn = new System.Windows.Forms.RadioButton();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // instructionText
            // 
            this.instructionText.BackColor = System.Drawing.SystemColors.Control;
            this.instructionText.Location = new System.Drawing.Point(66, 25);
            this.instructionText.Name = "instructionText";
            this.instructionText.Size = new System.Drawing.Size(400, 32);
            this.instructionText.TabIndex = 5;
            this.instructionText.Text = "<Instructions>";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.snfsClientCbx);
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.Controls.Add(this.ftpCbx);
            this.groupBox1.Controls.Add(this.httpServerCbx);
            this.groupBox1.Controls.Add(this.fsmCbx);
            this.groupBox1.Controls.Add(this.instructionText);
            this.groupBox1.Location = new System.Drawing.Point(8, 76);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(540, 168);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Server roles";
            // 
            // snfsClientCbx
            // 
            this.snfsClientCbx.Checked = true;
            this.snfsClientCbx.CheckState = System.Windows.Forms.CheckState.Checked;
            this.snfsClientCbx.Enabled = false;
            this.snfsClientCbx.Location = new System.Drawing.Point(69, 70);
            this.snfsClientCbx.Name = "snfsClientCbx";
            this.snfsClientCbx.Size = new System.Drawing.Size(331, 25);
            this.snfsClientCbx.TabIndex = 2;
            this.snfsClientCbx.Text = "SNFS File System Client";
            this.snfsClientCbx.UseVisualStyleBackColor = true;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(18, 17);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
            // 
            // ftpCbx
            // 
            this.ftpCbx.Location = new System.Drawing.Point(69, 120);
            this.ftpCbx.Name = "ftpCbx";
            this.ftpCbx.Size = new System.Drawing.Size(267, 25);
            this.ftpCbx.TabIndex = 4;
            this.ftpCbx.Text = "FTP Server";
            this.ftpCbx.CheckedChanged += new System.EventHandler(this.ftpCbx_CheckedChanged);
            // 
            // httpServerCbx
            // 
            this.httpServerCbx.Enabled = false;
            this.httpServerCbx.Location = new System.Drawing.Point(69, 95);
            this.httpServerCbx.Name = "httpServerCbx";
            this.httpServerCbx.Size = new System.Drawing.Size(170, 25);
            this.httpServerCbx.TabIndex = 3;
            this.httpServerCbx.Text = "Proxy Server";
            this.httpServerCbx.CheckedChanged += new System.EventHandler(this.dbCbx_CheckedChanged);
            // 
            // fsmCbx
            // 
            this.fsmCbx.Enabled = false;
            this.fsmCbx.Location = new System.Drawing.Point(69, 45);
            this.fsmCbx.Name = "fsmCbx";
            this.fsmCbx.Size = new System.Drawing.Size(160, 25);
            this.fsmCbx.TabIndex = 1;
            this.fsmCbx.Text = "SNFS File System Server";
            this.fsmCbx.CheckedChanged += new System.EventHandler(this.fsmCbx_CheckedChanged);
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.Location = new System.Drawing.Point(96, 19);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(240, 16);
            this.label2.TabIndex = 55;
            this.label2.Text = "Enter the hostname of the server to configure :";
            // 
            // serverHostname
            // 
            this.serverHostname.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.serverHostname.Location = new System.Drawing.Point(344, 19);
            this.serverHostname.Name = "serverHostname";
            this.serverHostname.Size = new System.Drawing.Size(184, 20);
            this.serverHostname.TabIndex = 0;
            this.serverHostname.Text = "textBox1";
            this.serverHostname.Leave += new System.EventHandler(this.serverHostname_Leave);
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.serverHostname);
            this.groupBox2.Location = new System.Drawing.Point(8, 16);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(540, 54);
            this.groupBox2.TabIndex = 4;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Hostname";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(16, 32);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(360, 23);
            this.label3.TabIndex = 56;
            this.label3.Text = "Select the method by which this client will access the shared storage :";
            // 
            // fcBtn
            // 
            this.fcBtn.Location = new System.Drawing.Point(392, 56);
            this.fcBtn.Name = "fcBtn";
            this.fcBtn.Size = new System.Drawing.Size(104, 24);
            this.fcBtn.TabIndex = 6;
            this.fcBtn.Text = "Fibre Channel";
            // 
            // iscsiBtn
            // 
            this.iscsiBtn.Location = new System.Drawing.Point(392, 28);
            this.iscsiBtn.Name = "iscsiBtn";
            this.iscsiBtn.Size = new System.Drawing.Size(104, 24);
            this.iscsiBtn.TabIndex = 5;
            this.iscsiBtn.Text = "iSCSI";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.cifsBtn);
            this.groupBox3.Controls.Add(this.label3);
            this.groupBox3.Controls.Add(this.fcBtn);
            this.groupBox3.Controls.Add(this.iscsiBtn);
            this.groupBox3.Location = new System.Drawing.Point(8, 250);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(540, 96);
            this.groupBox3.TabIndex = 7;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Storage access";
            // 
            // cifsBtn
            // 
            this.cifsBtn.AutoSize = true;
            this.cifsBtn.Enabled = false;
            this.cifsBtn.Location = new System.Drawing.Point(269, 60);
            this.cifsBtn.Name = "cifsBtn";
            this.cifsBtn.Size = new System.Drawing.Size(94, 17);
            this.cifsBtn.TabIndex = 57;
            this.cifsBtn.TabStop = true;
            this.cifsBtn.Text = "CIFS Attached";
            this.cifsBtn.UseVisualStyleBackColor = true;
            this.cifsBtn.Visible = false;
            // 
            // StratusServerRolesPg
            // 
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "StratusServerRolesPg";
            this.Size = new System.Drawing.Size(556, 376);
            this.groupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion

		protected internal override bool OnSetActive()
		{
			// A refusal from the base page is passed on unchanged.
			if(base.OnSetActive() == false) 
			{
				return false;
			}

			// Get the SAN descriptor and device default config
			sanDesc = (SANDescriptor)(Wizard.GetSANConfig());
			// The as cast yields null for any other device type, and the page then refuses to
			// activate.
			device = Wizard.GetDeviceConfig() as StratusServer;
			if(device == null) 
			{
				return false;
			}

			// Set up defaults
			serverHostname.Text = device.Hostname;
			// Defaults applied on every activation, before the SAN-type branch overrides them.
			fsmCbx.Enabled = false;
			httpServerCbx.Enabled = true;
			ftpCbx.Enabled = true;
			// For a B1 SAN the choices are fixed: the file system server is checked, the proxy is
			// checked and locked, FTP is off and locked, and storage access is forced to Fibre
			// Channel.
			if(sanDesc.SANType == SANTypeEnum.B1.ToString())
			{
				fsmCbx.Checked = true;
				httpServerCbx.Enabled = false;
				httpServerCbx.Checked = true;
				ftpCbx.Checked = false;
				ftpCbx.Enabled = false;
				iscsiBtn.Checked = false;
				iscsiBtn.Enabled = false;
				fcBtn.Checked = true;
				fcBtn.Enabled = false;
			}
			else
			{
				fsmCbx.Checked = false;
				httpServerCbx.Enabled = true;
			}

			// Are we reconfiguring this device??
			// Get roles from xml and set base form objects.
			string xPathExpression;
			try
			{
				// The hostname is placed inside quotes in the XPath. Each matching saved role only
				// sets its checkbox to checked, so this loop can turn boxes on but never turns
				// them off.
				xPathExpression = String.Format("/SAN/Device[@Hostname='{0}']/Roles/Role", device.Hostname);
				XmlNodeList roles = sanDesc.SANConfigXmlDoc.SelectNodes(xPathExpression);
				foreach(XmlElement roleElem in roles)
				{
					string roleType = roleElem.GetAttribute("RoleType");
					if(roleType == RoleTypeEnum.NRM.ToString())
					{
						fsmCbx.Checked = true;
					}
					else if(roleType == RoleTypeEnum.HTTP.ToString())
					{
						httpServerCbx.Checked = true;
					}
					else if(roleType == RoleTypeEnum.FTP.ToString())
					{
						ftpCbx.Checked = true;
					}
				}

				// A CIFS SAN overrides the earlier choices: the file system client is turned off,
				// the hidden CIFS option is shown and selected, and both block-access options are
				// disabled.
				if(sanDesc.SANType == SANTypeEnum.CIFS.ToString())
				{
					fsmCbx.Checked = false;
					snfsClientCbx.Checked = false;
					snfsClientCbx.Enabled = false;
					cifsBtn.Enabled = true;
					cifsBtn.Checked = true;
					cifsBtn.Visible = true;
					iscsiBtn.Enabled = false;
					fcBtn.Enabled = false;
				}
				else if(iscsiClient == true)
				{
					iscsiBtn.Checked = true;
				}
				else
				{
					fcBtn.Checked = true;
				}
				instructionText.Text = "This server will be configured for the roles selected below";
			}
			catch(System.Xml.XPath.XPathException e)
			{
				// The XPath failure is shown and logged, yet the page still activates; the Wizard
				// title and buttons are left unset on this path.
				System.Windows.Forms.MessageBox.Show("Error reading configuration XML. See the event log for more information", "Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
				log.Write(e.Message);
				return true;
			}

			Wizard.Text = "Configure STRATUS Server - Define server roles";
			Wizard.SetWizardButtons(WizardButton.Next);

			return true;
		}

		//
		//
		// Code to run when the Next wizard button is pressed
		#region OnWizardNext
		protected internal override string OnWizardNext()
		{
			// An empty string signals success; each validation or server failure below returns
			// null instead.
			string retVal = "";

			// Need a hostname
			if(serverHostname.Text == string.Empty)
			{
				System.Windows.Forms.MessageBox.Show("You must enter the hostname of this server.", "Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
				return null;
			}
			
			// Get lock
			bool isLocked = false;
			try 
			{
				// The lock object is created lazily on the shared descriptor, so later pages see
				// the same instance.
				if(sanDesc.SanLock == null)
				{
					sanDesc.SanLock = new SANLock();
				}
				// Every exception path below leaves isLocked false. A SecurityException maps to a
				// privileges message, an ApplicationException carries the current holder's name in
				// its Message, and any other exception is logged as a communication error.
				isLocked = sanDesc.SanLock.AcquireLock(serverHostname.Text, sanDesc.UserCredentials);
			} 
			catch(System.Security.SecurityException) 
			{
				System.Windows.Forms.MessageBox.Show("You do not have sufficient privileges to configure '" + serverHostname.Text + "'. You must be logged in with an account that has administrator privileges on that server.", "Insufficient Privileges", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
			} 
			catch(System.ApplicationException e) 
			{
				System.Windows.Forms.MessageBox.Show("This K2 system is already being configured by '" + e.Message + "'.", "In Use", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
			} 
			catch(Exception e) 
			{
				System.Windows.Forms.MessageBox.Show("Unable to communicate with the server. Please see the event log for more information.", "K2 System Configuration", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
				log.Write("Communication error: " + e.Message);
			}

			if(isLocked == false) 
			{
				return null;
			}
			
			// Add Info to rolesList
            this.rolesList.Clear();
			if(sanDesc.SANType == SANTypeEnum.B1.ToString())
			{
				rolesList.Add(RoleTypeEnum.NRM.ToString());
			}
			if(this.httpServerCbx.Checked == true)
			{
				rolesList.Add(RoleTypeEnum.HTTP.ToString());
			}
			if(this.ftpCbx.Checked == true) 
			{
				rolesList.Add(RoleTypeEnum.FTP.ToString());
			}

			// Do some checking
			//
			// If we don't have FS-Servers and we're selecting NAS, that's no good
			if(	(rolesList.IndexOf(RoleTypeEnum.NAS.ToString()) != -1) &&
				(sanDesc.SANType != SANTypeEnum.B2.ToString()) && 
				(sanDesc.SANType != SANTypeEnum.B3.ToString()) &&
				(sanDesc.SANType != SANTypeEnum.B1.ToString()) &&
				(sanDesc.GetFSServerCount() == 0))
			{
				System.Windows.Forms.MessageBox.Show("There needs to be at least one file system server on the K2 system to select the NAS server role", "Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);	
				return null;
			}


			if(rolesList.IndexOf(RoleTypeEnum.FTP.ToString()) != -1)
			{
				// If we don't have FS-Servers or PromiseRAID MD/DB Servers and we're selecting NAS, that's no good
				string xPathExpression;
				// Looks across all devices in the SAN XML for any Role that carries the PRIMARYMD
				// type.
				xPathExpression = String.Format("/SAN/Device/Roles/Role[@RoleType = '{0}']", RoleTypeEnum.PRIMARYMD.ToString());
				XmlNodeList nodeList = sanDesc.SANConfigXmlDoc.SelectNodes(xPathExpression);
				if((nodeList == null) && 
					(rolesList.IndexOf(RoleTypeEnum.PRIMARYMD.ToString()) == -1) && 
					(sanDesc.SANType != SANTypeEnum.B2.ToString()) && 
					(sanDesc.SANType != SANTypeEnum.B3.ToString()) &&
					(sanDesc.SANType != SANTypeEnum.PROMISERAID_MD.ToString()) &&
					(sanDesc.SANType != SANTypeEnum.EONSTOR.ToString()) &&
					(sanDesc.SANType != SANTypeEnum.B1.ToString()))
				{
					string msg = "An FTP server cannot be configured before the primary metadata server has been configured.";

					// FTP Supported on the Stand-alone File Server with the +N feature.
					if(sanDesc.SANType == SANTypeEnum.STFS.ToString()) 
					{
						msg += " You must configure the primary metadata server first, which can also act as an FTP server if desired.";
					}

					System.Windows.Forms.MessageBox.Show(
						msg, 
						"Configuration Error", 
						System.Windows.Forms.MessageBoxButtons.OK, 
						System.Windows.Forms.MessageBoxIcon.Exclamation);	
					return null;
				}
			}

			// Update local xml
			if(UpdateXMLRoles() == false)
			{
				return null;
			}

			// The device type and hostname are set only after the XML update succeeds.
			device.DeviceType  = DeviceTypeEnum.Stratus_.ToString();
			device.Hostname = serverHostname.Text;

			DialogResult result;
			result = System.Windows.Forms.MessageBox.Show(String.Format("Would you like to remove all configuration from this device ? \n\nIf you are configuring this device for the first time or want to start with a clean configuration state or modify the roles, it is recommended that you remove any existing configuration. \nIf you are only reconfiguring the server and want to retain important files like the file system config file, you may choose to keep existing configuration files and settings. The application will overwrite configuration as necessary as you proceed through this wizard."), 
				"K2 System Configuration", 
				System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);

			// A failed purge is only logged, and the wizard carries on with the existing settings.
			if(result == DialogResult.Yes)
			{
				try { device.Purge(); }
				catch(Exception e) { log.Write("Failed to purge configuration settings from " + device.Hostname + " before adding it to the K2 System. " + e.Message); }
			}
			
			// Configure ftp server cluster nearline behavior before page transistion occurs
			if((rolesList.IndexOf(RoleTypeEnum.FTP.ToString()) != -1) && (ConfigFTPServerNearline(false) == false))
			{
				return null;
			}
			
			// Always remove/add the config wizard page to keep it last
			Wizard.RemoveControl("ConfigFinishPg");
			
			// First add any wizard pages necessary. We add them here so that if there is a user cancel,
			//  the added pages can be removed and the wizard left in a valid state.
			if(!ModifyPages())
			{
				return null;
			}
						
			// Add it back
			Wizard.AddControl(new ConfigFinishPg());

			// Modify roles based on additional settings from wizard pages
			if(!ModifyRoles())
			{
				return null;
			}
			
			// Save config settings
			Wizard.SetSANConfig(sanDesc);

			Wizard.SetDeviceConfig(device);
			return retVal;
		}
		#endregion

		private bool AddFSServerPg()
		{
			// B2 and B3 SANs get the isolated metadata page; every other SAN type gets
			// StratusFsServerPg. Adding a page never fails here.
			if(sanDesc.SANType == SANTypeEnum.B2.ToString() || sanDesc.SANType == SANTypeEnum.B3.ToString())
			{
				Wizard.AddControl(new IsolatedMetadataCfgPg());
			}
			else
			{
				Wizard.AddControl(new StratusFsServerPg());
			}
			return true;
		}

		private bool RemoveFSServerPg()
		{
			string xPathExpression = "";
			// The saved configuration element to delete depends on the SAN type, matching the page
			// that AddFSServerPg chose.
			if(sanDesc.SANType == SANTypeEnum.B2.ToString() || sanDesc.SANType == SANTypeEnum.B3.ToString())
			{
				xPathExpression = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration",  device.Hostname);
			}
			else
			{
				xPathExpression = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FileSystemServerConfiguration",  device.Hostname);
			}

			XmlNode fsSvrConfigNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPathExpression);
			if(fsSvrConfigNode != null)
			{
				// If the user declines, nothing is removed and false is returned, so the caller
				// keeps its flag set.
				DialogResult result = System.Windows.Forms.MessageBox.Show("Saved file system server configuration will be removed. Continue to remove configuration ?", "K2 System Configuration", 
					System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);

				if(result == DialogResult.Yes)
				{
					fsSvrConfigNode.ParentNode.RemoveChild(fsSvrConfigNode);
				}
				else
				{
					return false;
				}
			}
			Wizard.RemoveControl("StratusFsServerPg");
			// Any saved file system client configuration is deleted without asking once the server
			// page has been removed.
			xPathExpression = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FileSystemClientConfiguration",  device.Hostname);
			XmlNode fsClientConfigNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPathExpression);
			if(fsClientConfigNode != null)
			{
				fsClientConfigNode.ParentNode.RemoveChild(fsClientConfigNode);
			}

			return true;
		}

		private bool AddCifsClientPg()
		{
			Wizard.AddControl(new CIFSClientPg());
			return true;
		}

		private bool RemoveCifsClientPg()
		{
			// Follows the same confirm-then-remove pattern as the other Remove*Pg methods:
			// declining keeps both the XML and the page.
			string xPathExpression = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/ThirdPartyCIFSConfiguration",  device.Hostname);
			XmlNode cifsClientConfigNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPathExpression);
			if(cifsClientConfigNode != null)
			{
				DialogResult result = System.Windows.Forms.MessageBox.Show("Saved CIFS client configuration will be removed. Continue ?", "K2 System Configuration", 
					System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);

				if(result == DialogResult.Yes)
				{
					cifsClientConfigNode.ParentNode.RemoveChild(cifsClientConfigNode);
				}
				else
				{
					return false;
				}
			}
			Wizard.RemoveControl("CIFSClientPg");
			return true;
		}

		private bool AddFSClientPg()
		{
			Wizard.AddControl(new FSClientPg());
			return true;
		}

		private bool RemoveFSClientPg()
		{
			// Declining keeps both the saved client XML and the FSClientPg page.
			string xPathExpression = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FileSystemClientConfiguration",  device.Hostname);
			XmlNode fsClientConfigNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPathExpression);
			if(fsClientConfigNode != null)
			{
				DialogResult result = System.Windows.Forms.MessageBox.Show("Saved file system client configuration will be removed. Continue ?", "K2 System Configuration", 
					System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);

				if(result == DialogResult.Yes)
				{
					fsClientConfigNode.ParentNode.RemoveChild(fsClientConfigNode);
				}
				else
				{
					return false;
				}
			}
			Wizard.RemoveControl("FSClientPg");
			return true;
		}


		/// <summary>
		/// Checks the pages in this order: iSCSI initiator, FS server, CIFS client, FS client, FTP.
		/// Each page is added when its choice is on and its flag is clear, and removed when its
		/// choice is off and its flag is set. Example: on a non-B1, non-CIFS SAN using Fibre
		/// Channel with FTP checked, the first Next adds FSClientPg and then FtpServerPg.
		/// Unchecking FTP on a later visit removes FtpServerPg and clears its flag.
		/// </summary>
		private bool ModifyPages()
		{
			bool isSFS = sanDesc.SANType == SANTypeEnum.B1.ToString();
			bool isCifs = sanDesc.SANType == SANTypeEnum.CIFS.ToString();

			// iSCSI Initiator check
			if(iscsiBtn.Checked && !initiatorPgAdded)
			{				
				// Remove fs server page if added
				if(fsPgAdded) 
				{
					if(RemoveFSServerPg()) 
					{
						fsPgAdded = false;
					}
				}

				// Remove fs client page if added
				if(fsClientPgAdded) 
				{
					if(RemoveFSClientPg()) 
					{
						fsClientPgAdded = false;
					}
				}

				// Remove ftp Server page if added
				if(ftpSvrPgAdded)
				{
					if(RemoveFtpPg())
					{
						ftpSvrPgAdded = false;	
					}
				}

				// Add Initiator page
				Wizard.AddControl(new iScsiInitiatorConfigPg());
				iscsiClient = true;
				initiatorPgAdded = true;
			}
			else if(!iscsiBtn.Checked && initiatorPgAdded)
			{
				if(!RemoveInitiatorPg())
				{
					// The user kept the saved initiator settings, so the radio button is restored
					// to match the page that is still present.
					iscsiBtn.Checked = true;
					return false;
				}
				iscsiClient = false;
				initiatorPgAdded = false;
			}

			// Fibre Channel clears iscsiClient even when no initiator page was removed.
			if(fcBtn.Checked) 
			{
				iscsiClient = false;
			}

			// FS Server page
			if(isSFS && !fsPgAdded) 
			{
				if(!AddFSServerPg()) return false;
				fsPgAdded = true;
			}
			else if(!isSFS && fsPgAdded)
			{
				if(!RemoveFSServerPg()) 
				{
					return false;
				}
				fsPgAdded = false;				
			}

			// CIFS Client page
			if(isCifs && !cifsClientPgAdded) 
			{
				if(!AddCifsClientPg()) 
				{
					// AddCifsClientPg always returns true, so this branch is never reached as the
					// code stands.
					fsmCbx.Checked = false;
					return false;
				}
				cifsClientPgAdded = true;
			}
			else if(!isCifs && cifsClientPgAdded)
			{
				if(!RemoveCifsClientPg()) 
				{
					return false;
				}
				cifsClientPgAdded = false;				
			}

			// FS Client page
			if(!isSFS && !isCifs && !fsClientPgAdded) 
			{
				if(!AddFSClientPg()) return false;
				fsClientPgAdded = true;
			}
			else if(isSFS && fsClientPgAdded)
			{
				if(!RemoveFSClientPg()) 
				{
					return false;
				}
				fsClientPgAdded = false;				
			}

			// FTP page
			if(ftpCbx.Checked && !ftpSvrPgAdded)
			{
				if(!AddFtpPg()) 
				{
					ftpCbx.Checked = false;
					return false;
				}
				ftpSvrPgAdded = true;
			}
			else if(!ftpCbx.Checked && ftpSvrPgAdded)
			{
				// RemoveFtpPg always returns true, so the restore below is never reached as the
				// code stands.
				if(!RemoveFtpPg())
				{
					// Set ftp checkbox item back to checked and return error
					ftpCbx.Checked = true;
					return false;
				}
				ftpSvrPgAdded = false;
			}
			return true;
		}

		private bool RemoveInitiatorPg()
		{
			// If the user declines, the saved initiator XML and page both stay, and false is
			// returned.
			string xPathExpression = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration",  device.Hostname);
			XmlNode initiatorConfigNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPathExpression);
			if(initiatorConfigNode != null)
			{
				DialogResult result = System.Windows.Forms.MessageBox.Show("Saved iSCSI Initiator configuration will be removed. Continue to remove ?", "K2 System Configuration", 
					System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);

				if(result == DialogResult.Yes)
				{
					initiatorConfigNode.ParentNode.RemoveChild(initiatorConfigNode);
				}
				else
				{
					return false;
				}
			}
			Wizard.RemoveControl("iScsiInitiatorConfigPg");
			return true;
		}

		private bool AddFtpPg()
		{
			Wizard.AddControl(new FtpServerPg());
			return true;
		}

		private bool RemoveFtpPg()
		{
			// Unlike the other Remove*Pg methods, this one deletes the saved FTP configuration
			// without asking and always succeeds.
			string xPathExpression = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FtpServerConfiguration",  device.Hostname);
			XmlNode ftpSvrConfigNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPathExpression);
			if(ftpSvrConfigNode != null)
			{
				ftpSvrConfigNode.ParentNode.RemoveChild(ftpSvrConfigNode);
			}
			Wizard.RemoveControl("FtpServerPg");	
			return true;		
		}

		// Modify roles
		//
		// Applies the selected roles and related services to the current device object.
		private bool ModifyRoles()
		{
			bool retVal = true;
			
			// hasFsac follows the NRM role and hasNas follows the FTP role; these flags feed
			// SaveStratusRoles and the FTP enable/disable choice.
			bool isCifs = sanDesc.SANType == SANTypeEnum.CIFS.ToString()? true: false;
			bool hasProxy = rolesList.IndexOf(RoleTypeEnum.HTTP.ToString()) == -1? false: true;
			bool hasFsac = rolesList.IndexOf(RoleTypeEnum.NRM.ToString()) == -1? false: true;
			bool hasNas = rolesList.IndexOf(RoleTypeEnum.FTP.ToString()) == -1? false: true;

			// Enable the File System Client component here. Right now Stratus always uses file system services.
			if(!isCifs) 
			{
				try 
				{
					if(!device.FSClientConfiguration.Enable()) 
					{
						System.Windows.Forms.MessageBox.Show("There was an error while enabling file system services on the server. Please see the event log on the server for more information.", "Error", 
							System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
						retVal = false;
					}
				}
				catch(Exception e)
				{
					log.Write(e.Message);
					System.Windows.Forms.MessageBox.Show("Server connection error: " + e.Message, "Error", 
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
					retVal = false;
				}
			}
			
			// Use the FTP service on the server to enable FTP server services because we don't
			//  want FTP root directory (and therefore nearline behavoir) to be clustered on the servers
			//  needs to ensure its unique per server!
			try
			{
				// A false return from Enable or Disable only shows a message; only an exception
				// here makes retVal false.
				if(hasNas)  
				{
					if(!device.FtpConfiguration.Enable()) 
					{
						System.Windows.Forms.MessageBox.Show("There was an error while enabling FTP services on the server. Please see the event log on the server for more information.", "Error", 
							System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
					}
				}
				else
				{
					if(!device.FtpConfiguration.Disable()) 
					{
						System.Windows.Forms.MessageBox.Show("There was an error while disabling FTP services on the server. Please see the event log on the server for more information.", "Error", 
							System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
					}
				}
			}
			catch(Exception e)
			{
				log.Write(e.Message);
				System.Windows.Forms.MessageBox.Show("Server connection error: " + e.Message, "Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
				retVal = false;
			}

			if(retVal == true) 
			{
				try {
					// saves devices roles.
					if(!device.SaveStratusRoles(hasFsac, hasProxy, false, false, hasNas, false)) 
					{
						System.Windows.Forms.MessageBox.Show("There was an error while attempting to add the roles configuration to the server's registry. Please see the event log on the server for more information.", "Error", 
							System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
						retVal = false;
					}

					// K2SystemConfig needs to detect the targeted machine is SFS or CIFS 
					device.NetworkConfiguration.SetSystemType(this.sanDesc.SANType);
				}
				catch(Exception e) 
				{
					log.Write("Communication error: " + e.Message);
					System.Windows.Forms.MessageBox.Show("There was an error while attempting to connect to the server. Check the server name and network connectivity.", "Error", 
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
					return false;
				}
			}		

			return retVal;
		}

		private void serverHostname_Leave(object sender, System.EventArgs e)
		{
			// The case-insensitive match against the stored hostname skips validation; if
			// validation fails, the text box is reset to the stored name.
			if(string.Compare(serverHostname.Text, device.Hostname, true) == 0)
			{
				// Not changed, no need to do anything
				return;
			}

			if(ValidateHostOrIP() == false)
			{ 
				serverHostname.Text = device.Hostname;
			} 		
		}

		// Validate the hostname or IP address
		private bool ValidateHostOrIP()
		{
			// Check for IP address
			if(serverHostname.Text.IndexOf(".") != -1)
			{
				try
				{
					IPAddress.Parse(serverHostname.Text);
					System.Windows.Forms.MessageBox.Show("You must use the hostname of the K2 Server instead of its IP address.", "Error", 
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
					return false;
				}
				catch(ArgumentNullException)
				{
					// OK, this is not acceptable. Need to use Hostname and not IP address format.
					System.Windows.Forms.MessageBox.Show("Incorrect name or IP address. You must use the hostname of the K2 Server instead of its IP address.", "Error", 
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
					serverHostname.Text = device.Hostname;
					return false;
				}
				catch(FormatException)
				{
					// OK, this is not acceptable. Need to use Hostname and not IP address format.
					System.Windows.Forms.MessageBox.Show("Incorrect name or IP address. You must use the hostname of the K2 Server instead of its IP address.", "Error", 
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
					serverHostname.Text = device.Hostname;
					return false;
				}
			}
			else
			{
				// Hostname, check if refers to machine
				// Check if unique
				if(sanDesc.IsDeviceUnique(serverHostname.Text))
				{
					try
					{
						IPHostEntry ipHost = Dns.GetHostByName(serverHostname.Text);
						foreach(IPAddress ip in ipHost.AddressList)
						{
							if(!sanDesc.IsDeviceUnique(ip.ToString()))
							{
								// Already selected in this collective, no can do
								System.Windows.Forms.MessageBox.Show("A device with that name already exists on this K2 system", "Error", 
									System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
								return false;
							}
						}
					}
					catch(Exception)
					{
						// Assume that if an exception is thrown, the entry doesn't exist and can be used.
						return true;
					}
				}
				else
				{
					System.Windows.Forms.MessageBox.Show("A device with that name already exists on this K2 system", "Error", 
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
					return false;
				}

				return true;
			}
		}

		// This function updates the XML with the roles the user selected
		private bool UpdateXMLRoles()
		{
			// Finds the device element by its stored hostname before renaming. After the rename,
			// device.Hostname holds the new text, so the later XPaths select by the new name. If
			// no device element matches, nothing changes and true is returned.
			string xPathExpression = String.Format("/SAN/Device[@Hostname='{0}']",  device.Hostname);

			try
			{
				XmlElement deviceElem = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPathExpression) as XmlElement;
				if(deviceElem != null)
				{
					deviceElem.SetAttribute("Hostname", serverHostname.Text);
					device.Hostname = serverHostname.Text;
					deviceElem.SetAttribute("DeviceType", DeviceTypeEnum.Stratus_.ToString());

					XmlElement xmlCfgNode = null;
					if(!xmlCfgNodeCreated)
					{
						xmlCfgNode = sanDesc.SANConfigXmlDoc.CreateElement("DeviceConfiguration");
						deviceElem.AppendChild(xmlCfgNode);
						xmlCfgNodeCreated = true;
					}

					XmlElement xmlRolesNode = null;
					xPathExpression = String.Format("/SAN/Device[@Hostname='{0}']/Roles",  device.Hostname);
					XmlNode tmpNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPathExpression);
					// The Roles element is created only if none exists. tmpNode stays null in that
					// case, and the loop below appends to the new element instead.
					if(tmpNode == null && !xmlRolesNodeCreated)
					{
						xmlRolesNode = sanDesc.SANConfigXmlDoc.CreateElement("Roles");
						deviceElem.AppendChild(xmlRolesNode);
						xmlRolesNodeCreated = true;
					}

					// Remove existing roles from xml, new list replaces it
					xPathExpression = String.Format("/SAN/Device[@Hostname='{0}']/Roles/Role",  device.Hostname);
					// All existing Role children are removed, so the XML ends up holding exactly
					// what rolesList contains.
					XmlNodeList delList = sanDesc.SANConfigXmlDoc.SelectNodes(xPathExpression);
					foreach(XmlNode delNode in delList)
					{
						delNode.ParentNode.RemoveChild(delNode);
					}

					// Iterate through roles list and create role node - append to end of xml
					foreach(string roleType in rolesList)
					{
						XmlElement tmpElem = sanDesc.SANConfigXmlDoc.CreateElement("Role");
						XmlAttribute typeAttrib = sanDesc.SANConfigXmlDoc.CreateAttribute("RoleType");
						XmlAttribute ftpClientsAttrib = null;
						// Only FTP roles carry a NumFTPClients attribute, which starts at "0".
						if(string.Compare(roleType, RoleTypeEnum.FTP.ToString(), true) == 0)
						{
							ftpClientsAttrib = sanDesc.SANConfigXmlDoc.CreateAttribute("NumFTPClients");
							ftpClientsAttrib.Value = "0";
						}

						typeAttrib.Value = roleType;
						tmpElem.Attributes.SetNamedItem(typeAttrib);
						if(ftpClientsAttrib != null) 
						{
							tmpElem.Attributes.SetNamedItem(ftpClientsAttrib);
						}

						if(tmpNode == null)
						{
							xmlRolesNode.AppendChild(tmpElem);
						}
						else
						{
							tmpNode.AppendChild(tmpElem);
						}
					}
				}
			}
			catch(Exception e)
			{
				// Any exception is shown and logged, and false makes OnWizardNext stay on the
				// page.
				System.Windows.Forms.MessageBox.Show("Error modifying configuration XML. See the event log for more information.", "Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
				log.Write("UpdateXMLRoles " + e.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// This handler is wired to the proxy checkbox but does nothing, so that checkbox is read
		/// only when Next is pressed.
		/// </summary>
		private void dbCbx_CheckedChanged(object sender, System.EventArgs e)
		{
		}

		//
		// PUBLIC
		//
		public bool ConfigFTPServerOnline()
		{
			try 
			{
				if(!device.FtpConfiguration.ConfigureFTPForNearline(false)) 
				{
					System.Windows.Forms.MessageBox.Show("There was an error while attempting to configure the FTP Server for online behavior. Check the windows event log on '" + device.Hostname + "' for more details.", "Error", 
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
					return false;
				}
			} 
			catch (Exception e) 
			{
				System.Windows.Forms.MessageBox.Show("There was an error while attempting to configure the FTP server. See the windows event log for more details.", "Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
				log.Write("ConfigFtpServer(): " + e.Message);
				return false;
			}

			return true;
		}

		// Configures ftp server for nearline behavior
		// 
		public bool ConfigFTPServerNearline(bool configNearline)
		{
			try 
			{
				if(!device.FtpConfiguration.ConfigureFTPForNearline(configNearline)) 
				{
					System.Windows.Forms.MessageBox.Show("There was an error while attempting to modify the FTP Server nearline behavior. Check the windows event log on '" + device.Hostname + "' for more details.", "Error", 
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
					return false;
				}
			} 
			catch (Exception e) 
			{
				System.Windows.Forms.MessageBox.Show("There was an error while attempting to modify the FTP server nearline behavior. See the windows event log for more details.", "Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
				log.Write("ConfigFtpServerNearline(): " + e.Message);
				return false;
			}

			return true;
		}

		//
		// Checks for an existing bridge configuration
		//
		private bool IsBridgeExist()
		{
			// Scans only devices whose DeviceType is Server and that have a DeviceConfiguration
			// child, and returns true at the first Role whose RoleType is iSCSIBridge.
			XmlNodeList deviceNodeList = sanDesc.SANConfigXmlDoc.SelectNodes("/SAN/Device");
			foreach(XmlNode deviceNode in deviceNodeList) 
			{
				if(deviceNode.Attributes.GetNamedItem("DeviceType").Value.Equals(DeviceTypeEnum.Server.ToString())) 
				{
					bool deviceConfigNodeFound = false;
					foreach(XmlNode child in deviceNode.ChildNodes) 
					{
						if( child.Name.Equals("DeviceConfiguration") )
						{
							deviceConfigNodeFound = true;
							break;
						}
					}

					if(deviceConfigNodeFound) 
					{
						foreach(XmlNode child in deviceNode.ChildNodes) 
						{
							if( child.Name.Equals("Roles") )
							{
								foreach(XmlNode roleNode in child.ChildNodes) 
								{
									string roleType = roleNode.Attributes.GetNamedItem("RoleType").Value;
									if(roleType.Equals("iSCSIBridge"))
									{
										return true;
									}
								}
							}
						}
					}
				}
			}
			return false;
		}

		private void fsmCbx_CheckedChanged(object sender, System.EventArgs e)
		{
		
		}

		private void bridgeCbx_CheckedChanged(object sender, System.EventArgs e)
		{
		
		}

		private void ftpCbx_CheckedChanged(object sender, System.EventArgs e)
		{
		
		}

		private void nasSvrCbx_CheckedChanged(object sender, System.EventArgs e)
		{
		
		}

		 
	} // class
} // ns
