/*
 * Drives a guided, step-by-step collection of logs from an M-Series storage controller over a
 * console connection, and shows the console traffic in a text box. The steps run in a fixed order:
 * connect to controller 1, request logs, download logs, then complete. m_progressStatus records
 * the current step, and a coloured status LED per step records its outcome. Each step starts its
 * work on a worker thread of a ThreadConnectionToMSeries object and then blocks in a modal
 * progress dialog. The connection's events are marshalled back with Invoke, and the completion
 * handlers hide the dialog and enable Next, which lets each step advance into the following one. A
 * separate reader thread feeds all console text into the output box and, during the request step,
 * scans that text for an exit status.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
    /// <summary>
    /// The form owns the connection object, the reader thread and the progress dialog for its
    /// lifetime; the shown steps only ever contact controller 1, and the second address only
    /// decides m_redundant.
    /// </summary>
    public class CMSeriesLogsForm : Form
    {
        #region Constants

        /// <summary>
        /// Image indices into statusImageList, in the same order InitializeComponent names the LED
        /// images: gray before a step starts, yellow while it runs, green on success, red on
        /// failure.
        /// </summary>
        private const int GRAY = 0;
        private const int GREEN = 1;
        private const int RED = 2;
        private const int YELLOW = 3;
        private const int REBOOT_TIMEOUT = 60;
        /// <summary>
        /// Milliseconds passed to Thread.Join, so each wait on a worker or reader thread is capped
        /// at 10 seconds.
        /// </summary>
        private const int JOIN_TIMEOUT = 10000;

        #endregion Constants

        #region Members

        protected string m_username;
        protected string m_password;
        protected string m_addressCtrl1;
        protected string m_addressCtrl2;
        /// <summary>
        /// Console text gathered by the reader thread during the request step; RequestLogs empties
        /// it so text from an earlier attempt is not scanned again.
        /// </summary>
        protected string m_gatherLogsBuffer;
        /// <summary>
        /// The current step; Retry, Next and Reconnect all branch on it, and ProcessNewText acts
        /// only while it is requestLogs.
        /// </summary>
        protected ProgressStatusLogs m_progressStatus;
        /// <summary>
        /// Runs ReadTextLoop against m_currentConnection and is replaced on every
        /// ConnectToController1.
        /// </summary>
        protected Thread m_readThread;
        protected Thread m_requestLogsThread;
        protected bool m_redundant;
        protected bool m_getLogsStarted;
        /// <summary>
        /// Created by ConnectToController1 and reused by the later steps, so RequestLogs and
        /// GatherLogs need a connection attempt to have run first.
        /// </summary>
        protected CProgressBarForm m_progressBar;
        protected ThreadConnectionToMSeries m_connection1;
        protected ThreadConnectionToMSeries m_connection2;
        /// <summary>
        /// The connection the reader thread and the Enter button talk to; in the shown steps it is
        /// always set to m_connection1.
        /// </summary>
        protected ThreadConnectionToMSeries m_currentConnection;

        #endregion Members

        #region Designer

        private IContainer components;
        private Label headerLabel;
        private TextBox outBox;
        private TextBox inBox;
        private Button enterButton;
        private CheckBox manualCheckBox;
        private Button retryButton;
        private Button nextButton;
        private Label connectTelnet1Status;
        private Label connectTelnet1Label;
        private Label requestLogsLabel;
        private Label gatherLogsLabel;
        private ImageList statusImageList;
        private Label requestLogsStatus;
        private Label gatherLogsStatus;
        private Button reconnectButton;
        private Label finishStatus;
        private Label finishLabel;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The reader and its telnet session end with the form.
            if (disposing && m_readThread != null)
            {
                // The reader is aborted before the session is disconnected, and Join then waits at
                // most 10 seconds so disposal cannot hang on it.
                m_readThread.Abort();
                m_currentConnection.Disconnect();
                m_readThread.Join(JOIN_TIMEOUT);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a status column on the left with one LED label and caption per step, the
        /// console output box, the command input row, and the Next, Retry and Reconnect buttons
        /// along the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(CMSeriesLogsForm));
            this.headerLabel = new Label();
            this.outBox = new TextBox();
            this.inBox = new TextBox();
            this.enterButton = new Button();
            this.manualCheckBox = new CheckBox();
            this.retryButton = new Button();
            this.nextButton = new Button();
            this.connectTelnet1Status = new Label();
            this.statusImageList = new ImageList(this.components);
            this.connectTelnet1Label = new Label();
            this.requestLogsLabel = new Label();
            this.gatherLogsLabel = new Label();
            this.requestLogsStatus = new Label();
            this.gatherLogsStatus = new Label();
            this.reconnectButton = new Button();
            this.finishStatus = new Label();
            this.finishLabel = new Label();
            this.SuspendLayout();
            // 
            // headerLabel
            // 
            this.headerLabel.AutoSize = true;
            this.headerLabel.Location = new Point(238, 11);
            this.headerLabel.Name = "headerLabel";
            this.headerLabel.Size = new Size(88, 13);
            this.headerLabel.TabIndex = 20;
            this.headerLabel.Text = "Not Connected...";
            // 
            // outBox
            // 
            this.outBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.outBox.Cursor = Cursors.IBeam;
            this.outBox.Font = new Font("Courier New", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.outBox.Location = new Point(234, 40);
            this.outBox.MaxLength = 131071;
            this.outBox.Multiline = true;
            this.outBox.Name = "outBox";
            this.outBox.ReadOnly = true;
            this.outBox.ScrollBars = ScrollBars.Vertical;
            this.outBox.Size = new Size(748, 129);
            this.outBox.TabIndex = 21;
            this.outBox.TextChanged += new EventHandler(this.outBox_TextChanged);
            // 
            // inBox
            // 
            this.inBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.inBox.Location = new Point(234, 176);
            this.inBox.Name = "inBox";
            this.inBox.Size = new Size(663, 20);
            this.inBox.TabIndex = 0;
            this.inBox.TextChanged += new EventHandler(this.inBox_TextChanged);
            // 
            // enterButton
            // 
            this.enterButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.enterButton.Location = new Point(903, 174);
            this.enterButton.Name = "enterButton";
            this.enterButton.Size = new Size(75, 23);
            this.enterButton.TabIndex = 1;
            this.enterButton.Text = "Enter";
            this.enterButton.UseVisualStyleBackColor = true;
            this.enterButton.Click += new EventHandler(this.enterButton_Click);
            // 
            // manualCheckBox
            // 
            this.manualCheckBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.manualCheckBox.AutoSize = true;
            this.manualCheckBox.Location = new Point(234, 208);
            this.manualCheckBox.Name = "manualCheckBox";
            this.manualCheckBox.Size = new Size(151, 17);
            this.manualCheckBox.TabIndex = 2;
            this.manualCheckBox.Text = "Enter Commands Manually";
            this.manualCheckBox.UseVisualStyleBackColor = true;
            this.manualCheckBox.CheckedChanged += new EventHandler(this.manualCheckBox_CheckedChanged);
            // 
            // retryButton
            // 
            this.retryButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.retryButton.Location = new Point(566, 246);
            this.retryButton.Name = "retryButton";
            this.retryButton.Size = new Size(110, 23);
            this.retryButton.TabIndex = 4;
            this.retryButton.Text = "Retry";
            this.retryButton.UseVisualStyleBackColor = true;
            this.retryButton.Click += new EventHandler(this.retryButton_Click);
            // 
            // nextButton
            // 
            this.nextButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.nextButton.Location = new Point(234, 244);
            this.nextButton.Name = "nextButton";
            this.nextButton.Size = new Size(104, 23);
            this.nextButton.TabIndex = 3;
            this.nextButton.Text = "Next";
            this.nextButton.UseVisualStyleBackColor = true;
            this.nextButton.Click += new EventHandler(this.nextButton_Click);
            // 
            // connectTelnet1Status
            // 
            this.connectTelnet1Status.ImageIndex = 0;
            this.connectTelnet1Status.ImageList = this.statusImageList;
            this.connectTelnet1Status.Location = new Point(27, 54);
            this.connectTelnet1Status.Name = "connectTelnet1Status";
            this.connectTelnet1Status.Size = new Size(12, 12);
            this.connectTelnet1Status.TabIndex = 22;
            // 
            // statusImageList
            // 
            this.statusImageList.ImageStream = ((ImageListStreamer)(resources.GetObject("statusImageList.ImageStream")));
            this.statusImageList.TransparentColor = Color.Transparent;
            this.statusImageList.Images.SetKeyName(0, "ledGray.png");
            this.statusImageList.Images.SetKeyName(1, "ledGreen.png");
            this.statusImageList.Images.SetKeyName(2, "ledRed.png");
            this.statusImageList.Images.SetKeyName(3, "ledYellow.png");
            // 
            // connectTelnet1Label
            // 
            this.connectTelnet1Label.AutoSize = true;
            this.connectTelnet1Label.Location = new Point(45, 53);
            this.connectTelnet1Label.Name = "connectTelnet1Label";
            this.connectTelnet1Label.Size = new Size(115, 13);
            this.connectTelnet1Label.TabIndex = 25;
            this.connectTelnet1Label.Text = "Connect to Controller 1";
            // 
            // requestLogsLabel
            // 
            this.requestLogsLabel.AutoSize = true;
            this.requestLogsLabel.Location = new Point(45, 75);
            this.requestLogsLabel.Name = "requestLogsLabel";
            this.requestLogsLabel.Size = new Size(73, 13);
            this.requestLogsLabel.TabIndex = 26;
            this.requestLogsLabel.Text = "Request Logs";
            // 
            // gatherLogsLabel
            // 
            this.gatherLogsLabel.AutoSize = true;
            this.gatherLogsLabel.Location = new Point(45, 95);
            this.gatherLogsLabel.Name = "gatherLogsLabel";
            this.gatherLogsLabel.Size = new Size(65, 13);
            this.gatherLogsLabel.TabIndex = 27;
            this.gatherLogsLabel.Text = "Gather Logs";
            // 
            // requestLogsStatus
            // 
            this.requestLogsStatus.ImageIndex = 0;
            this.requestLogsStatus.ImageList = this.statusImageList;
            this.requestLogsStatus.Location = new Point(27, 75);
            this.requestLogsStatus.Name = "requestLogsStatus";
            this.requestLogsStatus.Size = new Size(12, 12);
            this.requestLogsStatus.TabIndex = 30;
            // 
            // gatherLogsStatus
            // 
            this.gatherLogsStatus.ImageIndex = 0;
            this.gatherLogsStatus.ImageList = this.statusImageList;
            this.gatherLogsStatus.Location = new Point(27, 96);
            this.gatherLogsStatus.Name = "gatherLogsStatus";
            this.gatherLogsStatus.Size = new Size(12, 12);
            this.gatherLogsStatus.TabIndex = 31;
            // 
            // reconnectButton
            // 
            this.reconnectButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.reconnectButton.Location = new Point(682, 246);
            this.reconnectButton.Name = "reconnectButton";
            this.reconnectButton.Size = new Size(110, 23);
            this.reconnectButton.TabIndex = 35;
            this.reconnectButton.Text = "Reconnect";
            this.reconnectButton.UseVisualStyleBackColor = true;
            this.reconnectButton.Click += new EventHandler(this.reconnectButton_Click);
            // 
            // finishStatus
            // 
            this.finishStatus.ImageIndex = 0;
            this.finishStatus.ImageList = this.statusImageList;
            this.finishStatus.Location = new Point(27, 118);
            this.finishStatus.Name = "finishStatus";
            this.finishStatus.Size = new Size(12, 12);
            this.finishStatus.TabIndex = 42;
            // 
            // finishLabel
            // 
            this.finishLabel.AutoSize = true;
            this.finishLabel.Location = new Point(45, 117);
            this.finishLabel.Name = "finishLabel";
            this.finishLabel.Size = new Size(51, 13);
            this.finishLabel.TabIndex = 39;
            this.finishLabel.Text = "Complete";
            // 
            // CMSeriesLogsForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1011, 302);
            this.Controls.Add(this.finishStatus);
            this.Controls.Add(this.finishLabel);
            this.Controls.Add(this.reconnectButton);
            this.Controls.Add(this.gatherLogsStatus);
            this.Controls.Add(this.requestLogsStatus);
            this.Controls.Add(this.gatherLogsLabel);
            this.Controls.Add(this.requestLogsLabel);
            this.Controls.Add(this.connectTelnet1Label);
            this.Controls.Add(this.connectTelnet1Status);
            this.Controls.Add(this.nextButton);
            this.Controls.Add(this.retryButton);
            this.Controls.Add(this.manualCheckBox);
            this.Controls.Add(this.enterButton);
            this.Controls.Add(this.inBox);
            this.Controls.Add(this.outBox);
            this.Controls.Add(this.headerLabel);
            this.MinimumSize = new Size(800, 340);
            this.Name = "CMSeriesLogsForm";
            this.Text = "M-Series Gather Logs";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Designer

        #region Class Implementation

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="username">String. The account used to login to the system.</param>
        /// <param name="password">String. The account password.</param>
        /// <param name="addressCtrl1">String. The IP address of controller 1.</param>
        /// <param name="addressCtrl2">String. Not empty if the system is redundant.</param>
        public CMSeriesLogsForm(string username, string password, string addressCtrl1, string addressCtrl2)
        {
            // The designer controls must exist before the lines below read manualCheckBox and set
            // inBox and enterButton.
            InitializeComponent();

            m_username = username;
            m_password = password;
            m_addressCtrl1 = addressCtrl1;
            m_addressCtrl2 = addressCtrl2;
            m_gatherLogsBuffer = string.Empty;
            m_progressBar = null;
            m_connection1 = null;
            m_connection2 = null;
            m_currentConnection = null;
            m_readThread = null;
            m_requestLogsThread = null;
            m_getLogsStarted = false;

            // A redundant system is one with a second controller address; both null and empty mean
            // a single controller.
            m_redundant = !string.IsNullOrEmpty(addressCtrl2);

            // Mirrors manualCheckBox_CheckedChanged so the input row starts in the state the
            // checkbox shows.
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

            // Pressing Return in the input box sends the command through the Enter button's Click
            // handler.
            this.inBox.KeyDown += delegate(object sender, KeyEventArgs args)
            {
                if (args.KeyCode == Keys.Return)
                {
                    enterButton.PerformClick();
                }
            };

            // No case in Retry, Next or Reconnect matches begin, so those buttons do nothing until
            // OnShown starts the connection step.
            this.m_progressStatus = ProgressStatusLogs.begin;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~CMSeriesLogsForm()
        {
            // Abort and destroy any active threads
            if (m_readThread != null)
            {
                // Stops any reader or request thread still alive when the form is collected,
                // waiting at most 10 seconds for each.
                m_readThread.Abort();
                m_readThread.Join(JOIN_TIMEOUT);
            }
            if (m_requestLogsThread != null)
            {
                m_requestLogsThread.Abort();
                m_requestLogsThread.Join(JOIN_TIMEOUT);
            }
        }

        /// <summary>
        /// OnShown event. Called when the form is shown.
        /// </summary>
        /// <param name="e">EventArgs.</param>
        protected override void OnShown(EventArgs e)
        {
            // Give it a chance to draw then we'll get to work
            Thread.Sleep(500);
            // The connection step starts as soon as the form is first shown, after a 500 ms pause
            // on the UI thread.
            ConnectToController1();
        }

        /// <summary>
        /// Connect to controller 1 and start the read thread
        /// </summary>
        /// <returns>True on success, otherwise false.</returns>
        protected bool ConnectToController1()
        {
            // Marks the connection step as running with a yellow LED; Next stays disabled until
            // Connection1Complete enables it again.
            this.headerLabel.Text = "Connecting to Telnet on Controller 1...";
            m_progressStatus = ProgressStatusLogs.connectTelnet1;
            connectTelnet1Status.ImageIndex = YELLOW;
            nextButton.Enabled = false;
            // A fresh connection object is made on every call, including from Retry and Reconnect,
            // and becomes the one used by the reader thread and the Enter button.
            m_connection1 = new ThreadConnectionToMSeries(m_username, m_password, m_addressCtrl1);
            m_currentConnection = m_connection1;

            // A new progress dialog replaces any earlier one, and the later steps reuse this
            // instance.
            m_progressBar = new CProgressBarForm();
            m_progressBar.EnableCancel = true;
            m_progressBar.Refresh();

            m_progressBar.SetText("Connecting to host: " + m_addressCtrl1);

            try
            {
                // The handlers are attached before the worker starts, so an early error or
                // completion event is not missed.
                ConnectTelnet1Subscribe(m_connection1);
                Thread t = new Thread(m_connection1.ConnectToHost);
                t.Start();
                // ShowDialog blocks here while still pumping messages, so the worker's Invoke
                // calls can run. Connection1Complete or Connection1Error then hides the dialog,
                // which ends this call.
                m_progressBar.ShowDialog();

                // Give the thread a chance to die...
                t.Join(JOIN_TIMEOUT);

                // Create a thread to read from the socket
                if (m_readThread != null && m_readThread.ThreadState == ThreadState.Running)
                {
                    // Any earlier reader is stopped, so only one thread reads from the current
                    // connection.
                    m_readThread.Abort();
                }

                // The reader is started whether the connection succeeded or failed; ReadTextLoop
                // stops itself once a read returns zero or less.
                m_readThread = new Thread(ReadTextLoop);
                m_readThread.Start();
                // Only a completion handler enables Next, so a successful connection goes straight
                // on into RequestLogs. After an error, the step stays current for Retry.
                if (this.nextButton.Enabled)
                {
                    nextButtonClick();
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown on this thread, including from ShowDialog, are printed in the
                // console box and reported as false; exceptions raised on the worker thread are
                // not caught here.
                UpdateOutput(Environment.NewLine + e.ToString() + Environment.NewLine);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Operation to request logs.
        /// </summary>
        /// <returns>True on success, otherwise false.</returns>
        protected bool RequestLogs()
        {
            // Marks the request step as running and blocks in the progress dialog until one of its
            // handlers hides it.
            this.headerLabel.Text = "Requesting Logs...";
            m_progressStatus = ProgressStatusLogs.requestLogs;
            this.requestLogsStatus.ImageIndex = YELLOW;
            this.nextButton.Enabled = false;
            // Emptying the buffer means ProcessNewText looks for an exit status only in text read
            // during this attempt.
            this.m_gatherLogsBuffer = string.Empty;

            try
            {                
                // Completion can come two ways: from the connection's own complete or error event,
                // or from ProcessNewText finding an exit status in the text the reader thread
                // reads. Either path hides the progress dialog.
                RequestLogsSubscribe(m_connection1);
                Thread t = new Thread(m_connection1.RequestLogs);
                t.Start();

                // m_progressBar is the dialog made by ConnectToController1, so this step assumes a
                // connection attempt has already run.
                m_progressBar.SetText("Requesting Logs from RAID...");
                m_progressBar.ShowDialog();

                // Give the thread a chance to die...
                t.Join(JOIN_TIMEOUT);
                // On success this chains into GatherLogs, because RequestLogsComplete turned the
                // LED green and enabled Next.
                if (this.nextButton.Enabled)
                {
                    nextButtonClick();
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
        /// Operation to gather logs.
        /// </summary>
        /// <returns>True on success, otherwise false.</returns>
        protected bool GatherLogs()
        {
            // Marks the download step as running, then follows the same start, wait and advance
            // pattern as RequestLogs.
            this.headerLabel.Text = "Downloading Logs via FTP...";
            m_progressStatus = ProgressStatusLogs.gatherLogs;
            this.gatherLogsStatus.ImageIndex = YELLOW;
            this.nextButton.Enabled = false;

            try
            {
                GatherLogsSubscribe(m_connection1);
                // The header text is echoed into the console, so the start of the download shows
                // up among the controller output.
                UpdateOutput(headerLabel.Text + Environment.NewLine);

                // DownloadLogs runs on its own thread while the modal dialog keeps the UI
                // responsive; GatherLogsComplete or GatherLogsError hides the dialog.
                Thread t = new Thread(m_connection1.DownloadLogs);
                t.Start();

                m_progressBar.SetText(headerLabel.Text);
                m_progressBar.ShowDialog();

                // Give the thread a chance to die...
                t.Join(JOIN_TIMEOUT);
                // After a successful download this chains into TaskComplete.
                if (this.nextButton.Enabled)
                {
                    nextButtonClick();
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
        /// Operation completion actions.
        /// </summary>
        protected void TaskComplete()
        {
            // Once the status is Done, Retry, Next and Reconnect match no case and do nothing
            // further.
            headerLabel.Text = "Log Gathering Complete...";
            m_progressStatus = ProgressStatusLogs.Done;
            finishStatus.ImageIndex = GREEN;

            // Answering Yes closes the form; either way, Next is disabled afterwards.
            if (DialogResult.Yes == MessageBox.Show(
                this,
                "The logs have been gathered successful. Do you want to close this Window?", 
                "M-Series",
                MessageBoxButtons.YesNo, 
                MessageBoxIcon.Information))
            {
                this.Close();
            }

            nextButton.Enabled = false;
        }

        /// <summary>
        /// Hook up connection to controller 1 system events.
        /// </summary>
        /// <param name="connection">ThreadConnectionToMSeries. The thread object.</param>
        public void ConnectTelnet1Subscribe(ThreadConnectionToMSeries connection)
        {
            // onUpdateConsole is hooked only here, so console messages raised by the connection
            // object reach the output box from the connection step on.
            connection.onConnectError += onConnection1Error;
            connection.onConnectComplete += onConnection1Complete;
            connection.onUpdateConsole += onUpdateOutput;
        }

        /// <summary>
        /// Hook up requet logs system events.
        /// </summary>
        /// <param name="connection">ThreadConnectionToMSeries. The thread object.</param>
        public void RequestLogsSubscribe(ThreadConnectionToMSeries connection)
        {
            // The request-step handlers fire on the worker thread and marshal their work to the UI
            // thread.
            connection.onRequestLogsError += onRequestLogsError;
            connection.onRequestLogsComplete += onRequestLogsComplete;
        }

        /// <summary>
        /// Hook up gather logs system events.
        /// </summary>
        /// <param name="connection">ThreadConnectionToMSeries. The thread object.</param>
        public void GatherLogsSubscribe(ThreadConnectionToMSeries connection)
        {
            // The download-step handlers fire on the worker thread and marshal their work to the
            // UI thread.
            connection.onDownloadLogsError += onGatherLogsError;
            connection.onDownloadLogsComplete += onGatherLogsComplete;
        }

        #region Connect Event Handlers

        /// <summary>
        /// On controller 1 connection error event handler.
        /// </summary>
        /// <param name="connectionThread">ThreadConnectionToMSeries. The thread object.</param>
        /// <param name="args">MsgEventArgs. The system event object.</param>
        protected void onConnection1Error(object connectionThread, MsgEventArgs args)
        {
            // Raised on the worker thread; Invoke runs Connection1Error on the UI thread and
            // blocks the worker until it returns.
            Connection1ErrorDelegate showError = new Connection1ErrorDelegate(Connection1Error);
            Invoke(showError, args.Message);
        }

        /// <summary>
        /// On controller 1 connection completion event handler.
        /// </summary>
        /// <param name="connectionThread">ThreadConnectionToMSeries. The thread object.</param>
        /// <param name="args">EventArgs. The system event object.</param>
        protected void onConnection1Complete(object connectionThread, EventArgs args)
        {
            // Connection1Complete runs on the UI thread before the worker continues.
            Connection1CompleteDelegate showDone = new Connection1CompleteDelegate(Connection1Complete);
            Invoke(showDone);
        }

        /// <summary>
        /// On controller 1 request logs error event handler.
        /// </summary>
        /// <param name="connectionThread">ThreadConnectionToMSeries. The thread object.</param>
        /// <param name="args">MsgEventArgs. The system event object.</param>
        protected void onRequestLogsError(object connectionThread, MsgEventArgs args)
        {
            // Runs RequestLogsError on the UI thread with the worker's message.
            RequestLogsErrorDelegate showError = new RequestLogsErrorDelegate(RequestLogsError);
            Invoke(showError, args.Message);
        }

        /// <summary>
        /// On controller 1 request logs completion event handler.
        /// </summary>
        /// <param name="connectionThread">ThreadConnectionToMSeries. The thread object.</param>
        /// <param name="args">EventArgs. The system event object.</param>
        protected void onRequestLogsComplete(object connectionThread, EventArgs args)
        {
            // Runs RequestLogsComplete on the UI thread; the worker waits for it.
            RequestLogsCompleteDelegate showDone = new RequestLogsCompleteDelegate(RequestLogsComplete);
            Invoke(showDone);
        }

        /// <summary>
        /// On controller 1 gather logs error event handler.
        /// </summary>
        /// <param name="connectionThread">ThreadConnectionToMSeries. The thread object.</param>
        /// <param name="args">MsgEventArgs. The system event object.</param>
        protected void onGatherLogsError(object connectionThread, MsgEventArgs args)
        {
            // Runs GatherLogsError on the UI thread with the worker's message.
            GatherLogsErrorDelegate showError = new GatherLogsErrorDelegate(GatherLogsError);
            Invoke(showError, args.Message);
        }

        /// <summary>
        /// On controller 1 gather logs completion event handler.
        /// </summary>
        /// <param name="connectionThread">ThreadConnectionToMSeries. The thread object.</param>
        /// <param name="args">EventArgs. The system event object.</param>
        protected void onGatherLogsComplete(object connectionThread, EventArgs args)
        {
            // Runs GatherLogsComplete on the UI thread; the worker waits for it.
            GatherLogsCompleteDelegate showDone = new GatherLogsCompleteDelegate(GatherLogsComplete);
            Invoke(showDone);
        }

        /// <summary>
        /// On controller 1 update event handler. 
        /// </summary>
        /// <param name="connectionThread">ThreadConnectionToMSeries. The thread object.</param>
        /// <param name="args">MsgEventArgs. The system event object.</param>
        protected void onUpdateOutput(object connectionThread, MsgEventArgs args)
        {
            // Console text raised by the connection object is appended on the UI thread.
            UpdateOutputDelgate updateOutputText = new UpdateOutputDelgate(UpdateOutput);
            Invoke(updateOutputText, args.Message);
        }

        #endregion Event Handlers

        #region UI Update

        /// <summary>
        /// Updat the connection status image.
        /// </summary>
        protected void Connection1Error(string errorMessage)
        {
            // The console message names the controller 1 address and then gives the worker's error
            // text.
            string text = Environment.NewLine + "Could not connect to host " 
            +"'" + this.m_addressCtrl1 + "'."
            +Environment.NewLine + errorMessage;
            this.headerLabel.Text = "Could not connect to the Primary Controller";

            // Hide the progress bar
            this.nextButton.Enabled = false;
            // Hiding the visible dialog ends the ShowDialog call in ConnectToController1; because
            // Next stays disabled, that method does not advance.
            if (m_progressBar != null && m_progressBar.Visible == true)
            {
                m_progressBar.Hide();
            }
            UpdateOutput(text);
            // A red LED leaves the step current, so Retry or Reconnect can run the connection
            // again.
            this.connectTelnet1Status.ImageIndex = RED;
        }

        /// <summary>
        /// Updat the connection status image.
        /// </summary>
        protected void Connection1Complete()
        {
            // A green LED plus an enabled Next is the pair nextButtonClick needs before it moves
            // on to RequestLogs.
            this.connectTelnet1Status.ImageIndex = GREEN;
            this.nextButton.Enabled = true;

            // Hide the progress bar
            if (m_progressBar != null && m_progressBar.Visible == true)
            {
                m_progressBar.Hide();
            }
        }

        /// <summary>
        /// Updat the success image.
        /// </summary>
        protected void RequestLogsComplete()
        {
            // Done
            this.requestLogsStatus.ImageIndex = GREEN;
            // Reached either from the connection's complete event or from ProcessNewText on seeing
            // ExitStatus:0.
            this.nextButton.Enabled = true;

            // Hide the progress bar
            if (m_progressBar != null && m_progressBar.Visible == true)
            {
                m_progressBar.Hide();
            }
        }

        /// <summary>
        /// Updat the error image.
        /// </summary>
        /// <param name="errorMessage">String. The error message from the thread.</param>
        protected void RequestLogsError(string errorMessage)
        {
            // Reached from the connection's error event, or from ProcessNewText with the text
            // Unknown exit status when the marker is present without a 0 after it.
            this.requestLogsStatus.ImageIndex = RED;
            this.nextButton.Enabled = false;
            string text = "Failed to request logs." + Environment.NewLine 
                + errorMessage;
            UpdateOutput(text);

            // Hide the progress bar
            if (m_progressBar != null && m_progressBar.Visible == true)
            {
                m_progressBar.Hide();
            }
        }

        /// <summary>
        /// Update the success image.
        /// </summary>
        protected void GatherLogsComplete()
        {
            // Done
            gatherLogsStatus.ImageIndex = GREEN;
            // Enables the chain from GatherLogs into TaskComplete.
            nextButton.Enabled = true;

            // Hide the progress bar
            if (m_progressBar != null && m_progressBar.Visible == true)
            {
                m_progressBar.Hide();
            }
        }

        /// <summary>
        /// Update the error image.
        /// </summary>
        /// <param name="errorMessage">String. The error message from the thread.</param>
        protected void GatherLogsError(string errorMessage)
        {
            string text = "Downloading logs from RAID..." + Environment.NewLine
                + errorMessage;
            UpdateOutput(text);
            // A red LED with Next disabled keeps the step on gatherLogs, so Retry reruns the
            // download.
            this.gatherLogsStatus.ImageIndex = RED;
            this.nextButton.Enabled = false;

            // Hide the progress bar
            if (m_progressBar != null && m_progressBar.Visible == true)
            {
                m_progressBar.Hide();
            }
        }

        /// <summary>
        /// Update the console output box with the string passed in.
        /// </summary>
        /// <param name="newText">String. The new text.</param>
        protected void UpdateOutput(string newText)
        {
            // Must run on the UI thread; the worker and reader threads reach it through Invoke.
            // Appending raises outBox_TextChanged, which may trim the oldest text. The caret is
            // then moved to the end so ScrollToCaret keeps the newest output in view, and Refresh
            // repaints at once.
            this.outBox.Text += newText;
            this.outBox.SelectionStart = outBox.Text.Length;
            this.outBox.ScrollToCaret();
            this.outBox.Refresh();
        }

        #endregion UI Update

        /// <summary>
        /// Call back to be called if the mode 1 connection successfully completed
        /// </summary>
        /// <param name="expand">Callers Object</param>
        /// <param name="args">Message Args</param>
        public void onUploadMode1Success(object expand, MsgEventArgs args)
        {
            // Hide the progress bar
            if (m_progressBar != null && m_progressBar.Visible == true)
            {
                // Has the same effect as Connection1Complete but touches the controls without
                // Invoke, so it must be called on the UI thread.
                m_progressBar.Hide();
            }

            connectTelnet1Status.ImageIndex = GREEN;
            nextButton.Enabled = true;
        }

        /// <summary>
        /// Read text operation.
        /// </summary>
        public void ReadTextLoop()
        {
            // Runs on m_readThread until a read returns zero or less, or until the thread is
            // aborted.
            while (true)
            {
                string newText = string.Empty;

                // Reads with a limit of 4096 into newText; a result of zero or less is taken as
                // the connection being gone and ends the loop after one message.
                if (m_currentConnection.ReadText(ref newText, 4096u) <= 0)
                {
                    Invoke(new UpdateOutputDelgate(UpdateOutput), Environment.NewLine + "No socket connection to read from." + Environment.NewLine);
                    break;
                }

                // Invoke blocks this thread until the box is updated, so chunks appear in the
                // order they were read.
                Invoke(new UpdateOutputDelgate(UpdateOutput), newText);
                // ProcessNewText runs on this reader thread, not the UI thread, and uses Invoke
                // for any control it touches.
                ProcessNewText(newText);
            }
        }

        /// <summary>
        /// Processes the new console data.
        /// </summary>
        /// <param name="newText">The new console data.</param>
        protected void ProcessNewText(string newText)
        {
            // Only the request step inspects console text; every other step ignores it.
            switch (m_progressStatus)
            {
                case ProgressStatusLogs.requestLogs:
                    {
                        // Text is accumulated because the marker may be split across reads, for
                        // example ExitStatus: in one chunk and 0 in the next; each check runs over
                        // the whole buffer.
                        m_gatherLogsBuffer += newText;

                        // Look for the exit status.
                        if (m_gatherLogsBuffer.Contains("ExitStatus:"))
                        {
                            // ExitStatus:0 counts as success; any other text after the marker is
                            // reported as an error.
                            if (m_gatherLogsBuffer.Contains("ExitStatus:0"))
                            {
                                RequestLogsCompleteDelegate showDone = new RequestLogsCompleteDelegate(RequestLogsComplete);
                                Invoke(showDone);
                            }
                            else
                            {
                                RequestLogsErrorDelegate showError = new RequestLogsErrorDelegate(RequestLogsError);
                                Invoke(showError, "Unknown exit status.");
                            }
                            break;
                        }
                        break;
                    }
            }
        }

        #region User Inteface Event Handlers

        private void inBox_TextChanged(object sender, EventArgs e)
        {

        }

        private void enterButton_Click(object sender, EventArgs e)
        {
            // Send the data to the system.
            if (m_currentConnection == null)
            {
                UpdateOutput("Not Connected...");
                return;
            }
            else
            {
                // Sends the input text as it stands. The input is cleared only after a send; with
                // no connection, Not Connected... is printed and the text is kept.
                this.m_currentConnection.SendText(inBox.Text);
            }

            inBox.Text = string.Empty;
        }

        private void outBox_TextChanged(object sender, EventArgs e)
        {
            // Keep the buffer to a reasonable size so we don't pull up too much memeory
            if (outBox.Text.Length > 124 * 1024)
            {
                // Above 124 * 1024 = 126,976 characters, the oldest 8,192 characters are dropped;
                // for example, 127,000 characters become 118,808. Setting Text raises this event
                // again, but the shorter text is under the limit, so it stops there.
                outBox.Text = outBox.Text.Substring(8 * 1024);
            }
        }

        private void manualCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Manual entry is allowed only while the box is checked; the automated steps run
            // either way.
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

        private void retryButton_Click(object sender, EventArgs e)
        {
            // Reruns whichever step is current, and begin and Done match no case. Only the
            // connection step clears the console first.
            switch (m_progressStatus)
            {
                case ProgressStatusLogs.connectTelnet1:
                    outBox.Text = string.Empty;
                    this.ConnectToController1();
                    break;
                case ProgressStatusLogs.requestLogs:
                    RequestLogs();
                    break;
                case ProgressStatusLogs.gatherLogs:
                    GatherLogs();
                    break;
            }
        }

        private void nextButton_Click(object sender, EventArgs e)
        {
            nextButtonClick();
        }

        /// <summary>
        /// Operational command to go to the next step in the log gathering process.
        /// </summary>
        private void nextButtonClick()
        {
            // Advances only when the current step's LED is green, so a failed or still-running
            // step cannot be skipped. Both the Next button and the auto-advance at the end of each
            // step come through here.
            switch (m_progressStatus)
            {
                case ProgressStatusLogs.connectTelnet1:
                    if (connectTelnet1Status.ImageIndex == GREEN)
                    {
                        RequestLogs();
                    }
                    break;
                case ProgressStatusLogs.requestLogs:
                    if (requestLogsStatus.ImageIndex == GREEN)
                    {
                        GatherLogs();
                    }
                    break;
                case ProgressStatusLogs.gatherLogs:
                    if (gatherLogsStatus.ImageIndex == GREEN)
                    {
                        TaskComplete();
                    }
                    break;
            }
        }

        private void reconnectButton_Click(object sender, EventArgs e)
        {
            // The step is saved because ConnectToController1 resets m_progressStatus to
            // connectTelnet1 and may chain on through later steps. Restoring it afterwards puts
            // Retry and Next back on the step that was current before.
            ProgressStatusLogs temp = m_progressStatus;
            switch (m_progressStatus)
            {
                case ProgressStatusLogs.connectTelnet1:
                case ProgressStatusLogs.requestLogs:
                case ProgressStatusLogs.gatherLogs:
                    {
                        ConnectToController1();
                        m_progressStatus = temp;
                        break;
                    }
            }
        }
        #endregion User Inteface Event Handlers

        #region Delegates

        /// <summary>
        /// Signatures used with Invoke to run the UI update methods on the UI thread.
        /// </summary>
        private delegate void Connection1CompleteDelegate();
        private delegate void Connection1ErrorDelegate(string errorMessage);
        private delegate void GatherLogsCompleteDelegate();
        private delegate void GatherLogsErrorDelegate(string errorMessage);
        private delegate void RequestLogsCompleteDelegate();
        private delegate void RequestLogsErrorDelegate(string errorMessage);
        private delegate void UpdateOutputDelgate(string newText);

        #endregion Delegates

        #endregion Class Implementation
    }
}
