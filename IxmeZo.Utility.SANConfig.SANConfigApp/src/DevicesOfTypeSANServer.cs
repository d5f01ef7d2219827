using System;
using System.Collections;
using System.Windows.Forms;


using IxmeZo.Utility.SANConfig.CommonLib;



namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    /// <summary>
    /// Server object implements the device interface
    /// </summary>
    public class SANServer : Device
    {
        /// <summary>
        /// One helper per remote service on this host. All seven are assigned in the constructor
        /// and never reassigned afterwards; the Hostname setter only retargets the proxies they
        /// hold.
        /// </summary>
        private ServerSwConfiguration            swConfig;
        private FileSystemServerConfiguration    fsSvrConfig;
        private FileSystemClientConfiguration    fsClientConfig;
        private BridgeConfiguration              brConfig;
        private DatabaseServerConfiguration      dbConfig;
        private FTPServerConfiguration           ftpConfig;
        private FailoverMonitorConfiguration     fmConfig;
        /// <summary>
        /// Proxy for the SANServer endpoint, used only by SaveRoles and SaveStratusRoles. It stays
        /// null if SetUrl fails on its first call, and both methods then return false without
        /// contacting the device.
        /// </summary>
        private IxmeZo.Utility.SANConfig.SANServerInterface.ISANServer sanSvrIf;

        /// <summary>
        /// Creates the seven service helpers from the host name, each of which builds its own
        /// proxies and logs its own failures, and then this object's SANServer proxy.
        /// </summary>
        public SANServer (string devType, string hostName)
            :base(devType, hostName)
        {
            this.swConfig = new ServerSwConfiguration(hostName);
            this.fsSvrConfig = new FileSystemServerConfiguration(hostName);
            this.fsClientConfig = new FileSystemClientConfiguration(hostName);
            this.brConfig = new BridgeConfiguration(hostName);
            this.dbConfig = new DatabaseServerConfiguration(hostName);
            this.ftpConfig = new FTPServerConfiguration(hostName);
            this.fmConfig = new FailoverMonitorConfiguration(hostName);
            // SetUrl reads only hostName and MainForm.sanConfigPort, not the helpers, so it does
            // not depend on the helper lines above running first.
            SetUrl(hostName);
        }

        /// <summary>
        /// Helper
        /// </summary>
        /// <param name="hostname">K2 device name</param>
        private void SetUrl(string hostname)
        {
            Type objType = typeof(IxmeZo.Utility.SANConfig.SANServerInterface.ISANServer);
            string url = string.Format("http://{0}:{1}/SANServer", hostname, MainForm.sanConfigPort);
            try
            {
                this.sanSvrIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANServerInterface.ISANServer;
            }
            catch (Exception )
            {
                // Exceptions are swallowed without logging. sanSvrIf then keeps the value it held
                // before the call, which is null on the first call from the constructor.
                ;
            }
        }
        #region Properties
        /// <summary>
        /// Read-only accessors. They return the same helper instances for the life of this object;
        /// a Hostname change retargets the proxies inside them rather than replacing them.
        /// </summary>
        public ServerSwConfiguration SoftwareConfiguration { get { return swConfig; }}
        public FileSystemServerConfiguration FSServerConfiguration { get { return fsSvrConfig; }}
        public FileSystemClientConfiguration FSClientConfiguration { get { return fsClientConfig; }}
        public BridgeConfiguration ISCSIBridgeConfiguration { get { return brConfig; }}
        public DatabaseServerConfiguration DbConfiguration { get { return dbConfig; }}
        public FTPServerConfiguration FtpConfiguration { get { return ftpConfig; }}
        public FailoverMonitorConfiguration FailoverConfiguration { get { return fmConfig; }}

        #endregion Properties
        #region Methods
        /// <summary>
        /// Interface for configuring roles directly (instead of thru wizard). Save roles settings.
        /// </summary>
        /// <param name="isDbServer">Flag to Install or remove</param>
        /// <param name="isFsServer">Flag to Install or remove</param>
        /// <param name="isBridgeServer">Flag to Install or remove</param>
        /// <param name="isFtpServer">Flag to Install or remove</param>
        /// <param name="isNasServer">Flag to Install or remove</param>
        /// <returns>Success or failure</returns>
        public bool SaveRoles(bool isDbServer, bool isFsServer, bool isBridgeServer, bool isFtpServer, bool isNasServer)
        {
            // Forwards the five role flags in the same order to SaveRoleConfiguration, and the
            // device decides true or false. With no proxy no call is made and false is returned,
            // which the caller cannot tell apart from a save the device refused.
            if (this.sanSvrIf != null)
            {
                return this.sanSvrIf.SaveRoleConfiguration(isDbServer, isFsServer, isBridgeServer, isFtpServer, isNasServer);
            }
            return false;
        }

		/// <summary>
		/// Interface for configuring roles directly (instead of thru wizard). Save roles settings.
		/// </summary>
		/// <param name="fsServer">Flag to Install or remove</param>
		/// <param name="httpServer">Flag to Install or remove</param>
		/// <param name="advEncoder">Flag to Install or remove</param>
		/// <param name="coreServices">Flag to Install or remove</param>
		/// <param name="ftpServer">Flag to Install or remove</param>
		/// <param name="nasServer">Flag to Install or remove</param>
		/// <returns>Success or failure</returns>
		public bool SaveStratusRoles(bool fsServer, bool httpServer, bool advEncoder, bool coreServices, bool ftpServer, bool nasServer)
		{
			// Same pattern as SaveRoles, but sends the six-flag role set to
			// SaveStratusRoleConfiguration. The two methods send different role lists to different
			// remote calls and do not call each other.
			if (this.sanSvrIf != null)
			{
				return this.sanSvrIf.SaveStratusRoleConfiguration(fsServer, httpServer, advEncoder, coreServices, ftpServer, nasServer);
			}
			return false;
		}

        #endregion Methods

        #region Overrides of Device
        public override string Hostname
        {
            get
            {
                return base.Hostname;
            }
            set
            {
                // Retargets this object's proxy and then each helper's proxies before the base
                // value changes, so base.Hostname still returns the old name while these calls
                // run. A helper whose SetUrl fails logs the error and keeps its old proxy, which
                // still points at the previous host.
                SetUrl(value);
                swConfig.SetUrl(value);
                fsSvrConfig.SetUrl(value);
                fsClientConfig.SetUrl(value);
                brConfig.SetUrl(value);
                dbConfig.SetUrl(value);
                ftpConfig.SetUrl(value);
                fmConfig.SetUrl(value);
                // Stored last. Purge reads Hostname each time it runs, so after this assignment it
                // builds its URLs for the new host.
                base.Hostname = value;
            }
        }

        public override WizardPage GetSummaryPage()
        {
            // A new summary page object is returned on every call; nothing is cached.
            return new ServerSummaryPg();
        }

        // tricky. These aren't wizard screens. They consist of tabs, which are the pages
        public override WizardPage GetPropertyPage(string pageIdentifier)
        {
            // Maps a tab identifier to a new page instance. A C# string switch compares exactly
            // and is case-sensitive, so "iSCSIBridgeConfiguration" gives a new BridgePg, but
            // "iscsibridgeconfiguration" falls through to the default branch.
            WizardPage page = null;
            switch ( pageIdentifier )
            {
                case "SoftwareConfiguration":
                    page = new ServerSwConfigPg();
                    break;
                case "NetworkConfiguration":
                    page = new ServerNetworkConfigPg();
                    break;
                case "FileSystemServerConfiguration":
                    page = new FSServerPg();
                    break;
                case "ThirdPartyCIFSConfiguration":
                    page = new CIFSClientPg();
                    break;
                case "IsolatedMetadataFileSystemServerConfiguration":
                    page = new IsolatedMetadataCfgPg();
                    break;
                case "DatabaseServerConfiguration":
                    page = new DbConfigPg();
                    break;
                case "iSCSIBridgeConfiguration":
                    page = new BridgePg();
                    break;
                case "FtpServerConfiguration":
                    page = new FtpServerPg();
                    break;
                // Any identifier not listed, including null, reaches this branch, because a null
                // string matches no case label.
                default:
                    // Common device properties page
                    page = base.GetPropertyPage(pageIdentifier);
                    break;
            }

            return page;
        }

        public override WizardPage[] GetWizardPages()
        {
            // A new array holding new page objects is built on every call, so pages from an
            // earlier call are never handed out again. The order is roles, software, network.
            WizardPage[] newDevPages = new WizardPage[] 
            {   new ServerRolesPg(), 
                new ServerSwConfigPg(),
                new ServerNetworkConfigPg()
            };
            return newDevPages;
        }

        #endregion

        #region Implementing ISANDevice
        public override CommandsList DeviceCommands
        {
            get
            {
                // The list is built fresh on every read. An unconfigured device gets an empty
                // list, so Shutdown and Reboot are offered only once Configured is true.
                CommandsList commands = new CommandsList();
                if (Configured)
                {
                    // Each command binds ShutdownDevice or RebootDevice of this instance through a
                    // CommandMethodDelegate, so running the command acts on this server object.
                    SANTreeNodeCommand shutdownDev = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(ShutdownDevice), "Shutdown");
                    shutdownDev.ImageIndex = 21;
                    shutdownDev.ToolBarBtnText = "Shutdown";
                    commands.Add(shutdownDev);

                    SANTreeNodeCommand rebootDev = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(RebootDevice), "Reboot");
                    rebootDev.ImageIndex = 20;
                    rebootDev.ToolBarBtnText = "Reboot";
                    commands.Add(rebootDev);
                }
                return commands;
            }
        }

        /// <summary>
        /// Utility - requests the K2 device server to shut itself down.
        /// Will display a confirmation to the user.
        /// </summary>
        public void ShutdownDevice()
        {
            // The SANDevice proxy is built before the user is asked. Declining the prompt makes no
            // remote call, because the proxy is only used inside the Yes branch.
            Type objType = typeof(IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IDevice);
            string url = string.Format("http://{0}:{1}/SANDevice", hostName, MainForm.sanConfigPort);
            IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IDevice devIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IDevice;
            if (MessageBox.Show(String.Format("Stop all media access before attempting to shutdown {0}. Proceed to shutdown the server?", this.Hostname),
                        "",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.Yes)
            {

                // Remote outcomes are split three ways. A false return shows the manual-shutdown
                // warning, true shows the success notice, and any exception shows the connection
                // message. That includes a null devIf from the as cast, because calling Shutdown
                // on null throws inside this try.
                try
                {
                    if (devIf.Shutdown() == false)
                    {
                            MessageBox.Show("Unable to shutdown the device. Manually shutdown the server.",
                                            "Error",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show("Shutdown initiated successfully.",
                                        "K2 System Configuration",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Information);
                    }
                }
                catch (Exception )
                {
                    MessageBox.Show("An error occurred while attempting to connect to the device. Check the device state and the network.",
                             "Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Utility - requests the K2 device server to reboot itself.
        /// Will display a confirmation to the user.
        /// </summary>
        public void RebootDevice()
        {
            // Mirrors ShutdownDevice with the Reboot call. Unlike ShutdownDevice, an exception
            // here shows the same manual-restart message as a false return, so the user sees no
            // difference between a refused reboot and a failed connection.
            Type objType = typeof(IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IDevice);
            string url = string.Format("http://{0}:{1}/SANDevice", hostName, MainForm.sanConfigPort);
            IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IDevice devIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IDevice;
            if (MessageBox.Show(String.Format("Stop all media access before attempting to reboot {0}. Proceed to reboot the server?", this.Hostname),
                        "",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    if (devIf.Reboot() == false)
                    {
                        MessageBox.Show("Unable to reboot the device. Manually restart the server.",
                                        "Error",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show("Reboot initiated successfully. Please wait until the server is rebooted before checking or performing further configuration",
                                        "K2 System Configuration",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Information);
                    }
                }
                catch (Exception )
                {
                    MessageBox.Show("Unable to reboot the device. Manually restart the server.",
                                    "Error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Purges the device. This function cycles thru each service component
        /// and calls its to remove all manual and saved settings.
        /// </summary>
        /// <returns>True - All services purged, False - One more more services failed to purge</returns>
        public override bool Purge()
        {
            // Starts true and is only ever set to false. A single false from any service makes the
            // whole purge false, and the later services are still asked.
            bool result = true;
            // The same interface type is used for all seven endpoints; only the path after the
            // port changes from one block to the next.
            Type objType = typeof(IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge);

            ///////////////
            // Server
            string url = string.Format("http://{0}:{1}/SANServer", Hostname, MainForm.sanConfigPort);
            // The endpoints are called one after another in a fixed order: SANServer, Bridge,
            // FSClient, FileSystemServer, FailoverMonitor, FtpServer, NASClient. There is no
            // try/catch here, so an exception from any call leaves the method at once and the
            // endpoints after it are not purged.
            IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge purgeIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (purgeIf.Purge() == false)
            {
                result = false;
            }

            ///////////////
            // Bridge
            url = string.Format("http://{0}:{1}/Bridge", Hostname, MainForm.sanConfigPort);
            purgeIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (purgeIf.Purge() == false)
            {
                result = false;
            }

            ///////////////
            // FS Client
            url = string.Format("http://{0}:{1}/FSClient", Hostname, MainForm.sanConfigPort);
            purgeIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (purgeIf.Purge() == false)
            {
                result = false;
            }

            ///////////////
            // FS Svr
            url = string.Format("http://{0}:{1}/FileSystemServer", Hostname, MainForm.sanConfigPort);
            purgeIf = (IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge) Activator.GetObject(objType, url);
            if (purgeIf.Purge() == false)
            {
                result = false;
            }

            ///////////////
            // Failover Mon
            url = string.Format("http://{0}:{1}/FailoverMonitor", Hostname, MainForm.sanConfigPort);
            purgeIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (purgeIf.Purge() == false)
            {
                result = false;
            }

            ///////////////
            // Ftp Server
            url = string.Format("http://{0}:{1}/FtpServer", Hostname, MainForm.sanConfigPort);
            purgeIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (purgeIf.Purge() == false)
            {
                result = false;
            }

            ///////////////
            // NAS Svr
            url = string.Format("http://{0}:{1}/NASClient", Hostname, MainForm.sanConfigPort);
            purgeIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IPurge;
            if (purgeIf.Purge() == false)
            {
                result = false;
            }

            // Example: if only the Bridge call returns false and none throws, all seven calls
            // still run and the method returns false.
            return result;
        }
        #endregion
    }

    /// <summary>
    /// Wraps the SANServer endpoint of one host to read information on installed software. It holds
    /// its own proxy, separate from the one SANServer keeps for role saving.
    /// </summary>
    public class ServerSwConfiguration
    {
        /// <summary>
        /// Null until SetUrl succeeds once. GetSoftwareConfiguration returns false while it is
        /// null.
        /// </summary>
        IxmeZo.Utility.SANConfig.SANServerInterface.ISANServer svrIf;
        /// <summary>
        /// Each helper class creates its own Logger and opens it under the same log name in its
        /// constructor.
        /// </summary>
        private Logger log = new Logger();

        public ServerSwConfiguration(string hostname)
        {
            // The log must be created before SetUrl runs, because SetUrl writes any failure to it.
            this.log.CreateLog( "IxmeZo K2 Config" );
            SetUrl(hostname);
        }

        /// <summary>
        /// Can be called again to retarget the proxy. All three catch blocks only log the message,
        /// prefixed with the class name, so exceptions from creating the proxy do not leave this
        /// method, and on failure the previous proxy stays in place.
        /// </summary>
        public void SetUrl(string hostname)
        {
            try
            {
                Type objType = typeof(IxmeZo.Utility.SANConfig.SANServerInterface.ISANServer);
                string url = string.Format("http://{0}:{1}/SANServer", hostname, MainForm.sanConfigPort);
                this.svrIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANServerInterface.ISANServer;
            }
            catch (System.Runtime.Remoting.RemotingException rEx)
            {
                this.log.Write("ServerSwConfiguration " + rEx.Message);
            }
            catch (System.MemberAccessException mEx)
            {
                this.log.Write("ServerSwConfiguration " + mEx.Message );
            }
            catch (Exception ex)
            {
                this.log.Write("ServerSwConfiguration " + ex.Message );
            }
        }

        /// <summary>
        /// Helper method to retrieve the software infromation on installed components.
        /// </summary>
        /// <param name="swConfig">Output parameter: platform configuration</param>
        /// <returns>Success or failure</returns>
        public bool GetSoftwareConfiguration(ref string swConfig)
        {

            if (this.svrIf != null)
            {
                // swConfig is passed by ref. After the call it holds whatever the remote side set,
                // and it is left as given when there is no proxy.
                return this.svrIf.GetSoftwareConfiguration(ref swConfig);
            }
            return false;
        }
    }

    /// <summary>
    /// Wraps the SANDevice endpoint for network settings and the system type. Unlike the other
    /// helpers, it can use the tcp scheme instead of http.
    /// </summary>
    public class ServerNwConfiguration
    {
        IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IDevice svrIf;
        /// <summary>
        /// Stays false unless the two-argument constructor sets it. SetUrl reads it to choose the
        /// URL scheme.
        /// </summary>
        bool tcp;
        private Logger log = new Logger();

        /// <summary>
        /// tcp keeps its default value false here, so this constructor always produces an http
        /// proxy.
        /// </summary>
        public ServerNwConfiguration(string hostname)
        {
            this.log.CreateLog( "IxmeZo K2 Config" );
            SetUrl(hostname);
        }

        public ServerNwConfiguration(string hostname, bool useTcp)
        {
            this.log.CreateLog( "IxmeZo K2 Config" );
            // tcp has to be assigned before SetUrl, which reads it; calling SetUrl first would
            // build an http URL even when useTcp is true.
            tcp = useTcp;
            SetUrl(hostname);
        }

        public void SetUrl(string hostname)
        {
            try
            {
                string protocol = tcp ? "tcp" : "http";
                Type objType = typeof(IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IDevice);
                string url = string.Format("{0}://{1}:{2}/SANDevice", protocol, hostname, MainForm.sanConfigPort);
                // This is a direct cast, not as. A proxy of the wrong type therefore throws
                // InvalidCastException, which the last catch block logs, and svrIf keeps its
                // previous value.
                this.svrIf = (IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IDevice) Activator.GetObject(objType, url);
            }
            catch (System.Runtime.Remoting.RemotingException rEx)
            {
                this.log.Write("ServerNwConfiguration " + rEx.Message);
            }
            catch (System.MemberAccessException mEx)
            {
                this.log.Write("ServerNwConfiguration " + mEx.Message );
            }
            catch (Exception ex)
            {
                this.log.Write("ServerNwConfiguration " + ex.Message );
            }
        }
        /// <summary>
        /// Gets the network configuration of the client device
        /// </summary>
        /// <param name="nwConfig">list of network configuration in the form of string</param>
        /// <returns>true/false</returns>
        public bool GetNetworkConfiguration(ref string nwConfig)
        {
            // nwConfig is passed by ref and is left as given when there is no proxy.
            if (this.svrIf != null)
            {
                return this.svrIf.GetNetworkConfiguration(ref nwConfig);
            }
            return false;
        }
        /// <summary>
        /// Sets the network configuration of the client device
        /// </summary>
        /// <param name="macAddr">MAC address</param>
        /// <param name="ipAddr">IP v4 address</param>
        /// <param name="subnet">Subnet address</param>
        /// <param name="enableDhcp">to enable DHCP service</param>
        /// <param name="reboot">(output) if the device requires a reboot for changes to take effect</param>
        /// <returns>true/false</returns>
        public bool SetNetworkConfiguration(string macAddr, string ipAddr, string subnet, bool enableDhcp, out bool reboot)
        {
            // An out parameter must be assigned before any return, so reboot reads false when no
            // call is made. Otherwise the remote call overwrites it.
            reboot = false;
            if (this.svrIf != null)
            {
                return this.svrIf.SetNetworkConfiguration(macAddr, ipAddr, subnet, enableDhcp, out reboot);
            }
            return false;
        }

        /// <summary>
        /// Forwards the string unchanged to SetK2SystemType. No check on the value is made on this
        /// side.
        /// </summary>
        public bool SetSystemType(string systemType)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetK2SystemType(systemType);
            }
            return false;
        }

    }
    /// <summary>
    /// Wraps the FileSystemServer endpoint for FS server priority, the FS configuration file, rvio
    /// values, the reference movie type and the MXF export type.
    /// </summary>
    public class FileSystemServerConfiguration
    {
        /// <summary>
        /// Set by SetUrl through an as cast. While it is null, every method returns false and
        /// leaves any out value at its preset default.
        /// </summary>
        IxmeZo.Utility.SANConfig.SANServerInterface.IFileSystemServer svrIf;
        private Logger log = new Logger();

        public FileSystemServerConfiguration(string hostname)
        {
            this.log.CreateLog( "IxmeZo K2 Config" );
            SetUrl(hostname);
        }

        public void SetUrl(string hostname)
        {
            try
            {
                Type objType = typeof(IxmeZo.Utility.SANConfig.SANServerInterface.ISANServer);
                string url = string.Format("http://{0}:{1}/FileSystemServer", hostname, MainForm.sanConfigPort);
                this.svrIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANServerInterface.IFileSystemServer;
            }
            catch (System.Runtime.Remoting.RemotingException rEx)
            {
                this.log.Write("FileSystemServerConfiguration " + rEx.Message);
            }
            catch (System.MemberAccessException mEx)
            {
                this.log.Write("FileSystemServerConfiguration " + mEx.Message );
            }
            catch (Exception ex)
            {
                this.log.Write("FileSystemServerConfiguration " + ex.Message );
            }
        }

        /// <summary>
        /// Helper method to retrieve the FS server priority from a device
        /// </summary>
        /// <param name="priority">Output parameter: The priority</param>
        /// <returns>Success or failure</returns>
        public bool GetFileSystemServerPriority(out int priority)
        {
            // priority reads 0 when no call can be made, so callers need to check the return value
            // before they use it.
            priority = 0;
            if (this.svrIf != null)
            {
                return this.svrIf.GetFileSystemServerPriority(out priority);
            }

            return false;
        }

        /// <summary>
        /// Helper method to retrieve the FS configuration data from the designated server
        /// </summary>
        /// <param name="serverName">Name of the server with the config data</param>
        /// <returns>The configuration data</returns>
        public string GetFSConfigurationFileFromServer(string serverName)
        {
            // Uses a one-off proxy built for serverName instead of the stored svrIf, so the file
            // can be read from a different host than the one this object targets. It returns null
            // when the cast gives null, and a remote exception is not caught here but reaches the
            // caller.
            IxmeZo.Utility.SANConfig.SANServerInterface.IFileSystemServer svrIf = null;

            Type objType = typeof(IxmeZo.Utility.SANConfig.SANServerInterface.ISANServer);
            string url = string.Format("http://{0}:{1}/FileSystemServer", serverName, MainForm.sanConfigPort);

            svrIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANServerInterface.IFileSystemServer;

            if (svrIf != null)
            {
                return svrIf.GetFSConfigurationFile();
            }
            return null;
        }

        /// <summary>
        /// Writes through the stored proxy, so text read from another server with
        /// GetFSConfigurationFileFromServer can be written to this object's host.
        /// </summary>
        public bool SetFSConfigurationFile(string configFile)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetFSConfigurationFile(configFile);
            }
            return false;
        }

        /// <summary>
        /// Helper method to configure the FS server priority on a device
        /// </summary>
        /// <param name="fsserverPriority">Server priority</param>
        /// <returns>Success or failure</returns>
        public bool SetFileSystemServerPriority(int fsserverPriority)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetFileSystemServerPriority(fsserverPriority);
            }
            return false;
        }

        /// <summary>
        /// The host argument is forwarded unchanged to the remote call. The device the call goes to
        /// is still the one chosen by SetUrl, not this argument.
        /// </summary>
        public bool GetRvioValue(string host, out uint rvioValue)
        {
            // rvioValue reads 0 when no call is made.
            rvioValue = 0;
            if (this.svrIf != null)
            {
                return this.svrIf.GetRvioValue(host, out rvioValue);
            }
            return false;
        }

        public bool SetRvioValue(string host, uint rvioValue)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetRvioValue(host, rvioValue);
            }
            return false;
        }

        public bool RemoveRvioValue(string host)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.RemoveRvioValue(host);
            }
            return false;
        }

        /// <summary>
        /// rvioValues is null, not an empty table, when there is no proxy, so callers must check
        /// the return value before reading it.
        /// </summary>
        public bool ReadRvioFile(out Hashtable rvioValues)
        {
            rvioValues = null;
            if (this.svrIf != null)
            {
                return this.svrIf.ReadRvioFile(out rvioValues);
            }
            return false;
        }
        /// <summary>
        /// The table is passed to the remote side as given; nothing is checked or copied on this
        /// side.
        /// </summary>
        public bool WriteRvioFile(Hashtable rvioValues)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.WriteRvioFile(rvioValues);
            }
            return false;
        }
        public bool GetReferenceMovieType(out int refTypeCode)
        {
            // Unlike the other getters, the preset default here is 1, not 0, so a call that cannot
            // be made still yields 1.
            refTypeCode = 1;
            if (this.svrIf != null)
            {
                return this.svrIf.GetReferenceMovieType(out refTypeCode);
            }
            return false;
        }

        public bool SetReferenceMovieType(int refTypeCode)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetReferenceMovieType(refTypeCode);
            }
            return false;
        }

        public bool GetMXFExportType(out int exportType)
        {
            // exportType reads 0 when no call is made.
            exportType = 0;
            if (this.svrIf != null)
            {
                return this.svrIf.GetMXFExportType(out exportType);
            }
            return false;
        }

        public bool SetMXFExportType(int exportType)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetMXFExportType(exportType);
            }
            return false;
        }
    }
    /// <summary>
    /// Wraps the FSClient endpoint with two proxies on the same URL: one for file system client
    /// operations and one for enabling or disabling the role.
    /// </summary>
    public class FileSystemClientConfiguration
    {
        IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IFileSystemClient svrFSClientIf;
        /// <summary>
        /// Used only by Enable and Disable; every other method goes through svrFSClientIf.
        /// </summary>
        IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IServerRoleState  svrRoleIf;
        private Logger log = new Logger();

        public FileSystemClientConfiguration(string hostname)
        {
            this.log.CreateLog( "IxmeZo K2 Config" );
            SetUrl(hostname);
        }

        public void SetUrl(string hostname)
        {
            try
            {
                Type objType = typeof(IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IFileSystemClient);
                string url = string.Format("http://{0}:{1}/FSClient", hostname, MainForm.sanConfigPort);
                // The client proxy is assigned before the role proxy is built. If building the
                // second one throws, svrFSClientIf already points at the new host while svrRoleIf
                // keeps its previous value.
                this.svrFSClientIf = (IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IFileSystemClient) Activator.GetObject(objType, url);

                objType = typeof(IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IServerRoleState);
                this.svrRoleIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IServerRoleState;
            }
            catch (System.Runtime.Remoting.RemotingException rEx)
            {
                this.log.Write("FileSystemClientConfiguration " + rEx.Message);
            }
            catch (System.MemberAccessException mEx)
            {
                this.log.Write("FileSystemClientConfiguration " + mEx.Message );
            }
            catch (Exception ex)
            {
                this.log.Write("FileSystemClientConfiguration " + ex.Message );
            }
        }

        /// <summary>
        /// fsServers is passed by ref. The remote side may fill or replace the list, and it is left
        /// as given when there is no proxy.
        /// </summary>
        public bool GetFSServers(ref ArrayList fsServers)
        {
            if (this.svrFSClientIf != null)
            {
                return this.svrFSClientIf.GetFSServers(ref fsServers);
            }
            return false;
        }

        /// <summary>
        /// devType is passed through to ValidateFileSystemClientConfiguration; the check itself
        /// runs on the remote side.
        /// </summary>
        public bool ValidateConfiguration(DeviceTypeEnum devType)
        {
            if (this.svrFSClientIf != null)
            {
                return this.svrFSClientIf.ValidateFileSystemClientConfiguration(devType);
            }
            return false;
        }

        public bool IsFileSystemDriveAccessible()
        {
            if (this.svrFSClientIf != null)
            {
                return this.svrFSClientIf.IsFSDriveAccessible();
            }
            return false;
        }

        public bool ModifyFSServerName(string oldName, string newName)
        {
            if (this.svrFSClientIf != null)
            {
                return this.svrFSClientIf.ModifyFSServer(oldName, newName);
            }
            return false;
        }


        /// <summary>
        /// Add an FS server name to the client's list from the client itself. The FS server CacheMan task is
        /// reloaded if this method returns true.
        /// </summary>
        /// <param name="serverName">FS server name to add</param>
        /// <returns>Success or failure.</returns>
        public bool AddFSServerName(string serverName)
        {
            if (this.svrFSClientIf != null)
            {
                return this.svrFSClientIf.AddFSServer(serverName);
            }
            return false;
        }

        public bool CreateFSClientParameters(DeviceTypeEnum devType, string param1, string fileSysName)
        {
            if (this.svrFSClientIf != null)
            {
                return this.svrFSClientIf.CreateFileSystemClientParametersEx(devType, param1, fileSysName);
            }
            return false;
        }

        public bool GetFileSystemName(out string fsname)
        {
            // fsname reads as an empty string when no call is made.
            fsname = string.Empty;
            if (this.svrFSClientIf != null)
            {
                return this.svrFSClientIf.GetFileSystemName(out fsname);
            }
            return false;
        }

        public bool ShareFileSystemDrive()
        {
            if (this.svrFSClientIf != null)
            {
                return this.svrFSClientIf.ShareFSDrive();
            }
            return false;
        }

        /// <summary>
        /// Both server names are passed through in the same order; neither is checked here.
        /// </summary>
        public bool WriteFSNameserversFile(string server1, string server2)
        {
            if (this.svrFSClientIf != null)
            {
                return this.svrFSClientIf.WriteFSNameserversFile(server1, server2);
            }
            return false;
        }


        /// <summary>
        /// Builds a one-off proxy for serverToCommunicateWith, so the name is added on that host
        /// rather than on the host this object targets. AddFSServerName, by contrast, uses the
        /// stored proxy.
        /// </summary>
        public bool AddFSServernameAtServer(string serverToCommunicateWith, string serverNameToAdd)
        {
            Type objType = typeof(IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IFileSystemClient);
            string url = string.Format("http://{0}:{1}/FSClient", serverToCommunicateWith, MainForm.sanConfigPort);
            IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IFileSystemClient fsclientIf = (IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IFileSystemClient) Activator.GetObject(objType, url);

            if (fsclientIf != null)
            {
 
                return fsclientIf.AddFSServer(serverNameToAdd);

            }
            return false;
        }

        /// <summary>
        /// Goes through the role proxy, not the client proxy, so a failure that left only svrRoleIf
        /// null makes this return false while the client methods still work.
        /// </summary>
        public bool Enable()
        {
            if (this.svrRoleIf != null)
            {
                return this.svrRoleIf.Enable();
            }
            return false;
        }

        public bool Disable()
        {
            if (this.svrRoleIf != null)
            {
                return this.svrRoleIf.Disable();
            }
            return false;
        }
        /// <summary>
        /// Method to retrieve the system's available drives
        /// </summary>
        /// <param name="driveLetters">Drive letters</param>
        /// <returns>Success or failure</returns>
        public bool GetAvailableDriveLetters(out string[] driveLetters)
        {
            // Preset to an empty array, not null, so callers can read its length even when no call
            // is made.
            driveLetters = new string[] { };
            if (this.svrFSClientIf != null)
            {
                return this.svrFSClientIf.GetAvailableDriveLetters(out driveLetters);
            }
            return false;
        }
    }
    /// <summary>
    /// Wraps the Bridge endpoint for iSCSI port settings, FC card information, media drive setup,
    /// the persistent target name, the FS configuration file and the TOE bandwidth.
    /// </summary>
    public class BridgeConfiguration
    {
        IxmeZo.Utility.SANConfig.SANServerInterface.IBridge svrIf;
        private Logger log = new Logger();

        public BridgeConfiguration(string hostname)
        {
            this.log.CreateLog( "IxmeZo K2 Config" );
            SetUrl(hostname);
        }

        public void SetUrl(string hostname)
        {
            try
            {
                Type objType = typeof(IxmeZo.Utility.SANConfig.SANServerInterface.IBridge);
                string url = string.Format("http://{0}:{1}/Bridge", hostname, MainForm.sanConfigPort);
                // A direct cast; a wrong proxy type throws, the exception is logged below, and
                // svrIf keeps its previous value.
                this.svrIf = (IxmeZo.Utility.SANConfig.SANServerInterface.IBridge) Activator.GetObject(objType, url);
            }
            catch (System.Runtime.Remoting.RemotingException rEx)
            {
                this.log.Write("BridgeConfiguration " + rEx.Message);
            }
            catch (System.MemberAccessException mEx)
            {
                this.log.Write("BridgeConfiguration " + mEx.Message );
            }
            catch (Exception ex)
            {
                this.log.Write("BridgeConfiguration " + ex.Message );
            }
        }

        /// <summary>
        /// Get the iSCSI port configuration
        /// </summary>
        /// <param name="iscsiPortConfig">iSCSI port configuration</param>
        /// <returns>Success or fail</returns>
        public bool GetISCSIPortConfiguration(ref string iscsiPortConfig)
        {
            if (this.svrIf != null)
            {
                // The local and remote names differ: the iSCSI port configuration here maps to the
                // remote ISCSIHBAConfiguration calls. iscsiPortConfig is left as given when there
                // is no proxy.
                return this.svrIf.GetISCSIHBAConfiguration(ref iscsiPortConfig);
            }
            return false;
        }

		public string GetFCCardInformation()
		{
			if (this.svrIf != null)
			{
				return this.svrIf.GetFCHBAInformation();
			}
			// Returns String.Empty, not null, when there is no proxy, unlike
			// GetFSConfigurationFileFromServer, which returns null.
			return String.Empty;
		}

        /// <summary>
        /// Sets the iSCSI port configuration
        /// </summary>
        /// <param name="macAddr">MAC address</param>
        /// <param name="ipAddr">IP v4 address</param>
        /// <param name="subnet">subnet address</param>
        /// <returns>true/false</returns>
        public bool SetISCSIPortConfiguration(string macAddr, string ipAddr, string subnet)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetISCSIHBAConfiguration(macAddr, ipAddr, subnet);
            }
            return false;
        }

        public bool ConfigureiSCSIMediaDrives(out int drivesAdded, out int drivesRemoved)
        {
            // Both counts start at 0, so they read zero when no call is made; otherwise the remote
            // call sets them.
            drivesAdded = 0;
            drivesRemoved = 0;
            if (this.svrIf != null)
            {
                return this.svrIf.ConfigureiSCSIMediaDrives(out drivesAdded, out drivesRemoved);
            }
            return false;
        }

        /// <summary>
        /// Persistent Target name in the iSCSI bridge device
        /// </summary>
        /// <param name="tgtName">Target name</param>
        /// <returns>true/false</returns>
        public bool WritePersistentTargetName(string tgtName)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.WritePersistentTargetName(tgtName);
            }
            return false;
        }

        public bool SetFSConfigurationFile(string configFile)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetFSConfigurationFile(configFile);
            }
            return false;
        }

        public bool GetToeBandwidth(out int bandwidth)
        {
            // bandwidth reads 100 when there is no proxy, and the remote call overwrites it
            // otherwise.
            bandwidth = 100;
            if (this.svrIf != null)
            {
                return this.svrIf.GetToeBandwidth(out bandwidth);
            }
            return false;
        }
    }
    /// <summary>
    /// Wraps the DbServer endpoint with two proxies on the same URL: one for database information
    /// and usage, and one for enabling or disabling the role.
    /// </summary>
    public class DatabaseServerConfiguration
    {
        IxmeZo.Utility.SANConfig.SANServerInterface.IDbServer svrIf;
        IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IServerRoleState svrRoleIf;
        private Logger log = new Logger();

        public DatabaseServerConfiguration(string hostname)
        {
            this.log.CreateLog( "IxmeZo K2 Config" );
            SetUrl(hostname);
        }

        public void SetUrl(string hostname)
        {
            try
            {
                Type objType = typeof(IxmeZo.Utility.SANConfig.SANServerInterface.IDbServer);
                string url = string.Format("http://{0}:{1}/DbServer", hostname, MainForm.sanConfigPort);
                this.svrIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANServerInterface.IDbServer;

                objType = typeof(IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IServerRoleState);
                // As in FileSystemClientConfiguration, the first proxy is already assigned if this
                // second GetObject throws, so the two fields can end up pointing at different
                // hosts.
                this.svrRoleIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IServerRoleState;
            }
            catch (System.Runtime.Remoting.RemotingException rEx)
            {
                this.log.Write("DatabaseServerConfiguration " + rEx.Message);
            }
            catch (System.MemberAccessException mEx)
            {
                this.log.Write("DatabaseServerConfiguration " + mEx.Message );
            }
            catch (Exception ex)
            {
                this.log.Write("DatabaseServerConfiguration " + ex.Message );
            }
        }
        /// <summary>
        /// Lets you know if the local DbServer is configured
        /// </summary>
        /// <param name="installed">(output) is the server installed</param>
        /// <param name="schemaVer">(output) schema version</param>
        /// <returns>true/false</returns>
        public bool GetDatabaseServerInformation(ref bool installed, ref string schemaVer)
        {
            // installed and schemaVer are passed by ref, so they keep the caller's values when no
            // proxy exists.
            if (this.svrIf != null)
            {
                return this.svrIf.GetDbConfiguration(ref installed, ref schemaVer);
            }
            return false;
        }

        /// <summary>
        /// Lets you know if the database is in use
        /// </summary>
        /// <param name="inUse">(output) is the database in use</param>
        /// <returns>true/false</returns>
        public bool IsDatabaseInUse(out bool inUse)
        {
            // inUse reads false when no call is made, so callers must check the return value
            // before they treat the database as unused.
            inUse = false;
            if (this.svrIf != null)
            {
                return this.svrIf.GetDatabaseUsage(out inUse);
            }

            return false;
        }
        /// <summary>
        /// Enable the database server (restart ASFService)
        /// </summary>
        /// <returns>True is confirmed or false</returns>
        public bool Enable()
        {
            if (this.svrRoleIf != null)
            {
                return this.svrRoleIf.Enable();
            }
            return false;
        }
        /// <summary>
        /// Disable the database server (stop ASFService)
        /// </summary>
        /// <returns>True is confirmed or false</returns>
        public bool Disable()
        {
            if (this.svrRoleIf != null)
            {
                return this.svrRoleIf.Disable();
            }
            return false;
        }
    }
    /// <summary>
    /// Wraps the FtpServer endpoint: svrIf for FTP settings and setup actions, and svrRoleIf on the
    /// same URL for enabling and disabling the role.
    /// </summary>
    public class FTPServerConfiguration
    {
        IxmeZo.Utility.SANConfig.SANServerInterface.IFtpServer svrIf;
        IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IServerRoleState svrRoleIf;
        private Logger log = new Logger();

        public FTPServerConfiguration(string hostname)
        {
            this.log.CreateLog( "IxmeZo K2 Config" );
            SetUrl(hostname);
        }

        public void SetUrl(string hostname)
        {
            try
            {
                Type objType = typeof(IxmeZo.Utility.SANConfig.SANServerInterface.IFtpServer);
                string url = string.Format("http://{0}:{1}/FtpServer", hostname, MainForm.sanConfigPort);
                this.svrIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANServerInterface.IFtpServer;

                objType = typeof(IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IServerRoleState);
                // Built after svrIf, so a failure here leaves svrIf updated and svrRoleIf
                // unchanged.
                this.svrRoleIf = Activator.GetObject(objType, url) as IxmeZo.Utility.SANConfig.SANCfgCommonInterface.IServerRoleState;
            }
            catch (System.Runtime.Remoting.RemotingException rEx)
            {
                this.log.Write("FTPServerConfiguration " + rEx.Message);
            }
            catch (System.MemberAccessException mEx)
            {
                this.log.Write("FTPServerConfiguration " + mEx.Message );
            }
            catch (Exception ex)
            {
                this.log.Write("FTPServerConfiguration " + ex.Message );
            }
        }

        /// <summary>
        /// Passes dbServer to the remote VerifyDatabaseServer and returns its result unchanged.
        /// </summary>
        public bool VerifyDatabaseServerConnection(string dbServer)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.VerifyDatabaseServer(dbServer);
            }
            return false;
        }

        /// <summary>
        /// SetDatabaseServers calls the remote AddDatabaseServers with both names in the same
        /// order; no name is checked here.
        /// </summary>
        public bool SetDatabaseServers(string dbServer1, string dbServer2)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.AddDatabaseServers(dbServer1, dbServer2);
            }
            return false;
        }
        /// <summary>
        /// Each wrapper below only forwards its argument and returns the remote success flag. None
        /// of them keeps a value on this side, so every call goes to the device.
        /// </summary>
        public bool ConfigureFTPForNearline(bool isNearline)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetNearlineBehavior(isNearline);
            }
            return false;
        }
        public bool RunRestripeTool()
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetupRestripeTool();
            }
            return false;
        }
        public bool SetMaxStreamCount(int streamCount)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetFtpStreamCount(streamCount);
            }
            return false;
        }

        public bool SetSocketTimeout(int timeout)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetFtpDataSocketTimeout(timeout);
            }
            return false;
        }

        public bool ConfigureCatchServer()
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetupCatchServer();
            }

            return false;
        }

        public bool SetCatchServerRtiosValue(int rtiosvalue)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetCatchServerRtios(rtiosvalue);
            }
            return false;
        }

        public bool SetupFtpPort(int portNumber)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetFtpPort(portNumber);
            }
            return false;
        }

        public bool SetupASIParameters()
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetASIClientParams();
            }
            return false;
        }

        /// <summary>
        /// doOverwrite is an int flag; it reads 0 when there is no proxy.
        /// </summary>
        public bool GetFtpOverwrite(out int doOverwrite)
        {
            doOverwrite = 0;
            if (this.svrIf != null)
            {
                return this.svrIf.GetFtpOverwrite(out doOverwrite);
            }
            return false;
        }

        public bool SetFtpOverwrite(int doOverwrite)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetFtpOverwrite(doOverwrite);
            }
            return false;
        }

        /// <summary>
        /// Enable and Disable go through svrRoleIf, not svrIf, so they depend on the second proxy
        /// built in SetUrl.
        /// </summary>
        public bool Enable()
        {
            if (this.svrRoleIf != null)
            {
                return this.svrRoleIf.Enable();
            }
            return false;
        }
        public bool Disable()
        {
            if (this.svrRoleIf != null)
            {
                return this.svrRoleIf.Disable();
            }
            return false;
        }

        /// <summary>
        /// Forwards bindAddr to SetBindAddress as given.
        /// </summary>
        public bool SetFtpBindAddress(string bindAddr)
        {
            if (this.svrIf != null)
            {
                return this.svrIf.SetBindAddress(bindAddr);
            }

            return false;
        }

    }
}
