using System;
using System.Collections.Generic;
using Sylevik.App.Ui;
using static Sylevik.App.Ui.LineIcons;

namespace Sylevik.App
{
    /// <summary>
    /// A notice with a null or empty Title is never picked.
    /// </summary>
    internal sealed class HomeNotice
    {
        public HomeNoticeKind Kind;
        public Glyph Glyph;
        public GlyphTone Tone;
        public string Title;
        /// <summary>The title to show in the dialog.</summary>
        public string DialogTitle;
        public string Body;
        public string ActionLabel;
        public bool OpensOwnWindow;
        public bool Inert;
    }

    // The single visible notice. Apply and the test snapshot both read the same picker,
    // so they can never describe different notices.
    internal static class HomeNoticePolicy
    {
        // At most one notice on Home: the priority decides which.
        internal static HomeNotice Pick(IEnumerable<HomeNotice> candidates)
        {
            HomeNotice best = null;
            if (candidates == null)
            {
                return null;
            }

            foreach (HomeNotice n in candidates)
            {
                if (n == null || string.IsNullOrEmpty(n.Title))
                {
                    continue;
                }

                // A lower Kind value ranks higher. The strict comparison keeps the earlier
                // candidate on a tie.
                if (best == null || n.Kind < best.Kind)
                {
                    best = n;
                }
            }

            return best;
        }

        // The text width for a header width, capped at 504.
        internal static int LineWidthFor(int headerWidth)
        {
            // 88 + 32 px are subtracted from the header width. Example: 700 gives 504 (the cap),
            // 600 gives 480, and anything under 120 gives 0.
            return Math.Max(0, Math.Min(504, headerWidth - 88 - 32));
        }

    }
}
