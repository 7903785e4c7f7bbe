using System;
using System.Globalization;

namespace Sylevik.Core {
    /// <summary>
    /// The local note about the email gate: the state, when it was set, the account,
    /// and for "deferred" the tariff's end and whether the user was already paid.
    /// Stored format (if the text is missing or unreadable, Parse returns null):
    ///     "&lt;state&gt;|&lt;utc-ticks&gt;|&lt;account-id&gt;|&lt;expire-before-utc-ticks or 0&gt;|&lt;prev-paid 0/1&gt;"
    /// Pure: strings and DateTimes only, no file access, no UI.
    /// </summary>
    public sealed class EmailGateMark {
        /// <summary>
        /// SpecifyKind only relabels the value as UTC and does not convert it, so callers must
        /// already pass UTC. A null account is stored as "", meaning no account.
        /// </summary>
        public EmailGateMark(EmailGateState state, DateTime atUtc, string account, DateTime? expireBeforeUtc, bool prevPaid) {
            State = state;
            AtUtc = DateTime.SpecifyKind(atUtc, DateTimeKind.Utc);
            Account = account ?? string.Empty;
            ExpireBeforeUtc = expireBeforeUtc == null ? (DateTime?)null : DateTime.SpecifyKind(expireBeforeUtc.Value, DateTimeKind.Utc);
            PrevPaid = prevPaid;
        }

        public EmailGateState State { get; private set; }
        public DateTime AtUtc { get; private set; }
        /// <summary>Account id as the shell saw it ("" = no account at the time of
        /// paying). Advance checks against it: the mark works for one account.</summary>
        public string Account { get; private set; }
        /// <summary>End of the tariff the mark was set for; null when unknown.</summary>
        public DateTime? ExpireBeforeUtc { get; private set; }
        /// <summary>
        /// When true, the mark can still show the panel but never blocks a connect.
        /// </summary>
        public bool PrevPaid { get; private set; }

        /// <summary>
        /// Keeps the set moment, account, tariff end and PrevPaid; only the state changes.
        /// Promotion to required therefore does not restart the clock.
        /// </summary>
        internal EmailGateMark With(EmailGateState state) {
            return new EmailGateMark(state, AtUtc, Account, ExpireBeforeUtc, PrevPaid);
        }

        public string ToStored() {
            // A missing tariff end is written as 0; the separator is stripped from the account.
            return (State == EmailGateState.Required ? "required" : "deferred")
                + "|" + AtUtc.Ticks.ToString(CultureInfo.InvariantCulture)
                + "|" + (Account ?? string.Empty).Replace("|", string.Empty)
                + "|" + (ExpireBeforeUtc == null ? 0L : ExpireBeforeUtc.Value.Ticks).ToString(CultureInfo.InvariantCulture)
                + "|" + (PrevPaid ? "1" : "0");
        }

        /// <summary>null = unreadable.</summary>
        public static EmailGateMark Parse(string stored) {
            if (string.IsNullOrEmpty(stored)) return null;
            // The account has "|" stripped on write, so a stored text always splits into exactly
            // five fields. Any other count means the text is unreadable.
            var parts = stored.Split(new[] { '|' });
            if (parts.Length != 5) return null;
            EmailGateState state;
            if (string.Equals(parts[0], "deferred", StringComparison.Ordinal)) state = EmailGateState.Deferred;
            else if (string.Equals(parts[0], "required", StringComparison.Ordinal)) state = EmailGateState.Required;
            else return null;
            long ticksAt, ticksExp;
            // Plain decimal digits only, within the range of DateTime ticks; the set
            // moment must be positive, the tariff end may be 0 (= none).
            if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out ticksAt) || ticksAt <= 0
                || ticksAt > DateTime.MaxValue.Ticks
                || !long.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out ticksExp) || ticksExp < 0 || ticksExp > DateTime.MaxValue.Ticks)
                return null;
            // "0"/"1" only.
            if (parts[4] != "0" && parts[4] != "1") return null;
            // An account that held "|" when written comes back without it, so a later account
            // comparison sees the shortened id.
            return new EmailGateMark(
                state,
                new DateTime(ticksAt, DateTimeKind.Utc),
                parts[2],
                ticksExp == 0 ? (DateTime?)null : new DateTime(ticksExp, DateTimeKind.Utc),
                parts[4] == "1");
        }
    }

    /// <summary>
    /// Facts about a file on disk for diagnostic lines.
    /// </summary>
    public sealed class FileFact {
        public string Name;
        public bool Exists;
        public long Size;
        public string Version;
        public DateTime WriteUtc;
        /// <summary>
        /// Version starts as "" because Describe and Compact read Version.Length, so it must stay
        /// non-null.
        /// </summary>
        public FileFact(string name) { Name = name ?? string.Empty; Version = string.Empty; }
        /// <summary>Diagnostic line for a file that was not checked.</summary>
        public string DescribeUnchecked() {
            return Name + " ?";
        }

        public string Describe() {
            // "—" means checked and absent, while DescribeUnchecked's "?" means not looked at. The
            // two must stay distinct.
            if (!Exists) return Name + " —";
            string v = Name;
            if (Version.Length > 0) v += " " + Version;
            // Example: name "a.dll", version "1.0", size 2048 gives "a.dll 1.0 (2048 Б)". The size
            // is in invariant digits.
            return v + " (" + Size.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Б)";
        }

        /// <summary>Short fingerprint for the log: size, then the full version after "/".</summary>
        public string Compact() {
            if (!Exists) return "no";
            string s = Size.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Example: 2048 with version "1.0" gives "2048/1.0", and with no version just "2048".
            return Version.Length > 0 ? s + "/" + Version : s;
        }

        /// <summary>Compact fingerprint plus the write moment, so a rebuild without a
        /// version change is visible too.</summary>
        public string Fingerprint() {
            // The write moment is in seconds, so two writes within the same second look identical.
            return !Exists ? "no" : Compact() + "@" + WriteUtc.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
