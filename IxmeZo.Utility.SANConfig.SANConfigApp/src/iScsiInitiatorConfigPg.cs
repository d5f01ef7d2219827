/*
 * Lets the user enter a client's iSCSI bandwidth need and binds the client to one or two iSCSI
 * target portals on bridge servers, keeping per-portal subscription totals consistent with the SAN
 * configuration XML. On activation it reads the SAN and device descriptors from the wizard. It
 * fills the target list view and two in-memory pools with the bridge HBAs whose network prefix
 * matches one of the client's adapters, then restores any saved subscription. The Modify button,
 * or copying another host's input, either picks the least-subscribed portal or portal pair, or
 * shifts the existing subscription by the difference. Assigning a portal purges the device's
 * initiator configuration and adds the chosen portals through it, then updates the pools, the list
 * view and the subscription label together. These in-memory totals reach the XML only in
 * OnKillActive, and only when a portal is selected and an initiator element exists, which
 * CreateInitiatorNode adds on Back or Next.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANServerInterface;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;
using IxmeZo.Utility.SANConfig.MxClientInterface;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

using DeviceBase = IxmeZo.Utility.SANConfig.SANConfigApp.MX;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Wizard page for iSCSI initiator setup; it reads and returns the SAN and device descriptors
	/// through the base page's Wizard and edits the SAN descriptor's XML document in place.
	/// </summary>
	public class iScsiInitiatorConfigPg : WizardPage
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ListView targetlistView;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Re-read from the wizard on every activation; its SANConfigXmlDoc is the document every
		/// query on this page runs against and every save writes into.
		/// </summary>
		private SANDescriptor sanDesc;
		/// <summary>
		/// The device being configured; comparisons of its DeviceType string against the enum names
		/// choose between the generic-client path and the path that uses two target lists.
		/// </summary>
		private Device device;
		/// <summary>
		/// ToeInfoStruct entries built from HBAs on bridges with IsPrimary='True'. The pair logic
		/// treats it as index-aligned with toePool2, so entry i here and entry i there form one
		/// primary/backup pair.
		/// </summary>
		private ArrayList toePool1 = new ArrayList();
		/// <summary>
		/// ToeInfoStruct entries for HBAs on bridges with IsPrimary='False'. For generic clients in
		/// the backup group these entries are listed in toe1Assigned even though they live in this
		/// pool.
		/// </summary>
		private ArrayList toePool2 = new ArrayList();
		/// <summary>
		/// IP of the portal this page last assigned through toe1Assigned. It is compared with the
		/// new selection to detect a real change and names the portal whose subscription is
		/// released after a reassignment.
		/// </summary>
		private string assignedToe = "";
		/// <summary>
		/// Same role as assignedToe for the second combo box, toe2Assigned.
		/// </summary>
		private string assignedToe2 = "";
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label currentSubscription;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ComboBox toe1Assigned;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button modifyBtn;
		string savedSubscription = "";
		/// <summary>
		/// Guards CreateInitiatorNode so the initiator element is appended at most once per page
		/// instance, even when Back and Next are both used.
		/// </summary>
		bool xmlNodeCreated = false;
		/// <summary>
		/// Set whenever a pool total changes; OnWizardCancel uses it to decide whether the
		/// descriptor must recalculate subscribed bandwidth.
		/// </summary>
		bool bandwidthUpdated = false;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label primaryBackupTxt;
		private System.Windows.Forms.RadioButton primaryGrpBtn;
		private System.Windows.Forms.RadioButton backupGrpBtn;
		private System.Windows.Forms.ComboBox toe2Assigned;
		/// <summary>
		/// Holds the bandwidth-input element, generic or MX form, as a standalone document. It is
		/// loaded from the saved XML, from a dialog or from another host, and SaveInitiatorConfig
		/// imports it into the SAN XML. A null DocumentElement means no input yet.
		/// </summary>
		XmlDocument bandwidthInput = new XmlDocument();
		/// <summary>
		/// Combo index in effect before the current change, used to restore the selection when a
		/// reassignment is rejected or declined; -1 means nothing was assigned.
		/// </summary>
		int lastToe1Index = -1;
		int lastToe2Index = -1;
		/// <summary>
		/// Collects the pass/fail lines from ValidateConfiguration; OnWizardNext shows it only when
		/// any line failed.
		/// </summary>
		ValidationReportFrm report = new ValidationReportFrm();
		/// <summary>
		/// Bandwidth kept when the user declines the proposed automatic assignment, so a later
		/// manual pick in a combo box has an amount to subscribe; 0 means nothing was requested
		/// yet.
		/// </summary>
		int bwRequested = 0;
		/// <summary>
		/// The modeless subnet dialog, non-null only while it is open; dlg_Closed disposes it and
		/// resets this to null.
		/// </summary>
		ClientSubnetDlg dlg = null;
		private System.Windows.Forms.Button subnetViewBtn;
		bool subnetDlgClosed = true;

		public iScsiInitiatorConfigPg()
		{
			// This call is required by the Windows.Forms Designer.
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
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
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
			this.targetlistView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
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
			this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left)));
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
			this.toe1Assigned.SelectedIndexChanged += new System.EventHandler(toe1Assigned_SelectedIndexChanged);
			// 
			// label4
			// 
			this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left)));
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
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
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
		/// Returns false to refuse activation when the base page refuses or the wizard holds no
		/// device. The combo boxes are filled before the saved selection is restored, because
		/// FindStringExact only searches items that PopulateAllTOELists has already added.
		/// </summary>
		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
			{
				return (false);
			}

			// Fetched anew on each activation so changes made by other pages to the shared
			// descriptor are seen here.
			sanDesc = Wizard.GetSANConfig();
			device = Wizard.GetDeviceConfig();
			if (device == null)
			{
				return (false);
			}

			// Back/Next buttons and the title are set only in a navigable wizard; otherwise the
			// page is hosted without navigation.
			if (Wizard.IsNavigableWizard == true)
			{
				Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Next);
				Wizard.Text = "iSCSI Initiator Configuration - " + device.Hostname;
			}

			// PopulateListView only appends rows, so the list is cleared first. Primary bridge
			// rows come first, then backup rows for redundant or K2SAN systems.
			targetlistView.Items.Clear();
			PopulateListView(true);

			if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
			{
				PopulateListView(false);
			}
			
			PopulateAllTOELists();
			// CreateBandwidthCopyContext returns null when no other host of the same type has
			// saved input, which leaves the button without a context menu.
			modifyBtn.ContextMenu = CreateBandwidthCopyContext();

			// The [@BandwidthSubscription] predicate matches only an initiator element that
			// already carries a subscription; an element just created by CreateInitiatorNode has
			// none and counts as no saved configuration.
			string query = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration[@BandwidthSubscription]", device.Hostname);
			XmlElement initiator = sanDesc.SANConfigXmlDoc.SelectSingleNode(query) as XmlElement;
			if (initiator != null)
			{
				currentSubscription.Text = initiator.GetAttribute("BandwidthSubscription");
				XmlElement toe1 = initiator.SelectSingleNode("Toe1") as XmlElement;
				if (toe1 != null)
				{
					// FindStringExact returns -1 when the saved IP is no longer among the
					// subnet-matched portals, and the selection is then cleared instead of
					// restored.
					int i = toe1Assigned.FindStringExact(toe1.GetAttribute("IPAddress"));
					if (i != -1)
					{
						assignedToe = toe1.GetAttribute("IPAddress");
						// assignedToe and lastToe1Index are set before SelectedIndex so that
						// toe1Assigned_SelectedIndexChanged sees no new selection and does not
						// start a reassignment.
						lastToe1Index = i;
						toe1Assigned.SelectedIndex = i;
						// For a non-redundant XsanSAN the primary combo box is enabled so the user
						// can pick a portal by hand.
						if (sanDesc.SANType == SANTypeEnum.XsanSAN.ToString() && sanDesc.Redundant == false)
						{
							toe1Assigned.Enabled = true;  // Allow editing on the Primary for non-redundant systems.
						}
					}
					else
					{
						toe1Assigned.SelectedIndex = -1;
					}
				}
				if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
				{
					XmlElement toe2 = initiator.SelectSingleNode("Toe2") as XmlElement;
					// The second portal is restored only for MX, SummitCapture and StratusServer,
					// the types for which PopulateAllTOELists fills toe2Assigned.
					if (toe2 != null && (device.DeviceType == DeviceTypeEnum.MX.ToString() || 
										device.DeviceType == DeviceTypeEnum.SummitCapture.ToString() ||
										device.DeviceType == DeviceTypeEnum.StratusServer.ToString()))
					{
						int i = toe2Assigned.FindStringExact(toe2.GetAttribute("IPAddress"));
						if (i != -1)
						{
							assignedToe2 = toe2.GetAttribute("IPAddress");
							lastToe2Index = i;
							toe2Assigned.SelectedIndex = i;
						}
						else
						{
							toe2Assigned.SelectedIndex = -1;
						}					
					}
				}
				else
				{
					// In a non-redundant, non-K2SAN system there is no second portal, so the
					// second combo box stays disabled and empty.
					toe2Assigned.Enabled = false;
					toe2Assigned.SelectedIndex = -1;
				}
				string query1 = "";
				// K2Appliance, ZeusServer, StratusServer and iScsiClient keep their input under
				// GenericiSCSIClientBandwidthInput; every other type uses
				// MXiSCSIClientBandwidthInput. The same split is repeated wherever the input
				// element is read, copied or replaced.
				if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
					device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
					device.DeviceType == DeviceTypeEnum.StratusServer.ToString() ||
					device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
				{
					query1 = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration/GenericiSCSIClientBandwidthInput", device.Hostname);
				}
				else
				{
					query1 = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration/MXiSCSIClientBandwidthInput", device.Hostname);
				}
				XmlElement bandwidth = sanDesc.SANConfigXmlDoc.SelectSingleNode(query1) as XmlElement;
				if (bandwidth != null)
				{
					// Copies the element into the page's own document so dialogs can work on it
					// without touching the SAN XML until SaveInitiatorConfig runs.
					bandwidthInput.LoadXml(bandwidth.OuterXml);
				}
			}
			else
			{
				// With no saved subscription the label shows "0"; later code parses this label
				// with int.Parse, so it must always hold an integer.
				currentSubscription.Text = "0";
				toe1Assigned.SelectedIndex = -1;
				toe2Assigned.SelectedIndex = -1;
			}

			// Only K2Appliance, ZeusServer and iScsiClient choose between the primary and backup
			// groups; every other type has the group controls hidden.
			if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
			{
				if (initiator != null)
				{
					if (initiator.GetAttribute("PrimaryPool") != String.Empty)
					{
						// bool.Parse accepts only "true" or "false" in any letter case and throws
						// on any other text.
						bool pool = bool.Parse(initiator.GetAttribute("PrimaryPool"));
						if (pool == true)
						{
							// Checking a radio button raises its CheckedChanged handler, which in
							// a navigable wizard reloads toe1Assigned from the chosen group's
							// portals.
							primaryGrpBtn.Checked = true;
						}
						else
						{
							backupGrpBtn.Checked = true;
						}
					}
				}

				// The group is locked once a portal is selected, or when the wizard is not
				// navigable, because switching group reloads toe1Assigned from the other pool.
				if (Wizard.IsNavigableWizard == false || toe1Assigned.SelectedIndex != -1)
				{
					primaryGrpBtn.Enabled = false;
					backupGrpBtn.Enabled = false;
				}

				// Without redundancy and outside K2SAN only the primary group exists, so it is
				// forced and locked.
				if (sanDesc.Redundant == false && sanDesc.SANType != SANTypeEnum.K2SAN.ToString())
				{
					primaryGrpBtn.Checked = true;
					primaryGrpBtn.Enabled = false;
					backupGrpBtn.Enabled = false;
				}
			}
			else
			{
				primaryGrpBtn.Visible = false;
				backupGrpBtn.Visible = false;
				primaryBackupTxt.Visible = false;
			}

			savedSubscription = currentSubscription.Text;
			return (true);
		}

		private void DisablePage()
		{
			targetlistView.Enabled = false;
			modifyBtn.Enabled = false;
			toe1Assigned.Enabled = false;
			toe2Assigned.Enabled = false;
			if (Wizard.IsNavigableWizard == true)
			{
				Wizard.SetWizardButtons(WizardButton.Back);
			}
		}

		/// <summary>
		/// Closes the subnet dialog, writes the pool totals and the initiator settings back into
		/// the XML when a primary portal is selected, then hands both descriptors back to the
		/// wizard. SaveInitiatorConfig writes only into an existing initiator element, which
		/// CreateInitiatorNode supplies.
		/// </summary>
		protected internal override bool OnKillActive()
		{
			if (dlg != null)
			{
				// Close raises dlg_Closed, which disposes the dialog and resets the field.
				dlg.Close();
			}
            if (sanDesc != null && device != null)
			{
				if (toe1Assigned.SelectedIndex != -1)
				{	
					// Pool totals are written to every matching HBA first, then the client's own
					// subscription, portal IPs and bandwidth input.
					SaveTOESubscription();
					SaveInitiatorConfig();
				}
				Wizard.SetSANConfig(sanDesc);
				Wizard.SetDeviceConfig(device);
			}
			return (true);
		}

		protected internal override string OnWizardBack()
		{
			// Makes sure the initiator element exists, so that a save from OnKillActive has a node
			// to write into.
			CreateInitiatorNode();

            return ("");
		}

		/// <summary>
		/// Returns "" when validation passes, after creating the initiator element, and null after
		/// showing the report when it fails.
		/// </summary>
		protected internal override string OnWizardNext()
		{
			report.ClearAll();
			// The boolean result is not used; the outcome is read from report.AllSuccess, which
			// reflects the line just added.
			ValidateConfiguration();
			if (report.AllSuccess == true)
			{
				CreateInitiatorNode();

                return ("");
			}
			else
			{
				report.ShowDialog();
				return (null);
			}

		}


		#region CopyBandwidth

		/// <summary>
		/// Builds a menu with a disabled header, then one item per other device of the same
		/// DeviceType (host names compared case-insensitively) that has both a subscription
		/// attribute and a bandwidth-input element of the form this device uses. Returns null when
		/// no such host exists.
		/// </summary>
		private ContextMenu CreateBandwidthCopyContext()
		{
			bool validMenuItemAdded = false;
			ContextMenu menu = new ContextMenu();
			MenuItem item = new MenuItem("Copy bandwidth from:");
			item.Enabled = false;
			menu.MenuItems.Add(item);
			string query = String.Format("/SAN/Device[@DeviceType='{0}']", device.DeviceType);
			XmlNodeList devices = sanDesc.SANConfigXmlDoc.SelectNodes(query);
			foreach (XmlElement dev in devices)
			{
				string hostname = dev.GetAttribute("Hostname");
				if (String.Compare(hostname, device.Hostname, true) != 0)
				{
					string bwQuery = "";
					string bwSubscriptionQuery = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration[@BandwidthSubscription]", hostname);
					if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                        device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                        device.DeviceType == DeviceTypeEnum.StratusServer.ToString() ||
                        device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
					{
						bwQuery = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration/GenericiSCSIClientBandwidthInput", hostname);
					}
					else
					{
						bwQuery = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration/MXiSCSIClientBandwidthInput", hostname);
					}
					XmlElement bw = sanDesc.SANConfigXmlDoc.SelectSingleNode(bwQuery) as XmlElement;
					XmlElement bwSubscriptionNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(bwSubscriptionQuery) as XmlElement;
					if (bw != null && bwSubscriptionNode != null)
					{
						// The item text is the source host name; CopyBandwidthFrom(object,
						// EventArgs) reads it back to find which host to copy from.
						MenuItem menuItem = new MenuItem(hostname, new EventHandler(CopyBandwidthFrom));
						menu.MenuItems.Add(menuItem);
						validMenuItemAdded = true;
					}
				}
			}
			if (validMenuItemAdded)
			{
				return (menu);
			}
			else
			{
				return (null);
			}
		}

        /// <summary>
        /// Menu click handler; any sender that is not a MenuItem is ignored.
        /// </summary>
        private void CopyBandwidthFrom(object sender, System.EventArgs e)
        {
			if (sender is MenuItem)
			{
				MenuItem item = (MenuItem)sender;
				string sourceHostname = item.Text;

				CopyBandwidthFrom(sourceHostname);
			}
		}
		
		/// <summary>
		/// Set the bandwidth of the current device to be the same as that of the source device
		/// </summary>
		/// <param name="hostname"></param>
		private void CopyBandwidthFrom(string hostname)
		{
			string bwQuery = "";
			
			string query = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration[@BandwidthSubscription]", hostname);
			if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                device.DeviceType == DeviceTypeEnum.StratusServer.ToString() ||
                device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
			{
				bwQuery = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration/GenericiSCSIClientBandwidthInput", hostname);
			}
			else
			{
				bwQuery = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration/MXiSCSIClientBandwidthInput", hostname);
			}
			XmlElement bw = sanDesc.SANConfigXmlDoc.SelectSingleNode(bwQuery) as XmlElement;
			XmlElement initiator = sanDesc.SANConfigXmlDoc.SelectSingleNode(query) as XmlElement;

			if (bw != null && initiator != null)
			{
				int subscription = 0;
				subscription = int.Parse(initiator.GetAttribute("BandwidthSubscription"));
				bandwidthInput.LoadXml(bw.OuterXml);
				if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                    device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                    device.DeviceType == DeviceTypeEnum.StratusServer.ToString() ||
                    device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
				{
					ChangeSubscriptionGeneric(subscription);
				}
				else
				{
					// The MX path parses the copied XML again to get the audio and ancillary track
					// counts, and reloads bandwidthInput from the same text.
					ChangeSubscriptionMX(bw.OuterXml, subscription);
				}
			}
		}
		#endregion

		/// <summary>
		/// Fails when no primary portal is selected or, for redundant or K2SAN systems with MX,
		/// SummitCapture or StratusServer devices, when no second portal is selected. Each call
		/// adds exactly one line to the report.
		/// </summary>
		private bool ValidateConfiguration()
		{
			if (toe1Assigned.SelectedIndex == -1 || 
				((sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString()) && 
				(device.DeviceType == DeviceTypeEnum.MX.ToString() || 
				device.DeviceType == DeviceTypeEnum.SummitCapture.ToString() ||
				device.DeviceType == DeviceTypeEnum.StratusServer.ToString()) &&
				toe2Assigned.SelectedIndex == -1))
			{
                report.AddLine(false, "You must enter this client\'s bandwidth requirements so that it can be assigned to an iSCSI portal on the bridge server." + "Click on the Modify button to enter this client\'s bandwidth requirements. Also ensure that you have assigned one or both iSCSI ports for this client to use.");
				return (false);
			}
			report.AddLine(true, "Client bandwidth has been correctly assigned.");

			return (true);
		}

		/// <summary>
		/// Appends one row per iSCSIHBA on bridges whose IsPrimary matches bPrimary: bridge host,
		/// IP, subscribed and available bandwidth. Available is capacity minus subscribed, clamped
		/// at 0. For example, capacity 100 and subscribed 120 show 0. Any exception, such as a
		/// non-integer BandwidthSubscribed, is logged and ends the loop for the remaining HBAs.
		/// </summary>
		private void PopulateListView(bool bPrimary)
		{
			XmlNodeList bridges = null;
			string query = "";

			try
			{
				if (bPrimary == true)
				{
					// XPath string comparison is case-sensitive, so IsPrimary must be written
					// exactly as bool.TrueString ("True") or bool.FalseString ("False").
					query = String.Format("/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration[@IsPrimary='{0}']/iSCSIHBA", bool.TrueString);
				}
				else
				{
					query = String.Format("/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration[@IsPrimary='{0}']/iSCSIHBA", bool.FalseString);					
				}
				bridges = sanDesc.SANConfigXmlDoc.SelectNodes(query);
				if (bridges != null && bridges.Count > 0)
				{
					foreach (XmlElement hba in bridges)
					{
						int bandwidth = 100;
						BridgeConfiguration bridge = null;
						// Three steps up from the HBA (iSCSIBridgeConfiguration, then
						// DeviceConfiguration) reach the bridge's Device element, which holds its
						// Hostname.
						XmlElement bridgeNode = (XmlElement)hba.ParentNode.ParentNode.ParentNode;
						string bridgeHostname = bridgeNode.GetAttribute("Hostname");

						ListViewItem item = new ListViewItem();
						item.Text = bridgeHostname;
						// When the bridge cannot be queried, the capacity stays at its default of
						// 100.
						try
						{
							bridge = new BridgeConfiguration(bridgeHostname);
							bridge.GetToeBandwidth(out bandwidth);
						}
						catch (Exception)
						{
						}
						item.SubItems.Add(hba.GetAttribute("IPAddress"));
						int bwSubscribed = int.Parse(hba.GetAttribute("BandwidthSubscribed"));
						item.SubItems.Add(bwSubscribed.ToString());
						int bwAvailable = bandwidth - bwSubscribed;
						if (bwAvailable < 0)
						{
							bwAvailable = 0;
						}
						item.SubItems.Add(bwAvailable.ToString());
						targetlistView.Items.Add(item);
					}
				}
			}
			catch (Exception ex)
			{
				this.log.Write("PopulateListView() " + ex.Message);
			}
						
		}

		/// <summary>
		/// Generic types must pick a group, then enter bandwidth in iSCSIClientBandwidthCalcFrm
		/// seeded with the current input. Next is disabled while the subscription changes, and
		/// ChangeSubscriptionGeneric enables it again. All other types go through
		/// GetBandwidthInput; a cancelled dialog gives empty parameters, which ChangeSubscriptionMX
		/// ignores.
		/// </summary>
		private void modifyBtn_Click(object sender, System.EventArgs e)
		{
			
			if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() || 
                device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
			{
				if (primaryGrpBtn.Checked == false && backupGrpBtn.Checked == false)
				{
					MessageBox.Show("Please select whether this iSCSI client needs to be assigned to the primary or backup group of bridges.", "Error", 
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				iSCSIClientBandwidthCalcFrm dlg = new iSCSIClientBandwidthCalcFrm();
                if ((bandwidthInput.DocumentElement == null))
                {
                    // An empty document has no DocumentElement, so the dialog gets an empty string
                    // instead of XML.
                    dlg.BandwidthParameters = String.Empty;
                }
                else
                {
				    dlg.BandwidthParameters = bandwidthInput.DocumentElement.OuterXml;
                }
				DialogResult result = dlg.ShowDialog();
				if (result == DialogResult.OK)
				{
					Wizard.SetWizardButtonStatus(WizardButton.Next, false);
					bandwidthInput.LoadXml(dlg.BandwidthParameters);
					int totalBandwidth = dlg.TotalBandwidth;
					ChangeSubscriptionGeneric(totalBandwidth);
				}
			}
			else
			{
				string bwParams = String.Empty;
				int totalBandwidth = 0;
				GetBandwidthInput(out bwParams, out totalBandwidth);
				ChangeSubscriptionMX(bwParams, totalBandwidth);
			}
		}

		/// <summary>
		/// With no portal selected the client is assigned to the least-subscribed portal; otherwise
		/// its existing subscription is moved to the new total. Next is re-enabled whether or not
		/// either step succeeded.
		/// </summary>
		private void ChangeSubscriptionGeneric(int totalBw)
		{
			if (toe1Assigned.SelectedIndex == -1)
			{
				AssignLeastSubscribedTOEForGenericClient(totalBw);
			}
			else
			{
				ModifyBandwidthSubscriptionForGenericClient(totalBw);

			}
			Wizard.SetWizardButtonStatus(WizardButton.Next, true);
		}

		/// <summary>
		/// Does nothing when bwParams is empty, as after a cancelled dialog. bandwidthInput is
		/// replaced before assignment, so the new input is what SaveInitiatorConfig imports later.
		/// </summary>
		private void ChangeSubscriptionMX(string bwParams, int totalBw)
		{
			int numAud = 0;
			int numAnc = 0;

			if (bwParams != String.Empty)
			{
				ExtractBandwidthParams(bwParams, out numAud, out numAnc);

				Wizard.SetWizardButtonStatus(WizardButton.Next, false);
				bandwidthInput.LoadXml(bwParams);
				if (toe1Assigned.SelectedIndex == -1)
				{
					AssignLeastSubscribedTOEForMXClient(totalBw, numAud, numAnc);
				}
				else
				{
					ModifyBandwidthSubscriptionForMXClient(totalBw, numAud, numAnc);
				}
				Wizard.SetWizardButtonStatus(WizardButton.Next, true);
			}
		}

		/// <summary>
		/// Reads NumAudTrks and NumAncTrks from the first MXiSCSIClientBandwidthInput element
		/// anywhere in the text. Any failure leaves the values already set. For example, if the
		/// audio count parses and the ancillary attribute is missing, audio keeps its value and
		/// ancillary stays 0.
		/// </summary>
		private void ExtractBandwidthParams(string bwInput, out int numAudTrks, out int numAncTrks)
		{
			numAudTrks = 0;
			numAncTrks = 0;

			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(bwInput);
				string query = @"//MXiSCSIClientBandwidthInput";
				XmlElement bwNode = doc.SelectSingleNode(query) as XmlElement;
				if (bwNode != null)
				{
					numAudTrks = int.Parse(bwNode.Attributes.GetNamedItem("NumAudTrks").Value);
					numAncTrks = int.Parse(bwNode.Attributes.GetNamedItem("NumAncTrks").Value);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// MX and SummitCapture use the MX input dialog; K2Appliance, StratusServer and iScsiClient
		/// use the generic calculator. Any other type, or a cancelled dialog, leaves the empty
		/// string and 0.
		/// </summary>
		private void GetBandwidthInput(out string bwParams, out int totalBw)
		{
			bwParams = String.Empty;
			totalBw = 0;

			if (device.DeviceType == DeviceTypeEnum.MX.ToString() || device.DeviceType == DeviceTypeEnum.SummitCapture.ToString())
			{
				MXiSCSIClientBandwidthInputDlg dlgMX = new MXiSCSIClientBandwidthInputDlg();
                if (bandwidthInput.DocumentElement == null)
                {
                    dlgMX.BandwidthParameters = String.Empty;
                }
                else
                {
                    dlgMX.BandwidthParameters = bandwidthInput.DocumentElement.OuterXml;
                }
				DialogResult result = dlgMX.ShowDialog();
				if (result == DialogResult.OK)
				{
					bwParams = dlgMX.BandwidthParameters;
					totalBw = dlgMX.TotalBandwidth;
				}
			}
			else if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
				device.DeviceType == DeviceTypeEnum.StratusServer.ToString() ||
				device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
			{
				iSCSIClientBandwidthCalcFrm dlgClient = new iSCSIClientBandwidthCalcFrm();
                if (bandwidthInput.DocumentElement == null)
                {
                    dlgClient.BandwidthParameters = String.Empty;
                }
                else
                {
                    dlgClient.BandwidthParameters = bandwidthInput.DocumentElement.OuterXml;
                }
				DialogResult result = dlgClient.ShowDialog();
				if (result == DialogResult.OK)
				{
					bwParams = dlgClient.BandwidthParameters;
					totalBw = dlgClient.TotalBandwidth;
				}
			}
		}

		/// <summary>
		/// Adds ipAddress as a target portal on TCP port 3260, the standard iSCSI port, with the
		/// primary flag, while a wait window is shown. Returns true only when the call reported
		/// success. Failures and exceptions produce a message, and exceptions are also logged. The
		/// wait window is closed on every path.
		/// </summary>
		private bool AssignTOE(string ipAddress, bool isPrimary)
		{
			bool rtnVal = false;
			WaitDlg wait = null;

			try
			{
				wait = new WaitDlg();
				// Force the wait dlg to display on the primary screen
				wait.StartPosition = FormStartPosition.CenterScreen;
				wait.WaitText = "Assigning target."; 
				wait.Show();
				// Update paints the wait window before the blocking call, since the UI thread
				// processes no messages until the call returns.
				wait.Update();
				// InitiatorConfiguration can return null; the resulting NullReferenceException is
				// caught by the general handler below.
				bool result = InitiatorConfiguration.AddIScsiTargetPortal(ipAddress, 3260, isPrimary);
				wait.Close();
				if (result == false)
				{
                    MessageBox.Show("Failed to assign " + ipAddress + " as an iSCSI target port for this client. See the event log on the device for more information. Try pinging " + ipAddress + " from the client to see if this client can establish network connectivity with the iSCSI portal on the bridge. Check the network configuration for correct control and media port IP setup. Note that in a redundant K2 System, the media connections to the primary and backup iSCSI portals have to be on separate subnets", "Error", 
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				else
				{
                    MessageBox.Show("Added " + ipAddress + " as an iSCSI target portal for " + device.Hostname + ".");
					trapper.ReportChange("Added " + ipAddress + " as an iSCSI target portal for " + device.Hostname);
					rtnVal = true;
				}
			}
			catch (SanConfigException ex)
			{
                MessageBox.Show("Failed to assign " + ipAddress + " as an iSCSI target port for this client. See the event log for more information. Try pinging " + ipAddress + " from the client to see if this client can establish network connectivity with the iSCSI portal on the bridge. Check the network configuration for correct control and media port IP setup", "Error", 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write("SANConfigException - AssignTOE: " + ex.Message);   
				if (wait != null)
				{
					wait.Close();
				}
			}
			catch (Exception ex)
			{
                MessageBox.Show("Failed to assign " + ipAddress + " as an iSCSI target port for this client. See the event log for more information. Try pinging " + ipAddress + " from the client to see if this client can establish network connectivity with the iSCSI portal on the bridge. Check the network configuration for correct control and media port IP setup", "Error", 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write("Exception - AssignTOE: " + ex.Message);   
				if (wait != null)
				{
					wait.Close();
				}
			}
			return (rtnVal);
		}

		/// <summary>
		/// Moves the client's subscription on its selected primary portal to the new amount. The
		/// new total is old total minus current subscription plus changed bandwidth; for example 60
		/// - 20 + 35 = 75, which is rejected if it exceeds subscribableBw. The label still holds
		/// the old subscription during this arithmetic, so it is updated only afterwards. Nothing
		/// happens if the selected IP is not in toePool1.
		/// </summary>
		private void ModifyBandwidthSubscriptionForMXClient(int changedBandwidth, int numAud, int numAnc)
		{
			for (int i=0; i < toePool1.Count; i ++)
			{
				ToeInfoStruct info = (ToeInfoStruct)toePool1[i];
				if (info.ipAddress == toe1Assigned.SelectedItem.ToString())
				{
					if ((info.subscribedBw - int.Parse(currentSubscription.Text)) + changedBandwidth > info.subscribableBw)
					{
						MessageBox.Show("The modified bandwidth requested by this client would oversubscribe its currently assigned iSCSI target port. Readjust your bandwidth needs.", "Error", 
							MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return;
					}
					else
					{
						info.subscribedBw = (info.subscribedBw - int.Parse(currentSubscription.Text)) + changedBandwidth;
						toePool1[i] = info;
						trapper.ReportChange("Bandwidth requirement for " + device.Hostname + " changed from " + currentSubscription.Text + " to " + info.subscribedBw
							+ " on iSCSI port " + info.ipAddress);

						SetListViewSubscription(info.ipAddress, info.subscribedBw);

						// Backup portals are matched by logicalId, not by list position, and each
						// match gets the same shift without its own capacity check.
						int subnetId = info.logicalId;
						for (int j=0; j < toePool2.Count; j ++)
						{
							ToeInfoStruct info2 = (ToeInfoStruct)toePool2[j];
							if (info2.logicalId == subnetId)
							{
								info2.subscribedBw = (info2.subscribedBw - int.Parse(currentSubscription.Text)) + changedBandwidth;
								toePool2[j] = info2;

								trapper.ReportChange("Bandwidth requirement for " + device.Hostname + " changed from " + currentSubscription.Text + " to " + info2.subscribedBw
									+ " on iSCSI port " + info2.ipAddress);

								SetListViewSubscription(info2.ipAddress, info2.subscribedBw);
							}
						}					

						bandwidthUpdated = true;
					}					
					// Updated after every use of the old value above; on the oversubscription path
					// the method has already returned and the label keeps the old amount.
					currentSubscription.Text = changedBandwidth.ToString();
					// For a K2ASI appliance the catch-server value is the portal's new total
					// divided by 0.4; for example 40 gives 100.
					if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString())
					{
						K2Appliance s = device as K2Appliance;
						if (s != null && IsK2ASIAppliance())
						{
							double maxMXFbandwidth = (info.subscribedBw / 0.4);
							s.FtpConfiguration.SetCatchServerRtiosValue(Convert.ToInt32(maxMXFbandwidth));
						}
					}

					try
					{
						// DeviceBase is an alias for the MX type; the device is tried as that
						// type, then as Summit, and exceptions from SetBandwidthParams are
						// ignored.
						DeviceBase mx = device as DeviceBase;
						if (mx != null)
						{
							mx.SetBandwidthParams(numAud, numAnc); 
						}
						else
						{
							Summit summit = device as Summit;
							if (summit != null)
							{
								summit.SetBandwidthParams(numAud, numAnc); 
							}
						}
					}
					catch (Exception)
					{
					}
					break;
				}
			}
		}

		/// <summary>
		/// Handles a manual pick in the primary combo box. The amount is the current subscription,
		/// or bwRequested when that is 0. A reassignment runs only when the IP differs from
		/// assignedToe and the index from lastToe1Index, so selections set in code after an
		/// assignment, which update both first, do not re-enter. After confirmation and a capacity
		/// check, the portal is assigned; on success the old portal's share is released, and on
		/// failure or refusal the previous selection is restored.
		/// </summary>
		private void toe1Assigned_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (toe1Assigned.SelectedIndex == -1)
			{
				if (bwRequested == 0)
				{
					MessageBox.Show("Please enter the bandwidth that the client expects to use", "Error", 
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			else
			{
				if (bwRequested == 0 && (int.Parse(currentSubscription.Text) == 0))
				{
					MessageBox.Show("Please enter the bandwidth that the client expects to use", "Error", 
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				else
				{
					int index = 0;
					int channelBandwidthReq = 0;
					if (int.Parse(currentSubscription.Text) != 0)
					{
						channelBandwidthReq = int.Parse(currentSubscription.Text);
					}
					else
					{
						channelBandwidthReq = bwRequested;
					}
				
					if (toe1Assigned.SelectedItem.ToString() != assignedToe && lastToe1Index != toe1Assigned.SelectedIndex)
					{
						if (MessageBox.Show("Confirm if you would you like to assign " + toe1Assigned.SelectedItem.ToString() +" ?", 
							"K2 System Configuration",
							MessageBoxButtons.YesNo, 
							MessageBoxIcon.Question) == DialogResult.Yes)
						{
							// index stays 0 if the IP is in neither pool, so the assignment below
							// then uses the first pool entry.
							for (int i=0; i < toePool1.Count; i ++)
							{
								ToeInfoStruct info = (ToeInfoStruct)toePool1[i];
								if (info.ipAddress == toe1Assigned.SelectedItem.ToString())
								{
									if ((info.subscribedBw + channelBandwidthReq) > info.subscribableBw)
									{
										MessageBox.Show("The assigned TOE cannot accommodate the bandwidth requested by this client. Failed to reassign TOE.", "Error", 
											MessageBoxButtons.OK, MessageBoxIcon.Warning);
										// Restoring the old index raises this handler again, which
										// returns early because the index now equals
										// lastToe1Index.
										toe1Assigned.SelectedText = assignedToe;
										toe1Assigned.SelectedIndex = lastToe1Index;
										return;
									}
									else
									{
										index = i;
										break;
									}
								}
							}
							// For generic types the combo box may list backup-group portals, which
							// live in toePool2, so that pool is searched too and its index
							// replaces the one found above.
							if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                                device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                                device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
							{                 
								for (int i=0; i < toePool2.Count; i ++)
								{
									ToeInfoStruct info = (ToeInfoStruct)toePool2[i];
									if (info.ipAddress == toe1Assigned.SelectedItem.ToString())
									{
										if ((info.subscribedBw + channelBandwidthReq) > info.subscribableBw)
										{
											MessageBox.Show("The assigned TOE cannot accommodate the bandwidth requested by this client. Failed to reassign TOE.", "Error", 
												MessageBoxButtons.OK, MessageBoxIcon.Warning);
											toe1Assigned.SelectedText = assignedToe;
											toe1Assigned.SelectedIndex = lastToe1Index;
											return;
										}
										else
										{
											index = i;
											break;
										}
									}
								}
							}
							string oldToeToDelete = String.Empty;
							// An old subscription is released only if a different portal had been
							// assigned before.
							if (lastToe1Index != toe1Assigned.SelectedIndex && lastToe1Index != -1)
							{
								oldToeToDelete = assignedToe;
							}
							bool bSuccess = true;
							if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                                device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                                device.DeviceType == DeviceTypeEnum.StratusServer.ToString() ||
                                device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
							{
								// The group decides which pool the index refers to: toePool1 for
								// primary, toePool2 for backup.
								if (primaryGrpBtn.Checked == true)
								{
									bSuccess = AssignPrimaryTOE(index, channelBandwidthReq);
								}
								else
								{
									bSuccess = AssignBackupTOE(index, channelBandwidthReq);
								}
							}
							else
							{
								bSuccess = AssignRedundantTOEs(index, channelBandwidthReq);
							}
							if (bSuccess == true && oldToeToDelete != String.Empty)
							{
								// A redundant MX or SummitCapture device also holds the paired
								// backup portal at the same index, so that portal's share is
								// released as well.
								if ((device.DeviceType == DeviceTypeEnum.MX.ToString() || 
									device.DeviceType == DeviceTypeEnum.SummitCapture.ToString()) && sanDesc.Redundant == true)
								{
									DeleteCurrentToeSubscription(oldToeToDelete, true);								
								}
								else
								{
									DeleteCurrentToeSubscription(oldToeToDelete, false);
								}
							}
							
							if (bSuccess == false)
							{
								toe1Assigned.SelectedIndex = lastToe1Index;
							}
						}
						else
						{
							toe1Assigned.SelectedIndex = lastToe1Index;
						}
					}
				}
			}
		}

		/// <summary>
		/// Subtracts the current subscription label from the entry with this IP in toePool1, or
		/// failing that in toePool2, and updates its list row. When found in toePool1 with
		/// bMxRedundant set, the toePool2 entry at the same index is reduced too. Returns false
		/// only when that backup index does not exist.
		/// </summary>
		private bool DeleteCurrentToeSubscription(string toeIp, bool bMxRedundant)
		{
			bool bSuccess = true;
			bool found = false;
			int index = 0;
			for (int i=0; i < toePool1.Count; i ++)
			{
				ToeInfoStruct info = (ToeInfoStruct)toePool1[i];
				if (info.ipAddress == toeIp)
				{
					info.subscribedBw = info.subscribedBw - int.Parse(currentSubscription.Text);
					toePool1[i] = info;
					UpdateListViewSubscription(info.ipAddress, false);
					found = true;
					index = i;
					break;
				}
			}
			if (found == false)
			{
				for (int i=0; i < toePool2.Count; i ++)
				{
					ToeInfoStruct info = (ToeInfoStruct)toePool2[i];
					if (info.ipAddress == toeIp)
					{
						info.subscribedBw = info.subscribedBw - int.Parse(currentSubscription.Text);
						toePool2[i] = info;						
						UpdateListViewSubscription(info.ipAddress, false);
						break;
					}
				}
			}
			else if (bMxRedundant == true)
			{
				if (toePool2.Count <= index)
				{
					MessageBox.Show(this, "Not able to find the corresponding TOE on the backup.", 
						"K2 System Configuration",
						MessageBoxButtons.OK, 
						MessageBoxIcon.Warning);
					return (false);
				}
				ToeInfoStruct info = (ToeInfoStruct)toePool2[index];
				info.subscribedBw = info.subscribedBw - int.Parse(currentSubscription.Text);
				toePool2[index] = info;						
				UpdateListViewSubscription(info.ipAddress, false);
			}
			
			return (bSuccess);
		}

		/// <summary>
		/// Adds the subscription label to, or subtracts it from, the subscribed column of every row
		/// with this IP, and recomputes available as bridge capacity minus the new subscribed
		/// value. For example, capacity 100, subscribed 30 and adding 25 gives 55 subscribed and 45
		/// available. Callers must set the label to the amount first.
		/// </summary>
		private void UpdateListViewSubscription(string ipAddress, bool bAdd)
		{
			ListView.ListViewItemCollection items = targetlistView.Items;
			int availableBw = 0;
			foreach (ListViewItem item in items)
			{
				if (item.SubItems[1].Text == ipAddress)
				{
					int bandwidth = 100;
					// Queries the bridge for each matching row; the capacity stays 100 when the
					// query fails.
					GetServerToeBandwidth(item.SubItems[0].Text, out bandwidth);
					if (bAdd == true)
					{
						int subscribedBw = int.Parse(item.SubItems[2].Text);
						subscribedBw = subscribedBw + int.Parse(currentSubscription.Text);
						item.SubItems[2].Text = subscribedBw.ToString();
						availableBw = bandwidth - subscribedBw;
						item.SubItems[3].Text = availableBw.ToString();
					}
					else
					{
						int subscribedBw = int.Parse(item.SubItems[2].Text);
						subscribedBw = subscribedBw - int.Parse(currentSubscription.Text);
						item.SubItems[2].Text = subscribedBw.ToString();
						availableBw = bandwidth - subscribedBw;
						item.SubItems[3].Text = availableBw.ToString();
					}
				}
			}
		}

		/// <summary>
		/// Unlike UpdateListViewSubscription, writes an absolute total rather than applying a
		/// delta; available becomes capacity minus that total.
		/// </summary>
		private void SetListViewSubscription(string ip, int changedBw)
		{
			ListView.ListViewItemCollection items = targetlistView.Items;
			foreach (ListViewItem item in items)
			{
				if (item.SubItems[1].Text == ip)
				{
					int bandwidth = 100;
					GetServerToeBandwidth(item.SubItems[0].Text, out bandwidth);
					item.SubItems[2].Text = changedBw.ToString();

					int bwAvailable = 0;
					bwAvailable = bandwidth - int.Parse(changedBw.ToString());

					item.SubItems[3].Text = bwAvailable.ToString();
				}
			}
		}

		/// <summary>
		/// Appends an iSCSIInitiatorConfiguration element with an empty Toe1 child, plus Toe2 for
		/// redundant or K2SAN systems, and a PrimaryPool attribute for generic types. No
		/// BandwidthSubscription is set here, so the query in OnSetActive matches the element only
		/// after SaveInitiatorConfig has written one.
		/// </summary>
		private void CreateInitiatorNode()
		{
			if (xmlNodeCreated == false)
			{
				string deviceQuery = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname);
                // Create an XML node for this client's initiator configuration settings
				XmlElement devConfiguration = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(deviceQuery);
				// The device's DeviceConfiguration element must exist; a null result would make
				// AppendChild throw.
				XmlElement iScsiInitConfigElement = sanDesc.SANConfigXmlDoc.CreateElement("iSCSIInitiatorConfiguration");
				devConfiguration.AppendChild(iScsiInitConfigElement);
				// Create and initialize a nested containers
				XmlElement iScsiToe1Param = sanDesc.SANConfigXmlDoc.CreateElement("Toe1");
				iScsiInitConfigElement.AppendChild(iScsiToe1Param);
				if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
				{
                    // Non-redundant configurations have just a primary nic. Redundant configs have a primary and backup nic.
					XmlElement iScsiToe2Param = sanDesc.SANConfigXmlDoc.CreateElement("Toe2");
					iScsiInitConfigElement.AppendChild(iScsiToe2Param);
				}
				if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                    device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                    device.DeviceType == DeviceTypeEnum.StratusServer.ToString() ||
                    device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
				{
					// Records the chosen group so OnSetActive and PopulateAllTOELists can restore
					// it.
					XmlAttribute poolAttr = sanDesc.SANConfigXmlDoc.CreateAttribute("PrimaryPool");
					if (primaryGrpBtn.Checked == true)
					{
						poolAttr.Value = bool.TrueString;
					}
					else
					{
						poolAttr.Value = bool.FalseString;
					}
					iScsiInitConfigElement.Attributes.SetNamedItem(poolAttr);
				}
				xmlNodeCreated = true;
			}
		}

		/// <summary>
		/// Writes each pool entry's subscribedBw into every HBA whose IP matches, ignoring letter
		/// case. toePool2 is written only for redundant or K2SAN systems, after toePool1, so a
		/// toePool2 value wins for any IP present in both pools.
		/// </summary>
		private void SaveTOESubscription()
		{
			string query = @"/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration/iSCSIHBA";
			XmlNodeList hbas = sanDesc.SANConfigXmlDoc.SelectNodes(query);
			foreach (XmlElement hba in hbas)
			{
				string ip = hba.GetAttribute("IPAddress");
				for (int i=0; i < toePool1.Count; i ++)
				{
					ToeInfoStruct info = (ToeInfoStruct)toePool1[i];
					if (String.Compare(info.ipAddress, ip, true) == 0)
					{
						hba.SetAttribute("BandwidthSubscribed", info.subscribedBw.ToString());
					}
				}
			}
			if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
			{
				foreach (XmlElement hba in hbas)
				{
					string ip = hba.GetAttribute("IPAddress");
					for (int i=0; i < toePool2.Count; i ++)
					{
						ToeInfoStruct info = (ToeInfoStruct)toePool2[i];
						if (String.Compare(info.ipAddress, ip, true) == 0)
						{
							hba.SetAttribute("BandwidthSubscribed", info.subscribedBw.ToString());
						}
					}
				}
			}
		}

		/// <summary>
		/// Does nothing if the device has no initiator element. It writes the subscription and the
		/// Toe1 IP, and the Toe2 IP for redundant MX, SummitCapture or StratusServer devices. It
		/// then replaces the old input element with a copy of bandwidthInput. The Toe1 child, and
		/// Toe2 where used, must exist.
		/// </summary>
		private void SaveInitiatorConfig()
		{
			string query = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration", device.Hostname);
			XmlElement initiator = sanDesc.SANConfigXmlDoc.SelectSingleNode(query) as XmlElement;
			if (initiator != null)
			{	
				initiator.SetAttribute("BandwidthSubscription", currentSubscription.Text);
				XmlElement toe1 = (XmlElement)initiator.SelectSingleNode("Toe1");
				toe1.SetAttribute("IPAddress", toe1Assigned.SelectedItem.ToString());
				if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
				{
					if (device.DeviceType == DeviceTypeEnum.MX.ToString() || 
						device.DeviceType == DeviceTypeEnum.SummitCapture.ToString() ||
						device.DeviceType == DeviceTypeEnum.StratusServer.ToString())
					{
						XmlElement toe2 = (XmlElement)initiator.SelectSingleNode("Toe2");
						toe2.SetAttribute("IPAddress", toe2Assigned.SelectedItem.ToString());			
					}
				}
				// Remove the old subnet bw input element
				XmlNode oldInputElement = null;
				if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                    device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                    device.DeviceType == DeviceTypeEnum.StratusServer.ToString() ||
                    device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
				{
					oldInputElement = initiator.SelectSingleNode("GenericiSCSIClientBandwidthInput");
				}
				else
				{
					oldInputElement = initiator.SelectSingleNode("MXiSCSIClientBandwidthInput");
				}
				if (oldInputElement != null)
				{
					initiator.RemoveChild(oldInputElement);
				}

				if (bandwidthInput.DocumentElement != null)
				{
					// ImportNode is needed because bandwidthInput is a separate XmlDocument;
					// appending its node directly would throw.
					XmlNode newNode = sanDesc.SANConfigXmlDoc.ImportNode(bandwidthInput.DocumentElement, true);
					initiator.AppendChild(newNode);
				}
			}
		}

		/// <summary>
		/// Removes all existing initiator configuration on the device before new portals are added.
		/// A false result or an exception shows the same message, and returns true only on success.
		/// </summary>
		private bool PurgeInitiator()
		{
			bool bSuccess = false;
			try
			{
				if (InitiatorConfiguration.PurgeInitiatorConfiguration() == false)
				{
                    MessageBox.Show("Failed to remove existing initiator configuration. If you are using Windows 2008 R2 or later, ensure the Microsoft iSCSI initiator service is enabled. See the event log on the device for more information. Or try manually deleting the following configuration using the Microsoft iSCSI Initiator software" + Environment.NewLine + "On the Discovery tab - remove all target portals" + Environment.NewLine + "On the Persistent Targets tab - remove all persistent targets" + Environment.NewLine + "On the Bound Volumes tab - clear all devices." + Environment.NewLine + "A reboot is necessary for the manual clear to take effect.", "Error", 
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				else
				{
					bSuccess = true;
				}
			}
			catch (Exception ex)
			{
                MessageBox.Show("Failed to remove existing initiator configuration. If you are using Windows 2008 R2 or later, ensure the Microsoft iSCSI initiator service is enabled. See the event log on the device for more information. Or try manually deleting the following configuration using the Microsoft iSCSI Initiator software" + Environment.NewLine + "On the Discovery tab - remove all target portals" + Environment.NewLine + "On the Persistent Targets tab - remove all persistent targets" + Environment.NewLine + "On the Bound Volumes tab - clear all devices." + Environment.NewLine + "A reboot is necessary for the manual clear to take effect.", "Error", 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write("Exception - PurgeInitiator: " + ex.Message);   
			}
			return (bSuccess);
		}

		/// <summary>
		/// If this page changed any subscription, asks the SAN descriptor from the wizard to
		/// recalculate subscribed bandwidth from this device's element.
		/// </summary>
		protected internal override void OnWizardCancel()
		{
			if (bandwidthUpdated == true)
			{
				SANDescriptor desc = Wizard.GetSANConfig();
				string query = String.Format("/SAN/Device[@Hostname='{0}']", device.Hostname);
				XmlElement e = desc.SANConfigXmlDoc.SelectSingleNode(query) as XmlElement;
				if (e != null)
				{
					desc.RecalculateSubscribedBandwidth(e);					
				}
			}
		}

		/// <summary>
		/// Chooses the first entry with nothing subscribed; otherwise the lowest subscribedBw, with
		/// ties going to the earlier entry. Returns -1 if that one entry cannot take the request.
		/// For example, totals [40, 25, 30] with capacity 100 and a request of 80 pick index 1, and
		/// 25 + 80 &gt; 100 returns -1. An empty pool returns 0 unless the request exceeds 100.
		/// </summary>
		private int LocateLeastSubscribedTOEFromPool1(int bandwidthReqested)
		{
			int index = 0;
			int lastMin = 0;
			int lastMax = 100;
			for (int i=0; i < toePool1.Count; i ++)
			{
				ToeInfoStruct info = (ToeInfoStruct)toePool1[i];
				if (info.subscribedBw == 0)
				{
					// Prefer an unused pipe to a used one
					index = i;
					lastMin = info.subscribedBw;
					lastMax = info.subscribableBw;
					break;
				}
				else
				{
					if (i == 0)
					{
						index = i;
						lastMin = info.subscribedBw;
						lastMax = info.subscribableBw;
					}
					else
					{
						if (info.subscribedBw < lastMin)
						{
							index = i;
							lastMin = info.subscribedBw;
							lastMax = info.subscribableBw;
						}
					}
				}				
			}
			if ((lastMin + bandwidthReqested) > lastMax)
			{
				return (-1);
			}
			return (index);
		}

		/// <summary>
		/// Same selection rule as LocateLeastSubscribedTOEFromPool1, applied to toePool2.
		/// </summary>
		private int LocateLeastSubscribedTOEFromPool2(int bandwidthReqested)
		{
			int index = 0;
			int lastMin = 0;
			int lastMax = 100;
			for (int i=0; i < toePool2.Count; i ++)
			{
				ToeInfoStruct info = (ToeInfoStruct)toePool2[i];
				if (info.subscribedBw == 0)
				{
					// Prefer an unused pipe to a used one
					index = i;
					lastMin = info.subscribedBw;
					lastMax = info.subscribableBw;
					break;
				}
				else
				{
					if (i == 0)
					{
						index = i;
						lastMin = info.subscribedBw;
						lastMax = info.subscribableBw;
					}
					else
					{
						if (info.subscribedBw < lastMin)
						{
							index = i;
							lastMin = info.subscribedBw;
							lastMax = info.subscribableBw;
						}
					}
				}				
			}
			if ((lastMin + bandwidthReqested) > lastMax)
			{
				return (-1);
			}
			return (index);
		}

		/// <summary>
		/// Returns the initiator configuration of a StratusServer or an iScsiClient device. Any
		/// exception, including the null dereference when the device is neither type, yields null.
		/// </summary>
		private iSCSIinitiatorConfiguration InitiatorConfiguration
		{
			get 
			{
				try
				{
					if (device.DeviceType == DeviceTypeEnum.StratusServer.ToString())
					{
					    StratusServer client = device as StratusServer;
					    return  client.InitiatorConfiguration;						
					}
					else
					{
						iScsiClient client = device as iScsiClient;
						return (client.InitiatorConfiguration);
					}
				}
				catch (Exception)
				{
				}
				return (null);
			}
		}

		/// <summary>
		/// Treats entry i of both pools as a pair. Pair 0 is the starting choice; a later pair
		/// replaces it only if both members fit the request and their combined total is strictly
		/// smaller. For example, pools [50, 10] and [40, 20] with a request of 30 pick pair 1,
		/// since 30 &lt; 90. Returns -1 if toePool2 is shorter, or if the chosen pair cannot fit.
		/// </summary>
		private int LocateLeastSubscribedToePair(int bandwidthRequested)
		{
			int index = -1;
			int lastMinToe1 = 0;
			int lastMinToe2 = 0;
			int lastMaxToe1 = 100;
			int lastMaxToe2 = 100;
			for (int i=0; i < toePool1.Count; i ++)
			{
				ToeInfoStruct info1 = (ToeInfoStruct)toePool1[i];
				if (i >= toePool2.Count)
				{
                    return -1;
				}
				ToeInfoStruct info2 = (ToeInfoStruct)toePool2[i];

				if (i == 0)
				{
					index = i;
					lastMinToe1 = info1.subscribedBw;
					lastMinToe2 = info2.subscribedBw;
					lastMaxToe1 = info1.subscribableBw;
					lastMaxToe2 = info2.subscribableBw;
				}				
				if (info1.subscribedBw + bandwidthRequested <= info1.subscribableBw && info2.subscribedBw + bandwidthRequested <= info2.subscribableBw && i != 0)	// i=0 is the safety net..
				{
					if (info1.subscribedBw + info2.subscribedBw < lastMinToe1 + lastMinToe2)
					{
						index = i;
						lastMinToe1 = info1.subscribedBw;
						lastMinToe2 = info2.subscribedBw;
						lastMaxToe1 = info1.subscribableBw;
						lastMaxToe2 = info2.subscribableBw;
					}
				}
			}
			if ((lastMinToe1 + bandwidthRequested <= lastMaxToe1) && (lastMinToe2 + bandwidthRequested <= lastMaxToe2))
			{
				return (index);
			}
			return (-1);
		}

		/// <summary>
		/// Needs at least one primary portal. Redundant or K2SAN systems must pass DoSubnetsMatch
		/// and get a portal pair; others get a single primary portal. Track counts go to the device
		/// first. Outside XsanSAN the assignment happens at once. In XsanSAN the user confirms;
		/// answering No stores the amount in bwRequested and enables the combo box for a manual
		/// choice.
		/// </summary>
		private void AssignLeastSubscribedTOEForMXClient(int totalBandwidthRequested, int numAud, int numAnc)
		{
			if (toePool1.Count <= 0)
			{
				MessageBox.Show("There are no primary iSCSI bridge servers on the same media subnet as this client. Check this client\'s media network configuration.", "K2 System Configuration",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			int index = 0;
			string toe1 = String.Empty;
			string toe2 = String.Empty;
			if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
			{
				if (DoSubnetsMatch() == false)
				{
					MessageBox.Show("The number of available primary iSCSI ports must be the same as the number of backup iSCSI ports. Also, check if this client\'s media network connection subnets match one or more sets of primary and backup iSCSI ports. Click the \"View Subnets\" button to see potential bridge servers for this client.", "K2 System Configuration",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				index = LocateLeastSubscribedToePair(totalBandwidthRequested);
				if (index == -1)
				{
					MessageBox.Show("Could not locate iSCSI port(s) that will support this client's bandwidth needs. ", "K2 System Configuration",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				ToeInfoStruct primaryInfo = (ToeInfoStruct)toePool1[index];
				toe1 = primaryInfo.ipAddress;
				ToeInfoStruct backupInfo = (ToeInfoStruct)toePool2[index];
				toe2 = backupInfo.ipAddress;
			}
			else
			{
				index = LocateLeastSubscribedTOEFromPool1(totalBandwidthRequested);
				if (index ==-1)
				{
					MessageBox.Show("Could not locate iSCSI port(s) that will support this client's bandwidth needs. ", "K2 System Configuration",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				toe1 = ((ToeInfoStruct)toePool1[index]).ipAddress;
			}
			try
			{
				// Exceptions here are ignored, so a failure to store the track counts does not
				// stop the portal assignment.
				DeviceBase mx = device as DeviceBase;
				if (mx != null)
				{
					mx.SetBandwidthParams(numAud, numAnc); 
				}
				else
				{
					Summit summit = device as Summit;
					if (summit != null)
					{
						summit.SetBandwidthParams(numAud, numAnc); 
					}
				}
			}
			catch (Exception)
			{
			}


			if (sanDesc.SANType != SANTypeEnum.XsanSAN.ToString())
			{
				AssignRedundantTOEs(index, totalBandwidthRequested);
			}
			else
			{
				if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
				{
					if (MessageBox.Show("Confirm if you would you like to assign " + toe1 + " and " + toe2 + " ?  If you would like to manually choose your iSCSI port, then click No and select the port from the drop down list on this page", "K2 System Configuration",
						MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						AssignRedundantTOEs(index, totalBandwidthRequested);
					}
					else
					{
						bwRequested = totalBandwidthRequested;
						toe1Assigned.Enabled = true;
					}
				}
				else
				{
					if (MessageBox.Show("Confirm if you would you like to assign " + toe1 +" ?  If you would like to manually choose your iSCSI port, then click No and select the port from the drop down list on this page", "K2 System Configuration",
						MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						AssignRedundantTOEs(index, totalBandwidthRequested);
					}
					else
					{
						bwRequested = totalBandwidthRequested;
						toe1Assigned.Enabled = true;
					}
				}
			}			
		}

		/// <summary>
		/// The group chooses the pool: toePool1 for primary, toePool2 for backup. The
		/// least-subscribed entry with room is assigned at once outside XsanSAN, or after
		/// confirmation in XsanSAN. Declining stores the amount and enables toe1Assigned in both
		/// groups, since generic clients list either group's portals there.
		/// </summary>
		private void AssignLeastSubscribedTOEForGenericClient(int totalBandwidthRequested)
		{
			string toe1 = String.Empty;
			string toe2 = String.Empty;
			if (primaryGrpBtn.Checked == true)
			{
				if (toePool1.Count <= 0)
				{
					MessageBox.Show("There are no primary iSCSI bridge servers on the same media subnet as this client. Check your media network configuration.", "K2 System Configuration",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				int index = 0;
				index = LocateLeastSubscribedTOEFromPool1(totalBandwidthRequested);
				if (index == -1)
				{
					MessageBox.Show("Could not locate iSCSI port(s) that will support this client's bandwidth needs. ", "K2 System Configuration",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				ToeInfoStruct info = (ToeInfoStruct)toePool1[index];
				toe1 = info.ipAddress;

				if (sanDesc.SANType != SANTypeEnum.XsanSAN.ToString())
				{
					AssignPrimaryTOE(index, totalBandwidthRequested);
				}
				else
				{
					if (MessageBox.Show("Confirm if you would you like to assign " + toe1 +" ?  If you would like to manually choose your iSCSI port, then click No and select the port from the drop down list on this page", "K2 System Configuration",
					MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						AssignPrimaryTOE(index, totalBandwidthRequested);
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
				if (toePool2.Count <= 0)
				{
					MessageBox.Show("There are no backup iSCSI bridge servers on the same media subnet as this client. Check your media network configuration.", "K2 System Configuration",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				int index = 0;
				index = LocateLeastSubscribedTOEFromPool2(totalBandwidthRequested);
				if (index == -1)
				{
					MessageBox.Show("Could not locate iSCSI port(s) that will support this client's bandwidth needs. ", "K2 System Configuration",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				toe2 = ((ToeInfoStruct)toePool2[index]).ipAddress;
				if (sanDesc.SANType != SANTypeEnum.XsanSAN.ToString())
				{
					AssignBackupTOE(index, totalBandwidthRequested);
				}
				else
				{
					if (MessageBox.Show("Confirm if you would you like to assign " + toe2 +" ?  If you would like to manually choose your iSCSI port, then click No and select the port from the drop down list on this page", "K2 System Configuration",
						MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						AssignBackupTOE(index, totalBandwidthRequested);
					}
					else
					{
						bwRequested = totalBandwidthRequested;
						toe1Assigned.Enabled = true;
					}
				}
			}			
		}

		/// <summary>
		/// Same shift as ModifyBandwidthSubscriptionForMXClient (old total minus current plus new,
		/// capped at subscribableBw), applied to the selected portal in the group's pool. The
		/// selection is always read from toe1Assigned. Nothing changes if that IP is not in the
		/// pool.
		/// </summary>
		private void ModifyBandwidthSubscriptionForGenericClient(int changedBandwidth)
		{
			if (primaryGrpBtn.Checked == true)
			{
				for (int i=0; i < toePool1.Count; i ++)
				{
					ToeInfoStruct info = (ToeInfoStruct)toePool1[i];
					if (info.ipAddress == toe1Assigned.SelectedItem.ToString())
					{
						if ((info.subscribedBw - int.Parse(currentSubscription.Text)) + changedBandwidth > info.subscribableBw)
						{
							MessageBox.Show("The modified bandwidth requested by this client would oversubscribe its currently assigned iSCSI target port. Readjust your bandwidth needs.", "Error", 
								MessageBoxButtons.OK, MessageBoxIcon.Warning);
							return;
						}
						else
						{
							info.subscribedBw = (info.subscribedBw - int.Parse(currentSubscription.Text)) + changedBandwidth;
							toePool1[i] = info;
							trapper.ReportChange("Bandwidth requirement for " + device.Hostname + " changed from " + currentSubscription.Text + " to " + info.subscribedBw
								+ " on iSCSI port " + info.ipAddress);
							SetListViewSubscription(info.ipAddress, info.subscribedBw);
							bandwidthUpdated = true;
						}
						currentSubscription.Text = changedBandwidth.ToString();
						break;
					}
				}
			}
			else
			{
				for (int i=0; i < toePool2.Count; i ++)
				{
					ToeInfoStruct info = (ToeInfoStruct)toePool2[i];
					if (info.ipAddress == toe1Assigned.SelectedItem.ToString())
					{
						if ((info.subscribedBw - int.Parse(currentSubscription.Text)) + changedBandwidth > info.subscribableBw)
						{
							MessageBox.Show("The modified bandwidth requested by this client would oversubscribe its currently assigned iSCSI target port. Readjust your bandwidth needs.", "Error", 
								MessageBoxButtons.OK, MessageBoxIcon.Warning);
							return;
						}
						else
						{
							info.subscribedBw = (info.subscribedBw - int.Parse(currentSubscription.Text)) + changedBandwidth;
							toePool2[i] = info;
							trapper.ReportChange("Bandwidth requirement for " + device.Hostname + " changed from " + currentSubscription.Text + " to " + info.subscribedBw
								+ " on iSCSI port " + info.ipAddress);
							SetListViewSubscription(info.ipAddress, info.subscribedBw);
							bandwidthUpdated = true;
						}
						currentSubscription.Text = changedBandwidth.ToString();
						break;
					}
				}
			}
		}

		private bool VerifyTOECount()
		{
			if (toePool1.Count == 0)
			{
				return (false);
			}

			if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
			{
				if (toePool1.Count != toePool2.Count)
				{
					return (false);
				}
			}

			return (true);
		}

		/// <summary>
		/// Checks the primary entry, and for redundant or K2SAN systems the backup entry at the
		/// same index. It then purges the initiator and adds the primary, then the backup, portal.
		/// Pools, selections and list rows change only after the matching add succeeded; if the
		/// backup add fails, the primary entry is left unchanged and false is returned. toe2Info
		/// stays a placeholder when no backup is used.
		/// </summary>
		private bool AssignRedundantTOEs(int indexFromPool1, int totalBandwidthRequested)
		{
			ToeInfoStruct toe1Info = (ToeInfoStruct)toePool1[indexFromPool1];
			if ((toe1Info.subscribedBw + totalBandwidthRequested) > toe1Info.subscribableBw)
			{
				MessageBox.Show(String.Format("The bandwidth requested by this client will oversubscribe the least subscribed iSCSI target - {0}. Readjust your bandwidth needs.", toe1Info.ipAddress),
					"Error", 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return (false);
			}			
			else
			{	
				int indexFromPool2 = 0;
				ToeInfoStruct toe2Info = new ToeInfoStruct();
				toe2Info.logicalId = 0;
				toe2Info.hostname = String.Empty;
				toe2Info.ipAddress = String.Empty;
				toe2Info.subnetMask = String.Empty;
				toe2Info.subscribedBw = 0;
				toe2Info.subscribableBw = 100;
				toe2Info.subnetId = 0;

				if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
				{	
					indexFromPool2 = indexFromPool1;
					if (indexFromPool1 > toePool2.Count - 1) 
					{
						MessageBox.Show("Could not locate an iSCSI port from the backup pool that corresponds with the identified iSCSI port from the primary pool. Verify that you have an equal number of iSCSI ports on your primary and backup networks.", "Error", 
							MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return (false);
					}

					toe2Info = (ToeInfoStruct)toePool2[indexFromPool2];
					if ((toe2Info.subscribedBw + totalBandwidthRequested) > toe2Info.subscribableBw)
					{
						MessageBox.Show(String.Format("The bandwidth requested by this client will oversubscribe the least subscribed iSCSI target - {0}. Readjust your bandwidth needs.", toe2Info.ipAddress),
							"Error", 
							MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return (false);
					}
				}

				// remove current subscription				
				if (!PurgeInitiator())
				{
					return (false);
				}
				bool bSuccess = true;
				if (AssignTOE(toe1Info.ipAddress, true))
				{
					bool bSuccessBackup = true;
					if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
					{
						if (AssignTOE(toe2Info.ipAddress, false))
						{
							toe2Info.subscribedBw = toe2Info.subscribedBw + totalBandwidthRequested;
							toePool2[indexFromPool2] = toe2Info;
							// The label is set before UpdateListViewSubscription, which adds the
							// label's value to the row.
							currentSubscription.Text = totalBandwidthRequested.ToString();
							int index = toe2Assigned.FindStringExact(toe2Info.ipAddress);
							// lastToe2Index is set before SelectedIndex so
							// toe2Assigned_SelectedIndexChanged sees no new selection and does not
							// start another assignment.
							lastToe2Index = index;
							toe2Assigned.SelectedIndex = index;
							assignedToe2 = toe2Assigned.SelectedItem.ToString();
							UpdateListViewSubscription(toe2Info.ipAddress, true);
						}
						else
						{
							bSuccessBackup = false;
						}
					}
					if (bSuccessBackup == true)
					{
						toe1Info.subscribedBw = toe1Info.subscribedBw + totalBandwidthRequested;
						toePool1[indexFromPool1] = toe1Info;
						currentSubscription.Text = totalBandwidthRequested.ToString();
						int index = toe1Assigned.FindStringExact(toe1Info.ipAddress);
						// Same ordering as for the backup combo box: setting lastToe1Index first
						// keeps the change handler from reassigning.
						lastToe1Index = index;
						toe1Assigned.Enabled = true;
						toe1Assigned.SelectedIndex = index;
						assignedToe = toe1Assigned.SelectedItem.ToString();
						UpdateListViewSubscription(toe1Info.ipAddress, true);
						bandwidthUpdated = true;
					}
					else
					{
						bSuccess = false;
						MessageBox.Show("Could not complete iSCSI Initiator configuration.", "Error", 
							MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
				}
				else
				{
					bSuccess = false;
				}

				if (bSuccess == true && device.DeviceType == DeviceTypeEnum.K2Appliance.ToString())
				{
					K2Appliance s = device as K2Appliance;
					if (s != null && IsK2ASIAppliance())
					{
						// Uses the client's requested amount, not the portal total; for example a
						// request of 40 gives 100.
						double maxMXFbandwidth = (totalBandwidthRequested / 0.4);
						s.FtpConfiguration.SetCatchServerRtiosValue(Convert.ToInt32(maxMXFbandwidth));
					}
				}

				return (bSuccess);
			}
		}

		/// <summary>
		/// Assigns a single primary-group portal: checks capacity, purges the initiator, adds the
		/// portal, then updates the pool entry, label, selection and list row. For generic types it
		/// also locks the group buttons. Returns false on any failed step.
		/// </summary>
		private bool AssignPrimaryTOE(int indexFromPool1, int totalBandwidthRequested)
		{
			ToeInfoStruct toe1Info = (ToeInfoStruct)toePool1[indexFromPool1];
			if ((toe1Info.subscribedBw + totalBandwidthRequested) > toe1Info.subscribableBw)
			{
				MessageBox.Show(String.Format("The bandwidth requested by this client will oversubscribe the least subscribed iSCSI target - {0}. Readjust your bandwidth needs.", toe1Info.ipAddress),
					"Error", 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return (false);
			}			
			else
			{	
				// remove current subscription				
				if (!PurgeInitiator())
				{
					return (false);
				}
				bool bSuccess = true;
				if (AssignTOE(toe1Info.ipAddress, true))
				{
					toe1Info.subscribedBw = toe1Info.subscribedBw + totalBandwidthRequested;
					toePool1[indexFromPool1] = toe1Info;
					currentSubscription.Text = totalBandwidthRequested.ToString();
					int index = toe1Assigned.FindStringExact(toe1Info.ipAddress);
					lastToe1Index = index;
					toe1Assigned.SelectedIndex = index;
					assignedToe = toe1Assigned.SelectedItem.ToString();
					UpdateListViewSubscription(toe1Info.ipAddress, true);
					if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                        device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                        device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
					{
						primaryGrpBtn.Enabled = false;
						backupGrpBtn.Enabled = false;
					}
					bandwidthUpdated = true;
				}
				else
				{
					bSuccess = false;
				}
				return (bSuccess);
			}
		}

		/// <summary>
		/// Assigns a single backup-group portal with the same steps as AssignPrimaryTOE. Generic
		/// types list backup portals in toe1Assigned, so their selection is set there; other types
		/// use toe2Assigned.
		/// </summary>
		private bool AssignBackupTOE(int indexFromPool2, int totalBandwidthRequested)
		{
			ToeInfoStruct toe2Info = (ToeInfoStruct)toePool2[indexFromPool2];
			if ((toe2Info.subscribedBw + totalBandwidthRequested) > toe2Info.subscribableBw)
			{
				MessageBox.Show(String.Format("The bandwidth requested by this client will oversubscribe the least subscribed iSCSI target - {0}. Readjust your bandwidth needs.", toe2Info.ipAddress),
					"Error", 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return (false);
			}			
			else
			{	
				// remove current subscription				
				if (!PurgeInitiator())
				{
					return (false);
				}

				bool bSuccess = true;
				if (AssignTOE(toe2Info.ipAddress, false))
				{
					toe2Info.subscribedBw = toe2Info.subscribedBw + totalBandwidthRequested;
					toePool2[indexFromPool2] = toe2Info;
					currentSubscription.Text = totalBandwidthRequested.ToString();
					if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                        device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                        device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
					{
						int index = toe1Assigned.FindStringExact(toe2Info.ipAddress);
						lastToe1Index = index;
						toe1Assigned.SelectedIndex = index;
						assignedToe = toe1Assigned.SelectedItem.ToString();
					}
					else
					{
						int index = toe2Assigned.FindStringExact(toe2Info.ipAddress);
						lastToe2Index = index;
						toe2Assigned.SelectedIndex = index;
						assignedToe2 = toe2Assigned.SelectedItem.ToString();
					}
					UpdateListViewSubscription(toe2Info.ipAddress, true);
					if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                        device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                        device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
					{
						primaryGrpBtn.Enabled = false;
						backupGrpBtn.Enabled = false;
					}
					bandwidthUpdated = true;
				}
				else
				{
					bSuccess = false;
				}
				return (bSuccess);
			}
		}

		/// <summary>
		/// Generic types fill only toe1Assigned, from the group named by the saved PrimaryPool
		/// (primary when none is saved, in which case the box is disabled). MX, SummitCapture and
		/// StratusServer fill toe1Assigned with primary portals and toe2Assigned with backup
		/// portals.
		/// </summary>
		private void PopulateAllTOELists()
		{
			bool bPool = true;
			if (device.DeviceType == DeviceTypeEnum.K2Appliance.ToString() ||
                device.DeviceType == DeviceTypeEnum.ZeusServer.ToString() ||
                device.DeviceType == DeviceTypeEnum.iScsiClient.ToString())
			{
				string query = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration[@BandwidthSubscription]", device.Hostname);
				XmlElement xmlElementNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(query) as XmlElement;
				if (xmlElementNode != null && (xmlElementNode.GetAttribute("PrimaryPool")) != String.Empty)
				{
					bPool = bool.Parse(xmlElementNode.GetAttribute("PrimaryPool"));
				}
				else
				{
					toe1Assigned.Enabled = false;
				}
				PopulateToeList(bPool, 1);
				toe2Assigned.Enabled = false;
			}
			if (device.DeviceType == DeviceTypeEnum.MX.ToString() || 
				device.DeviceType == DeviceTypeEnum.SummitCapture.ToString() ||
				device.DeviceType == DeviceTypeEnum.StratusServer.ToString())
			{
				PopulateToeList(true, 1);
				PopulateToeList(false, 2);
			}
		}

		/// <summary>
		/// Refills one combo box with the bridge HBAs of the given group that share a network
		/// prefix with any of the client's adapters. Entries go into toePool1 or toePool2 according
		/// to primaryToes, not toeList; list 1 with backup portals therefore fills toePool2, which
		/// is cleared first. An HBA matching two adapters is added twice.
		/// </summary>
		private void PopulateToeList(bool primaryToes, int toeList)
		{
			string query = String.Empty;
			if (primaryToes == true)
			{
				query = String.Format("/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration[@IsPrimary='{0}']/iSCSIHBA", bool.TrueString);
			}
			else
			{
				query = String.Format("/SAN/Device/DeviceConfiguration/iSCSIBridgeConfiguration[@IsPrimary='{0}']/iSCSIHBA", bool.FalseString);					
			}
			if (toeList == 1)
			{
				toe1Assigned.Items.Clear();
				toePool1.Clear();
			}
			else if (toeList == 2)
			{
				toe2Assigned.Items.Clear();
				toePool2.Clear();
			}
			if (primaryToes == false)
			{
				if (toeList == 1)
				{
					toePool2.Clear();
				}
			}

			string query1 = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/NetworkConfiguration/NetworkAdapter", device.Hostname);
			XmlNodeList toes = sanDesc.SANConfigXmlDoc.SelectNodes(query);
			XmlNodeList nics = sanDesc.SANConfigXmlDoc.SelectNodes(query1);

			foreach (XmlElement nic in nics)
			{
				// GetNamedItem returns null for a missing attribute, so an adapter without
				// IPAddress or SubnetMask makes .Value throw; unparseable text is skipped instead.
				string ipattr = nic.Attributes.GetNamedItem("IPAddress").Value;
				string maskattr = nic.Attributes.GetNamedItem("SubnetMask").Value;
				IPAddress nicIp;
				IPAddress nicMask;
				try
				{
					nicIp = IPAddress.Parse(ipattr);
					nicMask = IPAddress.Parse(maskattr);
				}
				catch (FormatException)
				{
					continue;
				}
				
				uint ipSubnet = BitConverter.ToUInt32(nicIp.GetAddressBytes(), 0);
				uint mask = BitConverter.ToUInt32(nicMask.GetAddressBytes(), 0);				
				uint nicPrefix = (ipSubnet & mask);

				foreach (XmlElement toe in toes)
				{
					string ip = toe.Attributes.GetNamedItem("IPAddress").Value;
					string mask2 = toe.Attributes.GetNamedItem("SubnetMask").Value;
					IPAddress toeIp;
					IPAddress toeMask;
					try
					{
						toeIp = IPAddress.Parse(ip);
						toeMask = IPAddress.Parse(mask2);
					}
					catch (FormatException)
					{
						continue;
					}

					uint ipToeSubnet = BitConverter.ToUInt32(toeIp.GetAddressBytes(), 0);
					uint mask2Toe = BitConverter.ToUInt32(toeMask.GetAddressBytes(), 0); 
					uint toePrefix = (ipToeSubnet & mask2Toe);


					if (nicPrefix == toePrefix)
					{						
						if (toeList == 1)
						{
							toe1Assigned.Items.Add(ip);
						}
						else if (toeList == 2)
						{
							toe2Assigned.Items.Add(ip);
						}
						ToeInfoStruct info;
						int subscribedBw = int.Parse(toe.GetAttribute("BandwidthSubscribed")); 
						info.hostname = toe.ParentNode.ParentNode.ParentNode.Attributes.GetNamedItem("Hostname").Value; 
						info.ipAddress = toe.GetAttribute("IPAddress"); 
						info.subnetMask = toe.GetAttribute("SubnetMask");
						info.logicalId = int.Parse(toe.GetAttribute("LogicalId")); 
						info.subscribedBw = subscribedBw; 
						// subscribableBw comes from the bridge, or 100 when the bridge cannot be
						// queried.
						GetServerToeBandwidth(info.hostname, out info.subscribableBw);
						// SubnetId is read from the parent iSCSIBridgeConfiguration and defaults
						// to 0; DoSubnetsMatch compares it between paired entries.
						if (toe.ParentNode.Attributes.GetNamedItem("SubnetId") != null)
						{
							info.subnetId = int.Parse(toe.ParentNode.Attributes.GetNamedItem("SubnetId").Value);
						}
						else
						{
							info.subnetId = 0;
						}
						if (primaryToes == true)
						{
							toePool1.Add(info);
						}
						else
						{
							toePool2.Add(info);
						}

					}
				}
			}
		}

		/// <summary>
		/// In a navigable wizard, selecting the primary group reloads toe1Assigned and toePool1
		/// with primary portals.
		/// </summary>
		private void primaryGrpBtn_CheckedChanged(object sender, System.EventArgs e)
		{
			if (primaryGrpBtn.Checked == true && Wizard.IsNavigableWizard == true)
			{
				toe1Assigned.Items.Clear();
				PopulateToeList(true, 1);
			}
		}

		/// <summary>
		/// Selecting the backup group reloads toe1Assigned with backup portals, stored in toePool2.
		/// </summary>
		private void backupGrpBtn_CheckedChanged(object sender, System.EventArgs e)
		{
			if (backupGrpBtn.Checked == true && Wizard.IsNavigableWizard == true)
			{
				toe1Assigned.Items.Clear();
				PopulateToeList(false, 1);
			}
		}

		/// <summary>
		/// Manual pick in the second combo box, with the same amount rule, guard and revert
		/// behaviour as toe1Assigned_SelectedIndexChanged. Only toePool2 is searched, and
		/// assignment always goes through AssignBackupTOE, which sets toe2Assigned for these device
		/// types.
		/// </summary>
		private void toe2Assigned_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (toe2Assigned.SelectedIndex == -1)
			{
				if (bwRequested == 0)
				{
					MessageBox.Show("Please enter the bandwidth that the client expects to use", "Error", 
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			else
			{
				if (bwRequested == 0 && (int.Parse(currentSubscription.Text) == 0))
				{
					MessageBox.Show("Please enter the bandwidth that the client expects to use", "Error", 
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				else
				{
					int index = 0;
					int channelBandwidthReq = 0;
					if (int.Parse(currentSubscription.Text) != 0)
					{
						channelBandwidthReq = int.Parse(currentSubscription.Text);
					}
					else
					{
						channelBandwidthReq = bwRequested;
					}
				
					// Both conditions must hold, so selections made in code by AssignRedundantTOEs
					// or AssignBackupTOE, which set lastToe2Index first, do not re-enter.
					if (toe2Assigned.SelectedItem.ToString() != assignedToe2 && lastToe2Index != toe2Assigned.SelectedIndex)
					{
						if (MessageBox.Show("Confirm if you would you like to assign " + toe2Assigned.SelectedItem.ToString() +" ?", 
							"K2 System Configuration",
							MessageBoxButtons.YesNo, 
							MessageBoxIcon.Question) == DialogResult.Yes)
						{
							for (int i=0; i < toePool2.Count; i ++)
							{
								ToeInfoStruct info = (ToeInfoStruct)toePool2[i];
								if (info.ipAddress == toe2Assigned.SelectedItem.ToString())
								{
									if ((info.subscribedBw + channelBandwidthReq) > info.subscribableBw)
									{
										MessageBox.Show("The assigned TOE cannot accommodate the bandwidth requested by this client. Failed to reassign TOE.", "Error", 
											MessageBoxButtons.OK, MessageBoxIcon.Warning);
										toe2Assigned.SelectedText = assignedToe2;
										toe2Assigned.SelectedIndex = lastToe2Index;
										return;
									}
									else
									{
										index = i;
										break;
									}
								}
							}
							string oldToeToDelete = String.Empty;
							if (lastToe2Index != toe2Assigned.SelectedIndex && lastToe2Index != -1)
							{
								oldToeToDelete = assignedToe2;
							}
							bool bSuccess = true;

							bSuccess = AssignBackupTOE(index, channelBandwidthReq);

							if (bSuccess == true && oldToeToDelete != String.Empty)
							{
								if ((device.DeviceType == DeviceTypeEnum.MX.ToString() || 
									device.DeviceType == DeviceTypeEnum.SummitCapture.ToString() ||
									device.DeviceType == DeviceTypeEnum.StratusServer.ToString()) && sanDesc.Redundant == true)
								{
									DeleteCurrentToeSubscription(oldToeToDelete, true);								
								}
								else
								{
									DeleteCurrentToeSubscription(oldToeToDelete, false);
								}
							}
							
							if (bSuccess == false)
							{
								toe2Assigned.SelectedIndex = lastToe2Index;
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
		/// Only for redundant or K2SAN systems with MX, SummitCapture or StratusServer devices: the
		/// pools must have the same length and every pair must share a subnetId. For example,
		/// subnetIds [1, 2] and [1, 3] fail at index 1. All other cases return true.
		/// </summary>
		private bool DoSubnetsMatch()
		{
			bool bMatchStatus = true;
			if (toePool1.Count != toePool2.Count)
			{
				if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
				{
					if (device.DeviceType == DeviceTypeEnum.MX.ToString() || device.DeviceType == DeviceTypeEnum.SummitCapture.ToString() ||
						device.DeviceType == DeviceTypeEnum.StratusServer.ToString())
					{
						return (false);
					}
				}
			}
			if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.K2SAN.ToString())
			{
				if (device.DeviceType == DeviceTypeEnum.MX.ToString() || device.DeviceType == DeviceTypeEnum.SummitCapture.ToString() ||
					device.DeviceType == DeviceTypeEnum.StratusServer.ToString())
				{
					for (int i=0; i < toePool1.Count; i ++)
					{
						ToeInfoStruct info1 = (ToeInfoStruct)toePool1[i];
						ToeInfoStruct info2 = (ToeInfoStruct)toePool2[i];
						if (info1.subnetId != info2.subnetId)
						{
							bMatchStatus = false;
							break;
						}
					}
				}
			}

			return (bMatchStatus);
		}

		/// <summary>
		/// Allows one subnet dialog at a time. It receives the live pool lists and a text copy of
		/// the current XML, and is shown modeless so the page stays usable.
		/// </summary>
		private void subnetViewBtn_Click(object sender, System.EventArgs e)
		{
			if (subnetDlgClosed == true && dlg == null)
			{
                dlg = new ClientSubnetDlg();
                dlg.ToeList1 = toePool1;
                dlg.ToeList2 = toePool2;
                dlg.ConfigXML = sanDesc.SANConfigXmlDoc.OuterXml;
                dlg.Closed += new EventHandler(dlg_Closed);
                dlg.Show();
                subnetDlgClosed = false;
			}
		}

        /// <summary>
        /// Disposes the dialog and clears the field so the button can open a new one; this also
        /// runs when OnKillActive closes it.
        /// </summary>
        private void dlg_Closed(object sender, System.EventArgs e)
        {
            subnetDlgClosed = true;
            if (dlg != null)
            {
                dlg.Dispose();
                dlg = null;
            }
        }

		/// <summary>
		/// True only when this device's element has a K2ApplianceType attribute equal to the K2ASI
		/// enum name.
		/// </summary>
		private bool IsK2ASIAppliance()
		{
			bool bIsK2ASI = false;
			string query = String.Format(@"//SAN//Device[@Hostname='{0}']", device.Hostname);
			XmlNode n = sanDesc.SANConfigXmlDoc.SelectSingleNode(query);
			if (n != null && n.Attributes.GetNamedItem("K2ApplianceType") != null)
			{
				string type = n.Attributes.GetNamedItem("K2ApplianceType").Value;
				if (type == ApplianceTypeEnum.K2ASI.ToString())
				{
					bIsK2ASI = true;
				}
			}

			return (bIsK2ASI);
		}

		/// <summary>
		/// Queries a bridge for its capacity, returning false when construction or the query
		/// throws. bandwidth is 100 unless GetToeBandwidth supplies another value; callers ignore
		/// the return value and use bandwidth directly.
		/// </summary>
		private bool GetServerToeBandwidth(string servername, out int bandwidth)
		{
			bandwidth = 100;
			BridgeConfiguration bridge = null;
			try
			{
				bridge = new BridgeConfiguration(servername);
				bridge.GetToeBandwidth(out bandwidth);
			}
			catch (Exception)
			{
				return (false);
			}

			return (true);
		}
	}
}
