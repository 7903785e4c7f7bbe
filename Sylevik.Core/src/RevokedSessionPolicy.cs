using System;
using System.Collections.Generic;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// What the server's 401 body additionally says about why the session ended.
    /// </summary>
    public sealed class SessionEndContext
    {
        /// <summary>
        /// After ParseContext this is always one of KnownReasons, never null.
        /// </summary>
        public string Reason;
        /// <summary>Whether the 401 body carried a `by` object.</summary>
        public bool HasBy;
        public string ByDeviceName;
        /// <summary>The platform key; null when absent.</summary>
        public string ByPlatform;
        /// <summary>The account's device limit as the server named it.</summary>
        public int? DeviceLimit;
    }

    /// <summary>
    /// What a 401 ending the session means on this computer.
    /// </summary>
    /// <remarks>
    /// The choice runs on what THIS device remembers: the kept email and whether the
    /// last-known account data held a paid subscription.
    /// </remarks>
    public static class RevokedSessionPolicy
    {
        public const string SignInText = "Вход на этом компьютере завершён. Обычно так бывает, когда на аккаунт входят с другого устройства сверх лимита тарифа. Войдите снова.";
        /// <summary>The same card without the device that signed in.</summary>
        public const string LimitWithoutByText = "Вход на этом компьютере завершён: на аккаунт вошли с другого устройства сверх лимита тарифа. Войдите снова, чтобы продолжить здесь.";
        // The password_reset reason.
        public const string PasswordResetText = "Пароль аккаунта сменили. Войдите с новым паролем.";
        public const string BarrierLine = "session revoked (401) — sign-in required, no /trial";
        public const string FreshTrialLine = "session revoked (401) — anonymous account without payment, /trial allowed";

        /// <summary>
        /// Parses the server's `context` object and returns null on any failure.
        /// Unknown `reason` values become `other`; the device and limit are read only
        /// for limit reasons.
        /// </summary>
        public static SessionEndContext ParseContext(Dictionary<string, object> context)
        {
            if (context == null)
            {
                return null;
            }
            try
            {
                // PlatformKey trims and lowercases the reason, so "Session_Limit " is recognised.
                var raw = SessionDeviceWords.PlatformKey(Json.GetString(context, "reason"));
                var result = new SessionEndContext
                {
                    Reason = raw != null && Array.IndexOf(KnownReasons, raw) >= 0 ? raw : "other",
                };
                // For other reasons a "by" object and a limit are dropped, so HasBy stays false.
                if (IsLimitReason(result.Reason))
                {
                    var by = Json.GetObject(context, "by");
                    if (by != null)
                    {
                        result.HasBy = true;
                        result.ByDeviceName = SessionDeviceWords.Clean(Json.GetString(by, "deviceName"));
                        result.ByPlatform = SessionDeviceWords.PlatformKey(Json.GetString(by, "platform"));
                    }
                    var limit = Json.GetNullableInt(context, "deviceLimit");
                    // A zero or negative limit becomes null, and the text then names no count.
                    result.DeviceLimit = limit.HasValue && limit.Value > 0 ? limit : null;
                }
                return result;
            }
            catch (Exception)
            {
                // Null makes SignInTextFor fall back to the generic SignInText.
                return null;
            }
        }

        public static bool IsLimitReason(string reason)
        {
            return string.Equals(reason, "session_limit", StringComparison.Ordinal)
                || string.Equals(reason, "session_cap", StringComparison.Ordinal);
        }

        /// <summary>
        /// The card text from a context: the reason selects the text, and a limit reason
        /// without a device falls back to the generic limit card.
        /// </summary>
        public static string SignInTextFor(SessionEndContext context)
        {
            if (context == null)
            {
                return SignInText;
            }
            // password_reset is checked before everything else. rotated, admin and other get the
            // generic text.
            if (string.Equals(context.Reason, "password_reset", StringComparison.Ordinal))
            {
                return PasswordResetText;
            }
            if (!IsLimitReason(context.Reason))
            {
                return SignInText;
            }
            if (!context.HasBy)
            {
                return LimitWithoutByText;
            }
            var text = "Вход на этом компьютере завершён: на аккаунт вошли с " + ByPhrase(context) + ".";
            // The count sentence is only for session_limit. session_cap never shows it, even with
            // a limit present.
            if (context.DeviceLimit.HasValue
                && string.Equals(context.Reason, "session_limit", StringComparison.Ordinal))
            {
                text += " На вашем тарифе — " + SessionDeviceWords.DevicesCount(context.DeviceLimit.Value)
                    + ", и этот компьютер был неактивен дольше других.";
            }
            return text + " Войдите снова, чтобы продолжить здесь.";
        }

        /// <summary>
        /// The device phrase: the quoted name with its platform word, else the platform
        /// noun, else "другого устройства".
        /// </summary>
        public static string ByPhrase(SessionEndContext context)
        {
            // A name wins over the platform. With an unknown platform the quoted name stands
            // alone.
            if (context != null && !string.IsNullOrEmpty(context.ByDeviceName))
            {
                var word = SessionDeviceWords.PlatformWord(context.ByPlatform);
                var named = "«" + context.ByDeviceName + "»";
                return word == null ? named : named + " (" + word + ")";
            }
            switch (context == null ? null : SessionDeviceWords.PlatformKey(context.ByPlatform))
            {
                case "android":
                    return "телефона Android";
                case "windows":
                    return "компьютера Windows";
                default:
                    return "другого устройства";
            }
        }

        /// <summary>The log line: reason and platform key only, never the free-text device name.</summary>
        public static string ContextLine(SessionEndContext context)
        {
            // The device name is free text and is never logged. Only the reason and a slugged
            // platform are.
            return "session revoked reason=" + (context == null ? "none" : context.Reason)
                + " by=" + (context == null ? "?" : SessionDeviceWords.PlatformWire(context.ByPlatform));
        }

        /// <summary>
        /// The context serialised back to its stored body: null in, null out.
        /// </summary>
        public static string Store(SessionEndContext context)
        {
            if (context == null)
            {
                return null;
            }
            var fields = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "reason", context.Reason ?? "other" },
            };
            if (context.HasBy)
            {
                fields["by"] = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "deviceName", context.ByDeviceName },
                    { "platform", context.ByPlatform },
                };
            }
            if (context.DeviceLimit.HasValue)
            {
                fields["deviceLimit"] = context.DeviceLimit.Value;
            }
            return Json.Serialize(fields);
        }

        /// <summary>A stored body, re-validated through the SAME parse rules — anything unreadable is null.</summary>
        public static SessionEndContext Restore(string stored)
        {
            if (string.IsNullOrEmpty(stored))
            {
                return null;
            }
            try
            {
                // Restored bodies pass the same reason list and limit checks as fresh ones.
                return ParseContext(Json.ParseObject(stored));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeping the original session is the safe default: a fresh trial only for a
        /// device with no known email and no paid subscription.
        /// </summary>
        public static RevokeAction Decide(string knownEmail, AccountState lastAccount)
        {
            // Either signal alone keeps the sign-in barrier. A fresh trial needs no email and no
            // active paid account.
            if (HasEmail(knownEmail) || HadPaidSubscription(lastAccount))
            {
                return RevokeAction.SignIn;
            }
            return RevokeAction.FreshTrial;
        }

        public static bool HasEmail(string knownEmail)
        {
            // An email of whitespace only counts as none.
            return !string.IsNullOrEmpty(knownEmail) && knownEmail.Trim().Length > 0;
        }

        /// <summary>
        /// Strict on the stored account: only an active, non-trial account counts.
        /// </summary>
        public static bool HadPaidSubscription(AccountState account)
        {
            return account != null
                && !account.IsTrial
                && string.Equals(account.Status, "active", StringComparison.Ordinal);
        }

        /// <summary>The diagnostic bracket of the decision — input shapes only, no email.</summary>
        public static string DecisionLine(RevokeAction action, string knownEmail, AccountState lastAccount)
        {
            var bracket = " (email=" + (HasEmail(knownEmail) ? "1" : "0")
                + " paid=" + (HadPaidSubscription(lastAccount) ? "1" : "0")
                + " status=" + (lastAccount == null || string.IsNullOrEmpty(lastAccount.Status) ? "?" : lastAccount.Status) + ")";
            // The status is echoed as stored, and the email only as 0/1.
            return (action == RevokeAction.SignIn ? BarrierLine : FreshTrialLine) + bracket;
        }

        // The known reasons — an unknown word reads as `other`.
        static readonly string[] KnownReasons = { "session_limit", "session_cap", "password_reset", "rotated", "admin", "other" };
    }
}
