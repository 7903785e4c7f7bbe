/*
 * Declares plain data holders for billing: plans offered for purchase, the reply to a payment
 * request, the polled state of a payment, traffic top-up packages, saved cards and an account's
 * billing summary. Only PaymentStatus adds logic, deriving status flags and whether the payment
 * confirmation page was seen.
 */
using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    public sealed class BillingPlan
    {
        public string Code;
        public string Title;
        public string PlanCode;
        public string PeriodCode;
        public string Subtitle;
        public int DeviceLimit;
        /// <summary>
        /// Nullable, so a plan can carry no traffic figure at all, while DeviceLimit always holds a
        /// number and is 0 when unset.
        /// </summary>
        public int? TrafficGb;
        public int Months;
        public int PriceRub;
        public bool AutoRenewAvailable;
    }

    public sealed class PayResponse
    {
        public string PaymentId;
        public string ConfirmationUrl;
        public string ConfirmationOpenUrl;
        public bool Reused;
        public string Status;
        public int? RenewalAmountRub;
        public PlanChangePreview PlanChange;
    }

    /// <summary>
    /// The status flags compare ordinally, so "Succeeded" or any unknown value makes IsPending,
    /// IsSucceeded and IsCanceled all false at once.
    /// </summary>
    public sealed class PaymentStatus
    {
        /// <summary>"succeeded" / "pending" / "canceled".</summary>
        public string Status;
        public string ExpireAt;
        public DateTime? ExpireAtUtc;
        public bool? AutoRenew;
        public int? AmountRub;
        public DateTime? ConfirmationOpenedAtUtc;
        /// <summary>
        /// ConfirmationSeen is null only when both this and ConfirmationOpenedAtUtc are null. A
        /// count of 0 with no time gives false, a count of 0 with a time gives true, and a count of
        /// 3 gives true.
        /// </summary>
        public int? ConfirmationOpenCount;
        public DateTime? ConfirmationReturnedAtUtc;

        /// <summary>null — нет данных об открытии кассы; иначе — был ли факт открытия.</summary>
        public bool? ConfirmationSeen => ConfirmationOpenCount.HasValue || ConfirmationOpenedAtUtc.HasValue
            ? (ConfirmationOpenCount.HasValue && ConfirmationOpenCount.Value > 0) || ConfirmationOpenedAtUtc.HasValue
            : (bool?)null;

        /// <summary>Статус ожидания подтверждения (pending). Сравнение с учётом регистра.</summary>
        public bool IsPending => string.Equals(Status, "pending", StringComparison.Ordinal);
        /// <summary>Статус подтверждённой (succeeded) оплаты. Сравнение с учётом регистра.</summary>
        public bool IsSucceeded => string.Equals(Status, "succeeded", StringComparison.Ordinal);
        /// <summary>Статус отменённой (canceled) оплаты. Сравнение с учётом регистра.</summary>
        public bool IsCanceled => string.Equals(Status, "canceled", StringComparison.Ordinal);
    }

    public sealed class TopupPackage
    {
        public string Code;
        public string Title;
        public int Gb;
        public int PriceRub;
    }

    public sealed class BillingCardInfo
    {
        public long Id;
        public string Kind;
        public bool IsDefault;
        public string Brand;
        public string Last4;
        public int? ExpMonth;
        public int? ExpYear;
    }

    public sealed class BillingInfo
    {
        /// <summary>
        /// Starts as an empty list so it can be enumerated directly; HasSavedMethod and
        /// SavedCardLast4 are separate fields and are not computed from it.
        /// </summary>
        public List<BillingCardInfo> Methods = new List<BillingCardInfo>();
        public bool RecurrentsAvailable;
        public bool HasSavedMethod;
        public string SavedCardLast4;
        public bool? AutoRenew;
        public string NextChargeAt;
        public int? NextChargeRub;
        public string PlanTitle;
    }
}
