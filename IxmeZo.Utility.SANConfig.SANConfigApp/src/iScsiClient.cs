using System;
using IxmeZo.Utility.SANConfig.CommonLib;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using Microsoft.Win32;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    public class iScsiClient : Device
    {
        /// <summary>
        /// Both wrappers are created from the constructor's host name, and the Hostname setter
        /// keeps them pointed at the current host.
        /// </summary>
        iSCSIinitiatorConfiguration initiatorCfg;
        FileSystemClientConfiguration fsClientConfig;

        public iScsiClient(string devType, string hostName)
            : base (devType, hostName)
        {
            initiatorCfg = new iSCSIinitiatorConfiguration(hostName);
            fsClientConfig = new FileSystemClientConfiguration(hostName);
        }

        public iSCSIinitiatorConfiguration InitiatorConfiguration
        {
            get {return initiatorCfg;}
        }

        public FileSystemClientConfiguration FSClientConfiguration
        {
            get {return fsClientConfig;}
        }
        
        public override string Hostname
        {
            get
            {
                return base.Hostname;
            }

            set
            {
                // Both proxies are rebound before base.Hostname changes, so later configuration
                // calls reach the new host rather than the old one.
                initiatorCfg.SetUrl(value);
                fsClientConfig.SetUrl(value);
                base.Hostname = value;
            }
        }

        public override WizardPage GetSummaryPage()
        {
            return new iScsiClientSummaryPg ();
        }

        public override WizardPage GetPropertyPage(string pageIdentifier)
        {
            WizardPage p = null;
            // Identifiers not matched here fall through to the base class, so the Device's own
            // pages stay reachable.
            switch (pageIdentifier)
            {
                case "NetworkConfiguration" :
                    p = new ServerNetworkConfigPg();
                    break;
                case "FileSystemClientConfiguration":
                    p = new FSClientPg();
                    break;
                case "iSCSIInitiatorConfiguration":
                    p = new iScsiInitiatorConfigPg();
                    break;
                default: p = base.GetPropertyPage (pageIdentifier); break;
            }
            return p;
        }

        public override WizardPage[] GetWizardPages()
        {
            // The array order is the order the wizard shows its pages: the client intro page, then
            // network settings, then the file-system client page.
            WizardPage [] p = {new iScsiClientWizPg1(),
                               new ServerNetworkConfigPg(),
                               new FSClientPg(),
                              };
            return p;
        }

        public override bool Purge()
        {
            // The flag starts true and each failed purge clears it, so the result is true only
            // when both remote purges report success.
            bool isPass = true;

            // First, purge initiator settings
            Type iScsiType = typeof(IiScsiInitiatorConfiguration);
            // A fresh proxy is built from the current Hostname instead of reusing initiatorCfg,
            // and any remoting exception from these calls is not caught here.
            string InitiatorUrl = string.Format("http://{0}:{1}/iScsiInitiator", Hostname,
                                                           MainForm.sanConfigPort);
            IiScsiInitiatorConfiguration purgeInitiator = (IiScsiInitiatorConfiguration)Activator.GetObject(iScsiType, InitiatorUrl);
            if (!purgeInitiator.PurgeInitiatorConfiguration())
            {
                isPass = false;
            }

            // Then purge file sytem client settings
            Type fsClientType = typeof(IPurge);
            string fsUrl = string.Format("http://{0}:{1}/FSClient", Hostname,
                                                           MainForm.sanConfigPort);

            IPurge purgeFs = (IPurge)Activator.GetObject(fsClientType, fsUrl);
            if (!purgeFs.Purge())
            {
                isPass = false;
            }
            return isPass;
        }
    }

    public class iSCSIinitiatorConfiguration
    {
        /// <summary>
        /// This stays null if SetUrl throws on the first attempt. After a later failed SetUrl it
        /// keeps the previous host's proxy, because the assignment is the last step.
        /// </summary>
        private IiScsiInitiatorConfiguration svrIf;
        private CommonLib.Logger log = new Logger();

        public iSCSIinitiatorConfiguration(string hostname)
        {
            log.CreateLog ("IxmeZo K2 Config");
            this.SetUrl (hostname);
        }

        public void SetUrl(string hostname)
        {
            // Failures are logged and swallowed, so callers learn of them only through the false
            // results of the methods below.
            try
            {
                Type iScsiType = typeof(IiScsiInitiatorConfiguration);
                string InitiatorUrl = string.Format("http://{0}:{1}/iScsiInitiator", hostname,
                                                               MainForm.sanConfigPort);
                svrIf = (IiScsiInitiatorConfiguration)Activator.GetObject(iScsiType, InitiatorUrl);
            }
            catch(RemotingException e)
            {
                log.Write("iSCSIinitiatorConfiguration " + e.Message);
            }
            catch(MemberAccessException me)
            {
                log.Write("iSCSIinitiatorConfiguration " + me.Message);
            }
            catch(Exception e2)
            {
                log.Write("iSCSIinitiatorConfiguration " + e2.Message);
            }
        }

        public bool AddIScsiTargetPortal(string ipAddress, int portNum, bool isPrimary)
        {
            // With no proxy this returns false, and a false from the remote call looks the same,
            // so false does not tell the caller which case happened.
            if (svrIf != null)
            {
                return svrIf.AddIScsiTargetPortal(ipAddress, portNum, isPrimary);
            }
            return false;
        }

        public bool DeleteIScsiTargetPortal(string ipAddress, int portNum)
        {
            if (svrIf != null)
            {
                return svrIf.DeleteIScsiTargetPortal(ipAddress, portNum);
            }
            return false;
        }

        public bool PurgeInitiatorConfiguration ()
        {
            if (svrIf != null)
            {
                return svrIf.PurgeInitiatorConfiguration ();
            }
            return false;

        }
    }
}
