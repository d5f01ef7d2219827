/*
 * Tracks one numeric property of a single WMI object and prints it as a console line. A caller
 * binds the object with SetPath or SetSystemPath, sets any conversion, and then calls
 * SetPropertyName, which reads a starting value. Each IntervalStats call refreshes the object,
 * converts the new reading and records the change since the previous reading, keeping the largest
 * change since the last Initialize. PrintStats then prints either the latest reading or that
 * largest change, depending on the type, followed by the suffix for the chosen style.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Diagnostics;

namespace PerfStatus
{
    /// <summary>
    /// Represents a system WMI info with a display name and a WMI property to query
    /// </summary>
    public class SystemInfo
    {
        string displayName;
        string propertyName;
        readonly string UnknownName = "Unknown";
        /// <summary>
        /// Largest change between two consecutive readings since the last Initialize; PrintStats
        /// reports it for the Delta and PerSec types.
        /// </summary>
        ulong maxValue;
        ulong minValue;
        /// <summary>
        /// Most recent converted reading; IntervalStats measures each change from it, and the
        /// Absolute type prints it.
        /// </summary>
        ulong oldValue;
        ulong absValues;
        ValueType type;
        ValueStyle style;
        ManagementObject managementObject;
        /// <summary>
        /// Suffix printed after each value, keyed by style; Percent and Unit start empty, and
        /// Unknown has no entry, so a style must be set before PrintStats.
        /// </summary>
        Dictionary<ValueStyle, string> styleMap;
        ValueConversion conversion;
        ulong conversionValue;

        public SystemInfo(string displayName) {
            this.displayName = displayName;

            this.propertyName = null;
            this.minValue = 0;
            this.maxValue = 0;
            this.type = ValueType.Absolute;
            this.styleMap = new Dictionary<ValueStyle, string>();
            this.styleMap.Add(ValueStyle.Percent, String.Empty);
            this.styleMap.Add(ValueStyle.Unit, String.Empty);
            this.styleMap.Add(ValueStyle.KB, "KB");
            this.styleMap.Add(ValueStyle.MB, "MB");
            this.styleMap.Add(ValueStyle.Unitps, "/s");
            this.styleMap.Add(ValueStyle.KBps, "/s");
            this.styleMap.Add(ValueStyle.MBps, "/s");
            this.styleMap.Add(ValueStyle.DeltaCountps, "/s");
            this.style = ValueStyle.Unknown;

            this.conversion = ValueConversion.None;
            this.conversionValue = 0;

        }

        public void SetPath(string path) {
            this.managementObject = new ManagementObject(path);
        }

        public void SetSystemPath(ManagementPath path) {
            this.managementObject = new ManagementObject(path);
        }

        /// <summary>
        /// The object must be bound first, because with no object nothing is read and both starting
        /// values stay as they were. The first reading is converted the same way as later ones, so
        /// SetConversion must come before this call.
        /// </summary>
        public void SetPropertyName(string propertyName) {
            this.propertyName = propertyName;

            if (this.managementObject != null) {
                object val = this.managementObject.GetPropertyValue(propertyName);
                if (val != null) {
                    ulong start = Convert.ToUInt64(val);
                    // A conversion value of zero turns conversion off, which also keeps Divide
                    // from dividing by zero.
                    if (this.conversionValue > 0) {
                        if (this.conversion == ValueConversion.Multiply)
                            start *= this.conversionValue;

                        if (this.conversion == ValueConversion.Divide)
                            start /= this.conversionValue;
                    }
                    this.absValues = start;
                }
                // When the property reads null, oldValue falls back to the previous absValues,
                // which is initially zero.
                this.oldValue = this.absValues;
            }
        }

        public void SetType(ValueType type) {
            this.type = type;
        }

        public void SetStyle(ValueStyle style) {
            this.style = style;
        }

        public void SetStyleUnit(string word) {
            this.styleMap[ValueStyle.Unit] = word;
        }

        public void SetConversion(ValueConversion conversion, ulong conversionValue) {
            this.conversion = conversion;
            this.conversionValue = conversionValue;
        }

        /// <summary>
        /// Clears only the extremes, so the next window starts from zero; oldValue and the readings
        /// are kept.
        /// </summary>
        public void Initialize() {
            this.maxValue = 0;
            this.minValue = 0;
        }


        public void IntervalStats(uint msecs) {
            // Update
            if (this.managementObject != null) {
                try {
                    // Get refreshes the object's properties from WMI; on failure the error goes to
                    // the debug output and the previous property values are read below.
                    this.managementObject.Get();
                }
                catch (Exception e) {
                    Debug.WriteLine(String.Format("Value:{0} Update Exception {1}", this.propertyName, e.Message));
                }
            }

            // Take the snapshot of the values
            object o = this.managementObject.GetPropertyValue(this.propertyName);
            if (o == null)  // WMI value disappeared
                return;
            ulong newValue = Convert.ToUInt64(o);

            if (this.conversionValue > 0) {
                if (this.conversion == ValueConversion.Multiply)
                    newValue *= this.conversionValue;

                if (this.conversion == ValueConversion.Divide)
                    newValue /= this.conversionValue;
            }

            // Unsigned difference; for raw cumulative counters this is the count added during one
            // wait.
            ulong delta = newValue - this.oldValue;

            if (delta > maxValue)
                this.maxValue = delta;

            if (delta < minValue)
                this.minValue = delta;

            absValues += delta;

            this.oldValue = newValue;
        }

        // Present interval stats
        public void PrintStats(uint iterations, uint msecs) {
            UInt64 val = 0;

            if (this.type == ValueType.Absolute) {
                // Absolute shows the latest reading, not an average over the window.
                val = this.oldValue;
            }

            if (this.type == ValueType.PerSec) {
                // Largest change per wait scaled to one second: 12000 over a 6000 ms wait is
                // printed as 2000.
                val = this.maxValue * 1000 / (ulong)msecs;
            }

            if (this.type == ValueType.Delta) {
                // Delta shows the largest single change, without scaling by time.
                val = this.maxValue;
            }

            Console.WriteLine("    {0}: {1}{2}", this.displayName, val, this.styleMap[this.style]);
        }
    }
}
