namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Element names of the configuration XML exchanged with the configuration application.
    /// </summary>
    public class XmlElementToken
    {
        public const string SOFTWARE_CONFIGURATION = "SoftwareConfiguration";
    }
}
