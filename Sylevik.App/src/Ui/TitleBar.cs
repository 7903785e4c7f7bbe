/*
 * Paints and handles input for a window's top bar in place of the native caption. OnPaint draws
 * either the default brand row or, in SectionMode, only PaintSectionStrip, returning before the
 * hairline, corner buttons and badge. Sizes scale with UnitScale, the bar height over a 44px base.
 * HitTest maps a point to an index (0 minimize, 1 close, 2 back, 3 badge, -1 none), and the mouse
 * handlers store it as hover and press state for painting. A click fires on mouse up only over the
 * target that was pressed, and presses on empty bar space start a native window drag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// The system bar a window paints flush top: drag-to-move, minimize/close and, when
    /// <see cref="TitleBar.ShowBack"/> is set, a back arrow. Its default mode paints the brand
    /// mark + name flush left, but <see cref="TitleBar.SectionMode"/> trades that for a section
    /// strip — the section's glyph and title on a 16dp inset — or hosts a control given through
    /// <see cref="TitleBar.LeftContent"/>.
    /// </summary>
    internal sealed class TitleBar : Control
    {
        /// <summary>
        /// Corner-cluster geometry in unscaled pixels. CloseBounds, MinimizeBounds, BadgeBounds and
        /// RightReserve all compute from these values, so they must change together.
        /// </summary>
        private const int ButtonWidth = 32;
        private const int ButtonHeight = 28;
        private const int ButtonGap = 2;
        private const int SideMargin = 8;
        private const int BadgeHeight = 20;
        private const int BadgeGap = 8;
        private const int BadgePad = 9;
        private const int BadgeMaxWidth = 200;

        /// <summary>
        /// Win32 WM_NCLBUTTONDOWN and HTCAPTION values. OnMouseDown sends them so that Windows
        /// moves the window as if its caption had been pressed.
        /// </summary>
        private const int WmNcLButtonDown = 0xA1;
        private const int HtCaption = 2;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public event EventHandler MinimizeRequested;
        public event EventHandler CloseRequested;
        public event EventHandler BadgeClicked;

        private string _badgeText;
        private bool _sectionMode;
        private LineIcons.Glyph? _sectionGlyph;
        private Control _leftContent;
        /// <summary>
        /// SectionPad is the left inset, in 44px-height units, for the section glyph, the title and
        /// LeftContent, and RightReserve also uses it unscaled when no corner button shows.
        /// CenteredReserve is trimmed from both sides in centered mode.
        /// </summary>
        internal const int SectionPad = 16;
        internal const int SectionInset = 32;
        internal const int CenteredReserve = 120;
        public string BadgeText
        {
            get { return _badgeText; }
            set
            {
                // Empty text is stored as null, so every badge check elsewhere tests for null
                // alone.
                string normalized = string.IsNullOrEmpty(value) ? null : value;
                if (_badgeText == normalized)
                {
                    return;
                }
                _badgeText = normalized;
                Invalidate();
            }
        }

        /// <summary>
        /// Hover and press targets use HitTest's indices, with -1 meaning none.
        /// </summary>
        private int _hoverButton = -1;
        private int _pressedButton = -1;
        private SectionTitleMode _titleMode = SectionTitleMode.RowHeader;
        private bool _showLogo = true;
        private bool _showDivider = true;
        public TitleBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);

            // 44 is UnitScale's base height, so the default bar paints at scale 1.
            Height = 44;
            Dock = DockStyle.Top;
            BackColor = Brand.Surface;
            Font = Brand.FontWordmark;

            Text = "Sylevik";
            ShowMinimize = true;
            ShowClose = true;
        }

        public bool SectionMode
        {
            get { return _sectionMode; }
            set
            {
                _sectionMode = value;
                LayoutLeftContent();
                Invalidate();
            }
        }

        public SectionTitleMode TitleMode
        {
            get { return _titleMode; }
            set
            {
                _titleMode = value;
                Invalidate();
            }
        }

        public LineIcons.Glyph? SectionGlyph
        {
            get { return _sectionGlyph; }
            set { _sectionGlyph = value; Invalidate(); }
        }

        /// <summary>Hosts a control at the bar's left, in place of the section title.</summary>
        public Control LeftContent
        {
            get { return _leftContent; }
            set
            {
                // The previous control is detached before the new one is added, so at most one
                // hosted control is added here. The new control takes the bar's BackColor. Null
                // only detaches.
                if (_leftContent != null) Controls.Remove(_leftContent);
                _leftContent = value;
                if (value != null) { value.BackColor = BackColor; Controls.Add(value); }
                LayoutLeftContent();
                Invalidate();
            }
        }

        /// <summary>Vertically centres the content rather than pinning it to the top,
        /// and keeps it clear of the 16dp inset.</summary>
        private void LayoutLeftContent()
        {
            if (_leftContent == null) return;
            int px = (int)System.Math.Round(SectionPad * UnitScale);
            // Example: Height 44 and a 24px-high control give (16, 10). A control taller than the
            // bar is pinned at y 0.
            _leftContent.Location = new Point(px,
                System.Math.Max(0, (Height - _leftContent.Height) / 2));
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // UnitScale depends on Height, so the hosted control is repositioned on every resize.
            LayoutLeftContent();
        }

        /// <summary>Raises <see cref="CloseRequested"/>, as the back arrow does.</summary>
        public void PerformBack()
        {
            // Raises the event directly, without the hit test that a click goes through.
            EventHandler handler = CloseRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>Paint the back arrow and route its click to <see cref="CloseRequested"/>.</summary>
        public bool ShowBack
        {
            get { return _showBack; }
            set
            {
                _showBack = value;
                Invalidate();
            }
        }

        public bool ShowClose
        {
            get { return _showClose; }
            set
            {
                _showClose = value;
                Invalidate();
            }
        }

        public bool ShowMinimize
        {
            get { return _showMinimize; }
            set
            {
                _showMinimize = value;
                Invalidate();
            }
        }

        /// <summary>Show or hide the brand logo + wordmark at the bar's left.</summary>
        public bool ShowLogo
        {
            get { return _showLogo; }
            set { _showLogo = value; Invalidate(); }
        }

        /// <summary>Show or hide the faint bottom hairline.</summary>
        public bool ShowDivider
        {
            get { return _showDivider; }
            set { _showDivider = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // Section mode paints only the strip, so no hairline, corner buttons or badge appear.
            if (_sectionMode)
            {
                PaintSectionStrip(g);
                return;
            }

            // Whisper hairline at the bottom edge.
            if (_showDivider)
            {
                using (Pen pen = new Pen(Brand.Border, 1f))
                {
                    g.DrawLine(pen, 0f, Height - 0.5f, Width, Height - 0.5f);
                }
            }

            // Brand block at left: back arrow + logo mark + wordmark.
            int textX = 14;
            // Example at scale 1: BackBounds ends at 40, so the logo or text starts at 48. The
            // logo then adds 22 + 9, giving 79.
            if (_showBack)
            {
                Rectangle backRect = BackBounds();
                PaintBackButton(g, backRect);
                textX = backRect.Right + (int)System.Math.Round(8 * UnitScale);
            }
            if (_showLogo)
            {
                float logoSize = 22f;
                Brand.DrawLogoMark(g, new RectangleF(textX, (Height - logoSize) / 2f, logoSize, logoSize));
                textX += (int)logoSize + 9;
            }

            if (!string.IsNullOrEmpty(Text))
            {
                // The text box stops at RightReserve, so the text ellipsizes before the corner
                // buttons and badge.
                Rectangle textRect = Rectangle.FromLTRB(textX, 0, Width - RightReserve(), Height);
                TextRenderer.DrawText(g, Text, Font, textRect, Brand.Text,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }

            // Buttons and badge are painted after the text, on top of it.
            if (_showMinimize) PaintButton(g, MinimizeBounds(), 0);
            if (_showClose) PaintButton(g, CloseBounds(), 1);
            if (_badgeText != null) PaintBadge(g, BadgeBounds());
        }

        private void PaintSectionStrip(Graphics g)
        {
            // Hosted content or no title mode: nothing to paint beyond the background.
            if (_leftContent != null || _titleMode == SectionTitleMode.None
                || string.IsNullOrEmpty(Text))
                return;

            float scale = UnitScale;
            Font titleFont = Brand.FontHeadlineSmall;

            if (_titleMode == SectionTitleMode.Centered)
            {
                // The title centres between equal reserves on both sides.
                int inset = (int)System.Math.Round(CenteredReserve * scale);
                // Example: Width 800 at scale 1 gives a title box from 120 to 680. Any width up to
                // 240 collapses the box to zero width.
                Rectangle centered = Rectangle.FromLTRB(inset, 0, System.Math.Max(inset, Width - inset), Height);
                TextRenderer.DrawText(g, Text, titleFont, centered, Brand.Text, BackColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                return;
            }

            // Section strip: glyph + title on the 16dp inset.
            int x = (int)System.Math.Round(SectionPad * scale);
            if (_sectionGlyph != null)
            {
                // The glyph sits on a 32-unit rounded tile with a 16-unit icon centred in it. The
                // title then starts 12 units past the tile, at 60 for scale 1.
                float tile = 32 * scale;
                var tileRect = new RectangleF(x, (Height - tile) / 2f, tile, tile);
                Brand.FillRounded(g, tileRect, 8f * scale, Brand.Surface);
                float iconSize = 16 * scale;
                LineIcons.Draw(g, _sectionGlyph.Value,
                    new RectangleF(tileRect.X + (tile - iconSize) / 2f, tileRect.Y + (tile - iconSize) / 2f,
                        iconSize, iconSize), Brand.TextMuted);
                x += (int)System.Math.Round(tile + 12 * scale);
            }
            // The title ends where the pill starts, truncated with an ellipsis; without
            // a pill left of the title it runs to the bar's right edge.
            Control host = FindForm() ?? (Control)this;
            // Passes the containing form when there is one, and the bar itself otherwise, as the
            // reference for SectionChrome.PillLeft.
            int rightLimit = SectionChrome.PillLeft(host);
            if (rightLimit <= x) rightLimit = Width;
            // Min keeps the title box inside the bar even when the pill edge lies beyond the bar's
            // width.
            TextRenderer.DrawText(g, Text, titleFont,
                Rectangle.FromLTRB(x, 0, System.Math.Min(Width, rightLimit), Height), Brand.Text, BackColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        internal int RightReserveWidth()
        {
            return RightReserve();
        }

        /// <summary>Width reserved for the corner buttons and badge; 16dp when neither
        /// button is shown.</summary>
        private int RightReserve()
        {
            // Example: both buttons give 8 + 32 + 34 + 8 = 82, close alone gives 48, and neither
            // gives 16. A badge adds its width plus 8.
            int width = _showClose || _showMinimize
                ? SideMargin + ButtonWidth + (_showMinimize ? ButtonWidth + ButtonGap : 0) + 8
                : SectionPad;
            return _badgeText == null ? width : width + BadgeBounds().Width + BadgeGap;
        }

        // ---- badge ---------------------------------------------------------

        private void PaintBadge(Graphics g, Rectangle r)
        {
            // Zero-width bounds, as when no badge text is set, paint nothing.
            if (r.Width <= 0) return;
            Color fill = Brand.AccentSoft;
            if (_hoverButton == 3)
            {
                // Hover darkens the fill by 4%, and pressing darkens it by 8%.
                fill = Brand.Darken(fill, _pressedButton == 3 ? 0.08 : 0.04);
            }
            Brand.DrawPill(g, r, _badgeText, Brand.FontSmallBold, fill, Brand.Accent, false);
        }

        /// <summary>Badge sits left of the close/minimize cluster.</summary>
        private Rectangle BadgeBounds()
        {
            if (_badgeText == null) return Rectangle.Empty;
            Size pill = Brand.PillSize(_badgeText, Brand.FontSmallBold, BadgeHeight, BadgePad, false);
            // Badge width is capped at 200 units, scaled.
            int width = System.Math.Min(pill.Width, (int)System.Math.Round(BadgeMaxWidth * UnitScale));
            int reserve = 0;
            // The reserve mirrors the button cluster: 32 for the close slot when any button shows,
            // plus 34 when minimize shows. Example: Width 800, both buttons and a 60px pill give
            // right 726, and the badge spans 658 to 718.
            if (_showClose || _showMinimize) reserve += ButtonWidth;
            if (_showMinimize) reserve += ButtonWidth + ButtonGap;
            int right = Width - SideMargin - reserve;
            return new Rectangle(right - BadgeGap - width, (Height - BadgeHeight) / 2, width, BadgeHeight);
        }

        private float UnitScale
        {
            // Example: Height 44 gives 1 and Height 55 gives 1.25. A zero height falls back to 1
            // instead of collapsing every scaled size.
            get { return Height > 0 ? Height / 44f : 1f; }
        }

        private Rectangle BackBounds()
        {
            // At Height 44 this is (8, 6, 32, 32).
            int size = (int)System.Math.Round(ButtonWidth * UnitScale);
            return new Rectangle((int)System.Math.Round(8 * UnitScale), (Height - size) / 2, size, size);
        }

        internal Rectangle CloseButtonBounds { get { return CloseBounds(); } }
        internal Rectangle MinimizeButtonBounds { get { return MinimizeBounds(); } }

        private Rectangle CloseBounds()
        {
            // Close is pinned to the right edge at a fixed, unscaled size: Width 800 and Height 44
            // give (760, 8, 32, 28). Minimize sits 2px left of it at x 726, whether or not close
            // is shown.
            return new Rectangle(Width - SideMargin - ButtonWidth, (Height - ButtonHeight) / 2, ButtonWidth, ButtonHeight);
        }

        private Rectangle MinimizeBounds()
        {
            Rectangle close = CloseBounds();
            return new Rectangle(close.X - ButtonGap - ButtonWidth, close.Y, ButtonWidth, ButtonHeight);
        }

        private void PaintButton(Graphics g, Rectangle r, int index)
        {
            // Index 0 draws a minus and 1 an X. Only the hovered button gets a rounded fill,
            // darkened 6% while pressed, and close also turns its glyph to the danger colour.
            bool isClose = (index == 1);
            Color glyph = Brand.TextMuted;

            if (_hoverButton == index)
            {
                Color fill = isClose ? Brand.DangerSoft : Brand.Neutral;
                if (_pressedButton == index) fill = Brand.Darken(fill, 0.06);
                Brand.FillRounded(g, r, 8f, fill);
                if (isClose) glyph = Brand.Danger;
            }

            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            using (Pen pen = new Pen(glyph, 1.4f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                if (isClose)
                {
                    g.DrawLine(pen, cx - 4.5f, cy - 4.5f, cx + 4.5f, cy + 4.5f);
                    g.DrawLine(pen, cx + 4.5f, cy - 4.5f, cx - 4.5f, cy + 4.5f);
                }
                else
                {
                    g.DrawLine(pen, cx - 5f, cy, cx + 5f, cy);
                }
            }
        }

        private void PaintBackButton(Graphics g, Rectangle r)
        {
            float scale = UnitScale;
            if (_hoverButton == 2)
            {
                Color fill = Brand.Track;
                if (_pressedButton == 2) fill = Brand.Darken(fill, 0.06);
                Brand.FillRounded(g, r, 10f * scale, fill);
            }

            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            float shaft = 6f * scale; // half arrow width
            float head = 5f * scale;  // arrowhead reach
            using (Pen pen = new Pen(Brand.Text, 1.8f * scale))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // Draws a left-pointing arrow: the shaft, then two head strokes leaving the tip at
                // (cx - shaft, cy).
                g.DrawLine(pen, cx + shaft, cy, cx - shaft, cy);
                g.DrawLine(pen, cx - shaft, cy, cx - shaft + head, cy - head);
                g.DrawLine(pen, cx - shaft, cy, cx - shaft + head, cy + head);
            }
        }

        private int HitTest(Point p)
        {
            // Targets are checked in this order and the first match wins. The back arrow is a
            // target only outside section mode, which matches where it is painted.
            if (_showBack && !_sectionMode && BackBounds().Contains(p)) return 2;
            if (_showMinimize && MinimizeBounds().Contains(p)) return 0;
            if (_showClose && CloseBounds().Contains(p)) return 1;
            // The badge matches only when it has text.
            return BadgeBounds().Contains(p) && _badgeText != null ? 3 : -1;
        }

        /// <summary>
        /// Backing fields for ShowBack, ShowClose and ShowMinimize.
        /// </summary>
        private bool _showBack;
        private bool _showClose;
        private bool _showMinimize;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = HitTest(e.Location);
            // The control repaints and swaps the cursor only when the target under the pointer
            // changes.
            if (hit != _hoverButton)
            {
                _hoverButton = hit;
                Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving clears hover and press together, so no button stays highlighted.
            if (_hoverButton != -1 || _pressedButton != -1)
            {
                _hoverButton = -1;
                _pressedButton = -1;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // A press on a target is only recorded here, and its action waits for OnMouseUp.
            int hit = HitTest(e.Location);
            if (hit >= 0)
            {
                _pressedButton = hit;
                Invalidate();
                return;
            }

            // Empty bar area: hand the press to the OS caption drag.
            Form form = TopLevelControl as Form;
            if (form != null)
            {
                // ReleaseCapture drops the mouse capture held for this press, so the non-client
                // button-down message can start the system move loop. Without a containing form
                // nothing happens.
                ReleaseCapture();
                SendMessage(form.Handle, WmNcLButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            // Press state is cleared and repainted before any check, so a release anywhere removes
            // the pressed look.
            int pressed = _pressedButton;
            _pressedButton = -1;
            Invalidate();

            // The action runs only when the release lands on the pressed target, so dragging off
            // before releasing cancels it.
            if (e.Button != MouseButtons.Left || pressed < 0 || HitTest(e.Location) != pressed)
            {
                return;
            }

            if (pressed == 0)
            {
                EventHandler handler = MinimizeRequested;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            else if (pressed == 3)
            {
                EventHandler badgeHandler = BadgeClicked;
                if (badgeHandler != null) badgeHandler(this, EventArgs.Empty);
            }
            else
            {
                // Indices 1 (close) and 2 (back) both reach this branch, so the back arrow raises
                // CloseRequested.
                EventHandler handler = CloseRequested;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }
}
