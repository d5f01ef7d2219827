/*
 * A wizard page that lists the software installed on a Stratus server, marks which packages the
 * device's roles require, and checks them before the wizard moves on.
 * PopulateInstalledSoftwareList fetches the device's software configuration XML through the device
 * object, or falls back to the copy cached in the SAN document. It fills the list view and sets
 * rolesList and one installed flag per known package. ValidateInstalledSoftware turns those flags
 * into pass or fail lines in the shared report form. OnSetActive and the Check Software button
 * both repopulate the list. Next validates and only proceeds when every line passes, and
 * OnKillActive copies the fetched XML into the SAN document and hands the document and device back
 * to the wizard.
 */
using System;
using System.Xml;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// ServerSwConfigPg page for the StratusControlPanel wizard
	/// </summary>
	public class StratusServerSwConfigPg : WizardPage
	{
		/// <summary>
		/// Fetched from the wizard on each activation, and written back through Wizard.SetSANConfig
		/// in OnKillActive.
		/// </summary>
		SANDescriptor sanDesc;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button verifyBtn;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.ListView swlistView;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label osVersion;
		/// <summary>
		/// The wizard's device cast to StratusServer. It is null when the device is another type,
		/// and in that case OnSetActive returns false before anything else uses it.
		/// </summary>
		StratusServer device;
		/// <summary>
		/// Guards CreateSoftwareConfigurationNode so that it appends at most one
		/// SoftwareConfiguration element per page instance.
		/// </summary>
		bool xmlNodeCreated = false;
		/// <summary>
		/// The installed flags are set by PopulateInstalledSoftwareList and read by
		/// ValidateInstalledSoftware. All start false, and a flag keeps its last value when its
		/// package is absent from the fetched list.
		/// </summary>
		bool gvfsmswInstalled = false;
		bool fsmswInstalled = false;
		bool iscsiInitInstalled = false;
		bool mpioInstalled = false;
		bool fsclientswInstalled = false;
		/// <summary>
		/// Holds the raw XML returned by the device. It stays empty, or is reset to empty on an
		/// exception, when no reply was parsed, and an empty value tells OnKillActive to copy
		/// nothing.
		/// </summary>
		string swConfig = "";
		/// <summary>
		/// Holds the device's RoleType strings. They are appended on every populate call and never
		/// cleared, so repeated activations add duplicates; every use is an IndexOf presence test,
		/// which duplicates don't change.
		/// </summary>
		ArrayList rolesList = new ArrayList();
		/// <summary>
		/// One report form is shared by OnWizardNext and VerifyBtn_Click, and each of them calls
		/// ClearAll before adding lines.
		/// </summary>
		ValidationReportFrm report = new ValidationReportFrm();
        /// <summary>
        /// Required designer variable.
        /// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// ctor
		/// </summary>
		public StratusServerSwConfigPg()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}
		/// <summary>
		/// Overridden Dispose
		/// </summary>
		/// <param name="disposing"></param>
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

		#region Wizard Framework Event Handlers
		//**************************************************************************
		//*	<method> OnSetActive
		//*	
		//*	<funcintrfc>
		//*		<module>
		//*		</module>
		//*	</funcintrfc>
		//*	
		//*	<funcprops>
		//*		<funcType> Protected</funcType>
		//*		<overrides> yes </overrides>
		//*		<virtual> Inherited </virtual>
		//*	</funcprops>
		//*	
		//*	<remarks>
		//*		Called by the Wizard framework when this page is being activated.
		//*	</remarks>
		//**************************************************************************
		protected internal override bool OnSetActive()
		{
			// A refusal from the base page stops activation before any control is touched.
			if (base.OnSetActive() == false)
				return false;
			// Re-enabled on every activation because DisablePage may have disabled it during an
			// earlier one.
			verifyBtn.Enabled = true;
			//get the whole XML dom.
			sanDesc = Wizard.GetSANConfig();
			//cast the object to StratusServer - can't cast object to Server because it doesn't contain the DeviceConfiguration node
			device = Wizard.GetDeviceConfig() as StratusServer;
			// Any device that isn't a StratusServer fails activation here, because the methods
			// below dereference device without further checks.
			if (device == null)
				return false;
			// Button and title changes only apply in the navigable wizard mode. The same flag also
			// decides whether PopulateInstalledSoftwareList may fall back to the cached
			// configuration.
			if (Wizard.IsNavigableWizard)
			{
				//*	Set the wizard buttons
				Wizard.SetWizardButtons( WizardButton.Back | WizardButton.Next );
				//*	Set the visible text
				Wizard.Text = "Software Configuration - " + device.Hostname;
			}
			//*	Populate allthe controls on this plage with data
			swlistView.Items.Clear();
			// PopulateInstalledSoftwareList also returns false when it built the list from the
			// cached SAN copy, so that case lands here too.
			if (PopulateInstalledSoftwareList() == false) 
			{
				this.receiveFocusMessage = String.Format("Unable to retrieve the software configuration from '{0}'. Please check the name of the device and connectivity to the machine.", device.Hostname);
				DisablePage();
				// Activation still succeeds: the page is shown with Check Software disabled and,
				// in the navigable wizard, only Back enabled.
				return true;
			}
			return true;
		}

		//***************************************************************************
		//*	<method>DisablePage
		//*	</method>
		//* 
		//*	<remarks>
		//*	Disable the software check and forward navigation
		//*	when the configuration cannot be retrieved.
		//*	</remarks>
		//***************************************************************************
		private void DisablePage()
		{
			verifyBtn.Enabled = false;
			// Outside the navigable wizard no wizard buttons are changed, so only the check button
			// is affected.
			if (Wizard.IsNavigableWizard)
				Wizard.SetWizardButtons( WizardButton.Back );
		}
		#endregion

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
			this.label1.Text = "Install all software identified as \"Required\" in the list below if it isn\'t alre" +
				"ady installed.";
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
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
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
		//***************************************************************************
		//*	<method>OnWizardNext()
		//*	Called by Framework when fwd button is clicked
		//*
		//*	<funcprops>
		//*	<virtual>Inherited</virtual>
		//*	<exceptions>
		//*	</exceptions>
		//*	</funcprops>
		//***************************************************************************
		protected internal override string OnWizardNext()
		{
			// Cleared first because VerifyBtn_Click may have left lines from an earlier check.
			report.ClearAll();
			// Validation reads the installed flags left by the last PopulateInstalledSoftwareList
			// call and does not refetch from the device.
			this.ValidateInstalledSoftware();
			if (report.AllSuccess == true)
			{
				// The SoftwareConfiguration element is appended only when every line passed,
				// before the empty string is returned.
				this.CreateSoftwareConfigurationNode();
				return "";
			}
			else
			{
				// If any line failed, the report is shown modally and null is returned instead of
				// the empty string.
				report.ShowDialog();
				return null;
			}
		}
		
		//***************************************************************************
		//*	<method>bool ValidateInstalledSoftware()
		//*	
		//*	<remarks>
		//*	Validate all software on device matches required
		//*	</remarks>
		//*
		//*	<funcprops>
		//*	<exceptions>
		//*	</exceptions>
		//*	</funcprops>
		//***************************************************************************
		private bool ValidateInstalledSoftware()
		{
			// This is true only when the SAN type string equals
			// SANTypeEnum.SNFSCluster.ToString(). On such SANs the file system client line below
			// is added as a success whatever fsclientswInstalled holds.
			bool NoMDCWizardPages = (sanDesc.SANType == SANTypeEnum.SNFSCluster.ToString());

			//*  GVK2SRVSW
			if (this.gvfsmswInstalled == false)
				report.AddLine(false, "IxmeZo K2 server software is not installed.");
			else
				report.AddLine(true, "IxmeZo K2 server software is installed.");
			
			//* FSSSW 
			if (rolesList.IndexOf(RoleTypeEnum.FileSystem.ToString()) != -1)
			{
				// The file system server package is only reported when the FileSystem role is
				// present; without that role no line is added at all.
				if (this.fsmswInstalled == false)
					report.AddLine(false, "SNFS File System Server server software is not installed.");
				else
					report.AddLine(true, "SNFS File System Server server software is installed.");
			}

			//* FSCLIENT 
			if (NoMDCWizardPages == false && this.fsclientswInstalled == false)
				report.AddLine(false, "SNFS File System client server software is not installed.");
			else
				report.AddLine(true, "SNFS File System client server software is installed.");
			
			//* MSISCSI 
			if (this.IsISCSI() == true)
			{
				// The initiator and MPIO lines are only added for a device that IsISCSI identifies
				// as iSCSI.
				if (this.iscsiInitInstalled	== false)
					report.AddLine(false, "The Microsoft SCSI initiator software is either not enabled or not installed.");
				else
					report.AddLine(true, "The Microsoft SCSI initiator software is installed.");

				//* MPIO, if required 
				if (sanDesc.Redundant == true)
				{
					// MPIO is only checked on a redundant SAN, so an iSCSI device on a
					// non-redundant SAN gets no MPIO line.
					if (this.mpioInstalled == false)
						report.AddLine(false, "MPIO software is required to be enabled for iSCSI clients on a redundant SAN.");
					else
						report.AddLine(true, "MPIO software is installed.");
				}
			}
			// Always returns true; callers read the outcome from report.AllSuccess.
			return true;
		}

		//**************************************************************************
		//*	<method> PopulateInstalledSoftwareList
		//*	
		//*	<funcprops>
		//*		<funcType> Private</funcType>
		//*	</funcprops>
		//*	
		//*	<remarks>
		//*	</remarks>
		//**************************************************************************
		private bool PopulateInstalledSoftwareList()
		{
			XmlNodeList swconfigXml = null;
			XmlDocument doc = new XmlDocument();
			// With a null resolver the parser resolves no external DTDs or entities referenced by
			// the device's reply.
			doc.XmlResolver = null;
			bool devConn = false;

			// Roles come from the SAN document, not from the device, and feed both the Required
			// column and the validation.
			string basepath = String.Format("/SAN/Device[@Hostname='{0}']/Roles/Role", device.Hostname);
			XmlNodeList rolesLst = sanDesc.SANConfigXmlDoc.SelectNodes(basepath);
			bool NoMDCWizardPages = (sanDesc.SANType == SANTypeEnum.SNFSCluster.ToString());

			string roleString;
			foreach (XmlNode xn in rolesLst)
			{
				roleString = xn.Attributes.GetNamedItem("RoleType").Value;
				rolesList.Add(roleString);
			}
			
			//Get the target device's software configuration
			try
			{
				// GetSoftwareConfiguration fills swConfig by reference. A false result leaves
				// devConn false without raising an exception.
				if (device.SoftwareConfiguration.GetSoftwareConfiguration(ref swConfig) == true)
				{
					doc.LoadXml(swConfig);
					// Example: a reply whose SoftwareConfiguration holds three SoftwareComponent
					// elements yields three nodes, each becoming one row or the OS label.
					swconfigXml = doc.SelectNodes("//SoftwareConfiguration/SoftwareComponent");
					devConn = true;
				}
			}
			catch (Exception ex)
			{
				// Any failure while contacting the device or parsing its reply is logged and
				// treated as no connection, and a reply that was kept is emptied.
				log.Write(ex.Message);
				swConfig = "";
			}

			// In the navigable wizard an unreachable device ends the method here with an empty
			// list. Otherwise the rows come from the SAN document's cached SoftwareComponent
			// nodes, yet devConn stays false and is still returned.
			if (devConn == false)
			{
				//*  Use cabonite's cached configuration
				if (this.Wizard.IsNavigableWizard == true)
					return false;
				string basePath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/SoftwareConfiguration/SoftwareComponent", device.Hostname);
				swconfigXml = sanDesc.SANConfigXmlDoc.SelectNodes(basePath);
			}

			//*  Fill in the List-View
			bool isRoleEnabled = true;
			// Each SoftwareComponent must carry Label, Installed and Version attributes, and the
			// loop variable's type assumes element nodes.
			foreach (XmlElement swNode in swconfigXml)
			{
				isRoleEnabled = true;
				// The OS component only fills the Operating System label and gets no row.
				if (swNode.Attributes.GetNamedItem("Label").Value == SoftwareDescription.OS)
				{
					this.osVersion.Text = swNode.Attributes.GetNamedItem("Version").Value;
					continue;
				}

				// A label matched by none of the checks below keeps an empty Required cell but
				// still gets a row.
				string req = "";
				ListViewItem itm = new ListViewItem();
				itm.Text = swNode.Attributes.GetNamedItem("Label").Value;
				// bool.Parse accepts only true or false, in any letter case; any other text throws
				// here, outside the try block.
				bool installed = bool.Parse(swNode.Attributes.GetNamedItem("Installed").Value);
				if (itm.Text == SoftwareDescription.GVK2SRVSW)
				{
					req = "Yes";
					if (installed == true)
						this.gvfsmswInstalled = true;
					else
						this.gvfsmswInstalled = false;
				}

				if (itm.Text == SoftwareDescription.FSSSW)
				{
					req = "No";
					if (rolesList.IndexOf(RoleTypeEnum.FileSystem.ToString()) != -1)
						req = "Yes";
					if (installed == true)
						this.fsmswInstalled = true;
					else
						this.fsmswInstalled = false;
				}

				if (itm.Text == SoftwareDescription.FSCLIENT)
				{
					req = "Yes";
					// On an SNFSCluster SAN the client is listed as not required.
					if (NoMDCWizardPages == true)
						req = "No";
					if (installed == true)
						this.fsclientswInstalled = true;
					else
						this.fsclientswInstalled = false;
				}

				if (itm.Text == SoftwareDescription.MSISCSISW)
				{
					// For a device that isn't iSCSI, the initiator row is hidden and
					// iscsiInitInstalled keeps its previous value.
					if (IsISCSI() == true)
					{
						req = "Yes";
						if (installed == true)
							this.iscsiInitInstalled = true;
						else
							this.iscsiInitInstalled = false;
					}
					else
						isRoleEnabled = false;
				}

				if (itm.Text == SoftwareDescription.MPIOSW)
				{
					req = "No";
					// Example: an iSCSI device on a redundant SAN shows Yes, while the same device
					// on a non-redundant SAN shows No; the installed flag is recorded either way.
					if (this.IsISCSI() == true && sanDesc.Redundant == true)
						req = "Yes";
					if (installed == true)
						this.mpioInstalled = true;
					else
						this.mpioInstalled = false;
				}

				// Sub-items follow the header order after Name: Version, Required, Installed.
				itm.SubItems.Add(swNode.Attributes.GetNamedItem("Version").Value);
				itm.SubItems.Add(req);

				if (installed == true)
					itm.SubItems.Add("Installed");
				else
					itm.SubItems.Add("Not installed");
				if (isRoleEnabled == true)
					this.swlistView.Items.Add(itm);
			}
			// Returns true only for a live reply from the device, even when the cached copy filled
			// the list.
			return devConn;
		}
		
		//*******************************************************************
		//*	<method>OnWizardBack
		//*	</method>
		//*	
		//*	<funcprops>
		//*		<funcType>Protected internal</funcType>
		//*		<overrides>yes</overrides>
		//*		<virtual>Inherited</virtual>
		//*	</funcprops>
		//*******************************************************************
		protected internal override string OnWizardBack()
		{
			// Going back also makes sure the SoftwareConfiguration element exists, so a later
			// OnKillActive copy finds a target node.
			CreateSoftwareConfigurationNode();
			return "";
		}
		
		//*******************************************************************
		//*	<method>OnKillActive
		//*	
		//*	<remarks>
		//*	Clean-up and validate this page in either direction
		//*	Copy all info fromthe configXML to the saved xml.
		//*	</remarks>
		//*	<funcprops>
		//*		<funcType>Protected internal</funcType>
		//*		<overrides>yes</overrides>
		//*		<virtual>Inherited</virtual>
		//*	</funcprops>
		//*******************************************************************
		protected internal override bool OnKillActive()
		{
			// Both are null until OnSetActive has run, and device is also null when the wizard's
			// device isn't a StratusServer.
			if (sanDesc != null && device != null)
			{
				//copy the installed software list from temp to SAN config var
				if (swConfig != String.Empty)
				{
					XmlDocument d = new XmlDocument();
					d.XmlResolver = null;
					d.LoadXml(swConfig);
					// The device reply is parsed again here because only its string was kept.
					XmlElement s = (XmlElement)d.SelectSingleNode("//SoftwareConfiguration");
					string basep = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/SoftwareConfiguration", device.Hostname);
					// Setting InnerXml replaces every child of the device's SoftwareConfiguration
					// element with the children of the reply's root, so repeated calls don't pile
					// up entries.
					XmlElement t = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(basep);
					t.InnerXml = s.InnerXml;
				}
				//save changes
				Wizard.SetSANConfig(sanDesc);
				// Both objects are handed back to the wizard even when nothing was copied.
				Wizard.SetDeviceConfig(device);
			}
			// Leaving this page is never blocked.
			return true;
		}

		//*******************************************************************
		//*	<method>CreateSoftwareConfigurationNode</method> 
		//*	
		//*	<remarks>
		//*	Save items on this page to XML.
		//*	Insert new element into the config XML
		//*	</remarks>
		//*	<funcprops>
		//*		<funcType>Private</funcType>
		//*	</funcprops>
		//*******************************************************************
		private void CreateSoftwareConfigurationNode()
		{
			// The guard is kept per page instance and does not look at the document itself.
			if (this.xmlNodeCreated == false)
			{
				string basepath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname);
				XmlElement nde = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(basepath);
				// This local element shadows the swConfig string field and is unrelated to it.
				XmlElement swConfig = sanDesc.SANConfigXmlDoc.CreateElement("SoftwareConfiguration");
				nde.AppendChild(swConfig);
				xmlNodeCreated = true;
			}
		}

		//***************************************************************************
		//*	<method>IsISCSI 
		//*	</method>
		//* 
		//*	<remarks>
		//*	return true if this is an ISCSI role
		//*	Either becuase the page is created, or because
		//*	the data base has identified it.
		//*	</remarks>
		//*
		//*	<funcprops>
		//*	<exceptions>
		//*	</exceptions>
		//*	</funcprops>
		//***************************************************************************
		private bool IsISCSI()
		{
			bool boo = false;

			// An iScsiInitiatorConfigPg among the wizard's controls marks the device as iSCSI. The
			// exact type is compared, so a subclass would not count.
			foreach (Control page in this.Wizard.Controls)
			{
				if (page.GetType() == typeof(iScsiInitiatorConfigPg))
					boo = true;
			}

			//*  Might have been configured in a previous session?
			if (boo == false)
			{
				//find out if node exists
				string nodePath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration", device.Hostname);
				// Otherwise the SAN document decides: an existing iSCSIInitiatorConfiguration node
				// for this host makes the result true.
				XmlNode cfgNode = this.Wizard.GetSANConfig().SANConfigXmlDoc.SelectSingleNode(nodePath); 
				boo = !(cfgNode== null);
			}

			return boo;
		}

		//***************************************************************************
		//*	<method>VerifyBtn_Click
		//*	</method>
		//* 
		//*	<remarks>
		//*	Validate the software on the target
		//*	Re-draws the page with new configuration
		//*	data.
		//*	</remarks>
		//***************************************************************************
		private void VerifyBtn_Click(object sender, System.EventArgs e)
		{
			// Both are cleared before repopulating so that rows and lines from the previous check
			// don't remain.
			report.ClearAll();
			swlistView.Items.Clear();
			if (PopulateInstalledSoftwareList() == true)
			{
				// Validation and the report run only after a live reply. A failed fetch shows the
				// receive-focus message instead and leaves verifyBtn enabled.
				ValidateInstalledSoftware();
				report.ShowDialog();
			}
			else
			{
				this.receiveFocusMessage = String.Format("Unable to retrieve the software configuration from '{0}'. Please check the name of the device and connectivity to the machine.", device.Hostname);
				this.DisplayReceiveFocusMessage();
			}
		}
	}
}
