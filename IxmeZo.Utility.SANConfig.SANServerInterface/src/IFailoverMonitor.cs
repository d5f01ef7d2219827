namespace IxmeZo.Utility.SANConfig.SANServerInterface
{
    /// <summary>
    /// The failover monitor of a redundant K2 server pair.
    /// </summary>
    public interface IFailoverMonitor
    {
        bool SetRedundantName(string name);
        bool SetStartupMode(string mode);
        bool SetSwitchAddress(string ipAddress);
    }
}
