using System;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Sylevik.Core
{
    // The new-account offer for a user whose previous session no longer gives access.
    //
    // Pure on purpose: no clock, no HTTP, no marker file and no UI. `ReadStoredReason`
    // answers at start.
    public static class NewAccountPolicy
    {
        // Stored words of the three sign-in barriers.
        public const string StoredSignOut = "signout";
        /// <summary>
        /// "signout", "revoked" and "auth_required" are compared ordinally and case-sensitively by
        /// ReadStoredReason after trimming. Changing a word here makes already stored words read as
        /// Unknown.
        /// </summary>
        public const string StoredRevoked = "revoked";
        public const string StoredAuthRequired = "auth_required";

        // The session source of an account created this way.
        public const string SessionSourceNewAccount = "new_account";

        // Error codes.
        public const string NotRecoverableCode = "account_not_recoverable";
        public const string DailyLimitCode = "new_account_daily_limit";
        public const string DepartedEmailCode = "departed_email";
        public const string NoBarrierCode = "new_account_no_barrier";
        // The attempt ended where the server may already have created the account, so a
        // new attempt is held for `UnknownOutcomeHoldSeconds`.
        public const string OutcomeUnknownCode = "new_account_outcome_unknown";
        /// <summary>
        /// OutcomeUnknownText asks the user to wait a minute. Changing this number without the text
        /// puts them out of step. The hold and both log lines read this value.
        /// </summary>
        public const int UnknownOutcomeHoldSeconds = 60;
        // A register refusal with `email_taken` after a new-account press.
        public const string OrphanEmailCode = "new_account_email_taken";
        /// <summary>
        /// A 429 whose Retry-After is at most this many seconds is a short rate limit,
        /// not the daily limit.
        /// </summary>
        public const int ShortLimitSeconds = 7200;

        public const string NotRecoverableText =
            "Этот компьютер привязан к аккаунту без почты, в котором есть оплаты. " +
            "Сначала нужно вернуть к нему доступ и привязать почту — потом можно завести новый. " +
            "Напишите нам, поможем.";
        /// <summary>
        /// The count in this text is not enforced here. The daily limit is only inferred from a 429
        /// that ForForm does not count as short.
        /// </summary>
        public const string DailyLimitText =
            "Новых аккаунтов на этом компьютере сегодня уже три — попробуйте завтра или войдите в прежний.";
        public const string OwnEmailText =
            "На эту почту уже есть ваш аккаунт — войдите в него. Новый аккаунт заводят на другую почту";
        public const string OutcomeUnknownText =
            "Аккаунт мог уже создаться. Подождите минуту и нажмите ещё раз";
        public const string WriteUsText = "Написать в поддержку";

        // Log lines.
        public const string ConnectRefusedLine = "connect refused — new account has no trial (session without trial)";
        public const string TrialDisabledLine = "trial_disabled: платный вход вместо пробного";
        public const string OrphanLine = "new account: orphan — email belongs to another account";
        public const string NoTrialEverLine =
            "trial: account never had a subscription and this computer has used its trial — " +
            "no trial promises (session source " + SessionSourceNewAccount + ")";

        /// <summary>The barrier already stored on this computer — read at start.</summary>
        public static SignInBarrier ReadStoredReason(bool markerUp, string stored)
        {
            // With the marker down, the stored word is ignored, so a leftover word never raises a
            // barrier.
            if (!markerUp)
            {
                return SignInBarrier.None;
            }
            // A missing word reads as empty and matches nothing. A raised marker with no readable
            // word is Unknown, never None, and " Revoked" with a capital letter is Unknown too.
            var word = (stored ?? string.Empty).Trim();
            if (string.Equals(word, StoredSignOut, StringComparison.Ordinal))
            {
                return SignInBarrier.SignOut;
            }
            if (string.Equals(word, StoredRevoked, StringComparison.Ordinal))
            {
                return SignInBarrier.Revoked;
            }
            if (string.Equals(word, StoredAuthRequired, StringComparison.Ordinal))
            {
                return SignInBarrier.AuthRequired;
            }
            return SignInBarrier.Unknown;
        }

        /// <summary>The stored word for a barrier, or null for none / unknown / unreadable.</summary>
        public static string Stored(SignInBarrier barrier)
        {
            // Only the three real barriers have words. ReadStoredReason(true, Stored(b)) gives b
            // back for each of them, and None, Unknown and Unreadable are never written.
            switch (barrier)
            {
                case SignInBarrier.SignOut:
                    return StoredSignOut;
                case SignInBarrier.Revoked:
                    return StoredRevoked;
                case SignInBarrier.AuthRequired:
                    return StoredAuthRequired;
                default:
                    return null;
            }
        }

        /// <summary>The diagnostic word for a barrier.</summary>
        public static string Wire(SignInBarrier barrier)
        {
            // Any value not listed falls through to Stored, so an unlisted value other than the
            // three barriers gives null.
            switch (barrier)
            {
                case SignInBarrier.None:
                    return "none";
                case SignInBarrier.Unknown:
                    return "unknown";
                case SignInBarrier.Unreadable:
                    return "unreadable";
                default:
                    return Stored(barrier);
            }
        }

        public static string StepWire(NewAccountStep step)
        {
            // Every step other than EmailCheck logs as "register".
            return step == NewAccountStep.EmailCheck ? "email_check" : "register";
        }

        // ---- the decision ------------------------------------------------------------------

        /// <summary>
        /// The module's one decision: no barrier, not offered on the email check outside
        /// a sign-out, the user's own email, or creation.
        /// </summary>
        public static NewAccountDecision Decide(NewAccountStep step, SignInBarrier barrier, bool ownEmail)
        {
            // NoBarrier is checked first, so it wins even when the email is the user's own.
            if (barrier == SignInBarrier.None)
            {
                return NewAccountDecision.NoBarrier;
            }
            // On the email check, only a sign-out offers the account. On the register step every
            // barrier, Unknown included, goes on to the own-email test: (Register, Unknown, false)
            // gives Create.
            if (step == NewAccountStep.EmailCheck && barrier != SignInBarrier.SignOut)
            {
                return NewAccountDecision.NotOffered;
            }
            return ownEmail ? NewAccountDecision.OwnEmail : NewAccountDecision.Create;
        }

        /// <summary>
        /// Whether a remembered outcome-unknown attempt still holds this one.
        /// </summary>
        public static bool HoldsAfterUnknownOutcome(TimeSpan? sinceUnknownOutcome)
        {
            // A negative span, from a clock set back, never holds. The hold ends at exactly 60 s:
            // 59.9 s holds and 60 s does not.
            return sinceUnknownOutcome.HasValue
                && sinceUnknownOutcome.Value >= TimeSpan.Zero
                && sinceUnknownOutcome.Value < TimeSpan.FromSeconds(UnknownOutcomeHoldSeconds);
        }

        // ---- the mask rule -----------------------------------------------------------------

        /// <summary>
        /// Whether the typed email is the departed one: the stored hash decides when
        /// present, otherwise the masked hint.
        /// </summary>
        public static bool IsOwnEmail(string departedHash, string serverHint, string email)
        {
            // When a hash is stored it alone decides. A mismatch is final and the hint is not
            // consulted.
            if (!string.IsNullOrEmpty(departedHash))
            {
                return IsDepartedEmail(departedHash, email);
            }
            return EmailMatchesHint(serverHint, email);
        }

        /// <summary>
        /// Case-insensitive match of a masked hint such as <c>i***@gmail.com</c> against
        /// an email typed again.
        /// </summary>
        /// <remarks>
        /// Every character of the hint is literal and a run of mask glyphs is the ONLY
        /// wildcard. Dots directly before or inside such a run count as part of it; a
        /// lone separator dot stays literal.
        /// </remarks>
        public static bool EmailMatchesHint(string hint, string email)
        {
            var mask = (hint ?? string.Empty).Trim().ToLowerInvariant();
            var own = (email ?? string.Empty).Trim().ToLowerInvariant();
            // A blank hint or email never counts as a match, so a missing hint cannot mark an
            // email as the user's own.
            if (mask.Length == 0 || own.Length == 0)
            {
                return false;
            }
            var pattern = new StringBuilder("^");
            int i = 0;
            while (i < mask.Length)
            {
                if (StartsMaskRun(mask, i))
                {
                    // One star absorbs any number of masked positions, and a
                    // multi-character run absorbs no more than a single star does.
                    while (i < mask.Length && (IsMaskChar(mask[i]) || mask[i] == '.'))
                    {
                        i++;
                    }
                    pattern.Append(".*");
                }
                else
                {
                    // Each literal is escaped, so "." and "+" in a hint match only themselves.
                    pattern.Append(Regex.Escape(mask[i].ToString()));
                    i++;
                }
            }
            pattern.Append('$');
            // Both sides are trimmed, so no trailing newline reaches the $ anchor.
            return Regex.IsMatch(own, pattern.ToString(),
                RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        static bool IsMaskChar(char c)
        {
            // A glyph added here both starts a run and is absorbed inside one.
            return c == '*' || c == '•' || c == '…' || c == '·' || c == '●' || c == '\u2217';
        }

        static bool StartsMaskRun(string mask, int at)
        {
            if (IsMaskChar(mask[at]))
            {
                return true;
            }
            // A dot starts a run only before another dot or a mask glyph, so "a..b" matches as
            // ^a.*b$ while "gmail.com" keeps its dot.
            return mask[at] == '.'
                && at + 1 < mask.Length
                && (mask[at + 1] == '.' || IsMaskChar(mask[at + 1]));
        }

        // ---- the exact check ---------------------------------------------------------------

        /// <summary>
        /// SHA-256 of the trimmed, lowercased email, salted with the module's own tag, as
        /// lowercase hex. Null and empty input have no key worth storing.
        /// </summary>
        public static string EmailHash(string email)
        {
            var own = (email ?? string.Empty).Trim().ToLowerInvariant();
            if (own.Length == 0)
            {
                // No hash for blank input, so a blank email can never equal a stored hash.
                return null;
            }
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("departed-email:" + own));
                var hex = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes)
                {
                    hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// Whether <paramref name="email"/> is exactly the mail the stored digest
        /// answers for.
        /// </summary>
        public static bool IsDepartedEmail(string departedHash, string email)
        {
            if (string.IsNullOrEmpty(departedHash))
            {
                return false;
            }
            var own = EmailHash(email);
            // The comparison is ordinal, so only the 64 lowercase hex characters EmailHash
            // produces can match.
            return own != null && string.Equals(departedHash, own, StringComparison.Ordinal);
        }

        // ---- trial copy --------------------------------------------------------------------

        /// <summary>
        /// Whether the answer says the account never had a subscription and this computer
        /// has used its trial: the trial was refused without a reason and the account
        /// carries no plan, expiry, subscription link, trial or active status.
        /// </summary>
        public static bool AnswerShowsNoTrialEver(AccountState account)
        {
            if (account == null)
            {
                return false;
            }
            // Only an explicit refusal counts. An answer that says nothing about the trial gives
            // false.
            if (!account.TrialGranted.HasValue || account.TrialGranted.Value)
            {
                return false;
            }
            // Any reason text rules this case out.
            if (!string.IsNullOrEmpty(account.TrialReason))
            {
                return false;
            }
            // Any trace of a subscription, past or present, rules it out.
            if (!string.IsNullOrEmpty(account.ExpireAt)
                || !string.IsNullOrEmpty(account.PlanCode)
                || !string.IsNullOrEmpty(account.PlanTitle)
                || !string.IsNullOrEmpty(account.SubUrl))
            {
                return false;
            }
            if (account.IsTrial)
            {
                return false;
            }
            // Status is compared ordinally, so only the exact lowercase words exclude the account.
            return !string.Equals(account.Status, "trial", StringComparison.Ordinal)
                && !string.Equals(account.Status, "active", StringComparison.Ordinal);
        }

        /// <summary>
        /// The account a computer walks away from must not keep a trial refusal: the
        /// machine word dies with the account it was known about.
        /// </summary>
        public static void ForgetMachineTrialWord(AccountState account)
        {
            if (account == null)
            {
                return;
            }
            // With TrialGranted cleared, AnswerShowsNoTrialEver returns false for this account
            // until a new answer sets it.
            account.TrialGranted = null;
            account.TrialReason = null;
        }

        // ---- the server's answer -----------------------------------------------------------

        public static bool IsServerAuthRequired(Exception error)
        {
            var api = error as ApiException;
            // Both the 403 and the code are required. The code is the same word as
            // StoredAuthRequired.
            return api != null && api.StatusCode == 403
                && string.Equals(api.Code, StoredAuthRequired, StringComparison.Ordinal);
        }

        /// <summary>A 429 with a short Retry-After.</summary>
        public static bool IsShortRateLimit(ApiException error)
        {
            // A zero or missing Retry-After is not short. ForForm then treats it as the daily
            // limit: 7200 s is short, while 7201 s or none is daily.
            return error != null
                && error.StatusCode == 429
                && error.RetryAfterSeconds > 0
                && error.RetryAfterSeconds <= ShortLimitSeconds;
        }

        /// <summary>
        /// Presentation re-coded for the form: an unknown outcome and the daily limit
        /// become errors of their own, while a short 429 and everything else pass
        /// through untouched.
        /// </summary>
        public static ApiException ForForm(Exception error)
        {
            if (error == null)
            {
                return null;
            }
            // The ambiguous outcome, re-coded into the form's own word.
            if (LeftOutcomeUnknown(error))
            {
                // The original error is kept as the inner exception, with status 0 and no
                // Retry-After.
                return new ApiException(0, OutcomeUnknownCode, "new account: outcome unknown",
                    error, 0, -1);
            }
            var api = error as ApiException;
            if (api == null || api.StatusCode != 429 || IsShortRateLimit(api))
            {
                return api;
            }
            // Status 429 and Retry-After are kept. OutcomeLine reads the inner exception, so the
            // log still shows the server's own code.
            return new ApiException(429, DailyLimitCode, "new account daily limit",
                api, api.RetryAfterSeconds, -1);
        }

        /// <summary>
        /// Whether the attempt ended where the server may already have created the
        /// account: any error that is not an API answer, or a network failure that was
        /// not a pre-send one.
        /// </summary>
        public static bool LeftOutcomeUnknown(Exception error)
        {
            if (error == null)
            {
                return false;
            }
            var api = error as ApiException;
            if (api == null)
            {
                // An exception that is not an API answer, such as an unreadable reply, leaves the
                // outcome open.
                return true;
            }
            // An HTTP status means the server answered. Status 0 without a WebException is also
            // treated as known.
            if (api.StatusCode != 0 || !(api.InnerException is WebException))
            {
                return false;
            }
            // Only a failure that IsPreSend reports is certain not to have reached the server.
            return !ApiRetry.IsPreSend(api);
        }

        // ---- diagnostics -------------------------------------------------------------------

        public static string AmbiguousLine(NewAccountStep step, Exception error)
        {
            string cause;
            var status = ApiRetry.WebStatusOf(error);
            // Timeout and RequestCanceled both log as "timeout". Without a web status only the
            // exception type is logged, never its message.
            if (status == WebExceptionStatus.Timeout || status == WebExceptionStatus.RequestCanceled)
            {
                cause = "timeout";
            }
            else if (status != null)
            {
                cause = "connection lost after send";
            }
            else
            {
                cause = "unreadable answer " + (error == null ? "?" : error.GetType().Name);
            }
            return "new account: ambiguous (" + StepWire(step) + ", " + cause + ") — new attempt allowed in "
                + UnknownOutcomeHoldSeconds.ToString(CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>The log line of a hold, with the seconds since the unanswered call.</summary>
        public static string HeldLine(NewAccountStep step, TimeSpan sinceUnknownOutcome)
        {
            // Floored and clamped at zero: 59.7 s logs 59 and a negative span logs 0.
            var elapsed = (int)Math.Max(0, Math.Floor(sinceUnknownOutcome.TotalSeconds));
            return "new account: held (" + StepWire(step) + ") — previous call without answer "
                + elapsed.ToString(CultureInfo.InvariantCulture) + "s ago, wait "
                + UnknownOutcomeHoldSeconds.ToString(CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// A register refusal with `email_taken` on a new-account press becomes the
        /// orphan code; anything else gives null.
        /// </summary>
        public static ApiException ForRegisterRefusal(Exception error, bool newAccountThisPress)
        {
            var api = error as ApiException;
            // Null tells the caller to keep the original error. The orphan code applies only to
            // the press that asked for a new account.
            if (!newAccountThisPress || api == null
                || !string.Equals(api.Code, "email_taken", StringComparison.Ordinal))
            {
                return null;
            }
            return new ApiException(api.StatusCode, OrphanEmailCode,
                "email of another account after a new account", api, 0, -1);
        }

        /// <summary>Whether the window should additionally offer sign-in.</summary>
        public static bool OffersSignIn(Exception error)
        {
            var api = error as ApiException;
            // The same two codes share OwnEmailText in TextFor.
            return api != null
                && (string.Equals(api.Code, DepartedEmailCode, StringComparison.Ordinal)
                    || string.Equals(api.Code, OrphanEmailCode, StringComparison.Ordinal));
        }

        /// <summary>
        /// Whether a failure should also offer support.
        /// </summary>
        public static bool WantsSupport(Exception error)
        {
            var api = error as ApiException;
            return api != null && string.Equals(api.Code, NotRecoverableCode, StringComparison.Ordinal);
        }

        /// <summary>
        /// The user-facing text for a code, or null when it has none.
        /// </summary>
        public static string TextFor(string code)
        {
            // A null code, a short 429 and any unlisted code give null, so the caller needs its
            // own text.
            switch (code)
            {
                case NotRecoverableCode:
                    return NotRecoverableText;
                case DailyLimitCode:
                    return DailyLimitText;
                case DepartedEmailCode:
                case OrphanEmailCode:
                    return OwnEmailText;
                case OutcomeUnknownCode:
                    return OutcomeUnknownText;
                default:
                    return null;
            }
        }

        public static string OutcomeLine(NewAccountStep step, Exception error)
        {
            const string Prefix = "new account: ";
            string stepNo = " (" + StepWire(step) + ") — ";
            var api = error as ApiException;
            if (api != null && api.StatusCode == 409)
            {
                return Prefix + "refused" + stepNo + "409 " + api.Code;
            }
            if (api != null && api.StatusCode == 429)
            {
                // A re-coded daily limit carries the server's error as its inner exception, and
                // that code is logged.
                var inner = api.InnerException as ApiException;
                var code = inner != null ? inner.Code : api.Code;
                return Prefix + "refused" + stepNo + "429 " + code
                    + (api.RetryAfterSeconds > 0
                        ? ", retry " + api.RetryAfterSeconds.ToString(CultureInfo.InvariantCulture) + "s"
                        : string.Empty);
            }
            return Prefix + "failed" + stepNo + FailureWire(error);
        }

        public static string FailureWire(Exception error)
        {
            var api = error as ApiException;
            if (api == null)
            {
                return error == null ? "unknown" : error.GetType().Name;
            }
            // Every 5xx logs as "upstream" without its code.
            if (api.StatusCode >= 500)
            {
                return "upstream";
            }
            if (api.StatusCode == 401)
            {
                return "401";
            }
            // A timeout is reported before the pre-send test is consulted.
            if (api.StatusCode == 0 && api.InnerException is WebException)
            {
                var status = ApiRetry.WebStatusOf(api);
                if (status == WebExceptionStatus.Timeout || status == WebExceptionStatus.RequestCanceled)
                {
                    return "timeout, server may have created it";
                }
                return ApiRetry.IsPreSend(api) ? "unreachable, not sent" : "network, server may have created it";
            }
            return api.StatusCode.ToString(CultureInfo.InvariantCulture) + " " + api.Code;
        }

        /// <summary>Whether one more call is allowed — the request was never sent, so nothing can have been created yet.</summary>
        public static bool RetryNewAccountCall(Exception error)
        {
            // Anything IsPreSend does not report, a timeout included, waits for the hold instead.
            return ApiRetry.IsPreSend(error);
        }
    }
}
