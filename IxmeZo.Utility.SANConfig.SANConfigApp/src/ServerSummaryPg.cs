/*
 * Read-only summary page for one server. It shows the hostname, ticks disabled check boxes for
 * each role recorded under that device in the SAN configuration XML, and renames the file-server
 * box for a K2 SAN. It also reports whether the device is configured.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;


namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class ServerSummaryPg : WizardPage
	{
        private System.Windows.Forms.Label svrName;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox fsCbx;
        private System.Windows.Forms.CheckBox brCbx;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label configState;
        private System.Windows.Forms.CheckBox mediaDbCbx;
        private System.Windows.Forms.Label labelTxt;
		private System.Windows.Forms.CheckBox ftpSvrCbx;
		private System.Windows.Forms.CheckBox nasSvrCbx;
		private System.ComponentModel.IContainer components;

		public ServerSummaryPg()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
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
			this.svrName = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.nasSvrCbx = new System.Windows.Forms.CheckBox();
			this.ftpSvrCbx = new System.Windows.Forms.CheckBox();
			this.mediaDbCbx = new System.Windows.Forms.CheckBox();
			this.configState = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.brCbx = new System.Windows.Forms.CheckBox();
			this.fsCbx = new System.Windows.Forms.CheckBox();
			this.labelTxt = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// svrName
			// 
			this.svrName.BackColor = System.Drawing.SystemColors.Control;
			this.svrName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.svrName.Location = new System.Drawing.Point(16, 24);
			this.svrName.Name = "svrName";
			this.svrName.Size = new System.Drawing.Size(368, 23);
			this.svrName.TabIndex = 0;
			this.svrName.Text = "<Unknown>";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.nasSvrCbx);
			this.groupBox1.Controls.Add(this.ftpSvrCbx);
			this.groupBox1.Controls.Add(this.mediaDbCbx);
			this.groupBox1.Controls.Add(this.configState);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.brCbx);
			this.groupBox1.Controls.Add(this.fsCbx);
			this.groupBox1.Controls.Add(this.labelTxt);
			this.groupBox1.Location = new System.Drawing.Point(8, 56);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(540, 280);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Server Configuration Summary";
			// 
			// nasSvrCbx
			// 
			this.nasSvrCbx.Enabled = false;
			this.nasSvrCbx.Location = new System.Drawing.Point(16, 184);
			this.nasSvrCbx.Name = "nasSvrCbx";
			this.nasSvrCbx.Size = new System.Drawing.Size(104, 24);
			this.nasSvrCbx.TabIndex = 7;
			this.nasSvrCbx.Text = "NAS Server";
			// 
			// ftpSvrCbx
			// 
			this.ftpSvrCbx.Enabled = false;
			this.ftpSvrCbx.Location = new System.Drawing.Point(16, 152);
			this.ftpSvrCbx.Name = "ftpSvrCbx";
			this.ftpSvrCbx.Size = new System.Drawing.Size(248, 24);
			this.ftpSvrCbx.TabIndex = 6;
			this.ftpSvrCbx.Text = "FTP Server";
			// 
			// mediaDbCbx
			// 
			this.mediaDbCbx.Enabled = false;
			this.mediaDbCbx.Location = new System.Drawing.Point(16, 120);
			this.mediaDbCbx.Name = "mediaDbCbx";
			this.mediaDbCbx.Size = new System.Drawing.Size(248, 24);
			this.mediaDbCbx.TabIndex = 5;
			this.mediaDbCbx.Text = "Metadata (database) server";
			// 
			// configState
			// 
			this.configState.Location = new System.Drawing.Point(176, 232);
			this.configState.Name = "configState";
			this.configState.Size = new System.Drawing.Size(136, 23);
			this.configState.TabIndex = 4;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 232);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(152, 23);
			this.label2.TabIndex = 3;
			this.label2.Text = "Current configuration state :";
			// 
			// brCbx
			// 
			this.brCbx.Enabled = false;
			this.brCbx.Location = new System.Drawing.Point(16, 88);
			this.brCbx.Name = "brCbx";
			this.brCbx.Size = new System.Drawing.Size(248, 24);
			this.brCbx.TabIndex = 2;
			this.brCbx.Text = "iSCSI Bridge";
			// 
			// fsCbx
			// 
			this.fsCbx.Enabled = false;
			this.fsCbx.Location = new System.Drawing.Point(16, 56);
			this.fsCbx.Name = "fsCbx";
			this.fsCbx.Size = new System.Drawing.Size(248, 24);
			this.fsCbx.TabIndex = 1;
			this.fsCbx.Text = "SNFS File system Server";
			// 
			// labelTxt
			// 
			this.labelTxt.Location = new System.Drawing.Point(8, 32);
			this.labelTxt.Name = "labelTxt";
			this.labelTxt.Size = new System.Drawing.Size(352, 23);
			this.labelTxt.TabIndex = 0;
			this.labelTxt.Text = "This server is enabled for the following roles -";
			// 
			// ServerSummaryPg
			// 
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.svrName);
			this.Name = "ServerSummaryPg";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		protected internal override bool OnSetActive()
		{
			//Set the label.
			svrName.Text = Wizard.GetDeviceConfig().Hostname;

			// Retrieve the roles for this Server
			String buildString = string.Format("/SAN/Device[@Hostname='{0}']/Roles/Role", this.svrName.Text);
			// The query matches by the hostname just placed in svrName. A RoleType equal to none
			// of the five enum names ticks nothing.
			XmlNodeList nodeList = Wizard.GetSANConfig().SANConfigXmlDoc.SelectNodes(buildString);
			foreach (XmlNode roleNode in nodeList)
			{
				String roleType = roleNode.Attributes.GetNamedItem("RoleType").Value;

				if (roleType == RoleTypeEnum.FS.ToString())
				{
					// The boxes are only ever set to true here, never cleared.
					fsCbx.Checked = true; 
				}

				if (roleType == RoleTypeEnum.BRIDGE.ToString())
				{
					brCbx.Checked = true; 
				}

				if (roleType == RoleTypeEnum.MEDIADB.ToString())
				{
					mediaDbCbx.Checked = true; 
				}
				if (roleType == RoleTypeEnum.FTP.ToString())
				{
					ftpSvrCbx.Checked = true; 
				}
				if (roleType == RoleTypeEnum.NAS.ToString())
				{
					nasSvrCbx.Checked = true; 
				}
			}

			// if it's a K2 Fileserver then just change the text of the FS role
			if (Wizard.GetSANConfig().SANType == SANTypeEnum.SAN_Type_K2.ToString())
			{
				// Only the caption changes; the box is still ticked by the FS role.
				this.fsCbx.Text = "K2 file server";
			}

			if (!Wizard.GetDeviceConfig().Configured)
			{
				configState.Text = "Not configured";
				// The heading is changed only in the not-configured case; otherwise it keeps its
				// current text.
				labelTxt.Text = "This server will be configured for the following roles - ";
			}
			else
			{
				configState.Text = "Configured";
			}
            return true;
		}

	}
}
