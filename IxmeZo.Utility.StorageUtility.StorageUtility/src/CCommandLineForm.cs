/*
 * Drives a firmware update of one or two controllers as a step wizard. The current step in
 * m_progressStatus and each step's status light together decide what Next, Retry and Reconnect do.
 * Step methods run on the UI thread and block in the shared progress dialog until a handler, also
 * on the UI thread, hides it. A read thread loops over the current connection, copies host text
 * into the console and, in the upload-mode and load steps, matches it in ProcessNewText to end the
 * step or to answer the host's YES and ENTER prompts. m_progressStatus, both text buffers and
 * m_loadFirmwareStarted are shared by the UI thread and the read thread.
 */
namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	using System;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Threading;

    using System.Security.Permissions;

    using System.IO;

	/// <summary>
	/// Wizard form that runs the update one step at a time: connect to controller 1, enter upload
	/// mode, choose the firmware files, upload them by FTP, load the firmware, wait for the reboot,
	/// then the same steps for controller 2, then finish. Each step starts a worker thread and
	/// shows a modal progress dialog. The result comes back as an event, is marshalled to the UI
	/// thread, sets the step's status light and enables Next.
	/// </summary>
	public class CCommandLineForm : System.Windows.Forms.Form
	{
        #region Constants
        /// <summary>
        /// Indices into statusImageList: 0 is ledGray, 1 ledGreen, 2 ledRed, 3 ledYellow.
        /// Reordering the image list changes what these values mean.
        /// </summary>
        private const Int32 GRAY = 0;
        private const Int32 GREEN = 1;
        private const Int32 RED = 2;
        private const Int32 YELLOW = 3;
        private const Int32 REBOOT_TIMEOUT = 60;
        /// <summary>
        /// Milliseconds. A worker thread gets 10 s to end after its progress dialog closes before
        /// it is aborted.
        /// </summary>
        private const Int32 JOIN_TIMEOUT = 10000;
        /// <summary>
        /// Milliseconds; 2 s per thread when the finalizer stops them.
        /// </summary>
        private const Int32 JOIN_TIMEOUT_SHORT = 2000;
        #endregion constants

        #region Member_Variables
		private System.Windows.Forms.Label headerLabel;
		/// <summary>
		/// Read-only console. Host text, worker messages and exception text are appended through
		/// UpdateOutput, and outBox_TextChanged trims the front once it grows too long.
		/// </summary>
		private System.Windows.Forms.TextBox outBox;
		/// <summary>
		/// Text typed here goes to m_currentConnection through enterButton_Click. The box is
		/// enabled only while manualCheckBox is checked.
		/// </summary>
		private System.Windows.Forms.TextBox inBox;
		private System.Windows.Forms.Button enterButton;
		/// <summary>
		/// Gates manual input. Its state is applied to inBox and enterButton by the constructor and
		/// by manualCheckBox_CheckedChanged.
		/// </summary>
		private System.Windows.Forms.CheckBox manualCheckBox;

        /// <summary>
        /// Credentials and address are passed to every ThreadConnectionToMSeries this form creates,
        /// including the ping-only object in WaitForController1.
        /// </summary>
        protected string m_username;
        protected string m_password;
        /// <summary>
        /// Controller 1 address, shown in the connect messages and used to create m_connection1.
        /// </summary>
        protected string m_addressCtrl1;
        /// <summary>
        /// A null or empty value means a single controller: m_redundant is false, and
        /// ConnectToController2 goes straight to TaskComplete.
        /// </summary>
        protected string m_addressCtrl2;
        /// <summary>
        /// Folder last picked in ChooseFirmwareFiles; it is only searched, never used as an upload
        /// path itself.
        /// </summary>
        protected string m_firmwarePath;
        /// <summary>
        /// Full paths of the single .bin and .inf file found in the chosen folder. They are empty
        /// until a pick succeeds and are handed to SetUploadFilePaths before each FTP upload.
        /// </summary>
        protected string m_binFilePath;
        protected string m_infFilePath;

        /// <summary>
        /// Accumulate host text for the upload-mode and load-firmware steps. Each buffer is cleared
        /// when its step starts.
        /// </summary>
        protected string m_uploadModeBuffer;
        protected string m_loadFirmwareBuffer;
        /// <summary>
        /// Current wizard step. Step methods set it on the UI thread; ReadTextLoop and
        /// ProcessNewText read it on the read thread to decide what incoming text means.
        /// </summary>
        protected ProgressStatus m_progressStatus;
        /// <summary>
        /// Runs ReadTextLoop against m_currentConnection. A new one is started after every connect
        /// attempt, and Dispose aborts it.
        /// </summary>
        protected Thread m_readThread;
        /// <summary>
        /// Holds whichever send of a load step is running: first LoadFirmware, then SendYes, then
        /// SendEnter. Each replacement first joins the previous thread.
        /// </summary>
        protected Thread m_loadFirmwareThread;
        /// <summary>
        /// The remaining thread fields are kept so Dispose, the finalizer and the disconnect
        /// methods can join or abort them; a null value means the step was never started.
        /// </summary>
        protected Thread m_connectThread1;
        protected Thread m_connectThread2;
        protected Thread m_uploadMode1Thread;
        protected Thread m_uploadMode2Thread;
        protected Thread m_uploadFtp1Thread;
        protected Thread m_uploadFtp2Thread;
        protected Thread m_waitThread;

        /// <summary>
        /// True when a second address was given. It makes WaitForController1 wait for both
        /// controllers to answer a ping.
        /// </summary>
        protected bool m_redundant;
        /// <summary>
        /// Set once the rolling-update prompt has been answered. It decides whether a dropped
        /// connection during a load step is completion or error.
        /// </summary>
        protected bool m_loadFirmwareStarted;

        /// <summary>
        /// One dialog shared by every step. It is created in ConnectToController1 and then reused
        /// with SetText, ShowDialog and Hide, so ConnectToController1 must run before any other
        /// step.
        /// </summary>
        protected CProgressBarForm m_progressBar;
        protected ThreadConnectionToMSeries m_connection1;
        /// <summary>
        /// May first be created by WaitForController1 only for pinging. ConnectToController2
        /// replaces it with a new object before opening the session.
        /// </summary>
        protected ThreadConnectionToMSeries m_connection2;
        /// <summary>
        /// The connection ReadTextLoop reads from and enterButton writes to. It points to
        /// controller 2 from ConnectToController2 on.
        /// </summary>
        protected ThreadConnectionToMSeries m_currentConnection;

		/// <summary>
		/// Enabled by a step's completion handler when its light turns GREEN, and disabled while a
		/// step runs or after it fails.
		/// </summary>
		private System.Windows.Forms.Button nextButton;
        /// <summary>
        /// Reruns the step named by m_progressStatus; see retryButton_Click.
        /// </summary>
        private System.Windows.Forms.Button retryButton;

        /// <summary>
        /// Each ...Status label shows one LED from statusImageList. Its ImageIndex is the step
        /// result that nextButton_Click checks.
        /// </summary>
        private System.Windows.Forms.Label connectTelnet1Status;
		private System.Windows.Forms.Label connectTelnet1Label;
		private System.Windows.Forms.Label uploadMode1Label;
		private System.Windows.Forms.Label selectFirmwareLabel;
		
		private System.Windows.Forms.Label uploadFtp1Label;
		private System.Windows.Forms.ImageList statusImageList;
		private System.Windows.Forms.Label uploadMode1Status;
		private System.Windows.Forms.Label selectFirmwareStatus;
		private System.Windows.Forms.Label uploadFtp1Status;
		private System.Windows.Forms.Label loadFirmware1Status;
		private System.Windows.Forms.Label loadFirmware1Label;
		/// <summary>
		/// Closes and reopens the telnet session of the controller the current step belongs to; see
		/// reconnectButton_Click.
		/// </summary>
		private System.Windows.Forms.Button reconnectButton;
		private System.Windows.Forms.Label loadFirmware2Label;
		private System.Windows.Forms.Label loadFirmware2Status;
		private System.Windows.Forms.Label uploadFtp2Status;
		private System.Windows.Forms.Label finishStatus;
		private System.Windows.Forms.Label uploadMode2Status;
		private System.Windows.Forms.Label uploadFtp2Label;
		private System.Windows.Forms.Label finishLabel;
		private System.Windows.Forms.Label uploadMode2Label;
		private System.Windows.Forms.Label connectTelnet2Label;
		private System.Windows.Forms.Label connectTelnet2Status;
		private System.Windows.Forms.Label rebootStatus;
        private System.Windows.Forms.Label rebootLabel;
        /// <summary>
        /// Owns statusImageList, which Dispose releases through components.Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			// The reader and its telnet session end with the form.
			if (disposing && m_readThread != null)
			{
				m_readThread.Abort();
				// Disconnect follows the abort on the same session the loop reads from. The Join
				// result is ignored, so Dispose goes on after JOIN_TIMEOUT whether or not the
				// thread ended.
				m_currentConnection.Disconnect();
				m_readThread.Join(JOIN_TIMEOUT);
			}
			base.Dispose(disposing);
		}
        #endregion member_variables

        #region Windows_Generated

        /// <summary>
        /// Builds the layout. The key order in statusImageList must stay gray, green, red, yellow
        /// to match the GRAY to YELLOW constants, and every status label starts at index 0, gray.
        /// </summary>
        private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CCommandLineForm));
            this.headerLabel = new System.Windows.Forms.Label();
            this.outBox = new System.Windows.Forms.TextBox();
            this.inBox = new System.Windows.Forms.TextBox();
            this.enterButton = new System.Windows.Forms.Button();
            this.manualCheckBox = new System.Windows.Forms.CheckBox();
            this.retryButton = new System.Windows.Forms.Button();
            this.nextButton = new System.Windows.Forms.Button();
            this.connectTelnet1Status = new System.Windows.Forms.Label();
            this.statusImageList = new System.Windows.Forms.ImageList(this.components);
            this.connectTelnet1Label = new System.Windows.Forms.Label();
            this.uploadMode1Label = new System.Windows.Forms.Label();
            this.selectFirmwareLabel = new System.Windows.Forms.Label();
            this.uploadFtp1Label = new System.Windows.Forms.Label();
            this.uploadMode1Status = new System.Windows.Forms.Label();
            this.selectFirmwareStatus = new System.Windows.Forms.Label();
            this.uploadFtp1Status = new System.Windows.Forms.Label();
            this.loadFirmware1Status = new System.Windows.Forms.Label();
            this.loadFirmware1Label = new System.Windows.Forms.Label();
            this.reconnectButton = new System.Windows.Forms.Button();
            this.loadFirmware2Label = new System.Windows.Forms.Label();
            this.loadFirmware2Status = new System.Windows.Forms.Label();
            this.uploadFtp2Status = new System.Windows.Forms.Label();
            this.finishStatus = new System.Windows.Forms.Label();
            this.uploadMode2Status = new System.Windows.Forms.Label();
            this.uploadFtp2Label = new System.Windows.Forms.Label();
            this.finishLabel = new System.Windows.Forms.Label();
            this.uploadMode2Label = new System.Windows.Forms.Label();
            this.connectTelnet2Label = new System.Windows.Forms.Label();
            this.connectTelnet2Status = new System.Windows.Forms.Label();
            this.rebootStatus = new System.Windows.Forms.Label();
            this.rebootLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // headerLabel
            // 
            this.headerLabel.AutoSize = true;
            this.headerLabel.Location = new System.Drawing.Point(238, 11);
            this.headerLabel.Name = "headerLabel";
            this.headerLabel.Size = new System.Drawing.Size(88, 13);
            this.headerLabel.TabIndex = 20;
            this.headerLabel.Text = "Not Connected...";
            // 
            // outBox
            // 
            this.outBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.outBox.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.outBox.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.outBox.Location = new System.Drawing.Point(234, 40);
            this.outBox.MaxLength = 131071;
            this.outBox.Multiline = true;
            this.outBox.Name = "outBox";
            this.outBox.ReadOnly = true;
            this.outBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.outBox.Size = new System.Drawing.Size(748, 129);
            this.outBox.TabIndex = 21;
            this.outBox.TextChanged += new System.EventHandler(this.outBox_TextChanged);
            // 
            // inBox
            // 
            this.inBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.inBox.Location = new System.Drawing.Point(234, 176);
            this.inBox.Name = "inBox";
            this.inBox.Size = new System.Drawing.Size(663, 20);
            this.inBox.TabIndex = 0;
            this.inBox.TextChanged += new System.EventHandler(this.inBox_TextChanged);
            // 
            // enterButton
            // 
            this.enterButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.enterButton.Location = new System.Drawing.Point(903, 174);
            this.enterButton.Name = "enterButton";
            this.enterButton.Size = new System.Drawing.Size(75, 23);
            this.enterButton.TabIndex = 1;
            this.enterButton.Text = "Enter";
            this.enterButton.UseVisualStyleBackColor = true;
            this.enterButton.Click += new System.EventHandler(this.enterButton_Click);
            // 
            // manualCheckBox
            // 
            this.manualCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.manualCheckBox.AutoSize = true;
            this.manualCheckBox.Location = new System.Drawing.Point(234, 208);
            this.manualCheckBox.Name = "manualCheckBox";
            this.manualCheckBox.Size = new System.Drawing.Size(151, 17);
            this.manualCheckBox.TabIndex = 2;
            this.manualCheckBox.Text = "Enter Commands Manually";
            this.manualCheckBox.UseVisualStyleBackColor = true;
            this.manualCheckBox.CheckedChanged += new System.EventHandler(this.manualCheckBox_CheckedChanged);
            // 
            // retryButton
            // 
            this.retryButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.retryButton.Location = new System.Drawing.Point(566, 246);
            this.retryButton.Name = "retryButton";
            this.retryButton.Size = new System.Drawing.Size(110, 23);
            this.retryButton.TabIndex = 4;
            this.retryButton.Text = "Retry";
            this.retryButton.UseVisualStyleBackColor = true;
            this.retryButton.Click += new System.EventHandler(this.retryButton_Click);
            // 
            // nextButton
            // 
            this.nextButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.nextButton.Location = new System.Drawing.Point(234, 244);
            this.nextButton.Name = "nextButton";
            this.nextButton.Size = new System.Drawing.Size(104, 23);
            this.nextButton.TabIndex = 3;
            this.nextButton.Text = "Next";
            this.nextButton.UseVisualStyleBackColor = true;
            this.nextButton.Click += new System.EventHandler(this.nextButton_Click);
            // 
            // connectTelnet1Status
            // 
            this.connectTelnet1Status.ImageIndex = 0;
            this.connectTelnet1Status.ImageList = this.statusImageList;
            this.connectTelnet1Status.Location = new System.Drawing.Point(31, 12);
            this.connectTelnet1Status.Name = "connectTelnet1Status";
            this.connectTelnet1Status.Size = new System.Drawing.Size(12, 12);
            this.connectTelnet1Status.TabIndex = 22;
            // 
            // statusImageList
            // 
            this.statusImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("statusImageList.ImageStream")));
            this.statusImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.statusImageList.Images.SetKeyName(0, "ledGray.png");
            this.statusImageList.Images.SetKeyName(1, "ledGreen.png");
            this.statusImageList.Images.SetKeyName(2, "ledRed.png");
            this.statusImageList.Images.SetKeyName(3, "ledYellow.png");
            // 
            // connectTelnet1Label
            // 
            this.connectTelnet1Label.AutoSize = true;
            this.connectTelnet1Label.Location = new System.Drawing.Point(49, 11);
            this.connectTelnet1Label.Name = "connectTelnet1Label";
            this.connectTelnet1Label.Size = new System.Drawing.Size(115, 13);
            this.connectTelnet1Label.TabIndex = 25;
            this.connectTelnet1Label.Text = "Connect to Controller 1";
            // 
            // uploadMode1Label
            // 
            this.uploadMode1Label.AutoSize = true;
            this.uploadMode1Label.Location = new System.Drawing.Point(49, 33);
            this.uploadMode1Label.Name = "uploadMode1Label";
            this.uploadMode1Label.Size = new System.Drawing.Size(158, 13);
            this.uploadMode1Label.TabIndex = 26;
            this.uploadMode1Label.Text = "Controller 1: Enter Upload Mode";
            // 
            // selectFirmwareLabel
            // 
            this.selectFirmwareLabel.AutoSize = true;
            this.selectFirmwareLabel.Location = new System.Drawing.Point(49, 53);
            this.selectFirmwareLabel.Name = "selectFirmwareLabel";
            this.selectFirmwareLabel.Size = new System.Drawing.Size(106, 13);
            this.selectFirmwareLabel.TabIndex = 27;
            this.selectFirmwareLabel.Text = "Select Firmware Files";
            // 
            // uploadFtp1Label
            // 
            this.uploadFtp1Label.AutoSize = true;
            this.uploadFtp1Label.Location = new System.Drawing.Point(49, 75);
            this.uploadFtp1Label.Name = "uploadFtp1Label";
            this.uploadFtp1Label.Size = new System.Drawing.Size(163, 13);
            this.uploadFtp1Label.TabIndex = 29;
            this.uploadFtp1Label.Text = "Controller 1: Upload firmware files";
            // 
            // uploadMode1Status
            // 
            this.uploadMode1Status.ImageIndex = 0;
            this.uploadMode1Status.ImageList = this.statusImageList;
            this.uploadMode1Status.Location = new System.Drawing.Point(31, 33);
            this.uploadMode1Status.Name = "uploadMode1Status";
            this.uploadMode1Status.Size = new System.Drawing.Size(12, 12);
            this.uploadMode1Status.TabIndex = 30;
            // 
            // selectFirmwareStatus
            // 
            this.selectFirmwareStatus.ImageIndex = 0;
            this.selectFirmwareStatus.ImageList = this.statusImageList;
            this.selectFirmwareStatus.Location = new System.Drawing.Point(31, 54);
            this.selectFirmwareStatus.Name = "selectFirmwareStatus";
            this.selectFirmwareStatus.Size = new System.Drawing.Size(12, 12);
            this.selectFirmwareStatus.TabIndex = 31;
            // 
            // uploadFtp1Status
            // 
            this.uploadFtp1Status.ImageIndex = 0;
            this.uploadFtp1Status.ImageList = this.statusImageList;
            this.uploadFtp1Status.Location = new System.Drawing.Point(31, 76);
            this.uploadFtp1Status.Name = "uploadFtp1Status";
            this.uploadFtp1Status.Size = new System.Drawing.Size(12, 12);
            this.uploadFtp1Status.TabIndex = 32;
            // 
            // loadFirmware1Status
            // 
            this.loadFirmware1Status.ImageIndex = 0;
            this.loadFirmware1Status.ImageList = this.statusImageList;
            this.loadFirmware1Status.Location = new System.Drawing.Point(31, 99);
            this.loadFirmware1Status.Name = "loadFirmware1Status";
            this.loadFirmware1Status.Size = new System.Drawing.Size(12, 12);
            this.loadFirmware1Status.TabIndex = 33;
            // 
            // loadFirmware1Label
            // 
            this.loadFirmware1Label.AutoSize = true;
            this.loadFirmware1Label.Location = new System.Drawing.Point(49, 99);
            this.loadFirmware1Label.Name = "loadFirmware1Label";
            this.loadFirmware1Label.Size = new System.Drawing.Size(127, 13);
            this.loadFirmware1Label.TabIndex = 34;
            this.loadFirmware1Label.Text = "Controller 1: Load Firware";
            // 
            // reconnectButton
            // 
            this.reconnectButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.reconnectButton.Location = new System.Drawing.Point(682, 246);
            this.reconnectButton.Name = "reconnectButton";
            this.reconnectButton.Size = new System.Drawing.Size(110, 23);
            this.reconnectButton.TabIndex = 35;
            this.reconnectButton.Text = "Reconnect";
            this.reconnectButton.UseVisualStyleBackColor = true;
            this.reconnectButton.Click += new System.EventHandler(this.reconnectButton_Click);
            // 
            // loadFirmware2Label
            // 
            this.loadFirmware2Label.AutoSize = true;
            this.loadFirmware2Label.Location = new System.Drawing.Point(49, 233);
            this.loadFirmware2Label.Name = "loadFirmware2Label";
            this.loadFirmware2Label.Size = new System.Drawing.Size(127, 13);
            this.loadFirmware2Label.TabIndex = 45;
            this.loadFirmware2Label.Text = "Controller 2: Load Firware";
            // 
            // loadFirmware2Status
            // 
            this.loadFirmware2Status.ImageIndex = 0;
            this.loadFirmware2Status.ImageList = this.statusImageList;
            this.loadFirmware2Status.Location = new System.Drawing.Point(31, 233);
            this.loadFirmware2Status.Name = "loadFirmware2Status";
            this.loadFirmware2Status.Size = new System.Drawing.Size(12, 12);
            this.loadFirmware2Status.TabIndex = 44;
            // 
            // uploadFtp2Status
            // 
            this.uploadFtp2Status.ImageIndex = 0;
            this.uploadFtp2Status.ImageList = this.statusImageList;
            this.uploadFtp2Status.Location = new System.Drawing.Point(31, 210);
            this.uploadFtp2Status.Name = "uploadFtp2Status";
            this.uploadFtp2Status.Size = new System.Drawing.Size(12, 12);
            this.uploadFtp2Status.TabIndex = 43;
            // 
            // finishStatus
            // 
            this.finishStatus.ImageIndex = 0;
            this.finishStatus.ImageList = this.statusImageList;
            this.finishStatus.Location = new System.Drawing.Point(31, 266);
            this.finishStatus.Name = "finishStatus";
            this.finishStatus.Size = new System.Drawing.Size(12, 12);
            this.finishStatus.TabIndex = 42;
            // 
            // uploadMode2Status
            // 
            this.uploadMode2Status.ImageIndex = 0;
            this.uploadMode2Status.ImageList = this.statusImageList;
            this.uploadMode2Status.Location = new System.Drawing.Point(31, 187);
            this.uploadMode2Status.Name = "uploadMode2Status";
            this.uploadMode2Status.Size = new System.Drawing.Size(12, 12);
            this.uploadMode2Status.TabIndex = 41;
            // 
            // uploadFtp2Label
            // 
            this.uploadFtp2Label.AutoSize = true;
            this.uploadFtp2Label.Location = new System.Drawing.Point(49, 209);
            this.uploadFtp2Label.Name = "uploadFtp2Label";
            this.uploadFtp2Label.Size = new System.Drawing.Size(163, 13);
            this.uploadFtp2Label.TabIndex = 40;
            this.uploadFtp2Label.Text = "Controller 2: Upload firmware files";
            // 
            // finishLabel
            // 
            this.finishLabel.AutoSize = true;
            this.finishLabel.Location = new System.Drawing.Point(49, 265);
            this.finishLabel.Name = "finishLabel";
            this.finishLabel.Size = new System.Drawing.Size(51, 13);
            this.finishLabel.TabIndex = 39;
            this.finishLabel.Text = "Complete";
            // 
            // uploadMode2Label
            // 
            this.uploadMode2Label.AutoSize = true;
            this.uploadMode2Label.Location = new System.Drawing.Point(49, 187);
            this.uploadMode2Label.Name = "uploadMode2Label";
            this.uploadMode2Label.Size = new System.Drawing.Size(158, 13);
            this.uploadMode2Label.TabIndex = 38;
            this.uploadMode2Label.Text = "Controller 2: Enter Upload Mode";
            // 
            // connectTelnet2Label
            // 
            this.connectTelnet2Label.AutoSize = true;
            this.connectTelnet2Label.Location = new System.Drawing.Point(49, 165);
            this.connectTelnet2Label.Name = "connectTelnet2Label";
            this.connectTelnet2Label.Size = new System.Drawing.Size(115, 13);
            this.connectTelnet2Label.TabIndex = 37;
            this.connectTelnet2Label.Text = "Connect to Controller 2";
            // 
            // connectTelnet2Status
            // 
            this.connectTelnet2Status.ImageIndex = 0;
            this.connectTelnet2Status.ImageList = this.statusImageList;
            this.connectTelnet2Status.Location = new System.Drawing.Point(31, 166);
            this.connectTelnet2Status.Name = "connectTelnet2Status";
            this.connectTelnet2Status.Size = new System.Drawing.Size(12, 12);
            this.connectTelnet2Status.TabIndex = 36;
            // 
            // rebootStatus
            // 
            this.rebootStatus.ImageIndex = 0;
            this.rebootStatus.ImageList = this.statusImageList;
            this.rebootStatus.Location = new System.Drawing.Point(31, 131);
            this.rebootStatus.Name = "rebootStatus";
            this.rebootStatus.Size = new System.Drawing.Size(12, 12);
            this.rebootStatus.TabIndex = 47;
            // 
            // rebootLabel
            // 
            this.rebootLabel.AutoSize = true;
            this.rebootLabel.Location = new System.Drawing.Point(49, 130);
            this.rebootLabel.Name = "rebootLabel";
            this.rebootLabel.Size = new System.Drawing.Size(119, 13);
            this.rebootLabel.TabIndex = 46;
            this.rebootLabel.Text = "Wait for Reboot to Start";
            // 
            // CCommandLineForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1011, 302);
            this.Controls.Add(this.rebootStatus);
            this.Controls.Add(this.rebootLabel);
            this.Controls.Add(this.loadFirmware2Label);
            this.Controls.Add(this.loadFirmware2Status);
            this.Controls.Add(this.uploadFtp2Status);
            this.Controls.Add(this.finishStatus);
            this.Controls.Add(this.uploadMode2Status);
            this.Controls.Add(this.uploadFtp2Label);
            this.Controls.Add(this.finishLabel);
            this.Controls.Add(this.uploadMode2Label);
            this.Controls.Add(this.connectTelnet2Label);
            this.Controls.Add(this.connectTelnet2Status);
            this.Controls.Add(this.reconnectButton);
            this.Controls.Add(this.loadFirmware1Label);
            this.Controls.Add(this.loadFirmware1Status);
            this.Controls.Add(this.uploadFtp1Status);
            this.Controls.Add(this.selectFirmwareStatus);
            this.Controls.Add(this.uploadMode1Status);
            this.Controls.Add(this.uploadFtp1Label);
            this.Controls.Add(this.selectFirmwareLabel);
            this.Controls.Add(this.uploadMode1Label);
            this.Controls.Add(this.connectTelnet1Label);
            this.Controls.Add(this.connectTelnet1Status);
            this.Controls.Add(this.nextButton);
            this.Controls.Add(this.retryButton);
            this.Controls.Add(this.manualCheckBox);
            this.Controls.Add(this.enterButton);
            this.Controls.Add(this.inBox);
            this.Controls.Add(this.outBox);
            this.Controls.Add(this.headerLabel);
            this.MinimumSize = new System.Drawing.Size(800, 340);
            this.Name = "CCommandLineForm";
            this.Text = "M-Series Load Firmware";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion Windows_Generated

        /// <summary>
        /// Only stores settings and sets the initial UI state. The first connection is made later,
        /// from OnShown.
        /// </summary>
        public CCommandLineForm(string username, string password, string addressCtrl1, string addressCtrl2)
		{
			// Must run first: the code below reads manualCheckBox and attaches a handler to inBox,
			// which exist only after this call.
			InitializeComponent();
            m_username = username;
            m_password = password;

            m_addressCtrl1 = addressCtrl1;
            m_addressCtrl2 = addressCtrl2;

            // Both buffers start empty so the += in ProcessNewText always appends to a string.
            m_uploadModeBuffer = string.Empty;
            m_loadFirmwareBuffer = string.Empty;

            m_binFilePath = string.Empty;
            m_infFilePath = string.Empty;

            // A null handle means "not started". Dispose, the finalizer and the disconnect methods
            // test for null before using these fields.
            m_progressBar = null;
            m_connection1 = null;
            m_connection2 = null;
            m_currentConnection = null;
            m_readThread = null;
            m_connectThread1 = null;
            m_connectThread2 = null;
            m_uploadFtp1Thread = null;
            m_uploadFtp2Thread = null;
            m_uploadMode1Thread = null;
            m_uploadMode2Thread = null;
            m_waitThread = null;
            m_loadFirmwareThread = null;

            m_loadFirmwareStarted = false;
            // For example, addressCtrl2 "" or null gives false, so WaitForController1 pings only
            // controller 1 and the wizard ends after the reboot wait.
            m_redundant = !string.IsNullOrEmpty(addressCtrl2);

            // The designer leaves manualCheckBox unchecked, so manual input starts disabled. This
            // is the same rule as manualCheckBox_CheckedChanged.
            if (manualCheckBox.Checked)
			{
				inBox.Enabled = true;
				enterButton.Enabled = true;
			}
			else
			{
				inBox.Enabled = false;
				enterButton.Enabled = false;
			}

			// Return in inBox acts as the Enter button. PerformClick does nothing while
			// enterButton is disabled.
			this.inBox.KeyDown += new KeyEventHandler(
				delegate(object sender, KeyEventArgs args) 
				{
					if (args.KeyCode == Keys.Return)
					{
						this.enterButton.PerformClick();
					}
				}
			);

            // In the begin state Next and Retry do nothing and ProcessNewText ignores text.
            // ConnectToController1 moves the state to connectTelnet1.
            m_progressStatus = ProgressStatus.begin;

		}

        /// <summary>
        /// CCommandLineForm deconstructor
        /// </summary>
        ~CCommandLineForm()
        {
            // closes connections
            if (m_connection1 != null)
            {
                // Runs on the finalizer thread. Both sessions are closed first, then each worker
                // that was ever started is aborted and given up to JOIN_TIMEOUT_SHORT, 2 s, to
                // end. A thread that has already ended returns from Join at once.
                m_connection1.Disconnect();
            }

            if (m_connection2 != null)
            {
                m_connection2.Disconnect();
            }

            // aborts running threads
            if (m_readThread != null)
            {
                m_readThread.Abort();
                m_readThread.Join(JOIN_TIMEOUT_SHORT);
            }

            if (m_connectThread1 != null)
            {
                m_connectThread1.Abort();
                m_connectThread1.Join(JOIN_TIMEOUT_SHORT);
            }

            if (m_connectThread2 != null)
            {
                m_connectThread2.Abort();
                m_connectThread2.Join(JOIN_TIMEOUT_SHORT);
            }

            if (m_uploadMode1Thread != null)
            {
                m_uploadMode1Thread.Abort();
                m_uploadMode1Thread.Join(JOIN_TIMEOUT_SHORT);
            }

            if (m_uploadMode2Thread != null)
            {
                m_uploadMode2Thread.Abort();
                m_uploadMode2Thread.Join(JOIN_TIMEOUT_SHORT);
            }

            if (m_uploadFtp1Thread != null)
            {
                m_uploadFtp1Thread.Abort();
                m_uploadFtp1Thread.Join(JOIN_TIMEOUT_SHORT);
            }

            if (m_uploadFtp2Thread != null)
            {
                m_uploadFtp2Thread.Abort();
                m_uploadFtp2Thread.Join(JOIN_TIMEOUT_SHORT);
            }

            if (m_waitThread != null)
            {
                m_waitThread.Abort();
                m_waitThread.Join(JOIN_TIMEOUT_SHORT);
            }

            if (m_loadFirmwareThread != null)
            {
                m_loadFirmwareThread.Abort();
                m_loadFirmwareThread.Join(JOIN_TIMEOUT_SHORT);
            }

        }

        /// <summary>
        /// waits briefly, then connects to controller 1
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            // ConnectToController1 shows a modal progress dialog, so OnShown does not return until
            // that dialog is hidden.
            Thread.Sleep(500);
            // Blocks the UI thread for 500 ms before the first connect attempt.
            ConnectToController1();
        }

        /// <summary>
        /// A new connection object is made on every call, so handlers added by an earlier attempt
        /// stay on the old object. Returns false only if starting the step threw. The step's
        /// outcome arrives later through Connection1Complete or Connection1Error.
        /// </summary>
        protected bool ConnectToController1()
        {
            headerLabel.Text = "Connecting to Telnet on Controller 1...";
            m_progressStatus = ProgressStatus.connectTelnet1;
            // YELLOW marks the step as running. Only Connection1Complete or Connection1Error
            // changes it again.
            connectTelnet1Status.ImageIndex = YELLOW;
            nextButton.Enabled = false;

            // no connection yet
            m_connection1 = new ThreadConnectionToMSeries(m_username, m_password, m_addressCtrl1);
            // Switched before the read loop starts, so both the loop and manual input use
            // controller 1 from here on.
            m_currentConnection = m_connection1;

            // A new dialog on every call. Later steps reuse this instance rather than making their
            // own.
            m_progressBar = new CProgressBarForm();
            m_progressBar.EnableCancel = true;
            m_progressBar.Refresh();
            m_progressBar.SetText("Connecting to host: " + m_addressCtrl1);
            
            // connect to host m_addressCtrl1
            try
            {
                // subscribe to the error handler and status update handler
                ConnectTelnet1Subscribe(m_connection1);
                
                // start the connection thread and launch the progress bar
                // progress bar will close when the thread is done.
                m_connectThread1 = new Thread(m_connection1.ConnectToHost);
                // The thread runs ConnectToHost, which reports through the handlers subscribed
                // just above.
                m_connectThread1.Start();
                // ShowDialog blocks here until a completion or error handler hides the progress
                // bar. Only then is the thread joined, and it is aborted after JOIN_TIMEOUT.
                m_progressBar.ShowDialog();

                // wait for thread to close and close it
                if (!m_connectThread1.Join(JOIN_TIMEOUT))
                {
                    // A connect thread still alive 10 s after the dialog closed is aborted.
                    m_connectThread1.Abort();
                }

                // start the read from host thread
                if (m_readThread != null && m_readThread.ThreadState == ThreadState.Running)
                {
                    m_readThread.Abort();
                }

                // A new read loop is started once the dialog closes, whichever handler closed it.
                m_readThread = new Thread(ReadTextLoop);
                m_readThread.Start();

            }
            catch (Exception e)
            {
                // The exception text goes to the console and false is returned; the step light
                // keeps whatever value it had, and Next stays disabled.
                UpdateOutput(Environment.NewLine + e.ToString() + Environment.NewLine);

                return false;
            }

            return true;
        }

        protected bool ConnectToController2()
        {
            // An empty or missing second address ends the wizard here through TaskComplete.
            if (string.IsNullOrEmpty(m_addressCtrl2))
            {
                // TaskComplete sets Done as well and asks whether to close the window.
                m_progressStatus = ProgressStatus.Done;
                TaskComplete();
                return true;
            }

            headerLabel.Text = "Connecting to Telnet on Controller 2...";
            m_progressStatus = ProgressStatus.connectTelnet2;
            connectTelnet2Status.ImageIndex = YELLOW;
            nextButton.Enabled = false;

            // no connection yet
            m_connection2 = new ThreadConnectionToMSeries(m_username, m_password, m_addressCtrl2);
            // From here on manual input and the read loop use controller 2, even before its
            // connect has finished.
            m_currentConnection = m_connection2;

            // Reuses the dialog made in ConnectToController1, so that method must have run before
            // this one.
            m_progressBar.SetText("Connecting to host: " + m_addressCtrl2);

            // connect to host m_addressCtrl2
            try
            {
                // Controller 1 is disconnected and its read loop stopped before connecting to
                // controller 2, so one session is open at a time.
                DisconnectController1();

                // stop read loop
                if (m_readThread != null && m_readThread.ThreadState == ThreadState.Running)
                {
                    m_readThread.Abort();
                    // If the old read loop does not end within 10 s, a message box says so and the
                    // connect goes on anyway.
                    if (!m_readThread.Join(JOIN_TIMEOUT))
                    {
                        MessageBox.Show("Read Thread did not close.");
                    }
                }

                // subscribe to the error handler and status update handler
                ConnectTelnet2Subscribe(m_connection2);

                // start the connection thread and launch the progress bar
                // progress bar will close when the thread is done.
                m_connectThread2 = new Thread(m_connection2.ConnectToHost);
                m_connectThread2.Start();
                m_progressBar.ShowDialog();

                // wait for thread to close and close it
                if (!m_connectThread2.Join(JOIN_TIMEOUT))
                {
                    m_connectThread2.Abort();
                }

                // start the read from host thread
                m_readThread = new Thread(ReadTextLoop);
                m_readThread.Start();
            }
            catch (Exception e)
            {
                UpdateOutput(Environment.NewLine + e.ToString() + Environment.NewLine);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Gives the connect thread 100 ms after Disconnect, then aborts it. Returns false only if
        /// the thread is still alive JOIN_TIMEOUT after the abort.
        /// </summary>
        protected bool DisconnectController1()
        {
            // disconnect from controller 1
            if (m_connection1 != null)
            {
                m_connection1.Disconnect();
            }

            // wait for the thread to finish
            if (m_connectThread1 != null && !m_connectThread1.Join(100))
            {
                m_connectThread1.Abort();
                return m_connectThread1.Join(JOIN_TIMEOUT);
            }
            
            // Also true when no connect thread was ever started or it ended within the 100 ms.
            return true;
        }

        /// <summary>
        /// Same hand-over as DisconnectController1 for controller 2. In the code here only
        /// reconnectButton_Click calls it.
        /// </summary>
        protected bool DisconnectController2()
        {
            // disconnect from controller2
            if (m_connection2 != null)
            {
                m_connection2.Disconnect();
            }

            // wait for the thread to finish
            if (m_connectThread2 != null && !m_connectThread2.Join(100))
            {
                m_connectThread2.Abort();
                return m_connectThread2.Join(JOIN_TIMEOUT);
            }

            return true;
        }

        /// <summary>
        /// Under code access security this makes every caller up the stack need full trust, and a
        /// SecurityException is thrown otherwise. The other step methods that carry it follow the
        /// same rule.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        protected bool EnableUploadMode1()
        {
            headerLabel.Text = "Enable Upload Mode on Controller 1...";
            m_progressStatus = ProgressStatus.uploadMode1;
            uploadMode1Status.ImageIndex = YELLOW;
            nextButton.Enabled = false;
            // Cleared so ProcessNewText only matches text from this attempt.
            m_uploadModeBuffer = string.Empty;

            try
            {
                // The result can arrive two ways: through the connection's upload-mode events, or
                // through ProcessNewText matching the host reply. Whichever handler hides the
                // progress bar first ends ShowDialog below.
                UploadMode1Subscribe(m_connection1);

                m_uploadMode1Thread = new Thread(m_connection1.EnableUploadMode);
                m_uploadMode1Thread.Start();
                m_progressBar.SetText("Enabling upload mode on Controller 1...");
                m_progressBar.ShowDialog();
                // The thread is joined only after the dialog is hidden, and it is aborted if it is
                // still running 10 s later.
                if (!m_uploadMode1Thread.Join(JOIN_TIMEOUT))
                {
                    m_uploadMode1Thread.Abort();
                }
            }
            catch (Exception e)
            {
                UpdateOutput(Environment.NewLine + e.ToString() + Environment.NewLine);
                return false;
            }

            return true;
        }

        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        protected bool EnableUploadMode2()
        {
            // Same flow as EnableUploadMode1, on m_connection2. That object must already exist
            // from ConnectToController2.
            headerLabel.Text = "Enable Upload Mode on Controller 2...";
            m_progressStatus = ProgressStatus.uploadMode2;
            uploadMode2Status.ImageIndex = YELLOW;
            nextButton.Enabled = false;
            m_uploadModeBuffer = string.Empty;

            try
            {
                UploadMode2Subscribe(m_connection2);

                m_uploadMode2Thread = new Thread(m_connection2.EnableUploadMode);
                m_uploadMode2Thread.Start();
                m_progressBar.SetText("Enabling upload mode on Controller 2...");
                m_progressBar.ShowDialog();
                if (!m_uploadMode2Thread.Join(JOIN_TIMEOUT))
                {
                    m_uploadMode2Thread.Abort();
                }
            }
            catch (Exception e)
            {
                UpdateOutput(Environment.NewLine + e.ToString() + Environment.NewLine);
                return false;
            }

            return true;
        }

        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        protected bool ChooseFirmwareFiles()
        {
            // Cleared first so a cancelled or failed pick leaves no paths from an earlier pick.
            m_binFilePath = string.Empty;
            m_infFilePath = string.Empty;

            headerLabel.Text = "Choose the firmware folder...";
            m_progressStatus = ProgressStatus.chooseFirmwareFiles;

            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.Description = "Select Firmware Folder";
            // Starting folder shown in the dialog; the user can browse anywhere from there.
            dialog.SelectedPath = "C:\\Profile\\microcode";

            // Cancelling the dialog marks the step RED and disables Next; Retry opens the dialog
            // again.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // Kept in m_firmwarePath even if the checks below then fail.
                m_firmwarePath = dialog.SelectedPath;

                // find all firmware files in folder
                Int32 binFileCount = 0;
                string binFile = string.Empty;
                // Exactly one .bin and one .inf file must be directly in the folder; subfolders
                // are not searched. A search pattern with a three-letter extension also matches
                // longer extensions that start with it, so "x.binx" counts as a .bin file here. A
                // .bin error returns before the .inf files are looked at.
                foreach (string file in Directory.GetFiles(m_firmwarePath, "*.bin", SearchOption.TopDirectoryOnly))
                {
                    binFileCount++;
                    binFile = file;
                }

                if (binFileCount > 1)
                {
                    UpdateOutput(Environment.NewLine + "Only one .bin file is allowed in the folder." + Environment.NewLine);
                    selectFirmwareStatus.ImageIndex = RED;
                    nextButton.Enabled = false;
                    return false;
                }
                else if (binFileCount <= 0)
                {
                    UpdateOutput(Environment.NewLine + "One .bin file is required to be in the folder." + Environment.NewLine);
                    selectFirmwareStatus.ImageIndex = RED;
                    nextButton.Enabled = false;
                    return false;
                }
                // Set only after the .bin count is exactly 1. The .inf path stays empty if the
                // .inf check then fails.
                m_binFilePath     = binFile;

                Int32 infFileCount = 0;
                string infFile = string.Empty;
                foreach (string file in Directory.GetFiles(m_firmwarePath, "*.inf", SearchOption.TopDirectoryOnly))
                {
                    infFileCount++;
                    infFile = file;
                }
                if (infFileCount > 1)
                {
                    UpdateOutput(Environment.NewLine + "Only one .inf file is allowed in the folder." + Environment.NewLine);
                    selectFirmwareStatus.ImageIndex = RED;
                    nextButton.Enabled = false;
                    return false;
                }
                else if (infFileCount <= 0)
                {
                    UpdateOutput(Environment.NewLine + "One .inf file is required to be in the folder." + Environment.NewLine);
                    selectFirmwareStatus.ImageIndex = RED;
                    nextButton.Enabled = false;
                    return false;
                }
                m_infFilePath     = infFile;

                // GREEN only when both files were found. Next then starts UploadFirmware1 with
                // these paths.
                selectFirmwareStatus.ImageIndex = GREEN;
                nextButton.Enabled = true;

                return true;
            } 
            else
            {
                // Next is disabled here, so only Retry can leave this step.
                selectFirmwareStatus.ImageIndex = RED;
                nextButton.Enabled = false;
            }

            // Reached only after a cancelled dialog; every other path returns inside the OK
            // branch.
            return false;
        }

        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        protected bool UploadFirmware1()
        {
            headerLabel.Text = "Uploading firmware files via FTP to Controller 1...";
            m_progressStatus = ProgressStatus.uploadFtp1;
            uploadFtp1Status.ImageIndex = YELLOW;
            nextButton.Enabled = false;

            try
            {
                UploadFtp1Subscribe(m_connection1);

                // The header text is echoed to the console so the log shows where the upload
                // began.
                UpdateOutput(headerLabel.Text + Environment.NewLine);
                // The paths are handed over before the thread starts, so the transfer uses the
                // files picked in ChooseFirmwareFiles.
                m_connection1.SetUploadFilePaths(m_binFilePath, m_infFilePath);
                // The thread runs UploadFilesToFtp on controller 1, which reports through the FTP
                // handlers subscribed above.
                Thread uploadFtpThread = new Thread(m_connection1.UploadFilesToFtp);
                uploadFtpThread.Start();
                m_progressBar.SetText(headerLabel.Text);
                m_progressBar.ShowDialog();
                // Aborted if it is still running 10 s after the dialog closes.
                if (!uploadFtpThread.Join(JOIN_TIMEOUT))
                {
                    uploadFtpThread.Abort();
                }

            }
            catch (Exception e)
            {
                UpdateOutput(Environment.NewLine + e.ToString() + Environment.NewLine);
                return false;
            }

            return true;
        }

        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        protected bool UploadFirmware2()
        {
            headerLabel.Text = "Uploading firmware files via FTP to Controller 2...";
            m_progressStatus = ProgressStatus.uploadFtp2;
            uploadFtp2Status.ImageIndex = YELLOW;
            // Points manual input and the read loop at controller 2 again; ConnectToController2
            // already set it to controller 2.
            m_currentConnection = m_connection2;
            nextButton.Enabled = false;

            try
            {
                UploadFtp2Subscribe(m_connection2);

                UpdateOutput(headerLabel.Text + Environment.NewLine);
                m_connection2.SetUploadFilePaths(m_binFilePath, m_infFilePath);
                m_uploadFtp2Thread = new Thread(m_connection2.UploadFilesToFtp);
                m_uploadFtp2Thread.Start();
                m_progressBar.SetText(headerLabel.Text);
                m_progressBar.ShowDialog();
                if (!m_uploadFtp2Thread.Join(JOIN_TIMEOUT))
                {
                    m_uploadFtp2Thread.Abort();
                }

            }
            catch (Exception e)
            {
                UpdateOutput(Environment.NewLine + e.ToString() + Environment.NewLine);
                return false;
            }

            return true;
        }

        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        protected bool LoadFirmware1()
        {
            try
            {
                // notify user that setting firmware file
                headerLabel.Text = "Loading the firmware on Controller 1...";
                m_progressStatus = ProgressStatus.loadFirmware1;
                loadFirmware1Status.ImageIndex = YELLOW;
                nextButton.Enabled = false;
                // Reset so that this attempt's YES prompt is answered, and so that a dropped
                // connection counts as an error until it has been.
                m_loadFirmwareStarted = false;
                m_loadFirmwareBuffer = string.Empty;

                // send the commands
                m_loadFirmwareThread = new Thread(m_connection1.LoadFirmware);
                m_loadFirmwareThread.Start();

                m_progressBar.SetText(headerLabel.Text);
                // No join here. The host's prompts drive the rest of the step, and
                // LoadFirmware1Yes and LoadFirmware1Execute join this thread before starting the
                // next send.
                m_progressBar.ShowDialog();
            }
            catch (Exception e)
            {
                UpdateOutput(Environment.NewLine + e.ToString() + Environment.NewLine);

                return false;
            }

            // True means only that the step started and its dialog closed; the result is the
            // loadFirmware1Status light.
            return true;
        }

        /// <summary>
        /// Same flow as LoadFirmware1 on m_connection2. The YES and ENTER prompts are answered by
        /// LoadFirmware2Yes and LoadFirmware2Execute.
        /// </summary>
        protected bool LoadFirmware2()
        {
            try
            {
                // notify user that setting firmware file
                headerLabel.Text = "Load the firmware on Controller 2...";
                m_progressStatus = ProgressStatus.loadFirmware2;
                loadFirmware2Status.ImageIndex = YELLOW;
                nextButton.Enabled = false;
                m_loadFirmwareStarted = false;
                m_loadFirmwareBuffer = string.Empty;

                // send the commands
                m_loadFirmwareThread = new Thread(m_connection2.LoadFirmware);
                m_loadFirmwareThread.Start();

                m_progressBar.SetText(headerLabel.Text);
                m_progressBar.ShowDialog();
            }
            catch (Exception e)
            {
                UpdateOutput(Environment.NewLine + e.ToString() + Environment.NewLine);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows the dialog while WaitForController1 polls. The step is GREEN once the controllers
        /// answer a ping and RED after five minutes without an answer.
        /// </summary>
        protected bool WaitForReboot()
        {
            try
            {
                // notify user that waiting for the reboot
                headerLabel.Text = "Waiting for Controller 1 to reboot...";
                m_progressStatus = ProgressStatus.waitReboot;
                rebootStatus.ImageIndex = YELLOW;
                nextButton.Enabled = false;

                // WaitForController1 ends with an Invoke that hides the dialog, which the modal
                // loop of ShowDialog below handles.
                m_waitThread = new Thread(new ThreadStart(WaitForController1));
                m_waitThread.Start();

                m_progressBar.SetText(headerLabel.Text);
                m_progressBar.ShowDialog();

                // By the time ShowDialog returns, the wait thread has finished its Invoke, so this
                // Join normally returns quickly.
                if (!m_waitThread.Join(JOIN_TIMEOUT))
                {
                    m_waitThread.Abort();
                }
            }
            catch (Exception e)
            {
                UpdateOutput(Environment.NewLine + e.ToString() + Environment.NewLine);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on m_waitThread. The sleep comes before each ping, so even a controller that is up
        /// at once is seen only after 15 s. A controller that never answers gives 20 failed rounds
        /// and a RED result at 300 s.
        /// </summary>
        protected void WaitForController1()
        {
            // 300000 / 15000 = 20 polls, 15 s apart, five minutes in all.
            const Int32 timeoutTotal    = 300000;
            const Int32 timeoutEach     = 15000;
            // 300000 / 15000 = 20 rounds.
            const Int32 timeoutLoops    = timeoutTotal / timeoutEach;  
             
            Int32 loop = 0;
            bool pingSuccess = false;
            // Controller 2 is pinged before its session is opened in ConnectToController2.
            if (m_redundant && m_connection2 == null)
            {
                // Created here only to ping controller 2. ConnectToController2 replaces it with a
                // new object before opening the session.
                m_connection2 = new ThreadConnectionToMSeries(m_username, m_password, m_addressCtrl2);
            }
            while (!pingSuccess && loop < timeoutLoops)
            {
                loop++;
                Thread.Sleep(timeoutEach);
                // A missing connection counts as no answer for that round.
                if (m_connection1 == null || (m_redundant && m_connection2 == null))
                {
                    pingSuccess = false;
                }
                else
                {
                    // && stops early: if controller 1 does not answer, controller 2 is not pinged
                    // in that round. With one controller, only controller 1 has to answer.
                    pingSuccess = m_connection1.PingHost() &&
                        (m_redundant ? m_connection2.PingHost() : true);
                }
            }

            // Runs on the wait thread: the controls are updated on the UI thread.
            this.Invoke((MethodInvoker)delegate
            {
            if (!pingSuccess)
            {
                UpdateOutput(Environment.NewLine + "Waiting for reboot timed out. No connection to Controller 1." + Environment.NewLine);
                rebootStatus.ImageIndex = RED;
                nextButton.Enabled = false;
            }
            else
            {
                rebootStatus.ImageIndex = GREEN;
                UpdateOutput(Environment.NewLine + "Controller 1 back online." + Environment.NewLine);
                nextButton.Enabled = true;
            }
            // Hiding the dialog lets ShowDialog return in WaitForReboot.
            m_progressBar.Hide();
            });
        }

        /// <summary>
        /// Reached after LoadFirmware2 succeeds, or from ConnectToController2 when there is no
        /// second address. Next stays disabled because Done has no further step.
        /// </summary>
        protected void TaskComplete()
        {
            headerLabel.Text = "Firmware Loading Complete...";
            m_progressStatus = ProgressStatus.Done;
            finishStatus.ImageIndex = GREEN;
            // Yes closes the form. Either way Next is then disabled, because Done has no next
            // step.
            if (DialogResult.Yes == MessageBox.Show(this,"Loading the firmware was successful. Do you want to close this Window?", "M-Series", MessageBoxButtons.YesNo,MessageBoxIcon.Information))
            {
                Close();
            }
            nextButton.Enabled = false;
        }

        #region event subscriptions

        /// <summary>
        /// Attaches the connect result handlers and the console handler to a connection. The
        /// console handler stays for the life of that connection object, so later steps on it need
        /// not add it again.
        /// </summary>
        public void ConnectTelnet1Subscribe(ThreadConnectionToMSeries connection)
        {
            connection.onConnectError += new ThreadConnectionToMSeries.ConnectToHostErrorHandler(onConnection1Error);
            connection.onConnectComplete += new ThreadConnectionToMSeries.ConnectToHostCompleteHandler(onConnection1Complete);
            connection.onUpdateConsole += new ThreadConnectionToMSeries.UpdateConsoleHandler(onUpdateOutput);
        }

        public void ConnectTelnet2Subscribe(ThreadConnectionToMSeries connection)
        {
            connection.onConnectError += new ThreadConnectionToMSeries.ConnectToHostErrorHandler(onConnection2Error);
            connection.onConnectComplete += new ThreadConnectionToMSeries.ConnectToHostCompleteHandler(onConnection2Complete);
            connection.onUpdateConsole += new ThreadConnectionToMSeries.UpdateConsoleHandler(onUpdateOutput);
        }

        /// <summary>
        /// Adds only the result handlers; console output already reaches onUpdateOutput through
        /// ConnectTelnet1Subscribe on the same object.
        /// </summary>
        public void UploadMode1Subscribe(ThreadConnectionToMSeries connection)
        {
            connection.onUploadModeError += new ThreadConnectionToMSeries.UploadModeErrorHandler(onUploadMode1Error);
            connection.onUploadModeComplete += new ThreadConnectionToMSeries.UploadModeCompleteHandler(onUploadMode1Complete);
        }

        public void UploadMode2Subscribe(ThreadConnectionToMSeries connection)
        {
            connection.onUploadModeError += new ThreadConnectionToMSeries.UploadModeErrorHandler(onUploadMode2Error);
            connection.onUploadModeComplete += new ThreadConnectionToMSeries.UploadModeCompleteHandler(onUploadMode2Complete);
        }

        /// <summary>
        /// The FTP handlers take the step to GREEN or RED through UploadFtp1Complete or
        /// UploadFtp1Error.
        /// </summary>
        public void UploadFtp1Subscribe(ThreadConnectionToMSeries connection)
        {
            connection.onUploadFtpError += new ThreadConnectionToMSeries.UploadFtpErrorHandler(onUploadFtp1Error);
            connection.onUploadFtpComplete += new ThreadConnectionToMSeries.UploadFtpCompleteHandler(onUploadFtp1Complete);
        }

        public void UploadFtp2Subscribe(ThreadConnectionToMSeries connection)
        {
            connection.onUploadFtpError += new ThreadConnectionToMSeries.UploadFtpErrorHandler(onUploadFtp2Error);
            connection.onUploadFtpComplete += new ThreadConnectionToMSeries.UploadFtpCompleteHandler(onUploadFtp2Complete);
        }

        // delegates for thread method calls to ensure execution on proper thread


        protected void onConnection1Error(object connectionThread, MsgEventArgs args)
        {
            // Raised on the connection's worker thread. Controls may only be touched on the UI
            // thread, so Invoke runs the handler there and blocks the worker until it returns. The
            // other on... handlers below follow the same rule.
            Connection1ErrorDelegate connect1Error = new Connection1ErrorDelegate(Connection1Error);
            // The message is handed over as the delegate's single string argument.
            this.Invoke(connect1Error, args.Message);
        }

        protected void onConnection1Complete(object connectionThread, EventArgs args)
        {
            Connection1CompleteDelegate connect1Success = new Connection1CompleteDelegate(Connection1Complete);
            this.Invoke(connect1Success);
        }

        protected void onConnection2Error(object connectionThread, MsgEventArgs args)
        {
            Connection2ErrorDelegate connect2Error = new Connection2ErrorDelegate(Connection2Error);
            this.Invoke(connect2Error, args.Message);
        }

        protected void onConnection2Complete(object connectionThread, EventArgs args)
        {
            Connection2CompleteDelegate connect2Success = new Connection2CompleteDelegate(Connection2Complete);
            this.Invoke(connect2Success);
        }

        protected void onUploadMode1Error(object connectionThread, MsgEventArgs args)
        {
            UploadMode1ErrorDelegate uploadMode1Error = new UploadMode1ErrorDelegate(UploadMode1Error);
            this.Invoke(uploadMode1Error, args.Message);
        }

        protected void onUploadMode1Complete(object connectionThread, EventArgs args)
        {
            UploadMode1CompleteDelegate uploadMode1Success = new UploadMode1CompleteDelegate(UploadMode1Complete);
            this.Invoke(uploadMode1Success);
        }

        protected void onUploadMode2Error(object connectionThread, MsgEventArgs args)
        {
            UploadMode2ErrorDelegate uploadMode2Error = new UploadMode2ErrorDelegate(UploadMode2Error);
            this.Invoke(uploadMode2Error, args.Message);
        }

        protected void onUploadMode2Complete(object connectionThread, EventArgs args)
        {
            UploadMode2CompleteDelegate uploadMode2Success = new UploadMode2CompleteDelegate(UploadMode2Complete);
            this.Invoke(uploadMode2Success);
        }

        protected void onUploadFtp1Error(object connectionThread, MsgEventArgs args)
        {
            UploadFtp1ErrorDelegate uploadFtp1Error = new UploadFtp1ErrorDelegate(UploadFtp1Error);
            this.Invoke(uploadFtp1Error, args.Message);
        }

        protected void onUploadFtp1Complete(object connectionThread, EventArgs args)
        {
            UploadFtp1CompleteDelegate uploadFtp1Success = new UploadFtp1CompleteDelegate(UploadFtp1Complete);
            this.Invoke(uploadFtp1Success);
        }

        protected void onUploadFtp2Error(object connectionThread, MsgEventArgs args)
        {
            UploadFtp2ErrorDelegate uploadFtp2Error = new UploadFtp2ErrorDelegate(UploadFtp2Error);
            this.Invoke(uploadFtp2Error, args.Message);
        }

        protected void onUploadFtp2Complete(object connectionThread, EventArgs args)
        {
            UploadFtp2CompleteDelegate uploadFtp2Success = new UploadFtp2CompleteDelegate(UploadFtp2Complete);
            this.Invoke(uploadFtp2Success);
        }

        protected void onUpdateOutput(object connectionThread, MsgEventArgs args)
        {
            UpdateOutputDelgate updateOutput = new UpdateOutputDelgate(UpdateOutput);
            // Shared by both connections, so console text from either controller ends up in the
            // same box.
            this.Invoke(updateOutput, args.Message);
        }
        #endregion event subscriptions

        #region delegates

        /// <summary>
        /// Signatures passed to Invoke. The ones that take a string carry the message shown in the
        /// console.
        /// </summary>
        private delegate void Connection1ErrorDelegate(string errorMessage);
        private delegate void Connection1CompleteDelegate();

        private delegate void Connection2ErrorDelegate(string errorMessage);
        private delegate void Connection2CompleteDelegate();
        
        private delegate void UploadMode1ErrorDelegate(string errorMessage);
        private delegate void UploadMode1CompleteDelegate();
        
        private delegate void UploadMode2ErrorDelegate(string errorMessage);
        private delegate void UploadMode2CompleteDelegate();

        private delegate void UploadFtp1ErrorDelegate(string errorMessage);
        private delegate void UploadFtp1CompleteDelegate();

        private delegate void UploadFtp2ErrorDelegate(string errorMessage);
        private delegate void UploadFtp2CompleteDelegate();

        /// <summary>
        /// The load delegates are invoked from the read thread, in ReadTextLoop and ProcessNewText,
        /// and not from connection events.
        /// </summary>
        private delegate void LoadFirmware1YesDelegate();
        private delegate void LoadFirmware1ExecuteDelegate();
        private delegate void LoadFirmware1ErrorDelegate(string errorMessage);
        private delegate void LoadFirmware1CompleteDelegate();

        private delegate void LoadFirmware2YesDelegate();
        private delegate void LoadFirmware2ExecuteDelegate();
        private delegate void LoadFirmware2ErrorDelegate(string errorMessage);
        private delegate void LoadFirmware2CompleteDelegate();

        /// <summary>
        /// Also used by ReadTextLoop to append host text from the read thread.
        /// </summary>
        private delegate void UpdateOutputDelgate(string newText);

        #endregion delegates

        #region thread methods

        protected void Connection1Error(string errorMessage)
        {
            // The address goes into the message so the console shows which host failed.
            string consoleOutput = Environment.NewLine +
                "Could not connect to host '" + m_addressCtrl1 + "'." + Environment.NewLine +
                errorMessage;

            headerLabel.Text = "Could not connect to the Primary Controller";

            // Hiding the progress bar ends its ShowDialog in the step method, which then joins the
            // worker thread. Every completion and error handler below does the same.
            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            UpdateOutput(consoleOutput);
            // RED leaves Next disabled; Retry or Reconnect repeats the connect.
            connectTelnet1Status.ImageIndex = RED;
            nextButton.Enabled = false;
        }

        /// <summary>
        /// Leaves the header text as it was; only the light and Next change.
        /// </summary>
        protected void Connection1Complete()
        {
            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            // GREEN lets nextButton_Click start EnableUploadMode1.
            connectTelnet1Status.ImageIndex = GREEN;
            nextButton.Enabled = true;
        }

        /// <summary>
        /// Same as Connection1Error, for controller 2.
        /// </summary>
        protected void Connection2Error(string errorMessage)
        {
            string consoleOutput = Environment.NewLine +
                "Could not connect to host '" + m_addressCtrl2 + "'." + Environment.NewLine +
                errorMessage;

            headerLabel.Text = "Could not connect to the Secondary Controller";

            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            UpdateOutput(consoleOutput);
            connectTelnet2Status.ImageIndex = RED;
            nextButton.Enabled = false;
        }

        /// <summary>
        /// GREEN lets nextButton_Click start EnableUploadMode2.
        /// </summary>
        protected void Connection2Complete()
        {
            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            connectTelnet2Status.ImageIndex = GREEN;
            nextButton.Enabled = true;
        }

        /// <summary>
        /// Called both from the connection's upload-mode event and from ProcessNewText. Hide runs
        /// only while the dialog is visible, so a second call just sets GREEN again.
        /// </summary>
        protected void UploadMode1Complete()
        {
            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            uploadMode1Status.ImageIndex = GREEN;
            nextButton.Enabled = true;
        }

        protected void UploadMode1Error(string errorMessage)
        {
            // An empty errorMessage from ProcessNewText leaves only this fixed line in the
            // console.
            string consoleOutput = "Could not enter upload mode on controller 1." + Environment.NewLine + errorMessage;

            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            UpdateOutput(consoleOutput);
            uploadMode1Status.ImageIndex = RED;
            nextButton.Enabled = false;
        }

        protected void UploadMode2Complete()
        {
            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            uploadMode2Status.ImageIndex = GREEN;
            nextButton.Enabled = true;
        }

        protected void UploadMode2Error(string errorMessage)
        {
            string consoleOutput = "Could not enter upload mode on controller 2." + Environment.NewLine + errorMessage;

            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            UpdateOutput(consoleOutput);
            uploadMode2Status.ImageIndex = RED;
            nextButton.Enabled = false;
        }

        /// <summary>
        /// GREEN lets nextButton_Click start LoadFirmware1.
        /// </summary>
        protected void UploadFtp1Complete()
        {
            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            uploadFtp1Status.ImageIndex = GREEN;
            nextButton.Enabled = true;
        }

        protected void UploadFtp1Error(string errorMessage)
        {
            string consoleOutput = "Error uploading firmware to controller 1." + Environment.NewLine + errorMessage;

            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            UpdateOutput(consoleOutput);
            uploadFtp1Status.ImageIndex = RED;
            nextButton.Enabled = false;
        }

        /// <summary>
        /// GREEN lets nextButton_Click start LoadFirmware2.
        /// </summary>
        protected void UploadFtp2Complete()
        {
            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            uploadFtp2Status.ImageIndex = GREEN;
            nextButton.Enabled = true;
        }

        protected void UploadFtp2Error(string errorMessage)
        {
            string consoleOutput = "Error uploading firmware to controller 2." + Environment.NewLine + errorMessage;

            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            UpdateOutput(consoleOutput);
            uploadFtp2Status.ImageIndex = RED;
            nextButton.Enabled = false;
        }

        protected void LoadFirmware1Complete()
        {
            // The text is set before the dialog is hidden; WaitForReboot sets its own text before
            // showing it again.
            m_progressBar.SetText("Firmware loaded to Controller 1. Waiting for Reboot to take affect.");

            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }
            // With the flag false and the light GREEN, ReadTextLoop treats the later connection
            // close as neither completion nor error.
            m_loadFirmwareStarted = false;
            loadFirmware1Status.ImageIndex = GREEN;
            nextButton.Enabled = true;
        }

        protected void LoadFirmware1Error(string errorMessage)
        {
            string consoleOutput = "Error loading the firmware to controller 1." + Environment.NewLine + errorMessage;

            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            UpdateOutput(consoleOutput);
            // Reset so a retry of this step answers the YES prompt again.
            m_loadFirmwareStarted = false;
            loadFirmware1Status.ImageIndex = RED;
            nextButton.Enabled = false;
        }

        public void LoadFirmware1Yes()
        {
            // Runs on the UI thread through Invoke. The previous command thread of this step gets
            // up to JOIN_TIMEOUT (10 s) to finish and is aborted after that. Only then does the
            // next send start, so YES and ENTER reach the host one after the other. The form does
            // not respond during the wait.
            if (!m_loadFirmwareThread.Join(JOIN_TIMEOUT))
            {
                m_loadFirmwareThread.Abort();
            }

            m_loadFirmwareThread = new Thread(m_connection1.SendYes);
            m_loadFirmwareThread.Start();
        }

        /// <summary>
        /// Same hand-over as LoadFirmware1Yes, then ENTER is sent.
        /// </summary>
        public void LoadFirmware1Execute()
        {
            if (!m_loadFirmwareThread.Join(JOIN_TIMEOUT))
            {
                m_loadFirmwareThread.Abort();
            }

            m_loadFirmwareThread = new Thread(m_connection1.SendEnter);
            m_loadFirmwareThread.Start();
        }

        /// <summary>
        /// Same hand-over as LoadFirmware1Yes, on the controller 2 connection.
        /// </summary>
        public void LoadFirmware2Yes()
        {
            if (!m_loadFirmwareThread.Join(JOIN_TIMEOUT))
            {
                m_loadFirmwareThread.Abort();
            }

            m_loadFirmwareThread = new Thread(m_connection2.SendYes);
            m_loadFirmwareThread.Start();
        }

        /// <summary>
        /// Same hand-over as LoadFirmware1Execute, on the controller 2 connection.
        /// </summary>
        public void LoadFirmware2Execute()
        {
            if (!m_loadFirmwareThread.Join(JOIN_TIMEOUT))
            {
                m_loadFirmwareThread.Abort();
            }

            m_loadFirmwareThread = new Thread(m_connection2.SendEnter);
            m_loadFirmwareThread.Start();
        }

        /// <summary>
        /// Same as LoadFirmware1Complete for controller 2, without changing the dialog text.
        /// </summary>
        protected void LoadFirmware2Complete()
        {
            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }
            m_loadFirmwareStarted = false;
            loadFirmware2Status.ImageIndex = GREEN;
            nextButton.Enabled = true;
        }

        protected void LoadFirmware2Error(string errorMessage)
        {
            string consoleOutput = "Error loading the firmware to controller 2." + Environment.NewLine + errorMessage;

            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            UpdateOutput(consoleOutput);
            m_loadFirmwareStarted = false;
            loadFirmware2Status.ImageIndex = RED;
            nextButton.Enabled = false;
        }

        /// <summary>
        /// Touches controls, so it must run on the UI thread; callers on other threads reach it
        /// through Invoke.
        /// </summary>
        protected void UpdateOutput(string newText)
        {
            // Appending raises outBox_TextChanged, which may trim the text before the caret is
            // moved, so the caret position is taken from the trimmed length.
            outBox.Text += newText;
            // Moves the caret to the end so the newest text is visible, then repaints at once
            // rather than waiting for the next paint.
            outBox.SelectionStart = outBox.Text.Length;
            outBox.ScrollToCaret();
            outBox.Refresh();
        }
        #endregion thread methods

        #region event handlers

        /// <summary>
        /// Hides the dialog and turns the controller 1 connect light GREEN, enabling Next. It
        /// touches controls directly, so it must be called on the UI thread.
        /// </summary>
        public void onUploadMode1Success(object expand, MsgEventArgs args)
        {
            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            connectTelnet1Status.ImageIndex = GREEN;
            nextButton.Enabled = true;
        }

        /// <summary>
        /// Same as onUploadMode1Success, on the controller 2 connect light.
        /// </summary>
        public void onUploadMode2Success(object expand, MsgEventArgs args)
        {
            if (m_progressBar != null && m_progressBar.Visible)
            {
                m_progressBar.Hide();
            }

            connectTelnet2Status.ImageIndex = GREEN;
            nextButton.Enabled = true;
        }

        /// <summary>
        /// Runs on m_readThread until a read returns zero or less. It re-reads m_currentConnection
        /// on each pass, so each read goes to whichever connection is current at that moment.
        /// </summary>
        public void ReadTextLoop()
        {
            while (true)
            {
                Int32 rv;
                string text = string.Empty;

                // Reads up to 4096 characters into text; rv is the result ReadText returns.
                rv = m_currentConnection.ReadText(ref text, 4096); 
                // A result of zero or less ends this loop. No read loop runs again until the next
                // connect starts one.
                if (rv <= 0)
                {
                    // During a load step the connection is expected to close once the controller
                    // restarts. After YES was sent the close is reported as completion; before
                    // that it is an error. Once the step is complete (green) the close is the
                    // restart it asked for.
                    if (ProgressStatus.loadFirmware1 == m_progressStatus)
                    {
                        if (m_loadFirmwareStarted)
                        {
                            LoadFirmware1CompleteDelegate loadFirmware1Complete = new LoadFirmware1CompleteDelegate(LoadFirmware1Complete);
                            this.Invoke(loadFirmware1Complete);
                        }
                        else if (loadFirmware1Status.ImageIndex != GREEN)
                        {
                            LoadFirmware1ErrorDelegate loadFirmware1Error = new LoadFirmware1ErrorDelegate(LoadFirmware1Error);
                            this.Invoke(loadFirmware1Error, "Connection Lost before loading firmware...");
                        }

                    }
                    else if (ProgressStatus.loadFirmware2 == m_progressStatus)
                    {
                        if (m_loadFirmwareStarted)
                        {
                            LoadFirmware2CompleteDelegate loadFirmware2Complete = new LoadFirmware2CompleteDelegate(LoadFirmware2Complete);
                            this.Invoke(loadFirmware2Complete);
                        }
                        else if (loadFirmware2Status.ImageIndex != GREEN)
                        {
                            LoadFirmware2ErrorDelegate loadFirmware2Error = new LoadFirmware2ErrorDelegate(LoadFirmware2Error);
                            this.Invoke(loadFirmware2Error, "Connection Lost before loading firmware...");
                        }
                    }

                    // Sent after any load-step handler, so the "no socket" line appears below that
                    // step's result.
                    this.Invoke(new UpdateOutputDelgate(UpdateOutput), Environment.NewLine + "No socket connection to read from." + Environment.NewLine);
                    break;
                }
                else
                {
                    // Invoke waits until the text is shown before it is parsed. While
                    // ProcessNewText sleeps after ENTER or after "ExitStatus:0", no more host text
                    // is read or shown for that minute.
                    this.Invoke(new UpdateOutputDelgate(UpdateOutput), text);
                    ProcessNewText(text);
                }
            }
        }

        /// <summary>
        /// Handles text returned but the remote host. Based on progress status
        /// we look for certain strings of text in the buffer to indicate the success
        /// or failure of the step. Most often this looks like a prompt.
        /// </summary>
        /// <param name="newText">Newly received text.</param>
        protected void ProcessNewText(string newText)
        {
            // m_progressStatus is written on the UI thread while this method runs on the read
            // thread. It is read once here so the whole switch works from one value.
            ProgressStatus status = m_progressStatus;

            switch (status)
            {
                // Upload mode is judged only once both "ExitStatus" and "arrayupdate" are in the
                // buffer. Either the completed message or the already-created message counts as
                // success. Anything else is an error with an empty message.
                case ProgressStatus.uploadMode1:
                    m_uploadModeBuffer += newText;
                    // For example, a first read ending in "arrayupdate" and a second read holding
                    // "ExitStatus:1" are judged only after the second read. Without the success
                    // text, the result is the error.
                    if (m_uploadModeBuffer.Contains("ExitStatus") && m_uploadModeBuffer.Contains("arrayupdate"))
                    {
                        if (m_uploadModeBuffer.Contains("[ arrayupdate ]Command has completed successfully") ||
                            m_uploadModeBuffer.Contains("[ arrayupdate ]Upload area is already created"))
                        {
                            UploadMode1CompleteDelegate uploadMode1Complete = new UploadMode1CompleteDelegate(UploadMode1Complete);
                            this.Invoke(uploadMode1Complete);
                        }
                        else
                        {
                            UploadMode1ErrorDelegate uploadMode1Error = new UploadMode1ErrorDelegate(UploadMode1Error);
                            this.Invoke(uploadMode1Error, "");
                        }
                    }
                    break;
                case ProgressStatus.loadFirmware1:
                    // Host text can arrive split across several reads, so prompts are matched
                    // against a buffer that grows until LoadFirmware1 clears it. It is also
                    // cleared once a prompt is answered or the load has exited with status 0, so
                    // that text arriving later does not match the same prompt again.
                    m_loadFirmwareBuffer += newText;

                    // The order of these tests matters. The specific arrayupdate messages are
                    // checked before the exit-status tests, and "ExitStatus:0" is checked before
                    // the bare "ExitStatus:" so that a zero exit status is not taken as a failure.
                    // Older update data ends the step as complete, not as an error.
                    if (m_loadFirmwareBuffer.Contains("[ arrayupdate ]Specified update data is older than the current version."))
                    {
                        LoadFirmware1CompleteDelegate loadFirmware1Complete = new LoadFirmware1CompleteDelegate(LoadFirmware1Complete);
                        this.Invoke(loadFirmware1Complete);
                    }
                    else if (m_loadFirmwareBuffer.Contains("[ arrayupdate ]Update failed. Please cancel update."))
                    {
                        LoadFirmware1ErrorDelegate loadFirmware1Error = new LoadFirmware1ErrorDelegate(LoadFirmware1Error);
                        this.Invoke(loadFirmware1Error, "Error while uploading firmware. Please check the controller logs for details." + Environment.NewLine);
                    }
                    else if (!m_loadFirmwareStarted && m_loadFirmwareBuffer.Contains("May I execute rolling update? [YES/NO] :"))
                    {
                        // Clearing the buffer and setting the flag before the Invoke means text
                        // read during the 10 s join in LoadFirmware1Yes cannot match the YES
                        // prompt a second time.
                        m_loadFirmwareBuffer = string.Empty;
                        m_loadFirmwareStarted = true;
                        LoadFirmware1YesDelegate loadFirmware1Yes = new LoadFirmware1YesDelegate(LoadFirmware1Yes);
                        this.Invoke(loadFirmware1Yes);
                    }
                    else if (m_loadFirmwareStarted && m_loadFirmwareBuffer.Contains("[ arrayupdate ]Restart Now, please input [ ENTER ] key"))
                    {
                        m_loadFirmwareBuffer = string.Empty;
                        LoadFirmware1ExecuteDelegate loadFirmware1Execute = new LoadFirmware1ExecuteDelegate(LoadFirmware1Execute);
                        this.Invoke(loadFirmware1Execute);

                        // Blocks the read thread for 60 s after ENTER before the step is reported
                        // complete. If the session closes meanwhile, the next read after the sleep
                        // finds the flag false and the light GREEN, so no error is raised.
                        Thread.Sleep(60000);

                        LoadFirmware1CompleteDelegate loadFirmware1Complete = new LoadFirmware1CompleteDelegate(LoadFirmware1Complete);
                        this.Invoke(loadFirmware1Complete);
                    }
                    else if (m_loadFirmwareBuffer.Contains("ExitStatus:0"))
                    {
                        // A zero exit status is success even if the YES prompt never appeared; the
                        // 60 s wait still applies.
                        m_loadFirmwareBuffer = string.Empty;
                        Thread.Sleep(60000);
                        LoadFirmware1CompleteDelegate loadFirmware1Complete = new LoadFirmware1CompleteDelegate(LoadFirmware1Complete);
                        this.Invoke(loadFirmware1Complete);
                    }
                    else if (m_loadFirmwareBuffer.Contains("[ arrayupdate ]File format error") || m_loadFirmwareBuffer.Contains("ExitStatus:"))
                    {
                        LoadFirmware1ErrorDelegate loadFirmware1Error = new LoadFirmware1ErrorDelegate(LoadFirmware1Error);
                        this.Invoke(loadFirmware1Error, "Selected firmware was corrupt or failed to load." + Environment.NewLine);
                    }
                    break;
                // Same rules as uploadMode1, routed to the controller 2 handlers.
                case ProgressStatus.uploadMode2:
                    m_uploadModeBuffer += newText;
                    if (m_uploadModeBuffer.Contains("ExitStatus") && m_uploadModeBuffer.Contains("arrayupdate"))
                    {
                        if (m_uploadModeBuffer.Contains("[ arrayupdate ]Command has completed successfully") ||
                            m_uploadModeBuffer.Contains("[ arrayupdate ]Upload area is already created"))
                        {
                            UploadMode2CompleteDelegate uploadMode2Complete = new UploadMode2CompleteDelegate(UploadMode2Complete);
                            this.Invoke(uploadMode2Complete);
                        }
                        else
                        {
                            UploadMode2ErrorDelegate uploadMode2Error = new UploadMode2ErrorDelegate(UploadMode2Error);
                            this.Invoke(uploadMode2Error, "");
                        }
                    }
                    break;
                // Same tests in the same order as loadFirmware1, routed to the controller 2
                // handlers.
                case ProgressStatus.loadFirmware2:
                    m_loadFirmwareBuffer += newText;

                    if (m_loadFirmwareBuffer.Contains("[ arrayupdate ]Specified update data is older than the current version."))
                    {
                        LoadFirmware2CompleteDelegate loadFirmware2Complete = new LoadFirmware2CompleteDelegate(LoadFirmware2Complete);
                        this.Invoke(loadFirmware2Complete);
                    }
                    else if (m_loadFirmwareBuffer.Contains("[ arrayupdate ]Update failed. Please cancel update."))
                    {
                        LoadFirmware2ErrorDelegate loadFirmware2Error = new LoadFirmware2ErrorDelegate(LoadFirmware2Error);
                        this.Invoke(loadFirmware2Error, "Error while uploading firmware. Please check the controller logs for details." + Environment.NewLine);
                    }
                    else if (!m_loadFirmwareStarted && m_loadFirmwareBuffer.Contains("May I execute rolling update? [YES/NO] :"))
                    {
                        // Same ordering reason as in loadFirmware1: buffer and flag change before
                        // the UI thread joins the previous send.
                        m_loadFirmwareBuffer = string.Empty;
                        m_loadFirmwareStarted = true;
                        LoadFirmware2YesDelegate loadFirmware2Yes = new LoadFirmware2YesDelegate(LoadFirmware2Yes);
                        this.Invoke(loadFirmware2Yes);
                    }
                    else if (m_loadFirmwareStarted && m_loadFirmwareBuffer.Contains("[ arrayupdate ]Restart Now, please input [ ENTER ] key"))
                    {
                        m_loadFirmwareBuffer = string.Empty;
                        LoadFirmware2ExecuteDelegate loadFirmware2Execute = new LoadFirmware2ExecuteDelegate(LoadFirmware2Execute);
                        this.Invoke(loadFirmware2Execute);

                        // Same 60 s wait as for controller 1 before the step is reported complete.
                        Thread.Sleep(60000);

                        LoadFirmware2CompleteDelegate loadFirmware2Complete = new LoadFirmware2CompleteDelegate(LoadFirmware2Complete);
                        this.Invoke(loadFirmware2Complete);
                    }
                    else if (m_loadFirmwareBuffer.Contains("ExitStatus:0"))
                    {
                        m_loadFirmwareBuffer = string.Empty;
                        Thread.Sleep(60000);
                        LoadFirmware2CompleteDelegate loadFirmware2Complete = new LoadFirmware2CompleteDelegate(LoadFirmware2Complete);
                        this.Invoke(loadFirmware2Complete);
                    }
                    else if (m_loadFirmwareBuffer.Contains("[ arrayupdate ]File format error") || m_loadFirmwareBuffer.Contains("ExitStatus:"))
                    {
                        LoadFirmware2ErrorDelegate loadFirmware2Error = new LoadFirmware2ErrorDelegate(LoadFirmware2Error);
                        this.Invoke(loadFirmware2Error, "Selected firmware was corrupt or failed to load." + Environment.NewLine);
                    }
                    break;
                // These steps do not parse host text; it is only shown in the console.
                case ProgressStatus.Done:
                case ProgressStatus.begin:
                case ProgressStatus.connectTelnet1:
                case ProgressStatus.chooseFirmwareFiles:
                case ProgressStatus.uploadFtp1:
                case ProgressStatus.waitReboot:
                case ProgressStatus.connectTelnet2:
                case ProgressStatus.connectFtp2:
                case ProgressStatus.uploadFtp2:
                default:
                    break;
            }
        }

        private void inBox_TextChanged(object sender, EventArgs e)
        {
        }

        private void enterButton_Click(object sender, EventArgs e)
        {
            // With no connection the typed text is not sent and stays in inBox.
            if (m_currentConnection == null)
            {
                UpdateOutput("Not Connected...");
                return;
            }

            // Sends the whole inBox text as typed; the reply comes back through ReadTextLoop.
            m_currentConnection.SendText(inBox.Text);

            // Cleared only after a send, so text typed while not connected is kept.
            inBox.Text = string.Empty;
        }

        private void outBox_TextChanged(object sender, EventArgs e)
        {
            // Setting Text here raises TextChanged again, so the trim repeats in 8192-character
            // steps until the text is at or below 126976 characters. For example, 127000
            // characters become 118808. MaxLength on outBox only limits typing, not text set by
            // code, so this check is what bounds the console.
            if (outBox.Text.Length > 126976) // text length + 8192 char max
            {
                outBox.Text = outBox.Text.Substring(8192);
            }
        }

		/// <summary>
		/// Unchecking does not clear inBox; its text is kept until input is enabled again.
		/// </summary>
		private void manualCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if (manualCheckBox.Checked)
			{
				inBox.Enabled = true;
				enterButton.Enabled = true;
			}
			else
			{
				inBox.Enabled = false;
				enterButton.Enabled = false;
			}
		}

		private void retryButton_Click(object sender, System.EventArgs e)
		{
            // Reruns the step in progress. Only the first connect also clears the console.
            switch (m_progressStatus)
            {
                case ProgressStatus.connectTelnet1:
                    // clear output box
                    outBox.Text = string.Empty;
                    ConnectToController1();
                    break;
                case ProgressStatus.uploadMode1:
                    EnableUploadMode1();
                    break;
                // Reopens the folder dialog and clears the earlier paths first.
                case ProgressStatus.chooseFirmwareFiles:
                    ChooseFirmwareFiles();
                    break;
                case ProgressStatus.uploadFtp1:
                    UploadFirmware1();
                    break;
                case ProgressStatus.loadFirmware1:
                    LoadFirmware1();
                    break;
                // Starts a new five-minute poll from the beginning.
                case ProgressStatus.waitReboot:
                    WaitForReboot();
                    break;
                // Disconnects controller 1 again and opens a fresh session to controller 2.
                case ProgressStatus.connectTelnet2:
                    ConnectToController2();
                    break;
                case ProgressStatus.uploadMode2:
                    EnableUploadMode2();
                    break;
                case ProgressStatus.uploadFtp2:
                    UploadFirmware2();
                    break;
                case ProgressStatus.loadFirmware2:
                    LoadFirmware2();
                    break;
                // No step method sets connectFtp2, so Retry does nothing for it.
                case ProgressStatus.connectFtp2:
                    break;
                default:
                    break;
            }
		}

		private void nextButton_Click(object sender, System.EventArgs e)
		{
            // Each step moves on only if its own status light is GREEN, so the label's ImageIndex
            // doubles as the step result. A RED or YELLOW step stays put until Retry or Reconnect.
            switch (m_progressStatus)
            {
                case ProgressStatus.connectTelnet1:
                    // enable upload mode
                    if (connectTelnet1Status.ImageIndex == GREEN)
                        EnableUploadMode1();
                    break;
                case ProgressStatus.uploadMode1:
                    // select location of firmware files
                    if (uploadMode1Status.ImageIndex == GREEN)
                        ChooseFirmwareFiles();
                    break;
                case ProgressStatus.chooseFirmwareFiles:
                    // upload firmware files
                    if (selectFirmwareStatus.ImageIndex == GREEN)
                        UploadFirmware1();
                    break;
                case ProgressStatus.uploadFtp1:
                    // load firmware on controller 1
                    if (uploadFtp1Status.ImageIndex == GREEN)
                        LoadFirmware1();
                    break;
                // The load step is GREEN after the completion handler ran, whether the host asked
                // for a restart, reported exit status 0 or reported older update data.
                case ProgressStatus.loadFirmware1:
                    if (loadFirmware1Status.ImageIndex == GREEN)
                        WaitForReboot();
                    break;
                // With no second address, ConnectToController2 goes straight to TaskComplete.
                case ProgressStatus.waitReboot:
                    if (rebootStatus.ImageIndex == GREEN)
                        ConnectToController2();
                    break;
                case ProgressStatus.connectTelnet2:
                    if (connectTelnet2Status.ImageIndex == GREEN)
                        EnableUploadMode2();
                    break;
                case ProgressStatus.uploadMode2:
                    if (uploadMode2Status.ImageIndex == GREEN)
                        UploadFirmware2();
                    break;
                case ProgressStatus.uploadFtp2:
                    if (uploadFtp2Status.ImageIndex == GREEN)
                        LoadFirmware2();
                    break;
                // Ends the wizard through TaskComplete.
                case ProgressStatus.loadFirmware2:
                    if (loadFirmware2Status.ImageIndex == GREEN)
                        TaskComplete();
                    break;
                case ProgressStatus.connectFtp2:
                    break;
                default:
                    break;
            }
		}
    
        private void reconnectButton_Click(object sender, EventArgs e)
        {
            // ConnectToController1 and ConnectToController2 move m_progressStatus back to their
            // connect step. Restoring the saved value afterwards means Retry reruns the step that
            // was in progress, on the new session.
            ProgressStatus saveStatus = m_progressStatus;

            switch (m_progressStatus)
            {
                case ProgressStatus.connectTelnet1:
                case ProgressStatus.uploadMode1:
                case ProgressStatus.chooseFirmwareFiles:
                case ProgressStatus.uploadFtp1:
                case ProgressStatus.loadFirmware1:
                    // ConnectToController1 creates a new connection object and a new progress
                    // dialog, and restarts the read loop.
                    DisconnectController1();
                    ConnectToController1();
                    // For example, Reconnect during uploadFtp1 sets connectTelnet1 while
                    // connecting and then restores uploadFtp1. Next then checks uploadFtp1Status
                    // and Retry reruns UploadFirmware1.
                    m_progressStatus = saveStatus;
                    break;
                case ProgressStatus.connectTelnet2:
                case ProgressStatus.uploadMode2:
                case ProgressStatus.uploadFtp2:
                case ProgressStatus.loadFirmware2:
                    // ConnectToController2 also calls DisconnectController1, so controller 1 is
                    // closed again before the new session opens.
                    DisconnectController2();
                    ConnectToController2();
                    m_progressStatus = saveStatus;
                    break;
                // Reconnect does nothing while waiting for the reboot, because there is no session
                // to reopen during that step.
                case ProgressStatus.waitReboot:
                case ProgressStatus.connectFtp2:
                default:
                    break;
            }
        }
        #endregion event handlers
    }
}
