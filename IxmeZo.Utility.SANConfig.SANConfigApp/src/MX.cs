/*
 * Models an MX device for the configuration UI and reaches services on it through .NET Remoting
 * proxies built from the hostname and MainForm.sanConfigPort. The constructor and the Hostname
 * setter keep three proxies in step: its own MxServer proxy, used by the FTP and bandwidth
 * methods, and the proxies inside the software and database-client helpers, which it exposes as
 * properties. Shutdown, reboot and purge build short-lived proxies to other endpoints on each
 * call, and the proxy-configuration methods build one for a host passed in by the caller. It also
 * supplies the wizard and property pages and the tree-node commands for the device.
 */
using System;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Net.Sockets;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using Microsoft.Win32;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.SANConfig.SANConfigApp;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Summary description for iScsi software client class.
	/// </summary>
	public class MX:iScsiClient
	{
        private const int MAX_CHANNEL_COUNT = 4;
        /// <summary>
        /// Used only by the proxy-configuration methods, to record exceptions they catch.
        /// </summary>
        Logger log;
        private UserCredentials credentials;
        /// <summary>
        /// MxServer proxy for the current Hostname, replaced by SetUrl; the FTP and bandwidth
        /// methods return false without a remote call when it is null.
        /// </summary>
        MxClientInterface.IMxConfiguration svrIf;
        private MxSwConfiguration swConfig;
        private MxDbClientConfiguration dbClientConfig;
		public MX(string devType,string hostName):base(devType, hostName)
		{
			// initialize logging...
            log = new Logger();
            log.CreateLog("IxmeZo K2 Config");
            
			// Each helper binds its own proxy to the same hostname, so the helpers must exist
			// before the Hostname setter can update them.
			swConfig		= new MxSwConfiguration(hostName);
            dbClientConfig = new MxDbClientConfiguration(hostName);
            // Register MX client server interface
            SetUrl(hostName);
		}


        //*******************************************
        #region SetUrl()
        public void SetUrl(string hostname)
        {
            // Activator.GetObject only builds a client proxy to a well-known object and does not
            // contact the server, so an unreachable host is not detected here but on the first
            // remote call.
            Type ObjectType = typeof(MxClientInterface.IMxConfiguration);
            string svrObjectUri = String.Format("http://{0}:{1}/MxServer", hostname, MainForm.sanConfigPort);
            // The `as` cast leaves svrIf null instead of throwing if the proxy does not cast to
            // the interface.
            svrIf = Activator.GetObject(ObjectType, svrObjectUri) as MxClientInterface.IMxConfiguration;
        }
        #endregion

		//*******************************************
		#region Hostname
		public override string Hostname 
		{
			get
			{
				return base.Hostname;
			}
			set
			{
				// All three proxies are rebound before base.Hostname changes; if SetUrl throws,
				// the helpers and base.Hostname keep the old name, while the helpers' own SetUrl
				// methods catch and log their errors.
				SetUrl(value);
				swConfig.SetUrl(value);
                dbClientConfig.SetUrl(value);
				base.Hostname = value;
			}
		}
		//*******************************************
		#endregion

		//*******************************************
		#region SoftwareConfiguration
		public MxSwConfiguration SoftwareConfiguration
		{
			// The same helper instance is returned for the life of this object; the Hostname
			// setter retargets its proxy rather than replacing it.
			get { return swConfig; }
		}

        public MxDbClientConfiguration DbclientConfiguration
        {
            get { return dbClientConfig; }
        }
		//*******************************************
		#endregion

		//*******************************************
		#region GetSummaryPage
		public override WizardPage GetSummaryPage()
		{
			return new iScsiClientSummaryPg();
		}
		//*******************************************
		#endregion
		//*******************************************
		#region GetPropertyPage
		public override WizardPage GetPropertyPage(string pageIdentifier)
		{
			WizardPage wizPg = null;

			// Unknown identifiers, including null, fall to the default branch and are answered by
			// the base class.
			switch(pageIdentifier)
			{
				case "SoftwareConfiguration":
					wizPg = new iScsiClientSwConfigPg();
					break;

				case "NetworkConfiguration":
					wizPg = new ServerNetworkConfigPg();
					break;

				case "FileSystemClientConfiguration":
					wizPg = new FSClientPg();
					break;

				case "DatabaseClientConfiguration":
					wizPg = new iScsiClientDbClientPg();
					break;

                case "ThirdPartyCIFSConfiguration":
                    wizPg = new CIFSClientPg();
                    break;

				case "iSCSIInitiatorConfiguration":
					wizPg = new iScsiInitiatorConfigPg();
					break;
					              

				default:
					wizPg = base.GetPropertyPage(pageIdentifier);
					break;
			}

			return wizPg;
		}
		//*******************************************
		#endregion
		//*******************************************
		#region GetWizardPages
		public override WizardPage[] GetWizardPages()
		{
			// New page instances are built on each call, so no page state carries over between
			// wizard runs; iScsiClientWizPg1 comes first in the array.
			WizardPage[] wizPgs = new WizardPage[]{new iScsiClientWizPg1(),
                                                      new iScsiClientSwConfigPg(), 
													  new ServerNetworkConfigPg(),
                                                      new iScsiClientDbClientPg(), 
                                                      new FSClientPg()};

			return wizPgs;
		}
		//*******************************************
		#endregion


		#region Device Commands
		//*******************************************
		public override CommandsList DeviceCommands
		{
			get
			{
                // A new list is built on each read, and when Configured is false it is returned
                // empty, so no Shutdown or Reboot command is offered.
                CommandsList cmds = new CommandsList();

				if(Configured)
				{
					SANTreeNodeCommand cmd;

					// The delegates are bound to this instance, so each command acts on this
					// device.
					cmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(ShutdownDevice), "Shutdown");
					cmd.ImageIndex			= (int)SANTreeNode.ImageIndex.powerdown;
					cmd.ToolBarBtnText = "Shutdown";
					cmds.Add(cmd);

					cmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(RebootDevice), "Reboot");
					cmd.ImageIndex			= (int)SANTreeNode.ImageIndex.reboot;
					cmd.ToolBarBtnText = "Reboot";
					cmds.Add(cmd);
				}

				return cmds;
			}
		}
		//*******************************************
		public void ShutdownDevice()
		{
			// Anything other than Yes leaves the device untouched.
			if(System.Windows.Forms.MessageBox.Show(String.Format("You must stop all media access before attempting to shutdown {0}. Proceed to shutdown the device?", Hostname), 
				"",
				System.Windows.Forms.MessageBoxButtons.YesNo,
				System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
			{
				bool bMediaClientIsNotRunning = false;

				if(bMediaClientIsNotRunning || true)
                {
					System.Type	ObjectType = typeof(IDevice);

					string svrObjectUri = String.Format("http://{0}:{1}/SANDevice", hostName, MainForm.sanConfigPort);

					// The SANDevice proxy is built for this call only and not kept.
					IDevice dev = Activator.GetObject(ObjectType, svrObjectUri) as IDevice;
					
					try
					{
						// A false result and an exception both end in the same warning, so the
						// user sees the same message either way and the exception details are not
						// shown.
						if(!dev.Shutdown())
						{
							System.Windows.Forms.MessageBox.Show("Unable to shutdown the device. Manually shutdown the K2 Media Client.", 
								"Error", 
								System.Windows.Forms.MessageBoxButtons.OK,
								System.Windows.Forms.MessageBoxIcon.Warning);
						}
						else
						{
							System.Windows.Forms.MessageBox.Show("Shutdown initiated successfully.", "K2 System Configuration", 
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
						}
					}
					catch (Exception e)
					{
						System.Windows.Forms.MessageBox.Show("Unable to shutdown the device. Manually shutdown the K2 Media Client.", 
							"Error", 
							System.Windows.Forms.MessageBoxButtons.OK,
							System.Windows.Forms.MessageBoxIcon.Warning);
					}
				}
			}
		}
		//*******************************************
		#region RebootDevice()
		public void RebootDevice()
		{
			// The flow matches ShutdownDevice, with IDevice.Reboot in place of Shutdown.
			if(System.Windows.Forms.MessageBox.Show(String.Format("You must stop all media access before attempting to reboot {0}. Proceed to reboot the device?", Hostname), 
				"",
				System.Windows.Forms.MessageBoxButtons.YesNo,
				System.Windows.Forms.MessageBoxIcon.Question) == DialogResult.Yes)
			{
				bool bMediaClientIsNotRunning = false;

				if(bMediaClientIsNotRunning || true)
                {
					System.Type	ObjectType = typeof(IDevice);

					string svrObjectUri = String.Format("http://{0}:{1}/SANDevice", hostName, MainForm.sanConfigPort);

					IDevice dev = Activator.GetObject(ObjectType, svrObjectUri) as IDevice;
					
					try
					{
						if(!dev.Reboot())
						{
							System.Windows.Forms.MessageBox.Show("Unable to reboot the device. Manually reboot the K2 Media Client.", 
								"Error", 
								System.Windows.Forms.MessageBoxButtons.OK,
								System.Windows.Forms.MessageBoxIcon.Warning);
						}
						else
						{
							System.Windows.Forms.MessageBox.Show("Reboot initiated successfully.", "K2 System Configuration", 
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                            
						}
					}
					catch (Exception e)
					{
						System.Windows.Forms.MessageBox.Show("Unable to reboot the device. Manually reboot the K2 Media Client.", 
							"Error", 
							System.Windows.Forms.MessageBoxButtons.OK,
							System.Windows.Forms.MessageBoxIcon.Warning);
					}
				}
			}
		}
		//*******************************************
		#endregion
		#endregion

		//*******************************************
		#region IScsi specific methods

		//*******************************************
		#region TakeMXOffline()
		public bool TakeMXOffline()
		{
			return true;
		}
		//*******************************************
		#endregion

		public bool TakeOffline()
		{
			return true;
		}
		public bool BringOnline()
		{
			return true;
		}
		#region AreChannelsInUse
		private bool AreChannelsInUse(out bool inUse)
		{
			inUse = false;

			return true;
		}
		//*******************************************
		#endregion

		#region IsOnline
		public bool IsOnline(out bool isOnline)
		{
			bool bSuccess = true;
			isOnline = false;
			return bSuccess;
		}
		#endregion

        private void InitAppServerProxy()
        {
        }
		//*******************************************
		#region Purge()
		/// <summary>
		/// Purges the configured settings on the associated device
		/// </summary>
		/// <returns></returns>
		public override bool Purge()
		{
            // bSuccess starts true and is cleared by any service reporting failure, and later
            // services are still purged; for example, if NASClient returns false and the rest
            // succeed, all five are called and the result is false.
            bool bSuccess = true;

            Type objectType = typeof(IPurge);

            // Services are purged in order: NASClient, FSClient, MxDbConfiguration, MxServer, then
            // the iSCSI initiator; an exception from any call leaves Purge and skips the services
            // after it.
            string svrObjectUri = String.Format("http://{0}:{1}/NASClient", Hostname, MainForm.sanConfigPort);

            // The local svrIf shadows the field, so the field's MxServer proxy is not changed by
            // Purge.
            IPurge svrIf = Activator.GetObject(objectType, svrObjectUri) as IPurge;


            if (!svrIf.Purge())
                bSuccess = false;

            svrObjectUri = String.Format("http://{0}:{1}/FSClient", Hostname, MainForm.sanConfigPort);

            svrIf = (IPurge)Activator.GetObject(objectType, svrObjectUri);

            if (!svrIf.Purge())
                bSuccess = false;

            svrObjectUri = String.Format("http://{0}:{1}/MxDbConfiguration", Hostname, MainForm.sanConfigPort);

            svrIf = (IPurge)Activator.GetObject(objectType, svrObjectUri);

            if (!svrIf.Purge())
                bSuccess = false;

            svrObjectUri = String.Format("http://{0}:{1}/MxServer", Hostname, MainForm.sanConfigPort);

            svrIf = (IPurge)Activator.GetObject(objectType, svrObjectUri);

            if (!svrIf.Purge())
                bSuccess = false;

            // The initiator is reached through a different interface and purged with
            // PurgeInitiatorConfiguration rather than IPurge.Purge.
            objectType = typeof(iScsiClientInterface.IiScsiInitiatorConfiguration);

            svrObjectUri = String.Format("http://{0}:{1}/iScsiInitiator", Hostname, MainForm.sanConfigPort);

            iScsiClientInterface.IiScsiInitiatorConfiguration iscsiSvrIf = (iScsiClientInterface.IiScsiInitiatorConfiguration)Activator.GetObject(objectType, svrObjectUri);

            if (!iscsiSvrIf.PurgeInitiatorConfiguration())
                bSuccess = false;


            return bSuccess;
		}
		//*******************************************
		#endregion

		#region MX data service methods
        public bool SetFTPServerHost(string ftpServer)
        {
            // There is no try/catch here, so remoting errors from the call reach the caller as
            // exceptions instead of false.
            if (svrIf == null)
                return false;

            return svrIf.SetFTPHost(ftpServer);
        }

        /// <summary>
        /// ftpServer is changed only by the remote call; when svrIf is null it keeps the caller's
        /// value.
        /// </summary>
        public bool GetFTPServerHost(ref string ftpServer)
        {
            if (svrIf == null)
                return false;

            return svrIf.GetFTPHost(ref ftpServer);
        }
        
        public bool SetBandwidthParams(int numAudTrks, int numAncTrks)
        {
            if (svrIf == null)
                return false;

            // Passes the audio and ancillary track counts straight to the server's QoS settings,
            // without checking their range.
            return svrIf.SetQosValues(numAudTrks, numAncTrks);
        }

        /// <summary>
        /// This reaches the given host through its own proxy, so the shared svrIf and later FTP and
        /// bandwidth calls stay on Hostname.
        /// </summary>
        public bool SetProxyConfiguration(string hostname, uint IPAddressStart, uint UDPPortStart)
        {
            try
            {
                Type ObjectType = typeof(MxClientInterface.IMxConfiguration);
                string svrObjectUri = String.Format("http://{0}:{1}/MxServer", hostname, MainForm.sanConfigPort);
                MxClientInterface.IMxConfiguration proxyIf = Activator.GetObject(ObjectType, svrObjectUri) as MxClientInterface.IMxConfiguration;
                // Any exception, including one from a null proxy, is logged and turned into false,
                // so the caller cannot tell a remote refusal from a connection failure.
                return proxyIf.SetProxyConfiguration(IPAddressStart, UDPPortStart);
            }
            catch (Exception ex)
            {
                log.Write("SetProxyConfiguration(): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// This also uses its own proxy for the given host and leaves svrIf alone. On failure the error is only
        /// logged, and the ref arguments keep whatever values the remote call had set.
        /// </summary>
        public void GetProxyConfiguration(string hostname, ref uint IPAddressStart, ref uint UDPPortStart)
        {
            try
            {
                Type ObjectType = typeof(MxClientInterface.IMxConfiguration);
                string svrObjectUri = String.Format("http://{0}:{1}/MxServer", hostname, MainForm.sanConfigPort);
                MxClientInterface.IMxConfiguration proxyIf = Activator.GetObject(ObjectType, svrObjectUri) as MxClientInterface.IMxConfiguration;
                proxyIf.GetProxyConfiguration(ref IPAddressStart, ref UDPPortStart);
            }
            catch (Exception ex)
            {
                log.Write("GetProxyConfiguration(): " + ex.Message);
            }

        }
		#endregion MX data service methods
		#endregion
	}
}
