namespace IxmeZo.Utility.SANConfig.iScsiClientInterface
{
    /// <summary>
    /// The iSCSI initiator of a client, served as iScsiInitiator.
    /// </summary>
    public interface IiScsiInitiatorConfiguration
    {
        bool AddIScsiTargetPortal(string targetIp, int targetSocket, bool isPrimary);
        bool DeleteIScsiTargetPortal(string targetIp, int targetSocket);
        bool PurgeInitiatorConfiguration();
    }
}
