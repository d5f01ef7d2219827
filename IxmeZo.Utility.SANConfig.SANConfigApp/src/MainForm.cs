/*
 * Main window of the K2 configuration tool, plus an event args type that carries a message and a
 * number. Main lets only one copy run, guarded by a named mutex and a lock on a temp file, and
 * refuses to start beside the storage switcher app. On load the form registers HTTP remoting
 * channels from the stored channel settings, stores up to four command-line values, then hands
 * itself to the tree view. Other code fills the K2 System and Device menus through the public add
 * and reset methods, and each toolbar button runs the command delegate kept in its Tag. On
 * closing, the tree view saves the configuration.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Ipc;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters;
using IxmeZo.Utility.ServerUtil;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class MainForm : System.Windows.Forms.Form
	{
        /// <summary>
        /// Public and static, so they can be read without a form instance; both stay zero until
        /// MainForm_Load fills them from the channel settings.
        /// </summary>
        public static int sanConfigPort;
        public static int sanConfigNoTimeoutPort;
        public static int appCenterPort         = 50000;

        private System.Windows.Forms.MenuItem menuItem5;
        private System.Windows.Forms.StatusBar statusBar1;
        private SANTreeView sanTreeView;
        private System.Windows.Forms.Splitter splitterBar;
        public System.Windows.Forms.ToolBar AppToolBar;
        public System.Windows.Forms.MainMenu appMainMenu;
        private System.Windows.Forms.MenuItem fileMenuItem;
        private System.Windows.Forms.MenuItem sanMenuItem;
        private System.Windows.Forms.MenuItem deviceMenuItem;
        private System.Windows.Forms.MenuItem appExit;
        private System.Windows.Forms.MenuItem importSiteConfig;
        private System.Windows.Forms.OpenFileDialog openscsdFileDialog;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MenuItem menuItem4;

        /// <summary>
        /// These four stay empty unless the command line supplies them; ProcessCommandLine sets
        /// them and the read-only properties below expose them.
        /// </summary>
        private string primaryServer            = "";
        private string userName                 = "";
        private string loginPassword            = "";
        private string domainName               = "";
        private System.Windows.Forms.MenuItem stratusMenuItem;
        private System.Windows.Forms.MenuItem networkConfigMenuItem;
        private System.Windows.Forms.MenuItem syncMenuItem;
        private System.Windows.Forms.MenuItem aboutmenuItem;

        public MainForm()
        {
            InitializeComponent();
        }

        public string PrimaryServer
        {
            get
            {
                return primaryServer;
            }
        }

        public string User
        {
            get
            {
                return userName;
            }
        }

        public string Password
        {
            get
            {
                return loginPassword;
            }
        }

        public string Domain
        {
            get
            {
                return domainName;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.AppToolBar = new System.Windows.Forms.ToolBar();
            this.appMainMenu = new System.Windows.Forms.MainMenu(this.components);
            this.fileMenuItem = new System.Windows.Forms.MenuItem();
            this.importSiteConfig = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.appExit = new System.Windows.Forms.MenuItem();
            this.sanMenuItem = new System.Windows.Forms.MenuItem();
            this.deviceMenuItem = new System.Windows.Forms.MenuItem();
            this.stratusMenuItem = new System.Windows.Forms.MenuItem();
            this.networkConfigMenuItem = new System.Windows.Forms.MenuItem();
            this.syncMenuItem = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.aboutmenuItem = new System.Windows.Forms.MenuItem();
            this.statusBar1 = new System.Windows.Forms.StatusBar();
            this.splitterBar = new System.Windows.Forms.Splitter();
            this.openscsdFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.sanTreeView = new SANTreeView();
            this.SuspendLayout();
            // 
            // AppToolBar
            // 
            this.AppToolBar.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.AppToolBar.DropDownArrows = true;
            this.AppToolBar.Location = new System.Drawing.Point(0, 0);
            this.AppToolBar.Name = "AppToolBar";
            this.AppToolBar.ShowToolTips = true;
            this.AppToolBar.Size = new System.Drawing.Size(740, 44);
            this.AppToolBar.TabIndex = 3;
            this.AppToolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.AppToolBar_ButtonClick);
            // 
            // appMainMenu
            // 
            this.appMainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.fileMenuItem,
            this.sanMenuItem,
            this.deviceMenuItem,
            this.stratusMenuItem,
            this.menuItem5});
            // 
            // fileMenuItem
            // 
            this.fileMenuItem.Index = 0;
            this.fileMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.importSiteConfig,
            this.menuItem4,
            this.appExit});
            this.fileMenuItem.Text = "&File";
            // 
            // importSiteConfig
            // 
            this.importSiteConfig.Index = 0;
            this.importSiteConfig.Text = "&Import SiteConfig...";
            this.importSiteConfig.Click += new System.EventHandler(this.importSiteConfig_Click);
            // 
            // menuItem4
            // 
            this.menuItem4.Index = 1;
            this.menuItem4.Text = "-";
            // 
            // appExit
            // 
            this.appExit.Index = 2;
            this.appExit.Text = "E&xit";
            this.appExit.Click += new System.EventHandler(this.AppExit_Click);
            // 
            // sanMenuItem
            // 
            this.sanMenuItem.Index = 1;
            this.sanMenuItem.Text = "&K2 System";
            // 
            // deviceMenuItem
            // 
            this.deviceMenuItem.Index = 2;
            this.deviceMenuItem.Text = "&Device";
            // 
            // stratusMenuItem
            // 
            this.stratusMenuItem.Index = 3;
            this.stratusMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.networkConfigMenuItem,
            this.syncMenuItem});
            this.stratusMenuItem.Text = "&STRATUS";
            // 
            // networkConfigMenuItem
            // 
            this.networkConfigMenuItem.Index = 0;
            this.networkConfigMenuItem.Text = "&Network Configuration...";
            this.networkConfigMenuItem.Click += new System.EventHandler(this.networkConfigMenuItem_Click);
            // 
            // syncMenuItem
            // 
            this.syncMenuItem.Index = 1;
            this.syncMenuItem.Text = "&Sync to Control Panel...";
            this.syncMenuItem.Click += new System.EventHandler(this.syncMenuItem_Click);
            // 
            // menuItem5
            // 
            this.menuItem5.Index = 4;
            this.menuItem5.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.aboutmenuItem});
            this.menuItem5.Text = "&Help";
            // 
            // aboutmenuItem
            // 
            this.aboutmenuItem.Index = 0;
            this.aboutmenuItem.Text = "&About";
            this.aboutmenuItem.Click += new System.EventHandler(this.aboutmenuItem_Click);
            // 
            // statusBar1
            // 
            this.statusBar1.Location = new System.Drawing.Point(0, 308);
            this.statusBar1.Name = "statusBar1";
            this.statusBar1.Size = new System.Drawing.Size(740, 16);
            this.statusBar1.TabIndex = 5;
            // 
            // splitterBar
            // 
            this.splitterBar.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.splitterBar.Location = new System.Drawing.Point(176, 44);
            this.splitterBar.Name = "splitterBar";
            this.splitterBar.Size = new System.Drawing.Size(3, 264);
            this.splitterBar.TabIndex = 7;
            this.splitterBar.TabStop = false;
            // 
            // openscsdFileDialog
            // 
            this.openscsdFileDialog.Filter = "Site Config System Description (*.scsd)|*.scsd";
            this.openscsdFileDialog.Title = "Import SiteConfig System Description";
            // 
            // sanTreeView
            // 
            this.sanTreeView.Dock = System.Windows.Forms.DockStyle.Left;
            this.sanTreeView.HideSelection = false;
            this.sanTreeView.ImageIndex = 0;
            this.sanTreeView.Location = new System.Drawing.Point(0, 44);
            this.sanTreeView.Name = "sanTreeView";
            this.sanTreeView.SelectedImageIndex = 0;
            this.sanTreeView.Size = new System.Drawing.Size(176, 264);
            this.sanTreeView.TabIndex = 6;
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(740, 324);
            this.Controls.Add(this.splitterBar);
            this.Controls.Add(this.sanTreeView);
            this.Controls.Add(this.statusBar1);
            this.Controls.Add(this.AppToolBar);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Menu = this.appMainMenu;
            this.Name = "MainForm";
            this.Text = "K2 System Configuration";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createdNew = false;
            // The per-user app data path, with backslashes swapped for underscores, names both the
            // mutex and the lock file, so the single-instance guard differs from user to user.
            string appDataPath = Application.UserAppDataPath.Replace("\\", "_");

            // Check if there is already an instance of this configuration app
            // running. If there is already an instance running, just quit.
            System.Threading.Mutex m = new System.Threading.Mutex(true, appDataPath, out createdNew);

            // A named mutex is seen only inside its own process under Mono, so the running copy
            // also holds a lock on a file of the same name.
            System.IO.FileStream instanceLock = new System.IO.FileStream(System.IO.Path.Combine(System.IO.Path.GetTempPath(), appDataPath.Replace('/', '_')),
                System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
            // Lock throws IOException while another process holds byte 0 of the file, so a running
            // copy found by either the mutex or the file lock leaves createdNew false.
            try { instanceLock.Lock(0, 1); } catch (System.IO.IOException) { createdNew = false; }

            // Quits silently: the running copy is left as it is and no message is shown.
            if (createdNew == false)
                return;

            // Check if SANSwitcherApp.exe is running, if so then quit. Otherwise
            // bad things happen if the sanconfig app and sanswitcher app are both
            // talking to the sanconfigserver.

            Process[] sanswitcherapps = Process.GetProcessesByName("SANSwitcherApp");

            // This check runs before any window or remoting channel is set up, and shows a message
            // instead of returning silently.
            if (sanswitcherapps.Length == 1)
            {
               MessageBox.Show("Please close the K2 Storage Switcher application before running this application");
               return;
            }
    
            Application.EnableVisualStyles();
            Application.DoEvents();    // fix z-order problem with wizards

			Application.Run(new MainForm());
            // Keeping the mutex and file stream reachable until Run returns stops the garbage
            // collector from finalizing them mid-session, which would drop the single-instance
            // guard.
            GC.KeepAlive(m);
            GC.KeepAlive(instanceLock);
        }

		private void AppToolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
            ToolBarButton	tbButton = e.Button;
            // Every toolbar button must carry a CommandMethodDelegate in its Tag: any other type
            // throws InvalidCastException here, and a null Tag throws NullReferenceException on
            // the call.
            SANTreeNodeCommand.CommandMethodDelegate executeCommand = (SANTreeNodeCommand.CommandMethodDelegate)tbButton.Tag;
            executeCommand();
		}

        private void createSANMnuItem_Click(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Add a new menu item to the SAN menu.
        /// </summary>
        /// <param name="item"></param>
        public void AddSANMenuItem(System.Windows.Forms.MenuItem item)
        {
            sanMenuItem.MenuItems.Add(item);
        }

        /// <summary>
        /// Add a new menu item to the Devices menu.
        /// </summary>
        /// <param name="item"></param>
        public void AddDeviceMenuItem(System.Windows.Forms.MenuItem item)
        {
            deviceMenuItem.MenuItems.Add(item);
        }

        /// <summary>
        /// Reset the SAN menu, removeing all menu items.
        /// </summary>
        public void ResetSANMenuItems()
        {
            // Removes every item, so callers must add the whole menu again after a reset.
            sanMenuItem.MenuItems.Clear();
        }

        /// <summary>
        /// Reset the Device menu, removeing all menu items.
        /// </summary>
        public void ResetDeviceMenuItems()
        {
            deviceMenuItem.MenuItems.Clear();
        }


        private void MainForm_Load(object sender, System.EventArgs e)
        {
            int sanConfigCallTO;   // Seconds

            // This gets the ports used to connect to the SANConfigServer in the xfer service
            ChannelSettings.GetSANConfigChannelSettings("IxmeZo K2 Config", out sanConfigPort, out sanConfigNoTimeoutPort, out sanConfigCallTO);

            Hashtable ch = new Hashtable();
            // The settings give seconds and the channel takes milliseconds, so 30 becomes 30000.
            ch["timeout"] = (int)sanConfigCallTO * 1000;    // Millisecs
            // A null proxy name with port -1 leaves the channel without a proxy.
            ch["proxyName"] = null;
            ch["proxyPort"] = -1;
            // Mono's HTTP remoting client keeps each call's connection: the default limit of two
            // per host would stall the third call to a device.
            ch["clientConnectionLimit"] = 1000;

            BinaryServerFormatterSinkProvider provider_server = new BinaryServerFormatterSinkProvider();
            provider_server.TypeFilterLevel = TypeFilterLevel.Low;      // No server of this app is called back
            BinaryClientFormatterSinkProvider provider_client = new BinaryClientFormatterSinkProvider();

            HttpChannel channel = new HttpChannel(ch, provider_client, provider_server);
			ChannelServices.RegisterChannel(channel);

            // The AppServer channel is added only when no channel of that name is registered yet,
            // so it is never registered twice.
            if (ChannelServices.GetChannel("AppServer") == null)
            {
                Hashtable ch2 = new Hashtable();
                // An explicit name is needed because the first channel already holds the default
                // HTTP channel name, and RegisterChannel rejects two channels with the same name.
                ch2["name"] = "AppServer";

                BinaryServerFormatterSinkProvider provider_server2 = new BinaryServerFormatterSinkProvider();
                provider_server2.TypeFilterLevel = TypeFilterLevel.Low;
                BinaryClientFormatterSinkProvider provider_client2 = new BinaryClientFormatterSinkProvider();

                HttpChannel channel2 = new HttpChannel(ch2, provider_client2, provider_server2);
                ChannelServices.RegisterChannel(channel2);
			}

            // process command line args
            ProcessCommandLine();

            // Runs last, after the channels are registered and the command-line values are stored,
            // so whatever the tree view does with this form or with remoting finds both ready.
            this.sanTreeView.Initialize(this);

        }

        /// <summary>
        /// Event handler for the main form Closing event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The active page is closed before the configuration is saved, and the tree view is
            // disposed last because both earlier calls use it.
            this.sanTreeView.CloseActivePage();

            this.sanTreeView.SaveSANConfiguration();

            this.sanTreeView.Dispose();

        }

        /// <summary>
        /// Event handler for the Exit toolbar button. Exit the application.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AppExit_Click(object sender, System.EventArgs e)
        {
            // Exit closes the open forms, so MainForm_Closing still runs and the configuration is
            // saved.
            Application.Exit();
        }
    
        private void aboutmenuItem_Click(object sender, System.EventArgs e)
        {
            AboutDlg dlg = new AboutDlg();
            // Modal: the main form waits until the dialog closes.
            dlg.ShowDialog();
        }

        
        /// <summary>
        /// Use this method to process the command line arguments.
        /// </summary>
        private void ProcessCommandLine()
        {
            // Get the command line args and process them if there are any
            String[] sCmdLine = Environment.GetCommandLineArgs();

            // Counts positions over all arguments. GetCommandLineArgs puts the program path at
            // index 0, so that entry is skipped, and anything past index 4 is ignored. For prog
            // srvA userB secretC domD, primaryServer becomes srvA and domainName becomes domD;
            // with only two arguments after the path, password and domain stay empty.
            int i = 0;
            foreach (String arg in sCmdLine)
            {
                if (i == 1)
                {
                    // first argument
                    primaryServer = arg;
                }
                else if (i == 2)
                {
                    // second argument
                    userName = arg;
                }
                else if (i == 3)
                {
                    // third argument
                    loginPassword = arg;
                }
                else if (i == 4)
                {
                    // fourth argument
                    domainName = arg;
                }

                i++;
            }
        
        }

        private void importSiteConfig_Click(object sender, System.EventArgs e)
        {
            // The import runs only after OK with a non-empty file name; cancelling changes
            // nothing.
            if (this.openscsdFileDialog.ShowDialog() == DialogResult.OK)
            {
                string fileName = this.openscsdFileDialog.FileName;
                if (fileName != string.Empty)
                {
                    this.sanTreeView.ImportSiteConfig(fileName);
                }
            }
        }

		private void networkConfigMenuItem_Click(object sender, System.EventArgs e)
		{
			NetworkConfigurationSettingsDlg networkConfigDlg = new NetworkConfigurationSettingsDlg();
			networkConfigDlg.ShowDialog();
		}

        private void syncMenuItem_Click(object sender, System.EventArgs e)
        {
            ResyncOptionsDlg syncDlg = new ResyncOptionsDlg();
            syncDlg.ShowDialog();
        }
    }

    /// <summary>
    /// Used by the delegates that are used to show the Progress bar dialog.
    /// </summary>
	public class MsgEventArgs : System.EventArgs
	{
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="val"></param>
		public MsgEventArgs(string msg, int val)
		{
			this.Message = msg;
			this.Value = val;
		}

        /// <summary>
        /// The text message to display in the progress bar window.
        /// </summary>
		public readonly string		Message;
		public readonly int			Value;

	}


}
