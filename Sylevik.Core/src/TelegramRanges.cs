/*
 * Holds one fixed, shared list of IPv4 CIDR strings; the read-only wrapper keeps callers from
 * changing it.
 */
using System.Collections.ObjectModel;

namespace Sylevik.Core
{
    /// <summary>
    /// Telegram's IPv4 datacenter address ranges.
    /// </summary>
    public static class TelegramRanges
    {
        public static readonly ReadOnlyCollection<string> V4 = new ReadOnlyCollection<string>(
            new[]
            {
                "149.154.160.0/20", "91.108.4.0/22", "91.108.8.0/22", "91.108.12.0/22",
                "91.108.16.0/22", "91.108.20.0/22", "91.108.56.0/22", "91.105.192.0/23",
                "185.76.151.0/24",
            });
    }
}
