namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Labels of the software components in a SoftwareConfiguration; the configuration
    /// application compares the labels it gets back with these.
    /// </summary>
    public class SoftwareDescription
    {
        public const string OS = "Operating System";
        public const string FSCLIENT = "File System Client";
        public const string GVMXSW = "K2 Media Client";
        public const string K2APPLIANCESW = "K2 Appliance";
        public const string MPIOSW = "Multi-Path I/O";
        public const string MSISCSISW = "Microsoft iSCSI Initiator";
    }
}
