/*
 * Builds the device detail dialog and a separate unlink-all confirmation from one class. The
 * detail constructor turns a DeviceEntry into Fact rows with Facts. It hands them to a private
 * painted body control sized to the shell's body column, and adds a quiet unlink link and a hint
 * footer only for an entry that holds a seat. The body records a design width in DesignHeight and
 * paints every design constant scaled by its real Width over that width. After the dialog closes
 * the caller reads UnlinkChosen, and ShownFacts is a read-only view of the same list the body
 * paints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    // The device detail sub-dialog — opened from a device row; one "Отвязать" action, quiet text
    // styling (a link, not a filled button).
    internal sealed class DeviceDetailDialog : DialogShell
    {
        internal const string UnlinkAllTitle = "Отвязать все устройства?";
        internal const string UnlinkAllBody = "Места освободятся сразу, но устройства смогут подключиться заново — каждое снова займёт место.";
        internal const string Cancel = "Отмена";
        internal const string FactState = "Состояние";
        internal const string FactSeat = "Место в тарифе";
        internal const string FactConnection = "VPN";
        internal const string FactSession = "Трафик за сеанс";
        internal const string FactUptime = "Программа работает";
        internal const string FactVersion = "Версия Sylevik";
        internal const string FactOs = "Система";
        internal const string FactFirstSeen = "Впервые в сети";
        internal const string SeatYes = "Занимает";
        internal const string SeatNo = "Не занимает";
        /// <summary>
        /// A client height in design units; CompactFor picks compact when the owner form's client
        /// height, converted to design units, falls below it (e.g. 600 gives compact, 700 does
        /// not).
        /// </summary>
        internal const int CompactBelow = 640;

        /// <summary>
        /// Set only by the unlink link or the "Отвязать все" button, each just before closing;
        /// Cancel, Escape or the close box leave it false.
        /// </summary>
        internal bool UnlinkChosen { get; private set; }
        internal IList<Fact> ShownFacts { get; private set; }

        internal DeviceDetailDialog(DeviceEntry entry, bool seatKnown, bool canUnlink, bool compact)
        {
            // A null entry becomes an empty DeviceEntry, so every later read of entry has an
            // object to work on.
            entry = entry ?? new DeviceEntry();
            Text = "Sylevik — " + DeviceTexts.Name(entry);
            ShellGlyph = null;                      // the device tile is the glyph
            ShellWidth = 432;
            Closable = true;                        // an ordinary detail window

            // The current UTC time is taken once here, so relative texts such as last-seen and
            // first-seen stay fixed while the dialog is open.
            List<Fact> facts = Facts(entry, seatKnown, DateTime.UtcNow);
            ShownFacts = facts.AsReadOnly();
            DeviceDetailBody body = new DeviceDetailBody(entry, facts, compact) { Location = Point.Empty };
            // The body is drawn, so it — not its text labels — takes the column, and fills it at
            // any DPI: its widths scale against its own measured design width.
            body.Size = new Size(BodyWidth, body.DesignHeight(BodyWidth));
            ShellBody.Content.Controls.Add(body);
            SetBodyHeight(body.Height);

            // The link and hint exist only for a seat-holding entry; canUnlink false still shows
            // the link but disables it.
            if (entry.HoldsSeat)
            {
                FlatButton unlink = AddQuiet("Отвязать", delegate
                {
                    UnlinkChosen = true;
                    Close();
                });
                unlink.Kind = FlatButtonKind.Link;          // a quiet link, not a filled button
                unlink.Name = "deviceDetailUnlink";
                unlink.Enabled = canUnlink;
                G2Text hint = new G2Text(this) { Name = "deviceDetailHint", Text = "Отвяжите устройство — его место сразу освободится для нового.", BackColor = Brand.Bg };
                // The hint is sized to the body column before it is arranged and set as the
                // footer.
                hint.Width = BodyWidth;
                hint.Arrange(BodyWidth);
                SetFooter(hint);
            }
            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        // The unlink-all confirmation: a danger glyph over a primary button that unlinks every device.
        private DeviceDetailDialog()
        {
            Text = "Sylevik — " + UnlinkAllTitle;
            ShellGlyph = LineIcons.Glyph.MonitorSmartphone;
            ShellTone = GlyphTone.Danger;
            ShellTitle = UnlinkAllTitle;
            ShellText = UnlinkAllBody;
            Closable = false;
            EnterPressesPrimary = false;
            EscapeCancels = true;
            // An empty list rather than null, so callers can read ShownFacts the same way in both
            // modes.
            ShownFacts = new List<Fact>().AsReadOnly();
            SetPrimary("Отвязать все", delegate { UnlinkChosen = true; Close(); }, defaultButton: true);
            AddQuiet(Cancel, delegate { Close(); });
            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// The parameterless constructor is private, so this is the only way to get the unlink-all
        /// confirmation.
        /// </summary>
        internal static DeviceDetailDialog ForUnlinkAll() { return new DeviceDetailDialog(); }

        /// <summary>
        /// Only a Form owner can make the dialog compact; any other IWin32Window, or null, gives
        /// false.
        /// </summary>
        internal static bool CompactFor(IWin32Window owner)
        {
            Form form = owner as Form;
            if (form == null) return false;
            return Dpi.ToDesign(form, form.ClientSize.Height) < CompactBelow;
        }

        internal static DeviceDetailDialog CreateForPreview(string state)
        {
            // Null becomes empty, and the name is trimmed and lowercased, so " Detail-Seat "
            // matches "detail-seat".
            state = (state ?? string.Empty).Trim().ToLowerInvariant();
            if (state == "unlink-all") return ForUnlinkAll();
            DateTime now = DateTime.UtcNow;
            // "detail-old" switches both preview sources to their older sample data.
            bool old = state == "detail-old";
            List<AppDeviceInfo> portal = DevicesForm.PreviewDevices(now, old).Devices;
            List<VpnDeviceInfo> seats = DevicesForm.PreviewSeats(now, old).Devices;
            List<DeviceEntry> entries = DeviceList.Join(portal, seats);
            // PreviewIndex falls back to 0 when no entry matches, and Math.Min keeps the index no
            // higher than the last entry.
            DeviceEntry entry = entries[Math.Min(PreviewIndex(state, entries), entries.Count - 1)];
            bool seatKnown = DeviceList.JoinKnown(true, portal);
            // Per-entry seat knowledge is derived from the list-level flag, the same way the list
            // computes it.
            return new DeviceDetailDialog(entry, DeviceList.SeatKnown(entry, seatKnown), canUnlink: true, compact: false);
        }

        // Which list device a named detail state previews.
        internal static int PreviewIndex(string state, IList<DeviceEntry> entries)
        {
            // "detail-seat" wants a seat-only entry titled "Mac", "detail-old" the portal device
            // "pd_3", and any other state "pd_1"; the first match in list order wins.
            Func<DeviceEntry, bool> want = state == "detail-seat" ? (Func<DeviceEntry, bool>)(e => e.App == null && e.Seat != null && e.Seat.Title == "Mac")
                : state == "detail-old" ? (Func<DeviceEntry, bool>)(e => e.App != null && e.App.PublicId == "pd_3")
                : e => e.App != null && e.App.PublicId == "pd_1";
            for (int i = 0; i < entries.Count; i++) if (want(entries[i])) return i;
            return 0;
        }

        // The detail rows under the device badge. Nothing is invented: each value comes straight
        // from the record, and a row with no backing value is left out rather than sketched.
        internal static List<Fact> Facts(DeviceEntry entry, bool seatKnown, DateTime nowUtc)
        {
            // The state row always comes first and is the only row that can be Positive: online
            // shows "В сети", otherwise the last-seen text.
            List<Fact> facts = new List<Fact> { new Fact { Label = FactState, Value = entry.Online ? "В сети" : DeviceTexts.LastSeenText(entry, nowUtc), Positive = entry.Online } };
            // The seat row appears only when seat occupancy is known for this entry.
            if (seatKnown) facts.Add(new Fact { Label = FactSeat, Value = entry.HoldsSeat ? SeatYes : SeatNo });
            AppDeviceInfo app = entry.App;
            // Connection, session traffic and uptime describe a live app, so they need both an
            // online entry and an app record.
            if (entry.Online && app != null)
            {
                string connection = ConnectionText(app.ConnectionState);
                if (connection != null) facts.Add(new Fact { Label = FactConnection, Value = connection });
                // Needs the "connected" state and both byte counts; down 1572864 and up 20480 give
                // "↓ 2 МБ · ↑ 20 КБ", whose arrows DrawValue later turns into icons.
                if (string.Equals(app.ConnectionState, "connected", StringComparison.Ordinal)
                    && app.CurrentSessionDownBytes.HasValue && app.CurrentSessionUpBytes.HasValue)
                    facts.Add(new Fact { Label = FactSession, Value = "↓ " + Volume(app.CurrentSessionDownBytes.Value) + " · ↑ " + Volume(app.CurrentSessionUpBytes.Value) });
                // Zero or missing uptime is left out rather than shown as a duration.
                if (app.UptimeS.HasValue && app.UptimeS.Value > 0)
                    facts.Add(new Fact { Label = FactUptime, Value = Duration(app.UptimeS.Value) });
            }
            // Version, system and first-seen rows do not depend on being online; with no app
            // record OsText returns null and the first-seen row is skipped.
            string version = DeviceTexts.Version(entry);
            if (version != null) facts.Add(new Fact { Label = FactVersion, Value = version });
            string os = OsText(app);
            if (os != null) facts.Add(new Fact { Label = FactOs, Value = os });
            if (app != null && app.FirstSeenAtUtc.HasValue)
                facts.Add(new Fact { Label = FactFirstSeen, Value = DeviceTexts.ShortDate(app.FirstSeenAtUtc.Value, nowUtc) });
            return facts;
        }

        /// <summary>
        /// Any other state, null included, returns null, so no VPN row is added.
        /// </summary>
        internal static string ConnectionText(string state)
        {
            switch (state)
            {
                case "connected": return "Подключено";
                case "connecting": return "Подключение…";
                case "idle": return "Отключено";
                default: return null;
            }
        }

        /// <summary>
        /// Joins the trimmed, non-blank name and version with " · ": " Windows " and "11" give
        /// "Windows · 11"; both blank give null, which drops the row.
        /// </summary>
        private static string OsText(AppDeviceInfo app)
        {
            if (app == null) return null;
            List<string> parts = new List<string>();
            foreach (string part in new[] { app.OsName, app.OsVersion })
                if (!string.IsNullOrEmpty(part) && part.Trim().Length > 0) parts.Add(part.Trim());
            return parts.Count == 0 ? null : string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Below 1 MiB whole KB, below 1 GiB whole MB, otherwise GB to one decimal with a comma.
        /// Math.Round rounds halves to even, so 1536 bytes give "2 КБ" but 2560 give "2 КБ" too;
        /// 1610612736 gives "1,5 ГБ".
        /// </summary>
        internal static string Volume(long bytes)
        {
            if (bytes < (long)1024 * 1024) return Math.Round(bytes / 1024.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + " КБ";
            if (bytes < (long)1024 * 1048576) return Math.Round(bytes / 1048576.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + " МБ";
            return (bytes / 1073741824.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " ГБ";
        }

        /// <summary>
        /// Shows at most two units. 93784 s is 1563 minutes, 1 day and 26 % 24 = 2 hours, so "1 д 2
        /// ч"; 3000 s gives "50 мин"; 30 s has 0 minutes and is raised to "1 мин".
        /// </summary>
        internal static string Duration(long seconds)
        {
            long minutes = seconds / 60;
            long days = minutes / (60 * 24);
            long hours = minutes / 60 % 24;
            if (days > 0) return days.ToString(System.Globalization.CultureInfo.InvariantCulture) + " д " + hours.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ч";
            if (hours > 0) return hours.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ч " + (minutes % 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + " мин";
            return Math.Max(1, minutes).ToString(System.Globalization.CultureInfo.InvariantCulture) + " мин";
        }

        /// <summary>
        /// Positive switches the value to the semibold success colour in the painted table.
        /// </summary>
        internal sealed class Fact
        {
            public string Label;
            public string Value;
            public bool Positive;
        }

        // The detail body: a large platform mark, its name, the "this computer" pill, then the
        // fact rows as one divided table. Painted against a virtual width, so every size keeps
        // its design proportions at any DPI.
        private sealed class DeviceDetailBody : Control
        {
            /// <summary>
            /// Sizes in design units; OnPaint scales each one through d().
            /// </summary>
            private const int Mark = 52;
            private const int MarkCompact = 36;
            private const int MarkGap = 16;
            private const int PillGap = 12;
            private const int TableGap = 16;
            private const int RowHeight = 36;
            private const int RowHeightCompact = 32;
            private readonly DeviceEntry _entry;
            private readonly List<Fact> _facts;
            private readonly bool _compact;
            /// <summary>
            /// Starts at 1 so painting before DesignHeight never divides by zero; DesignHeight must
            /// run first for the proportions to be right.
            /// </summary>
            private int _designWidth = 1;

            public DeviceDetailBody(DeviceEntry entry, List<Fact> facts, bool compact)
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                SetStyle(ControlStyles.Selectable, false);
                Name = "deviceDetailBody";
                BackColor = Brand.Bg;
                _entry = entry;
                _facts = facts;
                _compact = compact;
            }

            private int MarkSize { get { return _compact ? MarkCompact : Mark; } }
            private int Row { get { return _compact ? RowHeightCompact : RowHeight; } }

            public int DesignHeight(int width)
            {
                // The width given here becomes the design width that OnPaint divides the real
                // width by.
                _designWidth = Math.Max(1, width);
                int nameHeight = TextRenderer.MeasureText(DeviceTexts.Name(_entry), Brand.FontTitleLarge,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
                // The name is measured in device pixels and converted back to layout units to sit
                // beside the design-unit constants.
                int height = MarkSize + MarkGap + Dpi.ToLayout(this, nameHeight);
                // 34 is PillGap 12 plus the 22-unit pill that OnPaint draws. Non-compact, current,
                // a 30-unit name and 5 facts give 52+16+30+34+16+180 = 328.
                if (_entry.IsCurrent) height += 34;
                height += TableGap + Row * _facts.Count;
                return height;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Brand.PrepareGraphics(g);
                g.Clear(BackColor);
                // E.g. a 648-pixel body with a 432 design width gives 1.5, so the 52 mark paints
                // at 78.
                float scale = (float)Width / _designWidth;
                Func<int, int> d = v => (int)Math.Round(v * scale);
                int y = 0;

                int mark = d(MarkSize);
                PlatformIcon.Draw(g, new RectangleF((Width - mark) / 2f, 0, mark, mark), DeviceTexts.PlatformOf(_entry));
                y = mark + d(MarkGap);

                // The font height is already in pixels, so it is not passed through d().
                int nameHeight = Brand.FontTitleLarge.Height;
                TextRenderer.DrawText(g, DeviceTexts.Name(_entry), Brand.FontTitleLarge,
                    new Rectangle(0, y, Width, nameHeight), Brand.Text, BackColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                y += nameHeight;

                if (_entry.IsCurrent)
                {
                    y += d(PillGap);
                    int pillHeight = d(22);
                    // The pill is the measured text plus 8 design units of padding on each side,
                    // centred horizontally.
                    int pillWidth = TextRenderer.MeasureText(g, "Этот компьютер", Brand.FontPill,
                        new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + d(8) * 2;
                    Brand.DrawPill(g, new Rectangle((Width - pillWidth) / 2, y, pillWidth, pillHeight),
                        "Этот компьютер", Brand.FontPill, Brand.PrimaryContainer, Brand.OnPrimaryContainer, filled: false);
                    y += pillHeight;
                }
                y += d(TableGap);

                int rowHeight = d(Row);
                // With no facts the header still paints, but no table surface is drawn.
                if (_facts.Count == 0) return;
                int pad = d(16);
                // One rounded surface sits behind all rows; dividers separate rows, and none is
                // drawn under the last.
                Brand.FillRounded(g, new RectangleF(0, y, Width, rowHeight * _facts.Count), d(10), Brand.Surface);
                using (Pen divider = new Pen(Brand.Divider, 1f))
                {
                    for (int i = 0; i < _facts.Count; i++)
                    {
                        int top = y + i * rowHeight;
                        Fact fact = _facts[i];
                        Rectangle label = new Rectangle(pad, top, Width - pad * 2, rowHeight);
                        TextRenderer.DrawText(g, fact.Label, Brand.FontBody, label, Brand.TextMuted, Brand.Surface,
                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        int labelWidth = TextRenderer.MeasureText(g, fact.Label, Brand.FontBody,
                            new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                        // The value box starts 16 design units right of the label's measured width
                        // and ends at the right padding, where the value is right-aligned.
                        Rectangle value = Rectangle.FromLTRB(pad + labelWidth + d(16), top, Width - pad, top + rowHeight);
                        DrawValue(g, fact.Value, fact.Positive ? Brand.FontBodySemibold : Brand.FontBody,
                            value, fact.Positive ? Brand.Success : Brand.Text, Brand.Surface);
                        // The half-pixel offset puts the 1-pixel divider on the last pixel row of
                        // the row box.
                        if (i < _facts.Count - 1) g.DrawLine(divider, pad, top + rowHeight - 0.5f, Width - pad, top + rowHeight - 0.5f);
                    }
                }
            }

            /// <summary>
            /// Path data for the down arrow, drawn through DrawSvg; the up arrow uses the built-in
            /// ArrowUp glyph.
            /// </summary>
            private static readonly string[] ArrowDownPath = new[] { "M12 5v14", "m19 12-7 7-7-7" };
            private static void DrawValue(Graphics g, string text, Font font, Rectangle rect, Color color, Color back)
            {
                // A value without arrows is drawn right-aligned in one call, with an ellipsis if
                // it is too wide.
                if (string.IsNullOrEmpty(text) || (text.IndexOf('↓') < 0 && text.IndexOf('↑') < 0))
                {
                    TextRenderer.DrawText(g, text ?? string.Empty, font, rect, color, back,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    return;
                }
                // Each arrow becomes its own piece and the text between arrows stays grouped: "↓ 2
                // МБ · ↑ 20 КБ" gives "↓", " 2 МБ · ", "↑", " 20 КБ".
                List<string> pieces = new List<string>();
                StringBuilder buffer = new StringBuilder();
                foreach (char ch in text)
                {
                    if (ch == '↓' || ch == '↑')
                    {
                        if (buffer.Length > 0) { pieces.Add(buffer.ToString()); buffer.Clear(); }
                        pieces.Add(ch.ToString());
                    }
                    else buffer.Append(ch);
                }
                if (buffer.Length > 0) pieces.Add(buffer.ToString());
                // Arrow icons take a square of 80% of the font height, and that square is their
                // width in the layout.
                int iconSize = (int)Math.Round(font.Height * 0.8f);
                int[] widths = new int[pieces.Count];
                int total = 0;
                for (int i = 0; i < pieces.Count; i++)
                {
                    widths[i] = (pieces[i] == "↓" || pieces[i] == "↑") ? iconSize
                        : TextRenderer.MeasureText(g, pieces[i], font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                    total += widths[i];
                }
                // Right-aligns the run by starting at the right edge minus the total width, but
                // never left of the box, so a too-wide run extends past the right edge with no
                // ellipsis.
                int x = Math.Max(rect.X, rect.Right - total);
                for (int i = 0; i < pieces.Count; i++)
                {
                    if (pieces[i] == "↓" || pieces[i] == "↑")
                    {
                        RectangleF arrow = new RectangleF(x, rect.Y + (rect.Height - iconSize) / 2f, iconSize, iconSize);
                        if (pieces[i] == "↑") LineIcons.Draw(g, LineIcons.Glyph.ArrowUp, arrow, color);
                        else LineIcons.DrawSvg(g, ArrowDownPath, arrow, color);
                    }
                    else TextRenderer.DrawText(g, pieces[i], font, new Rectangle(x, rect.Y, widths[i], rect.Height), color, back,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    x += widths[i];
                }
            }
        }
    }
}
