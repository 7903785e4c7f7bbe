/*
 * Shared vocabulary for attribution reporting: outcome enums for first-open, app-event and bind,
 * fixed event names, dedup and delivery kinds, two switches, a pluggable HTTP call, and the
 * interface whose three send methods each return an AttributionDelivery.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Sylevik.Core {
    public enum AttributionFirstOpenOutcome {
        Disabled, Staged, Delivered, PermanentFailure, PendingRetry, StorageUnavailable, StorageMismatch
    }

    public enum AttributionAppEventOutcome {
        Disabled, Unsupported, NoIdentity, Deduplicated, Delivered,
        PermanentFailure, PendingRetry, StorageUnavailable
    }
    public enum AttributionBindOutcome {
        Disabled, NoIdentity, Bound, PermanentFailure, PendingRetry, StorageUnavailable
    }
    /// <summary>
    /// Event names as string constants, so every caller shares one spelling; being const, each
    /// value is compiled into the assemblies that read it.
    /// </summary>
    public static class AttributionEventNames {
        public const string InstallCompleted = "install_completed";
        public const string AppActive = "app_active";
        public const string ConnectionSuccess = "connection_success";
        public const string PlansViewed = "plans_viewed";
        public const string CheckoutStarted = "checkout_started";
        public const string OfferShown = "offer_shown";
        public const string OfferAccepted = "offer_accepted";
        public const string OfferDismissed = "offer_dismissed";
    }
    /// <summary>
    /// Four dedup scopes, from once per install down to every occurrence.
    /// </summary>
    internal enum AttributionEventDedup {
        OncePerInstall, OncePerUtcDay, OncePerUtcDayPerCampaign, PerOccurrence
    }
    internal enum AttributionDeliveryKind {
        Accepted, PermanentFailure, Retry
    }
    /// <summary>
    /// Being const, these switches are fixed at compile time, so changing one needs a rebuild of
    /// every assembly that reads it.
    /// </summary>
    public static class AttributionFeatures {
        public const bool CaptureEnabled = true;
        public const bool DeliveryEnabled = true;
    }

    /// <summary>
    /// Transport as a delegate, so any function taking URL, header map and body, such as a test
    /// stub, can stand in for the network.
    /// </summary>
    internal delegate AttributionHttpResponse AttributionHttpCall(
        string url, IDictionary<string, string> headers, string body);

    /// <summary>
    /// DeviceHwid is settable, so the identity can change between sends.
    /// </summary>
    internal interface IAttributionApi {
        string DeviceHwid { get; set; }
        AttributionDelivery SendFirstOpen(AttributionFirstOpenEvent value);
        AttributionDelivery SendAppEvent(AttributionAppEvent value);
        AttributionDelivery Bind(string installId, string clientToken);
    }
}
