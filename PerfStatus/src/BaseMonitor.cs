using System;
using System.Threading;


namespace PerfStatus
{
    /// <summary>
    /// A subclass must set reportTimeMsecs and a non-zero iterations before DumpStats. The division
    /// in MonitorThread runs outside its try.
    /// </summary>
    public class BaseMonitor
    {
        protected UInt32 iterations;
        protected UInt32 reportTimeMsecs = 60000;
        protected UInt32 intervalWaitMsecs = 20000;
        protected Semaphore outputSemaphore;
        private Thread statusThread;

        //
        // Target to set up the output stuff and kick off the interval related prints
        public void DumpStats()
        {
            // All monitors share one semaphore, so their print blocks never interleave.
            outputSemaphore = OutputSemaphore.Initialize();
            // Runs on the caller's thread before the monitor thread starts, so the baseline
            // snapshots exist before the first interval sample.
            InitializeList();
            statusThread = new Thread(MonitorThread);
            statusThread.Start();
        }

        //
        // Monitor thread - invokes whatever machinery we need for the various print/reporting
        // categories and handles some time management so results are a little more accurate
        private void MonitorThread()
        {
            DateTime now;
            DateTime later;
            TimeSpan elapsed = TimeSpan.Zero;
            // nextTime is the time budget left for the current report period. Time left over or
            // overrun from the previous period is carried into it.
            double nextTime = 0; // subsequent intervals need to factor previous duration

            UInt32 msecInterval = reportTimeMsecs / iterations;

            try
            {
                while (true)
                {
                    nextTime += reportTimeMsecs;

                    // The budget is clamped: more than one period is capped, and an overrun larger
                    // than a whole period resets to a full period. For example, with 60000 ms and
                    // 300 ms overrun, the next period gets 59700.
                    if ((nextTime < 0) || (nextTime > reportTimeMsecs))
                        nextTime = reportTimeMsecs;

                    for (UInt32 i = iterations; i > 0; i--)
                    {

                        now = DateTime.UtcNow;

                        // The remaining budget is split evenly over the remaining samples. For
                        // example, 60000 ms left with 3 samples sleeps 20000, then 40000 / 2, and
                        // so on.
                        int sleeptime = (int)(nextTime / i);
                        if (sleeptime < 0)
                            sleeptime = 0;
                        Thread.Sleep(sleeptime);

                        // Rates are computed against the nominal interval, not the measured
                        // elapsed time.
                        IntervalStatsList(msecInterval);

                        later = DateTime.UtcNow;
                        elapsed = later - now;

                        // EOM hack not quite enough. We've seen the machine suspend, so for very long periods, we'
                        // getting some odd spikes in network bandwidth when the computation is done incorrectly.
                        // nothing should block that long, so we'll guess and keep going.  Probably not as accurate as
                        // we could be, but it gets rid of spurious results - unless you suspend the machine for more
                        // than 2 minutes, or reduce the sleep amount and sBlastups to get tghe machine too busy to care.
                        if (elapsed.TotalMilliseconds > 0 && elapsed.TotalMilliseconds < (2 * reportTimeMsecs))
                            nextTime -= (double)elapsed.TotalMilliseconds;
                        else
                            nextTime -= (double)sleeptime;
                    }

                    now = DateTime.UtcNow;
                    // The semaphore is held only while printing. Sampling never waits on it.
                    outputSemaphore.WaitOne();

                    PrintStatsList();

                    outputSemaphore.Release();

                    later = DateTime.UtcNow;
                    elapsed = later - now;

                    // Printing time comes out of the next period's budget.
                    if (elapsed.TotalMilliseconds > 0)
                    {
                        if (elapsed.TotalMilliseconds < (2 * reportTimeMsecs))
                            nextTime -= (double)elapsed.TotalMilliseconds;
                    }
                }
            }
            catch (Exception)
            {
                // Normal return from this task - probably thread abort - whatever, leave thread.
                return;
            }
        }

        //
        // May be bootless - not sure what belongs in this loop
        public bool WaitForMonitor()
        {

            // Join(0) never blocks. It is true only once the monitor thread has ended.
            return statusThread.Join(0);
        }

        // these need to be overridden in the child class.  Not much else to say about it.
        virtual protected void InitializeList()
        {
            // The base versions only print a notice. Every monitor overrides all three.
            Console.WriteLine("Override me");
        }

        virtual protected void IntervalStatsList(UInt32 msecs)
        {
            Console.WriteLine("Override me");
        }

        virtual protected void PrintStatsList()
        {
            Console.WriteLine("Override me");
        }
    }
}
