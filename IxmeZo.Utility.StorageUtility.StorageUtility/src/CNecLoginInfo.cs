/*
 * Shows a dialog for editing a username, a password and one or two controller IP addresses,
 * starting from the values passed to the constructor. Each text box starts disabled and can be
 * edited only while its checkbox is ticked. The username and password fields follow their boxes as
 * the text changes, and the OK click copies every visible box into the fields before the dialog
 * ends. The caller then reads the result through GetLoginInfo. When the second address is null or
 * empty, its row is hidden and that value comes back exactly as it was passed in.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// Summary description for CNecLoginInfo.
	/// </summary>
	public class CNecLoginInfo : Form
	{
		/// <summary>
		/// These hold the values GetLoginInfo returns and start as the constructor arguments.
		/// Username and password edits reach them as soon as they are typed, but IP edits only
		/// reach them through the OK click.
		/// </summary>
		string m_username;
		string m_password;
		string m_ip1;
		string m_ip2;

		private Label userLabel;
		private Label passwordLabel;
		private TextBox usernameBox;
		private TextBox passwordBox;
		private CheckBox userCheckBox;
		private CheckBox passwordCheckBox;
		private Label ipAddr1Label;
		private Label label1;
		private CheckBox ip1CheckBox;
		private CheckBox ip2ChBox;
		private Button okButton;
		private TextBox ip1TextBox;
		private TextBox ip2TextBox;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private IContainer components = null;

		public CNecLoginInfo(string username, string password, string ipController1, string ipController2)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			m_username = username;
			m_password = password;
			m_ip1 = ipController1;
			m_ip2 = ipController2;
			usernameBox.Text = username;
			passwordBox.Text = password;
			ip1TextBox.Text = ipController1;
			// A null or empty second address hides its box, checkbox and label, and okButton_Click
			// then leaves m_ip2 untouched.
			if( ipController2 == null || ipController2 == string.Empty )
			{
				ip2TextBox.Visible	= false;
				ip2ChBox.Visible	= false;
				label1.Visible		= false;
			}
			else
				ip2TextBox.Text = ipController2;
		}

		/// <summary>
		/// Returns the stored fields, not the box contents, so call it after the dialog has ended
		/// so that OK has copied the boxes.
		/// </summary>
		public void GetLoginInfo( out string username, out string password, out string ipController1, out string ipController2  )
		{
			username = m_username;
			password = m_password;
			ipController1 = m_ip1;
			ipController2 = m_ip2;
		}

		private void userCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			// The box stays disabled, as the designer created it, until this checkbox is ticked,
			// and unticking it locks the box again.
			usernameBox.Enabled = userCheckBox.Checked;
		}

		private void passwordCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			passwordBox.Enabled = passwordCheckBox.Checked;
		}

		private void ip1CheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			ip1TextBox.Enabled = ip1CheckBox.Checked;
		}

		private void ip2CheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
		    ip2TextBox.Enabled = ip2ChBox.Checked;
		}

		private void usernameBox_TextChanged(object sender, System.EventArgs e)
		{
			m_username = usernameBox.Text;
		}

		private void passwordBox_TextChanged(object sender, System.EventArgs e)
		{
			m_password = passwordBox.Text;
		}

		private void ip1TextBox_MaskInputRejected(object sender, System.Windows.Forms.MaskInputRejectedEventArgs e)
		{
			m_ip1 = ip1TextBox.Text;
		}

		private void ip2TextBox_MaskInputRejected(object sender, System.Windows.Forms.MaskInputRejectedEventArgs e)
		{
			m_ip2 = ip2TextBox.Text;
		}

		private void okButton_Click(object sender, System.EventArgs e)
		{
			m_username	= usernameBox.Text;
			m_password	= passwordBox.Text;
			m_ip1		= ip1TextBox.Text;
			// A hidden second box was never filled, so copying it would replace the address passed
			// in with an empty string.
			if(ip2TextBox.Visible == true )
				m_ip2	= ip2TextBox.Text;
			// Ends the dialog: a modal form is only hidden, so the caller can still read the
			// entered values through GetLoginInfo (Hide left the owner disabled under Mono).
			this.DialogResult = DialogResult.OK;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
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
            this.userLabel = new System.Windows.Forms.Label();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.usernameBox = new System.Windows.Forms.TextBox();
            this.passwordBox = new System.Windows.Forms.TextBox();
            this.userCheckBox = new System.Windows.Forms.CheckBox();
            this.passwordCheckBox = new System.Windows.Forms.CheckBox();
            this.ipAddr1Label = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.ip1CheckBox = new System.Windows.Forms.CheckBox();
            this.ip2ChBox = new System.Windows.Forms.CheckBox();
            this.okButton = new System.Windows.Forms.Button();
            this.ip1TextBox = new System.Windows.Forms.TextBox();
            this.ip2TextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // userLabel
            // 
            this.userLabel.AutoSize = true;
            this.userLabel.Location = new System.Drawing.Point(12, 34);
            this.userLabel.Name = "userLabel";
            this.userLabel.Size = new System.Drawing.Size(55, 13);
            this.userLabel.TabIndex = 20;
            this.userLabel.Text = "Username";
            // 
            // passwordLabel
            // 
            this.passwordLabel.AutoSize = true;
            this.passwordLabel.Location = new System.Drawing.Point(14, 75);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(53, 13);
            this.passwordLabel.TabIndex = 21;
            this.passwordLabel.Text = "Password";
            // 
            // usernameBox
            // 
            this.usernameBox.Enabled = false;
            this.usernameBox.Location = new System.Drawing.Point(73, 32);
            this.usernameBox.Name = "usernameBox";
            this.usernameBox.Size = new System.Drawing.Size(174, 20);
            this.usernameBox.TabIndex = 0;
            this.usernameBox.TextChanged += new System.EventHandler(this.usernameBox_TextChanged);
            // 
            // passwordBox
            // 
            this.passwordBox.Enabled = false;
            this.passwordBox.Location = new System.Drawing.Point(73, 75);
            this.passwordBox.Name = "passwordBox";
            this.passwordBox.PasswordChar = '*';
            this.passwordBox.Size = new System.Drawing.Size(174, 20);
            this.passwordBox.TabIndex = 2;
            this.passwordBox.TextChanged += new System.EventHandler(this.passwordBox_TextChanged);
            // 
            // userCheckBox
            // 
            this.userCheckBox.AutoSize = true;
            this.userCheckBox.Location = new System.Drawing.Point(254, 34);
            this.userCheckBox.Name = "userCheckBox";
            this.userCheckBox.Size = new System.Drawing.Size(15, 14);
            this.userCheckBox.TabIndex = 1;
            this.userCheckBox.UseVisualStyleBackColor = true;
            this.userCheckBox.CheckedChanged += new System.EventHandler(this.userCheckBox_CheckedChanged);
            // 
            // passwordCheckBox
            // 
            this.passwordCheckBox.AutoSize = true;
            this.passwordCheckBox.Location = new System.Drawing.Point(253, 78);
            this.passwordCheckBox.Name = "passwordCheckBox";
            this.passwordCheckBox.Size = new System.Drawing.Size(15, 14);
            this.passwordCheckBox.TabIndex = 3;
            this.passwordCheckBox.UseVisualStyleBackColor = true;
            this.passwordCheckBox.CheckedChanged += new System.EventHandler(this.passwordCheckBox_CheckedChanged);
            // 
            // ipAddr1Label
            // 
            this.ipAddr1Label.AutoSize = true;
            this.ipAddr1Label.Location = new System.Drawing.Point(14, 115);
            this.ipAddr1Label.Name = "ipAddr1Label";
            this.ipAddr1Label.Size = new System.Drawing.Size(114, 13);
            this.ipAddr1Label.TabIndex = 22;
            this.ipAddr1Label.Text = "Controller 1 IP Address";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(11, 162);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(114, 13);
            this.label1.TabIndex = 23;
            this.label1.Text = "Controller IP Address 2";
            // 
            // ip1CheckBox
            // 
            this.ip1CheckBox.AutoSize = true;
            this.ip1CheckBox.Location = new System.Drawing.Point(254, 120);
            this.ip1CheckBox.Name = "ip1CheckBox";
            this.ip1CheckBox.Size = new System.Drawing.Size(15, 14);
            this.ip1CheckBox.TabIndex = 5;
            this.ip1CheckBox.UseVisualStyleBackColor = true;
            this.ip1CheckBox.CheckedChanged += new System.EventHandler(this.ip1CheckBox_CheckedChanged);
            // 
            // ip2ChBox
            // 
            this.ip2ChBox.AutoSize = true;
            this.ip2ChBox.Location = new System.Drawing.Point(253, 167);
            this.ip2ChBox.Name = "ip2ChBox";
            this.ip2ChBox.Size = new System.Drawing.Size(15, 14);
            this.ip2ChBox.TabIndex = 7;
            this.ip2ChBox.UseVisualStyleBackColor = true;
            this.ip2ChBox.CheckedChanged += new System.EventHandler(this.ip2CheckBox_CheckedChanged);
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(111, 215);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 24;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // ip1TextBox
            // 
            this.ip1TextBox.Enabled = false;
            this.ip1TextBox.Location = new System.Drawing.Point(134, 117);
            this.ip1TextBox.Name = "ip1TextBox";
            this.ip1TextBox.Size = new System.Drawing.Size(114, 20);
            this.ip1TextBox.TabIndex = 25;
            // 
            // ip2TextBox
            // 
            this.ip2TextBox.Enabled = false;
            this.ip2TextBox.Location = new System.Drawing.Point(134, 162);
            this.ip2TextBox.Name = "ip2TextBox";
            this.ip2TextBox.Size = new System.Drawing.Size(113, 20);
            this.ip2TextBox.TabIndex = 26;
            // 
            // CNecLoginInfo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(317, 262);
            this.Controls.Add(this.ip2TextBox);
            this.Controls.Add(this.ip1TextBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.ip2ChBox);
            this.Controls.Add(this.ip1CheckBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ipAddr1Label);
            this.Controls.Add(this.passwordCheckBox);
            this.Controls.Add(this.userCheckBox);
            this.Controls.Add(this.passwordBox);
            this.Controls.Add(this.usernameBox);
            this.Controls.Add(this.passwordLabel);
            this.Controls.Add(this.userLabel);
            this.Name = "CNecLoginInfo";
            this.Text = "NEC M-Series Login Information";
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
	}
}
