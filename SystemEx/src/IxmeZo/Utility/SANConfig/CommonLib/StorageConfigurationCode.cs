namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Exit code of the Storage Utility (StorageUtility.exe), which the configuration application
    /// reads when the utility ends: what the user changed on the storage while it ran.
    /// </summary>
    public enum StorageConfigurationCode
    {
        NoChange = 0,
        Failure = 1,
        FileSysChanged = 2,
        FileSysConfigChange = 3,
        FileRestripedChanged = 4,
        ToeSlotChangeOnly = 5,
        StripeGroupChangeOkay = 6
    }
}
