using System;

namespace K2Tools.Examples
{
    /// <summary>
    /// SnfsCommonUtil's NetworkHelper: the control adapter's MAC address and this machine's adapters as XML.
    /// Examples.exe NetworkHelper
    /// </summary>
    public static class NetworkHelper
    {
        public static void Run(string[] args)
        {
            Console.WriteLine("Control adapter MAC: " + IxmeZo.Utility.SnfsCommonUtil.NetworkHelper.GetControlMacAddr());
            string networkConfiguration = null;
            IxmeZo.Utility.SnfsCommonUtil.NetworkHelper.GetNetworkAdapterInformation(ref networkConfiguration);
            Console.WriteLine(networkConfiguration);
        }
    }
}
