/*
 * Configures a file system client device from a wizard page. It reads the active SAN descriptor
 * and device from the wizard, fills the server, drive letter and reserved bandwidth controls, and
 * checks or writes the client settings on the device. Behaviour splits on
 * Wizard.IsNavigableWizard. In the navigable wizard the page fills from the descriptor's server
 * names and writes the name servers file when Next is pressed; otherwise it reads the device's
 * current server list and file system name and repairs them from the Check button or when a server
 * box loses focus. OnSetActive must run first, because it sets sanDesc, device, clientConfig and
 * the server configurations that the later methods use. Results collect in one shared report form
 * that callers clear before a check and show afterwards, and OnKillActive copies the entered
 * values back into the descriptor.
 */
using System;
using System.Net;
using System.Xml;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Wizard page whose state is rebuilt on each activation; the event handlers and the
	/// Next/Back/Kill overrides all work on the same fields set in OnSetActive.
	/// </summary>
	public class FSClientPg : WizardPage
	{

		/// <summary>
		/// Active SAN descriptor, refreshed from the wizard in each OnSetActive; its XML document
		/// is read and edited directly by this page.
		/// </summary>
		private SANDescriptor			sanDesc;
		/// <summary>
		/// Device being configured; its Hostname keys every XPath query and every remote client or
		/// server call on this page.
		/// </summary>
		private Device					device;
		/// <summary>
		/// Server names taken from the descriptor, not from the device. The leave handlers compare
		/// them case-insensitively with the text boxes to decide whether anything changed.
		/// </summary>
		private string					primaryServerName = "";
		/// <summary>
		/// Stays empty when the descriptor is not redundant, because only the redundant branch of
		/// OnSetActive assigns it.
		/// </summary>
		private string					backupServerName = "";
		/// <summary>
		/// Set once CreateFileSystemClientNode has appended its element, so later Next or Back
		/// presses on the same page instance add no second element.
		/// </summary>
		private bool					xmlNodeCreated;
		/// <summary>
		/// Filled by clientConfig.GetFSServers through a ref argument. Entry 0 is shown as server 1
		/// and entry 1 as server 2.
		/// </summary>
		private ArrayList				fsSvrsFromDevice = new ArrayList();
		/// <summary>
		/// Set when the file system name or the server list could not be read from the device.
		/// While it is set, the Modify methods fall back to rewriting the whole file with
		/// WriteFSServerFile and clear the flag when that succeeds.
		/// </summary>
		private bool					missingFsNameServersFile = false;
		/// <summary>
		/// Copied into the LicenseString attribute by OnKillActive.
		/// </summary>
		private string					licenseTxtFromSvr = "";
		/// <summary>
		/// File system name last read from the device. CheckFSClientConfiguration compares it with
		/// fsName to decide whether the client parameters must be recreated.
		/// </summary>
		private string					fsNameFromDevice = String.Empty;
		/// <summary>
		/// Becomes false after a failed device read. CheckFSClientParameters and GetFSServers then
		/// skip their remote calls instead of waiting on an unreachable client.
		/// </summary>
		private bool					connectedToDevice = true;
		/// <summary>
		/// One report form shared by every check path; each entry point calls ClearAll before
		/// adding lines so AllSuccess reflects only the current run.
		/// </summary>
		private ValidationReportFrm		report = new ValidationReportFrm();
		
		/// <summary>
		/// Recreated for the current device hostname in every OnSetActive.
		/// </summary>
		private FileSystemClientConfiguration	clientConfig;		
		/// <summary>
		/// Used for the reserved bandwidth (rvio) settings held by the file system servers.
		/// fsmConfig2 is only created when the descriptor is redundant.
		/// </summary>
		private FileSystemServerConfiguration   fsmConfig1;
		private FileSystemServerConfiguration   fsmConfig2;

		/// <summary>
		/// Name from the descriptor; OnSetActive replaces an empty value with "default", so
		/// DetermineFsName normally returns it unchanged.
		/// </summary>
		private string fsName = String.Empty;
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
		private System.Windows.Forms.ComboBox driveLetterList;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// rvioBox accepts 0 to 9999 and is enabled only while rvioCheckBox is checked; the
		/// calculator button starts hidden in the layout.
		/// </summary>
		private System.Windows.Forms.NumericUpDown rvioBox;
		private System.Windows.Forms.CheckBox rvioCheckBox;
		private System.Windows.Forms.Label rvioLabel;
		private System.Windows.Forms.Button rvioCalcButton;

		public FSClientPg()
		{
			// This call is required by the Windows.Forms Form Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FSClientPg));
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.rvioCalcButton = new System.Windows.Forms.Button();
			this.rvioLabel = new System.Windows.Forms.Label();
			this.rvioBox = new System.Windows.Forms.NumericUpDown();
			this.rvioCheckBox = new System.Windows.Forms.CheckBox();
			this.driveLetterList = new System.Windows.Forms.ComboBox();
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
			this.groupBox2.Controls.Add(this.driveLetterList);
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
			this.rvioCalcButton.TabIndex = 11;
			this.rvioCalcButton.Text = "Launch RVIO Calculator";
			this.rvioCalcButton.UseVisualStyleBackColor = true;
			this.rvioCalcButton.Visible = false;
			this.rvioCalcButton.Click += new System.EventHandler(this.rvioCalcButton_Click);
			// 
			// rvioLabel
			// 
			this.rvioLabel.AutoSize = true;
			this.rvioLabel.Enabled = false;
			this.rvioLabel.Location = new System.Drawing.Point(443, 119);
			this.rvioLabel.Name = "rvioLabel";
			this.rvioLabel.Size = new System.Drawing.Size(38, 13);
			this.rvioLabel.TabIndex = 10;
			this.rvioLabel.Text = "RVIOs";
			// 
			// rvioBox
			// 
			this.rvioBox.Enabled = false;
			this.rvioBox.Location = new System.Drawing.Point(373, 113);
			this.rvioBox.Maximum = new decimal(new int[] {
            9999,
            0,
            0,
            0});
			this.rvioBox.Name = "rvioBox";
			this.rvioBox.Size = new System.Drawing.Size(64, 20);
			this.rvioBox.TabIndex = 6;
			// 
			// rvioCheckBox
			// 
			this.rvioCheckBox.AutoSize = true;
			this.rvioCheckBox.Location = new System.Drawing.Point(373, 83);
			this.rvioCheckBox.Name = "rvioCheckBox";
			this.rvioCheckBox.Size = new System.Drawing.Size(151, 17);
			this.rvioCheckBox.TabIndex = 5;
			this.rvioCheckBox.Text = "Reserved Bandwidth (rvio)";
			this.rvioCheckBox.UseVisualStyleBackColor = true;
			this.rvioCheckBox.CheckedChanged += new System.EventHandler(this.rvioCheckBox_CheckedChanged);
			// 
			// driveLetterList
			// 
			this.driveLetterList.Enabled = false;
			this.driveLetterList.Location = new System.Drawing.Point(192, 144);
			this.driveLetterList.Name = "driveLetterList";
			this.driveLetterList.Size = new System.Drawing.Size(40, 21);
			this.driveLetterList.Sorted = true;
			this.driveLetterList.TabIndex = 3;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(64, 144);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 23);
			this.label2.TabIndex = 9;
			this.label2.Text = "File system drive letter";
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
			// FSClientPg
			// 
			this.Controls.Add(this.button1);
			this.Controls.Add(this.groupBox2);
			this.Name = "FSClientPg";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.rvioBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Loads descriptor and device, builds the client and server configuration objects, then
		/// fills the controls either from the descriptor (wizard) or from the device (standalone).
		/// Device read failures disable the page but still return true, so the page is shown with
		/// an explanatory message rather than refused.
		/// </summary>
		protected internal override bool OnSetActive() 
		{
			if( !base.OnSetActive() )
				return false;

			//get references to the active san descriptor and device
			sanDesc = Wizard.GetSANConfig();
			// These references must be set before anything below, since every later step reads
			// sanDesc or device.
			device  = Wizard.GetDeviceConfig();

			// A new client configuration per activation keeps it pointed at the device currently
			// selected in the wizard.
			clientConfig = new FileSystemClientConfiguration(device.Hostname);

			// if navigable, Next goes to next page
			if( Wizard.IsNavigableWizard )
			{
				Wizard.SetWizardButtons( WizardButton.Back | WizardButton.Next );
				Wizard.Text = "File System Client Configuration - " + device.Hostname;
			}

			//clear any previously retrieved fs servers
			fsSvrsFromDevice.Clear();

			//hide the backup server name if not necessary
			if( !sanDesc.Redundant )
			{
				// Only hidden here; nothing in this method makes them visible again for a
				// redundant SAN.
				fsServer2.Visible = false;
				fssvr2Label.Visible = false;
			}

			//retrieve server names from san description
			primaryServerName = sanDesc.GetFSServerName(true);
			// Created before GetRvioValue, which reads the current rvio value through fsmConfig1.
			fsmConfig1 = new FileSystemServerConfiguration(primaryServerName);
			if( sanDesc.Redundant )
			{
				backupServerName = sanDesc.GetFSServerName(false);
				fsmConfig2 = new FileSystemServerConfiguration(backupServerName);
			}
			
			//retrieve value for rvio
			GetRvioValue();

			// Retrieve fs name from san description
			fsName = sanDesc.GetFsName(0);
			// Example: a descriptor with no file system name yields "default", which later becomes
			// the name sent to the client.
			if (fsName == String.Empty)
				fsName = "default";

			//if in wizard, fill in those names
			if( Wizard.IsNavigableWizard )
			{
				//retrieve ip addresses of server names from hostnames
				string primaryIP = GetHostIP(primaryServerName);
				string backupIP = GetHostIP(backupServerName);

				// The wizard shows the resolved addresses rather than the host names, and the
				// validators compare the boxes against those addresses.
				fsServer1.Text = primaryIP;
				fsServer2.Text = backupIP;

				//iscsi systems allow modification of the server names
				if( sanDesc.SANType == SANTypeEnum.iSCSIOnlySAN.ToString() ||
					sanDesc.SANType == SANTypeEnum.iSCSIConnectedK2SAN.ToString() )
				{
					// Server 1 is editable only for the two iSCSI SAN types; server 2 additionally
					// needs the connected iSCSI type and redundancy.
					fsServer1.Enabled = true;
				}
				else
				{
					fsServer1.Enabled = false;
				}
				if( sanDesc.SANType == SANTypeEnum.iSCSIConnectedK2SAN.ToString()
					&& sanDesc.Redundant == true )
				{
					fsServer2.Enabled = true;
				}
				else
				{
					fsServer2.Enabled = false;
				}
			}
			else
			{
				//retrieve file system name from device
				try
				{
					// Outside the wizard the device is queried directly. Any exception marks it
					// unreachable and flags the server file as missing, so the Check button can
					// rewrite it.
					clientConfig.GetFileSystemName(out fsNameFromDevice);
					connectedToDevice = true;
				}
				catch
				{
					receiveFocusMessage = String.Format(
						"Problem retrieving file system name. There may be a problem " +
						"communicating with {0}. Check the state of the client and the network, click " +
						"the check button try again.", device.Hostname);
					// DisablePage also turns off button1, so the button is re-enabled afterwards
					// to leave the Check path open.
					DisablePage();

					// define what is 'OK' differently for offline client and nework problem cases
					button1.Enabled = true;

					connectedToDevice = false;
					missingFsNameServersFile = true;
				}

				// Besides returning success, GetFSServers fills the two server boxes, from the
				// device or else from the descriptor names.
				if( !GetFSServers() )
				{
					receiveFocusMessage = String.Format(
						"Problem retrieving contents of the fsnameservers file. Either the file is " +
						"missing or there is a problem communicating with {0}. Check the state of the " +
						"client and the network, click the check button to rewrite the file.", device.Hostname);
					DisablePage();
					button1.Enabled = true;
					missingFsNameServersFile = true;
				}
			}

			//retrieve fs client configuration from device
			if( !CheckFSClientParameters() )
			{

				// Wizard and standalone modes word the unconfigured state differently.
				// CheckFSClientConfiguration later matches these exact label texts, so they must
				// not change independently.
				if( Wizard.IsNavigableWizard )
				{
					configState.Text = "Unconfigured";
					stateInstr.Text = "When you click next, the file system parameters will be written to the device";
					
				}
				else
				{
					configState.Text = "<Unknown>";
					stateInstr.Text = "Click the check button to configure "  +
						"the file system client parameters";
				}

			}
			else
			{
				// This exact text is also tested by CheckFSClientConfiguration to pick the drive
				// accessibility check.
				configState.Text = "Configured correctly";
				stateInstr.Text = "";
			}

			//if its a Mac, populate drive letter list
			if( DeviceTypeEnum.IOMac.ToString() == this.device.DeviceType )
			{
				// Only Mac clients offer a choice of drive letter; the list is editable only in
				// the wizard.
				string[] driveLetters;

				try
				{
					clientConfig.GetAvailableDriveLetters(out driveLetters);
					if (Wizard.IsNavigableWizard)
					driveLetterList.Enabled = true;
					driveLetterList.Items.AddRange( driveLetters );
				}
				catch( Exception e )
				{
					log.Write( "Error during GetAvailableDriveLetters: " + e.Message );
					receiveFocusMessage = String.Format(
						"Unable to retrieve available drive letters from {0}. " +
						"Check the state of the client and the network.", device.Hostname);

					DisablePage();
									
					// Returning true keeps the page active with its controls disabled; the drive
					// letter lookup below is skipped.
					return true;
				}
				
				//retrieve drive letter from san descriptor
				string xpath = String.Format( 
					"/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FileSystemClientConfiguration",
					device.Hostname );
			
				// The device's own DriveLetter attribute is preferred. Without one, the first
				// FileSystemClientConfiguration element of any device in the document supplies the
				// default.
				XmlElement fsClientDevConfigNode	= (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode( xpath );
			
				if( fsClientDevConfigNode != null )
				{
					string driveLetter = fsClientDevConfigNode.GetAttribute("DriveLetter");
					// A stored letter not offered by the device is added to the list so it can
					// still be shown and kept; an empty attribute is not added.
					driveLetterList.Text = driveLetter;

					//add drive letter if needed
					if (!driveLetterList.Items.Contains(driveLetter) && driveLetter.Length > 0) 
						driveLetterList.Items.Add(driveLetter);
				}
				else
				{
					xpath = String.Format( 
						"/SAN/Device/DeviceConfiguration/FileSystemClientConfiguration" );
			
					XmlElement firstFsClientDevConfigNode	= 
						(XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode( xpath );
					
					if( firstFsClientDevConfigNode != null )
					{
						string firstDriveLetter = firstFsClientDevConfigNode.GetAttribute("DriveLetter");
						driveLetterList.Text = firstDriveLetter;

						//add drive letter if needed
						if (!driveLetterList.Items.Contains(firstDriveLetter)  && firstDriveLetter.Length > 0) 
							driveLetterList.Items.Add(firstDriveLetter);
					}
				}
			
			}
			else
			{
				// Every non-Mac client uses the fixed letter V.
				driveLetterList.Text = "V";
				if (!driveLetterList.Items.Contains("V")) 
					driveLetterList.Items.Add("V");
			}

		
			return true;
		}

		/// <summary>
		/// Leaves only Back available in the wizard, so a page that could not reach its device
		/// cannot be passed with Next.
		/// </summary>
		private void DisablePage()
		{
			fsServer1.Enabled = false;
			fsServer2.Enabled = false;
			button1.Enabled = false;
			driveLetterList.Enabled = false;
			if( Wizard.IsNavigableWizard )
				Wizard.SetWizardButtons( WizardButton.Back );

		}

		/// <summary>
		/// Returns true only when the device is marked connected and validates for its type. Any
		/// exception is logged and counts as not configured.
		/// </summary>
		private bool CheckFSClientParameters()
		{
			bool retVal = false;
			// Device types other than Mac, XP and Linux fall through as IOServer.
			DeviceTypeEnum deviceType = DeviceTypeEnum.IOServer;

			try
			{
				//determine type of client
				if( DeviceTypeEnum.IOMac.ToString() == device.DeviceType )
				{
					deviceType = DeviceTypeEnum.IOMac;
				}
				else if( DeviceTypeEnum.IOXP.ToString() == device.DeviceType )
				{
					deviceType = DeviceTypeEnum.IOXP;
				}
				else if( DeviceTypeEnum.IOLinux.ToString() == device.DeviceType )
				{
					deviceType = DeviceTypeEnum.IOLinux;
				}

				//verify configuration, set to true connectedToDevice variable
				if( connectedToDevice && clientConfig.ValidateConfiguration( deviceType ) )
				{
					retVal = true;
					this.connectedToDevice = true;
				}
				else
				{
					retVal = false;
				}

			}
			catch( Exception e )
			{
				log.Write( "CheckFSClientParameters() " + e.Message );
				retVal = false;
			}
			return retVal;

		}

		/// <summary>
		/// Only acts outside the wizard. An entry equal to the descriptor's backup name, ignoring
		/// case, returns silently; otherwise the device list is updated, and the report is shown
		/// for both failures and changes.
		/// </summary>
		private void fsServer2_Leave(object sender, System.EventArgs e)
		{
			if (Wizard.IsNavigableWizard)
				return;

			report.ClearAll();

			ValidateFSServer2();

			if( report.AllSuccess )
			{
				if (String.Compare(this.backupServerName, fsServer2.Text, true) == 0)
					return;

				ModifyFSServer2Configuration();
			}
			report.ShowDialog();
		}

		/// <summary>
		/// Same flow as the backup handler. For example, primary "fsm-a" with the box reading
		/// "FSM-A" returns without a dialog.
		/// </summary>
		private void fsServer1_Leave(object sender, System.EventArgs e)
		{
			if (Wizard.IsNavigableWizard)
				return;

			report.ClearAll();

			ValidateFSServer1();

			if( report.AllSuccess )
			{
				if (String.Compare(this.primaryServerName, fsServer1.Text, true) == 0)
					return;

				ModifyFSServer1Configuration();
			}

			report.ShowDialog();
		}

		//performs several checks to validate the file system server value
		//while changing the configuration of the client
		private bool ValidateFSServer1()
		{
			if( fsServer1.Text == String.Empty )
				report.AddLine( false, "You must enter the name of your primary file system server." );
			
			//retrieve ip addresses of server names from hostnames
			string primaryIP = GetHostIP(primaryServerName);
			string backupIP = GetHostIP(backupServerName);

			if( primaryIP == String.Empty )
				report.AddLine(false, "Could not resolve the IP of the primary server name." );

			//make sure file system server name hasn't been changed
			if( String.Compare(primaryIP, this.fsServer1.Text, true) != 0 &&
				String.Compare(backupIP, this.fsServer1.Text, true) != 0 &&
				primaryIP != String.Empty )
			{
				report.AddLine( false,
					"The file system server for this K2 System is " + primaryServerName + " (" + primaryIP + "). " + 
					"If you are attempting to change the file system server that this client will communicate with, " +
					"rename the file system server first and then modify this value to reflect the new name." );
			}

			// AllSuccess also covers lines added earlier in the same report, so a prior failure in
			// the run also resets this box.
			if( !report.AllSuccess )
				fsServer1.Text = primaryIP;
	
			return true;
		}

		//performs several checks to validate the file system server value
		//while changing the configuration of the client
		private bool ValidateFSServer2()
		{

			if( fsServer2.Text == String.Empty )
				report.AddLine( false, "You must enter the name of your backup file system server." );

			//retrieve ip addresses of server names from hostnames
			string primaryIP = GetHostIP(primaryServerName);
			string backupIP = GetHostIP(backupServerName);

			if( backupIP == String.Empty )
				report.AddLine(false, "Could not resolve the IP of the backup server name." );

			//make sure file system server name hasn't been changed
			if( String.Compare(primaryIP, this.fsServer2.Text, true) != 0 &&
				String.Compare(backupIP, this.fsServer2.Text, true) != 0 &&
				backupIP != String.Empty )
			{
				report.AddLine( false,
					"The file system server for this K2 System is " + backupServerName + " (" + backupIP + "). " + 
					"If you are attempting to change the file system server that this client will communicate with, " +
					"rename the file system server first and then modify this value to reflect the new name." );
			}

			if( !report.AllSuccess )
				fsServer2.Text = backupIP;

			return true;
		}

		
		/// <summary>
		/// Reads the device's server list into the boxes and returns true only when that read
		/// succeeded. When it fails outside the wizard, the descriptor names are shown instead so
		/// the Check button has values to write.
		/// </summary>
		private bool GetFSServers()
		{
			bool retVal = false;
		
			//read the server(s) configured on this device
			try
			{
				if( connectedToDevice && clientConfig.GetFSServers( ref fsSvrsFromDevice ) )
				{
					foreach( string serverName in fsSvrsFromDevice )
					{
						// Position is found with IndexOf, so a repeated name maps to its first
						// index. For example, the list ["a","a"] sets only fsServer1.
						if( fsSvrsFromDevice.IndexOf( serverName ) == (int)0 )
							fsServer1.Text = serverName;
						if( fsSvrsFromDevice.IndexOf( serverName ) == 1 )
							fsServer2.Text = serverName;
					}
					retVal = true;
				}
			}
			catch( Exception e )
			{
				log.Write( "GetFSServers() failed to get from device : " + e.Message );
				// Marks the device unreachable, so later checks skip remote reads.
				this.connectedToDevice = false;
			}

			if( !retVal && !Wizard.IsNavigableWizard)
			{
				fsServer1.Text = this.primaryServerName;
				if( sanDesc.Redundant )
					fsServer2.Text = this.backupServerName;
			}

			return retVal;
		}
		

		/// <summary>
		/// Returns null to keep the page and an empty string once the configuration checks pass.
		/// The FTP setup runs before the checks and writes to the same report, so an FTP failure
		/// also blocks Next.
		/// </summary>
		protected internal override string OnWizardNext() 
		{
			//move to next page
			report.ClearAll();
			
			//validation of server(s) entries
			if( sanDesc.SANType == SANTypeEnum.iSCSIOnlySAN.ToString() &&
				fsServer1.Text.Length <= 0 )
			{
				System.Windows.Forms.MessageBox.Show( this,
					"Please enter the name of the File System Server #1.",
					"K2 System Configuration",
					MessageBoxButtons.OK, MessageBoxIcon.Warning );
				// Only iSCSI-only SANs require server 1 here; the connected type below requires
				// both boxes.
				return null;

			}
			if( sanDesc.SANType == SANTypeEnum.iSCSIConnectedK2SAN.ToString() )
			{
				if( fsServer1.Text.Length <= 0 ||
					fsServer2.Text.Length <= 0 )
				{
					System.Windows.Forms.MessageBox.Show( this,
						"Please enter the name of both File System Servers.",
						"K2 System Configuration",
						MessageBoxButtons.OK, MessageBoxIcon.Warning );
					return null;

				}
			}

			ConfigFTPServerOnline ();

			CheckFSClientConfiguration();
			if( report.AllSuccess )
			{
				// The descriptor element is added only after a fully successful check.
				CreateFileSystemClientNode();
				return "";
			}

			else
			{
				report.ShowDialog();
				return null;
			}
		}
		
		/// <summary>
		/// Also ensures the element exists, so OnKillActive can store the entered values when
		/// moving back.
		/// </summary>
		protected internal override string OnWizardBack() 
		{
			CreateFileSystemClientNode();
			return "";
		}

		/// <summary>
		/// Copies the boxes, the drive letter and the license text into this device's element, if
		/// it exists. IsLicensed is always written as true. The descriptor and device are then
		/// handed back to the wizard.
		/// </summary>
		protected internal override bool OnKillActive() 
		{
			//save settings
			if( sanDesc != null && device != null )
			{
				string deviceXpath = String.Format(
					"/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FileSystemClientConfiguration",
					device.Hostname);

				//find this device in xml doc
				XmlElement fsClientDevConfigNode = 
					(XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(deviceXpath);

				if( fsClientDevConfigNode != null )
				{
					fsClientDevConfigNode.SetAttribute( "LicenseString", licenseTxtFromSvr );
					fsClientDevConfigNode.SetAttribute( "IsLicensed", bool.TrueString );
					fsClientDevConfigNode.SetAttribute( "Server1", this.fsServer1.Text );
					fsClientDevConfigNode.SetAttribute( "Server2", this.fsServer2.Text );
					fsClientDevConfigNode.SetAttribute( "DriveLetter", driveLetterList.Text );
				}

				Wizard.SetSANConfig( sanDesc );
				Wizard.SetDeviceConfig( device );
			}

			return true;

		}

		/// <summary>
		/// Appends an empty FileSystemClientConfiguration element, with Server1, Server2,
		/// IsLicensed, LicenseString and DriveLetter attributes, under this device's
		/// DeviceConfiguration. The values are filled later by OnKillActive.
		/// </summary>
		private void CreateFileSystemClientNode()
		{

			if( !xmlNodeCreated )
			{
				string deviceXpath = String.Format(
					"/SAN/Device[@Hostname='{0}']/DeviceConfiguration",
					device.Hostname);

				//find this device in xml doc
				XmlElement deviceConfigNode = 
					(XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(deviceXpath);

				XmlElement fsClientDevConfigNode = sanDesc.SANConfigXmlDoc.CreateElement("FileSystemClientConfiguration");
				
				//create attributes
				XmlAttribute attr1 = null;
				XmlAttribute attr2 = null;

				//server(s) attribute(s)
				attr1 = sanDesc.SANConfigXmlDoc.CreateAttribute("Server1");
				fsClientDevConfigNode.Attributes.SetNamedItem( attr1 );
				attr2 = sanDesc.SANConfigXmlDoc.CreateAttribute("Server2");
				fsClientDevConfigNode.Attributes.SetNamedItem( attr2 );
				
				//license attribute
				XmlAttribute AttributeLicensed = sanDesc.SANConfigXmlDoc.CreateAttribute( "IsLicensed" );
				fsClientDevConfigNode.Attributes.SetNamedItem( AttributeLicensed );

				//license string attribute
				XmlAttribute attrLicenseString = sanDesc.SANConfigXmlDoc.CreateAttribute( "LicenseString" );
				fsClientDevConfigNode.Attributes.SetNamedItem( attrLicenseString );

				//drive letter attribute
				XmlAttribute attrDriveLetter = sanDesc.SANConfigXmlDoc.CreateAttribute("DriveLetter");
				fsClientDevConfigNode.Attributes.SetNamedItem( attrDriveLetter );
				
				deviceConfigNode.AppendChild( fsClientDevConfigNode );

				// Guards against a duplicate element when both Next and Back run on the same page
				// instance.
				xmlNodeCreated = true;
			}
			
		}

		/// <summary>
		/// Checks the fs client configuration.
		/// If the client does not exist, it attempts to create the client.
		/// </summary>
		private bool CheckFSClientConfiguration()
		{
			// Order: validate the server boxes, stop on any failure, write the server file
			// (wizard) or adjust the device's list (standalone), then recreate or verify the
			// client parameters, and finally sync the rvio setting. The result is carried by the
			// report; the method itself always returns true.
			try
			{
				ValidateFSServer1();
				
				if( sanDesc.Redundant )
					ValidateFSServer2();

				if( !report.AllSuccess )
					return false;

				if( Wizard.IsNavigableWizard )
				{
					WriteFSServerFile();
				}
				else
				{
					//modify configuration if server names file is correct
					ModifyFSServer1Configuration();
					if( sanDesc.Redundant )
						ModifyFSServer2Configuration();				
				}
				
				//retrieve file system name from device
				if( !Wizard.IsNavigableWizard)
                    clientConfig.GetFileSystemName( out fsNameFromDevice );

				// Example: fsName "default" while the device reports "media" forces
				// ConfigureFSClient. In the wizard fsNameFromDevice is not read on this path, so
				// unless set earlier it stays empty and differs from fsName.
				if( configState.Text == "Unconfigured" || configState.Text == "<Unknown>" ||
					fsName != fsNameFromDevice )
				{
					if( !Wizard.IsNavigableWizard )
                        report.AddLine( false, "File system client configuration is not found. The application will attempt to correct this." );

					ConfigureFSClient();
				}

				else if( configState.Text == "Configured correctly" && !Wizard.IsNavigableWizard &&
					!clientConfig.IsFileSystemDriveAccessible() )
				{
					report.AddLine( false,
							"Could not access the V:. Check if the file system services are running and that the " +
							"device is licensed.Also, if this client uses iSCSI to access storage, try pinging the " +
							"iSCSI target portal that this client is connected to and check the following in the " +
							"Microsoft iSCSI Initiator application -  one or more configured iSCSI target portals, " +
							"a connected target and bound devices");
				}

				CheckRvioConfiguration();
			}
			catch( System.Exception ex )
			{
				// Any exception from the remote calls becomes one generic failure line, and the
				// exception text goes to the log.
				report.AddLine( false, "An unknown error occurred while communicating with the device. Check the event logs for more information." );
				log.Write( "FSClientPg:CheckFSClientConfiguration() " + ex.Message, Logger.EventSeverity.Error );
			}

			return true;
		}
	
		/// <summary>
		/// Creates the client parameters for the detected device type, drive letter and chosen file
		/// system name. Returns true only when they were created; then the state labels show the
		/// configured state.
		/// </summary>
		private bool ConfigureFSClient()
		{
			bool retval = false;
		
			DeviceTypeEnum deviceType = DeviceTypeEnum.IOServer;
			string driveLetter = "V";
			bool ok = true;
			
			//determine type of client
			if( DeviceTypeEnum.IOMac.ToString() == device.DeviceType )
			{
				deviceType = DeviceTypeEnum.IOMac;
				// For Mac clients typed text wins over the selected item. Only when both are empty
				// is the run refused with a report line.
				if( driveLetterList.Text.Length == 0 && driveLetterList.SelectedItem == null )
				{
					ok = false;
					report.AddLine( false, "You must select a drive letter." );
				}
				else if( driveLetterList.Text.Length > 0 )
					driveLetter = driveLetterList.Text;
				else
					driveLetter = (string) driveLetterList.SelectedItem;
			}
			else if( DeviceTypeEnum.IOXP.ToString() == device.DeviceType )
			{
				deviceType = DeviceTypeEnum.IOXP;
			}
			else if( DeviceTypeEnum.IOLinux.ToString() == device.DeviceType )
			{
				deviceType = DeviceTypeEnum.IOLinux;
			}
			
			//configure the client
			if( ok )
			{
				// Choose FS Name
				string choosenFsName = DetermineFsName();

				//run configuration
				if( !clientConfig.CreateFSClientParameters(deviceType, driveLetter, choosenFsName) )
				{
					report.AddLine(false,
								   "Could not create the file system client parameters. Check if "
								 + "SNFS is installed correctly on this device." );
					log.Write( "Failed to create file system client parameters on " + this.device.Hostname );
				}
				else
				{
					// Updating configState here lets a later check in the same session see the
					// client as configured.
					trapper.ReportChange( "Created file system client parameters on " + this.device.Hostname );

					string message = "File system client parameters successfully " +
									 "created.";
					if( !Wizard.IsNavigableWizard )
                        message += " Reboot the device for changes to take effect.";
					
					report.AddLine( true, message);
					this.configState.Text = "Configured correctly";
					this.stateInstr.Text = "";
					retval = true;
				}
			
			}
			return retval;
		}

        /// <summary>
        /// The descriptor name wins. The device's name is used only when the descriptor name is
        /// empty and the device reported a non-empty name; otherwise "default" is used.
        /// </summary>
        private string DetermineFsName()
        {
            if (fsName != String.Empty) {
                return fsName;
            } else if (fsName != fsNameFromDevice && fsNameFromDevice != String.Empty) {
                return fsNameFromDevice;
            }
            return "default";
        }
	
		/// <summary>
		/// Runs the full check on demand and shows one summary line when nothing failed.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			report.ClearAll();
			
			CheckFSClientConfiguration();

			if( report.AllSuccess )
				report.AddLine( true, "All checks passed successfully." );
			
			report.ShowDialog();
		}
		
		/// <summary>
		/// Modifies the server configuration on the device.
		/// </summary>
		private bool ModifyFSServer1Configuration()
		{
			bool retVal = false;
		
			//add the file server names to the system configuration
			//if needed
			try
			{
				//retrieve current configuration
				if ( clientConfig.GetFSServers( ref fsSvrsFromDevice ) )
				{
					bool foundPrimary = false;
				
					foreach( string serverName in fsSvrsFromDevice )
					{
						if( String.Compare(fsServer1.Text, serverName, true) == 0 )
						{
							return true;
						}
						//change primary server name
						else if( String.Compare( primaryServerName, serverName, true) == 0 )
						{
							if( String.Compare( fsServer1.Text, serverName ) != 0 )
							{
								if( clientConfig.ModifyFSServerName( serverName, fsServer1.Text ) )
								{
									string msg = "Modified fsnameserver from '" + serverName +
										"' to '" + fsServer1.Text + "'."; 
									if( !Wizard.IsNavigableWizard )
                                        msg += " Restart the file system services for this change to take effect.";
									report.AddLine( true, msg );
									trapper.ReportChange( msg );
									retVal = true;
								}
								else
								{
									report.AddLine( false, "An error occurred while trying to change the fsnameservers file " +
										"on " + this.device.Hostname + ". Check if SNFS is installed correctly and see the " +
										"event log on the remote device for more information." ); 
									retVal = false;
								}
							}
							foundPrimary = true;
							break;
						}
					}
					// No entry matched the primary name, so the box value is appended as a new
					// server.
					if( !foundPrimary ) 
					{
						//write server from san descriptor to this device
						if( clientConfig.AddFSServerName( fsServer1.Text ) )
						{
							string msg = "Added fsnameserver " + fsServer1.Text + " to the " +
								"fsnameservers configuration."; 
							if( !Wizard.IsNavigableWizard )
                                msg += " Restart the file system services for this change to take effect.";

                            report.AddLine(true, msg);
							trapper.ReportChange( msg );
							retVal = true;
						}
						else
							retVal = false;
					}
				}
				//if retrieving the configuration fails, e.g. because the file doesn't exist
				else
				{
					// An unreadable list is recovered only when OnSetActive flagged the file as
					// missing, by rewriting the whole file from both boxes.
					log.Write(
								"ModifyFSServerConfiguration() : could not get fsnameservers.",
								Logger.EventSeverity.Error );

					// provide some missing file recovery
					if (missingFsNameServersFile)
					{
						if (WriteFSServerFile())
						{
							missingFsNameServersFile = false;
							retVal = true;
						}
					}
				}

				// Any path that leaves retVal false ends with one failure line telling the user to
				// edit the file by hand.
				if( !retVal )
					report.AddLine( false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file." );
			}
			catch( Exception ex )
			{
				log.Write( "ModifyFSServerConfiguration() " + ex.Message, Logger.EventSeverity.Error );
				report.AddLine( false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file." );
			}

			return retVal;

		}

		/// <summary>
		/// Modifies the server configuration on the device.
		/// </summary>
		private bool ModifyFSServer2Configuration()
		{
			bool retVal = false;
		
			//add the file server names to the system configuration
			//if needed
			try
			{
				//retrieve current configuration
				if ( clientConfig.GetFSServers( ref fsSvrsFromDevice ) )
				{
					bool foundBackup = false;
				
					foreach( string serverName in fsSvrsFromDevice )
					{
						if( String.Compare(fsServer2.Text, serverName, true) == 0 )
						{
							return true;
						}
						//change backup server name
						else if( String.Compare( backupServerName, serverName, true) == 0 )
						{
							if( String.Compare( fsServer2.Text, serverName ) != 0 )
							{
								if( clientConfig.ModifyFSServerName( serverName, fsServer2.Text ) )
								{
									string msg = "Modified fsnameserver from '" + serverName +
										"' to '" + fsServer2.Text + "'."; 
									if( !Wizard.IsNavigableWizard )
                                        msg += " Restart the file system services for this change to take effect.";
									report.AddLine( true, msg );
									trapper.ReportChange( msg );
									retVal = true;
								}
								else
									retVal = false;
							}
							foundBackup = true;
							break;
						}
					}
					if( !foundBackup ) 
					{
						//write server from san descriptor to this device
						if( clientConfig.AddFSServerName( fsServer2.Text ) )
						{
							string msg = "Added fsnameserver " + fsServer2.Text + " to the " +
								"fsnameservers configuration."; 
							if( !Wizard.IsNavigableWizard )
                                msg += " Restart the file system services for this change to take effect.";

                            report.AddLine(true, msg);
							trapper.ReportChange( msg );
							retVal = true;
						}
						else
							retVal = false;
					}
				}
				//if retrieving the configuration fails, e.g. because the file doesn't exist
				else
				{
					log.Write(
								"ModifyFSServerConfiguration() : could not get fsnameservers.",
								Logger.EventSeverity.Error );

					// provide some missing file recovery
					if (missingFsNameServersFile)
					{
						if (WriteFSServerFile())
						{
							missingFsNameServersFile = false;
							retVal = true;
						}
					}
				}

				if( !retVal )
				{
					if (Wizard.IsNavigableWizard)
						report.AddLine( false, "Could not update the file system server name in the fsnameservers file. Check if the file exists in the SNFS install directory");
					else
						report.AddLine( false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file." );

				}
			}
			catch( Exception ex )
			{
				log.Write( "ModifyFSServerConfiguration() " + ex.Message, Logger.EventSeverity.Error );

				if (Wizard.IsNavigableWizard)
					report.AddLine( false, "Could not update the file system server name in the fsnameservers file. Check if the file exists in the SNFS install directory" );
				else
					report.AddLine( false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file." );
			}

			return retVal;
		}
		

		//write the fsnameservers file from the entered server names
		private bool WriteFSServerFile()
		{
			try
			{
				//use the ip address of the specified hostname
				string fsmIp1 = fsServer1.Text;
				string fsmIp2 = fsServer2.Text;

				try
				{
					IPAddress[] addresses;
					
					addresses = Dns.GetHostAddresses( fsServer1.Text );
					if ( addresses.Length > 0 )
					{
						fsmIp1 = addresses[ 0 ].ToString();
					}
					
					if( fsServer2.Text != String.Empty )
					{
						addresses = Dns.GetHostAddresses( fsServer2.Text );
						if ( addresses.Length > 0 )
						{
							fsmIp2 = addresses[ 0 ].ToString();
						}
					}
				}
				catch( System.Exception e )
				{
					report.AddLine(false, "Could not resolve the IP of one or both of FSM host names. Please check the hosts file or DNS settings." );
					log.Write( "WriteFSServerFile() " + e.Message );
					return false;
				}

				//write server(s) to this device
				if( clientConfig.WriteFSNameserversFile( fsmIp1, fsmIp2 ) )
				{
					report.AddLine( true,
						"Created fsnameservers file with the server(s) " + fsServer1.Text + " (" + fsmIp1 + "), " + fsServer2.Text +
						" (" + fsmIp2 + ")" );

					return true;
				}
				report.AddLine( false, "Could not write to the fsnameservers file" );
				return false;
			}
			catch( System.Exception e )
			{
				report.AddLine( false, "Could not write to the fsnameservers file" );
				log.Write( "WriteFSServerFile() " + e.Message );
				return false;
			}
		}

		/// <summary>
		/// Applies only to the two iSCSI SAN types and only when the descriptor lists Roles for
		/// this device. For an FTPServer role on a SANServer device, the database servers are set
		/// to the two boxes before the FTP server is switched to online behaviour. Each failure
		/// adds a report line and returns.
		/// </summary>
		private void ConfigFTPServerOnline()
		{
			if( sanDesc.SANType != SANTypeEnum.iSCSIOnlySAN.ToString() &&
				sanDesc.SANType !=	SANTypeEnum.iSCSIConnectedK2SAN.ToString())
				return;
			//retrieve roles from san descriptor
			string xpath = String.Format( 
				"/SAN/Device[@Hostname='{0}']/Roles", device.Hostname );

			XmlElement rolesNode = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode( xpath );

			if( rolesNode == null )
				return;
				
			foreach (XmlNode tNode in rolesNode.ChildNodes)
			{
				// Each role child is expected to carry a RoleType attribute.
				string t = tNode.Attributes.GetNamedItem("RoleType").Value;
				if (t.Equals("FTPServer"))
				{
					SANServer sanServer = device as SANServer;
					if (sanServer == null)
						break;
					try 
					{
						// first edit the database client names
						if (!sanServer.FtpConfiguration.SetDatabaseServers(fsServer1.Text, fsServer2.Text))
						{
							report.AddLine( false, "There was an error while attempting to configure the database client entries for the FTP server.");
							return;
						}

						// next, configure the FTP server for online behavior
						if (!sanServer.FtpConfiguration.ConfigureFTPForNearline(false))
						{
							report.AddLine( false, "There was an error while attempting to configure the FTP Server for online behavior.");
							return;
						}
						break;
					}
					catch (Exception ex)
					{
						report.AddLine( false, "There was an error while attempting to configure the FTP server." );
						log.Write( "ConfigFtpServer(): " + ex.Message );
						return;
					}
				}
			}
			// Reached whenever the roles loop ends without an early return.
			report.AddLine(true, "Succeeded to configure the FTP server.");
		}

		/// <summary>
		/// The count and its label follow the checkbox, so an unchecked box leaves the count
		/// unused.
		/// </summary>
		private void rvioCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if (rvioCheckBox.Checked)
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
		/// Check the encoded rvio value in the fs name server file
		/// and adjust it if necessary, per the form's value.
		/// </summary>
		private void CheckRvioConfiguration()
		{
			uint rvioValue;
			
			try
			{
				fsmConfig1.GetRvioValue(device.Hostname, out rvioValue);
			}
			catch
			{
				try
				{
					if (Wizard.IsNavigableWizard)
						fsmConfig2.GetRvioValue(device.Hostname, out rvioValue);
					else
						throw new Exception("Could not retrieve rvios.");
				}
				catch
				{
					report.AddLine( false, "Could not retrieve or set reserved bandwidth (rvio) for this file system client.");
					return;
				}
			}
			
			if (!SetRvioValue())
			{
				report.AddLine( false, "Could not set reserved bandwidth (rvio) for this file system client.");
				return;
			}
			
			if (!Wizard.IsNavigableWizard)
			{
                if ((this.rvioCheckBox.Checked && rvioValue != (uint)this.rvioBox.Value) ||
                    (!this.rvioCheckBox.Checked && rvioValue != 0))
				{
					report.AddLine( true, "Reserved bandwidth set successfully. A reboot of this file system client is necessary for changes to take effect.");
				}
			}
			
		}

		/// <summary>
		/// Checks the reserved bandwidth from the form with the configuration, alters the
		/// configuration if necessary.
		/// </summary>
		private bool SetRvioValue()
		{
			uint revertValue;

			if (!fsmConfig1.GetRvioValue(this.device.Hostname, out revertValue))
				return false;

			if (!rvioCheckBox.Checked )
			{
				return fsmConfig1.RemoveRvioValue(this.device.Hostname);
			}
			else
			{
				if (fsmConfig1.SetRvioValue(this.device.Hostname, (uint)this.rvioBox.Value))
				{
					try
					{
						//copy settings to fsm2
						if (this.sanDesc.Redundant)
						{
							Hashtable encoded;

							//get the rvio file settings from fsm1
							if (!fsmConfig1.ReadRvioFile( out encoded))
							{
								// These exceptions are caught below and lead to the keep-or-revert
								// prompt.
								throw new Exception("Could not read rvio file from primary FSM.");
							}

							//save them to fsm2
							if (!fsmConfig2.WriteRvioFile( encoded))
							{
								throw new Exception("Could not write rvio file to secondary FSM.");
							}
						}
					}
					catch
					{
						//ask if this is OK, and revert changes to fsm1 if asked
						if (MessageBox.Show("Could not copy the rvio file to the secondary FSM. Do you want to " +
							"continue anyway (Yes), or revert changes (No)?", "K2 System Configuration",
							MessageBoxButtons.YesNo) == DialogResult.No)
						{
							// Restores the value captured at the start of this method.
							if (!fsmConfig1.SetRvioValue(this.device.Hostname, revertValue))
							{
								MessageBox.Show("Could not revert changes. Synchronize the rvio.opt file manually on both " +
									"FSMs or try again when both FSMs are available.");
							}
							else
							{
								MessageBox.Show("The reserved bandwidth of this file system client has not " +
									"been altered. Try again when both FSMs are available.");
							}
							return false;
						}
					}
				}
				else
				{
					return false;
				}

				return true;
			}
		}
		
		/// <summary>
		/// Gets the reserved bandwidth of this client from the fs name server file and
		/// sets the form accordingly.
		/// </summary>
		private bool GetRvioValue()
		{
			uint rvioValue;

			if (!fsmConfig1.GetRvioValue( this.device.Hostname, out rvioValue))
				return false;
			
			// SAN Components do not get bandwidth reservation
			if (this.device.DeviceType == DeviceTypeEnum.IOIngest.ToString() ||
				this.device.DeviceType == DeviceTypeEnum.IOServer.ToString())
			{
				// Ingest and server devices are forced to no reservation. The SetRvioValue call
				// with the box unchecked removes any stored entry for them.
				rvioBox.Enabled = false;
				rvioBox.Value = 0;
				rvioCheckBox.Enabled = false;
				rvioCheckBox.Checked = false;
				rvioLabel.Enabled = false;
				this.SetRvioValue();
			}
			else
			{
				if (rvioValue > 0)
				{
					rvioCheckBox.Enabled = true;
					// NumericUpDown.Value throws ArgumentOutOfRangeException for a value above the
					// 9999 maximum set in the layout.
					rvioBox.Value = (decimal)rvioValue;
					rvioBox.Enabled = true;
					rvioCheckBox.Checked = true;
					rvioLabel.Enabled = true;
				}
				else
				{
					rvioCheckBox.Enabled = true;
					rvioBox.Value = 0;
					rvioBox.Enabled = false;
					rvioCheckBox.Checked = false;
					rvioLabel.Enabled = false;
				}
			}

			return true;
		}

		/// <summary>
		/// Starts the calculator executable by file name. A failure to start shows a message and
		/// logs the full exception.
		/// </summary>
		private void rvioCalcButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start("ClientRvioCalcForm.exe");
			}
			catch (Exception ex)
			{ 
				MessageBox.Show("Could not launch the RVIO Calculator. See application log for details.");
				log.Write("Could not launch the RVIO Calculator. " + ex.ToString());
			}
		}
	}
}
