/*
 * Wraps one SAN device as a tree node and drives its setup, removal, offline handling and reboot
 * from the topology view. The constructor picks a concrete Device from the type string, and
 * Initialize reads the SAN XML to set the configured flag, the icon and the child configuration
 * page nodes. The parent node's Tag holds the shared SANDescriptor, whose XML document every
 * configure, reconfigure and remove path reads and edits in place before writing the descriptor
 * back to that Tag. The Commands property offers Configure, Reconfigure and Remove according to
 * the device's flags and server role. A finished wizard re-runs Initialize, raises onComplete and
 * then asks the device to reboot over remoting.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Runtime.InteropServices;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using Microsoft.Win32;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// DeviceNode is a subclass of SANTreeNodeBase. In additional to representing a node of the
	/// SAN topology, a DeviceNode is also a cointainer of an object instance of class Device.
	/// </summary>
	/// <remarks>
	/// They are sibling classes; the DeviceNode object will be added as a node to an instance of
	/// class SANTopologyView; and an instance of Device will be added to an instance of class DeviceNode.
	/// </remarks>
	public class DeviceNode : SANTreeNodeBase
	{
		#region Member Variables
		/// <summary>
		/// Icon offsets are added to a per-type base index in SetIcon, so unconfigured, configured
		/// and offline sit at base+0, base+1 and base+2.
		/// </summary>
		private static int IconUnconfigured = 0;
		private static int IconConfigured = 1;
		private static int IconOffline = 2;
		/// <summary>
		/// Concrete device built in the constructor; nearly every member reads it, and Initialize
		/// also stores it in the node's Tag.
		/// </summary>
		private Device device;
        private CommonLib.Logger log;
		/// <summary>
		/// Starts false and becomes true only at the end of Initialize; the offline and online
		/// methods use it to skip redundant work.
		/// </summary>
		private bool isOnline;
		#endregion

		#region Events
		/// <summary>
		/// Raised after a wizard run ends with OK and the node has been rebuilt from the new XML.
		/// </summary>
		public delegate void OnConfigComplete();
		public event OnConfigComplete onComplete;

		/// <summary>
		/// Raised by RemoveDevice right after the node leaves the tree; it is invoked without a
		/// null check, so a handler must be attached before removal.
		/// </summary>
		public delegate void OnDeviceRemoved();
		public event OnDeviceRemoved onRemoved;
		#endregion

		#region Public Functions
		/// <summary>
		/// DeviceNode constructor
		/// </summary>
		public DeviceNode(string deviceType, string hostname)
		{
			// The node caption is the hostname; Configure rewrites it if the wizard changes the
			// hostname.
			this.Text = hostname;
			this.log = new IxmeZo.Utility.SANConfig.CommonLib.Logger();
			this.log.CreateLog("IxmeZo K2 Config");
   			// The type string is compared against enum names; QUANTUM builds an MX, and a string
   			// matching none of these leaves device unassigned.
   			if (DeviceTypeEnum.SANSERVER.ToString() == deviceType)
				device = new SANServer(deviceType, hostname);
            else if (DeviceTypeEnum.STRATUSSERVER.ToString() == deviceType)
                device = new StratusServer(deviceType, hostname);
			else if (deviceType == DeviceTypeEnum.ETHSWITCH.ToString())
				device = new EthSwitch(deviceType, hostname);
			else if (deviceType == DeviceTypeEnum.iSCSICLIENT.ToString())
				device = new iScsiClient(deviceType, hostname);
			else if(deviceType == DeviceTypeEnum.MX.ToString())
				device = new MX(deviceType, hostname);
			else if(deviceType == DeviceTypeEnum.SUMMIT.ToString())
				device = new Summit(deviceType, hostname);
            else if (deviceType == DeviceTypeEnum.BROCADE.ToString())
                device = new FCSwitch(deviceType, hostname);
            else if (deviceType == DeviceTypeEnum.K2APPLIANCE.ToString())
                device = new K2Appliance(deviceType, hostname);
            else if (deviceType == DeviceTypeEnum.MACCLIENT.ToString())
                device = new MacClient(deviceType, hostname);
            else if (deviceType == DeviceTypeEnum.QUANTUM.ToString())
                device = new MX(deviceType, hostname);
		}

		/// <summary>
		/// Builds a non-modal summary host holding the device's single summary page; the caller
		/// shows it, and SummaryPg_Closed copies edits back when it closes.
		/// </summary>
		public override Form GetConfigurationPage()
		{
			WizardPageHost wizardForm = new WizardPageHost(false);
            WizardPage[] wpg = { device.GetSummaryPage() };
			wizardForm.AddControls(wpg);
			
			// The parent node's Tag must be a SANDescriptor, so this node has to be attached to
			// the tree before the call.
			SANDescriptor sanDescriptor = (SANDescriptor)this.Parent.Tag;
			wizardForm.SetSANConfig(sanDescriptor);
			wizardForm.SetDeviceConfig(device);
			wizardForm.Closed += new EventHandler(SummaryPg_Closed);
			return wizardForm;
		}

		public WizardPage GetPropertyPage(string pageId)
		{
			return device.GetPropertyPage(pageId);
		}

		/// <summary>
		/// Must run after the node is added under its SAN node, because IsServer reads Parent.Tag
		/// while child pages are filtered.
		/// </summary>
		public void Initialize(XmlDocument xdoc)
		{
			this.Tag = this.device;
			try
			{

				// Every device starts with the unconfigured icon; the branches below switch it to
				// configured only when the checks pass.
				SetIcon(device.DeviceType, IconUnconfigured);

				// Ethernet and Brocade switches count as configured without any XML, and this
				// early return also skips setting isOnline.
				if( device.DeviceType == DeviceTypeEnum.ETHSWITCH.ToString() ||
					device.DeviceType == DeviceTypeEnum.BROCADE.ToString() )
				{
					SetIcon(device.DeviceType, IconConfigured);
					device.Configured = true;
					return;
				}

				// Looks up this device's DeviceConfiguration element by its Hostname attribute;
				// the hostname is pasted into the XPath text.
				string devicePath = "/SAN/Device[@Hostname='" + device.Hostname + "']/DeviceConfiguration";
				XmlNode devConf = xdoc.SelectSingleNode(devicePath);

				// With no matching element the Configured flag keeps whatever value it already
				// had.
				if (devConf != null)
				{
					if (devConf.HasChildNodes)
					{
						device.Configured = true;
						SetIcon(device.DeviceType, IconConfigured);

						// Create the supported configuration pages in the sidebar
						XmlNodeList nodes = devConf.ChildNodes;
						// Each child element becomes one sidebar page named after the element; for
						// example a child named DatabaseClientConfiguration yields a
						// ConfigPageNode with that path.
						for (int i = 0; i < nodes.Count; i++)
						{
							string path = nodes[i].Name;
							// Skip adding items to the management tree for the file system client
							// config for hostnames running on the server
							if (IsServer() && path == "FileSystemClientConfiguration")
								continue;

							ConfigPageNode configNode = new ConfigPageNode(path);
							Nodes.Add(configNode);
						}
					}
					else
					{
						// An empty DeviceConfiguration element counts as unconfigured, so the icon
						// stays at the unconfigured offset.
						device.Configured = false;
					}
				}

			}
			catch (System.Xml.XPath.XPathException)
			{
				device.Configured = false;
			}
			this.isOnline = true;
		}

		public bool IsConfigured()
		{
			return device.Configured;
		}

		/// <summary>
		/// Black text marks a node that can be configured; DisableConfiguration greys it out again.
		/// </summary>
		public void EnableConfiguration()
		{
			device.EnableConfiguration = true;
			this.ForeColor = System.Drawing.Color.Black;
		}

		public void DisableConfiguration()
		{
			device.EnableConfiguration = false;
			this.ForeColor = System.Drawing.Color.Gray;
		}
		#endregion

		#region Private Functions
		/// <summary>
		/// The image index is a per-type base plus the offset: an iSCSI client that is configured
		/// gets 9+1=10, and an offline MX gets 6+2=8.
		/// </summary>
		private void SetIcon(string deviceType, int iconOffset)
		{
			// Icon set by DeviceType
			if (deviceType == DeviceTypeEnum.SANSERVER.ToString())
			{
				// SAN servers and Stratus servers use base 0, so the offset is the index itself.
				ImageIndex = iconOffset;
				SelectedImageIndex = iconOffset;
            }
            else if (deviceType == DeviceTypeEnum.STRATUSSERVER.ToString())
            {
                ImageIndex = iconOffset;
                SelectedImageIndex = iconOffset;
            }
            else if (DeviceTypeEnum.MX.ToString() == device.DeviceType ||
                     DeviceTypeEnum.SUMMIT.ToString() == device.DeviceType)
			{
				ImageIndex = 6 + iconOffset;
				SelectedImageIndex = 6 + iconOffset;
			}					
			else if (DeviceTypeEnum.iSCSICLIENT.ToString() == device.DeviceType)
			{
				ImageIndex = 9 + iconOffset;
				SelectedImageIndex = 9 + iconOffset;
			}
			else if (DeviceTypeEnum.ETHSWITCH.ToString() == device.DeviceType)
			{
				ImageIndex = 3 + iconOffset;
				SelectedImageIndex = 3 + iconOffset;
			}
			else if (DeviceTypeEnum.BROCADE.ToString() == device.DeviceType)
			{
				ImageIndex = 24 + iconOffset;
				SelectedImageIndex = 24 + iconOffset;
			}
            else if (DeviceTypeEnum.K2APPLIANCE.ToString() == device.DeviceType)
			{
				// K2 appliances and Quantum devices share the iSCSI client base of 9 and so show
				// the same icons.
				ImageIndex = 9 + iconOffset;
				SelectedImageIndex = 9 + iconOffset;
			}
            else if (DeviceTypeEnum.MACCLIENT.ToString() == device.DeviceType)
			{
				ImageIndex = 28 + iconOffset;
				SelectedImageIndex = 28 + iconOffset;
			}
            else if (DeviceTypeEnum.QUANTUM.ToString() == device.DeviceType)
            {
                ImageIndex = 9 + iconOffset;
                // A type that matches no branch keeps its current image index.
                SelectedImageIndex = 9 + iconOffset;
            }
		}

		/// <summary>
		/// Returns TRUE if the device is a server role.
		/// </summary>
		/// <returns></returns>
		public bool IsServer()
		{
			// The server role depends on the SAN type held in the parent's descriptor, so the same
			// device can be a server in one SAN and not in another.
			SANDescriptor sanDescriptor = (SANDescriptor)this.Parent.Tag;
			return device.IsServer(sanDescriptor.SANType);
		}
		#endregion

		#region Properties
		public override CommandsList Commands
		{
			get
			{
				// Commands are appended to the list the device returns, after the device's own
				// commands.
				CommandsList cmdsList = device.DeviceCommands;
				if (device.EnableConfiguration)
				{
					SANTreeNodeCommand cmd_Config = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(this.Configure), "Configure");
					cmd_Config.ImageIndex = 18;
					cmd_Config.ToolBarBtnText = "Configure";
					cmdsList.Add(cmd_Config);
				}
				if (device.Configured)
				{
					// Reconfigure is offered only for configured devices in a server role.
					if (IsServer())
					{
						SANTreeNodeCommand cmd_Reconfig = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(this.Reconfigure), "Reconfigure");
						cmd_Reconfig.ImageIndex = 18;
						cmd_Reconfig.ToolBarBtnText = "Reconfigure";
						cmdsList.Add(cmd_Reconfig);
					}
				}
				SANDescriptor sanDescriptor = (SANDescriptor)this.Parent.Tag;
                // Remove is offered when the device is not a server, when it is configured, or
                // when it is an unconfigured server in an SAA, SAN_HA or SANLAN SAN; an
                // unconfigured server in any other SAN type gets no Remove.
                if (device.IsServer(sanDescriptor.SANType) == false ||
					(device.IsServer(sanDescriptor.SANType) ==  true && 
					(		sanDescriptor.SANType == SANTypeEnum.SAA.ToString()
				    	 || sanDescriptor.SANType == SANTypeEnum.SAN_HA.ToString()
						 || sanDescriptor.SANType == SANTypeEnum.SANLAN.ToString()) && device.Configured == false)
                     || device.Configured == true
                    )
				{
					SANTreeNodeCommand cmd_RemoveDivice = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(this.RemoveDevice), "Remove");
					cmd_RemoveDivice.ImageIndex = 19;
					cmd_RemoveDivice.ToolBarBtnText = "Remove";
					cmdsList.Add(cmd_RemoveDivice);
				}
				return cmdsList;
			}
		}
		#endregion

		#region Command Functions
		/// <summary>
		/// Runs only after the user confirms; Cancel leaves the flags, the XML and the child nodes
		/// untouched.
		/// </summary>
		public void Reconfigure()
		{
			DialogResult res = MessageBox.Show("This will delete the saved XML configuration about the device " +
				"and settings on the device will be reconfigured." +
				"If this is an iSCSI bridge K2 Server, you must first remove all iSCSI clients configured to use this server's iSCSI ports. " +
				"Are you sure you would like to reconfigure ?", "K2 System Configuration", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
			if (res == DialogResult.OK)
			{
				device.Configured = false;
				device.EnableConfiguration = true;
				// Clearing the XML and the child nodes first matters because Initialize, run after
				// a successful wizard, appends a page node for each DeviceConfiguration child and
				// would otherwise duplicate them.
				RemoveDeviceConfiguration();	// Clear existing SAN descriptor file config
				this.Nodes.Clear();	// Remove the child config pages in the menu
				Configure();    // Restart configuration.
			}
		}

		public void Configure()
		{
			//Show Configuration Wizard
            WizardPage[] wpages = device.GetWizardPages();			
			// Uses the default WizardPageHost, unlike GetConfigurationPage, and shows it as a
			// modal dialog below.
			WizardPageHost wizardForm = new WizardPageHost();
            wizardForm.AddControls(wpages);

			SANDescriptor descriptor = (SANDescriptor)this.Parent.Tag;

			wizardForm.SetSANConfig(descriptor);
			wizardForm.SetDeviceConfig(device);

			DialogResult res = wizardForm.ShowDialog();
			if(res == DialogResult.OK)
			{
				// The wizard edits a descriptor of its own, so its XML is copied back into the
				// shared descriptor and stored on the parent again.
				descriptor.SANConfigXmlDoc = wizardForm.GetSANConfig().SANConfigXmlDoc;
				this.Parent.Tag = descriptor;
				device.Hostname = wizardForm.GetDeviceConfig().Hostname;
				this.Tag = wizardForm.GetDeviceConfig();
				this.Text = device.Hostname;
				// Rebuilds icon and child pages from the new XML; Initialize also resets Tag to
				// device, replacing the value set two lines above.
				Initialize(descriptor.SANConfigXmlDoc);
				// Set after Initialize so the flags hold even when the new XML has no
				// DeviceConfiguration children.
				device.Configured = true;
				device.EnableConfiguration = false;
				wizardForm.ActivateCurrentPage();				
				
				if (onComplete != null)
					onComplete(); //This will cause SanTopologyview to evaluate configured inits in sansan

                // Reboot comes last so the XML and tree are already up to date if the remote call
                // fails.
                RebootDevice();
			} 
			else if (res == DialogResult.Cancel)
			{
				// A cancelled wizard drops any DeviceConfiguration element for this hostname;
				// other dialog results change nothing.
				this.RemoveDeviceConfiguration();
			}

		}

		/// <summary>
		/// Every step after the confirmation runs only when the node belongs to a SANTreeView;
		/// otherwise nothing is removed.
		/// </summary>
		public void RemoveDevice()
		{	
			DialogResult res = MessageBox.Show("Confirm if you would like to remove "+ device.Hostname + " from the application's view of the K2 system. " +
                "If this is an iSCSI bridge K2 Server, you must first remove all iSCSI clients configured to use this server's iSCSI ports. " +
				"Continue to remove this device ?", "K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
			if (res == DialogResult.Yes)
			{
                SANTreeView tree = TreeView as SANTreeView;
                if (tree != null)
                {
                    // close the active page for this node so if it is being configured, it's antoher's resource until reconfigured.
                    tree.CloseActivePage();

                    string path = "/SAN/Device[@Hostname='" + device.Hostname + "']";
                    SANDescriptor descriptor = (SANDescriptor)this.Parent.Tag;
                    // All lookups go through Parent.Tag, so they must happen before Remove()
                    // detaches the node and Parent becomes null.
                    XmlNode node = descriptor.SANConfigXmlDoc.SelectSingleNode(path);

                    // Update existing client descriptors (done for each client removed)
                    if (node != null && node.SelectSingleNode("DeviceConfiguration/iSCSIInitiatorConfiguration") != null)
                    {
                        descriptor.RecalculateSubscribedBandwidth(node);
                    }

                    // Update FTP client counts (FTPClient and FailoverFTPClient)
                    path = "/SAN/Device[@Hostname='" + device.Hostname + "']/DeviceConfiguration/DatabaseClientConfiguration";
                    XmlNode ndFtpHost = descriptor.SANConfigXmlDoc.SelectSingleNode(path);
                    // The FTPHost attribute names the FTP server whose client count is decremented
                    // for this departing client.
                    if (ndFtpHost != null && ndFtpHost.Attributes.GetNamedItem("FTPHost") != null)
                    {
                        descriptor.UpdateFTPClientCount(ndFtpHost.Attributes.GetNamedItem("FTPHost").Value, SANDescriptor.DECREMENT_FTP_CLIENT_COUNT);
                    }

                    if (node != null)
                    {
                        // Drops the whole Device element, not just its configuration, from the
                        // shared XML.
                        node.ParentNode.RemoveChild(node);
                        this.Parent.Tag = descriptor;
                    }
                    Remove();						// Remove this TreeView Node & perform cleanup		
                    onRemoved();					// Fire Event to Purge Existing Offline SAN Devices
                    bool tryRemote = false;
                    // Only SAN servers ask a second question, because purging their files leaves
                    // them inoperable; any other type always tries the remote purge.
                    if(device.DeviceType == DeviceTypeEnum.SANSERVER.ToString())
                    {
                      DialogResult dr =  MessageBox.Show("Would you like to remove all configuration from this device ? \n"+
                                            "Removing configuration files (like the file system config file) and other settings will render this device inoperable."+
                                            " You can choose to keep all configuration information if you intend to re-add this device to the same K2 System. Continue to remove this device ?",
                                             "K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if(dr == DialogResult.Yes)
                        {
                            tryRemote = true;
                        }
                    }
                    else
                    {
                        tryRemote = true;
                    }

                    if(tryRemote)
                    {
                        try
                        {
                            // Purge may return false or throw; both only change the message, since
                            // the device has already left the view and the XML.
                            if (false == device.Purge())
                            {
                                MessageBox.Show("The device has been removed successfully, but some configuration information could not be removed. No further action needed. " +
                                    "If you intend to re-add this device, reboot it first to purge leftover configuration.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            else
                            {
                                MessageBox.Show("The device has been removed successfully. " +
                                    "If you intend to re-add this device, reboot it first to purge leftover configuration.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("The device has been removed successfully, but some configuration information cound not be removed. No further action needed. " +
                                "If you intend to re-add this device, reboot it first to purge leftover configuration.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        }
                    }
                }
			}	
		}

		/// <summary>
		/// Creates a .NET Remoting proxy at the device's hostname and the shared port; the
		/// connection is made only on the first call, so network failures appear inside the try.
		/// </summary>
		private void RemoveServerRoles()
		{
			// Delete the server roles from the registry on the server.
			try 
			{
				Type derivedType = typeof(SANServerInterface.ISANServer);
                string appURL = String.Format("http://{0}:{1}/SANServer", device.Hostname, MainForm.sanConfigPort);
				SANServerInterface.ISANServer proxy = Activator.GetObject(derivedType, appURL) as SANServerInterface.ISANServer;
				// A false result means the server ran the call but could not clear the roles; an
				// exception is logged locally before the same warning is shown.
				if (false == proxy.RemoveRoleConfiguration())	// Clean up the server roles stored in the registry
				{
					MessageBox.Show("There was an error while attempting to delete the roles configuration from the registry on the server. " +
                        "Please see the event log on the server for more information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			catch (Exception e)
			{
				this.log.Write("RemoveServerRoles() " + e.Message );
				MessageBox.Show("There was an error while attempting to delete the roles configuration from the registry on the server. " +
                    "Please see the event log for more information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		private void RemoveDeviceConfiguration()
		{
			// Removes only the DeviceConfiguration child and keeps the Device element, so the
			// device stays in the SAN but reads as unconfigured.
			string path = "/SAN/Device[@Hostname='" + device.Hostname + "']/DeviceConfiguration";
			SANDescriptor descriptor = (SANDescriptor)this.Parent.Tag;
			XmlNode devConfig = descriptor.SANConfigXmlDoc.SelectSingleNode(path);
			if(devConfig != null)
			{
				devConfig.ParentNode.RemoveChild(devConfig);
                this.Parent.Tag = descriptor;
			}		
		}

		/// <summary>
		/// Copies the summary host's descriptor and device objects back into the tree; nothing is
		/// copied unless the sender is a WizardPageHost and the parent is a SANNode.
		/// </summary>
		void SummaryPg_Closed(object sender, EventArgs e)
		{
			WizardPageHost wizardForm = sender as WizardPageHost;
			if(wizardForm != null)
			{
				SANNode sanNode = this.Parent as SANNode;
				if(sanNode != null)
				{
					sanNode.Tag = wizardForm.GetSANConfig();
					this.Tag = wizardForm.GetDeviceConfig();
				}
			}
		}
		#endregion
		#region SANDeviceOnline/Offline Functions

		public string DeviceType
		{
			get
			{
				return device.DeviceType;
			}
		}
		
		public string Hostname
		{
			get
			{
				return device.Hostname;
			}
		}

		/// <summary>
		/// The confirmation is shown only while online; after Yes the MX call does the work.
		/// </summary>
		public void TakeDeviceOffline()
		{
			// No work to do if already off line
			if (this.isOnline == false)
				return;

			DialogResult res = MessageBox.Show("Taking this device offline will stop all media access activity and prevent restoration of media operations until the device is brought online.  Do you wish to continue ?", "K2 System Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
			if (res == DialogResult.Yes)
				TakeMxDeviceOffline();
		}

		/// <summary>
		/// Only MX devices change state; for any other device nothing happens and true is returned.
		/// </summary>
		public bool TakeMxDeviceOffline()
		{	
			bool res = true;// Assume success unless exception is caught
			MX mx = this.device as MX;
			if(mx != null)
			{
				bool mxRet = mx.TakeMXOffline();
				if(mxRet)
				{
					// State, colour and icon change only after the device reports success, so a
					// failed call leaves the node looking online.
					isOnline = false;
					this.BackColor = System.Drawing.Color.LightGray;
					SetIcon(device.DeviceType, IconOffline);
					// Selecting the parent and then this node forces a selection change, so
					// property views reload with the new state.
					TreeView.SelectedNode = Parent;
					TreeView.SelectedNode = this;	// Force re-init of UI properties
				}
				else
				{
					res = false;
				}
			}
			return res;
		}

		/// <summary>
		/// Unlike going offline, no confirmation is asked before bringing the device back.
		/// </summary>
		public void BringDeviceOnline()
		{
			// No work to do if already on line
			if (this.isOnline)
				return;
			
			BringMxDeviceOnline();
		}
				
		public bool BringMxDeviceOnline()
		{
			bool res = true;	// Assume success unless exception is caught
			MX mx = this.device as MX;
			if(mx != null)
			{
				bool mxRet = mx.BringOnline();
				if (mxRet)
				{
					isOnline = true;
					this.BackColor = System.Drawing.Color.White;
					// Returns to the configured icon, because only configured MX devices reach the
					// offline state.
					SetIcon(device.DeviceType, IconConfigured);
					TreeView.SelectedNode = Parent;
					TreeView.SelectedNode = this;	// Force re-init of UI properties
				}
				else
				{
					res = false;
				}
			}
			return res;
		}
		#endregion

		private void RebootDevice()
		{
			// Servers get an extra notice first, since other servers and clients depend on them
			// while they restart.
			if (device.DeviceType == DeviceTypeEnum.SANSERVER.ToString())
			{
				MessageBox.Show("Please wait for the K2 Server to reboot before proceeding to configure other servers or clients", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}

			/**
			* Go no further if the key "HKEY_LOCAL_MACHINE\Software\IxmeZo\K2Config\DisableReboot" exists. This avoids dual reboots.
			*/
			using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\IxmeZo\K2Config\DisableReboot")) 
			{
				// When the key exists the reboot is skipped and a trap and a log line record it;
				// only the key's presence is checked, not its value.
				if (key != null)
				{
					TrapGenerator Trap = new TrapGenerator();
					Trap.CreateLog("IxmeZo K2 Config");
					Trap.ReportChange("Did not reboot " + device.Hostname);
					log.Write("Failed to reboot " + device.Hostname);
					return;
				}				
			}

			string msg = "Reboot initiated successfully.";
			bool reboot = true;
			// Mac clients first get a mount attempt and a message saying the reboot is delayed by
			// a minute.
			if (device.DeviceType.ToString() == DeviceTypeEnum.MACCLIENT.ToString() )
            {
                msg = "Reboot initiated successfully. The Reboot will start in 1 minute.";
                try
                {
                    // mount the file system
                    SANDescriptor sanDescriptor = (SANDescriptor)this.Parent.Tag;
                    // The first file system name is used, and an empty name falls back to
                    // "default".
                    string fsName = sanDescriptor.GetFsName(0);
                    if (fsName == string.Empty)
                    {
                        fsName = "default";
                    }
					IMacClient proxy = null;
					Type derivedType = typeof(IMacClient);
					string appURL = String.Format("http://{0}:{1}/MacClient", device.Hostname, MainForm.sanConfigPort);
					proxy = (IMacClient)Activator.GetObject(derivedType, appURL);

					// The proxy is told about the new configuration before the volume is mounted.
					proxy.SanConfigChanged();
					proxy.MountXsanVolume(fsName);

                    MessageBox.Show("File system initiated successfully. A reboot is necessary for all file system configurations to take effect.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);

				}
                catch (Exception e)
                {
                    // A mount failure is reported and logged, but the reboot below still runs.
                    MessageBox.Show("Could not start the file system. A reboot is necessary for changes to take effect", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    log.Write("DeviceNode:Xsan restart failed" + e.Message);
                }
			}
            // reboot is set to true above and nothing clears it, so every path that passes the
            // registry check reaches this call.
            if (reboot)
            {
                try
                {
                    IDevice proxy = null;
                    Type derivedType = typeof(IDevice);
                    string appProtocol = "http";
                    // Targets the generic SANDevice endpoint on the same port, so every device
                    // type reboots through one interface.
                    string appURL = String.Format("{0}://{1}:{2}/SANDevice", appProtocol, device.Hostname, MainForm.sanConfigPort);
					proxy = (IDevice)Activator.GetObject(derivedType, appURL);

					// A false return and an exception both give the same manual reboot warning;
					// only the exception is written to the log.
					if (false == proxy.Reboot())	// Call Utility Framework Reboot function
					{
						MessageBox.Show("Could not reboot the device. Manually reboot for changes to take effect", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
					else
					{
						MessageBox.Show( msg , "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
				}
				catch (Exception e)
				{
					MessageBox.Show("Could not reboot the device. Manually reboot for changes to take effect", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					log.Write("DeviceNode:Reboot failed" + e.Message);
				}
			}
		}
	}
}
