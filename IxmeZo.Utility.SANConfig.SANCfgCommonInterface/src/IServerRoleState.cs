namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// Turns a server role on or off.
    /// </summary>
    public interface IServerRoleState
    {
        bool Enable();
        bool Disable();
    }
}
