/*
 * Running minimum, maximum and sum of the values entered since the last Reset. Callers turn the
 * sum into an average by dividing it themselves.
 */
using System;

namespace PerfStatus
{
    public class PerfStat
    {
        private UInt64 minimum;
        private UInt64 maximum;
        private UInt64 interval;
        public UInt64 Minimum { get { return minimum; } }
        public UInt64 Maximum { get { return maximum; } }
        public UInt64 Interval { get { return interval; } }

        public PerfStat()
        {
            Reset();
        }

        public void Reset()
        {
            // UInt64.MaxValue, so the first Enter always sets the minimum.
            minimum = 0xffffffffffffffff;
            maximum = 0;
            interval = 0;
        }

        public void Enter(UInt64 value)
        {
            if (value > maximum)
                maximum = value;

            if (value < minimum)
                minimum = value;

            interval += value;
        }
    }    
}
