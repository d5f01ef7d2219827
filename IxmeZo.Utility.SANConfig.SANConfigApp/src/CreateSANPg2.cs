/*
 * Second page of the wizard that builds a new system's device list. The user moves device types
 * from a fixed catalogue on the left into an assigned list on the right, and the page writes that
 * list back into the SAN configuration XML as Device elements. OnSetActive gets the SANDescriptor
 * from the wizard, rebuilds the assigned list and the per-type counters from the existing
 * /SAN/Device nodes, and sets the instructions for the SAN type. The two SelectedIndexChanged
 * handlers enable or disable the Select and Remove buttons by SANType and item, and the click
 * handlers add or remove list items while keeping the counters in step. OnWizardNext checks the
 * counters, rewrites the Device nodes through the Add*Node helpers, and hands the descriptor back
 * with Wizard.SetSANConfig.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;

using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Page state lives in two places that must agree: the items of assignedlistView and the
	/// per-type counters. Every path that adds or removes an item also moves the matching counter,
	/// and ValidateConfiguration reads only the counters, never the list.
	/// </summary>
	public class CreateSANPg2 : WizardPage
	{
		/// <summary>
		/// Holds six icons at indices 0 to 5. The ImageIndex values set in InitializeComponent,
		/// OnSetActive and selectDevice_Click are raw positions in this list, so reordering the
		/// images changes the icon of every device type.
		/// </summary>
		private System.Windows.Forms.ImageList deviceimageList;
		private System.Windows.Forms.Button selectDevice;
		private System.Windows.Forms.Button removeDevice;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label sanLabel;
		/// <summary>
		/// Catalogue of selectable device types, one item per display constant below.
		/// Double-clicking an item runs selectDevice_Click, the same handler as the Select button.
		/// </summary>
		private System.Windows.Forms.ListView typeslistView;
		/// <summary>
		/// Devices chosen for this system. Each item's Text is one of the display constants, and
		/// its Tag is the DeviceType string that is read from or written to the XML.
		/// Double-clicking an item runs removeDevice_Click.
		/// </summary>
		private System.Windows.Forms.ListView assignedlistView;
		private System.Windows.Forms.Label instructionText;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.ComponentModel.IContainer components;

		//Other members
		private SANDescriptor sanDesc;
		/// <summary>
		/// The configuration document taken from sanDesc in OnSetActive. OnWizardNext and the
		/// Add*Node helpers edit it in place, and it is assigned back to sanDesc before the
		/// descriptor is returned to the wizard.
		/// </summary>
		private XmlDocument sanCfgXml;

		/// <summary>
		/// Per-type tallies of the items in assignedlistView. OnSetActive sets them to zero and
		/// recounts from the XML, and selectDevice_Click and removeDevice_Click raise or lower them
		/// by one. ValidateConfiguration reads svrCount, switchCount and stratusServerCount; the
		/// other counters are kept in step but are not read in this class.
		/// </summary>
		private int svrCount = 0;
		private int switchCount = 0;
		private int genericClientCount = 0;
		private int k2ApplianceCount = 0;
		private int mxCount = 0;
		private int fcSwitchCount = 0;
		private int summitCount = 0;
		private int macClientCount = 0;
		private int stratusServerCount = 0;
		private int stratusIoApplianceCount = 0;

		// Contants that represent device names that appear in lists, treeviews, etc.
		private const string SANSERVER = "K2 Media Server";
		/// <summary>
		/// The handlers tell device types apart only by comparing an item's Text with these
		/// constants, so each value must stay unique. Changing a text changes both what the user
		/// sees and what every comparison matches.
		/// </summary>
		private const string ETHERNETSWITCH = "Ethernet Switch";
		private const string GENERICCLIENT = "Generic Client";
		private const string MX = "K2 Media Client";
		private const string FCSWITCH = "Fibre Channel Switch";
		private const string K2APPLIANCE = "K2 Appliance";
		private const string K2SUMMIT = "K2 Summit Client";
		private const string MACCLIENT = "Mac Client";
		private const string STRATUS_SERVER = "STRATUS Server";
		private const string STRATUS_IO_APPLIANCE = "STRATUS IO Appliance";
        
		// Constructor
		public CreateSANPg2()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only the image list is registered with components. The child controls are disposed
			// by base.Dispose through the Controls collection.
			if( disposing ){
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CreateSANPg2));
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(SANSERVER, 0);
			System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(ETHERNETSWITCH, 1);
			System.Windows.Forms.ListViewItem listViewItem3 = new System.Windows.Forms.ListViewItem(CreateSANPg2.MX, 3);
			System.Windows.Forms.ListViewItem listViewItem4 = new System.Windows.Forms.ListViewItem(K2SUMMIT, 2);
			System.Windows.Forms.ListViewItem listViewItem5 = new System.Windows.Forms.ListViewItem(GENERICCLIENT, 2);
			System.Windows.Forms.ListViewItem listViewItem6 = new System.Windows.Forms.ListViewItem(FCSWITCH, 4);
			System.Windows.Forms.ListViewItem listViewItem7 = new System.Windows.Forms.ListViewItem(K2APPLIANCE, 2);
			System.Windows.Forms.ListViewItem listViewItem8 = new System.Windows.Forms.ListViewItem(MACCLIENT, 5);
			System.Windows.Forms.ListViewItem listViewItem9 = new System.Windows.Forms.ListViewItem(STRATUS_SERVER, 0);
			System.Windows.Forms.ListViewItem listViewItem10 = new System.Windows.Forms.ListViewItem(STRATUS_IO_APPLIANCE, 2);
			this.deviceimageList = new System.Windows.Forms.ImageList(this.components);
			this.typeslistView = new System.Windows.Forms.ListView();
			this.assignedlistView = new System.Windows.Forms.ListView();
			this.selectDevice = new System.Windows.Forms.Button();
			this.removeDevice = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.sanLabel = new System.Windows.Forms.Label();
			this.instructionText = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// deviceimageList
			// 
			this.deviceimageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("deviceimageList.ImageStream")));
			this.deviceimageList.TransparentColor = System.Drawing.Color.Transparent;
			this.deviceimageList.Images.SetKeyName(0, "");
			this.deviceimageList.Images.SetKeyName(1, "");
			this.deviceimageList.Images.SetKeyName(2, "");
			this.deviceimageList.Images.SetKeyName(3, "");
			this.deviceimageList.Images.SetKeyName(4, "");
			this.deviceimageList.Images.SetKeyName(5, "");
			// 
			// typeslistView
			// 
			this.typeslistView.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.typeslistView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.typeslistView.HideSelection = false;
			this.typeslistView.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
																						  listViewItem1,
																						  listViewItem2,
																						  listViewItem3,
																						  listViewItem4,
																						  listViewItem5,
																						  listViewItem6,
																						  listViewItem7,
																						  listViewItem8,
																						  listViewItem9,
																						  listViewItem10});
			this.typeslistView.Location = new System.Drawing.Point(9, 91);
			this.typeslistView.MultiSelect = false;
			this.typeslistView.Name = "typeslistView";
			this.typeslistView.Size = new System.Drawing.Size(200, 197);
			this.typeslistView.SmallImageList = this.deviceimageList;
			this.typeslistView.TabIndex = 0;
			this.typeslistView.UseCompatibleStateImageBehavior = false;
			this.typeslistView.View = System.Windows.Forms.View.List;
			this.typeslistView.SelectedIndexChanged += new System.EventHandler(this.typeslistView_SelectedIndexChanged);
			this.typeslistView.DoubleClick += new System.EventHandler(this.selectDevice_Click);
			// 
			// assignedlistView
			// 
			this.assignedlistView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.assignedlistView.HideSelection = false;
			this.assignedlistView.Location = new System.Drawing.Point(326, 91);
			this.assignedlistView.MultiSelect = false;
			this.assignedlistView.Name = "assignedlistView";
			this.assignedlistView.Size = new System.Drawing.Size(200, 197);
			this.assignedlistView.SmallImageList = this.deviceimageList;
			this.assignedlistView.TabIndex = 1;
			this.assignedlistView.UseCompatibleStateImageBehavior = false;
			this.assignedlistView.View = System.Windows.Forms.View.List;
			this.assignedlistView.SelectedIndexChanged += new System.EventHandler(this.assignedlistView_SelectedIndexChanged);
			this.assignedlistView.DoubleClick += new System.EventHandler(this.removeDevice_Click);
			// 
			// selectDevice
			// 
			this.selectDevice.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.selectDevice.Location = new System.Drawing.Point(230, 101);
			this.selectDevice.Name = "selectDevice";
			this.selectDevice.Size = new System.Drawing.Size(75, 23);
			this.selectDevice.TabIndex = 2;
			this.selectDevice.Text = "Select -->";
			this.selectDevice.Click += new System.EventHandler(this.selectDevice_Click);
			// 
			// removeDevice
			// 
			this.removeDevice.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.removeDevice.Location = new System.Drawing.Point(230, 173);
			this.removeDevice.Name = "removeDevice";
			this.removeDevice.Size = new System.Drawing.Size(75, 23);
			this.removeDevice.TabIndex = 3;
			this.removeDevice.Text = "<-- Remove";
			this.removeDevice.Click += new System.EventHandler(this.removeDevice_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(6, 72);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(144, 16);
			this.label1.TabIndex = 4;
			this.label1.Text = "Available device types";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(326, 72);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(144, 16);
			this.label2.TabIndex = 5;
			this.label2.Text = "Number of devices";
			// 
			// sanLabel
			// 
			this.sanLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((Byte)(0)));
			this.sanLabel.Location = new System.Drawing.Point(24, 8);
			this.sanLabel.Name = "sanLabel";
			this.sanLabel.Size = new System.Drawing.Size(128, 23);
			this.sanLabel.TabIndex = 6;
			this.sanLabel.Text = "<SAN Name>";
			// 
			// instructionText
			// 
			this.instructionText.BackColor = System.Drawing.SystemColors.Control;
			this.instructionText.Location = new System.Drawing.Point(16, 28);
			this.instructionText.Name = "instructionText";
			this.instructionText.Size = new System.Drawing.Size(512, 40);
			this.instructionText.TabIndex = 7;
			this.instructionText.Text = "Define the number of devices on this K2 system by selecting the appropriate device" +
				" type and clicking the \"Select\" button. ";
			this.instructionText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.instructionText);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.typeslistView);
			this.groupBox1.Controls.Add(this.removeDevice);
			this.groupBox1.Controls.Add(this.assignedlistView);
			this.groupBox1.Controls.Add(this.selectDevice);
			this.groupBox1.Location = new System.Drawing.Point(8, 32);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(540, 294);
			this.groupBox1.TabIndex = 8;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Device Assignment";
			// 
			// CreateSANPg2
			// 
			this.Controls.Add(this.sanLabel);
			this.Controls.Add(this.groupBox1);
			this.Name = "CreateSANPg2";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Runs each time the page is shown, including on a return from a later page. Everything it
		/// displays is rebuilt from the current XML rather than kept from the last visit. It
		/// returns false when the base page refuses activation and true otherwise.
		/// </summary>
		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
				return false;

            bool retVal = true;
			// Back and Next are both enabled here; whether Next actually moves on is decided by
			// the validation in OnWizardNext.
			Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Next);
			Wizard.Text = "New K2 system - Page 2";

			// Get a reference to the SAN configuration XML object
			sanDesc = Wizard.GetSANConfig();
			sanLabel.Text = sanDesc.SANName;
			sanCfgXml = sanDesc.SANConfigXmlDoc;

            // The instruction text follows the same SANType groups that the button handlers use.
            // nearline and strStore limit which types may be chosen. The group of nearlineServer,
            // k2iSCSISummit, localAgents and QNLESan, and also k2egSan, get the general text. Any
            // other type reaches the last branch, where servers and switches are fixed.
            if (sanDesc.SANType == SANTypeEnum.nearline.ToString())
            {
                instructionText.Text = "A nearline K2 system can only have K2 Servers.  Define the number of servers"
                                        + " on this K2 system by selecting the K2 Server device type and clicking the"
                                        + " \"Select\" button.";
            }
            else if (sanDesc.SANType == SANTypeEnum.strStore.ToString())
            {
                instructionText.Text = "A K2 Proxy Storage system can only have K2 STRATUS Servers.  Define the number of servers"
                                        + " on this K2 system by selecting the STRATUS Server device type and clicking the"
                                        + " \"Select\" button.";
            }

            else if (   (sanDesc.SANType == SANTypeEnum.nearlineServer.ToString()) 
                     || (sanDesc.SANType == SANTypeEnum.k2iSCSISummit.ToString()) 
                     || (sanDesc.SANType == SANTypeEnum.localAgents.ToString()) 
                     || (sanDesc.SANType == SANTypeEnum.QNLESan.ToString()) )
            {
                instructionText.Text = "Define the number of devices on this K2 system by selecting the appropriate device" +
                    " type and clicking the \"Select\" button. ";
            }
            else if(sanDesc.SANType == SANTypeEnum.k2egSan.ToString())
            {
                instructionText.Text = "Define the number of devices on this K2 system by selecting the appropriate device" +
                    " type and clicking the \"Select\" button. ";
            }
            else
            {
                instructionText.Text = "For the standard configurations, the number of servers and switches is fixed." +
                    " Define the number of clients on this K2 system by selecting the appropriate device" +
                    " type and clicking the \"Select\" button.";
            }


			// Get Any SAN devices and display
			XmlNodeList deviceNodeList = sanCfgXml.SelectNodes("/SAN/Device");
			// Clearing first stops a repeat visit from appending a second copy of every device,
			// and the counters are set to zero for the same reason.
			assignedlistView.Clear();
			svrCount = 0;
			switchCount = 0;
			genericClientCount = 0;
			mxCount = 0;
			fcSwitchCount = 0;
			k2ApplianceCount = 0;
			summitCount = 0;
			macClientCount = 0;
			stratusServerCount = 0;
			stratusIoApplianceCount = 0;

			// Maps each Device node's DeviceType to a display text, an icon and a counter. A node
			// whose DeviceType matches none of the branches is left out of the list and is not
			// counted. The item's Tag keeps the raw DeviceType string so OnWizardNext can write it
			// back unchanged. Example: nodes of type Server, Switch and GenericClient give three
			// items and set svrCount, switchCount and genericClientCount to 1 each.
			foreach (XmlNode deviceNode in deviceNodeList)
			{
				// Each Device node needs a DeviceType attribute, because GetNamedItem returns null
				// when the attribute is absent and Value is read straight away.
				string devType = deviceNode.Attributes.GetNamedItem("DeviceType").Value;
				ListViewItem lvi = new ListViewItem();
				lvi.Tag = devType;
				if(devType == DeviceTypeEnum.Server.ToString()){
					lvi.Text = SANSERVER;
					lvi.ImageIndex = 0;
					assignedlistView.Items.Add(lvi);
					svrCount++;
				}else if(devType == DeviceTypeEnum.Switch.ToString()){
					lvi.Text = ETHERNETSWITCH;
					lvi.ImageIndex = 1;
					assignedlistView.Items.Add(lvi);
					switchCount++;
				}else if (devType == DeviceTypeEnum.GenericClient.ToString()){
					lvi.Text = GENERICCLIENT;
					lvi.ImageIndex = 2;
					assignedlistView.Items.Add(lvi);
					genericClientCount++;
				}else if (devType == DeviceTypeEnum.MxClient.ToString()){
					lvi.Text = MX;
					lvi.ImageIndex = 3;
					assignedlistView.Items.Add(lvi);
					mxCount++;
				}else if (devType == DeviceTypeEnum.FCSwitch.ToString()){
					lvi.Text = FCSWITCH;
					lvi.ImageIndex = 4;
					assignedlistView.Items.Add(lvi);
					fcSwitchCount++;
				}else if (devType == DeviceTypeEnum.K2Appliance.ToString()){
					lvi.Text = K2APPLIANCE;
					// The appliance types share icon 2 with the generic client, and the summit
					// client shares icon 3, so the icon alone does not identify a type; Text does.
					lvi.ImageIndex = 2;
					assignedlistView.Items.Add(lvi);
					k2ApplianceCount++;
				}else if (devType == DeviceTypeEnum.SummitClient.ToString()){
					lvi.Text = K2SUMMIT;
					lvi.ImageIndex = 3;
					assignedlistView.Items.Add(lvi);
					summitCount++;
				}else if (devType == DeviceTypeEnum.MacClient.ToString()){
					lvi.Text = MACCLIENT;
					lvi.ImageIndex = 5;
					assignedlistView.Items.Add(lvi);
					macClientCount++;
				}else if (devType == DeviceTypeEnum.StratusServer.ToString()){
					lvi.Text = STRATUS_SERVER;
					lvi.ImageIndex = 0;
					assignedlistView.Items.Add(lvi);
					stratusServerCount++;
				}else if (devType == DeviceTypeEnum.StratusIoAppliance.ToString()){
					lvi.Text = STRATUS_IO_APPLIANCE;
					lvi.ImageIndex = 2;
					assignedlistView.Items.Add(lvi);
					stratusIoApplianceCount++;
				}
			}
			return retVal;
		}

		/// <summary>
		/// Asks before going back. Returning null keeps the wizard on this page, which is also how
		/// OnWizardNext reports a failed validation. An empty string lets the move back go ahead.
		/// </summary>
		protected internal override string OnWizardBack()
		{
			if (MessageBox.Show("If you go to the previous page, currently assigned devices will be cleared. Continue ?",
				"K2 System Condfiguration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				return "";
			else
				return null;
		}

		/// <summary>
		/// Sets the Enabled state of Select for the highlighted catalogue item under the current
		/// SANType. MultiSelect is off, so the loop sees at most one item. When the selection
		/// becomes empty the loop does not run and the button keeps its previous state;
		/// selectDevice_Click then finds nothing to add.
		/// </summary>
		private void typeslistView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			ListView.SelectedListViewItemCollection selectedItems = this.typeslistView.SelectedItems;
			foreach(ListViewItem selectedItem in selectedItems)
			{
				// For nearline, the client and appliance types are blocked, and the break exits
				// before the rules below can enable the button again. FCSWITCH and STRATUS_SERVER
				// are not in this list, so under nearline they reach the final else below and
				// Select is enabled for them.
				if (selectedItem.Text == CreateSANPg2.MX ||  
					selectedItem.Text == GENERICCLIENT ||  
					selectedItem.Text == K2APPLIANCE ||
					selectedItem.Text == K2SUMMIT ||  
					selectedItem.Text == MACCLIENT ||  
					selectedItem.Text == STRATUS_IO_APPLIANCE)
				{
					if (sanDesc.SANType == SANTypeEnum.nearline.ToString())
					{
						this.selectDevice.Enabled = false;
						break;
					}
				}
				// strStore allows only STRATUS_SERVER and ETHERNETSWITCH, and here the button is
				// set without checking any of the other rules.
				if (sanDesc.SANType == SANTypeEnum.strStore.ToString())
				{
					if (selectedItem.Text == STRATUS_SERVER || selectedItem.Text == ETHERNETSWITCH)
					{
						this.selectDevice.Enabled = true;
					}
					else
					{
						this.selectDevice.Enabled = false;
					}
				}
				else
				{
					if (selectedItem.Text == SANSERVER ||  
						selectedItem.Text == ETHERNETSWITCH)
					{
						// Server and switch counts can be edited only for the SANTypes named here.
						// For any other type they come fixed from the XML, so Select is disabled.
						// Example: with SANType k2egSan and SANSERVER highlighted, the condition
						// is false and the button is enabled.
						if (sanDesc.SANType != SANTypeEnum.nearlineServer.ToString() &&  
							sanDesc.SANType != SANTypeEnum.k2iSCSISummit.ToString() &&  
							sanDesc.SANType != SANTypeEnum.localAgents.ToString() &&  
							sanDesc.SANType != SANTypeEnum.nearline.ToString() &&
							sanDesc.SANType != SANTypeEnum.QNLESan.ToString() && 
							sanDesc.SANType != SANTypeEnum.k2egSan.ToString()&&
							sanDesc.SANType != SANTypeEnum.k2opengear.ToString()) 
						{
							this.selectDevice.Enabled = false;
						} 
						else 
						{
							this.selectDevice.Enabled = true;
						}
					}
					else if (sanDesc.SANType == SANTypeEnum.QNLESan.ToString())
					{        // Don't count these for the QNLESAN, as a temporary fix, these node types are ignored during config generation.
						if (selectedItem.Text == CreateSANPg2.MX ||
							selectedItem.Text == K2APPLIANCE ||
							selectedItem.Text == K2SUMMIT ||
							selectedItem.Text == MACCLIENT ||  
							selectedItem.Text == STRATUS_IO_APPLIANCE) {
							selectDevice.Enabled = false;
						}
						else 
						{
							selectDevice.Enabled = true;
						}
					}
					else if (sanDesc.SANType == SANTypeEnum.k2opengear.ToString())
					{        // Don't count these for the AVCHD, as a temporary fix, these node types are ignored during config generation.
						// Unlike QNLESan, k2opengear still allows MACCLIENT to be added; the other
						// types listed here are blocked.
						if (selectedItem.Text == CreateSANPg2.MX ||
							selectedItem.Text == K2SUMMIT ||
							selectedItem.Text == K2APPLIANCE ||
							selectedItem.Text == STRATUS_IO_APPLIANCE) 
						{
							selectDevice.Enabled = false;
						}
						else 
						{
							selectDevice.Enabled = true;
						}
					}
					else
					{
						// Every case that gets this far enables Select: a SANType other than
						// strStore, QNLESan and k2opengear, with a highlighted type that is
						// neither a server nor an Ethernet switch.
						selectDevice.Enabled = true;
					}
				}
			}
		}

		/// <summary>
		/// Checks the counters, then rewrites the Device elements of /SAN to match the assigned
		/// list and stores the document back in the descriptor. Returning null after a failed check
		/// keeps the user on this page; the empty string lets the wizard move on. The XML is
		/// changed only after the check passes, so a rejected attempt leaves the document as it
		/// was.
		/// </summary>
		protected internal override string OnWizardNext()
		{
			// Before we save out the XML document make sure that the configuration is valid
			if (!ValidateConfiguration())
				return null;

			ListView.ListViewItemCollection assignedItems = this.assignedlistView.Items;
            
            // Per-type, 1-based numbers for the Hostname placeholders. Each is pre-incremented at
            // its call, so the first device of a type gets 1 and numbering starts over for each
            // type. Example: two generic clients and one FC switch become [GenericClient1],
            // [GenericClient2] and [FC Switch1].
            int svrIndex = 0;
			int ethernetSwitchIndex = 0;
			int clientIndex = 0;
			int mxClientIndex = 0;
			int fcSwitchIndex = 0;
			int k2ApplianceIndex = 0;
			int summitIndex = 0;
			int macClientIndex = 0;
			int stratusServerIndex = 0;
			int stratusIoApplianceIndex = 0;

			// Remove any client, MX clients, FC switches, K2 Appliances, K2 Summit clients, Mac clients, Stratus servers, Stratus IO Appliances from the XML
			if( sanDesc.SANType != SANTypeEnum.nearlineServer.ToString() && 
				sanDesc.SANType != SANTypeEnum.k2iSCSISummit.ToString() && 
				sanDesc.SANType != SANTypeEnum.localAgents.ToString() && 
				sanDesc.SANType != SANTypeEnum.nearline.ToString() && 
				sanDesc.SANType != SANTypeEnum.QNLESan.ToString() && 
				sanDesc.SANType != SANTypeEnum.k2egSan.ToString()   && 
				sanDesc.SANType != SANTypeEnum.k2opengear.ToString()   && 
				sanDesc.SANType != SANTypeEnum.strStore.ToString())
			{
                //  Remove any devices that will be added back in to the configuration
                // Remove Generic Clients
                string strXPath = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.GenericClient.ToString());
				// This branch handles the SANTypes outside the list above. Existing Server and
				// Switch nodes stay in place because they are fixed for these types. Only the
				// other eight device types are removed, so they can be rebuilt from the list
				// without duplicates.
				XmlNodeList clientNodeList = sanCfgXml.SelectNodes(strXPath);
				foreach(XmlNode clientDeviceNode in clientNodeList)
				{
					clientDeviceNode.ParentNode.RemoveChild(clientDeviceNode);
				}
				// Remove MX Clients
				strXPath = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.MxClient.ToString());
				XmlNodeList mxNodeList = sanCfgXml.SelectNodes(strXPath);
				foreach(XmlNode mxDeviceNode in mxNodeList)
				{
					mxDeviceNode.ParentNode.RemoveChild(mxDeviceNode);
				}
				// Remove FC Switches
				strXPath = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.FCSwitch.ToString());
				XmlNodeList fcSwitchNodeList = sanCfgXml.SelectNodes(strXPath);
				foreach(XmlNode fcSwitchDeviceNode in fcSwitchNodeList)
				{
					fcSwitchDeviceNode.ParentNode.RemoveChild(fcSwitchDeviceNode);
				}
				// Remove K2Appliance
				strXPath = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.K2Appliance.ToString());
				XmlNodeList k2ApplianceNodeList = sanCfgXml.SelectNodes(strXPath);
				foreach(XmlNode k2ApplianceDeviceNode in k2ApplianceNodeList)
				{
					k2ApplianceDeviceNode.ParentNode.RemoveChild(k2ApplianceDeviceNode);
				}
				// Remove SummitClient
				strXPath = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.SummitClient.ToString());
				XmlNodeList summitNodeList = sanCfgXml.SelectNodes(strXPath);
				foreach(XmlNode summitDeviceNode in summitNodeList)
				{
					summitDeviceNode.ParentNode.RemoveChild(summitDeviceNode);
				}
				// Remove MacClient
				strXPath = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.MacClient.ToString());
				XmlNodeList macNodeList = sanCfgXml.SelectNodes(strXPath);
				foreach(XmlNode macDeviceNode in macNodeList)
				{
					macDeviceNode.ParentNode.RemoveChild(macDeviceNode);
				}
				// Remove StratusServer
				strXPath = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.StratusServer.ToString());
				XmlNodeList stratusNodeList = sanCfgXml.SelectNodes(strXPath);
				foreach(XmlNode stratusDeviceNode in stratusNodeList)
				{
					stratusDeviceNode.ParentNode.RemoveChild(stratusDeviceNode);
				}
				// Remove StratusIoAppliance
				strXPath = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.StratusIoAppliance.ToString());
				XmlNodeList stratusIoApplianceNodeList = sanCfgXml.SelectNodes(strXPath);
				foreach(XmlNode stratusIoApplianceDeviceNode in stratusIoApplianceNodeList)
				{
					stratusIoApplianceDeviceNode.ParentNode.RemoveChild(stratusIoApplianceDeviceNode);
				}
				// Adds the removable types back in list order. Server and switch items are skipped
				// because their nodes were kept, so they are neither duplicated nor renumbered.
				// The new nodes are appended after them at the end of /SAN.
				foreach (ListViewItem assignedListViewItem in assignedItems)
				{
					if(assignedListViewItem.Text == SANSERVER || assignedListViewItem.Text == ETHERNETSWITCH)
					{
						// Nothing to do because this node cannot be edited and is automatically created.
					}
					else if(assignedListViewItem.Text == GENERICCLIENT)
					{
						// generic client - devType and name needs to be saved
						AddClientNode(assignedListViewItem.Tag.ToString(), ++clientIndex);
					}
					else if(assignedListViewItem.Text == MX)
					{
						// MX client - devType and name needs to be saved
						AddMXNode(assignedListViewItem.Tag.ToString(), ++mxClientIndex);
					}
					else if(assignedListViewItem.Text == FCSWITCH)
					{
						// FC switch - devType, manIPAddr, admin password, and name need to be saved
						AddFCSwitchNode(assignedListViewItem.Tag.ToString(), ++fcSwitchIndex);
					}
					else if(assignedListViewItem.Text == K2APPLIANCE)
					{
						// K2 Appliance - devType and name needs to be saved
						AddK2ApplianceNode(assignedListViewItem.Tag.ToString(), ++k2ApplianceIndex);
					}
					else if(assignedListViewItem.Text == K2SUMMIT)
					{
						// K2 Summit - devType and name needs to be saved
						AddSummitNode(assignedListViewItem.Tag.ToString(), ++summitIndex);
					}
					else if(assignedListViewItem.Text == MACCLIENT)
					{
						// Mac client - devType and name needs to be saved
						AddMacClientNode(assignedListViewItem.Tag.ToString(), ++macClientIndex);
					}
					else if(assignedListViewItem.Text == STRATUS_SERVER)
					{
						// Stratus Server - devType and name needs to be saved
						AddStratusServerNode(assignedListViewItem.Tag.ToString(), ++stratusServerIndex);
					}
					else if(assignedListViewItem.Text == STRATUS_IO_APPLIANCE)
					{
						// Stratus IO Appliance - devType and name needs to be saved
						AddStratusIoApplianceNode(assignedListViewItem.Tag.ToString(), ++stratusIoApplianceIndex);
					}
				}
			} 
			else 
			{ 
				// ...it is the stand alone configuration or any configuration with the /SAN element with some of the sub elements pre-add.
                //  Remove any devices that will be added back in to the configuration

                bool isStrStore = sanDesc.SANType == SANTypeEnum.strStore.ToString();

                // clears everything in the /SAN element
                XmlElement sanElem = (XmlElement)(sanCfgXml.SelectSingleNode("/SAN"));
                // This branch handles the eight SANTypes listed above. Every child node of /SAN is
                // dropped and the whole device set is rebuilt from the list. The /SAN element and
                // its attributes remain, because setting InnerXml replaces only the child nodes.
                if (sanElem != null)
                {
                    sanElem.InnerXml = "";
                }

                // Add all items of the assigned list as they are just created and not part of the original SAN element
                foreach (ListViewItem assignedListViewItem in assignedItems)
                {
                    // First pass: writes only the server nodes, SANSERVER for each of these types
                    // and STRATUS_SERVER only for strStore, so the servers come first in /SAN.
                    // Example: a list of Switch, Server, GenericClient, Server yields server nodes
                    // numbered 1 and 2, followed by switch 1 and GenericClient 1 from the second
                    // pass.
                    if (assignedListViewItem.Text == GENERICCLIENT)
                    {
                        // Nothing to do - the awgent does not auto create these devices
                    }
                    else if (assignedListViewItem.Text == MX)
                    {
                        // Nothing to do - The awgent does not auto create these devices
                    }
                    else if(assignedListViewItem.Text == ETHERNETSWITCH)
                    {
                        // Nothing to do - the collection service does not auto create these devices on standard configs
                    }
                    else if (assignedListViewItem.Text == FCSWITCH)
                    {
                        // Nothing to do - The collection service does not auto create these devices
                    }
                    else if (assignedListViewItem.Text == K2APPLIANCE)
                    {
                        // Nothing to do - The collection service does not auto create these devices
                    }
                    else if (assignedListViewItem.Text == K2SUMMIT)
                    {
                        // Nothing to do - The collection service does not auto create these devices
                    }
                    else if (assignedListViewItem.Text == MACCLIENT)
                    {
                        // Nothing to do - The collection service does not auto create these devices
                    }
                    else if ( (! isStrStore) && (assignedListViewItem.Text == STRATUS_SERVER))
                    {
                        // Nothing to do - The collection service does not auto create these devices on standard configs
                    }
                    else if (assignedListViewItem.Text == STRATUS_IO_APPLIANCE)
                    {
                        // Nothing to do - The collection service does not auto create these devices
                    }
                    else // only K2 Media server and STRATUS server types reach this else
                    {
                        if (assignedListViewItem.Text == SANSERVER)
                        {
                            AddServerNode(assignedListViewItem.Tag.ToString(), ++svrIndex);
                        }
                        else if (isStrStore && (assignedListViewItem.Text == STRATUS_SERVER)) // K2 STRATUS media servers used for STRSTORE config
                        {
                            AddStratusServerNode(assignedListViewItem.Tag.ToString(), ++stratusServerIndex);
                        }
                    }
                }

                // The collection service auto creates the following devices. Therefore do the same devices on SAN edit or create
                // so the new configuration looks identical.  There is no reason to do anything else.
                foreach (ListViewItem assignedListViewItem in assignedItems)
                {
                    // Second pass: writes every other type in list order and skips the servers
                    // added above. stratusServerIndex is advanced by only one of the two passes,
                    // chosen by isStrStore, so STRATUS_SERVER numbering starts at 1 in either
                    // case.
                    if (assignedListViewItem.Text == SANSERVER)
                    {
                        // Nothing to do - Added above
                    }
                    else if ((isStrStore) && (assignedListViewItem.Text == STRATUS_SERVER))
                    {
                        // Nothing to do - Added above
                    }
                    else if (assignedListViewItem.Text == ETHERNETSWITCH)
                    {
                        // Ethernet Switch - devType and name needs to be saved
                        AddEthernetSwitchNode(assignedListViewItem.Tag.ToString(), ++ethernetSwitchIndex);
                    }
                    else if (assignedListViewItem.Text == GENERICCLIENT)
                    {
                        // generic client - devType and name needs to be saved
                        AddClientNode(assignedListViewItem.Tag.ToString(), ++clientIndex);
                    }
                    else if (assignedListViewItem.Text == MX)
                    {
                        // MX client - devType and name needs to be saved
                        AddMXNode(assignedListViewItem.Tag.ToString(), ++mxClientIndex);
                    }
                    else if (assignedListViewItem.Text == FCSWITCH)
                    {
                        // FC switch - devType, manIPAddr, admin password, and name need to be saved
                        AddFCSwitchNode(assignedListViewItem.Tag.ToString(), ++fcSwitchIndex);
                    }
                    else if (assignedListViewItem.Text == K2APPLIANCE)
                    {
                        // K2 Appliance - devType and name needs to be saved
                        AddK2ApplianceNode(assignedListViewItem.Tag.ToString(), ++k2ApplianceIndex);
                    }
                    else if (assignedListViewItem.Text == K2SUMMIT)
                    {
                        // K2 Summit - devType and name needs to be saved
                        AddSummitNode(assignedListViewItem.Tag.ToString(), ++summitIndex);
                    }
                    else if (assignedListViewItem.Text == MACCLIENT)
                    {
                        // Mac client - devType and name needs to be saved
                        AddMacClientNode(assignedListViewItem.Tag.ToString(), ++macClientIndex);
                    }
                    else if ((!isStrStore) && (assignedListViewItem.Text == STRATUS_SERVER))
                    {
                        // Stratus Server - devType and name needs to be saved
                        AddStratusServerNode(assignedListViewItem.Tag.ToString(), ++stratusServerIndex);
                    }
                    else if (assignedListViewItem.Text == STRATUS_IO_APPLIANCE)
				{
					// Stratus IO Appliance - devType and name needs to be saved
					AddStratusIoApplianceNode(assignedListViewItem.Tag.ToString(), ++stratusIoApplianceIndex);
				}
			}
            }
			// Save the SAN configuration
			sanDesc.SANConfigXmlDoc = sanCfgXml;
			Wizard.SetSANConfig(sanDesc);

			return "";
		}

		/// <summary>
		/// Appends a Device element at the end of /SAN, with DeviceType set to devTypeVal and a
		/// bracketed placeholder Hostname. /SAN must already exist in sanCfgXml, because the helper
		/// appends to whatever SelectSingleNode returns.
		/// </summary>
		private void AddServerNode(string devTypeVal, int id)
		{
			XmlElement mySANNode = (XmlElement)sanCfgXml.SelectSingleNode("/SAN");
			// Create the new server device element
			XmlElement newDeviceNode = sanCfgXml.CreateElement("Device");
			XmlAttribute devTyeAttr =  sanCfgXml.CreateAttribute("DeviceType");
			XmlAttribute nameAttr =  sanCfgXml.CreateAttribute("Hostname");
			devTyeAttr.Value = devTypeVal;
			// The id follows the label with no separator inside the brackets, so id 2 gives the
			// server label directly followed by 2.
			nameAttr.Value = string.Format("[K2 Server{0}]", id);

			newDeviceNode.Attributes.SetNamedItem(devTyeAttr);
			newDeviceNode.Attributes.SetNamedItem(nameAttr);
			// Append the device to the SAN XML
			mySANNode.AppendChild(newDeviceNode);
		}
		/// <summary>
		/// Same shape as AddServerNode; only the Hostname label differs. In OnWizardNext the
		/// strStore first pass calls it, and so does the second pass for the other types in that
		/// branch.
		/// </summary>
		private void AddStratusServerNode(string devTypeVal, int id)
		{
			XmlElement mySANNode = (XmlElement)sanCfgXml.SelectSingleNode("/SAN");
			// Create the new server device element
			XmlElement newDeviceNode = sanCfgXml.CreateElement("Device");
			XmlAttribute devTyeAttr =  sanCfgXml.CreateAttribute("DeviceType");
			XmlAttribute nameAttr =  sanCfgXml.CreateAttribute("Hostname");
			devTyeAttr.Value = devTypeVal;
			nameAttr.Value = string.Format("[STRATUS Server{0}]", id);

			newDeviceNode.Attributes.SetNamedItem(devTyeAttr);
			newDeviceNode.Attributes.SetNamedItem(nameAttr);
			// Append the device to the SAN XML
			mySANNode.AppendChild(newDeviceNode);
		}
		/// <summary>
		/// Same shape as AddServerNode, using the IO appliance label for the Hostname.
		/// </summary>
		private void AddStratusIoApplianceNode(string devTypeVal, int id)
		{
			XmlElement mySANNode = (XmlElement)sanCfgXml.SelectSingleNode("/SAN");
			// Create the new server device element
			XmlElement newDeviceNode = sanCfgXml.CreateElement("Device");
			XmlAttribute devTyeAttr =  sanCfgXml.CreateAttribute("DeviceType");
			XmlAttribute nameAttr =  sanCfgXml.CreateAttribute("Hostname");
			devTyeAttr.Value = devTypeVal;
			nameAttr.Value = string.Format("[STRATUS IO Appliance{0}]", id);

			newDeviceNode.Attributes.SetNamedItem(devTyeAttr);
			newDeviceNode.Attributes.SetNamedItem(nameAttr);
			// Append the device to the SAN XML
			mySANNode.AppendChild(newDeviceNode);
		}
		/// <summary>
		/// Called only from the second pass of the rebuild branch; the other branch keeps the
		/// existing switch nodes instead.
		/// </summary>
		private void AddEthernetSwitchNode(string devTypeVal, int id)
		{
			XmlElement mySANNode = (XmlElement)sanCfgXml.SelectSingleNode("/SAN");
			// Create the new server device element
			XmlElement newDeviceNode = sanCfgXml.CreateElement("Device");
			XmlAttribute devTyeAttr =  sanCfgXml.CreateAttribute("DeviceType");
			XmlAttribute nameAttr =  sanCfgXml.CreateAttribute("Hostname");
			devTyeAttr.Value = devTypeVal;
			nameAttr.Value = string.Format("[Ethernet Switch{0}]", id);

			newDeviceNode.Attributes.SetNamedItem(devTyeAttr);
			newDeviceNode.Attributes.SetNamedItem(nameAttr);
			// Append the device to the SAN XML
			mySANNode.AppendChild(newDeviceNode);
		}
		/// <summary>
		/// Same shape as AddServerNode. Example: id 3 gives the Hostname [GenericClient3].
		/// </summary>
		private void AddClientNode(string devTypeVal, int id)
		{
			XmlElement mySANNode = (XmlElement)sanCfgXml.SelectSingleNode("/SAN");
			// Create the new server device element
			XmlElement newDeviceNode = sanCfgXml.CreateElement("Device");
			XmlAttribute devTyeAttr =  sanCfgXml.CreateAttribute("DeviceType");
			XmlAttribute nameAttr =  sanCfgXml.CreateAttribute("Hostname");
			devTyeAttr.Value = devTypeVal;
			nameAttr.Value = string.Format("[GenericClient{0}]", id);

			newDeviceNode.Attributes.SetNamedItem(devTyeAttr);
			newDeviceNode.Attributes.SetNamedItem(nameAttr);
			// Append the device to the SAN XML
			mySANNode.AppendChild(newDeviceNode);
		}

		/// <summary>
		/// Same shape as AddServerNode, using the media client label for the Hostname.
		/// </summary>
		private void AddMXNode(string devTypeVal, int id)
		{
			XmlElement mySANNode = (XmlElement)sanCfgXml.SelectSingleNode("/SAN");
			// Create the new server device element
			XmlElement newDeviceNode = sanCfgXml.CreateElement("Device");
			XmlAttribute devTyeAttr =  sanCfgXml.CreateAttribute("DeviceType");
			XmlAttribute nameAttr =  sanCfgXml.CreateAttribute("Hostname");
			devTyeAttr.Value = devTypeVal;
			nameAttr.Value = string.Format("[K2 Media Client{0}]", id);

			newDeviceNode.Attributes.SetNamedItem(devTyeAttr);
			newDeviceNode.Attributes.SetNamedItem(nameAttr);
			// Append the device to the SAN XML
			mySANNode.AppendChild(newDeviceNode);
		}

		/// <summary>
		/// Same shape as AddServerNode. Example: id 1 gives the Hostname [K2Appliance1].
		/// </summary>
		private void AddK2ApplianceNode(string devTypeVal, int id)
		{
			XmlElement mySANNode = (XmlElement)sanCfgXml.SelectSingleNode("/SAN");
			// Create the new server device element
			XmlElement newDeviceNode = sanCfgXml.CreateElement("Device");
			XmlAttribute devTyeAttr =  sanCfgXml.CreateAttribute("DeviceType");
			XmlAttribute nameAttr =  sanCfgXml.CreateAttribute("Hostname");
			devTyeAttr.Value = devTypeVal;
			nameAttr.Value = string.Format("[K2Appliance{0}]", id);

			newDeviceNode.Attributes.SetNamedItem(devTyeAttr);
			newDeviceNode.Attributes.SetNamedItem(nameAttr);
			// Append the device to the SAN XML
			mySANNode.AppendChild(newDeviceNode);
		}

		/// <summary>
		/// Same shape as AddServerNode, using the summit client label for the Hostname.
		/// </summary>
		private void AddSummitNode(string devTypeVal, int id)
		{
			XmlElement mySANNode = (XmlElement)sanCfgXml.SelectSingleNode("/SAN");
			// Create the new server device element
			XmlElement newDeviceNode = sanCfgXml.CreateElement("Device");
			XmlAttribute devTyeAttr =  sanCfgXml.CreateAttribute("DeviceType");
			XmlAttribute nameAttr =  sanCfgXml.CreateAttribute("Hostname");
			devTyeAttr.Value = devTypeVal;
			nameAttr.Value = string.Format("[K2 Summit Client{0}]", id);

			newDeviceNode.Attributes.SetNamedItem(devTyeAttr);
			newDeviceNode.Attributes.SetNamedItem(nameAttr);
			// Append the device to the SAN XML
			mySANNode.AppendChild(newDeviceNode);
		}

		/// <summary>
		/// Same shape as AddServerNode. Example: id 2 gives the Hostname [MacClient2].
		/// </summary>
		private void AddMacClientNode(string devTypeVal, int id)
		{
			XmlElement mySANNode = (XmlElement)sanCfgXml.SelectSingleNode("/SAN");
			// Create the new server device element
			XmlElement newDeviceNode = sanCfgXml.CreateElement("Device");
			XmlAttribute devTyeAttr =  sanCfgXml.CreateAttribute("DeviceType");
			XmlAttribute nameAttr =  sanCfgXml.CreateAttribute("Hostname");
			devTyeAttr.Value = devTypeVal;
			nameAttr.Value = string.Format("[MacClient{0}]", id);

			newDeviceNode.Attributes.SetNamedItem(devTyeAttr);
			newDeviceNode.Attributes.SetNamedItem(nameAttr);
			// Append the device to the SAN XML
			mySANNode.AppendChild(newDeviceNode);
		}

		/// <summary>
		/// Checks the counters, not the list. It stops at the first failing rule with a message box
		/// and returns false so that OnWizardNext keeps the page open.
		/// </summary>
		private bool ValidateConfiguration()
		{
            bool isStrStore = sanDesc.SANType == SANTypeEnum.strStore.ToString();

            // For these SANTypes the user picks the servers and switches, so at least one of each
            // is required.
            if (sanDesc.SANType == SANTypeEnum.nearlineServer.ToString() || 
				sanDesc.SANType == SANTypeEnum.k2iSCSISummit.ToString() || 
				sanDesc.SANType == SANTypeEnum.localAgents.ToString() || 
				sanDesc.SANType == SANTypeEnum.nearline.ToString() ||
				sanDesc.SANType == SANTypeEnum.QNLESan.ToString() || 
				sanDesc.SANType == SANTypeEnum.k2opengear.ToString() || 
				sanDesc.SANType == SANTypeEnum.strStore.ToString())
			{ 
				// strStore uses a different server rule: it needs stratusServerCount instead of
				// svrCount, because only STRATUS_SERVER and Ethernet switches can be selected
				// under that type.
				if (svrCount == 0 && (isStrStore == false))
				{
					MessageBox.Show("A K2 system must have at least one server", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}
				if (stratusServerCount == 0 && (isStrStore == true))
				{
					MessageBox.Show("A K2 Proxy Storage system must have at least one STRATUS server", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return false;
				}
				if (switchCount == 0)
				{
					MessageBox.Show("A K2 system configuration must have at least one Ethernet switch", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return false;
				}
				
				// Redundant raises both minimums to two. Example: Redundant with svrCount 1 and
				// switchCount 2 fails here with the two-servers message, before the switch rule is
				// reached.
				if (sanDesc.Redundant && svrCount < 2)
				{
					MessageBox.Show("A redundant configuration must have at least two servers", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}
				if (sanDesc.Redundant && switchCount < 2)
				{
					MessageBox.Show("A redundant configuration must have at least two Ethernet switches", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}

				return true;
			}
			else if(sanDesc.SANType == SANTypeEnum.k2egSan.ToString())
			{
				// k2egSan needs only a server; no switch rule or redundancy rule applies.
				if (svrCount == 0)
				{
					MessageBox.Show("A K2 system must have at least one server", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}
				
				return true;
			}
			
			// Any other SANType passes without checks. Its servers and switches stay fixed in the
			// XML, and no client count is required.
			return true;
		}

		/// <summary>
		/// Sets the Enabled state of Remove for the highlighted assigned item. nearline allows any
		/// item to be removed. A server or switch can be removed only under the SANTypes named in
		/// the inner condition, and any other item can always be removed. Example: under k2egSan a
		/// selected server leaves Remove disabled.
		/// </summary>
		private void assignedlistView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			ListView.SelectedListViewItemCollection selectedItems = assignedlistView.SelectedItems;
			foreach(ListViewItem selectedItem in selectedItems)
			{
				if (sanDesc.SANType == SANTypeEnum.nearline.ToString())
				{
					removeDevice.Enabled = true;
					break;
				}
				if (selectedItem.Text == SANSERVER
					|| selectedItem.Text == ETHERNETSWITCH)
				{
					if (sanDesc.SANType != SANTypeEnum.nearlineServer.ToString() && 
						sanDesc.SANType != SANTypeEnum.k2iSCSISummit.ToString() && 
						sanDesc.SANType != SANTypeEnum.localAgents.ToString() && 
						sanDesc.SANType != SANTypeEnum.nearline.ToString() && 
						sanDesc.SANType != SANTypeEnum.QNLESan.ToString() && 
						sanDesc.SANType != SANTypeEnum.k2opengear.ToString() && 
						sanDesc.SANType != SANTypeEnum.strStore.ToString())
					{
						this.removeDevice.Enabled = false;
					}
					else
					{
						this.removeDevice.Enabled = true;
					}
				} else {
					this.removeDevice.Enabled = true;
				}
			}
		}

		private void selectDevice_Click(object sender, System.EventArgs e)
		{
			// The guard is needed because double-clicking a catalogue item calls this handler
			// directly, even while the Select button is disabled.
			if (this.selectDevice.Enabled == false)
			{
				return;
			}
			ListView.SelectedListViewItemCollection selectedItems = this.typeslistView.SelectedItems;
            
			foreach(ListViewItem selectedItem in selectedItems)
			{
				// Each selected type becomes a new assigned item whose Tag is the DeviceTypeEnum
				// name. That is the same form OnSetActive reads from the XML, so OnWizardNext
				// handles newly added devices and loaded devices alike.
				ListViewItem lvi = new ListViewItem();
				if (selectedItem.Text == SANSERVER)
				{
					lvi.Tag = DeviceTypeEnum.Server.ToString();
					lvi.Text = SANSERVER;
					lvi.ImageIndex = 0;
					assignedlistView.Items.Add(lvi);
					svrCount++;
				}
				else if (selectedItem.Text == ETHERNETSWITCH)
				{
					lvi.Tag = DeviceTypeEnum.Switch.ToString();
					lvi.Text = ETHERNETSWITCH;
					lvi.ImageIndex = 1;
					assignedlistView.Items.Add(lvi);
					switchCount++;
				}
				else if (selectedItem.Text == GENERICCLIENT)
				{
					lvi.Tag = DeviceTypeEnum.GenericClient.ToString();
					lvi.Text = GENERICCLIENT;
					lvi.ImageIndex = 2;
					assignedlistView.Items.Add(lvi);
					genericClientCount++;
				}
				else if (selectedItem.Text == CreateSANPg2.MX)
				{
					lvi.Tag = DeviceTypeEnum.MxClient.ToString();
					lvi.Text = CreateSANPg2.MX;
					lvi.ImageIndex = 3;
					assignedlistView.Items.Add(lvi);
					mxCount++;
				}
				else if (selectedItem.Text == FCSWITCH)
				{
					lvi.Tag = DeviceTypeEnum.FCSwitch.ToString();
					lvi.Text = FCSWITCH;
					lvi.ImageIndex = 4;
					assignedlistView.Items.Add(lvi);
					fcSwitchCount++;
				}
				else if (selectedItem.Text == K2APPLIANCE)
				{
					lvi.Tag = DeviceTypeEnum.K2Appliance.ToString();
					lvi.Text = K2APPLIANCE;
					lvi.ImageIndex = 2;
					assignedlistView.Items.Add(lvi);
					k2ApplianceCount++;
				}
				else if (selectedItem.Text == K2SUMMIT)
				{
					lvi.Tag = DeviceTypeEnum.SummitClient.ToString();
					lvi.Text = K2SUMMIT;
					lvi.ImageIndex = 3;
					assignedlistView.Items.Add(lvi);
					summitCount++;
				}
				else if (selectedItem.Text == MACCLIENT)
				{
					lvi.Tag = DeviceTypeEnum.MacClient.ToString();
					lvi.Text = MACCLIENT;
					lvi.ImageIndex = 5;
					assignedlistView.Items.Add(lvi);
					macClientCount++;
				}
				else if (selectedItem.Text == STRATUS_SERVER)
				{
					lvi.Tag = DeviceTypeEnum.StratusServer.ToString();
					lvi.Text = STRATUS_SERVER;
					lvi.ImageIndex = 0;
					assignedlistView.Items.Add(lvi);
					stratusServerCount++;
				}
				else if (selectedItem.Text == STRATUS_IO_APPLIANCE)
				{
					lvi.Tag = DeviceTypeEnum.StratusIoAppliance.ToString();
					lvi.Text = STRATUS_IO_APPLIANCE;
					lvi.ImageIndex = 2;
					assignedlistView.Items.Add(lvi);
					stratusIoApplianceCount++;
				}
			}
		}

		private void removeDevice_Click(object sender, System.EventArgs e)
		{
			// Same guard as in selectDevice_Click, for double-clicks on assigned items.
			if (this.removeDevice.Enabled == false)
			{
				return;
			}
			ListView.SelectedListViewItemCollection selectedItems = assignedlistView.SelectedItems;
			foreach(ListViewItem selectedItem in selectedItems)
			{
				// Lowers the counter that matches the item's Text before the item is removed, so
				// the counters stay equal to what the list holds.
				if (selectedItem.Text == SANSERVER)
				{
					svrCount--;
				}
				else if (selectedItem.Text == ETHERNETSWITCH)
				{
					switchCount--;
				}
				else if (selectedItem.Text == GENERICCLIENT)
				{
					genericClientCount--;
				}
				else if (selectedItem.Text == CreateSANPg2.MX)
				{
					mxCount--;
				}
				else if (selectedItem.Text == FCSWITCH)
				{
					fcSwitchCount--;
				}
				else if (selectedItem.Text == K2APPLIANCE)
				{
					k2ApplianceCount--;
				}
				else if (selectedItem.Text == K2SUMMIT)
				{
					summitCount--;
				}
				else if (selectedItem.Text == MACCLIENT)
				{
					macClientCount--;
				}
				else if (selectedItem.Text == STRATUS_SERVER)
				{
					stratusServerCount--;
				}
				else if (selectedItem.Text == STRATUS_IO_APPLIANCE)
				{
					stratusIoApplianceCount--;
				}
				selectedItem.Remove();
			}
		}


		/// <summary>
		/// Same shape as AddServerNode. Example: id 3 gives the Hostname [FC Switch3].
		/// </summary>
		private void AddFCSwitchNode(string devTypeVal, int id)
		{
			XmlElement mySANNode = (XmlElement)sanCfgXml.SelectSingleNode("/SAN");
			// Create the new server device element
			XmlElement newDeviceNode = sanCfgXml.CreateElement("Device");
			XmlAttribute devTyeAttr =  sanCfgXml.CreateAttribute("DeviceType");
			XmlAttribute nameAttr =  sanCfgXml.CreateAttribute("Hostname");
			devTyeAttr.Value = devTypeVal;
			nameAttr.Value = string.Format("[FC Switch{0}]", id);

			newDeviceNode.Attributes.SetNamedItem(devTyeAttr);
			newDeviceNode.Attributes.SetNamedItem(nameAttr);
			// Append the device to the SAN XML
			mySANNode.AppendChild(newDeviceNode);
		}

	}
}
