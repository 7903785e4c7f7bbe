/*
 * Holds the app's fixed identity constants and a large set of per-user preferences and UI or
 * update bookkeeping values, each a static property that round-trips through a few private
 * registry helpers. Booleans and integers are stored as DWORD values and text as string values.
 * Dates are stored either as invariant tick counts or as round-trip "o" strings. Writing a null or
 * empty string deletes the value, so the next read returns the fallback. Autostart work is
 * delegated to AutostartTask; this class only records whether a decision or refresh was applied,
 * and removes the legacy Run-key entry once a task has been written.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Sylevik.Core;

namespace Sylevik.App
{
/// <summary>
/// Preferences live as values under HKCU\Software\Sylevik. Every accessor opens the key fresh, so
/// a missing key, missing value or value of the wrong registry type reads as the accessor's
/// fallback.
/// </summary>
internal static class AppSettings
{
    public const string ClientApiBaseUrl = "https://client-api.example";

    public const string AppVersion = "1.4.132";

    public const string BuildTag = "legacy";

    public const string ProductName = "Sylevik";

    public const string UpdateChannel = "stable";

    /// <summary>
    /// Rebuilt on each read from the fixed "legacy/" prefix and AppVersion.
    /// </summary>
    public static string AppTag { get { return "legacy/" + AppVersion; } }

    /// <summary>
    /// Reports the OS bitness, while ProcessArch reports the process bitness, so a 32-bit process
    /// on 64-bit Windows gives "x64" here and "x86" there.
    /// </summary>
    public static string Arch { get { return Environment.Is64BitOperatingSystem ? "x64" : "x86"; } }

    public static string ProcessArch { get { return Environment.Is64BitProcess ? "x64" : "x86"; } }

    public static string OsDescription
    {
        get
        {
            string full = OsVersion.Description();
            // Capped at 64 characters: a 70-character description keeps its first 64, and shorter
            // ones are returned unchanged.
            return full.Length > 64 ? full.Substring(0, 64) : full;
        }
    }

    /// <summary>
    /// Turning telemetry off first stores a fresh 32-hex-digit GUID (format "N") as the telemetry
    /// epoch and then writes the flag. Turning it on leaves the existing epoch as it is.
    /// </summary>
    public static bool TelemetryEnabled { get { return ReadBool("TelemetryEnabled", true); }  set { if (!value) DiagnosticTelemetryEpoch = Guid.NewGuid().ToString("N"); WriteBool("TelemetryEnabled", value); } }

    /// <summary>
    /// Empty fallback; because WriteString deletes on empty, assigning "" removes the value rather
    /// than storing it.
    /// </summary>
    public static string DiagnosticTelemetryEpoch { get { return ReadString("DiagnosticTelemetryEpoch", ""); }  set { WriteString("DiagnosticTelemetryEpoch", value); } }

    public static bool DiagnosticDebugAllowed { get { return ReadBool("DiagnosticDebugAllowed", true); }  set { WriteBool("DiagnosticDebugAllowed", value); } }

    public static string DiagnosticDebugEpoch { get { return ReadString("DiagnosticDebugEpoch", ""); }  set { WriteString("DiagnosticDebugEpoch", value); } }

    public static bool PromoNoticesEnabled { get { return ReadBool("PromoNotices", true); }  set { WriteBool("PromoNotices", value); } }

    public static bool AutoConnectEnabled { get { return ReadBool("AutoConnect", true); }  set { WriteBool("AutoConnect", value); } }

    public static DateTime ResumeAfterUpdateMark
    {
        get
        {
            // Ticks are kept as an invariant decimal string, and any text that fails to parse or
            // lies outside DateTime's range reads as MinValue.
            string text = ReadString("ResumeAfterUpdate", null);
            long ticks;
            // The result is always labelled UTC whatever kind was written, so only a UTC value
            // round-trips unchanged.
            if (!string.IsNullOrEmpty(text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks) return new DateTime(ticks, DateTimeKind.Utc);
            return DateTime.MinValue;
        }
        // MinValue is the "no mark" sentinel in both directions: assigning it deletes the value,
        // and a missing value reads back as MinValue.
        set { WriteString("ResumeAfterUpdate", value == DateTime.MinValue ? null : value.Ticks.ToString(CultureInfo.InvariantCulture)); }
    }

    public static bool TunAdapterSeen { get { return ReadBool("TunAdapterSeen", false); }  set { WriteBool("TunAdapterSeen", value); } }

    public static string TunnelVerdict { get { return ReadString("TunnelVerdict", null); }  set { WriteString("TunnelVerdict", value); } }

    public static string FallbackNoticeShownFor { get { return ReadString("FallbackNoticeShown", null); }  set { WriteString("FallbackNoticeShown", value); } }

    private const string SettingsPath = @"Software\Sylevik";

    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private const string RunValueName = "Sylevik";

    /// <summary>
    /// Used whenever the stored mode is missing or unrecognised.
    /// </summary>
    public const ConnectionMode DefaultTrafficMode = ConnectionMode.FullTunnel;

    private const string FullTunnelValue = "full";

    private const string BrowserOnlyValue = "browser";

    public static ConnectionMode TrafficMode
    {
        get
        {
            string stored = ReadString("TrafficMode", null);
            // Matching ignores case, so "Browser" or "FULL" are accepted; any other text falls
            // through to DefaultTrafficMode.
            if (string.Equals(stored, BrowserOnlyValue, StringComparison.OrdinalIgnoreCase)) return ConnectionMode.BrowserOnly;
            if (string.Equals(stored, FullTunnelValue, StringComparison.OrdinalIgnoreCase)) return ConnectionMode.FullTunnel;
            return DefaultTrafficMode;
        }
        // Only BrowserOnly is written as "browser"; every other mode is stored as "full".
        set { WriteString("TrafficMode", value == ConnectionMode.BrowserOnly ? BrowserOnlyValue : FullTunnelValue); }
    }

    /// <summary>
    /// Thin pass-throughs to ConnectionModes so callers can reach titles and hints through the
    /// settings class.
    /// </summary>
    public static string ModeTitle(ConnectionMode mode) { return ConnectionModes.Title(mode); }
    public static string ModeDescription(ConnectionMode mode) { return ConnectionModes.Hint(mode); }

    public static string SubscriptionUrl { get { return ReadString("SubscriptionUrl", null); }  set { WriteString("SubscriptionUrl", value); } }

    public static bool AccountSignedOut { get { return ReadBool("AccountSignedOut", false); }  set { WriteBool("AccountSignedOut", value); } }

    public static string AccountSignedOutReason { get { return ReadString("AccountSignedOutReason", null); }  set { WriteString("AccountSignedOutReason", value); } }

    public static string AccountSignedOutContext { get { return ReadString("AccountSignedOutContext", null); }  set { WriteString("AccountSignedOutContext", value); } }

    public static string LastSubscriptionPayment { get { return ReadString("LastSubscriptionPayment", null); }  set { WriteString("LastSubscriptionPayment", value); } }

    public static string EmailGate { get { return ReadString("EmailGate", null); }  set { WriteString("EmailGate", value); } }

    public static string DepartedEmailHash { get { return ReadString("DepartedEmailHash", null); }  set { WriteString("DepartedEmailHash", value); } }

    public static string SessionSource { get { return ReadString("SessionSource", null); }  set { WriteString("SessionSource", value); } }

    public static string SkippedUpdateVersion { get { return ReadString("SkippedUpdateVersion", null); }  set { WriteString("SkippedUpdateVersion", value); } }

    public static string SilentUpdateAttemptVersion { get { return ReadString("SilentUpdateAttemptVersion", null); }  set { WriteString("SilentUpdateAttemptVersion", value); } }

    /// <summary>
    /// Stored after conversion to UTC as a round-trip "o" string and read back with RoundtripKind,
    /// then normalised to UTC. A local noon at UTC+3 is stored as 09:00Z. Missing or unparsable
    /// text gives null, and assigning null deletes the value.
    /// </summary>
    public static DateTime? SilentUpdateAttemptAtUtc { get { DateTime value; return DateTime.TryParseExact(ReadString("SilentUpdateAttemptAtUtc", null), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) ? value.ToUniversalTime() : (DateTime?)null; } set { WriteString("SilentUpdateAttemptAtUtc", value.HasValue ? value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : null); } }

    public static DateTime? BrowserExtReportedAtUtc { get { DateTime value; return DateTime.TryParseExact(ReadString("BrowserExtReportedAtUtc", null), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) ? value.ToUniversalTime() : (DateTime?)null; } set { WriteString("BrowserExtReportedAtUtc", value.HasValue ? value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : null); } }

    public static string BrowserExtLastHolder { get { return ReadString("BrowserExtLastHolder", null); }  set { WriteString("BrowserExtLastHolder", value); } }

    public static int SilentUpdateAttemptCount { get { return ReadInt("SilentUpdateAttemptCount", 0); }  set { WriteInt("SilentUpdateAttemptCount", value); } }

    public static string UpdateNoticeSeenVersion { get { return ReadString("UpdateNoticeSeenVersion", null); }  set { WriteString("UpdateNoticeSeenVersion", value); } }

    public static int UpdateNoticeShownCount { get { return ReadInt("UpdateNoticeShownCount", 0); }  set { WriteInt("UpdateNoticeShownCount", value); } }

    public static bool PlansViewed { get { return ReadBool("PlansViewed", false); }  set { WriteBool("PlansViewed", value); } }

    /// <summary>
    /// Tri-state packed into one DWORD: 1 is true and 0 is false. -1, a missing value or any other
    /// number reads as null. Assigning null writes -1 rather than deleting.
    /// </summary>
    public static bool? LastTrialOffer { get { var v = ReadInt("TrialOffer", -1); return v == 1 ? true : v == 0 ? false : (bool?)null; } set { WriteInt("TrialOffer", value.HasValue ? (value.Value ? 1 : 0) : -1); } }

    public static string TelegramSeen { get { return ReadString("TelegramSeen", null); }  set { WriteString("TelegramSeen", value); } }

    public static int TelegramProxyPort { get { return ReadInt("TelegramProxyPort", 0); }  set { WriteInt("TelegramProxyPort", value); } }

    /// <summary>
    /// Falls back to -1 when absent, so an unset value is distinct from a stored 0.
    /// </summary>
    public static int TelegramProxyProbeLeft { get { return ReadInt("TelegramProxyProbeLeft", -1); }  set { WriteInt("TelegramProxyProbeLeft", value); } }

    public static string OfferShownMarks { get { return ReadString("OfferShownMarks", null); }  set { WriteString("OfferShownMarks", value); } }

    public static string OfferClaimTicket { get { return ReadString("OfferClaimTicket", null); }  set { WriteString("OfferClaimTicket", value); } }

    public static bool QuestTab { get { return ReadBool("QuestTab", false); }  set { WriteBool("QuestTab", value); } }

    public static string QuestTabTitle { get { return ReadString("QuestTabTitle", null); }  set { WriteString("QuestTabTitle", value); } }

    /// <summary>
    /// Normalised on both write and read, so a value placed in the registry by other means still
    /// comes back through ServerLocations.NormalizeCode.
    /// </summary>
    public static string ServerLocation { get { return ServerLocations.NormalizeCode(ReadString("ServerLocation", null)); }  set { WriteString("ServerLocation", ServerLocations.NormalizeCode(value)); } }

    public static string LocationsBody { get { return ReadString("LocationsBody", null); }  set { WriteString("LocationsBody", value); } }

    public static string CoreLogLeversStored { get { return ReadString("CoreLogLevers", null); }  set { WriteString("CoreLogLevers", value); } }

    public static string AccountSnapshot { get { return ReadString("AccountSnapshot", null); }  set { WriteString("AccountSnapshot", value); } }

    public static string BackendHost { get { return ReadString("BackendHost", null); }  set { WriteString("BackendHost", value); } }

    public static string QuestClicks { get { return ReadString("QuestClicks", null); }  set { WriteString("QuestClicks", value); } }

    /// <summary>
    /// Falls back to -1 when absent, not 0.
    /// </summary>
    public static int QuestBadgeSeenRev { get { return ReadInt("QuestBadgeSeenRev", -1); }  set { WriteInt("QuestBadgeSeenRev", value); } }

    public static int SupportUnreadNotified { get { return ReadInt("SupportUnreadNotified", 0); }  set { WriteInt("SupportUnreadNotified", value); } }

    public static int SupportNotifiedId { get { return ReadInt("SupportNotifiedId", 0); }  set { WriteInt("SupportNotifiedId", value); } }

    public static string ChatActionsDone { get { return ReadString("ChatActionsDone", null); }  set { WriteString("ChatActionsDone", value); } }

    public static string SupportContactsCache { get { return ReadString("SupportContactsCache", null); }  set { WriteString("SupportContactsCache", value); } }

    public static int SupportUnreadSeen { get { return ReadInt("SupportUnreadSeen", 0); }  set { WriteInt("SupportUnreadSeen", value); } }

    public static string OfferNoticeCampaign { get { return ReadString("OfferNoticeCampaign", null); }  set { WriteString("OfferNoticeCampaign", value); } }

    public static string OfferNoticeShownAt { get { return ReadString("OfferNoticeShownAt", null); }  set { WriteString("OfferNoticeShownAt", value); } }

    public static string TrialNoticeKey { get { return ReadString("TrialNoticeKey", null); }  set { WriteString("TrialNoticeKey", value); } }

    public static string ServiceNoticesSeen { get { return ReadString("ServiceNoticesSeen", null); }  set { WriteString("ServiceNoticesSeen", value); } }

    public static string BroadcastsLedger { get { return ReadString("Broadcasts", null); }  set { WriteString("Broadcasts", value); } }

    public static string BroadcastsReceived { get { return ReadString("BroadcastsReceived", null); }  set { WriteString("BroadcastsReceived", value); } }

    public static bool BroadcastsSealed { get { return ReadBool("BroadcastsSealed", false); }  set { WriteBool("BroadcastsSealed", value); } }

    public static int TrialNoticeMarks { get { return ReadInt("TrialNoticeMarks", 0); }  set { WriteInt("TrialNoticeMarks", value); } }

    public static string AccountEmail { get { return ReadString("AccountEmail", null); }  set { WriteString("AccountEmail", value); } }

    /// <summary>
    /// The getter asks the scheduled task directly rather than the registry. The setter throws
    /// before touching anything else if the task could not be written. On success it removes the
    /// legacy Run value and records that a decision was made.
    /// </summary>
    public static bool AutoStartEnabled { get { return AutostartTask.IsEnabled(); } set { if (!AutostartTask.SetEnabled(value, Application.ExecutablePath)) throw new InvalidOperationException("задача автозапуска не записана"); ClearStaleRunValues(); AutoStartDecided = true; } }

    public static bool AutoStartDecided { get { return ReadBool("AutostartDecided", false); }  set { WriteBool("AutostartDecided", value); } }

    /// <summary>
    /// Acts at most once per user. After the first run AutoStartDecided is true and later calls
    /// return false at once. Returns true only when this call actually enabled the task. An
    /// exception thrown before the flag is written leaves the decision open for the next launch and
    /// returns false.
    /// </summary>
    public static bool ApplyAutostartDefault() { try { if (AutoStartDecided) return false; bool already = AutostartTask.IsEnabled(); bool wired = false; if (AutostartTask.ShouldEnableByDefault(false, already)) { wired = AutostartTask.SetEnabled(true, Application.ExecutablePath); if (wired) ClearStaleRunValues(); } AutoStartDecided = true; return wired; } catch (Exception) { return false; } }

    /// <summary>
    /// Two independent flags track the command part and the settings part of the refresh, and the
    /// work is skipped once both are set. It runs only from an installed copy. The command is
    /// rewritten only while its flag is unset. Each flag is set only when AutostartTask reports
    /// that the outcome settles that part. drift stays empty on a skip or an exception.
    /// </summary>
    public static AutostartRefreshOutcome RefreshAutostartTask(out string drift)
    {
        drift = string.Empty;
        try
        {
            bool cmdDone = ReadBool("AutostartArgsApplied", false);
            bool apiDone = ReadBool("AutostartApiApplied", false);
            if (cmdDone && apiDone) return AutostartRefreshOutcome.Skipped;
            string exe = Application.ExecutablePath;
            if (!IsInstalledCopy(exe)) return AutostartRefreshOutcome.Skipped;
            AutostartRefreshOutcome result = AutostartTask.Refresh(exe, !cmdDone, out drift);
            if (!cmdDone && AutostartTask.SettlesCommand(result)) WriteBool("AutostartArgsApplied", true);
            if (!apiDone && AutostartTask.SettlesSettings(result)) WriteBool("AutostartApiApplied", true);
            // The Run value is removed only after the task was actually written, never
            // on Unchanged or a failed scan.
            if (result == AutostartRefreshOutcome.RewrittenViaSchtasks || result == AutostartRefreshOutcome.RewrittenViaApi) ClearStaleRunValues();
            return result;
        }
        catch (Exception) { return AutostartRefreshOutcome.Failed; }
    }

    /// <summary>
    /// Treats the executable as installed when its folder holds a file matching unins*.exe. A path
    /// with no directory, or any I/O error, gives false.
    /// </summary>
    private static bool IsInstalledCopy(string exePath)
    {
        try { string dir = Path.GetDirectoryName(exePath); return !string.IsNullOrEmpty(dir) && Directory.GetFiles(dir, "unins*.exe").Length > 0; } catch (Exception) { return false; }
    }

    /// <summary>
    /// Opens the Run key read-only first, so write access is requested only when the value is
    /// present. The delete passes false so a value already gone in between raises no error.
    /// </summary>
    private static void ClearStaleRunValues()
    {
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunPath, false))
        { if (run == null || run.GetValue(RunValueName) == null) return; }
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunPath, true))
        { if (run == null) return; run.DeleteValue(RunValueName, false); }
    }

    /// <summary>
    /// Only a DWORD (boxed int) counts: a nonzero int is true, while a string such as "1" or a
    /// QWORD reads as the fallback.
    /// </summary>
    private static bool ReadBool(string name, bool fallback)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsPath))
        {
            object value = key == null ? null : key.GetValue(name);
            return value is int ? (int)value != 0 : fallback;
        }
    }

    /// <summary>
    /// CreateSubKey creates HKCU\Software\Sylevik when it does not exist yet, so writes never need
    /// a prior setup step.
    /// </summary>
    private static void WriteBool(string name, bool value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsPath)) key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
    }

    private static int ReadInt(string name, int fallback)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsPath))
        {
            object value = key == null ? null : key.GetValue(name);
            return value is int ? (int)value : fallback;
        }
    }

    private static void WriteInt(string name, int value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsPath)) key.SetValue(name, value, RegistryValueKind.DWord);
    }

    /// <summary>
    /// An empty string is treated the same as a missing value, and a non-string value also yields
    /// the fallback.
    /// </summary>
    private static string ReadString(string name, string fallback)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsPath))
        {
            string value = key == null ? null : key.GetValue(name) as string;
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }

    /// <summary>
    /// The delete passes false, so clearing a value that is already absent does nothing instead of
    /// throwing.
    /// </summary>
    private static void WriteString(string name, string value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsPath))
        {
            if (string.IsNullOrEmpty(value)) key.DeleteValue(name, false);
            else key.SetValue(name, value, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Unlike ReadInt, this swallows any registry exception and reports 0.
    /// </summary>
    public static int LaunchCount
    {
        get
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsPath))
                {
                    object value = key == null ? null : key.GetValue("LaunchCount");
                    return value is int ? (int)value : 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// A missing or non-int value counts as 0, so the first call stores and returns 1. At
    /// int.MaxValue the counter wraps to 1 instead of overflowing to a negative number.
    /// </summary>
    public static int BumpLaunchCount()
    {
        int next = 0;
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsPath))
        {
            object current = key.GetValue("LaunchCount");
            if (current is int) next = (int)current;
            next = next == int.MaxValue ? 1 : next + 1;
            key.SetValue("LaunchCount", next, RegistryValueKind.DWord);
        }
        return next;
    }

    /// <summary>
    /// Invariant culture keeps the sign and digits the same under every user locale.
    /// </summary>
    public static string FormatInt(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
}
