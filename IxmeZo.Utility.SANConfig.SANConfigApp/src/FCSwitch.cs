/*
 * Defines FCSwitch, a Device whose wizard page is FCSwitchSummaryPg, together with that page. The
 * page edits a Fibre Channel switch's hostname or IP address and launches the switch's web
 * configuration in a browser. On activation it copies the Wizard's SAN description and device into
 * fields and shows the device hostname. Edits are checked for emptiness and for clashes with other
 * Device nodes when the box loses focus, and again before the browser starts. Leaving the page
 * renames the matching XML node and the device, and stores both in the Wizard.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    /// <summary>
    /// Adds nothing to Device but its own wizard page; the constructor forwards both strings to the
    /// base unchanged.
    /// </summary>
    public class FCSwitch : Device
    {
        public FCSwitch(string devType, string hostName) : base(devType, hostName) { }
    
        /// <summary>
        /// A fresh page is built on each call, so no page state carries over between calls.
        /// </summary>
        public override WizardPage GetSummaryPage()
        {
            return new FCSwitchSummaryPg();
        }
    }
	/// <summary>
    /// Wizard page for configuring a Fibre Channel switch.
	/// </summary>
	public class FCSwitchSummaryPg : WizardPage
	{
        /// <summary>
        /// Filled by OnSetActive and shared by the validation, Leave and OnKillActive code.
        /// </summary>
        private SANDescriptor sanDesc;
        private Device device;
        private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox fcswitchIP;
        private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button configureBtn;
		
		private System.ComponentModel.IContainer components;

        public FCSwitchSummaryPg()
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
			// Only a true disposing flag releases the designer container; the base Dispose always
			// runs.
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
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FCSwitchSummaryPg));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.fcswitchIP = new System.Windows.Forms.TextBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label2 = new System.Windows.Forms.Label();
            this.configureBtn = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.configureBtn);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.Controls.Add(this.fcswitchIP);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(8, 24);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(536, 256);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Fibre Channel switch configuration";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 48);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(144, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Hostname or IP address :";
            // 
            // fcswitchIP
            // 
            this.fcswitchIP.Location = new System.Drawing.Point(168, 48);
            this.fcswitchIP.Name = "fcswitchIP";
            this.fcswitchIP.Size = new System.Drawing.Size(160, 20);
            this.fcswitchIP.TabIndex = 1;
            this.fcswitchIP.Text = "";
            this.fcswitchIP.Leave += new System.EventHandler(this.fcswitchIP_Leave);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(16, 88);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(48, 40);
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(72, 88);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(440, 56);
            this.label2.TabIndex = 3;
            this.label2.Text = "Enter the hostname or IP address of the FC switch in the box above and then click" +
                " on the button below to launch the switch configuration application in a browser" +
                " window. ";
            // 
            // configureBtn
            // 
            this.configureBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.configureBtn.Location = new System.Drawing.Point(16, 160);
            this.configureBtn.Name = "configureBtn";
            this.configureBtn.Size = new System.Drawing.Size(112, 23);
            this.configureBtn.TabIndex = 4;
            this.configureBtn.Text = "Configure Switch";
            this.configureBtn.Click += new System.EventHandler(this.configureBtn_Click);
            // 
            // FCSwitchSummaryPg
            // 
            this.Controls.Add(this.groupBox1);
            this.Name = "FCSwitchSummaryPg";
            this.Size = new System.Drawing.Size(556, 376);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

        protected internal override bool OnSetActive()
        {
            if (!base.OnSetActive())
                return false;

            // The box is refilled from the Wizard's device each time the page becomes active,
            // discarding any unsaved earlier text.
            sanDesc = Wizard.GetSANConfig();
            device = Wizard.GetDeviceConfig();
            fcswitchIP.Text = device.Hostname;
            return true;
        }
        /// <summary>
        /// Picks a quoting that XPath can read: sw1 becomes 'sw1', and O'Neil becomes "O'Neil".
        /// Text holding both quote kinds is joined with concat() around each apostrophe.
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
        /// Checks the box before a browser is started. Empty text, or text of only digits and
        /// dots that IPAddress.Parse rejects, restores the saved hostname and returns false.
        /// </summary>
        private bool ValidateSwitchHostname()
        {
            if (fcswitchIP.Text == string.Empty)
            {
                MessageBox.Show("You must enter the hostname or IP address of the FC switch", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                fcswitchIP.Text = device.Hostname;
                return false;
            }
            // Trim removes digits and dots from both ends, so an empty result means the whole text
            // was digits and dots, like 192.168.1.999. That text must parse as an address, while
            // anything with other characters is treated as a hostname.
            if (fcswitchIP.Text.IndexOf(".") != -1 && fcswitchIP.Text.Trim("0123456789.".ToCharArray()).Length == 0)
            {
                try
                {
                    // The parsed address is not kept; only whether Parse throws matters, and the
                    // raw text is what gets used.
                    System.Net.IPAddress.Parse(fcswitchIP.Text);
                }
                catch (ArgumentNullException)
                {
                    MessageBox.Show("You must enter an IP address", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    fcswitchIP.Text = device.Hostname;
                    return false;
                }
                catch (FormatException)
                {
                    MessageBox.Show("You must enter a valid IP address", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    fcswitchIP.Text = device.Hostname;
                    return false;
                }
            }
            return true;
        }
        protected internal override bool OnKillActive()
        {
            if (sanDesc != null && device != null)
            {
                try
                {
                    // The lookup uses the old hostname, so it has to happen before the device is
                    // renamed two lines down.
                    string xPath = String.Format("//SAN//Device[@Hostname={0}]", XPathLiteral(device.Hostname));
                    XmlNode node = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath);
                    // If no Device node has the old name, the XML is left as is, but the device
                    // object is still renamed.
                    if (node != null)
                        node.Attributes.GetNamedItem("Hostname").Value = fcswitchIP.Text;

                    device.Hostname = fcswitchIP.Text;
                    Wizard.SetDeviceConfig(device);
                    Wizard.SetSANConfig(sanDesc);
                }
                catch (Exception e) { log.Write(e.Message); }
            }
            // Always returns true, so errors never keep the user on this page; they only reach the
            // log.
            return true;
        }
        private void configureBtn_Click(object sender, System.EventArgs e)
        {
            if (!ValidateSwitchHostname())
                return;

            // Catches text that passed the IP check but is not a usable host, for example one with
            // spaces or other characters not allowed in a host name.
            if (Uri.CheckHostName(fcswitchIP.Text) == UriHostNameType.Unknown)
            {
                MessageBox.Show("You must enter a valid hostname or IP address", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            string template = "http://{0}";
            string url = String.Format(template, fcswitchIP.Text);

            try
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = "IExplore.exe";
                p.StartInfo.Arguments = url;
                // A failure to start IExplore.exe is caught below and only logged, with no message
                // to the user.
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
        private void fcswitchIP_Leave(object sender, EventArgs e)
        {
            if (fcswitchIP.Text == string.Empty)
            {
                MessageBox.Show("You must enter the hostname or IP address of the FC switch", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                fcswitchIP.Text = device.Hostname;
                return;
            }
            // Returning here keeps an unchanged name, in any letter case, from matching the
            // device's own XML node.
            if (string.Compare(fcswitchIP.Text, device.Hostname, true) == 0)
                return;

            if (sanDesc != null && device != null)
            {
                try
                {
                    string xPath = String.Format("//SAN//Device[@Hostname={0}]", XPathLiteral(fcswitchIP.Text));
                    XmlNode node = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath);
                    // A hit means another Device already uses this name; the box is reset to the
                    // saved hostname rather than kept.
                    if (node != null)
                    {
                        MessageBox.Show("That hostname or IP address belongs to another device on this K2 system. Enter the hostname or IP address of the FC switch you are attempting to configure", "Error", 
                            MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        fcswitchIP.Text = device.Hostname;
                    }
                }
                catch (Exception ex) { log.Write("ConfigureFCSwitch:Leave " + ex.Message); }
            }
        }
    } // end of FCSwitchSummaryPg public class
} // end of SANConfigApp namespace
