/*
 * Dialog that edits a system name, starting from the descriptor's current name. OK closes it only
 * when the text is not empty and is either unchanged or reported unique by the descriptor; the
 * caller then reads SANName.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Asks for a new name for a K2 system. A name that another known system already has is
	/// refused, as on the New K2 System wizard.
	/// </summary>
	public class RenameSANDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.TextBox nameTextBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private SANDescriptor sanDesc;

		public RenameSANDlg(SANDescriptor sanDesc)
		{
			InitializeComponent();
			this.sanDesc = sanDesc;
			nameTextBox.Text = sanDesc.SANName;
		}

		/// <summary>
		/// The name entered.
		/// </summary>
		public string SANName
		{
			get { return nameTextBox.Text; }
		}

		private void InitializeComponent()
		{
			this.nameLabel = new System.Windows.Forms.Label();
			this.nameTextBox = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// nameLabel
			// 
			this.nameLabel.Location = new System.Drawing.Point(8, 12);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Size = new System.Drawing.Size(112, 16);
			this.nameLabel.Text = "K2 system name:";
			// 
			// nameTextBox
			// 
			this.nameTextBox.Location = new System.Drawing.Point(120, 8);
			this.nameTextBox.Name = "nameTextBox";
			this.nameTextBox.Size = new System.Drawing.Size(184, 20);
			this.nameTextBox.TabIndex = 0;
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(148, 40);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(229, 40);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			// 
			// RenameSANDlg
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(312, 72);
			this.Controls.Add(this.nameLabel);
			this.Controls.Add(this.nameTextBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "RenameSANDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Rename K2 System";
			this.ResumeLayout(false);
		}

		private void okButton_Click(object sender, System.EventArgs e)
		{
			if (nameTextBox.Text == String.Empty)
			{
				MessageBox.Show("You must enter a name for this K2 system", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// An unchanged name skips the check; the comparison is exact, so a name that differs
			// only in case is checked like a new one.
			if (nameTextBox.Text != sanDesc.SANName && !sanDesc.CheckSANNameUniqueness(nameTextBox.Text))
			{
				MessageBox.Show("The name '" + nameTextBox.Text + "' already exists. Please enter a new name.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			this.DialogResult = DialogResult.OK;
		}
	}
}
