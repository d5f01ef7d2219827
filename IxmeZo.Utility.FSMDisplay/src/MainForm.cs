/*
 * Runs a single-instance window that shows one or two FsmDisplay panes. Main refuses to start a
 * second copy and checks the argument count. The constructor then registers an HTTP remoting
 * channel and calls InitializeDisplay, which takes host names and credentials from the command
 * line, a login dialog or the registry. A second pane is added only when a partner host is known.
 * Closing the form stops each pane's monitor before disposing it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Windows.Forms;
using Microsoft.Win32;
using IxmeZo.Mseries.Security;

namespace IxmeZo.Utility.FSMDisplay
{
	public class MainForm : System.Windows.Forms.Form
	{
		private const string REGVAL_REDUNDANT_FSM = "RedundantFSM";	// file system manager

		private FsmDisplay fsmDisplay1;
		private FsmDisplay fsmDisplay2;
		private System.Diagnostics.EventLog log;

		public static int sanConfigPort;
		
		[STAThread]
		static void Main()
		{

			#region Check that there is no other instance of the application running.

			bool createdNew = false;

			// The per-user app data path names the mutex, so each user gets their own
			// single-instance check. Backslashes are replaced because Windows reserves them in
			// object names for the Global or Local prefix.
			string sApplicationMutexName = Application.UserAppDataPath.Replace("\\", "_");

			System.Threading.Mutex m = new System.Threading.Mutex(true, sApplicationMutexName, out createdNew);
				
			if(!createdNew)
			{
				MessageBox.Show("There is already an instance of this application running.");
				return;
			}

			#endregion
                        
                        string[] args = System.Environment.GetCommandLineArgs();

                        int i = args.Length - 1; // Don't count the executable name

                        // Accepted argument counts are 0, 1 (host), 2 (host, remote), 4 (host,
                        // user, password, domain) and 5 (host, remote, user, password, domain). A
                        // count of 3 or more than 5 exits without a message.
                        if((3 == i) || (i > 5))
                            return;
			
			try
			{
			// The constructor calls InitializeDisplay, so a SecurityException from the first
			// pane's Initialize ends up here and closes the application.
			Application.Run(new MainForm());
		}
		catch (System.Security.SecurityException)
		{
			MessageBox.Show("Username/password is not valid.", "Authorization Error");
		}
			// Keeps the mutex reachable until Run returns, so its name stays held for the whole
			// session.
			GC.KeepAlive(m);
		}

		private System.ComponentModel.IContainer components;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			log = new System.Diagnostics.EventLog();
			log.Source = "IxmeZo Server Control Panel";

			CreateHttpChannel();

			// Display the FSMs.
			InitializeDisplay();
		}

		public void CreateHttpChannel()
		{
			// get port to communicate with SanConfigService
			int timeout, idleTime;
			IxmeZo.Utility.ServerUtil.ChannelSettings.GetSANConfigChannelSettings("IxmeZo K2 Config", 
			                                                                            out sanConfigPort, out idleTime, out timeout);

			IDictionary props = new Hashtable();
			// The setting is in seconds and the channel expects milliseconds; for example, 30
			// becomes 30000.
			props["timeout"] = timeout * 1000; // convert seconds to msec

			props["proxyName"] = null;
			props["proxyPort"] = -1;
			// Mono's HTTP remoting client holds on to each call's connection: the default limit of
			// two per host would stall the third call of the first update.
			props["clientConnectionLimit"] = int.MaxValue;

			BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
			BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
			HttpChannel httpChannel = new HttpChannel(props, clientProvider, serverProvider);

			// Register Http Channel with CLR
			ChannelServices.RegisterChannel(httpChannel);
		}

		public void InitializeDisplay()
		{
			string localFsm  = null;
			string remoteFsm = null;

			string [] args = System.Environment.GetCommandLineArgs();
			// Stack(ICollection) pushes items in order, which leaves the last one on top.
			// Reversing first puts the exe name on top, so the pops come out in command-line
			// order.
			Array.Reverse(args);
			Stack parms = new Stack(args);

			// discard this item; it's the name of this exe
			parms.Pop();

			// Read host name args
			if(0 < parms.Count)
				localFsm = parms.Pop() as String;

			// Traced: with 2 arguments, 1 is left after the host is popped, so it is the remote.
			// With 5, 4 are left, so the remote is taken and 3 remain for credentials. With 4, 3
			// are left and there is no remote.
			if(1 == parms.Count || 4 == parms.Count)
				remoteFsm = parms.Pop() as String;

			UserCredentials userCredentials = null;

			if(3 == parms.Count)
			{	// username, password and domain, in the encrypted form SANConfigApp passes them
				string user = parms.Pop() as String;
				string password = parms.Pop() as String;
				string domain = parms.Pop() as String;
				userCredentials = new UserCredentials(user, password, domain, true);
			}
			else
			{
				LoginDlg dlg = new LoginDlg();
				// If the dialog is cancelled, userCredentials stays null and is passed to the
				// panes as null.
				if (DialogResult.OK == dlg.ShowDialog())
				{
					userCredentials = new UserCredentials(dlg.UserName, dlg.Password, dlg.Domain, false);
				}
			}

			// With no host argument, the local machine name is used and the partner host comes
			// from the registry.
			if (null == localFsm)
			{
				RegistryKey regkey;
				bool isDualNode = false;

                try
                {
                    regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        @"Software\IxmeZo Group\MAN"); // opens read-only

                    if (regkey != null)
                    {
                        remoteFsm = (string)regkey.GetValue(REGVAL_REDUNDANT_FSM);
                    }
                }
                catch (Exception)
                {
                }

                // A missing or empty registry value means a single node.
                isDualNode = (null != remoteFsm) && (string.Empty != remoteFsm);

				// check server type
				// SCP should run only in DB server
				try
				{
					bool isDatabaseServer = false;
					using (RegistryKey rkRoles = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\IxmeZo Group\MAN\ServerRoles"))
					{
						if (rkRoles != null)
						{
							string[] valNames = rkRoles.GetValueNames();
							foreach (string name in valNames)
							{
								string val = (string)rkRoles.GetValue(name);
								if (val == 
									IxmeZo.Utility.SANConfig.CommonLib.RoleTypeEnum.RoleDB.ToString())
								{
									isDatabaseServer = true;
									break;
								}
							}
						}
					}
					// A missing ServerRoles key also counts as not a database server. The method
					// then returns before fsmDisplay1 is initialized, but the form is still shown.
					// Any exception while reading the roles is swallowed, and initialization
					// continues.
					if (! isDatabaseServer)
					{
						MessageBox.Show("The local machine is not configured as a K2 database server, so this application " +
										"cannot monitor the local services.", 
										"Error", 
										MessageBoxButtons.OK, 
										MessageBoxIcon.Warning);
						return;
					}
				}
				catch (Exception )
				{
				}

                fsmDisplay1.Initialize(System.Environment.MachineName, userCredentials, isDualNode);
				if (isDualNode)
				{
                    CreateSecondPane(remoteFsm, userCredentials);
				}
			}
			else
			{ // use explicitly set names

				// With explicit names, only the command line decides the second pane; the registry
				// is not read.
				bool isDual = ! (null == remoteFsm);

				// Add the first folder
				fsmDisplay1.Initialize(localFsm, userCredentials, isDual);

				if (isDual)
                    CreateSecondPane(remoteFsm, userCredentials);
			}
		}

		private void CreateSecondPane(string fsmName, UserCredentials userCredentials)
		{
			try
			{
				// The field is assigned before Initialize runs. If Initialize throws
				// SecurityException, the field stays set even though the pane is never added, and
				// closing still stops and disposes it.
				fsmDisplay2 = new FsmDisplay();
				fsmDisplay2.Initialize(fsmName, userCredentials, true);

				fsmDisplay2.Location = new System.Drawing.Point(264, 0);
				fsmDisplay2.Name = "fsmDisplay2";
				fsmDisplay2.Size = new System.Drawing.Size(248, 248);
				fsmDisplay2.TabStop = false;
				this.Controls.Add(fsmDisplay2);

				Label divider = new Label();
				divider.BackColor = Color.DarkGray;
				divider.Location = new Point(253, 0);
				divider.Size = new System.Drawing.Size(5, 252);
				divider.TabStop = false;
				this.Controls.Add(divider);

				// Panes are 248 wide, at x 0 and x 264, with the 5-wide divider at x 253 between
				// them.
				this.Size = new System.Drawing.Size(528, 280);
			}
			catch (System.Security.SecurityException)
			{
                MessageBox.Show("Username/password is not valid for " + fsmName, "Authorization Error");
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
			this.components = new System.ComponentModel.Container();
			this.fsmDisplay1 = new IxmeZo.Utility.FSMDisplay.FsmDisplay();
			this.SuspendLayout();
			// 
			// fsmDisplay1
			// 
			this.fsmDisplay1.BackColor = System.Drawing.SystemColors.Control;
			this.fsmDisplay1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.fsmDisplay1.Location = new System.Drawing.Point(0, 0);
			this.fsmDisplay1.Name = "fsmDisplay1";
			this.fsmDisplay1.Size = new System.Drawing.Size(248, 248);
			this.fsmDisplay1.TabIndex = 2;
			this.fsmDisplay1.TabStop = false;
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(246, 244);
			this.Controls.Add(this.fsmDisplay1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Name = "MainForm";
			this.Text = "Server Control Panel";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.ResumeLayout(false);

		}
		#endregion

		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Every monitor is told to stop before any pane is disposed.
			fsmDisplay1.RunMonitor = false;
			if (null != fsmDisplay2)
			{
				fsmDisplay2.RunMonitor = false;
			}

			fsmDisplay1.Dispose();
			if (null != fsmDisplay2)
			{
				fsmDisplay2.Dispose();
			}
		}
	}
}
