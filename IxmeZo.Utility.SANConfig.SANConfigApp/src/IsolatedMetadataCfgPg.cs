/*
 * Configures one host as a metadata file system server on an isolated-metadata SAN, either alone
 * or as one of a failover pair. OnSetActive must run first: it loads the SAN descriptor and device
 * from the wizard, decides whether this host is primary (priority 0) or backup (priority 1), and
 * fills the server name boxes; every later method reads the fields it sets. The Make File System
 * button runs a ThreadMakeFileSystem worker on a separate thread while a modal progress form
 * blocks the page, and the worker's completion or error event, marshalled back to the UI thread,
 * closes that form. On Next the page records its settings in the SAN XML, pushes the priority and
 * name server list to the device, copies configuration and saves the peer name for redundant
 * setups, then validates the names into a report.
 */
using System;
using System.Windows.Forms;
using IxmeZo.Utility.SANConfig.CommonLib;
using System.Net;
using System.Threading;
using System.Xml;
using System.Collections;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// A page to configure File System Server.
	/// </summary>
	public class IsolatedMetadataCfgPg : IxmeZo.Utility.SANConfig.SANConfigApp.WizardPage
	{
		private System.Windows.Forms.Button makeFSBtn;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox rtiosTbx;
		private System.Windows.Forms.CheckBox securityCbx;
		private System.Windows.Forms.Label instructionText;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox fsServer2;
		private System.Windows.Forms.Label fssvr2Label;
		private System.Windows.Forms.TextBox fsServer1;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// SAN descriptor supplied by the wizard; its SANConfigXmlDoc is the document every XPath
		/// lookup and attribute write on this page works on.
		/// </summary>
		private SANDescriptor sanDesc;
		/// <summary>
		/// Device being configured; every remote operation goes through its FSServerConfiguration
		/// or FSClientConfiguration objects.
		/// </summary>
		private SANServer device;
		/// <summary>
		/// Priorities of all existing file system server nodes, gathered and sorted by
		/// IdentifyNextPriority to find the first unused value.
		/// </summary>
		private ArrayList	svrPriorities = new ArrayList();
		/// <summary>
		/// Becomes true once this device's server node has been appended to the XML; after that,
		/// activation reads the priority back instead of computing a new one.
		/// </summary>
		private bool xmlNodeCreated = false;
		/// <summary>
		/// 0 makes this host the primary, 1 the backup; -1 means not yet known, and both
		/// CreateFsmListFile and CreateFileSystemServerConfigurationNode do nothing useful while it
		/// stays -1.
		/// </summary>
		private int fsserverPriority = -1;
		/// <summary>
		/// Parsed from the RTIOs box when the button is clicked; written into the XML node, so it
		/// is -1 there if the button was never used first.
		/// </summary>
		private int rtios = -1;
		private bool winSecurity = false;
		private ArrayList fsSvrsFromDevice = new ArrayList();
		/// <summary>
		/// Shown modally while the worker thread runs; only the two event handlers close it.
		/// </summary>
		private ProgressBarForm	progBarForm = new ProgressBarForm();
		/// <summary>
		/// Collects pass and fail lines from WriteFSServerFile and the validators; it is shown only
		/// when a step fails.
		/// </summary>
		private ValidationReportFrm report = new ValidationReportFrm();
		private string backupServerName = "";
		private string primaryServerName = "";
		/// <summary>
		/// Set by IdentifyNextPriority when the lowest existing priority is 1, meaning a backup
		/// exists without a primary; the new primary then copies configuration from the backup on
		/// Next and the button asks before making a new file system.
		/// </summary>
		private bool copyFromBackup	= false;
		/// <summary>
		/// Set true only by onMakeFsComplete; it stops a second make and skips the
		/// skip-confirmation prompt on Next.
		/// </summary>
		private bool fileSystemMade = false;

		/// <summary>
		/// Default constructor. 
		/// </summary>
		public IsolatedMetadataCfgPg()
		{
			InitializeComponent();
		}
		/// <summary>
		/// The clean up method.
		/// </summary>
		/// <param name="disposing"></param>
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

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(IsolatedMetadataCfgPg));
			this.instructionText = new System.Windows.Forms.Label();
			this.makeFSBtn = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.rtiosTbx = new System.Windows.Forms.TextBox();
			this.securityCbx = new System.Windows.Forms.CheckBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label4 = new System.Windows.Forms.Label();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.fsServer2 = new System.Windows.Forms.TextBox();
			this.fssvr2Label = new System.Windows.Forms.Label();
			this.fsServer1 = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox2.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// instructionText
			// 
			this.instructionText.Location = new System.Drawing.Point(16, 88);
			this.instructionText.Name = "instructionText";
			this.instructionText.Size = new System.Drawing.Size(344, 40);
			this.instructionText.TabIndex = 0;
			// 
			// makeFSBtn
			// 
			this.makeFSBtn.Location = new System.Drawing.Point(376, 104);
			this.makeFSBtn.Name = "makeFSBtn";
			this.makeFSBtn.Size = new System.Drawing.Size(136, 24);
			this.makeFSBtn.TabIndex = 1;
			this.makeFSBtn.Text = "Make File System";
			this.makeFSBtn.Click += new System.EventHandler(this.makeFSBtn_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(376, 32);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(96, 24);
			this.label2.TabIndex = 2;
			this.label2.Text = "Number of RTIOs:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// rtiosTbx
			// 
			this.rtiosTbx.Location = new System.Drawing.Point(472, 32);
			this.rtiosTbx.Name = "rtiosTbx";
			this.rtiosTbx.Size = new System.Drawing.Size(56, 20);
			this.rtiosTbx.TabIndex = 3;
			this.rtiosTbx.Text = "";
			// 
			// securityCbx
			// 
			this.securityCbx.Location = new System.Drawing.Point(376, 56);
			this.securityCbx.Name = "securityCbx";
			this.securityCbx.Size = new System.Drawing.Size(120, 24);
			this.securityCbx.TabIndex = 4;
			this.securityCbx.Text = "Windows Security";
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox2.Controls.Add(this.label4);
			this.groupBox2.Controls.Add(this.pictureBox2);
			this.groupBox2.Controls.Add(this.makeFSBtn);
			this.groupBox2.Controls.Add(this.instructionText);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.rtiosTbx);
			this.groupBox2.Controls.Add(this.securityCbx);
			this.groupBox2.Location = new System.Drawing.Point(8, 16);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(540, 152);
			this.groupBox2.TabIndex = 5;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Storage and shared file system server configuration";
			// 
			// label4
			// 
			this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.label4.Location = new System.Drawing.Point(64, 32);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(288, 40);
			this.label4.TabIndex = 5;
			this.label4.Text = "Please first specify the number of RTIOs and windows security and then click the " +
				"\"Make File System\" button to make a file system";
			// 
			// pictureBox2
			// 
			this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
			this.pictureBox2.Location = new System.Drawing.Point(16, 32);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(40, 32);
			this.pictureBox2.TabIndex = 3;
			this.pictureBox2.TabStop = false;
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.fsServer2);
			this.groupBox1.Controls.Add(this.fssvr2Label);
			this.groupBox1.Controls.Add(this.fsServer1);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Location = new System.Drawing.Point(10, 192);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(540, 88);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Shared file system Server Names";
			// 
			// fsServer2
			// 
			this.fsServer2.Location = new System.Drawing.Point(192, 56);
			this.fsServer2.Name = "fsServer2";
			this.fsServer2.Size = new System.Drawing.Size(144, 20);
			this.fsServer2.TabIndex = 3;
			this.fsServer2.Text = "";
			// 
			// fssvr2Label
			// 
			this.fssvr2Label.Location = new System.Drawing.Point(16, 56);
			this.fssvr2Label.Name = "fssvr2Label";
			this.fssvr2Label.Size = new System.Drawing.Size(160, 23);
			this.fssvr2Label.TabIndex = 2;
			this.fssvr2Label.Text = "File system server #2 :";
			this.fssvr2Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// fsServer1
			// 
			this.fsServer1.Location = new System.Drawing.Point(192, 24);
			this.fsServer1.Name = "fsServer1";
			this.fsServer1.Size = new System.Drawing.Size(144, 20);
			this.fsServer1.TabIndex = 1;
			this.fsServer1.Text = "";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 24);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(160, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "File system server #1 :";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// IsolatedMetadataCfgPg
			// 
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.groupBox2);
			this.Name = "IsolatedMetadataCfgPg";
			this.Size = new System.Drawing.Size(560, 344);
			this.groupBox2.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// makeFSBtn_Click calls this before starting the thread, so neither event can be raised
		/// before a handler is attached.
		/// </summary>
		public void Subscribe(ThreadMakeFileSystem makeFsThread)
		{
			makeFsThread.onMakeFsError += new ThreadMakeFileSystem.MakeFsErrorHandler(this.onMakeFsError);
			makeFsThread.onMakeFsComplete += new ThreadMakeFileSystem.MakeFsCompleteHandler(this.onMakeFsComplete);
		}

		#region event handling functions
		public void onMakeFsError(object makeFsThread, MsgEventArgs args)
		{
			// The events fire on the worker thread, and controls may only be touched on the UI
			// thread, so the handler re-posts itself with the same arguments and returns; the
			// posted call then runs with InvokeRequired false.
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new ThreadMakeFileSystem.MakeFsErrorHandler(this.onMakeFsError), new object[] { makeFsThread, args });
				return;
			}
			// Closing the progress form ends the ShowDialog call that makeFSBtn_Click is blocked
			// in.
			progBarForm.Close();
			MessageBox.Show(this, "Failed to make the new file system.\r\n"+args.Message, "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Error);
			// Leaving the flag false keeps the button usable for another attempt.
			fileSystemMade = false;
		}

		public void onMakeFsComplete(object makeFsThread, System.EventArgs args)
		{
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new ThreadMakeFileSystem.MakeFsCompleteHandler(this.onMakeFsComplete), new object[] { makeFsThread, args });
				return;
			}
			progBarForm.Close();
			MessageBox.Show(this, "Succeeded to make the new file system.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
			// Marks success so the button refuses to make a second file system and OnWizardNext no
			// longer asks about skipping.
			fileSystemMade = true;
		}
		#endregion


		protected internal override bool OnSetActive()
		{
			if (base.OnSetActive()==false)
			{
				return false;
			}

			sanDesc = this.Wizard.GetSANConfig();
			// Only a SANServer device can host a file system server; any other device makes the
			// page refuse activation.
			device = this.Wizard.GetDeviceConfig() as SANServer;
			if(device==null)
			{
				return false;
			}

			if (sanDesc.SANType!=CommonLib.SANTypeEnum.IsolatedMetadataSan.ToString() && sanDesc.SANType != CommonLib.SANTypeEnum.IsolatedMetadataFailover.ToString())
			{
				MessageBox.Show(this, "This page is used only for Level4 Custom K2 System.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}

			// A single-server isolated SAN has no second metadata server, so its box and label are
			// hidden.
			if (sanDesc.SANType==CommonLib.SANTypeEnum.IsolatedMetadataSan.ToString())
			{
				this.fssvr2Label.Visible = false; 
				fsServer2.Visible = false;
			}
 
			if (this.Wizard.IsNavigableWizard)
			{
				this.Wizard.SetWizardButtons(IxmeZo.Utility.SANConfig.SANConfigApp.WizardButton.Back | IxmeZo.Utility.SANConfig.SANConfigApp.WizardButton.Next);
				this.Wizard.Text = "File System Server Configuration - "+device.Hostname;
			}

			// In the navigable wizard the priority comes only from the XML: the first visit picks
			// the next free value, later visits read back the node already written. When editing a
			// single device, the server is asked first and the XML is the fallback; the -1 check
			// is needed because the query can return true with priority still -1.
			if (this.Wizard.IsNavigableWizard)
			{
				if (!xmlNodeCreated)
					this.IdentifyNextPriority();
				else
					this.ReadFileSystemPriorityFromXML();

				this.ReadFileSystemSettingsFromXML();
			}
			else
			{
				int	svrPriority = 0;
				bool deviceHasPriority = this.GetFileSystemPriorityFromServer(out svrPriority);
				if (deviceHasPriority && svrPriority != -1)
					this.fsserverPriority = svrPriority;
				else
					this.ReadFileSystemPriorityFromXML();

				this.ReadFileSystemSettingsFromXML();
			}

			// Emptied so GetFSServers, which fills it by reference, starts from nothing.
			fsSvrsFromDevice.Clear();

			// As primary this host names itself; in failover the peer's name comes from the
			// descriptor through GetFSServerName(false).
			if(fsserverPriority==0)
			{
				primaryServerName = device.Hostname;
				if (sanDesc.SANType == CommonLib.SANTypeEnum.IsolatedMetadataFailover.ToString())
					backupServerName = sanDesc.GetFSServerName(false);
			}

			// As backup this host names itself and takes the primary's name from the descriptor;
			// in failover the make-file-system inputs are locked because the configuration is
			// copied from the primary on Next.
			if(fsserverPriority==1)
			{
				backupServerName = device.Hostname;
				if (sanDesc.Redundant || sanDesc.SANType == CommonLib.SANTypeEnum.IsolatedMetadataFailover.ToString())
					primaryServerName = sanDesc.GetFSServerName(true);

				if (sanDesc.SANType == CommonLib.SANTypeEnum.IsolatedMetadataFailover.ToString())
				{//no need to config the second server for Failover
					rtiosTbx.Enabled = false;
					securityCbx.Enabled = false;
					makeFSBtn.Enabled = false;
				}

				if (this.Wizard.IsNavigableWizard)
				{
					instructionText.Text = "Note : There is already a primary file system on this SAN. You do not need to create a file system.The application will automatically configure the file system on this server";
				}
				else
				{
					instructionText.Text = "Note : No need to make file system on the backup FSM";
				}
			}	

			// Populate the FSServer parameters if this is a navigable wizard, otherwise get it from the K2.
			if (this.Wizard.IsNavigableWizard)
			{
				// The wizard path fills both boxes from the resolved names of the two servers; the
				// device-edit path reads them from the device instead.
				string primarySvrIP = this.GetHostIP(this.primaryServerName);
				string backupSvrIP = this.GetHostIP(this.backupServerName);
				
				fsServer1.Text = primarySvrIP;
				fsServer2.Text = backupSvrIP;
			}
			else
			{
				// On a failed read the page is disabled but activation still returns true, so the
				// cached names filled by GetFSServers stay visible.
				if (!this.GetFSServers())
				{
					this.receiveFocusMessage = String.Format("Unable to communicate with {0}. Check the state of the K2 server and the network. Using configuration from local cache.", device.Hostname);
					DisablePage();
					return true;
				}
			}

			// Whichever box holds this host's own name (compared case-insensitively) is locked,
			// because it must not point elsewhere.
			if (String.Compare(device.Hostname, fsServer1.Text, true) == 0)
				fsServer1.Enabled = false;
			else if (String.Compare(device.Hostname, fsServer2.Text, true) == 0)
				fsServer2.Enabled = false;

			// In the wizard, once both boxes are filled, neither can be edited.
			if (fsServer1.Text != string.Empty && fsServer2.Text != string.Empty && this.Wizard.IsNavigableWizard)
			{
				fsServer1.Enabled = false;
				fsServer2.Enabled = false;
			}
	
			return true;
		}

		/// <summary>
		/// Every failure path returns null; an empty string is returned only after every step below
		/// has passed.
		/// </summary>
		protected internal override string OnWizardNext()
		{
			// Redundant and failover setups need both names. A single server only warns when no
			// file system was made, and the user may choose to continue.
			if (sanDesc.Redundant || sanDesc.SANType == CommonLib.SANTypeEnum.IsolatedMetadataFailover.ToString())
			{
				if (fsServer1.Text==String.Empty || fsServer2.Text==String.Empty)
				{
					MessageBox.Show("You must enter the name of the peer file system server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); 
					return null;
				}
			}
			else if(!fileSystemMade)
			{
				if (MessageBox.Show(this, "If you have not created a file system and would like to create it now, please click the \"Make File System\" button before you go to the next page. Would you like to skip making the file system ?", "K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
					return null;
			}

			// The node is written before any remote step, so this device's priority is in the XML
			// even if a later step fails; CopyConfiguration also locates servers through these
			// nodes.
			this.CreateFileSystemServerConfigurationNode();

			// Order of remote steps: fsmlist priority, then fsnameservers file, then peer
			// configuration, then validation; the first failure stops the rest.
			if (!CreateFsmListFile())
				return null;
			
			// Cleared so the report holds only this attempt's fsnameservers result.
			report.ClearAll();
			if (!WriteFSServerFile())
			{
				report.ShowDialog();
				return null;
			}

			// Only for redundant system
			if (sanDesc.Redundant || sanDesc.SANType == CommonLib.SANTypeEnum.IsolatedMetadataFailover.ToString())
			{
				// The backup copies configuration from the priority-0 server and records the
				// primary as its peer; the primary copies from the backup only when copyFromBackup
				// was set, then records the backup as its peer.
				if (fsserverPriority == 1)	//this is the second file system server to be configured
				{	// copy the default.cfg from primary FSM
					if (!CopyConfiguration(0))
						return null; 

					if (!SaveRedundantName(fsServer1.Text))
						return null;
				}
								
				if (fsserverPriority == 0)	//this is the primary file system server
				{
					if (copyFromBackup && !CopyConfiguration(1))
						return null;

					if (!SaveRedundantName(fsServer2.Text))
						return null;
				}
			}

			// Cleared again, dropping the fsnameservers success line, so AllSuccess reflects only
			// the validators' findings.
			report.ClearAll();
			CheckFSServerConfiguration();

			if (!report.AllSuccess)
			{
				report.ShowDialog();
				return null;
			}

			return "";
		}

		protected internal override string OnWizardBack()
		{
			// Going back also records the node, so the next activation reads the chosen priority
			// back instead of picking a new one.
			this.CreateFileSystemServerConfigurationNode();

			return "";
		}

		/// <summary>
		/// Checks box 1 against the resolved addresses of both known servers and adds a failure
		/// line for each mismatch; callers judge the outcome through report.AllSuccess.
		/// </summary>
		private bool ValidateFSServer1()
		{
			// A missing primary name is reported only when this host is the backup and a single
			// device is being edited.
			if (String.Compare(backupServerName, device.Hostname, true) == 0 && fsServer1.Text == string.Empty && !this.Wizard.IsNavigableWizard)
			{
				if(sanDesc.Redundant || sanDesc.SANType == CommonLib.SANTypeEnum.IsolatedMetadataFailover.ToString())
					report.AddLine(false, "You have to enter the name of your primary file system server.");
			}

			string primarySvrIP = this.GetHostIP(this.primaryServerName);
			string backupSvrIP = this.GetHostIP(this.backupServerName);

			if(primarySvrIP==string.Empty)
				report.AddLine(false, "Could not resolve the IP of the primary server name.");

			// Box 1 passes when it equals either resolved address, compared case-insensitively;
			// the check is skipped when the primary did not resolve, since that was already
			// reported.
			if (String.Compare(primarySvrIP, fsServer1.Text, true) != 0 && String.Compare(backupSvrIP, fsServer1.Text, true) != 0
				&& primarySvrIP != string.Empty)
				report.AddLine(false, "The file system server for this SAN is "+ primaryServerName+" ("+ primaryServerName+"). If you are attempting to change the file system server that this client will communicate with, rename the file system server first and then modify this value to reflect the new name");
	
			return true;
		}

		/// <summary>
		/// Mirror of ValidateFSServer1 for box 2, except that a missing backup name returns early
		/// and skips the address checks.
		/// </summary>
		private bool ValidateFSServer2()
		{
			if (String.Compare(primaryServerName, device.Hostname, true) == 0 && fsServer2.Text == string.Empty && !this.Wizard.IsNavigableWizard)
			{
				if(sanDesc.Redundant || sanDesc.SANType == CommonLib.SANTypeEnum.IsolatedMetadataFailover.ToString())
				{
					report.AddLine(false, "You have to enter the name of your backup file system server.");
					return false;
				}
			}

			string primarySvrIP = this.GetHostIP(this.primaryServerName);
			string backupSvrIP = this.GetHostIP(this.backupServerName);
	
			if(backupSvrIP==string.Empty)
				report.AddLine(false, "Could not resolve the IP of the backup server name.");

			if (String.Compare(primarySvrIP, fsServer2.Text, true) != 0 && String.Compare(backupSvrIP, fsServer2.Text, true) != 0
				&& backupSvrIP != string.Empty)
				report.AddLine(false, "The file system server for this SAN is "+ backupServerName+" ("+ backupServerName+"). If you are attempting to change the file system server that this client will communicate with, rename the file system server first and then modify this value to reflect the new name.");		

			return true;
		}

		private bool CheckFSServerConfiguration()
		{
			// Run tests one at a time. This will ensure that if both tests fail, the user is still notified.
			ValidateFSServer1();

			// Box 2 is checked only where a second server exists.
			if (sanDesc.Redundant || sanDesc.SANType == CommonLib.SANTypeEnum.IsolatedMetadataFailover.ToString())
				ValidateFSServer2();

			return true;
		}

		private bool SaveRedundantName(string redundantSvrName)
		{
			// Non-redundant, non-failover SANs have no peer to record, so this reports success
			// without doing anything.
			if (!sanDesc.Redundant && sanDesc.SANType != CommonLib.SANTypeEnum.IsolatedMetadataFailover.ToString())
				return true;

			bool retVal = false;

			Type objType = typeof(IxmeZo.Utility.SANConfig.SANServerInterface.IFailoverMonitor);
			// A remote proxy for the failover monitor is obtained through .NET remoting at an HTTP
			// URL on this device's host and the application's configured port.
			string clientPathURL = string.Format("http://{0}:{1}/FailoverMonitor", device.Hostname, MainForm.sanConfigPort);

			try
			{
				IxmeZo.Utility.SANConfig.SANServerInterface.IFailoverMonitor failoverMonitor = Activator.GetObject(objType, clientPathURL) as IxmeZo.Utility.SANConfig.SANServerInterface.IFailoverMonitor;
				retVal = failoverMonitor.SetRedundantName(redundantSvrName);

				if (!retVal)
					MessageBox.Show("An error occurred while attempting to save the name of the other file system server. Please see the event log on "+device.Hostname+" for more information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			catch (Exception ex)
			{
				log.Write("error while saving name of redundant K2 server: "+ex.Message);
				MessageBox.Show("An error occurred while attempting to save the name of the other file system server. Please see the event log for more information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}

			return retVal;
		}

		private bool CopyConfiguration(int priorityOfSourceServer)
		{
			string sourceHostname = "";
			
			// Finds the first device whose server node carries the requested priority; its
			// Hostname attribute becomes the copy source.
			string xpath = string.Format("/SAN/Device[DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration/@FSServerPriority='{0}']", priorityOfSourceServer);

			try
			{
				System.Xml.XmlElement deviceElem = (System.Xml.XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
				if (deviceElem == null)
				{
					log.Write("Unable to locate "+xpath);
					MessageBox.Show("Cannot locate an appropriate file system server in the saved configuration to copy the default.cfg file. Make sure you have at least one configured file system server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); 
					return false;
				}

				sourceHostname = deviceElem.GetAttribute("Hostname");
				if (sourceHostname == null)
				{
					log.Write("Unable to locate attribute Hostname from "+xpath);
					MessageBox.Show("Cannot locate an appropriate file system server in the saved configuration to copy the default.cfg file. Make sure you have at least one configured file system server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); 
					return false;
				}
			}
			catch (Exception ex)
			{
				log.Write("CopyConfiguration() "+ex.Message);
				MessageBox.Show("Cannot locate an appropriate file system server in the saved configuration to copy the default.cfg file. Make sure you have at least one configured file system server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); 
				return false;
			}

			string cfgFileContent;

			try
			{
				// If the user declines, nothing is copied, yet the method still continues and
				// returns true.
				if (DialogResult.Yes == MessageBox.Show(String.Format("Confirm if you would like the default.cfg file copied from {0} to {1}. Proceed to copy ?",sourceHostname, device.Hostname), "", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
				{
					// The file's text is fetched from the source host through this device's server
					// configuration object and then written onto this device; the change is
					// recorded with trapper.
					if ((cfgFileContent = device.FSServerConfiguration.GetFSConfigurationFileFromServer(sourceHostname))==null)
					{
						MessageBox.Show("Could not locate default.cfg in the SNFS install directory on " + sourceHostname + ". Make sure that default.cfg exists in the SNFS config directory on that machine.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						log.Write("CopyConfiguration(): Could not locate default.cfg in the SNFS install directory on " + sourceHostname, Logger.EventSeverity.Error);
						return false;
					}

					if(!device.FSServerConfiguration.SetFSConfigurationFile(cfgFileContent))
					{
						MessageBox.Show("Unable to save default.cfg to the SNFS install directory. Make sure that SNFS is installed correctly.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						return false;
					}

					this.trapper.ReportChange("Copied default.cfg from "+sourceHostname);
				}
			}
			catch(Exception ex)
			{
				log.Write("FSServerPg:CopyConfiguration() " + ex.Message);
				MessageBox.Show(String.Format("Cannot copy default.cfg from {0}. Makes sure that SNFS is installed correctly on source and destination server", sourceHostname, device.Hostname), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); 
				return false;
			}

			// The RTIOS and WindowsSecurity attributes are also copied in the XML from source to
			// this device; any failure there is ignored.
			try
			{
				if(priorityOfSourceServer == 0) //copy from primary to backup.
					CopyFssSettings( sourceHostname, device.Hostname);
				else
					CopyFssSettings(sourceHostname, device.Hostname);
			}
			catch{}

			return true;
		}

		/// <summary>
		/// Both nodes are located by hostname; if either is missing nothing is copied.
		/// WindowsSecurity goes through bool.Parse, so only "True" or "False" (any case) is
		/// accepted, and anything else is only logged.
		/// </summary>
		private void CopyFssSettings(string fromServer, string toServer)
		{
			try
			{
				string xpath;
				xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration", fromServer);
				System.Xml.XmlElement fssElem = (System.Xml.XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);

				if (fssElem != null)
				{
					string rtios = fssElem.Attributes.GetNamedItem("RTIOS").Value;
					bool winSecu = bool.Parse(fssElem.Attributes.GetNamedItem("WindowsSecurity").Value);

					xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration", toServer);
					fssElem = (System.Xml.XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);

					if (fssElem != null)
					{
						fssElem.SetAttribute("RTIOS", rtios);
						fssElem.SetAttribute("WindowsSecurity", winSecu.ToString());
					}
				}
			}
			catch (Exception ex)
			{
				log.Write("Failed to copy the rtios and winSecurity settings from server "+fromServer+" to "+toServer+". "+ex.Message);
			}
		}

		private bool CreateFsmListFile()
		{
			bool ok = true;

			try
			{
				// An unknown priority fails with a log entry only, no message box.
				if (fsserverPriority == -1)
				{
					log.Write("CreateFsmListFile() : FSServerPriority is -1");
					return false;
				}

				// Sends the priority to the device, which writes its fsmlist file; a false result
				// or an exception shows a message and returns false.
				if(!device.FSServerConfiguration.SetFileSystemServerPriority(fsserverPriority))
				{
					MessageBox.Show(String.Format("Cannot create an fsmlist file on {0}. Check if SNFS is installed correctly on the server", device.Hostname), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					ok = false;
				}
				else
				{
					this.trapper.ReportChange("Created an fsmlist file with priority "+ fsserverPriority.ToString());
				}
			}
			catch(Exception ex)
			{
				log.Write("CreateFsmListFile()"+ex.Message, Logger.EventSeverity.Error);
				MessageBox.Show(String.Format("Cannot create an fsmlist file on {0}. Check network connectivity to the server and check if SNFS is installed correctly on the server", device.Hostname, fsserverPriority), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); 
				ok = false;
			}

			return ok;
		}

		private void CreateFileSystemServerConfigurationNode()
		{
			// Appends the node under this device's DeviceConfiguration at most once, with the
			// current priority, RTIOs and security values; nothing is written while the priority
			// is still -1.
			if(!xmlNodeCreated && fsserverPriority!= -1)
			{
				string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname);
				System.Xml.XmlElement deviceElem = (System.Xml.XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
				System.Xml.XmlElement newSvrElem = sanDesc.SANConfigXmlDoc.CreateElement("IsolatedMetadataFileSystemServerConfiguration");
				newSvrElem.SetAttribute("FSServerPriority", fsserverPriority.ToString());
				newSvrElem.SetAttribute("RTIOS", rtios.ToString());
				newSvrElem.SetAttribute("WindowsSecurity", winSecurity.ToString());
				deviceElem.AppendChild(newSvrElem);
				xmlNodeCreated = true;
			}
		}

		/// <summary>
		/// Finds the smallest non-negative priority not already used by walking the sorted list.
		/// Examples: [] gives 0; [0,1] gives 2; [0,2] steps to 1 and stops at 2, giving 1; [1]
		/// stops at once, giving 0 and setting copyFromBackup because a backup exists with no
		/// primary.
		/// </summary>
		private void IdentifyNextPriority()
		{
			int 	nextPriority=0;
			XmlNodeList svrElemList = null;
			string xpath = string.Format("/SAN/Device/DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration", new object[0]);
			try
			{
				svrElemList = sanDesc.SANConfigXmlDoc.SelectNodes(xpath);
				foreach(XmlNode svrElem in svrElemList)
				{
					int	svrPriority = int.Parse(svrElem.Attributes.GetNamedItem("FSServerPriority").Value);
					svrPriorities.Add(svrPriority); 
				}

				svrPriorities.Sort();
				foreach(int i in svrPriorities)
				{
					if(i>nextPriority)
					{
						if(i == 1)	//no primary
							copyFromBackup = true;
						break;
					}
					nextPriority++;
				}
				fsserverPriority = nextPriority;
			}
			catch(System.Xml.XPath.XPathException)
			{
				// If the query fails, the priority falls back to whatever count was reached, 0
				// when nothing was read.
				fsserverPriority = nextPriority;
			}
		}

		/// <summary>
		/// Fills the RTIOs box and security checkbox from this device's node; a missing node leaves
		/// them untouched, and a parse failure is only logged.
		/// </summary>
		private void ReadFileSystemSettingsFromXML()
		{
			XmlElement deviceElem = null;
			string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration", device.Hostname);

			try
			{
				deviceElem = (System.Xml.XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);

				if (deviceElem != null)
				{
					rtiosTbx.Text =  deviceElem.GetAttribute("RTIOS");
 					securityCbx.Checked = bool.Parse(deviceElem.GetAttribute("WindowsSecurity"));
				}
			}
			catch (Exception ex)
			{
				log.Write("Failed to get rtios and windows security from XML. "+ex.Message);
			}
		}

		private bool ReadFileSystemPriorityFromXML()
		{
			System.Xml.XmlElement deviceElem = null;
			string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration[@FSServerPriority]", device.Hostname);
			try
			{
				deviceElem = (System.Xml.XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
				if (deviceElem != null)
				{
					int svrPriority = int.Parse(deviceElem.GetAttribute("FSServerPriority"));
					this.fsserverPriority = svrPriority;
				}
				else
				{
					// No node for this device makes it the primary; the false return is not read
					// by either caller.
					this.fsserverPriority = 0;
					return false;
				}
			}
			catch (System.Xml.XPath.XPathException ex)
			{
				log.Write(ex.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns true whenever the remote call completes, even if priority stays -1; false only
		/// on an exception. The caller therefore checks both the result and the value.
		/// </summary>
		private bool GetFileSystemPriorityFromServer(out int priority)
		{
			priority = -1;

			try
			{
				device.FSServerConfiguration.GetFileSystemServerPriority(out priority);
				if (priority != -1) 
					return true;
			}
			catch (Exception ex)
			{
				log.Write("GetFileSystemPriorityFromServer: " + ex.Message);
				return false;
			}

			return true;
		}

		private void makeFSBtn_Click(object sender, System.EventArgs e)
		{
			// Confirmation is asked only when editing a single device; the wizard path proceeds
			// straight away.
			if (!this.Wizard.IsNavigableWizard)
				if (DialogResult.Yes != MessageBox.Show(this, "Are you sure to make a new file system?", "K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
					return;

			if (fileSystemMade)
				return;

			// A primary created after a backup can take the backup's configuration instead, so the
			// user is asked before making a new file system.
			if (fsserverPriority == 0 && copyFromBackup && MessageBox.Show("File system configuration can be copied from the active primary file system server so you do not have to make a new file system. Would you like to make a new file system anyway ?", "K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
				return;

			if (rtiosTbx.Text.Length <= 0) 
			{
				MessageBox.Show(this, "Please enter the number of RTIOs first.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			try
			{
				// Any text that Convert.ToInt32 rejects, such as "12a", shows an error and stops
				// here.
				rtios = Convert.ToInt32(rtiosTbx.Text);
			}
			catch
			{
				MessageBox.Show(this, "Invalid Rtios input. Please re-enter the number of RTIOs.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			try 
			{
				if(primaryServerName == null || primaryServerName.Length <= 0)
				{
					MessageBox.Show(this, "The primary File System Server name is not specified.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);				
					return;
				}

				// The worker needs a bridge server host; without one the make is not started.
				string bridgeSvrName = GetBridgeSvrName();
				if(bridgeSvrName == null)
				{
					MessageBox.Show(this, "Cannot find an existing iSCSI Bridge server which is necessary for configuring the File System Server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);				
					return;
				}

				winSecurity = securityCbx.Checked;

				// The worker receives the descriptor, primary name, bridge host, RTIO count and
				// security choice; handlers are attached before Start.
				ThreadMakeFileSystem makeFsThread = new ThreadMakeFileSystem(this.sanDesc, primaryServerName, bridgeSvrName, rtios, winSecurity);
				Subscribe(makeFsThread);
				Thread thrd = new Thread(new ThreadStart(makeFsThread.MakeFsProc));
				thrd.Start();
				progBarForm.SetText("Making new file system. Please wait ...");
				// ShowDialog blocks this handler until an event handler closes the form. If the
				// worker finishes first, the handler's BeginInvoke call is queued and runs once
				// the dialog's message loop starts.
				progBarForm.ShowDialog();
			}
			catch (Exception ex)
			{
				log.Write("Failed to make the file system on "+device.Hostname);
				MessageBox.Show(this, "Failed to make the file system. "+ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Select the First occurrence of an iSCSIBridgeServer in the XML
		/// </summary>
		/// <returns></returns>
		private string GetBridgeSvrName()
		{
			// Returns the Hostname of the first device of the matching DeviceType that has a
			// DeviceConfiguration child and a role of type iSCSIBridge or FTPServer; null when
			// none matches.
			XmlNodeList xmlDeviceNodes = this.sanDesc.SANConfigXmlDoc.SelectNodes("/SAN/Device");
			foreach (XmlNode xmlNode in xmlDeviceNodes)
			{
				if (xmlNode.Attributes.GetNamedItem("DeviceType").Value.Equals("K2Server"))
				{
					bool ipfound = false;
					foreach(XmlNode childNode in xmlNode.ChildNodes)
					{
						if (childNode.Name.Equals("DeviceConfiguration"))
						{
							ipfound = true;
							break;
						}
					}
					if (ipfound)
					{
						foreach (XmlNode childNodeOfDevice in xmlNode.ChildNodes)
						{
							if (childNodeOfDevice.Name.Equals("Roles"))
							{
								XmlNodeList roleList = childNodeOfDevice.ChildNodes;
								foreach (XmlNode role in roleList)
								{
									string roleType = role.Attributes.GetNamedItem("RoleType").Value;
									if (roleType.Equals("iSCSIBridge") || roleType.Equals("FTPServer"))
									{
										return xmlNode.Attributes.GetNamedItem("Hostname").Value;
									}
								}
							}
						}
					}
				}
			}

			return null;
		}

		private string GetFSClientConfig(bool server1)
		{
			// Return an empty string if no client configuration is found.
			string retstr = "";

			if (sanDesc != null)
			{
				// Reads Server1 or Server2 from this device's client configuration node; the
				// result stays empty when the descriptor or the node is missing.
				string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FileSystemClientConfiguration", device.Hostname);
				System.Xml.XmlElement fscNode = (System.Xml.XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
				if(fscNode!=null)
				{
					if (server1)
						retstr = fscNode.Attributes.GetNamedItem("Server1").Value;
					else
						retstr = fscNode.Attributes.GetNamedItem("Server2").Value;
				}
			}

			return retstr;
		}

		private bool GetFSServers()
		{
			bool ret = false;

			try
			{
				// The device fills the list by reference. Because IndexOf returns the first match,
				// a list such as [a, a] fills only box 1, and any entries after the second are
				// ignored.
				if(device.FSClientConfiguration.GetFSServers(ref fsSvrsFromDevice))
				{
					foreach (string serverName in fsSvrsFromDevice)
					{
						if (fsSvrsFromDevice.IndexOf(serverName) == 0)
							fsServer1.Text = serverName;
						if (fsSvrsFromDevice.IndexOf(serverName) == 1)
							fsServer2.Text = serverName;
					}
					ret = true;
				}
			}
			catch(Exception exc)
			{
				log.Write("GetFSServers() failed to get from device :"+exc.Message, Logger.EventSeverity.Warning);
			}

			// If the fsservers were not read from the device, fall back to the cached
			// server names. Those values will be overwritten when the user saves them.
			// Don't try this if in wizard mode.
			if(!ret && !this.Wizard.IsNavigableWizard)
			{
				this.fsServer1.Text = this.primaryServerName;
				if (sanDesc.Redundant)
					this.fsServer2.Text = this.backupServerName;
			}

			return ret;
		}

		private void DisablePage()
		{
			// Only the make-file-system inputs are locked; the server name boxes keep their state,
			// and in the wizard only Back remains available.
			this.makeFSBtn.Enabled = false;
			this.rtiosTbx.Enabled = false;
			this.securityCbx.Enabled = false;

			if (this.Wizard.IsNavigableWizard)
				this.Wizard.SetWizardButtons(WizardButton.Back);
		}

		private bool WriteFSServerFile()
		{
			bool ret = false;
			// The box text is the default, so an entry with no resolved address is written as
			// typed.
			string FSSvr1_IP = fsServer1.Text;
			string FSSvr2_IP = fsServer2.Text;

			try
			{
				// Each name is resolved through DNS and its first address is used; an empty box 2
				// is skipped and passed on as empty. Any resolution error fails the whole step
				// with one report line.
				IPAddress[] fsSvr1IPs = Dns.GetHostAddresses(fsServer1.Text);
				if (fsSvr1IPs.Length > 0)
					FSSvr1_IP = fsSvr1IPs[0].ToString();

				if (fsServer2.Text.Trim() != string.Empty)
				{
					IPAddress[] fsSvr2IPs = Dns.GetHostAddresses(fsServer2.Text);
					if (fsSvr2IPs.Length > 0)
						FSSvr2_IP = fsSvr2IPs[0].ToString();
				}
			}
			catch (Exception exc1) 
			{
				report.AddLine(false, "Could not resolve the IP of one or both of FSM host names. Please check the hosts file or DNS settings.");
				log.Write("WriteFSServerFile() "+exc1.Message);
				return false;
			}

			try
			{
				// On success, a line listing each name with the address written is added to the
				// report.
				if (this.device.FSClientConfiguration.WriteFSNameserversFile(FSSvr1_IP, FSSvr2_IP))
				{
					string s=String.Format("Created fsnameservers file with the server(s) {0} ({1}), {2} ({3})", 
						fsServer1.Text, FSSvr1_IP, fsServer2.Text, FSSvr2_IP);

					report.AddLine(true, s);

					ret = true;
				}
				else
				{
					report.AddLine(false, "Could not write to the fsnameservers file. Make sure that SNFS is installed correctly. Also check for network connectivity to the server.");
				}
			}
			catch (Exception exc2) 
			{
				report.AddLine(false, "Could not write to the fsnameservers file. Check for network connectivity to the server");
				log.Write("WriteFSServerFile() "+exc2.Message);
				return false;
			}

			return ret;
		}
	}
}
