using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Clock;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // "Неверная дата на компьютере": the remedy the app offers when the
    // machine's clock is wrong. Three views: the date the machine shows, the
    // repair succeeding, and the repair failing. Not closable from its frame:
    // repairing the clock, or leaving it for later, are the ways out.
    internal sealed class ClockForm : DialogShell
    {
        public const string Title = "Неверная дата на компьютере";

        private const string BodyTemplate
            = "Сейчас на компьютере {date}. Пока дата неверна, подключение не установится: "
            + "защищённые соединения проверяют дату и отклоняют её.";
        private const string Hint = "Если дата сбивается при каждом включении, на материнской плате села батарейка — её меняют за пару минут.";
        private const string FixLabel = "Восстановить";
        private const string LaterLabel = "Позже";
        private const string FixingLabel = "Восстанавливаем…";
        internal const string DoneLabel = "Готово";
        public const string FixedTitle = "Дата исправлена";
        private const string FixedBodyTemplate
            = "Теперь на компьютере {date}. Можно возвращаться к подключению.";
        private const string FailedText
            = "Не удалось выставить время автоматически. Задайте дату и время вручную: правая кнопка "
            + "по часам в углу экрана → «Настройка даты и времени».";

        private readonly ClockCheck _check;
        private readonly ISystemClockOps _ops;
        private readonly bool _preview;

        private readonly WrapText _hint;
        private readonly WrapText _result;
        private readonly QuietRow _row;
        private readonly FlatButton _later;
        private readonly FlatButton _fixButton;

        private bool _busy;
        private bool _done; // success view: "Готово" closes instead of repairing

        // True from the moment a repair succeeded, however the dialog is closed
        // afterwards.
        public bool Repaired { get; private set; }

        public ClockForm(ClockCheck check, ISystemClockOps ops)
            : this(check, ops, false) { }

        private ClockForm(ClockCheck check, ISystemClockOps ops, bool preview)
        {
            // Built without a check, the machine's own date is taken as being
            // before the build.
            _check = check ?? new ClockCheck
            {
                Verdict     = ClockVerdict.BeforeBuild,
                LocalNowUtc = DateTime.UtcNow,
                ReferenceUtc = ClockHealth.BuildStampUtc,
            };
            // Without ops, the machine's real clock operations are used.
            _ops = ops ?? new WindowsClockOps();
            _preview = preview;
            Text = "Sylevik — " + Title;
            ShellWidth = 540;
            Closable = false;

            ShellGlyph = LineIcons.Glyph.Clock;
            ShellTone = GlyphTone.Warn;
            ShellTitle = Title;
            // FormatMoment gives the date in local time.
            ShellText = BodyTemplate.Replace("{date}", FormatMoment(_check.LocalNowUtc));

            _hint = new WrapText(this)
            {
                Text = Hint,
                TextFont = Brand.FontBodySmall,
                Ink = Brand.TextMuted,
                Centered = true,
            };
            ShellBody.Content.Controls.Add(_hint);

            _result = new WrapText(this) { Centered = true, Visible = false };
            ShellBody.Content.Controls.Add(_result);

            _fixButton = SetPrimary(FixLabel, delegate { OnPrimaryClick(); }, false);

            _row = new QuietRow(this);
            // Closing this way leaves Repaired false.
            _later = _row.Add(LaterLabel, delegate { Close(); });

            Relayout();
            Dpi.ApplyDesignScale(this);
        }

        // Esc abandons the dialog; but not while a repair is running, which
        // must be left to finish.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                if (!_busy) Close();
                // Esc is consumed even while busy, so it never reaches another control.
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // For ?screen=clock-check&demo=... : a real form with the real layout,
        // showing the verdict's own date, never touching the machine.
        // PreviewClockOps makes even a stray press of the button visible
        // instead of silent.
        internal static ClockForm CreateForPreview(string demo)
        {
            var form = new ClockForm(new ClockCheck
            {
                Verdict      = ClockVerdict.BeforeBuild,
                LocalNowUtc  = new DateTime(2010, 1, 3, 4, 17, 0, DateTimeKind.Utc),
                ReferenceUtc = ClockHealth.BuildStampUtc,
            }, new PreviewClockOps(), true);

            // Any other demo value, null included, shows the first view.
            if (string.Equals(demo, "failed", StringComparison.OrdinalIgnoreCase))
                form.ShowResult(FailedText, Brand.Danger);
            else if (string.Equals(demo, "fixed", StringComparison.OrdinalIgnoreCase))
                form.ApplyRepairedView(new DateTime(2026, 8, 16, 13, 5, 0, DateTimeKind.Utc));

            return form;
        }

        // For tests: the fixed view changes the primary button's label and
        // hides the "Позже" link.
        internal string PrimaryLabelForTest { get { return _fixButton.Text; } }
        /// <summary>
        /// Mirrors the rule in Relayout: the link is in the footer only until the repair has
        /// succeeded.
        /// </summary>
        internal bool LaterShownForTest { get { return !_done; } }

        private int S(int value)
        {
            // Before the handle exists there is no scale to read, so design values pass through
            // unchanged.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private void Relayout()
        {
            int w = S(BodyWidth);
            int y = _hint.Arrange(w);
            _hint.Location = Point.Empty;

            // An empty result takes no space at all, neither the gap nor the text.
            if (_result.Text.Length > 0)
            {
                y += S(12);
                _result.Location = new Point(0, y);
                y += _result.Arrange(w);
                _result.Visible = true;
            }
            else _result.Visible = false;

            // SetBodyHeight takes design units, so once the handle exists the scaled y is
            // converted back.
            SetBodyHeight(IsHandleCreated ? Dpi.ToDesign(this, y) : y);

            var links = new System.Collections.Generic.List<FlatButton>();
            if (!_done) links.Add(_later);
            // With no links left, the footer row is removed entirely.
            SetFooter(_row.Arrange(w, links) > 0 ? _row : null);

            // Read before ShellLayout changes the card. A card that fills the client area makes
            // the window resize to fit its content. A smaller card places the window over its
            // current bounds again. Before the handle exists, neither applies.
            bool wasAuto = IsHandleCreated && CardRect.Width > 0 && CardRect.Size == ClientSize;
            bool wasCentered = IsHandleCreated && CardRect.Width > 0 && !wasAuto;

            ShellLayout();
            ShellBody.SetContentHeight(y);

            if (wasCentered)
                PlaceOver(Bounds);
            else if (wasAuto)
                ClientSize = new Size(S(ShellWidth),
                                      ShellContent.Height + S(32) + S(24));
        }

        private void OnPrimaryClick()
        {
            // In the success view the same button reads "Готово" and only closes.
            if (_done) { Close(); return; }
            BeginRepair();
        }

        private void BeginRepair()
        {
            if (_busy) return;
            _busy = true;

            _fixButton.Enabled = false;
            _fixButton.Text = FixingLabel;
            // Clears an earlier failure message while the new attempt runs.
            ShowResult(string.Empty, Brand.TextMuted);

            // Off the thread: every step blocks, and the form must stay
            // responsive meanwhile.
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                ClockRepairResult res;
                // A step that throws still produces a Failed result, with the exception's type and
                // message in its log. The dialog is then never left busy by an exception.
                try { res = new ClockRepair(_ops, _check).Run(); }
                catch (Exception los)
                {
                    res = new ClockRepairResult
                    { Outcome = ClockRepairOutcome.Failed, ClockAfterUtc = DateTime.UtcNow };
                    res.Log.Add(los.GetType().Name + ": " + los.Message);
                }
                ClockRepairResult captured = res;
                // If the form has closed by now, the result is dropped, its journal lines
                // included.
                OnUi(delegate { FinishRepair(captured); });
            });
        }

        private void FinishRepair(ClockRepairResult result)
        {
            _busy = false;

            _fixButton.Enabled = true;
            // The label is restored first. On success, ApplyRepairedView then replaces it with
            // "Готово".
            _fixButton.Text = FixLabel;

            // The journal records exactly which steps ran: the record of why
            // the clock could not be set.
            foreach (string line in result.Log) AppLog.Write("clock_repair " + line);

            if (result.Repaired)
            {
                Repaired = true;
                // The repaired clock becomes the last-seen baseline.
                ClockHealth.WriteLastSeen(result.ClockAfterUtc, true);
                ApplyRepairedView(result.ClockAfterUtc);
            }
            else
            {
                ShowResult(FailedText, Brand.Danger);
            }
        }

        // The success view: a success tick and "Дата исправлена".
        private void ApplyRepairedView(DateTime clockAfterUtc)
        {
            _done = true;

            ShellGlyph = LineIcons.Glyph.Check;
            ShellTone = GlyphTone.Success;
            ShellTitle = FixedTitle;
            ShellText = FixedBodyTemplate.Replace("{date}", FormatMoment(clockAfterUtc));

            _fixButton.Text = DoneLabel;
            // Clears any earlier failure text and lays the new title and text out again.
            ShowResult(string.Empty, Brand.TextMuted);
        }

        private void ShowResult(string text, Color color)
        {
            _result.Ink = color;
            _result.Text = text ?? string.Empty;
            Relayout();
        }

        private void OnUi(MethodInvoker action)
        {
            // A result that arrives after closing is dropped. The catches cover a handle destroyed
            // between the check and BeginInvoke.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Genitive month names, as a date is read in Russian, indexed by Month - 1.
        /// </summary>
        private static readonly string[] Months = new string[]
        {
            "января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря",
        };

        // "16 августа 2026, 16:05" — the machine's clock is local time, and "the
        // machine believes it is this" is a local statement.
        public static string FormatMoment(DateTime utc)
        {
            // Local and Unspecified values are taken as already local.
            DateTime local = utc.Kind == DateTimeKind.Utc ? utc.ToLocalTime() : utc;
            return local.Day.ToString(System.Globalization.CultureInfo.InvariantCulture)
                 + " " + Months[local.Month - 1]
                 + " " + local.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)
                 + ", " + local.ToString("HH:mm",
                       System.Globalization.CultureInfo.InvariantCulture);
        }

        // The preview's clock operations change nothing and always fail, so a
        // press of the button in the preview shows the failed view.
        private sealed class PreviewClockOps : ISystemClockOps
        {
            /// <summary>
            /// The same date as the preview's verdict, so the preview shows a consistent clock.
            /// </summary>
            public DateTime NowUtc()              { return new DateTime(2010, 1, 3, 4, 17, 0, DateTimeKind.Utc); }
            public bool     EnableTimeService()   { return false; }
            public bool     ResyncWithTimeService() { return false; }
            public DateTime FetchNetworkTimeUtc() { return DateTime.MinValue; }
            public bool     SetSystemTimeUtc(DateTime utc) { return false; }
        }
    }
}
