/*
 * Turns a PlanStripModel into a rounded tile that holds up to four label/value fact cells, or a
 * title-over-subtitle note, plus an optional call-to-action button at the right and a tooltip.
 * Apply rebuilds the fact list and the button state. Relayout then measures the text into CellSpec
 * values and passes them to the static Compute, whose Placement is stored in _placement and read
 * by painting, hit testing and the tooltip. All sizes are design constants that ScaleFor scales
 * from RowHeight or GridHeight to the control's real height. Mouse releases over a cell, and
 * clicks on the button, raise FactClicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>Plan strip: tariff / status / devices / remaining traffic, with an optional action button.</summary>
    internal sealed class PlanStrip : Control
    {
        internal const int TilePad = 4;
        internal const int CellHeight = 44;
        /// <summary>
        /// Design height of the single-row arrangement; ScaleFor divides by it to turn the
        /// constants below into pixels when not in grid mode.
        /// </summary>
        public const int RowHeight = 52;

        /// <summary>Height of the two-row grid arrangement.</summary>
        public const int GridHeight = 112;

        /// <summary>Backward-compatible alias of <see cref="RowHeight"/>.</summary>
        public const int DesignHeight = RowHeight;
        /// <summary>
        /// Width threshold: UsesGrid picks the two-row grid for any available width below this. It
        /// is also the control's initial width.
        /// </summary>
        internal const int RowMinColumn = 576;
        internal const int CellPadLeft = 12;
        internal const int CellPadRight = 8;
        internal const int CellRadius = 10;
        internal const int LabelHeight = 16;
        internal const int LabelGap = 2;
        internal const int ValueHeight = 17;
        internal const int BarGap = 6;
        /// <summary>
        /// Vertical budget for a cell's text block. Label 16 + gap 2 + value 17 + bar gap 6 uses 41
        /// of these 44, leaving the traffic bar 3 design pixels.
        /// </summary>
        internal const int CellContent = CellHeight;
        internal const int ChevronSize = 14;
        internal const int TrailGap = 8;
        internal const int CellShareMax = 140;
        internal const int MinBarWidth = 64;
        internal const int CtaHeight = 32;
        internal const int CtaPad = 16;
        internal const int CtaMinWidth = 96;
        internal const int CtaGap = CtaPad;
        /// <summary>
        /// Added to every measured text width so neighbouring columns never touch; UpdateTip
        /// subtracts it again before it judges whether a value was cut.
        /// </summary>
        internal const int MeasureSafety = 4;
        internal const int CornerRadius = 14;
        /// <summary>
        /// Floor for the squeeze in Compute: if keeping tariff and status whole would push the
        /// other cells below this width, every cell is squeezed together instead.
        /// </summary>
        internal const int MinCellWidth = 106;

        /// <summary>
        /// Also used as the background for text drawing and as the button's BackColor, so text and
        /// button blend into the tile.
        /// </summary>
        internal static readonly Color TileFill = Brand.Surface;
        internal static readonly Font ValueFont = Brand.FontBody;
        internal static readonly Font LabelFont = Brand.FontBodySmall;

        /// <summary>
        /// One shown fact. Its index in _facts matches its index in Placement.Cells, and that is
        /// how painting and hit testing pair them.
        /// </summary>
        sealed class Fact
        {
            public PlanFact Id;
            public string Label;
            public string Value;
            public bool Bar;
        }

        /// <summary>
        /// Text is the wider of the measured label and value plus the safety margin; Capsule is the
        /// measured capsule text width, or 0 for none; Keep marks tariff and status, which keep
        /// their natural width in a squeeze.
        /// </summary>
        internal struct CellSpec { public int Text; public bool Bar; public int Capsule; public bool Keep; }

        /// <summary>
        /// Rectangles in control coordinates. An absent part stays an empty rectangle, and painting
        /// tests Width &gt; 0 to skip it.
        /// </summary>
        internal struct CellPlace
        {
            public Rectangle Cell, Label, Value, Bar, Chevron, Capsule;
        }

        internal struct Placement
        {
            public Rectangle Tile;
            public CellPlace[] Cells;
            public Rectangle Cta, NoteTitle, NoteSubtitle;
            public bool NoChevrons;
        }

        /// <summary>
        /// Child button placed by Relayout at _placement.Cta and hidden unless ShowsButton holds.
        /// </summary>
        readonly FlatButton _cta;
        readonly DarkToolTip _tip;
        PlanStripModel _model = new PlanStripModel();
        readonly List<Fact> _facts = new List<Fact>(4);
        /// <summary>
        /// Index into _facts of the hovered cell, or -1 for none.
        /// </summary>
        int _hoverCell = -1;
        Placement _placement;
        bool _grid;
        /// <summary>
        /// _laying blocks re-entry: Relayout is called from OnLayout and OnSizeChanged, and it
        /// moves the child button itself. _hoverCapsule is true when the pointer is inside the
        /// hovered cell's capsule.
        /// </summary>
        bool _laying, _hoverCapsule;

        /// <summary>Raised on a real press (left button, enabled) on a fact cell.
        /// <c>true</c> names the subscription capsule — a deliberately narrower
        /// hot zone: a status cell must not act on its own body.</summary>
        public event EventHandler<PlanFactEventArgs> FactClicked;

        public PlanStrip()
        {
            // Double-buffered user painting with a full redraw on resize, because cell positions
            // depend on the whole width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false); // a mouse surface, not a tab stop
            BackColor = Brand.Bg;
            // Setting Size here already fires OnSizeChanged; Relayout returns early until _tip
            // exists, so the real first layout is the call at the end.
            Size = new Size(RowMinColumn, RowHeight);
            _cta = new FlatButton { Kind = FlatButtonKind.Primary, Font = Brand.FontBodySemibold,
                BackColor = TileFill, Visible = false };
            // The button reports itself as PlanFact.Action, never as a capsule.
            _cta.Click += (_, __) => Raise(PlanFact.Action, false);
            Controls.Add(_cta);
            _tip = new DarkToolTip();
            Relayout();
        }

        public PlanStripModel Model { get { return _model; } }

        /// <summary>
        /// Switching modes only relays out and repaints. The caller sets the matching height, for
        /// example with HeightFor.
        /// </summary>
        public bool GridLayout
        {
            get { return _grid; }
            set { if (_grid != value) { _grid = value; Relayout(); Invalidate(); } }
        }

        internal FlatButton Cta { get { return _cta; } }
        internal Rectangle TileBounds { get { return _placement.Tile; } }
        internal Placement CurrentPlacement { get { return _placement; } }
        /// <summary>
        /// Builds a new list on each read, in cell order.
        /// </summary>
        internal IList<PlanFact> ShownFacts
        {
            get { var ids = new List<PlanFact>(); foreach (var f in _facts) ids.Add(f.Id); return ids; }
        }

        /// <summary>
        /// A null or invisible model shows nothing. Otherwise the tile needs facts or a non-empty
        /// title.
        /// </summary>
        public static bool ShowsTile(PlanStripModel model)
        {
            return model != null && model.Visible && (model.HasFacts || !string.IsNullOrEmpty(model.Title));
        }

        /// <summary>
        /// For example, 575 selects the grid and 576 the row.
        /// </summary>
        public static bool UsesGrid(int availableDesignWidth)
        {
            return availableDesignWidth < RowMinColumn;
        }

        public static int HeightFor(bool grid)
        {
            return grid ? GridHeight : RowHeight;
        }

        /// <summary>
        /// Requires the policy to allow a button for the kind, the kind to be neither X1 nor X2,
        /// non-empty text, and a Primary or Tonal style.
        /// </summary>
        internal static bool ShowsButton(PlanStripModel model)
        {
            return model != null && PlanStripPolicy.ShowsCta(model.Kind)
                && model.Kind != PlanStripKind.X1 && model.Kind != PlanStripKind.X2
                && !string.IsNullOrEmpty(model.CtaText)
                && (model.CtaKind == PlanCtaKind.Primary || model.CtaKind == PlanCtaKind.Tonal);
        }

        /// <summary>
        /// A null model is replaced by an empty one. Facts are added in a fixed order and empty
        /// values are skipped, so a missing fact moves later facts to lower cell indices. Hover
        /// state is reset for that reason before the new layout and repaint.
        /// </summary>
        public void Apply(PlanStripModel model)
        {
            _model = model ?? new PlanStripModel();
            _facts.Clear();
            if (_model.HasFacts)
            {
                AddFact(PlanFact.Tariff, "Ваш тариф", _model.Tariff, false);
                AddFact(PlanFact.Status, "Статус", _model.Status, false);
                AddFact(PlanFact.Devices, "Устройств", _model.Devices, false);
                AddFact(PlanFact.Traffic, "Осталось трафика", _model.TrafficValue, _model.ShowsBar);
            }
            // A hidden button gets empty text, so no old label lingers.
            _cta.Text = ShowsButton(_model) ? _model.CtaText : string.Empty;
            _cta.Kind = _model.CtaKind == PlanCtaKind.Primary ? FlatButtonKind.Primary : FlatButtonKind.Tonal;
            _cta.Visible = ShowsButton(_model);
            _hoverCell = -1;
            _hoverCapsule = false;
            Relayout();
            Invalidate();
        }

        /// <summary>
        /// A null or empty value adds no cell at all.
        /// </summary>
        void AddFact(PlanFact id, string label, string value, bool bar)
        {
            if (string.IsNullOrEmpty(value)) return;
            _facts.Add(new Fact { Id = id, Label = label, Value = value, Bar = bar });
        }

        /// <summary>
        /// Critical maps to the danger colour, Warning to the warning colour, and any other tone to
        /// normal text.
        /// </summary>
        internal static Color ValueColor(PlanStripModel model, PlanFact fact)
        {
            var tone = model.ToneOf(fact);
            if (tone == PlanAccent.Critical) return Brand.Danger;
            return tone == PlanAccent.Warning ? Brand.Warn : Brand.Text;
        }

        // ---- layout ---------------------------------------------------------
        public void Relayout()
        {
            // Only true during construction, before the tooltip exists.
            if (_tip == null) return;
            if (_laying) return;
            _laying = true;
            try
            {
                int safety = ScaleFor(MeasureSafety, Height, _grid);
                var specs = new CellSpec[_facts.Count];
                for (int i = 0; i < _facts.Count; i++)
                {
                    var f = _facts[i];
                    // Only the fact named by CapsuleFact gets a capsule, and only when CapsuleText
                    // is non-empty.
                    bool capsule = _model.CapsuleFact == f.Id && !string.IsNullOrEmpty(_model.CapsuleText);
                    specs[i] = new CellSpec
                    {
                        Text = Math.Max(Measure(f.Label, LabelFont), Measure(f.Value, ValueFont)) + safety,
                        Bar = f.Bar,
                        Capsule = capsule ? Measure(_model.CapsuleText, Brand.FontPill) : 0,
                        Keep = f.Id == PlanFact.Tariff || f.Id == PlanFact.Status,
                    };
                }
                bool cta = ShowsButton(_model);
                // A tile that shows no facts but has a title is a note:
                // whole-width text instead of a grid of cells.
                bool note = !_model.HasFacts && ShowsTile(_model);
                int noteWidth = note
                    ? Math.Max(Measure(_model.Title, Brand.FontBodySemibold),
                               Measure(_model.Subtitle, LabelFont)) + safety
                    : 0;
                // A hidden tile gets an empty placement with a zero-length Cells array and an
                // empty Cta rectangle, which also shrinks the button to nothing.
                _placement = ShowsTile(_model)
                    ? Compute(Width, Height, _grid, specs, cta,
                              cta ? Measure(_cta.Text, _cta.Font) : 0, note, noteWidth)
                    : new Placement { Cells = new CellPlace[0] };
                _cta.Bounds = _placement.Cta;
                // Runs after placement because it compares the placed value widths with the
                // measured ones.
                UpdateTip(specs);
            }
            finally { _laying = false; }
        }

        /// <summary>
        /// Tooltip text is the subtitle when traffic is empty, followed by every fact as "label:
        /// value" when any value column is narrower than its text. Lines are joined with newlines,
        /// and an empty string clears the tip.
        /// </summary>
        void UpdateTip(CellSpec[] specs)
        {
            var texts = new List<string>(_facts.Count + 1);
            if (_model.TrafficEmpty && !string.IsNullOrEmpty(_model.Subtitle))
                texts.Add(_model.Subtitle);
            // When a fact value could not be drawn whole, the tooltip lists all facts.
            if (_placement.Cells != null)
            {
                // `safety` is a layout allowance — value columns budget it so two
                // widest facts never collide. A value whose column is at least
                // its stated need is drawn whole; the allowance is not a verdict
                // on the text.
                bool truncated = false;
                // Worked example: a value measuring 80 with safety 4 gives Text 84, and the test
                // compares against 84 - 4 = 80. A 79-pixel column counts as truncated; an 80-pixel
                // one does not.
                for (int i = 0; i < _placement.Cells.Length && i < specs.Length; i++)
                    if (_placement.Cells[i].Value.Width
                            < specs[i].Text - ScaleFor(MeasureSafety, Height, _grid))
                        truncated = true;
                if (truncated)
                    foreach (var f in _facts) texts.Add(f.Label + ": " + f.Value);
            }
            _tip.SetToolTip(this, string.Join(Environment.NewLine, texts.ToArray()));
        }

        internal string TipText { get { return _tip.GetToolTip(this); } }

        /// <summary>
        /// Every size change recomputes the placement, because all geometry scales with Height and
        /// fills Width.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Relayout();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            Relayout();
        }

        /// <summary>
        /// Always scales against the row design height, whatever mode the control is in.
        /// </summary>
        internal static int Scale(int value, int height)
        {
            return ScaleFor(value, height, false);
        }

        /// <summary>
        /// Rounds to nearest. For example, value 12 at height 78 in row mode gives (12*78 + 26) /
        /// 52 = 18. A zero or negative height, or exactly the design height, returns the value
        /// unchanged.
        /// </summary>
        internal static int ScaleFor(int value, int height, bool grid)
        {
            int design = HeightFor(grid);
            return height <= 0 || height == design ? value : (value * height + design / 2) / design;
        }

        /// <summary>
        /// Pure layout. It reserves the button strip at the right, then takes one of three paths: a
        /// note block, the two-row grid, or a single row sized from natural widths with equal
        /// sharing or a squeeze. It touches no control state, so it can be called without an
        /// instance.
        /// </summary>
        internal static Placement Compute(int width, int height, bool grid, CellSpec[] specs,
            bool cta, int ctaTextWidth, bool note, int noteWidth)
        {
            Func<int, int> s = v => ScaleFor(v, height, grid);
            var p = new Placement { Cells = new CellPlace[specs == null ? 0 : specs.Length] };
            p.Tile = new Rectangle(0, 0, Math.Max(0, width), Math.Max(0, height));
            int pad = s(TilePad);
            // At design scale, button text 60 gives max(96, 60 + 32) = 96, and text 100 gives 132.
            int ctaWidth = cta ? Math.Max(s(CtaMinWidth), ctaTextWidth + s(CtaPad) * 2) : 0;
            // Width taken from the right of the cells: a gap, the button, and (added below) a
            // further 2*TilePad margin.
            int trail = cta ? s(CtaPad) + ctaWidth : 0;
            var body = new Rectangle(pad, pad, Math.Max(0, width - pad * 2), Math.Max(0, height - pad * 2));
            if (cta)
            {
                int w = Math.Min(ctaWidth, Math.Max(0, body.Width));
                int h = Math.Min(s(CtaHeight), height);
                // The button's right edge sits 2*TilePad inside the body, and it is centred on the
                // full control height.
                p.Cta = new Rectangle(body.Right - s(TilePad * 2) - w, (height - h) / 2, w, h);
                trail += s(TilePad * 2);
            }
            var cells = new Rectangle(body.X, body.Y, Math.Max(0, body.Width - trail), body.Height);

            // Also taken when there are no specs, so the result always has title and subtitle
            // rectangles rather than empty cells.
            if (note || p.Cells.Length == 0)
            {
                // One note: centered block, title over a lighter subtitle.
                int block = s(ValueHeight) + s(LabelGap) + s(LabelHeight);
                int top = (height - block) / 2;
                int x = cells.X + s(CellPadLeft);
                int w = Math.Max(0, cells.Right - x);
                p.NoteTitle = new Rectangle(x, top, w, s(ValueHeight));
                p.NoteSubtitle = new Rectangle(x, top + s(ValueHeight) + s(LabelGap), w, s(LabelHeight));
                return p;
            }

            // Grid (narrow): two rows, facts 1-2 over 3-4, cell width = half.
            var naturals = new int[specs.Length];
            // Natural widths are first computed with chevrons; the row path may recompute them
            // without.
            for (int i = 0; i < specs.Length; i++) naturals[i] = NaturalCell(specs[i], s, true);
            if (grid)
            {
                // Grid cells ignore natural widths: fact i goes to column i % 2 and row i / 2. The
                // right column takes the remainder, so an odd width loses no pixel. Chevrons
                // always stay on.
                int rowH = cells.Height / 2, halfW = cells.Width / 2;
                for (int i = 0; i < specs.Length; i++)
                {
                    int col = i % 2, row = i / 2;
                    var cell = new Rectangle(cells.X + col * halfW, cells.Y + row * rowH,
                        col == 0 ? halfW : cells.Width - halfW, rowH);
                    p.Cells[i] = PlaceCell(cell, specs[i], s, true);
                }
                return p;
            }

            int natural = 0;
            for (int i = 0; i < naturals.Length; i++) natural += naturals[i];
            bool chevrons = true;
            // When the cells do not fit even at natural width, the chevrons are dropped everywhere
            // and the widths are recomputed before any squeezing. NoChevrons records that choice.
            if (natural > cells.Width)
            {
                chevrons = false;
                p.NoChevrons = true;
                natural = 0;
                for (int i = 0; i < specs.Length; i++)
                {
                    naturals[i] = NaturalCell(specs[i], s, false);
                    natural += naturals[i];
                }
            }
            var widths = new int[specs.Length];
            if (natural <= cells.Width)
            {
                // Equal share of the free space caps at CellShareMax; the leftover centers.
                int share = specs.Length == 0 ? 0 : Math.Min(s(CellShareMax), (cells.Width - natural) / specs.Length);
                for (int i = 0; i < specs.Length; i++) widths[i] = naturals[i] + share;
            }
            else
            {
                // Squeeze splits the cells instead of truncating the pair: tariff
                // and status keep their whole natural widths; the middle cells
                // share what is left by water-filling, so no middle cell shrinks
                // while a wider sibling has room — the widest is always cut FIRST,
                // and ties are cut equally. If that level falls below the cell
                // floor, every cell is water-filled together.
                int keeps = 0;
                var others = new List<int>(specs.Length);
                for (int i = 0; i < specs.Length; i++)
                    if (specs[i].Keep) keeps += naturals[i]; else others.Add(naturals[i]);
                // -1 when there are no non-kept cells or the kept cells alone fill the row, so ok
                // fails and the fallback runs.
                int level = others.Count > 0 && keeps < cells.Width
                    ? WaterLevel(others.ToArray(), cells.Width - keeps) : -1;
                bool ok = level >= s(MinCellWidth);
                // In the fallback, kept cells are capped by the common level like the others.
                if (!ok) level = WaterLevel(naturals, cells.Width);
                for (int i = 0; i < specs.Length; i++)
                    widths[i] = ok && specs[i].Keep ? naturals[i] : Math.Min(naturals[i], level);
            }
            int total = 0;
            for (int i = 0; i < widths.Length; i++) total += widths[i];
            // Centres the row when the widths sum to less than the available width.
            int x0 = cells.X + Math.Max(0, (cells.Width - total) / 2);
            for (int i = 0; i < specs.Length; i++)
            {
                var cell = new Rectangle(x0, cells.Y, widths[i], cells.Height);
                p.Cells[i] = PlaceCell(cell, specs[i], s, chevrons);
                x0 += widths[i];
            }
            return p;
        }

        // Water-filling, by the book: ascending natural widths, each cell shows
        // min(natural, current level), leftover redistributed one cell at a
        // time. Because any cell showing less than the level means everything
        // after it showed less too (they are larger), the level is the floor of
        // ROOM/COUNT against the SMALLEST remaining natural — both rules in one
        // forward pass: the widest never goes first while a sibling has room,
        // and widths tied by the floor come out equal.
        internal static int WaterLevel(int[] natural, int room)
        {
            int[] sorted = (int[])natural.Clone();
            Array.Sort(sorted);
            int left = Math.Max(0, room);
            for (int i = 0; i < sorted.Length; i++)
            {
                int remaining = sorted.Length - i;
                if (sorted[i] * remaining > left) return left / remaining;
                left -= sorted[i];
            }
            return sorted.Length == 0 ? 0 : sorted[sorted.Length - 1];
        }

        /// <summary>
        /// At design scale a plain cell is 12 + text + 8 + 14 + 8 = text + 42 with a chevron, or
        /// text + 20 without. A capsule cell is text + capsule + 52. A bar widens the text part to
        /// at least 64.
        /// </summary>
        static int NaturalCell(CellSpec spec, Func<int, int> s, bool chevron)
        {
            int text = spec.Bar ? Math.Max(spec.Text, s(MinBarWidth)) : spec.Text;
            // The subscription cell ends in a pill whose own border does the
            // separating work, so it carries no second chevron.
            return spec.Capsule > 0
                ? s(CellPadLeft) + text + s(TilePad * 2) + spec.Capsule + s(CellPadLeft) * 2 + s(TilePad * 2)
                : s(CellPadLeft) + text + (chevron ? s(TilePad * 2) + s(ChevronSize) : 0) + s(TilePad * 2);
        }

        /// <summary>
        /// Works from the right edge: it inset by 2*TilePad, then takes the capsule (capped at half
        /// the cell) or the chevron, each followed by a gap. Label, value and bar share whatever
        /// width is left from CellPadLeft onward, and the text block is centred vertically.
        /// </summary>
        static CellPlace PlaceCell(Rectangle cell, CellSpec spec, Func<int, int> s, bool chevron)
        {
            var p = new CellPlace { Cell = cell };
            int right = cell.Right - s(TilePad * 2);
            if (spec.Capsule > 0)
            {
                int w = Math.Min(spec.Capsule + s(CellPadLeft) * 2, Math.Max(0, cell.Width / 2));
                int h = s(24);
                p.Capsule = new Rectangle(right - w,
                    cell.Y + (cell.Height - h) / 2, w, h);
                right = p.Capsule.Left - s(TilePad * 2);
            }
            else if (chevron)
            {
                int size = s(ChevronSize);
                p.Chevron = new Rectangle(right - size, cell.Y + (cell.Height - size) / 2, size, size);
                right = p.Chevron.Left - s(TilePad * 2);
            }
            int x = cell.X + s(CellPadLeft);
            int width = Math.Max(0, right - x);
            int blockHeight = Math.Min(s(CellContent), cell.Height);
            int top = cell.Y + Math.Max(0, (cell.Height - blockHeight) / 2);
            // At design scale the value starts at top + 18 and ends at top + 35, a height of 17.
            int valueTop = top + s(LabelHeight + LabelGap);
            int textBottom = top + s(ValueHeight + LabelGap + LabelHeight);
            p.Label = new Rectangle(x, top, width, s(LabelHeight));
            p.Value = new Rectangle(x, valueTop, width, textBottom - valueTop);
            if (spec.Bar)
            {
                // At design scale the bar runs from top + 41 to top + 44, is clipped to the cell
                // bottom, and is never less than 1 pixel high.
                int barTop = top + s(LabelHeight + LabelGap + ValueHeight + BarGap);
                int barBottom = Math.Min(top + blockHeight, cell.Bottom);
                p.Bar = new Rectangle(x, barTop, width, Math.Max(1, barBottom - barTop));
            }
            return p;
        }

        /// <summary>
        /// Empty text measures 0. It uses the same NoPrefix, SingleLine and NoPadding flags as the
        /// drawing code, so measured and drawn widths agree.
        /// </summary>
        static int Measure(string text, Font font)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        void Raise(PlanFact fact, bool capsule)
        {
            // Reads the handler into a local once, so the null check and the call use the same
            // delegate.
            var h = FactClicked;
            if (h != null) h(this, new PlanFactEventArgs(fact, capsule));
        }

        /// <summary>
        /// Raises the event as a click would, without mouse input.
        /// </summary>
        internal void PressFact(PlanFact fact, bool capsule) { Raise(fact, capsule); }

        // ---- input ----------------------------------------------------------
        int CellAt(Point p, out bool capsule)
        {
            // Returns the index of the first cell containing the point, or -1. Cells beyond the
            // fact count are ignored.
            capsule = false;
            if (_placement.Cells == null) return -1;
            // A fact without a cell is not interactive.
            for (int i = 0; i < _placement.Cells.Length && i < _facts.Count; i++)
                if (_placement.Cells[i].Cell.Contains(p))
                {
                    // An empty capsule rectangle contains no point, so this is only true for the
                    // capsule cell.
                    capsule = _placement.Cells[i].Capsule.Contains(p);
                    return i;
                }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool capsule;
            int cell = CellAt(e.Location, out capsule);
            // Repaints only when the hovered cell or capsule state changes, not on every move
            // within a cell.
            if (cell != _hoverCell || capsule != _hoverCapsule)
            {
                _hoverCell = cell;
                _hoverCapsule = capsule;
                Cursor = cell >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears hover only if a cell was hovered, which avoids a needless repaint.
            if (_hoverCell != -1)
            {
                _hoverCell = -1;
                _hoverCapsule = false;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left-button release over a cell raises the event, carrying that fact's id and
            // whether the point was on its capsule.
            if (e.Button != MouseButtons.Left) return;
            bool capsule;
            int cell = CellAt(e.Location, out capsule);
            if (cell >= 0) Raise(_facts[cell].Id, capsule);
        }

        /// <summary>
        /// Sets hover by fact id, or clears it for null or an id with no cell. It leaves
        /// _hoverCapsule and the cursor unchanged.
        /// </summary>
        internal void ForceHover(PlanFact? fact)
        {
            _hoverCell = -1;
            for (int i = 0; fact.HasValue && i < _facts.Count; i++)
                if (_facts[i].Id == fact.Value) _hoverCell = i;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            Rectangle t = _placement.Tile;
            // Nothing is drawn when the tile is hidden or has no room.
            if (t.Width <= 1 || t.Height <= 1 || !ShowsTile(_model)) return;
            // Half-pixel inset keeps the antialiased rounded edge inside the control.
            var card = new RectangleF(t.X + 0.5f, t.Y + 0.5f, t.Width - 1f, t.Height - 1f);
            Brand.FillRounded(g, card, ScaleFor(CornerRadius, Height, _grid), TileFill);

            // Critical accent turns the note title to the danger colour. NoteTitle and
            // NoteSubtitle come from the note path in Compute.
            if (_placement.Cells == null || _placement.Cells.Length == 0 || !_model.HasFacts)
            {
                // Without facts the tile presents a whole-width note:
                // title over subtitle.
                TextRenderer.DrawText(g, _model.Title ?? string.Empty, Brand.FontBodySemibold,
                    _placement.NoteTitle, _model.Accent == PlanAccent.Critical ? Brand.Danger : Brand.Text,
                    TileFill, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, _model.Subtitle ?? string.Empty, LabelFont, _placement.NoteSubtitle,
                    Brand.TextMuted, TileFill,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                return;
            }

            // A muted colour blended towards the tile fill, shared by every chevron.
            Color chevron = Brand.Mix(Brand.TextMuted, TileFill, 0.45);
            for (int i = 0; i < _placement.Cells.Length && i < _facts.Count; i++)
            {
                CellPlace c = _placement.Cells[i];
                Fact fact = _facts[i];
                // Skips a cell that the layout squeezed to nothing.
                if (c.Cell.Width <= 0) continue;
                Color cellFill = TileFill;
                // The hover fill is also passed as the text background, so the label and value
                // match the highlighted cell.
                if (i == _hoverCell)
                {
                    cellFill = Brand.Inset;
                    Brand.FillRounded(g, (RectangleF)c.Cell, ScaleFor(CellRadius, Height, _grid), cellFill);
                }
                TextRenderer.DrawText(g, fact.Label, LabelFont, c.Label, Brand.TextMuted, cellFill,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, fact.Value, ValueFont, c.Value, ValueColor(_model, fact.Id), cellFill,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                if (fact.Bar && c.Bar.Width > 0)
                    TrafficBar.PaintBar(g, c.Bar, _model.Fraction ?? 0, _model.TrafficEmpty);
                if (c.Capsule.Width > 0)
                {
                    Color fill, ink;
                    // The capsule shows its hover look only when its own cell is hovered and the
                    // pointer is inside the capsule.
                    FlatButton.CapsuleColors(CapsuleTone.Brand, i == _hoverCell && _hoverCapsule, false, out fill, out ink);
                    // A radius of half the height makes the ends fully round.
                    Brand.FillRounded(g, (RectangleF)c.Capsule, c.Capsule.Height / 2f, fill);
                    TextRenderer.DrawText(g, _model.CapsuleText, Brand.FontPill, c.Capsule, ink, fill,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                        | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                else if (c.Chevron.Width > 0)
                {
                    LineIcons.Draw(g, LineIcons.Glyph.ChevronRight, (RectangleF)c.Chevron, chevron);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is not in Controls, so it is disposed here; the button, as a child
            // control, is disposed by the base class.
            if (disposing && _tip != null) _tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
