using System;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.CommonLib;
using System.Runtime.Remoting.Messaging;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    /// <summary>
    /// This class represents the Mac licensing client  configuration
    /// </summary>
    public class MacLicensingConfiguration
    {
        #region Fields

        /// <summary>
        /// Null until SetUrl succeeds; every public method checks it and returns false when it is
        /// null.
        /// </summary>
        private ILicensingClient licClient;
        /// <summary>
        /// The log is created when the field is initialized, so SetUrl can write to it during
        /// construction.
        /// </summary>
        private Logger log = new Logger();

        #endregion

        #region Methods

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="hostname">Hostname or ipaddress of the Mac</param>
        public MacLicensingConfiguration(string hostname)
        {
            log.CreateLog("IxmeZo K2 Config");
            SetUrl(hostname);
        }

        /// <summary>
        /// Sets the url to the mac licensing client interface
        /// </summary>
        /// <param name="hostname">Hostname or ipaddress of the Mac</param>
        public void SetUrl(string hostname)
        {
            try
            {
                // clear CallContext
                CallContext.SetData("UserCredentials", null);

                Type licClientType = typeof(ILicensingClient);
                String licClientUrl = String.Format("http://{0}:{1}/STClient", hostname, MainForm.sanConfigPort);
                // Building the proxy does not contact the host, so an unreachable Mac shows up
                // only when a later call is made.
                licClient = Activator.GetObject(licClientType, licClientUrl) as ILicensingClient;
            }
            catch (System.Runtime.Remoting.RemotingException ex)
            {
                log.Write("MacLicensingConfiguration " + ex.Message);
            }
            catch (System.MemberAccessException ex)
            {
                log.Write("MacLicensingConfiguration " + ex.Message);
            }
            catch (Exception ex)
            {
                log.Write("MacLicensingConfiguration " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the licensing servers file based on the strings passed in
        /// </summary>
        /// <param name="server1">hostname or ip address</param>
        /// <param name="server2">hostname or ip address</param>
        /// <returns>true on success false on failure</returns>
        public bool WriteLicensingServersFile(string server1, string server2)
        {
            if (licClient != null)
                return licClient.WriteLicensingServersFile(server1, server2);
            else
                return false;
        }

        /// <summary>
        /// Gets the licensing servers
        /// </summary>
        /// <param name="server1">hostname or ip address</param>
        /// <param name="server2">hostname or ip address</param>
        /// <returns>true on success false on failure</returns>
        public bool GetLicensingServers(out string server1, out string server2)
        {
            server1 = String.Empty;
            server2 = String.Empty;
            if (licClient != null)
                return licClient.GetLicensingServers(out server1, out server2);
            else
                return false;
        }

        /// <summary>
        /// Determines if the CEA Sabretooth library is licensed
        /// </summary>
        /// <returns>true or false</returns>
        public bool IsLicensed()
        {
            if (licClient != null)
                return licClient.IsLicensed();
            else
                return false;
        }

        /// <summary>
        /// Checks out the sabretooth license
        /// </summary>
        /// <returns>true or false</returns>
        public bool CheckoutLicense()
        {
            if (licClient != null)
                return licClient.CheckoutLicense();
            else
                return false;
        }

        /// <summary>
        /// Checks in the Sabretooth license
        /// </summary>
        /// <returns>true or false</returns>
        public bool CheckinLicense()
        {
            if (licClient != null)
                return licClient.CheckinLicense();
            else
                return false;
        }

        #endregion
    }
}
