/*
 * Keeps a remoting proxy to the MacClient endpoint of one host and uses it to register Xsan
 * licence details and read them back. The constructor opens the log and calls SetUrl, which clears
 * the "UserCredentials" call-context slot before building the proxy. Each method returns false
 * without a remote call while the proxy is null.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;   // for SetData and GetData
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
   public class XsanLicenseConfiguration
   {
      private IMacClient macClient;
      private Logger log = new Logger();
            
      public XsanLicenseConfiguration(string hostname)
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

            // `as` gives null rather than throwing if the object is not an IMacClient, and a null
            // proxy makes the methods below return false.
            macClient = Activator.GetObject(objType, url) as IMacClient;
         }
         catch (RemotingException e) { log.Write("XsanLicenseConfiguration " + e.Message); }
         catch (MemberAccessException e) { log.Write("XsanLicenseConfiguration " + e.Message); }
         catch (Exception e) { log.Write("XsanLicenseConfiguration " + e.Message); }
      }
    
      public bool RegisterXsan(string serial, string registeredTo, string organization)
      {
         return macClient != null && macClient.RegisterXsan(serial, registeredTo, organization);   
      }

      public bool RegisterXsanEX(string serial, string registeredTo, string organization, string fileSystemName)
      {
         return macClient != null && macClient.RegisterXsanEX(serial, registeredTo, organization, fileSystemName);
      }

      /// <summary>
      /// The wrapper takes ref parameters but passes them to the interface as out, so a remote call
      /// must assign all three. With no proxy the caller's values stay unchanged.
      /// </summary>
      public bool GetXsanRegistration(ref string serial, ref string registeredTo, ref string organization)
      {
         return macClient != null && macClient.GetXsanRegistration(out serial, out registeredTo, out organization);
      }
   }
}
