/*
 * Shared enums and a delegate: ValueStyle picks the printed suffix, ValueType how a tracked value
 * is reported, and ValueConversion how raw readings are scaled.
 */
using System;

// Declaration of generic Unmanaged/Managed Types

namespace PerfStatus
{
    public delegate void OutputDelegate(string format, params object[] objs);

    public enum OutputType {
        Console,
        Debug,
        Log
    };

    public enum ValueStyle { 
        Unknown,
        Unit,
        Percent,
        KB,
        MB,
        Unitps,
        KBps,
        MBps,
        DeltaCountps
    };

    public enum ValueType {
        Absolute,
        Delta,
        PerSec
    }

    public enum ValueConversion {
        None,
        Multiply,
        Divide
    }
}
