namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// Removes the configuration a SAN-config object has written on its machine.
    /// </summary>
    public interface IPurge
    {
        bool Purge();
    }
}
