/*
 * Configures a file system client device from a wizard page: it shows the file system server(s)
 * the client should use, an optional reserved-bandwidth (rvio) value, and whether client
 * parameters already exist on the device. OnSetActive loads the SAN descriptor and device from the
 * Wizard, builds one client configuration object and one or two server configuration objects, then
 * fills the controls from them. In navigable wizard mode the Next handler writes a whole
 * fsnameservers file and creates parameters. Otherwise the Check button and the text box Leave
 * handlers edit the device's server list entry by entry. Every check adds pass or fail lines to
 * one shared report form, which each entry point clears first and shows afterwards, and
 * OnKillActive copies the final box values into the SAN XML document and hands it back to the
 * Wizard.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;
using EventSeverity = IxmeZo.Utility.SANConfig.CommonLib.Logger.EventSeverity;


namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class MacFSClientPg : WizardPage
	{
		/// <summary>
		/// Set from the SAN descriptor on activation and compared with the text boxes to tell
		/// whether the user changed a server; the backup name stays empty on a non-redundant SAN.
		/// </summary>
		private string primaryServerName = "";
		private string backupServerName = "";
		private	SANDescriptor sanDesc;
		private Device device;
		private string licenseTxtFromSvr = "";
		/// <summary>
		/// Server names as read from the device; refilled by reference in GetFSServers and in both
		/// Modify methods, and cleared on each activation so names from an earlier visit are not
		/// reused.
		/// </summary>
		private ArrayList fsSvrsFromDevice = new ArrayList();
		/// <summary>
		/// Guards CreateFileSystemClientNode so at most one FileSystemClientConfiguration element
		/// is appended per page instance, even though both Next and Back call it.
		/// </summary>
		private bool xmlNodeCreated = false;
		/// <summary>
		/// One report shared by all checks; since ValidateFSServer1/2 read report.AllSuccess, a
		/// failure line added earlier in the same run also makes them reset their text box.
		/// </summary>
		private ValidationReportFrm report = new ValidationReportFrm();

		/// <summary>
		/// Created in OnSetActive and null before the first activation, which is why the public
		/// Convert and Mount wrappers test it first.
		/// </summary>
		private MacFileSystemClientConfiguration clientConfig = null;
		private FileSystemServerConfiguration fsmConfig1 = null;
		/// <summary>
		/// Backup server configuration, created only when the SAN is redundant; otherwise it stays
		/// null.
		/// </summary>
		private FileSystemServerConfiguration fsmConfig2 = null;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.TextBox fsServer1;
		private System.Windows.Forms.TextBox fsServer2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label stateInstr;
		private System.Windows.Forms.Label configState;
		private System.Windows.Forms.Label fssvr2Label;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox volumeNameBox;
		private System.Windows.Forms.CheckBox rvioCheckBox;
		private System.Windows.Forms.NumericUpDown rvioBox;
		private System.Windows.Forms.Label rvioLabel;
		private System.Windows.Forms.Button rvioCalcButton;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public MacFSClientPg()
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MacFSClientPg));
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.rvioCalcButton = new System.Windows.Forms.Button();
			this.rvioLabel = new System.Windows.Forms.Label();
			this.rvioBox = new System.Windows.Forms.NumericUpDown();
			this.rvioCheckBox = new System.Windows.Forms.CheckBox();
			this.volumeNameBox = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.stateInstr = new System.Windows.Forms.Label();
			this.configState = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.label5 = new System.Windows.Forms.Label();
			this.fsServer2 = new System.Windows.Forms.TextBox();
			this.fssvr2Label = new System.Windows.Forms.Label();
			this.fsServer1 = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.groupBox2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.rvioBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
			this.SuspendLayout();
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox2.Controls.Add(this.rvioCalcButton);
			this.groupBox2.Controls.Add(this.rvioLabel);
			this.groupBox2.Controls.Add(this.rvioBox);
			this.groupBox2.Controls.Add(this.rvioCheckBox);
			this.groupBox2.Controls.Add(this.volumeNameBox);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.stateInstr);
			this.groupBox2.Controls.Add(this.configState);
			this.groupBox2.Controls.Add(this.label1);
			this.groupBox2.Controls.Add(this.pictureBox2);
			this.groupBox2.Controls.Add(this.label5);
			this.groupBox2.Controls.Add(this.fsServer2);
			this.groupBox2.Controls.Add(this.fssvr2Label);
			this.groupBox2.Controls.Add(this.fsServer1);
			this.groupBox2.Controls.Add(this.label3);
			this.groupBox2.Location = new System.Drawing.Point(8, 16);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(540, 264);
			this.groupBox2.TabIndex = 3;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "File system client configuration";
			// 
			// rvioCalcButton
			// 
			this.rvioCalcButton.Location = new System.Drawing.Point(373, 144);
			this.rvioCalcButton.Name = "rvioCalcButton";
			this.rvioCalcButton.Size = new System.Drawing.Size(151, 23);
			this.rvioCalcButton.TabIndex = 14;
			this.rvioCalcButton.Text = "Launch RVIO Calculator";
			this.rvioCalcButton.UseVisualStyleBackColor = true;
			this.rvioCalcButton.Visible = false;
			this.rvioCalcButton.Click += new System.EventHandler(this.rvioCalcButton_Click);
			// 
			// rvioLabel
			// 
			this.rvioLabel.AutoSize = true;
			this.rvioLabel.Enabled = false;
			this.rvioLabel.Location = new System.Drawing.Point(445, 115);
			this.rvioLabel.Name = "rvioLabel";
			this.rvioLabel.Size = new System.Drawing.Size(38, 13);
			this.rvioLabel.TabIndex = 13;
			this.rvioLabel.Text = "RVIOs";
			// 
			// rvioBox
			// 
			this.rvioBox.Enabled = false;
			this.rvioBox.Location = new System.Drawing.Point(373, 110);
			this.rvioBox.Maximum = new decimal(new int[] {
            9999,
            0,
            0,
            0});
			this.rvioBox.Name = "rvioBox";
			this.rvioBox.Size = new System.Drawing.Size(66, 20);
			this.rvioBox.TabIndex = 3;
			// 
			// rvioCheckBox
			// 
			this.rvioCheckBox.AutoSize = true;
			this.rvioCheckBox.Location = new System.Drawing.Point(373, 83);
			this.rvioCheckBox.Name = "rvioCheckBox";
			this.rvioCheckBox.Size = new System.Drawing.Size(151, 17);
			this.rvioCheckBox.TabIndex = 2;
			this.rvioCheckBox.Text = "Reserved Bandwidth (rvio)";
			this.rvioCheckBox.UseVisualStyleBackColor = true;
			this.rvioCheckBox.CheckedChanged += new System.EventHandler(this.rvioCheckBox_CheckedChanged);
			// 
			// volumeNameBox
			// 
			this.volumeNameBox.Enabled = false;
			this.volumeNameBox.Location = new System.Drawing.Point(192, 144);
			this.volumeNameBox.Name = "volumeNameBox";
			this.volumeNameBox.Size = new System.Drawing.Size(72, 20);
			this.volumeNameBox.TabIndex = 10;
			this.volumeNameBox.Text = "default";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(48, 144);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(136, 23);
			this.label2.TabIndex = 9;
			this.label2.Text = "File system volume name";
			// 
			// stateInstr
			// 
			this.stateInstr.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.stateInstr.Location = new System.Drawing.Point(16, 208);
			this.stateInstr.Name = "stateInstr";
			this.stateInstr.Size = new System.Drawing.Size(516, 24);
			this.stateInstr.TabIndex = 8;
			// 
			// configState
			// 
			this.configState.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.configState.Location = new System.Drawing.Point(192, 176);
			this.configState.Name = "configState";
			this.configState.Size = new System.Drawing.Size(332, 23);
			this.configState.TabIndex = 7;
			this.configState.Text = "<Unknown>";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(24, 176);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(160, 23);
			this.label1.TabIndex = 6;
			this.label1.Text = "File system client parameters ";
			// 
			// pictureBox2
			// 
			this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
			this.pictureBox2.Location = new System.Drawing.Point(16, 80);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(32, 32);
			this.pictureBox2.TabIndex = 5;
			this.pictureBox2.TabStop = false;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(8, 32);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(448, 40);
			this.label5.TabIndex = 4;
			this.label5.Text = "This file system client will connect to the file system server(s) listed here. ";
			// 
			// fsServer2
			// 
			this.fsServer2.Location = new System.Drawing.Point(192, 112);
			this.fsServer2.Name = "fsServer2";
			this.fsServer2.Size = new System.Drawing.Size(120, 20);
			this.fsServer2.TabIndex = 1;
			this.fsServer2.Leave += new System.EventHandler(this.fsServer2_Leave);
			// 
			// fssvr2Label
			// 
			this.fssvr2Label.Location = new System.Drawing.Point(64, 112);
			this.fssvr2Label.Name = "fssvr2Label";
			this.fssvr2Label.Size = new System.Drawing.Size(120, 23);
			this.fssvr2Label.TabIndex = 3;
			this.fssvr2Label.Text = "File system server #2";
			// 
			// fsServer1
			// 
			this.fsServer1.Location = new System.Drawing.Point(192, 80);
			this.fsServer1.Name = "fsServer1";
			this.fsServer1.Size = new System.Drawing.Size(120, 20);
			this.fsServer1.TabIndex = 0;
			this.fsServer1.Leave += new System.EventHandler(this.fsServer1_Leave);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(64, 80);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(120, 23);
			this.label3.TabIndex = 3;
			this.label3.Text = "File system server #1";
			// 
			// button1
			// 
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.button1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.button1.Location = new System.Drawing.Point(471, 296);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 2;
			this.button1.Text = "Check";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// MacFSClientPg
			// 
			this.Controls.Add(this.button1);
			this.Controls.Add(this.groupBox2);
			this.Name = "MacFSClientPg";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.rvioBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region WizardPage Methods
		//BaseWizardPage Methods
		protected internal override bool OnSetActive( )
		{
			// If the base class refuses activation, none of the page state below is loaded.
			if(!base.OnSetActive())
				return false;
			//get the sanconfig descriptor
			sanDesc = Wizard.GetSANConfig();
			device = Wizard.GetDeviceConfig();
			// The volume name shown comes from the first file system name in the descriptor.
			volumeNameBox.Text = sanDesc.GetFsName(0);
			//init the fs client obj
			clientConfig = new MacFileSystemClientConfiguration(device.Hostname);

			if(Wizard.IsNavigableWizard)
			{
				Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Next);
				Wizard.Text = "File System Client Configuration - " + device.Hostname;
			}

			//reset stuff
			fsSvrsFromDevice.Clear();


			//hide the fsserver2 stuff if not redundant
			if(sanDesc.Redundant==false)
			{
				fsServer2.Visible=false;
				fssvr2Label.Visible = false;
			}

			//get the FSserver names from the device
			primaryServerName = sanDesc.GetFSServerName(true);
			// fsmConfig1 must exist before GetRvioValue below, which reads the current rvio
			// through it.
			fsmConfig1 = new FileSystemServerConfiguration(primaryServerName);
			if(sanDesc.Redundant)
			{
				backupServerName = sanDesc.GetFSServerName(false);
				fsmConfig2 = new FileSystemServerConfiguration(backupServerName);
			}

			// The return value is ignored; if the read fails, the rvio controls keep their
			// previous state.
			GetRvioValue();

			if(Wizard.IsNavigableWizard)
			{
				// In wizard mode the boxes show the values GetHostIP returns for the descriptor's
				// server names, which the validators later compare against.
				string pri = GetHostIP(primaryServerName);
				string backup = GetHostIP(backupServerName);
				fsServer1.Text = pri;
				fsServer2.Text = backup;

				// Only the two control-only SAN types let the user type the primary; the backup
				// box is editable only for ServerOnlyControlOnly on a redundant SAN, so
				// ClientControlOnly with redundancy still leaves fsServer2 disabled.
				if(sanDesc.SANType == SANTypeEnum.ClientControlOnly.ToString()
					|| sanDesc.SANType == SANTypeEnum.ServerOnlyControlOnly.ToString())
				{
					fsServer1.Enabled = true;
				}
				else
				{
					fsServer1.Enabled = false;
				}
            
				if(sanDesc.SANType == SANTypeEnum.ServerOnlyControlOnly.ToString()
					&& sanDesc.Redundant)
				{
					fsServer2.Enabled = true;
				}
				else
				{
					fsServer2.Enabled = false;
				}
			}
			else // if not in wizard mode
			{
				//get the FS server names from the device
				if(!GetFSServers())
				{
					// GetFSServers has already put the descriptor names in the boxes, so the page
					// is locked but activation still succeeds and those cached values stay
					// visible.
					receiveFocusMessage = string.Format("Unable to communicate with {0}. Check the state of the client and the network. Using configuration from local cache.", device.Hostname);
					DisablePage();
					return true;
				}
			}

			// The label text chosen here is state that CheckFSClientConfiguration reads later:
			// "Unconfigured" or "<Unknown>" leads to creating parameters, "Configured correctly"
			// leads to validation only.
			if(!CheckFSClientParameters())
			{
				if(Wizard.IsNavigableWizard)
				{
					configState.Text = "Unconfigured";
					stateInstr.Text = "When you click next, the file system parameters will be written to the device";
				}
				else
				{
					configState.Text = "<Unknown>";
					stateInstr.Text = "Click the check button to configure the file system client parameters";
				}
			}
			else
			{
				configState.Text = "Configured correctly";
				stateInstr.Text = "";
			}
			return true;
		}

		/// <summary>
		/// Locks both server boxes and the Check button; in navigable wizard mode it also leaves
		/// only the Back button enabled.
		/// </summary>
		private void DisablePage()
		{
			fsServer1.Enabled = false;
			fsServer2.Enabled = false;
			button1.Enabled = false;

			if(Wizard.IsNavigableWizard)
			{
				Wizard.SetWizardButtons(WizardButton.Back);
			}
		}

		/// <summary>
		/// Validates parameters for the Mac file system client type; any exception is logged and
		/// counted as not configured, so callers only ever see true or false.
		/// </summary>
		private bool CheckFSClientParameters()
		{
			bool bpassed = false;
            DeviceTypeEnum dt = DeviceTypeEnum.MacFileSystemClient;
			try
			{
				if(clientConfig.ValidateConfiguration(dt))
				{
					bpassed = true;
				}
				else
				{
					bpassed = false;
				}
			}
			catch(Exception ex)
			{
				log.Write("CheckFSClientParameters() " + ex.Message);
				bpassed = false;
			}
			return bpassed;
		}
		#endregion
		
		#region Events
		/// <summary>
		/// Leave handlers act only outside the navigable wizard, where edits go to the device at
		/// once.
		/// </summary>
		private void fsServer2_Leave(object sender, System.EventArgs e)
		{
			if(Wizard.IsNavigableWizard)
				return;

			report.ClearAll();
			ValidateFSServer2();
			// When validation passed and the box equals the stored name ignoring case, nothing
			// changed and no dialog appears; otherwise the server list is edited and the report
			// shown, including after a failed validation. A box holding the resolved address
			// instead of the name counts as changed.
			if(report.AllSuccess)
			{
				//if not modified
				if(string.Compare(backupServerName,fsServer2.Text,true)==0)
					return;
				ModifyFSServer2Configuration();
			}
			report.ShowDialog();
		}

		/// <summary>
		/// Same flow as fsServer2_Leave, for the primary server and ModifyFSServer1Configuration.
		/// </summary>
		private void fsServer1_Leave(object sender, System.EventArgs e)
		{
			if(Wizard.IsNavigableWizard)
				return;

			report.ClearAll();
			ValidateFSServer1();
			if(report.AllSuccess)
			{
				//if not modified
				if(string.Compare(primaryServerName,fsServer1.Text,true)==0)
					return;
				ModifyFSServer1Configuration();
			}
			report.ShowDialog();
		}

		/// <summary>
		/// Adds report lines for an empty box, an unresolvable primary name, or text matching
		/// neither resolved address (compared ignoring case); it returns true on every path, so
		/// callers read the outcome from report.AllSuccess.
		/// </summary>
		private bool ValidateFSServer1()
		{
			if(fsServer1.Text==string.Empty)
				report.AddLine(false, "You must enter the name of your primary file system server.");
        
			string pri = GetHostIP(primaryServerName);
			string backup = GetHostIP(backupServerName);

			if(pri==string.Empty)
				report.AddLine(false, "Could not resolve the IP of the primary server name.");

			if(string.Compare(pri, fsServer1.Text, true) != 0 &&
				string.Compare(backup, fsServer1.Text, true) != 0)
			{
				if(pri != string.Empty)
					report.AddLine(false, "The file system server for this K2 System is " + primaryServerName + " (" + pri + "). If you are attempting to change the file system server that this client will communicate with, rename the file system server first and then modify this value to reflect the new name.");
			}
			// Any failure line in the report, even one added before this method ran, puts the
			// primary's resolved value back in the box.
			if(!report.AllSuccess)
				fsServer1.Text = pri;
			return true;
		}

		/// <summary>
		/// Mirrors ValidateFSServer1 for the backup; the "not this system's server" line needs the
		/// backup name to resolve.
		/// </summary>
		private bool ValidateFSServer2()
		{
			if(fsServer2.Text==string.Empty)
				report.AddLine(false, "You must enter the name of your backup file system server.");

			string pri = GetHostIP(primaryServerName);
			string backup = GetHostIP(backupServerName);

			if(backup==string.Empty)
				report.AddLine(false, "Could not resolve the IP of the backup server name.");

			if(string.Compare(pri, fsServer2.Text, true) != 0 &&
				string.Compare(backup, fsServer2.Text, true) != 0)
			{
				if(backup != string.Empty)
					report.AddLine(false, "The file system server for this K2 System is " + backupServerName + " (" + backup + "). If you are attempting to change the file system server that this client will communicate with, rename the file system server first and then modify this value to reflect the new name.");
			}
			if(!report.AllSuccess)
				fsServer2.Text = backup;
			return true;
		}

		/// <summary>
		/// Reads the server list from the device and puts the first two entries into the boxes;
		/// further entries are ignored.
		/// </summary>
		private bool GetFSServers()
		{
			bool gotServers = false;
			try
			{
				if(clientConfig.GetFSServers(ref fsSvrsFromDevice))
				{
					foreach(string s in fsSvrsFromDevice)
					{
						// IndexOf returns the first match, so with a list ["a","a"] both passes
						// see index 0 and fsServer2 is left unchanged.
						if(fsSvrsFromDevice.IndexOf(s)==0)
							fsServer1.Text = s;
						if(fsSvrsFromDevice.IndexOf(s)==1)
							fsServer2.Text = s;
					}
					gotServers = true;
				}
			}
			catch(Exception ex)
			{
				log.Write("GetFSServers() failed to get from device : " + ex.Message);
			}
			
			// Outside the wizard, a failed read falls back to the descriptor names so the page
			// still shows servers.
			if(!gotServers && !Wizard.IsNavigableWizard)
			{
				fsServer1.Text = primaryServerName;
				if(sanDesc.Redundant)
					fsServer2.Text = backupServerName;
			}
			
			return gotServers;
		}

		/// <summary>
		/// Each public wrapper returns false without touching the device until OnSetActive has
		/// created clientConfig; after that it returns the client configuration's result unchanged.
		/// </summary>
		public bool ConvertXSan()
		{
			if(clientConfig==null)
				return false;

			return clientConfig.ConvertXSan();
		}

		public bool ConvertXSanEX(string fileSystemName)
		{
			if(clientConfig==null)
				return false;

			return clientConfig.ConvertXSan(fileSystemName);
		}

		public bool MountDefault()
		{
			if(clientConfig==null)
				return false;

			return clientConfig.MountDefault();
		}

		public bool UnMountDefault()
		{
			if(clientConfig==null)
				return false;

			return clientConfig.UnMountDefault();
		}

		public bool MountXsanVolume(string fileSystemName)
		{
			if(clientConfig==null)
				return false;

			return clientConfig.MountXsanVolume(fileSystemName);
		}

		public bool UnMountXsanVolume()
		{
			if(clientConfig==null)
				return false;

			return clientConfig.UnMountXsanVolume();
		}
	
		#endregion
		#region Wizard Events

		/// <summary>
		/// SAN type decides the required boxes: ClientControlOnly needs server 1,
		/// ServerOnlyControlOnly needs both, any other type goes straight to the full check.
		/// Failure paths return null; the success path returns an empty string after creating the
		/// XML node.
		/// </summary>
		protected internal override string OnWizardNext()
		{
			//check to see if this is a ClientControlOnly configuration
			report.ClearAll();

			if(sanDesc.SANType == SANTypeEnum.ClientControlOnly.ToString() )
			{
				if(fsServer1.Text.Length <= 0)
				{
					MessageBox.Show(this,
						"Please enter the name of the File System Server #1.",
						"K2 System Configuration",
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation);	
					return null;
				}
			}
			else if(sanDesc.SANType == SANTypeEnum.ServerOnlyControlOnly.ToString())
			{
				if(fsServer1.Text.Length <= 0 ||
					fsServer2.Text.Length <= 0)
				{
					MessageBox.Show(this,
						"Please enter the name of both File System Servers.",
						"K2 System Configuration",
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation);	
					return null;
				}
			}
			
			CheckFSClientConfiguration();

			// Only a report with no failure lines creates the XML node; otherwise the report is
			// shown and null returned.
			if(report.AllSuccess)
			{
				CreateFileSystemClientNode();
				return "";
			}
			else
				report.ShowDialog();
			return null;
		}

		/// <summary>
		/// Back also creates the node so OnKillActive can find it and write the box values.
		/// </summary>
		protected internal override string OnWizardBack()
		{
			CreateFileSystemClientNode();
			return "";
		}

		protected internal override bool OnKillActive( )
		{
			// Nothing is written when activation never loaded the descriptor or device.
			if(sanDesc == null || device == null)
				return true;

			string strVol = sanDesc.GetFsName(0);
			if(strVol == string.Empty)
				strVol = "default";
			// Selects the FileSystemClientConfiguration under this host's Device element; if it is
			// missing the attributes are skipped, but descriptor and device are still handed back.
			string xPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FileSystemClientConfiguration",device.Hostname);
			XmlElement el = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath) as XmlElement;
			if(el != null)
			{
				el.SetAttribute("LicenseString",licenseTxtFromSvr);
				el.SetAttribute("IsLicensed",bool.TrueString);
				el.SetAttribute("Server1",fsServer1.Text);
				el.SetAttribute("Server2",fsServer2.Text);
				// The volume name, with "default" when the descriptor has none, is stored in the
				// DriveLetter attribute.
				el.SetAttribute("DriveLetter",strVol);
			}
			Wizard.SetSANConfig(sanDesc);
			Wizard.SetDeviceConfig(device);
			return true;
		}

		#endregion

		#region Methods
		/// <summary>
		/// Appends a FileSystemClientConfiguration element with five empty attributes under this
		/// device's DeviceConfiguration; OnKillActive fills values later by finding it through the
		/// same host path.
		/// </summary>
		private void CreateFileSystemClientNode()
		{
			if(xmlNodeCreated)
				return;
			//Get the root node
			string xPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration",device.Hostname);
			XmlElement rootEl = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath) as XmlElement;
			XmlElement newEl = sanDesc.SANConfigXmlDoc.CreateElement("FileSystemClientConfiguration");
			//add the attributes
			XmlAttribute attr1 = null;
			XmlAttribute attr2 = null;
			attr1 = sanDesc.SANConfigXmlDoc.CreateAttribute("Server1");
			newEl.Attributes.SetNamedItem(attr1);
			attr2 = sanDesc.SANConfigXmlDoc.CreateAttribute("Server2");
			newEl.Attributes.SetNamedItem(attr2);
			XmlAttribute attrIsLic = sanDesc.SANConfigXmlDoc.CreateAttribute("IsLicensed");
			newEl.Attributes.SetNamedItem(attrIsLic);
			XmlAttribute attrLicString = sanDesc.SANConfigXmlDoc.CreateAttribute("LicenseString");
			newEl.Attributes.SetNamedItem(attrLicString);
			XmlAttribute attrVolName = sanDesc.SANConfigXmlDoc.CreateAttribute("VolumeName");
			newEl.Attributes.SetNamedItem(attrVolName);
			//append the new el to the doc
			rootEl.AppendChild(newEl);
			xmlNodeCreated = true;
		}
		
		/// <summary>
		/// Validates the boxes and stops on failure; writes or edits the server list; then, by
		/// configState, either creates parameters and runs ConvertXSanEX or validates parameters
		/// and volume access; rvio comes last. Results go to the report; the return value is only
		/// false on the two early exits.
		/// </summary>
		private bool CheckFSClientConfiguration()
		{
			try
			{
				ValidateFSServer1();
				// The backup is validated only on a redundant SAN; since it runs after the
				// primary's check, a primary failure also resets fsServer2.
				if(sanDesc.Redundant)
					ValidateFSServer2();
				if(!report.AllSuccess)
					return false;
				// Wizard mode writes the file whole from both boxes; outside it the existing
				// device list is edited entry by entry.
				if(Wizard.IsNavigableWizard)
					WriteFSServerFile();
				else
				{
					ModifyFSServer1Configuration();
					if(sanDesc.Redundant)
					{
						ModifyFSServer2Configuration();
					}
				}

				if(configState.Text == "Unconfigured" || configState.Text == "<Unknown>" )
				{
					//we need to configure this bad boy
					if(!Wizard.IsNavigableWizard)
						report.AddLine(false, "File system client configuration is not found. The application will attempt to correct this.");
					// On success ConfigureFSClient sets configState to "Configured correctly", so
					// a second Check run takes the validation branch instead.
					if(!ConfigureFSClient())
					{
						report.AddLine(false, "File system client could not be configured.");
					}
					String strVolToUse = sanDesc.GetFsName(0);
					if(strVolToUse == string.Empty)
						strVolToUse = "default";

                    // Conversion uses the same "default" fallback for the volume; a failure
                    // returns early and skips the rvio check.
                    if (!ConvertXSanEX(strVolToUse))
                    {
                        report.AddLine(false, "Could not convert XSan software.");
                        return false;
                    }
				}
				else if(configState.Text == "Configured correctly")
				{
					if(!CheckFSClientParameters())
					{
						report.AddLine(false, "One or more file system client parameters are not set correctly. Check system log on client for more details.");
					}
                    
                    if(!Wizard.IsNavigableWizard)
					{
						// Volume access is only tested outside the navigable wizard.
						if(!clientConfig.IsFileSystemVolumeAccessible())
                        {
                            report.AddLine(false, "Could not access the \"default\" volume. Check if the file system services are running and that the device is licensed.Also, if this client uses iSCSI to access storage, try pinging the iSCSI target portal that this client is connected to and check the following in the Microsoft iSCSI Initiator application -  one or more configured iSCSI target portals, a connected target and bound devices");
                            
                        }
					}
				}
				// Runs after both branches; an exception above skips it and adds the generic error
				// line instead.
				CheckRvioConfiguration();
			}
			catch(Exception ex)
			{
				report.AddLine(false, "An unknown error occurred while communicating with the device. Check the event logs for more information.");
				log.Write("MacFSClientPg:CheckFSClientConfiguration() " + ex.Message, EventSeverity.Error);
			}
			return true;
		}

		/// <summary>
		/// Creates parameters with CreateFSClientParametersEx for the Mac file system client type
		/// and the descriptor's volume ("default" if empty). On success it records the change, adds
		/// a pass line (with a reboot hint outside the wizard) and marks the labels configured; it
		/// returns whether creation succeeded.
		/// </summary>
		private bool ConfigureFSClient()
		{
			bool bConfigured = false;
   
            DeviceTypeEnum dt = DeviceTypeEnum.MacFileSystemClient;
			string strLicense = string.Empty;
			bool bLicensePresComp = true;
			String strVolToUse = sanDesc.GetFsName(0);
			if(strVolToUse == string.Empty)
				strVolToUse = "default";
			if(bLicensePresComp)
			{
				if(!clientConfig.CreateFSClientParametersEx(dt, strLicense,strVolToUse))
				{
					report.AddLine(false, "Could not create the file system client parameters. Check if SNFS is installed correctly on this device.");
					log.Write("Failed to create file system client parameters on " + device.Hostname);
				}
				else
				{
                    trapper.ReportChange("Created file system client parameters on " + device.Hostname);
                    string msg = "File system client parameters successfully created.";
                    if (!Wizard.IsNavigableWizard)
                    {
                        msg += " Reboot the device for changes to take effect.";
                    }
					report.AddLine(true, msg);
					configState.Text = "Configured correctly";
					stateInstr.Text = "";
					bConfigured = true;
				}
			}
			return bConfigured;
		}

		/// <summary>
		/// The "All checks passed" line is added only when no failure line was recorded; the report
		/// is shown either way.
		/// </summary>
		private void button1_Click(object sender, EventArgs e)
		{
			report.ClearAll();
			CheckFSClientConfiguration();
			if(report.AllSuccess)
				report.AddLine(true, "All checks passed successfully.");
			report.ShowDialog();
		}

		/// <summary>
		/// Scans the device list in order: an entry equal to the box (ignoring case) means it is
		/// already set and returns true with no report line; an entry equal to the old primary name
		/// is renamed to the box text; if neither is found the box text is appended. Example: list
		/// ["fsm1","fsm2"], primary "fsm1", box "fsm3" renames fsm1 to fsm3.
		/// </summary>
		private bool ModifyFSServer1Configuration()
		{
			bool bModified = false;
			//check if its already there
			try
			{
				if(clientConfig.GetFSServers(ref fsSvrsFromDevice))
				{
					bool bExists = false;
					foreach(string s in fsSvrsFromDevice)
					{
						if(string.Compare(fsServer1.Text, s, true)==0)
						{
							//this is already set to the new name
							return true;
						}
						else if(string.Compare(primaryServerName, s, true)==0)
						{
							//this exists, need to modify
							if(string.Compare(fsServer1.Text, s)!=0)
							{
								if(clientConfig.ModifyFSServerName(s, fsServer1.Text))
								{
									string msgTxt = "Modified fsnameserver from '" + s + "' to '" + fsServer1.Text + "'.";
                                    if (!Wizard.IsNavigableWizard)
                                    {
                                        msgTxt += " Restart the file system services for this change to take effect.";
                                    }
									report.AddLine(true, msgTxt);
									trapper.ReportChange(msgTxt);
									bModified = true;
								}
								else
								{
									report.AddLine(false, "An error occurred while trying to change the fsnameservers file on " + device.Hostname + ". Check if SNFS is installed correctly and see the event log on the remote device for more information.");
									bModified = false;
								}
							}
							bExists = true;
							break;
						}
					}
					// The old primary name was not in the list, so the new name is added instead
					// of renamed.
					if(!bExists)
					{
						if(clientConfig.AddFSServerName(fsServer1.Text))
						{
							string msgTxt = "Added fsnameserver " + fsServer1.Text + " to the fsnameservers configuration.";
                            if (!Wizard.IsNavigableWizard)
                            {
                                msgTxt += " Restart the file system services for this change to take effect.";
                            }
							report.AddLine(true, msgTxt);
							trapper.ReportChange(msgTxt);
							bModified = true;
						}
						else
						{
							bModified=false;
						}
					}

				}
				else
				{
					// An unreadable list is only logged here; the bModified check below adds the
					// report line.
					log.Write("ModifyFSServerConfiguration() : could not get fsnameservers.", EventSeverity.Error);
				}
				
				// Every path that leaves bModified false, including a failed rename that already
				// added its own line, adds this generic line.
				if(!bModified)
				{
					report.AddLine(false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file." );
				}
			}
			catch(Exception ex)
			{
				log.Write("ModifyFSServerConfiguration() " + ex.Message, EventSeverity.Error);
				report.AddLine(false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file." );
			}

			return bModified;
		}

		/// <summary>
		/// Same scan as ModifyFSServer1Configuration against the backup name; a failed rename adds
		/// no line of its own, only the generic one, whose wording depends on wizard mode.
		/// </summary>
		private  bool ModifyFSServer2Configuration()
		{
			bool bModified = false;
			//check if its already there
			try
			{
				if(clientConfig.GetFSServers(ref fsSvrsFromDevice))
				{
					bool bExists = false;
					foreach(string s in fsSvrsFromDevice)
					{
						if(string.Compare(fsServer2.Text, s, true)==0)
						{
							//this is already set to the new name
							return true;
						}
							
						else if(string.Compare(backupServerName, s, true)==0)
						{
							//this exists, need to modify
							if(string.Compare(fsServer2.Text, s)!=0)
							{
								if(clientConfig.ModifyFSServerName(s, fsServer2.Text))
								{
									string msgTxt = "Modified fsnameserver from '" + s + "' to '" + fsServer2.Text + "'.";
                                    if (!Wizard.IsNavigableWizard)
                                    {
                                        msgTxt += " Restart the file system services for this change to take effect.";
                                    }
									report.AddLine(true, msgTxt);
									trapper.ReportChange(msgTxt);
									bModified = true;
								}
								else
								{
									bModified = false;
								}
							}
							bExists = true;
							break;
						}
					}
					if(!bExists)
					{
						if(clientConfig.AddFSServerName(fsServer2.Text))
						{
							string msgTxt = "Added fsnameserver " + fsServer2.Text + " to the fsnameservers configuration.";
                            if (!Wizard.IsNavigableWizard)
                            {
                                msgTxt += " Restart the file system services for this change to take effect.";
                            }
							report.AddLine(true, msgTxt);
							trapper.ReportChange(msgTxt);
							bModified = true;
						}
						else
						{
							bModified=false;
						}
					}

				}
				else
				{
					log.Write("ModifyFSServerConfiguration() : could not get fsnameservers.", EventSeverity.Error);
				}
				
				if(!bModified)
				{
					if(Wizard.IsNavigableWizard)
						report.AddLine(false, "Could not update the file system server name in the fsnameservers file. Check if the file exists in the SNFS install directory" );
					else
						report.AddLine(false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file." );
				}
			}
			catch(Exception ex)
			{
				log.Write("ModifyFSServerConfiguration() " + ex.Message, EventSeverity.Error);
				if(Wizard.IsNavigableWizard)
					report.AddLine(false, "Could not update the file system server name in the fsnameservers file. Check if the file exists in the SNFS install directory" );
				else
					report.AddLine(false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file." );
			}

			return bModified;
		}


		//nav wiz only
		private bool WriteFSServerFile()
		{
			// Each box is replaced by the first address DNS returns; a name that returns no
			// addresses keeps its text, and a blank second box is not looked up.
			try
			{
				string pri = fsServer1.Text;
				string backup = fsServer2.Text;
				try
				{
					IPAddress[] ips = Dns.GetHostAddresses(fsServer1.Text);
					if(ips.Length > 0)
						pri = ips[0].ToString();
					if(fsServer2.Text.Trim()!=String.Empty)
					{
						ips = Dns.GetHostAddresses(fsServer2.Text);
						if(ips.Length > 0)
							backup = ips[0].ToString();
					}
				}
				catch(Exception ex)
				{
					// Any DNS error stops before writing; one report line covers both names.
					report.AddLine(false, "Could not resolve the IP of one or both of FSM host names. Please check the hosts file or DNS settings.");
					log.Write("WriteFSServerFile() " + ex.Message);
					return false;
				}
				if(clientConfig.WriteFSNameserversFile(pri, backup))
				{
					report.AddLine(true, "Created fsnameservers file with the server(s) " + fsServer1.Text + " (" + pri + "), " + fsServer2.Text + " (" + backup + ")");
					return true;
				}
				else
				{
					report.AddLine(false, "Could not write to the fsnameservers file");
					return false;
				}
			}
			catch(Exception ex)
			{
				report.AddLine(false, "Could not write to the fsnameservers file");
				log.Write("WriteFSServerFile() " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Reads this host's current rvio from the primary; if that throws, wizard mode tries the
		/// backup configuration, while outside the wizard, or if the backup also throws, a failure
		/// line is added and nothing is set.
		/// </summary>
		private void CheckRvioConfiguration()
		{
			uint currentRvio = 0;
			try
			{
				fsmConfig1.GetRvioValue(device.Hostname,out currentRvio);
			}
			catch(Exception)
			{
				try
				{
					if(Wizard.IsNavigableWizard)
						fsmConfig2.GetRvioValue(device.Hostname, out currentRvio);
					else
						throw new Exception("Could not retrieve rvios.");
				}
				catch(Exception)
				{
					report.AddLine(false, "Could not retrieve or set reserved bandwidth (rvio) for this file system client.");
					return;
				}
			}
			// SetRvioValue applies the check box and value; its failure adds a line and skips the
			// change message.
			if(!SetRvioValue())
			{
				report.AddLine(false, "Could not set reserved bandwidth (rvio) for this file system client.");
				return;
			}
			if(!Wizard.IsNavigableWizard)
			{
				//if some changes are made
				if((rvioCheckBox.Checked && currentRvio != (uint)rvioBox.Value) || (!rvioCheckBox.Checked && currentRvio != 0))
					report.AddLine(true, "Reserved bandwidth set successfully. A reboot of this file system client is necessary for changes to take effect.");
			}
		}

		/// <summary>
		/// The value box and its label are enabled only while the check box is ticked.
		/// </summary>
		private void rvioCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if(rvioCheckBox.Checked)
			{
				rvioBox.Enabled = true;
				rvioLabel.Enabled = true;
			}
			else
			{
				rvioBox.Enabled = false;
				rvioLabel.Enabled = false;
			}
		}

		/// <summary>
		/// Reads the original value first, which both confirms the primary answers and allows a
		/// revert below.
		/// </summary>
		private bool SetRvioValue()
		{
			uint originalRvio;
			if(!fsmConfig1.GetRvioValue(device.Hostname,out originalRvio))
				return false;
			// Unticked removes this host's entry on the primary only; nothing is copied to the
			// backup on this path.
			if(!(rvioCheckBox.Checked))
				return fsmConfig1.RemoveRvioValue(device.Hostname);
			if(!fsmConfig1.SetRvioValue(device.Hostname,(uint)rvioBox.Value))
				return false;
			try
			{
				// On a redundant SAN the whole rvio table is read from the primary and written to
				// the backup so both hold the same entries.
				if(sanDesc.Redundant)
				{
					Hashtable rvioHash;
					if(!fsmConfig1.ReadRvioFile(out rvioHash))
						throw new Exception("Could not read rvio file from primary FSM.");
					if(!fsmConfig2.WriteRvioFile(rvioHash))
						throw new Exception("Could not write rvio file to secondary FSM.");
				}
			}
			catch(Exception)
			{
				// No reverts the primary to originalRvio and returns false whether or not the
				// revert worked; Yes keeps the new value and returns true with the backup not
				// updated.
				if(MessageBox.Show("Could not copy the rvio file to the secondary FSM. Do you want to continue anyway (Yes), or revert changes (No)?", "K2 System Configuration", MessageBoxButtons.YesNo) == DialogResult.No)
				{
					if(!fsmConfig1.SetRvioValue(device.Hostname,originalRvio))
						MessageBox.Show("Could not revert changes. Synchronize the rvio.opt file manually on both FSMs or try again when both FSMs are available.");
					else
						MessageBox.Show("The reserved bandwidth of this file system client has not been altered. Try again when both FSMs are available.");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Fills the rvio controls from the primary's current value for this host; if the read
		/// fails it returns false before touching any control.
		/// </summary>
		private bool GetRvioValue()
		{
			uint rvio;
			if(!fsmConfig1.GetRvioValue(device.Hostname,out rvio))
				return false;
            // Mac and MacClient device types get the feature switched off and cleared; other types
            // tick it when the value is above zero.
            if (device.DeviceType == DeviceTypeEnum.MacClient.ToString() || 
                device.DeviceType == DeviceTypeEnum.Mac.ToString())
            {
                rvioBox.Enabled = false;
                rvioBox.Value = new decimal(0);
                rvioCheckBox.Enabled = false;
                rvioCheckBox.Checked = false;
                rvioLabel.Enabled = false;
            }
			else if(rvio>0)
			{
				rvioCheckBox.Enabled = true;
				// rvioBox has a maximum of 9999, so a larger stored value makes the NumericUpDown
				// setter throw ArgumentOutOfRangeException.
				rvioBox.Value = rvio;
				rvioBox.Enabled = true;
				rvioCheckBox.Checked = true;
				rvioLabel.Enabled = true;
			}
			else
			{
				rvioCheckBox.Enabled = true;
				rvioBox.Value = new decimal(0);
				rvioBox.Enabled = false;
				rvioCheckBox.Checked = false;
				rvioLabel.Enabled = false;
			}
			return true;
		}

		/// <summary>
		/// The button is created hidden, so this runs only once something makes it visible; the
		/// program is started by a relative file name and any failure is shown and logged.
		/// </summary>
		private void rvioCalcButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				Process.Start("ClientRvioCalcForm.exe");
			}
			catch(Exception ex)
			{
				MessageBox.Show("Could not launch the RVIO Calculator. See application log for details.");
				log.Write("Could not launch the RVIO Calculator. " + ex.ToString());
			}
		}
		#endregion
	}
}
