/*
 * Two modal payment confirmations built on DialogShell: one for a price that changed between
 * display and charge, one for a repeat payment or a downgrade. Each static Ask helper builds its
 * form, shows it modally and reads Confirmed after ShowDialog returns. The `using` block then
 * disposes the form. Confirmed becomes true only in the pay button's handler, which sets it before
 * Close, so every other way out leaves it false. PriceChangedForm can also shrink its price table
 * on load when the dialog would be too tall for the owner window. The CreateForPreview methods
 * build the same forms with fixed sample figures.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    // "Цена изменилась" - the server refused the charge because its price no longer matches
    // the one the user saw. Nothing has been charged; the two options are to confirm the new
    // amount and pay it, or go back.
    internal sealed class PriceChangedForm : Ui.DialogShell
    {
        public const string Title = "Цена изменилась";
        internal const string Body = "Пока вы выбирали, цена обновилась. Не согласны — ничего не спишется.";
        const string CancelLabel = "Отмена";

        /// <summary>
        /// Null when the constructor took the text-only branch because a price was missing.
        /// TableCompact and CompactForOwner both check for that.
        /// </summary>
        PriceTable _table;

        public bool Confirmed { get; private set; }

        // Whether the table switched to its compact rows.
        internal bool TableCompact { get { return _table != null && _table.Compact; } }

        // Once, on load: a table too tall for the owner's window switches to its compact rows.
        protected override void OnLoad(EventArgs e)
        {
            // The check runs before base.OnLoad, so the compact layout is already in place when
            // the base class's load handling runs.
            CompactForOwner();
            base.OnLoad(e);
        }

        // The dialog must fit within the owner's share of height; if it does not, the table
        // takes its compact rows and the shell is laid out again.
        void CompactForOwner()
        {
            Form owner = Owner;
            // Nothing to do without a table, after it is already compact, or without a visible,
            // non-minimized owner whose client height can bound the dialog.
            if (_table == null || _table.Compact || owner == null
                || !owner.Visible || owner.WindowState == FormWindowState.Minimized) return;
            // The cast truncates: an 800 px client height yields 800 × MaxHeightShare, rounded
            // down.
            int maxHeight = (int)(owner.ClientSize.Height * MaxHeightShare);
            // Two scaled margins are added to the content height. A total equal to maxHeight still
            // counts as fitting.
            if (ShellContent.Height + Dpi.Scale(this, 32)
                + Dpi.Scale(this, 24) <= maxHeight) return;
            // Compact must be set first, because DesignHeight reads it. With a purchase line the
            // table drops from 32 + 2×44 = 120 to 24 + 2×36 = 96 design pixels.
            _table.Compact = true;
            _table.Height = Dpi.Scale(this, _table.DesignHeight);
            // The body height is given in unscaled design units, like in the constructor, and the
            // shell is laid out again.
            SetBodyHeight(_table.DesignHeight);
            ShellLayout();
        }

        /// <summary>
        /// Passes null prices, which sends the main constructor down the text-only branch.
        /// </summary>
        PriceChangedForm(string bodyText, string payLabel)
            : this(bodyText, payLabel, null, null)
        {
        }

        PriceChangedForm(string bodyText, string payLabel, int? shownRub, int? serverRub)
            : this(bodyText, payLabel, shownRub, serverRub, null)
        {
        }

        PriceChangedForm(string bodyText, string payLabel, int? shownRub, int? serverRub, string what)
        {
            Text = "Sylevik — " + Title;
            ShellGlyph = Ui.LineIcons.Glyph.ReceiptText;
            ShellTitle = Title;
            Closable = false;
            // Enter does not press the pay button here. A changed price needs a deliberate click,
            // while Escape backs out.
            EnterPressesPrimary = false;
            EscapeCancels = true;

            // With both prices, the table carries the figures and only the short Body text is
            // shown. Otherwise the caller's text is appended to Body.
            if (shownRub.HasValue && serverRub.HasValue)
            {
                ShellText = Body;
                var table = new PriceTable(shownRub.Value, serverRub.Value, what);
                table.Location = Point.Empty;
                // Sized in design units at BodyWidth. Dpi.ApplyDesignScale runs last, after
                // ShellLayout, for the whole form.
                table.Size = new Size(BodyWidth, table.DesignHeight);
                ShellBody.Content.Controls.Add(table);
                SetBodyHeight(table.DesignHeight);
                _table = table;
            }
            else
            {
                ShellText = Body + " " + bodyText;
            }

            // A null label becomes empty.
            SetPrimary(payLabel ?? "", delegate { Confirmed = true; Close(); }, false);
            AddQuiet(CancelLabel, delegate { Close(); });
            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// For 350 the result is "Оплатить " followed by PaymentForm.FormatRub(350).
        /// </summary>
        static internal string PayLabelFor(int serverRub)
        {
            return "Оплатить " + PaymentForm.FormatRub(serverRub);
        }

        static public bool Ask(IWin32Window owner, int shownRub, int serverRub)
        {
            return Ask(owner, shownRub, serverRub, null);
        }

        static public bool Ask(IWin32Window owner, int shownRub, int serverRub, string what)
        {
            using (PriceChangedForm dialog = new PriceChangedForm(
                PaymentForm.PriceChangedText(shownRub, serverRub),
                PayLabelFor(serverRub), shownRub, serverRub, what))
            {
                // Anchor to the app's own window, as every other dialog here does. Falling back
                // to the caller's owner keeps callers that pass nothing safe.
                Control c = owner as Control;
                // When owner is a Control, its top-level Form is used; otherwise the owner is
                // passed as given, null included.
                Form form = c == null ? null : c.TopLevelControl as Form;
                dialog.ShowDialog(form ?? owner);
                return dialog.Confirmed;
            }
        }

        // "dialog-pricechanged" preview state ("confirm" | "plan"): 300 -> 350. "plan" names
        // the target tariff as well.
        static internal PriceChangedForm CreateForPreview(string state)
        {
            // The comparison ignores case. Any other state, including null, gives a table with no
            // purchase line.
            string what = string.Equals(state, "plan", StringComparison.OrdinalIgnoreCase)
                ? "Личная · 1 месяц" : null;
            return new PriceChangedForm(PaymentForm.PriceChangedText(300, 350), PayLabelFor(350),
                300, 350, what);
        }

        // Two prices and a ± delta. The figures are the point of the dialog - "here is what
        // it will cost now" - so the new price gets the larger face and the rows are roomy.
        const int RowHeight = 44;
        /// <summary>
        /// Design-pixel row heights. A full table is 120 px with a purchase line or 88 px without;
        /// compact it is 96 px or 72 px.
        /// </summary>
        const int WhatHeight = 32;
        const int CompactRowHeight = 36;
        const int CompactWhatHeight = 24;

        sealed class PriceTable : Control
        {
            readonly int _was;
            readonly int _now;
            readonly string _what;
            /// <summary>
            /// Set only by CompactForOwner. It switches Row and What, and with them DesignHeight.
            /// </summary>
            internal bool Compact;

            int Row { get { return Compact ? CompactRowHeight : RowHeight; } }
            int What { get { return Compact ? CompactWhatHeight : WhatHeight; } }

            public PriceTable(int was, int now, string what)
            {
                // Painted entirely in OnPaint, double-buffered and repainted on resize. The
                // control never takes focus.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                SetStyle(ControlStyles.Selectable, false);
                _was = was;
                _now = now;
                // An empty string counts as no purchase, so no empty header band is drawn.
                _what = string.IsNullOrEmpty(what) ? null : what;
                BackColor = Brand.Bg;
            }

            /// <summary>
            /// Never zero, since two rows always count, which makes the division in OnPaint
            /// defined.
            /// </summary>
            internal int DesignHeight { get { return (_what == null ? 0 : What) + Row * 2; } }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Brand.PrepareGraphics(g);
                g.Clear(BackColor);

                // DesignHeight's rows scaled to the height we were given.
                float k = (float)Height / DesignHeight;
                Color bg = BackColor;
                int whatBottom = _what == null ? 0 : (int)Math.Round(What * k);
                // Integer division splits what is left evenly between the old-price and new-price
                // rows; an odd pixel goes to the lower row.
                int mid = whatBottom + (Height - whatBottom) / 2;

                // The purchase, at the top, above the two figures.
                if (_what != null)
                    TextRenderer.DrawText(g, _what, Brand.FontBodySemibold,
                        new Rectangle(0, 0, Width, whatBottom), Brand.Text, bg,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                using (var divider = new Pen(Brand.Divider, 1f))
                {
                    // The half-pixel offset centres each 1 px line on a pixel row. Lines are drawn
                    // under the header (at the top when there is none), between the rows, and at
                    // the bottom.
                    g.DrawLine(divider, 0, whatBottom + 0.5f, Width, whatBottom + 0.5f);
                    g.DrawLine(divider, 0, mid + 0.5f, Width, mid + 0.5f);
                    g.DrawLine(divider, 0, Height - 0.5f, Width, Height - 0.5f);
                }

                // The label takes the left half, while the figure is right-aligned across the full
                // width of the same band.
                TextRenderer.DrawText(g, "Было", Brand.FontBody, new Rectangle(0, whatBottom, Width / 2, mid - whatBottom), Brand.TextMuted, bg,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, PaymentForm.FormatRub(_was), Brand.FontBodyLarge,
                    new Rectangle(0, whatBottom, Width, mid - whatBottom), Brand.TextMuted, bg,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                TextRenderer.DrawText(g, "Стало", Brand.FontBody, new Rectangle(0, mid, Width / 2, Height - mid), Brand.TextMuted, bg,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                string now = PaymentForm.FormatRub(_now);
                // The new price's width is measured so the delta pill can sit just left of it.
                int nowWidth = TextRenderer.MeasureText(g, now, Brand.FontFigureSmall, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                TextRenderer.DrawText(g, now, Brand.FontFigureSmall, new Rectangle(0, mid, Width, Height - mid), Brand.Text, bg,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                int delta = _now - _was;
                // Equal prices get no pill.
                if (delta == 0) return;
                // The sign is chosen from the delta and the amount formatted from its absolute
                // value. For 300 → 350 this is "+" and FormatRub(50).
                string change = (delta > 0 ? "+" : "−") + PaymentForm.FormatRub(Math.Abs(delta));
                // Pill height and padding scale with k: at k = 1.5 they are 33 and 12.
                Size d = Brand.PillSize(change, Brand.FontPill,
                    (int)Math.Round(22 * k), (int)Math.Round(8 * k), false);
                // The pill's right edge sits a scaled 8 px gap left of the new price. It is
                // centred vertically in the lower row.
                Rectangle pill = new Rectangle(Width - nowWidth - (int)Math.Round(8 * k) - d.Width,
                    mid + (Height - mid - d.Height) / 2, d.Width, d.Height);
                Color fill, ink;
                // The neutral tone is used whether the price rose or fell.
                StatusPill.Colors(PillTone.Neutral, out fill, out ink);
                Brand.DrawPill(g, pill, change, Brand.FontPill, fill, ink, false);
            }

        }
    }

    // Confirms a repeat payment or a downgrade. "No" aborts with nothing sent.
    internal sealed class PayConfirmForm : Ui.DialogShell
    {
        internal const string RepeatTitle = "Оплата уже прошла";

        readonly string _bodyText;
        readonly string _payLabel;
        public bool Confirmed { get; private set; }

        internal enum Question { Repeat, Downgrade }

        /// <summary>
        /// The question picks the glyph and which button is primary; Confirmed still changes only
        /// in the pay handler.
        /// </summary>
        PayConfirmForm(Question question, string title, string bodyText,
            string payLabel, string cancelLabel)
        {
            _bodyText = bodyText ?? "";
            _payLabel = payLabel ?? "";
            Text = "Sylevik — " + (title ?? "");
            ShellWidth = 432;
            ShellGlyph = question == Question.Repeat
                ? Ui.LineIcons.Glyph.RotateCcw : Ui.LineIcons.Glyph.InfoCircle;
            ShellTitle = title;
            ShellText = bodyText;
            Closable = false;
            // A repeat's default button is the one that leaves without paying, and Enter
            // presses it. A downgrade keeps no default.
            EnterPressesPrimary = question == Question.Repeat;
            // Escape is handled in ProcessCmdKey below.
            if (question == Question.Repeat)
            {
                // Repeat: the primary button closes without paying, and paying is the quiet
                // button.
                SetPrimary(cancelLabel ?? "", delegate { Close(); }, false);
                AddQuiet(payLabel ?? "", delegate { Confirmed = true; Close(); });
            }
            else
            {
                // Downgrade: paying is primary, but EnterPressesPrimary is false, so it still
                // needs a click.
                SetPrimary(payLabel ?? "", delegate { Confirmed = true; Close(); }, false);
                AddQuiet(cancelLabel ?? "", delegate { Close(); });
            }

            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        static internal string DowngradeTitle(string toTitle)
        {
            // The title is MyPlanTexts.UpgradeCtaLabel for the target plan plus a question mark.
            return MyPlanTexts.UpgradeCtaLabel(toTitle) + "?";
        }

        static public bool AskRepeat(IWin32Window owner, string bodyText)
        {
            return Show(owner, new PayConfirmForm(Question.Repeat, RepeatTitle, bodyText,
                "Оплатить ещё раз", "Не нужно"));
        }

        static public bool AskDowngrade(IWin32Window owner, string bodyText, string toTitle)
        {
            return Show(owner, new PayConfirmForm(Question.Downgrade, DowngradeTitle(toTitle),
                bodyText, PlanChangePolicy.PayLabel(toTitle), "Отмена"));
        }

        // Escape answers "no" and closes the dialog.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes with Confirmed false and DialogResult Cancel. Returning true consumes
            // the key; every other key goes to the base handler.
            if (keyData == Keys.Escape)
            {
                Confirmed = false;
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        static bool Show(IWin32Window owner, PayConfirmForm form)
        {
            // Show owns the form and disposes it even if ShowDialog throws. The owner is anchored
            // the same way as in PriceChangedForm.Ask.
            using (form)
            {
                Control c = owner as Control;
                Form f = c == null ? null : c.TopLevelControl as Form;
                form.ShowDialog(f ?? owner);
                return form.Confirmed;
            }
        }

        static internal PayConfirmForm CreateForPreview(string state)
        {
            // "to" is the date access currently lasts to.
            string to = PaymentForm.FormatDate(DateTime.Now.AddDays(23));
            // The state is trimmed and lower-cased; null becomes empty and lands in the default
            // case.
            switch ((state ?? "").Trim().ToLowerInvariant())
            {
                case "downgrade":
                    // Fixed sample: 23 remaining days, 46 converted days, and device limits of 10
                    // and 2.
                    return new PayConfirmForm(Question.Downgrade, DowngradeTitle("Личная"),
                        PlanChangePolicy.DowngradeText(new PlanChangePreview {
                            Kind = PlanChangeKind.Downgrade,
                            FromPlan = "family", ToPlan = "personal",
                            CurrentExpireAtUtc = DateTime.UtcNow.AddDays(23),
                            RemainingDays = 23, ConvertedDays = 46,
                            FromDeviceLimit = 10, ToDeviceLimit = 2,
                        }, "Семейная", "Личная", to), PlanChangePolicy.PayLabel("Личная"), "Отмена");
                case "downgrade-nonum":
                    // Without a preview and a date the text carries no figures.
                    return new PayConfirmForm(Question.Downgrade, DowngradeTitle("Личная"),
                        PlanChangePolicy.DowngradeText(null, "Семейная", "Личная", null),
                        PlanChangePolicy.PayLabel("Личная"), "Отмена");
                case "repeat-nodate":
                    // No date to name.
                    return new PayConfirmForm(Question.Repeat, RepeatTitle,
                        PayRepeatGuard.QuestionText("Личная", 5, null),
                        "Оплатить ещё раз", "Не нужно");
                // Covers "repeat" and any unrecognised state.
                default:
                    return new PayConfirmForm(Question.Repeat, RepeatTitle,
                        PayRepeatGuard.QuestionText("Личная", 5, to),
                        "Оплатить ещё раз", "Не нужно");
            }
        }
    }
}
