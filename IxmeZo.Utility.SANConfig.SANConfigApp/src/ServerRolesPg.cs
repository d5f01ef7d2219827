/*
 * A wizard page that chooses the hostname and the set of roles for one server device, using the
 * shared SAN configuration XML as the record of roles already chosen. OnSetActive pulls the SAN
 * descriptor and the device from the wizard, ticks a checkbox for each recorded Role element, and
 * then enables, locks or presets the boxes according to the SAN type. OnWizardNext validates the
 * choice, acquires the SAN lock and rebuilds rolesList from the boxes. It then rewrites the Role
 * elements, optionally purges the device, saves the switch address and FTP behaviour, and adds or
 * removes follow-on wizard pages through ModifyPages before pushing the roles to the server with
 * ModifyRoles. The checkbox handlers call SetRoleAvailability so that roles which must not be
 * combined stay apart. OnSetActive must run first, because every other member dereferences sanDesc
 * and device.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Net;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp {
	/// <summary>
	/// This wizard page allows the user to select a server to configure
	/// and provides the user with all available roles for the server.
	/// </summary>
	public class ServerRolesPg : WizardPage {

		// Application level references to the settings of this K2 SAN
		private SANDescriptor sanDesc = null;
		/// <summary>
		/// sanDesc and device are both assigned in OnSetActive from the wizard. The rest of the
		/// page assumes both are non-null, and OnWizardNext hands both back to the wizard on
		/// success.
		/// </summary>
		private SANServer device = null;

		// <summary>
		// Flag keepts track of whether we've created the <DeviceConfiguration>
		// </summary> element in our XML document
		private bool xmlCfgNodeCreated = false;
		/// <summary>
		/// Set when UpdateXMLRoles has to create a Roles element because the device has none. Once
		/// set, this page instance does not create another.
		/// </summary>
		private bool xmlRolesNodeCreated = false;

		// <summary>
		// Flags for derived pages
		// </summary>
		private bool fsPgAdded = false;
		/// <summary>
		/// Each flag records whether this page has added the follow-on page for a role. ModifyPages
		/// compares the flag with the checkbox state, so a page is added once when its role is
		/// ticked and removed once when the role is unticked.
		/// </summary>
		private bool bridgePgAdded = false;
		private bool dbSvrPgAdded = false;
		private bool fsClientPgAdded = false;
		private bool ftpSvrPgAdded = false;
		/// <summary>
		/// Unlike the other flags, this one follows the SAN type (FileEnable) rather than a
		/// checkbox.
		/// </summary>
		private bool cifsClientPgAdded = false;

		/// <summary>
		/// Rebuilt from the checkboxes on every Next press, in the fixed order file system, bridge,
		/// metadata, FTP, NAS. UpdateXMLRoles writes Role elements in this order, and ModifyRoles
		/// reads the role flags from it.
		/// </summary>
		private System.Collections.ArrayList rolesList = new ArrayList();

		#region Controls
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label instructionText;
		private System.Windows.Forms.TextBox serverHostname;
		private System.Windows.Forms.CheckBox fsmCbx;
		private System.Windows.Forms.CheckBox bridgeCbx;
		private System.Windows.Forms.CheckBox dbCbx;
		private System.Windows.Forms.CheckBox ftpCbx;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.CheckBox nasSvrCbx;
		private System.Windows.Forms.TextBox switchAddress;
		private System.Windows.Forms.GroupBox switchGroupBox;
		private System.Windows.Forms.Label ipLabel1;
		#endregion

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public ServerRolesPg() {
			InitializeComponent();
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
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
		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServerRolesPg));
			this.instructionText = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.switchGroupBox = new System.Windows.Forms.GroupBox();
			this.ipLabel1 = new System.Windows.Forms.Label();
			this.switchAddress = new System.Windows.Forms.TextBox();
			this.nasSvrCbx = new System.Windows.Forms.CheckBox();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.ftpCbx = new System.Windows.Forms.CheckBox();
			this.dbCbx = new System.Windows.Forms.CheckBox();
			this.bridgeCbx = new System.Windows.Forms.CheckBox();
			this.fsmCbx = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.serverHostname = new System.Windows.Forms.TextBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.groupBox1.SuspendLayout();
			this.switchGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// instructionText
			// 
			this.instructionText.BackColor = System.Drawing.SystemColors.Control;
			this.instructionText.Location = new System.Drawing.Point(64, 40);
			this.instructionText.Name = "instructionText";
			this.instructionText.Size = new System.Drawing.Size(400, 32);
			this.instructionText.TabIndex = 5;
			this.instructionText.Text = "<Instructions>";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.switchGroupBox);
            this.groupBox1.Controls.Add(this.nasSvrCbx);
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.Controls.Add(this.ftpCbx);
            this.groupBox1.Controls.Add(this.dbCbx);
            this.groupBox1.Controls.Add(this.bridgeCbx);
            this.groupBox1.Controls.Add(this.fsmCbx);
            this.groupBox1.Controls.Add(this.instructionText);
            this.groupBox1.Location = new System.Drawing.Point(8, 88);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(540, 248);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Server roles";
            // 
            // switchGroupBox
            // 
            this.switchGroupBox.Controls.Add(this.ipLabel1);
            this.switchGroupBox.Controls.Add(this.switchAddress);
            this.switchGroupBox.Location = new System.Drawing.Point(240, 80);
            this.switchGroupBox.Name = "switchGroupBox";
            this.switchGroupBox.Size = new System.Drawing.Size(288, 96);
            this.switchGroupBox.TabIndex = 9;
            this.switchGroupBox.TabStop = false;
            this.switchGroupBox.Text = "Ethernet switch IP address";
            // 
            // ipLabel1
            // 
            this.ipLabel1.Location = new System.Drawing.Point(12, 24);
            this.ipLabel1.Name = "ipLabel1";
            this.ipLabel1.Size = new System.Drawing.Size(244, 32);
            this.ipLabel1.TabIndex = 3;
            this.ipLabel1.Text = "Enter the IP address of the Ethernet switch that this server is connected to";
            // 
            // switchAddress
            // 
            this.switchAddress.Location = new System.Drawing.Point(12, 64);
            this.switchAddress.Name = "switchAddress";
            this.switchAddress.Size = new System.Drawing.Size(144, 20);
            this.switchAddress.TabIndex = 2;
            this.switchAddress.Visible = false;
            // 
            // nasSvrCbx
            // 
            this.nasSvrCbx.Location = new System.Drawing.Point(64, 208);
            this.nasSvrCbx.Name = "nasSvrCbx";
            this.nasSvrCbx.Size = new System.Drawing.Size(160, 16);
            this.nasSvrCbx.TabIndex = 6;
            this.nasSvrCbx.Text = "NAS server";
            this.nasSvrCbx.CheckedChanged += new System.EventHandler(this.nasSvrCbx_CheckedChanged);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(16, 32);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
            // 
            // ftpCbx
            // 
            this.ftpCbx.Location = new System.Drawing.Point(64, 176);
            this.ftpCbx.Name = "ftpCbx";
            this.ftpCbx.Size = new System.Drawing.Size(160, 16);
            this.ftpCbx.TabIndex = 5;
            this.ftpCbx.Text = "FTP server";
            this.ftpCbx.CheckedChanged += new System.EventHandler(this.ftpCbx_CheckedChanged);
            // 
            // dbCbx
            // 
            this.dbCbx.Location = new System.Drawing.Point(64, 131);
            this.dbCbx.Name = "dbCbx";
            this.dbCbx.Size = new System.Drawing.Size(170, 45);
            this.dbCbx.TabIndex = 4;
            this.dbCbx.Text = "Metadata (database) server";
            this.dbCbx.CheckedChanged += new System.EventHandler(this.dbCbx_CheckedChanged);
            // 
            // bridgeCbx
            // 
            this.bridgeCbx.Location = new System.Drawing.Point(64, 109);
            this.bridgeCbx.Name = "bridgeCbx";
            this.bridgeCbx.Size = new System.Drawing.Size(160, 24);
            this.bridgeCbx.TabIndex = 3;
            this.bridgeCbx.Text = "iSCSI bridge";
            this.bridgeCbx.CheckedChanged += new System.EventHandler(this.bridgeCbx_CheckedChanged);
            // 
            // fsmCbx
            // 
            this.fsmCbx.Location = new System.Drawing.Point(64, 80);
            this.fsmCbx.Name = "fsmCbx";
            this.fsmCbx.Size = new System.Drawing.Size(160, 16);
            this.fsmCbx.TabIndex = 1;
            this.fsmCbx.Text = "SNFS file system server";
            this.fsmCbx.CheckedChanged += new System.EventHandler(this.fsmCbx_CheckedChanged);
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.Location = new System.Drawing.Point(96, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(240, 16);
            this.label2.TabIndex = 5;
            this.label2.Text = "Enter the hostname of the server to configure :";
            // 
            // serverHostname
            // 
            this.serverHostname.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.serverHostname.Location = new System.Drawing.Point(344, 24);
            this.serverHostname.Name = "serverHostname";
            this.serverHostname.Size = new System.Drawing.Size(184, 20);
            this.serverHostname.TabIndex = 0;
            this.serverHostname.Text = "textBox1";
            this.serverHostname.Leave += new System.EventHandler(this.serverHostname_Leave);
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.serverHostname);
            this.groupBox2.Location = new System.Drawing.Point(8, 16);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(540, 64);
            this.groupBox2.TabIndex = 4;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Hostname";
            // 
            // ServerRolesPg
            // 
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "ServerRolesPg";
            this.Size = new System.Drawing.Size(556, 376);
            this.groupBox1.ResumeLayout(false);
            this.switchGroupBox.ResumeLayout(false);
            this.switchGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);

		}
			#endregion

		#region Event Handlers
		/// <summary>
		/// Returns false, declining activation, when the base page refuses or when the wizard's
		/// current device is not a SANServer.
		/// </summary>
		protected internal override bool OnSetActive() {

			if ( !base.OnSetActive() )
				return false;

			sanDesc = Wizard.GetSANConfig();
			// The as cast yields null for any other device type, which is caught just below.
			device = Wizard.GetDeviceConfig() as SANServer;

			if ( device == null )
				return false;

			serverHostname.Text = device.Hostname;

			// Check xml to see what roles have been configured
			try {
				// Selects only the Role elements of this device. The hostname is inserted directly
				// between the quotes of the predicate.
				string xPath = String.Format("/SAN/Device[@Hostname='{0}']/Roles/Role",
					device.Hostname);

				XmlNodeList xmlNodes = sanDesc.SANConfigXmlDoc.SelectNodes(xPath);
				bool rolesFound = false;
				String roleType;
				// Setting Checked raises the CheckedChanged handlers while loading. Each one runs
				// SetRoleAvailability, and dbCbx also runs SetControlVisibility, so the SAN-type
				// rules below act on boxes that may already have been adjusted.
				foreach ( XmlElement xmlElem in xmlNodes ) {
					rolesFound = true;
					roleType = xmlElem.GetAttribute("RoleType");
					if ( roleType == RoleTypeEnum.FileSystemServer.ToString() )
						fsmCbx.Checked = true;
					if ( roleType == RoleTypeEnum.iSCSIBridge.ToString() )
						bridgeCbx.Checked = true;
					if ( roleType == RoleTypeEnum.MediaFilesystemServer.ToString() ) {
						dbCbx.Checked = true;
						// Restores the saved switch address so that revisiting the page keeps it.
						// GetAttribute gives an empty string when the attribute is absent.
						switchAddress.Text = xmlElem.GetAttribute("EthernetSwitch");
					}
					if ( roleType == RoleTypeEnum.MediaFilesystemServerFtpShare.ToString() )
						ftpCbx.Checked = true;
					if ( roleType == RoleTypeEnum.MediaFilesystemServerNasShare.ToString() )
						nasSvrCbx.Checked = true;
				}
				// OEMIsolated locks every box. When no roles were recorded it presets file system,
				// FTP and NAS, so the user can only accept that set.
				if ( sanDesc.SANType == SANTypeEnum.OEMIsolated.ToString() ) {
					fsmCbx.Enabled = false;
					dbCbx.Enabled = false;
					ftpCbx.Enabled = false;
					bridgeCbx.Enabled = false;
					nasSvrCbx.Enabled = false;

					instructionText.Text = "This server will be configured for the roles selected below";

					if ( rolesFound == false ) {
						fsmCbx.Checked = true;
						ftpCbx.Checked = true;
						nasSvrCbx.Checked = true;
					}
				} else if ( sanDesc.SANType == SANTypeEnum.OEMNearline.ToString() ) {
					// OEMNearline also locks every box, but its default for a device with no
					// recorded roles is the file system role alone.
					fsmCbx.Enabled = false;
					dbCbx.Enabled = false;
					ftpCbx.Enabled = false;
					bridgeCbx.Enabled = false;
					nasSvrCbx.Enabled = false;

					instructionText.Text = "This server will be configured for the roles selected below";

					if ( rolesFound == false )
						fsmCbx.Checked = true;
				} else if ( sanDesc.SANType == SANTypeEnum.ThirdParty.ToString() ) {
					// ThirdParty leaves file system, FTP and NAS free, but the metadata and bridge
					// roles cannot be chosen.
					dbCbx.Enabled = false;
					bridgeCbx.Enabled = false;

					instructionText.Text = "Select roles to be configured";
				}
				else if ( sanDesc.SANType == SANTypeEnum.FileEnable.ToString() ) {
					// For FileEnable the file system box is relabelled, locked and made to mirror
					// the metadata box, and the bridge role is forced off.
					fsmCbx.Text = "K2 file server";
					fsmCbx.Enabled = false;
					fsmCbx.Checked = dbCbx.Checked;
					bridgeCbx.Checked = false;
					bridgeCbx.Enabled = false;

					instructionText.Text = "Select roles to be configured";
				}
				else {
					// For every other SAN type all boxes stay enabled, and only the instruction
					// text reflects whether roles were already recorded.
					if ( rolesFound )
						instructionText.Text = "This server will be configured for the roles selected below";
					else
						instructionText.Text = "Select one or more roles that this server should be configured for";
				}

			} catch ( XPathException xpx ) {
				// After an XPath failure the page still activates, but it returns before
				// SetControlVisibility and before the wizard title and buttons are set.
				MessageBox.Show("Error reading configuration XML. See the event log for more information",
					"Error", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Warning);
				log.Write(xpx.Message);
				return true;
			}

			SetControlVisibility();

			Wizard.Text = "Configure K2 Server - Define server roles";
			// Only the Next button is offered on this page.
			Wizard.SetWizardButtons(WizardButton.Next);
			return true;
		}

		/// <summary>
		/// Every rejection path returns null, and the single success path returns an empty string.
		/// Steps that change the server or the XML come only after the checks placed before them
		/// have passed.
		/// </summary>
		protected internal override String OnWizardNext() {

			// If one of the triple mirror isolated metadata configs is being configured
			// then they must first configure the bridge server before configuring others
			if ((sanDesc.SANType == SANTypeEnum.OEMTripleIsolatedMetadata.ToString()) ||
				 (sanDesc.SANType == SANTypeEnum.OEMTripleIsolatedMetadataFtp.ToString())) {
				try {
					// In the two triple isolated metadata types, unless some configured server
					// already holds the bridge role, this server must take it. Example: the first
					// server in such a system with only file system ticked is rejected.
					if ((IsBridgeExist() == false) && (bridgeCbx.Checked == false)) {
						string customType;
						if (sanDesc.SANType == SANTypeEnum.OEMTripleIsolatedMetadata.ToString()) {
							customType = "Custom Isolated Metadata K2 System.";
						} else {
							customType = "Custom Fault Tolerant K2 System.";
						}
						MessageBox.Show(this, "The first server to be configured must be an iSCSI Bridge server in " + customType, "K2 System Configuration",
							MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return null;
					}
				} catch ( Exception ) {
					// IsBridgeExist reads attributes without null checks, so a malformed device
					// entry surfaces here as an exception and the page stays put.
					MessageBox.Show(this, "Failed to get the existing ISCSI Bridge server.", "Error",
							  MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return null;
				}
			}

			// Validate hostname
            if (serverHostname.Text == string.Empty)
            {
                // This is the only hostname check on Next; ValidateHostOrIP runs only when the
                // textbox loses focus.
                MessageBox.Show("You must enter the hostname of this server.", "Error",
                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

			bool success=false;

			// Acquire the lock on this SAN before we start changing anything on anyone
			// so we don't step on someone else's toes.
			try {
				// Create a lock object if we don't have one
				if ( sanDesc.SanLock == null )
					sanDesc.SanLock = new SANLock();
				// Each catch leaves success false, so all three failures end at the check below.
				// The ApplicationException message is shown as the name of whoever already holds
				// the lock.
				success = sanDesc.SanLock.AcquireLock(
					serverHostname.Text, sanDesc.UserCredentials);

			} catch ( System.Security.SecurityException ) {
				MessageBox.Show("You do not have sufficient privileges to configure '" + serverHostname.Text + "'. You must be logged in with an account that has administrator privileges on that server.",
					"Insufficient Privileges", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Warning);
			} catch ( System.ApplicationException ae ) {
				MessageBox.Show("This K2 system is already being configured by '" + ae.Message + "'.",
					"In Use", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Warning);
			} catch ( System.Exception e ) {
				MessageBox.Show("Unable to communicate with the server. Please see the event log for more information.",
					"K2 System Configuration", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Warning);
				log.Write("Communication error: " + e.Message);
			}

			// Can't continue if we can't get the lock
			if ( !success )
				return null;

			// Build the roles configuration
			rolesList.Clear();
			// Boxes that are disabled still count when checked, which is how the locked presets
			// for OEMIsolated and OEMNearline reach rolesList.
			if ( fsmCbx.Checked )
				rolesList.Add(RoleTypeEnum.FileSystemServer.ToString());
			if ( bridgeCbx.Checked )
				rolesList.Add(RoleTypeEnum.iSCSIBridge.ToString());
			if ( dbCbx.Checked )
				rolesList.Add(RoleTypeEnum.MediaFilesystemServer.ToString());
			if ( ftpCbx.Checked )
				rolesList.Add(RoleTypeEnum.MediaFilesystemServerFtpShare.ToString());
			if ( nasSvrCbx.Checked )
				rolesList.Add(RoleTypeEnum.MediaFilesystemServerNasShare.ToString());

			// Validate the roles
			if ( rolesList.Count == 0 ) {
				MessageBox.Show("You must select one or more roles to configure on this server.",
							  "Error",
							  MessageBoxButtons.OK,
							  MessageBoxIcon.Warning);
				return null;
			}
            
            // Native and NativeLevel2 require file system, bridge, metadata and FTP together; NAS
            // is optional. Example: all four ticked without NAS passes, while any one of the four
            // missing is rejected.
            if ( sanDesc.SANType == SANTypeEnum.Native.ToString() ||
                 sanDesc.SANType == SANTypeEnum.NativeLevel2.ToString()) {
                bool okToConfigure = fsmCbx.Checked &&
                                     bridgeCbx.Checked &&
                                     dbCbx.Checked &&
                                     ftpCbx.Checked;

                if ( !okToConfigure ) {
                    MessageBox.Show(
                        "A level 1 or level 2 K2 Server must have the following roles - file system server, bridge, metadata server and FTP server",
						"Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return null;
                }
            }

			// Validate that at least one instance of the file system server was selected
			if ( rolesList.IndexOf(RoleTypeEnum.MediaFilesystemServerNasShare.ToString()) != -1 &&
				 sanDesc.SANType != SANTypeEnum.OEMTripleIsolatedMetadataFtp.ToString() &&
				 sanDesc.SANType != SANTypeEnum.OEMTripleIsolatedMetadata.ToString() &&
                 sanDesc.SANType != SANTypeEnum.FileEnable.ToString() &&
				 sanDesc.GetFSServerCount() == 0 &&
				 fsmCbx.Checked == false ) {
				// Reached only when NAS is chosen, the SAN type is not one of the three exempt
				// types, GetFSServerCount reports none, and this server is not taking the file
				// system role itself.
				MessageBox.Show("There needs to be at least one file system server on the K2 system to select the NAS server role",
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return null;
			}

			// If this device is going to be an FTP server, validate to ensure that
			// a metadata server is already configured. (Not for the isolated metadata,
			// OEMIsolated and third party configs.)
			if ( rolesList.IndexOf(RoleTypeEnum.MediaFilesystemServerFtpShare.ToString()) != -1 ) {
				// Searches every device, including this one's previously saved roles, because
				// UpdateXMLRoles has not rewritten them yet.
				string xPath = String.Format("/SAN/Device/Roles/Role[@RoleType = '{0}']",
					RoleTypeEnum.MediaFilesystemServer.ToString());
				XmlNodeList xmlNodes = sanDesc.SANConfigXmlDoc.SelectNodes(xPath);

				if ( xmlNodes == null || xmlNodes.Count == 0 ) {

					// Only if an SNFS role is not already marked as config'd, and this device
					// itself is not marked WITH an SNFS role should we give the error.
					if ( rolesList.IndexOf(RoleTypeEnum.MediaFilesystemServer.ToString()) == -1 &&
						 sanDesc.SANType != SANTypeEnum.OEMTripleIsolatedMetadataFtp.ToString() &&
						 sanDesc.SANType != SANTypeEnum.OEMTripleIsolatedMetadata.ToString() &&
						 sanDesc.SANType != SANTypeEnum.OEMIsolated.ToString() &&
						 sanDesc.SANType != SANTypeEnum.ThirdParty.ToString()) {
						string msg = "An FTP server cannot be configured before the primary metadata server has been configured.";
						// Example: the first server in an OEMTriple system ticked for FTP only
						// gets the base message plus this advice.
						if ( sanDesc.SANType == SANTypeEnum.OEMTriple.ToString() ) {
							msg += " You must configure the primary metadata server first, which can also act as an FTP server if desired.";
						}

						MessageBox.Show(msg, "Configuration Error",
							MessageBoxButtons.OK,
							MessageBoxIcon.Warning);
						return null;
					}
				}
			}


			// Write out our roles configuration to XML.
			if ( !UpdateXMLRoles() )
				return null;

			// Setup our SANServer device with the configuration
			device.DeviceType = DeviceTypeEnum.K2Server.ToString();
			// UpdateXMLRoles has already copied the textbox hostname into device.Hostname; this
			// sets the same value again for the device object handed back to the wizard.
			device.Hostname = serverHostname.Text;

			// Ask the user if they want to remove all existing configuration
            DialogResult dr = MessageBox.Show(String.Format("Would you like to remove all configuration from this device ? \n\nIf you are configuring this device for the first time or want to start with a clean configuration state or modify the roles, it is recommended that you remove any existing configuration. \nIf you are only reconfiguring the server and want to retain important files like the file system config file, you may choose to keep existing configuration files and settings. The application will overwrite configuration as necessary as you proceed through this wizard."), "K2 System Configuration",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Answering Yes purges the device. A purge failure is only logged, and the wizard
            // carries on.
            if (dr == DialogResult.Yes)
            {
                try
                {
                    device.Purge();
                }
                catch (Exception e)
                {
                    log.Write("Failed to purge configuration settings from " + device.Hostname + " before adding it to the K2 System. " + e.Message);
                }
            }

			// If we're a metadata server and this is a redundant system, we'll need to get the ethernet switch address
			// too (unless its a nearline or third party config.)
			if ( dbCbx.Checked &&
				sanDesc.Redundant &&
				sanDesc.SANType != SANTypeEnum.OEMNearline.ToString() &&
				sanDesc.SANType != SANTypeEnum.ThirdParty.ToString() &&
				ValidateAndSaveSwitchAddress() == false )
				return null;

			// If we are starting here with an FTP server rather than starting with an MDS,
			// we need to configure it for online behavior. SQL servers always have failover
			// or nearline behavior.
            // For OEMIsolated and third party configs we configure it for nearline behavior instead
			if ( rolesList.IndexOf(RoleTypeEnum.MediaFilesystemServerFtpShare.ToString()) != -1 &&
				rolesList.IndexOf(RoleTypeEnum.MediaFilesystemServer.ToString()) == -1 ) {
                    // FTP without metadata: OEMIsolated and ThirdParty switch nearline behaviour
                    // on, the two triple isolated types change nothing, and every other type
                    // configures online behaviour. All remaining role sets fall to the final else,
                    // which switches nearline off.
                    if ( sanDesc.SANType == SANTypeEnum.OEMIsolated.ToString() ||
                         sanDesc.SANType == SANTypeEnum.ThirdParty.ToString() ) {
				    if ( !ConfigFTPServerNearline(true) ) {
					    return null;
				    }
                } else if ( !(sanDesc.SANType == SANTypeEnum.OEMTripleIsolatedMetadata.ToString() ||
					 sanDesc.SANType == SANTypeEnum.OEMTripleIsolatedMetadataFtp.ToString()) &&
					!ConfigFTPServerOnline() ) {
				    return null;
			    }
			} else if ( !ConfigFTPServerNearline(false) ) {	// Otherwise turn off nearline behavior
				return null;
			}
            // Failures here are swallowed inside SetDatabaseServers and do not stop the wizard.
            SetDatabaseServers();
			// Add a wizard page for the selected roles if not already added
			Wizard.RemoveControl("ConfigFinishPg");
			if ( !ModifyPages() )
				return null;

			Wizard.AddControl(new ConfigFinishPg());

			// Modify the role configuration on the actual server
			if ( !ModifyRoles() )
				return null;

			// Save all our configuration to the wizard class
			Wizard.SetSANConfig(sanDesc);
			// On success the wizard receives both the descriptor and the device, including any
			// hostname change.
			Wizard.SetDeviceConfig(device);

			return "";
		}

		private bool ValidateHostOrIP() {
			if ( serverHostname.Text.IndexOf(".") != -1) {
				try {
					IPAddress.Parse(serverHostname.Text);
					MessageBox.Show(
						"You must use the hostname of the K2 Server instead of its IP address.",
						"Error",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					return false;
				} catch ( ArgumentNullException ) {
					// Not an IP address, arg null
					MessageBox.Show(
						"Incorrect name or IP address. You must use the hostname of the K2 Server instead of its IP address.",
						"Error",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					serverHostname.Text = device.Hostname;
					return false;
				} catch ( FormatException ) {
					MessageBox.Show(
						"Incorrect name or IP address. You must use the hostname of the K2 Server instead of its IP address.",
						"Error",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					serverHostname.Text = device.Hostname;
					return false;
				}
			} else {
				// IsDeviceUnique is checked first on the name itself, then on each resolved
				// address, because the same host could already be listed by IP.
				if (sanDesc.IsDeviceUnique(serverHostname.Text)) {
					// Hostname is new, now verify that this host doesn't have
					// another IP that is already in the existing configuration.
					try {
						IPHostEntry hostEntry = Dns.GetHostByName(serverHostname.Text);
						foreach (IPAddress ipAddr in hostEntry.AddressList) {
							// Is this IP already used on this SAN ?
							if (!sanDesc.IsDeviceUnique(ipAddr.ToString())) {
								MessageBox.Show(
									"A device with that name already exists on this K2 system",
									"Error",
									MessageBoxButtons.OK,
									MessageBoxIcon.Warning);
								return false;
							}
						}
					} catch (Exception) {
						// The server name may not be in DNS yet as would be the case
						// when we're going to configure that server in this wizard.
						// Just return true and assume things are good.
						return true;
					}
				} else {
					// Host name is not unique, complain about it
					MessageBox.Show(
						"A device with that name already exists on this K2 system",
						"Error",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					return false;
				}
				// Also reached when DNS returns no addresses at all.
				return true;
			}
		}

		/// <summary>
		/// Refuses a new file system server page when the configuration already holds the maximum.
		/// Non-redundant systems allow one, except for triple isolated metadata and OEMIsolated.
		/// Redundant systems allow two, except for OEMIsolated. Example: redundant OEMTriple with
		/// GetFSServerCount 2 is rejected.
		/// </summary>
		private bool AddFSServerPg() {
			// Check to make sure we only have one or two file servers
			if ( !sanDesc.Redundant && 
				sanDesc.SANType != SANTypeEnum.OEMTripleIsolatedMetadata.ToString() &&
				sanDesc.SANType != SANTypeEnum.OEMIsolated.ToString() &&
				sanDesc.GetFSServerCount() == 1 ) {
				MessageBox.Show("You cannot have more than one file system server in a non redundant K2 system.", 
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return false;
			}

			if ( sanDesc.Redundant &&
				sanDesc.GetFSServerCount() == 2 &&
				sanDesc.SANType != SANTypeEnum.OEMIsolated.ToString() ) {
				MessageBox.Show("You cannot have more than 2 file system servers in redundant K2 system.", 
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return false;
			}

			// Both triple isolated types use the isolated metadata page in place of the usual file
			// system server page.
			if ( sanDesc.SANType == SANTypeEnum.OEMTripleIsolatedMetadataFtp.ToString() ||
				sanDesc.SANType == SANTypeEnum.OEMTripleIsolatedMetadata.ToString() ) {
				Wizard.AddControl(new IsolatedMetadataCfgPg());
			} else {
				Wizard.AddControl(new FSServerPg());
			}
			
			return true;
		}

		// <summary>
		// This method removes the file system server configuration wizard page and
		// the file system client wizard page which is configured for this host to
		// host its own disks.
		// </summary>
		private bool RemoveFSServerPg() {

			// Remove the server configuration data
			string xPath="";
			// The configuration section to delete depends on the SAN type, matching the page
			// AddFSServerPg chose.
			if ( sanDesc.SANType == SANTypeEnum.OEMTripleIsolatedMetadataFtp.ToString() ||
				 sanDesc.SANType == SANTypeEnum.OEMTripleIsolatedMetadata.ToString() ) {
				xPath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration", device.Hostname);
            } else {
				xPath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FileSystemServerConfiguration", device.Hostname);
			}
			XmlNode xmlFsSvrCfg = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath);
			if ( xmlFsSvrCfg != null ) {
				if ( MessageBox.Show("Saved file system server configuration will be removed. Continue to remove configuration ?",
					"K2 System Configuration", 
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Question) == DialogResult.Yes) {

					// Declining returns false, which makes ModifyPages re-tick the file system box
					// and abort Next.
					xmlFsSvrCfg.ParentNode.RemoveChild(xmlFsSvrCfg);
				} else {
					return false;
				}
			}

			// Remove the wizard page
			Wizard.RemoveControl("FSServerPg");

			// Remove the file system client configuration data
			string xmlClientPath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FileSystemClientConfiguration",
				device.Hostname);
			// The client configuration for this host is removed without asking, as part of
			// dropping the file system role.
			XmlNode xmlFsClientCfg = sanDesc.SANConfigXmlDoc.SelectSingleNode(xmlClientPath);
			if ( xmlFsClientCfg != null ) {
				xmlFsClientCfg.ParentNode.RemoveChild(xmlFsClientCfg);
			}

			return true;
		}

		/// <summary>
		/// Always succeeds, so the revert branch in ModifyPages is never reached for the bridge
		/// page.
		/// </summary>
		private bool AddBridgePg() {
			Wizard.AddControl(new BridgePg());
			return true;
		}

		/// <summary>
		/// Asks before discarding saved bridge configuration; a refusal keeps both the XML section
		/// and the page.
		/// </summary>
		private bool RemoveBridgePg() {
			// Remove the server configuration data
			string xPath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIBridgeConfiguration",
				device.Hostname);
			XmlNode xmlBridgeCfg = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath);
			if ( xmlBridgeCfg != null ) {
				if ( MessageBox.Show("Saved bridge server configuration will be removed. Continue ?",
					"K2 System Configuration", 
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Question) == DialogResult.Yes) {
					xmlBridgeCfg.ParentNode.RemoveChild(xmlBridgeCfg);
				} else {
					return false;
				}
			}

			// Remove the wizard page
			Wizard.RemoveControl("BridgePg");
			return true;
		}

		/// <summary>
		/// Always succeeds; the page is driven by the SAN type rather than by a checkbox.
		/// </summary>
		private bool AddCifsClientPg() {
			Wizard.AddControl(new CIFSClientPg());
			return true;
		}

		/// <summary>
		/// Same prompt-then-delete pattern as the other Remove methods, for the third-party CIFS
		/// section.
		/// </summary>
		private bool RemoveCifsClientPg() {
			// Remove the server configuration data
			string xPath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/ThirdPartyCIFSConfiguration",
				device.Hostname);
			XmlNode xmlCifsClientCfg = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath);
			if ( xmlCifsClientCfg != null ) {
				if ( MessageBox.Show("Saved SMB (CIFS) client configuration will be removed. Continue ?",
					"K2 System Configuration", 
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Question) == DialogResult.Yes) {

					xmlCifsClientCfg.ParentNode.RemoveChild(xmlCifsClientCfg);
				} else {
					return false;
				}
			}

			// Remove the wizard page
			Wizard.RemoveControl("CIFSClientPg");
			return true;
		}

		private bool AddFSClientPg() {
			Wizard.AddControl(new FSClientPg());
			return true;
		}

		/// <summary>
		/// Declining leaves the saved client configuration and the client page in place.
		/// </summary>
		private bool RemoveFSClientPg() {
			// Remove the server configuration data
			string xPath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FileSystemClientConfiguration",
				device.Hostname);
			XmlNode xmlFsClientCfg = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath);
			if ( xmlFsClientCfg != null ) {
				if ( MessageBox.Show("Saved file system client configuration will be removed. Continue ?",
					"K2 System Configuration", 
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Question) == DialogResult.Yes) {

					xmlFsClientCfg.ParentNode.RemoveChild(xmlFsClientCfg);
				} else {
					return false;
				}
			}

			// Remove the wizard page
			Wizard.RemoveControl("FSClientPg");
			return true;
		}

		/// <summary>
		/// Reconciles each role page with its checkbox in a fixed order: file system server, CIFS,
		/// file system client, bridge, database, FTP. On the first failure it reverts that checkbox
		/// and returns false, leaving earlier additions and removals in place. Reverting Checked
		/// raises the CheckedChanged handlers again.
		/// </summary>
		private bool ModifyPages() {

			// The CIFS client page depends only on the SAN type being FileEnable.
			bool NativeCifsPossible = sanDesc.SANType == SANTypeEnum.FileEnable.ToString();

			// Check if we need an FS Server Pg
			if ( (fsmCbx.Checked) && (!fsPgAdded) ) {
				if ( !AddFSServerPg() ) {
					fsmCbx.Checked = false;
					return false;
				}
				fsPgAdded = true;
			} else if ( (!fsmCbx.Checked) && (fsPgAdded) ) {
				if ( !RemoveFSServerPg() ) {
					fsmCbx.Checked = true;
					return false;
				}
				fsPgAdded = false;
			}

			if ( NativeCifsPossible && !cifsClientPgAdded ) {
				if ( !AddCifsClientPg() ) {
					fsmCbx.Checked = false;
					return false;
				}
				cifsClientPgAdded = true;
			} else if ( !NativeCifsPossible && cifsClientPgAdded ) {
				if ( !RemoveCifsClientPg() ) {
					return false;
				}
				cifsClientPgAdded = false;
			}

			// Check if we need a general FS client page for NAS roles because this
			// is not an fsm host.
			if ( (nasSvrCbx.Checked) || (ftpCbx.Checked)) {
				// A client page is needed when NAS or FTP is chosen on a server that is not a file
				// system host and not FileEnable. Example: NAS ticked, file system unticked,
				// ThirdParty gives an added FSClientPg.
				if ( (!NativeCifsPossible) && (!fsmCbx.Checked) && (!fsClientPgAdded) ) {
					if ( !AddFSClientPg() ) {
						nasSvrCbx.Checked = false;
						if ( ftpCbx.Checked ) {
							ftpCbx.Checked = false;
						}
						return false;
					}
					fsClientPgAdded = true;
				}
			} else {
				// Neither NAS nor FTP is ticked, so any client page added earlier is dropped, with
				// a prompt if saved settings exist.
				if ( (!nasSvrCbx.Checked && !ftpCbx.Checked) && (fsClientPgAdded) ) {
					if ( !RemoveFSClientPg() ) {
						nasSvrCbx.Checked = true;
						ftpCbx.Checked = true;
						return false;
					}
					fsClientPgAdded = false;
				}
			}

			// Check if we need a general FS client page for NAS roles because this
			// is an fsm host and we've selected a nas or ftp role
			if ( (nasSvrCbx.Checked) || (ftpCbx.Checked) ) {
				// A file system host does not keep the separate client page, so one added on an
				// earlier pass is removed here.
				if ( (fsmCbx.Checked) && (fsClientPgAdded) ) {
					if ( !RemoveFSClientPg() ) {
						return false;
					}
					fsClientPgAdded = false;
				}
			}

			// Check if we need a bridge page
			if ( (bridgeCbx.Checked) && (!bridgePgAdded) ) {
				// AddBridgePg cannot fail, so this branch only sets the flag.
				if ( !AddBridgePg() ) {
					bridgeCbx.Checked = false;
					return false;
				}
				bridgePgAdded = true;
			} else if ( (!bridgeCbx.Checked) && (bridgePgAdded) ) {
				if ( !RemoveBridgePg() ) {
					bridgeCbx.Checked = true;
					return false;
				}
				bridgePgAdded = false;
			}

			// Check if we need a database server page
			if ( (dbCbx.Checked) && (!dbSvrPgAdded) ) {
				// AddMediaDbPg can refuse because of the server count limits, which unticks the
				// metadata box.
				if ( !AddMediaDbPg() ) {
					dbCbx.Checked = false;
					return false;
				}
				dbSvrPgAdded = true;
			} else if ( (!dbCbx.Checked) && (dbSvrPgAdded) ) {
				if ( !RemoveMediaDbPg() ) {
					dbCbx.Checked = true;
					return false;
				}
				dbSvrPgAdded = false;
			}

			// Check if we need an FTP server page
			if ( (ftpCbx.Checked) && (!ftpSvrPgAdded) ) {
				// The FTP page is added only once however many times Next is pressed.
				if ( !AddFtpPg() ) {
					ftpCbx.Checked = false;
					return false;
				}
				ftpSvrPgAdded = true;
			} else if ( (!ftpCbx.Checked) && (ftpSvrPgAdded) ) {
				if ( !RemoveFtpPg() ) {
					ftpCbx.Checked = true;
					return false;
				}
				ftpSvrPgAdded = false;
			}

			return true;
		}

		/// <summary>
		/// Non-redundant systems other than triple isolated metadata allow one database server;
		/// redundant systems allow two. Example: non-redundant with one already counted is
		/// rejected.
		/// </summary>
		private bool AddMediaDbPg() {
			if ( (!sanDesc.Redundant) && 
				(sanDesc.SANType != SANTypeEnum.OEMTripleIsolatedMetadata.ToString()) &&
				(sanDesc.GetMediaDbServerCount() == 1) ) {
				MessageBox.Show("You cannot have more than one media database server in a non redundant K2 system.", 
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return false;
			}

			// Applies to every redundant SAN type, with no type exemptions.
			if ( sanDesc.Redundant && sanDesc.GetMediaDbServerCount() == 2 ) {
				MessageBox.Show("You cannot have more than 2 media database servers in a redundant K2 system.", 
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return false;
			}

			Wizard.AddControl(new DbConfigPg());
			return true;
		}

		/// <summary>
		/// The prompt has an empty caption, unlike the other Remove methods.
		/// </summary>
		private bool RemoveMediaDbPg() {
			// Remove the server configuration data
			string xPath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/DatabaseServerConfiguration",
				device.Hostname);
			XmlNode xmlDbCfg = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath);
			if ( xmlDbCfg != null ) {
				if ( MessageBox.Show("Saved database server configuration will be removed. Continue ?",
								"", 
										 MessageBoxButtons.YesNo,
										 MessageBoxIcon.Question) == DialogResult.Yes) {
					xmlDbCfg.ParentNode.RemoveChild(xmlDbCfg);
				} else {
					return false;
				}
			}
			Wizard.RemoveControl("DbConfigPg");
			return true;
		}

		private bool AddFtpPg() {
			Wizard.AddControl(new FtpServerPg());
			return true;
		}

		/// <summary>
		/// Saved FTP configuration is deleted without a prompt, so this always returns true.
		/// </summary>
		private bool RemoveFtpPg() {
			// Remove the server configuration data
			string xPath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FtpServerConfiguration",
				device.Hostname);
			XmlNode xmlFtpCfg = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath);
			if ( xmlFtpCfg != null ) {
				xmlFtpCfg.ParentNode.RemoveChild(xmlFtpCfg);
			}

			// Remove the wizard page
			Wizard.RemoveControl("FtpServerPg");
			return true;
		}

		// <summary>
		// Method writes our roles configuration to the device.  This must happen
		// after the DeviceConfig file has been copied to the server, or after the
		// information to write to the DeviceConfig file has been configured (which
		// happens within this method for the fsm server role.)
		// </summary>
		private bool ModifyRoles() {

			// Assume success
			bool retVal = true;
			// The role flags are read from rolesList, not from the checkboxes. fsServer is set
			// from the bridge role, and that value goes to SaveRoles as its third argument.
			bool fileEnable = sanDesc.SANType == SANTypeEnum.FileEnable.ToString();
			bool fsServer = rolesList.IndexOf(RoleTypeEnum.iSCSIBridge.ToString()) != -1;
			bool mdbServer = rolesList.IndexOf(RoleTypeEnum.MediaFilesystemServer.ToString()) != -1;
			bool ftpServer = rolesList.IndexOf(RoleTypeEnum.MediaFilesystemServerFtpShare.ToString()) != -1;
			bool fsmHost = rolesList.IndexOf(RoleTypeEnum.FileSystemServer.ToString()) != -1;
			bool nasServer = rolesList.IndexOf(RoleTypeEnum.MediaFilesystemServerNasShare.ToString()) != -1;

			// Enable or disable the file system client services
			if ( !fileEnable ) {
				try {
					// The client service is enabled unless the server is a file system host with
					// neither NAS nor FTP. Example: file system plus FTP gives enable, while file
					// system alone gives disable. FileEnable skips this step entirely.
					bool fsClientNeeded = (!fsmHost || nasServer || ftpServer);
					if ( fsClientNeeded ) {
						if ( !device.FSClientConfiguration.Enable() ) {
							MessageBox.Show("There was an error while enabling file system services on the server. Please see the event log on the server for more information.", 
								"Error",
								MessageBoxButtons.OK,
								MessageBoxIcon.Warning);
							retVal = false;
						}
					} else if ( !device.FSClientConfiguration.Disable() ) {
						MessageBox.Show("There was an error while disabling file system services on the server. Please see the event log on the server for more information.", 
							"Error",
							MessageBoxButtons.OK,
							MessageBoxIcon.Warning);
						retVal = false;
					}
				} catch ( Exception e ) {
					log.Write(e.Message);
					MessageBox.Show("Server connection error: " + e.Message, 
						"Error",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					retVal = false;
				}
			}

			// Enable service - don't worry about success at the moment
			try {
				// A false return from Enable or Disable only shows a message; only an exception
				// clears retVal.
				if ( ftpServer ) {
					if ( !device.FtpConfiguration.Enable() ) {
						MessageBox.Show("There was an error while enabling FTP services on the server. Please see the event log on the server for more information.", 
							"Error",
							MessageBoxButtons.OK,
							MessageBoxIcon.Warning);
					} 
				} else {
					if ( !device.FtpConfiguration.Disable() ) {
						MessageBox.Show("There was an error while disabling FTP services on the server. Please see the event log on the server for more information.", 
							"Error",
							MessageBoxButtons.OK,
							MessageBoxIcon.Warning);
					}
				}
			} catch ( Exception e ) {
				log.Write(e.Message);
				MessageBox.Show("Server connection error: " + e.Message, 
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				retVal = false;
			}

			// Roles are written to the server only if every step above succeeded. The custom
			// system type is still applied when SaveRoles returns false, and an exception returns
			// false at once.
			if ( retVal ) {
				try {
					if ( !device.SaveRoles(mdbServer, fsmHost, fsServer, ftpServer, nasServer) ) {
						MessageBox.Show("There was an error while attempting to add the roles configuration to the server's registry. Please see the event log on the server for more information.",
							"Error",
							MessageBoxButtons.OK,
							MessageBoxIcon.Warning);
						retVal = false;
					}
					if ( sanDesc.CustomSANType != String.Empty ) {
						device.NetworkConfiguration.SetSystemType(sanDesc.CustomSANType);
					}
				} catch ( Exception e ) {
					log.Write("Communication error: " + e.Message);
					MessageBox.Show("There was an error while attempting to connect to the server. Check the server name and network connectivity.",
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}
			}
			return retVal;
		}

		// <summary>
		// This method performs some simple hostname validation when the
		// user changes the hostname.
		// </summary>
		private void serverHostname_Leave(object sender, EventArgs e) {

			// If the user has changed the hostname, revalidate
			if ( String.Compare(serverHostname.Text, device.Hostname, true) != 0 ) {
				// Runs only when the name differs from the device's current one, ignoring case.
				// The text reverts on failure, even where ValidateHostOrIP already reset it.
				if ( ValidateHostOrIP() == false ) {
					serverHostname.Text = device.Hostname;
				}
			}
		}

		/// <summary>
		/// Finds the device element by its current hostname, renames it to the textbox value, and
		/// then rebuilds its Role children from rolesList. It returns true without changes when no
		/// matching element exists, and false after any exception.
		/// </summary>
		private bool UpdateXMLRoles() {  

			// Find the entry for our device in the XML configuration
			string xPath = String.Format("/SAN/Device[@Hostname='{0}']", device.Hostname);
			try {
                // Update the XML entries that identify the device type and
                // hostname used by the SAN configuration app on all other
                // servers (must use the hostname vs. the IP address.)
				XmlElement nodeSvrCfg = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath) as XmlElement;
				if ( nodeSvrCfg != null ) {
					nodeSvrCfg.SetAttribute("Hostname", serverHostname.Text);
					// device.Hostname is updated before the Roles queries below, so they match the
					// renamed element.
					device.Hostname = serverHostname.Text;
					nodeSvrCfg.SetAttribute("DeviceType", DeviceTypeEnum.K2Server.ToString());

					// Find or create the <DeviceConfiguration> element
					XmlElement nodeCfg = null;
					// The element is appended only on the first call from this page instance;
					// later calls leave nodeCfg null and add nothing.
					if ( xmlCfgNodeCreated == false ) {
						nodeCfg = sanDesc.SANConfigXmlDoc.CreateElement("DeviceConfiguration");
						nodeSvrCfg.AppendChild(nodeCfg);
						xmlCfgNodeCreated = true;
					}

					// Find or create the <Roles> element
					XmlElement nodeRoles = null;
					string roleXPath = String.Format("/SAN/Device[@Hostname='{0}']/Roles", device.Hostname);
					XmlNode roleNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(roleXPath);
					// A new Roles element is created only when none exists and this page has not
					// created one before.
					if ( (roleNode == null) && (xmlRolesNodeCreated == false) ) {
						nodeRoles = sanDesc.SANConfigXmlDoc.CreateElement("Roles");
						nodeSvrCfg.AppendChild(nodeRoles);
						xmlRolesNodeCreated = true;
					}

					// If there are <Role> entries, remove them and start over
					string roleListXPath = String.Format("/SAN/Device[@Hostname='{0}']/Roles/Role", device.Hostname);
					XmlNodeList roles = sanDesc.SANConfigXmlDoc.SelectNodes(roleListXPath);
					// All existing Role entries are removed first, so the result holds exactly the
					// current selection.
					foreach ( XmlNode xmlRoleNode in roles ) {
						xmlRoleNode.ParentNode.RemoveChild(xmlRoleNode);
					}

					// Add out selected roles from the user
					foreach ( string Role in rolesList ) {
						XmlElement nodeRole = sanDesc.SANConfigXmlDoc.CreateElement("Role");
						XmlAttribute attrType = sanDesc.SANConfigXmlDoc.CreateAttribute("RoleType");

						// If an ftp server, add the NumFTPClients attribute
						XmlAttribute ftpClients = null;
						// FTP roles start with NumFTPClients set to "0". The comparison ignores
						// case.
						if ( String.Compare(Role, RoleTypeEnum.MediaFilesystemServerFtpShare.ToString(), true) == 0 ) {
							ftpClients = sanDesc.SANConfigXmlDoc.CreateAttribute("NumFTPClients");
							ftpClients.Value = "0";
						}

						// If an MDC server, add the ethernet switch address attribute
						if ( Role == RoleTypeEnum.MediaFilesystemServer.ToString() ) {
							XmlAttribute attrSwitch = sanDesc.SANConfigXmlDoc.CreateAttribute("EthernetSwitch");
							attrSwitch.Value = switchAddress.Text;
							nodeRole.Attributes.SetNamedItem(attrSwitch);
						}

						// Add the rest of the attributes
						attrType.Value = Role;
						nodeRole.Attributes.SetNamedItem(attrType);
						if ( ftpClients != null )
							nodeRole.Attributes.SetNamedItem(ftpClients);

						// Add the node depending on whether roles already existed or not
						if ( roleNode == null ) {
							nodeRoles.AppendChild(nodeRole);
						} else {
							roleNode.AppendChild(nodeRole);
						}
					}
				}
			} catch ( Exception e) {
				MessageBox.Show("Error modifying configuration XML. See the event log for more information.", "Error", 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write("UpdateXMLRoles " + e.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Shows or hides the switch address before applying the role pairing rules.
		/// </summary>
		private void dbCbx_CheckedChanged(object sender, EventArgs e) {
			SetControlVisibility();
			SetRoleAvailability(dbCbx.Checked);
		}

		private void SetControlVisibility() {
			// The switch address is requested only for the metadata role on a redundant system;
			// Focus moves the cursor into it.
			if ( sanDesc.Redundant && dbCbx.Checked ) {
				switchGroupBox.Visible = true;
				switchAddress.Visible = true;
				switchAddress.Focus();
			} else {
				switchGroupBox.Visible = false;
				switchAddress.Visible = false;
			}
		}

		/// <summary>
		/// OnWizardNext calls this only for the metadata role in a redundant system that is not
		/// OEMNearline or ThirdParty. Being last in that condition, it runs only after the other
		/// tests pass.
		/// </summary>
		private bool ValidateAndSaveSwitchAddress() {

			// The address must be present and must parse as an IP address before it is sent to the
			// device.
			if ( switchAddress.Text == String.Empty ) {
				MessageBox.Show("You must enter the address of the ethernet switch.", "Error",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}

			try {
				IPAddress.Parse(switchAddress.Text);
			} catch ( FormatException ) {
				MessageBox.Show("You must enter a valid IP address for the ethernet switch.", "Error",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}

			// Save this address for DiscoveryManager to use later
			try {
				// The device stores the address; a false return or an exception both count as
				// failure.
				if ( !device.FailoverConfiguration.SetEthernetSwitchToPing(switchAddress.Text) ) {
					MessageBox.Show("There was an error while saving the ethernet switch address. Check the windows event log on '" + 
						device.Hostname +	"' for more details.", "Error", 
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}
			} catch ( Exception e ) {
				MessageBox.Show("There was an error while saving the ethernet switch address. See the windows event log for more details.", 
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write("Unable to save switch address: " + e.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Sends the same ConfigureFTPForNearline(false) call as ConfigFTPServerNearline(false),
		/// and differs only in its error text.
		/// </summary>
		public bool ConfigFTPServerOnline() {
            // configure the FTP server for online behavior
			try {
				if ( !device.FtpConfiguration.ConfigureFTPForNearline(false) ) {
					MessageBox.Show("There was an error while attempting to configure the FTP Server for online behavior. Check the windows event log on '" + 
						device.Hostname + "' for more details.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}
			} catch ( Exception e ) {
				MessageBox.Show("There was an error while attempting to configure the FTP server. See the windows event log for more details.", 
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write("ConfigFtpServer(): " + e.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// true switches nearline behaviour on and false switches it off; failures are shown and
		/// logged, and return false.
		/// </summary>
		public bool ConfigFTPServerNearline(bool configNearline) {
			// configure the FTP server for nearline behavior
			try {
				if ( !device.FtpConfiguration.ConfigureFTPForNearline(configNearline) ) {
					MessageBox.Show("There was an error while attempting to modify the FTP Server nearline behavior. Check the windows event log on '" +
						device.Hostname + "' for more details.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}
			} catch ( Exception e ) {
				MessageBox.Show("There was an error while attempting to modify the FTP server nearline behavior. See the windows event log for more details.", 
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write("ConfigFtpServerNearline(): " + e.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// The first device in the document that has a DatabaseServerConfiguration becomes the
		/// active database. On a redundant system its RedundantDBServer attribute becomes the
		/// standby, and the method returns silently when that attribute is absent. Errors from the
		/// device are ignored.
		/// </summary>
		public void SetDatabaseServers() {
			string activeDB = String.Empty;
			string standbyDB = String.Empty;
			string xPath = "/SAN/Device[DeviceConfiguration/DatabaseServerConfiguration]";

			XmlElement dbSvrNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath) as XmlElement;

			if ( dbSvrNode == null )
				return;

			activeDB = dbSvrNode.GetAttribute("Hostname");
			if ( sanDesc.Redundant ) {
				xPath = "DeviceConfiguration/DatabaseServerConfiguration[@RedundantDBServer]";
				XmlElement sdbSvrNode = dbSvrNode.SelectSingleNode(xPath) as XmlElement;
				if ( sdbSvrNode == null )
					return;
				standbyDB = sdbSvrNode.GetAttribute("RedundantDBServer");
			}

			try {
				// activeDB is empty when the Hostname attribute is missing, and then nothing is
				// sent.
				if ( activeDB != String.Empty ) {
					device.FtpConfiguration.SetDatabaseServers(activeDB, standbyDB);
				}
			} catch ( Exception ) {
			}
		}

		/// <summary>
		/// Looks for a server device that has a DeviceConfiguration child and a Role whose RoleType
		/// is iSCSIBridge. A device lacking DeviceType or RoleType throws, which the caller
		/// catches.
		/// </summary>
		private bool IsBridgeExist() {
			XmlNodeList xmlDevices = sanDesc.SANConfigXmlDoc.SelectNodes("/SAN/Device");
			foreach ( XmlNode xmlDevice in xmlDevices ) {
				if ( xmlDevice.Attributes.GetNamedItem("DeviceType").Value.Equals(DeviceTypeEnum.K2Server.ToString()) ) {
					bool cfgExist = false;
					foreach ( XmlNode xmlChildNode in xmlDevice.ChildNodes ) {
						if ( xmlChildNode.Name.Equals("DeviceConfiguration") ) {
							cfgExist = true;
							break;
						}
					}
					if ( cfgExist ) {
						foreach ( XmlNode xmlChildNode in xmlDevice.ChildNodes ) {
							if ( xmlChildNode.Name.Equals("Roles") ) {
								// This local rolesList hides the field of the same name; the field
								// is not touched.
								XmlNodeList rolesList = xmlChildNode.ChildNodes;
								foreach ( XmlNode devRole in rolesList ) {
									string role = devRole.Attributes.GetNamedItem("RoleType").Value;
									if ( role.Equals("iSCSIBridge") ) {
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

		// <summary>
		// This method enables or disables check boxes that shouldn't select together
		// </summary>
		private void SetRoleAvailability(bool selected) {
			// Only the two triple isolated types and FileEnable are affected. In the triple types,
			// file system and metadata go together as a pair, and bridge, FTP and NAS exclude that
			// pair.
			if ( (sanDesc.SANType == SANTypeEnum.OEMTripleIsolatedMetadata.ToString()) ||
				(sanDesc.SANType == SANTypeEnum.OEMTripleIsolatedMetadataFtp.ToString()) ) {
				if ( (fsmCbx.Enabled && fsmCbx.Checked) ||
					(dbCbx.Enabled && dbCbx.Checked)) {
					// Example: unticking file system passes false, which clears both boxes and
					// re-enables the others. Ticking it passes true, which ticks metadata too and
					// clears and locks bridge, FTP and NAS. These Checked changes re-enter this
					// method through the handlers.
					if ( !selected ) {
						fsmCbx.Checked = false;
						dbCbx.Checked = false;
						bridgeCbx.Enabled = true;
						ftpCbx.Enabled = true;
						nasSvrCbx.Enabled = true;
					} else {
						bridgeCbx.Checked = false;
						bridgeCbx.Enabled = false;
						ftpCbx.Checked = false;
						ftpCbx.Enabled = false;
						nasSvrCbx.Checked = false;
						nasSvrCbx.Enabled = false;
						fsmCbx.Checked = true;
						dbCbx.Checked = true;
					}
				} else {
					bridgeCbx.Enabled = true;
					ftpCbx.Enabled = true;
					nasSvrCbx.Enabled = true;
				}

				// Any enabled and ticked bridge, FTP or NAS box clears and locks the file system
				// and metadata pair; otherwise the pair is unlocked.
				if ( (bridgeCbx.Enabled && bridgeCbx.Checked) ||
					 (ftpCbx.Enabled && ftpCbx.Checked) ||
					 (nasSvrCbx.Enabled && nasSvrCbx.Checked) ) {
					fsmCbx.Checked = false;
					fsmCbx.Enabled = false;
					dbCbx.Checked = false;
					dbCbx.Enabled = false;
				} else {
					fsmCbx.Enabled = true;
					dbCbx.Enabled = true;
				}
			} else if ( sanDesc.SANType == SANTypeEnum.FileEnable.ToString() ) {
				// In FileEnable the file system role always mirrors the metadata role.
				fsmCbx.Checked = dbCbx.Checked;
			}
		}

		private void fsmCbx_CheckedChanged(object sender, EventArgs e) {
			SetRoleAvailability(fsmCbx.Checked);

		}

		/// <summary>
		/// The argument matters only when the file system or metadata pair is ticked, so the other
		/// handlers pass true whatever their box's state.
		/// </summary>
		private void bridgeCbx_CheckedChanged(object sender, EventArgs e) {
			SetRoleAvailability(true);

		}

		private void ftpCbx_CheckedChanged(object sender, EventArgs e) {
			SetRoleAvailability(true);
		}

		private void nasSvrCbx_CheckedChanged(object sender, EventArgs e) {
			SetRoleAvailability(true);
		}
		#endregion
	}
}
