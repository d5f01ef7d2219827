using System;
using System.Threading;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// Acts on a change of the redundant pair's state as the failover monitor reports it: the server
    /// whose file system or switch link fails gives up the primary role (the SNFS file system
    /// server is stopped so the peer's takes over); the server that stays healthy while its peer
    /// fails becomes primary; when both fail, this server stops after the power-down delay.
    /// </summary>
    class FailoverActionControl
    {
        private FailoverMonitor _monitor;
        private int _powerDownDelay;

        public FailoverActionControl(FailoverMonitor monitor, int powerDownDelay)
        {
            _monitor = monitor;
            _powerDownDelay = powerDownDelay;
        }

        public void HandleRedundancyGain()
        {
            LogAccess.Trace("Redundancy regained; this server is {0}", _monitor.IsLocalFsmOk() ? "ok" : "not ok");
            _monitor.AdjustReattempts();
        }

        /// <param name="localOk">this server's file system and switch link are ok</param>
        /// <param name="peerOk">the peer server is ok</param>
        public void HandleRedundancyLoss(bool localOk, bool peerOk)
        {
            if (localOk && !peerOk)
            {
                LogAccess.Trace("Peer server lost: taking over as primary");
                _monitor.SetActiveServer(true);
            }
            else if (!localOk && peerOk)
            {
                LogAccess.Trace("Local server not ok: handing the primary role to the peer");
                _monitor.SetActiveServer(false);
                Relinquish();
            }
            else if (!localOk)
            {
                LogAccess.Trace("Local and peer servers not ok: stopping in {0} s", _powerDownDelay);
                if (!_monitor.GetExitEvent().WaitOne(_powerDownDelay * 1000, false) && !_monitor.IsLocalFsmOk())
                {
                    _monitor.SetActiveServer(false);
                    Relinquish();
                }
            }
            _monitor.AdjustReattempts();
        }

        /// <summary>
        /// Stops the local file system services so the peer's take over; a failure is logged.
        /// </summary>
        private void Relinquish()
        {
            try
            {
                _monitor.GetFssMon().RelinquishRedundancy();
            }
            catch (Exception e)
            {
                LogAccess.WarningMsg("Could not stop the file system services: {0}", e.Message);
            }
        }
    }
}
