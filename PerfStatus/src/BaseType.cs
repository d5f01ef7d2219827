/*
 * Shared helpers for the WMI-backed stat classes: a counter difference that handles wraparound, a
 * property reader that switches between 32-bit and 64-bit values, and a line formatter that sends
 * its text to the selected Output target.
 */
using System;
using System.Management;
using System.Diagnostics;

namespace PerfStatus
{
    public class BaseType
    {
        /// <summary>
        /// Width that GetUInt64FromObject tries first. It flips whenever a cast fails, so later
        /// calls on the same instance start with the width that last worked.
        /// </summary>
        private bool iAm32bit = true;

        //
        // Calculate difference between two values.  Ensure pegging to zero and nothing negative
        protected ulong Delta(ulong end, ulong start)
        {

            if (end >= start)
                end -= start;
            else
            {
                // A counter that went backwards is treated as a wrap. Example: start 4294967290
                // and end 10 give 4294967280 here; start is not above 2^32, so the result is
                // 4294967296 - 4294967280 = 16. When start is above 2^32, ~end + 1 yields end -
                // start modulo 2^64.
                end = start - end;
                if (start > 4294967296)
                    end = ~end + 1;
                else
                    end = 4294967296 - end;
            }

            return end;
        }

        protected UInt64 GetUInt64FromObject(ManagementObject mObj, String propertyName)
        {
            UInt64 value = 0;
            if (iAm32bit)
            {
                try
                {
                    value = (UInt32)mObj[propertyName];
                }
                catch (InvalidCastException)
                {
                    Trace.WriteLine(this.ToString() + ": GetUInt64FromObject: InvalidCast, was 32, try 64 bit");
                    iAm32bit = false;
                    value = (UInt64)mObj[propertyName];
                }
                catch (Exception e)
                {
                    Trace.WriteLine("GetUInt64FromObject: exception: ", e.Message);
                }
            }
            else
            {
                try
                {
                    value = (UInt64)mObj[propertyName];
                }
                catch (InvalidCastException)
                {
                    Trace.WriteLine(this.ToString() + ": GetUInt64FromObject: InvalidCast, was 64, try 32 bit");
                    iAm32bit = true;
                    value = (UInt32)mObj[propertyName];
                }
                catch (Exception e)
                {
                    Trace.WriteLine("GetUInt64FromObject: exception: ", e.Message);
                }
            }

            return value;
        }

        protected void OutputLine(String format, params object[] objs)
        {
            String str = String.Format(format, objs);
            Output.WriteLine(str);
        }
    }
}
