using System;

namespace IxmeZo.Utility.SANConfig.SANServerInterface
{
    /// <summary>
    /// The SAN lock: one host at a time may change a SAN's configuration.
    /// </summary>
    public interface IGateway
    {
        bool Authorize(ref string hostname, out bool accessGranted, out bool isAdmin);
        void Renew(TimeSpan duration);
        void Release();
        bool CheckLogin();
    }
}
