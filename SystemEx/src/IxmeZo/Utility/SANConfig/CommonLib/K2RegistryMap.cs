namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Registry keys (under HKEY_LOCAL_MACHINE) that the SAN configuration objects share.
    /// </summary>
    public class K2RegistryMap
    {
        /// <summary>
        /// Media client settings: FTP host and the FSM1/FSM2 database server slots.
        /// </summary>
        public const string HMLMK2MANREGISTRY = "Software\\IxmeZo Group\\MAN";
    }
}
