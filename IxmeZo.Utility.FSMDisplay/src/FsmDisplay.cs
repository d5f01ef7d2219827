/*
 * A user control that shows the health of one named server: status lights and labels for the
 * failover monitor, metadata service and file system server, a message line, and Start and Stop
 * buttons. Initialize stores the name and credentials, prepares the ServerInterface if the host
 * answers a ping or is the local machine, and starts a background thread. That thread marshals
 * PerformUpdate onto the UI thread every three seconds. Each update queries the ServerInterface,
 * stores the three state codes in fields, repaints the lights through UpdateControls and builds a
 * summary text that timed messages fall back to.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using IxmeZo.Mseries.Security;

namespace IxmeZo.Utility.FSMDisplay
{
	public class FsmDisplay : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label fssStatusLabel;
		private System.Windows.Forms.Label fssStatusLight;
		private System.Windows.Forms.Label message;
		private System.Windows.Forms.Label fsmName;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.Label mdStatusLight;
		private System.Windows.Forms.Label mdStatusLabel;
		private System.Windows.Forms.Button startButton;
		private System.Windows.Forms.Button stopButton;
		private System.Windows.Forms.Label fmStatusLight;
		private System.Windows.Forms.Label fmStatusLabel;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Summary text that the message timer puts back after a temporary message; PerformUpdate
		/// and a failed InitializeServerInterface replace it.
		/// </summary>
		private string defaultMsg = "Not connected.";

		/// <summary>
		/// Last known state codes from Globals; they start as unknown until the first successful
		/// query, and the summary and Stop dialog read them.
		/// </summary>
		private int fmState = Globals.StateUnknown;
		private int metadataState = Globals.StateUnknown;
		private int fssState = Globals.StateUnknown;

		/// <summary>
		/// Pause between monitor passes, in milliseconds.
		/// </summary>
		private const int MONITOR_MSECS = 3000;

		private ServerInterface serverInterface;

		private System.Diagnostics.EventLog log;

		private string fsmConnectionName;
		private UserCredentials fsmUserCredentials;
		private bool redundant;
		private bool startInProgress;
		private bool stopInProgress;

		private System.Threading.Thread m_monitorThread;
		/// <summary>
		/// Read on each pass of the monitor loop; clearing it through RunMonitor ends the loop
		/// after the current sleep.
		/// </summary>
		private bool m_bContinue = true;

		private RequestCloseDialog requestCloseDialog;
		private System.Windows.Forms.Timer m_msgTimer;

		public FsmDisplay()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			log = new System.Diagnostics.EventLog();
			log.Source = "IxmeZo Server Control Panel";

			requestCloseDialog = new RequestCloseDialog();

			serverInterface = new ServerInterface();
		}

		/// <summary>
		/// Write-only switch for the monitor thread; setting false lets MonitorThreadFunc exit at
		/// its next loop check.
		/// </summary>
		public bool RunMonitor
		{
			set { m_bContinue = value; }
		}

		/// <summary>
		/// Must be called once before the control is used, because it sets the name that every
		/// later ping and query relies on; the monitor thread starts even when the name is
		/// rejected.
		/// </summary>
		public void Initialize(string name, UserCredentials userCredentials, bool isRedundant)
		{
			redundant = isRedundant;
			// A null or empty name leaves the panel as it is and logs an error instead of
			// contacting any host.
			if (null != name && 0 < name.Length)
			{
				panel1.Visible = true;
				fsmConnectionName = name;

				fsmUserCredentials = userCredentials;

				UpdateName();

				// don't ping localhost
				if (0 != String.Compare(name, System.Environment.MachineName, true))
				{
					// A failed or throwing ping leaves the ServerInterface uninitialized;
					// PerformUpdate retries the initialization later once the host answers.
					try
					{
						Ping pingSender = new Ping();
						PingReply reply = pingSender.Send(name);
						if (reply.Status == IPStatus.Success)
						{
							InitializeServerInterface();
						}
					}
					catch (Exception)
					{
					}
				}
				else
				{ // local host
					InitializeServerInterface();
				}
				
			}
			else
			{
				// Placeholder name, so later pings and name comparisons have a non-null string to
				// work with.
				fsmConnectionName = "<unknown>";
				log.WriteEntry("invalid FSM name: '" + name + "'", System.Diagnostics.EventLogEntryType.Error);
			}

			// Background thread, so it does not keep the process alive after the last foreground
			// thread ends.
			m_monitorThread = new System.Threading.Thread(new System.Threading.ThreadStart(MonitorThreadFunc));
			m_monitorThread.IsBackground = true;
			m_monitorThread.Start();
		}

		/// <summary>
		/// An empty return string means success and triggers an immediate refresh; any other string
		/// becomes the default message, so the error stays on screen after timed messages expire.
		/// </summary>
		private void InitializeServerInterface()
		{
			String msg = serverInterface.Initialize(fsmConnectionName, fsmUserCredentials);

			if (String.Empty == msg)
			{
				PerformUpdate();
			}
			else
			{
				defaultMsg = msg;
				message.Text = defaultMsg;
			}
		}

		/// <summary>
		/// Runs on the UI thread, either directly or through Invoke from the monitor thread,
		/// because it writes to controls.
		/// </summary>
		public void PerformUpdate()
		{
			// A remote host is queried only if it answers a ping; a silent host shows the metadata
			// service as stopped and the failover monitor as unknown, but the file system state is
			// still asked for.
			try
			{
				// don't ping localhost
				if (0 != String.Compare(fsmConnectionName, System.Environment.MachineName, true))
				{
					try
					{
						Ping pingSender = new Ping();
						PingReply reply = pingSender.Send(fsmConnectionName);
						if (reply.Status == IPStatus.Success)
						{
							if (! serverInterface.IsInitialized)
							{
								InitializeServerInterface();
							}
							UpdateMetadataService();
							UpdateFM();
							UpdateFSS();
						}
						else
						{
							UpdateMetadataServiceOffline();
							UpdateFMOffline();
							UpdateFSS();
						}
					}
					catch (Exception)
					{
					}
				}
				else
				{ // local host
					UpdateMetadataService();
					UpdateFM();
					UpdateFSS();
				}
			}
			catch (Exception)
			{
			}

			// Order matters: a primary/backup mismatch is reported ahead of a stopped metadata
			// service. For example, fssState 1 (primary) with fmState 2 (backup) gives the first
			// error even if the metadata service is stopped.
			if (Globals.StatePrimary == fssState && Globals.StateBackup == fmState)
			{
                defaultMsg = "Error: file system is primary and failover monitor is backup.";
			}
			else if (Globals.StateBackup == fssState && Globals.StatePrimary == fmState)
			{
                defaultMsg = "Error: file system is backup and failover monitor is primary.";
			}
			else if (Globals.StateStopped == metadataState)
			{
				defaultMsg = "Error: Metadata Service isn't running.";
			}
			else if (Globals.StatePrimary == fssState)
			{
				defaultMsg = fsmConnectionName + " is the primary FSM.";
			}
			else if (Globals.StateBackup == fssState)
			{
				defaultMsg = fsmConnectionName + " is the backup FSM.";
			}
			else
			{
				defaultMsg = "Unknown state.";
			}

			// This replaces any message set by UpdateFM or UpdateFSS earlier in the same pass.
			AddMessage(defaultMsg);
		}

		public void UpdateFM()
		{
			// The call fills fmState through the out parameter and returns an empty string unless
			// it has something to report.
			string msg = serverInterface.CheckFailOverMonitorState(out fmState);

			UpdateControls(fmState, ref fmStatusLight, ref fmStatusLabel, Globals.FMTitleText);
			// Stop is offered only while the failover monitor reports primary or backup.
			if (Globals.StatePrimary == fmState || Globals.StateBackup == fmState)
			{
				stopButton.Enabled = true;
			}
			else
			{
				stopButton.Enabled = false;
			}

			if (string.Empty != msg)
			{
				AddMessage(msg);
			}
		}

		/// <summary>
		/// Used when a remote host does not answer a ping, so no query is attempted.
		/// </summary>
		public void UpdateFMOffline()
		{
			UpdateControls(Globals.StateUnknown, ref fmStatusLight, ref fmStatusLabel, Globals.FMTitleText);
			stopButton.Enabled = false;
			AddMessage("Failover Monitor is not running");
		}

		public void UpdateMetadataService()
		{
			// The metadata service is reduced to two states, running or stopped; Start is enabled
			// only when it is stopped.
			if (serverInterface.IsRunning(true))
			{
				metadataState = Globals.StateRunning;
			}
			else
			{
				metadataState = Globals.StateStopped;
			}

			UpdateControls(metadataState, ref mdStatusLight, ref mdStatusLabel, Globals.MDTitleText);

			if (Globals.StateRunning == metadataState)
			{
				startButton.Enabled = false;
			}
			else
			{
				startButton.Enabled = true;
			}
		}

		public void UpdateMetadataServiceOffline()
		{
			UpdateControls(Globals.StateStopped, ref mdStatusLight, ref mdStatusLabel, Globals.MDTitleText);
			startButton.Enabled = true;
		}

		/// <summary>
		/// Unlike the other two Update methods, there is no offline version, so PerformUpdate calls
		/// this even when the ping fails.
		/// </summary>
		public void UpdateFSS()
		{
			string msg = serverInterface.CheckFSSState(out fssState);
            UpdateControls(fssState, ref fssStatusLight, ref fssStatusLabel, Globals.FSSTitleText);

			if (string.Empty != msg)
			{
				AddMessage(msg);
			}
		}

		/// <summary>
		/// Maps a state code to a light image and label text. Primary and backup show as such only
		/// in a redundant setup; otherwise both read as running. For example, state 2 with
		/// redundant false gives a green light and "This Failover Monitor is running."
		/// </summary>
		public void UpdateControls(int state, 
		                           ref Label statusLight,  
		                           ref Label statusLabel,
		                           string titleText)
		{
			if (Globals.StatePrimary == state)
			{
				statusLight.ImageIndex = Globals.GraphicGreen;
				if (redundant)
				{
					statusLabel.Text = titleText + Globals.PrimaryText;
				}
				else
				{
					statusLabel.Text = titleText + Globals.RunningText;
				}
			}
			else if (Globals.StateBackup == state)
			{
				statusLight.ImageIndex = Globals.GraphicGreen;
				if (redundant)
				{
					statusLabel.Text = titleText + Globals.BackupText;
				}
				else
				{
					statusLabel.Text = titleText + Globals.RunningText;
				}
			}
			else if (Globals.StateRunning == state)
			{
				statusLight.ImageIndex = Globals.GraphicGreen;
				statusLabel.Text = titleText + Globals.RunningText;
			}
			else if (Globals.StateStopped == state)
			{
				statusLight.ImageIndex = Globals.GraphicRed;
				statusLabel.Text = titleText + Globals.StoppedText;
			}
			else if (Globals.StateStopping == state)
			{
				statusLight.ImageIndex = Globals.GraphicYellow;
                statusLabel.Text = titleText + Globals.StoppingText;
			}
			else if (Globals.StateStarting == state)
			{
				statusLight.ImageIndex = Globals.GraphicYellow;
				statusLabel.Text = titleText + Globals.StartingText;
			}
			else
			{
				// Any code outside the known values, including StateUnknown, falls back to gray.
				statusLight.ImageIndex = Globals.GraphicGray;
				statusLabel.Text = titleText + Globals.UnknownText;
			}
		}

		/// <summary>
		/// The host name is compared without regard to case, which matches the check that skips
		/// pinging the local machine.
		/// </summary>
		public void UpdateName()
		{
			fsmName.Text = fsmConnectionName;
			if (0 == String.Compare(fsmConnectionName, System.Environment.MachineName, true))
			{
				fsmName.Text += " (local)";
			}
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
				// The ServerInterface is disposed along with the designer components, only on the
				// managed dispose path.
				serverInterface.Dispose();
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
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FsmDisplay));
			this.m_msgTimer = new System.Windows.Forms.Timer(this.components);
			this.panel1 = new System.Windows.Forms.Panel();
			this.mdStatusLabel = new System.Windows.Forms.Label();
			this.mdStatusLight = new System.Windows.Forms.Label();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.fssStatusLight = new System.Windows.Forms.Label();
			this.fssStatusLabel = new System.Windows.Forms.Label();
			this.message = new System.Windows.Forms.Label();
			this.startButton = new System.Windows.Forms.Button();
			this.stopButton = new System.Windows.Forms.Button();
			this.fsmName = new System.Windows.Forms.Label();
			this.fmStatusLight = new System.Windows.Forms.Label();
			this.fmStatusLabel = new System.Windows.Forms.Label();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_msgTimer
			// 
			this.m_msgTimer.Interval = 10000;
			this.m_msgTimer.Tick += new System.EventHandler(this.m_msgTimer_Tick);
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.SystemColors.Control;
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel1.Controls.Add(this.fmStatusLight);
			this.panel1.Controls.Add(this.fmStatusLabel);
			this.panel1.Controls.Add(this.mdStatusLabel);
			this.panel1.Controls.Add(this.mdStatusLight);
			this.panel1.Controls.Add(this.fssStatusLight);
			this.panel1.Controls.Add(this.fssStatusLabel);
			this.panel1.Location = new System.Drawing.Point(16, 48);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(216, 104);
			this.panel1.TabIndex = 9;
			// 
			// mdStatusLabel
			// 
			this.mdStatusLabel.Location = new System.Drawing.Point(20, 8);
			this.mdStatusLabel.Name = "mdStatusLabel";
			this.mdStatusLabel.Size = new System.Drawing.Size(188, 16);
			this.mdStatusLabel.TabIndex = 15;
			this.mdStatusLabel.Text = "This Metadata Service is unknown.";
			// 
			// mdStatusLight
			// 
			this.mdStatusLight.ImageIndex = 3;
			this.mdStatusLight.ImageList = this.imageList;
			this.mdStatusLight.Location = new System.Drawing.Point(4, 8);
			this.mdStatusLight.Name = "mdStatusLight";
			this.mdStatusLight.Size = new System.Drawing.Size(16, 16);
			this.mdStatusLight.TabIndex = 14;
			// 
			// imageList
			// 
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList.Images.SetKeyName(0, "");
			this.imageList.Images.SetKeyName(1, "");
			this.imageList.Images.SetKeyName(2, "");
			this.imageList.Images.SetKeyName(3, "");
			// 
			// fssStatusLight
			// 
			this.fssStatusLight.ImageIndex = 3;
			this.fssStatusLight.ImageList = this.imageList;
			this.fssStatusLight.Location = new System.Drawing.Point(4, 65);
			this.fssStatusLight.Name = "fssStatusLight";
			this.fssStatusLight.Size = new System.Drawing.Size(16, 16);
			this.fssStatusLight.TabIndex = 9;
			// 
			// fssStatusLabel
			// 
			this.fssStatusLabel.Location = new System.Drawing.Point(20, 65);
			this.fssStatusLabel.Name = "fssStatusLabel";
			this.fssStatusLabel.Size = new System.Drawing.Size(188, 16);
			this.fssStatusLabel.TabIndex = 6;
			this.fssStatusLabel.Text = "This File System Server is unknown.";
			// 
			// message
			// 
			this.message.BackColor = System.Drawing.SystemColors.Control;
			this.message.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.message.Location = new System.Drawing.Point(4, 211);
			this.message.Name = "message";
			this.message.Size = new System.Drawing.Size(240, 32);
			this.message.TabIndex = 1;
			this.message.Text = "Not connected.";
			this.message.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// startButton
			// 
			this.startButton.BackColor = System.Drawing.SystemColors.ControlLight;
			this.startButton.Enabled = false;
			this.startButton.Location = new System.Drawing.Point(39, 168);
			this.startButton.Name = "startButton";
			this.startButton.Size = new System.Drawing.Size(75, 23);
			this.startButton.TabIndex = 15;
			this.startButton.Text = "Start";
			this.startButton.UseVisualStyleBackColor = false;
			this.startButton.Click += new System.EventHandler(this.startButton_Click);
			// 
			// stopButton
			// 
			this.stopButton.BackColor = System.Drawing.SystemColors.ControlLight;
			this.stopButton.Enabled = false;
			this.stopButton.Location = new System.Drawing.Point(135, 168);
			this.stopButton.Name = "stopButton";
			this.stopButton.Size = new System.Drawing.Size(75, 23);
			this.stopButton.TabIndex = 16;
			this.stopButton.Text = "Stop";
			this.stopButton.UseVisualStyleBackColor = false;
			this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
			// 
			// fsmName
			// 
			this.fsmName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.fsmName.Location = new System.Drawing.Point(8, 10);
			this.fsmName.Name = "fsmName";
			this.fsmName.Size = new System.Drawing.Size(224, 23);
			this.fsmName.TabIndex = 0;
			this.fsmName.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// fmStatusLight
			// 
			this.fmStatusLight.ImageIndex = 3;
			this.fmStatusLight.ImageList = this.imageList;
			this.fmStatusLight.Location = new System.Drawing.Point(4, 35);
			this.fmStatusLight.Name = "fmStatusLight";
			this.fmStatusLight.Size = new System.Drawing.Size(16, 16);
			this.fmStatusLight.TabIndex = 17;
			// 
			// fmStatusLabel
			// 
			this.fmStatusLabel.Location = new System.Drawing.Point(20, 35);
			this.fmStatusLabel.Name = "fmStatusLabel";
			this.fmStatusLabel.Size = new System.Drawing.Size(188, 16);
			this.fmStatusLabel.TabIndex = 16;
			this.fmStatusLabel.Text = "This Failover Monitor is unknown.";
			// 
			// FsmDisplay
			// 
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.fsmName);
			this.Controls.Add(this.stopButton);
			this.Controls.Add(this.startButton);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.message);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Name = "FsmDisplay";
			this.Size = new System.Drawing.Size(248, 248);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// For a remote host, a failed or throwing ping ends the handler without a message or a
		/// start attempt; the local machine skips the ping.
		/// </summary>
		private void startButton_Click(object sender, System.EventArgs e)
		{
			// don't ping localhost
			if (0 != String.Compare(fsmConnectionName, System.Environment.MachineName, true))
			{
				try
				{
					Ping pingSender = new Ping();
					PingReply reply = pingSender.Send(fsmConnectionName);
					if (reply.Status == IPStatus.Success)
					{
						if (!serverInterface.IsInitialized)
						{
							InitializeServerInterface();
						}
					}
					else
					{ // ping failure
						return;
					}
				}
				catch (Exception)
				{ // ping exception
					return;
				}
			}

			// An empty string means the start request was accepted; any other text is shown as the
			// error.
			string error = serverInterface.Start();
			if (0 < error.Length)
			{
				AddMessage(error);
			}
			else
			{
				AddMessage("Starting.");
			}
		}

		/// <summary>
		/// Uses the same reachability gate as Start, then asks for confirmation before stopping
		/// anything.
		/// </summary>
		private void stopButton_Click(object sender, System.EventArgs e)
		{
			// don't ping localhost
			if (0 != String.Compare(fsmConnectionName, System.Environment.MachineName, true))
			{

				try
				{
					Ping pingSender = new Ping();
					PingReply reply = pingSender.Send(fsmConnectionName);
					if (reply.Status == IPStatus.Success)
					{
						if (! serverInterface.IsInitialized)
						{
							InitializeServerInterface();
						}
					}
					else
					{ // ping failure
						return;
					}
				}
				catch (Exception)
				{ // ping exception
					return;
				}
			}

			System.Windows.Forms.DialogResult result;
			// The stronger warning is chosen from the last state that PerformUpdate recorded,
			// which may be up to one monitor interval old.
			if (Globals.StatePrimary == fssState)
			{
				result = System.Windows.Forms.MessageBox.Show(this, "This will shut down the primary FSM, causing a failover\n" +
															   "and increasing system stress.  Do you want to continue?",
															   "Warning!",
															   System.Windows.Forms.MessageBoxButtons.OKCancel,
															   System.Windows.Forms.MessageBoxIcon.Warning);
			}
			else
			{
				result = System.Windows.Forms.MessageBox.Show(this, "This will stop file system and database services.  Are you sure?",
															   "",
															   System.Windows.Forms.MessageBoxButtons.OKCancel);
			}
			// check if user canceled
			if(result == System.Windows.Forms.DialogResult.OK)
			{
				// Runs only after the user confirms with OK; Cancel leaves everything unchanged.
				string error = serverInterface.Stop();
				if (0 < error.Length)
				{
					AddMessage(error);
				}
				else
				{
					AddMessage("Stopping.");
				}
			}
		}

		/// <summary>
		/// Shows a temporary message and starts the timer, whose tick (10 seconds in the designer)
		/// puts defaultMsg back.
		/// </summary>
		private void AddMessage(string msg)
		{
			message.Text = msg;
			m_msgTimer.Start();
		}

		/// <summary>
		/// The timer is not stopped here, so it keeps firing and keeps restoring defaultMsg.
		/// </summary>
		private void m_msgTimer_Tick(object sender, System.EventArgs e)
		{
			message.Text = defaultMsg;
		}

		/// <summary>
		/// Loop run by the background thread; every call to Invoke blocks until the UI thread has
		/// finished PerformUpdate.
		/// </summary>
		private void MonitorThreadFunc()
		{
			while (m_bContinue)
			{
				try
				{
					// Invoke needs a window handle, so passes made before the control is shown or
					// after it is disposed are skipped.
					if (IsHandleCreated && !IsDisposed)
					{
						Invoke(new MethodInvoker(PerformUpdate));
					}
				}
				catch (InvalidOperationException)
				{ // the control was closed meanwhile
				}
				// The sleep sits outside the try, so a pass that fails still waits the full
				// interval before the next one.
				System.Threading.Thread.Sleep(MONITOR_MSECS);
			}
		}
	}
}
