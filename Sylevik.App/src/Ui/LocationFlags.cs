using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // A location's country flag. The flag art is not part of this build, so every code gets the
    // fallback mark: a ring in the fallback stroke with the country code inside.
    internal static class LocationFlags
    {
        public static void Draw(Graphics g, RectangleF r, string flagCode, Color fallbackStroke, Color codeColor)
        {
            float d = Math.Min(r.Width, r.Height);
            if (d <= 0) return;
            RectangleF circle = new RectangleF(r.X + (r.Width - d) / 2f, r.Y + (r.Height - d) / 2f, d - 1f, d - 1f);
            using (Pen pen = new Pen(fallbackStroke, Math.Max(1f, d / 18f)))
            {
                g.DrawEllipse(pen, circle);
            }
            string code = (flagCode ?? string.Empty).Trim().ToUpperInvariant();
            if (code.Length > 2) code = code.Substring(0, 2);
            if (code.Length == 0) return;
            using (Font font = new Font(Brand.FontSmallBold.FontFamily, Math.Max(1f, d * 0.32f), FontStyle.Bold, GraphicsUnit.Pixel))
            {
                TextRenderer.DrawText(g, code, font, Rectangle.Round(circle), codeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }
    }
}
