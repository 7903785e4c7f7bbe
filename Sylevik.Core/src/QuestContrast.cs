using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Whether a colour the service chose for a quest reads on its background: the WCAG contrast
    /// ratio of the two must reach <see cref="MinRatio"/>. Colours are 0xRRGGBB; the service writes
    /// them as "#RRGGBB".
    /// </summary>
    public static class QuestContrast
    {
        /// <summary>The WCAG AA level for body text.</summary>
        public const double MinRatio = 4.5;

        public static bool Readable(int ink, int background)
        {
            if (ink < 0 || background < 0) return false;
            double a = Luminance(ink);
            double b = Luminance(background);
            double ratio = (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
            return ratio >= MinRatio;
        }

        private static double Luminance(int rgb)
        {
            return 0.2126 * Channel((rgb >> 16) & 0xFF) + 0.7152 * Channel((rgb >> 8) & 0xFF) + 0.0722 * Channel(rgb & 0xFF);
        }

        private static double Channel(int value)
        {
            double c = value / 255.0;
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        /// <summary>"#RRGGBB" as 0xRRGGBB; -1 for anything else, which means "no colour given".</summary>
        internal static int ParseColor(string value)
        {
            if (value == null || value.Length != 7 || value[0] != '#') return -1;
            int rgb;
            return int.TryParse(value.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb) ? rgb : -1;
        }
    }
}
