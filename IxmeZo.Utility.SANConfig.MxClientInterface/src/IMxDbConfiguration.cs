namespace IxmeZo.Utility.SANConfig.MxClientInterface
{
    /// <summary>
    /// The database servers a K2 Media Client uses, served as MxDbConfiguration.
    /// </summary>
    public interface IMxDbConfiguration
    {
        bool AddDatabaseServer(string server);
        bool DeleteDatabaseServer(string server);
        void GetDatabaseServers(ref string server1, ref string server2);
        bool AddDatabaseServers(string server1, string server2);
    }
}
