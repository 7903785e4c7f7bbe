using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// One installation of the same account — a row of
    /// <c>GET /app/v1/etc/account/devices</c>.
    /// </summary>
    public sealed class AppDeviceInfo
    {
        public string PublicId;
        public string AppBuild;
        public string OsName;
        public string OsVersion;
        public bool AppOnline;
        public DateTime? LastSeenAtUtc;
        public bool IsCurrent;

        public string Platform;
        public string DeviceName;
        public string VpnDeviceId;
        public long? UptimeS;
        public string ConnectionState;
        public bool? ReportedConnected;
        public long? CurrentSessionUpBytes;
        public long? CurrentSessionDownBytes;
        public DateTime? FirstSeenAtUtc;
    }

    /// <summary>
    /// The whole account inventory.
    /// </summary>
    public sealed class AppDevicesResult
    {
        /// <summary>
        /// Starts empty rather than null, so a result with no rows iterates as an empty list.
        /// </summary>
        public List<AppDeviceInfo> Devices = new List<AppDeviceInfo>();
        public bool Truncated;
        public int? OnlineWindowS;
    }

    /// <summary>
    /// The account's payment method.
    /// </summary>
    public sealed class PaymentMethodInfo
    {
        public string Kind;
        public string Brand;
        public string Last4;
    }

    /// <summary>
    /// One row of the payment history.
    /// </summary>
    public sealed class PaymentHistoryEntry
    {
        public string Id;
        public string Kind;
        public string Status;
        public string PlanTitle;
        public int? AmountRub;
        public int? DiscountRub;
        public int? RefundedAmountRub;
        public bool RefundPending;
        public DateTime? CreatedAtUtc;
        public DateTime? PaidAtUtc;
        public string PeriodCode;
        public PaymentMethodInfo Method;
    }

    /// <summary>
    /// One page of the payment history.
    /// </summary>
    public sealed class PaymentsHistoryPage
    {
        /// <summary>
        /// Starts empty rather than null, so a page with no rows iterates as an empty list.
        /// </summary>
        public List<PaymentHistoryEntry> Payments = new List<PaymentHistoryEntry>();
        public bool HasMore;
        public string NextCursor;
    }

    public static class VpnDevicesFeature
    {
        public static readonly bool UnlinkEnabled = true;

        /// <summary>
        /// The Devices section draws only behind the flag, when the provider
        /// did not disable it and at least one device is listed.
        /// </summary>
        public static bool SectionVisible(bool unlinkEnabled, VpnDevicesResult result)
        {
            // A null result, or one the provider disabled, hides the section even when devices are
            // listed. Devices is expected to be non-null here.
            return unlinkEnabled && result != null && !result.Disabled && result.Devices.Count > 0;
        }
    }

    /// <summary>
    /// One VPN device linked to the account.
    /// </summary>
    public sealed class VpnDeviceInfo
    {
        public string PublicId;
        public string Title;
        public DateTime? LastSeenAtUtc;
        public string Platform;
    }

    public sealed class VpnDevicesResult
    {
        /// <summary>
        /// Starts empty, so an absent list reaches SectionVisible as a count of 0 and hides the
        /// section.
        /// </summary>
        public List<VpnDeviceInfo> Devices = new List<VpnDeviceInfo>();

        public bool Disabled;
    }

    public static class AccountDevicesGate
    {
        /// <summary>
        /// Available with an e-mail and an open session.
        /// </summary>
        public static bool SectionAvailable(bool hasEmail, bool hasSession)
        {
            // Both are required: an e-mail without an open session, or a session without an
            // e-mail, keeps the section unavailable.
            return hasEmail && hasSession;
        }
    }
}
