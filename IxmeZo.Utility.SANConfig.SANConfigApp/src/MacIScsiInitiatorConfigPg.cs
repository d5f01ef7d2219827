/*
 * Manages a wizard page that subscribes a Mac iSCSI client to bandwidth on bridge-server iSCSI
 * ports listed in the SAN configuration XML. On activation it takes the SAN descriptor and device
 * from the wizard, fills the target list view, and builds a pool of ports (plus the toe1Assigned
 * combo box) from bridge ports whose subnet matches one of the client's network adapters. The
 * Modify button gathers bandwidth figures from a calculator dialog and then either picks the least
 * subscribed port and registers it on the device, or changes the existing subscription. The pools,
 * the currentSubscription label and the list view are kept in step in memory. They are written
 * back into the XML only when the page is left with a port selected.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using System.Xml;

using IxmeZo.Utility.SANConfig.SANConfigApp;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// iSCSI Initiator Configuration wizard page
	/// </summary>
	public class MacIScsiInitiatorConfigPg : WizardPage
	{	
		/// <summary>
		/// SAN descriptor re-read from the wizard on each activation; every query and write on this
		/// page goes through its SANConfigXmlDoc, and OnKillActive hands it back to the wizard.
		/// </summary>
		private SANDescriptor	sanDesc;
		/// <summary>
		/// Client being configured; OnSetActive refuses activation when the wizard's device config
		/// is not a MacClient, and its Hostname keys every per-device XPath on this page.
		/// </summary>
		private MacClient		device;
		/// <summary>
		/// Primary-group ports (IsPrimary True) that share a subnet with a client adapter, held as
		/// ToeInfoStruct entries in XML order; the locate and assign methods pass indexes into this
		/// list.
		/// </summary>
		ArrayList				toePool1 = new ArrayList();
		/// <summary>
		/// Backup-group ports (IsPrimary False) that share a subnet with a client adapter;
		/// PopulateToeList fills it whenever primaryToes is false, including when the backup radio
		/// lists these ports in toe1Assigned.
		/// </summary>
		ArrayList				toePool2 = new ArrayList();
		/// <summary>
		/// IP text of the port last registered through toe1Assigned; the selection handler compares
		/// against it to ignore re-selecting the current port, and hands it to
		/// DeleteCurrentToeSubscription to release the old share.
		/// </summary>
		string					assignedToe = "";
		/// <summary>
		/// IP text of the port last registered through toe2Assigned, used the same way by the
		/// secondary selection handler.
		/// </summary>
		string					assignedToe2 = "";
		/// <summary>
		/// Copy of the subscription label text taken at the end of OnSetActive.
		/// </summary>
		string					savedSubscription = "";
		/// <summary>
		/// Set once CreateInitiatorNode has appended the initiator element, so repeated Back or
		/// Next clicks on this page instance do not append a second one.
		/// </summary>
		bool					xmlNodeCreated;
		/// <summary>
		/// Set whenever a pool subscription changes in memory; OnWizardCancel checks it before
		/// asking the SAN descriptor to recalculate this device's subscribed bandwidth.
		/// </summary>
		bool					bandwidthUpdated;
		/// <summary>
		/// Calculator parameters XML, loaded from a saved GenericiSCSIClientBandwidthInput element
		/// or from the dialog's result; SaveInitiatorConfig imports its root into the device node.
		/// </summary>
		XmlDocument				bandwidthInput = new XmlDocument();
		/// <summary>
		/// Combo index of the last accepted toe1Assigned selection, -1 when none; restored when the
		/// user declines a port or an assignment fails.
		/// </summary>
		int						lastToe1Index = -1;
		/// <summary>
		/// Same as lastToe1Index, for toe2Assigned.
		/// </summary>
		int						lastToe2Index = -1;
		/// <summary>
		/// Bandwidth total kept when the user declines the suggested port in order to pick one by
		/// hand; zero means none entered, which the selection handlers reject unless a saved
		/// subscription exists.
		/// </summary>
		int						bwRequested;
		/// <summary>
		/// Validation report reused across Next clicks; OnWizardNext clears it before each
		/// validation.
		/// </summary>
		ValidationReportFrm		report = new ValidationReportFrm();

		/// <summary>
		/// Non-modal subnet view dialog; at most one is open at a time, OnKillActive closes it and
		/// dlg_Closed disposes and clears it.
		/// </summary>
		ClientSubnetDlg			dlg;
		/// <summary>
		/// True while no subnet dialog is open; subnetViewBtn_Click checks it together with dlg
		/// being null.
		/// </summary>
		bool					subnetDlgClosed = true;

		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ListView targetlistView;
		private System.Windows.Forms.Label currentSubscription;
		private System.Windows.Forms.ComboBox toe1Assigned;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.Button modifyBtn;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label primaryBackupTxt;
		private System.Windows.Forms.RadioButton primaryGrpBtn;
		private System.Windows.Forms.RadioButton backupGrpBtn;
		private System.Windows.Forms.ComboBox toe2Assigned;
		private System.Windows.Forms.Button subnetViewBtn;
		/// Required designer variable.
		private System.ComponentModel.Container components = null;

		public MacIScsiInitiatorConfigPg()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only the designer components are released when disposing; base.Dispose runs in both
			// cases.
			if( disposing )
			{
				if(components != null)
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
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.targetlistView = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.label1 = new System.Windows.Forms.Label();
			this.currentSubscription = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.toe1Assigned = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.modifyBtn = new System.Windows.Forms.Button();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.subnetViewBtn = new System.Windows.Forms.Button();
			this.toe2Assigned = new System.Windows.Forms.ComboBox();
			this.backupGrpBtn = new System.Windows.Forms.RadioButton();
			this.primaryGrpBtn = new System.Windows.Forms.RadioButton();
			this.primaryBackupTxt = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.targetlistView);
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(540, 128);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Available iSCSI targets";
			// 
			// targetlistView
			// 
			this.targetlistView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.targetlistView.BackColor = System.Drawing.SystemColors.Control;
			this.targetlistView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							  this.columnHeader1,
																							  this.columnHeader2,
																							  this.columnHeader3,
																							  this.columnHeader4});
			this.targetlistView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.targetlistView.Location = new System.Drawing.Point(8, 24);
			this.targetlistView.Name = "targetlistView";
			this.targetlistView.Size = new System.Drawing.Size(524, 88);
			this.targetlistView.TabIndex = 0;
			this.targetlistView.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Bridge Server";
			this.columnHeader1.Width = 139;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "iSCSI Target IP Address";
			this.columnHeader2.Width = 144;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Bandwidth Subscribed";
			this.columnHeader3.Width = 125;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Bandwidth Available";
			this.columnHeader4.Width = 110;
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label1.Location = new System.Drawing.Point(80, 72);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(224, 16);
			this.label1.TabIndex = 1;
			this.label1.Text = "Current bandwidth subscription (MB\\Sec) :";
			// 
			// currentSubscription
			// 
			this.currentSubscription.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.currentSubscription.Location = new System.Drawing.Point(312, 72);
			this.currentSubscription.Name = "currentSubscription";
			this.currentSubscription.Size = new System.Drawing.Size(112, 16);
			this.currentSubscription.TabIndex = 2;
			this.currentSubscription.Text = "<Unknown>";
			// 
			// label3
			// 
			this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left));
			this.label3.Location = new System.Drawing.Point(8, 104);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(96, 16);
			this.label3.TabIndex = 3;
			this.label3.Text = "Assigned target :";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// toe1Assigned
			// 
			this.toe1Assigned.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.toe1Assigned.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.toe1Assigned.Enabled = false;
			this.toe1Assigned.Location = new System.Drawing.Point(104, 104);
			this.toe1Assigned.Name = "toe1Assigned";
			this.toe1Assigned.Size = new System.Drawing.Size(112, 21);
			this.toe1Assigned.TabIndex = 4;
			this.toe1Assigned.SelectedIndexChanged += new System.EventHandler(this.toe1Assigned_SelectedIndexChanged);
			// 
			// label4
			// 
			this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left));
			this.label4.Location = new System.Drawing.Point(216, 104);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(96, 16);
			this.label4.TabIndex = 5;
			this.label4.Text = "Secondary target :";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// modifyBtn
			// 
			this.modifyBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.modifyBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.modifyBtn.Location = new System.Drawing.Point(440, 68);
			this.modifyBtn.Name = "modifyBtn";
			this.modifyBtn.Size = new System.Drawing.Size(88, 24);
			this.modifyBtn.TabIndex = 7;
			this.modifyBtn.Text = "&Modify...";
			this.modifyBtn.Click += new System.EventHandler(this.modifyBtn_Click);
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox2.Controls.Add(this.subnetViewBtn);
			this.groupBox2.Controls.Add(this.toe2Assigned);
			this.groupBox2.Controls.Add(this.backupGrpBtn);
			this.groupBox2.Controls.Add(this.primaryGrpBtn);
			this.groupBox2.Controls.Add(this.primaryBackupTxt);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.label1);
			this.groupBox2.Controls.Add(this.label3);
			this.groupBox2.Controls.Add(this.label4);
			this.groupBox2.Controls.Add(this.currentSubscription);
			this.groupBox2.Controls.Add(this.toe1Assigned);
			this.groupBox2.Controls.Add(this.modifyBtn);
			this.groupBox2.Location = new System.Drawing.Point(8, 152);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(540, 176);
			this.groupBox2.TabIndex = 9;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Bandwidth subscription and target assignment";
			// 
			// subnetViewBtn
			// 
			this.subnetViewBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.subnetViewBtn.Location = new System.Drawing.Point(440, 104);
			this.subnetViewBtn.Name = "subnetViewBtn";
			this.subnetViewBtn.Size = new System.Drawing.Size(88, 23);
			this.subnetViewBtn.TabIndex = 14;
			this.subnetViewBtn.Text = "View Subnets...";
			this.subnetViewBtn.Click += new System.EventHandler(this.subnetViewBtn_Click);
			// 
			// toe2Assigned
			// 
			this.toe2Assigned.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.toe2Assigned.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.toe2Assigned.Enabled = false;
			this.toe2Assigned.Location = new System.Drawing.Point(312, 104);
			this.toe2Assigned.Name = "toe2Assigned";
			this.toe2Assigned.Size = new System.Drawing.Size(112, 21);
			this.toe2Assigned.TabIndex = 13;
			this.toe2Assigned.SelectedIndexChanged += new System.EventHandler(this.toe2Assigned_SelectedIndexChanged);
			// 
			// backupGrpBtn
			// 
			this.backupGrpBtn.Location = new System.Drawing.Point(352, 144);
			this.backupGrpBtn.Name = "backupGrpBtn";
			this.backupGrpBtn.Size = new System.Drawing.Size(64, 24);
			this.backupGrpBtn.TabIndex = 12;
			this.backupGrpBtn.Text = "Backup";
			this.backupGrpBtn.CheckedChanged += new System.EventHandler(this.backupGrpBtn_CheckedChanged);
			// 
			// primaryGrpBtn
			// 
			this.primaryGrpBtn.Checked = true;
			this.primaryGrpBtn.Location = new System.Drawing.Point(272, 144);
			this.primaryGrpBtn.Name = "primaryGrpBtn";
			this.primaryGrpBtn.Size = new System.Drawing.Size(72, 24);
			this.primaryGrpBtn.TabIndex = 11;
			this.primaryGrpBtn.TabStop = true;
			this.primaryGrpBtn.Text = "Primary";
			this.primaryGrpBtn.CheckedChanged += new System.EventHandler(this.primaryGrpBtn_CheckedChanged);
			// 
			// primaryBackupTxt
			// 
			this.primaryBackupTxt.Location = new System.Drawing.Point(8, 144);
			this.primaryBackupTxt.Name = "primaryBackupTxt";
			this.primaryBackupTxt.Size = new System.Drawing.Size(256, 23);
			this.primaryBackupTxt.TabIndex = 10;
			this.primaryBackupTxt.Text = "Assign this client to this group of iSCSI targets :";
			this.primaryBackupTxt.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label2.Location = new System.Drawing.Point(16, 32);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(512, 32);
			this.label2.TabIndex = 9;
			this.label2.Text = "Enter this client\'s bandwidth requirements by clicking the Modify button. Based on" +
				" the bandwidth input, an appropriate target will be assigned to this client.";
			// 
			// iScsiInitiatorConfigPg
			// 
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Name = "iScsiInitiatorConfigPg";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Returns false when the base refuses or the device is not a MacClient. Otherwise it
		/// rebuilds the list view and port list from the XML, restores any saved port,
		/// subscription, calculator input and group choice, locks the group radios where needed,
		/// and returns true.
		/// </summary>
		protected internal override bool OnSetActive()
		{
			if( !base.OnSetActive() )
				return false;

			// Fetched anew on every activation; the list view and pools below are rebuilt from
			// this descriptor.
			sanDesc = Wizard.GetSANConfig();
			if( (device = Wizard.GetDeviceConfig() as MacClient) == null ) 
				return false;	// This should never happen

			// Only a navigable wizard gets Back and Next buttons and a title naming the host.
			if( Wizard.IsNavigableWizard )
			{
				Wizard.SetWizardButtons( WizardButton.Back | WizardButton.Next );
				Wizard.Text = "iSCSI Initiator Configuration - " + device.Hostname;
			}

			// Cleared first because PopulateListView only appends rows; primary ports are listed,
			// and backup ports are added too for redundant or K2System SANs.
			targetlistView.Items.Clear();
			PopulateListView(true);
			if(sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2System.ToString())
				PopulateListView(false);

			// Fills toe1Assigned and the matching pool for the saved group. This must run before
			// the saved IP is looked up in the combo box below, since FindStringExact searches its
			// items.
			PopulateAllTOELists();
			// See if we have previously saved config		
			string xPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration[@BandwidthSubscription]", device.Hostname);
			// Matches only an initiator element that already has a BandwidthSubscription
			// attribute, which SaveInitiatorConfig writes; an element freshly made by
			// CreateInitiatorNode lacks it and counts as no saved config.
			XmlElement iScsiCfgNode = sanDesc.SANConfigXmlDoc.SelectSingleNode( xPath ) as XmlElement;
			if(iScsiCfgNode != null)
			{
				// Later int.Parse calls on currentSubscription.Text rely on this attribute holding
				// an integer.
				currentSubscription.Text = iScsiCfgNode.GetAttribute("BandwidthSubscription");
				XmlElement toeNode = iScsiCfgNode.SelectSingleNode("Toe1") as XmlElement;

				if(toeNode != null) 
				{
					// FindStringExact gives -1 when the saved port is no longer among the
					// subnet-matched ports, and then nothing is selected.
					int selectedItem = toe1Assigned.FindStringExact( toeNode.GetAttribute("IPAddress"));
					if(selectedItem != -1)
					{
						// assignedToe and lastToe1Index are recorded before SelectedIndex is set,
						// so the SelectedIndexChanged handler raised by the next line sees the
						// port as already current and makes no assignment.
						assignedToe = toeNode.GetAttribute("IPAddress");
						lastToe1Index = selectedItem;
						toe1Assigned.SelectedIndex = selectedItem;
						// Manual re-selection of the port is enabled only for Generic SAN types.
						if(sanDesc.SANType == SANTypeEnum.Generic.ToString())
						 toe1Assigned.Enabled = true;
					}
					else
						toe1Assigned.SelectedIndex = -1;
				}
				// The secondary combo is disabled and left with nothing selected on activation.
				toe2Assigned.Enabled  = false;
				toe2Assigned.SelectedIndex = -1;


				// Get old bandwidth input XML if we have one saved for this iSCSI client
				string findPath = "";
				// A saved calculator input lets the Modify dialog open pre-filled with the
				// client's earlier figures.
				findPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration/GenericiSCSIClientBandwidthInput", device.Hostname);
				XmlElement oldBandwidthInput = sanDesc.SANConfigXmlDoc.SelectSingleNode(findPath) as XmlElement;
				if(oldBandwidthInput != null)
				{
					// LoadXml replaces whatever bandwidthInput held before.
					bandwidthInput.LoadXml(oldBandwidthInput.OuterXml);
				}
			}
			else
			{
				// No saved subscription: start from "0", which the selection handlers treat as no
				// bandwidth known yet.
				currentSubscription.Text = "0";
				toe1Assigned.SelectedIndex = -1;
				toe2Assigned.SelectedIndex = -1;
			}

			// Restores the group choice; bool.Parse accepts True or False in any case and throws
			// on other text. Setting Checked can raise the radio CheckedChanged handlers, which
			// rebuild toe1Assigned in a navigable wizard.
			if(iScsiCfgNode != null && iScsiCfgNode.GetAttribute("PrimaryPool") != string.Empty)
			{
				bool primary = bool.Parse(iScsiCfgNode.GetAttribute("PrimaryPool"));
				if(primary)
					primaryGrpBtn.Checked = true;
				else
					backupGrpBtn.Checked = true;
			}

			// Can't change primary\backup group if we've already assigned a TOE
			if(!Wizard.IsNavigableWizard || toe1Assigned.SelectedIndex != -1)
			{
				// The group is locked once a port is selected, or when the wizard is not
				// navigable.
				primaryGrpBtn.Enabled = false;
				backupGrpBtn.Enabled = false;
			}

			// Without redundancy and outside a K2System only the primary group is offered, so it
			// is forced on and both radios are locked.
			if(!sanDesc.Redundant && sanDesc.SANType != SANTypeEnum.K2System.ToString())
			{
				primaryGrpBtn.Checked = true;
				primaryGrpBtn.Enabled = false;
				backupGrpBtn.Enabled = false;
			}
			// Taken after all the restores above, so it reflects the value shown on entry.
			savedSubscription = currentSubscription.Text;
			return true;
		}

		/// <summary>
		/// Greys out the list, Modify button and both combos, and leaves only Back in a navigable
		/// wizard.
		/// </summary>
		private void DisablePage()
		{
			targetlistView.Enabled = false;
			modifyBtn.Enabled = false;
			toe1Assigned.Enabled = false;
			toe2Assigned.Enabled =false;
			if( Wizard.IsNavigableWizard )
				Wizard.SetWizardButtons( WizardButton.Back );
		}

		/// <summary>
		/// Closes any open subnet dialog first. If a port is selected, it writes the pool
		/// subscriptions and the initiator settings into the XML, then returns the descriptor and
		/// device to the wizard; it returns true in every case.
		/// </summary>
		protected internal override bool OnKillActive()
		{
			if( dlg != null )
				dlg.Close();

			if(sanDesc != null && device != null)
			{
				// SaveInitiatorConfig reads toe1Assigned.SelectedItem, so both writes are skipped
				// when nothing is selected.
				if(toe1Assigned.SelectedIndex != -1)
				{
					SaveTOESubscription();
					SaveInitiatorConfig();
				}
				Wizard.SetSANConfig( sanDesc );
				Wizard.SetDeviceConfig( device );
			}
			return true;
		}

		/// <summary>
		/// When the user clicks on the back button, we create the initiator node
		/// </summary>
		protected internal override string OnWizardBack()
		{
			// Repeated calls append nothing further, because CreateInitiatorNode checks
			// xmlNodeCreated.
			CreateInitiatorNode();				

			return "";
		}

		/// <summary>
		/// Validates the selection; on success it creates the initiator element and returns an
		/// empty string, otherwise it shows the report modally and returns null.
		/// </summary>
		protected internal override string OnWizardNext()		
		{
			report.ClearAll();
			// The outcome is read back from report.AllSuccess rather than from this call's return
			// value.
			ValidateConfiguration();

			if(report.AllSuccess)
			{
				CreateInitiatorNode();				
				return "";
			}
			else
			{
				report.ShowDialog();
				return null;
			}
		}

		/// <summary>
		/// Passes only when toe1Assigned has a selection, and adds exactly one success or failure
		/// line to report either way.
		/// </summary>
		private bool ValidateConfiguration()
		{
			// Must select one or both TOE
			if((toe1Assigned.SelectedIndex == -1))
			{
				report.AddLine(false, "You must enter this client's bandwidth requirements so that it can be assigned to an iSCSI portal on the bridge server." +
					"Click on the Modify button to enter this client's bandwidth requirements. Also ensure that you have assigned one or both " + 
					"iSCSI ports for this client to use.");

				return false;
			}
			else
				report.AddLine(true, "Client bandwidth has been correctly assigned.");

			return true;
		}

		/// <summary>
		/// Appends one row per iSCSIHBA under bridge configurations whose IsPrimary text equals the
		/// bool string for bPrimary, showing the server name, port IP, subscribed and available
		/// bandwidth. Unlike the pools, these rows are not filtered by the client's subnets.
		/// </summary>
		void PopulateListView(bool bPrimary)
		{
			//populate the available TOEs
			XmlNodeList bridgeTOENodes = null;
			string findString = "";
			try
			{
				if(bPrimary)
					findString = string.Format("/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration[@IsPrimary='{0}']/iSCSIHBA",bool.TrueString);
				else
					findString = string.Format("/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration[@IsPrimary='{0}']/iSCSIHBA",bool.FalseString);

				bridgeTOENodes = sanDesc.SANConfigXmlDoc.SelectNodes(findString);
				
				if(bridgeTOENodes != null && bridgeTOENodes.Count > 0)
				{
					foreach(XmlElement toeNode in bridgeTOENodes)
					{
						// Capacity stays at 100 when the bridge server cannot be queried; the
						// empty catch keeps that value and still lists the row.
						int toeBw = 100;
						BridgeConfiguration bridgeConfig = null;
						string servername;

						// Three parents up from iSCSIHBA is the Device element: HBA, then
						// iSCSIBridgeConfiguration, then DeviceConfiguration, then Device, whose
						// Hostname names the server.
						XmlElement bridgeConfigNode = (XmlElement) toeNode.ParentNode.ParentNode.ParentNode;
						servername = bridgeConfigNode.GetAttribute("Hostname");
						
						ListViewItem lvItem = new ListViewItem();
						lvItem.Text = servername;

						try
						{
							bridgeConfig = new BridgeConfiguration(servername);
							bridgeConfig.GetToeBandwidth(out toeBw);
						}
						catch(Exception)
						{
						}

						lvItem.SubItems.Add(toeNode.GetAttribute("IPAddress"));					
						// int.Parse throws if BandwidthSubscribed is missing or not numeric; the
						// outer catch then logs the message and no further rows are added for this
						// call.
						int sub = int.Parse(toeNode.GetAttribute("BandwidthSubscribed"));
						lvItem.SubItems.Add( sub.ToString() );
						// Available is clamped at zero here, so capacity 100 with 120 subscribed
						// shows 0 rather than -20.
						int avail = toeBw - sub;	
						if(avail < 0)
							avail = 0;
						lvItem.SubItems.Add( avail.ToString() );
												
						targetlistView.Items.Add( lvItem ) ;

					}
				}
			}
			catch(Exception ex)
			{
				log.Write("PopulateListView() " + ex.Message);
			}
		}

		/// <summary>
		/// Opens the bandwidth calculator pre-filled with the last input. On OK it stores the new
		/// input, then makes a first assignment when no port is selected, or otherwise changes the
		/// current subscription to the new total.
		/// </summary>
		private void modifyBtn_Click(object sender, System.EventArgs e)
		{
			// Call the modify method
			if(!primaryGrpBtn.Checked && !backupGrpBtn.Checked)
			{
				MessageBox.Show("Please select whether this iSCSI client needs to be assigned to the primary or backup group of bridges.",
					"Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			iSCSIClientBandwidthCalcFrm iScsiBwDlg = new iSCSIClientBandwidthCalcFrm();
			// An empty string is passed when no earlier input is held.
			if(bandwidthInput.DocumentElement != null)
				iScsiBwDlg.BandwidthParameters = bandwidthInput.DocumentElement.OuterXml;
			else
				iScsiBwDlg.BandwidthParameters = string.Empty;;
			DialogResult res = iScsiBwDlg.ShowDialog();
			if(res == DialogResult.OK)
			{
				// Next is disabled while the assignment prompts and device calls run, and
				// re-enabled afterwards whether or not a port was assigned.
				Wizard.SetWizardButtonStatus(WizardButton.Next, false);
				bandwidthInput.LoadXml(iScsiBwDlg.BandwidthParameters);
				
				if(toe1Assigned.SelectedIndex == -1)
					AssignLeastSubscribedTOEForGenericClient(iScsiBwDlg.TotalBandwidth);
				else
					ModifyBandwidthSubscriptionForGenericClient(iScsiBwDlg.TotalBandwidth);
				Wizard.SetWizardButtonStatus(WizardButton.Next, true);
			}

		}
			
		/// <summary>
		/// Runs the same calculator dialog as modifyBtn_Click but only returns its results; on
		/// cancel the outputs stay string.Empty and 0.
		/// </summary>
		private void GetBandwidthInput(out string bwParams, out int totalBw)
		{
			bwParams = string.Empty;
			totalBw = 0;

			iSCSIClientBandwidthCalcFrm iScsiBwDlg = new iSCSIClientBandwidthCalcFrm();
			if(bandwidthInput.DocumentElement != null)
				iScsiBwDlg.BandwidthParameters = bandwidthInput.DocumentElement.OuterXml;
			else
				iScsiBwDlg.BandwidthParameters = string.Empty;;
			DialogResult res = iScsiBwDlg.ShowDialog();
			if(res == DialogResult.OK)
			{		
				bwParams = iScsiBwDlg.BandwidthParameters;
				totalBw = iScsiBwDlg.TotalBandwidth;
			}
		}

		/// <summary>
		/// Registers ipAddress on port 3260 as a target portal in the device's initiator
		/// configuration, flagged primary or backup, behind a wait dialog. Returns true only when
		/// that call reports success. A false result or any exception shows a connectivity hint and
		/// returns false, and the wait dialog is closed on each of these paths.
		/// </summary>
		private bool AssignTOE(string ipAddress, bool isPrimary)
		{
			bool bSuccess=false;
			WaitDlg waitDlg = null;
			try
			{
				waitDlg = new WaitDlg();
				waitDlg.WaitText = "Assigning target.";
				waitDlg.StartPosition = FormStartPosition.CenterScreen;
				// Update forces the wait dialog to paint before the blocking device call below.
				waitDlg.Show();
				waitDlg.Update();
				// 3260 is the well-known iSCSI TCP port.
				if((! device.InitiatorConfiguration.AddIScsiTargetPortal(ipAddress,3260, isPrimary)))
				{
					waitDlg.Close();
					MessageBox.Show("Failed to assign " + ipAddress + " as an iSCSI target port for this client. See the event log on the device for more information. Try pinging " + ipAddress + " from the client to see if this client can establish network connectivity with the iSCSI portal on the bridge. Check the network configuration for correct control and media port IP setup. Note that in a redundant K2 System, the media connections to the primary and backup iSCSI portals have to be on separate subnets",
						"Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				else
				{
					waitDlg.Close();
					MessageBox.Show("Added " + ipAddress + " as an iSCSI target portal for " + device.Hostname + "."); 
					// Successful registrations are also passed to trapper.ReportChange.
					trapper.ReportChange("Added " + ipAddress + " as an iSCSI target portal for " + device.Hostname);
					bSuccess = true;
				}
			}
			catch(SanConfigException sanEx)
			{
				MessageBox.Show("Failed to assign " + ipAddress + " as an iSCSI target port for this client. See the event log for more information. Try pinging " + ipAddress + " from the client to see if this client can establish network connectivity with the iSCSI portal on the bridge. Check the network configuration for correct control and media port IP setup",
					"Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write("SANConfigException - AssignTOE: " + sanEx.Message);
                if (waitDlg!= null)
                    waitDlg.Close();
			}
			catch(Exception ex)
			{
				MessageBox.Show("Failed to assign " + ipAddress + " as an iSCSI target port for this client. See the event log for more information. Try pinging " + ipAddress + " from the client to see if this client can establish network connectivity with the iSCSI portal on the bridge. Check the network configuration for correct control and media port IP setup",
					"Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write("Exception - AssignTOE: " + ex.Message);
                if (waitDlg!= null)
                    waitDlg.Close();
			}
			return bSuccess;
		}

				
		#region Pool1 selected
		/// <summary>
		/// Replaces this client's share on the selected primary port with changedBandwidth, then
		/// applies the same change to every toePool2 entry with the same logicalId. Example: the
		/// port has 60 subscribed including this client's 20, and the new need is 30, so 60 - 20 +
		/// 30 = 70, which is accepted when capacity is at least 70.
		/// </summary>
		private void ModifyBandwidthSubscriptionForMXClient(int changedBandwidth)
		{
			for(int index = 0; index < toePool1.Count; index++)
			{
				ToeInfoStruct toeInfo = (ToeInfoStruct) toePool1[index];

				if(toeInfo.ipAddress == toe1Assigned.SelectedItem.ToString())
				{
					// The capacity check comes before any change, so a refusal leaves the pools,
					// list view and label untouched.
					if(toeInfo.subscribedBw - int.Parse(currentSubscription.Text) + changedBandwidth > toeInfo.subscribableBw)
					{
						MessageBox.Show("The modified bandwidth requested by this client would oversubscribe its currently assigned iSCSI target port. " +
							"Readjust your bandwidth needs.", "Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return;
					}
					else
					{
						toeInfo.subscribedBw = toeInfo.subscribedBw - int.Parse(currentSubscription.Text) + changedBandwidth;
						toePool1[index] = toeInfo;

						// logicalId links a primary port to its counterpart entries in toePool2.
						int serverId = toeInfo.logicalId;

						trapper.ReportChange("Bandwidth requirement for " + device.Hostname + " changed from " + 
							currentSubscription.Text + " to " + toeInfo.subscribedBw + " on iSCSI port " + toeInfo.ipAddress);

						SetListViewSubscription(toeInfo.ipAddress, toeInfo.subscribedBw);

						// Now change the corresponding TOE in the other pool
						for(int x=0; x < toePool2.Count; x++)
						{
							ToeInfoStruct toeInfo2 = (ToeInfoStruct)toePool2[x];
							if(toeInfo2.logicalId == serverId)
							{
								// currentSubscription still holds the old share at this point; it
								// is replaced only after both pools have been adjusted.
								toeInfo2.subscribedBw = toeInfo2.subscribedBw - int.Parse(currentSubscription.Text) + changedBandwidth; 
								toePool2[x] = toeInfo2;
								trapper.ReportChange("Bandwidth requirement for " + device.Hostname + " changed from " + 
									currentSubscription.Text + " to " + toeInfo2.subscribedBw + " on iSCSI port " + toeInfo2.ipAddress);
								SetListViewSubscription(toeInfo2.ipAddress, toeInfo2.subscribedBw);
							}
						}
						bandwidthUpdated = true;
						currentSubscription.Text = changedBandwidth.ToString();
						return;
					}
				}
			}
		}

		/// <summary>
		/// Handles a manual port choice. It takes the bandwidth to place from the saved
		/// subscription if nonzero, otherwise from bwRequested, asks for confirmation and checks
		/// the chosen port's capacity. It then registers the port through the primary or backup
		/// path and releases the old port's share. On a decline or a failure it restores
		/// lastToe1Index; that raises this handler again, and the re-entry finds the index
		/// unchanged and makes no assignment.
		/// </summary>
		private void toe1Assigned_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// A cleared selection only prompts for bandwidth when none is known; nothing is
			// released.
			if(toe1Assigned.SelectedIndex == -1)
			{
				if(bwRequested == 0)
				{
					MessageBox.Show("Please enter the bandwidth that the client expects to use", "Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			}				
			else
			{
				// A port can be assigned only once bandwidth is known, either from the calculator
				// (bwRequested) or from a saved nonzero subscription.
				if(bwRequested == 0 && int.Parse(currentSubscription.Text) == 0)
				{
					MessageBox.Show("Please enter the bandwidth that the client expects to use", "Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				else
				{
				// Handle case where bw is known and we have a saved subscription
				int indexFromPool =0;
				int totalBandwidthRequested =0;
				// Example: a saved subscription of 40 takes priority and bwRequested 25 is
				// ignored; with a saved 0, 25 is used.
				if(int.Parse(currentSubscription.Text) != 0)
				{
					totalBandwidthRequested = int.Parse(currentSubscription.Text);
				}
				else
					totalBandwidthRequested = bwRequested;				
				// Both tests must differ, so re-selecting the current port, or the re-entry caused
				// by restoring lastToe1Index, does nothing.
				if( toe1Assigned.SelectedItem.ToString() != assignedToe && (lastToe1Index != toe1Assigned.SelectedIndex))
				{
				
					if(MessageBox.Show("Confirm if you would you like to assign " + toe1Assigned.SelectedItem.ToString() + " ?","K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						
							// The chosen IP is looked up in toePool1 and then in toePool2, because
							// toe1Assigned lists whichever group is selected. A later match
							// overwrites indexFromPool, and it stays 0 if neither pool holds the
							// IP.
							for(int x=0; x < toePool1.Count; x++)
							{
								ToeInfoStruct toeInf = (ToeInfoStruct)toePool1[x];
								if(toeInf.ipAddress ==  toe1Assigned.SelectedItem.ToString())
								{
									// Example: 70 subscribed + 40 requested = 110, which exceeds a
									// capacity of 100, so the choice is refused and the previous
									// index restored.
									if(toeInf.subscribedBw + totalBandwidthRequested > toeInf.subscribableBw)
									{
										MessageBox.Show("The assigned TOE cannot accommodate the bandwidth requested by this client. Failed to reassign TOE.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
										// Restore the last one
										toe1Assigned.SelectedText = assignedToe;
										toe1Assigned.SelectedIndex = lastToe1Index;
										return;
									}
									else
									{
										indexFromPool = x;
										break;
									}
								}
							}

							for(int x=0; x < toePool2.Count; x++)
							{
								ToeInfoStruct toeInf = (ToeInfoStruct)toePool2[x];
								if(toeInf.ipAddress ==  toe1Assigned.SelectedItem.ToString())
								{
									if(toeInf.subscribedBw + totalBandwidthRequested > toeInf.subscribableBw)
									{
										MessageBox.Show("The assigned TOE cannot accommodate the bandwidth requested by this client. Failed to reassign TOE.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
										// Restore the last one
										toe1Assigned.SelectedText = assignedToe;
										toe1Assigned.SelectedIndex = lastToe1Index;
										return;
									}
									else
									{
										indexFromPool = x;
										break;
									}
								}
							}
						// The old port is remembered only if there was one and it differs from the
						// new choice, so its share can be released once the new assignment
						// succeeds.
						string prevAssignedToe = string.Empty;
						if(lastToe1Index != toe1Assigned.SelectedIndex && lastToe1Index != -1)
							prevAssignedToe = assignedToe;

						bool bSuccess = true;
						// The group radio decides whether the assign method reads indexFromPool
						// from toePool1 or from toePool2.
						if(primaryGrpBtn.Checked)
							bSuccess = AssignPrimaryTOE(indexFromPool, totalBandwidthRequested);
						else
							bSuccess = AssignBackupTOE(indexFromPool, totalBandwidthRequested);

						// The old port is released only after success, so a failed assignment
						// leaves its subscription counted.
						if(bSuccess && prevAssignedToe != string.Empty)
							DeleteCurrentToeSubscription(prevAssignedToe, false);
						if(!bSuccess)
						{
							toe1Assigned.SelectedIndex = lastToe1Index;
							return;
						}									
					}
					else
					{
						// Declined: put back the previous selection.
						toe1Assigned.SelectedIndex = lastToe1Index;
					}
				}
				}
			}
		}

		/// <summary>
		/// Subtracts currentSubscription from the first pool entry whose IP is toeIp, searching
		/// toePool1 and then toePool2, and lowers that list-view row by the same amount. With
		/// bMxRedundant and a toePool1 match, the toePool2 entry at the same index is reduced too,
		/// and false is returned when toePool2 has no such index. Example: a port at 70 with a
		/// current share of 30 drops to 40.
		/// </summary>
		bool DeleteCurrentToeSubscription(string toeIp, bool bMxRedundant)
		{
			bool retVal = true;
			bool bFound=false;
			int selectedIndex=0;

			// Refresh subscription
			for(int index=0; index < toePool1.Count; index++)
			{
				ToeInfoStruct toeInf = (ToeInfoStruct)toePool1[index];
				if(toeInf.ipAddress ==  toeIp)
				{
					toeInf.subscribedBw = toeInf.subscribedBw - int.Parse(currentSubscription.Text);
					toePool1[index] = toeInf;
					UpdateListViewSubscription(toeInf.ipAddress, false);
					bFound = true;
					selectedIndex = index;
					break;
				}
			}
			// toePool2 is searched only when toePool1 had no match; the paired reduction applies
			// only to a toePool1 match.
			if(!bFound)
			{
				for(int index=0; index < toePool2.Count; index++)
				{
					ToeInfoStruct toeInf = (ToeInfoStruct)toePool2[index];
					if(toeInf.ipAddress ==  toeIp)
					{
						toeInf.subscribedBw = toeInf.subscribedBw - int.Parse(currentSubscription.Text);
						toePool2[index] = toeInf;
						UpdateListViewSubscription(toeInf.ipAddress, false);
						break;
					}
				}
			}
			else
			{
				if(bMxRedundant)
				{
					if(toePool2.Count <= selectedIndex)
					{
						MessageBox.Show(this, "Not able to find the corresponding TOE on the backup.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return false;
					}
					ToeInfoStruct toeInf = (ToeInfoStruct)toePool2[selectedIndex];
					toeInf.subscribedBw = toeInf.subscribedBw - int.Parse(currentSubscription.Text);
					toePool2[selectedIndex] = toeInf;
					UpdateListViewSubscription(toeInf.ipAddress, false);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Adds or removes currentSubscription on every row whose IP column equals ipAddress, then
		/// recomputes available from the server's capacity. Unlike PopulateListView, available is
		/// not clamped here, so capacity 100 with 130 subscribed shows -30.
		/// </summary>
		void UpdateListViewSubscription(string ipAddress, bool bAdd)
		{
			ListView.ListViewItemCollection items = targetlistView.Items;
			int availableBw = 0;
			foreach (ListViewItem item in items)
			{
				if(item.SubItems[1].Text == ipAddress)
				{
					// This value is overwritten by GetServerToeBandwidth, which itself presets 100
					// before querying the bridge server.
					int totalBw = 100;

					GetServerToeBandwidth(item.SubItems[0].Text, out totalBw);
					if(bAdd)
					{
						int subVal = int.Parse(item.SubItems[2].Text);
						subVal += int.Parse(currentSubscription.Text);
						item.SubItems[2].Text = subVal.ToString();
						availableBw = totalBw - subVal;
						item.SubItems[3].Text = availableBw.ToString();
					}
					else
					{
						int subVal = int.Parse(item.SubItems[2].Text);
						subVal -= int.Parse(currentSubscription.Text);
						item.SubItems[2].Text = subVal.ToString();
						availableBw = totalBw - subVal;
						item.SubItems[3].Text = availableBw.ToString();
					}					
				}
			}
		}

		/// <summary>
		/// Sets the subscribed column to an absolute total instead of adjusting it, then shows
		/// available as capacity minus that total; for example 100 - 70 = 30.
		/// </summary>
		void SetListViewSubscription(string ip, int changedBw)
		{
			ListView.ListViewItemCollection items = targetlistView.Items;

			foreach (ListViewItem item in items)
			{
				if(item.SubItems[1].Text == ip)
				{
					int totalBw = 100;
					// Convert changedBw to a report string
					GetServerToeBandwidth(item.SubItems[0].Text, out totalBw);
					item.SubItems[2].Text =  changedBw.ToString();
					int diff = 0;
					// Parsing changedBw.ToString() yields changedBw itself.
					diff = totalBw - int.Parse( changedBw.ToString());
					item.SubItems[3].Text = diff.ToString();
				}
			}

		}
		#endregion
		#region SaveRoSANCfg
		/// <summary>
		/// Appends an iSCSIInitiatorConfiguration element under this device's DeviceConfiguration,
		/// with an empty Toe1 child (plus Toe2 for redundant or K2System SANs) and a PrimaryPool
		/// attribute taken from the radios. It runs at most once per page instance;
		/// SaveInitiatorConfig later fills in the IP and subscription when it finds this element.
		/// </summary>
		void CreateInitiatorNode()
		{
			if(!xmlNodeCreated)
			{
				string findString = string.Format( "/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname );
				// Requires a DeviceConfiguration element for this hostname; the result is used
				// without a null check.
				XmlElement deviceCfgNode = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode( findString );
				XmlElement iScsiInitiator = sanDesc.SANConfigXmlDoc.CreateElement("iSCSIInitiatorConfiguration");
				deviceCfgNode.AppendChild(iScsiInitiator);
				
				XmlElement toeNode = sanDesc.SANConfigXmlDoc.CreateElement( "Toe1" );
				iScsiInitiator.AppendChild(toeNode);
				
				if(sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2System.ToString())
				{
					toeNode = sanDesc.SANConfigXmlDoc.CreateElement( "Toe2" );
					iScsiInitiator.AppendChild(toeNode);
				}

				// add Primary\Backup attribute -  to connect to the correct pool of iSCSI servers
				XmlAttribute	primaryAttr = sanDesc.SANConfigXmlDoc.CreateAttribute( "PrimaryPool" );
				// PrimaryPool is what OnSetActive and PopulateAllTOELists read back to restore the
				// group.
				if(primaryGrpBtn.Checked)
				{
					primaryAttr.Value = bool.TrueString;
				}
				else
				{
					primaryAttr.Value = bool.FalseString;
				}
				iScsiInitiator.Attributes.SetNamedItem( primaryAttr );			
				
				xmlNodeCreated = true;
			}
		}

		/// <summary>
		/// Writes each pool entry's subscribedBw into the BandwidthSubscribed attribute of every
		/// bridge iSCSIHBA whose IP matches, ignoring case. toePool2 is written only for redundant
		/// or K2System SANs. HBAs with no pool entry keep their attribute.
		/// </summary>
		void SaveTOESubscription()
		{
			// Select all the Toe nodes
			string findString = "/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration/iSCSIHBA";
			XmlNodeList xNodeList = sanDesc.SANConfigXmlDoc.SelectNodes(findString);

			foreach(XmlElement iSCSIHba in xNodeList)
			{
				string ipAddress = iSCSIHba.GetAttribute("IPAddress");
				for(int x=0; x < toePool1.Count; x++)
				{
					ToeInfoStruct toeInfo = (ToeInfoStruct)toePool1[x];
					if(string.Compare(toeInfo.ipAddress, ipAddress, true) == 0)
					{
						iSCSIHba.SetAttribute("BandwidthSubscribed", toeInfo.subscribedBw.ToString());
					}
				}
			}

			// toePool2 is written second, so its value wins if the same IP appears in both pools.
			if(sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2System.ToString())
			{
				foreach(XmlElement iSCSIHba in xNodeList)
				{
					string ipAddress = iSCSIHba.GetAttribute("IPAddress");
					for(int x=0; x < toePool2.Count; x++)
					{
						ToeInfoStruct toeInfo = (ToeInfoStruct)toePool2[x];
						if(string.Compare(toeInfo.ipAddress, ipAddress, true) == 0)
						{
							iSCSIHba.SetAttribute("BandwidthSubscribed", toeInfo.subscribedBw.ToString());
						}
					}
				}
			}
		}

		/// <summary>
		/// Stores the subscription and the selected IP on this device's initiator element, and
		/// replaces its saved calculator input with a deep import of bandwidthInput. Does nothing
		/// when the element does not exist yet; otherwise it needs a Toe1 child and a selected
		/// combo item.
		/// </summary>
		void SaveInitiatorConfig()
		{
			string findString = string.Format( "/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration", device.Hostname );
			XmlElement iScsiInitiator = sanDesc.SANConfigXmlDoc.SelectSingleNode( findString ) as XmlElement;
			if(iScsiInitiator != null)
			{
				iScsiInitiator.SetAttribute("BandwidthSubscription", currentSubscription.Text);
				XmlElement toeNode = (XmlElement)iScsiInitiator.SelectSingleNode("Toe1");
				toeNode.SetAttribute("IPAddress", toe1Assigned.SelectedItem.ToString());					
				
				//Remove the existing Input Bandwith xml node
				XmlNode oldBandwidthInput = null;
				
				// Removing the old element first keeps at most one calculator input under the
				// node.
				oldBandwidthInput = iScsiInitiator.SelectSingleNode("GenericiSCSIClientBandwidthInput");
				if(oldBandwidthInput != null)
					iScsiInitiator.RemoveChild(oldBandwidthInput);

				// Save the bandwidth XML
				if( bandwidthInput.DocumentElement != null )
				{
					// ImportNode is needed because bandwidthInput is a separate XmlDocument, and a
					// node owned by another document cannot be appended directly.
					XmlNode importedNode = sanDesc.SANConfigXmlDoc.ImportNode( bandwidthInput.DocumentElement, true);
					iScsiInitiator.AppendChild(importedNode);
				}
			}
		}

		/// <summary>
		/// Asks the device to remove its existing initiator configuration before a new portal is
		/// added. Returns false after a message when the call reports failure or throws, and true
		/// otherwise.
		/// </summary>
		private bool PurgeInitiator()
		{
			bool retVal = false;
			try
			{			
				if((!device.InitiatorConfiguration.PurgeInitiatorConfiguration()))
				{
					MessageBox.Show("Failed to remove existing initiator configuration. See the system log on the device for more information. " +
						"Try deleting the iSCSI configuration using the ATTO iSCSI Initiator command line software" + Environment.NewLine, 
						"Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);					
				}
				else
				{
					retVal = true;
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show("Failed to remove existing initiator configuration. See the system log on the device for more information. " +
					"Try deleting the iSCSI configuration using the ATTO iSCSI Initiator command line software" + Environment.NewLine, 
					"Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write("Exception - PurgeInitiator: " + ex.Message);					
			}

			return retVal;
		}
		#endregion

		#region WizardCancel

		/// <summary>
		/// Only if some subscription changed in memory does it ask a freshly fetched SAN descriptor
		/// to recalculate subscribed bandwidth from this device's node.
		/// </summary>
		protected internal override void OnWizardCancel()
		{			
			if(bandwidthUpdated)
			{
				// This local hides the sanDesc field within the method.
				SANDescriptor sanDesc = Wizard.GetSANConfig();
				string xPath = string.Format("/SAN/Device[@Hostname='{0}']", device.Hostname);
				XmlElement deviceNode = sanDesc.SANConfigXmlDoc.SelectSingleNode( xPath ) as XmlElement;
				if(deviceNode != null)
				{
					sanDesc.RecalculateSubscribedBandwidth(deviceNode);
				}
			}
		}
		#endregion


		#region UpdateBandwithUsage
		/// <summary>
		/// Picks the toePool1 entry with the lowest subscribedBw; equal values keep the earlier
		/// index. Returns that index if its subscription plus the request fits its capacity,
		/// otherwise -1, without trying any other port. Example: with subscriptions 50, 30, 30,
		/// capacity 100 and a request of 60, index 1 is chosen (30 + 60 = 90), while a request of
		/// 80 gives -1.
		/// </summary>
		private int LocateLeastSubscribedTOEFromPool1(int bandwidthReqested)
		{
			int serverIndexFound=0;
			int lowestSubscribedSofar=0;
			int bwAvailable=100; //Default BW
			for(int x=0; x < toePool1.Count; x++)
			{
				ToeInfoStruct	tmpToe = (ToeInfoStruct) toePool1[x];
	
				// Zero cannot be beaten, so the scan stops at the first unsubscribed port.
				if(tmpToe.subscribedBw == 0)
				{
					// We cannot improve on no oversubscription, so break here
					serverIndexFound = x;
					lowestSubscribedSofar = tmpToe.subscribedBw;
					bwAvailable = tmpToe.subscribableBw;
					break;
				}
				if(x == 0)
				{
					serverIndexFound = x;
					lowestSubscribedSofar = tmpToe.subscribedBw;
					bwAvailable = tmpToe.subscribableBw;
				}
				else
				{
					if(tmpToe.subscribedBw < lowestSubscribedSofar)
					{
						serverIndexFound = x;
						lowestSubscribedSofar = tmpToe.subscribedBw;
						bwAvailable = tmpToe.subscribableBw;
					}
				}
				
			}
			// With an empty pool the defaults give 0 for any request up to 100; callers check the
			// pool count beforehand.
			if((lowestSubscribedSofar + bandwidthReqested) > bwAvailable)
				return -1;
			else
				return serverIndexFound;
		}

		/// <summary>
		/// Same selection as LocateLeastSubscribedTOEFromPool1, applied to toePool2.
		/// </summary>
		private int LocateLeastSubscribedTOEFromPool2(int bandwidthReqested)
		{
			int serverIndexFound=0;
			int lowestSubscribedSofar=0;
			int bwAvailable=100; //Default BW
			for(int x=0; x < toePool2.Count; x++)
			{
				ToeInfoStruct	tmpToe = (ToeInfoStruct)toePool2[x];
				
				if(tmpToe.subscribedBw == 0)
				{
					// We cannot improve on no oversubscription, so break here
					serverIndexFound = x;
					lowestSubscribedSofar = tmpToe.subscribedBw;
					bwAvailable = tmpToe.subscribableBw;
					break;
				}
				if(x == 0)
				{
					serverIndexFound = x;
					lowestSubscribedSofar = tmpToe.subscribedBw;
					bwAvailable = tmpToe.subscribableBw;
				}
				else
				{
					if(tmpToe.subscribedBw < lowestSubscribedSofar)
					{
						serverIndexFound = x;
						lowestSubscribedSofar = tmpToe.subscribedBw;
						bwAvailable = tmpToe.subscribableBw;
					}
				}				
			}
			if((lowestSubscribedSofar + bandwidthReqested) > bwAvailable)
				return -1;
			else
				return serverIndexFound;
		}

		/// <summary>
		/// Walks toePool1 and toePool2 together, treating the entries at the same index as a
		/// primary and backup pair, and chooses the pair with the lowest combined subscription.
		/// Returns -1 as soon as toePool1 has an index that toePool2 lacks, or when the chosen pair
		/// does not fit the request. Example: capacity 100, request 30, pairs (80,80), (20,10),
		/// (40,0) have sums 160, 30 and 40, so index 1 is returned.
		/// </summary>
		private int LocateLeastSubscribedToePair(int bandwidthRequested)
		{
			// With an empty toePool1 the loop never runs and -1 is returned.
			int serverIndexFound=-1;
			int lowestSubscribedSofar=0;
			int lowestSubscribedSofar2=0;

			int bwAvailable=100; //Default BW
			int bwAvailable2=100;
			
			for(int x=0; x < toePool1.Count; x++)
			{
				ToeInfoStruct	tmpToe1 = (ToeInfoStruct)toePool1[x];
				if(x >= toePool2.Count)
					  return -1;

				ToeInfoStruct	tmpToe2 = (ToeInfoStruct)toePool2[x];

				// Pair 0 is taken as the starting choice whether or not it fits; a later pair
				// replaces it only if both members fit and their sum is lower.
				if(x == 0)
				{
					serverIndexFound = x;
					lowestSubscribedSofar = tmpToe1.subscribedBw;
					lowestSubscribedSofar2 = tmpToe2.subscribedBw;
					bwAvailable = tmpToe1.subscribableBw;
					bwAvailable2 = tmpToe2.subscribableBw;
				}

				// Make sure there is enough bandwidth available
				if((tmpToe1.subscribedBw + bandwidthRequested) <= tmpToe1.subscribableBw)
				{
					if((tmpToe2.subscribedBw + bandwidthRequested) <= tmpToe2.subscribableBw)
					{
						if(x !=0 && ( (tmpToe1.subscribedBw + tmpToe2.subscribedBw) < (lowestSubscribedSofar + lowestSubscribedSofar2))) // Ignore case where x is 0
						{
							serverIndexFound = x;
							lowestSubscribedSofar = tmpToe1.subscribedBw;
							lowestSubscribedSofar2 = tmpToe2.subscribedBw;
							bwAvailable = tmpToe1.subscribableBw;
							bwAvailable2 = tmpToe2.subscribableBw;
						}
					}
				}
			}

			// The final test applies to whichever pair was kept, which is how an unfitting pair 0
			// that was never replaced ends as -1.
			if((lowestSubscribedSofar + bandwidthRequested) <= bwAvailable && (lowestSubscribedSofar2 + bandwidthRequested) <= bwAvailable2)
				return serverIndexFound;
			else
				return -1;

		}
		#region AssignTOE
		/// <summary>
		/// Chooses ports for a first assignment: a toePool1 and toePool2 pair for redundant or
		/// K2System SANs, otherwise the least subscribed toePool1 port. Non-Generic SAN types
		/// assign at once through AssignRedundantTOEs. Generic ones are asked first, and a No keeps
		/// the total in bwRequested and enables toe1Assigned for a manual pick.
		/// </summary>
		private void AssignLeastSubscribedTOEForMXClient(int totalBandwidthRequested)
		{		
			if(toePool1.Count <= 0)
			{
				MessageBox.Show("There are no primary iSCSI bridge servers on the same media subnet as this client. Check this client's media network configuration.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return;
			}

			int indexFound = 0;
			string bestAssignedPrimaryToe = string.Empty;
			string bestAssignedBackupToe = string.Empty;
			
			if(sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2System.ToString())
			{
				if(!DoSubnetsMatch())
				{
					MessageBox.Show("The number of available primary iSCSI ports must be the same as the number of backup iSCSI ports. " +
						"Also, check if this client's media network connection subnets match one or more sets of primary and backup iSCSI ports. Click the " +
						"\"View Subnets\" button to see potential bridge servers for this client.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				indexFound = LocateLeastSubscribedToePair(totalBandwidthRequested);
				if(indexFound == -1)
				{
					MessageBox.Show("Could not locate iSCSI port(s) that will support this client's bandwidth needs. ", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				// The pair shares one index, so the backup IP is read from toePool2 at indexFound.
				ToeInfoStruct toe1Info = (ToeInfoStruct)toePool1[indexFound];
				bestAssignedPrimaryToe = toe1Info.ipAddress;
				ToeInfoStruct toe2Info = (ToeInfoStruct)toePool2[indexFound];
				bestAssignedBackupToe = toe2Info.ipAddress;

			}
			else
			{
				indexFound = LocateLeastSubscribedTOEFromPool1(totalBandwidthRequested);
				if(indexFound == -1)
				{
					MessageBox.Show("Could not locate iSCSI port(s) that will support this client's bandwidth needs. ", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				bestAssignedPrimaryToe = ((ToeInfoStruct)toePool1[indexFound]).ipAddress;
			}

			if(sanDesc.SANType != SANTypeEnum.Generic.ToString())
				AssignRedundantTOEs(indexFound, totalBandwidthRequested);
			else
			{
				if(sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2System.ToString())
				{
					if(MessageBox.Show("Confirm if you would you like to assign " + bestAssignedPrimaryToe + " and " + bestAssignedBackupToe + " ?  " + 
						"If you would like to manually choose your iSCSI port, then click No and select the port from the drop down list on this page" ,
						"K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
						AssignRedundantTOEs(indexFound, totalBandwidthRequested);
					else
					{
						bwRequested = totalBandwidthRequested;
						toe1Assigned.Enabled = true;
					}					
				}
				else
				{
					if(MessageBox.Show("Confirm if you would you like to assign " + bestAssignedPrimaryToe + " ?  " + 
						"If you would like to manually choose your iSCSI port, then click No and select the port from the drop down list on this page" ,
						"K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
						AssignRedundantTOEs(indexFound, totalBandwidthRequested);
					else
					{
						bwRequested = totalBandwidthRequested;
						toe1Assigned.Enabled = true;
					}
				}
			}
		}

		/// <summary>
		/// Makes the first assignment for the group chosen on the radios: the primary group draws
		/// from toePool1 and the backup group from toePool2, using the least subscribed port that
		/// fits. Non-Generic SAN types assign immediately. Generic ones confirm first; on No they
		/// keep the total in bwRequested and enable toe1Assigned, so the selection handler does the
		/// assignment.
		/// </summary>
		private void AssignLeastSubscribedTOEForGenericClient(int totalBandwidthRequested)
		{
			string bestAssignedPrimaryToe = string.Empty;
			string bestAssignedBackupToe = string.Empty;

			if(primaryGrpBtn.Checked)
			{
				if(toePool1.Count <= 0)
				{
					MessageBox.Show("There are no primary iSCSI bridge servers on the same media subnet as this client. Check your media network configuration.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				int indexFromPool = 0;
				indexFromPool = LocateLeastSubscribedTOEFromPool1(totalBandwidthRequested);
				if(indexFromPool == -1)
				{
					MessageBox.Show("Could not locate iSCSI port(s) that will support this client's bandwidth needs. ", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				ToeInfoStruct toe1Info = (ToeInfoStruct)toePool1[indexFromPool];
				bestAssignedPrimaryToe = toe1Info.ipAddress;

				// Non-Generic SAN types skip the confirmation and assign the located port
				// directly.
				if(sanDesc.SANType != SANTypeEnum.Generic.ToString())
				{
					AssignPrimaryTOE(indexFromPool, totalBandwidthRequested);
					return;
				}
				else
				{
					if(MessageBox.Show("Confirm if you would you like to assign " + bestAssignedPrimaryToe + " ?  If you would like to manually choose your iSCSI port, then click No and select the port from the drop down list on this page" ,"K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						AssignPrimaryTOE(indexFromPool, totalBandwidthRequested);
						return;
					}
					else
					{
						bwRequested = totalBandwidthRequested;
						toe1Assigned.Enabled = true;
					}
				}					
			}
			else
			{
				if(toePool2.Count <= 0)
				{
					MessageBox.Show("There are no backup iSCSI bridge servers on the same media subnet as this client. Check your media network configuration.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				int indexFromPool = 0;
				indexFromPool = LocateLeastSubscribedTOEFromPool2(totalBandwidthRequested);
				if(indexFromPool == -1)
				{
					MessageBox.Show("Could not locate iSCSI port(s) that will support this client's bandwidth needs. ", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				bestAssignedBackupToe = ((ToeInfoStruct)toePool2[indexFromPool]).ipAddress;

				if(sanDesc.SANType != SANTypeEnum.Generic.ToString())
				{
					AssignBackupTOE(indexFromPool, totalBandwidthRequested);
					return;
				}
				else
				{
					if(MessageBox.Show("Confirm if you would you like to assign " + bestAssignedBackupToe + " ?  If you would like to manually choose your iSCSI port, then click No and select the port from the drop down list on this page" ,"K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						AssignBackupTOE(indexFromPool, totalBandwidthRequested);
						return;
					}
					else
					{
						// In the backup group the manual pick still happens in toe1Assigned, which
						// the backup radio filled with backup ports.
						bwRequested = totalBandwidthRequested;
						toe1Assigned.Enabled = true;
					}
				}					
			}		
		}

		/// <summary>
		/// Changes this client's share on the already selected port. It finds the port in toePool1
		/// or toePool2 according to the radios and refuses the change if (subscribed - current
		/// share + new share) exceeds capacity. Otherwise it applies the change to the pool entry,
		/// the list-view row and the label. Example: 60 subscribed with a current share of 20 and a
		/// new share of 50 gives 90, accepted at capacity 100. No device call is made, and nothing
		/// changes if the IP is not in the pool.
		/// </summary>
		private void ModifyBandwidthSubscriptionForGenericClient(int changedBandwidth)
		{
			if(primaryGrpBtn.Checked)
			{
				for(int index = 0; index < toePool1.Count; index++)
				{
					ToeInfoStruct toeInfo = (ToeInfoStruct) toePool1[index];

					if(toeInfo.ipAddress == toe1Assigned.SelectedItem.ToString())
					{
						if(toeInfo.subscribedBw - int.Parse(currentSubscription.Text) + changedBandwidth  > toeInfo.subscribableBw)
						{
							MessageBox.Show("The modified bandwidth requested by this client would oversubscribe its currently assigned iSCSI target port. " +
								"Readjust your bandwidth needs.", "Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
							return;
						}
						else
						{
							toeInfo.subscribedBw = toeInfo.subscribedBw - int.Parse(currentSubscription.Text) + changedBandwidth;
							toePool1[index] = toeInfo;
							trapper.ReportChange("Bandwidth requirement for " + device.Hostname + " changed from " + 
								currentSubscription.Text + " to " + toeInfo.subscribedBw + " on iSCSI port " + toeInfo.ipAddress);
							SetListViewSubscription(toeInfo.ipAddress, toeInfo.subscribedBw);
							bandwidthUpdated = true;
							// The label is updated last because the arithmetic and message above
							// still need the old share.
							currentSubscription.Text = changedBandwidth.ToString();
							return;
						}
					}
				}
			}
			else
			{
				for(int index = 0; index < toePool2.Count; index++)
				{
					ToeInfoStruct toeInfo = (ToeInfoStruct) toePool2[index];

					if(toeInfo.ipAddress == toe1Assigned.SelectedItem.ToString())
					{
						if(toeInfo.subscribedBw - int.Parse(currentSubscription.Text) + changedBandwidth  > toeInfo.subscribableBw)
						{
							MessageBox.Show("The modified bandwidth requested by this client would oversubscribe its currently assigned iSCSI target port. " +
								"Readjust your bandwidth needs.", "Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
							return;
						}
						else
						{
							toeInfo.subscribedBw = toeInfo.subscribedBw - int.Parse(currentSubscription.Text) + changedBandwidth;
							toePool2[index] = toeInfo;
							trapper.ReportChange("Bandwidth requirement for " + device.Hostname + " changed from " + 
								currentSubscription.Text + " to " + toeInfo.subscribedBw + " on iSCSI port " + toeInfo.ipAddress);
							SetListViewSubscription(toeInfo.ipAddress, toeInfo.subscribedBw);
							bandwidthUpdated = true;
							currentSubscription.Text = changedBandwidth.ToString();
							return;
						}
					}
				}
			}


		}

		/// <summary>
		/// False when toePool1 is empty, or, for redundant or K2System SANs, when the two pools
		/// differ in size; pairing by index relies on equal sizes.
		/// </summary>
		private bool VerifyTOECount()
		{
			if(toePool1.Count == 0)
			{
				return false;
			}
			if(sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2System.ToString())
			{
				if(toePool1.Count != toePool2.Count)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Checks capacity on the toePool1 port and, for redundant or K2System SANs, on the
		/// toePool2 entry at the same index. It then purges the device's initiator configuration,
		/// adds the primary portal and, where pairs are used, the backup portal. Pool entries,
		/// combo selections and list-view rows are updated only for portals added successfully.
		/// False is returned on a capacity refusal, a failed purge or a failed backup add.
		/// </summary>
		private bool AssignRedundantTOEs(int indexFromPool1, int totalBandwidthRequested)
		{
			ToeInfoStruct toeInf = (ToeInfoStruct)toePool1[indexFromPool1];
			if(toeInf.subscribedBw + totalBandwidthRequested > toeInf.subscribableBw)
			{
				MessageBox.Show(string.Format("The bandwidth requested by this client will oversubscribe the least subscribed iSCSI target - {0}. Readjust your bandwidth needs.", toeInf.ipAddress), "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);			
				return false;
			}
			int indexFromPool2 =0;
			ToeInfoStruct toeInf2 = new ToeInfoStruct();;
			if(sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2System.ToString())
			{
				indexFromPool2 =indexFromPool1;
				if(toePool2.Count >0)
				{
					if(indexFromPool1 > toePool2.Count -1)
					{
						MessageBox.Show("Could not locate an iSCSI port from the backup pool that corresponds with the identified iSCSI port from the primary pool. Verify that you have an equal number of iSCSI ports on your primary and backup networks.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);			
						return false;
					}
				}
			
				toeInf2 = (ToeInfoStruct)toePool2[indexFromPool2];
				if(toeInf2.subscribedBw + totalBandwidthRequested > toeInf.subscribableBw)
				{
					MessageBox.Show(string.Format("The bandwidth requested by this client will oversubscribe the least subscribed iSCSI target - {0}. Readjust your bandwidth needs.", toeInf2.ipAddress), "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);			
					return false;
				}
			}
			// The purge runs only after the capacity checks pass, so a refused request leaves the
			// device's configuration as it was.
			if(!PurgeInitiator())
				return false;

			bool retVal = true;

			// Add primary
			if(AssignTOE(toeInf.ipAddress, true)) 
			{
				// So far so good.
				bool subnetsValid = true;

				// Add backup
				if(sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2System.ToString())
				{
					// The second argument false registers this portal as the backup.
					if(AssignTOE(toeInf2.ipAddress, false))	
					{
						toeInf2.subscribedBw = toeInf2.subscribedBw + totalBandwidthRequested;
						toePool2[indexFromPool2] = toeInf2;
						
						currentSubscription.Text = totalBandwidthRequested.ToString();

						// lastToe2Index and the selection are set before assignedToe2, so the
						// SelectedIndexChanged handler raised by the selection sees the index as
						// current and makes no further assignment.
						int selectedIndex = toe2Assigned.FindStringExact(toeInf2.ipAddress);
						lastToe2Index = selectedIndex;
						toe2Assigned.SelectedIndex = selectedIndex;
						assignedToe2 = toe2Assigned.SelectedItem.ToString();
					
						UpdateListViewSubscription(toeInf2.ipAddress, true);
					}
					else
					{
						subnetsValid= false;
					}
				}
				// All's well
				if(subnetsValid)
				{
					// The primary's share is committed only when any required backup was added
					// too.
					toeInf.subscribedBw = toeInf.subscribedBw + totalBandwidthRequested;
					toePool1[indexFromPool1] = toeInf;
					currentSubscription.Text = totalBandwidthRequested.ToString();

					// Same ordering as for the backup: lastToe1Index is recorded before
					// SelectedIndex so the handler treats this as the current port.
					int selectedIndex = toe1Assigned.FindStringExact(toeInf.ipAddress);
					lastToe1Index = selectedIndex;
					toe1Assigned.SelectedIndex = selectedIndex;					
					assignedToe = toe1Assigned.SelectedItem.ToString();
					
					UpdateListViewSubscription(toeInf.ipAddress, true);
					bandwidthUpdated = true;
				}
				else // Failed to assign the backup TOE
				{
					retVal = false;

					MessageBox.Show("Could not complete iSCSI Initiator configuration.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);			

				}
			}
			return retVal;
		}

		/// <summary>
		/// Checks capacity, purges the device's initiator configuration and adds the toePool1 port
		/// as the primary portal. On success it adds the share to the pool entry, sets the label,
		/// selects the IP in toe1Assigned (recording lastToe1Index first so the handler does
		/// nothing more), updates the row and locks the group radios. Example: 40 subscribed, 35
		/// requested and capacity 100 give an entry of 75.
		/// </summary>
		private bool AssignPrimaryTOE(int indexFromPool1, int totalBandwidthRequested)
		{
			ToeInfoStruct toeInf = (ToeInfoStruct)toePool1[indexFromPool1];
			if(toeInf.subscribedBw + totalBandwidthRequested > toeInf.subscribableBw)
			{
				MessageBox.Show(string.Format("The bandwidth requested by this client will oversubscribe the least subscribed iSCSI target - {0}. Readjust your bandwidth needs.", toeInf.ipAddress), "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);			
				return false;
			}

			if(!PurgeInitiator())
				return false;

			bool retVal = true;

			// Add primary
			if(AssignTOE(toeInf.ipAddress, true)) 
			{
					toeInf.subscribedBw = toeInf.subscribedBw + totalBandwidthRequested;
					toePool1[indexFromPool1] = toeInf;
					currentSubscription.Text = totalBandwidthRequested.ToString();

					int selectedIndex = toe1Assigned.FindStringExact(toeInf.ipAddress);
					lastToe1Index = selectedIndex;
					toe1Assigned.SelectedIndex = selectedIndex;
					assignedToe = toe1Assigned.SelectedItem.ToString();
					
					UpdateListViewSubscription(toeInf.ipAddress, true);
					// Don't allow the user to change the primary or backup group unless they remove the iSCSI client connection and redefine the group
					primaryGrpBtn.Enabled = false;
					backupGrpBtn.Enabled = false;
					bandwidthUpdated = true;
			}
			else
			{
				retVal = false;
			}

			return retVal;
		}

		/// <summary>
		/// Backup counterpart of AssignPrimaryTOE, using the toePool2 entry and registering the
		/// portal as backup. The resulting selection is still placed in toe1Assigned, which lists
		/// backup ports when the backup group is chosen.
		/// </summary>
		private bool AssignBackupTOE(int indexFromPool2, int totalBandwidthRequested)
		{
			ToeInfoStruct toeInf = (ToeInfoStruct)toePool2[indexFromPool2];
			if(toeInf.subscribedBw + totalBandwidthRequested > toeInf.subscribableBw)
			{
				MessageBox.Show(string.Format("The bandwidth requested by this client will oversubscribe the least subscribed iSCSI target - {0}. Readjust your bandwidth needs.", toeInf.ipAddress), "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);			
				return false;
			}

			if(!PurgeInitiator())
				return false;

			bool retVal = true;

			// Add backup
			if(AssignTOE(toeInf.ipAddress, false)) 
			{
				toeInf.subscribedBw = toeInf.subscribedBw + totalBandwidthRequested;
				toePool2[indexFromPool2] = toeInf;
						
				currentSubscription.Text = totalBandwidthRequested.ToString();

				int selectedIndex = toe1Assigned.FindStringExact(toeInf.ipAddress);
				lastToe1Index = selectedIndex;
				toe1Assigned.SelectedIndex = selectedIndex;
				assignedToe = toe1Assigned.SelectedItem.ToString();
					
				UpdateListViewSubscription(toeInf.ipAddress, true);
				// Don't allow the user to change the primary or backup group unless they remove the iSCSI client connection and redefine the group
				primaryGrpBtn.Enabled = false;
				backupGrpBtn.Enabled = false;
				bandwidthUpdated = true;
			}
			else
			{
				retVal = false;
			}
			return retVal;
		}
		#endregion
		
		#endregion
		#region PopulateToeList

		/// <summary>
		/// Reads the saved PrimaryPool attribute, defaulting to the primary group, and builds
		/// toe1Assigned from that group. A saved backup assignment therefore lists backup ports and
		/// fills toePool2 instead of toePool1. toe2Assigned is not filled here and is left
		/// disabled.
		/// </summary>
		void PopulateAllTOELists()
		{
			bool primary = true;
			string findString = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration[@BandwidthSubscription]", device.Hostname);
			XmlElement iScsiCfgNode = sanDesc.SANConfigXmlDoc.SelectSingleNode( findString ) as XmlElement;
			if(iScsiCfgNode != null && iScsiCfgNode.GetAttribute("PrimaryPool") != string.Empty)
				primary = bool.Parse(iScsiCfgNode.GetAttribute("PrimaryPool"));
			else
				toe1Assigned.Enabled = false; // If there is no primary\backup info, the User hasn't assigned one or more iSCSI portals yet

			PopulateToeList(primary, 1);
			toe2Assigned.Enabled = false;
		}

		/// <summary>
		/// Rebuilds one combo box (list 1 or 2) and the pool for primaryToes from every bridge
		/// iSCSIHBA sharing a subnet with any of this device's network adapters. The combo gets the
		/// IP; the pool gets a ToeInfoStruct with host name, IP, mask, logicalId, subscribed
		/// bandwidth, capacity from the bridge server and the bridge configuration's SubnetId.
		/// </summary>
		void PopulateToeList(bool primaryToes, int toeList)
		{
			string findString = string.Empty;
			if(primaryToes)
				findString = string.Format("/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration[@IsPrimary='{0}']/iSCSIHBA",bool.TrueString);
			else
				findString = string.Format("/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration[@IsPrimary='{0}']/iSCSIHBA",bool.FalseString);

			// The pool being filled is chosen by primaryToes, not by toeList; clearing here
			// follows toeList.
			if(toeList == 1)
			{
				toe1Assigned.Items.Clear();
				toePool1.Clear();
			}
			else if(toeList == 2)
			{
				toe2Assigned.Items.Clear();
				toePool2.Clear();
			}
			// With list 1 toePool1 was already cleared above, so a backup fill also clears
			// toePool2 and both pools start empty.
			if(!primaryToes)			// This is a backup pool of TOEs, clear the main list before populating it
			{
				if(toeList == 1)
					toePool2.Clear();
			}

			string xPathAdapter = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/NetworkConfiguration/NetworkAdapter",device.Hostname);

			//select nodes with iSCSI bridge configurations
			XmlNodeList bridgeToeNodes = sanDesc.SANConfigXmlDoc.SelectNodes(findString);
			// Get all the local device's network adapters
			XmlNodeList networkAdapters = sanDesc.SANConfigXmlDoc.SelectNodes(xPathAdapter);
			// Select addresses on the same subnet as the adapter
			foreach( XmlElement adapter in networkAdapters)
			{
				// Convert adapter IP and Subnet mask to bits
				string iPAddress = adapter.Attributes.GetNamedItem("IPAddress").Value;
				// Each adapter needs IPAddress and SubnetMask attributes, since GetNamedItem
				// returns null for a missing one and .Value is read directly.
				string subnetMask = adapter.Attributes.GetNamedItem("SubnetMask").Value;

				IPAddress adapterIp;
				IPAddress adapterSubnetMask;
				try
				{
					// Adapters whose address or mask does not parse are skipped.
					adapterIp = IPAddress.Parse(iPAddress);
					adapterSubnetMask = IPAddress.Parse(subnetMask);
				}
				catch (FormatException)
				{
					// Could be unassigned IP Address like "0.0.0.0/0" - ignore
					continue;
				}

				UInt32 adapter32IpAddress = BitConverter.ToUInt32(adapterIp.GetAddressBytes(), 0);
				UInt32 adapter32Subnetmask= BitConverter.ToUInt32(adapterSubnetMask.GetAddressBytes(), 0);

				UInt32 subnetAdapter = adapter32IpAddress & adapter32Subnetmask;
				
				foreach( XmlElement bridgeToe in bridgeToeNodes)
				{
					// Convert incoming iScsi IP and Subnet mask to bits
					string iPAddressBridgeToe = bridgeToe.Attributes.GetNamedItem("IPAddress").Value;
					// Same attribute requirement as for adapters; a bridge port that does not
					// parse is skipped for this adapter only.
					string subnetMaskBridgeToe = bridgeToe.Attributes.GetNamedItem("SubnetMask").Value;

					IPAddress bridgeToeIp;
					IPAddress bridgeToeSubnetMask;
					try
					{
						bridgeToeIp = IPAddress.Parse(iPAddressBridgeToe);
						bridgeToeSubnetMask = IPAddress.Parse(subnetMaskBridgeToe);
					}
					catch (FormatException)
					{
						// Could be unassigned IP Address like "0.0.0.0/0" - ignore
						continue;
					}

					UInt32 bridgetoe32IpAddress = BitConverter.ToUInt32(bridgeToeIp.GetAddressBytes(), 0);
					UInt32 bridgetoe32SubnetMask = BitConverter.ToUInt32(bridgeToeSubnetMask.GetAddressBytes(), 0);

					UInt32 subnetBridgeToe = bridgetoe32IpAddress & bridgetoe32SubnetMask;
						

					// A port that matches more than one adapter is added once per matching
					// adapter.
					if( subnetAdapter == subnetBridgeToe )
					{
						// We found a matching subnet
						if(toeList ==1 )
							toe1Assigned.Items.Add( iPAddressBridgeToe );
						else if( toeList == 2)
							toe2Assigned.Items.Add( iPAddressBridgeToe );

						// int.Parse throws when BandwidthSubscribed or LogicalId is missing or not
						// numeric; nothing in this method catches it.
						int sub = int.Parse(bridgeToe.GetAttribute("BandwidthSubscribed"));
						ToeInfoStruct TOE = new ToeInfoStruct();
						// Three parents up from the HBA is the Device element holding the bridge
						// server's Hostname.
						TOE.hostname = bridgeToe.ParentNode.ParentNode.ParentNode.Attributes.GetNamedItem("Hostname").Value;
						TOE.ipAddress = bridgeToe.GetAttribute("IPAddress");
						TOE.subnetMask = bridgeToe.GetAttribute("SubnetMask");
						TOE.logicalId = int.Parse(bridgeToe.GetAttribute("LogicalId"));
						TOE.subscribedBw = sub;
						// Capacity falls back to 100 when the bridge server cannot be queried.
						GetServerToeBandwidth(TOE.hostname, out TOE.subscribableBw);
						
						// SubnetId is read from the iSCSIBridgeConfiguration element, the HBA's
						// parent, and set to 0 when absent.
						if(bridgeToe.ParentNode.Attributes.GetNamedItem("SubnetId") != null)
							TOE.subnetId = int.Parse(bridgeToe.ParentNode.Attributes.GetNamedItem("SubnetId").Value);
						else
							TOE.subnetId = 0; // Shouldn't happen - all MX clients have subnet IDs

						if(primaryToes)
							toePool1.Add(TOE);
						else
							toePool2.Add(TOE);
					}
				}
			}
		}

		#region Nav buttons	
		/// <summary>
		/// In a navigable wizard, checking a group rebuilds toe1Assigned from that group's ports.
		/// Each handler also fires on being unchecked, so only the newly checked button acts.
		/// </summary>
		private void primaryGrpBtn_CheckedChanged(object sender, System.EventArgs e)
		{
			if(primaryGrpBtn.Checked && Wizard.IsNavigableWizard)
			{
				toe1Assigned.Items.Clear();
				PopulateToeList(true, 1);
			}
		}

		/// <summary>
		/// Backup group: toe1Assigned and toePool2 are rebuilt with backup ports.
		/// </summary>
		private void backupGrpBtn_CheckedChanged(object sender, System.EventArgs e)
		{
			if(backupGrpBtn.Checked && Wizard.IsNavigableWizard)
			{
				toe1Assigned.Items.Clear();
				PopulateToeList(false, 1);
			}
		}

		#endregion

		/// <summary>
		/// Same flow as toe1Assigned_SelectedIndexChanged for the secondary combo, except that it
		/// searches only toePool2 and assigns through AssignBackupTOE. It restores lastToe2Index on
		/// a decline or a failure.
		/// </summary>
		private void toe2Assigned_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(toe2Assigned.SelectedIndex == -1)
			{
				if(bwRequested == 0)
				{
					MessageBox.Show("Please enter the bandwidth that the client expects to use", "Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			}
			else
			{
				if(bwRequested == 0 && int.Parse(currentSubscription.Text) == 0)
				{
					MessageBox.Show("Please enter the bandwidth that the client expects to use", "Error",MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				else
				{				
				// Handle case where bw is known and we have a saved subscription					
					int indexFromPool =0;
					int totalBandwidthRequested =0;
					if(int.Parse(currentSubscription.Text) != 0)
					{						
						totalBandwidthRequested = int.Parse(currentSubscription.Text);
					}
					else
						totalBandwidthRequested = bwRequested;

					// Both tests must differ, so the re-entry caused by restoring lastToe2Index,
					// or by AssignRedundantTOEs selecting the backup, does nothing.
					if( toe2Assigned.SelectedItem.ToString() != assignedToe2 && (lastToe2Index != toe2Assigned.SelectedIndex))
					{
						if(MessageBox.Show("Confirm if you would you like to assign " + toe2Assigned.SelectedItem.ToString() + " ?","K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
						{
							for(int x=0; x < toePool2.Count; x++)
							{
								ToeInfoStruct toeInf = (ToeInfoStruct)toePool2[x];
								if(toeInf.ipAddress ==  toe2Assigned.SelectedItem.ToString())
								{
									if(toeInf.subscribedBw + totalBandwidthRequested > toeInf.subscribableBw)
									{
										MessageBox.Show("The assigned TOE cannot accommodate the bandwidth requested by this client. Failed to reassign TOE.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
										// Restore the last one
										toe2Assigned.SelectedText = assignedToe2;
										toe2Assigned.SelectedIndex = lastToe2Index;
										return;
									}
									else
									{
										indexFromPool = x;
										break;
									}
								}
							}
							string prevAssignedToe = string.Empty;
							if(lastToe2Index != toe2Assigned.SelectedIndex && lastToe2Index != -1)
								prevAssignedToe = assignedToe2;

							bool bSuccess = true;
							bSuccess = AssignBackupTOE(indexFromPool, totalBandwidthRequested);

							if(bSuccess && prevAssignedToe != string.Empty)
								DeleteCurrentToeSubscription(prevAssignedToe, false);
							if(!bSuccess)
							{
								toe2Assigned.SelectedIndex = lastToe2Index;
								return;
							}									
						}
						else
						{
							toe2Assigned.SelectedIndex = lastToe2Index;
						}
					}
				}
			}
		}
		/// <summary>
		/// Returns true unconditionally, so the subnet message in
		/// AssignLeastSubscribedTOEForMXClient is reached only if this changes.
		/// </summary>
		bool DoSubnetsMatch()
		{
            return true;
		}
		/// <summary>
		/// Opens the subnet dialog non-modally, passing both pools and the current SAN XML text;
		/// further clicks while it is open do nothing.
		/// </summary>
		private void subnetViewBtn_Click(object sender, System.EventArgs e)
		{
			if(subnetDlgClosed && dlg == null)
			{
				dlg = new ClientSubnetDlg();
				dlg.ToeList1 = toePool1;
				dlg.ToeList2 = toePool2;
				dlg.ConfigXML = sanDesc.SANConfigXmlDoc.OuterXml;
				// The Closed handler resets dlg and the flag so a later click can open a fresh
				// dialog.
				dlg.Closed += new EventHandler(dlg_Closed);
                dlg.Show();
				subnetDlgClosed = false;
			}

		}

		/// <summary>
		/// Runs whether the user closes the dialog or OnKillActive calls Close; it disposes the
		/// dialog and clears the reference.
		/// </summary>
		private void dlg_Closed(object sender, System.EventArgs e)
		{
			subnetDlgClosed = true;
			if(dlg != null)
			{
				dlg.Dispose();
				dlg = null;
			}
		}

		/// <summary>
		/// True only when this device's node has a K2ApplianceType attribute equal to the K2ASI
		/// enum name. The double slashes in the XPath match at any depth.
		/// </summary>
		private bool IsK2ASIAppliance()
		{
			bool bRetVal = false;
			string findString = string.Format("//SAN//Device[@Hostname='{0}']", device.Hostname);
			XmlNode hostNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(findString);
			if(hostNode != null)
			{
				if(hostNode.Attributes.GetNamedItem("K2ApplianceType") != null)
				{
					string appType = hostNode.Attributes.GetNamedItem("K2ApplianceType").Value;
					if(appType == ApplianceTypeEnum.K2ASI.ToString())
						bRetVal = true;
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// Asks the named bridge server for its port capacity. bandwidth is preset to 100, and any
		/// exception makes the method return false; callers that ignore the result use whatever
		/// value bandwidth then holds.
		/// </summary>
		private bool GetServerToeBandwidth(string servername, out int bandwidth)
		{
			bandwidth=100;
			BridgeConfiguration bridgeConfig = null;
			try
			{
				bridgeConfig = new BridgeConfiguration(servername);
				bridgeConfig.GetToeBandwidth(out bandwidth);				
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}
		#endregion
	}
}
