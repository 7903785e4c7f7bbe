/*
 * Maps broadcast notice data onto the app's visual vocabulary: brand colours for the notice and
 * span tones, an icon, the hero decision, and rich-text runs. Card builds on Runs and CardTone to
 * wrap a notice as a non-dismissible home-card ContentDoc. The notice itself is attached to that
 * document, and its button is given the fixed CardAction. PreviewOffer and PreviewService parse
 * fixed JSON samples into notices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Sylevik.App.Content;
using Sylevik.Core;

namespace Sylevik.App.Ui
{
    internal static class BroadcastView
    {
        public const string CloseLabel = "Закрыть";
        public const string NeverAgainLabel = "Больше не показывать";
        public const string HideLabel = "Скрыть";
        public const string MoreLabel = "Подробнее";
        public const string CardPrefix = "b:";
        public const string CardAction = "broadcast";

        /// <summary>
        /// Each explicit span tone gets its own brand colour; tones not listed here, including the
        /// default tone, inherit baseColor.
        /// </summary>
        public static Color SpanColor(BroadcastSpanTone tone, Color baseColor)
        {
            switch (tone)
            {
                case BroadcastSpanTone.Accent: return Brand.Accent;
                case BroadcastSpanTone.Good: return Brand.Success;
                case BroadcastSpanTone.Warn: return Brand.Warn;
                case BroadcastSpanTone.Danger: return Brand.Danger;
                case BroadcastSpanTone.Muted:
                    // Colours are compared by ARGB value because Color equality also compares
                    // whether a colour is named. With Card's baseColor of Brand.Text this is
                    // false, so muted spans there get TextMuted. Any other base colour gets
                    // TextSubtle.
                    bool titleTone = baseColor.ToArgb() != Brand.Text.ToArgb();
                    return titleTone ? Brand.TextSubtle : Brand.TextMuted;
                default: return baseColor;
            }
        }

        /// <summary>
        /// Returns a soft fill and a strong foreground colour for each notice tone. Info, and any
        /// tone not listed, falls back to the accent pair.
        /// </summary>
        public static void ToneColors(BroadcastTone tone, out Color fill, out Color fore)
        {
            switch (tone)
            {
                case BroadcastTone.Warn: fill = Brand.WarnSoft; fore = Brand.Warn; break;
                case BroadcastTone.Danger: fill = Brand.DangerSoft; fore = Brand.Danger; break;
                case BroadcastTone.Good: fill = Brand.SuccessSoft; fore = Brand.Success; break;
                default: fill = Brand.AccentSoft; fore = Brand.Accent; break;
            }
        }

        public static LineIcons.Glyph GlyphFor(BroadcastNotice notice)
        {
            // Only a notice whose button action is Offer gets the percent badge. A null notice, a
            // missing button or any other action gets the megaphone.
            if (notice == null || notice.Button == null || notice.Button.Action != BroadcastAction.Offer)
                return LineIcons.Glyph.Megaphone;
            return LineIcons.Glyph.BadgePercent;
        }

        // Hero treatment is reserved for an offer notice with a usable button in
        // the info or ok tone; everything else renders as an ordinary card.
        public static bool IsHero(BroadcastNotice notice, bool buttonUsable)
        {
            // The null checks come first so that a null notice or button yields false instead of
            // throwing.
            return notice != null && buttonUsable
                && notice.Button != null
                && notice.Button.Action == BroadcastAction.Offer
                && (notice.Tone == BroadcastTone.Info || notice.Tone == BroadcastTone.Good);
        }

        /// <summary>
        /// Returns an empty list for a null notice. Otherwise it emits one run per span, in span
        /// order, coloured through SpanColor against baseColor.
        /// </summary>
        public static List<RichTextLayout.Run> Runs(BroadcastNotice notice, Color baseColor)
        {
            List<RichTextLayout.Run> runs = new List<RichTextLayout.Run>();
            if (notice == null) return runs;
            foreach (BroadcastSpan span in notice.Spans)
                runs.Add(new RichTextLayout.Run(span.Text, span.Bold, SpanColor(span.Tone, baseColor)));
            return runs;
        }

        // Card tone per notice tone: warn → high, danger → critical, otherwise
        // low for marketing notices and normal for service notices.
        public static string CardTone(BroadcastNotice notice)
        {
            switch (notice.Tone)
            {
                case BroadcastTone.Warn: return "high";
                case BroadcastTone.Danger: return "critical";
                default: return notice.Marketing ? "low" : "normal";
            }
        }

        // The home card's document: the notice text, plus a primary button when
        // the notice carries a usable button. The card is never dismissible.
        public static ContentDoc Card(BroadcastNotice notice, bool buttonUsable)
        {
            // The notice must not be null, since its fields are read without a check. The text
            // block always comes first, and the button block, when present, is second.
            List<ContentBlock> blocks = new List<ContentBlock>
            {
                new ContentBlock
                {
                    Kind = ContentBlockKind.Text, Id = "text#0", Text = notice.PlainText,
                    Tone = "normal", Runs = Runs(notice, Brand.Text)
                }
            };
            // The button's action is the fixed CardAction rather than the notice's own action. The
            // notice's action stays reachable through the Broadcast property set below.
            if (buttonUsable && notice.Button != null)
                blocks.Add(new ContentBlock
                {
                    Kind = ContentBlockKind.Button, Id = "button#1",
                    Label = notice.Button.Label, Action = CardAction, Style = "primary"
                });
            return new ContentDoc
            {
                Id = CardPrefix + notice.Id, Ver = 1, Title = notice.Title,
                Tone = CardTone(notice), CreatedAtUtc = notice.CreatedAtUtc ?? DateTime.MinValue,
                Dismissible = false, Blocks = blocks,
                Broadcast = notice
            };
        }

        // Sample notices for previewing the broadcast surfaces.
        public static BroadcastNotice PreviewOffer()
        {
            // An offer in the info tone, so IsHero returns true for it whenever its button is
            // usable.
            return BroadcastNotice.ParseElement(Json.Parse("{\"id\":\"n_bc_preview_offer\",\"kind\":\"broadcast\",\"category\":\"marketing\",\"createdAt\":\"2026-09-29T09:00:00Z\",\"data\":{\"title\":\"Скидка 50% на год — до конца недели\",\"spans\":[{\"text\":\"Продлите Sylevik на год \"},{\"text\":\"вдвое дешевле\",\"tone\":\"accent\",\"bold\":true},{\"text\":\": все серверы и вся скорость. \"},{\"text\":\"Акция закончится в пятницу.\",\"tone\":\"warn\"}],\"tone\":\"info\",\"display\":\"modal\",\"repeat\":\"daily\",\"button\":{\"label\":\"Забрать скидку\",\"action\":\"offer\",\"campaignId\":\"preview\"}}}"), null);
        }

        public static BroadcastNotice PreviewService()
        {
            // A warn-tone notice with an open action. CardTone maps it to "high", and GlyphFor
            // gives it the megaphone.
            return BroadcastNotice.ParseElement(Json.Parse("{\"id\":\"n_bc_preview_works\",\"kind\":\"broadcast\",\"category\":\"service\",\"createdAt\":\"2026-09-29T08:00:00Z\",\"data\":{\"title\":\"Плановые работы сегодня вечером\",\"spans\":[{\"text\":\"С 23:00 до 23:30 по Москве \"},{\"text\":\"возможны короткие обрывы\",\"bold\":true},{\"text\":\". Программа переподключится сама — ничего делать не нужно.\"}],\"tone\":\"warn\",\"display\":\"banner\",\"repeat\":\"once\",\"button\":{\"label\":\"Открыть тарифы\",\"action\":\"open\",\"screen\":\"plans\"}}}"), null);
        }
    }
}
