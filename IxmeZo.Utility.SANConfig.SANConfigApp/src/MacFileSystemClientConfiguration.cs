/*
 * Holds two remoting proxies to one host, FSClient and MacClient, and forwards requests to them:
 * file-system server, client-parameter, share, nameserver, mount and Xsan-conversion requests.
 * SetUrl replaces both proxies. File-system calls go through the first proxy, and mount and
 * conversion calls through the second. Each forwarding method returns false without a remote call
 * while its proxy is null, and exceptions from the remote call itself reach the caller.
 * AddFSServernameAtServer alone talks to a different host, through a proxy it builds for that
 * single call.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;   // for SetData and GetData

using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

//
// Master Interface to the *NIX K2 Client filesystem
// 
namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
   public class MacFileSystemClientConfiguration
   {
      /// <summary>
      /// Returned by VolumeName and not sent to or read from the remote host by any method here.
      /// </summary>
      private const string m_volumeName = "default";

      private IFileSystemClient svrFSClientIf;
      private IMacClient svrMacClientIf;
      private Logger log = new Logger();


      public MacFileSystemClientConfiguration(string hostname)
      {
         log.CreateLog("IxmeZo K2 Config");

         SetUrl(hostname);
      }

      public void SetUrl(string hostname)
      {
         try
         {
            Type objType = typeof(IFileSystemClient);
            String url = System.String.Format("http://{0}:{1}/FSClient", hostname, MainForm.sanConfigPort);

            // If GetObject or a cast throws, the catch below logs it and any field not yet
            // assigned keeps its earlier value, which is null when reached from the constructor. A
            // failure on the MacClient proxy therefore leaves the FSClient proxy already replaced.
            svrFSClientIf = (IFileSystemClient)Activator.GetObject(objType, url);

            url = System.String.Format("http://{0}:{1}/MacClient", hostname, MainForm.sanConfigPort);

            svrMacClientIf = (IMacClient)Activator.GetObject(typeof(IMacClient), url);
         }
         catch (RemotingException e) { log.Write("MacFileSystemClientConfiguration " + e.Message); }
         catch (MemberAccessException e) { log.Write("MacFileSystemClientConfiguration " + e.Message); }
         catch (Exception e) { log.Write("MacFileSystemClientConfiguration " + e.Message); }
      }


      /// <summary>
      /// ref lets the remote side replace the caller's list; when svrFSClientIf is null the list
      /// stays as passed and false is returned.
      /// </summary>
      public bool GetFSServers(ref ArrayList fsServers)
      {
         return svrFSClientIf != null && svrFSClientIf.GetFSServers(ref fsServers);
      }

      public bool ValidateConfiguration(DeviceTypeEnum devType)
      {
         return svrFSClientIf != null && svrFSClientIf.ValidateFileSystemClientConfiguration(devType);
      }

      public bool IsFileSystemVolumeAccessible()
      {
         return svrFSClientIf != null && svrFSClientIf.IsFSDriveAccessible();
      }

      public bool ModifyFSServerName(string oldName, string newName)
      {
         return svrFSClientIf != null && svrFSClientIf.ModifyFSServer(oldName, newName);
      }

      public bool AddFSServerName(string serverName)
      {
         return svrFSClientIf != null && svrFSClientIf.AddFSServer(serverName);
      }

      public bool CreateFSClientParameters(DeviceTypeEnum devType, string param1)
      {
         return svrFSClientIf != null && svrFSClientIf.CreateFileSystemClientParameters(devType, param1);
      }

      public bool CreateFSClientParametersEx(DeviceTypeEnum devType, string param1, string fileSystemName)
      {
         return svrFSClientIf != null && svrFSClientIf.CreateFileSystemClientParametersEx(devType, param1, fileSystemName);
      }

      public bool ShareFileSystemDrive()
      {
         return svrFSClientIf != null && svrFSClientIf.ShareFSDrive();
      }

      public bool WriteFSNameserversFile(string server1, string server2)
      {
         return svrFSClientIf != null && svrFSClientIf.WriteFSNameserversFile(server1, server2);
      }
            
      /// <summary>
      /// Builds a one-off proxy to serverToCommunicateWith instead of using the stored ones, so the
      /// fields stay pointed at the host given to SetUrl. Errors here are not caught or logged.
      /// </summary>
      public bool AddFSServernameAtServer(string serverToCommunicateWith, string serverNameToAdd)
      {
         // Clear the call context for the new remote call
         CallContext.SetData("UserCredentials", null);

         Type objType = typeof(IFileSystemClient);
         String url = System.String.Format("http://{0}:{1}/FSClient", serverToCommunicateWith, MainForm.sanConfigPort);

         IFileSystemClient fsClient = (IFileSystemClient)Activator.GetObject(objType, url);

         return fsClient != null && fsClient.AddFSServer(serverNameToAdd);
      }

      public bool MountDefault()
      {
         return svrMacClientIf != null && svrMacClientIf.MountDefault();   
      }

      public bool UnMountDefault()
      {
         return svrMacClientIf != null && svrMacClientIf.UnMountDefault();   
      }

      public bool MountXsanVolume(string fileSystemName)
      {
         return svrMacClientIf != null && svrMacClientIf.MountXsanVolume(fileSystemName);
      }

      public bool UnMountXsanVolume()
      {
         return svrMacClientIf != null && svrMacClientIf.UnMountXsanVolume();
      }

      public bool ConvertXSan()
      {
         return svrMacClientIf != null && svrMacClientIf.ConvertXSan();
      }

      public bool ConvertXSan(string fileSystemName)
      {
         return svrMacClientIf != null && svrMacClientIf.ConvertXSanEX(fileSystemName);
      }

      /// <summary>
      /// Always "default", the constant above, whatever host the proxies point at.
      /// </summary>
      public string VolumeName
      {
         get { return m_volumeName; }
      }
   }
}
