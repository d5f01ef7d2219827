/*
 * Contract for reading and changing a service address and getting its composed URL.
 */
namespace Atlas.SoftwareConfiguration.ServiceAccess
{
    public interface IServiceConfiguration
    {
        /// <summary>
        /// Read-only, because it is derived from the four settable parts.
        /// </summary>
        string CompleteServiceURL { get; }

        string ServicePath { get; set; }
        string ServiceHostName { get; set; }
        string PortNumber { get; set; }
        string Binding { get; set; }
    }
}
