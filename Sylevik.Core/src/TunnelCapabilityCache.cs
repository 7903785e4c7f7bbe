using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// A remembered tunnel verdict as stored in the settings: "v1|Reason|machine stamp|saved UTC".
    /// It holds only for the same machine stamp and within its number of days.
    /// </summary>
    public sealed class TunnelCapabilityCache
    {
        private const string Version = "v1";

        private TunnelCapabilityCache(TunnelBlockReason reason, string stamp, DateTime savedUtc)
        {
            Reason = reason;
            Stamp = stamp;
            SavedUtc = savedUtc;
        }

        public TunnelBlockReason Reason { get; private set; }

        public string Stamp { get; private set; }

        public DateTime SavedUtc { get; private set; }

        public static string Serialize(TunnelBlockReason reason, string stamp, DateTime savedUtc)
        {
            return Version + "|" + reason + "|" + (stamp ?? string.Empty).Replace('|', '/') + "|"
                + savedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null for an empty, foreign or damaged value.
        /// </summary>
        public static TunnelCapabilityCache Parse(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            string[] parts = value.Split('|');
            if (parts.Length != 4 || parts[0] != Version) return null;
            TunnelBlockReason reason;
            if (!Enum.TryParse(parts[1], false, out reason) || !Enum.IsDefined(typeof(TunnelBlockReason), reason)) return null;
            DateTime saved;
            if (!DateTime.TryParse(parts[3], CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out saved)) return null;
            return new TunnelCapabilityCache(reason, parts[2], saved);
        }

        /// <summary>
        /// Fresh for the same stamp, saved no more than ttlDays ago and not in the future (a
        /// clock moved back does not keep a verdict alive).
        /// </summary>
        public bool IsFresh(string stamp, DateTime nowUtc, int ttlDays)
        {
            if (!string.Equals(Stamp, (stamp ?? string.Empty).Replace('|', '/'), StringComparison.Ordinal)) return false;
            TimeSpan age = nowUtc.ToUniversalTime() - SavedUtc;
            return age >= TimeSpan.Zero && age < TimeSpan.FromDays(ttlDays);
        }
    }
}
