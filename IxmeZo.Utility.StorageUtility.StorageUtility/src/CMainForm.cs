/*
 * Runs the Storage Utility client. Run checks the seven command-line arguments, registers a TCP
 * remoting channel and builds the form, whose constructor makes proxies for the server's
 * StorageMgr and FileSystemMgr objects. Once the window is shown, a worker thread discovers the
 * storage, and the XML it returns becomes a tree whose nodes keep their XML elements. Menu
 * handlers find the vendor, controller, LUN or disk by walking up those elements. Bind, unbind and
 * load jobs run on their own threads and rediscover the storage when they report back. File system
 * jobs run behind a modal progress bar, hand back results through shared fields and set the exit
 * code that Run returns.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Drawing;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.ServerUtil;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// Main window of the Storage Utility. It is started by the configuration application for one
	/// file system server, shows the RAID storage of that server as a tree and runs the storage,
	/// file system and M-Series jobs on it. The exit code tells the caller what changed.
	/// </summary>
	public class CMainForm : Form
	{
		private IStorageMgr2		m_su;			// StorageMgr on the server
		private IFileSystemMgr2		m_snfs;			// FileSystemMgr on the server
		private UserCredentials		m_userCredentials;
		private string				m_server;
		private int					m_platform;		// initiator platform: 0 non-redundant, 1 redundant, 2 StorNext, 3 Summit
		private int					m_fssPriority;
		private int					m_configType;
		/// <summary>
		/// Starts as NoChange and is changed only by the file system jobs. Run returns it after the
		/// window closes.
		/// </summary>
		private StorageConfigurationCode m_exitCode;
		/// <summary>
		/// Becomes true on the first successful tree build. After that, a failed rediscovery only
		/// shows a message instead of closing the program.
		/// </summary>
		private bool				m_initialized;

		/// <summary>
		/// A single progress window is created once and reused by every bind, unbind and load job.
		/// </summary>
		private CProgressForm		m_progressForm;
		private CProgressBarForm	m_progressBar;
		private ThreadInitStorageSys m_initThread;
		/// <summary>
		/// Written by a job thread before it hides the progress bar, and read by RunJob and
		/// AskDelete once the modal wait ends.
		/// </summary>
		private MsgEventArgs		m_jobResult;
		private bool				m_jobFailed;

		// NEC M-Series login, from the settings; CNecLoginInfo edits them.
		private string m_necUser;
		private string m_necPassword;
		private string m_necIp1;
		private string m_necIp2;

		private MenuStrip			mainMenu;
		private TreeView			storageTree;
		private StatusStrip			statusStrip;
		private ToolStripStatusLabel statusLabel;

		/// <summary>
		/// Lets a worker thread post one string to a UI-thread method through BeginInvoke.
		/// </summary>
		private delegate void MsgDelegate(string message);

		/// <summary>
		/// The program. The M-Series forms leave their read threads waiting on the controller
		/// sessions, which end with it.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			// Environment.Exit ends the process with Run's code even while foreground threads are
			// still running.
			Environment.Exit(Run(args));
		}

		/// <summary>
		/// Starts the utility for the server and credentials on the command line; returns the
		/// exit code.
		/// </summary>
		public static int Run(string[] args)
		{
			Application.EnableVisualStyles();
			// The arguments are positional: the server, three integers that Convert.ToInt32 must
			// parse, then the user, password and domain.
			if (args.Length != 7)
			{
				MessageBox.Show("Usage: StorageUtility.exe <server> <initiator platform> <FSS priority> <configuration type> <user> <password> <domain>",
					Utils.STR_TITLE_GVG, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return (int)StorageConfigurationCode.Failure;
			}

			CMainForm mainForm;
			try
			{
				int port;
				// The port comes from the channel settings, not from the command line.
				ChannelSettings.GetStorageUtilityChannelSettings(Utils.STR_TITLE_GVG, out port);
				// A second registration of a channel with the same name would throw, so a channel
				// named "tcp" is registered only when none exists.
				if (ChannelServices.GetChannel("tcp") == null)
					ChannelServices.RegisterChannel(new TcpChannel(), false);
				// A non-numeric platform, priority or type throws a FormatException here. That
				// lands in the catch and returns Failure before any window opens.
				mainForm = new CMainForm(args[0], port, Convert.ToInt32(args[1]), Convert.ToInt32(args[2]), Convert.ToInt32(args[3]),
					new UserCredentials(args[4], args[5], args[6], true));
			}
			catch (Exception e)
			{
				MessageBox.Show("Failed to start the Storage Utility. " + e.Message, Utils.STR_TITLE_GVG, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return (int)StorageConfigurationCode.Failure;
			}
			// Blocks until the form closes, so ExitCode is read only after every job has ended.
			Application.Run(mainForm);
			return (int)mainForm.ExitCode;
		}

		public CMainForm(string server, int port, int platform, int fssPriority, int configType, UserCredentials userCredentials)
		{
			m_server = server;
			m_platform = platform;
			m_fssPriority = fssPriority;
			m_configType = configType;
			m_userCredentials = userCredentials;
			m_exitCode = StorageConfigurationCode.NoChange;
			m_initialized = false;

			// The credentials travel with every call made from this thread and the threads it starts.
			CallContext.SetData("UserCredentials", m_userCredentials);
			// Activator.GetObject only builds a proxy. The server is first contacted when a member
			// is called, so a wrong host fails later, at discovery.
			m_su = (IStorageMgr2)Activator.GetObject(typeof(IStorageMgr2), string.Format("tcp://{0}:{1}/StorageMgr", server, port));
			m_snfs = (IFileSystemMgr2)Activator.GetObject(typeof(IFileSystemMgr2), string.Format("tcp://{0}:{1}/FileSystemMgr", server, port));

			// AppSettings returns null for a missing key, and these values are handed unchanged to
			// the M-Series forms.
			m_necUser = ConfigurationManager.AppSettings["MSeriesUser"];
			m_necPassword = ConfigurationManager.AppSettings["MSeriesPassword"];
			m_necIp1 = ConfigurationManager.AppSettings["MSeriesController1"];
			m_necIp2 = ConfigurationManager.AppSettings["MSeriesController2"];

			InitializeComponent();
			m_progressForm = new CProgressForm();
		}

		/// <summary>
		/// What changed while the utility ran; the exit code of the program.
		/// </summary>
		public StorageConfigurationCode ExitCode
		{
			get { return m_exitCode; }
		}

		private void InitializeComponent()
		{
			mainMenu = new MenuStrip();
			storageTree = new TreeView();
			statusStrip = new StatusStrip();
			statusLabel = new ToolStripStatusLabel();
			SuspendLayout();

			ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
			fileMenu.DropDownItems.Add("E&xit", null, new EventHandler(exitMenuItem_Click));

			ToolStripMenuItem storageMenu = new ToolStripMenuItem("&Storage");
			storageMenu.DropDownItems.Add("&Refresh", null, new EventHandler(refreshMenuItem_Click));
			ToolStripMenuItem bindMenu = new ToolStripMenuItem("&Bind Checked Disks");
			AddBindItem(bindMenu, "RAID 5", Utils.BIND_TYPE_RAID_5);
			AddBindItem(bindMenu, "RAID 6", Utils.BIND_TYPE_RAID_6);
			AddBindItem(bindMenu, "RAID 3", Utils.BIND_TYPE_RAID_3);
			AddBindItem(bindMenu, "RAID 1", Utils.BIND_TYPE_RAID_1);
			AddBindItem(bindMenu, "RAID 10", Utils.BIND_TYPE_RAID_10);
			AddBindItem(bindMenu, "RAID 0", Utils.BIND_TYPE_RAID_0);
			AddBindItem(bindMenu, "Hot Spare", Utils.BIND_TYPE_HOT_SPARE);
			AddBindItem(bindMenu, "Disk", Utils.BIND_TYPE_DISK);
			storageMenu.DropDownItems.Add(bindMenu);
			storageMenu.DropDownItems.Add("&Unbind LUN", null, new EventHandler(unbindMenuItem_Click));
			storageMenu.DropDownItems.Add(new ToolStripSeparator());
			storageMenu.DropDownItems.Add("Load &Controller Microcode...", null, new EventHandler(loadMicrocodeMenuItem_Click));
			storageMenu.DropDownItems.Add("Load Disk &Enclosure Microcode...", null, new EventHandler(loadEnclosureMicrocodeMenuItem_Click));
			storageMenu.DropDownItems.Add("Load Disk Firmware to &All Disks...", null, new EventHandler(loadDiskFirmwareMenuItem_Click));
			storageMenu.DropDownItems.Add("Load Disk Firmware to the &Selected Disk...", null, new EventHandler(loadSingleDiskFwMenuItem_Click));
			storageMenu.DropDownItems.Add(new ToolStripSeparator());
			storageMenu.DropDownItems.Add("Show &Progress", null, new EventHandler(progressMenuItem_Click));

			ToolStripMenuItem fsMenu = new ToolStripMenuItem("File S&ystem");
			fsMenu.DropDownItems.Add("&Make New File System", null, new EventHandler(makeFsMenuItem_Click));
			fsMenu.DropDownItems.Add("Expand by &Bandwidth (Restripe)", null, new EventHandler(expandBandwidthMenuItem_Click));
			fsMenu.DropDownItems.Add("Expand by &Capacity (New Stripe Group)", null, new EventHandler(expandCapacityMenuItem_Click));
			fsMenu.DropDownItems.Add(new ToolStripSeparator());
			fsMenu.DropDownItems.Add("Delete Unreferenced &Files...", null, new EventHandler(unreferencedFilesMenuItem_Click));
			fsMenu.DropDownItems.Add("Delete Unreferenced M&ovies...", null, new EventHandler(unreferencedMoviesMenuItem_Click));

			ToolStripMenuItem necMenu = new ToolStripMenuItem("&M-Series");
			necMenu.DropDownItems.Add("Load &Firmware...", null, new EventHandler(necFirmwareMenuItem_Click));
			necMenu.DropDownItems.Add("Collect &Logs...", null, new EventHandler(necLogsMenuItem_Click));
			necMenu.DropDownItems.Add("Disable Controller &1...", null, new EventHandler(necDisable1MenuItem_Click));
			necMenu.DropDownItems.Add("Disable Controller &2...", null, new EventHandler(necDisable2MenuItem_Click));
			necMenu.DropDownItems.Add("Login &Information...", null, new EventHandler(necLoginMenuItem_Click));

			mainMenu.Items.AddRange(new ToolStripItem[] { fileMenu, storageMenu, fsMenu, necMenu });

			storageTree.Dock = DockStyle.Fill;
			storageTree.CheckBoxes = true;
			storageTree.HideSelection = false;
			statusStrip.Items.Add(statusLabel);

			ClientSize = new Size(640, 480);
			Controls.Add(storageTree);
			Controls.Add(statusStrip);
			Controls.Add(mainMenu);
			MainMenuStrip = mainMenu;
			Text = Utils.STR_TITLE_GVG + " - " + m_server;
			ResumeLayout(false);
			PerformLayout();
		}

		private void AddBindItem(ToolStripMenuItem bindMenu, string text, int bindType)
		{
			ToolStripMenuItem item = new ToolStripMenuItem(text, null, new EventHandler(bindMenuItem_Click));
			// Boxes the bind type in Tag. bindMenuItem_Click unboxes it with an int cast, so the
			// Tag must stay an int.
			item.Tag = bindType;
			bindMenu.DropDownItems.Add(item);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// Discovery starts only once the window is shown, so its window handle exists for the
			// BeginInvoke calls made by the worker thread.
			StartInitStorageSys();
		}

		#region Storage tree
		/// <summary>
		/// Discovers the storage on the server and shows it; on the first discovery a failure
		/// ends the program with the Failure code.
		/// </summary>
		private void StartInitStorageSys()
		{
			statusLabel.Text = "Discovering the storage system on " + m_server + "...";
			// Each call makes a new worker and thread with its own handlers, whether it comes from
			// startup, Refresh or a finished job.
			m_initThread = new ThreadInitStorageSys(m_su);
			m_initThread.onInitComplete += new ThreadInitStorageSys.InitCompleteHandler(onInitComplete);
			m_initThread.onInitError += new ThreadInitStorageSys.InitErrorHandler(onInitError);
			new Thread(new ThreadStart(m_initThread.InitStorageSysProc)).Start();
		}

		private void onInitComplete(object initThread, EventArgs args)
		{
			// Runs on the worker thread. BeginInvoke queues PopulateTree on the UI thread without
			// waiting for it.
			BeginInvoke(new MsgDelegate(PopulateTree), new object[] { ((ThreadInitStorageSys)initThread).GetXml() });
		}

		private void onInitError(object initThread, MsgEventArgs args)
		{
			BeginInvoke(new MsgDelegate(InitError), new object[] { args.Message });
		}

		private void InitError(string message)
		{
			statusLabel.Text = "Failed to discover the storage system.";
			MessageBox.Show(this, "Failed to discover the storage system on " + m_server + ". " + message,
				Utils.STR_TITLE_GVG, MessageBoxButtons.OK, MessageBoxIcon.Error);
			// Only a failure before any tree was shown ends the program, and it reports Failure as
			// the exit code.
			if (!m_initialized)
			{
				m_exitCode = StorageConfigurationCode.Failure;
				Close();
			}
		}

		private void PopulateTree(string xml)
		{
			// Set before parsing, so a later discovery failure no longer closes the window.
			m_initialized = true;
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);

			storageTree.BeginUpdate();
			// Clearing drops the previous nodes with their check marks and selection, so after a
			// refresh the user must check and select again.
			storageTree.Nodes.Clear();
			TreeNode root = new TreeNode("Storage on " + m_server);
			storageTree.Nodes.Add(root);
			AddChildNodes(root, doc.DocumentElement);
			storageTree.ExpandAll();
			storageTree.EndUpdate();
			statusLabel.Text = "Ready";
		}

		private void AddChildNodes(TreeNode parent, XmlElement element)
		{
			// Walks the XML depth first, adding a tree node for each known element and recursing
			// into it. Vendor, Controller, Bound or Unbound, then Lun and Disk nest in that order.
			foreach (XmlNode child in element.ChildNodes)
			{
				XmlElement e = child as XmlElement;
				if (e == null)
					continue;

				string text;
				switch (e.LocalName)
				{
					case "Vendor":		text = e.GetAttribute("VendorName"); break;
					case "Controller":	text = e.GetAttribute("ControllerName"); break;
					case "Bound":		text = e.GetAttribute("BoundName"); break;
					case "Unbound":		text = e.GetAttribute("UnboundName"); break;
					// GetAttribute gives "" for a missing attribute. For example, LunName "LUN3",
					// BindingType "RAID 5" and state "Bound" show as "LUN3 (RAID 5, Bound)".
					case "Lun":			text = e.GetAttribute("LunName") + " (" + e.GetAttribute("BindingType") + ", " + e.GetAttribute("LunState") + ")"; break;
					case "Disk":		text = e.GetAttribute("DiskName") + " (" + e.GetAttribute("DiskState") + ")"; break;
					// An unknown element is skipped together with its whole subtree, because the
					// recursion below is never reached for it.
					default:			continue;
				}
				TreeNode node = new TreeNode(text);
				// Keeping the element in Tag lets FindElement climb the XML instead of the tree.
				// The root node has no Tag.
				node.Tag = e;
				parent.Nodes.Add(node);
				AddChildNodes(node, e);
			}
		}

		/// <summary>
		/// The element of the given kind that holds the node, or null.
		/// </summary>
		private static XmlElement FindElement(TreeNode node, string localName)
		{
			// The root node, or no selection, yields null.
			XmlElement e = node == null ? null : node.Tag as XmlElement;
			// Checks the node's own element first, then its XML ancestors. The document element's
			// parent is the XmlDocument, which is not an XmlElement, so the walk ends with null
			// there.
			while (e != null && e.LocalName != localName)
				e = e.ParentNode as XmlElement;
			return e;
		}

		/// <summary>
		/// Vendor and controller of the selected node; false, with a message, when no controller
		/// or nothing below one is selected.
		/// </summary>
		private bool GetSelectedController(out string vendor, out string controller)
		{
			vendor = controller = null;
			XmlElement ctrl = FindElement(storageTree.SelectedNode, "Controller");
			if (ctrl == null)
			{
				MessageBox.Show(this, "Select a controller, or a LUN or disk of it, first.", Utils.STR_TITLE_GVG);
				return false;
			}
			// The vendor name is read from the controller element's XML parent, which
			// AddChildNodes places as a Vendor element.
			vendor = ((XmlElement)ctrl.ParentNode).GetAttribute("VendorName");
			controller = ctrl.GetAttribute("ControllerName");
			return true;
		}

		/// <summary>
		/// Picks a file of the server's microcode folder.
		/// </summary>
		private string PickServerFile()
		{
			using (COpenFileForm openFileForm = new COpenFileForm(m_su))
			{
				openFileForm.ShowDialog(this);
				// Callers treat an empty name as a cancelled pick.
				return openFileForm.GetFileName();
			}
		}

		private void ShowProgressForm()
		{
			// Showing an already visible form again would throw, so the window is shown only when
			// it is hidden and brought forward either way.
			if (!m_progressForm.Visible)
				m_progressForm.Show(this);
			m_progressForm.BringToFront();
		}

		/// <summary>
		/// A job that changed the storage is over: discover it again.
		/// </summary>
		private void onStorageChanged(object thread, EventArgs args)
		{
			BeginInvoke(new MethodInvoker(StartInitStorageSys));
		}

		private void onStorageChanged(object thread, MsgEventArgs args)
		{
			// The cast picks the EventArgs overload. Without it, the call would resolve to this
			// same method and recurse endlessly.
			onStorageChanged(thread, (EventArgs)args);
		}
		#endregion

		#region Storage jobs
		private void refreshMenuItem_Click(object sender, EventArgs e)
		{
			StartInitStorageSys();
		}

		private void bindMenuItem_Click(object sender, EventArgs e)
		{
			// The checked unbound disks, all of one controller, make the new LUN.
			ArrayList disks = new ArrayList();
			XmlElement ctrl = null;
			// Only checked nodes that are disks under an Unbound element count. Checking a
			// controller or LUN node adds nothing, because the checks do not spread to children.
			foreach (TreeNode node in CheckedNodes(storageTree.Nodes))
			{
				XmlElement disk = FindElement(node, "Disk");
				if (disk == null || FindElement(node, "Unbound") == null)
					continue;
				XmlElement diskCtrl = FindElement(node, "Controller");
				// Controllers are compared as XmlElement references. For example, checking Disk3
				// under one controller and Disk4 under another stops here with a message.
				if (ctrl != null && diskCtrl != ctrl)
				{
					MessageBox.Show(this, "The checked disks belong to more than one controller.", Utils.STR_TITLE_GVG);
					return;
				}
				ctrl = diskCtrl;
				disks.Add(disk.GetAttribute("DiskName"));
			}
			if (disks.Count == 0)
			{
				MessageBox.Show(this, "Check the unbound disks to bind first.", Utils.STR_TITLE_GVG);
				return;
			}

			// Initiator platform 3 is a Summit system.
			int sysType = m_platform == 3 ? Utils.SYS_TYPE_SUMMIT : Utils.SYS_TYPE_OTHER;
			// The Tag of the clicked RAID item gives the bind type. The two 1s are the fullBind
			// and lunsPerRank arguments. The tree is rediscovered after both success and error.
			ThreadBindLun bindThread = new ThreadBindLun(this, m_su, ((XmlElement)ctrl.ParentNode).GetAttribute("VendorName"),
				ctrl.GetAttribute("ControllerName"), (int)((ToolStripMenuItem)sender).Tag, disks, 1, 1, sysType, m_progressForm);
			bindThread.onBindingComplete += new ThreadBindLun.BindingCompleteHandler(onStorageChanged);
			bindThread.onBindingError += new ThreadBindLun.BindingErrorHandler(onStorageChanged);
			ShowProgressForm();
			new Thread(new ThreadStart(bindThread.BindLunProc)).Start();
		}

		private static ArrayList CheckedNodes(TreeNodeCollection nodes)
		{
			ArrayList list = new ArrayList();
			foreach (TreeNode node in nodes)
			{
				if (node.Checked)
					list.Add(node);
				// Pre-order: a parent comes before its children, and siblings keep their tree
				// order.
				list.AddRange(CheckedNodes(node.Nodes));
			}
			return list;
		}

		private void unbindMenuItem_Click(object sender, EventArgs e)
		{
			XmlElement lun = FindElement(storageTree.SelectedNode, "Lun");
			string vendor, controller;
			if (lun == null)
			{
				MessageBox.Show(this, "Select the LUN to unbind first.", Utils.STR_TITLE_GVG);
				return;
			}
			// This reads the same selected node, and a Lun sits under a Controller, so this check
			// normally passes once the LUN check above has.
			if (!GetSelectedController(out vendor, out controller))
				return;
			string lunName = lun.GetAttribute("LunName");
			if (MessageBox.Show(this, "Unbinding " + lunName + " destroys the data on it. Proceed?", Utils.STR_TITLE_GVG,
				MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
				return;

			// Takes the trailing digits as the LUN number. For "LUN12", trimming the digits leaves
			// "LUN" of length 3, so Substring(3) gives "12", which becomes 12.
			int lunNum = Convert.ToInt32(lunName.Substring(lunName.TrimEnd("0123456789".ToCharArray()).Length));
			ThreadUnbindLun unbindThread = new ThreadUnbindLun(m_su, vendor, controller, lunNum, m_progressForm);
			unbindThread.onUnbindingComplete += new ThreadUnbindLun.UnbindingCompleteHandler(onStorageChanged);
			unbindThread.onUnbindingError += new ThreadUnbindLun.UnbindingErrorHandler(onStorageChanged);
			ShowProgressForm();
			new Thread(new ThreadStart(unbindThread.UnbindLunProc)).Start();
		}

		private void loadMicrocodeMenuItem_Click(object sender, EventArgs e)
		{
			LoadMicrocode(true);
		}

		private void loadEnclosureMicrocodeMenuItem_Click(object sender, EventArgs e)
		{
			LoadMicrocode(false);
		}

		private void LoadMicrocode(bool bController)
		{
			string vendor, controller;
			if (!GetSelectedController(out vendor, out controller))
				return;
			string file = PickServerFile();
			if (file.Length == 0)
				return;

			// bController chooses between controller and enclosure microcode. Only the completion
			// event is hooked, and it triggers rediscovery.
			ThreadLoadMicrocode loadThread = new ThreadLoadMicrocode(m_su, vendor, controller, file, m_progressForm, bController);
			loadThread.onLoadMcComplete += new ThreadLoadMicrocode.LoadMcCompleteHandler(onStorageChanged);
			ShowProgressForm();
			new Thread(new ThreadStart(loadThread.LoadMicrocodeProc)).Start();
		}

		private void loadDiskFirmwareMenuItem_Click(object sender, EventArgs e)
		{
			string vendor, controller;
			if (!GetSelectedController(out vendor, out controller))
				return;
			string file = PickServerFile();
			if (file.Length == 0)
				return;

			// Passes 0 and 255 as the disk number arguments, with the picked server file, to the
			// all-disks firmware load.
			ThreadLoadDiskFirmware loadThread = new ThreadLoadDiskFirmware(m_su, vendor, controller, 0, 255, file, m_progressForm);
			loadThread.onLoadFwComplete += new ThreadLoadDiskFirmware.LoadFwCompleteHandler(onStorageChanged);
			ShowProgressForm();
			new Thread(new ThreadStart(loadThread.LoadDiskFirmwareProc)).Start();
		}

		private void loadSingleDiskFwMenuItem_Click(object sender, EventArgs e)
		{
			XmlElement disk = FindElement(storageTree.SelectedNode, "Disk");
			string vendor, controller;
			if (disk == null)
			{
				MessageBox.Show(this, "Select the disk first.", Utils.STR_TITLE_GVG);
				return;
			}
			if (!GetSelectedController(out vendor, out controller))
				return;
			string file = PickServerFile();
			if (file.Length == 0)
				return;

			// The NEC controllers number their disks in hex.
			string diskName = disk.GetAttribute("DiskName");
			bool hex = vendor == Utils.STR_NEC2G_1400 || vendor == Utils.STR_NEC4G_2800;
			// The disk name without the STR_DISK prefix is parsed in the vendor's base. A suffix
			// "12" gives 18 for the two NEC vendors and 12 otherwise.
			int diskNum = Convert.ToInt32(diskName.Substring(Utils.STR_DISK.Length), hex ? 16 : 10);

			ThreadLoadSingleDiskFw loadThread = new ThreadLoadSingleDiskFw(m_su, vendor, controller, file, diskNum);
			loadThread.onLoadComplete += new ThreadLoadSingleDiskFw.LoadCompleteHandler(onJobDone);
			loadThread.onLoadError += new ThreadLoadSingleDiskFw.LoadErrorHandler(onJobError);
			// Unlike the other load jobs, this one runs modally through RunJob, and the tree is
			// rediscovered only after a success.
			if (RunJob("Loading the disk firmware to " + diskName + "...", new ThreadStart(loadThread.LoadFwProc)))
			{
				MessageBox.Show(this, "The disk firmware was loaded to " + diskName + ".", Utils.STR_TITLE_GVG);
				StartInitStorageSys();
			}
		}

		private void progressMenuItem_Click(object sender, EventArgs e)
		{
			ShowProgressForm();
		}
		#endregion

		#region File system jobs
		/// <summary>
		/// Runs a job on a thread behind a progress bar. The job ends by raising onJobDone or
		/// onJobError; returns false, after showing the error, when it failed.
		/// </summary>
		private bool RunJob(string text, ThreadStart job)
		{
			// Cleared first, so a dialog that ends without a report from the job counts as failed
			// and shows no message.
			m_jobResult = null;
			m_progressBar = new CProgressBarForm();
			m_progressBar.SetText(text);
			new Thread(job).Start();
			// Calls the local ShowDialog(Form) wrapper. It blocks until the job's handler hides
			// the bar, then disposes of the bar, so each job gets a new one.
			ShowDialog(m_progressBar);
			if (m_jobResult == null)
				return false;
			if (m_jobFailed)
			{
				MessageBox.Show(this, m_jobResult.Message, Utils.STR_TITLE_GVG, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			return true;
		}

		private void onJobDone(object thread, EventArgs args)
		{
			// Runs on the job thread. A result without MsgEventArgs becomes an empty message with
			// Value 0, so callers can always read m_jobResult.
			m_jobResult = args as MsgEventArgs;
			if (m_jobResult == null)
				m_jobResult = new MsgEventArgs("", 0);
			m_jobFailed = false;
			// The result fields are written before this blocking Invoke, so they are set when
			// ShowDialog returns on the UI thread.
			Invoke(new MethodInvoker(m_progressBar.Hide));
		}

		private void onJobError(object thread, MsgEventArgs args)
		{
			m_jobResult = args;
			m_jobFailed = true;
			// Same handshake as onJobDone, with the failure flag set so that RunJob shows the
			// message.
			Invoke(new MethodInvoker(m_progressBar.Hide));
		}

		private void onJobDone(object thread, MsgEventArgs args)
		{
			// The cast routes to the EventArgs overload, avoiding recursion into this method.
			onJobDone(thread, (EventArgs)args);
		}

		/// <summary>
		/// Runs a FileSystemMgr call as a job; its text result goes to onJobDone.
		/// </summary>
		private delegate string FileSystemCall();

		private bool RunFileSystemJob(string text, FileSystemCall call)
		{
			return RunJob(text, delegate()
			{
				try
				{
					// Sets the credentials on the job thread itself before the remote call. An
					// exception from the call becomes an error result carrying only its message.
					CallContext.SetData("UserCredentials", m_userCredentials);
					onJobDone(this, new MsgEventArgs(call(), 0));
				}
				catch (Exception e)
				{
					onJobError(this, new MsgEventArgs(e.Message, 0));
				}
			});
		}

		private void makeFsMenuItem_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(this, "Making a new file system destroys all the media on the storage. Proceed?", Utils.STR_TITLE_GVG,
				MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
				return;

			bool done = RunFileSystemJob("Making the file system...", delegate()
			{
				// The order matters: the logical disks feed the configuration text, and that text
				// is what CreateFileSystem receives.
				ArrayList disks = m_snfs.GetLogicalDisksInfo();
				// The redundancy flag is true only when the platform equals Utils.ONLINE_R.
				string config = m_snfs.CreateConfigFiles(true, 0, disks, m_platform == Utils.ONLINE_R, "", "", m_configType);
				m_snfs.CreateFileSystem(config, m_server, m_fssPriority);
				// The configuration text becomes the job message that the report below shows.
				return config;
			});
			if (done)
			{
				// FileSysChanged is the strongest code. ExpandFileSystem never overwrites it.
				m_exitCode = StorageConfigurationCode.FileSysChanged;
				ShowDialog(new CReportForm(m_jobResult.Message, "The file system was made with this configuration:", "Make New File System"));
			}
		}

		private void expandBandwidthMenuItem_Click(object sender, EventArgs e)
		{
			ExpandFileSystem(true);
		}

		private void expandCapacityMenuItem_Click(object sender, EventArgs e)
		{
			ExpandFileSystem(false);
		}

		/// <summary>
		/// Labels the new LUNs and adds them to the file system: to its media stripe group (by
		/// bandwidth, the media is then restriped) or as new stripe groups (by capacity).
		/// </summary>
		private void ExpandFileSystem(bool byBandwidth)
		{
			if (MessageBox.Show(this, "The file system is taken offline to be expanded with the new LUNs. Proceed?", Utils.STR_TITLE_GVG,
				MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
				return;

			bool done = RunFileSystemJob("Expanding the file system...", delegate()
			{
				ArrayList newDisks = new ArrayList();
				// newDisks is filled through ref with the LUNs just written to the label file. It
				// then drives the new configuration.
				m_snfs.CreateNewLabelFile(ref newDisks, byBandwidth);
				m_snfs.LabelDrivesFromFile();
				string oldConfig = m_snfs.GetCnfgFile();
				string newConfig = byBandwidth ? m_snfs.CreateCnfgFileForBWExpansion(newDisks) : m_snfs.CreateCnfgFileForCapacityExpansion(newDisks);
				// The current configuration is saved as a backup before ExpandFsEx replaces it
				// with the new one.
				m_snfs.WriteBackupConfigFileToDisk(oldConfig);
				return m_snfs.ExpandFsEx(oldConfig, newConfig);
			});
			if (done)
			{
				// If a file system was already made in this run, that code stays. Otherwise
				// bandwidth gives FileRestripedChanged and capacity gives StripeGroupChangeOkay.
				if (m_exitCode != StorageConfigurationCode.FileSysChanged)
					m_exitCode = byBandwidth ? StorageConfigurationCode.FileRestripedChanged : StorageConfigurationCode.StripeGroupChangeOkay;
				ShowDialog(new CReportForm(m_jobResult.Message, "The file system was expanded:", "Expand File System"));
			}
			else if (m_exitCode == StorageConfigurationCode.NoChange)
			{
				// A failed expansion is recorded only over NoChange. A later success still
				// replaces it; for example, NoChange then a failure gives FileSysConfigChange, and
				// a bandwidth success then gives FileRestripedChanged.
				m_exitCode = StorageConfigurationCode.FileSysConfigChange;
			}
		}

		private void unreferencedFilesMenuItem_Click(object sender, EventArgs e)
		{
			ThreadSearchUnreferencedFiles search = new ThreadSearchUnreferencedFiles(m_snfs, m_userCredentials);
			search.onSearchFilesComplete += new ThreadSearchUnreferencedFiles.SearchFilesCompleteHandler(onJobDone);
			search.onSearchFilesError += new ThreadSearchUnreferencedFiles.SearchFilesErrorHandler(onJobError);
			// A failed search has already shown its error in RunJob. Deletion runs only after a
			// found count above zero and a Yes from the user.
			if (!RunJob("Searching for unreferenced files...", new ThreadStart(search.SearchUnreferencedFilesProc)) ||
				!AskDelete("files"))
				return;

			ThreadDeleteUnreferencedFiles delete = new ThreadDeleteUnreferencedFiles(m_snfs, m_userCredentials);
			delete.onDeleteFilesComplete += new ThreadDeleteUnreferencedFiles.DeleteFilesCompleteHandler(onJobDone);
			delete.onDeleteFilesError += new ThreadDeleteUnreferencedFiles.DeleteFilesErrorHandler(onJobError);
			if (RunJob("Deleting the unreferenced files...", new ThreadStart(delete.DeleteUnreferencedFilesProc)))
				ShowDialog(new CReportForm(m_jobResult.Message, "Unreferenced files deleted:", "Delete Unreferenced Files"));
		}

		private void unreferencedMoviesMenuItem_Click(object sender, EventArgs e)
		{
			ThreadSearchUnreferencedMovies search = new ThreadSearchUnreferencedMovies(m_snfs, m_userCredentials);
			search.onSearchMoviesComplete += new ThreadSearchUnreferencedMovies.SearchMoviesCompleteHandler(onJobDone);
			search.onSearchMoviesError += new ThreadSearchUnreferencedMovies.SearchMoviesErrorHandler(onJobError);
			if (!RunJob("Searching for unreferenced movies...", new ThreadStart(search.SearchUnreferencedMoviesProc)) ||
				!AskDelete("movies"))
				return;

			ThreadDeleteUnreferencedMovies delete = new ThreadDeleteUnreferencedMovies(m_snfs, m_userCredentials);
			delete.onDeleteMoviesComplete += new ThreadDeleteUnreferencedMovies.DeleteMoviesCompleteHandler(onJobDone);
			delete.onDeleteMoviesError += new ThreadDeleteUnreferencedMovies.DeleteMoviesErrorHandler(onJobError);
			if (RunJob("Deleting the unreferenced movies...", new ThreadStart(delete.DeleteUnreferencedMoviesProc)))
				ShowDialog(new CReportForm(m_jobResult.Message, "Unreferenced movies deleted:", "Delete Unreferenced Movies"));
		}

		/// <summary>
		/// After a search: says how many were found and asks whether to delete them.
		/// </summary>
		private bool AskDelete(string what)
		{
			// Value is the count that the search job reported. Zero or less ends the flow with a
			// message.
			if (m_jobResult.Value <= 0)
			{
				MessageBox.Show(this, "No unreferenced " + what + " were found.", Utils.STR_TITLE_GVG);
				return false;
			}
			return MessageBox.Show(this, m_jobResult.Value + " unreferenced " + what + " were found. Delete them?", Utils.STR_TITLE_GVG,
				MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}
		#endregion

		#region M-Series jobs
		private void necFirmwareMenuItem_Click(object sender, EventArgs e)
		{
			// Each M-Series form gets the login and controller addresses currently held in the
			// fields.
			ShowDialog(new CCommandLineForm(m_necUser, m_necPassword, m_necIp1, m_necIp2));
		}

		private void necLogsMenuItem_Click(object sender, EventArgs e)
		{
			ShowDialog(new CMSeriesLogsForm(m_necUser, m_necPassword, m_necIp1, m_necIp2));
		}

		private void necDisable1MenuItem_Click(object sender, EventArgs e)
		{
			ShowDialog(new CMSeriesDisableControllerForm(m_necUser, m_necPassword, m_necIp1, m_necIp2, true));
		}

		private void necDisable2MenuItem_Click(object sender, EventArgs e)
		{
			ShowDialog(new CMSeriesDisableControllerForm(m_necUser, m_necPassword, m_necIp1, m_necIp2, false));
		}

		private void necLoginMenuItem_Click(object sender, EventArgs e)
		{
			using (CNecLoginInfo loginInfo = new CNecLoginInfo(m_necUser, m_necPassword, m_necIp1, m_necIp2))
			{
				loginInfo.ShowDialog(this);
				// The values are read back however the dialog closed. They live only in these
				// fields, which the program does not write back to the settings.
				loginInfo.GetLoginInfo(out m_necUser, out m_necPassword, out m_necIp1, out m_necIp2);
			}
		}
		#endregion

		/// <summary>
		/// Shows a dialog of the utility and disposes of it: Mono's finalizer of a form that had an
		/// owner fails and ends the program.
		/// </summary>
		private void ShowDialog(Form dialog)
		{
			// Disposes of the dialog as soon as its modal loop returns, so no finalizer runs later
			// for a form that had an owner.
			using (dialog)
			{
				dialog.ShowDialog(this);
			}
		}

		private void exitMenuItem_Click(object sender, EventArgs e)
		{
			// Closing ends Application.Run, and Run then returns the exit code recorded so far.
			Close();
		}
	}
}
