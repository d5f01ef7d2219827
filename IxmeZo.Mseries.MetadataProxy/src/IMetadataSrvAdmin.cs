namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// State of a metadata server, as its clients and the Server Control Panel poll it.
    /// </summary>
    public interface IMetadataSrvAdmin
    {
        bool IsOnline { get; }
        bool IsPrimary { get; }
        bool IsFailoverRunning { get; }
    }
}

namespace IxmeZo.Mseries.MetadataSrvAdmin
{
}
