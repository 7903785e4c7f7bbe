using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // Themes the menu strips (the tray menu and the Settings navigation bar)
    // in the brand palette: a rounded soft-lavender item hover, a check mark at
    // the left edge for checked items, flat separators, and a rounded border
    // over the surface backdrop.
    internal sealed class BrandMenuRenderer : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // Clearing paints the whole strip, so the rounded border drawn afterwards sits on top
            // of the surface.
            g.Clear(Brand.Surface);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // The outline spans the full strip size; the 10 px corners match the rounded menu
            // surface.
            Brand.StrokeRounded(g, new RectangleF(0, 0, e.ToolStrip.Width, e.ToolStrip.Height),
                10f, Brand.BorderStrong, 1.4f);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            ToolStripItem item = e.Item;

            // Inset the hover pill so neighbouring items keep a visible gap.
            RectangleF rect = new RectangleF(4f, 1, item.Width - 8f, item.Height - 2);
            // Disabled items never get the hover pill, even when selected.
            if (item.Enabled && (item.Selected || item.Pressed))
            {
                Brand.FillRounded(g, rect, 8f, Brand.AccentSoft);
            }

            ToolStripMenuItem menuItem = item as ToolStripMenuItem;
            if (menuItem == null || !menuItem.Checked)
            {
                return;
            }

            // A check mark at the left edge, drawn whether or not the item is hovered.
            float centerX = 18f;
            float centerY = item.Height / 2f;
            using (Pen pen = new Pen(Brand.Accent, 1.6f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                g.DrawLines(pen, new[]
                {
                    new PointF(centerX - 5f, centerY),
                    new PointF(centerX - 1.5f, centerY + 3.5f),
                    new PointF(centerX + 5f, centerY - 4f),
                });
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            ToolStripItem item = e.Item;
            Color color;
            // The disabled colour takes precedence over the selected accent.
            if (!item.Enabled)
            {
                color = Brand.TextSubtle;
            }
            else if (item.Selected)
            {
                color = Brand.Accent;
            }
            else
            {
                color = Brand.Text;
            }

            // The text starts after the 32 px check column and reserves 14 px on the right. The
            // width never drops below 10 px. For example, a 40 px item gives 40 - 46 = -6, which
            // becomes 10.
            Rectangle textRect = new Rectangle(
                32,
                0,
                Math.Max(10, item.Width - 32 - 14),
                item.Height);

            // NoPrefix draws '&' literally instead of as a mnemonic underline. EndEllipsis trims
            // long labels to the rect.
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont ?? Brand.FontBody, textRect, color,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            Graphics g = e.Graphics;
            float centerY = e.Item.Height / 2f;
            using (Pen pen = new Pen(Brand.Border, 1f))
            {
                // A 12 px inset on each side keeps the line clear of the rounded border.
                g.DrawLine(pen, 12f, centerY, e.Item.Width - 12f, centerY);
            }
        }

        // Keep the default arrow/check chrome from being drawn over the brand backdrop.
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
        }

        /// <summary>
        /// Checked items get their mark in OnRenderMenuItemBackground instead.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
        }
    }
}
