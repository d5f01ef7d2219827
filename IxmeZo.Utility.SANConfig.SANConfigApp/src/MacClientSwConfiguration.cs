/*
 * Wraps a .NET Remoting proxy to the MacClient endpoint on one host and forwards
 * software-configuration and operating-system queries to it. The constructor opens the log and
 * then calls SetUrl, which builds the proxy and logs any error instead of throwing. Each query
 * returns false without a remote call while no proxy exists.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;   // for SetData and GetData
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
   public class MacClientSwConfiguration
   {
      private IMacClient svrIf;
      private Logger log = new Logger();

      public MacClientSwConfiguration(string hostname)
      {
         log.CreateLog("IxmeZo K2 Config");

         SetUrl(hostname);
      }

      public void SetUrl(string hostname)
      {
         try
         {
            // Clear the call context for the new remote call
            CallContext.SetData("UserCredentials", null);

            Type objType = typeof(IMacClient);
            String url = System.String.Format("http://{0}:{1}/MacClient", hostname, MainForm.sanConfigPort);

            // Activator.GetObject only builds a proxy and does not contact the host here; with
            // `as`, an object of another type leaves svrIf null.
            svrIf = Activator.GetObject(objType, url) as IMacClient;
         }
         catch (RemotingException e) { log.Write("MacClientSwConfiguration " + e.Message); }
         catch (MemberAccessException e) { log.Write("MacClientSwConfiguration " + e.Message); }
         catch (Exception e) { log.Write("MacClientSwConfiguration " + e.Message); }
      }


      public bool GetSoftwareConfiguration(ref String swConfig, bool isIScsiClient)
      {
         return svrIf != null && svrIf.GetSoftwareConfiguration(ref swConfig, isIScsiClient);
      }

      public bool GetOperatingSystemInformation(ref String label, ref String version)
      {
         return svrIf != null && svrIf.GetOperatingSystemInformation(ref label, ref version);
      }

   }
}
