// Stand-in for the K2 server's Gateway object (URI Gateway): the SAN configuration lock of each
// host. It grants the lock to the host that asks while no other host holds it; a lock that is not
// renewed lapses. Sign-in is not checked here beyond the caller having sent its credentials.
using System;
using System.Runtime.Remoting.Messaging;
using IxmeZo.Utility.SANConfig.SANServerInterface;

namespace K2Server
{
    public class Gateway : MarshalByRefObject, IGateway
    {
        const string LockFile = "gateway.lock";
        static readonly TimeSpan LockTime = TimeSpan.FromSeconds(30);
        static readonly object sync = new object();

        /// <summary>
        /// Grants the lock to hostname, or, while another host holds it, answers false with
        /// isAdmin false and the holder's name in hostname.
        /// </summary>
        public bool Authorize(ref string hostname, out bool accessGranted, out bool isAdmin)
        {
            accessGranted = CheckLogin();
            isAdmin = false;
            if (!accessGranted)
                return false;
            lock (sync)
            {
                string holder = Holder();
                if (holder != null && holder != hostname)
                {
                    hostname = holder;
                    return false;
                }
                isAdmin = true;
                Hold(hostname, LockTime);
                return true;
            }
        }

        public void Renew(TimeSpan duration)
        {
            lock (sync)
            {
                string holder = Holder();
                if (holder != null)
                    Hold(holder, duration);
            }
        }

        public void Release()
        {
            lock (sync) { HostState.Delete(LockFile); }
        }

        public bool CheckLogin()
        {
            return CallContext.GetData("UserCredentials") != null;
        }

        /// <summary>
        /// The host holding an unexpired lock, or null.
        /// </summary>
        static string Holder()
        {
            string text = HostState.Read(LockFile);
            if (text == null)
                return null;
            string[] parts = text.Split('|');
            return new DateTime(long.Parse(parts[1])) > DateTime.Now ? parts[0] : null;
        }

        static void Hold(string hostname, TimeSpan duration)
        {
            HostState.Write(LockFile, hostname + "|" + (DateTime.Now + duration).Ticks);
        }
    }
}
