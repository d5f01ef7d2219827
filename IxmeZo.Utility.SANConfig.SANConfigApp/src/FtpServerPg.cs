/*
 * Wizard page that shows and edits a server device's FTP settings: maximum stream count, data
 * socket timeout, port, overwrite permission and MXF export type. OnSetActive loads the first
 * three from the device's FtpServerConfiguration element in the shared SAN XML, and reads
 * overwrite and export type straight from the device. The *Xml fields keep the last known values.
 * ApplyChanges compares the controls against them, asks before pushing each changed setting to the
 * device, and writes accepted ones back to the XML. OnWizardNext pushes values without prompting
 * and records failures in a report. OnWizardBack always rewrites the XML element from the
 * controls, and OnWizardNext does so when every step succeeds.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Xml;

namespace IxmeZo.Utility.SANConfig.SANConfigApp {
    public class FtpServerPg : WizardPage {
        #region Controls
        private GroupBox groupBox1;

        #endregion
        private Label label1;
        private Label label2;
        /// <summary>
        /// Bounded to 4 through 10 by the designer settings, and the NumericUpDown Value setter
        /// throws for anything outside that range.
        /// </summary>
        private NumericUpDown maxFtpStreams;
        private TextBox socketTimeout;

        /// <summary>
        /// Fetched from the wizard on each activation and handed back in OnKillActive; every other
        /// method assumes both are already set.
        /// </summary>
        private SANDescriptor sanDesc;
        private SANServer     device;

        //reflects the value of the server's configuration
        private decimal       streamCountXml = 0;
        /// <summary>
        /// Baseline port, used to detect a change in ApplyChanges and to restore m_ftpPortNum after
        /// a failed set or non-numeric entry; it is 21 until the XML supplies another value.
        /// </summary>
        private int ftpPortXml = 21;

        /// <summary>
        /// Baseline timeout kept as text, so ApplyChanges compares strings: "060" differs from "60"
        /// and triggers a prompt even though both parse to 60.
        /// </summary>
        private string        socketTimeoutXml = string.Empty;
        /// <summary>
        /// Collects one line per failed device call in OnWizardNext; it is cleared at the start of
        /// each call and shown as a dialog only when some step failed.
        /// </summary>
        private ValidationReportFrm report = new ValidationReportFrm();
        private Button applyBtn;
        private PictureBox pictureBox1;
        private Label labelftp;
        private TextBox m_ftpPortNum;
        private Button m_override;
        private IContainer components;
        private GroupBox groupBox4;
        private RadioButton mxfRadioButton2;
        private CheckBox m_allowFtpOverwrites;
        private Label label3;
        private RadioButton mxfRadioButton3;
        private RadioButton mxfRadioButton1;

        public FtpServerPg() { InitializeComponent(); }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Wizard UI
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FtpServerPg));
            this.groupBox1 = new GroupBox();
            this.m_allowFtpOverwrites = new CheckBox();
            this.label3 = new Label();
            this.m_override = new Button();
            this.m_ftpPortNum = new TextBox();
            this.labelftp = new Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.socketTimeout = new TextBox();
            this.label2 = new Label();
            this.maxFtpStreams = new NumericUpDown();
            this.label1 = new Label();
            this.applyBtn = new System.Windows.Forms.Button();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.mxfRadioButton2 = new System.Windows.Forms.RadioButton();
            this.mxfRadioButton1 = new System.Windows.Forms.RadioButton();
            this.mxfRadioButton3 = new System.Windows.Forms.RadioButton();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxFtpStreams)).BeginInit();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.m_allowFtpOverwrites);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.m_override);
            this.groupBox1.Controls.Add(this.m_ftpPortNum);
            this.groupBox1.Controls.Add(this.labelftp);
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.Controls.Add(this.socketTimeout);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.maxFtpStreams);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(10, 28);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(536, 194);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "FTP Server Configuration Settings";
            // 
            // m_allowFtpOverwrites
            // 
            this.m_allowFtpOverwrites.Location = new System.Drawing.Point(280, 159);
            this.m_allowFtpOverwrites.Name = "m_allowFtpOverwrites";
            this.m_allowFtpOverwrites.Size = new System.Drawing.Size(44, 17);
            this.m_allowFtpOverwrites.TabIndex = 10;
            this.m_allowFtpOverwrites.Text = "Yes";
            this.m_allowFtpOverwrites.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(146, 159);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(120, 17);
            this.label3.TabIndex = 9;
            this.label3.Text = "Allow FTP Overwrite:";
            this.label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // m_override
            // 
            this.m_override.Location = new System.Drawing.Point(384, 120);
            this.m_override.Name = "m_override";
            this.m_override.Size = new System.Drawing.Size(75, 23);
            this.m_override.TabIndex = 8;
            this.m_override.Text = "Override";
            this.m_override.Click += new EventHandler(m_override_Click);
            // 
            // m_ftpPortNum
            // 
            this.m_ftpPortNum.Enabled = false;
            this.m_ftpPortNum.Location = new System.Drawing.Point(280, 120);
            this.m_ftpPortNum.Name = "m_ftpPortNum";
            this.m_ftpPortNum.Size = new System.Drawing.Size(100, 20);
            this.m_ftpPortNum.TabIndex = 7;
            this.m_ftpPortNum.Text = "21";
            this.m_ftpPortNum.Leave += new EventHandler(m_ftpPortNum_Leave);
            // 
            // labelftp
            // 
            this.labelftp.Location = new System.Drawing.Point(211, 120);
            this.labelftp.Name = "labelftp";
            this.labelftp.Size = new System.Drawing.Size(56, 23);
            this.labelftp.TabIndex = 6;
            this.labelftp.Text = "FTP Port :";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(32, 32);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 50);
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            // 
            // socketTimeout
            // 
            this.socketTimeout.Location = new System.Drawing.Point(280, 80);
            this.socketTimeout.Name = "socketTimeout";
            this.socketTimeout.Size = new System.Drawing.Size(112, 20);
            this.socketTimeout.TabIndex = 3;
            this.socketTimeout.Text = "60";
            this.socketTimeout.Leave += new EventHandler(socketTimeout_Leave);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(96, 80);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(176, 23);
            this.label2.TabIndex = 2;
            this.label2.Text = "FTP Data Socket Timeout (secs) :";
            // 
            // maxFtpStreams
            // 
            this.maxFtpStreams.Location = new System.Drawing.Point(280, 40);
            this.maxFtpStreams.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.maxFtpStreams.Minimum = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.maxFtpStreams.Name = "maxFtpStreams";
            this.maxFtpStreams.Size = new System.Drawing.Size(120, 20);
            this.maxFtpStreams.TabIndex = 1;
            this.maxFtpStreams.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.maxFtpStreams.Validating += new CancelEventHandler(maxFtpStreams_Validating);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(168, 40);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(104, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Max FTP Streams :";
            // 
            // applyBtn
            // 
            this.applyBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.applyBtn.Location = new System.Drawing.Point(458, 279);
            this.applyBtn.Name = "applyBtn";
            this.applyBtn.Size = new System.Drawing.Size(88, 23);
            this.applyBtn.TabIndex = 4;
            this.applyBtn.Text = "Apply Changes";
            this.applyBtn.Click += new System.EventHandler(this.applyBtn_Click);
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.mxfRadioButton3);
            this.groupBox4.Controls.Add(this.mxfRadioButton2);
            this.groupBox4.Controls.Add(this.mxfRadioButton1);
            this.groupBox4.Location = new System.Drawing.Point(8, 239);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(356, 63);
            this.groupBox4.TabIndex = 7;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "MXF export type";
            // 
            // mxfRadioButton2
            // 
            this.mxfRadioButton2.AutoSize = true;
            this.mxfRadioButton2.Location = new System.Drawing.Point(148, 28);
            this.mxfRadioButton2.Name = "mxfRadioButton2";
            this.mxfRadioButton2.Size = new System.Drawing.Size(52, 17);
            this.mxfRadioButton2.TabIndex = 1;
            this.mxfRadioButton2.TabStop = true;
            this.mxfRadioButton2.Text = "377-1";
            this.mxfRadioButton2.UseVisualStyleBackColor = true;
            // 
            // mxfRadioButton1
            // 
            this.mxfRadioButton1.AutoSize = true;
            this.mxfRadioButton1.Location = new System.Drawing.Point(19, 28);
            this.mxfRadioButton1.Name = "mxfRadioButton1";
            this.mxfRadioButton1.Size = new System.Drawing.Size(52, 17);
            this.mxfRadioButton1.TabIndex = 0;
            this.mxfRadioButton1.TabStop = true;
            this.mxfRadioButton1.Text = "377M";
            this.mxfRadioButton1.UseVisualStyleBackColor = true;
            // 
            // mxfRadioButton3
            // 
            this.mxfRadioButton3.AutoSize = true;
            this.mxfRadioButton3.Location = new System.Drawing.Point(251, 28);
            this.mxfRadioButton3.Name = "mxfRadioButton3";
            this.mxfRadioButton3.Size = new System.Drawing.Size(99, 17);
            this.mxfRadioButton3.TabIndex = 2;
            this.mxfRadioButton3.TabStop = true;
            this.mxfRadioButton3.Text = "ARD and 377-1";
            this.mxfRadioButton3.UseVisualStyleBackColor = true;
            // 
            // FtpServerPg
            // 
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.applyBtn);
            this.Name = "FtpServerPg";
            this.Size = new System.Drawing.Size(556, 376);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxFtpStreams)).EndInit();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
        #region Wizard Functions
        /// <summary>
        /// Returns false when the base refuses activation or the wizard's device is not a
        /// SANServer.
        /// </summary>
        protected internal override bool OnSetActive() {

            if (!base.OnSetActive())
                return false;

            //get the SAN Descriptor object
            sanDesc = Wizard.GetSANConfig();

            //get this device object
            device = Wizard.GetDeviceConfig() as SANServer;
            if (device == null)
                return false;

            //if we are doing navigation then lets show our back and next buttons
            if (Wizard.IsNavigableWizard) {
                // In a navigable wizard, settings are pushed through OnKillActive, so the Apply
                // button is hidden; otherwise the Apply button is how ApplyChanges gets called.
                Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Next);
                Wizard.Text = "FTP Server Configuration - " + device.Hostname;
                applyBtn.Hide();
            }
            else
                applyBtn.Show();

            //Get settings from XML if they exist
            try {
                // The hostname is inserted into the XPath literal as is. Each attribute that is
                // present both seeds its baseline and fills its control; an absent attribute
                // leaves both as they were.
                string xmlPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FtpServerConfiguration", device.Hostname);
                XmlElement xmlElem = sanDesc.SANConfigXmlDoc.SelectSingleNode(xmlPath) as XmlElement;
                if (xmlElem != null) {
                    if (xmlElem.GetAttribute("MaxStreamCount") != string.Empty) {
                        // A MaxStreamCount outside 4 to 10 makes the Value setter on the next line
                        // throw. Example: "12" sets streamCountXml to 12, the assignment throws,
                        // and the catch resets streamCountXml to 4 while the control keeps its
                        // previous value.
                        streamCountXml = decimal.Parse(xmlElem.GetAttribute("MaxStreamCount"));
                        maxFtpStreams.Value = decimal.Parse(xmlElem.GetAttribute("MaxStreamCount"));
                    }
                    if (xmlElem.GetAttribute("DataSocketTimeout") != string.Empty) {
                        socketTimeoutXml = xmlElem.GetAttribute("DataSocketTimeout");
                        socketTimeout.Text = xmlElem.GetAttribute("DataSocketTimeout");
                    }
                    if (xmlElem.GetAttribute("FtpPortNumber") != string.Empty) {
                        ftpPortXml = int.Parse(xmlElem.GetAttribute("FtpPortNumber"));
                        m_ftpPortNum.Text = ftpPortXml.ToString();
                    }

                }
                else {
                    // With no element for this device, baselines fall back to 4 streams, 60
                    // seconds and port 21; the stream control keeps its current value, which
                    // starts at 4.
                    streamCountXml = 4;
                    socketTimeoutXml = "60";
                    socketTimeout.Text = "60";
                    ftpPortXml = 21;
                    m_ftpPortNum.Text = "21";
                }

                // Overwrite and export type are not stored in the XML; they are read from the
                // device each time the page is activated.
                GetMXFExportType();
                GetFtpOverwrite();
            }
            catch (Exception ex) {
                // Any parse or XML failure resets the same defaults as a missing element;
                // GetMXFExportType and GetFtpOverwrite are skipped when the exception comes before
                // them.
                streamCountXml = 4;
                socketTimeoutXml = "60";
                socketTimeout.Text = "60";
                ftpPortXml = 21;
                m_ftpPortNum.Text = "21";
            }

            return true;
        }

        /// <summary>
        /// Pushes pending changes through ApplyChanges, which may prompt, then hands the descriptor
        /// and device back to the wizard. If OnWizardNext ran first and its calls succeeded, the
        /// baselines already match the controls and no stream, timeout or port prompts appear.
        /// </summary>
        protected internal override bool OnKillActive() {
            if (sanDesc != null && device != null) {
                ApplyChanges();

                //serialize back into the Device object and tree
                Wizard.SetSANConfig(sanDesc);
                Wizard.SetDeviceConfig(device);
            }

            return true;
        }

        /// <summary>
        /// Sets stream count, timeout and port on the device without asking, then the database
        /// servers. A failed set adds a report line and leaves its baseline unchanged. An empty
        /// string is returned only after a fully successful run that wrote the XML element;
        /// otherwise the report is shown and null is returned.
        /// </summary>
        protected internal override string OnWizardNext() {
            report.ClearAll();

            if (!device.FtpConfiguration.SetMaxStreamCount(Convert.ToInt32(maxFtpStreams.Value))) {
                report.AddLine(false, "Could not set the maximum stream count used by FTP");
            }
            else
                streamCountXml = maxFtpStreams.Value;

            if (!device.FtpConfiguration.SetSocketTimeout(Convert.ToInt32(socketTimeout.Text))) {
                report.AddLine(false, "Could not set the data socket timeout used by FTP");
            }
            else
                socketTimeoutXml = socketTimeout.Text;

            // ftpPortXml takes the entered port before the device call, whatever that call's
            // outcome.
            ftpPortXml = Convert.ToInt32(m_ftpPortNum.Text);
            if (!device.FtpConfiguration.SetupFtpPort(Convert.ToInt32(m_ftpPortNum.Text))) {
                report.AddLine(false, "Could not set the FTP port");
            }

            // Database server errors are swallowed inside SetDatabaseServers and never reach the
            // report.
            SetDatabaseServers();
            if (report.AllSuccess) {
                //Save changes to xml node. Create the node if it was not created already
                CreateFtpConfigurationNode();
                return "";
            }

            report.ShowDialog();
            return null;
        }

        /// <summary>
        /// Cancelling the Validating event keeps focus in the control while its value lies outside
        /// Minimum to Maximum.
        /// </summary>
        private void maxFtpStreams_Validating(object sender, CancelEventArgs e) {
            if (maxFtpStreams.Value > maxFtpStreams.Maximum ||
                    maxFtpStreams.Value < maxFtpStreams.Minimum)
                e.Cancel = true;
        }

        /// <summary>
        /// Fills this device's FtpServerConfiguration element from the controls, appending one under
        /// DeviceConfiguration when none exists, so a second Next or Back refreshes that element
        /// with the values then entered and does not append another.
        /// </summary>
        private void CreateFtpConfigurationNode() {
            //get the parent node
            string xmlPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname);
            // The parent is looked up by hostname, and the code below relies on
            // DeviceConfiguration already existing for this device.
            XmlElement xmlParent = sanDesc.SANConfigXmlDoc.SelectSingleNode(xmlPath) as XmlElement;

            //create the new node
            XmlElement xmlFtpNode = xmlParent.SelectSingleNode("FtpServerConfiguration") as XmlElement;
            if (xmlFtpNode == null)
                xmlFtpNode = sanDesc.SANConfigXmlDoc.CreateElement("FtpServerConfiguration");

            //Create attributes
            XmlAttribute attrMaxStreamCount = null;
            XmlAttribute attrSocketTimeout = null;
            XmlAttribute attrFtpPortNumber = null;

            attrMaxStreamCount = sanDesc.SANConfigXmlDoc.CreateAttribute("MaxStreamCount");
            // SetNamedItem places an empty attribute, replacing any existing one of that name, and
            // SetAttribute then assigns the control's current text; the same pair repeats for the
            // other two attributes.
            xmlFtpNode.Attributes.SetNamedItem(attrMaxStreamCount);
            xmlFtpNode.SetAttribute("MaxStreamCount", maxFtpStreams.Value.ToString());

            attrSocketTimeout = sanDesc.SANConfigXmlDoc.CreateAttribute("DataSocketTimeout");
            xmlFtpNode.Attributes.SetNamedItem(attrSocketTimeout);
            xmlFtpNode.SetAttribute("DataSocketTimeout", socketTimeout.Text);

            attrFtpPortNumber = sanDesc.SANConfigXmlDoc.CreateAttribute("FtpPortNumber");
            xmlFtpNode.Attributes.SetNamedItem(attrFtpPortNumber);
            xmlFtpNode.SetAttribute("FtpPortNumber", m_ftpPortNum.Text);

            if (xmlFtpNode.ParentNode == null)
                xmlParent.AppendChild(xmlFtpNode);
        }

        /// <summary>
        /// Writes the controls into the XML only; nothing is sent to the device on this path.
        /// </summary>
        protected internal override string OnWizardBack() {
            //Save changes to xml node. Create the node if it was not created already
            CreateFtpConfigurationNode();
            return "";
        }

        private void applyBtn_Click(object sender, EventArgs e) {
            ApplyChanges();
        }

        /// <summary>
        /// Stream count, timeout and port each follow one pattern. If the control differs from its
        /// baseline, the user is asked, and on Yes the value goes to the device. On failure the
        /// control is restored from the baseline; on success the baseline and, when the element
        /// exists, its XML attribute are updated. Answering No leaves the control edited and the
        /// baseline unchanged, so the next call asks again.
        /// </summary>
        private void ApplyChanges() {
            // The element is fetched once up front; if it is missing, device changes still happen
            // but nothing is written to the XML here.
            string xmlPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/FtpServerConfiguration", device.Hostname);
            XmlElement xmlElem = sanDesc.SANConfigXmlDoc.SelectSingleNode(xmlPath) as XmlElement;

            if (streamCountXml != maxFtpStreams.Value) {
                if (MessageBox.Show("Confirm if you would like to change the maximum FTP stream count. You will have to restart the FTP Server service or reboot the K2 Server for changes to take effect.",
                                    "",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question) == DialogResult.Yes) {
                    // Example: baseline 4, control 6, Yes chosen. If SetMaxStreamCount(6) fails,
                    // the control returns to 4; otherwise streamCountXml and the MaxStreamCount
                    // attribute become 6.
                    if (!device.FtpConfiguration.SetMaxStreamCount(Convert.ToInt32(maxFtpStreams.Value))) {
                        MessageBox.Show("Could not modify the stream count",
                                        "Error",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                        maxFtpStreams.Value = streamCountXml;
                    }
                    else {
                        //Update streamCountXml variable and the corresponding value in the XML
                        streamCountXml = maxFtpStreams.Value;

                        if (xmlElem != null) {
                            xmlElem.SetAttribute("MaxStreamCount", maxFtpStreams.Value.ToString());
                        }
                    }
                }
            }

            if (socketTimeout.Text != socketTimeoutXml) {
                if (MessageBox.Show("Confirm if you would like to change the FTP data socket timeout value. You will have to restart the FTP Server service or reboot the K2 Server for changes to take effect.",
                                    "",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question) == DialogResult.Yes) {
                    if (!device.FtpConfiguration.SetSocketTimeout(Convert.ToInt32(socketTimeout.Text))) {
                        MessageBox.Show("Could not modify the socket timeout",
                                        "Error",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                        socketTimeout.Text = socketTimeoutXml;
                    }
                    else {
                        //Update socketTimeoutXml variable and the corresponding value in the XML
                        socketTimeoutXml = socketTimeout.Text;

                        if (xmlElem != null) {
                            xmlElem.SetAttribute("DataSocketTimeout", socketTimeout.Text);
                        }
                    }
                }
            }

            // Overwrite and export type are sent without a prompt; their helpers compare with the
            // device's current value and write only when it differs.
            if (!SetFtpOverwrite()) {
                MessageBox.Show("Could not set the FTP overwrite setting on the server. Please check the event logs for more information.",
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            if (!SetMXFExportType()) {
                MessageBox.Show("Could not set the MXF export type on the server. Please check the event logs for more information.",
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            // m_ftpPortNum_Leave reverts non-numeric text to the baseline whenever the box loses
            // focus.
            if (Convert.ToInt32(m_ftpPortNum.Text) != ftpPortXml) {
                if (MessageBox.Show("Confirm if you would like to change the FTP port number. You will have to restart the FTP Server service or reboot the K2 Server for changes to take effect.",
                                    "",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question) == DialogResult.Yes) {
                    if (!device.FtpConfiguration.SetupFtpPort(Convert.ToInt32(m_ftpPortNum.Text))) {
                        MessageBox.Show("Could not modify the FTP port",
                                        "Error",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                        m_ftpPortNum.Text = ftpPortXml.ToString();
                    }
                    else {
                        //Update ftpPortXml variable and the corresponding value in the XML
                        ftpPortXml = Convert.ToInt32(m_ftpPortNum.Text);

                        if (xmlElem != null) {
                            xmlElem.SetAttribute("FtpPortNumber", m_ftpPortNum.Text);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only checks that the text parses as an integer: non-numeric text such as "abc" triggers
        /// a warning and reverts to the last applied timeout. No range is enforced.
        /// </summary>
        private void socketTimeout_Leave(object sender, EventArgs e) {
            try {
                Convert.ToInt32(socketTimeout.Text);
            }
            catch (FormatException) {
                MessageBox.Show("The socket timeout value is invalid", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                socketTimeout.Text = socketTimeoutXml;
            }
        }

        /// <summary>
        /// The port box starts disabled, and this handler is the only code that enables it; nothing
        /// disables it again.
        /// </summary>
        private void m_override_Click(object sender, EventArgs e) {

            m_ftpPortNum.Enabled = true;
        }

        /// <summary>
        /// Same check as socketTimeout_Leave, restoring the last applied port on non-numeric text.
        /// </summary>
        private void m_ftpPortNum_Leave(object sender, EventArgs e) {
              try
            {
                  Convert.ToInt32(m_ftpPortNum.Text);
            }
            catch (FormatException)
            {
                  MessageBox.Show("FTP port is not a valid number", "Error",
                      MessageBoxButtons.OK, MessageBoxIcon.Warning);
                  m_ftpPortNum.Text = ftpPortXml.ToString();
             }
        }

        /// <summary>
        /// Sends database server host names to this device's FTP configuration. The primary is the
        /// Hostname of the first Device element that has a DatabaseServerConfiguration child, which
        /// need not be this device.
        /// </summary>
        private void SetDatabaseServers() {
            string dbServer = string.Empty;
            string redundantDbServer = string.Empty;

            //get database server node
            string dbNodePath = "/SAN/Device[DeviceConfiguration/DatabaseServerConfiguration]";
            XmlElement xmlDbServerElem = sanDesc.SANConfigXmlDoc.SelectSingleNode(dbNodePath) as XmlElement;
            if (xmlDbServerElem == null)
                return;

            dbServer = xmlDbServerElem.GetAttribute("Hostname");

            // For a redundant SAN, the name comes from that same device's RedundantDBServer
            // attribute; if it is absent, the method returns without sending even the primary. For
            // a non-redundant SAN, the redundant name goes out as an empty string.
            if (sanDesc.Redundant) {
                //get the redundant database server node (could be the same as the primary)
                string dbRedundantNodePath = "DeviceConfiguration/DatabaseServerConfiguration[@RedundantDBServer]";
                XmlElement xmlRedundantDbServerElem = xmlDbServerElem.SelectSingleNode(dbRedundantNodePath) as XmlElement;
                if (xmlRedundantDbServerElem == null)
                    return;

                redundantDbServer = xmlRedundantDbServerElem.GetAttribute("RedundantDBServer");
            }

            try {
                //set these database server names on the remote target
                if (dbServer != string.Empty)
                    device.FtpConfiguration.SetDatabaseServers(dbServer, redundantDbServer);
            }
            catch (Exception) {
                //Do not stop, just go to the next system. This step is not critical to continue wizard.
            }
        }

        //Set the FtpOverride value
        private bool SetFtpOverwrite()
        {
             // Returns true when the device already holds the wanted value or accepts the new one,
             // and false when the set is refused or any call throws. A checked box maps to 1 and
             // an unchecked box to 0.
             try
             {
                 int currentFtpOverride = -1;
                 //current setting on the device
                 device.FtpConfiguration.GetFtpOverwrite(out currentFtpOverride);

                 //new setting
                 int newFtpOverwrite = 0;
                 if (m_allowFtpOverwrites.Checked)
                     newFtpOverwrite = 1;

                 if (newFtpOverwrite != currentFtpOverride)
                 {
                     return device.FtpConfiguration.SetFtpOverwrite(newFtpOverwrite);
                 }
                 else
                 {
                     return true; // setting has not changed
                 }
             }
             catch (Exception e)
             {
                 return false;
             }
         }

        //Read the FtpOverwrite value passed back as an integer false equals 0
        private void GetFtpOverwrite()
        {
            try
            {
                 // Any non-zero device value checks the box; a failed read clears it.
                 int currentFtpOverride = 0;
                 //current setting on the device
                 device.FtpConfiguration.GetFtpOverwrite(out currentFtpOverride);
                 m_allowFtpOverwrites.Checked = !(currentFtpOverride == 0);
            }
            catch (Exception ex)
            {
                m_allowFtpOverwrites.Checked = false;
            }
        }

        // Set the MXF export type
        private bool SetMXFExportType()
        {
             // Maps the three radio buttons to codes 0, 1 and 2 in order, with 0 when none is
             // checked. The device is written only when its current code differs, and an exception
             // gives false.
             try
             {
                 int currentExportType = -1;
                 // current MXF type on the device
                 device.FSServerConfiguration.GetMXFExportType(out currentExportType);

                 // new setting
                 int newExportType = 0;
                 if (mxfRadioButton1.Checked)
                     newExportType = 0;
                 else if (mxfRadioButton2.Checked)
                     newExportType = 1;
                 else if (mxfRadioButton3.Checked)
                     newExportType = 2;

                 if (currentExportType != newExportType)
                 {
                     return device.FSServerConfiguration.SetMXFExportType(newExportType);
                 }
                 else
                 {
                     return true; // setting has not changed
                 }
             }
             catch (Exception e)
             {
                 return false;
             }
        }

        private void GetMXFExportType()
        {
            try
            {
                 int currentExportType = -1;
                 // current setting on the device
                 device.FSServerConfiguration.GetMXFExportType(out currentExportType);

                 // Codes 0 to 2 select the matching button; any other code leaves the selection as
                 // it is, and a failed read selects the first button.
                 switch (currentExportType)
                 {
                     case 0:
                         mxfRadioButton1.Select();
                         break;
                     case 1:
                         mxfRadioButton2.Select();
                         break;
                     case 2:
                         mxfRadioButton3.Select();
                         break;
                 }
             }
             catch (Exception ex)
             {
                 mxfRadioButton1.Select();
             }
        }
        #endregion
    }
}
