/*
 * Builds a WinForms sidebar from one SideNavButton per SideNavItem value, shown or hidden by
 * SetItems. Relayout asks SideNavPolicy.Layout for slot positions in design pixels, scales them by
 * Factor (actual width over DesignWidth), and then fits the update badge and promo into the gap
 * between the main and footer groups. Attention flags drive a timer that repaints the Support
 * button with a pulsing PulsePhase, but only while the host form is visible and not minimized. A
 * left press on the bare sidebar drags the window, and SideNavUpdateBadge paints a download pill
 * that switches to a smaller font when its text would not fit.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sylevik.App.Ui;

internal sealed class SideNav : Control
{
    public event EventHandler<SideNavClickEventArgs>? ItemClicked;

    /// <summary>
    /// Filled once in the constructor with a button for every enum value, so the indexer lookups
    /// used throughout do not miss.
    /// </summary>
    private readonly Dictionary<SideNavItem, SideNavButton> _buttons = new();
    private readonly ToolTip _tip;
    private readonly System.Windows.Forms.Timer _pulse;
    /// <summary>
    /// Placeholder item lists that stay in effect until SetItems replaces them.
    /// </summary>
    private List<SideNavItem> _main = SideNavPolicy.MainItems(false);
    private List<SideNavItem> _footer = SideNavPolicy.FooterItems(false, false, SideNavAccountMode.ProfileAndSignIn);
    private SideNavPolicy.Placement _placement;
    private SideNavItem _highlight;
    private int _pulseTick;
    private const int PulseSteps = 17;
    private readonly SidebarPromo _promo;
    private readonly SideNavUpdateBadge _updateBadge;
    private bool _promoWanted;
    private bool _promoFits;
    private bool _updateBadgeShown;
    private bool _narrow;
    private Form? _pulseForm;
    /// <summary>
    /// Re-entrancy guard: setting child Bounds raises OnLayout, which calls Relayout again.
    /// </summary>
    private bool _laying;
    /// <summary>
    /// Starts at -1 so the first SetPromoWanted call can never take its early return.
    /// </summary>
    private int _promoLaidHeight = -1;

    public SideNav()
    {
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Brand.Bg;
        Dock = DockStyle.Left;
        Width = 224;
        TabStop = false;

        // Buttons start hidden; `captured` gives each Click handler its own copy of the item.
        foreach (SideNavItem it in Enum.GetValues(typeof(SideNavItem)))
        {
            var b = new SideNavButton(this, it) { Visible = false };
            var captured = it;
            b.Click += (_, _) => Raise(captured);
            _buttons[it] = b;
        }

        // Only items listed in TabOrder become child controls, and that list, not enum order, sets
        // their order in Controls.
        foreach (SideNavItem it in TabOrder())
        {
            Controls.Add(_buttons[it]);
        }

        _buttons[SideNavItem.Home].Selected = true;

        _tip = new ToolTip { InitialDelay = 400, AutoPopDelay = 8000, ReshowDelay = 200 };
        _pulse = new System.Windows.Forms.Timer { Interval = 60 };
        // With a 60 ms interval and 17 steps, one pulse cycle takes about 1.02 s; only a visible
        // Support button is repainted.
        _pulse.Tick += (_, _) =>
        {
            _pulseTick = (_pulseTick + 1) % PulseSteps;
            if (_buttons.TryGetValue(SideNavItem.Support, out SideNavButton? b) && b.Visible)
            {
                b.Invalidate();
            }
        };
        _promo = new SidebarPromo();
        Controls.Add(_promo);

        _updateBadge = new SideNavUpdateBadge(this) { Visible = false };
        _updateBadge.Click += (_, _) => UpdateBadgeClicked?.Invoke(this, EventArgs.Empty);
        Controls.Add(_updateBadge);

        Relayout();
    }

    internal SidebarPromo Promo => _promo;

    public event EventHandler? UpdateBadgeClicked;

    /// <summary>
    /// The early return needs both an unchanged wish and an unchanged promo DesignHeight, so
    /// calling again after the promo's content changes height forces a new layout.
    /// </summary>
    public void SetPromoWanted(bool wanted)
    {
        if (_promoWanted == wanted && _promoLaidHeight == _promo.DesignHeight)
        {
            return;
        }

        _promoWanted = wanted;
        Relayout();
    }

    internal bool PromoShown => _promoWanted && _promoFits;

    /// <summary>
    /// An empty string counts as null and hides the badge; the early return skips relayout when
    /// neither the text nor the shown state changes.
    /// </summary>
    public void SetUpdateBadge(string? text)
    {
        string? normalized = string.IsNullOrEmpty(text) ? null : text;
        if (string.Equals(_updateBadge.Text, normalized ?? string.Empty, StringComparison.Ordinal) &&
            _updateBadgeShown == (normalized != null))
        {
            return;
        }

        _updateBadge.Text = normalized ?? string.Empty;
        _updateBadge.AccessibleName = _updateBadge.Text;
        _updateBadgeShown = normalized != null;
        Relayout();
    }

    internal SideNavUpdateBadge UpdateBadgeControl => _updateBadge;

    internal string? UpdateBadgeText => _updateBadgeShown ? _updateBadge.Text : null;

    internal bool Narrow
    {
        get { return _narrow; }
        // Every button gets the unselected label font for the new width; Relayout then recomputes
        // slots against the new DesignWidth.
        set
        {
            if (_narrow == value)
            {
                return;
            }

            _narrow = value;
            foreach (KeyValuePair<SideNavItem, SideNavButton> kv in _buttons)
            {
                kv.Value.Font = LabelFont(value, selected: false);
            }

            Relayout();
            Invalidate();
        }
    }

    internal int DesignWidth => _narrow ? 196 : 224;

    internal static Font LabelFont(bool narrow, bool selected)
    {
        if (narrow)
        {
            return selected ? Brand.FontSmallSemibold : Brand.FontSmall;
        }

        return selected ? Brand.FontBodySemibold : Brand.FontBody;
    }

    /// <summary>
    /// Design-to-screen ratio, for example Width 280 over DesignWidth 224 gives 1.25, so Scale(8)
    /// returns 10; a zero width falls back to 1.
    /// </summary>
    internal float Factor => Width > 0 ? (float)Width / DesignWidth : 1f;

    internal int Scale(int value)
    {
        return (int)Math.Round(value * Factor);
    }

    internal float PulsePhase
    {
        get
        {
            // Triangle wave over the 17 ticks: tick 0 gives 0, tick 8 gives about 0.94, tick 9
            // gives 2 - 1.06 = 0.94, and tick 16 gives about 0.12.
            float p = _pulseTick / 8.5f;
            return p <= 1f ? p : 2f - p;
        }
    }

    internal SideNavItem Highlighted => _highlight;
    /// <summary>
    /// Returns a new list, main items first and then footer items, so callers cannot alter the
    /// stored lists.
    /// </summary>
    internal List<SideNavItem> VisibleItems
    {
        get
        {
            var all = new List<SideNavItem>(_main);
            all.AddRange(_footer);
            return all;
        }
    }
    internal bool IsCompact => _placement.Compact;
    internal SideNavButton ButtonOf(SideNavItem item) => _buttons[item];

    /// <summary>
    /// Null lists become empty, which hides every button; a button is visible exactly when its item
    /// appears in either list.
    /// </summary>
    public void SetItems(List<SideNavItem>? main, List<SideNavItem>? footer)
    {
        _main = main ?? new List<SideNavItem>();
        _footer = footer ?? new List<SideNavItem>();
        foreach (KeyValuePair<SideNavItem, SideNavButton> kv in _buttons)
        {
            kv.Value.Visible = _main.Contains(kv.Key) || _footer.Contains(kv.Key);
        }

        Relayout();
        Invalidate();
    }

    /// <summary>
    /// Relayout runs only when the text really changes; the tooltip is reapplied on every call, and
    /// passing false clears it.
    /// </summary>
    public void SetLabel(SideNavItem item, string? text, bool tooltip)
    {
        SideNavButton b = _buttons[item];
        string label = text ?? string.Empty;
        if (!string.Equals(b.Text, label, StringComparison.Ordinal))
        {
            b.Text = label;
            b.AccessibleName = AccessibleNameOf(label, b.Chip);
            Relayout();
        }

        _tip.SetToolTip(b, tooltip ? label : string.Empty);
    }

    /// <summary>
    /// Changes only the chip and the accessible name, with no relayout; empty text is treated as
    /// null.
    /// </summary>
    public void SetChip(SideNavItem item, string? text)
    {
        SideNavButton b = _buttons[item];
        string? normalized = string.IsNullOrEmpty(text) ? null : text;
        if (string.Equals(b.Chip, normalized, StringComparison.Ordinal))
        {
            return;
        }

        b.Chip = normalized;
        b.AccessibleName = AccessibleNameOf(b.Text, normalized);
    }

    /// <summary>
    /// For example, label "Support" with chip "3" yields "Support, 3"; a null or empty chip yields
    /// the label alone.
    /// </summary>
    internal static string AccessibleNameOf(string? label, string? chip)
    {
        return string.IsNullOrEmpty(chip) ? (label ?? string.Empty) : (label ?? string.Empty) + ", " + chip;
    }

    public void SetTip(SideNavItem item, string? text)
    {
        _tip.SetToolTip(_buttons[item], text ?? string.Empty);
    }

    /// <summary>
    /// Uses the first character of the trimmed email in upper case; null, empty or whitespace-only
    /// input clears the monogram.
    /// </summary>
    public void SetMonogram(string? email)
    {
        string t = (email ?? string.Empty).Trim();
        _buttons[SideNavItem.Account].Monogram = t.Length == 0 ? null : t.Substring(0, 1).ToUpperInvariant();
    }

    public void SetAccountGlyph(LineIcons.Glyph glyph)
    {
        SideNavButton b = _buttons[SideNavItem.Account];
        if (b.GlyphOverride == glyph)
        {
            return;
        }

        b.GlyphOverride = glyph;
        b.Invalidate();
    }

    /// <summary>
    /// Marks exactly one button as selected; repeating the current item does nothing.
    /// </summary>
    public void Highlight(SideNavItem item)
    {
        if (_highlight == item)
        {
            return;
        }

        _highlight = item;
        foreach (KeyValuePair<SideNavItem, SideNavButton> kv in _buttons)
        {
            kv.Value.Selected = kv.Key == item;
        }
    }

    /// <summary>
    /// The attention flag also sets or clears a fixed chip text on the same button, then SyncPulse
    /// starts or stops the timer.
    /// </summary>
    public void SetAttention(SideNavItem item, bool on)
    {
        SideNavButton b = _buttons[item];
        if (b.Attention == on)
        {
            return;
        }

        b.Attention = on;
        SetChip(item, on ? "Ответ" : null);
        SyncPulse();
    }

    public void SetNewDot(SideNavItem item, bool on)
    {
        _buttons[item].NewDot = on;
    }

    internal bool NewDotOf(SideNavItem item) => _buttons[item].NewDot;
    internal bool PulseRunning => _pulse.Enabled;

    private void SyncPulse()
    {
        // The timer runs only when some button needs attention and the form can be seen; when none
        // does, the tick resets so the next pulse starts at phase 0.
        bool any = false;
        foreach (KeyValuePair<SideNavItem, SideNavButton> kv in _buttons)
        {
            any |= kv.Value.Attention;
        }

        // Prefers the hooked form and falls back to FindForm before the handle exists.
        Form? form = _pulseForm ?? FindForm();
        bool visible = form != null && form.Visible && form.WindowState != FormWindowState.Minimized;
        _pulse.Enabled = any && visible;
        if (!any)
        {
            _pulseTick = 0;
        }
    }

    /// <summary>
    /// Subscribes to the host form once, moving the hooks if the control now sits in a different
    /// form, so that showing, hiding or minimizing re-syncs the timer.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Form? f = FindForm();
        if (f != null && !ReferenceEquals(f, _pulseForm))
        {
            UnhookPulseForm();
            _pulseForm = f;
            f.VisibleChanged += OnPulseFormChanged;
            f.Resize += OnPulseFormChanged;
        }

        SyncPulse();
    }

    private void OnPulseFormChanged(object? sender, EventArgs e) => SyncPulse();

    private void UnhookPulseForm()
    {
        if (_pulseForm == null)
        {
            return;
        }

        _pulseForm.VisibleChanged -= OnPulseFormChanged;
        _pulseForm.Resize -= OnPulseFormChanged;
        _pulseForm = null;
    }

    public void SetEnabled(SideNavItem item, bool enabled)
    {
        _buttons[item].Enabled = enabled;
    }

    internal int LabelRoomPx(bool support) => Scale(SideNavPolicy.LabelRoom(_narrow, support));

    public void Relayout()
    {
        // _tip is assigned before the constructor's own Relayout call, so this also blocks layout
        // events raised while children are being added.
        if (_tip == null || _laying)
        {
            return; // layout requests during construction arrive before the fields / children exist
        }

        _laying = true;
        try
        {
        float f = Factor;
        // Height converted to design pixels, for example 700 px at Factor 1.25 gives 560.
        int h = (int)Math.Floor(Height / f);
        // A shown update badge reserves 40 design pixels at the bottom for the policy.
        int usedBottom = _updateBadgeShown ? 40 : 0;
        _placement = SideNavPolicy.Layout(h, _main, _footer, null, usedBottom);
        int left = Scale(8);
        // Buttons start 8 design px from the left and are DesignWidth minus 17 wide (207 at 224),
        // leaving room before the 1 px right border.
        int w = Scale(DesignWidth - 1 - 16);
        foreach (SideNavPolicy.Slot s in _placement.Slots)
        {
            SideNavButton b = _buttons[s.Item];
            b.Compact = _placement.Compact;
            var bounds = new Rectangle(left, Scale(s.Top), w, Scale(s.Height));
            // Bounds are assigned only on change, which avoids needless layout and repaint passes.
            if (b.Bounds != bounds) b.Bounds = bounds;
        }

        LayoutPromoAndBadge();
        }
        finally
        {
            _laying = false;
        }
        Invalidate();
    }

    private void LayoutPromoAndBadge()
    {
        // Guards against calls made before the constructor has created these members.
        if (_promo == null || _updateBadge == null || _placement.Slots == null)
        {
            return;
        }

        SideNavPolicy.Metrics m = _placement.Compact ? SideNavPolicy.Compact : SideNavPolicy.Regular;
        // The footer gap's lower bound is the main items' bottom EDGE.
        int mainBottom = m.FirstTop;
        int footerTop = int.MaxValue;
        foreach (SideNavPolicy.Slot s in _placement.Slots)
        {
            if (_main.Contains(s.Item))
            {
                mainBottom = Math.Max(mainBottom, s.Top + s.Height);
            }
            else
            {
                footerTop = Math.Min(footerTop, s.Top);
            }
        }

        // When the footer begins with Settings beneath a divider, the footer top is raised to half
        // a divider block above that line.
        if (_placement.DividerTop >= 0 && _footer.Count > 0 && _footer[0] == SideNavItem.Settings)
        {
            footerTop = Math.Min(footerTop, _placement.DividerTop - m.DividerBlock / 2);
        }

        // With no footer slots, the control's bottom in design pixels becomes the limit.
        if (footerTop == int.MaxValue)
        {
            footerTop = (int)Math.Floor(Height / Factor);
        }

        const int inset = 12;
        // Width 224 - 1 - 24 = 199 design px, inset 12 on each side.
        int w = DesignWidth - 1 - inset * 2;
        int bottom = footerTop; // design px; the promo keeps 8 px above it
        if (_updateBadgeShown)
        {
            // The badge is 36 px tall inside its 40 px band, which leaves a 4 px gap above
            // whatever lies below it.
            bottom -= 40;
            _updateBadge.Bounds = new Rectangle(Scale(inset), Scale(bottom), Scale(w), Scale(36));
            _updateBadge.Visible = true;
        }
        else
        {
            _updateBadge.Visible = false;
        }

        int promoH = _promo.DesignHeight;
        _promoLaidHeight = promoH;
        // Example: footerTop 500 with the badge shown gives bottom 460; a 120 px promo then gets
        // top 460 - 8 - 120 = 332 and fits only if 332 is at least mainBottom plus MinGroupGap.
        int promoTop = bottom - 8 - promoH;
        _promoFits = _promoWanted && promoTop >= mainBottom + m.MinGroupGap;
        if (_promoFits)
        {
            _promo.Bounds = new Rectangle(Scale(inset), Scale(promoTop), Scale(w), Scale(promoH));
        }

        _promo.Visible = _promoFits;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Relayout();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        Relayout();
    }

    /// <summary>
    /// Draws the 44 design px brand band with the logo mark and name, the optional divider between
    /// groups, and a 1 px right border.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Brand.PrepareGraphics(g);
        g.Clear(BackColor);

        int bandH = Scale(44);
        int mark = Scale(_narrow ? 22 : 26);
        int markLeft = Scale(20) - Scale(4);
        Brand.DrawLogoMark(g, new RectangleF(markLeft, (bandH - mark) / 2f, mark, mark));
        int textLeft = markLeft + mark + Scale(10);
        TextRenderer.DrawText(g, "Sylevik", _narrow ? Brand.FontNavBrandNarrow : Brand.FontNavBrand,
            new Rectangle(textLeft, 0, Math.Max(0, Width - textLeft - Scale(8)), bandH),
            Brand.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        if (_placement.DividerTop >= 0)
        {
            int dy = Scale(_placement.DividerTop);
            using (var line = new Pen(Brand.NavLine, 1f))
            {
                g.DrawLine(line, Scale(12), dy, Width - 1 - Scale(12), dy);
            }
        }

        using (var line = new Pen(Brand.NavLine, 1f))
        {
            // The -0.5 offset puts the 1 px line on the last pixel column instead of splitting it
            // across two.
            g.DrawLine(line, Width - 0.5f, 0, Width - 0.5f, Height);
        }
    }

    /// <summary>
    /// A left press on the sidebar itself (not on a child button) releases capture and sends
    /// WM_NCLBUTTONDOWN with HTCAPTION to the form, so Windows starts a window drag as though the
    /// title bar had been pressed.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        if (TopLevelControl is Form form)
        {
            ReleaseCapture();
            SendMessage(form.Handle, WmNcLButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
        }
    }

    private void Raise(SideNavItem item)
    {
        ItemClicked?.Invoke(this, new SideNavClickEventArgs(item));
    }

    private static IEnumerable<SideNavItem> TabOrder()
    {
        return new[]
        {
            SideNavItem.Home, SideNavItem.Telegram, SideNavItem.Plans, SideNavItem.AddDevice,
            SideNavItem.Support, SideNavItem.Quest, SideNavItem.Site, SideNavItem.Settings,
            SideNavItem.Account, SideNavItem.SignIn
        };
    }

    private const int WmNcLButtonDown = 0xA1;
    private const int HtCaption = 0x2;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Unhooking removes the form's references to this control; the timer and tooltip are disposed
    /// here, and the base call handles the children.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            UnhookPulseForm();
            _pulse.Dispose();
            _tip.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>
/// A clickable update pill; it reads the owning SideNav's Scale so its padding and icon size follow
/// the sidebar's width factor.
/// </summary>
internal sealed class SideNavUpdateBadge : Control
{
    private readonly SideNav _owner;
    private bool _hover;
    /// <summary>
    /// Design-pixel padding and icon metrics, shared by OnPaint and FontForWidth so that both
    /// compute the same text room.
    /// </summary>
    internal const int PadLeft = 10;
    internal const int IconSize = 14;
    internal const int IconGap = 6;
    internal const int PadRight = 2;

    public SideNavUpdateBadge(SideNav owner)
    {
        _owner = owner;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Brand.Bg;
        Font = Brand.FontBodySemibold;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Brand.PrepareGraphics(g);
        g.Clear(BackColor);
        // On hover the soft fill is shifted 6% toward the accent color.
        Color fill = _hover ? Brand.Mix(Brand.AccentSoft, Brand.Accent, 0.06) : Brand.AccentSoft;
        Brand.FillRounded(g, new RectangleF(0, 0, Width, Height), _owner.Scale(8), fill);
        int icon = _owner.Scale(IconSize);
        int iconLeft = _owner.Scale(SideNavUpdateBadge.PadLeft);
        LineIcons.Draw(g, LineIcons.Glyph.Download, new RectangleF(iconLeft, (Height - icon) / 2f, icon, icon), Brand.Accent);
        int textLeft = iconLeft + icon + _owner.Scale(SideNavUpdateBadge.IconGap);
        // Text room is what remains after the left pad, the icon and the gap, minus the right pad,
        // clamped at zero.
        int textW = Math.Max(0, Width - textLeft - _owner.Scale(SideNavUpdateBadge.PadRight));
        TextRenderer.DrawText(g, Text ?? string.Empty, FontFor(g, textW), new Rectangle(textLeft, 0, textW, Height),
            Brand.Accent, fill, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// Predicts the font that painting would choose at a given width, measuring on a throwaway 1x1
    /// bitmap so no visible control is needed.
    /// </summary>
    internal Font FontForWidth(int width)
    {
        using (var bmp = new Bitmap(1, 1))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            int textW = width - _owner.Scale(SideNavUpdateBadge.PadLeft) - _owner.Scale(SideNavUpdateBadge.IconSize) - _owner.Scale(SideNavUpdateBadge.IconGap) - _owner.Scale(SideNavUpdateBadge.PadRight);
            return FontFor(g, textW);
        }
    }

    /// <summary>
    /// Measures the text unconstrained on a single line; if it is wider than the room, the smaller
    /// semibold font is used, and the ellipsis flag in OnPaint still trims anything that overflows.
    /// </summary>
    private Font FontFor(Graphics g, int room)
    {
        Size size = TextRenderer.MeasureText(g, Text ?? string.Empty, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        return size.Width <= room ? Font : Brand.FontSmallSemibold;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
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
        Invalidate();
    }

    /// <summary>
    /// Raises Click directly, which reaches SideNav.UpdateBadgeClicked through the handler wired up
    /// in the SideNav constructor.
    /// </summary>
    internal void PerformClickForTest()
    {
        OnClick(EventArgs.Empty);
    }
}

/// <summary>
/// Carries the item whose button was clicked to ItemClicked subscribers.
/// </summary>
internal sealed class SideNavClickEventArgs : EventArgs
{
    public SideNavClickEventArgs(SideNavItem item) => Item = item;
    public SideNavItem Item { get; }
}
