/*
 * Contract for reading and saving a server's SAN description and its role choices, passed as
 * strings or as one bool per role.
 */
namespace IxmeZo.Utility.SANConfig.SANServerInterface
{
    /// <summary>
    /// A K2 server's SAN description and server roles.
    /// </summary>
    public interface ISANServer
    {
        bool GetSANConfigurationFile(ref string sanConfiguration);
        bool SaveSANConfigurationFile(string sanConfiguration);
        void SetDefaultXMLDirectory(string path);
        bool GetSoftwareConfiguration(ref string softwareConfiguration);
        bool SaveRoleConfiguration(bool isDbServer, bool isFsServer, bool isBridgeServer, bool isFtpServer, bool isNasServer);
        /// <summary>
        /// Its roles and their order differ from SaveRoleConfiguration, so arguments must follow
        /// this signature position by position.
        /// </summary>
        bool SaveStratusRoleConfiguration(bool isFsServer, bool isHttpServer, bool isAdvancedEncoder, bool isCoreServices, bool isFtpServer, bool isNasServer);
        bool RemoveRoleConfiguration();
    }
}
