/*
 * A small dialog asking for a server name. OK closes it only when the trimmed name is not empty,
 * and callers then read ServerName.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Asks for the K2 server to retrieve a K2 system's configuration from.
	/// </summary>
	public class ConnectSAN : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label serverLabel;
		private System.Windows.Forms.TextBox serverTextBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		public ConnectSAN()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Hostname or IP address of the server entered.
		/// </summary>
		public string ServerName
		{
			// Trimming here makes whitespace-only input count as empty in the OK check.
			get { return serverTextBox.Text.Trim(); }
		}

		private void InitializeComponent()
		{
			this.serverLabel = new System.Windows.Forms.Label();
			this.serverTextBox = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// serverLabel
			// 
			this.serverLabel.Location = new System.Drawing.Point(8, 8);
			this.serverLabel.Name = "serverLabel";
			this.serverLabel.Size = new System.Drawing.Size(296, 30);
			this.serverLabel.Text = "Enter the name or IP address of a K2 Media Server of the K2 system:";
			// 
			// serverTextBox
			// 
			this.serverTextBox.Location = new System.Drawing.Point(8, 40);
			this.serverTextBox.Name = "serverTextBox";
			this.serverTextBox.Size = new System.Drawing.Size(296, 20);
			this.serverTextBox.TabIndex = 0;
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(148, 72);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(229, 72);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			// 
			// ConnectSAN
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(312, 104);
			this.Controls.Add(this.serverLabel);
			this.Controls.Add(this.serverTextBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConnectSAN";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Retrieve Configuration";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// okButton has no DialogResult of its own, so this handler decides. Returning without
		/// setting one leaves the dialog open after the warning.
		/// </summary>
		private void okButton_Click(object sender, System.EventArgs e)
		{
			if (ServerName == String.Empty)
			{
				MessageBox.Show("You must enter the name of a server", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			this.DialogResult = DialogResult.OK;
		}
	}
}
