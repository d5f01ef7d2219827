/*
 * Sets up a server's shared file system role as a page of a configuration wizard. OnSetActive
 * loads the SAN descriptor and device from the wizard and gets the server's file system server
 * priority, from the XML in the navigable wizard or from the device otherwise. From that priority
 * it works out the primary and backup server names and fills the two server fields. The Check
 * button and OnWizardNext run the same checks through CheckFSClientConfiguration. Their outcomes
 * go into one shared ValidationReportFrm, which is cleared before each run and shown when a line
 * fails. OnWizardNext also copies the config from a peer, stores the peer name, writes the
 * priority and creates the XML nodes, and OnKillActive saves the fields back into the XML and
 * returns both objects to the wizard.
 */
using System;
using System.Collections;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Runtime.Remoting;

using System.Net;

using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANServerInterface;
using EventSeverity = IxmeZo.Utility.SANConfig.CommonLib.Logger.EventSeverity;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    /// <summary>
    /// Summary description for FSServerPg.
    /// </summary>
    public class FSServerPg : IxmeZo.Utility.SANConfig.SANConfigApp.WizardPage
	{
        /// <summary>
        /// The Check button, wired to button1_Click by the designer.
        /// </summary>
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        /// <summary>
        /// In the navigable wizard this is filled from GetHostIP(primaryServerName); otherwise it
        /// is filled from the device's own server list. OnKillActive stores it as Server1.
        /// </summary>
        private System.Windows.Forms.TextBox fsServer1;
        private System.Windows.Forms.TextBox fsServer2;
        /// <summary>
        /// Its text doubles as state: CheckFSClientConfiguration compares it with "Unconfigured",
        /// "&lt;Unknown&gt;" and "Configured correctly" to decide whether to rewrite the client
        /// parameters, so those exact strings must stay in step across methods.
        /// </summary>
        private System.Windows.Forms.Label configState;
        private System.Windows.Forms.Button launchStorageMgr;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label fssvr2Label;
        private System.Windows.Forms.Label instructionText;
        private System.Windows.Forms.GroupBox groupBox3;
        /// <summary>
        /// refRadioButton1 maps to reference type 0, while refRadioButton2 (checked by default) and
        /// the hidden refRadioButton3 both map to 1 in SetReferenceMovieType.
        /// </summary>
        private System.Windows.Forms.RadioButton refRadioButton1;
        private System.Windows.Forms.RadioButton refRadioButton2;
        private System.Windows.Forms.RadioButton refRadioButton3;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Both are fetched from the wizard in OnSetActive and used by nearly every method;
        /// OnSetActive stops when device is not a SANServer, and OnKillActive checks both for null.
        /// </summary>
        private SANDescriptor sanDesc = null;
        private SANServer device = null;

        /// <summary>
        /// Set once CreateFileSystemClientNode appends the client XML node; after that, OnSetActive
        /// reads the peer names from that node through GetFSClientConfig instead of from sanDesc.
        /// </summary>
        private bool xmlFSCNodeCreated = false;
        /// <summary>
        /// Every FSServerPriority value gathered by IdentifyNextPriority; values are appended on
        /// each call and read only there.
        /// </summary>
        private ArrayList svrPriorities = null;
        /// <summary>
        /// Names of the priority 0 and priority 1 servers; ValidateFSServer1 and ValidateFSServer2
        /// overwrite both from the text fields.
        /// </summary>
        private string primaryServerName = "";
        private string backupServerName = "";
        /// <summary>
        /// Guards CreateFileSystemServerConfigurationNode so the server node is appended only once
        /// per page instance; once it is true, re-entering the page reads the priority back from
        /// the XML instead of recomputing it.
        /// </summary>
        private bool xmlNodeCreated = false;
        /// <summary>
        /// 0 makes this device the primary and 1 the backup. IdentifyNextPriority gives values
        /// above 1 when both are taken. -1 blocks node creation and the priority file.
        /// </summary>
        private int fsserverPriority = 0;
        /// <summary>
        /// True when the SAN type is AVSTORE; the page then skips the server list lookup, disables
        /// both fields and limits the checks to the reference movie type.
        /// </summary>
        private bool isFSServerForCifs = false;
        /// <summary>
        /// Set by IdentifyNextPriority when the XML holds no priority 0 entry but does hold a
        /// priority 1 entry; this device then takes priority 0, and OnWizardNext copies the config
        /// from the priority 1 server.
        /// </summary>
        private bool copyFromBackup = false;
        /// <summary>
        /// Set when the storage tool is launched; in the navigable wizard a primary with nothing to
        /// copy from fails the check until this is true.
        /// </summary>
        private bool storageMgrLaunched = false;
        private string licenseTxtFromSvr = "";
        /// <summary>
        /// Server list last read from the device by GetFSServers or the Modify methods, which
        /// refill it through ref; fsServer2_Leave checks it to skip rewriting a known entry.
        /// </summary>
        ArrayList fsSvrsFromDevice = new ArrayList();
        /// <summary>
        /// File system name written to the server XML node and passed to CreateFSClientParameters;
        /// empty means unknown, in which case DetermineFSName asks the device.
        /// </summary>
        private string fsName = String.Empty;
        /// <summary>
        /// One report form reused for every check. Callers clear it first and read AllSuccess after
        /// adding lines, so a failure from one step also counts against later steps in the same
        /// run.
        /// </summary>
        private ValidationReportFrm report = new ValidationReportFrm();
        
        /// <summary>
        /// Builds the designer controls; svrPriorities is created here and must exist before
        /// IdentifyNextPriority adds to it.
        /// </summary>
        public FSServerPg() : base()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            svrPriorities = new System.Collections.ArrayList();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region " Code not modified by designer "
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FSServerPg));
            this.button1 = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.instructionText = new System.Windows.Forms.Label();
            this.launchStorageMgr = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.configState = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.fsServer2 = new System.Windows.Forms.TextBox();
            this.fssvr2Label = new System.Windows.Forms.Label();
            this.fsServer1 = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.refRadioButton3 = new System.Windows.Forms.RadioButton();
            this.refRadioButton2 = new System.Windows.Forms.RadioButton();
            this.refRadioButton1 = new System.Windows.Forms.RadioButton();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.button1.Location = new System.Drawing.Point(471, 296);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 3;
            this.button1.Text = "&Check";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.instructionText);
            this.groupBox2.Controls.Add(this.launchStorageMgr);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.pictureBox2);
            this.groupBox2.Location = new System.Drawing.Point(8, 8);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(540, 136);
            this.groupBox2.TabIndex = 4;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Storage and shared file system server configuration";
            // 
            // instructionText
            // 
            this.instructionText.Location = new System.Drawing.Point(16, 80);
            this.instructionText.Name = "instructionText";
            this.instructionText.Size = new System.Drawing.Size(512, 40);
            this.instructionText.TabIndex = 7;
            // 
            // launchStorageMgr
            // 
            this.launchStorageMgr.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.launchStorageMgr.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.launchStorageMgr.Location = new System.Drawing.Point(380, 32);
            this.launchStorageMgr.Name = "launchStorageMgr";
            this.launchStorageMgr.Size = new System.Drawing.Size(144, 23);
            this.launchStorageMgr.TabIndex = 6;
            this.launchStorageMgr.Text = "&Launch Storage Utility";
            this.launchStorageMgr.Click += new System.EventHandler(this.launchStorageMgr_Click);
            // 
            // label4
            // 
            this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.label4.Location = new System.Drawing.Point(64, 32);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(308, 40);
            this.label4.TabIndex = 5;
            this.label4.Text = "Launch the Storage Utility application to view or configure the storage system an" +
                "d file system.";
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.Location = new System.Drawing.Point(16, 32);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(40, 32);
            this.pictureBox2.TabIndex = 3;
            this.pictureBox2.TabStop = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.configState);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.fsServer2);
            this.groupBox1.Controls.Add(this.fssvr2Label);
            this.groupBox1.Controls.Add(this.fsServer1);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(8, 152);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(356, 128);
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Shared file system client configuration";
            // 
            // configState
            // 
            this.configState.Location = new System.Drawing.Point(192, 96);
            this.configState.Name = "configState";
            this.configState.Size = new System.Drawing.Size(144, 23);
            this.configState.TabIndex = 5;
            this.configState.Text = "<Unknown>";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(16, 96);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(160, 23);
            this.label3.TabIndex = 4;
            this.label3.Text = "File system client parameters :";
            // 
            // fsServer2
            // 
            this.fsServer2.Location = new System.Drawing.Point(192, 56);
            this.fsServer2.Name = "fsServer2";
            this.fsServer2.Size = new System.Drawing.Size(144, 20);
            this.fsServer2.TabIndex = 3;
            this.fsServer2.Leave += new System.EventHandler(this.fsServer2_Leave);
            // 
            // fssvr2Label
            // 
            this.fssvr2Label.Location = new System.Drawing.Point(16, 56);
            this.fssvr2Label.Name = "fssvr2Label";
            this.fssvr2Label.Size = new System.Drawing.Size(160, 23);
            this.fssvr2Label.TabIndex = 2;
            this.fssvr2Label.Text = "File system server #2 :";
            this.fssvr2Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // fsServer1
            // 
            this.fsServer1.Location = new System.Drawing.Point(192, 24);
            this.fsServer1.Name = "fsServer1";
            this.fsServer1.Size = new System.Drawing.Size(144, 20);
            this.fsServer1.TabIndex = 1;
            this.fsServer1.Leave += new System.EventHandler(this.fsServer1_Leave);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(160, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "File system server #1 :";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox3.Controls.Add(this.refRadioButton3);
            this.groupBox3.Controls.Add(this.refRadioButton2);
            this.groupBox3.Controls.Add(this.refRadioButton1);
            this.groupBox3.Location = new System.Drawing.Point(370, 152);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(178, 128);
            this.groupBox3.TabIndex = 6;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Reference movie generation";
            // 
            // refRadioButton3
            // 
            this.refRadioButton3.AutoSize = true;
            this.refRadioButton3.Location = new System.Drawing.Point(18, 94);
            this.refRadioButton3.Name = "refRadioButton3";
            this.refRadioButton3.Size = new System.Drawing.Size(111, 17);
            this.refRadioButton3.TabIndex = 12;
            this.refRadioButton3.Text = "MXF reference file";
            this.refRadioButton3.UseVisualStyleBackColor = true;
            this.refRadioButton3.Visible = false;
            // 
            // refRadioButton2
            // 
            this.refRadioButton2.AutoSize = true;
            this.refRadioButton2.Checked = true;
            this.refRadioButton2.Location = new System.Drawing.Point(18, 59);
            this.refRadioButton2.Name = "refRadioButton2";
            this.refRadioButton2.Size = new System.Drawing.Size(136, 17);
            this.refRadioButton2.TabIndex = 11;
            this.refRadioButton2.TabStop = true;
            this.refRadioButton2.Text = "Quicktime reference file";
            this.refRadioButton2.UseVisualStyleBackColor = true;
            // 
            // refRadioButton1
            // 
            this.refRadioButton1.AutoSize = true;
            this.refRadioButton1.Location = new System.Drawing.Point(18, 27);
            this.refRadioButton1.Name = "refRadioButton1";
            this.refRadioButton1.Size = new System.Drawing.Size(103, 17);
            this.refRadioButton1.TabIndex = 10;
            this.refRadioButton1.Text = "No reference file";
            this.refRadioButton1.UseVisualStyleBackColor = true;
            // 
            // FSServerPg
            // 
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.button1);
            this.Name = "FSServerPg";
            this.Size = new System.Drawing.Size(556, 376);
            this.groupBox2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Returning false refuses activation, which happens only when the base class refuses or
        /// the wizard's device config is not a SANServer; in every other case it returns true, even
        /// when the device cannot be reached and the page is disabled.
        /// </summary>
        protected override internal bool OnSetActive()
        {
            if (base.OnSetActive() == false)
                return false;

            // Fetched each time the page is shown; OnKillActive hands the same objects back with
            // this page's XML edits.
            sanDesc = Wizard.GetSANConfig();
            device = Wizard.GetDeviceConfig() as SANServer;
            if (device == null)
                return false;

            // In the navigable wizard, only Back and Next are offered and the title carries the
            // device host name.
            if (Wizard.IsNavigableWizard)
            {
                Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Next);
                Wizard.Text = "File System Server Configuration - " + device.Hostname;
            }
            
            isFSServerForCifs = ( sanDesc.SANType == SANTypeEnum.AVSTORE.ToString() );
            
            // In the navigable wizard the priority comes from the XML: it is computed fresh before
            // this page has created its node and read back afterwards.
            if (Wizard.IsNavigableWizard)
            {
                if (xmlNodeCreated == false)
                {
                    IdentifyNextPriority();
                }
                else
                {
                    ReadFileSystemPriorityFromXML();
                }
                // Takes the first file system name from the descriptor and falls back to the one
                // at index 1 when that is empty.
                fsName = sanDesc.GetFsName(0);
                if (fsName == String.Empty)
                {
                    fsName = sanDesc.GetFsName(1);
                }
            }
            else
            {
                // Outside the navigable wizard the device is asked first; a reported -1 or a
                // failed call both fall back to the XML value.
                int priority = 0;
                if (GetFileSystemPriorityFromServer(out priority))
                {
                    if (priority != -1)
                        fsserverPriority = priority;
                    else
                        ReadFileSystemPriorityFromXML();
                }
                else
                {
                    ReadFileSystemPriorityFromXML();
                }
                ReadFsNameFromXML();
            }
            // Sets the radio buttons from the device's current reference movie type before the
            // rest of the page is filled.
            GetReferenceMovieType();
            fsSvrsFromDevice.Clear();
            // The second field stays visible for redundant SANs, or for a CIFS SAN with more than
            // one server; in every other case it and its label are hidden.
            if (sanDesc.Redundant == false)
            {
                if ((sanDesc.SANType != SANTypeEnum.CIFS.ToString()) || sanDesc.GetServerCount() <= 1)
                {
                    fsServer2.Visible = false;
                    fssvr2Label.Visible = false;
                }
            }


            // Priority 0 makes this device the primary; in a redundant SAN the backup name comes
            // from the descriptor until the client XML node exists, and from its Server2 attribute
            // after that.
            if (fsserverPriority == 0)
            {
                primaryServerName = device.Hostname;
                if (sanDesc.Redundant)
                {
                    if (xmlFSCNodeCreated == false)
                        backupServerName = sanDesc.GetFSServerName(false);
                    else
                        backupServerName = GetFSClientConfig(false);
                }
            }
            else
                if (fsserverPriority == 1)
                {
                    // Priority 1 makes this device the backup; the primary name is looked up for
                    // redundant and CIFS SANs, and in the navigable wizard a note tells the user
                    // the storage tool is not needed.
                    backupServerName = device.Hostname;
                    if (sanDesc.Redundant || sanDesc.SANType == SANTypeEnum.CIFS.ToString())
                    {
                        if (xmlFSCNodeCreated == false)
                            primaryServerName = sanDesc.GetFSServerName(true);
                        else
                            primaryServerName = GetFSClientConfig(true);
                    }
                if (Wizard.IsNavigableWizard)
                {
                    instructionText.Text = "Note : There is already a primary file system on this SAN. You do not need to launch "
                        + "Storage Utility to create a file system.The application will automatically configure the file system on this "
                        + "server";
                }
                else
                {
                    instructionText.Text = string.Empty;
                }
                }
                else
                {
                    // Any other priority, including values above 1, puts this device's host name
                    // in primaryServerName and leaves backupServerName unchanged.
                    primaryServerName = device.Hostname;
                }

            // In the navigable wizard, the fields get the resolved names. Otherwise, unless the
            // SAN is AVSTORE, GetFSServers fills them from the device. If that fails, the fallback
            // names are shown, the page is disabled and true is returned, so the page appears with
            // receiveFocusMessage.
            if (Wizard.IsNavigableWizard)
            {
                string fsSvrIp1 = GetHostIP(primaryServerName);
                string fsSvrIp2 = GetHostIP(backupServerName);
                fsServer1.Text = fsSvrIp1;
                fsServer2.Text = fsSvrIp2;
            }
            else
                if ((isFSServerForCifs == false) && (GetFSServers() == false))
                {
                    receiveFocusMessage = string.Format("Unable to communicate with {0}. Check the state of the K2 server and the network. Using configuration from local cache.", device.Hostname);
                    DisablePage();
                    return true;
                }
           
            // An AVSTORE SAN is reported as configured without asking the device.
            if (isFSServerForCifs)
            {
                launchStorageMgr.Enabled = false;
                configState.Text = "Configured correctly";
                fsServer1.Enabled = false;
                fsServer2.Enabled = false;
            }
            else
            {
                // The device validates its own client parameters. On failure the label reads
                // Unconfigured in the navigable wizard and <Unknown> otherwise, and either text
                // later makes CheckFSClientConfiguration rewrite them.
                if (CheckFSClientParameters() == false)
                {
                    if (Wizard.IsNavigableWizard)
                        configState.Text = "Unconfigured";
                    else
                        configState.Text = "<Unknown>";
                }
                else
                    configState.Text = "Configured correctly";

                // The first field is always locked here. The second is locked when this device is
                // itself the backup. Outside the navigable wizard, both are locked once both hold
                // text.
                fsServer1.Enabled = false;
                if (device.Hostname.ToLower().CompareTo(backupServerName.ToLower()) == 0)
                    fsServer2.Enabled = false;

                if ((fsServer1.Text != String.Empty) && (fsServer2.Text != String.Empty) && !Wizard.IsNavigableWizard)
                {
                    fsServer1.Enabled = false;
                    fsServer2.Enabled = false;
                }
            }
            return true;
        }

        private void ReadFsNameFromXML()
        {            
            XmlElement devElmt = null;
            string xPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/" +
                "FileSystemServerConfiguration[@FSName]", device.Hostname);
            try
            {
                devElmt = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath) as XmlElement;
                if (devElmt != null)
                {
                    fsName = devElmt.GetAttribute("FSName");
                }
            }
            catch (Exception e)
            {
                log.Write(e.Message);
            }
        }
        /// <summary>
        /// Leaves Back as the only wizard button, so the user cannot move forward from a page whose
        /// device could not be reached.
        /// </summary>
        private void DisablePage()
        {
            launchStorageMgr.Enabled = false;
            fsServer1.Enabled = false;
            fsServer2.Enabled = false;
            button1.Enabled = false;
            if (Wizard.IsNavigableWizard)
            {
                Wizard.SetWizardButtons(WizardButton.Back);
            }
        }
        /// <summary>
        /// Returns false only when the remote call throws. A successful call that reports -1 still
        /// returns true with priority -1, which OnSetActive treats as a cue to use the XML.
        /// </summary>
        private bool GetFileSystemPriorityFromServer(out int priority)
        {	
            priority = -1;
            try
            {
                device.FSServerConfiguration.GetFileSystemServerPriority(out priority);
                if (priority != -1)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Write("GetFileSystemPriorityFromServer: " + e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sets fsserverPriority from this device's FSServerPriority attribute and returns true;
        /// with no matching node it resets the priority to 0 and returns false. Only XPathException
        /// is caught, so a value that int.Parse rejects passes to the caller.
        /// </summary>
        private bool ReadFileSystemPriorityFromXML()
        {
            XmlElement devElmt = null;
            string xPath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/" +
                "FileSystemServerConfiguration[@FSServerPriority]", device.Hostname);
            try
            {
                devElmt = sanDesc.SANConfigXmlDoc.SelectSingleNode(xPath) as XmlElement;
                if (devElmt != null)
                {
                    int priority = int.Parse(devElmt.GetAttribute("FSServerPriority"));
                    fsserverPriority = priority;
                }
                else
                {
                    fsserverPriority = 0;
                    return false;
                }
            }
            catch (XPathException e)
            {
                log.Write(e.Message);
                return false;
            }


            return true;
        }
        /// <summary>
        /// Finds the lowest priority not yet used in the XML. It walks the sorted values with a
        /// counter that starts at 0 and grows by one per element until a value exceeds it. Example:
        /// [0, 2] stops at 2 with the counter at 1, so this device gets 1; [0, 1] gives 2, and no
        /// nodes give 0. With [1], the first value already exceeds 0, so the priority is 0 and
        /// copyFromBackup is set. Every element counts, so [0, 0] gives 2.
        /// </summary>
        private void IdentifyNextPriority()
        {
            int serverPriority = 0;
            XmlNodeList priorities = null;
            string xpath = string.Format(@"/SAN/Device/DeviceConfiguration/FileSystemServerConfiguration");
            try
            {
                priorities = sanDesc.SANConfigXmlDoc.SelectNodes(xpath);
                foreach (XmlNode node in priorities)
                {
                    int svrp = int.Parse(node.Attributes.GetNamedItem("FSServerPriority").Value);
                    svrPriorities.Add(svrp);
                }

                // The search below relies on ascending order.
                svrPriorities.Sort();

                foreach (int priority in svrPriorities)
                {
                    if (priority > serverPriority)
                    {
                        if (priority == 1)
                            copyFromBackup = true;
                        break;
                    }
                    serverPriority++;
                }

                fsserverPriority = serverPriority;
            }
            catch (XPathException)
            {
                // On an XPath error the counter reached so far becomes the priority.
                fsserverPriority = serverPriority;
            }
        }
        /// <summary>
        /// Appends a FileSystemServerConfiguration node carrying the priority and fsName under this
        /// device's DeviceConfiguration. This happens once per page instance and never for priority
        /// -1. OnWizardNext refreshes fsName from the XML before calling it.
        /// </summary>
        private void CreateFileSystemServerConfigurationNode()
        {
            if ((xmlNodeCreated == false) && (fsserverPriority != -1))
            {
                string xpath = string.Format(@"/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname);
                XmlElement devConfig = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
                XmlElement serverConfig = sanDesc.SANConfigXmlDoc.CreateElement("FileSystemServerConfiguration");

                serverConfig.SetAttribute("FSServerPriority", fsserverPriority.ToString());
                
                serverConfig.SetAttribute("FSName", fsName);
                devConfig.AppendChild(serverConfig);
                xmlNodeCreated = true;
            }
        }
        /// <summary>
        /// Appends an empty FileSystemClientConfiguration node once; OnKillActive fills its four
        /// attributes, and GetFSClientConfig reads them when the page is shown again.
        /// </summary>
        private void CreateFileSystemClientNode()
        {
            if (xmlFSCNodeCreated == false)
            {
                string xpath = string.Format(@"/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname);

                XmlElement devConfig = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
                XmlElement serverConfig = sanDesc.SANConfigXmlDoc.CreateElement("FileSystemClientConfiguration");
                serverConfig.SetAttribute("Server1", String.Empty);
                serverConfig.SetAttribute("Server2", String.Empty);
                serverConfig.SetAttribute("IsLicensed", String.Empty);
                serverConfig.SetAttribute("LicenseString", String.Empty);
                devConfig.AppendChild(serverConfig);
                xmlFSCNodeCreated = true;
            }
        }
        
        /// <summary>
        /// Refuses to leave while the storage tool is running. Otherwise it records both XML nodes,
        /// so going back keeps this device's priority and client entry. The refusal returns null
        /// and success returns an empty string.
        /// </summary>
        protected override internal string OnWizardBack()
        {
            if (sanDesc.IsStorageManagerRunning())
            {
                MessageBox.Show("An instance of Storage Utility is running. You must close the application first.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }

            CreateFileSystemServerConfigurationNode();
            CreateFileSystemClientNode();
            return "";
        }
        /// <summary>
        /// Runs the whole setup in order and stops with null at the first failure. AVSTORE SANs
        /// only set the reference movie type and create the nodes. Other SANs need a file system
        /// name, then store the server node, copy the config and the peer name, and write the
        /// priority file. Last comes the full check, and the client node is created only if every
        /// report line passed.
        /// </summary>
        protected override internal string OnWizardNext()
        {
            if (sanDesc.IsStorageManagerRunning())
            {
                MessageBox.Show("An instance of Storage Utility is running. You must close that application first.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }
            // A redundant SAN needs both fields filled before anything is written.
            if (sanDesc.Redundant)
            {
                if (fsServer1.Text == string.Empty ||
                    fsServer2.Text == string.Empty)
                {
                    MessageBox.Show("You must enter the name of the peer file system server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return null;
                }
            }

            // The report is cleared first, so only this check's lines decide AllSuccess.
            if (sanDesc.SANType == SANTypeEnum.AVSTORE.ToString())
            {
                report.ClearAll();
                CheckReferenceMovieType();
                if (report.AllSuccess == false)
                {
                    report.ShowDialog();
                    return null;
                }

                CreateFileSystemClientNode();
                ReadFsNameFromXML();
                CreateFileSystemServerConfigurationNode();
                return "";
            }

            // Short-circuit evaluation means DetermineFSName runs only when no name is known yet.
            if ( fsName == String.Empty && !DetermineFSName() )
            {
		        MessageBox.Show("Cannot get the file system name. You must make a file system.", 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }
            ReadFsNameFromXML();
            CreateFileSystemServerConfigurationNode();

            // A backup (priority 1), or any higher priority on a CIFS SAN, copies the config from
            // the priority 0 server and records the first field as its peer name.
            if ( fsserverPriority == 1 || ( fsserverPriority > 1 && sanDesc.SANType == "CIFS") )
            {
                if (CopyConfiguration(0) == false )
                {
                    return null;
                }
                if (SaveRedundantName(fsServer1.Text) == false)
                {
                    return null;
                }
            }

            // A primary copies from the priority 1 server only when IdentifyNextPriority found
            // that such a server already exists, then records the second field as its peer.
            if (fsserverPriority == 0)
            {
                if (copyFromBackup)
                {
                    if ((CopyConfiguration(1) == false))
                    {
                        return null;
                    }
                }
                if (SaveRedundantName(fsServer2.Text) == false)
                {
                    return null;
                }
            }

            // Written only after the copy and the peer name succeed; any earlier failure returns
            // before the device's priority is set.
            if (CreateFsmListFile() == false)
                return null;

            // UpdateFsNameServerFiles reports problems by message box rather than through the
            // report, so only the lines from CheckFSClientConfiguration decide whether the page
            // advances.
            report.ClearAll();
            UpdateFsNameServerFiles();
            CheckFSClientConfiguration();
            if (report.AllSuccess == false)
            {
                report.ShowDialog();
                return null;
            }
            CreateFileSystemClientNode();		

            return "";
        }

        /// <summary>
        /// Asks the device for its file system name; true only when the call succeeds and the name
        /// is non-empty, in which case fsName is replaced.
        /// </summary>
        private bool DetermineFSName()
        {
            bool ret = true;
            string fileSystemName = string.Empty;
            if (device.FSClientConfiguration.GetFileSystemName(out fileSystemName))
            {
                if (fileSystemName != string.Empty)
                {
                    fsName = fileSystemName;
                }
                else
                {
                    ret = false;
                }
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Runs whenever the page is left. If this device has a client node, it stores the field
        /// texts as Server1 and Server2, marks IsLicensed true and writes licenseTxtFromSvr as
        /// LicenseString. It then hands both objects back to the wizard and always allows leaving.
        /// </summary>
        protected override internal bool OnKillActive()
        {
            // Save FSClientConfiguration parameters

            if (sanDesc != null && device != null)
            {
                string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/" +
                    "FileSystemClientConfiguration", device.Hostname);
                XmlElement devConfig = sanDesc.SANConfigXmlDoc.
                    SelectSingleNode(xpath) as XmlElement;
                if (devConfig != null)
                {
                    devConfig.SetAttribute("LicenseString", this.licenseTxtFromSvr);
                    devConfig.SetAttribute("IsLicensed", bool.TrueString);
                    devConfig.SetAttribute("Server1", fsServer1.Text);
                    devConfig.SetAttribute("Server2", fsServer2.Text);
                }
                
                Wizard.SetSANConfig(sanDesc);
                Wizard.SetDeviceConfig(device);
            }
            return true;
        }

        /// <summary>
        /// Finds the first Device whose server node has the given priority and asks the user to
        /// confirm. This device then fetches that server's config text, creates its client
        /// parameters on drive V with fsName and writes the config text locally. Declining the
        /// prompt returns true without copying, so the wizard still advances, and each failure
        /// shows a message and returns false.
        /// </summary>
        private bool CopyConfiguration(int priorityOfSourceServer)
        {
            string sourceServerName = "";
            // The predicate selects the Device element itself, so its Hostname attribute names the
            // source server.
            string path = string.Format("/SAN/Device[DeviceConfiguration/FileSystemServerConfiguration/@FSServerPriority='{0}']", priorityOfSourceServer);
            XmlElement node;
            try
            {
                node = sanDesc.SANConfigXmlDoc.SelectSingleNode(path) as XmlElement;
                if (node == null)
                {
                    log.Write("Unable to locate " + path);
                    MessageBox.Show("Cannot locate an appropriate file system server in the saved configuration to copy the default.cfg file. Make sure you have at least one configured file system server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
                else
                {
                    sourceServerName = node.GetAttribute("Hostname");
                    if (sourceServerName == null)
                    {
                        log.Write("Unable to locate attribute Hostname from " + path);
                        MessageBox.Show("Cannot locate an appropriate file system server in the saved configuration to copy the default.cfg file. Make sure you have at least one configured file system server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                log.Write("CopyConfiguration() " + e.Message);
                MessageBox.Show("Cannot locate an appropriate file system server in the saved configuration to copy the default.cfg file. Make sure you have at least one configured file system server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            try
            {
                if (DialogResult.Yes == MessageBox.Show(string.Format("Confirm if you would like the file system config file copied from {0} to {1}. Proceed to copy ?", sourceServerName, device.Hostname), "", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                {
                    //gets the source config file contents from the source server
                    string configFileContents = device.FSServerConfiguration.GetFSConfigurationFileFromServer(sourceServerName);
                    // A null result means the source file was not found on that server.
                    if (configFileContents == null)
                    {
                        MessageBox.Show("Could not locate file system config file in the SNFS install directory on " + sourceServerName + ". Make sure that default.cfg exists in the SNFS config directory on that machine.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        log.Write("CopyConfiguration(): Could not locate file system config file in the SNFS install directory on " + sourceServerName, EventSeverity.Error);
                        return false;
                    }
                    // Client parameters are created before the config file is written, so they
                    // remain even if the write below fails.
                    if (!device.FSClientConfiguration.CreateFSClientParameters(DeviceTypeEnum.K2Server, "V", fsName))
                    {
                        MessageBox.Show("Could not set file system client parameters.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return false;
                    }
                    if (!device.FSServerConfiguration.SetFSConfigurationFile(configFileContents))
                    {
                        MessageBox.Show("Unable to save file system config file to the SNFS install directory. Make sure that SNFS is installed correctly.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return false;
                    }
                    else
                        trapper.ReportChange("Copied file system config file from " + sourceServerName);
                }

            }
            catch (Exception e)
            {
                log.Write("FSServerPg:CopyConfiguration() " + e.Message);
                MessageBox.Show(string.Format("Cannot copy file system config file from {0}. Makes sure that SNFS is installed correctly on source and destination server", sourceServerName, device.Hostname), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends fsserverPriority to the device and reports the change; -1 returns false without a
        /// message, while a refused call or an exception shows one.
        /// </summary>
        private bool CreateFsmListFile()
        {
            bool ret = true;
            try
            {
                if (fsserverPriority != -1)
                {
                    if (device.FSServerConfiguration.SetFileSystemServerPriority(fsserverPriority))
                    {
                        trapper.ReportChange("Created an fsmlist file with priority " + fsserverPriority.ToString());
                    }
                    else
                    {
                        MessageBox.Show(string.Format("Cannot create an fsmlist file on {0}. Check if SNFS is installed correctly on the server", device.Hostname), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        ret = false;
                    }
                }
                else
                {
                    log.Write("CreateFsmListFile() : FSServerPriority is -1");
                    return false;
                }
            }
            catch (Exception e)
            {
                log.Write("CreateFsmListFile()" + e.Message, EventSeverity.Error);
                MessageBox.Show(string.Format("Cannot create an fsmlist file on {0}. Check network connectivity to the server and check if SNFS is installed correctly on the server", device.Hostname, fsserverPriority), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Fills the first field from entry 0 and the second from entry 1 of the device's list, and
        /// entries past 1 are ignored. IndexOf returns the first match, so a name listed twice
        /// fills only the field for its first position. When the call fails outside the navigable
        /// wizard, the fields fall back to primaryServerName and, in redundant SANs,
        /// backupServerName.
        /// </summary>
        private bool GetFSServers()
        {
            bool ret=false;
            try
            {
                if (device.FSClientConfiguration.GetFSServers(ref fsSvrsFromDevice) == true)
                {
                    foreach (string s in fsSvrsFromDevice)
                    {
                        if (fsSvrsFromDevice.IndexOf(s) == 0)
                            fsServer1.Text = s;
                        if (fsSvrsFromDevice.IndexOf(s) == 1)
                            fsServer2.Text = s;
                    }
                    ret = true;
                }
            }
            catch (Exception e)
            {
                log.Write("GetFSServers() failed to get from device :" + e.Message, EventSeverity.Warning);
            }
            if (!ret && !Wizard.IsNavigableWizard)
            {
                fsServer1.Text = primaryServerName;
                if (sanDesc.Redundant)
                    fsServer2.Text = backupServerName;
            }

            return ret;
        }

        /// <summary>
        /// True only when the device reports its client parameters valid for the server device
        /// type; exceptions count as invalid.
        /// </summary>
        private bool CheckFSClientParameters()
        {
            bool ret = false;
            try
            {
                if (device.FSClientConfiguration.ValidateConfiguration(DeviceTypeEnum.K2Server))
                {
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            catch (Exception e)
            {
                log.Write("CheckFSClientParameters() " + e.Message, EventSeverity.Error);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Records its outcome in report, and callers look at report.AllSuccess. The return value
        /// is true after any exception or later failure and false only at the two early exits.
        /// </summary>
        private bool CheckFSClientConfiguration()
        {
            try
            {   
                // In the navigable wizard, a primary with nothing to copy from must have run the
                // storage tool first.
                if (Wizard.IsNavigableWizard && (storageMgrLaunched == false) && fsserverPriority == 0 && copyFromBackup == false)
                {
                    report.AddLine(false, "This server is your primary file system server. You must launch the Storage Utility application to configure your RAID storage and create a file system.");
                    return false;
                }

                // Both validations may rewrite the fields and the server names, so they run before
                // any fsnameservers entry is written.
                ValidateFSServer1();
                if (sanDesc.Redundant)
                {
                    ValidateFSServer2();
                }
                if (report.AllSuccess == false)
                {
                    return false;
                }

                // The navigable wizard writes a fresh fsnameservers file; otherwise the existing
                // list is edited entry by entry.
                if (Wizard.IsNavigableWizard)
                {
                    WriteFSServerFile();
                }
                else
                {
                    ModifyFSServer1Configuration();
                    if (sanDesc.Redundant)
                    {
                        ModifyFSServer2Configuration();
                    }
                }

                if (fsName == string.Empty && !DetermineFSName())
                {
                    MessageBox.Show("Cannot get the file system name. You must make a file system.",
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
                // Keeps the current name, so a different FSName in the XML can be spotted after
                // reading it.
                string tmpFSName = fsName;

                ReadFsNameFromXML();
                // Client parameters are rewritten when the label shows they were not valid, or
                // when the XML name differs from the one in use.
                if ( (configState.Text == "Unconfigured") || (configState.Text == "<Unknown>") || (tmpFSName != fsName))
                {
                    if (Wizard.IsNavigableWizard == false)
                        report.AddLine(true, "File system client configuration will be re-written now.");
                        
                    ConfigureFSClient();
                }
                else
                    if (configState.Text == "Configured correctly")
                    {
                        if (Wizard.IsNavigableWizard == false && device.FSClientConfiguration.IsFileSystemDriveAccessible() == false)
                            report.AddLine(false, "Could not access the V:. Check if the file system services are running and that the device is licensed.");
                    }

                // Reference movie type and NAS share run on every path that reaches here, so their
                // lines join the same report.
                CheckReferenceMovieType();
                ValidateNASShare();
            }
            catch (Exception e)
            {
                report.AddLine(false, "An unknown error occurred while communicating with the device. Check the event logs for more information.");
                log.Write("CheckFSClientConfiguration() " + e.Message, EventSeverity.Error);
            }

            return true;
        }

        /// <summary>
        /// Always returns true; the outcome is a report line, with a reboot note outside the
        /// navigable wizard.
        /// </summary>
        private bool CheckReferenceMovieType()
        {
            if (SetReferenceMovieType() == false)
            {
                report.AddLine(false, "Could not set the reference movie file type on the server. Please check the event logs for more information.");
            }
            else
            {
                if (Wizard.IsNavigableWizard)
                    report.AddLine(true, "Successfully set the reference movie file type on the server.");
                else
                    report.AddLine(true, "Successfully set the reference movie file type on the server. You must reboot the server.");
            }
            return true;
        }

        /// <summary>
        /// Edits the device's server list so that it holds the first field. An entry equal to the
        /// field (case-insensitive) returns true at once; an entry equal to
        /// GetHostIP(primaryServerName) is replaced by the field; otherwise the field is appended.
        /// Example: list [X], GetHostIP returning X and field "fs-a" rename entry X to fs-a. A
        /// false result adds a line asking for a manual edit.
        /// </summary>
        private bool ModifyFSServer1Configuration()
        {
            bool ret = false;
            try
            {
                // Earlier validation sets primaryServerName from the first field, so this is the
                // field's own resolved form.
                string ipAddress = GetHostIP(primaryServerName);
                
                if (device.FSClientConfiguration.GetFSServers(ref fsSvrsFromDevice) == true)
                {
                    bool replaced = false;
                    foreach (string s in fsSvrsFromDevice)
                    {
                        //if fsServerName is already there then return goodness
                        if (fsServer1.Text.ToLower() == s.ToLower())
                        {
                            return true;
                        }

                        if (ipAddress.ToLower() == s.ToLower())
                        {
                            if (fsServer1.Text.ToLower() != s.ToLower())
                            {
                                if (device.FSClientConfiguration.ModifyFSServerName(s, fsServer1.Text))
                                {
                                    string message = string.Format("Modified fsnameserver from {0} to {1}.", s, fsServer1.Text);
                                    if (!Wizard.IsNavigableWizard)
                                        message += " Restart the file system services for this change to take effect.";
                                    report.AddLine(true, message);
                                    trapper.ReportChange(message);
                                    ret = true;
                                }
                                else
                                {
                                    ret = false;
                                }
                            }
                            replaced = true;
                            break;
                        }
                    }
                    if (replaced == false)
                    {
                        if (device.FSClientConfiguration.AddFSServerName(fsServer1.Text))
                        {
                            string message = string.Format("Added fsnameserver {0} to the fsnameservers configuration.", fsServer1.Text);
                            if (!Wizard.IsNavigableWizard)
                                message += " Restart the file system services for this change to take effect.";
                            report.AddLine(true, message);
                            trapper.ReportChange(message);
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
                else
                {
                    // A failed list read leaves ret false, which adds the failure line below.
                    log.Write("ModifyFSServer1Configuration() : could not get fsnameservers", EventSeverity.Error);
                }
                
                if (ret == false)
                    report.AddLine(false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file.");
            }
            catch (Exception e)
            {
                log.Write("ModifyFSServer1Configuration() " + e.Message, EventSeverity.Error);
                    report.AddLine(false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file.");
            }

            return ret;
        }
        
        /// <summary>
        /// Applies the same search, replace or append to the device list for the second field,
        /// keyed by GetHostIP(backupServerName); the replace path writes only to the report, while
        /// the append path also reports a short change message.
        /// </summary>
        private bool ModifyFSServer2Configuration()
        {
            bool ret = false;
            try
            {
                string ipAddress = GetHostIP(backupServerName);
                if (device.FSClientConfiguration.GetFSServers(ref fsSvrsFromDevice) == true)
                {
                    bool replaced = false;
                    foreach (string s in fsSvrsFromDevice)
                    {
                        //if fsServerName is already there then return goodness
                        if (fsServer2.Text.ToLower() == s.ToLower())
                        {
                            return true;
                        }

                        if (ipAddress.ToLower() == s.ToLower())
                        {
                            if (fsServer2.Text.ToLower() != s.ToLower())
                            {
                                if (device.FSClientConfiguration.ModifyFSServerName(s, fsServer2.Text))
                                {
                                    string message = string.Format("Modified fsnameserver from {0} to {1}.", s, fsServer2.Text);
                                    if (!Wizard.IsNavigableWizard)
                                        message += " Restart the file system services for this change to take effect.";
                                    report.AddLine(true, message);
                                    ret = true;
                                }
                                else
                                {
                                    ret = false;
                                }
                            }
                            replaced = true;
                            break;
                        }
                    }
                    if (replaced == false)
                    {
                        if (device.FSClientConfiguration.AddFSServerName(fsServer2.Text))
                        {
                            string message = string.Format("Added fsnameserver {0} to the fsnameservers configuration.", fsServer2.Text);
                            if (!Wizard.IsNavigableWizard)
                                message += " Restart the file system services for this change to take effect.";
                            report.AddLine(true, message);
                            trapper.ReportChange("Added fsnameserver " + fsServer2.Text);
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
                else
                {
                    log.Write("ModifyFSServerConfiguration() : could not get fsnameservers", EventSeverity.Error);
                }

                if (ret == false)
                    report.AddLine(false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file.");
            }
            catch (Exception e)
            {
                log.Write("ModifyFSServerConfiguration() " + e.Message, EventSeverity.Error);
                report.AddLine(false, "Could not update the file system server name in the fsnameservers file. Manually add the file system server to the file.");
            }

            return ret;
        }

        /// <summary>
        /// Creates client parameters on drive V for fsName and sets the label to Configured
        /// correctly, which later checks read; outside the navigable wizard a reboot note is added.
        /// </summary>
        private bool ConfigureFSClient()
        {
            try
            {
                if (device.FSClientConfiguration.CreateFSClientParameters(DeviceTypeEnum.K2Server, "V", fsName))
                {
                    trapper.ReportChange("Created file system client parameters on " + device.Hostname);
                    string message = "File system client parameters successfully created.";
                    if (!Wizard.IsNavigableWizard)
                        message += " Reboot the device for changes to take effect.";
                    report.AddLine(true, message);
                    configState.Text = "Configured correctly";
                }
                else
                {
                    report.AddLine(false, "Could not create the file system client parameters. Check if SNFS is installed correctly on this K2 Media Server.");
                    log.Write("Failed to create file system client parameters on " + device.Hostname);
                    return false;
                }

            }
            catch(Exception e)
            {
                report.AddLine(false, "An error occurred while creating file system client parameters. See the error log for more details.");
                log.Write("ConfigureFSClient(): " + e.Message);
					return false;
			}
            
			return true;
		}

        /// <summary>
        /// In the navigable wizard, a backup, or a primary that can copy from an existing backup,
        /// must confirm first, because its config can be copied instead. The last argument to
        /// ConfigureStorage is false in the navigable wizard and true otherwise.
        /// </summary>
        private void launchStorageMgr_Click(object sender, System.EventArgs e)
        {
			bool ok = true;
            if (Wizard.IsNavigableWizard)
			{
                if (fsserverPriority == 1)
                {
                    if (MessageBox.Show("This server is the designated backup file system server for the K2 System. File system configuration can be copied from the primary server so you do not have to run Storage Utility. Would you like to launch Storage Utility anyway ?", 
                        "K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    {
                        ok = false;
                    }
                }
                else
                    if (fsserverPriority == 0 && copyFromBackup == true)
                        if (MessageBox.Show("File system configuration can be copied from the active primary file system server so you do not have to run Storage Utility. Would you like to launch Storage Utility anyway ?",
                            "K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                            ok = false;
			}

            if (ok == true)
            {
                if (Wizard.IsNavigableWizard)
                    sanDesc.ConfigureStorage(device.Hostname, fsserverPriority, false);
                else
                    sanDesc.ConfigureStorage(device.Hostname, fsserverPriority, true);

                storageMgrLaunched = true;
            }
		}

        /// <summary>
        /// The Check button clears the report and runs the full check, or only the reference movie
        /// check on AVSTORE. It adds a summary line when everything passed and always shows the
        /// report.
        /// </summary>
        private void button1_Click(object sender, System.EventArgs e)
        {
            report.ClearAll();
            if (sanDesc.SANType != SANTypeEnum.AVSTORE.ToString())
                CheckFSClientConfiguration();
            else
                CheckReferenceMovieType();

            if (report.AllSuccess)
            {
                report.AddLine(true, "File system checks successful.");
            }
            report.ShowDialog();
        }

		/// <summary>
		/// Outside the navigable wizard, validates the second field when focus leaves it and, if
		/// valid, updates the device list. If the field's value, by now replaced with its resolved
		/// form, is already in the last list read, it returns without showing the report.
		/// </summary>
		private void fsServer2_Leave(object sender, System.EventArgs e)
		{
            if (Wizard.IsNavigableWizard)
            {
                return;
            }
			report.ClearAll();
            ValidateFSServer2();

            if (report.AllSuccess)
            {
                if (fsSvrsFromDevice.Contains(fsServer2.Text))
                {
                    return;
                }
                ModifyFSServer2Configuration();
            }

            report.ShowDialog();

		}

		/// <summary>
		/// Does the same for the first field, except that a value equal to primaryServerName
		/// (case-insensitive) returns without showing the report.
		/// </summary>
		private void fsServer1_Leave(object sender, System.EventArgs e)
		{
            if (Wizard.IsNavigableWizard)
            {
                return;
            }
			report.ClearAll();
            ValidateFSServer1();
            
            if(report.AllSuccess)
            {
                if (primaryServerName.ToLower().CompareTo(fsServer1.Text.ToLower()) == 0)
                {
                    return;
                }
                ModifyFSServer1Configuration();
            }

			report.ShowDialog();
		}

        /// <summary>
        /// Checks the first field and copies both fields into primaryServerName and
        /// backupServerName. A failure is added when the name does not resolve, or when the field
        /// matches neither its own resolved value nor the second field's. If the report holds any
        /// failure, including earlier ones in the same run, the field is replaced by its resolved
        /// value. Always returns true.
        /// </summary>
        private bool ValidateFSServer1()
        {
            if (backupServerName.ToLower() == device.Hostname.ToLower() && fsServer1.Text == string.Empty)
            {
                if (Wizard.IsNavigableWizard == false && sanDesc.Redundant)
                {
                    report.AddLine(false, "You have to enter the name of your primary file system server.");
                }
            }

            // From here both names follow the fields, and the Modify methods resolve them again
            // later.
            primaryServerName = fsServer1.Text;
            backupServerName = fsServer2.Text;

            string ipAddress = GetHostIP(primaryServerName);
            string bkupServerIp = GetHostIP(backupServerName);
            if (ipAddress == string.Empty)
            {
                report.AddLine(false, "Could not resolve the IP of the primary server name.");
            }
            // A field holding exactly what GetHostIP returns for it passes, and an unresolved name
            // gets only the message above.
            if (ipAddress.ToLower() != fsServer1.Text.ToLower()
                && bkupServerIp.ToLower() != fsServer1.Text.ToLower()
                && ipAddress != string.Empty)
            {
                report.AddLine(false, "The file system server for this SAN is " 
                    + ipAddress + " (" + primaryServerName + ")." +
                    " If you are attempting to change the file system server that this client will communicate with, rename the file system server first and then modify this value to reflect the new name");
            }

            if (report.AllSuccess == false)
            {
                fsServer1.Text = ipAddress;
            }

            return true;
        }

        /// <summary>
        /// Mirrors ValidateFSServer1 for the second field. It returns false early when this device
        /// is primary and the field is empty in a redundant SAN outside the navigable wizard. It
        /// also fails when both fields resolve to the same value, two empty results included.
        /// </summary>
        private bool ValidateFSServer2()
        {
            if (primaryServerName.ToLower() == device.Hostname.ToLower() && fsServer2.Text == string.Empty)
            {
                if (Wizard.IsNavigableWizard == false && sanDesc.Redundant)
                {
                    report.AddLine(false, "You have to enter the name of your backup file system server.");
                    return false;
                }
            }

            primaryServerName = fsServer1.Text;
            backupServerName = fsServer2.Text;

            string ipAddress = GetHostIP(primaryServerName);
            string bkpServerIp = GetHostIP(backupServerName);
            if (bkpServerIp == string.Empty)
            {
                report.AddLine(false, "Could not resolve the IP of the backup server name.");
            }
            if (ipAddress.ToLower() != fsServer2.Text.ToLower() && bkpServerIp.ToLower() != fsServer2.Text.ToLower()
                && bkpServerIp != string.Empty && !Wizard.IsNavigableWizard)
            {
                report.AddLine(false, "The file system server for this SAN is " +
                    backupServerName + " (" + backupServerName + ")." +
                    " If you are attempting to change the file system server that this client " +
                    "will communicate with, rename the file system server first and " +
                    "then modify this value to reflect the new name.");
            }
            if (ipAddress.ToLower() == bkpServerIp.ToLower())
            {
                report.AddLine(false, "The backup IP address cannot be the same as the primary IP address.");
            }

            // The field always ends up holding the resolved value, even when every check passed.
            fsServer2.Text = bkpServerIp;

            return true;
        }
        /// <summary>
        /// Reads Server1 or Server2 from this device's client XML node, returning an empty string
        /// when sanDesc is null or the node is missing.
        /// </summary>
        private string GetFSClientConfig(bool server1)
        {
            string retVal = "";
            if (sanDesc != null)
            {
                string xpath = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/" +
                    "FileSystemClientConfiguration", device.Hostname);
                XmlElement devConfig = sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath) as XmlElement;
                if (devConfig != null)
                {
                    if (server1)
                    {
                        retVal = devConfig.Attributes.GetNamedItem("Server1").Value;
                    }
                    else
                    {
                        retVal = devConfig.Attributes.GetNamedItem("Server2").Value;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Acts only when this device has a NAS role. The navigable wizard just notes that V: is
        /// not yet available; otherwise V: is shared when it can be reached. A failed share is
        /// added with the success flag set, while an unreachable drive or an exception adds a
        /// failure and returns false.
        /// </summary>
        private bool ValidateNASShare()
        {
            bool ret = true;
            string path = string.Format("/SAN/Device[@Hostname='{0}']/Roles/Role[@RoleType='{1}']", device.Hostname, RoleTypeEnum.NAS.ToString());
            XmlNode roleNode = sanDesc.SANConfigXmlDoc.SelectSingleNode(path);
            if (roleNode != null)
            {
                try
                {
                    if (Wizard.IsNavigableWizard)
                        report.AddLine(true, "The V: will not be available until this device is rebooted, so the NAS share will not be created. Run the check routine on this page after the server is rebooted at the end of this wizard to create the NAS share");
                    else
                        if (device.FSClientConfiguration.IsFileSystemDriveAccessible())
                        {
                            if (device.FSClientConfiguration.ShareFileSystemDrive() == false)
                            {
                                report.AddLine(true, "Could not share the V:. Use Windows Explorer to share the V: so that it can be used as a NAS share. The volume should be shared as V");
                                ret = true;
                            }
                            else
                            {
                                report.AddLine(true, "V: has been shared as \"V\" so that it can be used as a NAS share");
                            }
                        }
                        else
                        {
                            report.AddLine(false, "V: is not accessible, so it could not be shared for use as a NAS share. Make sure that the file system is functional and try clicking the check button again");
                            ret = false;
                        }
                }
                catch (Exception )
                {
                    report.AddLine(false, "Unable to connect to '" + device.Hostname + "'. Please check network connectivity to this device.");
                    ret = false;
                }
            }
            return ret;
        }
        /// <summary>
        /// Resolves both fields with Dns.GetHostAddresses, keeping the typed text when no address
        /// comes back and skipping a blank second field. A CIFS SAN only adds the first address to
        /// the list and reports success whatever that call returns. Other SANs write the
        /// fsnameservers file with both addresses.
        /// </summary>
        private bool WriteFSServerFile()
        {
            try
            {
                string ipAddress = fsServer1.Text;
                string bkpServerip = fsServer2.Text;
                IPAddress[] ipAddrs;
                try
                {
                    ipAddrs = Dns.GetHostAddresses(fsServer1.Text);
                    if (ipAddrs.Length > 0)
                    {
                        // Only the first returned address is used, so with several addresses the
                        // order from Dns decides which one.
                        ipAddress = ipAddrs[0].ToString();
                    }
                    if (fsServer2.Text.Trim() != string.Empty)
                    {
                        ipAddrs = Dns.GetHostAddresses(fsServer2.Text);
                        if (ipAddrs.Length > 0)
                        {
                            bkpServerip = ipAddrs[0].ToString();
                        }
                    }
                }
                catch (Exception e)
                {
                    report.AddLine(false, "Could not resolve the IP of one or both of FSM host names. Please check the hosts file or DNS settings.");
                    log.Write("WriteFSServerFile() " + e.Message);
                    return false;
                }

                if (sanDesc.SANType == SANTypeEnum.CIFS.ToString())
                {
                    device.FSClientConfiguration.AddFSServerName(ipAddress);
                    string sMsg1 = string.Format("Created fsnameservers file with the server {0} ({1})", fsServer1.Text, ipAddress);
                    report.AddLine(true, sMsg1);
                    return true;
                }

                if (device.FSClientConfiguration.WriteFSNameserversFile(ipAddress, bkpServerip))
                {
                    string sMsg = string.Format("Created fsnameservers file with the server(s) {0} ({1}), {2} ({3})", fsServer1.Text, ipAddress, fsServer2.Text, bkpServerip);
                    report.AddLine(true, sMsg);
                    return true;
                }
                else
                {
                    report.AddLine(false, "Could not write to the fsnameservers file. Make sure that SNFS is installed correctly. Also check for network connectivity to the server.");
                    return false;
                }
            }
            catch (Exception e)
            {
                report.AddLine(false, "Could not write to the fsnameservers file. Check for network connectivity to the server");
                log.Write("WriteFSServerFile() " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Does nothing for non-redundant SANs. Otherwise it gets a .NET Remoting proxy for
        /// IFailoverMonitor from a URI built from the device host name and MainForm.sanConfigPort,
        /// and passes it the peer name. A false reply or any exception shows an error and returns
        /// false.
        /// </summary>
        private bool SaveRedundantName(string redundantSvrName)
        {
            if (sanDesc.Redundant == false)
                return true;

            bool ret = false;
            Type objectType = typeof(IFailoverMonitor);
            string transferUri = string.Format("http://{0}:{1}/FailoverMonitor", device.Hostname, MainForm.sanConfigPort);
            try
            {
                IFailoverMonitor monitor = Activator.GetObject(objectType, transferUri) as IFailoverMonitor;
                ret = monitor.SetRedundantName(redundantSvrName);

                if (ret == false)
                {
                    MessageBox.Show("An error occurred while attempting to save the name of the other file system server. Please see the event log on " + device.Hostname + " for more information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            catch (Exception e)
            {
                log.Write("error while saving name of redundant K2 server: " + e.Message);
                MessageBox.Show("An error occurred while attempting to save the name of the other file system server. Please see the event log for more information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Runs on CIFS SANs only. For every server-type device whose host name does not start with
        /// the bracketed prefix, it asks that device and this one to each add the other to their
        /// name server list. Each direction has its own try, so one failure does not stop the
        /// other, and the user is told what to add by hand.
        /// </summary>
        private void UpdateFsNameServerFiles()
        {
            try
            {
                if (sanDesc.SANType != SANTypeEnum.CIFS.ToString())
                {
                    return;
                }
                else
                {
                    XmlNodeList deviceList = null;
                    string selectedDeviceXPath = string.Format(@"/SAN/Device");
                    deviceList = sanDesc.SANConfigXmlDoc.SelectNodes(selectedDeviceXPath);
                    //Add this server to all other servers
                    foreach (XmlNode deviceNode in deviceList)
                    {
                        if (deviceNode.Attributes.GetNamedItem("DeviceType").Value.Equals(DeviceTypeEnum.K2Server.ToString()))
                        {
                            string otherSvrName = deviceNode.Attributes.GetNamedItem("Hostname").Value;
                            if (otherSvrName.StartsWith("[K2 Server") == false)
                            {
                                try
                                {
                                    device.FSClientConfiguration.AddFSServernameAtServer(otherSvrName, device.Hostname);
                                }
                                catch (Exception)
                                {
                                    MessageBox.Show(this, "Failed to update the existing server \"" + otherSvrName + "\". Please add the string \"" + device.Hostname + "\" to the end of D:\\snfs\\config\\fsnameserver file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                }
                                try
                                {
                                    device.FSClientConfiguration.AddFSServernameAtServer(device.Hostname, otherSvrName);
                                }
                                catch (Exception)
                                {
                                    MessageBox.Show(this, "Failed to update the server \"" + device.Hostname + "\". Please add the string \"" + otherSvrName + "\" to the end of D:\\snfs\\config\\fsnameserver file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                //dont care if this write fails
                log.Write("Failed to update the fsnameserver file on all the other servers. " + e.Message);
            }
        }

        /// <summary>
        /// refRadioButton1 maps to 0 and any other choice to 1; when the device already holds that
        /// value nothing is written, and any exception returns false.
        /// </summary>
        private bool SetReferenceMovieType()
        {
            try
            {
                int currType = -1;
                device.FSServerConfiguration.GetReferenceMovieType(out currType);
                int toSet;
                if (refRadioButton1.Checked)
                    toSet = 0;
                else
                    toSet = 1;
                if (currType == toSet)
                    return true;
                return (device.FSServerConfiguration.SetReferenceMovieType(toSet));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A type of 0 selects refRadioButton1 and any other value selects refRadioButton2; if the
        /// call throws, the radio buttons keep their current state.
        /// </summary>
        private void GetReferenceMovieType()
        {
            try
            {
                int currType;
                device.FSServerConfiguration.GetReferenceMovieType(out currType);
                switch (currType)
                {
                    case 0:
                        refRadioButton1.Select();
                        break;
                    default:
                        refRadioButton2.Select();
                        break;
                }
            }
            catch
            {
            }
        }

 
    }
}
