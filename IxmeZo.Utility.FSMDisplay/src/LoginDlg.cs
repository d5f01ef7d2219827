using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace IxmeZo.Utility.FSMDisplay
{
	public class LoginDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.TextBox inPassword;
		private System.Windows.Forms.TextBox inUsername;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button cancelBtn;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private string domain = string.Empty;
		private string username = string.Empty;
		private string password = string.Empty;

		public LoginDlg()
		{
			InitializeComponent();
			inUsername.Text = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
			inPassword.Focus();
		}

		/// <summary>
		/// Filled only by a successful OK click; until then it holds an empty string.
		/// </summary>
		public string UserName
		{
			get
			{
				return username;
			}
		}

		public string Password
		{
			get
			{
				return password;
			}
		}

		public string Domain
		{
			get
			{
				return domain;
			}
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.inPassword = new System.Windows.Forms.TextBox();
			this.inUsername = new System.Windows.Forms.TextBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.cancelBtn = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// inPassword
			// 
			this.inPassword.Location = new System.Drawing.Point(96, 96);
			this.inPassword.Name = "inPassword";
			this.inPassword.PasswordChar = '*';
			this.inPassword.Size = new System.Drawing.Size(136, 20);
			this.inPassword.TabIndex = 1;
			this.inPassword.Text = "";
			// 
			// inUsername
			// 
			this.inUsername.Location = new System.Drawing.Point(96, 64);
			this.inUsername.Name = "inUsername";
			this.inUsername.Size = new System.Drawing.Size(136, 20);
			this.inUsername.TabIndex = 0;
			this.inUsername.Text = "";
			// 
			// buttonOK
			// 
			this.buttonOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOK.Location = new System.Drawing.Point(52, 144);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(32, 96);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(64, 16);
			this.label2.TabIndex = 7;
			this.label2.Text = "Password:";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(24, 64);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(64, 16);
			this.label1.TabIndex = 5;
			this.label1.Text = "User name:";
			// 
			// cancelBtn
			// 
			this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cancelBtn.Location = new System.Drawing.Point(145, 144);
			this.cancelBtn.Name = "cancelBtn";
			this.cancelBtn.TabIndex = 3;
			this.cancelBtn.Text = "Cancel";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(3, 8);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(274, 40);
			this.label3.TabIndex = 11;
			this.label3.Text = "Please enter the administrative account name and password that will be used to mo" +
				"nitor the K2 servers.";
			// 
			// LoginDlg
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelBtn;
			this.ClientSize = new System.Drawing.Size(266, 184);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.cancelBtn);
			this.Controls.Add(this.inPassword);
			this.Controls.Add(this.inUsername);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "LoginDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Logon";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Setting DialogResult to None keeps the form open after a validation warning; OK closes
		/// it. For example, "CORP\ann" sets domain "CORP" and username "ann", and any further
		/// backslash-separated segments are dropped.
		/// </summary>
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			password = inPassword.Text;

			string combined = inUsername.Text;
			string[] parts = combined.Split('\\');
			// Without a backslash the whole entry is the username, and domain keeps its previous
			// value.
			if (1 < parts.Length)
			{
				domain = parts[0];
				username = parts[1];
			}
			else
			{
				username = inUsername.Text;
			}

			// The username is checked after the domain has been split off, so a backslash here can
			// come only from text outside the first two segments.
			string invalidChars = "\\/\"[]:|<>+=;,?*@";
			if (string.Empty == username)
			{
				MessageBox.Show("You must enter a username.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				this.DialogResult = DialogResult.None;
			}
			else if (-1 != username.IndexOfAny(invalidChars.ToCharArray()))
			{
				MessageBox.Show("A username cannot contain the following characters: " + invalidChars,
								"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				this.DialogResult = DialogResult.None;
			}
			else
			{
				this.DialogResult = DialogResult.OK;
			}
		}
	}
}
