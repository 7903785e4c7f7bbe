using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Sylevik.Core
{
    /// <summary>
    /// Picks the core's local port pair before a start by trying to listen on each candidate pair
    /// on the loopback address. Ports already known to be busy are not tried again.
    /// </summary>
    public static class LocalPortProbe
    {
        public static LocalPorts Pick(int[] busy)
        {
            try
            {
                IList<LocalPortPair> candidates = LocalPortPicker.Candidates;
                int firstBusy = 0;
                for (int i = 0; i < candidates.Count; i++)
                {
                    LocalPortPair pair = candidates[i];
                    int taken = KnownBusy(busy, pair);
                    if (taken == 0) taken = !CanListen(pair.Socks) ? pair.Socks : (!CanListen(pair.Http) ? pair.Http : 0);
                    if (taken == 0)
                    {
                        LocalPorts picked = new LocalPorts(pair, i, firstBusy, false, null, null);
                        return firstBusy > 0 ? picked.WithHolder(HolderOf(firstBusy)) : picked;
                    }
                    if (firstBusy == 0) firstBusy = taken;
                }
                // Every candidate is taken: the default pair is used anyway and the core's own
                // "address already in use" then tells the rest.
                return new LocalPorts(LocalPortPicker.Default, 0, firstBusy, true, HolderOf(firstBusy), null);
            }
            catch (Exception ex)
            {
                return LocalPorts.Fallback(ex.GetType().Name);
            }
        }

        static int KnownBusy(int[] busy, LocalPortPair pair)
        {
            if (busy == null) return 0;
            foreach (int port in busy)
                if (pair.Contains(port)) return port;
            return 0;
        }

        static bool CanListen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                // Without ExclusiveAddressUse a second listener could share the port on Windows
                // and the probe would miss a taker.
                listener.ExclusiveAddressUse = true;
                listener.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                try { listener.Stop(); } catch (SocketException) { }
            }
        }

        static string HolderOf(int port)
        {
            if (port <= 0) return null;
            PortHolderReport report = PortHolder.Find(port);
            return report == null ? null : report.Name;
        }
    }
}
