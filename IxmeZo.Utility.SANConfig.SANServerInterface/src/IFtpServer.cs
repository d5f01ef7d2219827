/*
 * Contract for setting up the FTP server role; every member returns a bool, and GetFtpOverwrite,
 * the only getter, passes its value back through an out parameter.
 */
namespace IxmeZo.Utility.SANConfig.SANServerInterface
{
    /// <summary>
    /// The FTP server role on a K2 server.
    /// </summary>
    public interface IFtpServer
    {
        /// <summary>
        /// Takes two database server names, while VerifyDatabaseServer checks one name at a time.
        /// </summary>
        bool AddDatabaseServers(string server1, string server2);
        bool VerifyDatabaseServer(string server);
        bool GetFtpOverwrite(out int overwrite);
        bool SetFtpOverwrite(int overwrite);
        bool SetASIClientParams();
        bool SetBindAddress(string address);
        bool SetCatchServerRtios(int rtios);
        bool SetFtpDataSocketTimeout(int timeout);
        bool SetFtpPort(int port);
        bool SetFtpStreamCount(int count);
        bool SetNearlineBehavior(bool nearline);
        bool SetupCatchServer();
        bool SetupRestripeTool();
    }
}
