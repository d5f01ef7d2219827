/*
 * Fetches a device's software inventory and lists each component with its version, whether it is
 * required and whether it is installed. It then checks that the software needed for the device
 * type and SAN type is present. OnSetActive takes the SAN and device config from the wizard and
 * calls PopulateInstalledSoftwareList. That method reads inventory XML from the device through
 * SoftwareSource, or, in a non-navigable wizard when that fails, the SoftwareComponent nodes
 * already stored in the SAN XML. While filling the list it sets the installed flags that
 * ValidateInstalledSoftware turns into report lines, so the list must be populated before
 * validation. On leaving, OnKillActive copies the fetched inventory into the device's
 * SoftwareConfiguration node, which CreateSoftwareConfigurationNode adds once on Next or Back.
 */
using System;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.Remoting;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.MxClientInterface;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

using System.ComponentModel;

using System.Net.Sockets;

using DeviceBase = IxmeZo.Utility.SANConfig.SANConfigApp.MX;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Summary description for iScsiClientSwConfigPg.
	/// </summary>
	public class iScsiClientSwConfigPg : WizardPage
	{
		// Private Member Variables
		private SANDescriptor sanDesc;
		/// <summary>
		/// Set in OnSetActive; SoftwareSource expects it to be a DeviceBase so its remote software
		/// configuration can be read.
		/// </summary>
		private Device device;
		/// <summary>
		/// Keeps CreateSoftwareConfigurationNode from appending a second SoftwareConfiguration
		/// element for this page instance.
		/// </summary>
		private bool xmlNodeCreated = false;
		/// <summary>
		/// These flags are written only while the list is populated; a component missing from a
		/// later inventory leaves its flag at its earlier value, false initially.
		/// </summary>
		private bool gvMxInstalled = false;
		private bool stratusIoApplianceInstalled = false;
		private bool fsclientswInstalled = false;
		private bool iscsiInitInstalled = false;
		private bool mpioInstalled = false;
		private System.Windows.Forms.ListView swlistView;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button verifyBtn;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label osVersion;

		/// <summary>
		/// Raw inventory XML fetched from the device; reset to empty when the fetch fails, which
		/// makes OnKillActive skip updating the SAN XML.
		/// </summary>
		private string swConfig = "";
		/// <summary>
		/// One report is reused; OnWizardNext and VerifyBtn_Click clear it before adding new lines.
		/// </summary>
		private ValidationReportFrm report = new ValidationReportFrm();
		private System.ComponentModel.IContainer components;

		public iScsiClientSwConfigPg()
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
			this.swlistView.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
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
			this.label1.Text = "Install all software identified as \"Required\" in the list below if it isn\'t a" +
				"lready installed.";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// verifyBtn
			// 
			this.verifyBtn.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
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
			this.groupBox2.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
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
			this.label2.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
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

		/// <summary>
		/// A null device stops activation. A failed inventory read still activates the page, but
		/// DisablePage leaves only Back and the Check Software button is disabled.
		/// </summary>
		protected internal override bool OnSetActive() 
		{
			if(!base.OnSetActive())
				return false;

			// Initialize local variables
			verifyBtn.Enabled = true;
			this.sanDesc = Wizard.GetSANConfig();
			this.device = Wizard.GetDeviceConfig();
			if(device == null)
				return false;
			if(Wizard.IsNavigableWizard) 
			{
				Wizard.SetWizardButtons(WizardButton.Back	| WizardButton.Next);
				Wizard.Text =  "Software Configuration - " + device.Hostname;
			}

			if(!this.PopulateInstalledSoftwareList())
			{
				receiveFocusMessage = string.Format("Unable to retrieve the software configuration from '{0}'. Please check the name of the device and connectivity to the machine.", device.Hostname);
				DisablePage();
				return true;
			}
			return true;
		}

		//Disable controls on the page
		private void DisablePage()
		{
			verifyBtn.Enabled				= false;
			if (Wizard.IsNavigableWizard) 
			{
				Wizard.SetWizardButtons(WizardButton.Back);
			}
		}

		/// <summary>
		/// Validates the flags set during the last population. When every line passes, it ensures
		/// the SoftwareConfiguration node exists and returns an empty string. Otherwise it shows
		/// the report and returns null.
		/// </summary>
		protected internal override string OnWizardNext( ) 
		{
			this.report.ClearAll();

			//Validate
			this.ValidateInstalledSoftware();

			//If Validation successful
			if(this.report.AllSuccess)
			{
				//One execution only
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
		/// Only appends lines to the report and always returns true. Device types other than K2
		/// clients and GVIO add no lines.
		/// </summary>
		private bool ValidateInstalledSoftware()
		{
			//K2 Media Client OR K2 Summit Production Client
			if(this.device.DeviceType == DeviceTypeEnum.K2MEDIACLIENT.ToString() ||
			   this.device.DeviceType == DeviceTypeEnum.K2SUMMITPRODUCTIONCLIENT.ToString())
			{
                // Check if GV MX software is installed
				if(!(this.gvMxInstalled))
				{
					this.report.AddLine(false, "IxmeZo K2 Client software is not installed.");
				}
				else
				{
					this.report.AddLine(true, "IxmeZo K2 Client software is installed.");
				}
				// Direct-attach SANs skip the file-system, iSCSI and multi-path checks entirely.
				if(this.sanDesc.SANType != SANTypeEnum.DIRECTATTACH.ToString())
				{
					// Check if SNFS file system client software is installed
					if(!(this.fsclientswInstalled))
					{
						this.report.AddLine(false, "SNFS File System client software is not installed.");
					}
					else
					{
						this.report.AddLine(true, "SNFS File System client software is installed.");
					}
					// Check if iSCSI initiator software is installed
					if(!(this.iscsiInitInstalled))
					{
						this.report.AddLine(false, "Microsoft iSCSI Initiator software is not installed or enabled.");
					}
					else
					{
						this.report.AddLine(true, "Microsoft iSCSI Initiator software is installed.");
					}
					// Check if MPIO software is installed
					if(!(this.mpioInstalled))
					{
						// Missing multi-path software fails validation only on a redundant SAN;
						// otherwise it is recorded as a passing line.
						if(this.sanDesc.Redundant)
						{
							this.report.AddLine(false, "GV Multi-Path IO Software is necessary for redundant K2 Systems. ");
						}
						else
						{
							this.report.AddLine(true, "GV Multi-Path IO Software is not installed. ");
						}
					}
					else
					{
						this.report.AddLine(true, "GV Multi-Path IO Software is installed.");
					}
				}
			}
			//"GV I/O Live Ingest & Playout"
			else if(this.device.DeviceType == DeviceTypeEnum.GVIO.ToString())
			{
				// Check if STRATUS IO Appliance software is installed
				if(this.stratusIoApplianceInstalled)
				{
					this.report.AddLine(true, "STRATUS IO Appliance software is installed.");
				}
				else
				{
					this.report.AddLine(false, "STRATUS IO Appliance software is not installed.");
				}
				if(this.sanDesc.SANType != SANTypeEnum.DIRECTATTACH.ToString())
				{
					// Check if SNFS file system client software is installed
					if(!(this.fsclientswInstalled))
					{
						this.report.AddLine(false, "SNFS File System client software is not installed.");
					}
					else
					{
						this.report.AddLine(true, "SNFS File System client software is installed.");
					}
					// Check if iSCSI initiator software is installed
					if(!(this.iscsiInitInstalled))
					{
						this.report.AddLine(false, "Microsoft iSCSI Initiator software is not installed or enabled.");
					}
					else
					{
						this.report.AddLine(true, "Microsoft iSCSI Initiator software is installed.");
					}
				}
			}
			return true;
		}

		/// <summary>
		/// The remote software inventory of the device: an MX (DeviceBase) holds it.
		/// </summary>
		protected virtual MxSwConfiguration SoftwareSource(Device device)
		{
			// The "as" cast yields null for any other Device type, so the call in
			// PopulateInstalledSoftwareList throws inside its try block and is treated as a failed
			// fetch.
			return (device as DeviceBase).SoftwareConfiguration;
		}

		private bool PopulateInstalledSoftwareList()
		{
			this.swlistView.Items.Clear();

			// True only when live inventory XML was fetched and parsed; it is also the method's
			// return value.
			bool useWmi = false;
			
			XmlNodeList nodeList	= null;
			XmlDocument tempDoc		= new XmlDocument();

			// Populate list with what's installed on the system
			try
			{
				// Fills swConfig by reference. A remoting error or malformed XML from LoadXml
				// lands in the catch block.
				SoftwareSource(this.device).GetSoftwareConfiguration(ref this.swConfig);
				tempDoc.LoadXml(this.swConfig);
				nodeList = tempDoc.SelectNodes("//SoftwareConfiguration/SoftwareComponent");
				useWmi = true;
			}
			catch(Exception e)
			{
				log.Write(e.Message);
				this.swConfig = "";
				useWmi = false;
			}

			if(!useWmi)
			{
				// A navigable wizard gets no fallback. Otherwise the entries previously saved for
				// this hostname in the SAN XML are listed instead.
				if(Wizard.IsNavigableWizard) 
				{
					return false;
				}
				else 
				{
					string xpath = "/SAN/Device[@Hostname='" + this.device.Hostname + "']/DeviceConfiguration/SoftwareConfiguration/SoftwareComponent";
					nodeList = sanDesc.SANConfigXmlDoc.SelectNodes(xpath);
				}
			}
			
			// Populate the list view
			bool bDirectAttach = (this.sanDesc.SANType == SANTypeEnum.DIRECTATTACH.ToString());
			// Every node must carry Label, Installed and Version attributes; if one is missing,
			// GetNamedItem returns null and .Value throws.
			foreach (XmlElement node in nodeList)
			{
				// Set the Operating System value
				if(node.Attributes.GetNamedItem("Label").Value == SoftwareDescription.OS)
				{
					// The OS entry fills the operating-system label and is not added to the list.
					this.osVersion.Text = node.Attributes.GetNamedItem("Version").Value;
				}
				else
				{
					//Initialize
					string strReq = "";
					ListViewItem lvItem = new ListViewItem();

					// Add the name of all listed software
					lvItem.Text = node.Attributes.GetNamedItem("Label").Value;

					// Is it installed ?
					bool instd =  Boolean.Parse(node.Attributes.GetNamedItem("Installed").Value);

					// Set proper required for the various software on the different devices
					if(lvItem.Text == SoftwareDescription.MSISCSISW)
					{
						// Required only outside direct-attach SANs; otherwise strReq stays empty,
						// and the Required column shows blank.
						if(!bDirectAttach)
						{
							strReq = "Yes";
						}

						if(instd)
							this.iscsiInitInstalled = true;
						else
							this.iscsiInitInstalled = false;
					}
				

					if(lvItem.Text == SoftwareDescription.FSCLIENT)
					{
						if(!bDirectAttach)
						{
							strReq = "Yes";
						}

						if(instd)
							this.fsclientswInstalled = true;
						else
							this.fsclientswInstalled = false;
					}

					// K2 Client
					if(lvItem.Text == SoftwareDescription.GVMXSW || lvItem.Text == SoftwareDescription.GVK2SUMMITSW)
					{
						// For K2 clients, either client-software label is shown as GVK2SUMMITSW
						// and always marked required.
						if(this.device.DeviceType == DeviceTypeEnum.K2MEDIACLIENT.ToString() ||
						   this.device.DeviceType == DeviceTypeEnum.K2SUMMITPRODUCTIONCLIENT.ToString())
						{
							lvItem.Text = SoftwareDescription.GVK2SUMMITSW;

							if(this.device.DeviceType == DeviceTypeEnum.K2MEDIACLIENT.ToString() ||
							   this.device.DeviceType == DeviceTypeEnum.K2SUMMITPRODUCTIONCLIENT.ToString())
							{
								strReq = "Yes";	
							}

							// Get software installed status
							if(instd)
								this.gvMxInstalled = true;
							else
								this.gvMxInstalled = false;
						}
					}

					// STRATUS IO APPLIANCE Client
					if(lvItem.Text == SoftwareDescription.GVMXSW || lvItem.Text == SoftwareDescription.GVK2SUMMITSW)
					{
						// For GVIO the K2 block did not rename the item, so its text still matches
						// here and is relabelled STRATUSGVIO.
						if(this.device.DeviceType == DeviceTypeEnum.GVIO.ToString())
						{
							lvItem.Text = SoftwareDescription.STRATUSGVIO;
							strReq = "Yes";
							this.stratusIoApplianceInstalled = instd;
						}
					}

					// Multi-path entries are skipped for GVIO by continue, so they are never
					// listed. Elsewhere they are required only for K2 clients on a redundant SAN.
					if(lvItem.Text == SoftwareDescription.MPIOSW)
					{
						// Multi-path software is not listed for GV IO
						if(this.device.DeviceType == DeviceTypeEnum.GVIO.ToString())
						{
							continue;
						}
						else
						{
							strReq = "No";
							if(this.device.DeviceType == DeviceTypeEnum.K2MEDIACLIENT.ToString() ||
							   this.device.DeviceType == DeviceTypeEnum.K2SUMMITPRODUCTIONCLIENT.ToString())
							{
								if(this.sanDesc.Redundant)
								{
									strReq = "Yes";
								}
							}

							if(instd)
								this.mpioInstalled = true;
							else
								this.mpioInstalled = false;
						}
					}
					// K2APPLIANCESW entries are never listed. The sub-items are added in column
					// order: Version, Required, Installed.
					if(lvItem.Text != SoftwareDescription.K2APPLIANCESW)
					{
						lvItem.SubItems.Add(node.Attributes.GetNamedItem("Version").Value);
						lvItem.SubItems.Add(strReq);

						if(instd)
							lvItem.SubItems.Add("Installed");
						else
							lvItem.SubItems.Add("Not installed");

						this.swlistView.Items.Add(lvItem);
					}
				}
			}

			// The stored-XML fallback still returns false, so callers treat that case as a failed
			// fetch even though the list was filled.
			return useWmi;
		}

		/// <summary>
		/// Going back also ensures the SoftwareConfiguration node exists, so OnKillActive can write
		/// into it.
		/// </summary>
		protected internal override string OnWizardBack( ) 
		{
			this.CreateSoftwareConfigurationNode();
			return "";
		}
		
		protected internal override bool OnKillActive() 
		{
			//Update the xml string
			if((this.sanDesc != null) && (this.device != null))
			{
				// Only live inventory is written back; stored entries used by the fallback are
				// left as they are.
				if(this.swConfig != string.Empty)
				{
					//Formulates a string for xpath query
					XmlDocument tempDoc = new XmlDocument();
					tempDoc.LoadXml(this.swConfig);

					// Replaces the children of the device's SoftwareConfiguration node with those
					// of the fetched root. It expects that node to exist, as
					// CreateSoftwareConfigurationNode adds it.
					XmlElement elem = (XmlElement)tempDoc.SelectSingleNode("/SoftwareConfiguration");
					string xpath = "/SAN/Device[@Hostname='" + this.device.Hostname + "']/DeviceConfiguration/SoftwareConfiguration";
					XmlElement devConfigNode = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
					devConfigNode.InnerXml = elem.InnerXml;
				}
				// Hands the possibly updated SAN and device objects back to the wizard for the
				// pages that follow.
				Wizard.SetSANConfig(this.sanDesc);
				Wizard.SetDeviceConfig(this.device);
			}

			return true;
		}

		private void CreateSoftwareConfigurationNode()
		{
			//Write to xml file only one time
			if(!xmlNodeCreated)
			{
				// Appends an empty SoftwareConfiguration element under the device's
				// DeviceConfiguration; OnKillActive fills it later.
				string xpath = "//SAN/Device[@Hostname='" + device.Hostname + "']/DeviceConfiguration";
				XmlElement deviceConfigElem = (XmlElement) sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
				XmlElement swconfigElem = sanDesc.SANConfigXmlDoc.CreateElement("SoftwareConfiguration");
				deviceConfigElem.AppendChild(swconfigElem);
				xmlNodeCreated = true;
			}
		}

		/// <summary>
		/// Repopulates from scratch and shows the validation report. If the inventory cannot be
		/// fetched, it shows the connectivity message instead.
		/// </summary>
		private void VerifyBtn_Click(object sender, System.EventArgs e)
		{
			report.ClearAll();
			this.swlistView.Items.Clear();

			if(this.PopulateInstalledSoftwareList())
			{
				ValidateInstalledSoftware();
				report.ShowDialog();
			}
			else
			{
				receiveFocusMessage = string.Format("Unable to retrieve the software configuration from '{0}'. Please check the name of the device and connectivity to the machine.", device.Hostname);
				DisplayReceiveFocusMessage();
			}
		}
	}
}
