using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui {
/// <summary>
/// Checkout step header: a 20px dot per step (a primary-filled check once passed, a primary
/// ring around the CURRENT step) joined by primary bars on passed segments and border bars on
/// the rest, with the label centred under each dot (each slot is one max-width-over-count cell
/// the dot is centred in; 8px between dot and label).
/// </summary>
internal sealed class G2Progress : Control {
  internal const int Dot = 20;
  internal const int LabelGap = 8;     // gap between dot and label
  /// <summary>
  /// Arrange caps the row at RowMax passed through G2.S, and a wider control gets equal margins on
  /// both sides.
  /// </summary>
  internal const int RowMax = 460;     // widest row of steps

  private readonly Control _owner;
  private readonly List<string> _labels = new List<string>();
  private readonly List<Rectangle> _dots = new List<Rectangle>();
  private readonly List<Rectangle> _texts = new List<Rectangle>();

  public G2Progress(Control owner) {
    _owner = owner;
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    SetStyle(ControlStyles.Selectable, false); Name = "g2Progress";
    BackColor = Brand.Bg;
    Size = new Size(568, 48);
  }

  /// <summary>Index of the CURRENT step: steps before it render as passed (a filled check),
  /// the one at it rings as current.</summary>
  public int Current { get; set; }

  /// <summary>Every step passed: all of them show the filled primary check.</summary>
  public bool AllDone { get; set; }

  /// <summary>The current step renders as a danger-ringed X dot instead of the current ring.</summary>
  public bool Failed { get; set; }

  internal IList<string> Labels { get { return _labels.AsReadOnly(); } }

  /// <summary>Label set in step order, consumed left to right.</summary>
  public void SetLabels(IEnumerable<string> labels) {
    _labels.Clear();
    if (labels != null) _labels.AddRange(labels);
    Invalidate();
  }

  /// <summary>Lays the dots + labels out; returns the total height. Each step is one
  /// (max-width-over-count) cell; the row is at most <see cref="RowMax"/> wide and centred.
  /// Row height = dot + gap + label.</summary>
  public int Arrange(int width) {
    // Both rect lists are rebuilt, so no rect from an earlier, longer label set can remain.
    _dots.Clear(); _texts.Clear();
    int n = _labels.Count;
    // With no labels the control is 1px high and has no rects, so OnPaint draws nothing.
    if (n == 0) { Height = 1; return 1; }
    int rowW = Math.Min(width, G2.S(_owner, RowMax));
    int left = (width - rowW) / 2;              // row centered
    // Integer division loses the remainder on the right: rowW 460 with 3 steps gives cell 153, so
    // 459px are used and 1px is left over.
    int cell = rowW / n;
    int dot = G2.S(_owner, Dot);
    int labelTop = dot + G2.S(_owner, LabelGap);
    int labelH = G2.LineHeight(_owner, Brand.FontPill);
    for (int i = 0; i < n; i++) {
      // Example: width 568 and rowW 460 give left 54, and step 1 centres at 54 + 153 + 76 = 283.
      int centerX = left + cell * i + cell / 2;
      _dots.Add(new Rectangle(centerX - dot / 2, 0, dot, dot));
      // Each label spans its whole cell, so neighbouring labels touch but never overlap. Long
      // labels end in an ellipsis.
      _texts.Add(new Rectangle(centerX - cell / 2, labelTop, cell, labelH));
    }
    int total = labelTop + labelH;
    Height = total;
    Invalidate();
    return total;
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; Brand.PrepareGraphics(g); g.Clear(BackColor);
    // SetLabels does not re-arrange. Taking the smaller count keeps every index in range when
    // labels and rects disagree.
    int n = Math.Min(_labels.Count, _dots.Count);
    // This is also the ring pen width below, and it never drops under 1, so bars and rings stay
    // visible.
    float seg = Math.Max(1f, G2.S(_owner, 2));            // connector segments between dots
    // Connectors first, centred on the dot row; primary on passed segments, border on the
    // rest. Segment i joins dot i and dot i+1.
    for (int i = 0; i + 1 < n; i++) {
      Rectangle a = _dots[i], b = _dots[i + 1];
      // Bar i is passed when i < Current, so the bar leading into the current dot is primary. With
      // Current = 2, bars 0 and 1 are primary.
      using (Pen p = new Pen(AllDone || i < Current ? Brand.Accent : Brand.Border, seg)) {
        float cy = a.Y + a.Height / 2f;
        // Each end is pulled back 2 (through G2.S) so the bar stops short of both dots.
        g.DrawLine(p, a.Right + G2.S(_owner, 2), cy, b.Left - G2.S(_owner, 2), cy);
      }
    }
    // Dots: completed = filled primary with a check mark, the CURRENT step = a surface fill in a
    // primary ring (a danger X on the current step when FAILED), the rest a border-ringed dot.
    for (int i = 0; i < n; i++) {
      Rectangle b = _dots[i];
      // The half-pixel inset keeps the ellipse edge inside the dot's bounds.
      RectangleF rect = new RectangleF(b.X + .5f, b.Y + .5f, b.Width - 1f, b.Height - 1f);
      // AllDone overrides Current, so no step is current and Failed has no visible effect. A
      // Current past the last step marks every step passed. A negative Current marks none passed
      // and none current.
      bool done = AllDone || i < Current;
      bool current = !AllDone && i == Current;
      if (done) {
        using (SolidBrush fill = new SolidBrush(Brand.Accent)) g.FillEllipse(fill, rect);
        // For a 20px dot the check is a 12px square offset 4px.
        float c = b.Width * .6f;        // white check inside the filled dot
        LineIcons.Draw(g, LineIcons.Glyph.Check,
            new RectangleF(b.X + (b.Width - c) / 2f, b.Y + (b.Height - c) / 2f, c, c),
            Color.White);
      } else if (current) {
        Color ringOuter = Failed ? Brand.Danger : Brand.Accent;
        using (SolidBrush surfaceFill = new SolidBrush(Brand.Surface))
        using (Pen ring = new Pen(ringOuter, seg)) {
          g.FillEllipse(surfaceFill, rect);
          // The ring is inset by half the stroke so the whole stroke lies inside rect.
          g.DrawEllipse(ring, rect.X + seg / 2f, rect.Y + seg / 2f,
              rect.Width - seg, rect.Height - seg);
        }
        if (Failed) {
          float c = b.Width * .6f;      // danger X on the failed current step
          LineIcons.Draw(g, LineIcons.Glyph.X,
              new RectangleF(b.X + (b.Width - c) / 2f, b.Y + (b.Height - c) / 2f, c, c), ringOuter);
        } else {
          // For a 20px dot the inner fill is 7.2px across.
          float inner = b.Width * .36f;
          using (SolidBrush fill = new SolidBrush(ringOuter))
            g.FillEllipse(fill, b.X + (b.Width - inner) / 2f, b.Y + (b.Height - inner) / 2f,
                inner, inner);
        }
      }
      else {
        using (SolidBrush surfaceFill = new SolidBrush(Brand.Surface))
        using (Pen ring = new Pen(Brand.Border, Math.Max(1f, seg * .75f))) {
          g.FillEllipse(surfaceFill, rect);
          g.DrawEllipse(ring, rect);
        }
      }
      // Centered label under each dot. The CURRENT step is the pill font; passed steps and
      // the rest a regular small font.
      Font f = current ? Brand.FontPill : Brand.FontBodySmall;
      // Current and passed labels use the text colour and the rest are muted. NoPrefix keeps &
      // literal.
      TextRenderer.DrawText(g, _labels[i], f, _texts[i],
          (current || done) ? Brand.Text : Brand.TextMuted,
          TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
          | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
  }
}

/// <summary>Accent, no underline; hover underlines.</summary>
internal sealed class TextLink : Control {
  private bool _hover;
  private bool _alignRight;

  public TextLink() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    SetStyle(ControlStyles.Selectable, false);
    Font = Brand.FontBodySemibold; ForeColor = Brand.Accent; BackColor = Brand.Bg;
    Cursor = Cursors.Hand; Size = new Size(200, 24);
  }

  /// <summary>Unwrapped text width plus a 2px overhang allowance.</summary>
  internal int PreferredTextWidth {
    // A null Text measures as empty. The flags match OnPaint apart from alignment.
    get { return TextRenderer.MeasureText(Text ?? string.Empty, Font, new Size(int.MaxValue, int.MaxValue),
        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 2; }
  }

  /// <summary>Right-align the text inside a wider control; hover/hit-test still span the
  /// whole control.</summary>
  public bool AlignRight {
    get { return _alignRight; }
    // Skips the repaint when the value does not change.
    set { if (_alignRight == value) return; _alignRight = value; Invalidate(); }
  }

  protected override void OnTextChanged(EventArgs e) {
    base.OnTextChanged(e);
    // The accessible name follows the visible text.
    AccessibleName = Text;
    Invalidate();
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.Clear(BackColor);
    // The underlined font is created for this paint only. The finally disposes that copy and never
    // the control's own Font.
    Font f = _hover ? new Font(Font, Font.Style | FontStyle.Underline) : Font;
    try {
      TextRenderer.DrawText(g, Text ?? string.Empty, f, ClientRectangle, ForeColor,
          TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding
          | (_alignRight ? TextFormatFlags.Right : TextFormatFlags.Left)
          | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    } finally { if (!ReferenceEquals(f, Font)) f.Dispose(); }
  }

  protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
  protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
  /// <summary>
  /// Raises Click without mouse input.
  /// </summary>
  internal void PerformClickForTest() { OnClick(EventArgs.Empty); }
}

/// <summary>
/// Legal acceptance line: «Нажимая «Оплатить», вы соглашаетесь с» + an "офертой" link +
/// "и" + a "политикой конфиденциальности" link - the two link words raise
/// <see cref="OfferClicked"/> / <see cref="PrivacyClicked"/>.
/// </summary>
internal sealed class PayLegalLine : Control {
  public event EventHandler OfferClicked;
  public event EventHandler PrivacyClicked;

  public const int LineHeight = 16;
  public const int LineGap = 2;
  /// <summary>
  /// 34 = two 16px lines plus the 2px gap.
  /// </summary>
  public const int TwoLineHeight = 34;
  private const TextFormatFlags MeasureFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
      | TextFormatFlags.NoPadding;
  private const TextFormatFlags DrawFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
      | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

  /// <summary>
  /// -1 means no link is hovered, the same value Run.Link uses for plain words.
  /// </summary>
  private int _hovered = -1;
  private bool _twoLines;
  /// <summary>
  /// Null means the runs must be measured again. Verb, Centered, TwoLines, font and size changes
  /// all clear it.
  /// </summary>
  private List<Run> _runs;
  private Font _underline;
  private string _verb = DefaultVerb;
  private bool _centered;
  private bool _underlineLinks;

  /// <summary>The default quoted verb of the line.</summary>
  public const string DefaultVerb = "Оплатить";

  /// <summary>The lead of the line for the default verb.</summary>
  public const string Lead = "Нажимая «Оплатить», вы соглашаетесь с";
  public const string OfferWord = "офертой";
  public const string Joiner = "и";
  public const string PrivacyWord = "политикой конфиденциальности";
  /// <summary>The whole sentence for the default verb.</summary>
  public const string FullText = "Нажимая «Оплатить», вы соглашаетесь с офертой и политикой конфиденциальности";

  public PayLegalLine() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    SetStyle(ControlStyles.Selectable, false);
    Font = Brand.FontSmall; ForeColor = Brand.TextSubtle;
    BackColor = Color.White; AccessibleName = FullText;
    Size = new Size(400, LineHeight);
  }

  /// <summary>The quoted verb of the line. Setting it re-lays the runs out and updates the
  /// accessible name, because different verbs have different widths. Empty falls back to
  /// <see cref="DefaultVerb"/>.</summary>
  public string Verb {
    get { return _verb; }
    set {
      // Null and empty both fall back to DefaultVerb, the same rule LeadFor uses.
      _verb = string.IsNullOrEmpty(value) ? DefaultVerb : value;
      AccessibleName = FullTextFor(_verb);
      _runs = null;   // the run x positions re-measure for the new sentence
      Invalidate();
    }
  }

  /// <summary>The lead of the accepting line for a verb.</summary>
  public static string LeadFor(string verb) {
    return "Нажимая «" + (string.IsNullOrEmpty(verb) ? DefaultVerb : verb) + "», вы соглашаетесь с";
  }
  /// <summary>The whole accepting line for a verb.</summary>
  public static string FullTextFor(string verb) { return LeadFor(verb) + " офертой и политикой конфиденциальности"; }

  /// <summary>Centres each line horizontally in the control.</summary>
  public bool Centered {
    get { return _centered; }
    set { _centered = value; _runs = null; Invalidate(); }
  }

  /// <summary>Underlines both links permanently instead of only under the cursor.</summary>
  public bool UnderlineLinks {
    get { return _underlineLinks; }
    // Runs are measured with the plain Font, so underlining changes no layout and the cache is
    // kept.
    set { _underlineLinks = value; Invalidate(); }
  }

  /// <summary>Two-line variant. The line breaks after «и» when the lead with «офертой и» fits,
  /// otherwise before «офертой», so each link stays on one line.</summary>
  public bool TwoLines {
    get { return _twoLines; }
    set { if (_twoLines == value) return; _twoLines = value; _runs = null; Invalidate(); }
  }

  /// <summary>Would the full sentence fit on one line at the given font and layout width?</summary>
  public static bool FitsOneLine(Control owner, Font font, int layoutWidth) {
    return FitsOneLine(owner, font, layoutWidth, DefaultVerb);
  }
  public static bool FitsOneLine(Control owner, Font font, int layoutWidth, string verb) {
    font = font ?? Brand.FontSmall;
    // Measured with the same flags as the runs, plus the padding on both sides that Runs reserves.
    int text = TextRenderer.MeasureText(FullTextFor(verb), font, new Size(int.MaxValue, int.MaxValue),
        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
        + LeftPadding(font) * 2;   // same left ink safety + trailing room the control reserves
    // The measured width goes through Dpi.ToLayout before it is compared, so layoutWidth must be
    // in that result's units.
    return Dpi.ToLayout(owner, text) <= layoutWidth;
  }

  /// <summary>Left ink safety/interior room; follows the font size.</summary>
  internal static int LeftPadding(Font font) {
    const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
        | TextFormatFlags.NoPadding;
    // A tall line pads more. Example: an "Ag" height of 16 gives ceil(2.67) = 3.
    return (int)Math.Ceiling(
        TextRenderer.MeasureText("Ag", font, new Size(int.MaxValue, int.MaxValue), flags).Height
        / 6f);
  }

  /// <summary>One word of the sentence, a link or not.</summary>
  internal struct Run { public string Text; public Rectangle Bounds; public int Link; /* -1 off, 0 offer, 1 privacy */ }

  /// <summary>Arranges the words left to right onto one or two lines with an injected measurer,
  /// so a test sees the exact arrangement the control paints.</summary>
  internal static List<Run> Arrange(Func<string, int> width, bool twoLines, int available,
      int lineHeight, int secondTop) {
    return Arrange(width, twoLines, available, lineHeight, secondTop, Lead);
  }

  internal static List<Run> Arrange(Func<string, int> width, bool twoLines, int available,
      int lineHeight, int secondTop, string lead) {
    // A null lead falls back to the default Lead.
    lead = lead ?? Lead;
    string[] words = new[] { lead, OfferWord, Joiner, PrivacyWord };
    int[] link = new[] { -1, 0, -1, 1 };   // 0 offer, 1 privacy
    int cut = -1;
    // Cut 3 breaks after «и» and cut 1 breaks before «офертой». Only the first line is tested
    // against available; the second line's width is never checked.
    if (twoLines) cut = width(lead + " офертой и") <= available ? 3 : 1;
    List<Run> runs = new List<Run>(words.Length);
    string line = string.Empty; int y = 0;
    for (int i = 0; i < words.Length; i++) {
      // At the cut the line text restarts and y moves to secondTop.
      if (i == cut) { line = string.Empty; y = secondTop; }
      string word = words[i];
      // The whole line so far is measured so the spaces between words count.
      line = line.Length == 0 ? word : line + " " + word;   // the control paints with NoPrefix, so & stays literal
      int w = width(word);
      // A word's right edge sits at the end of the measured line. Example: width("A b") 30 and
      // width("b") 8 put "b" at x 22.
      runs.Add(new Run { Text = word, Bounds = new Rectangle(width(line) - w, y, w, lineHeight), Link = link[i] });
    }
    return runs;
  }

  private List<Run> Runs() {
    if (_runs != null) return _runs;
    Font f = Font; int h = ClientSize.Height;
    // Two lines split the height. Example: h 34 gives height 17 and second line top 17, and h 33
    // gives 16 and 17.
    int lines = _twoLines ? Math.Max(1, h / 2) : Math.Max(1, h);
    int second = _twoLines ? h - lines : 0;
    // Ink safety: the first word has no preceding gap and text can extend before logical x.
    int pad = LeftPadding(f);
    // The available width leaves pad on both sides.
    List<Run> runs = Arrange(text => TextRenderer.MeasureText(text, f,
        new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
        | TextFormatFlags.NoPadding).Width, _twoLines, ClientSize.Width - pad * 2, lines, second,
        LeadFor(_verb));
    // The list indexer returns a copy of the struct, so each run is copied, offset and written
    // back.
    for (int r = 0; r < runs.Count; r++) { Run shifted = runs[r]; shifted.Bounds.Offset(pad, 0); runs[r] = shifted; }
    // Pass 0 centres the line at y 0 and pass 1 the line at y second.
    if (_centered) for (int pass = 0; pass < 2; pass++) {
      int lineTop = pass == 0 ? 0 : second, farRight = 0, left = int.MaxValue;
      foreach (Run run in runs) {
        if (run.Bounds.Y != lineTop) continue;
        farRight = Math.Max(farRight, run.Bounds.Right); left = Math.Min(left, run.Bounds.Left);
      }
      // A line with no runs is skipped.
      if (left == int.MaxValue) continue;
      // A line wider than the control pins its left edge at 0. Example: width 400 and a 300px line
      // starting at 3 shift by 47.
      int lineShift = Math.Max(0, (ClientSize.Width - (farRight - left)) / 2) - left;
      for (int r = 0; r < runs.Count; r++) if (runs[r].Bounds.Y == lineTop) {
        Run moved = runs[r]; moved.Bounds.Offset(lineShift, 0); runs[r] = moved;
      }
      if (second == 0) break;
    }
    _runs = runs;
    return _runs;
  }
  /// <summary>
  /// Arrange always yields four runs, so index 0 (the lead) exists.
  /// </summary>
  internal int TextLeft { get { Run run = Runs()[0]; return run.Bounds.X; } }
  /// <summary>Which link word the point is over, or -1.</summary>
  internal int LinkAt(Point point) {
    List<Run> runs = Runs();
    for (int i = 0; i < runs.Count; i++) if (runs[i].Link >= 0 && runs[i].Bounds.Contains(point)) return runs[i].Link;
    return -1;
  }
  /// <summary>The laid-out rect of a link word, or empty.</summary>
  internal Rectangle LinkBounds(int link) {
    List<Run> runs = Runs();
    for (int i = 0; i < runs.Count; i++) if (runs[i].Link == link) return runs[i].Bounds;
    return Rectangle.Empty;
  }
  /// <summary>Right edge of the laid-out text.</summary>
  internal int TextRight {
    get { int right = 0; foreach (Run run in Runs()) right = Math.Max(right, run.Bounds.Right); return right; }
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.Clear(BackColor);
    foreach (Run run in Runs()) {
      Color colour; Font f;
      if (run.Link < 0) {
        colour = Enabled ? ForeColor : Brand.TextFaint; f = Font;
      } else {
        colour = Enabled ? Brand.Accent : Brand.TextFaint;
        // Disabled links never underline.
        f = Enabled && (_underlineLinks || run.Link == _hovered) ? Underline() : Font;
      }
      // Widened by 4 so ink past the measured width, which uses NoPadding, is not clipped.
      TextRenderer.DrawText(g, run.Text, f,
          new Rectangle(run.Bounds.X, run.Bounds.Y, run.Bounds.Width + 4, run.Bounds.Height),
          colour, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
          | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
  }

  /// <summary>
  /// Created once and shared by every link paint. Font changes and Dispose release it.
  /// </summary>
  private Font Underline() { if (_underline == null) _underline = new Font(Font, Font.Style | FontStyle.Underline); return _underline; }

  protected override void OnFontChanged(EventArgs e) {
    base.OnFontChanged(e);
    // The cached underline font was derived from the old font.
    if (_underline != null) { _underline.Dispose(); _underline = null; }
    _runs = null; Invalidate();
  }
  /// <summary>
  /// ResizeRedraw already repaints on resize, so only the runs are dropped here.
  /// </summary>
  protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); _runs = null; }
  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    // A disabled control never hovers and never shows the hand cursor.
    int link = Enabled ? LinkAt(e.Location) : -1;
    Cursor = link >= 0 ? Cursors.Hand : Cursors.Default;
    if (link != _hovered) { _hovered = link; Invalidate(); }
  }
  protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (_hovered != -1) { _hovered = -1; Invalidate(); } }
  protected override void OnMouseClick(MouseEventArgs e) {
    base.OnMouseClick(e);
    if (e.Button != MouseButtons.Left || !Enabled) return;
    RaiseLink(LinkAt(e.Location));
  }
  internal void PerformLinkClickForTest(int link) { RaiseLink(link); }
  private void RaiseLink(int link) {
    // 1 raises PrivacyClicked, 0 raises OfferClicked, and any other value raises nothing. The
    // handler is copied before the null check.
    EventHandler handler = link == 1 ? PrivacyClicked : link == 0 ? OfferClicked : null;
    if (handler != null) handler(this, EventArgs.Empty);
  }
  protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
  protected override void Dispose(bool disposing) {
    if (disposing && _underline != null) { _underline.Dispose(); _underline = null; }
    base.Dispose(disposing);
  }
}
}
