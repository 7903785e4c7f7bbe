using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// One side-navigation cell: a line icon plus a label, drawn on the <see cref="SideNav"/>
    /// surface. UserPaint and deliberately not a <see cref="Button"/>, because native button
    /// chrome would fight the flat panel.
    /// </summary>
    internal sealed class SideNavButton : Control
    {
        private readonly SideNav _owner;
        private bool _hover;
        private bool _pressed;
        private bool _selected;
        private bool _attention;
        private string _monogram;
        private bool _newDot;

        internal const int NewDotSize = 8;
        internal const int NewDotGap = 8;
        private string _chip;

        public SideNavButton(SideNav owner, SideNavItem item)
        {
            _owner = owner;
            Item = item;
            // ResizeRedraw is needed because the whole layout depends on the width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            Font = Brand.FontBody;
            AccessibleRole = AccessibleRole.PushButton;
            // Initial size only: the panel width minus the rail's horizontal padding.
            Size = new Size(owner.DesignWidth - 1 - 16, 36);
        }

        public SideNavItem Item { get; private set; }

        /// <summary>Selected row: a lighter tile with a short accent rail on its left edge,
        /// icon and label in the full text colour.</summary>
        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (_selected == value) return;
                _selected = value;
                // Screen readers pick up the Selected flag that SideNavAccessible.State reports.
                // Attention and NewDot changes raise no notification.
                AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
                Invalidate();
            }
        }

        /// <summary>Makes the "Ответ" chip pulse.</summary>
        public bool Attention
        {
            get { return _attention; }
            set
            {
                if (_attention == value) return;
                _attention = value;
                Invalidate();
            }
        }

        public bool Compact { get; set; }

        /// <summary>Quiet "new content" mark on an enabled row: a small accent dot after the
        /// label, shown only when no chip is drawn.</summary>
        public bool NewDot
        {
            get { return _newDot; }
            set
            {
                if (_newDot == value) return;
                _newDot = value;
                Invalidate();
            }
        }

        /// <summary>The accented marker at the row end. Empty for a row without one.</summary>
        public string Chip
        {
            get { return _chip; }
            set
            {
                if (string.Equals(_chip, value, StringComparison.Ordinal)) return;
                _chip = value;
                Invalidate();
            }
        }

        /// <summary>The chip typeface for the narrow or wide nav.</summary>
        internal static Font ChipFont(bool narrow)
        {
            return narrow ? Brand.FontCaption : Brand.FontSmallSemibold;
        }

        /// <summary>The chip's measured rect, or <see cref="Rectangle.Empty"/> when it does not
        /// fit next to the label in the given room.</summary>
        internal Rectangle ChipBounds(int labelLeft, int room)
        {
            if (string.IsNullOrEmpty(_chip)) return Rectangle.Empty;
            bool narrow = _owner.Narrow;
            var bounded = new Size(int.MaxValue, int.MaxValue);
            int chipWidth = TextRenderer.MeasureText(_chip, ChipFont(narrow), bounded,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                + _owner.Scale(8) * 2;
            // The label is always measured in the selected font, so whether the chip fits does not
            // change when the row is selected or deselected.
            int labelWidth = TextRenderer.MeasureText(Text ?? string.Empty, SideNav.LabelFont(narrow, true),
                bounded, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            if (!SideNavPolicy.ChipFits(room, labelWidth, chipWidth, _owner.Scale(8)))
                return Rectangle.Empty;
            int chipHeight = Math.Min(Height, _owner.Scale(20));
            // The chip is right-aligned to the end of the label room and vertically centred, with
            // its height capped at Scale(20). For a 36 px row at scale 1 that gives a 20 px chip
            // at y = 8.
            return new Rectangle(labelLeft + room - chipWidth, (Height - chipHeight) / 2, chipWidth, chipHeight);
        }

        /// <summary>Whether the chip is actually shown at the current width.</summary>
        internal bool ChipShown
        {
            get
            {
                // This uses the same label left edge and room as OnPaint, so it reports exactly
                // what the paint shows.
                int narrowLabelLeft = _owner.Scale(SideNavPolicy.LabelLeftFor(_owner.Narrow) - 8);
                return !ChipBounds(narrowLabelLeft, LabelWidth()).IsEmpty;
            }
        }

        /// <summary>When set (the account row), the row shows the account's initials in a filled
        /// round badge instead of the user glyph; null keeps the plain glyph.</summary>
        public string Monogram
        {
            get { return _monogram; }
            set { _monogram = value; Invalidate(); }
        }

        /// <summary>Overrides the item-derived glyph. Null keeps the item-derived glyph.</summary>
        internal LineIcons.Glyph? GlyphOverride { get; set; }

        /// <summary>The item's line icon.</summary>
        internal LineIcons.Glyph Glyph
        {
            get
            {
                // The override wins over the item mapping. Account and any unlisted item fall
                // through to the user glyph.
                if (GlyphOverride != null) return GlyphOverride.Value;
                switch (Item)
                {
                    case SideNavItem.Home:        return LineIcons.Glyph.Power;
                    case SideNavItem.Telegram:    return LineIcons.Glyph.Send;
                    case SideNavItem.Plans:       return LineIcons.Glyph.Gem;
                    case SideNavItem.AddDevice:   return LineIcons.Glyph.MonitorSmartphone;
                    case SideNavItem.Support:     return LineIcons.Glyph.MessageCircle;
                    case SideNavItem.Quest:       return LineIcons.Glyph.Gift;
                    case SideNavItem.Site:        return LineIcons.Glyph.Globe;
                    case SideNavItem.Settings:    return LineIcons.Glyph.Settings;
                    case SideNavItem.SignIn:      return LineIcons.Glyph.LogIn;
                    default:                      return LineIcons.Glyph.CircleUser;
                }
            }
        }

        /// <summary>The room the label (and its trailing chip) may take.</summary>
        private int LabelWidth()
        {
            // A negative room from the owner becomes zero, leaving no space for the label or chip.
            return Math.Max(0, _owner.LabelRoomPx(support: false));
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new SideNavAccessible(this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // UserPaint with AllPaintingInWmPaint skips the background erase, so clearing here
            // paints the corners outside the rounded tile.
            g.Clear(BackColor);
            // Half-pixel offsets put the anti-aliased tile edge on pixel centres and keep it
            // inside the control.
            RectangleF fill = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            int radius = _owner.Scale(10);

            // Selected and pressed share the selection tile; hover is a half mix; rest is the panel.
            Color fillColor;
            if (_selected) fillColor = Brand.NavSelected;
            else if (_pressed) fillColor = Brand.NavSelected;
            else if (_hover) fillColor = Brand.Mix(Brand.Bg, Brand.NavSelected, 0.55);
            else fillColor = BackColor;
            // At rest the Clear above already painted the fill colour.
            if (fillColor != BackColor)
                Brand.FillRounded(g, fill, radius, fillColor);

            // The selection accent rail on the tile's left edge, vertically centered.
            if (_selected)
            {
                // The rail is at least 2 px wide so it stays visible at small scales. A radius of
                // half its width gives it round ends.
                int railWidth = Math.Max(2, _owner.Scale(3));
                int railHeight = _owner.Scale(16);
                Brand.FillRounded(g, new RectangleF(0, (Height - railHeight) / 2f, railWidth, railHeight),
                    railWidth / 2f, Brand.Accent);
            }

            // Disabled takes precedence over selection and hover.
            Color contentColor = !Enabled ? Brand.TextFaint
                : _selected || _hover ? Brand.Text : Brand.TextMuted;
            bool narrow = _owner.Narrow;
            int icon = _owner.Scale(SideNavPolicy.IconSizeFor(narrow));
            int iconLeft = _owner.Scale(12);
            float iconTop = (Height - icon) / 2f;
            // Monogram only takes effect on the Account item; every other row draws its glyph.
            if (Item == SideNavItem.Account && _monogram != null)
            {
                // The account row's profile disc: a filled round bubble behind the account's
                // initials, replacing the plain user glyph.
                int badge = _owner.Scale(narrow ? 24 : 26);
                var badgeRect = new RectangleF(iconLeft + (icon - badge) / 2f,
                    (Height - badge) / 2f, badge, badge);
                // On the selected tile the bubble switches colour, because NavSelected would
                // vanish against the tile fill.
                Color bubble = _selected ? Brand.Surface : Brand.NavSelected;
                using (var bubbleBrush = new SolidBrush(bubble))
                    g.FillEllipse(bubbleBrush, badgeRect);
                TextRenderer.DrawText(g, _monogram, Brand.FontPill,
                    Rectangle.Round(badgeRect), Brand.Text, bubble,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                LineIcons.Draw(g, Glyph,
                    new RectangleF(iconLeft, iconTop, icon, icon), contentColor);
            }

            // Label: clipped to the room the nav leaves, so it never covers the controls beside it.
            int labelLeft = _owner.Scale(SideNavPolicy.LabelLeftFor(narrow) - 8);
            int labelClipWidth = LabelWidth();
            Rectangle chip = ChipBounds(labelLeft, labelClipWidth);
            // The chip: accent at rest, muted when disabled; only the "Ответ" chip pulses.
            if (!chip.IsEmpty)
            {
                // The chip hugs its own measured text; its width is excluded from the label's clip box.
                labelClipWidth = chip.Left - _owner.Scale(8) - labelLeft;
                Color chipColor = Enabled ? Brand.Accent : Brand.Track;
                if (Enabled && _attention
                    && string.Equals(_chip, "Ответ", StringComparison.Ordinal))
                    chipColor = Brand.Mix(Brand.Accent, fillColor, 0.45 * _owner.PulsePhase);
                Brand.FillRounded(g, new RectangleF(chip.X, chip.Y, chip.Width, chip.Height),
                    chip.Height / 2f, chipColor);
                // The chip colour is passed as the text background so the glyph edges blend with
                // the pill.
                TextRenderer.DrawText(g, _chip, ChipFont(narrow), chip,
                    Enabled ? System.Drawing.Color.White : Brand.TextFaint, chipColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            Font labelFont = SideNav.LabelFont(narrow, _selected);
            // The signed-in account row keeps its label in the full text colour.
            Color labelColor = Item == SideNavItem.Account && _monogram != null && Enabled
                ? Brand.Text : contentColor;
            // The dot and the chip never appear together, and a disabled row shows neither mark.
            if (_newDot && chip.IsEmpty && Enabled)
            {
                int dotSize = _owner.Scale(NewDotSize);
                int dotGap = _owner.Scale(NewDotGap);
                int labelWidth = TextRenderer.MeasureText(g, Text ?? string.Empty, labelFont,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.NoPadding).Width;
                // The dot sits just after the label, but it is never pushed past the clip box.
                // With a 120 px clip box and 8 px gap and dot, the label may use up to 104 px. A
                // 70 px label puts the dot at labelLeft + 78. A 150 px label is ellipsised to 104
                // px, and the dot ends exactly at 120.
                int labelSpace = Math.Max(0, Math.Min(labelWidth, labelClipWidth - dotGap - dotSize));
                using (var dot = new SolidBrush(Brand.Accent))
                    g.FillEllipse(dot, labelLeft + labelSpace + dotGap,
                        (Height - dotSize) / 2f, dotSize, dotSize);
                labelClipWidth = labelSpace;
            }
            // The chip and dot arithmetic can go negative in a narrow nav, so the width is clamped
            // to zero.
            Rectangle labelRect = new Rectangle(labelLeft, 0, Math.Max(0, labelClipWidth), Height);
            TextRenderer.DrawText(g, Text ?? string.Empty, labelFont, labelRect, labelColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding);

            if (Focused && ShowFocusCues)
            {
                // Focus ring: a thin, flat accent ring inside the tile.
                RectangleF ringRect = RectangleF.Inflate(fill, -1, -1);
                Brand.StrokeRounded(g, ringRect,
                    Math.Max(1, radius - 1), Brand.Alpha(Brand.Accent, 130), 1.4f);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            // Leaving the row also clears the press, so the tile does not stay in its pressed
            // look.
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button shows the pressed tile.
            if (e.Button == MouseButtons.Left)
            {
                _pressed = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _pressed = false;
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        internal void PerformClickForTest()
        {
            OnClick(EventArgs.Empty);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Enter and Space must count as input keys to reach OnKeyDown instead of being
            // consumed by form-level key handling.
            switch (keyData)
            {
                case Keys.Enter:
                case Keys.Space:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                // The click is raised on key down, so a held key repeats the click with keyboard
                // auto-repeat. Suppressing KeyPress keeps the key from also producing a character.
                e.SuppressKeyPress = true;
                OnClick(EventArgs.Empty);
            }
        }

        private sealed class SideNavAccessible : ControlAccessibleObject
        {
            private readonly SideNavButton _button;

            public SideNavAccessible(SideNavButton button) : base(button)
            {
                _button = button;
            }

            public override AccessibleStates State
            {
                get
                {
                    // The row always reports Focusable, together with Selected and Unavailable as
                    // they apply.
                    AccessibleStates state = base.State | AccessibleStates.Focusable;
                    if (_button.Selected) state |= AccessibleStates.Selected;
                    if (!_button.Enabled) state |= AccessibleStates.Unavailable;
                    return state;
                }
            }

            public override string DefaultAction
            {
                get { return "Нажать"; }
            }

            public override void DoDefaultAction()
            {
                // The accessible default action never clicks a disabled row.
                if (_button.Enabled) _button.OnClick(EventArgs.Empty);
            }
        }
    }
}
