using System;

namespace Sylevik.Core
{
    /// <summary>
    /// The words broadcasts use on the wire (heartbeat "broadcasts" elements) and in log lines.
    /// </summary>
    public static class BroadcastWire
    {
        public static string Of(BroadcastDisplay display)
        {
            return display == BroadcastDisplay.Modal ? "modal" : "banner";
        }

        public static string Of(BroadcastRepeat repeat)
        {
            switch (repeat)
            {
                case BroadcastRepeat.EveryLaunch: return "every_launch";
                case BroadcastRepeat.Daily: return "daily";
                default: return "once";
            }
        }

        public static string Of(BroadcastAction action)
        {
            switch (action)
            {
                case BroadcastAction.OpenUrl: return "open_url";
                case BroadcastAction.Offer: return "offer";
                default: return "open";
            }
        }

        public static string Of(BroadcastScreen screen)
        {
            switch (screen)
            {
                case BroadcastScreen.Friends: return "friends";
                case BroadcastScreen.Tg: return "tg";
                case BroadcastScreen.Devices: return "devices";
                case BroadcastScreen.Support: return "support";
                default: return "plans";
            }
        }

        public static string Of(BroadcastTone tone)
        {
            switch (tone)
            {
                case BroadcastTone.Warn: return "warn";
                case BroadcastTone.Danger: return "danger";
                case BroadcastTone.Good: return "good";
                default: return "info";
            }
        }

        public static string Of(BroadcastSpanTone tone)
        {
            switch (tone)
            {
                case BroadcastSpanTone.Accent: return "accent";
                case BroadcastSpanTone.Good: return "good";
                case BroadcastSpanTone.Warn: return "warn";
                case BroadcastSpanTone.Danger: return "danger";
                case BroadcastSpanTone.Muted: return "muted";
                default: return null;
            }
        }

        // The Parse methods give null for a word they do not know, so the caller picks its
        // fallback (or drops the part).
        internal static BroadcastDisplay? ParseDisplay(string word)
        {
            if (word == "modal") return BroadcastDisplay.Modal;
            if (word == "banner") return BroadcastDisplay.Banner;
            return null;
        }

        internal static BroadcastRepeat? ParseRepeat(string word)
        {
            foreach (BroadcastRepeat r in new[] { BroadcastRepeat.Once, BroadcastRepeat.EveryLaunch, BroadcastRepeat.Daily })
                if (Of(r) == word) return r;
            return null;
        }

        internal static BroadcastAction? ParseAction(string word)
        {
            foreach (BroadcastAction a in new[] { BroadcastAction.OpenUrl, BroadcastAction.Offer, BroadcastAction.Open })
                if (Of(a) == word) return a;
            return null;
        }

        internal static BroadcastScreen? ParseScreen(string word)
        {
            foreach (BroadcastScreen s in Enum.GetValues(typeof(BroadcastScreen)))
                if (Of(s) == word) return s;
            return null;
        }

        internal static BroadcastTone? ParseTone(string word)
        {
            foreach (BroadcastTone t in Enum.GetValues(typeof(BroadcastTone)))
                if (Of(t) == word) return t;
            return null;
        }

        internal static BroadcastSpanTone ParseSpanTone(string word)
        {
            foreach (BroadcastSpanTone t in Enum.GetValues(typeof(BroadcastSpanTone)))
                if (word != null && Of(t) == word) return t;
            return BroadcastSpanTone.Neutral;
        }
    }
}
