/*
 * Dialog for a server address and one of two fixed system types, read through the getters after
 * ShowDialog. The address comes back trimmed and may be empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.K2.ServiceCenter
{
	/// <summary>
	/// Asks for the address and the system type of a catch server to add to the DG server list.
	/// </summary>
	public class NewServerForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblAddress;
		private System.Windows.Forms.Label lblType;
		private System.Windows.Forms.TextBox tbxAddress;
		private System.Windows.Forms.ComboBox cbxType;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public NewServerForm()
		{
			InitializeComponent();
			// DropDownList blocks typing, so the type is one of the two listed items.
			cbxType.SelectedIndex = 0;
		}

		private void InitializeComponent()
		{
			this.lblAddress = new System.Windows.Forms.Label();
			this.lblType = new System.Windows.Forms.Label();
			this.tbxAddress = new System.Windows.Forms.TextBox();
			this.cbxType = new System.Windows.Forms.ComboBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblAddress
			// 
			this.lblAddress.Location = new System.Drawing.Point(16, 18);
			this.lblAddress.Name = "lblAddress";
			this.lblAddress.Size = new System.Drawing.Size(96, 16);
			this.lblAddress.Text = "System Address:";
			// 
			// tbxAddress
			// 
			this.tbxAddress.Location = new System.Drawing.Point(120, 16);
			this.tbxAddress.Name = "tbxAddress";
			this.tbxAddress.Size = new System.Drawing.Size(176, 20);
			this.tbxAddress.TabIndex = 0;
			// 
			// lblType
			// 
			this.lblType.Location = new System.Drawing.Point(16, 50);
			this.lblType.Name = "lblType";
			this.lblType.Size = new System.Drawing.Size(96, 16);
			this.lblType.Text = "System Type:";
			// 
			// cbxType
			// 
			this.cbxType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxType.Items.AddRange(new object[] {
			"DG System",
			"Vyvx System"});
			this.cbxType.Location = new System.Drawing.Point(120, 48);
			this.cbxType.Name = "cbxType";
			this.cbxType.Size = new System.Drawing.Size(176, 21);
			this.cbxType.TabIndex = 1;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(96, 88);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(88, 24);
			this.btnOK.TabIndex = 2;
			this.btnOK.Text = "OK";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(208, 88);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(88, 24);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Cancel";
			// 
			// NewServerForm
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(312, 128);
			this.Controls.Add(this.lblAddress);
			this.Controls.Add(this.tbxAddress);
			this.Controls.Add(this.lblType);
			this.Controls.Add(this.cbxType);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "NewServerForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Add Catch Server";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		public string GetAddress()
		{
			return tbxAddress.Text.Trim();
		}

		public string GetSysType()
		{
			return cbxType.Text;
		}
	}
}
