/*
 * Reject codes for bypass entries as lowercase snake-case strings, plus two delegates that let
 * callers supply address sources and a resolver over them.
 */
using System.Collections.Generic;
using System.Net;

namespace Sylevik.Core {
    /// <summary>
    /// Seven of the nine codes start with zone_, one for each zone rule an entry can break.
    /// </summary>
    public static class BypassEntryRejects {
        public const string Empty = "empty";
        public const string BadDomain = "bad_domain";
        public const string ZoneWithoutStar = "zone_without_star";
        public const string ZoneMultiLevel = "zone_multi_level";
        public const string ZoneNoLetter = "zone_no_letter";
        public const string ZoneBadLabel = "zone_bad_label";
        public const string ZoneNotAscii = "zone_not_ascii";
        public const string ZoneExact = "zone_exact";
        public const string ZoneInKeep = "zone_in_keep";
    }

    /// <summary>
    /// Takes the host and the source list and returns a single address.
    /// </summary>
    public delegate IPAddress BypassNameResolver(string host, IList<IPAddress> sources);

    public delegate IList<IPAddress> BypassSources();
}
