namespace IxmeZo.Utility.SANConfig.iScsiClientInterface
{
    /// <summary>
    /// Settings of a news editing client.
    /// </summary>
    public interface INewsClientConfiguration
    {
        bool SetDSM(string dsmName);
        bool SetDatabaseServers(string fsm1, string fsm2);
        bool SetMode(int pseudoMode);
        bool GetDSM(ref string dsmName);
        bool GetMode(ref int pseudoMode);
    }
}
