/*
 * Result codes that the serial port read and write calls return instead of throwing.
 */
using System.Runtime.InteropServices;

namespace IxmeZo.Mseries.MetadataSrv
{
    public enum ComResult
    {
        COM_FAILED = 0,
        COM_SUCCEEDED,
        COM_TIMEDOUT,
        COM_ABORTED
    }


}
