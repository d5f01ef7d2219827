namespace SystemEx
{
    /// <summary>
    /// Gives the registry path, below the event-log root, that EventLogRegistry reads and writes.
    /// </summary>
    internal interface IRegistryPathProvider
    {
        string RegistryPath { get; }
    }
}
