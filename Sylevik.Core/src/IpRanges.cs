using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// Validating parser for the server's IP-range snapshot.
    ///
    /// It returns a snapshot or a rejection, and never an error: the body is untrusted input,
    /// so the caller decides what rejection means.
    ///
    /// Only IPv4 entries make it into the snapshot; IPv6 entries are validated and counted.
    /// </summary>
    public static class IpRanges
    {
        /// <summary>
        /// Compared as dropped * 100 &gt; 5 * total, so with 1000 entries 50 drops still pass and
        /// 51 reject.
        /// </summary>
        public const int MaxResponseBytes = 2097152; // 2 MiB
        public const int MaxEntriesPerFamily = 50000;
        public const long MaxV4Addresses = 100000000L; // 10^8
        public const int MaxDroppedPercent = 5;
        public const int WidestV4Prefix = 8;
        public const int WidestV6Prefix = 16;
        public const int TtlDefaultS = 21600;
        public const int TtlMinS = 3600;
        public const int TtlMaxS = 86400;
        public const int MaxVersionLength = 64;

        public const string ReasonCoverage = "coverage";
        public const string ReasonTooManyBad = "too_many_bad";
        public const string ReasonBadBody = "bad_body";

        public const string DropHostBits = "host_bits";
        public const string DropPrefixTooWide = "prefix_too_wide";
        public const string DropPrivate = "private";
        public const string DropBadForm = "bad_form";

        public static int ClampTtl(int? ttlSeconds)
        {
            // A missing value gets the default of 21600. Any other value is bounded to [3600,
            // 86400]: 600 becomes 3600, and 100000 becomes 86400.
            if (ttlSeconds == null) return TtlDefaultS;
            var value = ttlSeconds.Value;
            if (value < TtlMinS) return TtlMinS;
            return value > TtlMaxS ? TtlMaxS : value;
        }

        public static bool IsValidVersion(string version)
        {
            if (string.IsNullOrEmpty(version) || version.Length > MaxVersionLength) return false;
            // Only ASCII letters, digits, '_' and '-' pass, so no character of a valid version
            // needs escaping in a URL query.
            foreach (var rune in version)
            {
                var ok = (rune >= 'a' && rune <= 'z') || (rune >= 'A' && rune <= 'Z')
                    || (rune >= '0' && rune <= '9') || rune == '_' || rune == '-';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// The query-string form of the installed version: the value, trimmed, or null if there
        /// is none. An empty or over-length one names none.
        /// </summary>
        public static string ParseRev(object value)
        {
            // A non-string value gives null, like a missing one. Trimming comes first, so "  abc
            // " yields "abc", and the length limit applies to the trimmed text.
            var text = (value as string)?.Trim();
            if (string.IsNullOrEmpty(text) || text.Length > MaxVersionLength) return null;
            foreach (var character in text)
            {
                // An embedded space or control character makes two values spell the same number.
                if (char.IsWhiteSpace(character) || char.IsControl(character)) return null;
            }
            return text;
        }

        public static IpRangesParseResult Parse(string body)
        {
            Dictionary<string, object> root;
            try
            {
                // A null body never reaches the JSON parser. Valid JSON that is not an object,
                // such as an array or a string, also ends up null and is rejected below.
                root = body == null ? null : Json.Parse(body) as Dictionary<string, object>;
            }
            catch (Exception)
            {
                // NotJson marks text that did not parse at all. JSON of the wrong shape gets the
                // same reason without the flag.
                var rejected = BadBody(); rejected.NotJson = true; return rejected;
            }
            if (root == null) return BadBody();

            var version = Json.GetString(root, "version");
            if (!IsValidVersion(version)) return BadBody();
            object v4Raw, v6Raw;
            // "v4" is required, even if empty. A missing "v6" counts as an empty list, but a "v6"
            // that is present and not a list rejects the whole body.
            if (!root.TryGetValue("v4", out v4Raw)) return BadBody();
            if (!(v4Raw is List<object> v4)) return BadBody();
            if (!root.TryGetValue("v6", out v6Raw)) v6Raw = new List<object>();
            if (!(v6Raw is List<object> v6)) return BadBody();

            // Size before any per-entry work, so a hostile body costs a counter and stops.
            if (v4.Count > MaxEntriesPerFamily || v6.Count > MaxEntriesPerFamily)
                return BadBody();

            var dropped = new Dictionary<string, int>(StringComparer.Ordinal);
            var kept = new List<string>();
            var keptBlocks = new List<Cidr>();
            // One set serves both families. Keys carry a "4|" or "6|" prefix and lowercase hex, so
            // "2001:DB8::/32" and "2001:db8::/32" count as one entry.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in v4)
            {
                Cidr block;
                var problem = Check(raw, false, out block);
                if (problem != null) { Count(dropped, problem); continue; }
                if (!seen.Add(block.Key)) continue; // a duplicate is nothing to drop
                kept.Add(block.Text);
                keptBlocks.Add(block);
            }
            // Coverage is the size of the union, not the sum of how wide each entry claims to be:
            // the two differ as soon as any block is covered twice.
            var coverage = V4Coverage(keptBlocks);
            // IPv6 entries are only validated and counted. None of them reach the snapshot or the
            // coverage figure.
            var keptV6 = 0;
            foreach (var raw in v6)
            {
                Cidr block;
                var problem = Check(raw, true, out block);
                if (problem != null) { Count(dropped, problem); continue; }
                if (!seen.Add(block.Key)) continue; // a duplicate is nothing to drop
                keptV6++;
            }

            // The total counts every entry as sent, including duplicates and dropped ones.
            var total = v4.Count + v6.Count;
            var droppedCount = 0;
            foreach (var entry in dropped) droppedCount += entry.Value;

            // This is checked before coverage, so a body failing both reports too_many_bad. Two
            // empty lists pass both checks and give an accepted, empty snapshot.
            if ((long)droppedCount * 100L > (long)MaxDroppedPercent * total)
                return new IpRangesParseResult(
                    IpRangesVerdict.Reject, ReasonTooManyBad, version, dropped, coverage, null);
            // Exactly 10^8 is still accepted. Five distinct /8 blocks cover 83,886,080 addresses
            // and pass; six cover 100,663,296 and reject.
            if (coverage > MaxV4Addresses)
                return new IpRangesParseResult(
                    IpRangesVerdict.Reject, ReasonCoverage, version, dropped, coverage, null);

            // country and updatedAt are passed through without checks here.
            var snapshot = new IpRangesSnapshot(
                version,
                Json.GetString(root, "country"),
                Json.GetString(root, "updatedAt"),
                ClampTtl(Json.GetNullableInt(root, "ttlSeconds")),
                kept, keptV6, coverage);
            return new IpRangesParseResult(
                IpRangesVerdict.Accept, null, version, dropped, coverage, snapshot);
        }

        private static IpRangesParseResult BadBody()
        {
            // A bad body has no version, no drop counts (null, not empty) and zero coverage.
            return new IpRangesParseResult(
                IpRangesVerdict.Reject, ReasonBadBody, null, null, 0L, null);
        }

        /// <summary>
        /// Address space that is never taken from the server: private, shared, loopback,
        /// link-local, multicast, reserved and "this network" blocks, plus the IPv6 unique-local,
        /// link-local and loopback ones. An entry inside one of these is dropped as "private".
        /// </summary>
        public static readonly ReadOnlyCollection<string> PrivateBlocks =
            new ReadOnlyCollection<string>(new[]
            {
                "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "127.0.0.0/8",
                "100.64.0.0/10", "169.254.0.0/16", "224.0.0.0/4", "240.0.0.0/4", "0.0.0.0/8",
                "fc00::/7", "fe80::/10", "::1/128",
            });

        // security-relevant
        private static readonly List<Cidr> PrivateCidrs = ParseBlocks(PrivateBlocks);

        /// <summary>Parse a fixed list's entries; entries that do not parse are dropped.</summary>
        private static List<Cidr> ParseBlocks(IEnumerable<string> texts)
        {
            // Runs from the static initializer of PrivateCidrs, which must stay below
            // PrivateBlocks. Initializers run in textual order, and a null list would throw here.
            var list = new List<Cidr>();
            foreach (var text in texts)
            {
                // The family is picked by the presence of ':'. An entry that does not parse is
                // left out without an error, so a typo in a fixed list silently narrows it.
                var block = Cidr.TryParse(text, text.IndexOf(':') >= 0);
                if (block != null) list.Add(block);
            }
            return list;
        }

        /// <summary>
        /// Distinct IPv4 addresses the blocks cover together. Overlaps count once, so listing
        /// the same range several times does not inflate the total.
        /// </summary>
        internal static long V4Coverage(IEnumerable<Cidr> nets)
        {
            var starts = new List<long>();
            var ends = new List<long>();
            foreach (var cidr in nets)
            {
                // Null and IPv6 blocks add nothing. Host bits are not cleared here; entries coming
                // from Parse have none, because Check drops them.
                if (cidr == null || cidr.Bytes.Length != 4) continue;
                var start = ((long)cidr.Bytes[0] << 24) | ((long)cidr.Bytes[1] << 16)
                          | ((long)cidr.Bytes[2] << 8) | cidr.Bytes[3];
                // A block holds 2^(32 - bits) addresses: a /32 is 1, a /24 is 256, and even a /0
                // fits in a long.
                var size = 1L << (32 - cidr.Bits);
                starts.Add(start);
                ends.Add(start + size);
            }
            var startOrder = starts.ToArray();
            var endOrder = ends.ToArray();
            // Blocks with equal starts may come out in either order; SumUnion gives the same total
            // both ways.
            Array.Sort(startOrder, endOrder); // ends follow their starts
            return SumUnion(startOrder, endOrder);
        }

        /// <summary>
        /// Sum the union of intervals given by their sorted start array and a parallel end
        /// array. Walking in start order, each interval either extends the running end, falls
        /// entirely inside it (no coverage added), or begins a fresh run past everything counted
        /// so far. The highest end seen so far makes that a single comparison per interval.
        /// </summary>
        private static long SumUnion(long[] keys, long[] items)
        {
            long total = 0;
            // -1 lies below every start, so the first interval is counted in full.
            long end = -1;
            for (var index = 0; index < keys.Length; index++)
            {
                if (items[index] <= end) continue;
                // An interval starting at or after the running end adds its full width, so
                // adjacent blocks lose nothing. Example: [0,256), [128,512) and [1024,1280) add
                // 256, 256 and 256, for 768 in all.
                total += keys[index] >= end ? items[index] - keys[index] : items[index] - end;
                // end only grows, since intervals ending at or below it were skipped.
                end = items[index];
            }
            return total;
        }

        /// <summary>
        /// The IPv4 CIDRs of <paramref name="networks"/> minus those of <paramref name="remove"/>.
        /// Entries that do not parse, or that no removal touches, are kept as given; the others
        /// are split into canonical pieces outside every removal. Never returns null.
        /// </summary>
        public static IList<string> SubtractV4(
            IList<string> networks, IList<string> remove)
        {
            var removalSpans = new List<KeyValuePair<long, long>>();
            // A null list removes nothing, and removal entries that do not parse are ignored.
            foreach (var text in remove ?? new string[0])
            {
                var block = Cidr.TryParse(text, false);
                if (block != null) removalSpans.Add(SpanOf(block));
            }

            var result = new List<string>();
            foreach (var text in networks ?? new string[0])
            {
                var block = Cidr.TryParse(text, false);
                // The caller's text is kept verbatim here, including any host bits. Only split
                // entries are rewritten in canonical form.
                if (block == null || removalSpans.Count == 0) { result.Add(text); continue; }
                var span = SpanOf(block);
                if (!Overlaps(removalSpans, span.Key, span.Value)) { result.Add(text); continue; }
                AppendOutside(result, span.Key, block.Bits, removalSpans);
            }
            return result;
        }

        private static bool Overlaps(
            List<KeyValuePair<long, long>> cuts, long start, long end)
        {
            foreach (var cut in cuts)
            {
                // Spans are half-open: [0,256) and [256,512) touch but do not overlap.
                if (cut.Key < end && start < cut.Value) return true;
            }
            return false;
        }

        /// <summary>Interval [start, end) of a parsed IPv4 CIDR, host bits cleared.</summary>
        private static KeyValuePair<long, long> SpanOf(Cidr cidr)
        {
            var b = cidr.Bytes;
            var start = (((long)b[0]) << 24) | (((long)b[1]) << 16) | (((long)b[2]) << 8) | (uint)b[3];
            start &= ~((1L << (32 - cidr.Bits)) - 1);
            return new KeyValuePair<long, long>(start, start + (1L << (32 - cidr.Bits)));
        }

        /// <summary>
        /// Emit the canonical <c>a.b.c.d/bits</c> pieces of [start, start + size(bits)) not
        /// overlapping any cut, by splitting into halves while a half is still partly cut.
        /// start must be aligned to its own width. In-order: the lower half is emitted before the upper.
        /// </summary>
        private static void AppendOutside(
            List<string> result, long start, int bits,
            List<KeyValuePair<long, long>> cuts)
        {
            var end = start + (1L << (32 - bits));
            foreach (var cut in cuts)
            {
                // This is checked first, so a piece that is wholly removed emits nothing, whatever
                // its width.
                if (cut.Key <= start && end <= cut.Value) return; // fully inside a removed block
            }
            // A /32 that got past the check above cannot be only partly cut, so the recursion
            // stops by /32 at the latest.
            if (bits == 32 || !Overlaps(cuts, start, end))
            {
                result.Add(
                    ((start >> 24) & 255).ToString(CultureInfo.InvariantCulture) + "." +
                    ((start >> 16) & 255).ToString(CultureInfo.InvariantCulture) + "." +
                    ((start >> 8) & 255).ToString(CultureInfo.InvariantCulture) + "." +
                    (start & 255).ToString(CultureInfo.InvariantCulture) + "/" +
                    bits.ToString(CultureInfo.InvariantCulture));
                return;
            }
            AppendOutside(result, start, bits + 1, cuts);
            // The upper half starts half a width further on; for a /22 that is 2^9 = 512
            // addresses.
            AppendOutside(result, start + (1L << (31 - bits)), bits + 1, cuts);
        }

        /// <summary>null when the entry is kept, otherwise the reason it is counted under.</summary>
        private static string Check(object entry, bool v6, out Cidr cidr)
        {
            cidr = null;
            var text = entry as string;
            // A non-string entry, such as a number, null or an object, counts as bad_form.
            if (text == null) return DropBadForm;
            cidr = Cidr.TryParse(text, v6);
            if (cidr == null) return DropBadForm;
            if (cidr.HasHostBits) return DropHostBits;
            foreach (var privateBlock in PrivateCidrs)
            {
                if (privateBlock.Covers(cidr)) return DropPrivate;
            }
            return cidr.Bits < (v6 ? WidestV6Prefix : WidestV4Prefix) ? DropPrefixTooWide : null;
        }

        private static void Count(Dictionary<string, int> dropped, string kind)
        {
            int count;
            // A missing key leaves count at 0, so the first drop stores 1.
            dropped.TryGetValue(kind, out count);
            dropped[kind] = count + 1;
        }

        /// <summary>
        /// Strict CIDR parsing: decimal IPv4 or hex IPv6 with a prefix. No zone identifiers and
        /// no leading zeros in IPv4 octets or the prefix; set host bits are reported by
        /// <see cref="HasHostBits"/>.
        /// </summary>
        internal sealed class Cidr
        {
            private Cidr(byte[] bytes, int bits)
            {
                Bytes = bytes;
                Bits = bits;
            }

            public byte[] Bytes { get; private set; }
            public int Bits { get; private set; }
            public string Key
            {
                get
                {
                    var sb = new StringBuilder(Bytes.Length * 2 + 8);
                    sb.Append(Bytes.Length == 4 ? "4|" : "6|");
                    foreach (var b in Bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                    return sb.Append('/').Append(Bits.ToString(CultureInfo.InvariantCulture)).ToString();
                }
            }

            public string Text
            {
                // IPv6 blocks are written in their key form.
                get
                {
                    if (Bytes.Length != 4) return Key;
                    // Plain decimal octets, the same spelling ParseV4 accepts back.
                    return Bytes[0].ToString(CultureInfo.InvariantCulture) + "." +
                        Bytes[1].ToString(CultureInfo.InvariantCulture) + "." +
                        Bytes[2].ToString(CultureInfo.InvariantCulture) + "." +
                        Bytes[3].ToString(CultureInfo.InvariantCulture) + "/" +
                        Bits.ToString(CultureInfo.InvariantCulture);
                }
            }

            public bool HasHostBits
            {
                get
                {
                    for (var index = 0; index < Bytes.Length; index++)
                    {
                        var bits = Bits - index * 8;
                        var mask = bits >= 8 ? 0xFF : bits <= 0 ? 0 : (0xFF << (8 - bits)) & 0xFF;
                        if ((Bytes[index] & ~mask & 0xFF) != 0) return true;
                    }
                    return false;
                }
            }

            public bool Covers(Cidr inner)
            {
                // The families must match, and the inner prefix must be at least as long as this
                // one.
                if (inner.Bytes.Length != Bytes.Length || inner.Bits < Bits) return false;
                for (var index = 0; index < Bytes.Length; index++)
                {
                    var bits = Bits - index * 8;
                    // Nothing past the outer prefix is compared, so a /0 covers its whole family.
                    if (bits <= 0) return true;
                    var mask = bits >= 8 ? 0xFF : (0xFF << (8 - bits)) & 0xFF;
                    if ((inner.Bytes[index] & mask) != (Bytes[index] & mask)) return false;
                }
                return true;
            }

            public static Cidr TryParse(string text, bool v6)
            {
                if (string.IsNullOrEmpty(text)) return null;
                var slash = text.IndexOf('/');
                // Exactly one '/' is allowed, and not at the start.
                if (slash <= 0 || slash != text.LastIndexOf('/')) return null;
                var prefixText = text.Substring(slash + 1);
                int bits;
                // The prefix has at most two digits for IPv4 and three for IPv6, with no leading
                // zero: "/0" passes, "/08" does not.
                if (!TryParseDecimal(prefixText, v6 ? 3 : 2, out bits)) return null;
                var bytes = v6 ? ParseV6(text.Substring(0, slash)) : ParseV4(text.Substring(0, slash));
                // The prefix is capped at the address width, so "/33" on IPv4 and "/129" on IPv6
                // are refused.
                if (bytes == null || bits > bytes.Length * 8) return null;
                return new Cidr(bytes, bits);
            }

            private static bool TryParseDecimal(string text, int maxDigits, out int value)
            {
                value = 0;
                // "0" alone is allowed, but "00" and "01" are not. At most three digits means the
                // value stays below 1000.
                if (string.IsNullOrEmpty(text) || text.Length > maxDigits
                    || (text.Length > 1 && text[0] == '0')) return false;
                foreach (var rune in text)
                {
                    if (rune < '0' || rune > '9') return false;
                    value = value * 10 + (rune - '0');
                }
                return true;
            }

            private static byte[] ParseV4(string text)
            {
                var parts = text.Split('.');
                // Exactly four dot-separated parts are needed. An empty part, as in "1..2.3",
                // fails the digit check.
                if (parts.Length != 4) return null;
                var bytes = new byte[4];
                for (var index = 0; index < 4; index++)
                {
                    int octet;
                    // No leading zeros are allowed, so every IPv4 address has a single spelling.
                    if (!TryParseDecimal(parts[index], 3, out octet) || octet > 255) return null;
                    bytes[index] = (byte)octet;
                }
                return bytes;
            }

            private static byte[] ParseV6(string text)
            {
                // The 64-character cap is shared with versions; the longest IPv6 text, full groups
                // with an embedded IPv4, is 45 characters. Requiring ':' refuses plain IPv4 in the
                // IPv6 list.
                if (text.Length == 0 || text.Length > MaxVersionLength || text.IndexOf(':') < 0)
                    return null;

                var standing = text;
                if (standing.IndexOf('.') >= 0)
                {
                    // Embedded IPv4 ("::ffff:1.2.3.4") folds into two hex groups.
                    var last = standing.LastIndexOf(':');
                    var v4 = ParseV4Plain(standing.Substring(last + 1));
                    if (v4 == null) return null;
                    standing = standing.Substring(0, last + 1) +
                        ((v4[0] << 8) | v4[1]).ToString("x", CultureInfo.InvariantCulture) + ":" +
                        ((v4[2] << 8) | v4[3]).ToString("x", CultureInfo.InvariantCulture);
                }

                var marker = standing.IndexOf("::", StringComparison.Ordinal);
                // At most one "::" is allowed. ":::" is refused, since its two occurrences start
                // at different places.
                if (marker >= 0 && marker != standing.LastIndexOf("::", StringComparison.Ordinal))
                    return null;
                List<int> groups;
                if (marker >= 0)
                {
                    var head = HexGroups(standing.Substring(0, marker));
                    var tail = HexGroups(standing.Substring(marker + 2));
                    // "::" must stand for at least one zero group, so at most seven explicit
                    // groups may surround it. "::1" pads seven zero groups before the 1.
                    if (head == null || tail == null || head.Count + tail.Count > 7) return null;
                    groups = new List<int>(head);
                    for (var pad = 0; pad < 8 - head.Count - tail.Count; pad++) groups.Add(0);
                    groups.AddRange(tail);
                }
                else
                {
                    groups = HexGroups(standing);
                    // Without "::", exactly eight groups are needed.
                    if (groups == null || groups.Count != 8) return null;
                }

                var bytes = new byte[16];
                for (var index = 0; index < 8; index++)
                {
                    // Each group is stored big-endian, high byte first.
                    bytes[index * 2] = (byte)(groups[index] >> 8);
                    bytes[index * 2 + 1] = (byte)(groups[index] & 0xFF);
                }
                // IPv4-mapped addresses are refused, so IPv4 space cannot enter as IPv6.
                var mapped = true;
                for (var index = 0; index < 10; index++)
                    if (bytes[index] != 0) { mapped = false; break; }
                if (mapped && bytes[10] == 0xFF && bytes[11] == 0xFF) return null;
                return bytes;
            }

            private static byte[] ParseV4Plain(string text)
            {
                var parts = text.Split('.');
                if (parts.Length != 4) return null;
                var bytes = new byte[4];
                for (var index = 0; index < 4; index++)
                {
                    var part = parts[index];
                    if (part.Length == 0 || part.Length > 3) return null;
                    int octet = 0;
                    foreach (var rune in part)
                    {
                        if (rune < '0' || rune > '9') return null;
                        octet = octet * 10 + (rune - '0');
                    }
                    if (octet > 255) return null;
                    bytes[index] = (byte)octet;
                }
                return bytes;
            }

            private static List<int> HexGroups(string text)
            {
                var groups = new List<int>();
                if (text.Length == 0) return groups;
                foreach (var part in text.Split(':'))
                {
                    // Each group has one to four hex digits, so its value never exceeds 0xFFFF. A
                    // zone suffix such as "%eth0" fails as a non-hex character.
                    if (part.Length == 0 || part.Length > 4) return null;
                    var value = 0;
                    foreach (var rune in part)
                    {
                        int digit;
                        if (rune >= '0' && rune <= '9') digit = rune - '0';
                        else if (rune >= 'a' && rune <= 'f') digit = rune - 'a' + 10;
                        else if (rune >= 'A' && rune <= 'F') digit = rune - 'A' + 10;
                        else return null;
                        value = value * 16 + digit;
                    }
                    groups.Add(value);
                }
                return groups;
            }
        }
    }
}
