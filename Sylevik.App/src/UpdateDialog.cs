/*
 * Builds the update prompt shown over the main form, plus the display texts for the payment-cards
 * window. The UpdateDialog constructor fills the DialogShell header from LineFor and adds an
 * UpdateNotesBody, which paints a version pill and the lines produced by NoteLines. It then wires
 * the buttons, runs ShellLayout, adds the warning circle in mandatory mode and scales the form for
 * DPI. Ask shows the dialog modally through the owner and reads Accepted and ParkedToTray before
 * disposing it. In mandatory mode the user cannot dismiss the dialog: Escape is passed on, and
 * user-initiated closes become a deferred move to the tray.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;
using LineIcons = Sylevik.App.Ui.LineIcons;

namespace Sylevik.App
{
    // Обновление (03_4 A.2): заголовок под «!», короткая суть и раннер на белом.
    internal sealed class UpdateDialog : DialogShell
    {
        internal const string TitleNormal = "Доступно обновление";
        internal const string TitleMandatory = "Нужно срочное обновление";
        /// <summary>
        /// The version goes into {0}. LineFor uses this lead when connected is true; the idle
        /// variant below drops the sentence about the VPN.
        /// </summary>
        internal const string MandatoryLeadFormat = "Чтобы продолжить работу, установите версию {0}. "
            + "Программа скачает её, ненадолго отключит VPN и перезапустится сама.";
        internal const string MandatoryLeadIdleFormat = "Чтобы продолжить работу, установите версию {0}. "
            + "Программа скачает её и перезапустится сама.";
        internal const string ActionUpdate = "Обновить";
        internal const string ActionLater = "Позже";
        internal const string WhatsNew = "Что нового";
        internal const string VersionFormat = "Версия {0}";

        /// <summary>
        /// Set once in the constructor. It drives the header tone, the missing Later button, Escape
        /// handling and the close interception in OnFormClosing.
        /// </summary>
        private readonly bool _mandatory;

        // Срочный диалог не закрывается пользователем: вместо закрытия
        // откладываем сворачивание в трей, чтобы не ставить его в очередь дважды.
        private bool _parkQueued;

        /// <summary>
        /// Only the Update button handler sets this, just before Close. Ask returns it, so any
        /// other way out leaves it false.
        /// </summary>
        internal bool Accepted { get; private set; }

        /// <summary>
        /// Convenience overload with a fixed version, no notes and the disconnected wording.
        /// </summary>
        internal UpdateDialog(bool mandatory)
            : this(mandatory, "1.4.127", null, false)
        {
        }

        internal UpdateDialog(bool mandatory, string version, string notes,
            bool connected)
        {
            _mandatory = mandatory;
            Text = "Sylevik — " + (mandatory ? TitleMandatory : TitleNormal);
            ShellGlyph = LineIcons.Glyph.Download;
            ShellTone = mandatory ? GlyphTone.Warn : GlyphTone.Neutral;
            ShellTitle = mandatory ? TitleMandatory : TitleNormal;
            // The lead text depends on both mandatory and connected; see LineFor.
            ShellText = LineFor(mandatory, version, connected);
            Closable = false;
            // Escape — та же отмена, что «Позже»; у срочного её нет.
            HasCancelAnswer = !mandatory;

            // The body takes its width from BodyWidth and its height from the number of notes.
            // SetBodyHeight then sizes the shell area to match, before layout runs.
            var body = new UpdateNotesBody(version, notes, BodyWidth);
            body.Location = Point.Empty;
            ShellBody.Content.Controls.Add(body);
            SetBodyHeight(body.Height);

            // Accepted is set before Close so that OnFormClosing sees it and lets the close
            // through, even in mandatory mode.
            SetPrimary(ActionUpdate, (sender, args) => { Accepted = true; Close(); }, false);
            if (!mandatory)
                AddQuiet(ActionLater, (sender, args) => Close());
            // Layout runs after both buttons exist. The circle below is added afterwards, on top
            // of the laid-out content.
            ShellLayout();

            if (mandatory)
            {
                // The circle is 48 design units square and centred horizontally. With a BodyWidth
                // of 400 it sits at x = 176, y = 0, and BringToFront keeps it above the controls
                // already placed.
                var shield = new UrgentCircle { BackColor = Brand.Bg };
                shield.Bounds = new Rectangle((BodyWidth - 48) / 2, 0, 48, 48);
                ShellContent.Controls.Add(shield);
                shield.BringToFront();
            }
            // Scaling is applied to the finished form, after every control above has been added.
            Dpi.ApplyDesignScale(this);
        }

        internal bool HasCloseBox => Closable;

        /// <summary>
        /// In normal mode, Escape closes the dialog with Cancel. In mandatory mode the key falls
        /// through to base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape && !_mandatory)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base handlers run first, and their cancel decision is kept.
            base.OnFormClosing(e);
            // Only a mandatory dialog that is neither accepted nor already parked is intercepted.
            // Other close reasons, such as application exit, go through below.
            if (e.Cancel || !_mandatory || Accepted || ParkedToTray)
                return;
            if (e.CloseReason != CloseReason.UserClosing)
                return;
            // A user close is always cancelled here. The move to the tray is posted with
            // BeginInvoke instead of running inside the closing handler. _parkQueued keeps
            // repeated close attempts from queuing it twice.
            e.Cancel = true;
            // Without a window handle nothing can be posted, so the close is only cancelled.
            if (_parkQueued || !IsHandleCreated)
                return;
            _parkQueued = true;
            BeginInvoke(new MethodInvoker(() =>
            {
                _parkQueued = false;
                // The form may have been disposed before the posted call runs.
                if (!IsDisposed)
                    CloseToTray();
            }));
        }

        internal static string LineFor(bool mandatory, string version, bool connected)
        {
            // Mandatory: the version is inserted with invariant culture, and a null version
            // becomes empty. For example, version 2.0 with connected false yields the idle lead.
            if (mandatory)
                return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    connected ? MandatoryLeadFormat : MandatoryLeadIdleFormat, version ?? string.Empty);
            // Normal: the version does not appear in the text. When connected is true, a note is
            // added saying the connection will drop for about a minute and come back.
            return "Программа скачает её в фоне и перезапустится сама"
                + (connected ? " — подключение прервётся примерно на минуту и вернётся само." : ".");
        }

        // Заметки к версии: по строке на пункт, маркеры списка в начале отбрасываются.
        internal static List<string> NoteLines(string notes)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(notes))
                return lines;
            // Carriage returns are removed first, so both CRLF and LF text split on \n. Each line
            // is trimmed, stripped of leading bullet, hyphen, asterisk and dash characters, then
            // trimmed again. For example, "  • Faster\r\n\r\n- Fix" gives ["Faster", "Fix"]. Blank
            // lines are dropped, and null or empty input returns an empty list.
            foreach (var raw in notes.Replace("\r", string.Empty).Split('\n'))
            {
                var line = raw.Trim().TrimStart('•', '-', '*', '—', '–').Trim();
                if (line.Length > 0)
                    lines.Add(line);
            }
            return lines;
        }

        /// <summary>true — пользователь согласился на обновление.</summary>
        internal static bool Ask(MainForm owner, bool mandatory, string version, string notes,
            bool connected, out bool parked)
        {
            // The results are read before the using block disposes the dialog. parked lets the
            // caller tell a move to the tray apart from a refusal.
            using (var dialog = new UpdateDialog(mandatory, version, notes, connected))
            {
                owner.ShowDialogShell(dialog);
                parked = dialog.ParkedToTray;
                return dialog.Accepted;
            }
        }

        internal static UpdateDialog CreateForPreview(string state)
        {
            // Any other state, including null, produces the normal dialog. The mandatory preview
            // also uses the connected wording.
            var mandatory = string.Equals(
                state, "mandatory", StringComparison.OrdinalIgnoreCase);
            return new UpdateDialog(mandatory, "1.4.127",
                "Быстрее подключается после сна и смены сети" + "\n" +
                "Исправлены редкие обрывы", mandatory);
        }

        /// <summary>
        /// Path data handed to LineIcons.DrawSvg when UrgentCircle paints.
        /// </summary>
        internal static readonly string[] ShieldAlertPaths =
        {
            "M20 13c0 5-3.5 7.5-7.66 8.95a1 1 0 0 1-.67-.01C7.5 20.5 4 18 4 13V6a1 1 0 0 1 1-1"
                + "c2 0 4.5-1.2 6.24-2.72a1.17 1.17 0 0 1 1.52 0C14.51 3.81 17 5 19 5a1 1 0 0 1 1 1z",
            "M12 8v4", "M12 16h.01",
        };

        private sealed class UrgentCircle : Control
        {
            internal UrgentCircle()
            {
                // Double-buffered custom painting. The control is not selectable, so it never
                // takes focus from the buttons.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                SetStyle(ControlStyles.Selectable, false);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                Brand.PrepareGraphics(g);
                g.Clear(BackColor);
                Color fill, stroke;
                GlyphCircle.Colors(GlyphTone.Warn, out fill, out stroke);
                // The half-pixel inset keeps the ellipse edge inside the control bounds.
                var rim = new RectangleF(0, 0, Width - 0.5f, Height - 0.5f);
                using (var brush = new SolidBrush(fill))
                    g.FillEllipse(brush, rim);
                // The icon takes 22/48 of the circle. A 47.5 px rim gives about 21.8 px, centred
                // on both axes.
                var mark = rim.Width * 22f / 48f;
                LineIcons.DrawSvg(g, ShieldAlertPaths, new RectangleF(
                    rim.X + (rim.Width - mark) / 2, rim.Y + (rim.Height - mark) / 2, mark, mark), stroke);
            }
        }

        private sealed class UpdateNotesBody : Control
        {
            /// <summary>
            /// All sizes are design units at scale 1. OnPaint converts them through Px.
            /// </summary>
            private const int PillHeight = 22;
            private const int GapNotes = 16;
            private const int RowHeight = 22;
            private const int HeadHeight = 20;
            private const int CheckSize = 14;
            private const int CheckGap = 8;

            private readonly string _version;
            private readonly List<string> _notes;
            private readonly int _designHeight;

            internal UpdateNotesBody(string version, string notes, int designWidth)
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                SetStyle(ControlStyles.Selectable, false);
                BackColor = Brand.Bg;
                _version = version ?? string.Empty;
                _notes = UpdateDialog.NoteLines(notes);
                // With no notes the height is just the pill, 22. With three notes it is 22 + 16 +
                // 20 + 3 × 22 = 124.
                _designHeight = PillHeight + (_notes.Count > 0 ? GapNotes + HeadHeight + RowHeight * _notes.Count : 0);
                Size = new Size(designWidth, _designHeight);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                Brand.PrepareGraphics(g);
                g.Clear(BackColor);
                // k maps design units to the current, possibly DPI-scaled height, and Math.Max
                // avoids division by zero. For example, a height of 248 against a design height of
                // 124 gives k = 2, so Px(22) = 44.
                var k = (float)Height / Math.Max(1, _designHeight);
                Func<int, int> Px = v => (int)Math.Round(v * k);
                var version = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    UpdateDialog.VersionFormat, _version);
                // The text width is measured in real pixels with the actual font. Only the padding
                // and icon sizes go through Px.
                var textWidth = TextRenderer.MeasureText(g, version, Brand.FontPill, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                int padLeft = Px(8), gap = Px(4), padRight = Px(10);
                var mark = Px(12);
                var pillWidth = padLeft + mark + gap + textWidth + padRight;
                var pillHeight = Px(PillHeight);
                // The pill is centred horizontally at the top. A corner radius of half its height
                // gives it rounded capsule ends.
                var pill = new Rectangle((Width - pillWidth) / 2, 0, pillWidth, pillHeight);
                Color fill, stroke;
                StatusPill.Colors(PillTone.Neutral, out fill, out stroke);
                Brand.FillRounded(g, pill, pill.Height / 2f, fill);
                LineIcons.Draw(g, LineIcons.Glyph.Download, new RectangleF(
                    pill.X + padLeft, pill.Y + (pill.Height - mark) / 2f, mark, mark), stroke);
                TextRenderer.DrawText(g, version, Brand.FontPill,
                    new Rectangle(pill.X + padLeft + mark + gap, pill.Y, textWidth + gap, pill.Height),
                    stroke, fill, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // Without notes, only the pill is drawn.
                if (_notes.Count == 0)
                    return;
                // The notes section starts at RowHeight plus the gap. RowHeight equals PillHeight
                // (both 22), so this is the pill bottom plus GapNotes.
                var y = Px(RowHeight + GapNotes);
                TextRenderer.DrawText(g, WhatsNew, Brand.FontBodySemibold,
                    new Rectangle(0, y, Width, Px(HeadHeight)), Brand.TextMuted, BackColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                y += Px(HeadHeight);
                var markEdge = Px(CheckSize);
                foreach (var note in _notes)
                {
                    var lineHeight = Px(RowHeight);
                    LineIcons.Draw(g, LineIcons.Glyph.Check, new RectangleF(
                        0, y + (lineHeight - markEdge) / 2f, markEdge, markEdge), Brand.Accent);
                    // The width is clamped at zero so a very narrow control gets no negative
                    // rectangle. Long notes stay on one line and end with an ellipsis.
                    var textX = markEdge + Px(CheckGap);
                    TextRenderer.DrawText(g, note, Brand.FontBody,
                        new Rectangle(textX, y, Math.Max(0, Width - textX), lineHeight), Brand.Text, BackColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                        | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    y += lineHeight;
                }
            }
        }
    }

    // 03_4 A.5: тексты окна «Оплата и карты».
    internal static class BillingTexts
    {
        internal const string Title = "Оплата и карты";
        internal const string NoCards = "Сохранённых карт нет";
        internal const string Offline = "Не удалось узнать, какая карта привязана";
        internal const string Checking = "Проверяем…";
        internal const string Unnamed = "Сохранённый способ оплаты";
        internal const string Default = "Основная";
        internal const string Detach = "Отвязать";
        internal const string DetachTitle = "Отвязать карту?";
        internal const string DetachDone = "Карта отвязана";
        internal const string DetachFailed = "Не удалось отвязать карту";
        internal const string Cancel = "Отмена";
        internal const string Retry = "Повторить";
        internal const string NoSession = "Появится, когда оформите подписку";
        internal const string Unknown = "Состояние узнать не удалось — обновите экран";

        // Эмитенты: СБП — не торговый бренд, отдельной карточкой.
        internal static string Brand(BillingCardInfo card)
        {
            if (card == null)
                return "••";
            if (string.Equals(card.Kind, "sbp", StringComparison.OrdinalIgnoreCase))
                return "СБП";
            // A Kind of "sbp" takes priority over Brand. Otherwise the brand is trimmed and
            // upper-cased, and known names map to short labels. Any other non-empty brand is cut
            // to four characters, so "americanexpress" gives "AMER". A null card or empty brand
            // falls through to the dot placeholder.
            var brand = (card.Brand ?? string.Empty).Trim().ToUpperInvariant();
            switch (brand)
            {
                case "MIR":
                case "МИР":
                    return "МИР";
                case "VISA":
                    return "VISA";
                case "MASTERCARD":
                case "MC":
                    return "MC";
                case "UNIONPAY":
                    return "UP";
                default:
                    if (brand.Length > 0)
                        return brand.Substring(0, Math.Min(4, brand.Length));
                    break;
            }
            return "••";
        }

        internal static string CardTitle(BillingCardInfo card)
        {
            // Without the last four digits, the generic name is used even when the brand is known.
            // Otherwise the result looks like "VISA •• 4242".
            if (card == null || string.IsNullOrEmpty(card.Last4))
                return Unnamed;
            return Brand(card) + " •• " + card.Last4;
        }

        internal static string Expires(BillingCardInfo card)
        {
            // Both month and year are required, or the result is empty. The month is padded to two
            // digits and the year is taken mod 100, so month 3 of 2027 gives 03/27.
            if (card == null || !card.ExpMonth.HasValue || !card.ExpYear.HasValue)
                return string.Empty;
            return "Действует до "
                + card.ExpMonth.Value.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
                + "/" + (card.ExpYear.Value % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fixed explanatory lines, kept in the order listed.
        /// </summary>
        internal static readonly string[] TrustLines =
        {
            "Реквизиты карты хранит платёжный провайдер.",
            "У нас — только тип карты и последние 4 цифры",
            "Возврат — через поддержку",
        };
    }
}
