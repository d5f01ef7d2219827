/*
 * Keeps one top-level SANNode per K2 system in a tree and drives the main form's menus, toolbar
 * and docked configuration page from the selected node. Systems reach the tree in four ways: the
 * local known-systems file and per-system XML files, a remoting call to a server, the creation
 * wizard, or an imported SiteConfig system description. Initialize must run first, because it
 * stores the main form and the user credentials that later methods rely on. Before a system read
 * from a server is added, a SANLock is taken with those credentials, and both are attached to the
 * new node's descriptor. The currently docked page is replaced on each selection.
 */
namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Runtime.Remoting;
    using System.Security;
    using System.Windows.Forms;
    using System.Xml;
    using IxmeZo.Mseries.Security;
    using IxmeZo.Utility.FSMDisplay;
    using IxmeZo.Utility.SANConfig.CommonLib;
    using IxmeZo.Utility.SANConfig.SANServerInterface;

    public class SANTreeView : TreeView
    {
        /// <summary>
        /// Configuration page now docked inside appForm; null until the first selection, then
        /// replaced on each selection.
        /// </summary>
        private Form currentForm;
        private ContextMenu m_TreeMenu;
        private IContainer components;
        private ImageList treeViewImageList;
        /// <summary>
        /// Created and opened in the constructor; error paths write here in addition to, or instead
        /// of, showing a message box.
        /// </summary>
        private Logger log;
        /// <summary>
        /// Built in Initialize or GetLoginInformation; passed to every lock acquisition and copied
        /// onto each new node's descriptor.
        /// </summary>
        private UserCredentials userCredentials;
        /// <summary>
        /// Assigned only by Initialize; selection, menu, toolbar and load methods all dereference
        /// it, so they must not run before Initialize.
        /// </summary>
        public MainForm appForm;
        /// <summary>
        /// Makes the child-node disposal in Dispose run at most once even if Dispose is called
        /// repeatedly.
        /// </summary>
        private bool isDisposed;

        public SANTreeView()
        {
            // Must come first: it creates treeViewImageList, which the next line hands to the base
            // TreeView.
            this.InitializeComponent();
            base.ImageList = this.treeViewImageList;
            this.m_TreeMenu = new ContextMenu();
            this.log = new Logger();
            this.log.CreateLog("IxmeZo K2 Config");
        }

        /// <summary>
        /// The base class is disposed first; then, on the first call only, each top-level node is
        /// disposed. The foreach casts every root node to SANNode, so a root of any other type
        /// would throw InvalidCastException here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!this.isDisposed)
            {
                this.isDisposed = true;
                GC.SuppressFinalize(this);
                foreach (SANNode node in this.Nodes)
                {
                    node.Dispose();
                }
            }
        }

        /// <summary>
        /// Order matters: the toolbar gets the tree's image list so button image indexes refer to
        /// the same images, the two fixed commands are added, credentials are obtained, and only
        /// then are systems loaded. Credentials come from the main form when its User, Password and
        /// Domain are all non-empty; otherwise the login dialog is shown. Cancelling that dialog
        /// returns before any system is loaded, leaving the tree empty and userCredentials unset.
        /// The primary server, if one is given, is contacted after the local file has been read.
        /// </summary>
        public void Initialize(MainForm frm)
        {
            this.appForm = frm;
            this.appForm.AppToolBar.ImageList = this.treeViewImageList;
            this.AddCreateSANBtn();
            this.AddConnectSANBtn();
            if ((this.appForm.User != string.Empty) && (this.appForm.Password != string.Empty) && (this.appForm.Domain != string.Empty))
            {
                this.userCredentials = new UserCredentials(this.appForm.User, this.appForm.Password, this.appForm.Domain, true);
            }
            else if (!this.GetLoginInformation())
            {
                return;
            }
            this.ReadConfiguration();
            if (this.appForm.PrimaryServer != string.Empty)
            {
                this.GetConfigurationFromServer(this.appForm.PrimaryServer);
            }
        }

        /// <summary>
        /// Loads 31 images from the resources. Each key is set to an empty string, so images are
        /// referenced by index (the fixed buttons use 13 and 14). Also hooks the selection and
        /// mouse events.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SANTreeView));
            this.treeViewImageList = new ImageList(this.components);
            base.SuspendLayout();
            this.treeViewImageList.ImageStream = (ImageListStreamer) resources.GetObject("treeViewImageList.ImageStream");
            this.treeViewImageList.TransparentColor = Color.Transparent;
            this.treeViewImageList.Images.SetKeyName(0, "");
            this.treeViewImageList.Images.SetKeyName(1, "");
            this.treeViewImageList.Images.SetKeyName(2, "");
            this.treeViewImageList.Images.SetKeyName(3, "");
            this.treeViewImageList.Images.SetKeyName(4, "");
            this.treeViewImageList.Images.SetKeyName(5, "");
            this.treeViewImageList.Images.SetKeyName(6, "");
            this.treeViewImageList.Images.SetKeyName(7, "");
            this.treeViewImageList.Images.SetKeyName(8, "");
            this.treeViewImageList.Images.SetKeyName(9, "");
            this.treeViewImageList.Images.SetKeyName(10, "");
            this.treeViewImageList.Images.SetKeyName(11, "");
            this.treeViewImageList.Images.SetKeyName(12, "");
            this.treeViewImageList.Images.SetKeyName(13, "");
            this.treeViewImageList.Images.SetKeyName(14, "");
            this.treeViewImageList.Images.SetKeyName(15, "");
            this.treeViewImageList.Images.SetKeyName(16, "");
            this.treeViewImageList.Images.SetKeyName(17, "");
            this.treeViewImageList.Images.SetKeyName(18, "");
            this.treeViewImageList.Images.SetKeyName(19, "");
            this.treeViewImageList.Images.SetKeyName(20, "");
            this.treeViewImageList.Images.SetKeyName(21, "");
            this.treeViewImageList.Images.SetKeyName(22, "");
            this.treeViewImageList.Images.SetKeyName(23, "");
            this.treeViewImageList.Images.SetKeyName(24, "");
            this.treeViewImageList.Images.SetKeyName(25, "");
            this.treeViewImageList.Images.SetKeyName(26, "");
            this.treeViewImageList.Images.SetKeyName(27, "");
            this.treeViewImageList.Images.SetKeyName(28, "");
            this.treeViewImageList.Images.SetKeyName(29, "");
            this.treeViewImageList.Images.SetKeyName(30, "");
            base.HideSelection = false;
            this.MouseUp += new MouseEventHandler(this.SANTreeView_MouseUp);
            this.AfterSelect += new TreeViewEventHandler(this.SANTreeView_AfterSelect);
            this.MouseDown += new MouseEventHandler(this.SANTreeView_MouseDown);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Shows the login dialog and, only on OK, replaces userCredentials with the entered values
        /// (last argument false). Any other result returns false and leaves the previous
        /// credentials as they were.
        /// </summary>
        public bool GetLoginInformation()
        {
            LoginDlg dlg = new LoginDlg();
            if (DialogResult.OK == dlg.ShowDialog())
            {
                this.userCredentials = new UserCredentials(dlg.UserName, dlg.Password, dlg.Domain, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs a three-page creation wizard. On OK the resulting descriptor is saved, and a node
        /// is added to the tree and then initialized from it. Credentials are set after Initialize
        /// because sanDesc is read only once the node has been initialized. On Cancel nothing
        /// changes.
        /// </summary>
        public void CreateSAN()
        {
            WizardPageHost host = new WizardPageHost();
            host.AddControls(new Control[] { new CreateSANPg1(), new CreateSANPg2(), new CreateSANFinishPg() });
            DialogResult res = host.ShowDialog();
            if (res == DialogResult.OK)
            {
                SANDescriptor desc = host.GetSANConfig();
                desc.SaveSanConfig(false);
                SANNode sanNode = new SANNode();
                this.Nodes.Add(sanNode);
                sanNode.Initialize(desc);
                sanNode.sanDesc.UserCredentials = this.userCredentials;
            }
        }

        /// <summary>
        /// Rebuilds the UI for the new selection. The previous page is closed and removed, the
        /// menus and toolbar are reset to the two fixed commands, and then each command of the
        /// selected node is added. A command goes to the SAN menu for a SANNode, to the device menu
        /// for a DeviceNode, and to neither menu for other node types. A toolbar button is added
        /// only when the command's ImageIndex is not -1. Finally the node's configuration page is
        /// docked to fill the main form.
        /// </summary>
        private void SANTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (this.currentForm != null)
            {
                this.currentForm.Close();
                this.appForm.Controls.Remove(this.currentForm);
            }
            this.ResetMenuAndToolbar();
            // Null when nothing is selected; in that case only the reset menus and toolbar remain
            // and no page is shown.
            if (this.SelectedSANTreeNode != null)
            {
                this.appForm.SuspendLayout();
                foreach (SANTreeNodeCommand command in this.SelectedSANTreeNode.Commands)
                {
                    // The adapter turns a menu Click EventHandler into a call to the command; the
                    // command's delegate is also stored in the button Tag, matching how the fixed
                    // buttons are built.
                    CommandEventHandlerAdapter adapter = new CommandEventHandlerAdapter(command);
                    MenuItem item = new MenuItem(command.DisplayName, new EventHandler(adapter.AdapterMethod));
                    if (this.SelectedSANTreeNode is SANNode)
                    {
                        this.appForm.AddSANMenuItem(item);
                    }
                    else if (this.SelectedSANTreeNode is DeviceNode)
                    {
                        this.appForm.AddDeviceMenuItem(item);
                    }
                    if (command.ImageIndex != -1)
                    {
                        ToolBarButton btn = new ToolBarButton();
                        btn.ImageIndex = command.ImageIndex;
                        btn.Text = command.ToolBarBtnText;
                        btn.Tag = command.Method;
                        this.appForm.AppToolBar.Buttons.Add(btn);
                        this.appForm.AppToolBar.Refresh();
                    }
                }
                // A Form must have TopLevel set to false before it can be added to another
                // control's Controls collection; otherwise WinForms throws. The remaining settings
                // strip the caption and frame so the page looks like an embedded panel.
                this.currentForm = this.SelectedSANTreeNode.GetConfigurationPage();
                this.currentForm.TopLevel = false;
                this.currentForm.FormBorderStyle = FormBorderStyle.Fixed3D;
                this.currentForm.ControlBox = false;
                this.currentForm.Text = string.Empty;
                this.appForm.Controls.Add(this.currentForm);
                this.currentForm.Dock = DockStyle.Fill;
                this.currentForm.BringToFront();
                this.currentForm.Show();
                // Wizard-style pages are given focus explicitly once they are shown.
                if (this.currentForm is WizardForm)
                {
                    ((WizardForm) this.currentForm).ReceiveFocus();
                }
                this.appForm.ResumeLayout();
            }
        }

        /// <summary>
        /// Casts the base selection. A null selection passes through as null; a node that is not a
        /// SANTreeNodeBase throws InvalidCastException.
        /// </summary>
        public SANTreeNodeBase SelectedSANTreeNode
        {
            get
            {
                return (SANTreeNodeBase) this.SelectedNode;
            }
        }

        /// <summary>
        /// The same command object backs both the toolbar button (through Tag) and the SAN menu
        /// item (through the adapter), so both run CreateSAN. This is called from Initialize and
        /// after every reset, so this button always comes first on the toolbar.
        /// </summary>
        private void AddCreateSANBtn()
        {
            ToolBarButton btn = new ToolBarButton();
            SANTreeNodeCommand createSANCmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(this.CreateSAN), "New K2 System");
            btn.ImageIndex = 13;
            btn.Text = "New K2 System";
            btn.Tag = createSANCmd.Method;
            this.appForm.AppToolBar.Buttons.Add(btn);
            CommandEventHandlerAdapter createSANAdapter = new CommandEventHandlerAdapter(createSANCmd);
            MenuItem createSANMenuItem = new MenuItem(createSANCmd.DisplayName, new EventHandler(createSANAdapter.AdapterMethod));
            this.appForm.AddSANMenuItem(createSANMenuItem);
        }

        /// <summary>
        /// Same arrangement as AddCreateSANBtn, with both the button and the menu item running
        /// ConnectSAN.
        /// </summary>
        private void AddConnectSANBtn()
        {
            ToolBarButton btn = new ToolBarButton();
            SANTreeNodeCommand connectSANCmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(this.ConnectSAN), "Retrieve Configuration");
            btn.ImageIndex = 14;
            btn.Text = "Retrieve Configuration";
            btn.Tag = connectSANCmd.Method;
            this.appForm.AppToolBar.Buttons.Add(btn);
            CommandEventHandlerAdapter connectSANAdapter = new CommandEventHandlerAdapter(connectSANCmd);
            MenuItem connectSANMenuItem = new MenuItem(connectSANCmd.DisplayName, new EventHandler(connectSANAdapter.AdapterMethod));
            this.appForm.AddSANMenuItem(connectSANMenuItem);
        }

        /// <summary>
        /// Asks for a server name and, only on OK, loads that server's configuration into the tree.
        /// </summary>
        public void ConnectSAN()
        {
            ConnectSAN cSan = new ConnectSAN();
            DialogResult res = cSan.ShowDialog();
            if (res == DialogResult.OK)
            {
                string server = cSan.ServerName;
                this.GetConfigurationFromServer(server);
            }
        }

        /// <summary>
        /// Saves each top-level system; each root node is cast to SANNode, as in Dispose.
        /// </summary>
        public void SaveSANConfiguration()
        {
            foreach (SANNode sanNode in this.Nodes)
            {
                sanNode.SaveConfiguration(false);
            }
        }

        /// <summary>
        /// Loads every System element that has a Name from the known-systems file. For an entry
        /// with a Server attribute, a lock is taken first; if that fails, the entry is skipped
        /// entirely, with no local fallback. Otherwise the configuration is fetched over remoting.
        /// If the fetch fails or returns false, the lock is released and
        /// &lt;sanConfigFileDir&gt;\&lt;Name&gt;.xml is read instead; for example, Name "Studio"
        /// gives "...\Studio.xml". A missing local file removes the entry from the index. The index
        /// is written back only if it changed.
        /// </summary>
        public void ReadConfiguration()
        {
            XmlDocument rootDoc = new XmlDocument();
            XmlNodeList sans;
            try
            {
                rootDoc.Load(Utils.sanConfigFile);
                XmlNode rootNode = rootDoc.DocumentElement;
                sans = rootNode.SelectNodes("KnownSystems/System[@Name]");
            }
            catch (Exception e)
            {
                // If the file cannot be read, nothing is loaded and the wait dialog is never
                // shown.
                MessageBox.Show("The configuration file could not be read.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.log.Write("Unable to open/read " + Utils.sanConfigFile + " due to error: " + e.Message);
                return;
            }
            WaitDlg dlg = new WaitDlg();
            dlg.WaitText = "Retrieving configuration information...";
            dlg.Show();
            dlg.Update();
            bool updateFile = false;
            // Copying the matches into a list lets the loop remove System elements from the
            // document below without changing the sequence being iterated.
            foreach (XmlElement san in sans.Cast<XmlElement>().ToList())
            {
                string name = san.GetAttribute("Name");
                string uniqueId = san.GetAttribute("UniqueId");
                string configPath = string.Format("{0}\\{1}.xml", Utils.sanConfigFileDir, name);
                SANNode newNode = new SANNode();
                SANLock sanlock = null;
                XmlDocument sanDoc = null;
                string primaryServer = san.GetAttribute("Server");
                if (primaryServer != string.Empty)
                {
                    sanlock = new SANLock();
                    dlg.WaitText = "Authenticating login information on server - " + primaryServer;
                    // A failed lock means AcquireLock has already told the user why, so the entry
                    // is skipped.
                    if (!this.AcquireLock(primaryServer, sanlock))
                    {
                        continue;
                    }
                    try
                    {
                        Type serverType = typeof(ISANServer);
                        // Activator.GetObject only builds a proxy for this URL; the server is
                        // first contacted by the call below, so network failures surface there and
                        // fall back to the local file.
                        string mediaLocationUrl = $"http://{primaryServer}:{MainForm.sanConfigPort}/SANServer";
                        ISANServer san2 = Activator.GetObject(serverType, mediaLocationUrl) as ISANServer;
                        string sanConfigXml = "";
                        dlg.WaitText = "Retrieving configuration file...";
                        if (san2.GetSANConfigurationFile(ref sanConfigXml))
                        {
                            sanDoc = new XmlDocument();
                            // Clearing XmlResolver stops LoadXml from resolving external DTDs or
                            // entities in the text returned by the server.
                            sanDoc.XmlResolver = null;
                            sanDoc.LoadXml(sanConfigXml);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.log.Write("ReadConfiguration: " + ex.Message);
                    }
                }
                if (sanDoc == null)
                {
                    if ((string.Empty != primaryServer) && (sanlock != null))
                    {
                        sanlock.ReleaseLock();
                    }
                    if (configPath != null)
                    {
                        if (File.Exists(configPath))
                        {
                            sanDoc = new XmlDocument();
                            try
                            {
                                sanDoc.Load(configPath);
                            }
                            catch (Exception)
                            {
                                MessageBox.Show("The file '" + configPath + "' could not be opened and the K2 System will not be loaded.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                sanDoc = null;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Configuration file for " + name + " was not found on the local system drive. Cannot retrieve SAN configuration.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            // The entry is dropped from the in-memory index; the change reaches
                            // disk only through the save after the loop.
                            san.ParentNode.RemoveChild(san);
                            updateFile = true;
                        }
                    }
                }
                if (sanDoc != null)
                {
                    XmlElement newSan = (XmlElement) sanDoc.SelectSingleNode("/SAN");
                    string newUniqueId = newSan.GetAttribute("UniqueId");
                    // The ID inside the system's own configuration wins; the index entry is
                    // rewritten to match it, and the file is marked for saving.
                    if (uniqueId != newUniqueId)
                    {
                        MessageBox.Show("Database files for " + name + " have a mismatching SAN Unique ID. " + Environment.NewLine + " Has this system been configured by another Control Point system?  Reassigning local unique ID.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        san.SetAttribute("UniqueId", newUniqueId);
                        updateFile = true;
                    }
                    // The node is added to the tree before it is initialized, the same order used
                    // in CreateSAN and GetConfigurationFromServer.
                    this.Nodes.Add(newNode);
                    newNode.Initialize(sanDoc);
                    // sanlock is non-null whenever the entry named a server.
                    if (sanlock != null)
                    {
                        newNode.sanDesc.SanLock = sanlock;
                    }
                    newNode.sanDesc.UserCredentials = this.userCredentials;
                }
            }
            if (updateFile)
            {
                rootDoc.Save(Utils.sanConfigFile);
            }
            dlg.Close();
        }

        /// <summary>
        /// Closes and detaches the docked page without changing the selection or the menus.
        /// </summary>
        public void CloseActivePage()
        {
            if (this.currentForm != null)
            {
                this.currentForm.Close();
                this.appForm.Controls.Remove(this.currentForm);
            }
        }

        /// <summary>
        /// Clears both menus and every toolbar button, then adds back the two fixed commands, so
        /// node-specific commands never carry over from one selection to the next.
        /// </summary>
        public void ResetMenuAndToolbar()
        {
            this.appForm.ResetSANMenuItems();
            this.appForm.ResetDeviceMenuItems();
            this.appForm.AppToolBar.Buttons.Clear();
            this.AddCreateSANBtn();
            this.AddConnectSANBtn();
        }

        private void SANTreeView_MouseUp(object sender, MouseEventArgs e)
        {
        }

        private void SANTreeView_MouseDown(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Takes the server's configuration lock with the current credentials, and turns every
        /// failure into a message and a false result. The catch order puts SecurityException first
        /// (insufficient privileges). An ApplicationException's Message is shown as the name of
        /// whoever already holds the system. Any other exception is logged and reported as the
        /// server not responding.
        /// </summary>
        private bool AcquireLock(string server, SANLock sanlock)
        {
            bool lockAcquired = false;
            try
            {
                lockAcquired = sanlock.AcquireLock(server, this.userCredentials);
            }
            catch (SecurityException)
            {
                MessageBox.Show("You do not have sufficient privileges to configure the K2 system located on '" + server + "'. You must be logged in with an account that has administrator privileges on that server.", "Insufficient Privileges", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            catch (ApplicationException e)
            {
                MessageBox.Show("The K2 system is already being configured by '" + e.Message + "'.", "In Use", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.log.Write("AcquireLock - " + e.Message);
            }
            catch (Exception e)
            {
                this.log.Write("Couldn't acquire lock: " + e.Message);
                MessageBox.Show("The K2 '" + server + "' is not responding. This K2 system cannot be loaded. Check network connectivity to this device.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            return lockAcquired;
        }

        /// <summary>
        /// Fetches a system's configuration from the named server and adds it as a new node. The
        /// label must not already be used in the tree, and a primary file system server
        /// (FSServerPriority '0') must be present. The lock is taken on that primary device's
        /// Hostname, which can differ from the server name that was contacted. The new node is
        /// saved locally so that ReadConfiguration can find it later. The finally block closes the
        /// wait dialog on every path, including the early return after a failed lock.
        /// </summary>
        private void GetConfigurationFromServer(string server)
        {
            WaitDlg dlg = null;
            XmlDocument sanDescDoc;
            dlg = new WaitDlg();
            dlg.WaitText = "Retrieving configuration...";
            dlg.Show();
            dlg.Update();
            try
            {
                try
                {
                    Type serverType = typeof(ISANServer);
                    string mediaLocationUrl = $"http://{server}:{MainForm.sanConfigPort}/SANServer";
                    ISANServer san = Activator.GetObject(serverType, mediaLocationUrl) as ISANServer;
                    string sanConfigXml = "";
                    if (san.GetSANConfigurationFile(ref sanConfigXml))
                    {
                        sanDescDoc = new XmlDocument();
                        sanDescDoc.XmlResolver = null;
                        sanDescDoc.LoadXml(sanConfigXml);
                        XmlElement xmlNode = (XmlElement) sanDescDoc.SelectSingleNode("/SAN");
                        string sanName = xmlNode.GetAttribute("Label");
                        // The check is case-insensitive, so "Studio" is rejected if "STUDIO" is
                        // already in the tree.
                        if (this.VerifyUniqueSANName(sanName))
                        {
                            string sanType = xmlNode.GetAttribute("SANType");
                            string xPath = "";
                            // MFIO and MFIORED systems keep the priority attribute under
                            // IsolatedMetadataFileSystemServerConfiguration; every other type
                            // keeps it under FileSystemServerConfiguration.
                            if (sanType.Equals(SANTypeEnum.MFIO.ToString()) || sanType.Equals(SANTypeEnum.MFIORED.ToString()))
                            {
                                // The format string has no placeholders, so Format returns the
                                // XPath unchanged.
                                xPath = string.Format("/SAN/Device[DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration/@FSServerPriority='0']", new object[0]);
                            }
                            else
                            {
                                xPath = string.Format("/SAN/Device[DeviceConfiguration/FileSystemServerConfiguration/@FSServerPriority='0']", new object[0]);
                            }
                            xmlNode = sanDescDoc.SelectSingleNode(xPath) as XmlElement;
                            if (xmlNode != null)
                            {
                                string hostname = xmlNode.Attributes.GetNamedItem("Hostname").Value;
                                SANLock sanlock = null;
                                sanlock = new SANLock();
                                dlg.WaitText = "Attempting to authenticate...";
                                if (!this.AcquireLock(hostname, sanlock))
                                {
                                    return;
                                }
                                SANNode newNode = new SANNode();
                                this.Nodes.Add(newNode);
                                newNode.Initialize(sanDescDoc);
                                // Saving happens before the lock and credentials are attached,
                                // right after initialization.
                                newNode.SaveConfiguration(false);
                                if (sanlock != null)
                                {
                                    newNode.sanDesc.SanLock = sanlock;
                                }
                                newNode.sanDesc.UserCredentials = this.userCredentials;
                            }
                            else
                            {
                                MessageBox.Show("Could not find a primary K2 Server in the configuration. Make sure that the K2 System you are connecting to has a configured primary file system server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            }
                        }
                        else
                        {
                            MessageBox.Show(string.Format("The K2 System named {0} already appears in the application UI. ", sanName), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Could not retrieve the configuration from the server. Check if there is network connectivity to the server. Configuration can be retrieved only if the server has been configured and has a functioning file system.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
                catch (SocketException e)
                {
                    MessageBox.Show(string.Format("A connection error occuring while connecting to {0}. Verify the hostname or IP address and check network connectivity to the server.", server), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    this.log.Write("GetConfigurationFromServer " + e.Message);
                }
                catch (RemotingException e)
                {
                    MessageBox.Show(string.Format("A remoting error occurred while connecting to {0}. Check that the K2 Config service is running on the server.", server), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    this.log.Write("GetConfigurationFromServer " + e.Message);
                }
                catch (Exception e)
                {
                    MessageBox.Show("The server connection failed with the error '" + e.Message + Environment.NewLine + "' If the name is correct, check the event log on the remote server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    this.log.Write("GetConfigurationFromServer " + e.Message);
                }
            }
            finally
            {
                if (dlg != null)
                {
                    dlg.Close();
                }
            }
        }

        /// <summary>
        /// Returns false as soon as any root node's SANName matches, ignoring case; an empty tree
        /// always gives true.
        /// </summary>
        public bool VerifyUniqueSANName(string sanName)
        {
            foreach (SANNode sanNode in this.Nodes)
            {
                if (string.Compare(sanNode.sanDesc.SANName, sanName, true) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Loads a SiteConfig system description and processes each top-level Site. The prefixes
        /// registered here are the ones used by every XPath in ProcessSite, so the manager is
        /// passed down through the recursion. Any exception, including one thrown deep inside
        /// ProcessSite, ends the import with a single message; nodes that were already added stay
        /// in the tree.
        /// </summary>
        public void ImportSiteConfig(string fileName)
        {
            XmlDocument sysDescXmlDoc = new XmlDocument();
            try
            {
                sysDescXmlDoc.XmlResolver = null;
                sysDescXmlDoc.Load(fileName);
                XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(sysDescXmlDoc.NameTable);
                xmlnsManager.AddNamespace("SystemDescription", @"urn:ProductFrame.IxmeZo.com:SystemDescription-1.0");
                xmlnsManager.AddNamespace("Site", @"urn:ProductFrame.IxmeZo.com:Site-1.0");
                xmlnsManager.AddNamespace("Group", @"urn:ProductFrame.IxmeZo.com:Group-1.0");
                xmlnsManager.AddNamespace("Device", @"urn:ProductFrame.IxmeZo.com:Device-1.0");
                xmlnsManager.AddNamespace("PluginDataContainer", @"urn:ProductFrame.IxmeZo.com:PluginDataContainer-1.0");
                xmlnsManager.AddNamespace("RoleContainer", @"urn:ProductFrame.IxmeZo.com:RoleContainer-1.0");
                XmlNode sysDescroot = sysDescXmlDoc.DocumentElement;
                XmlNodeList sites = sysDescroot.SelectNodes("/SystemDescription:SystemDescription/SystemDescription:Sites/SystemDescription:Site", xmlnsManager);
                if (sites != null)
                {
                    foreach (XmlNode siteNode in sites)
                    {
                        this.ProcessSite(siteNode, xmlnsManager);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("The SiteConfig System Description file could not be imported.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.log.Write("ImportSiteConfig :" + e.Message);
            }
        }

        /// <summary>
        /// Works in three stages. First, each StratusCoreServicesServer device carrying the
        /// SNFSServer role becomes its own proxy system, and its hostname is remembered. Then, if
        /// the site has K2Server devices and its name is not taken, the user chooses a type and a
        /// system is built from the site's devices. Finally, nested sites are processed
        /// recursively, so nesting depth follows the document.
        /// </summary>
        private void ProcessSite(XmlNode siteNode, XmlNamespaceManager xmlnsManager)
        {
            // A site without a Name or Guid element makes these lines throw, which ends the whole
            // import in ImportSiteConfig's handler.
            string sanName = siteNode.SelectSingleNode("Site:Name", xmlnsManager).InnerText;
            string sanGuid = siteNode.SelectSingleNode("Site:Guid", xmlnsManager).InnerText;
            // nameof gives the member's name as text, so this matches DeviceType elements with
            // Id='K2Server'.
            string xpath_K2Server = $"Site:Groups//Device:DeviceType[@Id='{nameof(SiteConfigDeviceTypeIds.K2Server)}']";
            string xpath_StratusCoreServicesServer = $"Site:Groups//Device:DeviceType[@Id='{nameof(SiteConfigDeviceTypeIds.StratusCoreServicesServer)}']";
            XmlNodeList k2serverNodes = siteNode.SelectNodes(xpath_K2Server, xmlnsManager);
            XmlNodeList scsNodes = siteNode.SelectNodes(xpath_StratusCoreServicesServer, xmlnsManager);
            ArrayList sanClientList = new ArrayList();
            bool isRedundant;
            string sanType;
            if (scsNodes.Count != 0)
            {
                foreach (XmlNode scsNode in scsNodes)
                {
                    string hostname = string.Empty;
                    XmlElement hostnameNode = (XmlElement) scsNode.ParentNode.SelectSingleNode("Device:Hostname", xmlnsManager);
                    if (hostnameNode != null)
                    {
                        hostname = hostnameNode.InnerText;
                    }
                    XmlNodeList roleTypeRefIDs = scsNode.ParentNode.SelectNodes("Device:RoleContainers/Device:RoleContainer/PluginDataContainer:TypeReference", xmlnsManager);
                    bool isProxyDevice = false;
                    // Nothing is added to this list, so each proxy system's device is written
                    // without a Roles element.
                    ArrayList roles = new ArrayList();
                    if (roleTypeRefIDs.Count != 0)
                    {
                        foreach (XmlNode roleTypeRefID in roleTypeRefIDs)
                        {
                            string roleTypeId = (roleTypeRefID as XmlElement).GetAttribute("Id");
                            if (roleTypeId == SiteConfigRoleTypeIds.SNFSServer.ToString())
                            {
                                isProxyDevice = true;
                            }
                        }
                    }
                    if (isProxyDevice)
                    {
                        sanClientList.Add(hostname);
                        // Each proxy system gets a fresh GUID, so importing the same file twice
                        // yields different IDs. TYPE11 maps to MDMServerWithProxy in CreateNewSAN.
                        SANDescriptor san = this.CreateNewSAN("ProxyStorage_" + hostname, Guid.NewGuid().ToString(), false, CreateSANPg1.TYPE11, false);
                        this.AddDevice(ref san, hostname, DeviceTypeEnum.StratusCoreServicesServer, roles);
                        san.SaveSanConfig(false);
                        SANNode sanNode = new SANNode();
                        this.Nodes.Add(sanNode);
                        sanNode.Initialize(san);
                        sanNode.sanDesc.UserCredentials = this.userCredentials;
                    }
                }
            }
            // Only sites that contain at least one K2 server get a system of their own; a
            // duplicate name skips this stage silently, but nested sites are still visited.
            if ((k2serverNodes.Count != 0) && this.VerifyUniqueSANName(sanName))
            {
                GetSANTypeDlg dlg = new GetSANTypeDlg();
                dlg.SANName = sanName;
                dlg.ShowDialog();
                isRedundant = true;
                sanType = string.Empty;
                // If the type dialog is cancelled, no system is created for this site.
                if (dlg.DialogResult == DialogResult.OK)
                {
                    isRedundant = dlg.Redundant;
                    sanType = dlg.SANType;
                    SANDescriptor sanDesc = this.CreateNewSAN(sanName, sanGuid, isRedundant, sanType, dlg.LiveProduction);
                    // The descendant axis picks up devices nested at any depth under the site's
                    // Groups.
                    string xpath = "Site:Groups//Group:Device";
                    XmlNodeList deviceNodes = siteNode.SelectNodes(xpath, xmlnsManager);
                    if (deviceNodes.Count != 0)
                    {
                        foreach (XmlNode deviceNode in deviceNodes)
                        {
                            string hostname = string.Empty;
                            XmlElement hostnameNode = (XmlElement) deviceNode.SelectSingleNode("Device:Hostname", xmlnsManager);
                            if (hostnameNode != null)
                            {
                                hostname = hostnameNode.InnerText;
                            }
                            string deviceTypeId = string.Empty;
                            XmlElement deviceTypeNode = (XmlElement) deviceNode.SelectSingleNode("Device:DeviceType", xmlnsManager);
                            if (deviceTypeNode != null)
                            {
                                deviceTypeId = deviceTypeNode.GetAttribute("Id");
                            }
                            bool validDevice = false;
                            // When the type Id is not recognized, the device is still accepted as
                            // THIRD_PARTY if it carries the NonK2iSCSIClient role; otherwise it is
                            // skipped.
                            if (this.GetDeviceTypeFromSiteConfigType(deviceTypeId, out DeviceTypeEnum devType))
                            {
                                validDevice = true;
                            }
                            else
                            {
                                string xpath2 = $"Device:RoleContainers/Device:RoleContainer/PluginDataContainer:TypeReference[@Id='{nameof(SiteConfigRoleTypeIds.NonK2iSCSIClient)}']";
                                if (deviceNode.SelectSingleNode(xpath2, xmlnsManager) != null)
                                {
                                    devType = DeviceTypeEnum.THIRD_PARTY;
                                    validDevice = true;
                                }
                            }
                            ArrayList roles = new ArrayList();
                            // True when the type chosen in the dialog mapped to MIOStratus;
                            // compared ignoring case.
                            bool upgradeFromK2 = sanDesc.SANType.Equals(SANTypeEnum.MIOStratus.ToString(), StringComparison.OrdinalIgnoreCase);
                            bool addSCSService = false;
                            bool upgradeFromSNFSClient = false;
                            // Roles are collected only for K2 servers and Stratus core services
                            // servers; other devices are added without roles.
                            if (validDevice && ((devType == DeviceTypeEnum.K2Server) || (devType == DeviceTypeEnum.StratusCoreServicesServer)))
                            {
                                XmlNodeList devRoleTypeRefIDs = deviceNode.SelectNodes("Device:RoleContainers/Device:RoleContainer/PluginDataContainer:TypeReference", xmlnsManager);
                                if (devRoleTypeRefIDs.Count != 0)
                                {
                                    foreach (XmlNode roleTypeRefID in devRoleTypeRefIDs)
                                    {
                                        string roleTypeID = (roleTypeRefID as XmlElement).GetAttribute("Id");
                                        // Finding StratusCommonServices stops the scan, but such a
                                        // device is then excluded below, so the roles it gathered
                                        // are never used.
                                        if ((devType == DeviceTypeEnum.StratusCoreServicesServer) && roleTypeID.Equals("StratusCommonServices", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            addSCSService = true;
                                            break;
                                        }
                                        if ((devType == DeviceTypeEnum.StratusCoreServicesServer) && roleTypeID.Equals("SNFSClient", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            upgradeFromSNFSClient = true;
                                        }
                                        // Role Ids that have no mapping are skipped silently.
                                        if (this.GetRoleTypeFromSiteConfigType(roleTypeID, out RoleTypeEnum roleType))
                                        {
                                            roles.Add(roleType);
                                        }
                                    }
                                }
                            }
                            bool isAlreadyMDMServer = false;
                            bool isProxyForSANDevice = false;
                            if (validDevice && (devType == DeviceTypeEnum.StratusCoreServicesServer))
                            {
                                foreach (string sanClient in sanClientList)
                                {
                                    if (sanClient.Equals(hostname, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        isProxyForSANDevice = true;
                                        break;
                                    }
                                }
                                // A core services server is left out of this system when it
                                // already became a proxy system, when it carries
                                // StratusCommonServices, or when the type is not MIOStratus and
                                // the device lacks the SNFSClient role. For example, a plain
                                // server "scs1" is added under MIOStratus, but not under MIO
                                // unless it carries SNFSClient.
                                if (isProxyForSANDevice || addSCSService || (!upgradeFromK2 && !upgradeFromSNFSClient))
                                {
                                    isAlreadyMDMServer = true;
                                }
                            }
                            if (validDevice && !isAlreadyMDMServer)
                            {
                                this.AddDevice(ref sanDesc, hostname, devType, roles);
                            }
                        }
                    }
                    // The system is saved and added even if no device qualified.
                    sanDesc.SaveSanConfig(false);
                    SANNode sanNode = new SANNode();
                    this.Nodes.Add(sanNode);
                    sanNode.Initialize(sanDesc);
                    sanNode.sanDesc.UserCredentials = this.userCredentials;
                }
            }
            XmlNodeList subSiteNodes = siteNode.SelectNodes("Site:Sites/Site:Site", xmlnsManager);
            if (subSiteNodes.Count != 0)
            {
                foreach (XmlNode subSite in subSiteNodes)
                {
                    this.ProcessSite(subSite, xmlnsManager);
                }
            }
        }

        /// <summary>
        /// Builds a descriptor and its configuration document from the dialog choices. Wizard type
        /// strings are mapped to SANTypeEnum names: TYPE4–TYPE6 become CUSTOM and keep the original
        /// string in CustomSANType, while TYPE7 becomes CUSTOM with an empty CustomSANType. An
        /// unmatched type string hits no branch, so SANType is not assigned here. The document
        /// holds one SAN element with eight attributes that mirror the descriptor, which is the
        /// root AddDevice appends to.
        /// </summary>
        private SANDescriptor CreateNewSAN(string sanName, string sanGuid, bool isRedundant, string sanType, bool isLiveProd)
        {
            SANDescriptor descriptor = new SANDescriptor();
            descriptor.UniqueId = sanGuid;
            descriptor.SANName = sanName;
            descriptor.CustomSANType = string.Empty;
            descriptor.IsLiveProduction = isLiveProd;
            // Fixed multicast bases; ToString below writes them as decimal text, so 0xc0 appears
            // as "192".
            descriptor.IPBase = 0xc0;
            descriptor.PortBase = 0x7c4c;
            if (sanType == CreateSANPg1.TYPE1)
            {
                descriptor.SANType = SANTypeEnum.MNA.ToString();
            }
            else if (sanType == CreateSANPg1.TYPE2)
            {
                descriptor.SANType = SANTypeEnum.MIO.ToString();
            }
            else if (sanType == CreateSANPg1.TYPE3)
            {
                descriptor.SANType = SANTypeEnum.MIORED.ToString();
            }
            else if ((sanType == CreateSANPg1.TYPE4) || (sanType == CreateSANPg1.TYPE5) || (sanType == CreateSANPg1.TYPE6))
            {
                descriptor.SANType = SANTypeEnum.CUSTOM.ToString();
                descriptor.CustomSANType = sanType;
            }
            else if (sanType == CreateSANPg1.TYPE7)
            {
                descriptor.SANType = SANTypeEnum.CUSTOM.ToString();
            }
            else if (sanType == CreateSANPg1.TYPE8)
            {
                descriptor.SANType = SANTypeEnum.MIORED25.ToString();
            }
            else if (sanType == CreateSANPg1.TYPE9)
            {
                descriptor.SANType = SANTypeEnum.MFIO25.ToString();
            }
            else if (sanType == CreateSANPg1.TYPE10)
            {
                descriptor.SANType = SANTypeEnum.IOApp.ToString();
            }
            else if (sanType == CreateSANPg1.TYPE11)
            {
                descriptor.SANType = SANTypeEnum.MDMServerWithProxy.ToString();
            }
            else if (sanType == CreateSANPg1.TYPE12)
            {
                descriptor.SANType = SANTypeEnum.MIOStratus.ToString();
            }
            descriptor.Redundant = isRedundant;
            XmlDocument doc = new XmlDocument();
            doc.CreateXmlDeclaration("1.0", null, null);
            XmlElement sanElem = doc.CreateElement("SAN");
            XmlAttribute sanTypeAttr = doc.CreateAttribute("SANType");
            XmlAttribute isRedundantAttr = doc.CreateAttribute("IsRedundant");
            XmlAttribute labelAttr = doc.CreateAttribute("Label");
            XmlAttribute customSanTypeAttr = doc.CreateAttribute("CustomSANType");
            XmlAttribute uniqueIdAttr = doc.CreateAttribute("UniqueId");
            XmlAttribute liveProdAttr = doc.CreateAttribute("LiveProduction");
            XmlAttribute ipBaseAttr = doc.CreateAttribute("MulticastIPBase");
            XmlAttribute portBaseAttr = doc.CreateAttribute("MulticastPortBase");
            sanTypeAttr.Value = descriptor.SANType;
            // bool.ToString writes "True" or "False".
            isRedundantAttr.Value = descriptor.Redundant.ToString();
            labelAttr.Value = descriptor.SANName;
            customSanTypeAttr.Value = descriptor.CustomSANType;
            uniqueIdAttr.Value = descriptor.UniqueId;
            liveProdAttr.Value = descriptor.IsLiveProduction.ToString();
            ipBaseAttr.Value = descriptor.IPBase.ToString();
            portBaseAttr.Value = descriptor.PortBase.ToString();
            sanElem.Attributes.SetNamedItem(sanTypeAttr);
            sanElem.Attributes.SetNamedItem(isRedundantAttr);
            sanElem.Attributes.SetNamedItem(labelAttr);
            sanElem.Attributes.SetNamedItem(customSanTypeAttr);
            sanElem.Attributes.SetNamedItem(uniqueIdAttr);
            sanElem.Attributes.SetNamedItem(liveProdAttr);
            sanElem.Attributes.SetNamedItem(ipBaseAttr);
            sanElem.Attributes.SetNamedItem(portBaseAttr);
            doc.AppendChild(sanElem);
            descriptor.SANConfigXmlDoc = doc;
            return descriptor;
        }

        /// <summary>
        /// Maps a SiteConfig device type Id to a DeviceTypeEnum by comparing it, with exact case,
        /// against the enum member names. Three switch Ids map to Switch, FCSwitch maps to HBA, and
        /// three editor/generic Ids map to THIRD_PARTY. An unknown Id returns false, with devType
        /// left as K2Server.
        /// </summary>
        private bool GetDeviceTypeFromSiteConfigType(string deviceTypeId, out DeviceTypeEnum devType)
        {
            bool retVal = true;
            devType = DeviceTypeEnum.K2Server;
            if (deviceTypeId == SiteConfigDeviceTypeIds.K2Server.ToString())
            {
                devType = DeviceTypeEnum.K2Server;
            }
            else if ((deviceTypeId == SiteConfigDeviceTypeIds.GigESwitch.ToString()) || (deviceTypeId == SiteConfigDeviceTypeIds.CiscoGigESwitch.ToString()) || (deviceTypeId == SiteConfigDeviceTypeIds.HPEthernetSwitch.ToString()))
            {
                devType = DeviceTypeEnum.Switch;
            }
            else if (deviceTypeId == SiteConfigDeviceTypeIds.K2Client.ToString())
            {
                devType = DeviceTypeEnum.K2Client;
            }
            else if (deviceTypeId == SiteConfigDeviceTypeIds.FCSwitch.ToString())
            {
                devType = DeviceTypeEnum.HBA;
            }
            else if ((deviceTypeId == SiteConfigDeviceTypeIds.AuroraEdit.ToString()) || (deviceTypeId == SiteConfigDeviceTypeIds.GenericDevice.ToString()) || (deviceTypeId == SiteConfigDeviceTypeIds.EdiusEditStation.ToString()))
            {
                devType = DeviceTypeEnum.THIRD_PARTY;
            }
            else if (deviceTypeId == SiteConfigDeviceTypeIds.K2Appliance.ToString())
            {
                devType = DeviceTypeEnum.K2Appliance;
            }
            else if (deviceTypeId == SiteConfigDeviceTypeIds.K2SummitSanClient.ToString())
            {
                devType = DeviceTypeEnum.K2SummitSanClient;
            }
            else if (deviceTypeId == SiteConfigDeviceTypeIds.MacClient.ToString())
            {
                devType = DeviceTypeEnum.MacClient;
            }
            else if (deviceTypeId == SiteConfigDeviceTypeIds.StratusCoreServicesServer.ToString())
            {
                devType = DeviceTypeEnum.StratusCoreServicesServer;
            }
            else if (deviceTypeId == SiteConfigDeviceTypeIds.StratusIOAppliance.ToString())
            {
                devType = DeviceTypeEnum.StratusIOAppliance;
            }
            else
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Same scheme for roles: known Ids map to RoleTypeEnum values (K2DbServer to KDBServer,
        /// K2FTPServer to FTP, and so on). An unknown Id returns false, with roleType left as
        /// SNFSServer.
        /// </summary>
        private bool GetRoleTypeFromSiteConfigType(string roleId, out RoleTypeEnum roleType)
        {
            bool retVal = true;
            roleType = RoleTypeEnum.SNFSServer;
            if (roleId == SiteConfigRoleTypeIds.K2DbServer.ToString())
            {
                roleType = RoleTypeEnum.KDBServer;
            }
            else if (roleId == SiteConfigRoleTypeIds.K2FTPServer.ToString())
            {
                roleType = RoleTypeEnum.FTP;
            }
            else if (roleId == SiteConfigRoleTypeIds.K2iSCSIBridge.ToString())
            {
                roleType = RoleTypeEnum.ISCSIBridge;
            }
            else if (roleId == SiteConfigRoleTypeIds.SNFSServer.ToString())
            {
                roleType = RoleTypeEnum.SNFSServer;
            }
            else if (roleId == SiteConfigRoleTypeIds.ProxyHttpServer.ToString())
            {
                roleType = RoleTypeEnum.ProxyHttpServer;
            }
            else
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Appends a Device element to the descriptor's in-memory document; nothing is saved here,
        /// so callers call SaveSanConfig afterward. For example, K2Server "k2a" with roles [FTP]
        /// becomes &lt;Device DeviceType="K2Server" Hostname="k2a"&gt;&lt;Roles&gt;&lt;Role
        /// RoleType="FTP"/&gt;&lt;/Roles&gt;&lt;/Device&gt;. An empty role list produces no Roles
        /// element. The document must already have a /SAN root, which CreateNewSAN provides.
        /// </summary>
        private void AddDevice(ref SANDescriptor sanDesc, string hostname, DeviceTypeEnum devType, ArrayList roles)
        {
            XmlElement sanNode = (XmlElement) sanDesc.SANConfigXmlDoc.SelectSingleNode("/SAN");
            XmlElement device = sanDesc.SANConfigXmlDoc.CreateElement("Device");
            XmlAttribute deviceTypeAttr = sanDesc.SANConfigXmlDoc.CreateAttribute("DeviceType");
            XmlAttribute hostnameAttr = sanDesc.SANConfigXmlDoc.CreateAttribute("Hostname");
            deviceTypeAttr.Value = devType.ToString();
            hostnameAttr.Value = hostname;
            device.Attributes.SetNamedItem(deviceTypeAttr);
            device.Attributes.SetNamedItem(hostnameAttr);
            if (roles.Count != 0)
            {
                XmlElement rolesNode = sanDesc.SANConfigXmlDoc.CreateElement("Roles");
                // Each item is unboxed to RoleTypeEnum, so the list must contain only that type,
                // as both callers in this class ensure.
                foreach (RoleTypeEnum roleType in roles)
                {
                    XmlElement role = sanDesc.SANConfigXmlDoc.CreateElement("Role");
                    XmlAttribute roleTypeAttr = sanDesc.SANConfigXmlDoc.CreateAttribute("RoleType");
                    roleTypeAttr.Value = roleType.ToString();
                    role.Attributes.SetNamedItem(roleTypeAttr);
                    rolesNode.AppendChild(role);
                }
                device.AppendChild(rolesNode);
            }
            sanNode.AppendChild(device);
        }
    }
}
