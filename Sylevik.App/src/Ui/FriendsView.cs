/*
 * Lays out and paints the invite-a-friend panel as one owner-drawn control. It also hosts a
 * read-only link box, a bind text box inside a Card frame, an outline bind button and a G2Steps
 * list as child controls. Apply stores a FriendsModel and sets which child controls are visible
 * and enabled. Arrange(width) then rebuilds every paint and hit rectangle from that model and sets
 * Height. OnPaint draws only the blocks whose rectangles are non-empty, and the mouse handlers
 * resolve points against the same rectangles before raising the public events. Calling Arrange
 * after each Apply keeps drawing, hit-testing and child bounds in step.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Sylevik.App.Ui {
  /// <summary>
  /// Раздел «Друзьям»: приглашение друга бесплатными днями — два
  /// состояния верстки.
  ///
  /// NATIVE: reward-hero (карточка `p-6`) с лейблом + поле `rounded-12`
  /// (h 48) со ссылкой, «Копировать»-primary справа и caption‑ошибкой,
  /// строка «Код приглашения» (caption `muted` + крупный code с
  /// `letter-spacing: 3px` + кнопка копирования); карточка
  /// «Ваши приглашения» с кнопкой обновления справа (или inline-ошибкой)
  /// и тремя колонками счётчиков с разделителями; заголовок
  /// «Как это работает» + 3 пронумерованных шага (общий `G2Steps`);
  /// bind-плитка: done- или closed-баннер (badge + текст), иначе поле
  /// «Код приглашения» + «Привязать».
  ///
  /// FALLBACK (счётчиков нет): ссылка остаётся, код и steps скрыты;
  /// статус-карточка: иконка CloudOff 20 + сообщение + Retry pill.
  /// </summary>
  internal sealed class FriendsView : Control {
    /// <summary>
    /// Unscaled layout sizes. Every use passes through S, which hands the value and the owner
    /// control to G2.S, so these numbers are never used as raw pixels.
    /// </summary>
    internal const int Pad = 24;             // p-6
    internal const int Gap = 16;             // gap-4
    internal const int SectionGap = 32;      // mt-8
    internal const int InsetRadius = 12;     // rounded-12 (воздушный инсет)
    internal const int FieldHeight = 48;     // h-12 field
    internal const int FieldButtonHeight = 40; // h-10
    internal const int BindFieldHeight = 44; // h-11 bind field
    internal const int IconButton = 32;      // h-8 w-8 copy/refresh
    internal const int ButtonPad = 16;        // px-4

    /// <summary>
    /// The owner's context is passed to every G2 measuring helper, to Dpi.ToLayout, to G2.PaintTile
    /// and to the G2Steps child, so measurement and painting share one reference.
    /// </summary>
    private readonly Control _owner;
    private readonly TextBox _linkBox; // вне клиента — выделение/Ctrl+C
    private readonly Card _bindFrame;
    private readonly TextBox _bindBox;
    private readonly FlatButton _bindButton;
    private readonly G2Steps _steps;
    private readonly ToolTip _tip;
    /// <summary>
    /// Drives the refresh spinner. It runs only while the model is Native and Loading and the view
    /// is visible; Apply and OnVisibleChanged switch it.
    /// </summary>
    private readonly Timer _spin;
    private int _spinAngle;
    /// <summary>
    /// _hover tracks the element under the pointer and _pressed the element that got the
    /// left-button down. Both feed paint feedback, and _pressed decides the click in OnMouseUp.
    /// </summary>
    private Hit _hover;
    private Hit _pressed;

    /// <summary>
    /// All rectangles are in this control's coordinates. ResetRects empties them at the start of
    /// each Arrange, and a zero Width is how the paint, hit-test and Press code tell that a block
    /// is absent in the current mode.
    /// </summary>
    private Rectangle _hero, _heroLabel, _field;
    private Rectangle _copyLink, _copyErrorIcon, _copyError;
    private Rectangle _codeTitle, _code, _copyCode;
    private Rectangle _stats, _statsTitle, _refresh, _statsEmpty;
    private Rectangle _statInvited, _statQualified, _statDays;
    private Rectangle _howTitle, _stepsBox;
    private Rectangle _bind, _bindBadge, _bindTitle, _bindHint, _bindError;
    private Rectangle _status, _statusIcon, _statusText, _retry;
    private Rectangle _refreshFailed;

    public event EventHandler CopyLinkClicked;
    public event EventHandler CopyCodeClicked;
    public event EventHandler RefreshClicked;
    public event EventHandler RetryClicked;
    /// <summary>
    /// Receives the bind box text untrimmed. RaiseBind only checks that the trimmed text is
    /// non-empty, so handlers see surrounding spaces as typed.
    /// </summary>
    public event Action<string> BindRequested;
    /// <summary>
    /// Raised after every edit of the bind box, once the bind button's enabled state has already
    /// been refreshed.
    /// </summary>
    public event EventHandler BindInputChanged;

    /// <summary>
    /// The constructor creates all child controls hidden where they depend on the model, so nothing
    /// shows until Apply and Arrange run.
    /// </summary>
    public FriendsView(Control owner) {
      _owner = owner;
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
          | ControlStyles.AllPaintingInWmPaint
          | ControlStyles.OptimizedDoubleBuffer, true);
      // The panel itself never takes focus; keyboard focus goes only to the link box, the bind box
      // and the bind button.
      SetStyle(ControlStyles.Selectable, false);
      Name = "friendsView";
      BackColor = Brand.Bg;
      Font = Brand.FontBody;
      // A placeholder size only; Finish overwrites Height on every Arrange.
      Size = new Size(568, 100);

      // The link box is read-only so the user can select and copy the link but not edit it. Apply
      // fills its text and visibility, and ArrangeHero places it inside the painted field.
      _linkBox = new TextBox {
        Name = "referralLink",
        BorderStyle = BorderStyle.None,
        ReadOnly = true,
        Multiline = false,
        Font = Brand.FontBody,
        ForeColor = Brand.Text,
        BackColor = Brand.Inset,
        TabStop = true,
        Visible = false,
      };
      Controls.Add(_linkBox);

      // The entry field for a friend's code or full link. Input is capped at 200 characters.
      _bindBox = new CueTextBox {
        Name = "referralBindField",
        Cue = "Код приглашения",
        BorderStyle = BorderStyle.None,
        Font = Brand.FontBody,
        ForeColor = Brand.Text,
        BackColor = Brand.Inset,
        MaxLength = 200,
      };
      // The button state is refreshed before BindInputChanged fires, so a handler that reads
      // BindButton.Enabled sees the value for the new text.
      _bindBox.TextChanged += (a, b) => {
        UpdateBindButton();
        EventHandler h = BindInputChanged;
        if (h != null) h(this, EventArgs.Empty);
      };
      // Return submits through the same guarded RaiseBind as the button. Suppressing the key press
      // stops the single-line box from beeping or inserting anything.
      _bindBox.KeyDown += (sender, e) => {
        if (e.KeyCode == Keys.Return) {
          e.SuppressKeyPress = true;
          RaiseBind();
        }
      };
      // The frame draws the rounded inset border around the bind box. The box is its child, so
      // ArrangeBind places the box in frame coordinates.
      _bindFrame = new Card {
        Name = "referralBindFrame",
        ShowShadow = false,
        ShadowSpread = 0,
        InnerPad = 0,
        CornerRadius = InsetRadius,
        BorderColor = Brand.Border,
        SurfaceColor = Brand.Inset,
        BackColor = Brand.Surface,
        Visible = false,
      };
      _bindFrame.Controls.Add(_bindBox);
      // The border turns to the accent colour while the bind box has focus and back on leave.
      // Invalidate is needed because the Card only repaints on request.
      _bindBox.Enter += (a, b) => {
        _bindFrame.BorderColor = Brand.Accent;
        _bindFrame.Invalidate();
      };
      _bindBox.Leave += (a, b) => {
        _bindFrame.BorderColor = Brand.Border;
        _bindFrame.Invalidate();
      };
      Controls.Add(_bindFrame);

      _bindButton = new FlatButton {
        Name = "referralBind",
        Kind = FlatButtonKind.Outline,
        Text = "Привязать",
        BackColor = Brand.Surface,
        Visible = false,
      };
      _bindButton.Click += (a, b) => RaiseBind();
      Controls.Add(_bindButton);

      // The three step texts are fixed here. The steps only appear in Native mode, where
      // ArrangeSteps sizes them with G2Steps.Arrange.
      _steps = new G2Steps(owner) {
        Name = "referralSteps",
        Mode = G2StepsLayout.RowCentered,
        BackColor = Brand.Bg,
        Visible = false,
      };
      _steps.SetItems(new[] {
        "Отправьте ссылку или код другу — в чат, соцсеть, куда угодно",
        "Друг устанавливает Sylevik по вашей ссылке",
        "Дни начисляются автоматически — присылать ничего не нужно",
      });
      Controls.Add(_steps);

      // Tooltips for the icon-only buttons (copy code, refresh) are set on this control in
      // OnMouseMove.
      _tip = new DarkToolTip { ShowAlways = true };
      // 60 ms per tick and 30 degrees per step give one full turn every 12 ticks, that is 720 ms.
      _spin = new Timer { Interval = 60 };
      _spin.Tick += (a, b) => {
        _spinAngle = (_spinAngle + 30) % 360;
        // Only the refresh square is repainted. The width check skips the repaint when the stats
        // card, and with it the spinner, is not laid out.
        if (_refresh.Width > 0) Invalidate(_refresh);
      };
    }

    public FriendsModel Model { get { return _model; }
    }

    // Инспекция для тестов — структурные свойства верстки.
    internal string BindInput { get { return _bindBox.Text; }
      set { _bindBox.Text = value ?? string.Empty; }
    }
    internal TextBox LinkBox { get { return _linkBox; }
    }
    internal FlatButton BindButton { get { return _bindButton; }
    }
    internal G2Steps Steps { get { return _steps; }
    }
    internal Rectangle HeroBounds { get { return _hero; }
    }
    internal Rectangle CopyLinkBounds { get { return _copyLink; }
    }
    internal Rectangle CopyCodeBounds { get { return _copyCode; }
    }
    internal Rectangle FieldBounds { get { return _field; }
    }
    internal Rectangle RefreshBounds { get { return _refresh; }
    }
    internal Rectangle StatsBounds { get { return _stats; }
    }
    internal Rectangle StatsEmptyBounds { get { return _statsEmpty; }
    }
    internal Rectangle StatInvitedBounds { get { return _statInvited; }
    }
    internal Rectangle StatQualifiedBounds { get { return _statQualified; }
    }
    internal Rectangle StatDaysBounds { get { return _statDays; }
    }
    internal Rectangle StepsBounds { get { return _stepsBox; }
    }
    internal Rectangle BindBounds { get { return _bind; }
    }
    internal Rectangle StatusBounds { get { return _status; }
    }
    internal Rectangle RetryBounds { get { return _retry; }
    }
    internal Rectangle RefreshFailedBounds { get { return _refreshFailed; }
    }
    // Подпись кнопки копирования ссылки: «Скопировано» вместо
    // «Копировать» после копирования.
    internal string CopyLinkLabel {
      // Reads _model directly; _model is never null because of its initializer and the null guard
      // in Apply.
      get { return _model.LinkCopied ? "Скопировано" : "Копировать"; }
    }

    private FriendsModel _model = new FriendsModel();

    /// <summary>
    /// The stats count as empty only when Invited is known and zero and the other two counts are
    /// zero or unknown. For example, Invited=0 with Qualified=null gives empty, while Invited=null
    /// gives not empty, so three "—" figures show instead of the empty caption.
    /// </summary>
    internal static bool StatsAreEmpty(FriendsModel model) {
      return model != null && model.Invited.HasValue
          && model.Invited.Value == 0
          && model.Qualified.GetValueOrDefault() == 0
          && model.DaysEarned.GetValueOrDefault() == 0;
    }

    // == Модель ==

    public void Apply(FriendsModel model) {
      // A null model becomes a default FriendsModel, so every other member can dereference _model
      // without checks.
      _model = model ?? new FriendsModel();
      // The link box stays hidden while loading even if text is present, matching Arrange, which
      // lays out nothing in Loading mode.
      bool showField = !string.IsNullOrEmpty(_model.FieldText)
          && _model.Mode != FriendsMode.Loading;
      // Text is reassigned only when it actually differs. Setting TextBox.Text resets the
      // selection, so this keeps a user's selection in the link box across repeated Apply calls.
      if (!string.Equals(_linkBox.Text,
              _model.FieldText ?? string.Empty, StringComparison.Ordinal)) {
        _linkBox.Text = _model.FieldText ?? string.Empty;
      }
      _linkBox.Visible = showField;
      // The bind form controls exist only in Native mode with the Form state. The Done and Closed
      // banners are painted, not hosted.
      bool bindShown = _model.Mode == FriendsMode.Native
          && _model.Bind == FriendsBind.Form;
      _bindFrame.Visible = bindShown;
      _bindButton.Visible = bindShown;
      // While a bind is in flight the box is disabled but keeps its text, so the same code can be
      // resent after a failure.
      _bindBox.Enabled = !_model.BindBusy;
      _steps.Visible = _model.Mode == FriendsMode.Native;
      UpdateBindButton();
      // Enabled is only touched on a real change, so a running timer is not restarted and the
      // spinner angle is left alone.
      bool spinning = _model.Mode == FriendsMode.Native && _model.Loading;
      if (spinning != _spin.Enabled) _spin.Enabled = spinning;
    }

    /// <summary>
    /// The button is enabled only when no bind is busy and the trimmed input is non-empty. "   "
    /// leaves it disabled.
    /// </summary>
    private void UpdateBindButton() {
      _bindButton.Busy = _model.BindBusy;
      _bindButton.Enabled = !_model.BindBusy
          && _bindBox.Text.Trim().Length > 0;
    }

    /// <summary>
    /// Lets callers and tests trigger the bind path with the same guards as the button and the
    /// Return key.
    /// </summary>
    internal void PressBind() {
      RaiseBind();
    }

    /// <summary>
    /// This is the single gate for all three entry points (button, Return, PressBind). A busy model
    /// or blank input raises nothing.
    /// </summary>
    private void RaiseBind() {
      if (_model.BindBusy || _bindBox.Text.Trim().Length == 0) return;
      Action<string> handler = BindRequested;
      if (handler != null) handler(_bindBox.Text);
    }

    // == Раскладка ==

    private int S(int value) {
      return G2.S(_owner, value);
    }
    private int TextHeight(string text, Font font, int width) {
      return G2.TextHeight(_owner, text, font, width);
    }
    private int TextWidth(string text, Font font) {
      return G2.TextWidth(_owner, text, font);
    }
    private int LineHeight(Font font) {
      return G2.LineHeight(_owner, font);
    }

    /// <summary>
    /// Builds the layout top to bottom. In order: the hero (when there is link text), then either
    /// the fallback status card, or the stats card, the steps and an optional bind tile. Each block
    /// takes the running y and returns its bottom edge. The result is the new Height.
    /// </summary>
    public int Arrange(int width) {
      ResetRects();
      FriendsModel model = _model;
      int y = 0;
      // Loading lays out nothing. Every rectangle stays empty from ResetRects, so OnPaint only
      // clears the background and the height collapses to 1.
      if (model.Mode == FriendsMode.Loading) {
        return Finish(0);
      }
      if (!string.IsNullOrEmpty(model.FieldText)) {
        y = ArrangeHero(width, y);
      }
      if (model.Mode == FriendsMode.Fallback) {
        // The gap is added only when a hero was placed above. Without link text the next block
        // starts at y=0.
        if (y > 0) y += S(Gap);
        y = ArrangeStatus(width, y);
        return Finish(y);
      }
      // From here the layout is Native: stats, then steps after SectionGap, then the bind tile
      // after another SectionGap unless the bind state is Hidden.
      if (y > 0) y += S(Gap);
      y = ArrangeStats(width, y);
      y += S(SectionGap);
      y = ArrangeSteps(width, y);
      if (model.Bind != FriendsBind.Hidden) {
        y += S(SectionGap);
        y = ArrangeBind(width, y);
      }
      return Finish(y);
    }

    /// <summary>
    /// Height and the returned value are floored at 1 so the control never becomes zero-height. An
    /// Arrange that produced y=0 still reports 1.
    /// </summary>
    private int Finish(int y) {
      Height = Math.Max(1, y);
      Invalidate();
      return Math.Max(1, y);
    }

    /// <summary>
    /// Every Arrange starts from empty rectangles so that blocks skipped in the current mode leave
    /// no stale hit areas or paint from an earlier layout.
    /// </summary>
    private void ResetRects() {
      _hero = _heroLabel = _field = _copyLink = _copyErrorIcon
          = _copyError = Rectangle.Empty;
      _codeTitle = _code = _copyCode = Rectangle.Empty;
      _stats = _statsTitle = _refresh = _statsEmpty = _statInvited
          = _statQualified = _statDays = Rectangle.Empty;
      _howTitle = _stepsBox = Rectangle.Empty;
      _bind = _bindBadge = _bindTitle = _bindHint = _bindError
          = Rectangle.Empty;
      _status = _statusIcon = _statusText = _retry = _refreshFailed
          = Rectangle.Empty;
    }

    // «Копировать»-кнопка ссылки: ph-4, иконка 18 + gap 8 + текст.
    private int CopyButtonWidth() {
      // Both labels are measured, so the button keeps one width when "Копировать" switches to
      // "Скопировано". With S as identity the width is 16*2 + 18 + 8 + textW = 58 + textW.
      int textW = Math.Max(
          TextWidth("Копировать", Brand.FontButton),
          TextWidth("Скопировано", Brand.FontButton));
      return S(ButtonPad) * 2 + S(18) + S(8) + textW;
    }

    // Reward-hero: лейбл → поле со ссылкой и «Копировать»-primary в
    // правом крае → (caption-ошибка) → код с letter-spacing.
    private int ArrangeHero(int width, int top) {
      FriendsModel model = _model;
      int pad = S(Pad);
      int contentW = Math.Max(0, width - pad * 2);
      int y = top + pad;
      int labelH = LineHeight(Brand.FontBodySemibold);
      _heroLabel = new Rectangle(pad, y, contentW, labelH);
      // InsetRadius doubles here as the vertical gap between the label and the link field.
      y += labelH + S(InsetRadius);
      _field = new Rectangle(pad, y, contentW, S(FieldHeight));
      // The copy button is centred vertically inside the field. With S as identity, (48 - 40) / 2
      // = 4 px of inset on top, bottom and right.
      int inset = (S(FieldHeight) - S(FieldButtonHeight)) / 2;
      // The button never takes more than half of the content width. On narrow layouts the painted
      // label then ends with an ellipsis.
      int buttonW = Math.Min(CopyButtonWidth(), contentW / 2);
      _copyLink = new Rectangle(
          _field.Right - inset - buttonW, y + inset,
          buttonW, S(FieldButtonHeight));
      y += S(FieldHeight);
      // The copy error row is added only when CopyError has text. The icon is 16 square and the
      // text wraps beside it, and the row is at least as tall as the icon.
      if (!string.IsNullOrEmpty(model.CopyError)) {
        y += S(8);
        int iconSize = S(16);
        int eX = pad + iconSize + S(8);
        int eW = Math.Max(1, contentW - iconSize - S(8));
        int eH = Math.Max(iconSize,
            TextHeight(model.CopyError, Brand.FontBodySmall, eW));
        _copyErrorIcon = new Rectangle(pad, y, iconSize, iconSize);
        _copyError = new Rectangle(eX, y, eW, eH);
        y += eH;
      }
      // The code row appears only in Native mode, so in fallback the link remains but the code
      // does not.
      if (!string.IsNullOrEmpty(model.Code)
          && model.Mode == FriendsMode.Native) {
        y += S(Gap);
        // The row is tall enough for both the 32 px copy icon button and one line of the figure
        // font. Title, code and button all share it.
        int rowH = Math.Max(S(IconButton), LineHeight(Brand.FontFigureSmall));
        int titleW = TextWidth("Код приглашения", Brand.FontBody);
        int codeW = SpacedWidth(model.Code, Brand.FontFigureSmall,
            S(3));
        _codeTitle = new Rectangle(pad, y, titleW, rowH);
        // The code width comes from SpacedWidth with 3 px tracking, so DrawSpaced later fits the
        // same glyph run into this rectangle.
        _code = new Rectangle(_codeTitle.Right + S(InsetRadius), y,
            codeW, rowH);
        _copyCode = new Rectangle(
            _code.Right + S(8), y + (rowH - S(IconButton)) / 2,
            S(IconButton), S(IconButton));
        y += rowH;
      }
      y += pad;
      // The hero spans the full control width. Its height runs from top to the bottom padding, and
      // PaintTile fills it.
      _hero = new Rectangle(0, top, width, y - top);
      // The real TextBox sits 16 px inside the painted field, is centred vertically by its
      // preferred height, and stops 8 px before the copy button. Its width is floored at 1.
      int linkH = _linkBox.PreferredHeight;
      int linkX = _field.X + S(16);
      _linkBox.SetBounds(linkX, _field.Y + (_field.Height - linkH) / 2,
          Math.Max(1, _copyLink.X - S(8) - linkX), linkH);
      return y;
    }

    /// <summary>
    /// Sums each character's width plus the spacing, then removes the trailing spacing. For "ABC"
    /// at 10 px per glyph with spacing 3: 13 + 13 + 13 - 3 = 36. Empty or null text gives 0.
    /// </summary>
    private int SpacedWidth(string text, Font font, int spacing) {
      if (string.IsNullOrEmpty(text)) return 0;
      int width = 0;
      // Measurement uses a screen Graphics because layout can run before this control paints. Each
      // width is passed through Dpi.ToLayout together with the owner.
      using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) {
        foreach (char ch in text) {
          width += Dpi.ToLayout(_owner, TextRenderer.MeasureText(g,
                  ch.ToString(), font, new Size(int.MaxValue,
                      int.MaxValue),
                  TextFormatFlags.NoPrefix |
                  TextFormatFlags.SingleLine |
                  TextFormatFlags.NoPadding).Width) + spacing;
        }
      }
      return Math.Max(0, width - spacing);
    }

    // Плоская карточка статистики: заголовок + обновление, три
    // колонки счётчиков с разделителями; пустое состояние — caption.
    private int ArrangeStats(int width, int top) {
      // The stats card is laid out as a title row with a refresh button, then either the empty
      // caption or three count cells, then an optional refresh error.
      int pad = S(Pad);
      int contentW = Math.Max(0, width - pad * 2);
      int y = top + pad;
      int titleH = Math.Max(LineHeight(Brand.FontBodySemibold), S(IconButton));
      _statsTitle = new Rectangle(pad, y,
          Math.Max(0, contentW - S(IconButton) - S(8)), titleH);
      // The refresh button's right edge sits at width - pad + 8, so it extends 8 px into the right
      // padding.
      _refresh = new Rectangle(
          width - pad + S(8) - S(IconButton), y, S(IconButton),
          S(IconButton));
      bool inline = false;
      // First the error message is tried inline in the title row, right-aligned just before the
      // refresh button. This is skipped while loading, when the spinner replaces the error.
      if (_model.RefreshFailed && !_model.Loading) {
        int errW = TextWidth("Не удалось обновить — попробуйте позже",
            Brand.FontBodySmall);
        // The free space runs from 16 px after the measured "Ваши приглашения" title to 8 px
        // before the refresh button. The message goes inline only if its single-line width fits
        // there.
        int gap = _refresh.X - S(8) - (pad + TextWidth(
            "Ваши приглашения", Brand.FontBodySemibold) + S(16));
        if (errW <= gap) {
          int errH = LineHeight(Brand.FontBodySmall);
          _refreshFailed = new Rectangle(_refresh.X - S(8) - errW,
              y + (titleH - errH) / 2, errW, errH);
          inline = true;
        }
      }
      y += titleH + S(InsetRadius);
      if (StatsAreEmpty(_model)) {
        int emptyH = TextHeight(
            "Пока по вашей ссылке никто не пришёл — отправьте её первому другу",
            Brand.FontBody, contentW);
        _statsEmpty = new Rectangle(pad, y, contentW, emptyH);
        y += emptyH;
      } else {
        int figureH = LineHeight(Brand.FontFigure);
        // Integer division gives the first two cells equal widths and hands the remainder to the
        // last. With contentW=520 the cells are 173, 173 and 174.
        int cellW = contentW / 3;
        string[] labels = {
          "Пришли по ссылке", "Засчитано", "Начислено дней",
        };
        int labelH = 0;
        // All three cells share the tallest wrapped label height, so the figures and labels line
        // up across the row.
        foreach (string label in labels) {
          labelH = Math.Max(labelH, TextHeight(label,
              Brand.FontBodySmall, Math.Max(1, cellW - S(8))));
        }
        int cellH = figureH + S(4) + labelH;
        _statInvited = new Rectangle(pad, y, cellW, cellH);
        _statQualified = new Rectangle(pad + cellW, y, cellW, cellH);
        _statDays = new Rectangle(pad + cellW * 2, y,
            contentW - cellW * 2, cellH);
        y += cellH;
      }
      // When the error did not fit inline, it goes below the cells, wrapped to a balanced width
      // and centred horizontally.
      if (_model.RefreshFailed && !_model.Loading && !inline) {
        y += S(8);
        int errW = G2.BalancedWidth(_owner,
            "Не удалось обновить — попробуйте позже",
            Brand.FontBodySmall, contentW);
        int errH = TextHeight("Не удалось обновить — попробуйте позже",
            Brand.FontBodySmall, errW);
        _refreshFailed = new Rectangle(pad + (contentW - errW) / 2, y,
            errW, errH);
        y += errH;
      }
      y += pad;
      _stats = new Rectangle(0, top, width, y - top);
      return y;
    }

    // «Как это работает» + общий G2Steps (RowCentered).
    private int ArrangeSteps(int width, int top) {
      int titleH = LineHeight(Brand.FontBodySemibold);
      _howTitle = new Rectangle(0, top, width, titleH);
      int y = top + titleH + S(Gap);
      // G2Steps computes its own height for this width. The child is then placed under the centred
      // "Как это работает" title.
      int stepsH = _steps.Arrange(width);
      _steps.SetBounds(0, y, width, stepsH);
      y += stepsH;
      _stepsBox = new Rectangle(0, top, width, y - top);
      return y;
    }

    // Bind-плитка: либо баннер (done/closed), либо обычная форма.
    private int ArrangeBind(int width, int top) {
      FriendsModel model = _model;
      int pad = S(Pad);
      int contentW = Math.Max(0, width - pad * 2);
      int y = top + pad;
      // Done and Closed replace the form with a banner: a badge the size of a field button beside
      // wrapped text, both centred in the taller of the two.
      if (model.Bind == FriendsBind.Done || model.Bind == FriendsBind.Closed) {
        int badge = S(FieldButtonHeight);
        int textX = pad + badge + S(Gap);
        int textW = Math.Max(1, contentW - badge - S(Gap));
        string text = model.Bind == FriendsBind.Done
            ? "Готово — приглашение засчитано"
            : (model.BindClosed ?? string.Empty);
        Font font = model.Bind == FriendsBind.Done
            ? Brand.FontTitleMedium : Brand.FontBody;
        int textH = TextHeight(text, font, textW);
        int rowH = Math.Max(badge, textH);
        _bindBadge = new Rectangle(pad, y + (rowH - badge) / 2, badge, badge);
        _bindTitle = new Rectangle(textX, y + (rowH - textH) / 2,
            textW, textH);
        y += rowH + pad;
        _bind = new Rectangle(0, top, width, y - top);
        return y;
      }
      // The form layout is title, 4 px, hint, then Gap, then the field and button row, then an
      // optional error.
      int titleH = TextHeight("Есть код от друга?", Brand.FontTitleMedium,
          contentW);
      int hintH = TextHeight(
          "Вставьте код из приглашения друга или всю ссылку", Brand.FontBody,
          contentW);
      _bindTitle = new Rectangle(pad, y, contentW, titleH);
      _bindHint = new Rectangle(pad, y + titleH + S(4), contentW, hintH);
      y += titleH + S(4) + hintH + S(Gap);
      // The bind button is as wide as its label plus 16 px on each side, capped at half the
      // content width. The frame takes the rest, minus an 8 px gap.
      int buttonW = Math.Min(contentW / 2,
          TextWidth("Привязать", Brand.FontButton) + S(ButtonPad) * 2);
      int frameW = Math.Max(0, contentW - buttonW - S(8));
      _bindFrame.SetBounds(pad, y, frameW, S(BindFieldHeight));
      int boxH = _bindBox.PreferredHeight;
      // These coordinates are relative to _bindFrame, since the box is its child. The box is inset
      // 16 px on each side and centred vertically in the 44 px field.
      _bindBox.SetBounds(S(ButtonPad), (S(BindFieldHeight) - boxH) / 2,
          Math.Max(1, frameW - S(ButtonPad) * 2), boxH);
      _bindButton.SetBounds(pad + frameW + S(8), y, buttonW,
          S(BindFieldHeight));
      y += S(BindFieldHeight);
      // BindError adds a wrapped danger-coloured row under the field only when it has text.
      if (!string.IsNullOrEmpty(model.BindError)) {
        y += S(8);
        int errH = TextHeight(model.BindError, Brand.FontBodySmall,
            contentW);
        _bindError = new Rectangle(pad, y, contentW, errH);
        y += errH;
      }
      y += pad;
      _bind = new Rectangle(0, top, width, y - top);
      return y;
    }

    // Плоская статус-карточка (alert-card): иконка 20 + сообщение +
    // Retry pill.
    private int ArrangeStatus(int width, int top) {
      int pad = S(Pad);
      // The 16 px value is used as the top and bottom margin of the status card, not for the icon,
      // which is 20.
      int iconSize = S(16);
      int icon = S(20);
      int retryW = TextWidth("Повторить", Brand.FontBodySemibold)
          + S(InsetRadius) * 2;
      int textX = pad + icon + S(InsetRadius);
      // The text gets what is left after the icon, the gaps and the Retry pill, but never less
      // than 80. With width=568, icon=20, retryW=100 and S as identity: textX=56, and the text
      // width is 568-56-8-100-24+12 = 392.
      int textW = Math.Max(S(80), width - textX - S(8) - retryW - pad
          + S(InsetRadius));
      int textH = TextHeight(
          "Счётчики сейчас не загрузились. Ссылка работает — дни начислятся сами",
          Brand.FontBody, textW);
      // The row is at least 36 px, the Retry pill's height, so a one-line message still centres
      // against the pill.
      int rowH = Math.Max(icon, Math.Max(textH, S(36)));
      int y = top + iconSize;
      _statusIcon = new Rectangle(pad, y + (rowH - icon) / 2, icon, icon);
      _statusText = new Rectangle(textX, y + (rowH - textH) / 2, textW, textH);
      // Like the refresh button, the Retry pill's right edge extends 12 px into the right padding.
      _retry = new Rectangle(
          width - pad + S(InsetRadius) - retryW,
          y + (rowH - S(36)) / 2, retryW, S(36));
      y += rowH + iconSize;
      _status = new Rectangle(0, top, width, y - top);
      return y;
    }

    // == Текст ==

    internal static string FigureText(int? value) {
      return value.HasValue
          ? value.Value.ToString(CultureInfo.InvariantCulture)
          : "—";
    }

    // == Ввод ==

    private Hit HitTest(Point p) {
      if (_copyLink.Width > 0 && _copyLink.Contains(p)) return Hit.CopyLink;
      if (_copyCode.Width > 0 && _copyCode.Contains(p)) return Hit.CopyCode;
      // The refresh area cannot be hit while loading, because the spinner is drawn there instead
      // of a button.
      if (_refresh.Width > 0 && _refresh.Contains(p) && !_model.Loading)
        return Hit.Refresh;
      if (_retry.Width > 0 && _retry.Contains(p)) return Hit.Retry;
      return Hit.None;
    }

    /// <summary>
    /// The cursor, tooltip and repaint change only when the hovered element changes, so ordinary
    /// movement over one element does no extra work.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      Hit hit = HitTest(e.Location);
      Cursor c = hit == Hit.None ? Cursors.Default : Cursors.Hand;
      if (Cursor != c) Cursor = c;
      if (hit != _hover) {
        _hover = hit;
        _tip.SetToolTip(this, TipFor(hit));
        Invalidate();
      }
    }

    /// <summary>
    /// Only the icon-only buttons get tooltips. Copy link and Retry show visible labels and get
    /// null, which clears the tooltip.
    /// </summary>
    private string TipFor(Hit hit) {
      switch (hit) {
        case Hit.CopyCode:
          return _model.CodeCopied ? "Скопировано" : "Скопировать код";
        case Hit.Refresh:
          return "Обновить";
        default:
          return null;
      }
    }

    protected override void OnMouseLeave(EventArgs e) {
      base.OnMouseLeave(e);
      Cursor = Cursors.Default;
      // Leaving the control cancels a pending press as well as the hover, so releasing outside
      // never counts as a click.
      if (_hover != Hit.None || _pressed != Hit.None) {
        _hover = Hit.None;
        _pressed = Hit.None;
        Invalidate();
      }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      if (e.Button == MouseButtons.Left) {
        // The target is captured on left-button down only. Other buttons leave _pressed unchanged,
        // and OnMouseUp ignores them.
        _pressed = HitTest(e.Location);
        Invalidate();
      }
    }

    /// <summary>
    /// A click fires only when the left button is released over the same element it went down on.
    /// Dragging off the element cancels it, and _pressed is cleared in every case.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) {
      base.OnMouseUp(e);
      Hit was = _pressed;
      _pressed = Hit.None;
      Invalidate();
      if (e.Button != MouseButtons.Left || was == Hit.None
          || HitTest(e.Location) != was) {
        return;
      }
      Press(was);
    }

    /// <summary>
    /// Each branch rechecks that its element is laid out, and for refresh that no load is running.
    /// A stale or direct call for an absent element therefore raises nothing.
    /// </summary>
    internal void Press(Hit hit) {
      EventHandler handler = null;
      switch (hit) {
        case Hit.CopyLink:
          handler = _copyLink.Width > 0 ? CopyLinkClicked : null;
          break;
        case Hit.CopyCode:
          handler = _copyCode.Width > 0 ? CopyCodeClicked : null;
          break;
        case Hit.Refresh:
          handler = _refresh.Width > 0 && !_model.Loading ? RefreshClicked
              : null;
          break;
        case Hit.Retry:
          handler = _retry.Width > 0 ? RetryClicked : null;
          break;
      }
      if (handler != null) handler(this, EventArgs.Empty);
    }

    // == Отрисовка ==

    protected override void OnPaint(PaintEventArgs e) {
      // Blocks are drawn in layout order, each only if Arrange gave it a rectangle. The refresh
      // error is drawn last because it may sit in the stats title row or below the cells.
      Graphics g = e.Graphics;
      Brand.PrepareGraphics(g);
      g.Clear(BackColor);
      if (_hero.Width > 0) PaintHero(g);
      if (_stats.Width > 0) PaintStats(g);
      if (_howTitle.Width > 0) {
        TextRenderer.DrawText(g, "Как это работает",
            Brand.FontBodySemibold, _howTitle, Brand.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
      }
      if (_bind.Width > 0) PaintBind(g);
      if (_status.Width > 0) PaintStatus(g);
      if (_refreshFailed.Width > 0) {
        TextRenderer.DrawText(g,
            "Не удалось обновить — попробуйте позже",
            Brand.FontBodySmall, _refreshFailed, Brand.Danger,
            G2.WrapFlags("Не удалось обновить — попробуйте позже",
                Brand.FontBodySmall, _refreshFailed.Width, true));
      }
    }

    /// <summary>
    /// Skips empty text and zero-width rectangles. The wrap flags come from G2.WrapFlags for the
    /// given width.
    /// </summary>
    private static void DrawWrapped(Graphics g, string text, Font font,
        Rectangle r, Color color) {
      if (string.IsNullOrEmpty(text) || r.Width <= 0) return;
      TextRenderer.DrawText(g, text, font, r, color,
          G2.WrapFlags(text, font, r.Width, false));
    }

    /// <summary>
    /// Single-line text, vertically centred, truncated with an ellipsis. Null text draws as empty.
    /// </summary>
    private static void DrawLine(Graphics g, string text, Font font,
        Rectangle r, Color color) {
      TextRenderer.DrawText(g, text ?? string.Empty, font, r, color,
          TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
          TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
          TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// A circular highlight appears only when hovered or pressed, darker while pressed. The 18 px
    /// glyph is always drawn centred in the button.
    /// </summary>
    private void PaintIconButton(Graphics g, Rectangle r, Hit hit,
        LineIcons.Glyph glyph, Color ink) {
      if (_hover == hit || _pressed == hit) {
        using (SolidBrush b = new SolidBrush(
                _pressed == hit ? Brand.NavSelected : Brand.Inset)) {
          g.FillEllipse(b, r);
        }
      }
      int iconSize = S(18);
      LineIcons.Draw(g, glyph,
          new RectangleF(r.X + (r.Width - iconSize) / 2f,
              r.Y + (r.Height - iconSize) / 2f, iconSize, iconSize), ink);
    }

    /// <summary>
    /// The hero is painted as tile, label, inset field, solid accent copy button, then the optional
    /// error and code row. The link text itself is the child TextBox, not paint.
    /// </summary>
    private void PaintHero(Graphics g) {
      FriendsModel model = _model;
      G2.PaintTile(g, _hero, _owner);
      DrawLine(g, "Ваша ссылка", Brand.FontBodySemibold, _heroLabel,
          Brand.Text);
      Brand.FillRounded(g, _field, S(InsetRadius), Brand.Inset);
      // «Копировать» — primary-button (ссылка: рабочая кнопка).
      Color fill = _pressed == Hit.CopyLink
          ? Brand.Mix(Brand.Accent, Color.Black, 0.12)
          : (_hover == Hit.CopyLink
              ? Brand.Mix(Brand.Accent, Color.Black, 0.06)
              : Brand.Accent);
      Brand.FillRounded(g, _copyLink, S(10), fill);
      string label = CopyLinkLabel;
      LineIcons.Glyph icon = model.LinkCopied
          ? LineIcons.Glyph.Check : LineIcons.Glyph.Copy;
      // The icon and label are centred as one group inside the button. The label is measured here
      // with the paint Graphics, and the offset is floored at 0 so a tight button starts at its
      // left edge.
      int textW = TextRenderer.MeasureText(g, label, Brand.FontButton,
          new Size(int.MaxValue, int.MaxValue),
          TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
          TextFormatFlags.NoPadding).Width;
      int iconSize = S(18);
      int gap = S(8);
      int contentW = iconSize + gap + textW;
      int cx = _copyLink.X + Math.Max(0, (_copyLink.Width - contentW) / 2);
      LineIcons.Draw(g, icon,
          new RectangleF(cx, _copyLink.Y + (_copyLink.Height - iconSize) / 2f,
              iconSize, iconSize), Color.White);
      // The button fill is passed as the text background so the label blends with the hover and
      // pressed shades.
      TextRenderer.DrawText(g, label, Brand.FontButton,
          new Rectangle(cx + iconSize + gap, _copyLink.Y,
              Math.Max(0, _copyLink.Right - cx - iconSize - gap),
              _copyLink.Height),
          Color.White, fill,
          TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
          TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
          TextFormatFlags.NoPadding);
      if (_copyError.Width > 0) {
        LineIcons.Draw(g, LineIcons.Glyph.CircleAlert,
            _copyErrorIcon, Brand.Danger);
        DrawWrapped(g, model.CopyError, Brand.FontBodySmall,
            _copyError, Brand.Danger);
      }
      // The copy-code icon turns into a green check once the model reports the code as copied.
      if (_code.Width > 0) {
        DrawLine(g, "Код приглашения", Brand.FontBody, _codeTitle,
            Brand.TextMuted);
        DrawSpaced(g, model.Code, Brand.FontFigureSmall, _code, Brand.Text,
            S(3));
        PaintIconButton(g, _copyCode, Hit.CopyCode,
            model.CodeCopied ? LineIcons.Glyph.Check : LineIcons.Glyph.Copy,
            model.CodeCopied ? Brand.Success : Brand.TextMuted);
      }
    }

    // Код с letter-spacing 3px (tracking-[3px]) всей строки: глиф за
    // глифом слева направо, каждый по вертикальному центру ячейки.
    // Флаги без padding — ширина совпадает с раскладкой Arrange.
    private void DrawSpaced(Graphics g, string text, Font font, Rectangle r,
        Color color, int spacing) {
      // Returns at once for empty text. Each glyph is measured, drawn in a box 2 px wider than
      // itself to avoid clipping, and followed by the spacing.
      if (string.IsNullOrEmpty(text)) return;
      int x = r.X;
      foreach (char ch in text) {
        string one = ch.ToString();
        int w = TextRenderer.MeasureText(g, one, font,
            new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
            TextFormatFlags.NoPadding).Width;
        // Once a glyph would pass the right edge by more than S(2), it and every glyph after it
        // are skipped rather than squeezed.
        if (x + w > r.Right + S(2)) break;
        TextRenderer.DrawText(g, one, font, new Rectangle(x, r.Y, w + 2,
                r.Height), color,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        x += w + spacing;
      }
    }

    private void PaintStats(Graphics g) {
      FriendsModel model = _model;
      G2.PaintTile(g, _stats, _owner);
      DrawLine(g, "Ваши приглашения", Brand.FontBodySemibold, _statsTitle,
          Brand.Text);
      PaintRefresh(g);
      // In the empty state only the caption is drawn; the return also skips the column dividers.
      if (_statsEmpty.Width > 0) {
        DrawWrapped(g,
            "Пока по вашей ссылке никто не пришёл — отправьте её первому другу",
            Brand.FontBody, _statsEmpty, Brand.TextMuted);
        return;
      }
      PaintStat(g, _statInvited, model.Invited, "Пришли по ссылке");
      PaintStat(g, _statQualified, model.Qualified, "Засчитано");
      PaintStat(g, _statDays, model.DaysEarned, "Начислено дней");
      using (Pen pen = new Pen(Brand.Divider)) {
        // Dividers are drawn at the left edges of the second and third cells, inset 2 px at the
        // top and bottom.
        foreach (Rectangle cell in new[] { _statQualified, _statDays }) {
          g.DrawLine(pen, cell.X, cell.Y + S(2), cell.X,
              cell.Bottom - S(2));
        }
      }
    }

    private void PaintStat(Graphics g, Rectangle r, int? value,
        string label) {
      // Figures are dimmed while a refresh is running, so old counts stay visible but read as
      // stale.
      if (r.Width <= 0) return;
      int figureH = LineHeight(Brand.FontFigure);
      TextRenderer.DrawText(g, FigureText(value), Brand.FontFigure,
          new Rectangle(r.X, r.Y, r.Width, figureH),
          _model.Loading ? Brand.TextFaint : Brand.Text,
          TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
          TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
      Rectangle labelR = new Rectangle(r.X + S(4),
          r.Y + figureH + S(4), Math.Max(1, r.Width - S(8)),
          Math.Max(1, r.Bottom - r.Y - figureH - S(4)));
      TextRenderer.DrawText(g, label, Brand.FontBodySmall, labelR,
          Brand.TextMuted, G2.WrapFlags(label, Brand.FontBodySmall,
              labelR.Width, true));
    }

    private void PaintRefresh(Graphics g) {
      Rectangle r = _refresh;
      if (r.Width <= 0) return;
      // While loading, a 270-degree arc starting at _spinAngle is drawn in place of the refresh
      // icon. Each timer tick moves the start 30 degrees.
      if (_model.Loading) {
        int size = S(16);
        RectangleF arc = new RectangleF(r.X + (r.Width - size) / 2f,
            r.Y + (r.Height - size) / 2f, size, size);
        using (Pen pen = new Pen(Brand.Accent,
                Math.Max(1.5f, (float)S(2)))) {
          pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
          pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
          g.DrawArc(pen, arc, _spinAngle, 270f);
        }
        return;
      }
      PaintIconButton(g, r, Hit.Refresh, LineIcons.Glyph.Refresh,
          Brand.TextMuted);
    }

    private void PaintBind(Graphics g) {
      FriendsModel model = _model;
      G2.PaintTile(g, _bind, _owner);
      // The default branch covers the Form state. The text box and button there are child
      // controls, so only the title, hint and error are painted.
      switch (model.Bind) {
        case FriendsBind.Done:
          GlyphCircle.Draw(g, _bindBadge, LineIcons.Glyph.CircleCheck,
              GlyphTone.Success);
          DrawWrapped(g, "Готово — приглашение засчитано",
              Brand.FontTitleMedium, _bindTitle, Brand.Text);
          break;
        case FriendsBind.Closed:
          GlyphCircle.Draw(g, _bindBadge, LineIcons.Glyph.Info,
              GlyphTone.Neutral);
          DrawWrapped(g, model.BindClosed, Brand.FontBody, _bindTitle,
              Brand.TextMuted);
          break;
        default:
          DrawWrapped(g, "Есть код от друга?", Brand.FontTitleMedium,
              _bindTitle, Brand.Text);
          DrawWrapped(g, "Вставьте код из приглашения друга или всю ссылку",
              Brand.FontBody, _bindHint, Brand.TextMuted);
          if (_bindError.Width > 0) {
            DrawWrapped(g, model.BindError, Brand.FontBodySmall,
                _bindError, Brand.Danger);
          }
          break;
      }
    }

    /// <summary>
    /// The Retry pill gets a background only when hovered or pressed; otherwise just its accent
    /// label is drawn.
    /// </summary>
    private void PaintStatus(Graphics g) {
      G2.PaintTile(g, _status, _owner);
      LineIcons.Draw(g, LineIcons.Glyph.CloudOff,
          new RectangleF(_statusIcon.X, _statusIcon.Y, _statusIcon.Width,
              _statusIcon.Height), Brand.TextMuted);
      DrawWrapped(g,
          "Счётчики сейчас не загрузились. Ссылка работает — дни начислятся сами",
          Brand.FontBody, _statusText, Brand.TextMuted);
      if (_hover == Hit.Retry || _pressed == Hit.Retry) {
        Brand.FillRounded(g, _retry, S(10),
            _pressed == Hit.Retry ? Brand.NavSelected : Brand.Inset);
      }
      TextRenderer.DrawText(g, "Повторить", Brand.FontBodySemibold,
          _retry, Brand.Accent,
          TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
          TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
          TextFormatFlags.NoPadding);
    }

    protected override void OnVisibleChanged(EventArgs e) {
      base.OnVisibleChanged(e);
      // Hiding the view stops the spinner. Showing it restarts the spinner only if a Native load
      // is still running.
      if (!Visible) {
        _spin.Enabled = false;
        return;
      }
      if (_model.Mode == FriendsMode.Native && _model.Loading) {
        _spin.Enabled = true;
      }
    }

    /// <summary>
    /// The timer and tooltip are not in Controls, so they are disposed here explicitly. Child
    /// controls are left to base.Dispose.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        _spin.Dispose();
        _tip.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// None is the default, so _hover and _pressed start with nothing targeted.
    /// </summary>
    internal enum Hit {
      None,
      CopyLink,
      CopyCode,
      Refresh,
      Retry,
    }
  }
}
