/*
 * Connects to a remote failover monitor service through a .NET Remoting proxy reached over HTTP,
 * and forwards the startup mode and the switch address to ping to it. Each setter returns false
 * while no proxy is held.
 */
using System;

using IxmeZo.Utility.SANConfig.SANServerInterface;
using IxmeZo.Utility.SANConfig.CommonLib;
using System.Runtime.Remoting;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    public class FailoverMonitorConfiguration
    {
	    private IFailoverMonitor svrIf;
	    private Logger log = new Logger();

        public FailoverMonitorConfiguration(string hostname)
        {
            // The log is opened before SetUrl runs because SetUrl writes its failures to it.
            log.CreateLog("IxmeZo K2 Config");

            SetUrl(hostname);
        }

        public void SetUrl(string hostname)
        {
            try
            {
                Type t = typeof(IFailoverMonitor);
                string url = "http://" + hostname + ":" + MainForm.sanConfigPort + "/FailoverMonitor";
                // GetObject builds the proxy without contacting the server, so an unreachable host
                // shows up only when a setter is called.
                svrIf = Activator.GetObject(t, url) as IFailoverMonitor;
            }
		    catch (RemotingException e)
		    {
			    log.Write("FailoverMonitorConfiguration " + e.Message);
		    }
		    catch (System.MemberAccessException e)
		    {
			    log.Write("FailoverMonitorConfiguration " + e.Message);
		    }
		    catch (Exception ex)
		    {
			    log.Write("FailoverMonitorConfiguration " + ex.Message);
		    }
        }

        public bool SetStartupMode(string startupMode)
        {
            if(svrIf == null)
                return false;

            return svrIf.SetStartupMode(startupMode);
        }

        public bool SetEthernetSwitchToPing(string ipAddress)
        {
            if(svrIf == null)
                return false;

            return svrIf.SetSwitchAddress(ipAddress);
        }
    }
}
