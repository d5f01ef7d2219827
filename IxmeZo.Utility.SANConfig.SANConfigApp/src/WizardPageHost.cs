/*
 * A wizard host form that adds page controls to itself and holds the SAN descriptor and device
 * that pages exchange through the Set and Get overrides, so one page can read what an earlier page
 * stored.
 */
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class WizardPageHost : WizardForm
	{
		private SANDescriptor sanConfig;
		private Device deviceConfig;

		public WizardPageHost()
		{
			InitializeComponent();
		}

		public WizardPageHost(bool isWiz):base (isWiz)
		{
			InitializeComponent();
			// In non-wizard mode the form centres on its parent, replacing the CenterScreen that
			// InitializeComponent sets, so InitializeComponent must run first.
			if(!isWiz)
				this.StartPosition = FormStartPosition.CenterParent;
		}
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// m_backButton
			// 
			this.m_backButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_backButton.Location = new System.Drawing.Point(252, 341);
			this.m_backButton.Name = "m_backButton";
			// 
			// m_nextButton
			// 
			this.m_nextButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_nextButton.Location = new System.Drawing.Point(327, 341);
			this.m_nextButton.Name = "m_nextButton";
			// 
			// m_cancelButton
			// 
			this.m_cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_cancelButton.Location = new System.Drawing.Point(412, 341);
			this.m_cancelButton.Name = "m_cancelButton";
			// 
			// m_finishButton
			// 
			this.m_finishButton.Location = new System.Drawing.Point(327, 341);
			this.m_finishButton.Name = "m_finishButton";
			// 
			// m_separator
			// 
			this.m_separator.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.m_separator.Location = new System.Drawing.Point(7, 328);
			this.m_separator.Name = "m_separator";
			this.m_separator.Size = new System.Drawing.Size(540, 8);
			// 
			// WizardPageHost
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(554, 376);
			this.Name = "WizardPageHost";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}

		public override void AddControls(Control[] ctrls)
		{
			this.Controls.AddRange(ctrls);
		}

		public override void AddControl(Control ctrl)
		{
			this.Controls.Add( ctrl );
		}

		public override void SetSANConfig( SANDescriptor sanDesc )
		{
			sanConfig = sanDesc;
		}

		public override void SetDeviceConfig( Device device )
		{
			deviceConfig = device;
		}

		public override SANDescriptor GetSANConfig( )
		{
			return sanConfig;
		}

		public override Device GetDeviceConfig( )
		{
			return deviceConfig;
		}
	}
}
