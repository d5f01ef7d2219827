namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Device types; the member name is the DeviceType text of a Device in the SAN XML.
    /// </summary>
    public enum DeviceTypeEnum
    {
        K2Server,
    }
}
