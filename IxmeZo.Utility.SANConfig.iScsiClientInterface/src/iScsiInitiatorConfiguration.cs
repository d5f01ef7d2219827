/*
 * Configures the Windows iSCSI initiator by running the iSCSICLI and initiatorcfg command-line
 * tools through Utils.Execute and matching text in their standard output. It also drives the
 * initiator and port-mapper Windows services through ServiceController. Adding a portal runs a
 * fixed chain: add portal, add target, persistent login, login, a three-second pause and device
 * binding; only then is the portal IP recorded in the registry as primary or backup. A step
 * returns false when the tool cannot be launched and throws SanConfigException when its output
 * reports a failed connection. Purging clears the initiator configuration, cycles both services
 * and deletes the registry key.
 */
using System;
using System.ServiceProcess;
using System.IO;
using Microsoft.Win32;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace IxmeZo.Utility.SANConfig.iScsiClientInterface
{
	/// <summary>
	/// Implements both the device-state interface, mapped onto the initiator service, and the
	/// configuration interface. MarshalByRefObject lets callers use instances by reference across
	/// application domains.
	/// </summary>
	public class iScsiInitiatorConfiguration : MarshalByRefObject, IiScsiInitiatorConfiguration, IDeviceState 
	{
		//MicroSoft service name
		private static string ISCSI_SERVICE_NAME = "MSiSCSI";
		/// <summary>
		/// Port-mapper service that purge stops before restarting the initiator and starts again
		/// afterwards.
		/// </summary>
		private static string FssPortmapperServiceName = "CvfsPM";

		private static string iScsiRegKeyName = "iSCSIInitiatorConfiguration";
		/// <summary>
		/// Points to the HKLM key that holds only the primary and backup portal IPs; purge deletes
		/// it whole.
		/// </summary>
		private static string iScsiRegKey = "Software\\IxmeZo\\" + iScsiRegKeyName;
		private static string iScsiPrimaryLabel = "PrimaryDesignatedPortal";
		private static string iScsiBackupLabel = "BackupDesignatedPortal";

		private const string ISCSI_CONFIG_COMMAND = "iSCSICLI";
		private const string INITIATOR_CONFIG_COMMAND = "initiatorcfg";
		/// <summary>
		/// Tool output is searched with IndexOf for these texts, so each must appear exactly as
		/// written, including the trailing space in the success and connection-failed texts.
		/// </summary>
		private const string ISCSI_RESPONSE_SUCCESS = "The operation completed successfully. ";
		private const string ISCSI_RESPONSE_ALREADY_DELETED = "The specified portal does not exist";
		private const string ISCSI_RESPONSE_UNREACHABLE = "Connection Failed. ";
		private const string ISCSI_RESPONSE_ALREADY_LOGGED_IN = "The target has already been logged in";
		private const string INITIATOR_CONFIG_PURGE_ERROR = "ERROR:";
		/// <summary>
		/// The primary portal always uses the first target name and the backup portal the second,
		/// in AddTarget, AddPersistentLogin and LoginTarget.
		/// </summary>
		private const string AGV_TARGET_NAME = "iqn.2004-11.com.ixmezogroup:agvtarget";
		private const string BGV_TARGET_NAME = "iqn.2004-11.com.ixmezogroup:bgvtarget";

		private Logger m_log;

		public iScsiInitiatorConfiguration()
		{
			m_log = new Logger();
			m_log.CreateLog("IxmeZo K2 Config");
		}

		//Returns iScsiController referenced to the ISCSIServiceName
		private ServiceController getController()
		{
			// added the local variable so we don't try to assign 
			//the RHS of the statement to the return value
			ServiceController iSCSIController = null; 
			try 
			{
				// An InvalidOperationException becomes a SanConfigException and is thrown on to
				// the caller. Any other exception is logged and null is returned, which every
				// public caller turns into false.
				iSCSIController = new ServiceController(
					ISCSI_SERVICE_NAME);
			}
			catch 
				(System.InvalidOperationException)
			{
				//If here, the iSCSI service cannot be found on the machine
				SanConfigException ce = new 
					SanConfigException(SanConfigException.ERR_SC_ISCSISERVICENOTFOUND, ISCSI_SERVICE_NAME);
				m_log.Write("IScsiConfiguration.getController: " + ce.ToString());
				throw ce;
			}
			catch (System.Exception e)
			{
				m_log.Write("IScsiConfiguration.getController: " + e.ToString());
				return null;
			}
			return iSCSIController;
		}
	
		#region IDeviceState Members
	
		public bool IsOnline()
		{
			ServiceController iScsiController = getController();
	
			if (iScsiController == null)
			{
				return false;
			}
			// StartPending counts as online, so a service that is still starting reports true.
			return (iScsiController.Status.Equals(ServiceControllerStatus.Running)
				|| (iScsiController.Status.Equals(ServiceControllerStatus.StartPending)));
		}
		
		public bool TakeOffline()
		{
			ServiceController iScsiController = getController();
	
			if (iScsiController == null)
			{
				return false;
			}
			// A stop is attempted only from Running; pending or paused states are logged and
			// refused. Stop only issues the request and returns without waiting for Stopped.
			if (!(iScsiController.Status.Equals(ServiceControllerStatus.Running)))
			{
				m_log.Write("Cannot stop '" + iScsiController.ServiceName 
							+ "' due to status of "
							+ iScsiController.Status.ToString());
				return false;
			}
			try
			{
				iScsiController.Stop();
			}
			catch (Exception e)
			{
				m_log.Write("Unable to take offline due to error: " + e.ToString());
				return false;
			}
				
			return true;
		}
		
		public bool BringOnline()
		{
			ServiceController iScsiController = getController();
		
			if (iScsiController == null)
			{
				return false;
			}
			// A start is allowed only from Stopped, and Start returns without waiting for Running.
			if (!(iScsiController.Status.Equals(ServiceControllerStatus.Stopped)))
			{
				m_log.Write("Cannot start '" + iScsiController.ServiceName 
							+ "' due to status of "
							+ iScsiController.Status.ToString());
				return false;
			}
			try
			{
				iScsiController.Start();
			}
			catch (Exception e)
			{
				m_log.Write("Unable to bring online due to error: " + e.ToString());
				return false;
			}
	
			return true;
		}
	
		#endregion
	
		#region IiScsiInitiatorConfiguration Members
	
		//Adds portal(IP & Port)/ adds targets and persistent login of target portals
		public bool AddIScsiTargetPortal(string targetIp, int targetSocket, 
			bool isPrimary)

		{
			// The steps run in this order and stop at the first false. A SanConfigException from
			// an unreachable target propagates to the caller. The registry records the IP only
			// after every step has succeeded.
			if(!AddPortal(targetIp, targetSocket))
				return false;
			if(!AddTarget(targetIp, targetSocket,isPrimary))
				return false;
			if(!AddPersistentLogin(isPrimary))
				return false;
			if(!LoginTarget(isPrimary))
				return false;
			// its important to wait for things to settle down before
			// trying to bind them to windows devices
			System.Threading.Thread.Sleep(3000);
			if(!BindPersistentDevices())
				return false;

			SaveIscsiRegKey(targetIp, isPrimary);
			
			return true;
		}

		
		private void SaveIscsiRegKey(string targetIp, bool isPrimary)
		{
			// CreateSubKey opens or creates the key. A later save for the same role overwrites
			// that role's IP, so at most one primary and one backup IP are kept.
			RegistryKey regKey =
				Registry.LocalMachine.CreateSubKey(
				iScsiRegKey);
			if (regKey != null)
			{
				if (isPrimary)
					regKey.SetValue(iScsiPrimaryLabel, targetIp);
				else
					regKey.SetValue(iScsiBackupLabel, targetIp);
			}
		}
		
		//Deletes iScsi Target Portal
		public bool DeleteIScsiTargetPortal(string targetIp, 
			int targetSocket)
		{
			StreamReader streamStdOut = null;
			string arguments = string.Format("RemoveTargetPortal {0} {1} * *",
				targetIp, targetSocket);
			try 
			{
				streamStdOut = Utils.Execute(ISCSI_CONFIG_COMMAND, arguments);
			}
			catch (Exception e)
			{
				m_log.Write("IScsiConfiguration.DeleteIScsiTargetPortal: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + e.ToString());
				return false;
			}

			string output = System.Convert.ToString(streamStdOut.ReadToEnd());
			// Drops the last two characters of the output, such as a closing line break. For
			// "abc\r\n" (five characters) this leaves "abc"; output of one character or none is
			// searched as is.
			if (1 < output.Length)
				output = output.Remove(output.Length-2, 2);
			// Only a success removes the matching registry values. An already-deleted portal
			// returns true and leaves the registry as it was. Any other output is logged and
			// yields false.
			if (output.IndexOf(ISCSI_RESPONSE_SUCCESS) != -1)
			{
				RemoveIscsiRegKey(targetIp);
				return true;
			}
			if (output.IndexOf(ISCSI_RESPONSE_ALREADY_DELETED) != -1)
				return true;
			if (output.IndexOf(ISCSI_RESPONSE_UNREACHABLE) != -1)
			{
				m_log.Write("IScsiConfiguration.DeleteIScsiTargetPortal: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + output);
				return false;
			}
			m_log.Write("IScsiConfiguration.DeleteIScsiTargetPortal: Call to '"
				+ ISCSI_CONFIG_COMMAND + " " + arguments
				+ "' failed with " + output);
			return false;
		}

		private void RemoveIscsiRegKey(string targetIp)
		{
			RegistryKey rk =
				Registry.LocalMachine.OpenSubKey(
				iScsiRegKey, true);
			if (rk != null)
			{
				// Both labels are examined, and each value is removed only when it holds
				// this IP.
				if(rk.GetValue(iScsiPrimaryLabel) != null)
				{
					string targetIpRegValue = rk.GetValue(iScsiPrimaryLabel).ToString();
					if (targetIpRegValue != null)
					{
						if (targetIpRegValue == targetIp)
						{
							rk.DeleteValue(iScsiPrimaryLabel, false);
						}
					}
				}
				if (rk.GetValue(iScsiBackupLabel) != null)
				{
					string targetIpRegValue = rk.GetValue(iScsiBackupLabel).ToString();
					if (targetIpRegValue != null)
					{
						if (targetIpRegValue == targetIp)
						{
							rk.DeleteValue(iScsiBackupLabel, false);
						}
					}					
				}
			}
		}

		//Adds iScsitargetportal by Ip address and Port number
		private bool AddPortal(string targetIp, int targetSocket)
		{
			StreamReader streamStdOut = null;
			string arguments = string.Format("addtargetportal {0} {1} * * * * * * * * * * * *",
				targetIp, targetSocket);
			try 
			{
				streamStdOut = Utils.Execute(ISCSI_CONFIG_COMMAND, arguments);
			}
			catch (Exception e)
			{
				m_log.Write("IScsiConfiguration.AddPortal: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + e.ToString());
				return false;
			}

			string output = System.Convert.ToString(streamStdOut.ReadToEnd());
			if (1 < output.Length)
				output = output.Remove(output.Length-2, 2);
			// Output that shows neither success nor a failed connection is also taken as success.
			if (output.IndexOf(ISCSI_RESPONSE_SUCCESS) != -1)
			{
				return true;
			}
			if (output.IndexOf(ISCSI_RESPONSE_UNREACHABLE) != -1)
			{
				m_log.Write("IScsiConfiguration.AddPortal: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + output);

				// have to delete the entry if the target is unreachable because windows doesn't
				// currently notice whether the target is there or not
				DeleteIScsiTargetPortal(targetIp, targetSocket);

				// The result of the cleanup delete is ignored; the exception is thrown whether or
				// not the portal was removed.
				throw new SanConfigException(SanConfigException.ERR_SC_ISCSITARGETUNREACHABLE);
			}
			return true;
		}
		
		//Adds target
		private bool AddTarget(string targetIp, int targetSocket, bool isPrimary)
		{
			StreamReader streamStdOut = null;
			string targetName = "";

			if (isPrimary)
				targetName = AGV_TARGET_NAME;
			else
				targetName = BGV_TARGET_NAME;

			// The target name, IP and port fill the first, third and fourth positions of a fixed
			// positional argument list; every other position is a literal.
			string arguments = string.Format("AddTarget {0} * {1} {2} * t * * * * * * * * * 0",
				targetName, targetIp, targetSocket);
			try 
			{
				streamStdOut = Utils.Execute(ISCSI_CONFIG_COMMAND, arguments);
			}
			catch (Exception e)
			{
				m_log.Write("IScsiConfiguration.AddTarget: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + e.ToString());
				return false;
			}

			string output = System.Convert.ToString(streamStdOut.ReadToEnd());
			if (1 < output.Length)
				output = output.Remove(output.Length-2, 2);
			if (output.IndexOf(ISCSI_RESPONSE_SUCCESS) != -1)
			{
				return true;
			}
			if (output.IndexOf(ISCSI_RESPONSE_UNREACHABLE) != -1)
			{
				m_log.Write("IScsiConfiguration.AddTarget: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + output);

				throw new SanConfigException(SanConfigException.ERR_SC_ISCSITARGETUNREACHABLE);
			}
			return true;
		}

        // Adds a persistent login to the target
		private bool AddPersistentLogin(bool isPrimary)
		{
			StreamReader streamStdOut = null;
            string targetName = "";

            if (isPrimary)
                targetName = AGV_TARGET_NAME;
            else
                targetName = BGV_TARGET_NAME;
			string arguments = string.Format("persistentlogintarget {0} T * * * * * * * * * * * * * * * 0",
				targetName);

			try 
			{
				streamStdOut = Utils.Execute(ISCSI_CONFIG_COMMAND, arguments);
			}
			catch (Exception e)
			{
				m_log.Write("IScsiConfiguration.AddPersistentLogin: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + e.ToString());
				return false;
			}

			string output = System.Convert.ToString(streamStdOut.ReadToEnd());
			if (1 < output.Length)
				output = output.Remove(output.Length-2, 2);
			if (output.IndexOf(ISCSI_RESPONSE_SUCCESS) != -1)
			{
				return true;
			}
			if (output.IndexOf(ISCSI_RESPONSE_UNREACHABLE) != -1)
			{
				m_log.Write("IScsiConfiguration.AddPersistentLogin: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + output);

				throw new SanConfigException(SanConfigException.ERR_SC_ISCSITARGETUNREACHABLE);
			}
			// This branch is reached only when the success text is missing. It just adds an
			// information entry, because the fall-through below returns true as well.
			if (output.IndexOf(ISCSI_RESPONSE_ALREADY_LOGGED_IN) != -1)
			{
				m_log.Write("AddPersistentLogin - already logged in to target", Logger.EventSeverity.Information);
				return true;
			}
			return true;
		}

		//Login targetportal
		private bool LoginTarget(bool isPrimary)
		{
			StreamReader streamStdOut = null;
            string targetName = "";

            if (isPrimary)
                targetName = AGV_TARGET_NAME;
            else
                targetName = BGV_TARGET_NAME;

			string arguments = string.Format("logintarget {0} T * * * * * * * * * * * * * * * 0",
				targetName);

			try 
			{
				streamStdOut = Utils.Execute(ISCSI_CONFIG_COMMAND, arguments);
			}
			catch (Exception e)
			{
				m_log.Write("IScsiConfiguration.LoginTarget: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + e.ToString());
				return false;
			}

			string output = System.Convert.ToString(streamStdOut.ReadToEnd());
			if (1 < output.Length)
				output = output.Remove(output.Length-2, 2);
			if (output.IndexOf(ISCSI_RESPONSE_SUCCESS) != -1)
			{
				return true;
			}
			if (output.IndexOf(ISCSI_RESPONSE_UNREACHABLE) != -1)
			{
				m_log.Write("IScsiConfiguration.LoginTarget: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + output);

				throw new SanConfigException(SanConfigException.ERR_SC_ISCSITARGETUNREACHABLE);
			}
			if (output.IndexOf(ISCSI_RESPONSE_ALREADY_LOGGED_IN) != -1)
			{
				m_log.Write("LoginTarget - already logged in to target", Logger.EventSeverity.Information);
				return true;
			}
			return true;
		}

		//Binds targets and persistent (autologin) devices
		private bool BindPersistentDevices()
		{
			StreamReader streamStdOut = null;
			string arguments = string.Format("BindPersistentDevices");

			try 
			{
				streamStdOut = Utils.Execute(ISCSI_CONFIG_COMMAND, arguments);
			}
			catch (Exception e)
			{
				m_log.Write("IScsiConfiguration.BindPersistentDevices: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + e.ToString());
				return false;
			}

			string output = System.Convert.ToString(streamStdOut.ReadToEnd());
			if (1 < output.Length)
				output = output.Remove(output.Length-2, 2);
			if (output.IndexOf(ISCSI_RESPONSE_SUCCESS) != -1)
			{
				return true;
			}
			if (output.IndexOf(ISCSI_RESPONSE_UNREACHABLE) != -1)
			{
				m_log.Write("IScsiConfiguration.BindPersistentDevices: Call to '"
					+ ISCSI_CONFIG_COMMAND + " " + arguments
					+ "' failed with " + output);

				throw new SanConfigException(SanConfigException.ERR_SC_ISCSITARGETUNREACHABLE);
			}
			return true;
		}
	
		//method calls the CLI 'initiatorcfg' to Deletes the current iscsi configuration 
		public bool PurgeInitiatorConfiguration()
		{
			// The iscsi service must be restarted so do those things 
			// that don't depend on that first and then do the rest

			// have to kick all the file systems off since we are going to restart the initiator
			if (!InvokePurge())
				return false;

			// The port mapper is stopped after the purge and before the initiator restart. It is
			// started again only once the initiator reports Running.
			if (!StopSNFSPM())
				return false;

			// This controller is kept only for polling; TakeOffline and BringOnline each obtain
			// their own.
			ServiceController iscsi = this.getController();

			if (!TakeOffline())
				return false;
			
			// wait for it to stop
			do
			{
				// Polls once a second with no limit, refreshing the cached status, so the method
				// blocks until the service reports Stopped.
				System.Threading.Thread.Sleep(1000);  // guess its a second to stop
				iscsi.Refresh();
			} while (ServiceControllerStatus.Stopped != iscsi.Status);

			// BringOnline requires Stopped, which the loop above guarantees before it is called.
			if (!BringOnline())
				return false;
						
			// wait for it to restart
			do
			{
				System.Threading.Thread.Sleep(1000);  // guess its a second to start
				iscsi.Refresh();
			} while (ServiceControllerStatus.Running != iscsi.Status);



			// A false return at any earlier stage leaves the steps already taken in place; the
			// registry key is removed only after every service step has succeeded.
			if (!StartSNFSPM())
                return false;


            // finally delete the iscsi registry entries so we know we started over

			try 
			{
				Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(iScsiRegKey);
			}
			catch (ArgumentException)
			{
				// this is expected if the subkey did not exist in the first place
				// so lets not break anything
			}
			catch (Exception)
			{
				// Exceptions other than ArgumentException return false without a log entry.
				return false;
			}
			
			return true;
		}

		private bool InvokePurge()
		{
			StreamReader streamStdOut = null;
			string arguments = string.Format("PurgeConfiguration");

			try 
			{
				streamStdOut = 
					Utils.Execute(INITIATOR_CONFIG_COMMAND, arguments);
			}
			catch (Exception e)
			{
				m_log.Write(
					"IScsiConfiguration.PurgeInitiatorConfiguration: "
					+ "Call to '"
					+ INITIATOR_CONFIG_COMMAND
					+ " " + arguments
					+ "' failed with '"
					+ e.ToString() + "'");
				return false;
			}

			string output = System.Convert.ToString(
				streamStdOut.ReadToEnd());
			if (1 < output.Length)
				output = output.Remove(output.Length-2, 2);
			// Only output containing "ERROR:" counts as a failure; any other text, empty output
			// included, is treated as success.
			if (output.IndexOf(INITIATOR_CONFIG_PURGE_ERROR) != -1)
			{
				m_log.Write(
					"Errors reported by PurgeInitiatorConfig : '" 
					+ output + "'");
				return false;
			}
			return true;
		}

		private ServiceController GetFSPortMapperController()
		{
			ServiceController snfsController = null;
			try 
			{
				snfsController = 
					new ServiceController(FssPortmapperServiceName);
			}
			catch (System.Exception e)
			{
				m_log.Write(
					"FileSystemServer.GetFSPortMapperController: "
					+ e.ToString());
				// Any construction failure is logged and turned into null, which both port-mapper
				// helpers turn into false.
				return null;
			}
			return snfsController;
		}

		// If it's not already stopped, then stop it and don't return until you are.
		private bool StopSNFSPM()
		{
			ServiceController fssPort = GetFSPortMapperController();

			if (fssPort == null)
			{
				return false;
			}

			// An already stopped service returns true at once. Any state other than Running, such
			// as StopPending, is logged and refused.
			if (fssPort.Status.Equals(ServiceControllerStatus.Stopped))
				return true;

			if (!fssPort.Status.Equals(ServiceControllerStatus.Running))
			{
				m_log.Write(FssPortmapperServiceName 
					+ "is in an invalid state: " 
					+ fssPort.Status);
				return false;
			}

			try
			{
				fssPort.Stop();
			}
			catch (System.Exception e)
			{
				m_log.Write("Error while stopping file system server: " 
					+ e.Message);
				return false;
			}
			// wait for it to stop
			do
			{
				// Polls each second without limit until the service reports Stopped.
				System.Threading.Thread.Sleep(1000);  // guess its a second to stop
				fssPort.Refresh();
			} while (ServiceControllerStatus.Stopped != fssPort.Status);

			return true;
		}

		// if it's not running, start it
		private bool StartSNFSPM()
		{
            ServiceController fssPort = GetFSPortMapperController();

			if (fssPort == null)
			{
				return false;
			}

			// The mirror of StopSNFSPM: Running returns true at once, and only Stopped may be
			// started.
			if (fssPort.Status.Equals(ServiceControllerStatus.Running))
				return true;

			if (!fssPort.Status.Equals(ServiceControllerStatus.Stopped))
			{
				m_log.Write(FssPortmapperServiceName 
					+ "is in an invalid state: " 
					+ fssPort.Status);
				return false;
			}

			try
			{
				fssPort.Start();
			}
			catch (System.Exception e)
			{
				m_log.Write("Error while stopping file system server: " 
					+ e.Message);
				return false;
			}
			// wait for it to start
			do
			{
				// Polls each second without limit until the service reports Running.
				System.Threading.Thread.Sleep(1000);  // guess its a second to start
				fssPort.Refresh();
			} while (ServiceControllerStatus.Running != fssPort.Status);

			return true;
		}
	#endregion
	}
}
