namespace IxmeZo.Utility.SANConfig.SANCfgMgr
{
    /// <summary>
    /// Summary of a K2 SAN's devices.
    /// </summary>
    public interface ISANCfgMgr
    {
        string GetConfiguration(string sanId);
    }
}
