/*
 * Runs a background thread that wakes every HBG_DUAL_MODE_FRQ milliseconds until FailoverMonitor's
 * halt event is set. In dual mode, while the local FSM is ok, it writes a one-byte rolling counter
 * to the serial port. FailoverMonitor creates the halt event before building this object and
 * passes the SerialPortCom, which is null in single mode.
 */
using System;
using System.Threading;


namespace IxmeZo.Mseries.MetadataSrv
{
	
	class HeartBeatGenerator
	{
		private FailoverMonitor failoverMonitor;
		private SerialPortCom serialPortMonitor;

		private bool dualMode;
		private Thread generateHeartBeatThread;

		/// <summary>
		/// A byte, so it wraps from 255 to 0.
		/// </summary>
		private byte lastHeartBeatValue;


		public HeartBeatGenerator(FailoverMonitor failoverMon, SerialPortCom serialPortMon)
		{
			failoverMonitor = failoverMon;
			serialPortMonitor = serialPortMon;
			
			dualMode = false;
			generateHeartBeatThread = null;

			lastHeartBeatValue = 0;
		}
		
		public bool Initialize(bool isDualMode)
		{
			bool success = false;

			try
			{
				dualMode = isDualMode;

				if (dualMode)
				{
					// Dual mode needs a serial port; without one, no thread starts and Initialize
					// returns false.
					if (serialPortMonitor != null)
					{
						success = true;
					}
				}
				else
				{
					// set up membership or other non dual mode operations
					success = true;
				}

				if (success == true)
				{
					generateHeartBeatThread = new Thread(new ThreadStart(this.generateHeartBeat));
					// Lets the process exit without joining this thread.
					generateHeartBeatThread.IsBackground = true;
					generateHeartBeatThread.Priority = ThreadPriority.Highest;
					generateHeartBeatThread.Start();
				}
			}
			catch (Exception)
			{
				// "Error setting up heartbeat device";
				success = false;
			}

			return success;
		}
		
		/// <summary>
		/// Returns true on halt; any exception is also treated as halt.
		/// </summary>
		private bool Wait(int waitPeriod)
		{
			try
			{
				if (failoverMonitor.GetExitEvent().WaitOne(waitPeriod, false))
				{
					return true;
				}
			}
			catch(Exception)
			{
				// haltEvent is valid after initialization success.
				// Exception thrown means halting needed
				return true;
			}

			return false;
		}

		private void generateHeartBeat()
		{
			// It waits before each pass, so the first heartbeat goes out about one period after
			// start.
			while (!Wait(FOMConstants.HBG_DUAL_MODE_FRQ))
			{
				if (dualMode == true)
				{
					// This call also refreshes FailoverMonitor's active-server flag in redundant
					// mode.
					if (failoverMonitor.IsLocalFsmOk())
					{
						lastHeartBeatValue++;
						GenerateDualModeHeartBeat();
					}
					else
					{
						LogAccess.Trace("LocalFSM is not ok, No heart beat will be sent out");
					}
				}
				else
				{
					// This fires at 50, 100, 150, 200 and 250. Then the value wraps, so 0 fires
					// six ticks after 250.
					lastHeartBeatValue++;
					// single operation will hibernate
					if (lastHeartBeatValue % FOMConstants.HBG_SINGLE_MODE_FREQ == 0)
					{
						GenerateSingleModeHeartBeat();
					}
				}
			}
		}

		private void GenerateDualModeHeartBeat()
		{
			// underneath devices will provide retry mechanism
			if (serialPortMonitor != null)
			{
				byte[] dataBuffer = new byte[1];
				dataBuffer[0] = lastHeartBeatValue;

				// The counter was already incremented, so a failed or timed-out write still skips
				// that value.
				ComResult cc = serialPortMonitor.Write(dataBuffer, 1);
	            
				if(cc == ComResult.COM_FAILED)
				{
					LogAccess.Trace("Write of Heartbeat failed on COM1");
					return;
				}

				if (cc == ComResult.COM_TIMEDOUT)
				{
					// the serial port is experiencing timeout. No heartbeats at this point, but try again
					// later.
					
					LogAccess.Trace("COM1 timeout on write");
					return;
				}

				if (cc == ComResult.COM_ABORTED)
				{
					LogAccess.Trace("COM1 aborted on write");
				}
			}
		}

		private void GenerateSingleModeHeartBeat()
		{
			// Dual mode only
		}

		/// <summary>
		/// The loop then takes the single-mode branch on its next pass.
		/// </summary>
		public void StopDualModeHeartBeats()
		{
			dualMode = false;
		}
	}
}
