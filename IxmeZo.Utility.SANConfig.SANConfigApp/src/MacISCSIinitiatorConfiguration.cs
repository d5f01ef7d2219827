/*
 * Keeps a remoting proxy to the iScsiInitiator endpoint of one host and forwards to it the adding
 * and deleting of iSCSI target portals and the purging of the initiator configuration. SetUrl, run
 * by the constructor, clears the "UserCredentials" call-context slot, builds the proxy and logs
 * any error. Each method returns false without a remote call while the proxy is null.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;   // for SetData and GetData
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

//
// Master Interface to the *NIX iScsi drives 
// 
namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
   public class MacISCSIinitiatorConfiguration
   {
      private IiScsiInitiatorConfiguration svrIf;
      private Logger log = new Logger();
            
      public MacISCSIinitiatorConfiguration(string hostname)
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

            Type objType = typeof(IiScsiInitiatorConfiguration);
            String url = System.String.Format("http://{0}:{1}/iScsiInitiator", hostname, MainForm.sanConfigPort);

            // The explicit cast throws on an object of another type; the catch logs it, and svrIf
            // keeps its earlier value, which is null when reached from the constructor.
            svrIf = (IiScsiInitiatorConfiguration)Activator.GetObject(objType, url);
         }
         catch (RemotingException e) { log.Write("MacISCSIinitiatorConfiguration " + e.Message); }
         catch (MemberAccessException e) { log.Write("MacISCSIinitiatorConfiguration " + e.Message); }
         catch (Exception e) { log.Write("MacISCSIinitiatorConfiguration " + e.Message); }
      }


      public bool AddIScsiTargetPortal(string ipAddress, int portNum, bool isPrimary)
      {
         return svrIf != null && svrIf.AddIScsiTargetPortal(ipAddress, portNum, isPrimary);
      }

      /// <summary>
      /// Deletion takes only address and port; isPrimary is passed only when adding.
      /// </summary>
      public bool DeleteIScsiTargetPortal(string ipAddress, int portNum)
      {
         return svrIf != null && svrIf.DeleteIScsiTargetPortal(ipAddress, portNum);
      }

      public bool PurgeInitiatorConfiguration()
      {
         return svrIf != null && svrIf.PurgeInitiatorConfiguration();
      }
	}
}
