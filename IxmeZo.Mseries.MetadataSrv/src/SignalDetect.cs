/*
 * Watches a peer's heartbeat over a serial link and keeps a health flag for it. PeerFsmMonitor
 * starts a background thread that reads one byte through SerialPortCom every frequency
 * milliseconds. A byte that differs from the previous one counts as a sign of life. A run of
 * unchanged or failed reads longer than the retry allowance clears the health flag that IsOk
 * reports. The thread ends when the exit event shared through FailoverMonitor is signaled.
 * SerialPortCom owns the COM1 port and reports ComResult codes rather than throwing.
 */
using System;
using System.Threading;

namespace IxmeZo.Mseries.MetadataSrv
{
    internal class PeerFsmMonitor
    {
        private SerialPortCom            heartBeatReader;

        private FailoverActionControl    failoverActCtrl;
        private FailoverMonitor          failoverMonitor;

        /// <summary>
        /// Last byte read. It starts at 0, so a first heartbeat of 0 counts as unchanged and any
        /// other first value counts as a change.
        /// </summary>
        private byte                     lastHeartBeatCounter;
        /// <summary>
        /// Online flag returned by IsOnline. It is set on every successful read and cleared only by
        /// RelinquishRedundancy. Because it starts true, timeouts and aborts in Check are logged
        /// from the first read.
        /// </summary>
        private bool                     heartbeatDetected;
        private Thread                   monitorThread;
        private bool                     monitorIsOk;
        /// <summary>
        /// Number of consecutive unchanged reads tolerated before a healthy monitor is marked not
        /// ok.
        /// </summary>
        private int                      retryAttempts;

        /// <summary>
        /// Pause between checks in milliseconds, as passed to WaitOne.
        /// </summary>
        private int                      frequency;

        /// <summary>
        /// Exit event taken from FailoverMonitor; signaling it ends MonitorProc.
        /// </summary>
        private ManualResetEvent         haltEvent;

        public PeerFsmMonitor(FailoverMonitor failoverMon)
        {
            failoverMonitor = failoverMon;

            lastHeartBeatCounter = 0;
            heartbeatDetected = true;
            monitorIsOk = false;
            retryAttempts = FOMConstants.PEERFSM_MONITOR_RETRIES;            
            frequency = FOMConstants.PEERFSM_MONITOR_FREQUENCY;

            // Collaborators are fetched once here. A null reader is tolerated later, because Check
            // only logs it.
            haltEvent = failoverMonitor.GetExitEvent();
            failoverActCtrl = failoverMonitor.GetFailoverActionControl();
            heartBeatReader = failoverMonitor.GetSerialPortMonitor();
        }

        /// <summary>
        /// Returns false only if creating or starting the thread throws; that exception is
        /// discarded.
        /// </summary>
        public bool Initialize()
        {
            bool result = false;
            try
            {
                monitorThread = new Thread(MonitorProc);
                monitorThread.Priority = ThreadPriority.Highest;
                // Background thread, so it does not keep the process alive at shutdown.
                monitorThread.IsBackground = true;
                monitorThread.Start();

                result = true;
            }
            catch (Exception)
            {
            }
            return result;
        }

        private void MonitorProc()
        {
            bool bheartBeatChanged = false;
            int retryCount = 0;

            // Each pass runs one Check, updates the health state, then pauses; the pause doubles
            // as the exit test.
            while (true)
            {  
                bheartBeatChanged = Check();

                // Detect Alive
                if (bheartBeatChanged)
                {
                    retryCount = 0;
                }

                // Detect Alive
                if (bheartBeatChanged && !monitorIsOk)
                {
                    monitorIsOk = bheartBeatChanged;                
                    retryCount = 0;
                }
                else if (!bheartBeatChanged)
                {
                    // Worked case with retryAttempts of 3: after a change retryCount is 0, and
                    // three unchanged reads raise it to 3. The fourth unchanged read finds 3 == 3
                    // and clears monitorIsOk. While not ok, retryCount keeps rising until a
                    // changed read resets it.
                    if (retryAttempts == retryCount && monitorIsOk)
                    {
                        monitorIsOk = false;
                    }
                    else
                    {
                        retryCount++;
                    }
                }

                try
                {
                    // Wait throws both when the exit event is set and when waiting fails, so any
                    // exception ends the loop.
                    Wait(frequency);
                }
                catch (Exception e)
                {
                    // HaltEvent is signaled or Wait failed.
                    LogAccess.Trace("PeerFSM Monitor thread will be exited. Reason: {0}",
                                    e.Message);

                    break;
                }
            }
        }

        /// <summary>
        /// Returns true only when a successful read yields a byte different from the last one. For
        /// example, with last 5 and read 6 it returns true; reading 6 again returns false and logs
        /// the repeat. Failed reads return false and leave the stored counter untouched.
        /// </summary>
        private bool Check()
        {
            bool changed = false;
            byte beatCounter=0;

            byte[] hbValue = new byte[1];

            if(heartBeatReader != null)
            {
                ComResult result = heartBeatReader.Read(ref hbValue, 1);

                if (result == ComResult.COM_SUCCEEDED)
                {
                    heartbeatDetected = true;
                    beatCounter = hbValue[0];
                    changed = (beatCounter == lastHeartBeatCounter) ? false : true;
                    if (!changed)
                        LogAccess.LogMsg("PeerFSM Monitor reads the same heartbeat. Heartbeat Value = {0}", beatCounter);

                    // Heartbeat counter changed = still ON LINE => No rollover exception
                    if (changed && !IsOnline())
                        changed = false;

                    // Stored after every successful read, so the next comparison is against the
                    // most recent byte.
                    lastHeartBeatCounter = beatCounter;
                }                    
                else if (IsOnline())
                {
                    if (result == ComResult.COM_TIMEDOUT)
                    {
                        DateTime    dt = DateTime.Now;
                        LogAccess.Trace("COM1 timeout on read, no response in 2 sec. Time {0}:{1}:{2}:{3}",
                            dt.Hour,dt.Minute,dt.Second, dt.Millisecond);
                    }
                    else if (result == ComResult.COM_ABORTED)
                    {
                        DateTime    dt = DateTime.Now;
                        LogAccess.Trace("COM1 aborted on read, no response in 2 sec. Time {0}:{1}:{2}:{3}",
                            dt.Hour,dt.Minute,dt.Second, dt.Millisecond);
                    }
                }

            }
            else
            {
                LogAccess.Trace("Heartbeat Reader is null");
            }
            return changed;
        }

        /// <summary>
        /// Turns a signaled exit event into an exception. The outer catch rewraps every exception,
        /// so in both cases the caller sees a message starting with "Wait failure:".
        /// </summary>
        private void Wait(int waitPeriod)
        {    
            try
            {
                if (haltEvent.WaitOne(waitPeriod, false))  // HaltEvent is set
                    throw new Exception("HaltEvent signal is received");
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Wait failure: {0}", e.Message));
            }
        }

        public bool IsOk()
        {
            return monitorIsOk;
        }

        public bool IsOnline()
        {
            return heartbeatDetected;
        }

        /// <summary>
        /// Marks the peer offline; the next successful read in Check sets it back online.
        /// </summary>
        public void RelinquishRedundancy()
        {
            heartbeatDetected = false;
        }
    } // end of PeerFsmMonitor class

    public static class SerialPortComConstants
    {
        // This value must not exceed the heartbeat rollover time, which is now
        // 7+ seconds (slightly less than 7.168). 
        public static int READ_TOTAL_TIMEOUT_CONST = 5100; // 5.1 seconds
        public static int WRITE_TOTAL_TIMEOUT_CONST = 400; // 0.4 second

    }

    /// <summary>
    /// Owns the COM1 port. Initialize opens it at 9600 baud, 8 data bits, no parity, one stop bit,
    /// no handshake and the timeouts above. Cleanup closes it and also runs from the finalizer.
    /// </summary>
    internal class SerialPortCom
    {
        private Stubs.SerialLink.SerialPort  serialPort;
        /// <summary>
        /// True while the last read produced data. It is used to log each switch between success
        /// and failure once, rather than on every read.
        /// </summary>
        private bool readSuccess;

        public SerialPortCom()
        {
            serialPort = null;
            readSuccess = false;
        }

        ~SerialPortCom()
        {
            Cleanup();
        }

        /// <summary>
        /// Returns false and logs through MetadataException if configuring or opening the port
        /// throws. Read and Write then return COM_FAILED, because the port is missing or not open.
        /// </summary>
        public bool Initialize()
        {
            bool result = false;

            try
            {
                serialPort = new Stubs.SerialLink.SerialPort();

                serialPort.PortName = "COM1";
                serialPort.BaudRate = 9600;
                serialPort.Parity = System.IO.Ports.Parity.None;
                serialPort.DataBits = 8;
                serialPort.StopBits = System.IO.Ports.StopBits.One;
                serialPort.Handshake = System.IO.Ports.Handshake.None;

                serialPort.WriteTimeout = SerialPortComConstants.WRITE_TOTAL_TIMEOUT_CONST;
                serialPort.ReadTimeout  = SerialPortComConstants.READ_TOTAL_TIMEOUT_CONST;

                // Attempt to open port
                serialPort.Open();
                result = true;
            }
            catch (Exception e)
            {
                MetadataException error = new MetadataException(new Exception(String.Format("Initialize SerialPortCom failure. Ex: {0}", e.Message)));
                error.LogError();
            }

            return result;
        }

        public void Cleanup()
        {
            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
            }
        }

        /// <summary>
        /// Returns COM_SUCCEEDED when the port delivers at least one byte. A timeout yields
        /// COM_TIMEDOUT only on the first failure after a success. Later timeouts, other exceptions
        /// and a closed or missing port all return COM_FAILED, so a caller sees the timeout result
        /// once per outage.
        /// </summary>
        public ComResult Read(ref byte[] buffer, int bufLen)
        {
            ComResult result = ComResult.COM_FAILED;

            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {

                    int opResult = 0;

                    try
                    {
                        opResult = serialPort.Read(buffer, 0, bufLen);
                    }
                    catch (TimeoutException e)
                    {
                        // This comparison prevents repeated log outputs.
                        if (readSuccess)
                        {
                            readSuccess = false;
                            LogAccess.Trace("SerialPortCom::Read(): Operation did not complete before the time-out period ended. Ex:  {0}", e.Message);
                            result = ComResult.COM_TIMEDOUT;
                        }
                    }
                    catch (Exception e)
                    {
                        if (readSuccess)
                        {
                            readSuccess = false;
                            LogAccess.Trace("SerialPortCom::Read() failed. Ex: {0}",
                                             e.Message);                
                            result = ComResult.COM_FAILED;
                        }
                    }

                    // Zero bytes, including the case where an exception was caught, leaves the
                    // result as set above.
                    if (opResult != 0)
                    {
                        result = ComResult.COM_SUCCEEDED;
                        if (!readSuccess)
                        {
                            readSuccess = true;
                            LogAccess.Trace("SerialPortCom::Read(): Operation succeeded");
                        }

                    }


                }
            }
            
            return result;
        }

        /// <summary>
        /// Discards any pending input before writing, so bytes already received are lost. Returns
        /// COM_TIMEDOUT or COM_FAILED when the write throws, and COM_FAILED when the port is
        /// missing or closed.
        /// </summary>
        public ComResult Write(byte[] buffer, int bufLen)
        {
            ComResult result = ComResult.COM_FAILED;

            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    try
                    {
                        // ReadExisting to avoid garbage in the buffer
                        serialPort.ReadExisting();
                        serialPort.Write(buffer, 0, bufLen);
                        result = ComResult.COM_SUCCEEDED;
                    }
                    catch (TimeoutException)
                    {
                        LogAccess.Trace("SerialPortCom::Write(): Operation did not complete before the time-out period ended");
                        result = ComResult.COM_TIMEDOUT;
                    }
                    catch (Exception e)
                    {
                        LogAccess.Trace("SerialPortCom::Write() failed. Ex: {0}",
                                         e.Message);
                        result = ComResult.COM_FAILED;
                    }
                }
            }

            return result;
        }

    } // end of SerialPortCom class
}
