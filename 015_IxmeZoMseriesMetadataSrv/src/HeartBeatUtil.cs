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

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HeartBeatStruct
    {
        public int       hmon_version;
        public int       hmon_heartbeat;
        public int       hmon_active;
        public int       hmon_mbz_reserved;
    }

}
