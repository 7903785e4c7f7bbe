/*
 * Tears down a connection attempt after a stale-address check. It detaches the tunnel, stops the
 * core, restores the system proxy, then reports whether the attempt's epoch is still current.
 */
using System;
using Sylevik.Core;

namespace Sylevik.App
{
    partial class MainForm
    {
        // Снять туннель после проверки устаревшего адреса; true — попытка всё ещё своя.
        private sealed class StaleAddressCheck
        {
            public MainForm owner;
            public int epoch;

            internal bool TearDown()
            {
                owner.DetachTunnel();
                // A StopCore exception is swallowed so the proxy is still restored.
                try
                {
                    owner.StopCore();
                }
                catch (Exception)
                {
                }
                owner.RestoreSystemProxy("stale-address-check");
                return !owner.IsStale(epoch);
            }
        }
    }
}
