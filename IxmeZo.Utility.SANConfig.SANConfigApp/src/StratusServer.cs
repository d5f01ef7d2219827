/*
 * Models a SAN server device for the configuration app and holds one configuration object per
 * service area, each built from the same host name. Control runs from the constructor, which
 * builds those objects and a remoting proxy to the host's SANServer endpoint, to the role-saving
 * methods that forward calls through that proxy. Setting Hostname re-points every object before
 * the base stores the new name, so all later remote calls follow the new host. The class also
 * supplies wizard and property pages, shutdown and reboot commands for the device tree node, and a
 * Purge that clears state on several remote endpoints of the host.
 */
using System;
using System.Windows.Forms;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANServerInterface;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class StratusServer : SANServer 
	{
        private ServerSwConfiguration swConfig;
        private FileSystemServerConfiguration fsSvrConfig;
        private FileSystemClientConfiguration fsClientConfig;
        private BridgeConfiguration brConfig;
        private DatabaseServerConfiguration dbConfig;
        private FTPServerConfiguration ftpConfig;
        private FailoverMonitorConfiguration fmConfig;
        /// <summary>
        /// Remoting proxy to the host's SANServer endpoint; it stays null when SetUrl's GetObject
        /// throws on the first call, and SaveRoles and SaveStratusRoles then return false.
        /// </summary>
        private ISANServer sanSvrIf;
        private iSCSIinitiatorConfiguration initiatorCfg;


        /// <summary>
        /// The base constructor runs first; each configuration object gets the same host name, and
        /// the SANServer proxy is created last.
        /// </summary>
        public StratusServer(string devType, string hostName):base(devType, hostName) 
        {
            swConfig = new ServerSwConfiguration(hostName);
            fsSvrConfig = new FileSystemServerConfiguration(hostName);
            fsClientConfig = new FileSystemClientConfiguration(hostName);
            brConfig = new BridgeConfiguration(hostName);
            dbConfig = new DatabaseServerConfiguration(hostName);
            ftpConfig = new FTPServerConfiguration(hostName);
            fmConfig = new FailoverMonitorConfiguration(hostName);
            initiatorCfg = new iSCSIinitiatorConfiguration(hostName);
            SetUrl(hostName);
        }

        private void SetUrl(string hostname)
        {
            System.Type t = typeof(ISANServer);
            string url = String.Format("http://{0}:{1}/SANServer", hostname, MainForm.sanConfigPort);
            try
            {
                // With .NET Remoting, GetObject makes a proxy without a network round trip, so an
                // unreachable host shows up only when a method is called on it.
                sanSvrIf = Activator.GetObject(t, url) as ISANServer;
            }
            catch (Exception)
            {
            }
        }
        public ServerSwConfiguration SoftwareConfiguration
        {
            get { return swConfig; }
        }

        public FileSystemServerConfiguration FSServerConfiguration
        {
            get{return fsSvrConfig;}
        }
        public FileSystemClientConfiguration FSClientConfiguration
        {
            get{return fsClientConfig;}
        }
        public BridgeConfiguration ISCSIBridgeConfiguration
        {
            get{return brConfig;}
        }

        public DatabaseServerConfiguration DbConfiguration
        {
            get { return dbConfig; }
        }

        public FTPServerConfiguration FtpConfiguration
        {
            get{return ftpConfig;}
        }

        public FailoverMonitorConfiguration FailoverConfiguration
        {
            get { return fmConfig; }
        }

        /// <summary>
        /// Returns false without any remote call when no proxy exists; otherwise returns the remote
        /// result. Exceptions from the remote call are not caught here and reach the caller.
        /// </summary>
        public bool SaveRoles(bool isDbServer, bool isFsServer, bool isBridgeServer, bool isFtpServer, bool isNasServer)
        {
            if (sanSvrIf != null)
                return sanSvrIf.SaveRoleConfiguration(isDbServer, isFsServer, isBridgeServer, isFtpServer, isNasServer);
            else
                return false;
        }

        /// <summary>
        /// Same pattern as SaveRoles, but it sends the six flags to the remote
        /// SaveStratusRoleConfiguration instead.
        /// </summary>
        public bool SaveStratusRoles(bool fsServer, bool httpServer, bool advEncoder, bool coreServices, bool ftpServer, bool nasServer)
        {
            if (sanSvrIf != null)
                return sanSvrIf.SaveStratusRoleConfiguration(fsServer, httpServer, advEncoder, coreServices, ftpServer, nasServer);
            else
                return false;
        }
 
        public override string Hostname
        {
            get
            {
                return base.Hostname;
            }
            // Each configuration object keeps its own endpoint, so each one must be re-pointed for
            // its calls to reach the new host. The base value is stored last, after every object
            // has been moved.
            set
            {
                SetUrl(value);
                swConfig.SetUrl(value);
                fsSvrConfig.SetUrl(value);
                fsClientConfig.SetUrl(value);
                brConfig.SetUrl(value);
                dbConfig.SetUrl(value);
                ftpConfig.SetUrl(value);
                fmConfig.SetUrl(value);
                initiatorCfg.SetUrl(value);
                base.Hostname = value;
            }
        }
        
		/// <summary>
		/// Create a summary property page for configured device
		/// </summary>
		public override WizardPage GetSummaryPage()
		{
			// Returns a new summary page instance on each call.
			return new StratusServerSummaryPg();
		}
		/// <summary>
		/// Get the property page based on a unique id something like TK_DEVICE_IDENTIFIER
		/// </summary>
		public override WizardPage GetPropertyPage(string pageIdentifier)
		{
			// Maps a page identifier string to a new page instance, e.g. "FtpServerConfiguration"
			// gives an FtpServerPg. The match is exact and case-sensitive, and any identifier not
			// listed here goes to the base implementation.
			WizardPage page = null;
			switch (pageIdentifier) 
			{
				case "SoftwareConfiguration":
					page = new StratusServerSwConfigPg();
					break;
				case "NetworkConfiguration":
					page = new ServerNetworkConfigPg();
					break;
                case "FileSystemServerConfiguration":
                    page = new StratusFsServerPg();
                    break;
                case "ThirdPartyCIFSConfiguration":
                    page = new CIFSClientPg();
                    break;
                case "IsolatedMetadataFileSystemServerConfiguration":
                    page = new IsolatedMetadataCfgPg();
                    break;
                case "FileSystemClientConfiguration":
                    page = new FSClientPg();
                    break;
                case "DatabaseServerConfiguration":
					page = new DbConfigPg();
					break;
                case "iSCSIInitiatorConfiguration":
					page = new iScsiInitiatorConfigPg();
					break;
                case "FtpServerConfiguration":
                    page = new FtpServerPg();
                    break;
				default:
					page = base.GetPropertyPage(pageIdentifier);
					break;
			}
			return page;		
		}

		/// <summary>
		/// Get a list of property pages that can be used in the wizard
		/// </summary>
		public override WizardPage[] GetWizardPages()
		{
			// The wizard shows these pages in array order: roles, then software, then network
			// configuration. A fresh set of pages is built on each call.
			WizardPage[] pages = new WizardPage[]
									 {
										 new StratusServerRolesPg(),
										 new StratusServerSwConfigPg(),
										 new ServerNetworkConfigPg()
									 };
			return pages;
		}


		/// <summary>
		/// Suport commands from device name node
		/// </summary>
		public override CommandsList DeviceCommands
		{
			get
			{
				// An unconfigured device gets an empty list, so no shutdown or reboot entries
				// appear for it.
				CommandsList commands = new CommandsList();
				//only add commands if the device is configured
				if (Configured)
				{
					//add shutdown command
					SANTreeNodeCommand cmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(ShutdownDevice), "Shutdown");
					cmd.ImageIndex = 21;
					cmd.ToolBarBtnText = "Shutdown";
					commands.Add(cmd);
					//add reboot command
					SANTreeNodeCommand rebootCmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(RebootDevice), "Reboot");
					rebootCmd.ImageIndex = 20;
					rebootCmd.ToolBarBtnText = "Reboot";
					commands.Add(rebootCmd);

				}
				return commands;
			}
		}
        /// <summary>
        /// The device proxy is created before the user confirms, but no network traffic happens
        /// until Shutdown is called, so answering No sends nothing. The URL uses the hostName
        /// field, while the prompt text shows the Hostname property.
        /// </summary>
        public void ShutdownDevice()
        {
            System.Type t = typeof(IDevice);
            string url = String.Format("http://{0}:{1}/SANDevice", hostName, MainForm.sanConfigPort);
            IDevice sanDevice = Activator.GetObject(t, url) as IDevice;

            if (MessageBox.Show(String.Format("Stop all media access before attempting to shutdown {0}. Proceed to shutdown the server?",Hostname), "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    // A false result and an exception show different warnings, so the user can
                    // tell a refused shutdown from a connection failure.
                    if (!sanDevice.Shutdown())
                    {
                        MessageBox.Show("Unable to shutdown the device. Manually shutdown the server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show("Shutdown initiated successfully.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("An error occurred while attempting to connect to the device. Check the device state and the network.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
        /// <summary>
        /// Follows the same flow as ShutdownDevice. Here, though, an exception and a false result
        /// show the same warning text.
        /// </summary>
        public void RebootDevice()
        {
            System.Type t = typeof(IDevice);
            string url = String.Format("http://{0}:{1}/SANDevice", hostName, MainForm.sanConfigPort);
            IDevice sanDevice = Activator.GetObject(t, url) as IDevice;

            if (MessageBox.Show(String.Format("Stop all media access before attempting to reboot {0}. Proceed to reboot the server?", Hostname), "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    if (!sanDevice.Reboot())
                        MessageBox.Show("Unable to reboot the device. Manually restart the server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else
                        MessageBox.Show("Reboot initiated successfully. Please wait until the server is rebooted before checking or performing further configuration", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception)
                {
                    MessageBox.Show("Unable to reboot the device. Manually restart the server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

        }

        /// <summary>
        /// Asks each endpoint of the host to purge, in this order: SANServer, Bridge, FSClient,
        /// FileSystemServer, FailoverMonitor, FtpServer, the initiator configuration, and
        /// NASClient. A false result clears success but does not stop the later calls. For example,
        /// if only Bridge returns false, all the others still run and the method returns false. No
        /// exception is caught here, so a remote failure ends the sequence and reaches the caller.
        /// </summary>
        public override bool Purge()
        {
            bool success = true;
            // The single IPurge interface type is reused for every endpoint; only the URL path
            // changes between calls.
            System.Type t = typeof(IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge);
            string url = String.Format("http://{0}:{1}/SANServer", this.Hostname, MainForm.sanConfigPort);
            IPurge svrIf = Activator.GetObject(t, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (!(svrIf.Purge()))
            {
                success = false;
            }

            string bridgeUrl = String.Format("http://{0}:{1}/Bridge", this.Hostname, MainForm.sanConfigPort);
            IPurge bridgeIf = Activator.GetObject(t, bridgeUrl) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (!(bridgeIf.Purge()))
            {
                success = false;
            }
            
            string fscUrl = String.Format("http://{0}:{1}/FSClient", this.Hostname, MainForm.sanConfigPort);
            IPurge fscIf = Activator.GetObject(t, fscUrl) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (!(fscIf.Purge()))
            {
                success = false;
            }

            string fssUrl = String.Format("http://{0}:{1}/FileSystemServer", this.Hostname,MainForm.sanConfigPort);
            IPurge fssIf = (IPurge)Activator.GetObject(t, fssUrl);
            if (!(fssIf.Purge()))
            {
                success = false;
            }

            string fmUrl = String.Format("http://{0}:{1}/FailoverMonitor", this.Hostname, MainForm.sanConfigPort);
            IPurge fmIf = Activator.GetObject(t, fmUrl) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (!(fmIf.Purge()))
            {
                success = false;
            }
            string ftpUrl = String.Format("http://{0}:{1}/FtpServer", this.Hostname, MainForm.sanConfigPort);
            IPurge ftpIf = Activator.GetObject(t, ftpUrl) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (!(ftpIf.Purge()))
            {
                success = false;
            }

            // The iSCSI initiator is purged through its configuration object rather than through a
            // proxy built here, so it uses the endpoint that object got from SetUrl.
            if (!(InitiatorConfiguration.PurgeInitiatorConfiguration()))
            {
                success = false;
            }
            string nasUrl = String.Format("http://{0}:{1}/NASClient", this.Hostname, MainForm.sanConfigPort);
            IPurge nasIf = Activator.GetObject(t, nasUrl) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (!(nasIf.Purge()))
                success = false;

            return success;
        }
        /// <summary>
        /// Exposes the iSCSI initiator settings object. Purge uses it, and the Hostname setter
        /// re-points it along with the other configuration objects.
        /// </summary>
        public iSCSIinitiatorConfiguration InitiatorConfiguration
        {
            get { return initiatorCfg; }
        }

	}

}
