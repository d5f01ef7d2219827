/*
 * Declares settings calls on a media client machine, each returning a bool; the getters hand their
 * values back through ref parameters.
 */
namespace IxmeZo.Utility.SANConfig.MxClientInterface
{
    /// <summary>
    /// Settings of a K2 Media Client, served as MxServer.
    /// </summary>
    public interface IMxConfiguration
    {
        bool ChangeHostname(string newName);
        bool GetSoftwareConfiguration(ref string softwareConfiguration);
        bool GetFTPHost(ref string ftpServer);
        bool SetFTPHost(string ftpServer);
        bool SetFlushingMode(int mode);
        bool SetQosValues(int numAudioTrks, int numAncTrks);
        /// <summary>
        /// The IP address start and UDP port start travel as uint both ways, so the getter writes
        /// them back through ref.
        /// </summary>
        bool GetProxyConfiguration(ref uint IPAddressStart, ref uint UDPPortStart);
        bool SetProxyConfiguration(uint IPAddressStart, uint UDPPortStart);
    }
}
