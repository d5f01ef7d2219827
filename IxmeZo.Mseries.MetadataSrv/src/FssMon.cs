using System;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace IxmeZo.Mseries.MetadataSrv
{
	/// <summary>
	/// Watches the heartbeat counter the file system server publishes in a named shared-memory
	/// block, and can start that server's failover executable.
	/// </summary>
	internal class FssMon
	{
		private string fssStopPath;

		// Heartbeat count
		private HeartBeatStruct heartBeatData;
		private IntPtr		hFssInfo;
		private IntPtr		heartBeatStructPtr;

		private int			lastFssHbCount;

		/// <summary>
		/// Monitor state.
		/// </summary>
		private bool monitorIsOk;

		/// <summary>
		/// Set to true once we stop memory mapped file monitoring 
		/// </summary>
		private bool monitorGoneBad;

		private Thread monitorThread;

		/// <summary>
		/// Set by Dispose so the monitor thread leaves its loop before the view is unmapped.
		/// </summary>
		private volatile bool stopRequested;

		private FailoverMonitor failoverMonitor;
		private int retryAttempts;
		private int frequency;


		[DllImport("kernel32.dll")]
		static extern IntPtr OpenFileMapping(int dwDesiredAccess, int bInheritHandle, string lpName);

		[DllImport("kernel32")]
		public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, int dwDesiredAccess,
													int dwFileOffsetHigh, int dwFileOffsetLow,
													int dwNumBytesToMap);

		[DllImport("kernel32")]
		public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

		[DllImport("kernel32")]
		public static extern bool CloseHandle(IntPtr handle);

	
		#region Monitor routines


		/// <summary>
		/// Defaults file server shim monitor is running. 
		/// Will not fail unless directed to do so.
		/// </summary>
		/// <param name="fssPath"></param>
		/// <param name="fileName"></param>
		/// <param name="failoverMon"></param>
		public FssMon(string fssPath, string fileName, FailoverMonitor failoverMon)
		{
			// perf. enhancement data structure init
			lastFssHbCount = 0;

			// Starts ok, so nothing fails over before the first missed heartbeats.
			monitorIsOk = true;
			monitorGoneBad = false;
			monitorThread = null;
			failoverMonitor = failoverMon;

			retryAttempts = FOMConstants.DEFAULT_MONITOR_RETRIES;
			frequency = FOMConstants.DEFAULT_MONITOR_FREQUENCY;

			// With no path or volume name no mapping is opened, and Initialize then returns false.
			if (fssPath != string.Empty && fileName != string.Empty)
			{
				// The fssPath is the full path of the CVFS 
				// failover executable.

				string	mapName;

				// Attempt to access the file system server's
				// memory mapped file.

				mapName = string.Format("cvfs_hmon_{0}", fileName);
				// 0x04 is FILE_MAP_READ; the block is only read, never written.
				hFssInfo = OpenFileMapping(0x04, 0, mapName);

				if (hFssInfo == IntPtr.Zero)
				{
					LogAccess.Trace("Failed to connect to SNFS memory mapped file: {0}",
										mapName);
				}
				else
				{
					LogAccess.Trace("Connect to SNFS memory mapped file: {0}",
										mapName);
				}

				// the exe to call when the running server loses
				// visibility to a monitored machine, or itself.

				fssStopPath = fssPath;
			}
		}

		/// <summary>
		/// Sets the number of failed checks tolerated before the
		/// monitor reports a bad state.
		/// </summary>
		/// <param name="iRetries"></param>
		public void SetReattempts(int iRetries)
		{
			this.retryAttempts = iRetries;
		}

		public void Dispose()
		{
			stopRequested = true;
			if (monitorThread != null)
			{
				monitorThread.Join();
			}
			Cleanup();
		}


		public bool Initialize()
		{
			bool initializationOk = false;
			if (hFssInfo != IntPtr.Zero)
			{
				// map the file system structure into this address space (read only)
				heartBeatStructPtr = MapViewOfFile(hFssInfo, 0x04, 0, 0, 16);
				if (heartBeatStructPtr != IntPtr.Zero)
				{
					heartBeatData = (HeartBeatStruct) Marshal.PtrToStructure(heartBeatStructPtr, typeof(HeartBeatStruct));

					LogAccess.LogMsg("hb count {0}, active state {1}",
										heartBeatData.hmon_heartbeat,
										heartBeatData.hmon_active != 0 ? "primary" : "backup");

					// Read the version number
					ReportFssVersion();
				
					monitorThread = new Thread(new ThreadStart(this.MonitorProc));
					monitorThread.Priority = ThreadPriority.Highest;
					monitorThread.Start();

					initializationOk = true;
				}
			}

			// Every failure path closes the mapping handle opened in the constructor.
			if (initializationOk == false)
				Cleanup();

			return initializationOk;
		}
		

		/// <summary>
		/// This poses a danger to the fail-over system as a whole if it is
		/// not pushing the cvfsfsmgr daemon to the expected levels of responsiveness.
		/// The heart-beat detection should expect near immediate response (depending on
		/// how busy the system is).
		/// </summary>
		private void MonitorProc()
		{
			bool	stateOk;
			int		failureCount = 0;

			while (!stopRequested)
			{
				stateOk = Check();

				if (stateOk)
				{
					// A success resets the count, so only consecutive misses lead to a bad state.
					failureCount = 0; // reset the failure count
				}

				if (stateOk && this.monitorIsOk == false)
				{
					// We are switching from being unable to communicate with
					// the server shim to being fine again.

					monitorIsOk = stateOk;

					ReportStateChanged();

					failureCount = 0;
				}
				else if (stateOk == false)
				{
					// With 3 retries, the first three misses raise failureCount to 3 and the
					// fourth reports bad. A count of 0 fails on the first miss.
					if (retryAttempts == failureCount && monitorIsOk == true)
					{
						// We have failed to reach the CVFS FSM after a proper
						// number of reattempts. OR, we are being asked to fail
						// immediatly on a Check() failure.

						monitorIsOk = false;

						ReportStateChanged();
					}
					else
					{
						failureCount++;
					}
				}

				// Wait for retry
				try
				{
					Wait(frequency);
				}
				catch (Exception e)
				{
					LogAccess.LogMsg("FSS Monitor thread will be exited. Reason: {0}",
										e.Message);

					break;
				}
			}
		}

		private void Wait(int waitPeriod)
		{
			try
			{
				if (failoverMonitor.GetExitEvent().WaitOne(waitPeriod, false))
				{
					throw new Exception("HaltEvent signal is received");
				}

			}
			catch (Exception e)
			{
				throw new Exception(string.Format("Wait failure: {0}", e.Message));
			}
		}

		public void Cleanup()
		{
			if (heartBeatStructPtr != IntPtr.Zero)
			{
				UnmapViewOfFile(heartBeatStructPtr);
			}

			if (hFssInfo != IntPtr.Zero)
			{
				CloseHandle(hFssInfo);
			}
		}

		public bool IsOk()
		{
			return monitorIsOk;
		}



		public bool IsMonitorGoneBad()
		{
			return this.monitorGoneBad;
		}

		/// <summary>
		/// Verify the current server with CVFS. Heart beat count is passed. 
		/// A change in the heart beat count signals that the CVFS server is alive.
		/// 
		/// Routine is fairly straight forward for threaded implementations.
		/// </summary>
		/// <returns></returns>
		protected bool Check()
		{
			bool stateGood = false;
			// Reads a fresh copy each poll; IsActiveFssSvr reads the role from this copy.
			heartBeatData = (HeartBeatStruct) Marshal.PtrToStructure(heartBeatStructPtr, typeof(HeartBeatStruct));

			// Check heartbeat count
			// If the count is changed from the last time, 
			// the file system server return success
			if (heartBeatData.hmon_heartbeat != lastFssHbCount)
			{
				lastFssHbCount = heartBeatData.hmon_heartbeat;
				stateGood = true;
			}
			else
			{
				LogAccess.Trace("FSS Heartbeat count is the same as last time.");
			}

			// Reflects the last single check, with no retries, unlike monitorIsOk.
			this.monitorGoneBad = !stateGood;

			return stateGood;
		}

		protected void ReportStateChanged()
		{
			if (monitorIsOk)
			{
				LogAccess.Trace("The FS server is responding.");
			}
			else
			{
				LogAccess.Trace("The FS server is not responding.");
			}
		}
		#endregion Monitor routines



	
		#region File system requests
		
		// The actual Snfs Failover cannot occur until this point!
		public void RelinquishRedundancy()
		{
			LogAccess.Trace("Triggering SNFS failover");
	
			string param = string.Format("{0} {1}", FOMConstants.FSS_CVFS_PARAM1, FOMConstants.FSS_CVFS_PARAM2);
			// Runs the failover executable with "stoponly stealth" and does not wait for it to
			// exit.
			Process.Start(fssStopPath, param);
		}

		private void ReportFssVersion()
		{
			string revisionString = string.Empty;
			
			// Get revision from registry
			string keyPath = string.Format(@"HKEY_LOCAL_MACHINE\{0}", FOMConstants.CVFS_KEY);
			revisionString = (string) Registry.GetValue(keyPath, FOMConstants.CVFS_REV_KEY, string.Empty);
		}
		#endregion File system requests

		#region "Redundancy" operations

		public bool IsActiveFssSvr()
		{
			if (heartBeatData.hmon_active != 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}


		#endregion "Redundancy" operations
	}
}
