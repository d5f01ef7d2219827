/*
 * Keeps its own remoting proxy to the MxServer endpoint on one host, apart from the one held by
 * MX, and uses it only to read the software configuration string. SetUrl rebinds the proxy, and MX
 * calls it from its Hostname setter.
 */
using System;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	#region class comm{ 
	/// <summary>
	/// Remote access to the MX software configuration.
	/// </summary>
	public class MxSwConfiguration
	{
        MxClientInterface.IMxConfiguration svrIf;
        Logger log = new Logger();

        public MxSwConfiguration(string hostname)
        {
            log.CreateLog("IxmeZo K2 Config");
            SetUrl(hostname);
        }

        public void SetUrl(string hostname)
        {
            // Errors are logged and swallowed; svrIf then keeps its earlier proxy, or stays null
            // if this failed in the constructor.
            try
            {
                Type ObjectType = typeof(MxClientInterface.IMxConfiguration);
                string svrObjectUri = String.Format("http://{0}:{1}/MxServer", hostname, MainForm.sanConfigPort);
                svrIf = Activator.GetObject(ObjectType, svrObjectUri) as MxClientInterface.IMxConfiguration;
            }
            catch (System.Runtime.Remoting.RemotingException e)
            {
                log.Write("MxSwConfiguration " + e.Message);
            }
            catch (System.MemberAccessException e)
            {
                log.Write("MxSwConfiguration " + e.Message);
            }
            catch (Exception e)
            {
                log.Write("MxSwConfiguration " + e.Message);
            }

        }

        /// <summary>
        /// With no proxy this returns false and leaves swConfig as the caller passed it; otherwise
        /// the remote call sets both the result and swConfig.
        /// </summary>
        public bool GetSoftwareConfiguration(ref string swConfig)
        {
            if (svrIf == null)
                return false;
            return svrIf.GetSoftwareConfiguration(ref swConfig);
        }

	}
	#endregion class comm}
}    
