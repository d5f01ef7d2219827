/*
 * First page of a wizard that creates a new K2 system. It collects a name, a system type,
 * redundancy and live-production flags, and multicast IP and port bases into a SANDescriptor that
 * the page owns. OnSetActive loads the descriptor into the controls whenever the page is shown.
 * The two event handlers copy checkbox and combo changes back into the descriptor as the user
 * edits. OnWizardNext validates the name and type, then builds a new XmlDocument with one SAN root
 * element whose attributes mirror the descriptor, and passes the descriptor to the wizard.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.IO;

using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class CreateSANPg1 : WizardPage
	{
		#region Constants
		public static string TYPE1 = "L1";
		public static string TYPE2 = "L2";
		public static string TYPE3 = "L3";
        public static string TYPE4 = "L10";
        public static string TYPE5 = "L20";
        public static string TYPE6 = "L30";
        /// <summary>
        /// TYPE7 to TYPE12 are compared with the text of typeCombo's selected item, so they must
        /// match the strings added to the combo in InitializeComponent exactly.
        /// </summary>
        public static string TYPE7 = "Online or Production";
        public static string TYPE8 = "Nearline";
        public static string TYPE9 = "Edius Workgroup";
		public static string TYPE10 = "Workgroup Storage";
		public static string TYPE11 = "Proxy Storage";
		public static string TYPE12 = "Third Party NAS";
		#endregion
		
		/// <summary>
		/// Set after the first successful build of the XML generates a GUID. Later calls to
		/// OnWizardNext reuse the id stored in sanDescriptor, so the UniqueId stays the same across
		/// repeated Next clicks.
		/// </summary>
		bool			bUniqueIdCreated;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.TextBox sanName;
		private System.Windows.Forms.CheckBox redundantCbx;
		/// <summary>
		/// Created in the constructor and shared by every handler on this page; OnWizardNext passes
		/// this same instance to the wizard.
		/// </summary>
		private SANDescriptor			sanDescriptor;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox typeCombo;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.CheckBox cbxLiveProduction;
		private Label portBaseLabel;
		private NumericUpDown portBaseBox;
		private Label ipBaseLabel;
		private NumericUpDown ipBaseBox;
		private GroupBox groupBox5;

		public CreateSANPg1()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			sanDescriptor = new SANDescriptor();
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CreateSANPg1));
			this.label1 = new System.Windows.Forms.Label();
			this.sanName = new System.Windows.Forms.TextBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.redundantCbx = new System.Windows.Forms.CheckBox();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.cbxLiveProduction = new System.Windows.Forms.CheckBox();
			this.groupBox5 = new System.Windows.Forms.GroupBox();
			this.portBaseLabel = new System.Windows.Forms.Label();
			this.portBaseBox = new System.Windows.Forms.NumericUpDown();
			this.ipBaseLabel = new System.Windows.Forms.Label();
			this.ipBaseBox = new System.Windows.Forms.NumericUpDown();
			this.typeCombo = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.groupBox2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.groupBox1.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox5.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.portBaseBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.ipBaseBox)).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(176, 20);
			this.label1.TabIndex = 0;
			this.label1.Text = "Enter a name for the K2 system :";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// sanName
			// 
			this.sanName.Location = new System.Drawing.Point(208, 16);
			this.sanName.Name = "sanName";
			this.sanName.Size = new System.Drawing.Size(144, 20);
			this.sanName.TabIndex = 0;
			this.sanName.Text = "<User defined>";
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox2.Controls.Add(this.redundantCbx);
			this.groupBox2.Location = new System.Drawing.Point(168, 280);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(376, 40);
			this.groupBox2.TabIndex = 4;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Server redundancy";
			// 
			// redundantCbx
			// 
			this.redundantCbx.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.redundantCbx.Location = new System.Drawing.Point(16, 16);
			this.redundantCbx.Name = "redundantCbx";
			this.redundantCbx.Size = new System.Drawing.Size(344, 16);
			this.redundantCbx.TabIndex = 5;
			this.redundantCbx.Text = "Check this option if this system has failover capabilities";
			this.redundantCbx.CheckedChanged += new System.EventHandler(this.redundantCbx_CheckedChanged);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(160, 320);
			this.pictureBox1.TabIndex = 5;
			this.pictureBox1.TabStop = false;
			// 
			// label2
			// 
			this.label2.BackColor = System.Drawing.SystemColors.Window;
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label2.Location = new System.Drawing.Point(160, 0);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(400, 32);
			this.label2.TabIndex = 6;
			this.label2.Text = "Welcome to the New K2 System Wizard";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label3
			// 
			this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label3.Location = new System.Drawing.Point(168, 40);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(384, 16);
			this.label3.TabIndex = 7;
			this.label3.Text = "This wizard defines the type and number of devices on your K2 system";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.sanName);
			this.groupBox1.Location = new System.Drawing.Point(168, 64);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(376, 48);
			this.groupBox1.TabIndex = 8;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = " Name";
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.cbxLiveProduction);
			this.groupBox3.Controls.Add(this.groupBox5);
			this.groupBox3.Controls.Add(this.typeCombo);
			this.groupBox3.Controls.Add(this.label4);
			this.groupBox3.Location = new System.Drawing.Point(168, 120);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(376, 154);
			this.groupBox3.TabIndex = 9;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "System configuration";
			// 
			// cbxLiveProduction
			// 
			this.cbxLiveProduction.AutoSize = true;
			this.cbxLiveProduction.Location = new System.Drawing.Point(19, 51);
			this.cbxLiveProduction.Name = "cbxLiveProduction";
			this.cbxLiveProduction.Size = new System.Drawing.Size(165, 17);
			this.cbxLiveProduction.TabIndex = 0;
			this.cbxLiveProduction.Text = "Enable Live Production mode";
			this.cbxLiveProduction.UseVisualStyleBackColor = true;
			// 
			// groupBox5
			// 
			this.groupBox5.Controls.Add(this.portBaseLabel);
			this.groupBox5.Controls.Add(this.portBaseBox);
			this.groupBox5.Controls.Add(this.ipBaseLabel);
			this.groupBox5.Controls.Add(this.ipBaseBox);
			this.groupBox5.Location = new System.Drawing.Point(16, 74);
			this.groupBox5.Name = "groupBox5";
			this.groupBox5.Size = new System.Drawing.Size(273, 74);
			this.groupBox5.TabIndex = 12;
			this.groupBox5.TabStop = false;
			this.groupBox5.Text = "Multicast Streaming Configuration";
			// 
			// portBaseLabel
			// 
			this.portBaseLabel.AutoSize = true;
			this.portBaseLabel.Location = new System.Drawing.Point(15, 46);
			this.portBaseLabel.Name = "portBaseLabel";
			this.portBaseLabel.Size = new System.Drawing.Size(98, 13);
			this.portBaseLabel.TabIndex = 11;
			this.portBaseLabel.Text = "Multicast Port Base";
			// 
			// portBaseBox
			// 
			this.portBaseBox.Location = new System.Drawing.Point(119, 44);
			this.portBaseBox.Maximum = new decimal(new int[] {
            31825,
            0,
            0,
            0});
			this.portBaseBox.Minimum = new decimal(new int[] {
            31820,
            0,
            0,
            0});
			this.portBaseBox.Name = "portBaseBox";
			this.portBaseBox.Size = new System.Drawing.Size(62, 20);
			this.portBaseBox.TabIndex = 10;
			this.portBaseBox.Value = new decimal(new int[] {
            31820,
            0,
            0,
            0});
			// 
			// ipBaseLabel
			// 
			this.ipBaseLabel.AutoSize = true;
			this.ipBaseLabel.Location = new System.Drawing.Point(15, 20);
			this.ipBaseLabel.Name = "ipBaseLabel";
			this.ipBaseLabel.Size = new System.Drawing.Size(89, 13);
			this.ipBaseLabel.TabIndex = 9;
			this.ipBaseLabel.Text = "Multicast IP Base";
			// 
			// ipBaseBox
			// 
			this.ipBaseBox.Location = new System.Drawing.Point(119, 18);
			this.ipBaseBox.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.ipBaseBox.Minimum = new decimal(new int[] {
            192,
            0,
            0,
            0});
			this.ipBaseBox.Name = "ipBaseBox";
			this.ipBaseBox.Size = new System.Drawing.Size(62, 20);
			this.ipBaseBox.TabIndex = 8;
			this.ipBaseBox.Value = new decimal(new int[] {
            192,
            0,
            0,
            0});
			// 
			// typeCombo
			// 
			this.typeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.typeCombo.Items.AddRange(new object[] {
            "Nearline",
            "Online or Production",
            "Edius Workgroup",
            "Workgroup Storage",
            "Proxy Storage",
			"Third Party NAS"});
			this.typeCombo.Location = new System.Drawing.Point(136, 24);
			this.typeCombo.Name = "typeCombo";
			this.typeCombo.Size = new System.Drawing.Size(160, 21);
			this.typeCombo.TabIndex = 11;
			this.typeCombo.SelectedIndexChanged += new System.EventHandler(this.typeCombo_SelectedIndexChanged);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(16, 24);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(104, 21);
			this.label4.TabIndex = 4;
			this.label4.Text = "K2 System type :";
			// 
			// CreateSANPg1
			// 
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.groupBox2);
			this.Name = "CreateSANPg1";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.groupBox5.ResumeLayout(false);
			this.groupBox5.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.portBaseBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.ipBaseBox)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region WizardPage overrides
		protected internal override bool OnSetActive()
		{
			// If the base class refuses activation, the controls are not refreshed and activation
			// fails.
			if (!base.OnSetActive())
				return false;

			Wizard.Text = "New K2 System - Page 1";
			// Only the Next button is enabled on this page.
			Wizard.SetWizardButtons(WizardButton.Next);

			sanName.Text = sanDescriptor.SANName;

			// Only the production system type allows assigning an IP and Port base for multicast streams
			bool isSectionAllocation = sanDescriptor.SANType == SANTypeEnum.Production.ToString();
			ipBaseLabel.Enabled = isSectionAllocation;
			ipBaseBox.Enabled = isSectionAllocation;
			portBaseLabel.Enabled = isSectionAllocation;
			portBaseBox.Enabled = isSectionAllocation;

			// Maps the stored type back to its combo text, and Nearline and ThirdPartyNAS also
			// disable redundancy. A Production type or any unrecognised type leaves the combo and
			// redundancy box as they are here.
			if (sanDescriptor.SANType ==
				SANTypeEnum.Nearline.ToString())
			{
				typeCombo.SelectedText = TYPE8;
				redundantCbx.Enabled = false;
			}
			else if (sanDescriptor.SANType == 
				SANTypeEnum.Edius.ToString())
			{
				typeCombo.SelectedText = TYPE9;
			}
			else if (sanDescriptor.SANType == 
				SANTypeEnum.WorkgroupStorage.ToString())
			{
				typeCombo.SelectedText = TYPE10;
			}
			else if (sanDescriptor.SANType == 
				SANTypeEnum.ProxyStorage.ToString())
			{
				typeCombo.SelectedText = TYPE11;
			}
			else if (sanDescriptor.SANType == 
				SANTypeEnum.ThirdPartyNAS.ToString())
			{
				typeCombo.SelectedText = TYPE12;
				redundantCbx.Enabled = false; 
			}			

			// When the value changes, setting Checked fires redundantCbx_CheckedChanged, which
			// writes the same value back into the descriptor.
			if (sanDescriptor.Redundant)
			{
				redundantCbx.Checked = true;
			}
			else
			{
				redundantCbx.Checked = false;	
			}
            if (sanDescriptor.IsLiveProduction)
            {
                cbxLiveProduction.Checked = true;
            }
            else
            {
                cbxLiveProduction.Checked = false;
            }
			return true;
		}

		/// <summary>
		/// Each validation failure shows a warning and returns null. Success returns an empty
		/// string after the descriptor and its XML document have been handed to the wizard.
		/// </summary>
		protected internal override string OnWizardNext()
		{
			// Check to see if user has entered a name
			if (sanName.Text == String.Empty)
			{
				MessageBox.Show("You must enter a name for this K2 system", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return null;
			}
			// Does this name already exist
			if (!sanDescriptor.CheckSANNameUniqueness(sanName.Text))
			{
				// The uniqueness check runs before the type check, so a duplicate name is reported
				// even when no type has been selected.
				MessageBox.Show("The name '" + sanName.Text + "' already exists. Please enter a new name.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return null;
			}
            // Live Production mode configured?
            if (cbxLiveProduction.Checked)
            {
                sanDescriptor.IsLiveProduction = true;
            }
            else
            {
                sanDescriptor.IsLiveProduction = false;
            }
			// OK to use this name
			sanDescriptor.SANName = sanName.Text;
		
			// Create the new XML document for the profile to use
			XmlDocument profileXmlDoc = new XmlDocument();
			// The name and live-production flag are already written to the descriptor before this
			// check, so a failure here still leaves them updated.
			if (typeCombo.SelectedIndex == -1)
			{
				MessageBox.Show("You must select the type of this K2 system", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return null;
			}
			//
			// Pick up the IP and Port Base inputs
			//
			sanDescriptor.IPBase = (uint)ipBaseBox.Value;
			// The NumericUpDown ranges keep IPBase within 192 to 255 and PortBase within 31820 to
			// 31825, so the casts to uint cannot overflow. Both values are read even when the
			// boxes are disabled for non-Production types.
			sanDescriptor.PortBase = (uint)portBaseBox.Value;

			// Add the dec and root element
			profileXmlDoc.CreateXmlDeclaration("1.0", null, null);
			// Root ele for SAN
			XmlElement rootEle = profileXmlDoc.CreateElement("SAN");
			// Create the attributes
			XmlAttribute sanTypeAttrib = profileXmlDoc.CreateAttribute("SANType");
			XmlAttribute redundantAttrib = profileXmlDoc.CreateAttribute("IsRedundant");
			XmlAttribute labelAttrib = profileXmlDoc.CreateAttribute("Label");
			XmlAttribute customSanTypeAttrib = profileXmlDoc.CreateAttribute("CustomSANType");
            XmlAttribute isLiveProductionAttrib = profileXmlDoc.CreateAttribute("LiveProduction");
			XmlAttribute multicastIPBaseAttrib = profileXmlDoc.CreateAttribute("MulticastIPBase");
			XmlAttribute multicastPortBaseAttrib = profileXmlDoc.CreateAttribute("MulticastPortBase");

			// Attribute values are strings: booleans become "True" or "False", and the bases
			// become their decimal text, so IPBase 192 gives "192".
			sanTypeAttrib.Value = sanDescriptor.SANType;
			redundantAttrib.Value = sanDescriptor.Redundant.ToString();
			labelAttrib.Value = sanDescriptor.SANName;
			customSanTypeAttrib.Value = sanDescriptor.CustomSANType;
            isLiveProductionAttrib.Value = sanDescriptor.IsLiveProduction.ToString();
			multicastIPBaseAttrib.Value = sanDescriptor.IPBase.ToString();
			multicastPortBaseAttrib.Value = sanDescriptor.PortBase.ToString();

			// Bind the attributes to the root element 
			rootEle.Attributes.SetNamedItem(sanTypeAttrib);
			rootEle.Attributes.SetNamedItem(redundantAttrib);
			rootEle.Attributes.SetNamedItem(labelAttrib);
			rootEle.Attributes.SetNamedItem(customSanTypeAttrib);
            rootEle.Attributes.SetNamedItem(isLiveProductionAttrib);
			rootEle.Attributes.SetNamedItem(multicastIPBaseAttrib);
			rootEle.Attributes.SetNamedItem(multicastPortBaseAttrib);

			// Bind the ele to the doc
			profileXmlDoc.AppendChild(rootEle);

			// Create a new unique ID
			if (!bUniqueIdCreated)
			{
				string uniqueId = Guid.NewGuid().ToString();
				XmlAttribute uniqueIdXmlAttrib = profileXmlDoc.CreateAttribute("UniqueId");
				uniqueIdXmlAttrib.Value = uniqueId;
				// The root element was appended just above, so //SAN finds it. The else branch
				// adds the attribute to rootEle directly, which is the same node.
				XmlNode xnode = profileXmlDoc.SelectSingleNode("//SAN");
				xnode.Attributes.SetNamedItem(uniqueIdXmlAttrib);
				bUniqueIdCreated = true;
				sanDescriptor.UniqueId = uniqueId;
			}
			else
			{
				XmlAttribute uniqueIdXmlAttrib = profileXmlDoc.CreateAttribute("UniqueId");
				uniqueIdXmlAttrib.Value = sanDescriptor.UniqueId;
				rootEle.Attributes.SetNamedItem(uniqueIdXmlAttrib);
			}
			// need to update the label in the xml
			XmlNode node = profileXmlDoc.SelectSingleNode("//SAN");
			// The Label attribute is set from the textbox, which holds the same text already
			// assigned to sanDescriptor.SANName.
			node.Attributes.GetNamedItem("Label").Value = sanName.Text;
			// The descriptor now holds the finished document, and SetSANConfig hands the whole
			// descriptor to the wizard.
			sanDescriptor.SANConfigXmlDoc = profileXmlDoc;
			// add it to the SANDescriptor object attribute
			Wizard.SetSANConfig(sanDescriptor);

			return "";
		}

		#endregion

		#region Private functions
		/// <summary>
		/// Keeps sanDescriptor.Redundant in step with the checkbox, including changes made in code
		/// by OnSetActive and typeCombo_SelectedIndexChanged.
		/// </summary>
		private void redundantCbx_CheckedChanged(object sender, System.EventArgs e)
		{
			if (redundantCbx.Checked)
			{
				sanDescriptor.Redundant = true;
			}
			else
			{
				sanDescriptor.Redundant = false;
			}
		}

		/// <summary>
		/// Shows a warning naming the path and returns false when no file exists at filePath;
		/// otherwise returns true.
		/// </summary>
		private bool CheckTemplateFile(string filePath)
		{
			if (!File.Exists(filePath))
			{
				MessageBox.Show("Could not locate XML template file - " + filePath + 
					" This file must be present in the install directory. Please check your installation", 
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}
			return true;
		}

		#endregion

		/// <summary>
		/// Each branch stores the enum name of the chosen type and enables or clears the checkboxes
		/// that type allows. Nearline, ProxyStorage and ThirdPartyNAS force redundancy off, and the
		/// last two also force live production off.
		/// </summary>
		private void typeCombo_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (typeCombo.SelectedItem.ToString() == TYPE7)
			{
				sanDescriptor.SANType = SANTypeEnum.Production.ToString();
				redundantCbx.Enabled = true;
				cbxLiveProduction.Enabled = true;
			}		
			else if (typeCombo.SelectedItem.ToString() == TYPE8)
			{
				sanDescriptor.SANType = SANTypeEnum.Nearline.ToString();
				redundantCbx.Checked = false;
				redundantCbx.Enabled = false;
				cbxLiveProduction.Enabled = true;
			}
			else if (typeCombo.SelectedItem.ToString() == TYPE9)
			{
				sanDescriptor.SANType = SANTypeEnum.Edius.ToString();
				redundantCbx.Enabled = true;
				cbxLiveProduction.Enabled = true;
			}
			else if (typeCombo.SelectedItem.ToString() == TYPE10)
			{
				sanDescriptor.SANType = SANTypeEnum.WorkgroupStorage.ToString();
				redundantCbx.Enabled = true;
				cbxLiveProduction.Enabled = true;
			}
			else if (typeCombo.SelectedItem.ToString() == TYPE11)
			{
				sanDescriptor.SANType = SANTypeEnum.ProxyStorage.ToString();
				redundantCbx.Checked = false;
				redundantCbx.Enabled = false;
                cbxLiveProduction.Enabled = false;
                cbxLiveProduction.Checked = false;
			}
			else if (typeCombo.SelectedItem.ToString() == TYPE12)
			{
				sanDescriptor.SANType = SANTypeEnum.ThirdPartyNAS.ToString();
				redundantCbx.Checked = false;
				redundantCbx.Enabled = false;
                cbxLiveProduction.Enabled = false;
                cbxLiveProduction.Checked = false;
			}

            // Runs after the branches so that a Live Production box cleared above is copied into
            // the descriptor as false.
            if (cbxLiveProduction.Checked)
            {
                sanDescriptor.IsLiveProduction = true;
            }
            else
            {
                sanDescriptor.IsLiveProduction = false;
            }

			// Only the production system type allows assigning an IP and Port base for multicast streams
			bool isSectionAllocation = sanDescriptor.SANType == SANTypeEnum.Production.ToString();
			ipBaseLabel.Enabled = isSectionAllocation;
			ipBaseBox.Enabled = isSectionAllocation;
			portBaseLabel.Enabled = isSectionAllocation;
			portBaseBox.Enabled = isSectionAllocation;
		}
	}
}
