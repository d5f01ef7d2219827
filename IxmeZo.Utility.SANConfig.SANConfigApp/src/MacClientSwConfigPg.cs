/*
 * Reads a Mac client's installed-software report, lists each component, and lets the wizard
 * advance only when every required component checks out. On activation it takes the SAN descriptor
 * and device from the wizard and fills the list, setting one flag per known component.
 * ValidateInstalledSoftware turns those flags into report lines, and OnWizardNext shows the report
 * if any line failed. Leaving the page copies the retrieved XML into the device's
 * SoftwareConfiguration element in the SAN document and hands both objects back to the wizard.
 * When live retrieval fails in a non-navigable wizard, the list shows the configuration already
 * saved in the SAN document instead.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Summary description for MacClientSwConfigPg.
	/// </summary>
	public class MacClientSwConfigPg : WizardPage
	{
		private System.Windows.Forms.ListView		swlistView;
		private System.Windows.Forms.ColumnHeader	columnHeader1;
		private System.Windows.Forms.ColumnHeader	columnHeader2;
		private System.Windows.Forms.Label			label1;
		private System.Windows.Forms.Button			verifyBtn;
		private System.Windows.Forms.PictureBox		pictureBox1;
		private System.Windows.Forms.GroupBox		groupBox2;
		private System.Windows.Forms.ColumnHeader	columnHeader4;
		private System.Windows.Forms.ColumnHeader	columnHeader5;
		private System.Windows.Forms.Label			label2;
		private System.Windows.Forms.Label			label3;
		private System.Windows.Forms.Label			osVersion;
		private System.ComponentModel.IContainer	components;

		/// <summary>
		/// Both are fetched again from the wizard on every activation and written back in
		/// OnKillActive.
		/// </summary>
		private SANDescriptor				sanDesc = null;
		private MacClient					device = null;
		/// <summary>
		/// OnKillActive parses this text and replaces the children of the device's saved
		/// SoftwareConfiguration element with its contents.
		/// </summary>
		private string						swConfig = "";
		/// <summary>
		/// Keeps CreateSoftwareConfigurationNode from appending more than one element per page
		/// instance across repeated Next and Back clicks.
		/// </summary>
		private bool						xmlNodeCreated = false;
		/// <summary>
		/// A single report form is reused, so each run clears it first and old lines do not affect
		/// AllSuccess.
		/// </summary>
		private ValidationReportFrm			report = new ValidationReportFrm();

		/// <summary>
		/// These flags are set only in PopulateInstalledSoftwareList and are never reset there. A
		/// component missing from the XML keeps its flag's previous value, which starts as false.
		/// </summary>
		private bool						osxInstalled = false;
		private bool						fsclientswInstalled = false;
		/// <summary>
		/// This flag takes the Installed attribute of the XSANLC component, so "installed" here
		/// means licensed.
		/// </summary>
		private bool						fsclientswLicensed = false;
		private bool						iscsiInitInstalled = false;
		private bool						monoInstalled = false;
		private bool						k2Installed = false;
		
		public MacClientSwConfigPg()
		{
			// This call is required by the Windows Form Designer.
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(iScsiClientSwConfigPg));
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
			this.swlistView.Size = new System.Drawing.Size(528, 144);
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
			this.columnHeader5.Width = 135;
			// 
			// label1
			// 
			this.label1.BackColor = System.Drawing.SystemColors.Control;
			this.label1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.label1.Location = new System.Drawing.Point(80, 24);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(448, 40);
			this.label1.TabIndex = 2;
			this.label1.Text = "Install all software identified as \"Required\" in the list below if it isn\'t alrea"
				+ "dy installed.";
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
			this.groupBox2.Size = new System.Drawing.Size(544, 264);
			this.groupBox2.TabIndex = 6;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Installed software";
			// 
			// osVersion
			// 
			this.osVersion.Location = new System.Drawing.Point(120, 80);
			this.osVersion.Name = "osVersion";
			this.osVersion.Size = new System.Drawing.Size(408, 23);
			this.osVersion.TabIndex = 4;
			this.osVersion.Text = "<Unknown>";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 80);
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
			this.label2.TabIndex = 8;
			this.label2.Text = "Check software currently installed :";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// iScsiClientSwConfigPg
			// 
			this.Controls.Add(this.label2);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.verifyBtn);
			this.Name = "iScsiClientSwConfigPg";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		protected internal override bool OnSetActive()
		{
			// If the base refuses activation, the method returns before it touches any wizard
			// state.
			if ( base.OnSetActive() == false )
				return false;

			verifyBtn.Enabled = true;
			sanDesc = Wizard.GetSANConfig();				
			// The cast yields null for any device that is not a MacClient, and the page then
			// refuses activation.
			device = Wizard.GetDeviceConfig() as MacClient;

			if ( device == null )
				return false;

			if ( Wizard.IsNavigableWizard == true )
			{
				Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Next);
				Wizard.Text = "Software Configuration - " + device.Hostname;
			}

			// A failed retrieval still returns true, so the page appears with its message, and
			// DisablePage leaves only Back enabled.
			if ( PopulateInstalledSoftwareList() == false )
			{
				receiveFocusMessage = "Unable to retrieve the software configuration from '" + device.Hostname + "'. " +
					"Please check the name of the device and connectivity to the machine.";
				DisablePage();
				return true;
			}

			return true;
		}

		private void DisablePage()
		{
			verifyBtn.Enabled = false;

			if ( Wizard.IsNavigableWizard == true )
				Wizard.SetWizardButtons(WizardButton.Back);
		}

		protected internal override string OnWizardNext()
		{
			report.ClearAll();

			ValidateInstalledSoftware();
		
			// On success it returns an empty string; after showing the failure report it returns
			// null.
			if ( report.AllSuccess == true )
			{
				// The software check was successful.
				CreateSoftwareConfigurationNode();
				return "";
			}
			else
			{
				// One or more software requirements was not met.
				report.ShowDialog();
				return null;
			}
		}

		private bool ValidateInstalledSoftware()
		{
			// For any other device type no lines are added to the report.
			if ( device.DeviceType == DeviceTypeEnum.MacAvidClient.ToString() )
			{
				if ( this.osxInstalled == false )
					report.AddLine(false, "The OS X operating system is not installed."); 
				else
					report.AddLine(true, "The OS X operating system is installed."); 

				if ( this.fsclientswInstalled == false )
					report.AddLine(false, "SNFS File System client software is not installed.");
				else
					report.AddLine(true, "SNFS File System client software is installed.");

				if ( this.fsclientswLicensed == false )
					report.AddLine(false, "XSan Software is not licensed.");
				else
					report.AddLine(true, "XSan software is licensed.");

				if ( this.k2Installed == false )
					report.AddLine(false, "K2 Config for Mac Software is not installed.");
				else
					report.AddLine(true, "K2 Config for Mac Software is installed.");

				// The initiator is checked only for iSCSI clients, as decided by IsIScsiClient.
				if ( IsIScsiClient() == true )
				{
					if ( this.iscsiInitInstalled == false )
						report.AddLine(false, "ATTO Xtend iSCSI Initiator software is not installed.");
					else
						report.AddLine(true, "ATTO Xtent iSCSI Initiator software is installed.");
				}

				if ( this.monoInstalled == false )
					report.AddLine(false, "The Mono Framework is not installed.");
				else
					report.AddLine(true, "The Mono Framework is installed.");
			}

			return true;
		}

		private bool PopulateInstalledSoftwareList()
		{
			swlistView.Items.Clear();

			XmlNodeList nodes = null;
			XmlDocument swConfigDoc = new XmlDocument();

			// Attempt to retrieve the software configuration (from a live session).
			bool configRetrieved = false;
			try
			{
				// Any exception from retrieval, parsing or selection lands in the catch, which
				// empties swConfig.
				device.SoftwareConfiguration.GetSoftwareConfiguration(ref swConfig, IsIScsiClient());
				swConfigDoc.LoadXml(swConfig);
				nodes = swConfigDoc.SelectNodes("//SoftwareConfiguration/SoftwareComponent");
				configRetrieved = true;
			}
			catch (Exception ex)
			{
				log.Write(ex.Message);
				swConfig = "";
			}

			if ( configRetrieved == false )
			{
				// A navigable wizard gets false here, which makes OnSetActive disable the page.
				if ( Wizard.IsNavigableWizard == false )
				{
					// When called from Discovery, display the currently saved software configuration.
					string xpath = "/SAN/Device[@Hostname='"+device.Hostname+"']" +
						"/DeviceConfiguration/SoftwareConfiguration/SoftwareComponent";

					nodes = sanDesc.SANConfigXmlDoc.SelectNodes(xpath);
				}
				else
				{
					return false;		// Software configuration unavailable.
				}
			}
			
			// Create uninstalled software nodes, if needed...
			foreach ( XmlElement	node in nodes )
			{
				// Every component element needs Label, Installed and Version attributes.
				// GetNamedItem returns null for a missing one, and reading Value then throws.
				// Boolean.Parse accepts only "true" or "false", in any case.
				if (node.Attributes.GetNamedItem("Label").Value == SoftwareDescription.OSX)
				{
					osVersion.Text = node.Attributes.GetNamedItem("Version").Value;
				}

				ListViewItem	li = new ListViewItem();
				string			required = "";
				li.Text = node.Attributes.GetNamedItem("Label").Value;
				bool installed = Boolean.Parse(node.Attributes.GetNamedItem("Installed").Value);

				// For example, a component whose Label equals SoftwareDescription.MONO with
				// Installed="true" gives a row marked "Yes" and "Installed" and sets
				// monoInstalled. A label that matches none of the six leaves Required blank and
				// sets no flag.
				if ( li.Text == SoftwareDescription.OSX )
				{
					required = "Yes";
					osxInstalled = installed;
				}
				else if ( li.Text == SoftwareDescription.XSANSW ) 
				{
					required = "Yes";
					fsclientswInstalled = installed;
				}
				else if ( li.Text == SoftwareDescription.XSANLC ) 
				{
					required = "Yes";
					fsclientswLicensed = installed;
				}
				else if ( li.Text == SoftwareDescription.MONO ) 
				{
					required = "Yes";
					monoInstalled = installed;
				}
				else if ( li.Text == SoftwareDescription.K2MAC )
				{
					required = "Yes";
					k2Installed = installed;
				}
				else if ( li.Text == SoftwareDescription.XTENDSW )
				{
					required = "Yes";
					iscsiInitInstalled = installed;
				}

				li.SubItems.Add(node.Attributes.GetNamedItem("Version").Value);
				li.SubItems.Add(required);
				
				if ( installed )
					li.SubItems.Add("Installed");
				else
					li.SubItems.Add("Not installed");

				swlistView.Items.Add(li);
			}

			// Only a live retrieval returns true. The saved-configuration fallback fills the list
			// but still returns false.
			return configRetrieved;
		}

		protected internal override string OnWizardBack()
		{
			// Back also makes sure the SoftwareConfiguration element exists, since OnKillActive
			// looks it up to set its InnerXml.
			CreateSoftwareConfigurationNode();
			return "";
		}

		protected internal override bool OnKillActive()
		{
			if ( sanDesc != null && device != null )
			{
				// swConfig is a field filled by reference during retrieval, and emptied when
				// that retrieval fails.
				if ( swConfig != string.Empty )		// When clicking Next or Back, attempt to save the configuration.
				{
					// Update the DOM with the retrieved software configuration...
					XmlDocument doc = new XmlDocument();
					// The retrieved XML must have a SoftwareConfiguration root. Only its children
					// are copied, into the first matching saved element.
					doc.LoadXml(swConfig);
					XmlElement newSoftwareConfig = (XmlElement) doc.SelectSingleNode("/SoftwareConfiguration");
					string xpath = "/SAN/Device[@Hostname='"+device.Hostname+"']/DeviceConfiguration/SoftwareConfiguration";
					XmlElement savedDoc = (XmlElement) sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
					savedDoc.InnerXml = newSoftwareConfig.InnerXml;
				}
				
				// Save the configuration in the Host's and Wizard's internal data structures...
				Wizard.SetSANConfig(sanDesc);
				Wizard.SetDeviceConfig(device);
			}

			return true;
		}

		private void CreateSoftwareConfigurationNode()
		{
			if ( xmlNodeCreated == false )
			{
				// Create a <SoftwareConfiguration> node as a child of the Device's <DeviceConfiguration> node.
				string xpathDevice = "//SAN/Device[@Hostname='" + device.Hostname + "']/DeviceConfiguration";
				// The device's DeviceConfiguration element must already exist in the SAN document.
				XmlElement deviceCfg = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpathDevice);
				XmlElement swcfgNode = sanDesc.SANConfigXmlDoc.CreateElement("SoftwareConfiguration");
				deviceCfg.AppendChild(swcfgNode);
				xmlNodeCreated = true;
			}
		}

		private bool IsIScsiClient()
		{
			// identify iSCSI devices that require the Xtend iSCSI initiator software...
			bool bIScsi = false;
			// Only an exact type match counts; a subclass of the initiator page would not be
			// detected.
			foreach (System.Windows.Forms.Control c in Wizard.Controls)
			{
				if (c.GetType() == typeof(IxmeZo.Utility.SANConfig.SANConfigApp.MacIScsiInitiatorConfigPg))
				{
					bIScsi = true;
				}
			}
			// If no initiator page is found, an iSCSIInitiatorConfiguration element already saved
			// for this host also marks the device as iSCSI.
			if (!bIScsi)
			{
				// check to see if the iniorator page wasn't added due to an attempt to proceed via keyboard "Enter"...
				string xpathiSCSIInitiatorConfig = "//SAN/Device[@Hostname='" + device.Hostname + "']/DeviceConfiguration/iSCSIInitiatorConfiguration";
				XmlElement InitiatorConfigNode = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpathiSCSIInitiatorConfig);
				bIScsi = (InitiatorConfigNode != null);
			}
			return bIScsi;
		}

		private void VerifyBtn_Click(object sender, System.EventArgs e)
		{
			report.ClearAll();
			swlistView.Items.Clear();
			// The report is shown only after a live retrieval. When only the saved configuration
			// could be listed, the error message is shown instead.
			if ( PopulateInstalledSoftwareList() == true )
			{
				ValidateInstalledSoftware();
				report.ShowDialog();
			}
			else
			{
				receiveFocusMessage = "Unable to retrieve the software configuration from '" + device.Hostname + "'. " +
										"Please check the name of the device and connectivity to the machine.";
				DisplayReceiveFocusMessage();
			}
		}
	}
}
