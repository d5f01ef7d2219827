/*
 * Runs a two-step wizard over telnet: it connects to one controller, chosen from two addresses by
 * the disable-primary flag, then sends that controller a disable command and answers its
 * confirmation prompt. Each step starts a worker thread on a ThreadConnectionToMSeries object and
 * then shows a modal progress dialog. The connection's events, or the reader thread's scan of
 * incoming text, mark the step green or red on the UI thread and hide the dialog. When the dialog
 * closes, an enabled Next button carries the wizard to the next step. m_progressStatus selects
 * what Retry, Reconnect, Next and the text scanner do, and the status lamps' ImageIndex values are
 * read back as step results.
 */
namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
    using System;
    using System.Windows.Forms;


    /// <summary>
    ///  Form to disable a controller of an M-Series chassis
    /// </summary>
    public class CMSeriesDisableControllerForm : Form
    {
        /// <summary>
        /// Status light constant for: grey
        /// </summary>
        private const int GRAY = 0;

        /// <summary>
        /// Status light constant for: Green
        /// </summary>
        private const int GREEN = 1;

        /// <summary>
        /// Status light constant for: Red
        /// </summary>
        private const int RED = 2;

        /// <summary>
        /// Status light constant for: Yellow
        /// </summary>
        private const int YELLOW = 3;

        /// <summary>
        /// Timeout used for restart
        /// </summary>
        private const int REBOOT_TIMEOUT = 60;

        /// <summary>
        /// store user name
        /// </summary>
        protected string m_username;

        /// <summary>
        /// stor password
        /// </summary>
        protected string m_password;

        /// <summary>
        /// store controller A IP address
        /// </summary>
        protected string m_addressCtrl1;

        /// <summary>
        /// store controller B IP address
        /// </summary>
        protected string m_addressCtrl2;

        /// <summary>
        /// current target controller IP address
        /// </summary>
        protected string m_controllerIP;

        /// <summary>
        /// buffer for received Message during disable controller
        /// </summary>
        protected string m_disableControllerBuffer;

        /// <summary>
        /// keep track of progress
        /// </summary>
        protected ProgressStatusController m_progressStatus;

        /// <summary>
        /// thread to continuously read messages from host
        /// </summary>
        protected System.Threading.Thread m_readThread;

        /// <summary>
        /// thread to start disabling controller
        /// </summary>
        protected System.Threading.Thread m_disableControllerThread;

        /// <summary>
        /// flag to indicate if M-Series is redundant
        /// </summary>
        protected bool m_redundant;

        /// <summary>
        /// flag to indicate disable controller started
        /// </summary>
        protected bool m_disableControllerStarted;

        /// <summary>
        /// flag to indicate if primary controller disable or secondary controller
        /// </summary>
        protected bool m_disablePrimary;

        /// <summary>
        /// CProgressBarForm instance
        /// </summary>
        protected CProgressBarForm m_progressBar;

        /// <summary>
        /// Thread instance for Controller 1
        /// </summary>
        protected ThreadConnectionToMSeries m_connection1;

        /// <summary>
        /// Thread instance for Controller 2
        /// </summary>
        protected ThreadConnectionToMSeries m_connection2;

        /// <summary>
        /// Thread instance referencing current controller
        /// </summary>
        protected ThreadConnectionToMSeries m_currentConnection;

        /// <summary>
        /// Container owning components that need disposal, such as the status image list.
        /// </summary>
        private System.ComponentModel.IContainer components;
        
        private System.Windows.Forms.Label headerLabel;
        private System.Windows.Forms.TextBox outBox;
        private System.Windows.Forms.TextBox inBox;
        
        private System.Windows.Forms.Button enterButton;
        private System.Windows.Forms.CheckBox manualCheckBox;
        private System.Windows.Forms.Button retryButton;
        private System.Windows.Forms.Button nextButton;
        /// <summary>
        /// The lamps are state as well as display: nextButtonClick advances only when this lamp, or
        /// requestLogsStatus for the disable step, has ImageIndex GREEN.
        /// </summary>
        private System.Windows.Forms.Label connectTelnet1Status;
        private System.Windows.Forms.Label connectTelnet1Label;
        /// <summary>
        /// Its lamp, requestLogsStatus, shows the result of the disable step.
        /// </summary>
        private System.Windows.Forms.Label requestLogsLabel;
        /// <summary>
        /// Its images are keyed in the order gray, green, red, yellow, so the GRAY, GREEN, RED and
        /// YELLOW constants are used directly as ImageIndex values.
        /// </summary>
        private System.Windows.Forms.ImageList statusImageList;
        private System.Windows.Forms.Label requestLogsStatus;
        private System.Windows.Forms.Button reconnectButton;
        private System.Windows.Forms.Label finishStatus;
        private System.Windows.Forms.Label finishLabel;

        /// <summary>
        /// Milliseconds (10 s) that every Join in this form waits before giving up on a worker
        /// thread.
        /// </summary>
        private const int JOIN_TIMEOUT = 10000;

        /// <summary>
        /// Perform cleanup.
        /// </summary>
        /// <param name="disposing">signifies object being disposed</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            // The reader and its telnet session end with the form.
            if (disposing && this.m_readThread != null)
            {
                // The reader is aborted, its connection is disconnected, and the join is bounded,
                // so closing the form waits at most 10 s for the reader.
                this.m_readThread.Abort();
                this.m_currentConnection.Disconnect();
                this.m_readThread.Join(JOIN_TIMEOUT);
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(
                typeof(CMSeriesDisableControllerForm));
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
            this.requestLogsLabel = new System.Windows.Forms.Label();
            this.requestLogsStatus = new System.Windows.Forms.Label();
            this.reconnectButton = new System.Windows.Forms.Button();
            this.finishStatus = new System.Windows.Forms.Label();
            this.finishLabel = new System.Windows.Forms.Label();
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
            this.outBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top 
            | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.outBox.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.outBox.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point,
                ((byte)(0)));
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
            this.connectTelnet1Status.Location = new System.Drawing.Point(27, 54);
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
            this.connectTelnet1Label.Location = new System.Drawing.Point(45, 53);
            this.connectTelnet1Label.Name = "connectTelnet1Label";
            this.connectTelnet1Label.Size = new System.Drawing.Size(115, 13);
            this.connectTelnet1Label.TabIndex = 25;
            this.connectTelnet1Label.Text = "Connect to Controller 1";
            // 
            // requestLogsLabel
            // 
            this.requestLogsLabel.AutoSize = true;
            this.requestLogsLabel.Location = new System.Drawing.Point(45, 75);
            this.requestLogsLabel.Name = "requestLogsLabel";
            this.requestLogsLabel.Size = new System.Drawing.Size(73, 13);
            this.requestLogsLabel.TabIndex = 26;
            this.requestLogsLabel.Text = "Request Logs";
            // 
            // requestLogsStatus
            // 
            this.requestLogsStatus.ImageIndex = 0;
            this.requestLogsStatus.ImageList = this.statusImageList;
            this.requestLogsStatus.Location = new System.Drawing.Point(27, 75);
            this.requestLogsStatus.Name = "requestLogsStatus";
            this.requestLogsStatus.Size = new System.Drawing.Size(12, 12);
            this.requestLogsStatus.TabIndex = 30;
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
            // finishStatus
            // 
            this.finishStatus.ImageIndex = 0;
            this.finishStatus.ImageList = this.statusImageList;
            this.finishStatus.Location = new System.Drawing.Point(27, 98);
            this.finishStatus.Name = "finishStatus";
            this.finishStatus.Size = new System.Drawing.Size(12, 12);
            this.finishStatus.TabIndex = 42;
            // 
            // finishLabel
            // 
            this.finishLabel.AutoSize = true;
            this.finishLabel.Location = new System.Drawing.Point(45, 97);
            this.finishLabel.Name = "finishLabel";
            this.finishLabel.Size = new System.Drawing.Size(51, 13);
            this.finishLabel.TabIndex = 39;
            this.finishLabel.Text = "Complete";
            // 
            // CMSeriesDisableControllerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1011, 302);
            this.Controls.Add(this.finishStatus);
            this.Controls.Add(this.finishLabel);
            this.Controls.Add(this.reconnectButton);
            this.Controls.Add(this.requestLogsStatus);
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
            this.MinimumSize = new System.Drawing.Size(800, 340);
            this.Name = "CMSeriesDisableControllerForm";
            this.Text = "M-Series Gather Logs";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Initializes GUI Controls with Incoming Data
        /// Sets Private User Defined Variables to those
        /// Passed in Construcctor
        /// </summary>
        /// <param name="username">user name</param>
        /// <param name="password">password</param>
        /// <param name="addressCtrl1">controller 1 IP address</param>
        /// <param name="addressCtrl2">controller 2 IP address</param>
        /// <param name="disablePrimary">flag to indicate disable primary controller or secondary controller</param>
        public CMSeriesDisableControllerForm(string username, string password, string addressCtrl1, string addressCtrl2,
            bool disablePrimary)
        {
            // Controls must exist before the constructor sets their Enabled state and hooks
            // inBox.KeyDown below.
            this.InitializeComponent();

            this.m_username = username;
            this.m_password = password;
            this.m_addressCtrl1 = addressCtrl1;
            this.m_addressCtrl2 = addressCtrl2;
            this.m_disablePrimary = disablePrimary;
            // Only this address is ever connected to: controller 1 when disabling the primary,
            // otherwise controller 2.
            this.m_controllerIP = this.m_disablePrimary ? this.m_addressCtrl1 : this.m_addressCtrl2;
            this.m_disableControllerBuffer = string.Empty;

            this.m_progressBar = null;

            this.m_connection1 = null;
            this.m_connection2 = null;
            this.m_currentConnection = null;

            this.m_readThread = null;
            this.m_disableControllerThread = null;

            this.m_disableControllerStarted = false;

            // Set true only when a second controller address is given.
            this.m_redundant = !string.IsNullOrEmpty(addressCtrl2);

            // Mirrors manualCheckBox_CheckedChanged so the input box starts in the state the check
            // box shows.
            if (this.manualCheckBox.Checked)
            {
                this.inBox.Enabled = true;
                this.enterButton.Enabled = true;
            }
            else
            {
                this.inBox.Enabled = false;
                this.enterButton.Enabled = false;
            }

            // Return in the input box acts as a click on Enter, which sends the line to the host.
            this.inBox.KeyDown += (sender, args) =>
                {
                    if (args.KeyCode == Keys.Return)
                    {
                        this.enterButton.PerformClick();
                    }
                };

            // Neither Retry, Reconnect nor Next has a case for begin, so they do nothing until
            // ConnectToController changes the state.
            this.m_progressStatus = ProgressStatusController.begin;
        }

        /// <summary>
        /// Finalize.
        /// </summary>
        ~CMSeriesDisableControllerForm()
        {
            // Stops both worker threads if the form is finalized, waiting up to 10 s for each.
            if (this.m_readThread != null)
            {
                this.m_readThread.Abort();
                this.m_readThread.Join(JOIN_TIMEOUT);
            }

            if (this.m_disableControllerThread != null)
            {
                this.m_disableControllerThread.Abort();
                this.m_disableControllerThread.Join(JOIN_TIMEOUT);
            }
        }

        /// <summary>
        /// Connect and do next task after Show
        /// </summary>
        /// <param name="e">event param</param>
        protected override void OnShown(EventArgs e)
        {
            // The sleep runs on the UI thread, so the form stays unresponsive for that half second
            // before the connection starts.
            System.Threading.Thread.Sleep(500); // add 500 ms delay before connect to host
            this.ConnectToController();
        }

        /// <summary>
        /// Connect to controller.
        /// </summary>
        /// <returns> True for success, else false.</returns>
        protected bool ConnectToController()
        {
            // The controller number is used only in the header text.
            int ctrl = this.m_disablePrimary ? 1 : 2;
            this.headerLabel.Text = "Connecting to Telnet on Controller " + ctrl + "...";
            this.m_progressStatus = ProgressStatusController.connectTelnet1;
            this.connectTelnet1Status.ImageIndex = YELLOW;
            this.nextButton.Enabled = false;

            // 1. Connect to the Controller's Telnet interface
            this.m_connection1 = new ThreadConnectionToMSeries(this.m_username, this.m_password, this.m_controllerIP);
            // The reader loop, the Enter button and Dispose all use m_currentConnection, so it
            // must point at the new connection before the reader starts.
            this.m_currentConnection = this.m_connection1;

            // Show Progress Message
            this.m_progressBar = new CProgressBarForm();
            this.m_progressBar.EnableCancel = true;
            this.m_progressBar.Refresh();
            // This progress dialog is created only here and is reused by DisableController, so
            // ConnectToController must run first.
            this.m_progressBar.SetText("Connecting to host: " + this.m_controllerIP);

            try
            {
                // Handlers are attached before the connect thread starts, so no completion or
                // error event is missed; each call attaches them to a newly created connection.
                this.ConnectTelnet1Subscribe(this.m_connection1);

                System.Threading.Thread connectionThread = new System.Threading.Thread(new
                    System.Threading.ThreadStart(this.m_connection1.ConnectToHost));
                connectionThread.Start();
                // Blocks here until Connection1Complete or Connection1Error hides the dialog.
                // Those handlers arrive through Invoke, which can run because the modal dialog
                // keeps pumping messages.
                this.m_progressBar.ShowDialog(); // This is modal dialog,
                // Gives the connect thread up to 10 s to finish after the dialog closes.
                connectionThread.Join(JOIN_TIMEOUT);

                // create thread to start reading
                if (this.m_readThread != null && this.m_readThread.ThreadState == System.Threading.ThreadState.Running)
                {
                    this.m_readThread.Abort();
                }

                // The reader is started even when the connection failed. It then reports that
                // there is no socket and ends.
                this.m_readThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.ReadTextLoop));
                this.m_readThread.Start();

                // advance to next task automatically if we are waiting on Telnet and connect succeeded
                if (this.nextButton.Enabled)
                {
                    this.nextButtonClick();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from starting the thread or showing the dialog go to the output box,
                // and false is returned.
                this.UpdateOutput(Environment.NewLine + ex.ToString() + Environment.NewLine);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Launch thread to start disabling controller
        /// </summary>
        /// <returns> True for success, else false.</returns>
        protected bool DisableController()
        {
            // As in ConnectToController, the number is used only for display.
            int ctrl = this.m_disablePrimary ? 1 : 2;
            this.headerLabel.Text = "Disabling Controller " + ctrl + "...";
            this.m_progressStatus = ProgressStatusController.disableController;
            this.requestLogsStatus.ImageIndex = YELLOW;
            this.nextButton.Enabled = false;
            // Clearing the buffer and the started flag lets ProcessNewText scan this attempt's
            // output alone and answer the prompt once per attempt.
            this.m_disableControllerBuffer = string.Empty;
            this.m_disableControllerStarted = false;

            try
            {
                // Handlers are attached to the existing connection, so m_connection1 must already
                // be connected.
                this.RequestLogsSubscribe(this.m_connection1);

                // The disable-primary flag chooses which of the connection's disable methods the
                // worker thread runs.
                if (this.m_disablePrimary)
                {
                    this.m_disableControllerThread = new System.Threading.Thread(new
                    System.Threading.ThreadStart(this.m_connection1.DisableController0));
                }
                else
                {
                    this.m_disableControllerThread = new System.Threading.Thread(new
                    System.Threading.ThreadStart(this.m_connection1.DisableController1));
                }
                
                this.m_disableControllerThread.Start();

                this.m_progressBar.SetText("Sending Disable command for controller " + ctrl + "...");
                // Blocks until DisableControllerComplete or DisableControllerError hides the
                // dialog. Either can be triggered by a connection event or by ProcessNewText on
                // the reader thread.
                this.m_progressBar.ShowDialog(); // This is modal dialog,
                this.m_disableControllerThread.Join(JOIN_TIMEOUT);

                // advance to next task automatically if we are waiting on Telnet and disable succeeded
                if (this.nextButton.Enabled)
                {
                    this.nextButtonClick();
                }
            }
            catch (Exception ex)
            {
                this.UpdateOutput(Environment.NewLine + ex.ToString() + Environment.NewLine);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tasks to perform when Connect and Disable Controller Complete
        /// </summary>
        protected void TaskComplete()
        {
            int ctrl = this.m_disablePrimary ? 1 : 2;
            this.headerLabel.Text = "Disable Controller Complete...";
            this.m_progressStatus = ProgressStatusController.Done;
            this.finishStatus.ImageIndex = GREEN;

            // Yes closes the form; with No the form stays open and Next is left disabled, ending
            // the wizard.
            if (System.Windows.Forms.DialogResult.Yes ==
                System.Windows.Forms.MessageBox.Show(
                this,
                "Controller " + ctrl + " has been disabled. Do you want to close this Window?",
                    "M-Series",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Asterisk))
            {
                this.Close();
            }

            this.nextButton.Enabled = false;
        }

        /// <summary>
        /// Subscribe to Connect to Controller1 handlers
        /// </summary>
        /// <param name="connection">connection thread object</param>
        public void ConnectTelnet1Subscribe(ThreadConnectionToMSeries connection)
        {
            // Errors, completion and console text from the connect step are all routed to this
            // form's UI-thread handlers.
            connection.onConnectError += new
                ThreadConnectionToMSeries.ConnectToHostErrorHandler(this.onConnection1Error);
            connection.onConnectComplete += new
                ThreadConnectionToMSeries.ConnectToHostCompleteHandler(this.onConnection1Complete);
            connection.onUpdateConsole += new ThreadConnectionToMSeries.UpdateConsoleHandler(this.onUpdateOutput);
        }

        /// <summary>
        /// Subscribe to request logs and disable controller handlers
        /// </summary>
        /// <param name="connection">connection thread object</param>
        public void RequestLogsSubscribe(ThreadConnectionToMSeries connection)
        {
            // Despite the event names, these handlers drive the disable step's lamp and Next
            // button.
            connection.onRequestLogsError += new ThreadConnectionToMSeries.RequestLogsErrorHandler(this.onRequestLogsError);
            connection.onRequestLogsComplete += new
                ThreadConnectionToMSeries.RequestLogsCompleteHandler(this.onRequestLogsComplete);
        }

        // ThreadConnectionToMSeries subscription handlers

        /// <summary>
        /// Handler for Connection Error connect to controller 1 Event
        /// </summary>
        /// <param name="connectionThread">Connection thread object</param>
        /// <param name="args">Event args.</param>
        protected void onConnection1Error(object connectionThread, MsgEventArgs args)
        {
            // Invoke runs the UI handler synchronously on the form's thread, so the raising worker
            // waits until the lamp and output are updated.
            Connection1ErrorDelegate del = new Connection1ErrorDelegate(this.Connection1Error);
            this.Invoke(del, new object[] { args.Message });
        }

        /// <summary>
        /// Handler for Connection Complete connect to controller 1 Event
        /// </summary>
        /// <param name="connectionThread">Connection thread object</param>
        /// <param name="args">Event args.</param>
        protected void onConnection1Complete(object connectionThread, EventArgs args)
        {
            // Passes an empty argument array because Connection1Complete takes no parameters.
            Connection1CompleteDelegate del = new Connection1CompleteDelegate(this.Connection1Complete);
            this.Invoke(del, new object[] { });
        }

        /// <summary>
        /// Handler for Request Logs Error event
        /// </summary>
        /// <param name="connectionThread">Connection thread object</param>
        /// <param name="args">Event args.</param>
        protected void onRequestLogsError(object connectionThread, MsgEventArgs args)
        {
            // Maps the connection's request-logs error event onto the disable step's error
            // handling.
            DisableControllerErrorDelegate del = new DisableControllerErrorDelegate(this.DisableControllerError);
            this.Invoke(del, new object[] { args.Message });
        }

        /// <summary>
        /// Handler for Request Logs Complete event
        /// </summary>
        /// <param name="connectionThread">Connection thread object</param>
        /// <param name="args">Event args.</param>
        protected void onRequestLogsComplete(object connectionThread, EventArgs args)
        {
            // Maps the request-logs completion event onto the disable step's success handling.
            DisableControllerCompleteDelegate del = new DisableControllerCompleteDelegate(this.DisableControllerComplete);
            this.Invoke(del, new object[] { });
        }

        /// <summary>
        /// Handler for Update console event
        /// </summary>
        /// <param name="connectionThread">Connection thread object</param>
        /// <param name="args">Event args.</param>
        protected void onUpdateOutput(object connectionThread, MsgEventArgs args)
        {
            // Console text from the connection is appended on the UI thread through the same path
            // as text read by ReadTextLoop.
            UpdateOutputDelgate del = new UpdateOutputDelgate(this.UpdateOutput);
            
            this.Invoke(del, new object[] { args.Message });
        }

        // delegate support functions

        /// <summary>
        /// Handler for Controller 1 Connection Error
        /// </summary>
        /// <param name="errorMessage">Error Message</param>
        protected void Connection1Error(string errorMessage)
        {
            string message = Environment.NewLine + "Could not connect to host '" + this.m_controllerIP + "'." +
                Environment.NewLine + errorMessage;
            this.headerLabel.Text = "Could not connect to the Controller";
            this.nextButton.Enabled = false; // explicitly disable 'Next', only retry opportunity to connect in this case
            // Hiding the dialog is what returns ShowDialog in ConnectToController, so an error
            // does not leave the UI blocked.
            if (this.m_progressBar != null)
            {
                if (this.m_progressBar.Visible)
                {
                    this.m_progressBar.Hide();
                }
            }

            this.UpdateOutput(message);
            // With a red lamp, nextButtonClick will not advance; Retry or Reconnect must be used.
            this.connectTelnet1Status.ImageIndex = RED;
        }

        /// <summary>
        /// Handler for Controller 1 Connection Complete
        /// </summary>
        protected void Connection1Complete()
        {
            // The green lamp and the enabled Next together let ConnectToController auto-advance
            // after its dialog closes.
            this.connectTelnet1Status.ImageIndex = GREEN;
            this.nextButton.Enabled = true;
            if (this.m_progressBar != null)
            {
                if (this.m_progressBar.Visible)
                {
                    this.m_progressBar.Hide();
                }
            }
        }

        /// <summary>
        /// Handler for Disable Controller Complete
        /// </summary>
        protected void DisableControllerComplete()
        {
            // Reached either from the connection's completion event or from ProcessNewText when
            // "ExitStatus:0" is seen.
            this.requestLogsStatus.ImageIndex = GREEN;
            this.nextButton.Enabled = true;
            if (this.m_progressBar != null)
            {
                if (this.m_progressBar.Visible)
                {
                    this.m_progressBar.Hide();
                }
            }
        }

        /// <summary>
        /// Handler for Disable Controller Error.
        /// </summary>
        /// <param name="errorMessage">Error message</param>
        protected void DisableControllerError(string errorMessage)
        {
            this.requestLogsStatus.ImageIndex = RED;
            // Next stays disabled, so DisableController does not auto-advance; Retry runs the
            // disable step again.
            this.nextButton.Enabled = false;

            string message = "Failed to disable Controller." + Environment.NewLine + errorMessage;
            this.UpdateOutput(message);
            
            if (this.m_progressBar != null)
            {
                if (this.m_progressBar.Visible)
                {
                    this.m_progressBar.Hide();
                }
            }
        }
        
        /// <summary>
        /// Update output text box
        /// </summary>
        /// <param name="newText">New text to be added.</param>
        protected void UpdateOutput(string newText)
        {
            // Appending raises outBox_TextChanged, which may trim old text before the caret is
            // moved.
            this.outBox.Text += newText;
            // Putting the caret after the last character and scrolling to it keeps the newest text
            // in view.
            this.outBox.SelectionStart = this.outBox.Text.Length;
            this.outBox.ScrollToCaret();
            // Repaints at once rather than waiting for the next paint message.
            this.outBox.Refresh();
        }

        /// <summary>
        /// Looping thread to read text from host
        /// </summary>
        public void ReadTextLoop()
        {
            // Runs on its own thread until a read returns nothing positive; it can also be ended
            // by Abort from Dispose or ConnectToController.
            while (true)
            {
                string recvText = string.Empty;

                // 4096 is passed as the second argument, and a positive return is taken to mean
                // text was received into recvText.
                if (this.m_currentConnection.ReadText(ref recvText, 4096) > 0)
                {
                    // outBox belongs to the UI thread, so the text is appended through Invoke.
                    this.Invoke(new UpdateOutputDelgate(this.UpdateOutput), recvText);
                    // Scanning stays on the reader thread; ProcessNewText uses Invoke for any UI
                    // work it triggers.
                    this.ProcessNewText(recvText);
                }
                else
                {
                    // After this notice the thread ends, and no more host text is read until
                    // ConnectToController starts a new reader.
                    this.Invoke(new UpdateOutputDelgate(this.UpdateOutput), Environment.NewLine + "No socket connection to read from." + Environment.NewLine);
                    return;
                }
            }
        }

        /// <summary>
        /// Check to see if received text is an exit command
        /// </summary>
        /// <param name="newText">new text received from host</param>
        protected void ProcessNewText(string newText)
        {
            // Only the disable step inspects host text; in begin, connectTelnet1 and Done states
            // received text is just displayed.
            switch (this.m_progressStatus)
            {
                case ProgressStatusController.connectTelnet1:
                    {
                        break;
                    }

                case ProgressStatusController.disableController:
                    {
                        // Text accumulates across reads because a prompt or status marker may be
                        // split between two chunks.
                        this.m_disableControllerBuffer += newText;

                        // The exit marker is checked before the prompt, so once an exit status has
                        // arrived no further "Y" is sent.
                        if (this.m_disableControllerBuffer.Contains("ExitStatus:"))
                        {
                            // "ExitStatus:0" counts as success; any other text after "ExitStatus:"
                            // is reported as an unknown exit status.
                            if (this.m_disableControllerBuffer.Contains("ExitStatus:0"))
                            {
                                DisableControllerCompleteDelegate del = new DisableControllerCompleteDelegate(this.DisableControllerComplete);
                                this.Invoke(del, new object[] { });
                            }
                            else
                            {
                                DisableControllerErrorDelegate del = new DisableControllerErrorDelegate(this.DisableControllerError);
                                this.Invoke(del, new object[] { "Unknown exit status." });
                            }
                        }
                        else
                        {
                            // The buffer keeps the prompt after it has been answered, so the
                            // started flag ensures the confirmation is sent only once per attempt.
                            if (this.m_disableControllerBuffer.Contains("May I execute? [(Y)es/(N)o]")
                                && !this.m_disableControllerStarted)
                            {
                                this.m_disableControllerStarted = true;
                                SendYesDelegate del = new SendYesDelegate(this.SendYes);
                                this.Invoke(del, new object[] { });
                            }
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// send Yes to confirm disable operation
        /// </summary>
        public void SendYes()
        {
            // Runs on the UI thread through Invoke from the reader, which waits until this
            // returns. The disable thread gets up to 10 s to finish before its field is reused.
            this.m_disableControllerThread.Join(JOIN_TIMEOUT);

            // The confirmation is sent on a new worker thread stored in the same field, so a later
            // Retry or Finalize handles this thread.
            this.m_disableControllerThread = new System.Threading.Thread(new
                System.Threading.ThreadStart(this.m_connection1.SendYes));
            this.m_disableControllerThread.Start();
        }

        private void inBox_TextChanged(object sender, EventArgs e)
        {
        }

        private void enterButton_Click(object sender, EventArgs e)
        {
            // Before ConnectToController has created a connection there is nowhere to send, so
            // only a notice is shown.
            if (this.m_currentConnection == null)
            {
                this.UpdateOutput("Not Connected...");
                return;
            }

            // Sends the typed line exactly as entered and clears the box for the next command.
            this.m_currentConnection.SendText(this.inBox.Text);
            this.inBox.Text = string.Empty;
        }

        private void outBox_TextChanged(object sender, EventArgs e)
        {
            // Above 124 KiB (126976 chars), which is below MaxLength 131071, the oldest 8192 chars
            // are dropped. For example, 127000 chars become 118808, and that shorter text no
            // longer meets the limit when this handler runs again.
            if (this.outBox.Text.Length > 124 * 1024)
            {
                this.outBox.Text = this.outBox.Text.Substring(8192);
            }
        }

        private void manualCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Manual input is possible only while the box is checked.
            if (this.manualCheckBox.Checked)
            {
                this.inBox.Enabled = true;
                this.enterButton.Enabled = true;
            }
            else
            {
                this.inBox.Enabled = false;
                this.enterButton.Enabled = false;
            }
        }

        private void retryButton_Click(object sender, EventArgs e)
        {
            // Retry repeats the current step: a failed connect starts over with a cleared output
            // box, and a failed disable runs again on the existing connection.
            switch (this.m_progressStatus)
            {
                case ProgressStatusController.connectTelnet1:
                    {
                        this.outBox.Text = string.Empty; // reset text box
                        this.ConnectToController();
                        break;
                    }

                case ProgressStatusController.disableController:
                    {
                        this.DisableController();
                        break;
                    }
            }
        }

        private void nextButton_Click(object sender, EventArgs e)
        {
            this.nextButtonClick();
        }

        /// <summary>
        /// Used by both the Next button and the auto-advance in ConnectToController and
        /// DisableController. The green-lamp checks mean a step moves on only after its own
        /// success.
        /// </summary>
        private void nextButtonClick()
        {
            switch (this.m_progressStatus)
            {
                case ProgressStatusController.connectTelnet1:
                    {
                        if (this.connectTelnet1Status.ImageIndex == GREEN)
                        {
                            this.DisableController();
                        }

                        break;
                    }

                case ProgressStatusController.disableController:
                    {
                        if (this.requestLogsStatus.ImageIndex == GREEN)
                        {
                            this.TaskComplete();
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Reconnect replaces the connection and reader but keeps the output box. If the connect
        /// succeeds, the auto-advance runs DisableController before the saved state is restored.
        /// </summary>
        private void reconnectButton_Click(object sender, EventArgs e)
        {
            // Saving the state matters because ConnectToController sets it to connectTelnet1; for
            // example, a saved disableController state is put back afterwards so Retry still
            // repeats the disable step.
            ProgressStatusController currentStatus = this.m_progressStatus; // save state so we can continue as before
            switch (this.m_progressStatus)
            {
                case ProgressStatusController.connectTelnet1:
                case ProgressStatusController.disableController:
                    {
                        this.ConnectToController();
                        this.m_progressStatus = currentStatus; // restore previous state

                        break;
                    }
            }
        }

        /// <summary>
        /// Delegates to do invoke for cross-thread gui access
        /// </summary>
        private delegate void UpdateOutputDelgate(string newText);

        /// <summary>
        /// Delegates to do invoke for cross-thread gui access
        /// </summary>
        private delegate void Connection1ErrorDelegate(string errorMessage);

        /// <summary>
        /// Delegates to do invoke for cross-thread gui access
        /// </summary>
        private delegate void Connection1CompleteDelegate();

        /// <summary>
        /// Delegates to do invoke for cross-thread gui access
        /// </summary>
        private delegate void DisableControllerErrorDelegate(string errorMessage);

        /// <summary>
        /// Delegates to do invoke for cross-thread gui access
        /// </summary>
        private delegate void DisableControllerCompleteDelegate();

        /// <summary>
        /// Delegates to do invoke for cross-thread gui access
        /// </summary>
        private delegate void SendYesDelegate();
    }
}
