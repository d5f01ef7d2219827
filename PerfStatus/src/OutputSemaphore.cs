using System;
using System.Threading;


namespace PerfStatus
{
    public class OutputSemaphore
    {

        private static Semaphore _instance;

        protected OutputSemaphore() { }

        // Make sure in the consumer that we understand this shouldn't be disposed
        // since its only one bit - Semaphore instance.
        public static Semaphore Initialize()
        {
            // Every caller gets the same count-1 semaphore, used as a process-wide output lock. It
            // is never disposed.
            if (_instance != null)
                return _instance;

            _instance = new Semaphore(1, 1);

            if (_instance == null)
                throw new Exception("Can't create a Semaphore in OutputSemaphore");

            return _instance;
        }
    }
}
