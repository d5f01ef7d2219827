/*
 * Runs ServerUtil's AsyncDelegateHelper from the command line. A delegate that sleeps and fails
 * its first attempts is started asynchronously, awaited up to the helper's timeout, and started
 * again while helper.Continue() allows.
 */
using System;
using System.Threading;

namespace K2Tools.Examples
{
    // ServerUtil's AsyncDelegateHelper: AsyncDelegateHelper <timeout seconds> <call seconds> [failures]
    // runs a delegate asynchronously under the helper's timeout, retrying on exceptions.
    public static class AsyncDelegateHelper
    {
        public static void Run(string[] args)
        {
            int timeout = int.Parse(args[0]);
            int callSeconds = int.Parse(args[1]);
            int failures = args.Length > 2 ? int.Parse(args[2]) : 0;
            Func<int, int> call = attempt =>
            {
                Thread.Sleep(callSeconds * 1000);
                // Attempts are numbered from 1, so with failures 2, attempts 1 and 2 throw and
                // attempt 3 returns 3.
                if (attempt <= failures)
                    throw new InvalidOperationException("attempt " + attempt + " failed");
                return attempt;
            };
            using (IxmeZo.Utility.ServerUtil.AsyncDelegateHelper helper = new IxmeZo.Utility.ServerUtil.AsyncDelegateHelper("Example", timeout))
            {
                for (int attempt = 1; helper.Continue(); attempt++)
                {
                    IAsyncResult ar = call.BeginInvoke(attempt, null, null);
                    try
                    {
                        if (!ar.AsyncWaitHandle.WaitOne(helper.Timeout))
                            helper.TimeoutError();
                        // EndInvoke rethrows the delegate's exception. The catch hands that
                        // exception to the helper before the next attempt, and a returned value
                        // ends the loop.
                        Console.WriteLine("call returned after attempt {0}", call.EndInvoke(ar));
                        break;
                    }
                    catch (InvalidOperationException ex)
                    {
                        Console.WriteLine(ex.Message);
                        helper.GotException(ex);
                    }
                }
            }
        }
    }
}
