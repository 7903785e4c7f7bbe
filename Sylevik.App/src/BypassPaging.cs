/*
 * Static page arithmetic for a list of site strings shown ten per page. It covers page count,
 * clamping, slicing, a range label, a substring filter and a page-button strip with ellipsis gaps.
 * Slice and RangeText both go through Clamp, so any requested page lands on a real page, even a
 * negative one or one past the end. An empty list still counts as one page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.App
{
    /// <summary>
    /// Pure page arithmetic for the site list. Kept free of WinForms so every rule is
    /// unit-testable.
    /// </summary>
    internal static class BypassPaging
    {
        private const int SitesPerPage = 10;

        public static int PageCount(int total)
        {
            // Ceiling division, with zero or negative totals still giving one page: 25 sites → (25
            // + 9) / 10 = 3 pages, and 0 sites → 1.
            return total > 0 ? (total + SitesPerPage - 1) / SitesPerPage : 1;
        }

        public static int Clamp(int page, int total)
        {
            // Bounds the page to 0..PageCount-1: page 5 of 25 sites → 2, and page -1 → 0.
            return Math.Max(0, Math.Min(page, PageCount(total) - 1));
        }

        public static int PageOf(int index)
        {
            // Negative indexes count as 0; index 23 → page 23 / 10 = 2.
            return Math.Max(0, index) / SitesPerPage;
        }

        public static List<string> Slice(IList<string> items, int page)
        {
            List<string> page10 = new List<string>();
            if (items == null) return page10;
            // Clamp keeps the start on a real page: page 9 of 25 items starts at 20 and yields
            // items 20 to 24.
            int first = Clamp(page, items.Count) * SitesPerPage;
            for (int i = first; i < items.Count && i < first + SitesPerPage; i++)
                page10.Add(items[i]);
            return page10;
        }

        public static string RangeText(int page, int total)
        {
            // An empty list gets no label at all.
            if (total <= 0) return string.Empty;
            int offset = Clamp(page, total);
            int first = offset * SitesPerPage + 1;
            // The last page may be short: page 2 of 25 gives first 21 and last min(25, 30) = 25,
            // so the label reads 21–25 of 25.
            int last = Math.Min(total, first + SitesPerPage - 1);
            return first.ToString(CultureInfo.InvariantCulture) + "–" + last.ToString(CultureInfo.InvariantCulture)
                + " из " + total.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Whole-site predicate: substring, case-insensitive. Empty query matches all.</summary>
        public static List<string> Filter(IList<string> items, string query)
        {
            List<string> match = new List<string>();
            if (items == null) return match;
            foreach (string site in items)
            {
                // An empty query lets every site through, null entries included; otherwise a null
                // site is compared as empty text and so is dropped.
                if (!string.IsNullOrEmpty(query)
                    && (site ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                match.Add(site);
            }
            return match;
        }

        /// <summary>Page buttons to show, zero-based; -1 marks an ellipsis gap.</summary>
        public static List<int> Buttons(int pages, int current)
        {
            List<int> buttons = new List<int>();
            // Up to seven pages fit without any gap.
            if (pages <= 7)
            {
                for (int i = 0; i < pages; i++) buttons.Add(i);
                return buttons;
            }
            buttons.Add(0);
            // The middle case keeps one neighbour on each side of the current page: 10 pages with
            // current 4 → 0, -1, 3, 4, 5, -1, 9.
            int from = Math.Max(1, current - 1);
            int to = Math.Min(pages - 2, current + 1);
            // Near either end the window is pinned to the three pages beside the first or last
            // button: 10 pages with current 0 → 0, 1, 2, 3, -1, 9, and with current 8 → 0, -1, 6,
            // 7, 8, 9.
            if (current <= 2) { from = 1; to = 3; }
            else if (current >= pages - 3) { from = pages - 4; to = pages - 2; }
            if (from > 1) buttons.Add(-1);
            for (int i = from; i <= to; i++) buttons.Add(i);
            if (to < pages - 2) buttons.Add(-1);
            buttons.Add(pages - 1);
            return buttons;
        }
    }
}
