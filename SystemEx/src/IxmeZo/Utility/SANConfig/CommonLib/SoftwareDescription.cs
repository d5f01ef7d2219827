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
        public const string FSSSW = "File System Server";
        public const string GVK2SRVSW = "K2 Server";
        public const string GVK2SUMMITSW = "K2 Summit";
        public const string K2MAC = "K2 Mac Client";
        public const string MONO = "Mono";
        public const string OSX = "Mac OS X";
        public const string STRATUSGVIO = "STRATUS IO Appliance";
        public const string XSANLC = "Xsan License";
        public const string XSANSW = "Xsan";
        public const string XTENDSW = "XTend";
    }
}
