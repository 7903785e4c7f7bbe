/*
 * Holds promo slide data and a feed of slides. A slide can report whether its end time has passed,
 * and CopyWith builds a changed copy in which null arguments keep the current values.
 */
namespace Sylevik.Core
{
    using System;
    using System.Collections.Generic;

    public sealed class PromoSlide
    {
        public string Id;
        public int Ver;
        public PromoKind Kind;

        public PromoTileStyle Style;

        public string Icon;

        public string Title;

        public string Text;

        public string Badge;

        public DateTime? EndsAtUtc;
        public string OfferCampaign;
        public string Image;
        public PromoAction Action;

        public string CampaignId;

        /// <summary>
        /// A slide with no EndsAtUtc never ends. With one, it counts as ended from that exact
        /// instant onward, because the check uses &gt;=.
        /// </summary>
        public bool EndedAt(DateTime nowUtc)
        {
            return this.EndsAtUtc.HasValue && nowUtc >= this.EndsAtUtc.Value;
        }

        /// <summary>
        /// Returns a new slide and leaves this one unchanged. Fields outside the five arguments,
        /// such as Id, Ver and Action, are copied as they are. A null argument keeps the old value,
        /// so no field can be cleared through this method.
        /// </summary>
        public PromoSlide CopyWith(string title, string text, string badge, DateTime? endsAtUtc, string campaignId)
        {
            return new PromoSlide
            {
                Id = this.Id, Ver = this.Ver, Kind = this.Kind, Style = this.Style, Icon = this.Icon,
                Title = title ?? this.Title,
                Text = text ?? this.Text,
                Badge = badge ?? this.Badge,
                EndsAtUtc = endsAtUtc.HasValue ? endsAtUtc : this.EndsAtUtc,
                OfferCampaign = this.OfferCampaign,
                Image = this.Image,
                Action = this.Action,
                CampaignId = campaignId ?? this.CampaignId
            };
        }
    }

    public sealed class PromoFeed
    {
        public int Rev;
        public List<PromoSlide> Slides = new List<PromoSlide>();
        public int AutoplayS;

        /// <summary>
        /// Defaults to 3600 when not set.
        /// </summary>
        public int TtlS = 3600;
        public int Skipped;
    }
}
