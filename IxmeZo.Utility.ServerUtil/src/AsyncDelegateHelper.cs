/*
 * Times one call and reports on it in the Windows Application event log. The constructor starts a
 * stopwatch and converts the timeout from seconds to milliseconds, with 0 or -1 meaning no limit.
 * Callers report failures through GotException, which logs warnings and rethrows on the third
 * report, or through TimeoutError, which logs an error and throws a remoting timeout. If neither
 * has thrown, Dispose logs a slow-completion warning when the elapsed time passes a threshold. The
 * event log is created on first use and released after each throwing path or on dispose.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting;

namespace IxmeZo.Utility.ServerUtil
{
    /// <summary>
    /// Utility class to help with async delegate calls. 
    /// </summary>
    public class AsyncDelegateHelper : IDisposable
    {
        /// <summary>
        /// The timeout is in seconds: 0 and -1 are both stored as -1 (no limit), and any other
        /// value is scaled, so 5 becomes 5000 ms.
        /// </summary>
        public AsyncDelegateHelper(string functionName, int timeout)
        {
            if (-1 == timeout || 0 == timeout)
            {
                this.timeout = -1;
            }
            else
            {
                this.timeout = timeout * 1000;
            }
            this.functionName = functionName;

            stopwatch = Stopwatch.StartNew();
        }
        /// <summary>
        /// This overload leaves functionName null, so logged messages begin with an empty name
        /// unless FunctionName is set.
        /// </summary>
        public AsyncDelegateHelper(int timeout)
        {
            if (-1 == timeout || 0 == timeout)
            {
                this.timeout = -1;
            }
            else
            {
                this.timeout = timeout * 1000;
            }

            stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Dispose(false) does the same logging and cleanup as Dispose(true), because the flag is
        /// never read.
        /// </summary>
        ~AsyncDelegateHelper()
        {
            Dispose(false);
        }

        private int timeout;
        private string functionName;
        private int exceptions = 0;
        private Stopwatch stopwatch;
        private EventLog eventLog;
        private bool exceptionThrown = false;
        private bool disposed = false;

        private string eventSourceName = "IxmeZo AppService";

        public int Timeout { get { return this.timeout; } }
        public string FunctionName { get { return this.functionName; } set { this.functionName = value; } }

        /// <summary>
        /// Returns true in every case.
        /// </summary>
        public bool Continue()
        {
            // You can do other checks here if needed.
            return true;
        }

        public void TimeoutError()
        {
            // Converts the stored milliseconds back to seconds for the message, so 5000 is shown
            // as 5.
            double timeoutInSeconds = timeout / 1000.0;

            string errorMessage = functionName + " function did not complete in " + timeoutInSeconds.ToString(".###") + " seconds";
            string exceptionMsg = "Timeout error: " + errorMessage;

            // Get an event reference
            if (null == eventLog)
            {
                SetupEventLog();
            }

            eventLog.WriteEntry(exceptionMsg, EventLogEntryType.Error);

            eventLog.Close();
            eventLog.Dispose();
            eventLog = null;

            // Clearing the stopwatch and setting exceptionThrown makes Dispose skip the duration
            // check, which would otherwise read the null stopwatch.
            stopwatch = null;

            exceptionThrown = true;

            throw new RemotingTimeoutException(errorMessage);
        }

        public void GotException(Exception ex)
        {
            // Get an event reference
            if (null == eventLog)
            {
                SetupEventLog();
            }

            exceptions += 1;

            // The first two reports log a warning and sleep 100 ms before returning, while the
            // third logs an error and rethrows the exception.
            if (exceptions > 2)
            {
                string exceptionMsg = "Exception error: " + functionName + " function caught " + ex.GetType() + " exception.";

                eventLog.WriteEntry(exceptionMsg, EventLogEntryType.Error);

                eventLog.Close();
                eventLog.Dispose();
                eventLog = null;

                stopwatch = null;
                exceptionThrown = true;
                throw ex;
            }
            else
            {
                string exceptionMsg = "Exception warning: " + functionName + " function caught " + ex.GetType() + " exception. Retrying...";

                eventLog.WriteEntry(exceptionMsg, EventLogEntryType.Warning);
            }

            // Short sleep.
            System.Threading.Thread.Sleep(100);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposeManagedResources)
        {
            // The disposed flag makes any later Dispose call a no-op.
            if (disposed == false)
            {
                if (exceptionThrown == false)
                {
                    double durationInSeconds = stopwatch.ElapsedMilliseconds / 1000.0;

                    // With no timeout set, a call longer than 3000 ms draws a warning.
                    double warningThreshold = 3000;

                    // A timeout of 8 s gives a threshold of min(6000, 10000) = 6000 ms, while a
                    // timeout of 20 s is capped at 10000 ms.
                    if (-1 != timeout)
                    {
                        // Minimum amount of time we should take before issuing a warning.
                        warningThreshold = Math.Min(timeout * 0.75, 10000);
                    }

                    if (stopwatch.ElapsedMilliseconds > warningThreshold)
                    {
                        string warningMsg = "Timeout warning: " + functionName + " function took " + durationInSeconds.ToString(".###") + " seconds to complete.";
                        if (null == eventLog)
                        {
                            SetupEventLog();
                        }
                        eventLog.WriteEntry(warningMsg, EventLogEntryType.Warning);
                    }
                }
                // The event log may still be open from earlier warnings in GotException or from
                // the warning above.
                if (eventLog != null)
                {
                    eventLog.Close();
                    eventLog.Dispose();
                    eventLog = null;
                }
                stopwatch = null;
                disposed = true;
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Entries are written to the Application log under the fixed source name.
        /// </summary>
        private void SetupEventLog()
        {
            eventLog = new EventLog();
            eventLog.Log = "Application";
            eventLog.Source = eventSourceName;
        }
        #endregion
    }
}
