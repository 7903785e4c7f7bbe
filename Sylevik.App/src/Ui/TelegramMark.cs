using System;
using System.Drawing;

namespace Sylevik.App.Ui
{
    // The Telegram mark. Its art is not part of this build: the plainest shape, a disc in
    // Telegram's blue (#26a5e4).
    internal static class TelegramMark
    {
        private static readonly Color Blue = Color.FromArgb(0x26, 0xA5, 0xE4);

        public static void Draw(Graphics g, RectangleF r)
        {
            float d = Math.Min(r.Width, r.Height);
            if (d <= 0) return;
            using (SolidBrush brush = new SolidBrush(Blue))
            {
                g.FillEllipse(brush, r.X + (r.Width - d) / 2f, r.Y + (r.Height - d) / 2f, d, d);
            }
        }
    }
}
