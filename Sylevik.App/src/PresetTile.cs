/*
 * Owner-drawn tile for one BypassPreset, showing a rounded tonal fill, a state glyph, the preset
 * title and, when room allows, its site count. State picks the look among None, Partial and Added,
 * and every assignment repaints; hover only shifts the fill. Sizes pass through Dpi.Scale, so the
 * layout follows the tile's DPI.
 */
using System;
using System.Drawing;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// One preset tile. Tonal only — no border in any state: the rest state is a
    /// faint wash, the applied state a stronger tint, hover a subtle lift.
    /// </summary>
    internal sealed class PresetTile : System.Windows.Forms.Control
    {
        private readonly System.Windows.Forms.Control _owner;
        private readonly Sylevik.Core.BypassPreset _preset;
        private PresetFill _state;
        private bool _hover;

        public PresetTile(System.Windows.Forms.Control owner, Sylevik.Core.BypassPreset preset)
        {
            _owner = owner;
            _preset = preset;
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint
                     | System.Windows.Forms.ControlStyles.ResizeRedraw
                     | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
                     | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(System.Windows.Forms.ControlStyles.Selectable, false);
            Cursor = System.Windows.Forms.Cursors.Hand;
            // A null preset gives an empty title and, when painting, no count.
            Text = preset == null ? string.Empty : preset.Title;
            AccessibleName = Text;
        }

        public Sylevik.Core.BypassPreset Preset { get { return _preset; } }

        public PresetFill State
        {
            get { return _state; }
            // Repaints on every assignment, even when the value is the same.
            set { _state = value; Invalidate(); }
        }

        private int S(int value) { return Sylevik.App.Ui.Dpi.Scale(this, value); }

        protected override void OnMouseEnter(System.EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(System.EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Graphics g = e.Graphics;
            Sylevik.App.Ui.Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Only Added uses the container colour; Partial shares the resting surface and differs
            // by its glyph and accent ink.
            bool added = _state == PresetFill.Added;
            System.Drawing.Color fill = added ? Sylevik.App.Ui.Brand.PrimaryContainer : Sylevik.App.Ui.Brand.Surface;
            // Hover nudges an Added tile 8% toward the accent and moves any other tile to the
            // inset colour.
            if (_hover)
                fill = added ? Sylevik.App.Ui.Brand.Mix(Sylevik.App.Ui.Brand.PrimaryContainer, Sylevik.App.Ui.Brand.Accent, 0.08)
                             : Sylevik.App.Ui.Brand.Inset;
            Sylevik.App.Ui.Brand.FillRounded(g, new System.Drawing.RectangleF(0, 0, Width, Height), S(10), fill);

            int x = S(12);
            // Ink is muted only for None; Partial and Added both draw the glyph in accent.
            System.Drawing.Color ink = _state == PresetFill.None ? Sylevik.App.Ui.Brand.TextMuted : Sylevik.App.Ui.Brand.Accent;
            Sylevik.App.Ui.LineIcons.Glyph glyph =
                _state == PresetFill.Added ? Sylevik.App.Ui.LineIcons.Glyph.Check
                : _state == PresetFill.Partial ? Sylevik.App.Ui.LineIcons.Glyph.Minus
                : Sylevik.App.Ui.LineIcons.Glyph.Plus;
            int gs = S(16);
            Sylevik.App.Ui.LineIcons.Draw(g, glyph,
                new System.Drawing.RectangleF(x, (Height - gs) / 2f, gs, gs), ink);
            // Text starts after 12 px padding, the 16 px glyph and an 8 px gap, so x = 36 at 100%
            // scale.
            x += gs + S(8);
            string title = Text ?? string.Empty;
            string count = _preset == null ? string.Empty
                : " · " + Sylevik.Core.BypassList.SiteCountLine(_preset.Sites.Count);
            System.Windows.Forms.TextFormatFlags flags = System.Windows.Forms.TextFormatFlags.NoPrefix
                | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter
                | System.Windows.Forms.TextFormatFlags.NoPadding;
            int titleW = System.Windows.Forms.TextRenderer.MeasureText(g, title, Sylevik.App.Ui.Brand.FontBody,
                new System.Drawing.Size(int.MaxValue, Height), flags).Width;
            // For a 200 px tile at 100%, maxW = 200 - 36 - 12 = 152, so a 100 px title leaves 52
            // px for the count.
            int maxW = Width - x - S(12);
            // The title box is capped at maxW, so an over-long title ends in an ellipsis; passing
            // the fill as background renders the text over the tile colour.
            System.Windows.Forms.TextRenderer.DrawText(g, title, Sylevik.App.Ui.Brand.FontBody,
                new System.Drawing.Rectangle(x, 0, Math.Min(titleW, maxW), Height), Sylevik.App.Ui.Brand.Text, fill,
                flags | System.Windows.Forms.TextFormatFlags.EndEllipsis);
            // The count follows the title only when the whole title fits; a truncated title hides
            // the count entirely.
            if (titleW < maxW)
                System.Windows.Forms.TextRenderer.DrawText(g, count, Sylevik.App.Ui.Brand.FontBodySmall,
                    new System.Drawing.Rectangle(x + titleW, 0, maxW - titleW, Height), Sylevik.App.Ui.Brand.TextMuted,
                    fill, flags | System.Windows.Forms.TextFormatFlags.EndEllipsis);
        }
    }
}
