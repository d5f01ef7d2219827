using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    public class EthSwitchSummaryPg: WizardPage
	{
        /// <summary>
        /// Set in OnSetActive; the XML work in OnKillActive and the Leave handler is skipped while
        /// either is null.
        /// </summary>
        private SANDescriptor sanDesc;
        private Device device;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox switchIP;
        private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Button configBtn;
        private System.Windows.Forms.Label label2;
		private System.ComponentModel.IContainer components;

		public EthSwitchSummaryPg()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer components are released only on explicit disposal; the base class is
            // disposed in both cases.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(EthSwitchSummaryPg));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.configBtn = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.switchIP = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.configBtn);
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.Controls.Add(this.switchIP);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(8, 16);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(540, 264);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Ethernet Switch Configuration";
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.Location = new System.Drawing.Point(80, 72);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(452, 40);
            this.label2.TabIndex = 4;
            this.label2.Text = "Click on the button below to launch the switch configuration application in a br" +
                "owser window. Use the configuration application to setup VLANs to segment your iS" +
                "CSI traffic from other network traffic on the SAN.";
            // 
            // configBtn
            // 
            this.configBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.configBtn.Location = new System.Drawing.Point(16, 152);
            this.configBtn.Name = "configBtn";
            this.configBtn.Size = new System.Drawing.Size(120, 23);
            this.configBtn.TabIndex = 3;
            this.configBtn.Text = "Configure &Switch";
            this.configBtn.Click += new System.EventHandler(this.configBtn_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(16, 72);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(48, 32);
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // switchIP
            // 
            this.switchIP.Location = new System.Drawing.Point(168, 32);
            this.switchIP.Name = "switchIP";
            this.switchIP.Size = new System.Drawing.Size(136, 20);
            this.switchIP.TabIndex = 0;
            this.switchIP.Text = "";
            this.switchIP.Leave += new System.EventHandler(this.switchIP_Leave);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 32);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(136, 23);
            this.label1.TabIndex = 2;
            this.label1.Text = "Hostname or IP address :";
            // 
            // EthSwitchSummaryPg
            // 
            this.Controls.Add(this.groupBox1);
            this.Name = "EthSwitchSummaryPg";
            this.Size = new System.Drawing.Size(556, 376);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

        protected internal override bool OnSetActive()
        {
            if (!base.OnSetActive())
                return false;

            // Fetched on every activation, so the page always works on whatever SAN description
            // and device the Wizard holds at that moment.
            sanDesc = Wizard.GetSANConfig();

            device = Wizard.GetDeviceConfig();
            switchIP.Text = device.Hostname;
            return true;
        }
        /// <summary>
        /// Turns a string into an XPath literal. Text without an apostrophe is wrapped in single
        /// quotes, and text without a double quote is wrapped in double quotes. Text holding both
        /// is split at each apostrophe into concat(): a'b"c becomes concat('a',"'",'b"c'). Null
        /// yields the empty literal ''.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value == null)
                return "''";
            if (value.IndexOf('\'') == -1)
                return "'" + value + "'";
            if (value.IndexOf('"') == -1)
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }
        /// <summary>
        /// Returns false and puts back the saved hostname when the box is empty, or when text
        /// made only of digits and dots does not parse as an IP address. Other text is passed as a
        /// hostname.
        /// </summary>
        private bool ValidateSwitchHostname()
        {
            if (switchIP.Text == string.Empty)
            {
                MessageBox.Show("You must enter the hostname or IP address of the Ethernet switch", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                switchIP.Text = device.Hostname;
                return false;
            }
            if (switchIP.Text.IndexOf(".") != -1 && switchIP.Text.Trim("0123456789.".ToCharArray()).Length == 0)
            {
                try
                {
                    System.Net.IPAddress.Parse(switchIP.Text);
                }
                catch (ArgumentNullException)
                {
                    MessageBox.Show("You must enter an IP address", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    switchIP.Text = device.Hostname;
                    return false;
                }
                catch (FormatException)
                {
                    MessageBox.Show("You must enter a valid IP address", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    switchIP.Text = device.Hostname;
                    return false;
                }
            }
            return true;
        }
        protected internal override bool OnKillActive()
        {
            if(sanDesc != null && device != null)
            {
                try
                {
                    // The node is found by the hostname saved before this visit, so this lookup
                    // must run before device.Hostname is overwritten below.
                    string xPath = String.Format("//SAN//Device[@Hostname={0}]", XPathLiteral(device.Hostname));
                    XmlNode node = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath);
                    if (node != null)
                        node.Attributes.GetNamedItem("Hostname").Value = switchIP.Text;

                    // The device and the XML node end up with the same text, and both objects are
                    // stored back so later pages see the new name.
                    device.Hostname = switchIP.Text;
                    Wizard.SetDeviceConfig(device);
                    Wizard.SetSANConfig(sanDesc);
                }
                catch (Exception e) { log.Write(e.Message); }
            }
            // Leaving the page is never blocked; XML or Wizard errors are only written to the log.
            return true;
        }
        private void configBtn_Click(object sender, System.EventArgs e)
        {
            if (!ValidateSwitchHostname())
                return;

            // The check above lets through any text not shaped like an IP address. CheckHostName
            // also rejects strings that are neither a DNS name nor an address, such as one
            // containing a space.
            if (Uri.CheckHostName(switchIP.Text) == UriHostNameType.Unknown)
            {
                MessageBox.Show("You must enter a valid hostname or IP address", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            string template = "http://{0}";
            string url = String.Format(template, switchIP.Text);

            try
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                // The URL is the only argument to IExplore.exe; if the process cannot start, the
                // error is just logged.
                p.StartInfo.FileName = "IExplore.exe";
                p.StartInfo.Arguments = url;
                p.Start();
            }
            catch (Exception ex) { log.Write(ex.Message); }
        }
        /// <summary>
        /// Invoked when the hostname or IP address box loses the input focus.
        /// If the box is empty, or the entered hostname or IP address already
        /// belongs to another device in the SANDescriptor XmlDocument, the
        /// user is warned and the device's current hostname is restored.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void switchIP_Leave(object sender, EventArgs e)
        {
            if (switchIP.Text == string.Empty)
            {
                MessageBox.Show("You must enter the hostname or IP address of the Ethernet switch", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                switchIP.Text = device.Hostname;
                return;
            }
            // Text that differs only in case from the saved hostname skips the lookup. Otherwise
            // the device's own node would match and be reported as another device.
            if (string.Compare(switchIP.Text, device.Hostname, true) == 0)
                return;

            if (sanDesc != null && device != null)
            {
                try
                {
                    // Any Device node anywhere under SAN with exactly this Hostname counts as a
                    // clash. XPath equality here is case-sensitive.
                    string xPath = String.Format("//SAN//Device[@Hostname={0}]", XPathLiteral(switchIP.Text));
                    XmlNode node = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath);
                    if (node != null)
                    {
                        MessageBox.Show("That hostname or IP address belongs to another device on this K2 system. Enter the hostname or IP address of the Ethernet switch you are attempting to configure", "Error", 
                            MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        switchIP.Text = device.Hostname;
                    }
                }
                catch (Exception ex) { log.Write("ConfigureEthernetSwitch:Leave " + ex.Message); }
            }
        }
    } // end of EthSwitchSummaryPg public class
} // end of SANConfigApp namespace
