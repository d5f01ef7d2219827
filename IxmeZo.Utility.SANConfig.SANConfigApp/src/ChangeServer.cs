/*
 * A modal list dialog filled from the given server names. After OK, the caller reads the choice
 * from Server.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Lets the user pick one server from a list; the current server is selected at first.
	/// </summary>
	public class ChangeServer : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label promptLabel;
		private System.Windows.Forms.ListBox serverListBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		public ChangeServer(ArrayList servers, string currentServer)
		{
			InitializeComponent();
			// servers must hold only strings; foreach casts each item and throws on any other
			// type.
			foreach (string server in servers)
			{
				serverListBox.Items.Add(server);
			}
			// If currentServer is not among the servers, no entry starts selected.
			serverListBox.SelectedItem = currentServer;
		}

		/// <summary>
		/// The server selected, or null when none is.
		/// </summary>
		public string Server
		{
			get { return serverListBox.SelectedItem as string; }
		}

		private void InitializeComponent()
		{
			this.promptLabel = new System.Windows.Forms.Label();
			this.serverListBox = new System.Windows.Forms.ListBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			this.promptLabel.Location = new System.Drawing.Point(8, 8);
			this.promptLabel.Size = new System.Drawing.Size(256, 16);
			this.promptLabel.Text = "Select the server:";
			this.serverListBox.Location = new System.Drawing.Point(8, 28);
			this.serverListBox.Name = "serverListBox";
			this.serverListBox.Size = new System.Drawing.Size(256, 108);
			this.serverListBox.TabIndex = 0;
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(108, 144);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(189, 144);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(272, 176);
			this.Controls.Add(this.promptLabel);
			this.Controls.Add(this.serverListBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ChangeServer";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Change Server";
			this.ResumeLayout(false);
		}
	}
}
