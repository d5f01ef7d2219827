/*
 * Wizard page that reads the primary and backup licensing servers from a Mac client, lets the user
 * edit them, writes any change back to the client and checks out a license. OnSetActive loads the
 * current servers into the text boxes and fields server1/server2. Both Next and the Check button
 * clear the shared report and run CheckSTClientConfiguration. Next then returns an empty string
 * and adds the SabreToothClientConfiguration element only when every check passed. OnKillActive
 * copies server1/server2 into that element's attributes and hands the SAN and device objects back
 * to the wizard.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;


namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class STClientPg : WizardPage
	{
        private MacClient device;
        private SANDescriptor sanDesc;
        private MacLicensingConfiguration stClientConfig;
        private bool xmlNodeCreated;
        /// <summary>
        /// One report is shared by the Check button and Next, and each of them clears it before
        /// checking so lines never accumulate across runs.
        /// </summary>
        private ValidationReportFrm report = new ValidationReportFrm();
        /// <summary>
        /// Holds the server last read from or written to the client. CheckSTClientConfiguration
        /// compares it with the text box to decide whether to rewrite, and OnKillActive stores it
        /// in the XML.
        /// </summary>
        private string server1 = string.Empty;
        private string server2 = string.Empty;

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button checkButton;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox stServer1;
        private System.Windows.Forms.TextBox stServer2;
        private System.ComponentModel.Container components = null;


        public STClientPg()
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

		private void InitializeComponent()
		{
            this.stServer1 = new System.Windows.Forms.TextBox();
            this.stServer2 = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.checkButton = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label3 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// stServer1
			// 
			this.stServer1.Location = new System.Drawing.Point(216, 112);
			this.stServer1.Name = "stServer1";
			this.stServer1.Size = new System.Drawing.Size(112, 20);
			this.stServer1.TabIndex = 0;
			this.stServer1.Text = "";
			// 
			// stServer2
			// 
			this.stServer2.Location = new System.Drawing.Point(216, 152);
			this.stServer2.Name = "stServer2";
			this.stServer2.Size = new System.Drawing.Size(112, 20);
			this.stServer2.TabIndex = 1;
			this.stServer2.Text = "";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(56, 112);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(152, 24);
			this.label1.TabIndex = 2;
			this.label1.Text = "SabreTooth Server (Primary)";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(56, 152);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(152, 23);
			this.label2.TabIndex = 3;
			this.label2.Text = "SabreTooth Server (Backup)";
			// 
			// checkButton
			// 
			this.checkButton.Location = new System.Drawing.Point(472, 296);
			this.checkButton.Name = "checkButton";
			this.checkButton.TabIndex = 4;
			this.checkButton.Text = "Check";
            this.checkButton.Click += new System.EventHandler(this.checkButton_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.stServer1);
			this.groupBox1.Controls.Add(this.stServer2);
			this.groupBox1.Location = new System.Drawing.Point(8, 16);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(544, 264);
			this.groupBox1.TabIndex = 5;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "SabreTooth client configuration";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(48, 48);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(240, 32);
			this.label3.TabIndex = 4;
			this.label3.Text = "The Mac client will connect to the licensing server(s) listed here. ";
			// 
			// STClientPg
			// 
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.checkButton);
			this.Name = "STClientPg";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

        }

        protected internal override bool OnSetActive()
        {
            if (!base.OnSetActive())
            {
                return false;
            }

            sanDesc = Wizard.GetSANConfig();
            device = Wizard.GetDeviceConfig() as MacClient;
            // A new configuration object is built on every activation, bound to the device's
            // hostname.
            stClientConfig = new MacLicensingConfiguration(device.Hostname);

            if (this.Wizard.IsNavigableWizard)
            {
                this.Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Next);
                this.Wizard.Text = "SabreTooth Server Configuration - " + device.Hostname;
            }

            // get the licensing servers
            try
            {
                stClientConfig.GetLicensingServers(out server1, out server2);
                stServer1.Text = server1;
                stServer2.Text = server2;
            }
            catch (Exception)
            {
                // If the client cannot be reached, the page still activates but stays inert. Only
                // Back is offered, the check button and both fields are disabled, and the text is
                // kept in receiveFocusMessage.
                receiveFocusMessage =
                    String.Format("Unable to retrieve the SabreTooth licensing servers from '{0}'. Please check the name of the device and connectivity to the machine.",
                    device.Hostname);
                if (this.Wizard.IsNavigableWizard)
                {
                    this.Wizard.SetWizardButtons(WizardButton.Back);
                }
                checkButton.Enabled = false;
                stServer1.Enabled = false;
                stServer2.Enabled = false;
                return true;
            }
            return true;
        }

        protected internal override string OnWizardNext()
        {
            // Clear the report and re-check the information 
            report.ClearAll();

            // Failures land in the report as lines, so AllSuccess afterwards tells whether every
            // check passed.
            CheckSTClientConfiguration();

            if (report.AllSuccess)
            {
                // The element is created here so that OnKillActive, which runs afterwards, finds
                // it and can set the server attributes.
                CreateLicensingClientNode();
                return "";
            }
            else
            {
                report.ShowDialog();
                return null;
            }
        }

        protected internal override bool OnKillActive()
        {
            if (sanDesc != null && device != null)
            {
                // add the user settings here
                string buildString = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/SabreToothClientConfiguration", device.Hostname);
                XmlElement xelem = sanDesc.SANConfigXmlDoc.SelectSingleNode(buildString) as XmlElement;
                // If the element is absent, for example when Next has not yet succeeded and the
                // loaded document had none, the server values are not stored.
                if (xelem != null)
                {
                    xelem.SetAttribute("Server1", server1);
                    xelem.SetAttribute("Server2", server2);
                }

                // Restore to the static 
                // We do this here rather than on the OnWizardNext button so that the back button works
                Wizard.SetSANConfig(sanDesc);
                Wizard.SetDeviceConfig(device);
            }
            return true;
        }

        private void CreateLicensingClientNode()
        {
            // The flag lives on the page instance, so repeated Next clicks append the element only
            // once per page.
            if (!this.xmlNodeCreated)
            {
                // Create the subnode for the licensing client config 
                string buildString = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname);
                XmlElement confignode = sanDesc.SANConfigXmlDoc.SelectSingleNode(buildString) as XmlElement;
                XmlElement configSubNode = sanDesc.SANConfigXmlDoc.CreateElement("SabreToothClientConfiguration");

                XmlAttribute stServer1Attr = null;
                XmlAttribute stServer2Attr = null;

                // Both attributes are created empty; their values are filled in by OnKillActive.
                stServer1Attr = sanDesc.SANConfigXmlDoc.CreateAttribute("Server1");
                configSubNode.Attributes.SetNamedItem(stServer1Attr);

                stServer2Attr = sanDesc.SANConfigXmlDoc.CreateAttribute("Server2");
                configSubNode.Attributes.SetNamedItem(stServer2Attr);

                
                confignode.AppendChild(configSubNode);

                // Set the xmlNodeCreated flag so that we don't keep adding the node
                // every time we hit next
                this.xmlNodeCreated = true;
            }
        }

        private void CheckSTClientConfiguration()
        {
            bool writeLicenseServerFile = false;


            // write the licensing servers file if something was changed.
            if (server1.Trim() != stServer1.Text.Trim() || server2.Trim() != stServer2.Text.Trim())
            {
                server1 = stServer1.Text.Trim();
                server2 = stServer2.Text.Trim();
                // The fields take the new values before the write; if the write fails, one failing
                // line is added and the remaining checks are skipped.
                if (!stClientConfig.WriteLicensingServersFile(server1, server2))
                {
                    report.AddLine(false, "Could not write to the SabreTooth servers file. Check the log on the client for more details.");
                    return;
                }
                
                writeLicenseServerFile = true;
            }

            // Do a bit more input validation - primary license server is required so return control to 
            // the wizard in that case
            if (server1 == string.Empty)
            {
                // Only the primary server is required; an empty backup passes.
                report.AddLine(false, "A primary licensing server must be specified.");
                return;
            }

            // Attempt to license the mac client
            if (!stClientConfig.IsLicensed() || writeLicenseServerFile)
            {
                if (!stClientConfig.CheckoutLicense())
                {
                    report.AddLine(false, "The client could not be licenced. Check the log on the client for more details.");
                }
            }
        }

        private void checkButton_Click(object sender, System.EventArgs e)
        {

            report.ClearAll();

            CheckSTClientConfiguration();

            if (report.AllSuccess)
            {
                // The success line is added only when no check failed, but the dialog is shown
                // either way.
                report.AddLine(true, "All checks passed successfully.");
            }
            report.ShowDialog();

        }

    }
}
