using System;

namespace Sylevik.Core {
    public static class EmailAfterPay {
        /// <summary>After this many minutes a "deferred" mark is cleared, once a server
        /// status is known.</summary>
        public const int DeferredClearAfterMinutes = 77;

        /// <summary>Upper bound for the life of a deferred mark (one week), even without
        /// a server status.</summary>
        public const int DeferredMaxMinutes = 10080; // one week

        /// <summary>Connect source: the user pressed the Connect button.</summary>
        public const string SourceManual = "manual";
        /// <summary>Connect source: autostart connect.</summary>
        public const string SourceAutostart = "autostart";
        /// <summary>Connect source: reconnect after the connection was dropped.</summary>
        public const string SourceReconnect = "reconnect";
        /// <summary>Connect source: any other automatic connect.</summary>
        public const string SourceAuto = "auto";
        /// <summary>Connect source: connect after installing an update and restarting.</summary>
        public const string SourceAfterUpdate = "after_update";
        /// <summary>Log line when payment falls back to asking for an email.</summary>
        public const string NeedEmailFallbackLine = "pay_email_fallback reason=need_email";

        /// <summary>Log line when the receipt email was typed.</summary>
        public const string ReceiptTypedLine = "funnel step=receipt_email result=typed";

        /// <summary>Reason used when a connect is skipped by the email gate.</summary>
        public const string ConnectSkippedReason = "email_required";

        /// <summary>The word of the choice for log lines.</summary>
        public static string Word(EmailBeforePay value) {
            switch (value) {
            case EmailBeforePay.Skip: return "skip";
            case EmailBeforePay.Defer: return "defer";
            case EmailBeforePay.Ask: return "ask";
            default: return "check_typed";
            }
        }

        /// <summary>What to do about the email before paying.</summary>
        public static EmailBeforePay BeforePay(bool emailKnown, bool hasSession, bool signedOutBarrier, bool serverAskedEmail, bool typedEmail) {
            // The server already demanded an email: ask.
            if (serverAskedEmail) return EmailBeforePay.Ask;
            // The server's demand is checked first, so it wins even when an email is already
            // known.
            if (emailKnown) return EmailBeforePay.Skip;
            // An email was typed but is not confirmed yet: check it instead of interrupting.
            if (typedEmail) return EmailBeforePay.CheckTyped;
            // Signed out with no session: ask.
            if (!hasSession && signedOutBarrier) return EmailBeforePay.Ask;
            // Otherwise the user without an email may pay and is asked later.
            return EmailBeforePay.Defer;
        }

        /// <summary>Unknown source word = manual.</summary>
        public static string Source(string word) {
            // Matching is exact and ordinal, so null, "" or "Manual" become manual, which is a
            // source that can block.
            if (word == SourceManual || word == SourceAutostart || word == SourceReconnect || word == SourceAuto || word == SourceAfterUpdate) return word;
            return SourceManual;
        }

        /// <summary>Whether the server reports the payment: status "active" and, when the
        /// mark knows the tariff end, an expiry beyond it.</summary>
        public static bool MePaid(EmailGateMark mark, string meStatus, DateTime? meExpireAtUtc) {
            // The status match is case-sensitive, so "Active" does not count as paid.
            if (mark == null || !string.Equals(meStatus, "active", StringComparison.Ordinal)) return false;
            if (mark.ExpireBeforeUtc == null) return true;
            // Strictly later than the old end: an expiry equal to it means the new payment has not
            // landed yet.
            return meExpireAtUtc != null && meExpireAtUtc.Value.ToUniversalTime() > mark.ExpireBeforeUtc.Value;
        }

        /// <summary>Moves a mark on: null = the mark is gone, otherwise the mark in its
        /// current state (deferred/required).
        /// <paramref name="nowUtc"/> is this PC's clock.</summary>
        public static EmailGateMark Advance(EmailGateMark mark, DateTime nowUtc, string accountId, string meStatus, DateTime? meExpireAtUtc, bool? hasEmail, bool emailKnown, bool successScreen) {
            if (mark == null) return null;
            // An account switch never keeps the mark.
            if (!string.IsNullOrEmpty(accountId) && !string.IsNullOrEmpty(mark.Account)
                    && !string.Equals(accountId, mark.Account, StringComparison.Ordinal)) return null;
            // Email known: the mark is cleared.
            if (emailKnown || hasEmail == true) return null;
            // A required mark never goes back to deferred.
            if (mark.State == EmailGateState.Required) return mark;
            // Promotion is checked before the time limits, so even an old deferred mark turns
            // required once payment shows.
            if (successScreen || MePaid(mark, meStatus, meExpireAtUtc)) {
                return mark.With(EmailGateState.Required);
            }
            // If the clock moved back, elapsed is negative and the mark is kept.
            double elapsedMinutes = (nowUtc.ToUniversalTime() - mark.AtUtc).TotalMinutes;
            // Any non-null status counts as known. Example: a mark set 77 minutes ago is cleared
            // as soon as a status arrives.
            if (meStatus != null && elapsedMinutes >= DeferredClearAfterMinutes) return null;
            // Strictly greater, so at exactly 10080 minutes the mark still holds.
            if (elapsedMinutes > DeferredMaxMinutes) return null;
            return mark;
        }

        public static EmailGateMark PayCreated(EmailGateMark current, DateTime nowUtc, string accountId, DateTime? expireBeforeUtc, bool prevPaid, bool emailKnown) {
            if (emailKnown) return current; // email known, nothing to mark
            if (current != null && current.State == EmailGateState.Required) return current; // a required mark is not weakened
            // A new deferred mark replaces any older deferred one and restarts its clock at
            // nowUtc.
            return new EmailGateMark(EmailGateState.Deferred, nowUtc, accountId, expireBeforeUtc, prevPaid);
        }

        /// <summary>Whether the email panel is shown: a required mark, no email, and not
        /// in preview.</summary>
        public static bool Panel(EmailGateMark mark, bool emailKnown, bool preview) {
            return mark != null && mark.State == EmailGateState.Required && !emailKnown && !preview;
        }

        /// <summary>Whether a connect from <paramref name="source"/> is blocked: only when
        /// the panel is shown, the user was not already paid, and the connect is manual or
        /// autostart.</summary>
        public static bool BlocksConnect(EmailGateMark mark, string source, bool emailKnown, bool preview) {
            if (!Panel(mark, emailKnown, preview)) return false;
            // A user who was already paid is never cut off by the gate.
            if (mark.PrevPaid) return false;
            string word = Source(source);
            // Reconnect, auto and after_update connects pass even with the panel shown.
            return word == SourceManual || word == SourceAutostart;
        }

        /// <summary>Log lines of the email gate.</summary>
        public static string MarkLine(string mark, string reason) {
            return "email_gate mark=" + mark + " reason=" + reason;
        }

        public static string DeferredLine(string source) {
            return "funnel step=email_deferred source=" + source;
        }

        public static string GateShownLine(string reason) {
            return "funnel step=email_gate result=shown reason=" + reason;
        }

        public static string GateResultLine(string result, string reason) {
            // An empty or null reason drops the reason field entirely.
            return "funnel step=email_gate result=" + result + (string.IsNullOrEmpty(reason) ? string.Empty : " reason=" + reason);
        }
    }
}
