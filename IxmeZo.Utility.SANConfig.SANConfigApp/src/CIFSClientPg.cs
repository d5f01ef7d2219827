/*
 * A wizard page that edits a device's third-party CIFS share settings in the K2 system XML. On
 * activation it takes the system and device from the wizard, then shows the share path and user
 * from the device's ThirdPartyCIFSConfiguration element. On leaving it writes both back, creating
 * the element if needed, and returns the document to the wizard. It applies the settings to the
 * machine only when a share path and a password were entered. The password is not written to the
 * XML.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// CIFS client page: the third-party high resolution media share (UNC path) a server or client
	/// uses, and the account that reaches it. It is kept in the device's
	/// ThirdPartyCIFSConfiguration element (HiResShareUNCPath is where SANDescriptor saves the
	/// system XML for ThirdPartyCIFS systems) and pushed to the MDCs through
	/// ThirdPartyNASConfiguration.
	/// </summary>
	public class CIFSClientPg : WizardPage
	{
		private System.Windows.Forms.Label uncLabel;
		private System.Windows.Forms.TextBox uncTextBox;
		private System.Windows.Forms.Label userLabel;
		private System.Windows.Forms.TextBox userTextBox;
		private System.Windows.Forms.Label passwordLabel;
		private System.Windows.Forms.TextBox passwordTextBox;
		private SANDescriptor sanDesc;
		private Device device;

		public CIFSClientPg()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.uncLabel = new System.Windows.Forms.Label();
			this.uncTextBox = new System.Windows.Forms.TextBox();
			this.userLabel = new System.Windows.Forms.Label();
			this.userTextBox = new System.Windows.Forms.TextBox();
			this.passwordLabel = new System.Windows.Forms.Label();
			this.passwordTextBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			this.uncLabel.Location = new System.Drawing.Point(16, 24);
			this.uncLabel.Size = new System.Drawing.Size(160, 16);
			this.uncLabel.Text = "High resolution share (UNC):";
			this.uncTextBox.Location = new System.Drawing.Point(176, 20);
			this.uncTextBox.Name = "uncTextBox";
			this.uncTextBox.Size = new System.Drawing.Size(320, 20);
			this.uncTextBox.TabIndex = 0;
			this.userLabel.Location = new System.Drawing.Point(16, 56);
			this.userLabel.Size = new System.Drawing.Size(160, 16);
			this.userLabel.Text = "User (domain\\user):";
			this.userTextBox.Location = new System.Drawing.Point(176, 52);
			this.userTextBox.Name = "userTextBox";
			this.userTextBox.Size = new System.Drawing.Size(200, 20);
			this.userTextBox.TabIndex = 1;
			this.passwordLabel.Location = new System.Drawing.Point(16, 88);
			this.passwordLabel.Size = new System.Drawing.Size(160, 16);
			this.passwordLabel.Text = "Password:";
			this.passwordTextBox.Location = new System.Drawing.Point(176, 84);
			this.passwordTextBox.Name = "passwordTextBox";
			this.passwordTextBox.PasswordChar = '*';
			this.passwordTextBox.Size = new System.Drawing.Size(200, 20);
			this.passwordTextBox.TabIndex = 2;
			this.Controls.Add(this.uncLabel);
			this.Controls.Add(this.uncTextBox);
			this.Controls.Add(this.userLabel);
			this.Controls.Add(this.userTextBox);
			this.Controls.Add(this.passwordLabel);
			this.Controls.Add(this.passwordTextBox);
			this.Name = "CIFSClientPg";
			this.ResumeLayout(false);
		}

		private XmlElement GetCIFSElement(bool create)
		{
			// The device is matched by its Hostname attribute; with no DeviceConfiguration node
			// the result is null whatever create says.
			XmlElement devConf = sanDesc.SANConfigXmlDoc.SelectSingleNode(
				"/SAN/Device[@Hostname='" + device.Hostname + "']/DeviceConfiguration") as XmlElement;
			if (devConf == null)
				return null;
			XmlElement cifs = devConf.SelectSingleNode("ThirdPartyCIFSConfiguration") as XmlElement;
			// Only OnKillActive asks for creation, so showing the page never alters the document.
			if (cifs == null && create)
			{
				cifs = sanDesc.SANConfigXmlDoc.CreateElement("ThirdPartyCIFSConfiguration");
				devConf.AppendChild(cifs);
			}
			return cifs;
		}

		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
				return false;

			if (Wizard.IsNavigableWizard)
				Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Next);
			sanDesc = Wizard.GetSANConfig();
			device = Wizard.GetDeviceConfig();
			Wizard.Text = "CIFS Client - " + device.Hostname;
			XmlElement cifs = GetCIFSElement(false);
			// With no element, the text boxes keep whatever they held before.
			if (cifs != null)
			{
				uncTextBox.Text = cifs.GetAttribute("HiResShareUNCPath");
				userTextBox.Text = cifs.GetAttribute("User");
			}
			return true;
		}

		protected internal override bool OnKillActive()
		{
			XmlElement cifs = GetCIFSElement(true);
			// With no DeviceConfiguration nothing is saved, yet returning true still lets the
			// wizard move on.
			if (cifs == null)
				return true;
			cifs.SetAttribute("HiResShareUNCPath", uncTextBox.Text.Trim());
			cifs.SetAttribute("User", userTextBox.Text.Trim());
			Wizard.SetSANConfig(sanDesc);
			// A blank share or password saves only the XML and skips pushing the settings to the
			// machine.
			if (uncTextBox.Text.Trim() != String.Empty && passwordTextBox.Text != String.Empty)
			{
				ThirdPartyNASConfiguration nasConfig = new ThirdPartyNASConfiguration(device.Hostname);
				nasConfig.ApplySettings(uncTextBox.Text.Trim(), userTextBox.Text.Trim(), passwordTextBox.Text, sanDesc.SANName, sanDesc);
			}
			return true;
		}
	}
}
