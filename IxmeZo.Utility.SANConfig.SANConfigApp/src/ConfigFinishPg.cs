using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Last page of a device configuration wizard. The role and client pages add it after their
	/// own pages and remove it by name ("ConfigFinishPg") when they change the page list.
	/// </summary>
	public class ConfigFinishPg : WizardPage
	{
		private System.Windows.Forms.Label titleLabel;
		private System.Windows.Forms.Label textLabel;

		public ConfigFinishPg()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.titleLabel = new System.Windows.Forms.Label();
			this.textLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			this.titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
			this.titleLabel.Location = new System.Drawing.Point(16, 16);
			this.titleLabel.Size = new System.Drawing.Size(520, 24);
			this.titleLabel.Text = "Completing the Configure Device wizard";
			this.textLabel.Location = new System.Drawing.Point(16, 56);
			this.textLabel.Name = "textLabel";
			this.textLabel.Size = new System.Drawing.Size(520, 64);
			this.Controls.Add(this.titleLabel);
			this.Controls.Add(this.textLabel);
			this.Name = "ConfigFinishPg";
			this.ResumeLayout(false);
		}

		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
				return false;

			Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Finish);
			Device device = Wizard.GetDeviceConfig();
			textLabel.Text = String.Format("The configuration of {0} is complete. Click Finish to save the K2 system configuration.",
				device != null ? device.Hostname : "the device");
			return true;
		}
	}
}
