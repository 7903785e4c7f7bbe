/*
 * Small static policies that turn connection state, account status, launch conditions and refresh
 * outcomes into decisions and log lines for the main window. Nearly every method depends only on
 * its arguments. Some consult another policy: the manual-key check uses the subscription-access
 * card for stubs, the cache fallback uses ExpiredSubscriptionPolicy.IsEnded, and the
 * transient-error test uses TrialApi's refresh-error classifier. No class keeps mutable state;
 * they share only constants and read-only intervals.
 */
using System;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    // Что делает нажатие на главную кнопку.
    internal static class DialClickPolicy
    {
        /// <summary>
        /// Log text for the case that SnapshotUnconfirmed reports.
        /// </summary>
        public const string SnapshotUnconfirmedLine = "dial_click decision=connect reason=snapshot_unconfirmed";

        /// <summary>
        /// The checks run in priority order. A disconnect in progress makes the click do nothing,
        /// and a connected or connecting state gives Connect. Sign-out goes to auth, and only a
        /// non-manual-key account whose status is exactly "expired" can reach renew. Example:
        /// Disconnected, signed in, no manual key, "expired" and confirmed gives OpenRenew; the
        /// same with statusConfirmedThisRun false gives Connect. A null or any other status falls
        /// through to Connect.
        /// </summary>
        public static DialClickAction Decide(UiConnectionState state, string accountStatus, bool signedOut, bool manualKey, bool statusConfirmedThisRun)
        {
            if (state == UiConnectionState.Disconnecting)
            {
                return DialClickAction.None;
            }
            if (state == UiConnectionState.Connected || state == UiConnectionState.Connecting)
            {
                return DialClickAction.Connect;
            }
            if (signedOut)
            {
                return DialClickAction.OpenAuth;
            }
            if (!manualKey && string.Equals(accountStatus, "expired", StringComparison.Ordinal))
            {
                // Статус из снимка прошлого запуска не подтверждён — пробуем подключиться.
                if (!statusConfirmedThisRun)
                {
                    return DialClickAction.Connect;
                }
                return DialClickAction.OpenRenew;
            }
            return DialClickAction.Connect;
        }

        /// <summary>
        /// Re-runs Decide as if the status were confirmed. True means the click connects only
        /// because confirmation is missing, when a confirmed run would have opened renew. When
        /// statusConfirmedThisRun is true, &amp;&amp; short-circuits and Decide is not called.
        /// </summary>
        public static bool SnapshotUnconfirmed(UiConnectionState state, string accountStatus, bool signedOut, bool manualKey, bool statusConfirmedThisRun)
        {
            return !statusConfirmedThisRun
                && Decide(state, accountStatus, signedOut, manualKey, true) == DialClickAction.OpenRenew;
        }
    }

    // Ключ доступа, вписанный вручную в настройках.
    internal static class ManualKeyPolicy
    {
        public const string CardHeadline = "Ключ из настроек больше не действует";
        public const string CardNote = "Ключ доступа, вписанный в настройках, сервер больше не принимает. Очистите его — и Sylevik подключится как обычно.";
        public const string ConnectByTrial = "Подключиться по пробному";
        public const string ConnectWithoutKey = "Подключиться без ключа";
        public const string ClearKey = "Очистить ключ";
        public const string SettingsNote = "Ключ не действует";
        public const string CardWord = "manual_key_dead";
        public const int CheckCapMs = 15000;

        /// <summary>
        /// Any non-null status other than "trial" gives the no-key label; null and "trial" both
        /// give the trial label. Example: "active" gives ConnectWithoutKey, null gives
        /// ConnectByTrial.
        /// </summary>
        public static string ConnectLabel(string accountStatus)
        {
            if (accountStatus != null && !string.Equals(accountStatus, "trial", StringComparison.Ordinal))
            {
                return ConnectWithoutKey;
            }
            return ConnectByTrial;
        }

        /// <summary>
        /// A null result counts as a network outcome. A result that is activating, lists profiles
        /// or has only unsupported profiles shows the key still works. Otherwise it is a stub, and
        /// only a stub the access policy maps to SubscriptionEnded is judged dead; any other stub
        /// is still Live.
        /// </summary>
        public static ManualKeyVerdict Judge(SubscriptionResult result)
        {
            if (result == null)
            {
                return ManualKeyVerdict.Net;
            }
            if (result.Activating || result.Profiles.Count > 0 || result.UnsupportedOnly)
            {
                return ManualKeyVerdict.Live;
            }
            if (!StubMeansKeyDead(result))
            {
                return ManualKeyVerdict.Live;
            }
            return ManualKeyVerdict.Stub;
        }

        public static bool StubMeansKeyDead(SubscriptionResult stub)
        {
            return SubscriptionAccessPolicy.CardForStub(stub) == SubscriptionDeniedCard.SubscriptionEnded;
        }

        /// <summary>
        /// Clears only when both keys are non-empty and ordinally equal, so a key changed after the
        /// dead one was recorded is kept; two empty keys never match.
        /// </summary>
        public static bool ShouldClear(string currentKey, string deadKey)
        {
            return !string.IsNullOrEmpty(currentKey)
                && !string.IsNullOrEmpty(deadKey)
                && string.Equals(currentKey, deadKey, StringComparison.Ordinal);
        }

        public static string LogLine(string action, string reason)
        {
            return "manual_key " + action + " reason=" + reason;
        }

        /// <summary>
        /// Only Stub logs a rejection; Net and every other verdict log "set", differing only in the
        /// reason.
        /// </summary>
        public static string CheckLine(ManualKeyVerdict verdict)
        {
            switch (verdict)
            {
                case ManualKeyVerdict.Stub:
                    return LogLine("rejected", "stub");
                case ManualKeyVerdict.Net:
                    return LogLine("set", "net");
                default:
                    return LogLine("set", "none");
            }
        }
    }

    internal static class ConnectOwnership
    {
        /// <summary>
        /// Plain equality: any other epoch, higher or lower, refuses the abort.
        /// </summary>
        public static bool MayAbort(int attemptEpoch, int ownerEpoch)
        {
            return attemptEpoch == ownerEpoch;
        }
    }

    internal static class StartupConnectPolicy
    {
        /// <summary>
        /// All four must hold, so a pending URI command always suppresses auto-connect on start.
        /// </summary>
        public static bool ShouldConnectOnStart(bool launchedByWindows, bool autoConnectEnabled, bool hasUriCommand, bool disconnected)
        {
            return launchedByWindows && autoConnectEnabled && !hasUriCommand && disconnected;
        }
    }

    internal static class ConnectSourcePolicy
    {
        /// <summary>
        /// autoReconnect overrides whatever was requested. Otherwise only the four known sources
        /// pass through, compared case-sensitively; null, empty or any other string becomes
        /// "manual". Example: ("Auto", false) gives "manual", ("auto", true) gives "reconnect".
        /// </summary>
        public static string Effective(string requested, bool autoReconnect)
        {
            if (autoReconnect)
            {
                return "reconnect";
            }
            if (requested == "auto" || requested == "autostart" || requested == "reconnect" || requested == "manual")
            {
                return requested;
            }
            return "manual";
        }

        /// <summary>
        /// Because unknown values normalize to "manual", null and unrecognised sources also count
        /// as requested by hand.
        /// </summary>
        public static bool RequestedByHand(string requested)
        {
            return string.Equals(Effective(requested, false), "manual", StringComparison.Ordinal);
        }

        /// <summary>
        /// After normalization every source is either manual or one of these three, so null and
        /// unknown strings are never unattended.
        /// </summary>
        public static bool IsUnattended(string source)
        {
            string effective = Effective(source, false);
            return effective == "auto" || effective == "autostart" || effective == "reconnect";
        }
    }

    internal static class ConnectFallbackPolicy
    {
        public static bool IsTransientApiFailure(ApiException error)
        {
            return TrialApi.ClassifyRefreshError(error) == MeRefreshKind.Transient;
        }

        /// <summary>
        /// Overload without a cached status; it passes null, which IsEnded never treats as ended.
        /// </summary>
        public static bool ShouldConnectFromCache(bool transientFailure, bool hasCachedProfiles, DateTime? cachedExpireAtUtc, DateTime nowUtc)
        {
            return ShouldConnectFromCache(transientFailure, hasCachedProfiles, null, cachedExpireAtUtc, nowUtc);
        }

        /// <summary>
        /// The cache is used only after a transient failure with profiles cached. A cached
        /// "expired" or "disabled" status vetoes it, and a known expiry must be strictly later than
        /// now; a missing expiry counts as valid. Example: expiry equal to nowUtc gives false.
        /// </summary>
        public static bool ShouldConnectFromCache(bool transientFailure, bool hasCachedProfiles, string cachedStatus, DateTime? cachedExpireAtUtc, DateTime nowUtc)
        {
            if (!transientFailure || !hasCachedProfiles)
            {
                return false;
            }
            if (ExpiredSubscriptionPolicy.IsEnded(cachedStatus))
            {
                return false;
            }
            return !cachedExpireAtUtc.HasValue || cachedExpireAtUtc.Value > nowUtc;
        }
    }

    internal static class SessionRefreshPolicy
    {
        /// <summary>
        /// 43200000 ms is 12 hours; the retry interval below, 900000 ms, is 15 minutes.
        /// </summary>
        public const int RegularIntervalMs = 43200000;
        public const int RetryIntervalMs = 900000;

        /// <summary>
        /// Transient failure and ended subscription ignore activeNodeStillListed. Every other
        /// outcome keeps the session if the node in use is still listed and reconnects otherwise.
        /// </summary>
        public static SessionRefreshAction Decide(SessionRefreshOutcome outcome, bool activeNodeStillListed)
        {
            switch (outcome)
            {
                case SessionRefreshOutcome.TransientFailure:
                    return SessionRefreshAction.RetrySoon;
                case SessionRefreshOutcome.SubscriptionEnded:
                    return SessionRefreshAction.TearDown;
                default:
                    return activeNodeStillListed ? SessionRefreshAction.KeepSession : SessionRefreshAction.Reconnect;
            }
        }
    }

    internal static class ExpiredSubscriptionPolicy
    {
        public static readonly TimeSpan StatusRefreshInterval = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Only exact, case-sensitive "expired" or "disabled" count; null gives false.
        /// </summary>
        public static bool IsEnded(string status)
        {
            return string.Equals(status, "expired", StringComparison.Ordinal)
                || string.Equals(status, "disabled", StringComparison.Ordinal);
        }

        /// <summary>
        /// DateTime.MinValue means never refreshed. A clock that went backwards (now before last)
        /// also forces a refresh; otherwise the status is refreshed once 45 seconds have passed.
        /// Example: 44 seconds after the last refresh gives false, 45 gives true.
        /// </summary>
        public static bool ShouldRefreshStatus(DateTime lastRefreshUtc, DateTime nowUtc)
        {
            if (lastRefreshUtc == DateTime.MinValue)
            {
                return true;
            }
            return nowUtc < lastRefreshUtc || nowUtc - lastRefreshUtc >= StatusRefreshInterval;
        }

        /// <summary>
        /// True until the first report in a session, so the report happens at most once per
        /// session.
        /// </summary>
        public static bool ShouldReportSubEmpty(bool alreadyReportedThisSession)
        {
            return !alreadyReportedThisSession;
        }
    }
}
