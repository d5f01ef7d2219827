namespace IxmeZo.Utility.SANConfig.MxClientInterface
{
    /// <summary>
    /// The system disk's write filter, served as WriteFilterMgr.
    /// </summary>
    public interface IWriteFilter
    {
        bool GetState(ref bool bEnabled);
        bool Enable();
        bool Disable();
    }
}
