/*
 * K2Appliance models a K2 media server as an iSCSI client that holds three remote configuration
 * objects: software, database client and FTP server. The constructor builds each of them from the
 * host name, and setting Hostname re-points all three. Page requests are mapped from identifier
 * strings to new page instances, and unknown identifiers fall back to the base class. Purge asks
 * four remoting endpoints on the host at MainForm.sanConfigPort to clear their settings, and
 * reports success only if every one of them returns true.
 */
using System;
using System.Runtime.Remoting.Messaging;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// This class represents a IxmeZo K2 Media Server
	/// </summary>
	public class K2Appliance : iScsiClient
    {
        /// <summary>
        /// Created and opened under "IxmeZo K2 Config" in the constructor; no other member of this
        /// class writes to it.
        /// </summary>
        private Logger log;
        private MxSwConfiguration swConfig;
        private MxDbClientConfiguration dbClientConfig;
        private FTPServerConfiguration ftpConfig;

        override public string Hostname
        {
            get { return base.Hostname; }
            // Each configuration object is re-pointed before base.Hostname is assigned, so once
            // the setter returns the objects and the base name agree; for example, setting "k2-a"
            // makes all three target host "k2-a". The setter relies on the constructor having
            // created the three objects.
            set
            {
                this.swConfig.SetUrl(value);                //MxSwConfiguration
                this.dbClientConfig.SetUrl(value);          //MxDbClientConfiguration
                this.ftpConfig.SetUrl(value);               //FTPServerConfiguration
                base.Hostname = value;
            }
        }

        /// <summary>
        /// Software Configuration
        /// </summary>
        public MxSwConfiguration SoftwareConfiguration
        {
            get { return swConfig; }
        }

        /// <summary>
        /// DbClient Configuration
        /// </summary>
        public MxDbClientConfiguration DbclientConfiguration
        {
            get { return dbClientConfig; }
        }

        /// <summary>
        /// FTP Configuration
        /// </summary>
        public FTPServerConfiguration FtpConfiguration
        {
            get { return ftpConfig; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public K2Appliance(string devType, string hostName)
            : base(devType, hostName)
        {
            log = new Logger();
            log.CreateLog("IxmeZo K2 Config");
            swConfig = new MxSwConfiguration(hostName);
            dbClientConfig = new MxDbClientConfiguration(hostName);
            ftpConfig = new FTPServerConfiguration(hostName);
        }

        override public WizardPage GetSummaryPage()
        {
            return new iScsiClientSummaryPg();
        }

        /// <summary>
        /// A new page object is built on each call, and identifiers are matched case-sensitively;
        /// any other string, including null, takes the default branch and is handled by
        /// base.GetPropertyPage.
        /// </summary>
        override	public WizardPage GetPropertyPage(string pageIdentifier)
		{	
			WizardPage property = null;

			switch(pageIdentifier)
			{
				case "SoftwareConfiguration":
                    property = new K2ApplianceSwConfigPg();
					break;
				case "NetworkConfiguration":
					property = new ServerNetworkConfigPg();
					break;
				case "FileSystemClientConfiguration":
					property = new FSClientPg();
					break;
				case "DatabaseClientConfiguration":
					property = new DbClientPg();
					break;
				case "iSCSIInitiatorConfiguration":
					property = new iScsiInitiatorConfigPg();
					break;
				default:
					property = base.GetPropertyPage(pageIdentifier);
					break;
			}

			return property;
		}

        override public WizardPage[] GetWizardPages()
        {
            // The pages are listed as welcome, software, network, database client and file system
            // client, and new instances are built on every call.
            WizardPage [] wizardPages =
            {
                   new iScsiClientWizPg1(),			//welcome
				   new K2ApplianceSwConfigPg(),		//software
                   new ServerNetworkConfigPg(),		//network
                   new DbClientPg(),				//dbClient
				   new FSClientPg()				//fsClient
            };
            return wizardPages;
        }

        public override bool Purge()
        {
            bool success = true;

			// purging iscsi initiator
			Type type = typeof(iScsiClientInterface.IiScsiInitiatorConfiguration);
			string url = String.Format("http://{0}:{1}/iScsiInitiator",Hostname,MainForm.sanConfigPort);
			// Activator.GetObject only builds a remoting proxy; the endpoint is first contacted
			// when PurgeInitiatorConfiguration is called.
			iScsiClientInterface.IiScsiInitiatorConfiguration iscsiInitiator = (iScsiClientInterface.IiScsiInitiatorConfiguration)Activator.GetObject(type,url);
			if(!iscsiInitiator.PurgeInitiatorConfiguration())
			{
				success = false;
			}
		
			//purging fs client
            Type fsType = typeof(SANCfgCommonInterface.IPurge);
            string fsUrl = String.Format("http://{0}:{1}/FSClient",Hostname,MainForm.sanConfigPort);
            SANCfgCommonInterface.IPurge fsClient = (SANCfgCommonInterface.IPurge)Activator.GetObject(fsType,fsUrl);
            if(!fsClient.Purge())
            {
                success = false;
            }

            // purge db client config file
            string dbUrl = String.Format("http://{0}:{1}/MxDbConfiguration", Hostname, MainForm.sanConfigPort);
            // The IPurge type from the file system step is reused because the database endpoint is
            // reached through the same interface.
            SANCfgCommonInterface.IPurge dbClient = (SANCfgCommonInterface.IPurge)Activator.GetObject(fsType, dbUrl);
            if (!dbClient.Purge())
            {
                success = false;
            }

            // purge ftp server
            string ftpUrl = String.Format("http://{0}:{1}/FtpServer", Hostname, MainForm.sanConfigPort);
            SANCfgCommonInterface.IPurge ftpServer = Activator.GetObject(fsType, ftpUrl) as SANCfgCommonInterface.IPurge;
            if (!ftpServer.Purge())
            {
                success = false;
            }
            
            return success;
        }
	}
}
