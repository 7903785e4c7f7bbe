/*
 * Lays out, paints and handles pointer input for a custom-drawn account page with three layouts
 * that the model chooses: a guest page, an ended-subscription page, and a stack of tiles. Apply
 * swaps in a ProfileModel; Arrange(width) then clears every rectangle, fills in only the ones the
 * chosen layout uses, and sets the control's height to fit. OnPaint and HitAt both read that
 * shared geometry, so drawing and clicking follow the last Arrange. The mouse handlers track a
 * hovered target and a pressed target. Press raises one of the public events, and OnMouseUp calls
 * it only when the left button is released over the same target it went down on.
 */
namespace Sylevik.App.Ui;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Sylevik.Core;

internal sealed class ProfileView : Control
{
    // Design-space (96 dpi) metrics - the document the page is drawn from.
    internal const int Pad = 24, PadTight = 20, Gap = 16;
    /// <summary>
    /// Every one of these sizes passes through S before it becomes a pixel size, so the layout code
    /// works in 96-dpi units throughout.
    /// </summary>
    internal const int Badge = 32, BadgeIcon = 16, InsetRadius = 10;
    internal const int Monogram = 40, HeadCircle = 56, SignOutHeight = 32;
    internal const int CodeRow = 32, CopyButton = 28;
    internal const int EntryHeight = 40, EntryGap = 8;
    internal const int MachineMin = 176, MachineGap = 12, OnlineDot = 8;
    internal const int FigureHeight = 32;
    internal const int BarHeight = 3;
    internal const int ButtonHeight = 36, ButtonMinWidth = 140, ButtonPad = 24;
    internal const int LineMeasure = 416;             // the 26 em empty-state measure
    internal const int CardPadLeft = 24, CardPadTop = 16, CardPadRight = 16, CardPadBottom = 24;
    /// <summary>
    /// This is the inner card width from which ArrangeStats puts Срок and Трафик side by side.
    /// Below it the two stats stack.
    /// </summary>
    internal const int PairStatsFrom = 396;
    /// <summary>
    /// This is the gradient angle passed to Brand.FillRoundedGradient for the hero subscription
    /// tile.
    /// </summary>
    internal const float HeroAngle = 25f;

    /// <summary>
    /// Each event is raised only from Press, and only while the matching rectangle from the last
    /// Arrange has a positive width. Handlers always receive EventArgs.Empty.
    /// </summary>
    public event EventHandler SignOutClicked;
    public event EventHandler CopyCodeClicked;
    public event EventHandler RenewClicked;
    public event EventHandler RetryClicked;
    public event EventHandler SignInClicked;
    public event EventHandler RegisterClicked;
    public event EventHandler DevicesClicked;
    public event EventHandler DevicesRetryClicked;
    public event EventHandler AddDeviceClicked;
    public event EventHandler BillingClicked;
    public event EventHandler PaymentsClicked;
    public event EventHandler RefreshClicked;

    /// <summary>
    /// This control's DPI drives S, LineHeight and the text measures. If it is null or has no
    /// handle yet, S returns design values unchanged.
    /// </summary>
    private readonly Control _owner;
    private readonly DarkToolTip _tip;
    /// <summary>
    /// The model is never null. It starts empty, and Apply replaces a null argument with a new
    /// empty model.
    /// </summary>
    private ProfileModel _model = new ProfileModel();
    /// <summary>
    /// _hover follows the pointer. _pressed is set by a left press on a clickable target and is
    /// cleared on release or when the pointer leaves. Each paint routine compares these values with
    /// its own Hit to pick a fill.
    /// </summary>
    private Hit _hover;
    private Hit _pressed;
    /// <summary>
    /// A value of -1 means no machine cell. HitAt reports the index separately because every cell
    /// shares Hit.Machine; tracking the index lets a move from one cell to the next still refresh
    /// the tooltip.
    /// </summary>
    private int _hoverMachine = -1;

    // Geometry - the whole page, set by Arrange and shared with Paint and HitAt.
    private Rectangle _identity, _monogram, _email, _verifiedIcon, _verified,
        _signOut, _codeCaption, _code, _copyCode, _copied;
    private Rectangle _signInHero, _signInBadge, _signInTitle, _signInBody, _signIn, _register;
    private Rectangle _sub, _subBadge, _subCaption, _subArrow, _subFigure, _subLine,
        _subBig, _subNote, _subRetry, _renew;
    private Rectangle _traffic, _trafficBadge, _trafficCaption, _trafficFigure, _trafficBar,
        _trafficReset;
    private Rectangle _devices, _devicesHeader, _devicesBadge, _devicesCaption, _devicesCount,
        _devicesText, _devicesRetry, _devicesAll, _addDevice;
    /// <summary>
    /// These four lists run in parallel, one entry per shown cell. Index i in each list lines up
    /// with the model's Machines[i].
    /// </summary>
    private readonly List<Rectangle> _machines = new List<Rectangle>();
    private readonly List<Rectangle> _machineBadges = new List<Rectangle>();
    private readonly List<Rectangle> _machineTitles = new List<Rectangle>();
    private readonly List<Rectangle> _machineStates = new List<Rectangle>();
    /// <summary>
    /// ArrangeDevices replaces this label through ProfileTileTexts.DevicesAllLabel, and ResetRects
    /// restores the default before every Arrange.
    /// </summary>
    private string _devicesAllLabel = "Управлять устройствами";
    private Rectangle _payment, _paymentBadge, _paymentCaption, _billing, _payments, _autoRenewRow;
    private Rectangle _cardName, _refresh, _cardChevron, _endedIcon, _endedText, _endedNote;
    private Rectangle _calm, _termLabel, _termFigure, _termSub, _statLabel, _statFigure,
        _statBar, _statSub;
    private Rectangle _rowsTile, _identityLine;
    /// <summary>
    /// These are the joined rows of the guest and ended layouts. They are rebuilt from the model on
    /// every Arrange, and their Bounds, Divider and Place are filled in by ArrangeRows.
    /// </summary>
    private readonly List<Row> _rows = new List<Row>();

    public ProfileView(Control owner)
    {
        _owner = owner;
        // The control paints itself, double-buffered, and repaints on resize. Setting Height in
        // Arrange therefore redraws it as well.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // The control does not take focus, so every action is mouse-driven through HitAt and
        // Press.
        SetStyle(ControlStyles.Selectable, false);
        Name = "profileView";
        BackColor = Brand.Bg;
        Font = Brand.FontBody;
        Size = new Size(568, 100);
        _tip = new DarkToolTip { ShowAlways = true };
    }

    public ProfileModel Model { get { return _model; } }

    /// <summary>
    /// This only swaps the model. It neither lays out nor invalidates, so the caller has to follow
    /// it with Arrange; otherwise the next paint draws the new data inside the old rectangles.
    /// </summary>
    public void Apply(ProfileModel model)
    {
        _model = model ?? new ProfileModel();
    }

    // ---- surface for the tests ----

    internal Rectangle IdentityBounds { get { return _identity; } }
    internal Rectangle SignInHeroBounds { get { return _signInHero; } }
    internal Rectangle SubscriptionBounds { get { return _sub; } }
    internal Rectangle TrafficBounds { get { return _traffic; } }
    internal Rectangle DevicesBounds { get { return _devices; } }
    internal Rectangle DeviceTableBounds { get { return _rowsTile; } }
    internal Rectangle RowsTileBounds { get { return _rowsTile; } }
    internal Rectangle PaymentBounds { get { return _payment; } }
    internal Rectangle SignOutBounds { get { return _signOut; } }
    internal Rectangle CodeBounds { get { return _code; } }
    internal Rectangle CodeCaptionBounds { get { return _codeCaption; } }
    internal Rectangle CopyCodeBounds { get { return _copyCode; } }
    internal Rectangle RenewBounds { get { return _renew; } }
    internal Rectangle RetryBounds { get { return _subRetry; } }
    internal Rectangle SignInBounds { get { return _signIn; } }
    internal Rectangle RegisterBounds { get { return _register; } }
    internal Rectangle DevicesHeaderBounds { get { return _devicesHeader; } }
    internal Rectangle DevicesAllBounds { get { return _devicesAll; } }
    internal Rectangle DevicesRetryBounds { get { return _devicesRetry; } }
    internal Rectangle AddDeviceBounds { get { return _addDevice; } }
    internal Rectangle BillingRowBounds { get { return _billing; } }
    internal Rectangle PaymentsRowBounds { get { return _payments; } }
    internal Rectangle SubscriptionFigureBounds { get { return _subFigure; } }
    internal Rectangle SubscriptionLineBounds { get { return _subLine; } }
    internal Rectangle RefreshBounds { get { return _refresh; } }
    internal Rectangle EndedTextBounds { get { return _endedText; } }
    internal Rectangle IdentityLineBounds { get { return _identityLine; } }
    internal IList<Rectangle> MachineBounds { get { return _machines.AsReadOnly(); } }
    internal string DevicesAllLabel { get { return _devicesAllLabel; } }
    /// <summary>
    /// Each read builds a new list from the current rows, in the order ArrangeGuest or ArrangeEnded
    /// added them.
    /// </summary>
    internal IList<string> RowTitles
    {
        get
        {
            List<string> titles = new List<string>();
            foreach (Row row in _rows) titles.Add(row.Title);
            return titles;
        }
    }

    // Where a fixed popover for the menu actions sits.
    internal Rectangle PopoverAnchorBounds
    {
        get
        {
            // The anchor prefers the billing entry or row. Without it, the anchor is a badge-sized
            // square at the top-right corner of the first head with width: identity, then the
            // sign-in hero, then the subscription tile or card.
            if (_billing.Width > 0) return _billing;
            Rectangle head = _identity.Width > 0 ? _identity
                : _signInHero.Width > 0 ? _signInHero : _sub;
            // The size is clamped to at least 1 on both sides, so the anchor is never zero-sized
            // even when S returns 0.
            int size = Math.Max(1, S(Badge));
            return new Rectangle(head.Right - size, head.Y, size, Math.Max(1, S(Badge)));
        }
    }

    internal Rectangle BoundsOf(Hit hit)
    {
        // Hit.Machine and Hit.None have no single rectangle and give Rectangle.Empty. In the guest
        // and ended layouts, Hit.Subscription gives the card, because ArrangeCard stores the
        // card's bounds in _sub.
        switch (hit)
        {
        case Hit.SignOut: return _signOut;
        case Hit.Code: return _code;
        case Hit.CopyCode: return _copyCode;
        case Hit.Subscription: return _sub;
        case Hit.Renew: return _renew;
        case Hit.Retry: return _subRetry;
        case Hit.SignIn: return _signIn;
        case Hit.Register: return _register;
        case Hit.DevicesHeader: return _devicesHeader;
        case Hit.DevicesAll: return _devicesAll;
        case Hit.DevicesRetry: return _devicesRetry;
        case Hit.AddDevice: return _addDevice;
        case Hit.Billing: return _billing;
        case Hit.Payments: return _payments;
        case Hit.Refresh: return _refresh;
        default: return Rectangle.Empty;
        }
    }

    /// <summary>
    /// These are the targets HitAt can report. For Hit.Machine, the cell index comes back through
    /// HitAt's out parameter rather than through the enum.
    /// </summary>
    internal enum Hit { None, SignOut, Code, CopyCode, Subscription, Renew, Retry,
        SignIn, Register, DevicesHeader, DevicesAll, DevicesRetry, AddDevice, Billing,
        Payments, Machine, Refresh }

    private int S(int value)
    {
        // Until the owner has a handle, this returns the design value unchanged. A layout made
        // that early keeps 96-dpi sizes until Arrange runs again.
        if (_owner == null || !_owner.IsHandleCreated) return value;
        return Dpi.Scale(_owner, value);
    }

    // A line of text at its natural wrap.
    private int TextHeight(string text, Font font, int width, int maxLines)
    {
        // Empty text or a width of zero or less measures 0. A maxLines of zero or less means no
        // cap. Otherwise the result is capped: with a 20-pixel line height and maxLines 2, a
        // measured 60 becomes 40, and the text draws elided in that slot.
        if (string.IsNullOrEmpty(text) || width <= 0) return 0;
        int measured = ContentView.MeasureTextFor(_owner, text, font, width);
        if (maxLines <= 0) return measured;
        return Math.Min(measured, LineHeight(font) * maxLines);
    }

    private int TextWidth(string text, Font font)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // The measure runs on a screen device context, so it works before this control has a
        // handle. The single-line, no-padding flags match the way DrawLine draws the text.
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
        {
            // DPI of this control's monitor, not the primary monitor's.
            int designWidth = Dpi.ToLayout(_owner,
                TextRenderer.MeasureText(g, text, font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                        | TextFormatFlags.NoPadding).Width);
            // The measure can clip the trailing side bearing
            return designWidth + S(1);
        }
    }

    private int LineHeight(Font font)
    {
        // This is the same Dpi.ToLayout conversion that TextWidth applies to its measure, so line
        // heights and text widths share one unit.
        return Dpi.ToLayout(_owner, font.Height);
    }

    /// <summary>
    /// This mirrors DrawSpaced: each character is measured alone and the widths are summed, so the
    /// reserved slot fits the letter-spaced code. For four characters measuring 8, 9, 8 and 8, it
    /// converts 33 through Dpi.ToLayout, then adds three spacings and S(2).
    /// </summary>
    private int SpacedWidth(string text, Font font, int spacing)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        int width = 0;
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
        {
            foreach (char c in text)
            {
                width += TextRenderer.MeasureText(g, c.ToString(), font,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                        | TextFormatFlags.NoPadding).Width;
            }
        }
        // Character rounding plus the last letter's side bearing.
        return Dpi.ToLayout(_owner, width) + spacing * (text.Length - 1) + S(2);
    }

    /// <summary>
    /// Arrange drives layout. It clears all geometry, builds the layout that _model.Layout selects
    /// (any value other than Guest or Ended gets the tiles), sizes the control to the content
    /// height, and returns that height. Width is only read, never set.
    /// </summary>
    public int Arrange(int width)
    {
        ResetRects();
        int height;
        switch (_model.Layout)
        {
        case ProfileLayout.Guest: height = ArrangeGuest(width); break;
        case ProfileLayout.Ended: height = ArrangeEnded(width); break;
        default: height = ArrangeTiles(width); break;
        }
        // The height is clamped to at least 1 so an empty layout still gives the control a valid
        // size.
        Height = Math.Max(1, height);
        Invalidate();
        return Height;
    }

    /// <summary>
    /// Each layout fills only its own subset of rectangles. Without this reset, a rectangle left
    /// over from the previous layout would still be hit by HitAt, painted, and accepted by Press.
    /// </summary>
    private void ResetRects()
    {
        _identity = _monogram = _email = _verifiedIcon = _verified = _signOut
            = Rectangle.Empty;
        _codeCaption = _code = _copyCode = _copied = Rectangle.Empty;
        _signInHero = _signInBadge = _signInTitle = _signInBody = _signIn = _register
            = Rectangle.Empty;
        ResetSubscription();
        ResetTraffic();
        _devices = _devicesHeader = _devicesBadge = _devicesCaption = _devicesCount
            = _devicesText = Rectangle.Empty;
        _devicesRetry = _devicesAll = _addDevice = Rectangle.Empty;
        _machines.Clear();
        _machineBadges.Clear();
        _machineTitles.Clear();
        _machineStates.Clear();
        _devicesAllLabel = "Управлять устройствами";
        _payment = _paymentBadge = _paymentCaption = _billing = _payments = _autoRenewRow
            = Rectangle.Empty;
        _cardName = _refresh = _cardChevron = _endedIcon = _endedText = _endedNote
            = _calm = Rectangle.Empty;
        _termLabel = _termFigure = _termSub = _statLabel = _statFigure = _statBar
            = _statSub = Rectangle.Empty;
        _rowsTile = _identityLine = Rectangle.Empty;
        _rows.Clear();
    }

    private void ResetSubscription()
    {
        _sub = _subBadge = _subCaption = _subArrow = _subFigure = _subLine = Rectangle.Empty;
        _subBig = _subNote = _subRetry = _renew = Rectangle.Empty;
    }

    private void ResetTraffic()
    {
        _traffic = _trafficBadge = _trafficCaption = _trafficFigure = _trafficBar
            = _trafficReset = Rectangle.Empty;
    }

    // ---- the department pages ----

    private int ArrangeTiles(int width)
    {
        // Each step adds a trailing gap after its tile, and the last one is taken off on return.
        // The order is fixed: identity, then the subscription band, then devices and payment only
        // where the model shows them.
        ProfileModel m = _model;
        int gap = S(Gap);
        int y = ArrangeIdentity(width, 0) + gap;
        y = ArrangeSubscriptionRow(width, y) + gap;
        if (m.ShowDevices) y = ArrangeDevices(width, y) + gap;
        if (m.ShowPayment) y = ArrangePayment(width, y) + gap;
        return y - gap;
    }

    // The identity tile: the monogram, the e-mail and its verified mark, Выйти
    // in its head and the support code under it.
    private int ArrangeIdentity(int width, int top)
    {
        ProfileModel m = _model;
        int left = S(Pad);
        int y = top + S(PadTight);

        int monogram = S(Monogram);
        _monogram = new Rectangle(left, y, monogram, monogram);
        int right = width - left;
        if (m.ShowSignOut)
        {
            // The sign-out button is at least 64 wide. Its right edge extends MachineGap past the
            // tile's text edge, so the label's visible inset lines up with the padding. At 96 dpi
            // on a 568 width, a label measuring 40 gives width 64 and X 492.
            int signOutWidth = Math.Max(S(64),
                TextWidth("Выйти", Brand.FontBody) + S(MachineGap) * 2);
            _signOut = new Rectangle(right - signOutWidth + S(MachineGap),
                y + (monogram - S(SignOutHeight)) / 2, signOutWidth,
                S(SignOutHeight));
            // The e-mail column then ends EntryGap before the button. In the example above, that
            // edge is 484.
            right = _signOut.Left - S(EntryGap);
        }
        int textLeft = left + monogram + S(MachineGap);
        // The text column never shrinks below S(40), even when the sign-out button leaves less
        // room.
        int textWidth = Math.Max(S(40), right - textLeft);
        int emailLine = LineHeight(Brand.FontTitleMedium);
        int verifiedIcon = S(14);
        int verifiedLine = Math.Max(LineHeight(Brand.FontBody), verifiedIcon);
        int stack = emailLine + S(2) + verifiedLine;
        // The e-mail line and the verified line are centred as one stack against the monogram. A
        // stack taller than the monogram gets a negative offset and starts above it.
        int stackTop = y + (monogram - stack) / 2;
        _email = new Rectangle(textLeft, stackTop, textWidth, emailLine);
        int verY = stackTop + emailLine + S(2);
        _verifiedIcon = new Rectangle(textLeft, verY + (verifiedLine - verifiedIcon) / 2,
            verifiedIcon, verifiedIcon);
        _verified = new Rectangle(_verifiedIcon.Right + S(4), verY,
            Math.Max(0, textWidth - verifiedIcon - S(4)), verifiedLine);

        y += monogram;
        // The support code and its copy button. Omitted where the data
        // carries none.
        if (m.SupportCode != null)
        {
            y += S(MachineGap);
            // A non-null but empty code still gets its caption and copy button. SpacedWidth
            // returns 0 for it, so the code slot has no width and is never hit.
            int captionWidth = TextWidth("Код поддержки", Brand.FontBody);
            int rowH = S(CodeRow);
            _codeCaption = new Rectangle(left, y, captionWidth, rowH);
            ArrangeCode(_codeCaption.Right + S(EntryGap), y, width - left, rowH);
            y += rowH;
        }
        // The tile closes with PadTight. Its bounds span the full control width, from top to the
        // final y.
        y += S(PadTight);
        _identity = new Rectangle(0, top, width, y - top);
        return y;
    }

    // The code, its copy button and the copied note after it.
    private void ArrangeCode(int x, int y, int right, int row)
    {
        // The code slot is the spaced width of the code, clamped to the room left once the copy
        // button and its 4-pixel gap are placed.
        int textWidth = Math.Min(
            Math.Max(0, right - x - S(CopyButton) - S(4)),
            SpacedWidth(_model.SupportCode, Brand.FontBodySemibold, S(1)));
        _code = new Rectangle(x, y, textWidth, row);
        // The round copy button is centred vertically in the row. The copied note takes whatever
        // width remains up to right, and is clamped to zero.
        _copyCode = new Rectangle(_code.Right + S(4),
            y + (row - S(CopyButton)) / 2, S(CopyButton), S(CopyButton));
        _copied = new Rectangle(_copyCode.Right + S(4), y,
            Math.Max(0, right - _copyCode.Right - S(4)), row);
    }

    // The subscription tile beside Трафик where the statistics tile exists,
    // and full width otherwise. The two share a height and a top, because the
    // pair reads as one band of the cabinet.
    private int ArrangeSubscriptionRow(int width, int top)
    {
        // Without a traffic tile, the subscription tile spans the full width at its natural
        // height.
        if (!_model.ShowTraffic) return top + ArrangeSubscription(0, top, width, 0);
        int gap = S(Gap);
        // Two equal columns split by Gap. At 96 dpi on a width of 568, half is 276 and the right
        // tile starts at 292 with width 276.
        int half = (width - gap) / 2;
        int right = half + gap;
        int rightWidth = width - right;
        // There are two passes. The first measures each tile's natural height with no minimum; the
        // second re-lays out both tiles at the taller height. For heights of 200 and 170, both
        // tiles end up 200.
        int height = Math.Max(ArrangeSubscription(0, top, half, 0),
            ArrangeTraffic(right, top, rightWidth, 0));
        ArrangeSubscription(0, top, half, height);
        ArrangeTraffic(right, top, rightWidth, height);
        return top + height;
    }

    // The subscription tile. An active one says how many days are left and
    // when it expires; the others are one figure or one quiet line, with a
    // note and a retry where there are any. Beside the statistics tile it
    // matches its height.
    private int ArrangeSubscription(int x, int top, int w, int minHeight)
    {
        // The reset is needed because the second pass of ArrangeSubscriptionRow calls this again,
        // and rectangles that pass does not set must not survive from the first.
        ResetSubscription();
        ProfileSubscriptionTile sub = _model.Subscription ?? new ProfileSubscriptionTile();
        int padding = S(Pad);
        int inner = Math.Max(0, w - padding * 2);
        int left = x + padding;
        int y = top + padding;

        _subBadge = new Rectangle(left, y, S(Badge), S(Badge));
        // The corner arrow exists only when the tile is clickable. The caption then stops EntryGap
        // before it.
        int arrow = sub.Clickable ? S(16) : 0;
        if (arrow > 0) _subArrow = new Rectangle(x + w - padding - arrow,
            y + (S(Badge) - arrow) / 2, arrow, arrow);
        int captionLeft = _subBadge.Right + S(MachineGap);
        int captionRight = arrow > 0 ? _subArrow.Left - S(EntryGap) : x + w - padding;
        _subCaption = new Rectangle(captionLeft, y, Math.Max(0, captionRight - captionLeft),
            S(Badge));
        y += S(Badge) + S(Gap);

        // The days layout is a figure one badge tall plus a line capped at two lines. Every other
        // state has a big text capped at three lines, with an optional note and an optional retry.
        if (sub.HasDays)
        {
            _subFigure = new Rectangle(left, y, inner, S(Badge));
            y += S(Badge) + S(EntryGap);
            int line = TextHeight(sub.Line, Brand.FontBody, inner, 2);
            _subLine = new Rectangle(left, y, inner, line);
            y += line;
        }
        else
        {
            int bigH = TextHeight(sub.Big, sub.BigQuiet
                    ? Brand.FontBody : Brand.FontFigureSmall, inner, 3);
            _subBig = new Rectangle(left, y, inner, bigH);
            y += bigH;
            if (!string.IsNullOrEmpty(sub.Note))
            {
                y += S(4);
                int noteH = TextHeight(sub.Note, Brand.FontBodySmall, inner, 0);
                _subNote = new Rectangle(left, y, inner, noteH);
                y += noteH;
            }
            if (sub.Retry)
            {
                y += S(4);
                int rw = TextWidth("Повторить", Brand.FontBodySemibold)
                    + S(MachineGap) * 2;
                // The retry rectangle starts MachineGap left of the text column. PaintSubscription
                // insets the label by the same amount, so the label aligns with the text above
                // while the hover fill extends past it.
                _subRetry = new Rectangle(left - S(MachineGap), y, rw, S(CopyButton));
                y += S(CopyButton);
            }
        }
        if (sub.Clickable)
        {
            y += S(Gap);
            // The button width is the label plus ButtonPad on each side, at least ButtonMinWidth,
            // and never more than the inner width. A label measuring 100 gives 148 at 96 dpi.
            int buttonWidth = Math.Min(inner,
                Math.Max(S(ButtonMinWidth),
                    TextWidth(sub.ActionLabel, Brand.FontBodySemibold) + S(ButtonPad) * 2));
            _renew = new Rectangle(left, y, buttonWidth, S(ButtonHeight));
            y += S(ButtonHeight);
        }
        y += padding;

        int height = y - top;
        // When the tile is stretched to match the traffic tile, the extra height goes above the
        // renew button. If natural is 180 and minHeight is 200, the button and the days line move
        // down 20 while the caption and figure stay in place.
        int final = Math.Max(height, minHeight);
        int stretch = final - height;
        if (stretch > 0)
        {
            // The Renew button rides the bottom edge; the rest stays above.
            if (_renew.Width > 0) _renew.Offset(0, stretch);
            // The days line follows it down.
            if (sub.HasDays) _subLine.Offset(0, stretch);
        }
        _sub = new Rectangle(x, top, w, final);
        return final;
    }

    // Трафик - the figure, its bar where there is a measure, and the reset
    // line where there is one.
    private int ArrangeTraffic(int x, int top, int w, int minHeight)
    {
        // The reset is needed because this runs twice in ArrangeSubscriptionRow and the bar and
        // reset rectangles are optional.
        ResetTraffic();
        ProfileModel m = _model;
        int padding = S(Pad);
        int inner = Math.Max(0, w - padding * 2);
        int left = x + padding;
        int y = top + padding;

        _trafficBadge = new Rectangle(left, y, S(Badge), S(Badge));
        _trafficCaption = new Rectangle(_trafficBadge.Right + S(MachineGap), y,
            Math.Max(0, x + w - padding - _trafficBadge.Right - S(MachineGap)), S(Badge));
        y += S(Badge) + S(Gap);
        _trafficFigure = new Rectangle(left, y, inner, S(Badge));
        y += S(Badge);
        // The bar gets a rectangle only when the model has a fraction. PaintBar also checks both,
        // so a bar with no fraction is skipped twice over.
        if (m.TrafficFraction.HasValue)
        {
            y += S(MachineGap);
            _trafficBar = new Rectangle(left, y, inner, Math.Max(1, S(BarHeight)));
            y += _trafficBar.Height;
        }
        if (!string.IsNullOrEmpty(m.TrafficReset))
        {
            y += S(EntryGap);
            int line = LineHeight(Brand.FontBodySmall);
            _trafficReset = new Rectangle(left, y, inner, line);
            y += line;
        }
        y += padding;

        // Here, stretching only grows the tile's outer rectangle. Its contents stay at the top.
        int height = Math.Max(y - top, minHeight);
        _traffic = new Rectangle(x, top, w, height);
        return height;
    }

    // Мои устройства - the machines attached to this account. The header row
    // is the click target that carries the whole tile to the management page;
    // its count sits on the heading, so the body lines span the full inner width.
    private int ArrangeDevices(int width, int top)
    {
        ProfileModel m = _model;
        int padding = S(Pad);
        int inner = Math.Max(0, width - padding * 2);
        int y = top + padding;

        _devicesBadge = new Rectangle(padding, y, S(Badge), S(Badge));
        int titleLeft = _devicesBadge.Right + S(MachineGap);
        int titleRight = width - padding;
        // List head: the online count is fixed on the right edge, and the
        // caption shortens to its left.
        if (m.DevicesState == ProfileDevicesState.List)
        {
            // In the list state, the "online of total" count is measured first so it can be pinned
            // to the right edge. The caption then gets only the width left of it.
            string headCount = ProfileTileTexts.OnlineOf(m.DevicesOnline, m.Machines.Count);
            int countWidth = TextWidth(headCount, Brand.FontBody);
            _devicesCount = new Rectangle(width - padding - countWidth, y,
                countWidth, S(Badge));
            titleRight = _devicesCount.Left - S(MachineGap);
        }
        _devicesCaption = new Rectangle(titleLeft, y, Math.Max(0, titleRight - titleLeft), S(Badge));
        // The header spans the full inner width of the badge row. HitAt tests it after the smaller
        // targets, so a hit inside it that no other target claims opens the devices page.
        _devicesHeader = new Rectangle(padding, y, inner, S(Badge));
        y += S(Badge) + S(Gap);

        // The shown count stays 0 outside the list state, and DevicesAllLabel is computed from it.
        int shown = 0;
        // The default case covers every state other than Failed and List, and gives one text line
        // at the full inner width. C# allows it to sit before the List case.
        switch (m.DevicesState)
        {
        case ProfileDevicesState.Failed:
        {
            int rw = TextWidth("Повторить", Brand.FontBodySemibold) + S(MachineGap) * 2;
            _devicesRetry = new Rectangle(width - padding - rw,
                y + (S(Badge) - S(CopyButton)) / 2, rw, S(CopyButton));
            _devicesText = new Rectangle(padding, y,
                Math.Max(0, _devicesRetry.Left - S(EntryGap) - padding), S(Badge));
            y += S(Badge);
            break;
        }
        default:
            _devicesText = new Rectangle(padding, y, inner, S(Badge));
            y += S(Badge);
            break;
        case ProfileDevicesState.List:
        {
            int cellGap = S(MachineGap);
            // The cell width is the inner width minus the gaps between cells, split evenly. If
            // PerRow gives 2 for an inner width of 520 with a 12 gap, each cell is 254 wide. Only
            // the first cells that fit in one row are laid out.
            int per = ProfileTileTexts.PerRow(inner, S(MachineMin), cellGap);
            shown = Math.Min(per, m.Machines.Count);
            int cellW = Math.Max(0, (inner - (per - 1) * cellGap) / per);
            int nameH = LineHeight(Brand.FontBodySemibold);
            int stateH = LineHeight(Brand.FontBodySmall);
            int block = nameH + stateH;
            for (int i = 0; i < shown; i++)
            {
                Rectangle cell = new Rectangle(padding + i * (cellW + cellGap), y, cellW, S(Badge));
                Rectangle badge = new Rectangle(cell.X, cell.Y, S(Badge), S(Badge));
                int textLeft = badge.Right + S(MachineGap);
                int textWidth = Math.Max(0, cell.Right - textLeft);
                // The name and state lines are centred together in a cell one badge tall. A block
                // taller than the badge starts above the cell.
                int blockTop = cell.Y + (cell.Height - block) / 2;
                _machines.Add(cell);
                _machineBadges.Add(badge);
                _machineTitles.Add(new Rectangle(textLeft, blockTop, textWidth, nameH));
                _machineStates.Add(new Rectangle(textLeft, blockTop + nameH,
                    textWidth, stateH));
            }
            y += S(Badge);
            break;
        }
        }

        // The entry label comes from the total machine count and the shown count, so it can
        // reflect machines the row could not fit.
        _devicesAllLabel = ProfileTileTexts.DevicesAllLabel(m.Machines.Count, shown);
        y += S(Gap);
        // Only the first entry slot is used here. It becomes the all-devices entry, and the second
        // out value is discarded.
        y = ArrangeEntries(padding, y, inner, true, false, out _devicesAll, out _);
        y += padding;

        _devices = new Rectangle(0, top, width, y - top);
        return y;
    }

    // Оплата - the billing and payment-history entries, and the auto-renew
    // line under them.
    private int ArrangePayment(int width, int top)
    {
        ProfileModel m = _model;
        int padding = S(Pad);
        int inner = Math.Max(0, width - padding * 2);
        int y = top + padding;

        _paymentBadge = new Rectangle(padding, y, S(Badge), S(Badge));
        _paymentCaption = new Rectangle(_paymentBadge.Right + S(MachineGap), y,
            Math.Max(0, width - padding - _paymentBadge.Right - S(MachineGap)), S(Badge));
        y += S(Badge) + S(Gap);

        // Billing and payment history are placed through the same entry logic, each only when its
        // flag is set. A missing one leaves its rectangle empty, so it is neither painted nor hit.
        y = ArrangeEntries(padding, y, inner, m.ShowBilling, m.ShowPayments,
            out _billing, out _payments);

        // The auto-renew line sits under the entries.
        if (!string.IsNullOrEmpty(m.AutoRenewRow))
        {
            y += S(EntryGap);
            int line = LineHeight(Brand.FontBodySmall);
            _autoRenewRow = new Rectangle(padding, y, inner, line);
            y += line;
        }
        y += padding;

        _payment = new Rectangle(0, top, width, y - top);
        return y;
    }

    // Entries at full inner width; two sit side by side on a wide tile and one
    // above the other otherwise.
    private int ArrangeEntries(int x, int y, int inner, bool first, bool second,
        out Rectangle a, out Rectangle b)
    {
        // With both entries shown, the inner width decides the arrangement. At 480 or more they
        // sit side by side: inner 520 gives two entries of 256 with an 8 gap. Below that they
        // stack, taking 2 × 40 + 8 = 88 at 96 dpi. A lone entry takes the full width; with
        // neither, y is unchanged.
        a = Rectangle.Empty;
        b = Rectangle.Empty;
        int h = S(EntryHeight);
        int gap = S(EntryGap);
        if (first && second)
        {
            if (inner >= S(480))
            {
                int half = (inner - gap) / 2;
                a = new Rectangle(x, y, half, h);
                b = new Rectangle(x + half + gap, y, inner - half - gap, h);
                return y + h;
            }
            a = new Rectangle(x, y, inner, h);
            b = new Rectangle(x, y + h + gap, inner, h);
            return y + h * 2 + gap;
        }
        if (first)
        {
            a = new Rectangle(x, y, inner, h);
            return y + h;
        }
        if (second)
        {
            b = new Rectangle(x, y, inner, h);
            return y + h;
        }
        return y;
    }

    /// <summary>
    /// The guest page is a centred sign-in hero, then the card if the model has one, then the
    /// joined rows. The first row is always added, so the rows tile always exists here.
    /// </summary>
    private int ArrangeGuest(int width)
    {
        ProfileModel m = _model;
        int y = 0;

        int circle = S(HeadCircle);
        _signInBadge = new Rectangle((width - circle) / 2, y, circle, circle);
        y += circle + S(Gap);

        int titleH = TextHeight("Войдите или создайте аккаунт", Brand.FontHeadlineSmall, width, 2);
        _signInTitle = new Rectangle(0, y, width, titleH);
        y += titleH + S(EntryGap);

        // The body copy wraps at the 416 measure or at the control width, whichever is smaller,
        // and is centred horizontally.
        int measure = Math.Min(width, S(LineMeasure));
        int bodyH = TextHeight("Тогда подписка будет на всех ваших устройствах и вернётся после переустановки Windows",
            Brand.FontBody, measure, 0);
        _signInBody = new Rectangle((width - measure) / 2, y, measure, bodyH);
        y += bodyH;
        if (m.ShowSignIn)
        {
            y += S(Pad);
            // The primary sign-in button is 312 by 44, narrowed to the width. The register link
            // under it is only as wide as its label plus MachineGap on each side.
            int btnW = Math.Min(width, S(312));
            _signIn = new Rectangle((width - btnW) / 2, y, btnW, S(44));
            y += _signIn.Height + S(4);
            int registerWidth = TextWidth("Создать аккаунт", Brand.FontBodySemibold)
                + S(MachineGap) * 2;
            _register = new Rectangle((width - registerWidth) / 2, y,
                registerWidth, S(ButtonHeight));
            y += _register.Height;
        }
        // The hero covers everything from the top through the buttons. It is set before the card
        // is appended.
        _signInHero = new Rectangle(0, 0, width, y);

        if (m.Card != null)
        {
            y += S(Badge);
            y = ArrangeCard(width, y);
        }

        // The local-machine row has no Hit and is not clickable. Its subtitle joins the machine
        // and OS names, leaving out an empty one.
        _rows.Add(new Row { Hit = Hit.None, Glyph = LineIcons.Glyph.Laptop,
            Title = "Этот компьютер",
            Subtitle = JoinNonEmpty(m.MachineName, m.OsName) });
        if (m.SupportCode != null)
            _rows.Add(new Row { Hit = Hit.Code, Glyph = LineIcons.Glyph.Headset,
                Title = "Код поддержки" });
        if (m.ShowPaidRows) AddPaymentRows(m);

        y += S(Gap);
        y = ArrangeRows(width, y);
        return y;
    }

    // Joins two parts with a separator, leaving out an empty one.
    private static string JoinNonEmpty(string a, string b)
    {
        // ("PC", "Windows") gives "PC · Windows". (null, "X") gives "X", ("A", "") gives "A", and
        // two nulls give an empty string.
        if (string.IsNullOrEmpty(a)) return b ?? string.Empty;
        return string.IsNullOrEmpty(b) ? a : a + " · " + b;
    }

    // An ended subscription: the account head, the card, the renew button,
    // the device and payment rows, and Выйти.
    private int ArrangeEnded(int width)
    {
        ProfileModel m = _model;
        int y = 0;

        int circle = S(HeadCircle);
        _monogram = new Rectangle((width - circle) / 2, y, circle, circle);
        y += circle + S(Gap);
        int emailH = LineHeight(Brand.FontHeadlineSmall);
        _email = new Rectangle(0, y, width, emailH);
        y += emailH + S(EntryGap);

        // The identity line is as tall as the larger of a body line and the copy button, so the
        // round button fits inside it.
        int iconH = Math.Max(LineHeight(Brand.FontBody), S(CopyButton));
        int iconSize = S(14);
        int verifiedW = TextWidth("Почта подтверждена", Brand.FontBody);
        int sepW = TextWidth(" · ", Brand.FontBody);
        int captionW = m.SupportCode != null
            ? TextWidth("Код поддержки ", Brand.FontBody) : 0;
        int codeW = m.SupportCode != null
            ? SpacedWidth(m.SupportCode, Brand.FontBody, S(1)) : 0;
        // The line's total width is summed first so the whole line can be centred: icon, gap and
        // verified text, plus the separator, caption, spaced code, gap and copy button only when
        // there is a support code.
        int lineW = iconSize + S(4) + verifiedW
            + (m.SupportCode != null
                ? sepW + captionW + codeW + S(4) + S(CopyButton) : 0);
        // A line wider than the control starts at 0 and has its bounds clamped to the width. The
        // pieces after it are still placed at their measured widths.
        int lineLeft = Math.Max(0, (width - lineW) / 2);
        _identityLine = new Rectangle(lineLeft, y, Math.Min(width, lineW), iconH);
        _verifiedIcon = new Rectangle(lineLeft, y + (iconH - iconSize) / 2, iconSize, iconSize);
        lineLeft = _verifiedIcon.Right + S(4);
        _verified = new Rectangle(lineLeft, y, verifiedW, iconH);
        lineLeft = _verified.Right;
        if (m.SupportCode != null)
        {
            lineLeft += sepW;
            _codeCaption = new Rectangle(lineLeft, y, captionW, iconH);
            lineLeft = _codeCaption.Right;
            _code = new Rectangle(lineLeft, y, codeW, iconH);
            _copyCode = new Rectangle(_code.Right + S(4),
                y + (iconH - S(CopyButton)) / 2, S(CopyButton), S(CopyButton));
            // The copied note runs from the copy button to the right edge of the control, not to a
            // padded edge.
            _copied = new Rectangle(_copyCode.Right,
                y, Math.Max(0, width - _copyCode.Right), iconH);
        }
        y += iconH;
        _identity = new Rectangle(0, 0, width, y);

        if (m.Card != null)
        {
            y += S(Badge);
            y = ArrangeCard(width, y);
        }

        // The renew button appears only when the subscription tile reports itself clickable. It
        // reuses _renew, so HitAt and Press treat it like the tiles page's button.
        ProfileSubscriptionTile ended = m.Subscription ?? new ProfileSubscriptionTile();
        if (ended.Clickable)
        {
            y += S(Pad);
            int buttonWidth = Math.Min(width, S(312));
            _renew = new Rectangle((width - buttonWidth) / 2, y, buttonWidth, S(44));
            y += _renew.Height;
        }

        // In this layout the devices row replaces the devices tile. Its Hit.DevicesAll routes
        // through the same Press case as the tile's entry.
        if (m.ShowDevices)
            _rows.Add(new Row { Hit = Hit.DevicesAll, Glyph = LineIcons.Glyph.MonitorSmartphone,
                Title = "Мои устройства", Subtitle = m.DevicesRowSubtitle,
                Value = m.DevicesRowValue, ValueWarn = m.DevicesRowWarn,
                Clickable = true });
        AddPaymentRows(m);
        // The rows tile is laid out only if at least one row was added. Otherwise _rowsTile stays
        // empty and PaintRows skips it.
        if (_rows.Count > 0)
        {
            y += S(Gap);
            y = ArrangeRows(width, y);
        }

        if (m.ShowSignOut)
        {
            y += S(Gap);
            // Sign-out is a centred quiet button, its label plus Gap on each side.
            int signOutW = TextWidth("Выйти", Brand.FontBody) + S(Gap) * 2;
            _signOut = new Rectangle((width - signOutW) / 2, y, signOutW, S(ButtonHeight));
            y += _signOut.Height;
        }
        return y;
    }

    private void AddPaymentRows(ProfileModel m)
    {
        // Each row appears only under its own flag. Billing draws a named glyph; payment history
        // draws ReceiptTextPath, because PaintRow prefers Svg when it is set.
        if (m.ShowBilling)
            _rows.Add(new Row { Hit = Hit.Billing, Glyph = LineIcons.Glyph.CreditCard,
                Title = "Оплата и карты", Clickable = true });
        if (m.ShowPayments)
            _rows.Add(new Row { Hit = Hit.Payments, Svg = ReceiptTextPath,
                Title = "История платежей", Clickable = true });
    }

    /// <summary>
    /// These path strings are handed to LineIcons.DrawSvg for the payment-history row, in the order
    /// listed.
    /// </summary>
    internal static readonly string[] ReceiptTextPath =
    {
        "M4 2v20l2-1 2 1 2-1 2 1 2-1 2 1 2-1 2 1V2l-2 1-2-1-2 1-2-1-2 1-2-1-2 1Z",
        "M14 8H8",
        "M16 12H8",
        "M13 16H8",
    };

    // The rows as one joined tile. The support-code row carries the code and
    // its copy button at its right edge.
    private int ArrangeRows(int width, int top)
    {
        int y = top;
        for (int i = 0; i < _rows.Count; i++)
        {
            Row row = _rows[i];
            // A row is 64 tall without a subtitle and 72 with one.
            int h = S(string.IsNullOrEmpty(row.Subtitle) ? 64 : 72);
            row.Bounds = new Rectangle(0, y, width, h);
            // Every row but the first draws a divider at its top edge, so the joined tile has a
            // line only between rows.
            row.Divider = i > 0;
            // Place tells TileRow.HoverPath which corners to round: one row is Single, and three
            // rows are First, Middle and Last.
            row.Place = _rows.Count == 1 ? TileRowPlace.Single
                : i == 0 ? TileRowPlace.First
                : i == _rows.Count - 1 ? TileRowPlace.Last : TileRowPlace.Middle;
            switch (row.Hit)
            {
            case Hit.Code:
            {
                int round = S(CopyButton);
                // The copy button sits at the row's right padding, shifted 4 outward. The spaced
                // code ends 4 before it. _copied is emptied, so the row shows only the check after
                // a copy, never the note.
                _copyCode = new Rectangle(width - S(Pad) - round + S(4), y + (h - round) / 2, round, round);
                int codeWidth = SpacedWidth(_model.SupportCode, Brand.FontBody, S(1));
                _code = new Rectangle(_copyCode.Left - S(4) - codeWidth, y, codeWidth, h);
                _copied = Rectangle.Empty;
                break;
            }
            // Clickable rows publish their bounds through the same fields the tiles page uses, so
            // HitAt, Press and PopoverAnchorBounds handle rows and entries alike.
            case Hit.DevicesAll: _devicesAll = row.Bounds; break;
            case Hit.Billing: _billing = row.Bounds; break;
            case Hit.Payments: _payments = row.Bounds; break;
            }
            y += h;
        }
        _rowsTile = new Rectangle(0, top, width, y - top);
        return y;
    }

    // The profile card - a paid subscription on Surface, an expiry on red, and
    // a calm line for the paths that carry no days figure.
    private int ArrangeCard(int width, int top)
    {
        // The card is laid out only when the model has one. Both callers check Card for null
        // first.
        ProfileCard card = _model.Card;
        int x = S(24);
        int right = width - S(16);
        int y = top + S(16);
        int rowH = S(32);

        // The chevron appears only on a clickable card. The refresh button is always placed, left
        // of the chevron or at the right edge, and the name takes the rest of the row to 8 short
        // of it.
        int arrow = card.Clickable ? S(16) : 0;
        if (arrow > 0)
            _cardChevron = new Rectangle(right - arrow, y + (rowH - arrow) / 2,
                arrow, arrow);

        int icon = S(32);
        _refresh = new Rectangle(
            (arrow > 0 ? _cardChevron.Left - S(4) : right) - icon, y, icon, icon);

        _cardName = new Rectangle(x, y, Math.Max(0, _refresh.Left - S(8) - x), rowH);
        y += rowH;

        y += S(MachineGap);
        int inner = Math.Max(0, right - S(8) - x);
        // Three bodies, in priority order: ended text with an alert icon and a note, a single calm
        // line when the card is not live, or the stats.
        if (card.Ended)
        {
            int iconSize = S(18);
            int textX = x + iconSize + S(8);
            int textW = Math.Max(0, x + inner - textX);
            int textH = TextHeight(card.EndedText, Brand.FontTitleLarge, textW, 0);
            int lineH = LineHeight(Brand.FontTitleLarge);
            // The alert icon is centred on the first line of the ended text, not on the whole
            // wrapped block.
            _endedIcon = new Rectangle(x, y + (lineH - iconSize) / 2, iconSize, iconSize);
            _endedText = new Rectangle(textX, y, textW, textH);
            y += textH + S(8);
            int noteH = TextHeight("Подключение вернётся сразу после оплаты", Brand.FontBody, inner, 0);
            _endedNote = new Rectangle(x, y, inner, noteH);
            y += noteH;
        }
        else if (!card.Live)
        {
            int calmH = LineHeight(Brand.FontBodyLarge);
            _calm = new Rectangle(x, y, inner, calmH);
            y += calmH;
        }
        else
        {
            y = ArrangeStats(x, y, inner);
        }

        y += S(CardPadBottom);
        // The card's bounds go into _sub. HitAt and SubscriptionClickable therefore treat the card
        // as the subscription surface, and PaintCard reads it back from there.
        _sub = new Rectangle(0, top, width, y - top);
        return y;
    }

    // The two stats: «Срок» and «Трафик». Side by side where the width holds
    // them, on a two:three split; one above the other below it.
    private int ArrangeStats(int left, int top, int inner)
    {
        ProfileModel m = _model;
        int labelH = LineHeight(Brand.FontBodySmall);
        int lineH = LineHeight(Brand.FontBodySmall);
        // The stats sit side by side only with traffic shown and an inner width of at least 396.
        // The left column takes 40 percent of the width left after the 32 gap: inner 480 gives 179
        // on the left and 269 on the right.
        bool twins = m.ShowTraffic && inner >= S(PairStatsFrom);
        int gap = S(Gap * 2);
        int leftW = twins ? (inner - gap) * 4 / 10 : inner;
        int y = top;
        _termLabel = new Rectangle(left, y, leftW, labelH);
        int figY = y + labelH + S(4);
        _termFigure = new Rectangle(left, figY, leftW, S(32));
        int bottom = figY + S(32);
        if (!string.IsNullOrEmpty(m.Card.TermSub))
        {
            _termSub = new Rectangle(left, bottom + S(8), leftW, lineH);
            bottom = _termSub.Bottom;
        }
        // Without traffic, only the term column is laid out. _statLabel stays empty, and PaintCard
        // uses that to skip the traffic stat.
        if (!m.ShowTraffic) return bottom;

        int x = twins ? left + leftW + gap : left;
        // When stacked, the traffic stat starts CardPadBottom below the term column. Side by side,
        // it shares the term's top.
        int statTop = twins ? top : bottom + S(CardPadBottom);
        int statWidth = twins ? inner - leftW - gap : inner;
        _statLabel = new Rectangle(x, statTop, statWidth, labelH);
        int statFig = statTop + labelH + S(4);
        _statFigure = new Rectangle(x, statFig, statWidth, S(32));
        statFig += S(32);
        if (m.TrafficFraction.HasValue)
        {
            statFig += S(8);
            _statBar = new Rectangle(x, statFig, statWidth, Math.Max(1, S(3)));
            statFig = _statBar.Bottom;
        }
        if (!string.IsNullOrEmpty(m.TrafficReset))
        {
            statFig += S(8);
            _statSub = new Rectangle(x, statFig, statWidth, lineH);
            statFig = _statSub.Bottom;
        }
        // The taller column sets the card's bottom.
        return Math.Max(bottom, statFig);
    }

    // ---- input ----

    // Which control lies under a client-area point.
    internal Hit HitAt(Point p, out int machine)
    {
        // Targets are tested from smallest to largest, and the first match wins. Buttons inside
        // the subscription tile beat the tile's own surface, which is tested last. Inside skips
        // empty rectangles, so targets from other layouts never match.
        machine = -1;
        ProfileSubscriptionTile sub = _model.Subscription ?? new ProfileSubscriptionTile();
        if (Inside(_signOut, p)) return Hit.SignOut;
        if (Inside(_copyCode, p)) return Hit.CopyCode;
        if (Inside(_code, p)) return Hit.Code;
        // Renew needs the subscription tile to be clickable as well as the pointer inside the
        // button. This check reads the subscription tile in every layout.
        if (sub.Clickable && Inside(_renew, p)) return Hit.Renew;
        if (Inside(_subRetry, p)) return Hit.Retry;
        if (Inside(_refresh, p)) return Hit.Refresh;
        if (Inside(_signIn, p)) return Hit.SignIn;
        if (Inside(_register, p)) return Hit.Register;
        if (Inside(_devicesRetry, p)) return Hit.DevicesRetry;
        if (Inside(_devicesAll, p)) return Hit.DevicesAll;
        if (Inside(_addDevice, p)) return Hit.AddDevice;
        if (Inside(_billing, p)) return Hit.Billing;
        if (Inside(_payments, p)) return Hit.Payments;
        if (Inside(_devicesHeader, p)) return Hit.DevicesHeader;
        // Machine cells are tested in order, and the first one containing the point reports its
        // index.
        for (int i = 0; i < _machines.Count; i++)
            if (_machines[i].Contains(p)) { machine = i; return Hit.Machine; }
        // The subscription tile's whole surface opens the renewal where it
        // leads anywhere.
        if (SubscriptionClickable() && Inside(_sub, p)) return Hit.Subscription;
        return Hit.None;
    }

    // Whether the subscription tile's surface leads anywhere - the tiles page
    // asks the subscription tile, the other pages the card.
    private bool SubscriptionClickable()
    {
        // The tiles page asks the subscription tile. The guest and ended pages ask the card, whose
        // bounds sit in _sub there. A missing tile or card counts as not clickable.
        if (_model.Layout != ProfileLayout.Guest && _model.Layout != ProfileLayout.Ended)
            return _model.Subscription != null && _model.Subscription.Clickable;
        return _model.Card != null && _model.Card.Clickable;
    }

    private static bool Inside(Rectangle r, Point p)
    {
        // A rectangle with no width or no height never contains a point, so a cleared target is
        // inert.
        return r.Width > 0 && r.Height > 0 && r.Contains(p);
    }

    // Everything but empty space, the support code and the machine cells
    // opens on a click.
    private static bool Clickable(Hit hit)
    {
        // This decides the hand cursor and whether a press is recorded. Because Code and Machine
        // are excluded, they show tooltips only and Press is never reached for them from the
        // mouse.
        return hit != Hit.None && hit != Hit.Code && hit != Hit.Machine;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int machine;
        Hit hit = HitAt(e.Location, out machine);
        // The cursor is assigned only when it changes.
        Cursor cursor = Clickable(hit) ? Cursors.Hand : Cursors.Default;
        if (Cursor != cursor) Cursor = cursor;
        // The tooltip text and a repaint change only when the target or the machine index changes,
        // not on every move.
        if (hit != _hover || machine != _hoverMachine)
        {
            _hover = hit;
            _hoverMachine = machine;
            _tip.SetToolTip(this, TipFor(hit, machine));
            Invalidate();
        }
    }

    // The tooltips: the support code, its copy button, refresh, the
    // subscription action and the machine cells.
    internal string TipFor(Hit hit, int machine)
    {
        // The subscription surface and the renew button share the action label as their tip. A
        // missing subscription gives null.
        switch (hit)
        {
        case Hit.Code:
            return "Назовите его в поддержке — по нему мы найдём вашу подписку";
        case Hit.CopyCode:
            return _model.SupportCopied ? "Скопировано" : "Скопировать";
        case Hit.Refresh:
            return "Обновить";
        case Hit.Subscription:
        case Hit.Renew:
            return _model.Subscription != null ? _model.Subscription.ActionLabel : null;
        case Hit.Machine:
        {
            // The machine's tip, where it has one.
            if (machine >= 0 && machine < _model.Machines.Count)
            {
                // The index is checked against the model's list before it is used. An empty tip
                // from MachineTip becomes null.
                string tip = ProfileTileTexts.MachineTip(_model.Machines[machine]);
                if (tip.Length != 0) return tip;
            }
            return null;
        }
        default:
            return null;
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving always restores the default cursor. State is cleared and repainted only if
        // something was hovered or pressed.
        Cursor = Cursors.Default;
        if (_hover != Hit.None || _pressed != Hit.None)
        {
            _hover = Hit.None;
            _hoverMachine = -1;
            _pressed = Hit.None;
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            int machine;
            Hit hit = HitAt(e.Location, out machine);
            // A press on a non-clickable target stores None, so it neither draws as pressed nor
            // fires on release.
            _pressed = Clickable(hit) ? hit : Hit.None;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Hit pressed = _pressed;
        _pressed = Hit.None;
        Invalidate();
        int machine;
        // The pressed target is cleared before the check. An action fires only when a left release
        // lands on the same target as the press; dragging off and releasing elsewhere cancels it.
        if (e.Button == MouseButtons.Left && pressed != Hit.None && HitAt(e.Location, out machine) == pressed)
            Press(pressed);
    }

    internal void Press(Hit hit)
    {
        // Each case reads its event only while its rectangle has width, so a direct call cannot
        // fire an action absent from the current layout. Subscription and Renew both raise
        // RenewClicked, and DevicesHeader and DevicesAll both raise DevicesClicked. Hit.Code,
        // Hit.Machine and Hit.None do nothing.
        switch (hit)
        {
        case Hit.SignOut:
        {
            var h = _signOut.Width > 0 ? SignOutClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }
        case Hit.CopyCode:
        {
            var h = _copyCode.Width > 0 ? CopyCodeClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }

        // The whole subscription tile opens the renewal where it leads anywhere.
        case Hit.Subscription:
        {
            // The subscription surface fires only when the model marks it clickable and a tile or
            // card was laid out.
            var h = SubscriptionClickable() && _sub.Width > 0
                ? RenewClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }
        case Hit.Renew:
        {
            var h = (_model.Subscription ?? new ProfileSubscriptionTile()).Clickable
                && _renew.Width > 0 ? RenewClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }
        case Hit.Retry:
        {
            var h = _subRetry.Width > 0 ? RetryClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }
        case Hit.Refresh:
        {
            var h = _refresh.Width > 0 ? RefreshClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }
        case Hit.SignIn:
        {
            var h = _signIn.Width > 0 ? SignInClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }
        case Hit.Register:
        {
            var h = _register.Width > 0 ? RegisterClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }

        case Hit.DevicesHeader:
        {
            var h = _devicesHeader.Width > 0 ? DevicesClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }

        case Hit.DevicesAll:
        {
            var h = _devicesAll.Width > 0 ? DevicesClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }

        case Hit.DevicesRetry:
        {
            var h = _devicesRetry.Width > 0 ? DevicesRetryClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }

        case Hit.AddDevice:
        {
            var h = _addDevice.Width > 0 ? AddDeviceClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }

        case Hit.Billing:
        {
            var h = _billing.Width > 0 ? BillingClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }

        case Hit.Payments:
        {
            var h = _payments.Width > 0 ? PaymentsClicked : null;
            if (h != null) h(this, EventArgs.Empty);
            break;
        }
        }
    }

    // Screenshot aid - paint the tile as hovered without synthesizing a pointer move.
    internal void ForceHover(Hit hit)
    {
        // This sets only the hovered target. The machine index, the tooltip and the cursor are
        // left unchanged.
        _hover = hit;
        Invalidate();
    }

    // ---- painting ----

    protected override void OnPaint(PaintEventArgs e)
    {
        // Painting uses the same layout switch as Arrange and draws only from the rectangles
        // Arrange left. Its output therefore matches the hit targets as long as Arrange ran after
        // the last Apply.
        Graphics g = e.Graphics;
        Brand.PrepareGraphics(g);
        g.Clear(BackColor);
        switch (_model.Layout)
        {
        case ProfileLayout.Guest: PaintGuest(g); break;
        case ProfileLayout.Ended: PaintEnded(g); break;
        default: PaintTiles(g); break;
        }
    }

    // A corner radius in device pixels for a design radius.
    private float Radius(int design)
    {
        return S(design);
    }

    private static RectangleF Surface(Rectangle r)
    {
        // The shape is moved half a pixel inward and made one pixel smaller, so an antialiased
        // rounded edge stays inside r.
        return new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
    }

    private void PaintTile(Graphics g, Rectangle r, Color fill)
    {
        Brand.FillRounded(g, Surface(r), Radius(18), fill);
    }

    // The accent gradient of the hero subscription tile.
    private void PaintHeroSurface(Graphics g, Rectangle r)
    {
        Brand.FillRoundedGradient(g, Surface(r), Radius(18),
            Brand.HeroGradientFrom, Brand.HeroGradientTo, HeroAngle);
    }

    private void PaintBadge(Graphics g, Rectangle r, LineIcons.Glyph glyph, Color fill, Color ink)
    {
        if (r.Width <= 0) return;
        Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height),
            Radius(InsetRadius), fill);
        // The glyph keeps the design ratio of BadgeIcon to Badge, half the badge: a 48-pixel badge
        // gets a 24-pixel icon.
        float icon = r.Width * BadgeIcon / (float)Badge;
        LineIcons.Draw(g, glyph, new RectangleF(r.X + (r.Width - icon) / 2f,
            r.Y + (r.Height - icon) / 2f, icon, icon), ink);
    }

    private static void DrawLine(Graphics g, string text, Font font, Rectangle r, Color color, Color back)
    {
        if (string.IsNullOrEmpty(text) || r.Width <= 0) return;
        // The text is single-line, vertically centred and elided at the end, with no prefix
        // handling, so an ampersand draws as itself.
        TextRenderer.DrawText(g, text, font, r, color, back,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private static void DrawLineRight(Graphics g, string text, Font font, Rectangle r, Color color, Color back)
    {
        if (string.IsNullOrEmpty(text) || r.Width <= 0) return;
        TextRenderer.DrawText(g, text, font, r, color, back,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right
            | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            | TextFormatFlags.NoPadding);
    }

    private static void DrawWrapped(Graphics g, string text, Font font, Rectangle r, Color color, Color back)
    {
        // Wrapping flags come from ContentView.FlagsFor with the slot's width, the same helper
        // family the layout used to measure this height.
        if (string.IsNullOrEmpty(text) || r.Width <= 0 || r.Height <= 0) return;
        // The layout's measure, so a string that overflows it is elided.
        TextRenderer.DrawText(g, text, font, r, color, back,
            ContentView.FlagsFor(text, font, r.Width) | TextFormatFlags.Default
            | TextFormatFlags.EndEllipsis);
    }

    private static void DrawWrappedCenter(Graphics g, string text, Font font, Rectangle r, Color color, Color back)
    {
        if (string.IsNullOrEmpty(text) || r.Width <= 0 || r.Height <= 0) return;
        TextRenderer.DrawText(g, text, font, r, color, back,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
            | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }

    private static void DrawCentered(Graphics g, string text, Font font, Rectangle r, Color color, Color back)
    {
        // Unlike the others, this one draws even when the text is null or the rectangle is empty;
        // null becomes an empty string.
        TextRenderer.DrawText(g, text ?? string.Empty, font, r, color, back,
            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
            | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private static void DrawSpaced(Graphics g, string text, Font font, Rectangle r, Color color, Color back, int spacing)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Characters are drawn one at a time, with spacing between them, so the support code is
        // letter-spaced.
        int x = r.X;
        foreach (char c in text)
        {
            string glyph = c.ToString();
            int width = TextRenderer.MeasureText(g, glyph, font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // Drawing stops at the first character that would pass the slot's right edge by more
            // than a pixel. The code is cut short with no ellipsis.
            if (x + width > r.Right + 1) break;
            // Each character gets two extra pixels of width so its side bearing is not clipped.
            TextRenderer.DrawText(g, glyph, font, new Rectangle(x, r.Y, width + 2, r.Height),
                color, back,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x += width + spacing;
        }
    }

    // ---- the page tiles mode ----

    private void PaintTiles(Graphics g)
    {
        // A tile is painted only if Arrange gave it width, so tiles hidden by model flags are
        // skipped.
        if (_identity.Width > 0) PaintIdentity(g);
        if (_sub.Width > 0) PaintSubscription(g);
        if (_traffic.Width > 0) PaintTraffic(g);
        if (_devices.Width > 0) PaintDevices(g);
        if (_payment.Width > 0) PaintPayment(g);
    }

    private void PaintIdentity(Graphics g)
    {
        ProfileModel m = _model;
        Color back = Brand.Surface;
        PaintTile(g, _identity, back);
        using (SolidBrush monogram = new SolidBrush(Brand.Inset))
            g.FillEllipse(monogram, new RectangleF(_monogram.X, _monogram.Y,
                _monogram.Width, _monogram.Height));
        // The monogram is drawn on the Inset colour so the text background matches the circle, not
        // the tile.
        DrawCentered(g, m.Monogram, Brand.FontTitleMedium, _monogram, Brand.Text, Brand.Inset);

        DrawLine(g, m.Email, Brand.FontTitleMedium, _email, Brand.Text, back);
        LineIcons.Draw(g, LineIcons.Glyph.CircleCheck, new RectangleF(_verifiedIcon.X,
            _verifiedIcon.Y, _verifiedIcon.Width, _verifiedIcon.Height), Brand.Success);
        DrawLine(g, "Почта подтверждена", Brand.FontBody, _verified, Brand.TextMuted, back);

        if (_signOut.Width > 0) PaintQuiet(g, _signOut, "Выйти", Hit.SignOut, back);
        if (_codeCaption.Width > 0)
        {
            DrawLine(g, "Код поддержки", Brand.FontBody, _codeCaption,
                Brand.TextMuted, back);
            PaintCode(g, Brand.FontBodySemibold, Brand.Text, back);
        }
    }

    // A flat button without fill at rest - hover and press fill it.
    private void PaintQuiet(Graphics g, Rectangle r, string label, Hit hit, Color back)
    {
        Color fill = back;
        // At rest the label is drawn on the caller's background. Hover or press adds a rounded
        // fill and redraws the label on it.
        if (_hover == hit || _pressed == hit)
        {
            fill = FlatButton.QuietFill(_hover == hit, _pressed == hit);
            Brand.FillRounded(g, Surface(r), Radius(InsetRadius), fill);
        }
        DrawCentered(g, label, Brand.FontBody, r, Brand.TextMuted, fill);
    }

    // The support code with its copy button; once the code is copied the
    // button shows a check and the copied note follows it.
    private void PaintCode(Graphics g, Font font, Color color, Color back)
    {
        ProfileModel m = _model;
        DrawSpaced(g, m.SupportCode, font, _code, color, back, S(1));
        if (_copyCode.Width <= 0) return;
        // The round hover fill deepens to NavSelected while pressed.
        if (_hover == Hit.CopyCode || _pressed == Hit.CopyCode)
            using (SolidBrush brush = new SolidBrush(
                _pressed == Hit.CopyCode ? Brand.NavSelected : Brand.Inset))
                g.FillEllipse(brush, new RectangleF(_copyCode.X, _copyCode.Y,
                    _copyCode.Width, _copyCode.Height));
        int glyph = S(14);
        LineIcons.Draw(g, m.SupportCopied ? LineIcons.Glyph.Check : LineIcons.Glyph.Copy,
            new RectangleF(_copyCode.X + (_copyCode.Width - glyph) / 2f,
                _copyCode.Y + (_copyCode.Height - glyph) / 2f, glyph, glyph),
            m.SupportCopied ? Brand.Success : Brand.TextMuted);
        // After a copy the icon turns into a green check. The note is drawn only where a copied
        // slot exists, which the rows layout leaves empty.
        if (m.SupportCopied && _copied.Width > 0)
            DrawLine(g, "Скопировано", Brand.FontBodySmall, _copied, Brand.Success, back);
    }

    // The subscription tile - on the hero gradient, with white text, where
    // the tile is a hero; on Surface, with muted text, otherwise.
    private void PaintSubscription(Graphics g)
    {
        ProfileSubscriptionTile sub = _model.Subscription ?? new ProfileSubscriptionTile();
        bool hero = sub.Hero;
        // The hover tint applies only to a clickable tile, matching the check HitAt uses before it
        // reports Subscription.
        bool activeHover = sub.Clickable && (_hover == Hit.Subscription || _pressed == Hit.Subscription);
        Color back;
        if (hero)
        {
            PaintHeroSurface(g, _sub);
            // On the gradient, hover is a translucent white overlay: alpha 20 on hover and 36
            // while pressed.
            if (activeHover)
                Brand.FillRounded(g, Surface(_sub), Radius(18), Color.FromArgb(
                    _pressed == Hit.Subscription ? 36 : 20, Color.White));
            // This mid-gradient colour serves as the text background on the hero tile. The hero
            // text helpers ignore it, but the retry and renew paths still use it.
            back = Brand.Mix(Brand.HeroGradientFrom, Brand.HeroGradientTo, 0.35);
        }
        else
        {
            // Off the gradient, the tile tints toward the accent, by 3.5 percent on hover and 7
            // percent while pressed.
            back = activeHover ? Brand.Mix(Brand.Surface, Brand.Accent,
                _pressed == Hit.Subscription ? 0.07 : 0.035) : Brand.Surface;
            PaintTile(g, _sub, back);
        }

        PaintBadge(g, _subBadge, LineIcons.Glyph.CalendarClock,
            hero ? Color.FromArgb(41, Color.White) : Brand.Inset, hero ? Color.White : Brand.TextMuted);
        DrawLineOn(g, "Подписка", Brand.FontBody, _subCaption,
            hero ? Color.White : Brand.TextMuted, hero, back);
        if (_subArrow.Width > 0)
            LineIcons.Draw(g, LineIcons.Glyph.ArrowUpRight,
                new RectangleF(_subArrow.X, _subArrow.Y, _subArrow.Width,
                    _subArrow.Height), hero ? Color.White : Brand.Accent);

        if (sub.HasDays)
        {
            if (hero) DrawRunsOnHero(g, _subFigure, sub.DaysNumber, " " + sub.DaysUnit);
            else TextRuns.Draw(g, _subFigure,
                new[] { sub.DaysNumber, " " + sub.DaysUnit },
                new[] { Brand.FontFigure, Brand.FontBody },
                new[] { Brand.Text, Brand.TextMuted });
            DrawWrappedOn(g, sub.Line, Brand.FontBody, _subLine,
                hero ? Brand.OnHeroMuted : Brand.TextMuted, hero, back);
        }
        else
        {
            DrawWrappedOn(g, sub.Big, sub.BigQuiet ? Brand.FontBody : Brand.FontFigureSmall,
                _subBig, hero ? Color.White : Brand.TextMuted, hero, back);
            if (_subNote.Width > 0)
                DrawWrappedOn(g, sub.Note, Brand.FontBodySmall, _subNote,
                    sub.NoteIsError ? Brand.Danger
                    : hero ? Brand.OnHeroMuted : Brand.TextMuted, hero, back);
            if (_subRetry.Width > 0)
            {
                Color fill = back;
                // The retry fill appears only on hover or press, mixing accent into Surface at 6
                // or 12 percent. At rest the label sits on the tile's own background.
                if (_hover == Hit.Retry || _pressed == Hit.Retry)
                {
                    fill = Brand.Mix(Brand.Surface, Brand.Accent,
                        _pressed == Hit.Retry ? 0.12 : 0.06);
                    Brand.FillRounded(g, Surface(_subRetry), Radius(8), fill);
                }
                DrawLine(g, "Повторить", Brand.FontBodySemibold,
                    new Rectangle(_subRetry.X + S(MachineGap), _subRetry.Y,
                        Math.Max(0, _subRetry.Width - S(MachineGap)), _subRetry.Height),
                    Brand.Accent, fill);
            }
        }
        if (_renew.Width > 0) PaintRenew(g, hero, sub.ActionLabel, back);
    }

    // Text on either fill; on the gradient it is drawn without a background colour.
    private static void DrawLineOn(Graphics g, string text, Font font, Rectangle r, Color color, bool hero, Color back)
    {
        if (!hero) { DrawLine(g, text, font, r, color, back); return; }
        if (string.IsNullOrEmpty(text) || r.Width <= 0) return;
        TextRenderer.DrawText(g, text, font, r, color,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private static void DrawWrappedOn(Graphics g, string text, Font font, Rectangle r, Color color, bool hero, Color back)
    {
        if (!hero) { DrawWrapped(g, text, font, r, color, back); return; }
        if (string.IsNullOrEmpty(text) || r.Width <= 0 || r.Height <= 0) return;
        TextRenderer.DrawText(g, text, font, r, color,
            ContentView.FlagsFor(text, font, r.Width) | TextFormatFlags.Default
            | TextFormatFlags.EndEllipsis);
    }

    // The days figure on the gradient - the number in white, its unit muted.
    private static void DrawRunsOnHero(Graphics g, Rectangle slot, string number, string unit)
    {
        TextRuns.Draw(g, slot,
            new[] { number, unit },
            new[] { Brand.FontFigure, Brand.FontBody },
            new[] { Color.White, Brand.OnHeroMuted });
    }

    // The renew action - white on the gradient, accent-soft elsewhere.
    private void PaintRenew(Graphics g, bool hero, string label, Color back)
    {
        RectangleF rect = Surface(_renew);
        float radius = Radius(InsetRadius);
        bool pressed = _pressed == Hit.Renew;
        bool hover = _hover == Hit.Renew;
        Color fill;
        // The hero button is white, blends halfway to AccentSoft on hover, and is AccentSoft when
        // pressed. Elsewhere it is AccentSoft, darkened 4 or 8 percent.
        if (hero)
            fill = pressed ? Brand.AccentSoft
                : hover ? Brand.Mix(Color.White, Brand.AccentSoft, 0.50) : Color.White;
        else
            fill = pressed ? Brand.Darken(Brand.AccentSoft, 0.08)
                : hover ? Brand.Darken(Brand.AccentSoft, 0.04) : Brand.AccentSoft;
        Brand.FillRounded(g, rect, radius, fill);
        DrawCentered(g, label, Brand.FontBodySemibold, _renew, Brand.Accent, fill);
    }

    // Трафик - the figure, the bar and the reset line.
    private void PaintTraffic(Graphics g)
    {
        ProfileModel m = _model;
        Color back = Brand.Surface;
        PaintTile(g, _traffic, back);
        PaintBadge(g, _trafficBadge, LineIcons.Glyph.Gauge, Brand.Inset, Brand.TextMuted);
        DrawLine(g, "Трафик", Brand.FontBody, _trafficCaption, Brand.TextMuted, back);
        TextRuns.Draw(g, _trafficFigure,
            new[] { m.TrafficPrefix, m.TrafficNumber, m.TrafficSuffix },
            new[] { Brand.FontBody, Brand.FontFigure, Brand.FontBody },
            new[] { Brand.TextMuted, Brand.Text, Brand.TextMuted });
        PaintBar(g, _trafficBar, m.TrafficFraction);
        DrawLine(g, m.TrafficReset, Brand.FontBodySmall, _trafficReset, Brand.TextMuted, back);
    }

    private static void PaintBar(Graphics g, Rectangle r, double? fraction)
    {
        if (r.Width <= 0 || !fraction.HasValue) return;
        RectangleF bar = new RectangleF(r.X, r.Y, r.Width, r.Height);
        float radius = bar.Height / 2f;
        Brand.FillRounded(g, bar, radius, Brand.Track);
        // The fraction is clamped to 0 through 1. The accent part is drawn only when it is at
        // least as wide as the bar is tall, so the half-height radius never folds: on a 300-by-3
        // bar, 0.005 gives 1.5 and shows only the track, while 0.5 gives 150.
        float fill = (float)(bar.Width * Math.Max(0d, Math.Min(1d, fraction.Value)));
        if (fill >= bar.Height)
            Brand.FillRounded(g, new RectangleF(bar.X, bar.Y, fill, bar.Height),
                radius, Brand.Accent);
    }

    // Мои устройства - the account's machines. The header row is a click
    // target of its own with its own hover, and «Управлять устройствами» is a
    // full-width inset entry under the machines.
    private void PaintDevices(Graphics g)
    {
        ProfileModel m = _model;
        Color back = Brand.Surface;
        PaintTile(g, _devices, back);
        // The tile background does not take the entry hover; only the header
        // row's own bounds carry it.
        Color actionsBack = back;
        if (_hover == Hit.DevicesHeader || _pressed == Hit.DevicesHeader)
        {
            // The header's hover fill grows 8 pixels sideways and 4 up and down beyond the header
            // row. Its colour becomes the background for the caption and count text.
            Rectangle headerInset = Rectangle.Inflate(_devicesHeader, S(8), S(4));
            actionsBack = _pressed == Hit.DevicesHeader ? Brand.NavSelected : Brand.Inset;
            Brand.FillRounded(g, Surface(headerInset), Radius(InsetRadius), actionsBack);
        }

        // While the header is lit, the badge switches to the hover inset so it stays distinct from
        // the Inset-coloured fill behind it.
        PaintBadge(g, _devicesBadge, LineIcons.Glyph.MonitorSmartphone,
            actionsBack == back ? Brand.Inset
                : TileRow.HoverInset(Brand.Inset), Brand.TextMuted);
        DrawLine(g, "Мои устройства", Brand.FontBody, _devicesCaption, Brand.TextMuted, actionsBack);
        if (_devicesCount.Width > 0)
            DrawLineRight(g, ProfileTileTexts.OnlineOf(m.DevicesOnline, m.Machines.Count),
                Brand.FontBody, _devicesCount, Brand.TextMuted, actionsBack);
        switch (m.DevicesState)
        {
        case ProfileDevicesState.Loading:
            DrawLine(g, "Загружаем…", Brand.FontBody, _devicesText, Brand.TextMuted, back);
            break;
        case ProfileDevicesState.Empty:
            DrawLine(g, "Пока нет данных об устройствах", Brand.FontBody, _devicesText, Brand.TextMuted, back);
            break;
        case ProfileDevicesState.Failed:
            DrawLine(g, "Не удалось загрузить список устройств", Brand.FontBody, _devicesText, Brand.TextMuted, back);
            if (_devicesRetry.Width > 0)
            {
                // The retry button rests on the tile's fill.
                Color retryFill = back;
                if (_hover == Hit.DevicesRetry || _pressed == Hit.DevicesRetry)
                {
                    retryFill = Brand.Mix(Brand.Surface, Brand.Accent,
                        _pressed == Hit.DevicesRetry ? 0.12 : 0.06);
                    Brand.FillRounded(g, Surface(_devicesRetry), Radius(8), retryFill);
                }
                DrawCentered(g, "Повторить", Brand.FontBodySemibold,
                    _devicesRetry, Brand.Accent, retryFill);
            }
            break;
        default:
            // The list state falls into the default case. Cells are painted up to whichever is
            // shorter, the laid-out cells or the model's machines.
            for (int i = 0; i < _machines.Count && i < m.Machines.Count; i++)
                PaintMachine(g, i, m.Machines[i], back);
            break;
        }
        PaintEntry(g, _devicesAll, _devicesAllLabel, Hit.DevicesAll);
    }

    private void PaintMachine(Graphics g, int index, AppDeviceInfo device, Color back)
    {
        bool online = device != null && device.AppOnline;
        PaintBadge(g, _machineBadges[index], MachineGlyph(device), Brand.Inset,
            online ? Brand.Text : Brand.TextMuted);
        if (online)
        {
            // The badge corner: a cutout then the dot, just past its corner.
            int d = S(OnlineDot);
            int cut = Math.Max(1, S(2));
            // The dot overhangs the badge's top-right corner by 2. At 96 dpi, an 8 dot with a cut
            // of 2 sits at Right−6, Top−2, and a 12-wide ring of the tile colour behind it
            // separates it from the badge.
            int x = _machineBadges[index].Right - d + S(2);
            int y = _machineBadges[index].Top - S(2);
            using (SolidBrush cutout = new SolidBrush(back))
            using (SolidBrush dot = new SolidBrush(Brand.Success))
            {
                g.FillEllipse(cutout, x - cut, y - cut, d + cut * 2, d + cut * 2);
                g.FillEllipse(dot, x, y, d, d);
            }
        }
        DrawLine(g, ProfileTileTexts.MachineTitle(device), Brand.FontBodySemibold,
            _machineTitles[index], Brand.Text, back);
        // The state text turns green when the machine is online, and so does the second run of the
        // current machine's line.
        string state = ProfileTileTexts.MachineState(device, _model.NowLocal);
        Rectangle stateBounds = _machineStates[index];
        // The current machine says so before its state.
        if (device != null && device.IsCurrent)
        {
            TextRuns.Draw(g, stateBounds,
                new[] { "Этот компьютер · ", state },
                new[] { Brand.FontBodySmall, Brand.FontBodySmall },
                new[] { Brand.TextMuted, online ? Brand.Success : Brand.TextMuted });
        }
        else
            DrawLine(g, state, Brand.FontBodySmall, stateBounds, online ? Brand.Success : Brand.TextMuted, back);
    }

    // The type icon a machine cell is drawn with: a phone, a TV or a
    // computer; any other kind draws the computer.
    internal static LineIcons.Glyph MachineGlyph(AppDeviceInfo device)
    {
        // Phone and TV kinds get their own glyphs. Any other kind, including a null device if
        // KindOf accepts it, gets the laptop.
        switch (ProfileTileTexts.KindOf(device))
        {
        case ProfileTileTexts.MachineKind.Phone: return LineIcons.Glyph.Smartphone;
        case ProfileTileTexts.MachineKind.Tv: return LineIcons.Glyph.Tv;
        default: return LineIcons.Glyph.Laptop;
        }
    }

    // An entry: the inset fill, its label and a chevron. It lifts to the hover
    // inset and deepens to NavSelected when pressed.
    private void PaintEntry(Graphics g, Rectangle r, string label, Hit hit)
    {
        if (r.Width <= 0) return;
        // The press colour takes precedence over the hover colour.
        Color fill = _pressed == hit ? Brand.NavSelected
            : _hover == hit ? TileRow.HoverInset(Brand.Inset) : Brand.Inset;
        Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height),
            Radius(InsetRadius), fill);
        int gap = S(MachineGap);
        int chevron = S(16);
        LineIcons.Draw(g, LineIcons.Glyph.ChevronRight,
            new RectangleF(r.Right - gap - chevron, r.Y + (r.Height - chevron) / 2f,
                chevron, chevron), Brand.TextMuted);
        // The label stops S(8) short of the chevron and is elided if longer.
        DrawLine(g, label, Brand.FontBody,
            new Rectangle(r.X + gap, r.Y,
                Math.Max(0, r.Width - gap * 2 - chevron - S(8)), r.Height), Brand.Text, fill);
    }

    // Оплата - the two entries, then the auto-renew state as one muted line of
    // its own where there is one.
    private void PaintPayment(Graphics g)
    {
        Color back = Brand.Surface;
        PaintTile(g, _payment, back);
        PaintBadge(g, _paymentBadge, LineIcons.Glyph.Wallet, Brand.Inset, Brand.TextMuted);
        DrawLine(g, "Оплата", Brand.FontBody, _paymentCaption, Brand.TextMuted, back);
        PaintEntry(g, _billing, "Оплата и карты", Hit.Billing);
        PaintEntry(g, _payments, "История платежей", Hit.Payments);
        // DrawLine draws nothing for an empty auto-renew text, matching the empty rectangle
        // ArrangePayment leaves for it.
        DrawLine(g, _model.AutoRenewRow, Brand.FontBodySmall, _autoRenewRow, Brand.TextMuted, back);
    }

    // ---- the quiet-board mode ----

    private void PaintGuest(Graphics g)
    {
        Color back = BackColor;
        // The badge, sign-in and register buttons are drawn only when laid out. The two fixed
        // texts always draw into their slots.
        if (_signInBadge.Width > 0)
            GlyphCircle.Draw(g, _signInBadge, LineIcons.Glyph.UserRound, GlyphTone.Surface);
        DrawWrappedCenter(g, "Войдите или создайте аккаунт", Brand.FontHeadlineSmall, _signInTitle,
            Brand.Text, back);
        DrawWrappedCenter(g, "Тогда подписка будет на всех ваших устройствах и вернётся после переустановки Windows",
            Brand.FontBody, _signInBody, Brand.TextMuted, back);
        if (_signIn.Width > 0) PaintPrimary(g, _signIn, "Войти", Hit.SignIn);
        if (_register.Width > 0) PaintLink(g, _register, "Создать аккаунт", Hit.Register, back);

        PaintCard(g);
        PaintRows(g);
    }

    private void PaintEnded(Graphics g)
    {
        ProfileModel m = _model;
        Color back = BackColor;
        using (SolidBrush brush = new SolidBrush(Brand.Surface))
            g.FillEllipse(brush, new RectangleF(_monogram.X, _monogram.Y,
                _monogram.Width, _monogram.Height));
        DrawCentered(g, m.Monogram, Brand.FontHeadlineSmall, _monogram, Brand.Text, Brand.Surface);
        DrawCentered(g, m.Email, Brand.FontHeadlineSmall, _email, Brand.Text, back);

        // The verified mark, then the support code with its copy button.
        if (_verifiedIcon.Width > 0)
        {
            LineIcons.Draw(g, LineIcons.Glyph.CircleCheck, new RectangleF(_verifiedIcon.X,
                _verifiedIcon.Y, _verifiedIcon.Width, _verifiedIcon.Height), Brand.Success);
            DrawLine(g, "Почта подтверждена", Brand.FontBody, _verified, Brand.TextMuted, back);
        }
        if (_codeCaption.Width > 0)
        {
            // The dot is centred in the sepW gap that ArrangeEnded reserved between the verified
            // text and the caption.
            DrawCentered(g, "·", Brand.FontBody,
                new Rectangle(_verified.Right, _codeCaption.Y,
                    Math.Max(0, _codeCaption.Left - _verified.Right), _codeCaption.Height),
                Brand.TextMuted, back);
            DrawLine(g, "Код поддержки", Brand.FontBody, _codeCaption, Brand.TextMuted, back);
            PaintCode(g, Brand.FontBody, Brand.TextMuted, back);
        }

        PaintCard(g);
        if (_renew.Width > 0)
        {
            ProfileSubscriptionTile sub = m.Subscription ?? new ProfileSubscriptionTile();
            PaintPrimary(g, _renew, sub.ActionLabel, Hit.Renew);
        }
        PaintRows(g);
        if (_signOut.Width > 0) PaintQuiet(g, _signOut, "Выйти", Hit.SignOut, back);
    }

    private void PaintPrimary(Graphics g, Rectangle r, string label, Hit hit)
    {
        // Pressed darkens the accent by 12 percent and hover lightens it by 6 percent. The label
        // is white in every state.
        Color fill = _pressed == hit ? Brand.Darken(Brand.Accent, 0.12)
            : _hover == hit ? Brand.Lighten(Brand.Accent, 0.06) : Brand.Accent;
        Brand.FillRounded(g, Surface(r), Radius(InsetRadius), fill);
        DrawCentered(g, label, Brand.FontButton, r, Color.White, fill);
    }

    private void PaintLink(Graphics g, Rectangle r, string label, Hit hit, Color back)
    {
        Color color = _pressed == hit ? Brand.Darken(Brand.Accent, 0.12) : Brand.Accent;
        DrawCentered(g, label, Brand.FontBodySemibold, r, color, back);
        if (_hover == hit)
        {
            int width = TextRenderer.MeasureText(g, label, Brand.FontBodySemibold,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // The underline is as wide as the measured label and centred in the rectangle, drawn
            // one pixel above the bottom of a font-height band around the centre.
            float y = r.Y + r.Height / 2f + Brand.FontBodySemibold.Height / 2f - 1f;
            using (Pen pen = new Pen(color, 1f))
                g.DrawLine(pen, r.X + (r.Width - width) / 2f, y,
                    r.X + (r.Width + width) / 2f, y);
        }
    }

    // The profile card.
    private void PaintCard(Graphics g)
    {
        ProfileCard card = _model.Card;
        // Drawing needs both a card and the bounds ArrangeCard wrote into _sub.
        if (card == null || _sub.Width <= 0) return;
        bool rowHover = card.Clickable && (_hover == Hit.Subscription || _pressed == Hit.Subscription);
        Color back = card.Ended ? Brand.DangerSoft : Brand.Surface;
        // An ended card sits on DangerSoft, and any other card on Surface. Hover on a clickable
        // card mixes text colour in at 2.5 percent, or 5 percent while pressed.
        Color fill = rowHover ? Brand.Mix(back, Brand.Text,
            _pressed == Hit.Subscription ? 0.05 : 0.025) : back;
        Brand.FillRounded(g, Surface(_sub), Radius(14), fill);

        DrawLine(g, card.Name, Brand.FontTitleMedium, _cardName, Brand.Text, fill);

        if (_refresh.Width > 0)
        {
            if (_hover == Hit.Refresh || _pressed == Hit.Refresh)
                using (SolidBrush brush = new SolidBrush(Brand.Mix(fill, Brand.Text,
                    _pressed == Hit.Refresh ? 0.10 : 0.06)))
                    g.FillEllipse(brush, new RectangleF(_refresh.X, _refresh.Y, _refresh.Width, _refresh.Height));
            int icon = S(16);
            LineIcons.Draw(g, LineIcons.Glyph.Refresh,
                new RectangleF(_refresh.X + (_refresh.Width - icon) / 2f,
                    _refresh.Y + (_refresh.Height - icon) / 2f, icon, icon), Brand.TextMuted);
        }
        if (_cardChevron.Width > 0)
            LineIcons.Draw(g, LineIcons.Glyph.ChevronRight,
                new RectangleF(_cardChevron.X, _cardChevron.Y, _cardChevron.Width, _cardChevron.Height), Brand.TextMuted);

        if (card.Ended)
        {
            LineIcons.Draw(g, LineIcons.Glyph.CircleAlert,
                new RectangleF(_endedIcon.X, _endedIcon.Y, _endedIcon.Width, _endedIcon.Height), Brand.Danger);
            DrawWrapped(g, card.EndedText, Brand.FontTitleLarge, _endedText, Brand.Danger, fill);
            DrawWrapped(g, "Подключение вернётся сразу после оплаты", Brand.FontBody, _endedNote, Brand.TextMuted, fill);
            return;
        }
        if (!card.Live)
        {
            DrawLine(g, card.Calm, Brand.FontBodyLarge, _calm, Brand.Text, fill);
            return;
        }

        ProfileModel m = _model;
        DrawLine(g, "Срок", Brand.FontBodySmall, _termLabel, Brand.TextMuted, fill);
        // A term figure draws as number plus unit, both in Danger when TermWarn is set. Without a
        // figure, the term date is drawn in its place.
        if (!string.IsNullOrEmpty(card.TermFigure))
        {
            Color days = card.TermWarn ? Brand.Danger : Brand.Text;
            TextRuns.Draw(g, _termFigure, new[] { card.TermFigure, " " + card.TermUnit },
                new[] { Brand.FontFigure, Brand.FontBody },
                new[] { days, card.TermWarn ? Brand.Danger : Brand.TextMuted });
        }
        else DrawLine(g, card.TermDate, Brand.FontFigureSmall, _termFigure, Brand.Text, fill);
        DrawLine(g, card.TermSub, Brand.FontBodySmall, _termSub, Brand.TextMuted, fill);
        if (_statLabel.Width > 0)
        {
            DrawLine(g, "Трафик", Brand.FontBodySmall, _statLabel, Brand.TextMuted, fill);
            TextRuns.Draw(g, _statFigure,
                new[] { m.TrafficPrefix, m.TrafficNumber, m.TrafficSuffix },
                new[] { Brand.FontBody, Brand.FontFigure, Brand.FontBody },
                new[] { Brand.TextMuted, Brand.Text, Brand.TextMuted });
            PaintBar(g, _statBar, m.TrafficFraction);
            DrawLine(g, m.TrafficReset, Brand.FontBodySmall, _statSub, Brand.TextMuted, fill);
        }
    }

    // The account tile.
    private void PaintRows(Graphics g)
    {
        // The rows share one rounded Surface tile. Each row paints its own hover shape and divider
        // on top of it.
        if (_rowsTile.Width <= 0) return;
        Color back = Brand.Surface;
        Brand.FillRounded(g, Surface(_rowsTile), Radius(14), back);
        foreach (Row row in _rows) PaintRow(g, row, back);
    }

    private void PaintRow(Graphics g, Row row, Color back)
    {
        Rectangle b = row.Bounds;
        bool hover = row.Clickable && (_hover == row.Hit || _pressed == row.Hit);
        // Only clickable rows react to hover and press: Inset on hover, NavSelected while pressed.
        Color fill = hover ? (_pressed == row.Hit ? Brand.NavSelected : Brand.Inset) : back;
        if (hover)
        {
            using (GraphicsPath path = TileRow.HoverPath(
                new RectangleF(b.X, b.Y, b.Width, b.Height), S(14), row.Place))
            using (SolidBrush brush = new SolidBrush(fill))
                g.FillPath(brush, path);
        }
        int pad = S(24);
        int icon = S(32);
        int textLeft = b.X + pad + icon + S(16);
        // The divider starts at the text column rather than the row edge, so it does not run under
        // the badges.
        if (row.Divider)
            using (Pen pen = new Pen(Brand.Divider, 1))
                g.DrawLine(pen, textLeft, b.Y + 0.5f, b.Right - pad, b.Y + 0.5f);

        RectangleF badge = new RectangleF(b.X + pad, b.Y + (b.Height - icon) / 2f, icon, icon);
        Brand.FillRounded(g, badge,
            Radius(8), hover ? TileRow.HoverInset(Brand.Inset) : Brand.Inset);
        int glyph = S(16);
        RectangleF glyphRect = new RectangleF(badge.X + (icon - glyph) / 2f,
            badge.Y + (icon - glyph) / 2f, glyph, glyph);
        // An Svg path array takes precedence over the Glyph field.
        if (row.Svg != null) LineIcons.DrawSvg(g, row.Svg, glyphRect, Brand.TextMuted);
        else LineIcons.Draw(g, row.Glyph, glyphRect, Brand.TextMuted);

        int right = b.Right - pad;
        if (row.Clickable)
        {
            int chevron = S(16);
            LineIcons.Draw(g, LineIcons.Glyph.ChevronRight,
                new RectangleF(right - chevron, b.Y + (b.Height - chevron) / 2f, chevron, chevron),
                Brand.TextMuted);
            right -= chevron + S(8);
        }
        // The code row paints the code and its copy button at the positions ArrangeRows gave them,
        // and its title stops MachineGap before the code.
        if (row.Hit == Hit.Code)
        {
            PaintCode(g, Brand.FontBody, Brand.TextMuted, fill);
            right = _code.Left - S(MachineGap);
        }
        else if (!string.IsNullOrEmpty(row.Value))
        {
            // The value is right-aligned before the chevron, in Warn colour when ValueWarn is set.
            // The title's room shrinks by the value's width plus MachineGap.
            int valueWidth = TextRenderer.MeasureText(g, row.Value, Brand.FontBody,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            TextRenderer.DrawText(g, row.Value, Brand.FontBody, new Rectangle(right - valueWidth, b.Y, valueWidth, b.Height),
                row.ValueWarn ? Brand.Warn : Brand.TextMuted, fill,
                TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            right -= valueWidth + S(MachineGap);
        }
        int titleH = Brand.FontBodyLarge.Height;
        bool pair = !string.IsNullOrEmpty(row.Subtitle);
        int subH = pair ? Brand.FontBodySmall.Height : 0;
        int pairGap = pair ? S(2) : 0;
        // The title and optional subtitle are centred as one block. With a 20-pixel title, a
        // 16-pixel subtitle and a 2 gap in a 72 row, the block starts 17 below the row top.
        int top = b.Y + (b.Height - titleH - pairGap - subH) / 2;
        TextRenderer.DrawText(g, row.Title, Brand.FontBodyLarge, new Rectangle(textLeft, top,
            Math.Max(0, right - textLeft), titleH), Brand.Text, fill,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.NoPadding);
        if (pair)
            TextRenderer.DrawText(g, row.Subtitle, Brand.FontBodySmall, new Rectangle(textLeft,
                top + titleH + pairGap, Math.Max(0, right - textLeft), subH), Brand.TextMuted, fill,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip component is owned here and released with the control.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Each Row is a mutable record. The arrange methods set its content; ArrangeRows fills Bounds,
    /// Divider and Place; PaintRow reads all of it.
    /// </summary>
    private sealed class Row
    {
        public Hit Hit;
        public Rectangle Bounds;
        public LineIcons.Glyph Glyph;
        public string[] Svg;
        public string Title;
        public string Subtitle;
        public string Value;
        public bool ValueWarn;
        public bool Clickable;
        public bool Divider;
        public TileRowPlace Place;
    }
}
