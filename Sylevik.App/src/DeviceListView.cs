/*
 * Lays out and paints a devices tile on one control and turns pointer and keyboard input into
 * events. Apply stores a model and starts or stops the spinner timer. Arrange then rebuilds every
 * rectangle from that model for a given width and sets the control height, and both painting and
 * hit testing read only those rectangles. Mouse handlers and the Tab, arrow, Enter and Space keys
 * share one Hit value for hover, press and focus. Mouse and keyboard presses both end in Press,
 * which raises RetryClicked itself or hands off to PressRow, PressUnlink or PressUnlinkAll, and
 * these recheck the model before raising their events. While the model reports a pending unlink,
 * the unlink links stop being targets, and rows being unlinked draw a rotating arc in place of
 * their link.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace Sylevik.App
{
    // The devices tile as one native control: header, rows, pills and the
    // line icons are drawn on one owner-drawn surface, which also handles
    // mouse, cursor and keyboard.
    internal sealed class DeviceListView : Control
    {
        /// <summary>
        /// Unscaled layout sizes. Every use goes through S, which asks Ui.G2.S with the owner
        /// control, so the drawn size follows the owner's scale and not these raw numbers.
        /// </summary>
        internal const int Pad = 24;
        internal const int TopPad = 12;
        internal const int BottomPad = 8;
        internal const int HeaderHeight = 40;
        internal const int RowPadV = 12;
        internal const int RowPadRight = 16;
        /// <summary>
        /// Icon is reused as the row icon size, the minimum row content height and the height of
        /// every link hitbox (retry, unlink-all and each row's unlink link).
        /// </summary>
        internal const int Icon = 36;
        internal const int IconGap = 16;
        /// <summary>
        /// The width of the action column. It is reserved on every row while the model's ActionSlot
        /// is set, whether or not that row gets a link.
        /// </summary>
        internal const int ActionWidth = 94;
        internal const int StateGap = 12;
        internal const int ChevronGap = 4;
        internal const int Chevron = 16;
        internal const int PillGap = 8;
        internal const int SubGap = 2;
        internal const int LinkPad = 12;

        /// <summary>
        /// Scaling and all text measuring go through this owner control rather than through this
        /// control itself.
        /// </summary>
        private readonly Control _owner;

        // Every part of the tile, top to bottom, laid out in device pixels.
        private Rectangle _failure;
        private Rectangle _failureText;
        private Rectangle _retry;
        private Rectangle _tile;
        private Rectangle _header;
        private Rectangle _unlinkAll;
        private Rectangle _empty;
        private Rectangle _truncated;
        /// <summary>
        /// Drives the busy arc. It is created stopped, and only SyncSpin turns it on or off.
        /// </summary>
        private readonly System.Windows.Forms.Timer _spin;
        /// <summary>
        /// The start angle of the busy arc in degrees. It steps by 30 and wraps, so it only takes
        /// the values 0, 30 … 330.
        /// </summary>
        private int _spinAngle;

        public event Action<DeviceEntry> RowClicked;
        public event Action<DeviceEntry> UnlinkClicked;
        public event EventHandler UnlinkAllClicked;
        public event EventHandler RetryClicked;

        public DeviceListView(Control owner)
        {
            _owner = owner;
            // The whole surface is painted in OnPaint through a double buffer, and ResizeRedraw
            // repaints it on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Selectable plus TabStop let the control take keyboard focus, which the Tab and arrow
            // walking below depends on.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            BackColor = Ui.Brand.Bg;
            // The tile's own border and shadow are drawn inside `_tile` by
            // `Ui.G2.PaintTile`; the control itself keeps the page colour.
            Size = new Size(568, 120);
            // At 60 ms per tick and 30 degrees per step, the arc makes a full turn in 12 ticks,
            // which is 720 ms.
            _spin = new System.Windows.Forms.Timer { Interval = 60 };
            _spin.Tick += (a, b) =>
            {
                _spinAngle = (_spinAngle + 30) % 360;
                Invalidate();
            };
        }

        internal DeviceListModel Model { get { return _model; } }
        private DeviceListModel _model = new DeviceListModel();
        /// <summary>
        /// One layout per model entry from the last Arrange, with the same index as Entries. Hit
        /// tests, focus and painting all index into it.
        /// </summary>
        private readonly List<RowLayout> _rows = new List<RowLayout>();
        internal IList<Rectangle> RowBounds
        {
            get
            {
                // Builds a new list on each call, so a caller can't change the stored layouts
                // through it.
                List<Rectangle> result = new List<Rectangle>();
                foreach (RowLayout row in _rows)
                {
                    result.Add(row.Row);
                }
                return result;
            }
        }

        internal Rectangle UnlinkAllBounds { get { return _unlinkAll; } }
        internal Rectangle FailureBounds { get { return _failure; } }

        // Whether a pill ended up on the row's second line. `Pill.Y > Name.Y`
        // is the wrap itself; on one line the pill sits beside the name.
        internal bool PillUnderName(int row)
        {
            return row >= 0 && row < _rows.Count
                && _rows[row].Pill.Width > 0 && _rows[row].Pill.Y > _rows[row].Name.Y;
        }

        // What the row's action column reads, or "" where none is drawn.
        internal string ActionText(int row)
        {
            if (row < 0 || row >= _rows.Count)
            {
                return string.Empty;
            }
            // This reads only the layout, so while an unlink is pending and a spinner is drawn
            // instead, it still returns the link text.
            if (_rows[row].ActionHit.Width > 0)
            {
                return "Отвязать";
            }
            return _rows[row].NoSeat ? "Без места" : string.Empty;
        }

        public void Apply(DeviceListModel model)
        {
            // A null model becomes an empty one. The rectangles from the previous Arrange stay as
            // they are, so Arrange must follow for the layout to match the new entries.
            _model = model ?? new DeviceListModel();
            SyncSpin();
            Invalidate();
        }

        private void SyncSpin()
        {
            // The timer runs only while an unlink is pending and the control is visible. Any other
            // combination stops it.
            bool want = _model.Unlinking != null && Visible;
            if (want != _spin.Enabled)
            {
                _spin.Enabled = want;
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            SyncSpin();
        }

        /// <summary>
        /// Scales one layout size for the owner; see the constants above.
        /// </summary>
        private int S(int value) { return Ui.G2.S(_owner, value); }

        // Lays out every part of the tile for the given width. Returns the height.
        public int Arrange(int width)
        {
            // Every part starts as Rectangle.Empty. Parts the model doesn't ask for keep Width 0,
            // and painting, hit testing and focus all check that.
            _rows.Clear();
            _failure = _failureText = _retry = _tile = _header = _unlinkAll = _empty = _truncated = Rectangle.Empty;
            int y = 0;
            if (_model.Failure != null)
            {
                // The failure banner's text column starts after Pad, an 18 px glyph and a 12 px
                // gap. Its width leaves room for the retry link, 8 px and StateGap, and is clamped
                // to at least 1.
                int retryWidth = Ui.G2.TextWidth(_owner, "Повторить", Ui.Brand.FontBodySemibold) + S(LinkPad) * 2;
                int textLeft = S(Pad) + S(18) + S(12);
                int textWidth = Math.Max(1, width - textLeft - S(8) - retryWidth - S(StateGap));
                int textHeight = Ui.G2.TextHeight(_owner, _model.Failure, Ui.Brand.FontBody, textWidth);
                // At scale 1 with one 20 px line of text: height = max(36, 20) + 2 × 12 = 60, so
                // the text sits at y + 20 and the retry link at y + 12.
                int height = Math.Max(S(Icon), textHeight) + S(RowPadV) * 2;
                _failure = new Rectangle(0, y, width, height);
                _failureText = new Rectangle(textLeft, y + (height - textHeight) / 2, textWidth, textHeight);
                // The retry link is right-aligned with RowPadV as its right margin and is Icon
                // tall, centred in the banner.
                _retry = new Rectangle(width - S(RowPadV) - retryWidth, y + (height - S(Icon)) / 2,
                    retryWidth, S(Icon));
                y += height;
            }

            if (_model.ShowList)
            {
                // A 16 px gap separates the banner from the tile, but only when both are shown.
                if (_failure.Height > 0)
                {
                    y += S(16);
                }
                int tileTop = y;
                y += S(TopPad);
                _header = new Rectangle(S(Pad), y, width - S(Pad) * 2, S(HeaderHeight));
                if (_model.UnlinkAll)
                {
                    int linkWidth = Ui.G2.TextWidth(_owner, "Отвязать все", Ui.Brand.FontBodySemibold) + S(LinkPad) * 2;
                    // The unlink-all link is centred on the header line. At scale 1 it sits (40 −
                    // 36) / 2 = 2 px below the header top.
                    _unlinkAll = new Rectangle(width - S(RowPadV) - linkWidth, y + (S(HeaderHeight) - S(Icon)) / 2,
                        linkWidth, S(Icon));
                }
                y += S(HeaderHeight);
                if (_model.Entries.Count == 0)
                {
                    // With no entries, a wrapped message fills the text width, followed by a 16 px
                    // gap.
                    int emptyHeight = Ui.G2.TextHeight(_owner, "Пока нет данных об устройствах",
                        Ui.Brand.FontBody, width - S(Pad) * 2);
                    _empty = new Rectangle(S(Pad), y, width - S(Pad) * 2, emptyHeight);
                    y += emptyHeight + S(16);
                }
                else
                {
                    // One read of the clock for every row's elapsed line.
                    DateTime now = DateTime.UtcNow;
                    for (int i = 0; i < _model.Entries.Count; i++)
                    {
                        // Rows stack with no gap, each starting at the previous row's bottom. The
                        // divider is painted on each row's top edge instead.
                        RowLayout row = ArrangeRow(_model.Entries[i], width, y, now);
                        _rows.Add(row);
                        y = row.Row.Bottom;
                    }
                    // The note sits 4 px under the last row and is followed by BottomPad. The
                    // common BottomPad below adds another, so at scale 1 there are 16 px under the
                    // note.
                    if (_model.Truncated)
                    {
                        string note = "Показаны не все устройства";
                        int h = Ui.G2.TextHeight(_owner, note, Ui.Brand.FontBodySmall, width - S(Pad) * 2);
                        _truncated = new Rectangle(S(Pad), y + S(4), width - S(Pad) * 2, h);
                        y = _truncated.Bottom + S(BottomPad);
                    }
                }
                y += S(BottomPad);
                // The tile covers the header down to the bottom pad. It never includes the failure
                // banner, which is painted as its own tile.
                _tile = new Rectangle(0, tileTop, width, y - tileTop);
            }
            // With neither banner nor list shown, the control still keeps a height of 1. The same
            // value is returned to the caller.
            Height = Math.Max(1, y);
            Invalidate();
            return Math.Max(1, y);
        }

        // One row, its hitbox and every control inside it.
        private RowLayout ArrangeRow(DeviceEntry entry, int width, int top, DateTime now)
        {
            // The texts are worked out once here and stored, so painting doesn't recompute them.
            // The offline state text is the elapsed time measured against the shared now.
            RowLayout row = new RowLayout
            {
                NameText = DeviceTexts.Name(entry),
                SubText = DeviceTexts.Details(entry),
                StateText = entry.Online ? "В сети" : DeviceTexts.LastSeenText(entry, now),
                StateIsPill = entry.Online,
                Platform = DeviceTexts.PlatformOf(entry),
            };
            bool seatKnown = DeviceList.SeatKnown(entry, _model.JoinKnown);
            // NoSeat marks rows that show the no-seat label instead of a link. The action column
            // must exist, the seat must be known, and the entry must not hold a seat.
            row.NoSeat = _model.ActionSlot && seatKnown && !entry.HoldsSeat;

            // Columns are allocated right to left.
            int chevronSlot = width - S(RowPadRight);
            // At scale 1 and width 568: chevron at x 536, edge 532, action column 438 to 532, and
            // the state box ends at 438.
            Rectangle chevron = new Rectangle(chevronSlot - S(Chevron), 0, S(Chevron), S(Chevron));
            int edge = chevron.X - S(ChevronGap);
            Rectangle action = Rectangle.Empty;
            if (_model.ActionSlot)
            {
                // The height here is 0 because the row height is only known later. The column is
                // rebuilt with its real top and height below.
                action = new Rectangle(edge - S(ActionWidth), 0, S(ActionWidth), 0);
                edge = action.X;
            }
            int stateWidth;
            int stateHeight;
            if (row.StateIsPill)
            {
                // The online state is a pill, its text plus 8 px on each side and 22 px tall. An
                // offline state is plain small text one line high.
                stateWidth = Ui.G2.TextWidth(_owner, row.StateText, Ui.Brand.FontPill) + S(8) * 2;
                stateHeight = S(22);
            }
            else
            {
                stateWidth = Ui.G2.TextWidth(_owner, row.StateText, Ui.Brand.FontBodySmall);
                stateHeight = Ui.G2.LineHeight(_owner, Ui.Brand.FontBodySmall);
            }
            // Without an action column, the state keeps 8 px more distance from the chevron.
            int stateLeft = edge - (_model.ActionSlot ? 0 : S(8));
            Rectangle state = new Rectangle(stateLeft - stateWidth, 0, stateWidth, stateHeight);

            // The text column starts after the pad, the icon and its gap: 24 + 36 + 16 = 76 at
            // scale 1.
            int left = S(Pad) + S(Icon) + S(IconGap);
            int textRight = state.X - S(StateGap);
            int textWidth = Math.Max(1, textRight - left);
            int titleHeight = Ui.G2.LineHeight(_owner, Ui.Brand.FontBodyLarge);
            // The name width is clamped to the text column, so a long name ends in an ellipsis
            // when painted.
            int namePixels = Math.Min(textWidth, Ui.G2.TextWidth(_owner, row.NameText, Ui.Brand.FontBodyLarge));
            int currentWidth = entry.IsCurrent ? Ui.G2.TextWidth(_owner, "Этот компьютер", Ui.Brand.FontPill) + S(8) * 2 : 0;
            int currentHeight = entry.IsCurrent ? S(22) : 0;
            // The current-device pill shares the name's line only if name + PillGap + pill fits in
            // the text column. Otherwise it drops to a second line.
            bool oneLine = entry.IsCurrent && namePixels + S(PillGap) + currentWidth <= textWidth;

            int subHeight = string.IsNullOrEmpty(row.SubText) ? 0 : Ui.G2.LineHeight(_owner, Ui.Brand.FontBodySmall);
            // Text block height is the head line, plus 4 + pill for a wrapped pill, plus SubGap +
            // subtitle. For example, with a 24 px title, an 18 px subtitle and no pill: 24 + 2 +
            // 18 = 44, so the row is 12 × 2 + 44 = 68.
            int lines = Math.Max(titleHeight, oneLine ? currentHeight : 0)
                + (entry.IsCurrent && !oneLine ? S(4) + currentHeight : 0)
                + (subHeight > 0 ? S(SubGap) + subHeight : 0);
            // Content is never shorter than the icon, so a row with a name only is still 36 + 24 =
            // 60 px at scale 1.
            int content = Math.Max(S(Icon), lines);
            int height = S(RowPadV) * 2 + content;

            row.Row = new Rectangle(0, top, width, height);
            row.Icon = new Rectangle(S(Pad), top + (height - S(Icon)) / 2, S(Icon), S(Icon));
            // The text block is centred vertically inside the content area when the icon is taller
            // than the text.
            int cursor = top + S(RowPadV) + (content - lines) / 2;
            int headLine = Math.Max(titleHeight, oneLine ? currentHeight : 0);
            // When the one-line pill is taller than the title, the name is centred on the pill's
            // line.
            row.Name = new Rectangle(left, cursor + (headLine - titleHeight) / 2, namePixels, titleHeight);
            int afterHead = cursor + headLine;
            if (entry.IsCurrent)
            {
                if (oneLine)
                {
                    row.Pill = new Rectangle(left + namePixels + S(PillGap),
                        cursor + (headLine - currentHeight) / 2, currentWidth, currentHeight);
                }
                else
                {
                    // The second line starts at the text column, as the subtitle does.
                    int pillWidth = Math.Min(currentWidth, textWidth);
                    // A wrapped pill is clamped to the text column width and starts 4 px under the
                    // head line.
                    row.Pill = new Rectangle(left, afterHead + S(4), pillWidth, currentHeight);
                    afterHead = row.Pill.Bottom;
                }
            }
            if (subHeight > 0)
            {
                // The subtitle always takes the full text column width, under the pill if it
                // wrapped and otherwise under the head line.
                row.Sub = new Rectangle(left, afterHead + S(SubGap), textWidth, subHeight);
            }
            // The state and chevron are rebuilt with the real top and centred on the row height.
            row.State = new Rectangle(state.X, top + (height - stateHeight) / 2, stateWidth, stateHeight);
            row.Chevron = new Rectangle(chevron.X, top + (height - S(Chevron)) / 2, S(Chevron), S(Chevron));
            if (_model.ActionSlot)
            {
                // The action column spans the full row height and also places the no-seat label.
                // Only rows holding a seat get a clickable, right-aligned link of Icon height.
                row.Action = new Rectangle(action.X, top, action.Width, height);
                if (entry.HoldsSeat)
                {
                    int linkWidth = Ui.G2.TextWidth(_owner, "Отвязать", Ui.Brand.FontBodySemibold) + S(LinkPad) * 2;
                    row.ActionHit = new Rectangle(action.Right - linkWidth, top + (height - S(Icon)) / 2,
                        linkWidth, S(Icon));
                }
            }
            return row;
        }

        /// <summary>
        /// A press or hover target. Row −1 means no row. default(Hit) has Row 0, which is the first
        /// row, so an empty target must come from Hit.None.
        /// </summary>
        private struct Hit
        {
            public int Row;
            public bool Action;
            public bool UnlinkAll;
            public bool Retry;
            /// <summary>
            /// Action is ignored here, so only Row, UnlinkAll and Retry decide emptiness.
            /// </summary>
            public bool IsNone { get { return Row < 0 && !UnlinkAll && !Retry; } }
            public static Hit None { get { return new Hit { Row = -1 }; } }
            public bool SameAs(Hit other)
            {
                return Row == other.Row && Action == other.Action
                    && UnlinkAll == other.UnlinkAll && Retry == other.Retry;
            }
        }

        private Hit HitTest(Point p)
        {
            // Checked in order: retry, unlink-all, then the first row containing the point.
            if (_retry.Width > 0 && _retry.Contains(p))
            {
                return new Hit { Row = -1, Retry = true };
            }
            // While an unlink is pending, unlink-all is skipped. Since the header lies above every
            // row, the point then falls through to None.
            if (_unlinkAll.Width > 0 && _unlinkAll.Contains(p) && _model.Unlinking == null)
            {
                return new Hit { Row = -1, UnlinkAll = true };
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                if (!_rows[i].Row.Contains(p))
                {
                    continue;
                }
                // While an unlink is pending, a point on a row's link counts as the row body, so a
                // click there raises RowClicked.
                bool action = _rows[i].ActionHit.Width > 0 && _rows[i].ActionHit.Contains(p)
                    && _model.Unlinking == null;
                return new Hit { Row = i, Action = action };
            }
            return Hit.None;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Hit hit = HitTest(e.Location);
            // The pointer becomes a hand over any target.
            Cursor cursor = hit.IsNone ? Cursors.Default : Cursors.Hand;
            if (Cursor != cursor)
            {
                Cursor = cursor;
            }
            // It repaints only when the target under the pointer changes, not on every move.
            if (!hit.SameAs(_hover))
            {
                _hover = hit;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving clears both hover and press, so a release outside the control starts no
            // click.
            Cursor = Cursors.Default;
            _hover = Hit.None;
            _pressed = Hit.None;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                // A left press on a target also moves the keyboard focus to it, so a later Tab or
                // arrow continues from there.
                _pressed = HitTest(e.Location);
                if (!_pressed.IsNone)
                {
                    _focus = _pressed;
                }
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The pressed target is cleared and repainted before the check, so the pressed look
            // goes away even when no click follows.
            Hit pressed = _pressed;
            _pressed = Hit.None;
            Invalidate();
            // A click needs a left release over the very same target that was pressed. Dragging
            // from a row onto its link, for example, does nothing.
            if (e.Button != MouseButtons.Left || pressed.IsNone || !HitTest(e.Location).SameAs(pressed))
            {
                return;
            }
            Press(pressed);
        }

        private void Press(Hit hit)
        {
            // Retry is raised directly, with no check against the model.
            if (hit.Retry)
            {
                EventHandler retry = RetryClicked;
                if (retry != null)
                {
                    retry(this, EventArgs.Empty);
                }
                return;
            }
            if (hit.UnlinkAll)
            {
                PressUnlinkAll();
                return;
            }
            // A row index left over from an earlier layout is dropped if it is past the current
            // entries.
            if (hit.Row < 0 || hit.Row >= _model.Entries.Count)
            {
                return;
            }
            if (hit.Action)
            {
                PressUnlink(hit.Row);
            }
            else
            {
                PressRow(hit.Row);
            }
        }

        /// <summary>
        /// Press and keyboard input both reach the row through here. The index is checked against
        /// Entries again.
        /// </summary>
        internal void PressRow(int index)
        {
            Action<DeviceEntry> handler = RowClicked;
            if (handler != null && index >= 0 && index < _model.Entries.Count)
            {
                handler(_model.Entries[index]);
            }
        }

        internal void PressUnlink(int index)
        {
            Action<DeviceEntry> handler = UnlinkClicked;
            // It only fires for an entry that holds a seat, and only while no unlink is pending.
            // Otherwise the call is ignored.
            if (handler != null && index >= 0 && index < _model.Entries.Count
                && _model.Entries[index].HoldsSeat && _model.Unlinking == null)
            {
                handler(_model.Entries[index]);
            }
        }

        internal void PressUnlinkAll()
        {
            EventHandler handler = UnlinkAllClicked;
            // It needs the model's UnlinkAll flag and no pending unlink, the same rules as the
            // link's layout and hit test.
            if (handler != null && _model.UnlinkAll && _model.Unlinking == null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        // Focus state lives on the surface because it draws its own ring.
        private Hit _hover = Hit.None;
        /// <summary>
        /// Set by a left press and cleared on release or on leaving.
        /// </summary>
        private Hit _pressed = Hit.None;
        /// <summary>
        /// The focus is kept as a value, so after a new layout it may match no target. FocusIndex
        /// then returns −1.
        /// </summary>
        private Hit _focus = Hit.None;

        /// <summary>
        /// For example, a banner, the unlink-all link and two rows where only row 0 holds a seat
        /// give: retry, unlink-all, row:0, unlink:0, row:1.
        /// </summary>
        private List<Hit> FocusTargets()
        {
            // Retry first, then the unlink-all link, then each row and its link.
            List<Hit> list = new List<Hit>();
            if (_retry.Width > 0)
            {
                list.Add(new Hit { Row = -1, Retry = true });
            }
            if (_unlinkAll.Width > 0 && _model.Unlinking == null)
            {
                list.Add(new Hit { Row = -1, UnlinkAll = true });
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                list.Add(new Hit { Row = i, Action = false });
                if (_rows[i].ActionHit.Width > 0 && _model.Unlinking == null)
                {
                    list.Add(new Hit { Row = i, Action = true });
                }
            }
            return list;
        }

        internal IList<string> FocusOrderForTest()
        {
            List<string> names = new List<string>();
            foreach (Hit hit in FocusTargets())
            {
                // Names each target as retry, unlink-all, row:N or unlink:N in FocusTargets order,
                // with N written in invariant culture.
                names.Add(hit.Retry ? "retry" : hit.UnlinkAll ? "unlink-all"
                    : (hit.Action ? "unlink:" : "row:") + hit.Row.ToString(CultureInfo.InvariantCulture));
            }
            return names;
        }

        /// <summary>
        /// Returns −1 when the focused target is not in the current list, for example once a
        /// pending unlink has removed the links.
        /// </summary>
        private int FocusIndex(List<Hit> targets)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i].SameAs(_focus))
                {
                    return i;
                }
            }
            return -1;
        }

        internal bool MoveFocus(int delta)
        {
            List<Hit> targets = FocusTargets();
            int at = FocusIndex(targets);
            if (at < 0)
            {
                // With no valid focus, a forward step lands on the first target and a backward
                // step on the last.
                at = delta > 0 ? -1 : targets.Count;
            }
            int next = at + delta;
            // Past either end, it returns false and leaves the focus unchanged. With 3 targets at
            // index 2, a step of +1 gives 3 and fails.
            if (next < 0 || next >= targets.Count)
            {
                return false;
            }
            _focus = targets[next];
            RevealFocus();
            Invalidate();
            return true;
        }

        internal void PressFocused()
        {
            // A focus that no longer matches a current target is not pressed.
            if (FocusIndex(FocusTargets()) >= 0)
            {
                Press(_focus);
            }
        }

        private Rectangle FocusRect(Hit hit)
        {
            if (hit.Retry)
            {
                return _retry;
            }
            if (hit.UnlinkAll)
            {
                return _unlinkAll;
            }
            if (hit.Row < 0 || hit.Row >= _rows.Count)
            {
                return Rectangle.Empty;
            }
            // A row's focus rectangle is the whole row, and its link's is the link hitbox.
            return hit.Action ? _rows[hit.Row].ActionHit : _rows[hit.Row].Row;
        }

        private void RevealFocus()
        {
            Rectangle r = FocusRect(_focus);
            if (r.Height <= 0)
            {
                return;
            }
            // Scrolls the nearest ScrollHost ancestor so the target shows, offsetting by this
            // control's Top. Without such an ancestor it does nothing.
            for (Control c = Parent; c != null; c = c.Parent)
            {
                Ui.ScrollHost host = c as Ui.ScrollHost;
                if (host != null)
                {
                    host.ScrollIntoView(Top + r.Top, Top + r.Bottom);
                    return;
                }
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            List<Hit> targets = FocusTargets();
            // When the focus arrives with Shift held, as with Shift+Tab, it starts on the last
            // target; otherwise on the first. A focus still valid from before is kept.
            if (FocusIndex(targets) < 0 && targets.Count > 0)
            {
                _focus = (ModifierKeys & Keys.Shift) == Keys.Shift
                    ? targets[targets.Count - 1] : targets[0];
            }
            // It scrolls only when focus cues are shown, so a mouse click that focuses the control
            // doesn't scroll the page.
            if (ShowFocusCues)
            {
                RevealFocus();
            }
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        // A plain arrow belongs to the surface, not to whatever has the focus.
        protected override bool IsInputKey(Keys keyData)
        {
            // Return, Space, Up and Down without Ctrl or Alt (Shift allowed) are claimed as input
            // so they reach OnKeyDown.
            if ((keyData & (Keys.Control | Keys.Alt)) == 0)
            {
                switch (keyData & Keys.KeyCode)
                {
                    case Keys.Return:
                    case Keys.Space:
                    case Keys.Up:
                    case Keys.Down:
                        return true;
                }
            }
            return base.IsInputKey(keyData);
        }

        // Tab walks the targets inside the tile; past either end the focus is
        // cleared and the move goes on to the next control.
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if ((keyData & Keys.KeyCode) == Keys.Tab && (keyData & (Keys.Control | Keys.Alt)) == 0)
            {
                // Tab and Shift+Tab step through the targets first, and the key is consumed while
                // a step succeeds.
                bool backwards = (keyData & Keys.Shift) == Keys.Shift;
                if (MoveFocus(backwards ? -1 : 1))
                {
                    return true;
                }
                // Clearing the focus at an end means OnGotFocus picks the first or last target
                // again when focus comes back.
                _focus = Hit.None;
                Invalidate();
            }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // A key already handled by a KeyDown subscriber is left alone.
            if (e.Handled)
            {
                return;
            }
            switch (e.KeyCode)
            {
                // The arrows move within the tile only and stop at either end without leaving the
                // control.
                case Keys.Up:
                    MoveFocus(-1);
                    e.Handled = true;
                    break;
                case Keys.Down:
                    MoveFocus(1);
                    e.Handled = true;
                    break;
                case Keys.Return:
                case Keys.Space:
                    e.Handled = true;
                    // SuppressKeyPress keeps the matching KeyPress from firing after the press.
                    e.SuppressKeyPress = true;
                    PressFocused();
                    break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Painted back to front: banner, tile, header, unlink-all, empty message, rows, note,
            // and the focus ring last so it lies over its target.
            Ui.Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            if (_failure.Width > 0)
            {
                PaintFailure(g);
            }
            // Without a tile, only the banner (if any) is painted.
            if (_tile.Width <= 0)
            {
                return;
            }
            Ui.G2.PaintTile(g, _tile, _owner);
            TextRenderer.DrawText(g, "Все устройства", Ui.Brand.FontBodySemibold, _header,
                Ui.Brand.TextMuted, Ui.Brand.Surface,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding);
            if (_unlinkAll.Width > 0)
            {
                bool enabled = _model.Unlinking == null;
                Color color = enabled ? Ui.Brand.Danger : Ui.Brand.TextFaint;
                PaintLink(g, _unlinkAll, "Отвязать все", color, enabled && _hover.UnlinkAll);
            }
            if (_empty.Width > 0)
            {
                TextRenderer.DrawText(g, "Пока нет данных об устройствах", Ui.Brand.FontBody, _empty,
                    Ui.Brand.TextMuted, Ui.Brand.Surface,
                    Ui.G2.WrapFlags("Пока нет данных об устройствах", Ui.Brand.FontBody, _empty.Width, false));
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                PaintRow(g, i);
            }
            if (_truncated.Width > 0)
            {
                TextRenderer.DrawText(g, "Показаны не все устройства", Ui.Brand.FontBodySmall, _truncated,
                    Ui.Brand.TextMuted, Ui.Brand.Surface,
                    Ui.G2.WrapFlags("Показаны не все устройства", Ui.Brand.FontBodySmall, _truncated.Width, false));
            }
            PaintFocus(g);
        }

        // The focus ring, drawn over the target it points at.
        private void PaintFocus(Graphics g)
        {
            // The ring appears only while the control has focus, focus cues are shown, and a
            // target is set.
            if (!Focused || !ShowFocusCues || _focus.IsNone)
            {
                return;
            }
            Rectangle target = FocusRect(_focus);
            if (target.Width <= 0 || target.Height <= 0)
            {
                return;
            }
            // Rows get a 4 px inset ring inside their full-width box; links get a 1 px inset.
            float inset = _focus.Row >= 0 && !_focus.Action ? S(4) : 1;
            RectangleF box = RectangleF.Inflate(
                new RectangleF(target.X, target.Y, target.Width, target.Height), -inset, -inset);
            // The ring has an 8 px radius and is drawn in the accent colour at alpha 130, 1.4
            // wide.
            Ui.Brand.StrokeRounded(g, box, S(8), Ui.Brand.Alpha(Ui.Brand.Accent, 130), 1.4f);
        }

        private void PaintFailure(Graphics g)
        {
            Ui.G2.PaintTile(g, _failure, _owner);
            // An 18 px glyph at the left pad, centred on the banner height, matching the text
            // column offset in Arrange.
            int glyphSize = S(18);
            Ui.LineIcons.Draw(g, Ui.LineIcons.Glyph.CloudOff,
                new RectangleF(S(Pad), _failure.Y + (_failure.Height - glyphSize) / 2f, glyphSize, glyphSize), Ui.Brand.TextMuted);
            TextRenderer.DrawText(g, _model.Failure, Ui.Brand.FontBody, _failureText,
                Ui.Brand.TextMuted, Ui.Brand.Surface,
                Ui.G2.WrapFlags(_model.Failure, Ui.Brand.FontBody, _failureText.Width, false));
            PaintLink(g, _retry, "Повторить", Ui.Brand.Accent, _hover.Retry);
        }

        // A link-styled label. Nothing is drawn behind it; hover is the
        // underline, which sits under the glyphs rather than around the box.
        private static void PaintLink(Graphics g, Rectangle r, string text, Color color, bool hover)
        {
            TextRenderer.DrawText(g, text, Ui.Brand.FontBodySemibold, r, color, Ui.Brand.Surface,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (!hover)
            {
                return;
            }
            // The underline spans the measured text width, centred in the box. For a 36 px box at
            // Y 0 with 20 px text, the line sits at 0 + (36 + 20) / 2 − 1.5 = 26.5.
            Size textSize = TextRenderer.MeasureText(g, text, Ui.Brand.FontBodySemibold,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            float left = r.X + (r.Width - textSize.Width) / 2f;
            float baseline = r.Y + (r.Height + textSize.Height) / 2f - 1.5f;
            using (Pen pen = new Pen(color, 1f))
            {
                g.DrawLine(pen, left, baseline, left + textSize.Width, baseline);
            }
        }

        private void PaintRow(Graphics g, int index)
        {
            RowLayout row = _rows[index];
            // Hovering the row's own link does not count as hovering the row. Only the row body
            // gets the inset fill.
            bool hovered = _hover.Row == index && !_hover.Action;
            // The backdrop colour is also passed to each text draw below, so the text background
            // matches the row fill.
            Color backdrop = hovered ? Ui.Brand.Inset : Ui.Brand.Surface;
            if (hovered)
            {
                using (SolidBrush brush = new SolidBrush(backdrop))
                {
                    g.FillRectangle(brush, row.Row);
                }
            }
            // Every row but the first gets a divider on its top edge, drawn half a pixel down so
            // the 1 px line covers one pixel row.
            if (index > 0)
            {
                using (Pen divider = new Pen(Ui.Brand.Divider, 1))
                {
                    // Indented to the text column.
                    int left = S(Pad) + S(Icon) + S(IconGap);
                    g.DrawLine(divider, left, row.Row.Y + 0.5f, row.Row.Right - S(Pad), row.Row.Y + 0.5f);
                }
            }
            Ui.PlatformIcon.Draw(g, new RectangleF(row.Icon.X, row.Icon.Y, row.Icon.Width, row.Icon.Height), row.Platform);

            TextRenderer.DrawText(g, row.NameText, Ui.Brand.FontBodyLarge, row.Name,
                Ui.Brand.Text, backdrop,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (row.Pill.Width > 0)
            {
                Ui.Brand.DrawPill(g, row.Pill, "Этот компьютер", Ui.Brand.FontPill,
                    Ui.Brand.PrimaryContainer, Ui.Brand.OnPrimaryContainer, false);
            }
            if (row.Sub.Width > 0 && !string.IsNullOrEmpty(row.SubText))
            {
                TextRenderer.DrawText(g, row.SubText, Ui.Brand.FontBodySmall, row.Sub,
                    Ui.Brand.TextMuted, backdrop,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            if (row.StateIsPill)
            {
                Ui.Brand.DrawPill(g, row.State, row.StateText, Ui.Brand.FontPill,
                    Ui.Brand.SuccessSoft, Ui.Brand.Success, false);
            }
            else
            {
                TextRenderer.DrawText(g, row.StateText, Ui.Brand.FontBodySmall, row.State,
                    Ui.Brand.TextMuted, backdrop,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.NoPadding);
            }
            if (row.ActionHit.Width > 0)
            {
                DeviceEntry entry = _model.Entries[index];
                // A row is busy when the pending unlink id equals its seat's PublicId or equals
                // "all". Busy rows show the spinner instead of the link.
                bool busy = _model.Unlinking != null && entry.Seat != null
                    && (string.Equals(_model.Unlinking, entry.Seat.PublicId, StringComparison.Ordinal)
                        || string.Equals(_model.Unlinking, "all", StringComparison.Ordinal));
                if (busy)
                {
                    PaintSpinner(g, row.ActionHit);
                }
                else
                {
                    // A pending request disables every link.
                    bool enabled = _model.Unlinking == null;
                    // On a hovered row, the link is drawn as plain text with no underline.
                    // Otherwise it is underlined only while the pointer is over the link itself.
                    if (hovered)
                    {
                        TextRenderer.DrawText(g, "Отвязать", Ui.Brand.FontBodySemibold, row.ActionHit,
                            enabled ? Ui.Brand.Accent : Ui.Brand.TextFaint, backdrop,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    else
                    {
                        PaintLink(g, row.ActionHit, "Отвязать", enabled ? Ui.Brand.Accent : Ui.Brand.TextFaint,
                            enabled && _hover.Row == index && _hover.Action);
                    }
                }
            }
            else if (row.NoSeat)
            {
                // The no-seat label is right-aligned in the action column, 12 px in from its right
                // edge.
                Rectangle under = new Rectangle(row.Action.X, row.Action.Y, row.Action.Width - S(12), row.Action.Height);
                TextRenderer.DrawText(g, "Без места", Ui.Brand.FontBodySmall, under,
                    Ui.Brand.TextMuted, backdrop,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            Ui.LineIcons.Draw(g, Ui.LineIcons.Glyph.ChevronRight,
                new RectangleF(row.Chevron.X, row.Chevron.Y, row.Chevron.Width, row.Chevron.Height), Ui.Brand.TextMuted);
        }

        private void PaintSpinner(Graphics g, Rectangle r)
        {
            int size = S(16);
            // The 16 px circle sits 12 px from the box's right edge, centred vertically. The pen
            // is never thinner than 1.5.
            RectangleF circle = new RectangleF(r.Right - S(12) - size, r.Y + (r.Height - size) / 2f,
                size, size);
            using (Pen pen = new Pen(Ui.Brand.Accent, Math.Max(1.5f, S(2))))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // A 270 degree arc whose start angle advances with each timer tick, so it appears
                // to rotate.
                g.DrawArc(pen, circle, _spinAngle, 270);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _spin.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One row's rectangles in control coordinates, plus the texts and flags that painting
        /// needs. Action is the full-height column; ActionHit is the clickable link, and it is
        /// empty when the entry holds no seat.
        /// </summary>
        private sealed class RowLayout
        {
            public Rectangle Row; public Rectangle Icon; public Rectangle Name; public Rectangle Pill;
            public Rectangle Sub; public Rectangle State; public bool StateIsPill; public Rectangle Action; public Rectangle ActionHit; public Rectangle Chevron;
            public string NameText;
            public string SubText;
            public string StateText;
            public bool NoSeat;
            public Ui.DevicePlatform Platform;
        }
    }
}
