using System;
using System.Net.NetworkInformation;
using System.Threading;


namespace IxmeZo.Mseries.MetadataSrv
{
	/// <summary>
	/// This class provides monitoring of the ethernet switch device. The monitoring is conducted
	/// by pinging the switch device once a presecribed time interval.
	/// </summary>
	class IPMonitor
	{
		/// <summary>
		/// IPV4 address for the switch being monitored
		/// </summary>
		private string switchIPAddress;

		private Thread monitorThread;

		/// <summary>
		/// Monitor state.
		/// </summary>
		private bool monitorIsOk;

		/// <summary>
		/// monitor require added properties
		/// </summary>
		private int retryAttempts;
		private int frequency;

		/// <summary>
		/// This is the synchronous waiting object that is used to break out of blocked wait.
		/// </summary>
		private ManualResetEvent haltEvent;

		/// <param name="switchAddress"></param>
		/// <param name="resetEvent"></param>
		public IPMonitor(string switchAddress, ManualResetEvent resetEvent)
		{
			switchIPAddress = switchAddress;

			monitorThread = null;
			monitorIsOk = true;
			// Default 3000 ms polling with 3 retries, so the switch must fail four pings in a row
			// before this reports not ok.
			retryAttempts = FOMConstants.DEFAULT_MONITOR_RETRIES;
			frequency = FOMConstants.DEFAULT_MONITOR_FREQUENCY;
			
			haltEvent = resetEvent;
		}

		public bool Initialize()
		{
			bool success = false;

			try
			{
			
				// The switch must answer once at startup, or initialization fails before any
				// thread starts.
				if(!Check())
					return success;
			
				monitorThread = new Thread(new ThreadStart(this.MonitorProc));
				monitorThread.Priority = ThreadPriority.Highest;
				monitorThread.IsBackground = true;
				monitorThread.Start();
			
				success = true;
			}
			catch(Exception)
			{
			}

			return success;
		}

		#region Monitor Routines

		private void MonitorProc()
		{
			bool stateOk = false;
			int	failureCount = 0;

			while (true)
			{
				stateOk = Check();

				if (stateOk)
				{
					failureCount = 0; // reset the failure count
				}

				if (stateOk && this.monitorIsOk == false)
				{
					// We are switching from being unable to reach
					// the switch to being fine again.
					monitorIsOk = stateOk;
			
					ReportStateChanged();
				}
				else if (stateOk == false)
				{
					// Same rule as FssMon: the bad state is reported on the (retryAttempts + 1)-th
					// consecutive failure.
					if (retryAttempts == failureCount && monitorIsOk == true)
					{
						// We have failed to reach the switch after a proper
						// number of reattempts.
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
					LogAccess.LogMsg("IP Monitor thread will be exited. Reason: {0}", e.Message);
					
					break;
				}
			}
		}

		/// <param name="waitPeriod"></param>
		private void Wait(int waitPeriod)
		{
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
		///  We will successfully ping the switch if
		///		1. A connection exists between this machine and the switch
		///		2. The switch is powered up, no power down and no fread down
		/// </summary>
		/// <returns></returns>
		public bool Check()
		{
			try
			{
				System.Net.NetworkInformation.Ping pingSender = new Ping();

				// All the ping choices are default configured here. The system administrator has no way to configure the 
				// parameters along with which the pings are sent.
				PingReply reply = pingSender.Send(this.switchIPAddress);

				if (reply.Status == IPStatus.Success)
				{
					return true;
				}
				else
				{
					LogAccess.Trace("IP Monitor cannot reach to the switch");
				}
			}
			catch (Exception e)
			{
				LogAccess.LogMsg("IP Monitor check for status of connection failed. Ex: {0}", e.Message);
			}

			return false;
		}

		private void ReportStateChanged()
		{
			if (IsOk())
			{
				LogAccess.Trace("IP Monitor switched state from UNCONNECTED to CONNECTED");
			}
			else
			{
				LogAccess.Trace("IP Monitor switched state from CONNECTED to UNCONNECTED");
			}
		}

		public bool IsOk()
		{
			return monitorIsOk;
		}

		#endregion Monitor Routines
	}

}
