/*
 * Defines the data for discount offers: an offer with per-period prices, a display policy, the
 * responses carrying both, and why an offer payment was refused. OfferInfo uses IsPublic and its
 * stored token to decide whether a token is exposed and whether the offer can be paid. Each
 * response receives its own default OfferPolicy, and policy modes are plain strings matched
 * ordinally.
 */
using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    public sealed class OfferPeriod
    {
        public string PeriodCode;
        public int FullRub;           // полная рублёвая цена периода
        public int OfferRub;          // офер-цена периода
        public string PayCode;
        public string PlanTitle;
    }

    public sealed class OfferInfo
    {
        public string CampaignId;
        /// <summary>
        /// The token is stored even when IsPublic is true and is only hidden by the getters.
        /// Clearing IsPublic later makes OfferToken and PayToken return the stored value.
        /// </summary>
        private string _offerToken;
        public string ClaimToken;
        public bool IsPublic;
        public string Title;
        public string Text;
        public int DiscountPercent;
        public string PlanCode;
        public string PlanTitle;
        public DateTime? ValidUntilUtc;
        /// <summary>Bearer offer token; null for public offers.</summary>
        public string OfferToken { get => IsPublic ? null : _offerToken; set => _offerToken = value; }

        public int? UsesAllowed;
        /// <summary>
        /// IsUsedUp cases: UsesLeft 2 gives false, while 0 or -1 gives true; UsesAllowed is never
        /// consulted.
        /// </summary>
        public int? UsesLeft;
        /// <summary>Исчерпан: uses_left существует и не положителен (uses_left=0). Null (бесконечный оффер) — не исчерпан.</summary>
        public bool IsUsedUp => UsesLeft.HasValue && UsesLeft.Value <= 0;
        /// <summary>
        /// Both period lists start empty, so they can be enumerated without a null check unless a
        /// caller assigns null.
        /// </summary>
        public List<OfferPeriod> Periods = new List<OfferPeriod>();

        public List<OfferPeriod> AllPeriods = new List<OfferPeriod>();

        /// <summary>Оффер валиден для оплаты: оффер не публичный и есть офер-токен.</summary>
        public bool CanPay => !IsPublic && !string.IsNullOrEmpty(_offerToken);
        /// <summary>Bearer token for payment; null when the offer cannot be paid.</summary>
        public string PayToken => CanPay ? _offerToken : null;
    }

    public sealed class OfferPolicy
    {
        /// <summary>Версия контракта, поддерживаемая этим клиентом.</summary>
        public const int SupportedVersion = 1;

        /// <summary>
        /// ScreenModeCooldown and ToastModeCooldown share the string "cooldown", so the same value
        /// is valid for both ScreenMode and ToastMode.
        /// </summary>
        public const string ScreenModeEveryLaunch = "every_launch";
        public const string ScreenModeCooldown = "cooldown";
        public const string ScreenModeOnce = "once";
        public const string ToastModeOncePerCampaign = "once_per_campaign";
        public const string ToastModeCooldown = "cooldown";
        public const string ToastModeOff = "off";

        public const int DefaultScreenCooldownS = 86400;       // 1 день
        public const int DefaultCacheMaxAgeS = 2592000;        // 30 дней
        /// <summary>
        /// The cooldown, shows and refresh bounds are declared here but not applied by this class,
        /// so the fields below can hold values outside them.
        /// </summary>
        public const int MinCooldownS = 3600;                  // 1 час
        public const int MaxCooldownS = 2592000;               // 30 дней
        public const int MaxShowsCeiling = 50;
        public const int MinRefreshEveryS = 900;
        public const int MaxRefreshEveryS = 604800;

        public int PolicyVersion = SupportedVersion;
        public string ScreenMode = ScreenModeCooldown;          // every_launch | cooldown | once
        public int ScreenCooldownS = DefaultScreenCooldownS;
        public bool RequireExpiredSubscription = true;
        public bool RequirePlansViewed = true;
        public bool StopAfterPaid = true;
        public int CacheMaxAgeS = DefaultCacheMaxAgeS;
        public string ToastMode = ToastModeOncePerCampaign;     // once_per_campaign | cooldown | off
        public int ToastCooldownS = DefaultScreenCooldownS;

        /// <summary>
        /// Unlike the fields above, these have no explicit default and stay false or 0 until set.
        /// MaxShows therefore starts at 0, not at the ceiling of 50.
        /// </summary>
        public bool FromServer;
        public int MaxShows;
        public int RefreshEveryS;

        public bool ApplyPricesToShowcase;

        /// <summary>
        /// Because the checks are ordinal, "Once" matches nothing. With ScreenMode set to cooldown
        /// or any unknown value, both ScreenEveryLaunch and ScreenOnce are false.
        /// </summary>
        public bool ScreenEveryLaunch => string.Equals(ScreenMode, ScreenModeEveryLaunch, StringComparison.Ordinal);
        public bool ScreenOnce => string.Equals(ScreenMode, ScreenModeOnce, StringComparison.Ordinal);
        public bool ToastDisabled => string.Equals(ToastMode, ToastModeOff, StringComparison.Ordinal);
        public bool ToastOncePerCampaign => string.Equals(ToastMode, ToastModeOncePerCampaign, StringComparison.Ordinal);

        /// <summary>
        /// Returns a new instance on each call, so every OfferResponse and PublicOfferResponse gets
        /// its own policy object and changing one leaves the others untouched.
        /// </summary>
        public static OfferPolicy Defaults()
        {
            return new OfferPolicy();
        }
    }

    public sealed class OfferResponse
    {
        public OfferInfo Offer;
        public string Body;
        public OfferPolicy Policy = OfferPolicy.Defaults();
    }

    public sealed class PublicOfferResponse
    {
        public PublicOfferStatus Status;
        public OfferInfo Offer;
        public string Body;
        public string ETag;
        public string Error;
        public bool IsOk { get { return Status == PublicOfferStatus.Ok; } }
        public OfferPolicy Policy = OfferPolicy.Defaults();
    }

    public sealed class OfferPayRejection
    {
        /// <summary>
        /// Every kind except None (no offer failure) and Unavailable counts as an offer problem.
        /// </summary>
        public OfferFailureKind Kind;
        public string Code;
        public int? FullRub;
        /// <summary>Проблема с офером, а не сбой сети или прокси.</summary>
        public bool IsOfferProblem => Kind != OfferFailureKind.None && Kind != OfferFailureKind.Unavailable;
    }
}
