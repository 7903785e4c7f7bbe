using System;
using System.Globalization;
using System.IO;
using System.Text;
using Sylevik.Core;

namespace Sylevik.App.Clock
{
    /// <summary>
    /// Tells a clock that is far behind: earlier than the build that is running, or earlier than
    /// the last time verified against the network. A clock like that makes every secure connection
    /// fail and a paid subscription look expired. Small differences are allowed for
    /// (<see cref="Tolerance"/>), so time zones and a drifting clock never count as broken.
    /// </summary>
    public static class ClockHealth
    {
        public static readonly TimeSpan Tolerance = TimeSpan.FromDays(1);

        private const string LastSeenFile = "clock-last-seen.txt";
        private static DateTime? _buildStamp;

        /// <summary>When the running build was made: the write time of the program file. MinValue when unknown.</summary>
        public static DateTime BuildStampUtc
        {
            get
            {
                if (_buildStamp == null)
                {
                    DateTime stamp = DateTime.MinValue;
                    try
                    {
                        string path = typeof(ClockHealth).Assembly.Location;
                        if (!string.IsNullOrEmpty(path) && File.Exists(path)) stamp = File.GetLastWriteTimeUtc(path);
                    }
                    catch (Exception)
                    {
                        // An unreadable file gives no reference; the build check is then skipped.
                    }
                    _buildStamp = stamp;
                }
                return _buildStamp.Value;
            }
        }

        public static ClockCheck Check(DateTime nowUtc, DateTime buildStampUtc, DateTime? lastSeenUtc)
        {
            if (buildStampUtc != DateTime.MinValue && nowUtc < buildStampUtc - Tolerance)
                return new ClockCheck { Verdict = ClockVerdict.BeforeBuild, LocalNowUtc = nowUtc, ReferenceUtc = buildStampUtc };
            if (lastSeenUtc.HasValue && nowUtc < lastSeenUtc.Value - Tolerance)
                return new ClockCheck { Verdict = ClockVerdict.WentBackwards, LocalNowUtc = nowUtc, ReferenceUtc = lastSeenUtc.Value };
            return new ClockCheck { Verdict = ClockVerdict.Ok, LocalNowUtc = nowUtc, ReferenceUtc = buildStampUtc };
        }

        /// <summary>The check of this machine's clock right now.</summary>
        public static ClockCheck Inspect()
        {
            return Check(DateTime.UtcNow, BuildStampUtc, ReadLastSeen());
        }

        /// <summary>The last time verified against the network; null when none was kept.</summary>
        public static DateTime? ReadLastSeen()
        {
            try
            {
                string path = Path.Combine(AppPaths.DataDir, LastSeenFile);
                if (!File.Exists(path)) return null;
                DateTime value;
                return DateTime.TryParseExact(File.ReadAllText(path, Encoding.UTF8).Trim(), "o", CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out value) ? value.ToUniversalTime() : (DateTime?)null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Keeps <paramref name="utc"/> as the new baseline. Only a time verified against the
        /// network may become one: the machine's own reading is what is being judged.</summary>
        public static void WriteLastSeen(DateTime utc, bool verified)
        {
            if (!verified) return;
            AtomicFile.WriteAllText(Path.Combine(AppPaths.DataDir, LastSeenFile),
                utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture), new UTF8Encoding(false));
        }
    }
}
