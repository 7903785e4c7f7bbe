/*
 * Shows a borderless window that lists saved payment cards, lets the user detach one, and switches
 * auto-renewal on or off. Billing data comes from a background GetBilling call. Results return to
 * the UI thread through OnUi, where RefreshAll rebuilds the card rows, syncs the toggle and its
 * subtitle, and lays out a centred column. The auto-renew state comes first from a pending user
 * choice, then from loaded billing info, then from a fallback value pushed in by other windows or
 * read from the saved account snapshot. Toggle writes and card detaches run on the thread pool,
 * and each is followed by a reload. The _loading, _busy and _detaching flags disable controls
 * while requests are in flight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed class BillingForm : Form
    {
        private const int WindowWidth = 600;
        /// <summary>
        /// Width of the content column in design pixels. BillingCardRow and BillingDivider also use
        /// it as their starting width.
        /// </summary>
        internal const int Column = 568;
        private const int Pad = 16;
        /// <summary>
        /// Size of the brand chip drawn at the left of each card row, in design pixels before
        /// scaling.
        /// </summary>
        internal const int BrandChipWidth = 40;
        internal const int BrandChipHeight = 28;

        private readonly TrialApi _api;
        private readonly BillingApi _billing;
        private readonly string _clientToken;
        private readonly bool _preview;
        private ScrollHost _scroll;
        private Panel _content;
        private TitleBar _bar;
        private Label _title;
        private Card _card;
        private readonly List<Control> _rows = new List<Control>();
        private BillingDivider _renewDivider;
        private TileRow _autoRenewRow;
        private ToggleSwitch _toggle;
        private BillingTrustLine _trust;

        private BillingInfo _info;
        private bool _loading;
        private bool _loadFailed;
        /// <summary>
        /// Set when a load is asked for while one is already running. The finishing load then
        /// starts one more pass instead of running two at once.
        /// </summary>
        private bool _reloadPending;
        /// <summary>
        /// The value the user last chose with the toggle. It beats server data until a load
        /// finishes with no toggle write started during it, or until a failed write rolls it back.
        /// </summary>
        private bool? _override;
        private bool? _knownAutoRenew;
        /// <summary>
        /// Separates "explicitly set to null" from "never set", so OnLoad does not overwrite a
        /// value given through KnownAutoRenew with the snapshot.
        /// </summary>
        private bool _knownAutoRenewSet;
        private bool _busy;
        /// <summary>
        /// Raised once per toggle write. BeginLoad compares it before and after the request to see
        /// whether a write started while the load was out.
        /// </summary>
        private int _writeSeq;
        private string _toggleError;
        /// <summary>
        /// True only while RefreshToggle sets Checked from code, so OnToggleChanged does not treat
        /// that as a user click.
        /// </summary>
        private bool _suspendToggle;
        /// <summary>
        /// Id of the card whose detach request is running, with 0 meaning none. Every detach button
        /// stays disabled while it is non-zero.
        /// </summary>
        private long _detaching;
        /// <summary>
        /// Preview-only flag that opens the detach confirmation for the first card once the window
        /// is shown.
        /// </summary>
        private bool _previewDetach;

        public BillingForm(TrialApi api, BillingApi billing, string clientToken)
            : this(api, billing, clientToken, false) { }

        /// <summary>
        /// Build creates all controls before the design scale is applied. In preview mode the APIs
        /// and token are null, so no request is ever made.
        /// </summary>
        private BillingForm(TrialApi api, BillingApi billing, string clientToken, bool preview)
        {
            _api = api;
            _billing = billing;
            _clientToken = clientToken;
            _preview = preview;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Maps a preview state word onto fake data. "offline" leaves no info and marks the load as
        /// failed. "empty" gives info with no cards and auto-renew off. Any other word gives one
        /// default card with auto-renew on. For example, " Detach " trims and lowercases to
        /// "detach", which also opens the detach dialog when the window is shown.
        /// </summary>
        internal static BillingForm CreateForPreview(string state)
        {
            BillingForm form = new BillingForm(null, null, null, true);
            string s = (state ?? string.Empty).Trim().ToLowerInvariant();
            if (s == "offline")
            {
                form._loadFailed = true;
            }
            else
            {
                BillingInfo info = new BillingInfo { RecurrentsAvailable = true };
                info.AutoRenew = s != "empty";
                if (s != "empty")
                    info.Methods.Add(new BillingCardInfo
                    {
                        Id = 1, Kind = "card", IsDefault = true,
                        Brand = "mir", Last4 = "4242", ExpMonth = 8, ExpYear = 2028
                    });
                form._info = info;
            }
            form._previewDetach = s == "detach";
            form.RefreshAll();
            return form;
        }

        internal string ClientToken { get { return _clientToken; } }
        /// <summary>
        /// Wider than _preview: a form built with either API missing also counts as a preview here.
        /// </summary>
        internal bool IsPreview { get { return _preview || _api == null || _billing == null; } }
        /// <summary>
        /// Read-only wrapper over the live list, so callers see rows replaced by later rebuilds but
        /// cannot change them.
        /// </summary>
        internal IList<Control> Rows { get { return _rows.AsReadOnly(); } }
        internal TileRow AutoRenewRow { get { return _autoRenewRow; } }
        internal Control RenewDivider { get { return _renewDivider; } }
        internal ToggleSwitch Toggle { get { return _toggle; } }
        internal Card CardControl { get { return _card; } }

        /// <summary>Запасное известие о Автопродлении из других окон.</summary>
        internal bool? KnownAutoRenew
        {
            get { return _knownAutoRenew; }
            // Marks the value as set so OnLoad keeps it instead of the snapshot. The null check
            // skips refreshing if this runs before Build has created the toggle.
            set
            {
                _knownAutoRenew = value;
                _knownAutoRenewSet = true;
                if (_toggle != null) RefreshAll();
            }
        }

        internal string AutoRenewSubtitle { get { return _autoRenewRow.Subtitle; } }

        /// <summary>
        /// Последнее известное состояние автопродления из сохранённого снимка профиля.
        /// </summary>
        private static bool? SnapshotAutoRenew()
        {
            // Gives null when the account is signed out, when the cache restores no state, or when
            // anything throws. The failure is logged by exception type name only.
            try
            {
                if (AppSettings.AccountSignedOut) return null;
                AccountState state = AccountCache.Restore(
                    AppSettings.AccountSnapshot, DateTime.UtcNow);
                return state == null ? null : state.AutoRenew;
            }
            catch (Exception ex)
            {
                AppLog.Write("billing_snapshot_fail " + ex.GetType().Name);
                return null;
            }
        }

        private void Build()
        {
            Text = "Sylevik — Оплата и карты";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The one-pixel padding keeps docked children off the border that OnPaint draws around
            // the window edge.
            Padding = new Padding(1);
            // KeyPreview lets Escape reach OnKeyDown even when a child control has focus.
            KeyPreview = true;

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg, CenterContent = true };
            Controls.Add(_scroll);
            _content = _scroll.Content;

            _bar = new TitleBar { Text = "Оплата и карты", ShowMinimize = false, TitleMode = SectionTitleMode.None };
            _bar.CloseRequested += delegate { Close(); };
            Controls.Add(_bar);

            _title = new Label
            {
                Text = "Оплата и карты",
                AutoSize = false,
                Font = Brand.FontHeadlineSmall,
                ForeColor = Brand.Text,
                BackColor = Brand.Bg,
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false
            };
            _content.Controls.Add(_title);

            _card = new Card { ShadowSpread = 0, InnerPad = 0, CornerRadius = 14 };
            _content.Controls.Add(_card);

            _toggle = new ToggleSwitch { BackColor = Brand.Surface };
            // Every Checked change goes through OnToggleChanged. Changes made from code are
            // filtered there by _suspendToggle.
            _toggle.CheckedChanged += delegate { OnToggleChanged(); };

            _renewDivider = new BillingDivider();
            _card.Controls.Add(_renewDivider);

            _autoRenewRow = new TileRow
            {
                Title = "Автопродление",
                Place = TileRowPlace.Last,
                RightControl = _toggle
            };
            _card.Controls.Add(_autoRenewRow);

            _trust = new BillingTrustLine();
            _content.Controls.Add(_trust);

            // This first pass runs before the window handle exists, so S returns unscaled design
            // values. OnLoad runs the same pass again later.
            RefreshAll();
        }

        /// <summary>
        /// Before the handle is created the value comes back unchanged. After that it goes through
        /// Dpi.Scale for this window.
        /// </summary>
        private int S(int value) { return IsHandleCreated ? Dpi.Scale(this, value) : value; }

        /// <summary>
        /// Preview counts as having a session, so preview screens show enabled controls and the
        /// normal subtitles.
        /// </summary>
        private bool HasSession() { return _preview || (_billing != null && !string.IsNullOrEmpty(_clientToken)); }

        /// <summary>
        /// Picks the first known source in order: the user's pending choice, then the loaded
        /// billing info, then the fallback. Example: no override and info.AutoRenew null with
        /// _knownAutoRenew true gives true. If all three are empty the result is null.
        /// </summary>
        private bool? AutoRenew()
        {
            if (_override.HasValue) return _override;
            if (_info != null && _info.AutoRenew.HasValue) return _info.AutoRenew;
            return _knownAutoRenew;
        }

        /// <summary>
        /// The order matters. Rows must exist and the subtitle must be set before LayoutContent
        /// reads both to size the rows.
        /// </summary>
        private void RefreshAll()
        {
            RebuildRows();
            RefreshToggle();
            LayoutContent();
        }

        /// <summary>
        /// Old rows are disposed and new ones built on every refresh, so each row's flags and
        /// handlers always match the current state.
        /// </summary>
        private void RebuildRows()
        {
            foreach (Control row in _rows)
            {
                _card.Controls.Remove(row);
                row.Dispose();
            }
            _rows.Clear();

            // Exactly one of three layouts is built: a single status row when no info is loaded, a
            // single "no saved cards" row, or one row per card.
            if (_info == null)
            {
                TileRow state = new TileRow
                {
                    Glyph = _loadFailed ? LineIcons.Glyph.Refresh : LineIcons.Glyph.AccountOwner,
                    Title = _loadFailed ? "Не удалось узнать, какая карта привязана" : "Проверяем…",
                    Place = TileRowPlace.First
                };
                if (_loadFailed)
                {
                    FlatButton retry = new FlatButton
                    {
                        Kind = FlatButtonKind.Link,
                        Text = "Повторить"
                    };
                    // The retry link is sized from its own text plus 16 pixels, at a fixed height
                    // of 36.
                    retry.Size = new Size(QuietWidth(retry.Text, Brand.FontBodySemibold), S(36));
                    retry.Click += delegate { BeginLoad(); };
                    state.RightControl = retry;
                }
                _rows.Add(state);
            }
            else if (_info.Methods.Count == 0)
            {
                _rows.Add(new TileRow
                {
                    Glyph = LineIcons.Glyph.CreditCard,
                    Title = "Сохранённых карт нет",
                    Place = TileRowPlace.First
                });
            }
            else
            {
                // Only the first card gets Place.First. Later cards, including the last, stay
                // Middle, because the auto-renew row below closes the group.
                for (int i = 0; i < _info.Methods.Count; i++)
                {
                    BillingCardInfo method = _info.Methods[i];
                    BillingCardRow row = new BillingCardRow(method)
                    {
                        ShowDivider = i > 0,
                        Detaching = _detaching == method.Id,
                        Place = i == 0 ? TileRowPlace.First : TileRowPlace.Middle
                    };
                    // method is declared inside the loop, so each delegate captures its own card
                    // and not the last one.
                    row.DetachClicked += delegate { AskDetach(method); };
                    // While any detach is running, all detach buttons are disabled, not only the
                    // one for the busy card.
                    row.DetachEnabled = _detaching == 0 && HasSession();
                    _rows.Add(row);
                }
            }

            foreach (Control row in _rows)
                _card.Controls.Add(row);
        }

        /// <summary>
        /// Measures the text in device pixels, converts it to layout units, then adds 16 scaled
        /// pixels of padding.
        /// </summary>
        private int QuietWidth(string text, Font font)
        {
            int raw = TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            return Dpi.ToLayout(this, raw) + S(16);
        }

        private void RefreshToggle()
        {
            bool? state = AutoRenew();
            _suspendToggle = true;
            // An unknown state shows as off. Writing Checked here raises CheckedChanged, which
            // _suspendToggle makes OnToggleChanged ignore.
            _toggle.Checked = state.HasValue && state.Value;
            _suspendToggle = false;

            bool session = HasSession();
            // The toggle can be used only with a session and a known state, and only when no write
            // or load is running.
            _toggle.Enabled = session && state.HasValue && !_busy && !_loading;

            string subtitle = null;
            Color color = Brand.TextMuted;
            // Subtitle priority: a write error (shown in the danger colour), then no session, then
            // renewals unavailable, then unknown state. Otherwise it stays null and the row is
            // laid out shorter.
            if (_toggleError != null)
            {
                subtitle = _toggleError;
                color = Brand.Danger;
            }
            else if (!session)
            {
                subtitle = "Появится, когда оформите подписку";
            }
            else if (_info != null && !_info.RecurrentsAvailable)
            {
                subtitle = "Автопродление пока недоступно — продлевайте вручную";
            }
            else if (!state.HasValue)
            {
                // "Could not learn the state" appears only after a load has ended in failure or
                // returned info without the value. Before the first load, or during one, the text
                // is "Checking…".
                subtitle = !_loading && (_loadFailed || _info != null)
                    ? "Состояние узнать не удалось — обновите экран"
                    : "Проверяем…";
            }

            _autoRenewRow.Subtitle = subtitle;
            _autoRenewRow.SubtitleColor = color;
        }

        private void LayoutContent()
        {
            LayoutContent(true);
        }

        /// <summary>
        /// Worked example at 96 DPI before the handle exists: viewport = 600 - 2 = 598, lane = 598
        /// - 14 = 584, column = min(568, 584) = 568, left = min(max(0, 15), max(0, 16)) = 15. The
        /// second term stops the column from running into the 14 pixels held back on the right.
        /// </summary>
        private void LayoutContent(bool requestSize)
        {
            int viewport = S(WindowWidth) - Padding.Horizontal;
            if (IsHandleCreated && _scroll.Width > 0)
                viewport = _scroll.Width;
            int lane = Math.Max(1, viewport - 14);
            int column = Math.Min(S(Column), lane);
            int left = Math.Min(Math.Max(0, (viewport - column) / 2),
                Math.Max(0, lane - column));
            int y = S(Pad);

            int titleHeight = Dpi.ToLayout(this, Brand.FontHeadlineSmall.Height) + S(8);
            _title.Bounds = new Rectangle(left, y, column, titleHeight);
            y += titleHeight + S(24);

            int cardTop = 0;
            foreach (Control row in _rows)
            {
                // Card rows and tile rows with a subtitle get RowHeight (72), and bare tile rows
                // get 64. The cast holds because RebuildRows adds only those two row types.
                int rowHeight = S(row is BillingCardRow || !string.IsNullOrEmpty(((TileRow)row).Subtitle) ? BillingCardRow.RowHeight : 64);
                row.Bounds = new Rectangle(0, cardTop, column, rowHeight);
                cardTop += rowHeight;
            }
            // The one-pixel divider sits between the last listed row and the auto-renew row, and
            // its height counts toward the card's total.
            _renewDivider.Bounds = new Rectangle(0, cardTop, column, 1);
            cardTop += 1;
            int renewHeight = S(string.IsNullOrEmpty(_autoRenewRow.Subtitle) ? 64 : BillingCardRow.RowHeight);
            _autoRenewRow.Bounds = new Rectangle(0, cardTop, column, renewHeight);
            cardTop += renewHeight;

            _card.Bounds = new Rectangle(left, y, column, cardTop);
            y += cardTop + S(16);

            int trustHeight = _trust.Arrange(column);
            _trust.Location = new Point(left, y);
            y += trustHeight + S(16);

            _scroll.SetContentHeight(y);
            // The window asks for 44 pixels more than the content plus padding. OnSizeChanged
            // passes false here, so a resize does not set ClientSize again and start another
            // resize.
            if (requestSize) ClientSize = new Size(S(WindowWidth), S(44) + y + Padding.Vertical);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The snapshot is read only when nothing was set through KnownAutoRenew before
            // loading, and never in preview.
            if (!_preview && !_knownAutoRenewSet)
            {
                _knownAutoRenew = SnapshotAutoRenew();
                _knownAutoRenewSet = true;
            }
            RefreshAll();
            // Fitting to the work area comes after the refresh, so it works from the size
            // LayoutContent just asked for.
            WindowFit.FitToWorkArea(this, 8);
            if (!_preview) BeginLoad();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // BeginInvoke delays the modal dialog until Shown has returned, so it opens over a
            // visible window. It is skipped if the form is disposed by then.
            if (_previewDetach && _info != null && _info.Methods.Count > 0)
            {
                BillingCardInfo card = _info.Methods[0];
                BeginInvoke((MethodInvoker)delegate
                {
                    if (!IsDisposed) AskDetach(card);
                });
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Skips calls made before Build has created the trust line. It passes false so the
            // layout does not resize the window from inside a resize.
            if (IsHandleCreated && _trust != null)
                LayoutContent(false);
        }

        private void BeginLoad()
        {
            // Returns without doing anything in preview or without a billing API and token.
            if (_preview || _billing == null || string.IsNullOrEmpty(_clientToken)) return;
            if (_loading)
            {
                _reloadPending = true;
                return;
            }
            // Saves the write counter so the result can tell whether a toggle write began while
            // this request was running.
            int writesBefore = _writeSeq;
            _loading = true;
            RefreshAll();
            BillingApi billing = _billing;
            string token = _clientToken;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                BillingInfo info = null;
                // A failure leaves info null. The log gets the HTTP status when one is known,
                // otherwise the exception type name.
                try { info = billing.GetBilling(token); }
                catch (Exception ex)
                {
                    ApiException api = ex as ApiException;
                    AppLog.Write("billing_screen_fail " + (api != null && api.StatusCode > 0
                        ? api.StatusCode.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : ex.GetType().Name));
                }
                BillingInfo captured = info;
                OnUi(delegate
                {
                    _loading = false;
                    if (captured != null)
                    {
                        _info = captured;
                        _loadFailed = false;
                        // Example: writesBefore is 3, the user toggles during the load so
                        // _writeSeq becomes 4, and the override is kept so the newer choice is not
                        // replaced by data that may be stale.
                        if (_writeSeq == writesBefore) _override = null;
                    }
                    else
                    {
                        // On failure the earlier _info is kept, so cards that were already shown
                        // stay on screen. The failure row appears only when no info was ever
                        // loaded.
                        _loadFailed = true;
                    }
                    RefreshAll();
                    // Runs the one reload that was queued while this load was in flight.
                    if (_reloadPending)
                    {
                        _reloadPending = false;
                        BeginLoad();
                    }
                });
            });
        }

        private void OnToggleChanged()
        {
            if (_suspendToggle || _busy) return;
            bool value = _toggle.Checked;
            // The value before the click is captured first, so a failed write can restore exactly
            // it, even if it was null.
            bool? previous = AutoRenew();
            _override = value;
            _toggleError = null;
            // Without a session the choice stays local: it is shown but never sent.
            if (_preview || _billing == null || string.IsNullOrEmpty(_clientToken)) { RefreshAll(); return; }

            _busy = true;
            _writeSeq++;
            RefreshAll();
            BillingApi billing = _billing;
            string token = _clientToken;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null;
                try
                {
                    billing.SetAutoRenew(token, value);
                    AppLog.Write("autorenew " + (value ? "on" : "off"));
                }
                catch (Exception ex) { error = ProfileForm.AutoRenewErrorText(ex); }
                string captured = error;
                OnUi(delegate
                {
                    _busy = false;
                    if (captured != null)
                    {
                        // Rolls back to the earlier value. The following RefreshAll moves the
                        // switch back and shows the error as the subtitle.
                        _override = previous;
                        _toggleError = captured;
                        RefreshAll();
                        return;
                    }
                    RefreshAll();
                    // After a successful write a reload confirms the value. The override is
                    // cleared there only if no later write began.
                    BeginLoad();
                });
            });
        }

        private void AskDetach(BillingCardInfo card)
        {
            // Only one detach can run at a time. A second request is dropped while _detaching is
            // non-zero.
            if (card == null || _detaching != 0) return;
            bool ok;
            using (DetachCardDialog dialog = new DetachCardDialog())
            {
                Form owner = TopLevelControl as Form ?? (Form)this;
                dialog.ShowDialog(owner);
                ok = dialog.Confirmed;
            }
            // The confirmation is shown even in preview, but nothing is sent afterwards. Disposal
            // is checked because the modal dialog may outlive the form.
            if (!ok || IsDisposed || _preview || _billing == null
                || string.IsNullOrEmpty(_clientToken)) return;

            _detaching = card.Id;
            RefreshAll();
            BillingApi billing = _billing;
            string token = _clientToken;
            long id = card.Id;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                bool success = true;
                try
                {
                    billing.DetachCard(token, id);
                    AppLog.Write("card_detached");
                }
                catch (Exception error)
                {
                    success = false;
                    ApiException api = error as ApiException;
                    AppLog.Write("card_detach_fail " + (api != null && api.StatusCode > 0
                        ? api.StatusCode.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : error.GetType().Name));
                }
                bool done = success;
                OnUi(delegate
                {
                    _detaching = 0;
                    // On success the card is removed locally so it disappears at once. The reload
                    // that follows runs whether the detach worked or failed.
                    if (done && _info != null)
                        _info.Methods.RemoveAll(delegate(BillingCardInfo m) { return m.Id == id; });
                    RefreshAll();
                    BeginLoad();
                    var owner = TopLevelControl as Form ?? this;
                    Toast.Show(owner, done ? "Карта отвязана" : "Не удалось отвязать карту");
                });
            });
        }

        /// <summary>
        /// Callbacks are dropped once the form is gone. Errors from BeginInvoke during teardown are
        /// swallowed, because the worker threads may finish after the window closes.
        /// </summary>
        private void OnUi(MethodInvoker action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel goes to the scroll host only when the cursor is over it and it actually
            // scrolled. Otherwise normal handling runs.
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) return;
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The outline is drawn only when the form is a top-level window, using a colour mixed
            // 35% toward the faint text colour.
            if (!TopLevel) return;
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// Строка привязанной карты: бренд-знак, название и срок.
    /// </summary>
    internal sealed class BillingCardRow : Control
    {
        /// <summary>
        /// Row height in design pixels. BillingForm also uses it for tile rows that carry a
        /// subtitle.
        /// </summary>
        internal const int RowHeight = 72;

        private readonly BillingCardInfo _card;
        private readonly FlatButton _detach;
        private bool _showDivider;
        private bool _detaching;
        private TileRowPlace _place;

        /// <summary>Положение в группе разделов: карта у края обязана знать, что дальше карт нет.</summary>
        public TileRowPlace Place { get { return _place; } set { _place = value; Invalidate(); } }

        public event EventHandler DetachClicked;

        public BillingCardRow(BillingCardInfo card)
        {
            // The row paints itself fully and cannot take focus itself. Only the detach button
            // inside it can be focused.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);

            _card = card;
            BackColor = Brand.Surface;

            _detach = new FlatButton { Kind = FlatButtonKind.Quiet, Text = "Отвязать", BackColor = Brand.Surface };
            _detach.Click += delegate
            {
                // The handler is copied to a local before the null check and the call.
                EventHandler handler = DetachClicked;
                if (handler != null) handler(this, EventArgs.Empty);
            };
            Controls.Add(_detach);
            Size = new Size(BillingForm.Column, RowHeight);
        }

        internal BillingCardInfo Info { get { return _card; } }
        internal FlatButton DetachButton { get { return _detach; } }

        public bool ShowDivider { get { return _showDivider; } set { _showDivider = value; Invalidate(); } }

        /// <summary>Показ на время запроса по этой карте: кнопка не пропадает в ноль, вместо названия — точки.</summary>
        public bool Detaching
        {
            get { return _detaching; }
            set { _detaching = value; _detach.Text = value ? "…" : "Отвязать"; Invalidate(); }
        }

        public bool DetachEnabled { get { return _detach.Enabled; } set { _detach.Enabled = value; } }

        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// The button is as wide as its text plus 16 pixels on each side, and centred vertically.
        /// Its right edge sits at Width - 24 + 12, which is 12 pixels from the row's right edge.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Guards calls that arrive before the constructor has created the button.
            if (_detach == null) return;
            int raw = TextRenderer.MeasureText(_detach.Text, _detach.Font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            int width = Dpi.ToLayout(this, raw) + S(16) * 2;
            int height = S(36);
            _detach.Bounds = new Rectangle(Width - S(24) - width + S(12), (Height - height) / 2, width, height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // Edge rows first clear to the parent's colour, then fill a path with rounded corners
            // at radius 14. Middle rows fill their whole rectangle.
            if (_place != TileRowPlace.Middle && Parent != null)
            {
                g.Clear(Parent.BackColor);
                using (GraphicsPath path = TileRow.HoverPath(new RectangleF(0, 0, Width, Height), S(14), _place))
                using (SolidBrush brush = new SolidBrush(BackColor))
                    g.FillPath(brush, path);
            }
            else
            {
                g.Clear(BackColor);
            }

            int lineLeft = S(24);

            int chipWidth = S(BillingForm.BrandChipWidth);
            int chipHeight = S(BillingForm.BrandChipHeight);
            RectangleF chip = new RectangleF(lineLeft, (Height - chipHeight) / 2f,
                chipWidth, chipHeight);
            int textLeft = lineLeft + chipWidth + S(16);

            // The divider is drawn at the top of the row and inset 24 pixels on each side,
            // matching BillingDivider.
            if (_showDivider) BillingDivider.DrawLine(g, lineLeft, Width - S(24));

            Brand.FillRounded(g, chip, S(6), Brand.Inset);
            TextRenderer.DrawText(g, BillingTexts.Brand(_card), Brand.FontSmallSemibold,
                Rectangle.Round(chip), Brand.Text, Brand.Inset,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            int titleRight = _detach.Left - S(12);
            string title = BillingTexts.CardTitle(_card);
            string expires = BillingTexts.Expires(_card);
            int titleHeight = Brand.FontBodyLarge.Height;
            // With no expiry text the gap and second line count as zero, so the title is centred
            // alone.
            int expiresHeight = expires.Length > 0 ? Brand.FontBodySmall.Height : 0;
            int lineGap = expires.Length > 0 ? S(4) : 0;
            // Example: with a 72-pixel row, a 20-pixel title, a 4-pixel gap and a 16-pixel expiry
            // line, the block starts at (72 - 40) / 2 = 16.
            int blockTop = (Height - titleHeight - lineGap - expiresHeight) / 2;

            int titleWidth = TextRenderer.MeasureText(g, title,
                Brand.FontBodyLarge, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // The title is clamped to the room left of the button, so a long title ends in an
            // ellipsis and the pill that follows it is placed right after the drawn width.
            titleWidth = Math.Min(titleWidth, Math.Max(0, titleRight - textLeft));
            TextRenderer.DrawText(g, title, Brand.FontBodyLarge,
                new Rectangle(textLeft, blockTop, titleWidth, titleHeight),
                Brand.Text, BackColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            if (_card != null && _card.IsDefault)
            {
                int pillHeight = S(22);
                Size pill = Brand.PillSize("Основная", Brand.FontPill, pillHeight, S(8), false);
                int pillLeft = textLeft + titleWidth + S(8);
                // The "Основная" pill is drawn only if it fits fully before the button. It is
                // never squeezed.
                if (pillLeft + pill.Width <= titleRight)
                {
                    Color fill, text;
                    StatusPill.Colors(PillTone.Neutral, out fill, out text);
                    Brand.DrawPill(g,
                        new Rectangle(pillLeft,
                            blockTop + (titleHeight - pillHeight) / 2,
                            pill.Width, pillHeight),
                        "Основная", Brand.FontPill, fill, text, false);
                }
            }

            if (expires.Length > 0)
            {
                TextRenderer.DrawText(g, expires, Brand.FontBodySmall,
                    new Rectangle(textLeft, blockTop + titleHeight + lineGap,
                        Math.Max(0, titleRight - textLeft), expiresHeight),
                    Brand.TextMuted, BackColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>
    /// Линия-разделитель на проценты левее обычной — у привязанной карты под ней
    /// есть «Автопродление», а не следующий её способ.
    /// </summary>
    internal sealed class BillingDivider : Control
    {
        /// <summary>
        /// Starts at the column width and one pixel high. BillingForm sets its real bounds during
        /// layout.
        /// </summary>
        public BillingDivider()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Surface;
            Size = new Size(BillingForm.Column, 1);
        }

        /// <summary>
        /// A 24-pixel inset that is scaled once the handle exists, the same margin card rows use
        /// for their own dividers.
        /// </summary>
        internal int LineLeft { get { return IsHandleCreated ? Dpi.Scale(this, 24) : 24; } }
        internal int LineRight { get { return Width - LineLeft; } }

        /// <summary>
        /// Always fills one pixel row at y = 0, and draws nothing when the span is empty or
        /// reversed.
        /// </summary>
        internal static void DrawLine(Graphics g, int left, int right)
        {
            if (right <= left) return;
            using (SolidBrush brush = new SolidBrush(Brand.Divider))
            {
                PixelOffsetMode offset = g.PixelOffsetMode;
                // PixelOffsetMode is set to None only for this fill so the one-pixel line is not
                // moved by a half-pixel offset. The caller's mode is restored afterwards.
                g.PixelOffsetMode = PixelOffsetMode.None;
                g.FillRectangle(brush, left, 0, right - left, 1);
                g.PixelOffsetMode = offset;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            DrawLine(e.Graphics, LineLeft, LineRight);
        }
    }
}
