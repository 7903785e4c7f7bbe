using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sylevik.Core
{
    public static class PayRefusalPolicy
    {
        public const string OfferInProgressCode = "offer_payment_in_progress";
        public const string InProgressCode = "payment_in_progress";

        public const int DefaultInProgressHoldSeconds = 120;
        public const int DefaultRateLimitHoldSeconds = 60;
        public const int MaxHoldSeconds = 3600;

        public const string PaymentIdDataKey = "pay.paymentId";
        public const string ConfirmationUrlDataKey = "pay.confirmationUrl";
        public const string ConfirmationOpenUrlDataKey = "pay.confirmationOpenUrl";

        public static readonly TimeSpan ReuseWindow = TimeSpan.FromMinutes(15);

        public static PayRefusalKind Classify(Exception error)
        {
            var api = error as ApiException;
            if (api == null) return PayRefusalKind.None;

            // In-progress is checked first, so a refusal that is both in progress and rate limited
            // is treated as in progress.
            if (IsInProgressCode(api.Code))
                return PayRefusalKind.InProgress;

            if (BillingApi.IsRateLimited(api))
                return PayRefusalKind.RateLimited;

            return PayRefusalKind.None;
        }

        /// <summary>
        /// Machine code of the «платёж уже создан» refusal. Ordinal: codes
        /// are compared verbatim.
        /// </summary>
        public static bool IsInProgressCode(string code)
        {
            return string.Equals(code, OfferInProgressCode, StringComparison.Ordinal)
                || string.Equals(code, InProgressCode, StringComparison.Ordinal);
        }

        public static int HoldSeconds(Exception error)
        {
            var kind = Classify(error);
            if (kind == PayRefusalKind.None) return 0;

            // The cast holds because Classify returns a kind other than None only for an
            // ApiException.
            var fromServer = ((ApiException)error).RetryAfterSeconds;
            // A server hint is capped at one hour. Zero or negative falls back to the per-kind
            // default: 120 s while in progress, 60 s when rate limited.
            if (fromServer > 0)
                return Math.Min(fromServer, MaxHoldSeconds);

            return kind == PayRefusalKind.InProgress
                ? DefaultInProgressHoldSeconds
                : DefaultRateLimitHoldSeconds;
        }

        public static string InProgressText(int serverRetryAfterSeconds)
        {
            if (serverRetryAfterSeconds > 0)
            {
                var seconds = Math.Min(serverRetryAfterSeconds, MaxHoldSeconds);
                return "Платёж уже создан — завершите его на открытой странице оплаты или подождите " +
                       MinutesText(seconds) + ".";
            }

            return "Платёж уже создан — завершите его на открытой странице оплаты или попробуйте позже.";
        }

        public static string InProgressText(Exception error)
        {
            if (Classify(error) != PayRefusalKind.InProgress) return null;
            return InProgressText(((ApiException)error).RetryAfterSeconds);
        }

        public static string MinutesText(int seconds)
        {
            // Rounds up to whole minutes, with a minimum of 1. For example, 61 s gives (61 + 59) /
            // 60 = 2 мин, 120 s gives 2 мин, and 0 s gives 1 мин.
            var minutes = Math.Max(1, (seconds + 59) / DefaultRateLimitHoldSeconds);
            return minutes.ToString(CultureInfo.InvariantCulture) + " мин";
        }

        public const string OpenPageText = "Платёж уже создан — открыть его страницу оплаты";

        public static bool CanReuse(PendingPayment pending, string planCode, DateTime nowUtc)
        {
            if (pending == null
                || !pending.HasPage
                || string.IsNullOrEmpty(planCode)
                || !string.Equals(pending.PlanCode, planCode, StringComparison.Ordinal))
            {
                return false;
            }

            var age = nowUtc - pending.CreatedUtc;
            // A negative age (the clock moved back) or an age of 15 minutes or more disqualifies
            // the page. The window is half-open.
            return age >= TimeSpan.Zero && age < ReuseWindow;
        }

        /// <summary>
        /// Builds the local pending payment from the refusal's data, or null
        /// when the refusal names no payment page.
        /// </summary>
        public static PendingPayment FromRefusal(Exception error, DateTime nowUtc)
        {
            var api = error as ApiException;
            if (api == null || !IsInProgressCode(api.Code)) return null;

            // CreatedUtc is the local time the refusal was seen, and CanReuse measures the window
            // from it. Data entries that are missing or are not strings become null.
            var pending = new PendingPayment
            {
                PaymentId = api.Data[PaymentIdDataKey] as string,
                ConfirmationUrl = api.Data[ConfirmationUrlDataKey] as string,
                ConfirmationOpenUrl = api.Data[ConfirmationOpenUrlDataKey] as string,
                CreatedUtc = nowUtc,
            };
            return pending.HasPage ? pending : null;
        }

        /// <summary>
        /// The fixed funnel taxonomy's <c>reason</c> slug for a pay-side
        /// failure, or null for a success. Never a raw <see cref="Exception.Message"/>.
        /// </summary>
        public static string FunnelReason(Exception error)
        {
            if (error == null) return null;

            var api = error as ApiException;
            // Anything that is neither an API error nor a web error is reported as a client-side
            // failure.
            if (api == null && !(error is System.Net.WebException)) return "client_error";

            // Both a bare WebException and an ApiException with no HTTP status wrapping one count
            // as transport failures. They are sorted by network status instead of by code.
            if (api == null || (api.StatusCode == 0 && api.InnerException is System.Net.WebException))
            {
                if (ApiRetry.IsPreSend(error)) return "net_unreachable";
                var web = ApiRetry.WebStatusOf(error);
                if (web == System.Net.WebExceptionStatus.Timeout
                    || web == System.Net.WebExceptionStatus.RequestCanceled)
                {
                    return "timeout";
                }
                return "net_other";
            }

            var code = api.Code ?? string.Empty;
            // Only a slug of 1 to 40 lowercase letters, digits or underscores passes through. A
            // null, empty or free-text server code becomes "other", so the funnel keeps a fixed
            // set of values.
            return SlugPart.IsMatch(code) ? code : "other";
        }

        static readonly Regex SlugPart = new Regex("^[a-z0-9_]{1,40}$", RegexOptions.Compiled);
    }
}
