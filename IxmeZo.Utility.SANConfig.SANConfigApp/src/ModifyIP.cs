/*
 * Dialog that edits one port's IP settings through properties the caller sets before showing it
 * and reads after OK. Checking DHCP disables the address and mask boxes. OK closes the dialog only
 * when DHCP is on or both boxes parse as IP addresses; otherwise it warns and stays open. The
 * caller decides through AllowDHCPConfigurationEdit whether the check box can be changed.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Edits the IP configuration of one network port: DHCP, or a static IP address and subnet
	/// mask. The MAC address is shown only.
	/// </summary>
	public class ModifyIP : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label macLabel;
		private System.Windows.Forms.Label macValueLabel;
		private System.Windows.Forms.CheckBox dhcpCheckBox;
		private System.Windows.Forms.Label ipLabel;
		private System.Windows.Forms.TextBox ipTextBox;
		private System.Windows.Forms.Label subnetLabel;
		private System.Windows.Forms.TextBox subnetTextBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		public ModifyIP()
		{
			InitializeComponent();
		}

		public string IPAddress
		{
			// Trimmed, so surrounding spaces reach neither the parser nor the caller.
			get { return ipTextBox.Text.Trim(); }
			set { ipTextBox.Text = value; }
		}

		public string SubnetMask
		{
			get { return subnetTextBox.Text.Trim(); }
			set { subnetTextBox.Text = value; }
		}

		public string MACAddress
		{
			get { return macValueLabel.Text; }
			set { macValueLabel.Text = value; }
		}

		public bool DHCP
		{
			get { return dhcpCheckBox.Checked; }
			set { dhcpCheckBox.Checked = value; }
		}

		/// <summary>
		/// Ports whose DHCP setting may not be changed keep the check box greyed out.
		/// </summary>
		public void AllowDHCPConfigurationEdit(bool allow)
		{
			dhcpCheckBox.Enabled = allow;
		}

		private void InitializeComponent()
		{
			this.macLabel = new System.Windows.Forms.Label();
			this.macValueLabel = new System.Windows.Forms.Label();
			this.dhcpCheckBox = new System.Windows.Forms.CheckBox();
			this.ipLabel = new System.Windows.Forms.Label();
			this.ipTextBox = new System.Windows.Forms.TextBox();
			this.subnetLabel = new System.Windows.Forms.Label();
			this.subnetTextBox = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			this.macLabel.Location = new System.Drawing.Point(8, 12);
			this.macLabel.Size = new System.Drawing.Size(96, 16);
			this.macLabel.Text = "MAC address:";
			this.macValueLabel.Location = new System.Drawing.Point(104, 12);
			this.macValueLabel.Name = "macValueLabel";
			this.macValueLabel.Size = new System.Drawing.Size(168, 16);
			this.dhcpCheckBox.Location = new System.Drawing.Point(8, 36);
			this.dhcpCheckBox.Name = "dhcpCheckBox";
			this.dhcpCheckBox.Size = new System.Drawing.Size(264, 20);
			this.dhcpCheckBox.TabIndex = 0;
			this.dhcpCheckBox.Text = "Obtain an IP address automatically (DHCP)";
			this.dhcpCheckBox.CheckedChanged += new System.EventHandler(this.dhcpCheckBox_CheckedChanged);
			this.ipLabel.Location = new System.Drawing.Point(8, 68);
			this.ipLabel.Size = new System.Drawing.Size(96, 16);
			this.ipLabel.Text = "IP address:";
			this.ipTextBox.Location = new System.Drawing.Point(104, 64);
			this.ipTextBox.Name = "ipTextBox";
			this.ipTextBox.Size = new System.Drawing.Size(168, 20);
			this.ipTextBox.TabIndex = 1;
			this.subnetLabel.Location = new System.Drawing.Point(8, 96);
			this.subnetLabel.Size = new System.Drawing.Size(96, 16);
			this.subnetLabel.Text = "Subnet mask:";
			this.subnetTextBox.Location = new System.Drawing.Point(104, 92);
			this.subnetTextBox.Name = "subnetTextBox";
			this.subnetTextBox.Size = new System.Drawing.Size(168, 20);
			this.subnetTextBox.TabIndex = 2;
			this.okButton.Location = new System.Drawing.Point(116, 124);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 3;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(197, 124);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Cancel";
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(280, 156);
			this.Controls.Add(this.macLabel);
			this.Controls.Add(this.macValueLabel);
			this.Controls.Add(this.dhcpCheckBox);
			this.Controls.Add(this.ipLabel);
			this.Controls.Add(this.ipTextBox);
			this.Controls.Add(this.subnetLabel);
			this.Controls.Add(this.subnetTextBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ModifyIP";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Modify IP Configuration";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Also runs when the DHCP property is set to a new value, so the boxes follow a value the
		/// caller assigns before showing the dialog.
		/// </summary>
		private void dhcpCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			ipTextBox.Enabled = !dhcpCheckBox.Checked;
			subnetTextBox.Enabled = !dhcpCheckBox.Checked;
		}

		private void okButton_Click(object sender, System.EventArgs e)
		{
			System.Net.IPAddress parsed;
			// Both parses share one out variable because only success matters; with DHCP on, the
			// boxes are not parsed at all.
			if (!DHCP && (!System.Net.IPAddress.TryParse(IPAddress, out parsed) || !System.Net.IPAddress.TryParse(SubnetMask, out parsed)))
			{
				MessageBox.Show("Enter a valid IP address and subnet mask.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			this.DialogResult = DialogResult.OK;
		}
	}
}
