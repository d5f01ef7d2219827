namespace IxmeZo.Utility.SnfsCommonUtil
{
    /// <summary>
    /// One network adapter as NetworkHelper collects it.
    /// </summary>
    internal struct NWAdapter
    {
        public uint adapterIdx;
        public string ip;
        public string mac;
        public string subnetmask;
        public bool bDHCPEnabled;
    }
}
