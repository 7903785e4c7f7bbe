/*
 * Turns the parsed JSON of a quest's action button into a style, replacing any missing or unknown
 * word with a default: medium size, filled, no animation and slow speed. The speed word only picks
 * the length of one cycle, 800, 1200 or 1600 ms. The repeat count is clamped to 0..MaxRepeat and
 * forced to 0 when no animation is set. Word matching is exact and case-sensitive, so "LG" or
 * "Pulse" fall back to the defaults.
 */
using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// How the quest's action button looks:
    /// <c>{"text","bg","fg":"#RRGGBB","size":"md|lg","kind":"filled|tonal|outlined","anim":"pulse|glow|shine","animRepeat":8,"animSpeed":"slow|normal|fast"}</c>.
    /// </summary>
    public sealed class QuestCtaStyle
    {
        /// <summary>How often an animation plays when the service names none.</summary>
        public const int DefaultRepeat = 3;
        /// <summary>
        /// Upper bound applied in From: an animRepeat of 120 becomes 50, and -4 becomes 0.
        /// </summary>
        public const int MaxRepeat = 50;

        public string Text { get; private set; }
        public int Bg { get; private set; }
        public int Fg { get; private set; }
        public QuestCtaSize Size { get; private set; }
        public QuestCtaKind Kind { get; private set; }
        public QuestAnim Anim { get; private set; }

        /// <summary>The length of one animation cycle.</summary>
        public int PeriodMs { get; private set; }

        /// <summary>How many cycles play; 0 plays none.</summary>
        public int Repeat { get; private set; }

        /// <summary>
        /// Returns null for a null object, so a quest without a button style keeps no style object
        /// at all.
        /// </summary>
        internal static QuestCtaStyle From(Dictionary<string, object> obj)
        {
            if (obj == null) return null;
            string text = Json.GetString(obj, "text");
            // Whitespace-only text becomes null, and other text is trimmed; any size other than
            // exactly "lg" gives Md.
            QuestCtaStyle cta = new QuestCtaStyle
            {
                Text = string.IsNullOrWhiteSpace(text) ? null : text.Trim(),
                Bg = QuestContrast.ParseColor(Json.GetString(obj, "bg")),
                Fg = QuestContrast.ParseColor(Json.GetString(obj, "fg")),
                Size = Json.GetString(obj, "size") == "lg" ? QuestCtaSize.Lg : QuestCtaSize.Md
            };
            switch (Json.GetString(obj, "kind"))
            {
                case "tonal": cta.Kind = QuestCtaKind.Tonal; break;
                case "outlined": cta.Kind = QuestCtaKind.Outlined; break;
                default: cta.Kind = QuestCtaKind.Filled; break;
            }
            switch (Json.GetString(obj, "anim"))
            {
                case "pulse": cta.Anim = QuestAnim.Pulse; break;
                case "glow": cta.Anim = QuestAnim.Glow; break;
                case "shine": cta.Anim = QuestAnim.Shine; break;
                default: cta.Anim = QuestAnim.None; break;
            }
            QuestAnimSpeed speed;
            switch (Json.GetString(obj, "animSpeed"))
            {
                case "normal": speed = QuestAnimSpeed.Normal; break;
                case "fast": speed = QuestAnimSpeed.Fast; break;
                default: speed = QuestAnimSpeed.Slow; break;
            }
            // Traced: "fast" gives 800, "normal" 1200, and a missing or unknown speed falls to
            // Slow and gives 1600.
            cta.PeriodMs = speed == QuestAnimSpeed.Fast ? 800 : speed == QuestAnimSpeed.Normal ? 1200 : 1600;
            int repeat = Json.GetInt(obj, "animRepeat", DefaultRepeat);
            // With "anim":"glow" and no animRepeat, Repeat is DefaultRepeat (3). With no anim,
            // Repeat is 0 whatever animRepeat says.
            cta.Repeat = cta.Anim == QuestAnim.None ? 0 : Math.Max(0, Math.Min(MaxRepeat, repeat));
            return cta;
        }
    }
}
