/*
 * Shows a borderless dialog that lists the account's payments one server page at a time. Build
 * creates every control once. LayoutContent then reads the shared fields _payments, _loading,
 * _loadedOnce, _loadError, _nextCursor and the text of _moreError to choose which of the list,
 * loading caption, failure card or empty card is visible, places everything, and sizes the form.
 * OnLoad starts the first request through BeginLoad. The request runs on a thread-pool thread, its
 * result is applied back on the UI thread, and LayoutContent runs again. A preview form never
 * touches the network and fills the same fields with demo rows.
 */
using Sylevik.App.Ui;
using Sylevik.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Glyph = Sylevik.App.Ui.LineIcons.Glyph;

namespace Sylevik.App {
    public sealed class PaymentsHistoryForm : Form {
        /// <summary>
        /// Client widths for the wide and normal column, in design units passed through S. Pad is
        /// the extra width QuietWidth adds to measured text.
        /// </summary>
        const int WindowWidth = 704;
        const int PageWidth = 600;
        const int Pad = 16;

        /// <summary>
        /// Both may be null, as in preview. BeginLoad then shows a connect-first message instead of
        /// sending a request.
        /// </summary>
        readonly TrialApi _api;
        readonly string _clientToken;
        readonly List<PaymentHistoryEntry> _payments =
            new List<PaymentHistoryEntry>();
        /// <summary>
        /// Set only through CreateForPreview. It blocks every load in BeginLoad and keeps the retry
        /// link visible.
        /// </summary>
        readonly bool _preview;
        ScrollHost _scroll;
        Panel _content;
        Label _title;
        PaymentsListView _list;
        Card _stateCard;
        TileRow _failedRow;
        EmptyState _empty;
        Label _statusLabel;
        FlatButton _moreButton;
        Label _moreError;
        /// <summary>
        /// Cursor for the next page. It is null when the last response said there are no more
        /// pages, and its presence drives the show-more button.
        /// </summary>
        string _nextCursor;
        /// <summary>
        /// Set only when a load fails, or cannot start, while no rows are shown. It switches the
        /// state card to the failure row.
        /// </summary>
        string _loadError;
        /// <summary>
        /// True while a request is in flight. BeginLoad refuses to start another one until the
        /// UI-thread callback clears it.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Becomes true after the first successful page. Until then, with no error, layout shows
        /// the status caption instead of the empty card.
        /// </summary>
        bool _loadedOnce;

        /// <summary>
        /// The empty card's action button is shown only when this event has a subscriber.
        /// RequestPlans raises it to ask for the plans section.
        /// </summary>
        internal event EventHandler<SectionRequest> SectionRequested;

        public PaymentsHistoryForm(TrialApi api, string clientToken)
            : this(api, clientToken, false) {
        }

        internal bool UseWide { get; private set; }

        /// <summary>
        /// The column choice is read once here, so the form keeps the same width for its whole
        /// life. Build runs before Dpi.ApplyDesignScale.
        /// </summary>
        PaymentsHistoryForm(TrialApi api, string clientToken, bool preview) {
            UseWide = SectionFit.TakeColumn() == SectionColumn.Wide;
            _api = api;
            _clientToken = clientToken;
            _preview = preview;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        int FormWidth {
            get { return UseWide ? WindowWidth : PageWidth; }
        }

        /// <summary>
        /// While idle, a non-empty cursor is enough to show the button. LayoutContent adds the
        /// extra case of a next page that is still loading.
        /// </summary>
        internal static bool ShowMoreVisible(bool loading, string nextCursor) {
            return !loading && !string.IsNullOrEmpty(nextCursor);
        }

        /// <summary>
        /// "empty" gives the empty card, "failed" the failure card with retry visible, and any
        /// other value five sample rows plus a cursor so the show-more button appears. The no-op
        /// handler makes SectionRequested non-null, so the empty card keeps its action button.
        /// </summary>
        internal static PaymentsHistoryForm CreateForPreview(string demo) {
            var form = new PaymentsHistoryForm(null, null, true);
            form.SectionRequested += delegate { };
            string mode = (demo ?? string.Empty).Trim().ToLowerInvariant();
            if (mode == "empty") {
                form._loadedOnce = true;
                form.LayoutContent();
                return form;
            }
            if (mode == "failed") {
                form._loadError = PaymentHistoryTexts.LoadFailed;
                form.LayoutContent();
                return form;
            }
            form._loadedOnce = true;
            // Sample rows are added newest first and cover a canceled top-up, a card renewal, an
            // SBP payment, a refunded renewal and a discounted purchase.
            DateTime now = DateTime.UtcNow;
            form._payments.Add(new PaymentHistoryEntry {
                Id = "p5", Kind = "traffic_topup", Status = "canceled",
                PlanTitle = "Пакет 50 ГБ", AmountRub = 50,
                CreatedAtUtc = now.AddDays(-1.0)
            });
            form._payments.Add(new PaymentHistoryEntry {
                Id = "p4", Kind = "auto_renewal", Status = "succeeded",
                PlanTitle = "Личная", PeriodCode = "1m", AmountRub = 300,
                PaidAtUtc = now.AddDays(-6.0),
                Method = new PaymentMethodInfo { Kind = "card", Brand = "mir", Last4 = "4242" }
            });
            form._payments.Add(new PaymentHistoryEntry {
                Id = "p3", Kind = "traffic_topup", Status = "succeeded",
                PlanTitle = "Пакет 100 ГБ", AmountRub = 90,
                PaidAtUtc = now.AddDays(-20.0),
                Method = new PaymentMethodInfo { Kind = "sbp" }
            });
            form._payments.Add(new PaymentHistoryEntry {
                Id = "p2", Kind = "manual_renewal", Status = "succeeded",
                PlanTitle = "Личная", PeriodCode = "1m", AmountRub = 300,
                RefundedAmountRub = 300, PaidAtUtc = now.AddDays(-36.0),
                Method = new PaymentMethodInfo { Kind = "card", Brand = "MasterCard", Last4 = "5100" }
            });
            form._payments.Add(new PaymentHistoryEntry {
                Id = "p1", Kind = "subscription", Status = "succeeded",
                PlanTitle = "Личная", PeriodCode = "6m", AmountRub = 1620,
                DiscountRub = 60, PaidAtUtc = now.AddDays(-70.0),
                Method = new PaymentMethodInfo { Kind = "card", Brand = "visa", Last4 = "0007" }
            });
            form._nextCursor = "demo";
            form.LayoutContent();
            return form;
        }

        /// <summary>
        /// Creates each control exactly once. Later state changes only switch visibility, bounds
        /// and text inside LayoutContent.
        /// </summary>
        void Build() {
            Text = "Sylevik — история платежей";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = Brand.Bg; Font = Brand.FontBody;
            Padding = new Padding(1);
            // Lets OnKeyDown see Escape even when a child control has focus.
            KeyPreview = true;

            _scroll = new ScrollHost {
                Dock = DockStyle.Fill,
                BackColor = Brand.Bg
            };
            Controls.Add(_scroll);
            _content = _scroll.Content;

            var title = new TitleBar {
                Text = PaymentHistoryTexts.Title,
                ShowMinimize = false,
                TitleMode = SectionTitleMode.None
            };
            title.CloseRequested += delegate { Close(); };
            Controls.Add(title);

            _title = Caption(PaymentHistoryTexts.Title, Brand.FontHeadlineSmall, Brand.Text,
                ContentAlignment.MiddleCenter);
            _content.Controls.Add(_title);

            _list = new PaymentsListView(this) { Visible = false };
            _content.Controls.Add(_list);

            _stateCard = new Card { ShadowSpread = 0, InnerPad = 0, CornerRadius = 14, Visible = false };
            _content.Controls.Add(_stateCard);

            _failedRow = new TileRow {
                Glyph = Glyph.CloudOff,
                Title = PaymentHistoryTexts.LoadFailed,
                Place = TileRowPlace.Single
            };
            var retry = new FlatButton {
                Kind = FlatButtonKind.Link,
                Text = PaymentHistoryTexts.Retry
            };
            // The link is sized from its measured text plus padding. Its height stays fixed at 36.
            retry.Size = new Size(QuietWidth(PaymentHistoryTexts.Retry, Brand.FontBodySemibold), 36);
            // Retry always starts again from the first page with a null cursor.
            retry.Click += delegate { BeginLoad(null); };
            _failedRow.RightControl = retry;
            _stateCard.Controls.Add(_failedRow);

            _empty = new EmptyState {
                Glyph = Glyph.ReceiptText,
                Tone = GlyphTone.Neutral,
                Title = PaymentHistoryTexts.Empty,
                Body = PaymentHistoryTexts.EmptyBody,
                BackColor = Brand.Surface
            };
            _empty.SetAction(PaymentHistoryTexts.EmptyAction,
                delegate { RequestPlans(); });
            _empty.Action.Kind = FlatButtonKind.Tonal;
            _stateCard.Controls.Add(_empty);

            _statusLabel = Caption(string.Empty, Brand.FontBody, Brand.TextMuted,
                ContentAlignment.MiddleCenter);
            _content.Controls.Add(_statusLabel);

            _moreButton = new FlatButton {
                Kind = FlatButtonKind.Link,
                Text = PaymentHistoryTexts.ShowMore,
                Visible = false
            };
            // _nextCursor is read when the button is clicked, so each click asks for the page
            // after the last one loaded.
            _moreButton.Click += delegate { BeginLoad(_nextCursor); };
            _content.Controls.Add(_moreButton);

            _moreError = Caption(string.Empty, Brand.FontBodySmall, Brand.Danger,
                ContentAlignment.MiddleCenter);
            _moreError.Visible = false;
            _content.Controls.Add(_moreError);

            LayoutContent();
        }

        void RequestPlans() {
            EventHandler<SectionRequest> handler = SectionRequested;
            if (handler != null)
                handler(this, SectionRequest.Of(SectionRequestKind.Plans));
        }

        /// <summary>
        /// Measures single-line text with no padding and no ampersand prefixes, converts the width
        /// with Dpi.ToLayout, and adds S(Pad).
        /// </summary>
        int QuietWidth(string text, Font font) {
            Size s = TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return Dpi.ToLayout(this, s.Width) + S(Pad);
        }

        void LayoutContent() {
            LayoutContent(true);
        }

        /// <summary>
        /// Places controls top to bottom with a running y: title, then exactly one of list, status
        /// caption or state card, then the optional page error and show-more button. The final y
        /// plus a bottom margin becomes the scroll content height. OnSizeChanged passes false so a
        /// relayout after a resize does not set ClientSize again.
        /// </summary>
        void LayoutContent(bool requestSize) {
            // Before the handle exists, width comes from the design width minus the one-unit
            // border padding. Afterwards the real width of the scroll host is used.
            int contentWidth = S(FormWidth) - Padding.Horizontal;
            if (IsHandleCreated && _scroll.Width > 0)
                contentWidth = _scroll.Width;
            // Fourteen units are held back on the right. Example at design scale, normal column:
            // contentWidth 598 gives usable 584, contentW min(568, 584) = 568, and left min(15,
            // 16) = 15.
            int usable = Math.Max(1, contentWidth - 14);
            int contentW = Math.Min(S(UseWide ? 672 : 568), usable);
            int left = Math.Min(Math.Max(0, (contentWidth - contentW) / 2),
                Math.Max(0, usable - contentW));
            int y = S(16);

            int titleH = Dpi.ToLayout(this, Brand.FontHeadlineSmall.Height) + S(8);
            _title.Bounds = new Rectangle(left, y, contentW, titleH);
            y += titleH + S(24);

            _list.Visible = false; _stateCard.Visible = false; _statusLabel.Visible = false;
            if (_payments.Count > 0) {
                _list.SetItems(_payments);
                _list.SetBounds(left, y, contentW, _list.Height);
                int step = _list.Arrange(contentW);
                _list.Visible = true;
                y += step;
            } else if (_loading || (!_loadedOnce && _loadError == null)) {
                _statusLabel.Text = _loading ? PaymentHistoryTexts.Loading : string.Empty;
                _statusLabel.Bounds = new Rectangle(left, y, contentW, S(32));
                _statusLabel.Visible = true;
                y += _statusLabel.Height;
            } else {
                bool failed = _loadError != null;
                _failedRow.Visible = failed; _empty.Visible = !failed;
                int cardH;
                if (failed) {
                    _failedRow.Title = _loadError;
                    // The retry link appears only when a request could actually be sent, or in
                    // preview.
                    _failedRow.RightControl.Visible = _preview
                        || (_api != null
                            && !string.IsNullOrEmpty(_clientToken));
                    cardH = S(64);
                    _failedRow.Bounds = new Rectangle(0, 0, contentW, cardH);
                } else {
                    bool canGoPlans = SectionRequested != null;
                    _empty.Action.Visible = canGoPlans;
                    int gap = S(24);
                    int blockTop = S(32) + S(8);
                    _empty.Location = new Point(gap, blockTop);
                    // The empty block is inset by gap on both sides, and its Arrange call returns
                    // the body height used for the card.
                    int bodyH = _empty.Arrange(contentW - gap * 2);
                    if (canGoPlans) {
                        int buttonW = QuietWidth(PaymentHistoryTexts.EmptyAction,
                            _empty.Action.Font) + S(24);
                        Rectangle ab = _empty.Action.Bounds;
                        _empty.Action.Bounds = new Rectangle(
                            (_empty.Width - buttonW) / 2, ab.Y, buttonW, ab.Height);
                    } else {
                        // Without an action, the body is cut to end S(24) above where the button
                        // would sit, dropping the button's space from the card.
                        bodyH = _empty.Action.Top - S(24);
                        _empty.Height = bodyH;
                    }
                    // The card gets the same margin above and below the empty block.
                    cardH = bodyH + blockTop * 2;
                }
                _stateCard.Bounds = new Rectangle(left, y, contentW, cardH);
                _stateCard.Visible = true;
                y += cardH;
            }

            bool hasMoreError = _moreError.Text.Length > 0;
            _moreError.Visible = hasMoreError;
            if (hasMoreError) {
                y += S(8);
                _moreError.Bounds = new Rectangle(left, y, contentW, S(24));
                y += _moreError.Height;
            }
            // The button also stays visible, disabled and showing the loading text, while a
            // further page loads after rows are shown, so it does not vanish during paging.
            bool moreVisible = ShowMoreVisible(_loading, _nextCursor)
                || (_loading && _loadedOnce && _payments.Count > 0);
            _moreButton.Visible = moreVisible;
            if (moreVisible) {
                _moreButton.Enabled = !_loading;
                _moreButton.Text = _loading
                    ? PaymentHistoryTexts.Loading
                    : PaymentHistoryTexts.ShowMore;
                y += S(12);
                // Width is always measured from the show-more text, so the button keeps one size
                // while it shows the loading text.
                int buttonW = QuietWidth(PaymentHistoryTexts.ShowMore, _moreButton.Font) + S(16);
                _moreButton.Bounds = new Rectangle(left + (contentW - buttonW) / 2,
                    y, buttonW, S(36));
                y += _moreButton.Height;
            }
            int contentHeight = y + S(16);
            _scroll.SetContentHeight(contentHeight);
            // The form height is S(44) plus the content height plus the border padding, and the
            // width is the fixed column width.
            if (requestSize)
                ClientSize = new Size(S(FormWidth),
                    S(44) + contentHeight + Padding.Vertical);
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // Fits the window to the work area before the first load starts. Preview only lays out
            // its demo state.
            WindowFit.FitToWorkArea(this, 8);
            if (_preview) {
                LayoutContent();
                return;
            }
            BeginLoad(null);
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            // Runs only once the handle exists and Build has created its last control, and never
            // resizes the form from here.
            if (IsHandleCreated && _moreError != null)
                LayoutContent(false);
        }

        /// <summary>
        /// A null cursor asks for the first page, and its rows replace the list. Any other cursor
        /// appends the next page.
        /// </summary>
        void BeginLoad(string cursor) {
            if (_preview || _loading) return;
            if (_api == null || string.IsNullOrEmpty(_clientToken)) {
                _loadError = "Подключитесь один раз — аккаунт и история появятся сами.";
                LayoutContent();
                return;
            }
            _loading = true;
            _loadError = null;
            _moreError.Text = string.Empty;
            LayoutContent();
            // The worker reads only these locals and never touches form state. Every change to
            // fields happens inside the OnUi callback.
            TrialApi api = _api;
            string token = _clientToken;
            string capturedCursor = cursor;
            ThreadPool.QueueUserWorkItem(delegate {
                PaymentsHistoryPage capturedPage = null;
                bool capturedFailed = false;
                try {
                    // Any exception from GetPayments counts as a failed request.
                    capturedPage = api.GetPayments(token, capturedCursor);
                } catch (Exception) {
                    capturedFailed = true;
                }
                OnUi(delegate {
                    _loading = false;
                    if (capturedFailed) {
                        // A failed first load with no rows becomes the full failure card. A failed
                        // next page keeps the rows and shows only the small error line under them.
                        if (capturedCursor == null && _payments.Count == 0)
                            _loadError = PaymentHistoryTexts.LoadFailed;
                        else
                            _moreError.Text = PaymentHistoryTexts.MoreFailed;
                    } else {
                        _loadedOnce = true;
                        if (capturedCursor == null) _payments.Clear();
                        _payments.AddRange(capturedPage.Payments);
                        // When HasMore is false the cursor is cleared, which hides the show-more
                        // button.
                        _nextCursor = capturedPage.HasMore
                            ? capturedPage.NextCursor
                            : null;
                    }
                    LayoutContent();
                });
            });
        }

        int S(int value) {
            // Before the handle exists, values come back unscaled, so early layout uses design
            // units.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            // The wheel goes to the scroll host when the cursor is over it and it reports that it
            // scrolled. Otherwise the base handling runs.
            if (_scroll != null && _scroll.ContainsCursor()
                && _scroll.ScrollByWheel(e.Delta))
                return;
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Moves a worker result onto the UI thread. If the form is closed or has no handle, the
        /// result is dropped, and disposal races during BeginInvoke are swallowed.
        /// </summary>
        void OnUi(MethodInvoker action) {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// AutoSize is off so LayoutContent sets the bounds, and UseMnemonic is off so ampersands
        /// in text show as typed.
        /// </summary>
        static Label Caption(string text, Font font, Color fore, ContentAlignment align) {
            return new Label {
                Text = text, AutoSize = false, Font = font, ForeColor = fore,
                BackColor = Brand.Bg, TextAlign = align, UseMnemonic = false
            };
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            if (e.KeyCode != Keys.Escape) return;
            // Escape is consumed and closes the dialog.
            e.SuppressKeyPress = true;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // The one-pixel border is drawn only for a top-level window, inside the Padding(1)
            // kept free by Build.
            if (!TopLevel) return;
            using (var border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }
}
