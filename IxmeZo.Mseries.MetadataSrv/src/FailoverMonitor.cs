using System;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using IxmeZo.AGTAdmin.Common;
using IxmeZo.AGTAdmin.Common.Types;
using Microsoft.Win32;



namespace IxmeZo.Mseries.MetadataSrv
{
	/// <summary>
	/// Class containing info used for configuring the new server
	/// </summary>
	class FOMConfiguration
	{
		public string  m_fssPath;
		public string  m_fssVolName;
		public string  m_ipSwitchAddr;
		public int	   m_powerDownDelay;
		public string  m_peerFsmName;
		public int	   m_bootstrapTime;
		public FOMConfiguration()
		{
			m_fssPath = string.Empty;
			m_fssVolName = string.Empty;
			m_ipSwitchAddr = string.Empty;
			m_powerDownDelay = 0;
			m_peerFsmName = string.Empty;
			m_bootstrapTime = FOMConstants.BOOTSTRAP_DELAY;
		}
	}

	/// <summary>
	/// Owns the failover sub-monitors and decides whether this server is active. Redundant mode is
	/// on only when a peer name is configured; otherwise only the FSS monitor and heartbeat
	/// generator exist.
	/// </summary>
	class FailoverMonitor
	{
		private FOMConfiguration fomCfg;

		public System.Threading.ManualResetEvent haltEvent;
		
		/// <summary>
		/// The SFS monitor. 
		/// </summary>
		private FssMon fssMonitor;

		private FailoverActionControl failoverActionCtrl;

		/// <summary>
		/// The ip monitor.
		/// </summary>
		private IPMonitor ipMonitor;
	
		/// <summary>
		/// The serial port monitor.
		/// </summary>
		private SerialPortCom serialPortMonitor;

		private PeerFsmMonitor peerFsmMonitor;
		
		/// <summary>
		/// The heart beat generator.
		/// </summary>
		private HeartBeatGenerator heartBeatGenerator;

		/// <summary>
		/// Monitor thread.
		/// </summary>
		private Thread monitorThread;

		/// <summary>
		/// Monitor state.
		/// </summary>
		private bool monitorIsOk;

		/// <summary>
		/// Failure in Progress
		/// </summary>
		private bool failureInProgress;

		private bool activeServer;
		private bool activeServerInfoIsSet;

		public string peerFSMName;
		#region Failover Monitor Init

		/// <summary>
		/// Create various Monitors
		/// </summary>
		public FailoverMonitor()
		{
			fomCfg = null;
			haltEvent = null;
			fssMonitor = null;
			failoverActionCtrl = null;
			ipMonitor = null;
			serialPortMonitor = null;
			peerFsmMonitor = null;
			heartBeatGenerator = null;

			monitorThread = null;
			monitorIsOk = false;
			failureInProgress = false;
			activeServer = false;
			// IsActiveServer() throws until Initialize has decided the role, so callers cannot
			// read a default of false as "backup".
			activeServerInfoIsSet = false;	// If this bit is not set, IsActiveServer() will throw exception
			peerFSMName = string.Empty;	

		}

		/// <summary>
		/// Failover Monitor Initialize
		/// </summary>
		public void Initialize()
		{
			bool isDualMode = false;

			fomCfg = new FOMConfiguration();
			try
			{
				// Configuration errors are rethrown through MetadataException, so the monitor
				// never starts with a partial configuration.
				ReadConfiguration();
			}
			catch(Exception e)
			{
				MetadataException ome = new MetadataException(e);
				ome.LogEntryPoint("Reading configuration throws exception: {0}. Failover Monitor can't be started.", e.Message);
				ome.ThrowError();
			}

			try
			{
				
				haltEvent = new ManualResetEvent(false);
				// The constructor never returns null; this check can never fire.
				if (haltEvent == null)
				{
					throw new Exception("Creating Halt Event failure.");
				}

				// File System monitor
				fssMonitor = new FssMon(fomCfg.m_fssPath, fomCfg.m_fssVolName, this);
				if (!fssMonitor.Initialize())
				{
					throw new Exception("Initialize FileSystemServerMonitor failure.");
				}

				// peer fsm
				if (fomCfg.m_peerFsmName != String.Empty)
				{
					this.peerFSMName = fomCfg.m_peerFsmName;
					isDualMode = true;
				}


				// it's failover monitoring system
				if (isDualMode)
				{
					LogAccess.Trace("Initializing monitoring system for redundant operation");
	
					failoverActionCtrl = new FailoverActionControl(this, fomCfg.m_powerDownDelay);
				
					// IP monitor
					ipMonitor = new IPMonitor(fomCfg.m_ipSwitchAddr, haltEvent);
					if (!ipMonitor.Initialize())
					{
						throw new Exception("Initialize IPMonitor failure.");
					}

					// Serial port monitor
					serialPortMonitor = new SerialPortCom();
					if (!serialPortMonitor.Initialize())
					{
						throw new Exception("Initialize SerialPortMonitor failure.");
					}

					// Peer fsm monitor
					peerFsmMonitor = new PeerFsmMonitor(this);
					if (!peerFsmMonitor.Initialize())
					{
						throw new Exception("Initialize PeerFsmMonitor failure.");
					}
				}

				// wait for FSS to be up and running
				try
				{
					// The halt event is not signalled yet, so this normally just sleeps; if
					// Dispose signals it during startup, Wait throws and Initialize fails.
					Wait(FOMConstants.SYSMONITOR_BOOTSTRAP_WAIT);
				}
				catch (Exception e)
				{
					throw new Exception(string.Format("Wait for SYSMONITOR_BOOTSTRAP_WAIT exception. Ex: {0}",
														e.Message));
				}

				if (isDualMode)
				{
					// Active or backup comes from the hmon_active flag as read by the FSS monitor.
					if (fssMonitor.IsActiveFssSvr())
					{
						activeServer = true;
					}
					else
					{
						// if peerFSM is not running or is not in degraded state, throw exception here
						if (!peerFsmMonitor.IsOk())
						{
							throw new Exception("No Peer FSM detected. File system reports as backup. Cannot function as file system backup while no primary FSM");
						}

						activeServer = false;
					}
				}
				else	// we are non-redundant software
				{
					// If the File System reports that we are backup, only log it and act as the primary.
					// This situation arises if a previously running redundant system is reconfigured to non-redundant
					if (!fssMonitor.IsActiveFssSvr())
					{
						LogAccess.Trace("Not a redundant system. But File system reports as backup. Force Failover Monitor to be a primary");
					}
					activeServer = true;
				}

				// Set only after the role is decided and before any thread that calls
				// IsActiveServer is started.
				activeServerInfoIsSet = true;


				// heart beat generator
				heartBeatGenerator = new HeartBeatGenerator(this, serialPortMonitor);
				if (!heartBeatGenerator.Initialize(isDualMode))
				{
					throw new Exception("Initialize heartBeatGenerator failure");
				}

				// Failover Monitor start to do the job
				monitorThread = new Thread(new ThreadStart(this.MonitorProc));
				monitorThread.Priority = ThreadPriority.Highest;
				monitorThread.Start();

			}
			catch(Exception e1)
			{
				MetadataException ome = new MetadataException(e1);
				ome.LogEntryPoint("Initialize Failover Monitor throws exception: {0}. Failover Monitor can't be started.", e1.Message);
				ome.ThrowError();
			}
		}
		#endregion Failover Monitor Init

		#region Interface for sub-components

		public FssMon GetFssMon()
		{
			return fssMonitor;
		}

		public PeerFsmMonitor GetPeerFsmMon()
		{
			return peerFsmMonitor;
		}

		public HeartBeatGenerator GetHeartBeatGenerator()
		{
			return heartBeatGenerator;
		}

		public ManualResetEvent GetExitEvent()
		{
			return haltEvent;
		}

		public FailoverActionControl GetFailoverActionControl()
		{
			return failoverActionCtrl;
		}

		public SerialPortCom GetSerialPortMonitor()
		{
			return serialPortMonitor;
		}

		#endregion Interface for sub-components
		
		#region Interface to FileSystemServerShim

		/// <summary>
		/// Adjusts the number of FSS monitor retry attempts depending on whether
		/// this server is the active one.
		/// </summary>
		public void AdjustReattempts()
		{
			// The active server tolerates fewer missed FSS heartbeats before reporting failure
			// than the backup does.
			if(activeServer == true)
			{
				fssMonitor.SetReattempts(3);
			}
			else
			{
				fssMonitor.SetReattempts(7);
			}

		}
		
		/// <summary>
		/// Used whenever a state change happens from DEGRADED to NORMAL, or from NORMAL to DEGRADED. 
		/// </summary>
		private void UpdateActiveServerInfo()
		{
			// A local FSM that is not ok is always treated as backup, whatever the file system
			// reports.
			if (IsLocalFsmOk() == true)
				activeServer = fssMonitor.IsActiveFssSvr();
			else
				activeServer = false;		// If this FSM is not ok, it should be 
												// considered as a backup regardless of anything else.
		}

		public void SetActiveServer(bool active)
		{
			activeServer = active;
		}

		public bool IsActiveServer()
		{
			if(activeServerInfoIsSet == false)
				throw new Exception("Failover monitor is still starting up! Please wait and try again");

			return activeServer;
		}

		public bool IsPeerFsmOnline()
		{
			// Throws NullReferenceException in single mode, where peerFsmMonitor is never created.
			return peerFsmMonitor.IsOnline();
		}

		#endregion Interface to FileSystemServerShim

		#region Monitor routines

		/// <summary>
		/// Read Registry info required to use this Monitor
		/// </summary>
		private void ReadConfiguration()
		{
			string			keyPath;
			// Find the SNFS install path

			string cvfsPath;
			keyPath = @"HKEY_LOCAL_MACHINE\" + FOMConstants.SNFS_KEY;
			cvfsPath = (string) Registry.GetValue(keyPath, FOMConstants.CVFS_DIRECTORY_LABEL, string.Empty);
			// A missing or empty CvfsRoot value falls back to the default install path.
			if(cvfsPath == null || cvfsPath == string.Empty)
			{
				cvfsPath = FOMConstants.CVFS_DEFAULT_PATH;
			}

			fomCfg.m_fssPath = cvfsPath + @"\bin\rmsvc.exe";
			LogAccess.Trace("Path to the SNFS failover exe : {0}", fomCfg.m_fssPath);
						
			keyPath = @"HKEY_LOCAL_MACHINE\" + FOMConstants.MAN_KEY;
			fomCfg.m_ipSwitchAddr = (string) Registry.GetValue(keyPath, FOMConstants.ETHERNET_SWITCH_IP_LABEL, string.Empty);
			LogAccess.Trace("Ethernet switch IP: {0}", fomCfg.m_ipSwitchAddr);
			// A null result means the key or value is absent; the default delay is then written
			// back to the registry. The cast below expects a DWORD value.
			object value = Registry.GetValue(keyPath, FOMConstants.POWERDOWN_DELAY_LABEL, null);
			if(value == null)
			{
				fomCfg.m_powerDownDelay = FOMConstants.POWERDOWN_DELAY;
				Registry.SetValue(keyPath, FOMConstants.POWERDOWN_DELAY_LABEL, fomCfg.m_powerDownDelay);

			}
			else
			{
				fomCfg.m_powerDownDelay = (int) value;
			}
			LogAccess.Trace("Powerdown delay: {0}", fomCfg.m_powerDownDelay.ToString());

			fomCfg.m_peerFsmName = (string) Registry.GetValue(keyPath, FOMConstants.REDUNDANT_SERVER_LABEL, string.Empty);
			if(fomCfg.m_peerFsmName == null || fomCfg.m_peerFsmName == string.Empty)
			{
				LogAccess.Trace("No Redundant Server System");
			}
			else
			{
				LogAccess.Trace("Redundant Server Name: {0}", fomCfg.m_peerFsmName);
			}

			// Find the File System name
			keyPath = string.Format(@"HKEY_LOCAL_MACHINE\{0}\{1}", FOMConstants.MAN_KEY, FOMConstants.MAN_DRIVES_KEY_NAME);
			fomCfg.m_fssVolName = (string) Registry.GetValue(keyPath, FOMConstants.FILE_SYSTEM_NAME_LABEL, string.Empty);
			LogAccess.Trace("SNFS File System Name : {0}", fomCfg.m_fssVolName);

		}

		#endregion Monitor routines

		private void Wait(int waitPeriod)
		{
			// A signalled halt event is turned into an exception, so callers use the catch to end
			// their loops.
			try
			{
				if (haltEvent.WaitOne(waitPeriod, false))
				{
					throw new Exception("HaltEvent signal is received");
				}

			}
			catch (Exception e)
			{
				throw new Exception(string.Format("Wait failure: {0}", e.Message));
			}
		}

		/// <summary>
		/// Reports only transitions between ok and not ok, not every poll, so failover actions run
		/// once per change.
		/// </summary>
		private void MonitorProc()
		{
			while (true)
			{
				bool stateOk;

				stateOk = Check();

				if (stateOk != this.monitorIsOk)
				{
					monitorIsOk = stateOk;

					ReportStateChanged();
				}

				// Wait for retry
				try
				{
					Wait(FOMConstants.SYSMONITOR_FREQUENCY);
				}
				catch (Exception e)
				{
					LogAccess.Trace("Failover Monitor thread will be exited. Reason: {0}",
										e.Message);

					break;
				}
			}
		}

		/// <summary>
		/// The peer is checked only when the local side is ok; in single mode only the local checks
		/// count.
		/// </summary>
		private bool Check()
		{
			// Check the local monitors first
			if (IsLocalFsmOk())
			{
				// peer FSM monitor
				if (peerFsmMonitor != null)
				{
					if (!peerFsmMonitor.IsOk())
					{
						return false;
					}
				}
			}
			else
			{
				return false;
			}

			return true;
		}


		/// <summary>
		/// Are all sub-monitors running?
		/// This function does not check to see whether any fail-overs happened. 
		/// </summary>
		/// <returns></returns>
		public bool IsLocalFsmRunning()
		{
			// FSS monitor
			if (fssMonitor != null)
			{
				if (fssMonitor.IsMonitorGoneBad())
				{
					return false;
				}
			}
			
			// ip address
			if (ipMonitor != null)
			{
				if (!ipMonitor.IsOk())
				{
					return false;
				}
			}
	
			return true;
		}

		/// <summary>
		/// Has a side effect in redundant mode: each call while the FSS monitor is ok refreshes
		/// activeServer from the file system flag, and a server that can't reach its switch is backup.
		/// </summary>
		public bool IsLocalFsmOk()
		{
			// FSS monitor
			if (fssMonitor != null)
			{
				if (fssMonitor.IsOk())
				{
					// In single mode the server stays the primary that Initialize made it.
					if (peerFsmMonitor != null)
						activeServer = fssMonitor.IsActiveFssSvr() && ipMonitor.IsOk();
				}
				else
				{
					return false;
				}
			}

			// If we can't reach the switch, we cannot actually be the primary, so ipMonitor.IsOk() is a condition of IsLocalFsmOk()
			if (ipMonitor != null)
			{
				if (!ipMonitor.IsOk())
				{
					return false;
				}
			}
		
			return true;
		}

		private void ReportStateChanged()
		{
			//normal state change
			if (peerFsmMonitor != null)
			{
				// state changing
				if (monitorIsOk)
				{
					HandleSystemGood();
				}
				else
				{
					HandleSystemBad();
				}
				// Runs after the handlers so the role reflects the state they acted on.
				UpdateActiveServerInfo();
			}
		}

		private void HandleSystemGood()
		{
			// Entered whenever the new situation is better than the previous one.
			if (this.failureInProgress == false)
			{
				failoverActionCtrl.HandleRedundancyGain();
			}
			
		}

		/// <summary>
		/// Handle system bad
		/// </summary>
		private void HandleSystemBad()
		{
			// The second argument to HandleRedundancyLoss tells whether the peer is ok. An offline
			// peer gets no action at all.
			if (peerFsmMonitor.IsOk())
			{ // peer is ok, we are not. Log it and exit normally
				LogAccess.Trace("One or more monitored entities are not ok");
				if (this.failureInProgress == false)
				{
					this.failureInProgress = true;
					// check for redundancy loss
					this.failoverActionCtrl.HandleRedundancyLoss(IsLocalFsmOk(), true);
				}
			}
			else if (peerFsmMonitor.IsOnline())		// peer is online, but not ok
			{ // peer not ok and neither are we. Loss of redundancy
				LogAccess.Trace("One or more monitored entities are not ok");
				if (this.failureInProgress == false)
				{
					this.failureInProgress = true;
					// check for redundancy loss
					this.failoverActionCtrl.HandleRedundancyLoss(IsLocalFsmOk(), false);
				}
			}

			// Cleared on every exit, so the flag only stops repeats within this one call.
			this.failureInProgress = false;
		}
		#region Cleanup methods
		/// <summary>
		/// Only signals the halt event; every monitor thread waiting on it then leaves its loop.
		/// </summary>
		public void Dispose()
		{
			// call stop first
			this.haltEvent.Set();
		}
		#endregion Cleanup methods
	}
}
