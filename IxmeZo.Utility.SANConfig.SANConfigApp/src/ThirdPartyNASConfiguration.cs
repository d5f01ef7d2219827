/*
 * Stores a media share UNC, delegate account, password and file system name and sends them to each
 * device the SAN descriptor XML lists as a primary or secondary MDC. ApplySettings keeps the new
 * values and calls Push only when one of the four strings differs from what it last stored.
 * CheckSettings later asks the same devices to compare their setup against those stored values and
 * writes one line per device to a ValidationReportFrm. Both reach each device through a remoting
 * proxy made by GetNASClientIF on MainForm.sanConfigPort.
 */
using System;
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.ServerUtil;
using SystemEx;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    public class ThirdPartyNASConfiguration
    {
        private SANDescriptor sanDesc;

        private string mediaShareUNC;
        private string delegateUser;
        private string delegatePassword;
        private string fileSystemName;
        private string hostname;

        /// <summary>
        /// Static, so every instance shares one Logger; each constructor calls CreateLog on it
        /// again.
        /// </summary>
        private static Logger log = new Logger();

        public ThirdPartyNASConfiguration(string hostname)
        {
            log.CreateLog("IxmeZo K2 Config");

            this.hostname = hostname;
        }

        /// <summary>
        /// string.Equals treats two nulls as equal, so on the first call, with all fields null, any
        /// non-null argument triggers a push. sanDesc is not compared and is stored only when a
        /// push happens. result stays false when nothing changed and otherwise takes Push's return
        /// value.
        /// </summary>
        public bool ApplySettings(string mediaShareUNC,
            string delegateUser,
            string delegatePassword,
            string fileSystemName,
            SANDescriptor sanDesc)
        {
            bool result = false;

            if (!string.Equals(this.mediaShareUNC, mediaShareUNC) ||
                !string.Equals(this.delegateUser, delegateUser) ||
                !string.Equals(this.delegatePassword, delegatePassword) ||
                !string.Equals(this.fileSystemName, fileSystemName))
            {
                // set new values
                this.mediaShareUNC = mediaShareUNC;
                this.delegateUser = delegateUser;
                this.delegatePassword = delegatePassword;
                this.fileSystemName = fileSystemName;
                this.sanDesc = sanDesc;

                // push settings out to remote devices
                result = Push();
            }

            return result;
        }

        /// <summary>
        /// Reads the fields stored by ApplySettings, so ApplySettings must have run first. Returns
        /// true when any device reported a mismatch: devices answering false, true, false give
        /// true, and no matching devices at all give false.
        /// </summary>
        public bool CheckSettings(string shareUNC,
            string user,
            string password,
            SANDescriptor sanDesc,
            ValidationReportFrm report)
        {
            bool fail = false;

            string domain;
            string username;

            // domain and username go to each device as separate arguments, in the order domain,
            // password, username, which the calls below must keep.
            Utils.ExtractDomain(delegateUser, out domain, out username);

            string expectedValue;

            // for each device of type primary MDC
            string xQuery = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.PriMDC.ToString());
            // The XPath matches Device elements directly under the root SAN element whose
            // DeviceType attribute equals the enum name, here PriMDC.
            XmlNodeList deviceList = sanDesc.SANConfigXmlDoc.SelectNodes(xQuery);

            foreach (XmlElement device in deviceList)
            {
                string deviceHostname = device.GetAttribute("Hostname");

                INASClient nasClient = GetNASClientIF(deviceHostname);

                bool rc = nasClient.CheckHighResShare(DeviceTypeEnum.PriMDC.ToString(), mediaShareUNC, domain, delegatePassword, username, fileSystemName, out expectedValue);

                // need to do the reverse for CheckSettings because false means its valid
                if (rc)
                    report.AddLine(false, string.Format("{0} was not set correctly: {1}", deviceHostname, expectedValue));
                else
                    report.AddLine(true, string.Format("{0} was set correctly.", deviceHostname));

                fail |= rc;
            }

            // for each device of type secondary MDC
            xQuery = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.SecMDC.ToString());
            deviceList = sanDesc.SANConfigXmlDoc.SelectNodes(xQuery);

            foreach (XmlElement device in deviceList)
            {
                string deviceHostname = device.GetAttribute("Hostname");

                INASClient nasClient = GetNASClientIF(deviceHostname);

                bool rc = nasClient.CheckHighResShare(DeviceTypeEnum.SecMDC.ToString(), mediaShareUNC, domain, delegatePassword, username, fileSystemName, out expectedValue);

                // need to do the reverse for CheckSettings because false means its valid
                if (rc)
                    report.AddLine(false, string.Format("{0} was not set correctly: {1}", deviceHostname, expectedValue));
                else
                    report.AddLine(true, string.Format("{0} was set correctly.", deviceHostname));

                fail |= rc;
            }

            return fail;
        }

        // Push settings out to remote devices
        private bool Push()
        {
            // Sends the settings to every primary MDC, then every secondary MDC, in document
            // order; the method returns false whatever the devices answer.
            string domain;
            string username;

            Utils.ExtractDomain(delegateUser, out domain, out username);

            string errorDetails;
            // for each device of type primary MDC
           
                string xQuery = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.PriMDC.ToString());
                XmlNodeList deviceList = sanDesc.SANConfigXmlDoc.SelectNodes(xQuery);

                foreach (XmlElement device in deviceList)
                {
                    string deviceHostname = device.GetAttribute("Hostname");

                    INASClient nasClient = GetNASClientIF(deviceHostname);

                    nasClient.SetHighResShare(DeviceTypeEnum.PriMDC.ToString(), mediaShareUNC, domain, delegatePassword, username, fileSystemName, out errorDetails);
                }

                // for each device of type secondary MDC
                xQuery = string.Format("/SAN/Device[@DeviceType='{0}']", DeviceTypeEnum.SecMDC.ToString());
                deviceList = sanDesc.SANConfigXmlDoc.SelectNodes(xQuery);

                foreach (XmlElement device in deviceList)
                {
                    string deviceHostname = device.GetAttribute("Hostname");

                    INASClient nasClient = GetNASClientIF(deviceHostname);

                    nasClient.SetHighResShare(DeviceTypeEnum.SecMDC.ToString(), mediaShareUNC, domain, delegatePassword, username, fileSystemName, out errorDetails);
                }
         
            return false;
        }

        public static INASClient GetNASClientIF(string hostname)
        {
            INASClient ifObj = null;
            try
            {
                Type type = typeof(IxmeZo.Utility.SANConfig.SANCfgCommonInterface.INASClient);
                string url = string.Format("http://{0}:{1}/NASClient",
                    hostname, MainForm.sanConfigPort);

                ifObj =
                    Activator.GetObject(type, url) as INASClient;

            }
            catch (System.Runtime.Remoting.RemotingException rex)
            {
                log.Write("ServerSwConfiguration " + rex.Message);
            }
            catch (System.MemberAccessException mex)
            {
                log.Write("ServerSwConfiguration " + mex.Message);
            }
            catch (Exception ex)
            {
                log.Write("ServerSwConfiguration " + ex.Message);
            }

            return ifObj;
        }
    }
}
