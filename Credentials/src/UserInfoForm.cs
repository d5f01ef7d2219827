/*
 * Fixed-size dialog whose prompt is picked by the location code passed in. After ShowDialog
 * returns OK or Cancel, from the buttons or from Enter and Escape, the caller reads the user name,
 * password and domain exactly as typed, untrimmed and possibly empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Credentials
{
	/// <summary>
	/// Asks for the user account that a service should run as to reach a folder on the network.
	/// The prompt depends on where the folder is: 1 for a mapped network drive, 2 for a remote
	/// (UNC) location.
	/// </summary>
	public class UserInfoForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblPrompt;
		private System.Windows.Forms.Label lblUserName;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.Label lblDomain;
		private System.Windows.Forms.TextBox tbxUserName;
		private System.Windows.Forms.TextBox tbxPassword;
		private System.Windows.Forms.TextBox tbxDomain;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public UserInfoForm(int location)
		{
			InitializeComponent();
			// Any code other than 1 gets the remote-location prompt.
			if (location == 1)
			{
				lblPrompt.Text = "The folder is on a shared network drive. Enter the user account that was used to map the network drive.";
			}
			else
			{
				lblPrompt.Text = "The folder is at a remote location. Enter a user account that can access the folder.";
			}
		}

		private void InitializeComponent()
		{
			this.lblPrompt = new System.Windows.Forms.Label();
			this.lblUserName = new System.Windows.Forms.Label();
			this.lblPassword = new System.Windows.Forms.Label();
			this.lblDomain = new System.Windows.Forms.Label();
			this.tbxUserName = new System.Windows.Forms.TextBox();
			this.tbxPassword = new System.Windows.Forms.TextBox();
			this.tbxDomain = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblPrompt
			// 
			this.lblPrompt.Location = new System.Drawing.Point(16, 12);
			this.lblPrompt.Name = "lblPrompt";
			this.lblPrompt.Size = new System.Drawing.Size(312, 44);
			// 
			// lblUserName
			// 
			this.lblUserName.Location = new System.Drawing.Point(16, 68);
			this.lblUserName.Name = "lblUserName";
			this.lblUserName.Size = new System.Drawing.Size(88, 16);
			this.lblUserName.Text = "User name:";
			// 
			// tbxUserName
			// 
			this.tbxUserName.Location = new System.Drawing.Point(112, 66);
			this.tbxUserName.Name = "tbxUserName";
			this.tbxUserName.Size = new System.Drawing.Size(216, 20);
			this.tbxUserName.TabIndex = 0;
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(16, 100);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(88, 16);
			this.lblPassword.Text = "Password:";
			// 
			// tbxPassword
			// 
			this.tbxPassword.Location = new System.Drawing.Point(112, 98);
			this.tbxPassword.Name = "tbxPassword";
			this.tbxPassword.PasswordChar = '*';
			this.tbxPassword.Size = new System.Drawing.Size(216, 20);
			this.tbxPassword.TabIndex = 1;
			// 
			// lblDomain
			// 
			this.lblDomain.Location = new System.Drawing.Point(16, 132);
			this.lblDomain.Name = "lblDomain";
			this.lblDomain.Size = new System.Drawing.Size(88, 16);
			this.lblDomain.Text = "Domain:";
			// 
			// tbxDomain
			// 
			this.tbxDomain.Location = new System.Drawing.Point(112, 130);
			this.tbxDomain.Name = "tbxDomain";
			this.tbxDomain.Size = new System.Drawing.Size(216, 20);
			this.tbxDomain.TabIndex = 2;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(112, 168);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(96, 24);
			this.btnOK.TabIndex = 3;
			this.btnOK.Text = "OK";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(232, 168);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(96, 24);
			this.btnCancel.TabIndex = 4;
			this.btnCancel.Text = "Cancel";
			// 
			// UserInfoForm
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(344, 208);
			this.Controls.Add(this.lblPrompt);
			this.Controls.Add(this.lblUserName);
			this.Controls.Add(this.tbxUserName);
			this.Controls.Add(this.lblPassword);
			this.Controls.Add(this.tbxPassword);
			this.Controls.Add(this.lblDomain);
			this.Controls.Add(this.tbxDomain);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UserInfoForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "User Account";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		public string GetUserName()
		{
			return tbxUserName.Text;
		}

		public string GetPassword()
		{
			// The '*' mask applies on screen only; the plain text is returned.
			return tbxPassword.Text;
		}

		public string GetDomain()
		{
			return tbxDomain.Text;
		}
	}
}
