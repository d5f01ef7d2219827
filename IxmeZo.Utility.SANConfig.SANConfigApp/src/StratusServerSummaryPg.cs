/*
 * A read-only wizard page that shows one device's name, its roles and its configuration state.
 * Each time the page is activated, OnSetActive takes the hostname from the wizard's device object.
 * It selects that device's Role nodes from the wizard's SAN XML document and ticks the matching
 * disabled check boxes. It then reports whether the device is configured and, for a configured
 * device, whether it reaches shared storage through iSCSI or Fiber Channel. All data is read from
 * Wizard.GetDeviceConfig and Wizard.GetSANConfig at activation time, and this page writes nothing
 * back to them.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Server Summary page
	/// </summary>
	public class StratusServerSummaryPg : WizardPage
	{
		private System.Windows.Forms.Label svrName;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.CheckBox fsCbx;
		private System.Windows.Forms.CheckBox httpCbx;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label configState;
		private System.Windows.Forms.Label labelTxt;
		private System.Windows.Forms.CheckBox ftpSvrCbx;
		private System.Windows.Forms.Label storageAccessTxt;
		/// <summary>
		/// Set checked and disabled in InitializeComponent and never touched by OnSetActive, so it
		/// always shows as checked.
		/// </summary>
		private System.Windows.Forms.CheckBox snfsClientCbx;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Ctor
		/// </summary>
		public StratusServerSummaryPg()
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

		#region Wizard Framework Event Handlers
		//**************************************************************************
		//*	<method> OnSetActive
		//*	
		//*	<funcintrfc>
		//*		<module>
		//*		</module>
		//*	</funcintrfc>
		//*	
		//*	<funcprops>
		//*		<funcType> Protected</funcType>
		//*		<overrides> yes </overrides>
		//*		<virtual> Inherited </virtual>
		//*	</funcprops>
		//*	
		//*	<remarks>
		//*		Called by the Wizard framework when this page is being activated.
		//*	</remarks>
		//**************************************************************************
		protected internal override bool OnSetActive()
		{
			// The hostname is stored in svrName first because both XPath queries below read it
			// back from svrName.Text.
			svrName.Text = Wizard.GetDeviceConfig().Hostname;
			//Get the roles info from config XML
			string roleBasePath = string.Format("/SAN/Device[@Hostname='{0}']/Roles/Role", svrName.Text);
			SANDescriptor sanDesc = Wizard.GetSANConfig();
			XmlNodeList rolesList = null;
			// With no SAN document the role boxes keep their current state, and only the
			// configuration state below is filled in.
			if (sanDesc != null)
			{
				rolesList = sanDesc.SANConfigXmlDoc.SelectNodes(roleBasePath);
				string rolesString;
				foreach (XmlNode xn in rolesList)
				{
					rolesString = xn.Attributes.GetNamedItem("RoleType").Value;
					// RoleType values are compared with enum member names, e.g.
					// RoleTypeEnum.FileSystem.ToString() yields "FileSystem". A match only ever
					// sets a box, and nothing in this loop clears one.
					if (rolesString == RoleTypeEnum.FileSystem.ToString())
						fsCbx.Checked = true;

					if (rolesString == RoleTypeEnum.HTTPProxyServer.ToString())
						httpCbx.Checked = true;

					if (rolesString == RoleTypeEnum.FTP.ToString())
						ftpSvrCbx.Checked = true;
				}

				//This is done because for an SNFS stand alone server, the FTP role is an artifact and Carbonite server doesn't know that a 
				//Stratus SAN doesn't require a FTP role.
				if (sanDesc.SANType == SANTypeEnum.Stratus.ToString())
				{
					// This runs after the loop, so on a Stratus SAN it overrides any FTP role
					// found above and also greys the box out.
					ftpSvrCbx.Checked = false;
					ftpSvrCbx.Enabled = false;
				}
			}

			//get the state of the device : configured or not
			if (Wizard.GetDeviceConfig().Configured == false)
			{
				// An unconfigured device keeps the designer's empty storageAccessTxt, and the
				// intro text switches to future tense.
				configState.Text = "Not configured";
				labelTxt.Text = "This server will be configured for the following roles - ";
			}
			else
			{
				configState.Text = "Configured";
				string iscsiInitiatorConfigPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/iSCSIInitiatorConfiguration", svrName.Text);
				// Only the presence of an iSCSIInitiatorConfiguration node for this host decides
				// the storage text. Any other case is reported as Fiber Channel.
				XmlNode iscsiInitConfig = Wizard.GetSANConfig().SANConfigXmlDoc.SelectSingleNode(iscsiInitiatorConfigPath);
				if (iscsiInitConfig != null)
					storageAccessTxt.Text = "This client uses iSCSI to access the shared storage";
				else
					storageAccessTxt.Text = "This client uses Fiber Channel to access the shared storage";
			}
			// Activation always succeeds for this page.
			return true;
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.svrName = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.snfsClientCbx = new System.Windows.Forms.CheckBox();
			this.storageAccessTxt = new System.Windows.Forms.Label();
			this.ftpSvrCbx = new System.Windows.Forms.CheckBox();
			this.configState = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.httpCbx = new System.Windows.Forms.CheckBox();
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
			this.groupBox1.Controls.Add(this.snfsClientCbx);
			this.groupBox1.Controls.Add(this.storageAccessTxt);
			this.groupBox1.Controls.Add(this.ftpSvrCbx);
			this.groupBox1.Controls.Add(this.configState);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.httpCbx);
			this.groupBox1.Controls.Add(this.fsCbx);
			this.groupBox1.Controls.Add(this.labelTxt);
			this.groupBox1.Location = new System.Drawing.Point(8, 56);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(540, 280);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Server Configuration Summary";
			// 
			// snfsClientCbx
			// 
			this.snfsClientCbx.Checked = true;
			this.snfsClientCbx.CheckState = System.Windows.Forms.CheckState.Checked;
			this.snfsClientCbx.Enabled = false;
			this.snfsClientCbx.Location = new System.Drawing.Point(16, 88);
			this.snfsClientCbx.Name = "snfsClientCbx";
			this.snfsClientCbx.Size = new System.Drawing.Size(307, 24);
			this.snfsClientCbx.TabIndex = 2;
			this.snfsClientCbx.Text = "SNFS File System Client";
			// 
			// storageAccessTxt
			// 
			this.storageAccessTxt.Location = new System.Drawing.Point(9, 221);
			this.storageAccessTxt.Name = "storageAccessTxt";
			this.storageAccessTxt.Size = new System.Drawing.Size(496, 23);
			this.storageAccessTxt.TabIndex = 7;
			// 
			// ftpSvrCbx
			// 
			this.ftpSvrCbx.Enabled = false;
			this.ftpSvrCbx.Location = new System.Drawing.Point(16, 154);
			this.ftpSvrCbx.Name = "ftpSvrCbx";
			this.ftpSvrCbx.Size = new System.Drawing.Size(248, 24);
			this.ftpSvrCbx.TabIndex = 4;
			this.ftpSvrCbx.Text = "FTP Server";
			// 
			// configState
			// 
			this.configState.Location = new System.Drawing.Point(176, 184);
			this.configState.Name = "configState";
			this.configState.Size = new System.Drawing.Size(136, 23);
			this.configState.TabIndex = 4;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(13, 184);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(152, 23);
			this.label2.TabIndex = 3;
			this.label2.Text = "Current configuration state :";
			// 
			// httpCbx
			// 
			this.httpCbx.Enabled = false;
			this.httpCbx.Location = new System.Drawing.Point(16, 121);
			this.httpCbx.Name = "httpCbx";
			this.httpCbx.Size = new System.Drawing.Size(248, 24);
			this.httpCbx.TabIndex = 3;
			this.httpCbx.Text = "Proxy Server";
			// 
			// fsCbx
			// 
			this.fsCbx.Enabled = false;
			this.fsCbx.Location = new System.Drawing.Point(16, 56);
			this.fsCbx.Name = "fsCbx";
			this.fsCbx.Size = new System.Drawing.Size(248, 24);
			this.fsCbx.TabIndex = 1;
			this.fsCbx.Text = "SNFS File System Server";
			// 
			// labelTxt
			// 
			this.labelTxt.Location = new System.Drawing.Point(8, 32);
			this.labelTxt.Name = "labelTxt";
			this.labelTxt.Size = new System.Drawing.Size(352, 23);
			this.labelTxt.TabIndex = 0;
			this.labelTxt.Text = "This server is enabled for the following roles -";
			// 
			// StratusServerSummaryPg
			// 
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.svrName);
			this.Name = "StratusServerSummaryPg";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
