/*
 * MacClient models a Mac client through five configuration objects: iSCSI initiator, file system
 * client, software, licensing and Xsan license, each constructed from the host name. Setting
 * Hostname re-points the initiator, file system, software and Xsan objects before the base name is
 * updated. Property pages are chosen by identifier, with a fallback to the base Device, and the
 * wizard is a fixed six-page sequence. Purge clears the UserCredentials call-context slot, then
 * asks the host's remote iSCSI initiator and file system client endpoints to purge, and returns
 * true only if both succeed.
 */
using System;
using System.Runtime.Remoting.Messaging;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;


namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// This class represents a IxmeZo K2 Mac Client Server
	/// </summary>
	public class MacClient : Device
	{
		#region Member Variables

		private MacISCSIinitiatorConfiguration initiatorCfg;
		private MacFileSystemClientConfiguration fsClientConfig;
		private MacClientSwConfiguration swConfig;
        private MacLicensingConfiguration stConfig;
        /// <summary>
        /// The null initializer is overwritten in the constructor by an object built from the host
        /// name.
        /// </summary>
        private XsanLicenseConfiguration xsanConfig = null;

		#endregion

		#region Constructors

		public MacClient(string devType, string hostName) :
			base(devType, hostName)
		{
			initiatorCfg = new MacISCSIinitiatorConfiguration(hostName);
			fsClientConfig = new MacFileSystemClientConfiguration(hostName);
			swConfig = new MacClientSwConfiguration(hostName);
            stConfig = new MacLicensingConfiguration(hostName);
            this.xsanConfig = new XsanLicenseConfiguration(hostName);
		}

		#endregion

		#region Properties

		public MacISCSIinitiatorConfiguration InitiatorConfiguration
		{
			get {return this.initiatorCfg;}
		}
		
		public MacClientSwConfiguration SoftwareConfiguration 
		{
			get {return this.swConfig;}
		}

        /// <summary>
        /// Gets the Mac File System Client Config
        /// </summary>
		public MacFileSystemClientConfiguration FSClientConfiguration
		{
			get {return this.fsClientConfig;}
		}

        /// <summary>
        /// Gets the mac licensing client configuration
        /// </summary>
        public MacLicensingConfiguration STClientConfiguration
        {
            get { return stConfig; }
        }

        /// <summary>
        /// Gets the Xsan Licensing Client Config
        /// </summary>
        public XsanLicenseConfiguration XsanLicenseInformation
        {
            get { return xsanConfig; }
        }

		override public string Hostname
		{
			get{ return base.Hostname;}
			// Re-pointing happens before base.Hostname changes, so a caller that reads Hostname
			// afterwards sees the name the initiator, file system, software and Xsan objects
			// already target.
			set
			{
				this.initiatorCfg.SetUrl(value);			//MacISCSIinitiatorConfiguration
				this.fsClientConfig.SetUrl(value);			//MacFileSystemClientConfiguration
				this.swConfig.SetUrl(value);				//MacClientSwConfiguration
                this.xsanConfig.SetUrl(value);              //XsanLicenseConfiguration
				base.Hostname = value;
			}
		}

		#endregion

		#region Override Methods

		override public WizardPage GetSummaryPage()
		{
			return new iScsiClientSummaryPg();
		}

		/// <summary>
		/// As with the other devices, a new page is built per call and identifiers are
		/// case-sensitive; null or unmatched strings go to base.GetPropertyPage. This device adds
		/// SabreToothClientConfiguration and XsanLicenseInformation pages.
		/// </summary>
		public override WizardPage GetPropertyPage(string pageIdentifier)
		{
			WizardPage property = null;

			switch(pageIdentifier)
			{
				case "SoftwareConfiguration":
					property = new MacClientSwConfigPg();
					break;
				case "NetworkConfiguration":
					property = new ServerNetworkConfigPg();
					break;
				case "FileSystemClientConfiguration":
					property = new MacFSClientPg();
					break;
				case "iSCSIInitiatorConfiguration":
                    property = new MacIScsiInitiatorConfigPg();
					break;
                case "SabreToothClientConfiguration":
                    property = new STClientPg();
                    break;
                case "XsanLicenseInformation":
                    property = new XsanLicensePg();
                    break;
				default:
					property = base.GetPropertyPage(pageIdentifier);
					break;
			}
			return property;
		}

		public override WizardPage[] GetWizardPages()
		{
			// The sequence is welcome, Xsan license, software, licensing, network and file system
			// client; the initiator page is not in it and is reached only through GetPropertyPage.
			WizardPage [] wizardPages =
			{
				 new iScsiClientWizPg1(),			//welcome
                 new XsanLicensePg(),               //Xsan License
                 new MacClientSwConfigPg(),			//software
                 new STClientPg(),                  //Sabretooth License
                 new ServerNetworkConfigPg(),		//network
				 new MacFSClientPg()				//fsClient
			};
			return wizardPages;
		}
	
		/// <summary>
		/// The UserCredentials slot is cleared first so that the remote calls that follow run
		/// without that call-context value. The iSCSI initiator is then purged before the file
		/// system client, and a failure in the first step does not skip the second.
		/// </summary>
		public override bool Purge()
		{
			bool success = true;

            // clear CallContext
            CallContext.SetData("UserCredentials", null);

            Type typeMac = typeof(IMacClient);
            string urlMac = String.Format("http://{0}:{1}/MacClient", Hostname, MainForm.sanConfigPort);
            IMacClient macClient = (IMacClient)Activator.GetObject(typeMac, urlMac);

			// purging iscsi initiator
			Type type = typeof(iScsiClientInterface.IiScsiInitiatorConfiguration);
			string url = String.Format("http://{0}:{1}/iScsiInitiator",Hostname,MainForm.sanConfigPort);
			// GetObject only creates the proxy; the remote endpoint is contacted when
			// PurgeInitiatorConfiguration runs.
			iScsiClientInterface.IiScsiInitiatorConfiguration iscsiInitiator = (iScsiClientInterface.IiScsiInitiatorConfiguration)Activator.GetObject(type,url);
			if(!iscsiInitiator.PurgeInitiatorConfiguration())
			{
				success = false;
			}
		
			//purging fs client
            Type typeFS = typeof(SANCfgCommonInterface.IPurge);
            string urlFS = String.Format("http://{0}:{1}/FSClient", Hostname, MainForm.sanConfigPort);
            // For example, if the initiator purge returned false and this purge returns true,
            // success stays false and the method returns false.
            SANCfgCommonInterface.IPurge fsClient = (SANCfgCommonInterface.IPurge)Activator.GetObject(typeFS, urlFS);
            if (!fsClient.Purge())
            {
                success = false;
            }

			return success;

		}
		#endregion
	}
}
