namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// SAN types; the member name is the SANType text of the SAN XML.
    /// </summary>
    public enum SANTypeEnum
    {
        SAN_TYPE_AXIOM_MDC1,
        SAN_TYPE_AXIOM_MDC2,
    }
}
