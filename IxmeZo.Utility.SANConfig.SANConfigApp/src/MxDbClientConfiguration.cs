/*
 * Keeps a remoting proxy to the MxDbConfiguration endpoint on one host and forwards the add,
 * delete and query calls for database server names to it. SetUrl rebinds the proxy, and MX calls
 * it from its Hostname setter. When there is no proxy, each forwarding method makes no remote call
 * and either returns false or leaves its ref arguments unchanged.
 */
using System;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    #region class comm{ 
    /// <summary>
    /// Remote access to the MX database client configuration.
    /// </summary>
    public class MxDbClientConfiguration
    {
        MxClientInterface.IMxDbConfiguration svrIf;
        Logger log = new Logger();

        public MxDbClientConfiguration(string hostname)
        {
            log.CreateLog("IxmeZo K2 Config");
            SetUrl(hostname);
        }

        public void SetUrl(string hostname)
        {
            // Any exception is logged and swallowed; svrIf then keeps its earlier proxy, so calls
            // still go to the old host, or find null if this failed in the constructor.
            try
            {
                Type ObjectType = typeof(MxClientInterface.IMxDbConfiguration);
                string svrObjectUri = String.Format("http://{0}:{1}/MxDbConfiguration", hostname, MainForm.sanConfigPort);
                svrIf = Activator.GetObject(ObjectType, svrObjectUri) as MxClientInterface.IMxDbConfiguration;
            }
            catch (System.Runtime.Remoting.RemotingException e)
            {
                log.Write("MxDbClientConfiguration " + e.Message);
            }
            catch (System.MemberAccessException e)
            {
                log.Write("MxDbClientConfiguration " + e.Message);
            }
            catch (Exception e)
            {
                log.Write("MxDbClientConfiguration " + e.Message);
            }

        }
        public bool DeleteDatabaseServer(string serverName)
        {
            if (svrIf == null)
                return false;
            return svrIf.DeleteDatabaseServer(serverName);
        }

        public bool AddDatabaseServer(string serverName)
        {
            if (svrIf == null)
                return false;

            return svrIf.AddDatabaseServer(serverName);
        }

        /// <summary>
        /// With no proxy, server1 and server2 keep the caller's values and nothing reports the
        /// failure.
        /// </summary>
        public void GetDatabaseServers(ref string server1, ref string server2)
        {
            if (svrIf != null)
            {
                svrIf.GetDatabaseServers(ref server1, ref server2);
            }
        }

        /// <summary>
        /// Both names are set in one remote call, unlike AddDatabaseServer, which adds one at a
        /// time.
        /// </summary>
        public bool AddDatabaseServers(string server1, string server2)
        {
            if (svrIf == null)
                return false;

            return svrIf.AddDatabaseServers(server1, server2);
        }
    }
    #endregion class comm}
}    
