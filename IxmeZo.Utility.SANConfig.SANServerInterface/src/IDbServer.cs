namespace IxmeZo.Utility.SANConfig.SANServerInterface
{
    /// <summary>
    /// The media database server on a K2 server.
    /// </summary>
    public interface IDbServer
    {
        bool ClearMediaDatabase();
        bool GetDatabaseUsage(out bool inUse);
        bool GetDbConfiguration(ref bool installed, ref string schemaVersion);
    }
}
