/*
 * This dialog reads and writes a small XML string that holds one bandwidth estimate for an iSCSI
 * client. A caller may set BandwidthParameters before showing the dialog. On load, the form fills
 * the text box from the EstimatedBw attribute of the first GenericiSCSIClientBandwidthInput
 * element, or shows "0" if the string is empty. Each edit of the text box is parsed into
 * totalBandwidth, and the last good value is put back on bad input. Assign builds or updates the
 * XML, stores it in BandwidthParameters and closes with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;


namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Dialog for entering the estimated bandwidth of an iSCSI client.
	/// </summary>
	public class iSCSIClientBandwidthCalcFrm : System.Windows.Forms.Form
	{
        /// <summary>
        /// Last integer parsed from the text box. It stays 0 until a parse succeeds, and it is the
        /// value written into the XML on assign.
        /// </summary>
        private int totalBandwidth;

        /// <summary>
        /// The caller reads this after an OK result to get the created or updated XML.
        /// </summary>
        public string BandwidthParameters
        {
            get { return this.bandwidthXmlParameters; }
            set
            {
                this.bandwidthXmlParameters = value;
            }
        }

        public int TotalBandwidth
        {
            get { return this.totalBandwidth; }
        }

        /// <summary>
        /// Empty means there was no earlier input; both load and assign branch on it.
        /// </summary>
        private string bandwidthXmlParameters = string.Empty;

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button assignBtn;
        private System.Windows.Forms.Button cancelBtn;
        private System.Windows.Forms.TextBox estimatedBw;
        private System.Windows.Forms.Label label2;
        /// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public iSCSIClientBandwidthCalcFrm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.estimatedBw = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.assignBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.estimatedBw);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(8, 24);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(416, 144);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Bandwidth Input";
            // 
            // estimatedBw
            // 
            this.estimatedBw.Location = new System.Drawing.Point(248, 96);
            this.estimatedBw.Name = "estimatedBw";
            this.estimatedBw.TabIndex = 1;
            this.estimatedBw.Text = "";
            this.estimatedBw.TextChanged += new System.EventHandler(this.totalBw_TextChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 96);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(224, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Estimated file system bandwidth (MB\\sec) :";
            // 
            // assignBtn
            // 
            this.assignBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.assignBtn.Location = new System.Drawing.Point(8, 192);
            this.assignBtn.Name = "assignBtn";
            this.assignBtn.TabIndex = 1;
            this.assignBtn.Text = "&Assign TOE";
            this.assignBtn.Click += new System.EventHandler(this.assignBtn_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cancelBtn.Location = new System.Drawing.Point(96, 192);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.TabIndex = 2;
            this.cancelBtn.Text = "&Cancel";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(8, 32);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(400, 48);
            this.label2.TabIndex = 2;
            this.label2.Text = "Estimate the total bandwidth requirement that this client will need. This value i" +
                "s used to load balance iSCSI clients across multiple iSCSI ports on the K2 Server" +
                "";
            // 
            // iSCSIClientBandwidthCalcFrm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(432, 238);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.assignBtn);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "iSCSIClientBandwidthCalcFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "iSCSI Client Bandwidth Input";
            this.Load += new System.EventHandler(this.iSCSIClientBandwidthCalcFrm_Load);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

        private void iSCSIClientBandwidthCalcFrm_Load(object sender, EventArgs e)
        {
            if (bandwidthXmlParameters == string.Empty)
            {
                // Setting Text fires TextChanged, which parses "0" into totalBandwidth.
                this.estimatedBw.Text = "0";
            }
            else
            {
                // process the XML parameter string that is passed in here.
                XmlDocument doc = new XmlDocument();
                // With a null resolver, external DTDs or entities are not fetched while the string
                // is loaded.
                doc.XmlResolver = null;
                doc.LoadXml(this.bandwidthXmlParameters);
                string xPath = "//GenericiSCSIClientBandwidthInput";
                // The // path matches the element at any depth and takes the first match. If
                // nothing matches, the text box keeps its designer text "".
                XmlElement element = doc.SelectSingleNode(xPath) as XmlElement;
                if (element != null)
                {
                    // This assignment already fires TextChanged, which parses the value into
                    // totalBandwidth before the next line parses it again.
                    this.estimatedBw.Text = element.Attributes.GetNamedItem("EstimatedBw").Value;
                    this.totalBandwidth = int.Parse(this.estimatedBw.Text);
                }
            }
        }

		private void assignBtn_Click(object sender, System.EventArgs e)
		{
            // Only text that is exactly "0" is rejected here, and the dialog stays open.
            if (this.estimatedBw.Text == "0")
            {
                System.Windows.Forms.MessageBox.Show("You must enter a non-zero value for the bandwidth input parameters.",
                    "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            
            // Builds a new document whose only content is the root element. For example, 250 gives
            // <GenericiSCSIClientBandwidthInput EstimatedBw="250" />.
            if (bandwidthXmlParameters == string.Empty)
            {
                XmlDocument doc = new XmlDocument();
                XmlElement rootElement = doc.CreateElement("GenericiSCSIClientBandwidthInput");
                XmlAttribute estimatedBw = doc.CreateAttribute("EstimatedBw");
                estimatedBw.Value = this.totalBandwidth.ToString();
                rootElement.Attributes.SetNamedItem(estimatedBw);
                doc.AppendChild(rootElement);
                this.bandwidthXmlParameters = doc.OuterXml;
            }
            else
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(this.bandwidthXmlParameters);
                string xPath = "//GenericiSCSIClientBandwidthInput";
                XmlElement rootElement = doc.SelectSingleNode(xPath) as XmlElement;
                if (rootElement != null)
                {
                    // Only this attribute changes; the rest of the passed XML is kept in OuterXml.
                    rootElement.Attributes.GetNamedItem("EstimatedBw").Value = this.totalBandwidth.ToString();
                }
                this.bandwidthXmlParameters = doc.OuterXml; 
            }

            // ShowDialog returns this value. Cancel returns through cancelBtn's DialogResult
            // instead, and BandwidthParameters is left unchanged.
            this.DialogResult = DialogResult.OK; 
            this.Close();
		}

        private void totalBw_TextChanged(object sender, EventArgs e)
        {
            // Putting the last good value back fires this handler again, and that second call
            // parses the restored number.
            if (this.estimatedBw.Text == string.Empty)
            {
                System.Windows.Forms.MessageBox.Show("Enter a value for the estimated bandwidth.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                this.estimatedBw.Text = this.totalBandwidth.ToString();
                return;
            }
            
            try
            {
                // int.Parse rejects text such as "12a" with FormatException and "5000000000" with
                // OverflowException. Each failure shows the message and restores the previous
                // value.
                int val = int.Parse(estimatedBw.Text);
                this.totalBandwidth = val;
            }
            catch (ArgumentNullException)
            {
                System.Windows.Forms.MessageBox.Show("Invalid value entered for estimated bandwidth.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                this.estimatedBw.Text = this.totalBandwidth.ToString();
            }
            catch (FormatException)
            {
                System.Windows.Forms.MessageBox.Show("Invalid value entered for estimated bandwidth.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                this.estimatedBw.Text = this.totalBandwidth.ToString();
            }
            catch (OverflowException)
            {
                System.Windows.Forms.MessageBox.Show("Invalid value entered for estimated bandwidth.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                this.estimatedBw.Text = this.totalBandwidth.ToString();
            }
        }
	}
}
