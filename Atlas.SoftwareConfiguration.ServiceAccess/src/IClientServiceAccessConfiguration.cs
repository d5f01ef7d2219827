/*
 * Contract for checking that a named client endpoint is configured with a host.
 */
using System.ServiceModel.Configuration;

namespace Atlas.SoftwareConfiguration.ServiceAccess
{
    public interface IClientServiceAccessConfiguration
    {
        bool VerifyEndpointConfiguration(string endPointName);
    }
}
