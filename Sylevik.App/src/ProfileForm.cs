/*
 * Shows a borderless profile window of account, device and support tiles, loads the account and
 * device list on thread-pool workers, and lets the user switch auto-renewal from a floating
 * popover. Every state change funnels through RefreshAll, which syncs the popover toggle, rebuilds
 * the view model with ProfileTileTexts.Build from this form's fields, updates the title strip, and
 * re-lays out the column and window height. Worker results come back through OnUi, which posts to
 * the UI thread and drops the callback once the form is gone. The flags _loading, _refreshing,
 * _devicesLoading and _autoRenewBusy keep each kind of request from overlapping. _autoRenewEpoch
 * stops an account load that started before a toggle from overwriting the user's choice, and a
 * preview factory builds the same form from canned data with no network.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Sylevik.Core;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // Tile-list profile card: centered column of bordered tiles.
    public sealed class ProfileForm : Form
    {
        /// <summary>
        /// Design-pixel client width; LayoutContent always requests this width, scaled through S.
        /// </summary>
        private const int WindowWidth = 600;
        /// <summary>
        /// Design-pixel inset above and below the card inside the scrolled content.
        /// </summary>
        private const int Pad = 16;
        /// <summary>
        /// Cap on the client height LayoutContent requests; content taller than this scrolls inside
        /// _scroll instead of growing the window.
        /// </summary>
        private const int MaxWindowHeight = 672;

        /// <summary>
        /// Null in preview; BeginLoadAccount and BeginLoadDevices treat a null API as no session.
        /// </summary>
        private readonly TrialApi _api;
        private readonly BillingApi _billing;
        /// <summary>
        /// An empty or null token means no session: HasSession is false and no loads are started.
        /// </summary>
        private readonly string _clientToken;
        private readonly bool _preview;
        /// <summary>
        /// Read only in preview, where it makes HasSession and HasBillingSession report false.
        /// </summary>
        private bool _previewNoSession;

        /// <summary>
        /// Last account snapshot; null when there is no session, after a non-quiet failed load, or
        /// in the preview "none" and "error" demos.
        /// </summary>
        private AccountState _account;
        /// <summary>
        /// Message from the last non-quiet load failure; cleared whenever a non-quiet load starts.
        /// </summary>
        private string _loadError;
        /// <summary>
        /// True while a non-quiet account load runs; it disables the toggle and the strip refresh
        /// button and blocks any further account load.
        /// </summary>
        private bool _loading;

        // null = неизвестно, true = продлевается, false = выключено.
        private bool? _autoRenew;
        /// <summary>
        /// True while SetAutoRenew runs on a worker; further toggles are ignored and an arriving
        /// account snapshot does not overwrite _autoRenew.
        /// </summary>
        private bool _autoRenewBusy;
        /// <summary>
        /// Incremented on each server save; BeginLoadAccount captures it, so a load that straddles
        /// a toggle keeps the locally chosen value.
        /// </summary>
        private int _autoRenewEpoch;
        private ScrollHost _scroll;
        private Panel _content;
        private ProfileView _view;
        // Profile is otherwise chromeless; this strip holds the close control,
        // and in the signed-in state — title and refresh.
        private TitleBar _bar;
        /// <summary>
        /// Shown only in the signed-in layout while the bar is in section mode; see
        /// PlaceStripRefresh.
        /// </summary>
        private StripIconButton _stripRefresh;
        /// <summary>
        /// True during a quiet reload, which keeps the current card on screen.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Lets the first Visible=true skip the reload, since OnLoad already starts one.
        /// </summary>
        private bool _shownOnce;

        /// <summary>
        /// Written from the account load callback together with _account.
        /// </summary>
        private int? _nextChargeRub;
        /// <summary>
        /// Created on first open by EnsureAutoRenewPopover; from then on it parents the toggle,
        /// title and hint.
        /// </summary>
        private AutoRenewPopover _autoRenewPopover;
        /// <summary>
        /// The three auto-renew controls are built in BuildAutoRenewControls before any popover
        /// exists; Dispose frees them directly if the popover was never created.
        /// </summary>
        private Label _autoRenewTitle;
        private Label _autoRenewHint;
        private ToggleSwitch _autoRenewToggle;
        /// <summary>
        /// Set by the "autorenew-popover" preview demo; OnShown then opens the popover.
        /// </summary>
        private bool _previewOpenAutoRenew;
        /// <summary>
        /// Raised while RefreshAutoRenew writes Checked so that programmatic change is not treated
        /// as a user toggle in OnAutoRenewChanged.
        /// </summary>
        private bool _suspendAutoRenew;

        // Local account email, when stored.
        private string _email;

        // null = нет связи с устройствами, 0 → «нет устройств» вместо «недоступно».
        private AppDevicesResult _devices;
        /// <summary>
        /// Guard against overlapping device loads.
        /// </summary>
        private bool _devicesLoading;
        /// <summary>
        /// True after a device load threw; the previous _devices list is kept alongside it.
        /// </summary>
        private bool _devicesFailed;

        /// <summary>
        /// True for about two seconds after a successful copy; the timer's Tick clears it and
        /// redraws.
        /// </summary>
        private bool _supportCopied;
        private System.Windows.Forms.Timer _supportCopiedTimer;

        /// <summary>
        /// Shown on the device tile; empty when the lookup throws, fixed sample values in preview.
        /// </summary>
        private string _machineName;
        private string _osName;

        // Card column width.
        internal const int Column = 568;
        // Reopening the popover the same click that dismissed it must just close.
        private const int PopoverReopenGuardMs = 250;
        // Re-check the account after this much time away from the window.
        private const int ReloadOnShowAfterMs = 3000;
        // «Автопродление» no longer lives in the personal block.
        internal const bool ProfileShowsAutoRenewRow = false;
        internal const string AutoRenewTitle = "Автопродление";
        internal const string AutoRenewUnavailableText =
            "Автопродление пока недоступно — продлевайте вручную";
        /// <summary>
        /// Updated every time the popover hides; the reopen guard reads it only once the popover
        /// exists.
        /// </summary>
        private int _autoRenewPopoverHiddenTick = int.MinValue / 2;
        // A trial is offered by default; TrialOffer opts out.
        private bool _trialOffer = true;
        /// <summary>
        /// Set at construction and whenever an account load starts; OnVisibleChanged measures time
        /// away from it. The int subtraction of TickCount values stays correct across wraparound
        /// for intervals under about 24 days.
        /// </summary>
        private int _lastLoadTick = Environment.TickCount;

        /// <summary>
        /// Live constructor: no preview, data comes from the APIs once the form loads.
        /// </summary>
        public ProfileForm(TrialApi api, BillingApi billing, string clientToken)
            : this(api, billing, clientToken, false)
        {
        }

        /// <summary>
        /// Shared constructor. Build runs first so every control exists when Dpi.ApplyDesignScale
        /// is called on the form.
        /// </summary>
        private ProfileForm(TrialApi api, BillingApi billing, string clientToken, bool preview)
        {
            _api = api;
            _billing = billing;
            _clientToken = clientToken;
            _preview = preview;
            _email = ReadAccountEmail();
            _machineName = preview ? "DESKTOP-7" : SafeMachineName();
            _osName = preview ? "Windows 7 Service Pack 1" : SafeOsName();
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Each event is raised through Raise; RefreshView also passes whether a handler is
        /// attached (OnRenew, OnDevices and so on) into ProfileInputs, so subscribing changes what
        /// the view offers after the next refresh.
        /// </summary>
        public event EventHandler RenewRequested;
        public event EventHandler BindEmailRequested;
        public event EventHandler RegisterRequested;
        public event EventHandler SignOutRequested;
        public event EventHandler DevicesRequested;
        public event EventHandler PaymentsRequested;
        // When handled, replaces the in-app auto-renewal popover.
        public event EventHandler BillingRequested;
        /// <summary>
        /// Raised from the view's add-device action.
        /// </summary>
        public event EventHandler AddDeviceRequested;

        // Опт-аут триала.
        public bool TrialOffer
        {
            // Defaults to true; set false to hide the trial offer.
            get
            {
                return _trialOffer;
            }

            set
            {
                // Setting the same value does nothing; before the handle exists only the field
                // changes and OnLoad's RefreshAll picks it up.
                if (_trialOffer == value) { return; }
                _trialOffer = value;
                if (IsHandleCreated) { RefreshAll(); }
            }
        }

        public string AccountEmail
        {
            get { return _email; }
            set
            {
                // Empty or null becomes null, anything else is trimmed; the view refreshes at
                // once, but no device load is started here.
                _email = string.IsNullOrEmpty(value) ? null : value.Trim();
                RefreshAll();
            }
        }

        // The shown view — composition tests assert it directly.
        internal ProfileView View { get { return _view; } }

        // Preview/test host: no network; account state injected by the caller.
        internal static ProfileForm CreateForPreview(string demo)
        {
            // Null APIs and token plus preview=true keep every network path off.
            var form = new ProfileForm(null, null, null, true);
            // The demo name is normalized (null to empty, trimmed, lower-cased); unknown names
            // fall through to the default two-day trial card below.
            string name = (demo ?? string.Empty).Trim().ToLowerInvariant();
            // "active-autorenew-off" is an active paid plan that only differs by AutoRenew=false.
            bool autoRenewOff = name == "active-autorenew-off";
            bool activePaid = autoRenewOff || name == "active-autorenew" || name == "active";
            form._previewOpenAutoRenew = name == "autorenew-popover";

            // Baseline card: trial with 2 days left, 3 devices, and 288 GB of 500 GB traffic used.
            DateTime now = DateTime.UtcNow;
            var account = new AccountState
            {
                Status = "trial",
                DaysLeft = 2,
                DeviceLimit = 3,
                AutoRenew = true,
                SupportCode = "P-7-AAAA",
                SubUrl = name == "nokey"
                    ? null
                    : "https://subscription.example/s/preview0000000000000000",
                ExpireAt = now.AddDays(2).ToString("o", CultureInfo.InvariantCulture),
                TrafficLimitGb = 500,
                TrafficUsedBytes = 288L * 1000 * 1000 * 1000,
                TrafficResetAt = now.AddDays(2).ToString("o", CultureInfo.InvariantCulture)
            };

            // Family gets 10 devices and 1000 GB; the other paid demos get 2 devices and 500 GB.
            if (activePaid || name == "family")
            {
                bool family = name == "family";
                account.Status = "active";
                account.PlanCode = family ? "family" : "personal";
                account.PlanTitle = family ? "Семейная" : "Личная";
                account.DaysLeft = 80;
                account.DeviceLimit = family ? 10 : 2;
                account.AutoRenew = !autoRenewOff;
                account.ExpireAt = now.AddDays(80).ToString("o", CultureInfo.InvariantCulture);
                account.TrafficLimitGb = family ? 1000 : 500;
            }
            else if (name == "expired")
            {
                // Expired drops traffic so the traffic tile has nothing to show.
                account.Status = "expired";
                account.DaysLeft = 0;
                account.ExpireAt = now.AddDays(-6).ToString("o", CultureInfo.InvariantCulture);
                account.TrafficLimitGb = null;
                account.TrafficUsedBytes = null;
            }
            else if (name == "paidentry" || name == "paidentry-off")
            {
                // password-signup has no trial: no plan, no trial_* reason —
                // just the standard no-subscription paid entry.
                account.Status = "expired";
                account.DaysLeft = 0;
                account.ExpireAt = null;
                account.PlanCode = null;
                account.TrialGranted = false;
                account.TrialReason = name == "paidentry-off"
                    ? "trial_disabled"
                    : "trial_used";
                account.TrafficLimitGb = null;
                account.TrafficUsedBytes = null;
            }
            else if (name == "suspended")
            {
                // Suspended keeps the baseline expiry but zero days and no traffic.
                account.Status = "suspended";
                account.DaysLeft = 0;
                account.TrafficLimitGb = null;
                account.TrafficUsedBytes = null;
            }
            else if (name == "notraffic")
            {
                // Clearing all three traffic fields exercises the no-traffic rendering of an
                // otherwise normal trial.
                account.TrafficLimitGb = null;
                account.TrafficUsedBytes = null;
                account.TrafficResetAt = null;
            }
            // Assigned before the session branches; "none", "none-paid" and "error" null it again
            // below.
            form._account = account;

            // Both no-session demos show the signed-out layout; only "none" keeps the trial offer.
            if (name == "none" || name == "none-paid")
            {
                form._account = null;
                form._previewNoSession = true;
                form._trialOffer = name == "none";
            }
            else if (name == "loading")
            {
                // The account stays set, so the loading state is shown over real data.
                form._loading = true;
            }
            else if (name == "error")
            {
                // With no account and an error text, the view renders the error screen.
                form._account = null;
                form._loadError = "Не удалось связаться с сервером. " +
                    "Проверьте интернет и попробуйте ещё раз.";
            }
            else if (name == "expired-noplan")
            {
                // Same fields as "expired", but without the plan block that the later "expired"
                // check adds, so the card shows an expiry with no plan.
                account.Status = "expired";
                account.DaysLeft = 0;
                account.ExpireAt = now.AddDays(-6).ToString("o", CultureInfo.InvariantCulture);
                account.TrafficLimitGb = null;
                account.TrafficUsedBytes = null;
            }
            if (name == "expired")
            {
                // Only "expired" gets a plan and one of two devices used.
                account.PlanCode = "personal";
                account.PlanTitle = "Личная";
                account.DeviceLimit = 2;
                account.DevicesUsed = 1;
            }
            if (name == "noemail-paid")
            {
                // Unbound email account with an active plan.
                account.Status = "active";
                // Active plan while the email stays unbound (see noEmail below).
                account.PlanCode = "personal";
                account.PlanTitle = "Личная";
                account.DaysLeft = 80;
                account.ExpireAt = now.AddDays(80).ToString("o", CultureInfo.InvariantCulture);
            }

            // Mirrors the account flag; no account means null, which RefreshAutoRenew reads as
            // unknown.
            form._autoRenew = form._account == null ? null : form._account.AutoRenew;
            // These four demos leave the email null so the unbound and signed-out paths render.
            bool noEmail = name == "noemail" || name == "noemail-paid"
                           || name == "none" || name == "none-paid";
            form._email = noEmail ? null : "ivan@example.com";
            // Null for "devices-failed", which together with the failed flag shows the device
            // error state.
            form._devices = PreviewDevices(name);
            form._devicesFailed = name == "devices-failed";
            // No-op handlers make every On* flag in ProfileInputs true, so every action appears in
            // the preview.
            form.RenewRequested += delegate { };
            form.BindEmailRequested += delegate { };
            form.RegisterRequested += delegate { };
            form.SignOutRequested += delegate { };
            form.DevicesRequested += delegate { };
            form.PaymentsRequested += delegate { };
            form.AddDeviceRequested += delegate { };
            form.BillingRequested += delegate { };
            // One refresh after all state is set, so the first Apply already sees the demo data.
            form.RefreshAll();
            return form;
        }

        /// <summary>
        /// Canned device list: null for "devices-failed", empty for "devices-empty", two devices
        /// with the second marked current by default, and five for "devices-many", whose extra
        /// entries leave some fields unset.
        /// </summary>
        private static AppDevicesResult PreviewDevices(string name)
        {
            if (name == "devices-failed") { return null; }
            var result = new AppDevicesResult();
            if (name == "devices-empty") { return result; }

            var now = DateTime.UtcNow;
            result.Devices.Add(new AppDeviceInfo
            {
                PublicId = "d1",
                OsName = "Android 14",
                Platform = "android",
                DeviceName = "Pixel 8",
                AppBuild = "0.3.33",
                AppOnline = false,
                LastSeenAtUtc = now.AddDays(-2)
            });
            result.Devices.Add(new AppDeviceInfo
            {
                PublicId = "d2",
                OsName = "Windows 7",
                Platform = "windows",
                DeviceName = "DESKTOP-7",
                AppBuild = "legacy/1.4.126",
                AppOnline = true,
                IsCurrent = true,
                LastSeenAtUtc = now
            });
            if (name == "devices-many")
            {
                result.Devices.Add(new AppDeviceInfo
                {
                    PublicId = "d3",
                    OsName = "Android",
                    AppBuild = "0.3.23",
                    AppOnline = true,
                    LastSeenAtUtc = now
                });
                result.Devices.Add(new AppDeviceInfo
                {
                    PublicId = "d4",
                    OsName = "Windows 11",
                    AppBuild = "0.5.106",
                    LastSeenAtUtc = now.AddDays(-20)
                });
                result.Devices.Add(new AppDeviceInfo
                {
                    PublicId = "d5",
                    OsName = "Windows 8.1",
                    AppBuild = "1.4.112"
                });
            }
            return result;
        }

        private void Build()
        {
            Text = "Sylevik — профиль";
            // Scale relative to a 96 DPI design.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The one-pixel padding leaves room for the frame OnPaint draws on the window edge.
            Padding = new Padding(1);
            // KeyPreview lets Escape reach OnKeyDown whichever child has focus.
            KeyPreview = true;

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);
            _content = _scroll.Content;

            // The bar's close control closes the form; any bar resize repositions the refresh
            // button.
            _bar = new TitleBar { Text = "Профиль", ShowMinimize = false };
            _bar.SectionGlyph = Ui.LineIcons.Glyph.CircleUser;
            _bar.CloseRequested += delegate { Close(); };
            _bar.SizeChanged += delegate { PlaceStripRefresh(); };
            Controls.Add(_bar);
            // Hidden until PlaceStripRefresh decides the layout is signed-in.
            _stripRefresh = new StripIconButton(
                Ui.LineIcons.Glyph.Refresh, "Обновить") { Visible = false };
            _stripRefresh.Click += delegate { RefreshNow(); };
            _bar.Controls.Add(_stripRefresh);

            // 598 is the 600 design width minus the 2-pixel padding, giving (598 - 568) / 2 = 15;
            // LayoutContent repositions the view anyway.
            _view = new ProfileView(this) { Location = new Point(ColumnLeft(598), Pad) };
            _view.SignOutClicked += delegate { Raise(SignOutRequested); };
            _view.CopyCodeClicked += delegate { CopySupportCode(); };
            _view.RenewClicked += delegate { Raise(RenewRequested); };
            // Retry runs a non-quiet load, which replaces the error screen with the loading state.
            _view.RetryClicked += delegate { BeginLoadAccount(); };
            _view.RefreshClicked += delegate { RefreshNow(); };
            _view.SignInClicked += delegate { Raise(BindEmailRequested); };
            // Register falls back to the bind-email handler when no register handler is attached.
            _view.RegisterClicked += delegate { Raise(RegisterRequested ?? BindEmailRequested); };
            _view.DevicesClicked += delegate { Raise(DevicesRequested); };
            _view.DevicesRetryClicked += delegate { BeginLoadDevices(); };
            _view.AddDeviceClicked += delegate { Raise(AddDeviceRequested); };
            // An external billing handler takes over; only without one does the in-app popover
            // open or close.
            _view.BillingClicked += delegate
            {
                if (BillingRequested != null) { Raise(BillingRequested); return; }
                ToggleAutoRenewPopover();
            };
            _view.PaymentsClicked += delegate { Raise(PaymentsRequested); };
            _content.Controls.Add(_view);

            // Used as a one-shot: Tick stops it before clearing the copied flag.
            _supportCopiedTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            _supportCopiedTimer.Tick += delegate
            {
                _supportCopiedTimer.Stop();
                _supportCopied = false;
                RefreshView();
            };
            // Must run before RefreshAll, because RefreshAutoRenew writes _autoRenewToggle; in the
            // opposite order it would be null.
            BuildAutoRenewControls();
            RefreshAll();
        }

        // Center the card column; degrade to a simple inset on narrow layouts.
        private int ColumnLeft(int width)
        {
            // At 96 DPI a 600-pixel width gives (600 - 568) / 2 = 16; any width below the column
            // gives 0.
            return Math.Max(0, (width - S(Column)) / 2);
        }

        // A «Автопродление» row with its own in-app switch.
        private void BuildAutoRenewControls()
        {
            _autoRenewToggle = new ToggleSwitch { BackColor = Color.White };
            // Every Checked change, from a click or from code, goes to OnAutoRenewChanged, which
            // filters the programmatic ones.
            _autoRenewToggle.CheckedChanged += delegate { OnAutoRenewChanged(); };
            _autoRenewTitle = Caption(AutoRenewTitle, Rectangle.Empty, Brand.FontBodyBold,
                Brand.Text, Color.White, ContentAlignment.MiddleLeft);
            _autoRenewHint = Caption(string.Empty, Rectangle.Empty, Brand.FontSmall,
                Brand.TextMuted, Color.White, ContentAlignment.TopLeft);
            // Clicking the title or hint flips the switch, but only while it is enabled, so it
            // follows the same rules as the switch itself.
            EventHandler toggle = delegate
            {
                if (_autoRenewToggle.Enabled) { _autoRenewToggle.Checked = !_autoRenewToggle.Checked; }
            };
            _autoRenewTitle.Click += toggle;
            _autoRenewHint.Click += toggle;
        }

        // A second click on the billing tile closes the popover.
        private void ToggleAutoRenewPopover()
        {
            // A click while the popover is open closes it.
            if (_autoRenewPopover != null && _autoRenewPopover.Visible)
            {
                _autoRenewPopover.Hide();
                return;
            }
            // A click on the tile first deactivates the popover, which hides it, and then arrives
            // here; without this 250 ms window it would reopen at once.
            if (_autoRenewPopover != null &&
                Environment.TickCount - _autoRenewPopoverHiddenTick < PopoverReopenGuardMs)
            {
                return;
            }
            OpenAutoRenewPopover();
        }

        private void EnsureAutoRenewPopover()
        {
            // Built once; adding the three controls reparents them into the popover.
            if (_autoRenewPopover != null) { return; }
            _autoRenewPopover = new AutoRenewPopover
            {
                CloseOnDeactivate = !_preview
            };
            _autoRenewPopover.Controls.Add(_autoRenewToggle);
            _autoRenewPopover.Controls.Add(_autoRenewTitle);
            _autoRenewPopover.Controls.Add(_autoRenewHint);
            // Records the hide time read by the reopen guard in ToggleAutoRenewPopover.
            _autoRenewPopover.VisibleChanged += delegate
            {
                if (_autoRenewPopover != null && !_autoRenewPopover.Visible)
                {
                    _autoRenewPopoverHiddenTick = Environment.TickCount;
                }
            };
        }

        /// <summary>
        /// Sizes the popover from its hint text: width 280, padding 14, inner 252, so the title
        /// gets 252 - 46 - 10 = 196 pixels beside the right-aligned switch.
        /// </summary>
        private void LayoutAutoRenewPopover()
        {
            int pad = S(14);
            int width = S(280);
            int inner = width - pad * 2;
            int toggleW = S(46);
            int toggleH = S(26);
            _autoRenewToggle.Bounds = new Rectangle(width - pad - toggleW, pad, toggleW, toggleH);
            _autoRenewTitle.Bounds = new Rectangle(pad, pad + S(3), inner - toggleW - S(10), S(20));
            // Bottom inset mirrors top: controls aren't tight to the border.
            int hintTop = pad + S(30);
            // The hint is measured word-wrapped to the inner width; a taller hint makes a taller
            // popover.
            Size hintSize = TextRenderer.MeasureText(_autoRenewHint.Text ?? string.Empty,
                _autoRenewHint.Font, new Size(inner, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            int hintH = Math.Max(S(18), hintSize.Height);
            _autoRenewHint.Bounds = new Rectangle(pad, hintTop, inner, hintH);
            // With a one-line hint of 18 pixels the client height is 14 + 30 + 18 + 14 = 76 design
            // pixels.
            _autoRenewPopover.ClientSize = new Size(S(280), hintTop + hintH + pad);
        }

        /// <summary>
        /// Order matters: the hint text is set first, then the size is computed from it, then the
        /// popover is placed using that size, and only then shown.
        /// </summary>
        private void OpenAutoRenewPopover()
        {
            EnsureAutoRenewPopover();
            RefreshAutoRenew(null);
            LayoutAutoRenewPopover();
            PlaceAutoRenewPopover();
            // When this form is hosted inside another window it is not top-level, so the owner
            // becomes the hosting form and the popover stays above it.
            Form parent = TopLevel ? this : TopLevelControl as Form;
            if (parent != null) { _autoRenewPopover.Show(parent); }
            else { _autoRenewPopover.Show(); }
        }

        private void RelayoutAutoRenewPopover()
        {
            if (_autoRenewPopover != null && _autoRenewPopover.Visible)
            {
                LayoutAutoRenewPopover();
                PlaceAutoRenewPopover();
            }
        }

        /// <summary>
        /// The anchor rectangle comes from the view in screen coordinates, with a 6-pixel gap below
        /// it.
        /// </summary>
        private void PlaceAutoRenewPopover()
        {
            if (_autoRenewPopover == null || _view == null) { return; }
            Rectangle anchor = _view.RectangleToScreen(_view.PopoverAnchorBounds);
            Rectangle area = Screen.FromControl(_view).WorkingArea;
            // Clamp to the window's bounds on its own monitor when the popover fits there.
            Form host = TopLevel ? this : TopLevelControl as Form;
            Rectangle window = host == null ? Rectangle.Empty : host.Bounds;
            _autoRenewPopover.Location = AutoRenewPopoverLocation(anchor,
                _autoRenewPopover.Size, AutoRenewPopoverArea(area, window, _autoRenewPopover.Size), S(6));
        }

        /// <summary>
        /// Prefers the part of the work area covered by the host window; if the popover does not
        /// fit there, including when the window is off-screen and the intersection is empty, the
        /// whole work area is used.
        /// </summary>
        internal static Rectangle AutoRenewPopoverArea(Rectangle workingArea,
            Rectangle window, Size popover)
        {
            Rectangle clipped = Rectangle.Intersect(workingArea, window);
            if (clipped.Width < popover.Width || clipped.Height < popover.Height) { return workingArea; }
            return clipped;
        }

        /// <summary>
        /// Public entry point: ignored before the handle exists or while already open; it scrolls
        /// the billing row into view first so the anchor is on screen.
        /// </summary>
        public void ShowAutoRenew()
        {
            if (IsDisposed || !IsHandleCreated) { return; }
            if (_autoRenewPopover != null && _autoRenewPopover.Visible) { return; }
            RevealBillingRow();
            OpenAutoRenewPopover();
        }

        /// <summary>
        /// A zero-width billing row means the current layout has no billing tile, so there is
        /// nothing to scroll to.
        /// </summary>
        private void RevealBillingRow()
        {
            Rectangle row = _view.BillingRowBounds;
            if (row.Width > 0)
            {
                _scroll.ScrollIntoView(_view.Top + row.Top, _view.Top + row.Bottom);
            }
        }

        public bool AutoRenewPopoverVisible
        {
            get { return _autoRenewPopover != null && _autoRenewPopover.Visible; }
        }

        // Below the anchor row, clamped to the work area, flipping above when space runs out.
        public static Point AutoRenewPopoverLocation(Rectangle anchorScreen, Size popover,
            Rectangle workingArea, int gap)
        {
            // Right-aligned to the anchor, then pushed inside the work area horizontally.
            int x = anchorScreen.Right - popover.Width;
            if (x + popover.Width > workingArea.Right) { x = workingArea.Right - popover.Width; }
            if (x < workingArea.Left) { x = workingArea.Left; }
            int y = anchorScreen.Bottom + gap;
            // Example: anchor from 660 to 700, gap 6, height 76, work area bottom 740; 706 + 76
            // overflows, so y becomes 660 - 6 - 76 = 578. If above also fails, the popover is
            // pinned to the bottom edge but not above the top.
            if (y + popover.Height > workingArea.Bottom)
            {
                int above = anchorScreen.Top - gap - popover.Height;
                y = above >= workingArea.Top
                    ? above
                    : Math.Max(workingArea.Top, workingArea.Bottom - popover.Height);
            }
            return new Point(x, y);
        }

        /// <summary>
        /// Order matters: ApplyStrip reads the layout that RefreshView just applied, and
        /// LayoutContent measures the updated view.
        /// </summary>
        private void RefreshAll()
        {
            RefreshAutoRenew(null);
            RefreshView();
            ApplyStrip();
            LayoutContent();
        }

        private void ApplyStrip()
        {
            if (_view == null || _bar == null) { return; }
            // Signed-in shows a centered title over top-aligned content; other layouts use a
            // row-header title and vertically centered content.
            bool signedIn = _view.Model.Layout == ProfileLayout.SignedIn;
            _bar.TitleMode = signedIn ? SectionTitleMode.Centered : SectionTitleMode.RowHeader;
            if (_scroll.CenterContent == signedIn) { _scroll.CenterContent = !signedIn; }
            PlaceStripRefresh();
        }

        private void PlaceStripRefresh()
        {
            if (_stripRefresh == null || _bar == null || _view == null) { return; }
            // Shown only in the signed-in layout while the bar is in section mode.
            bool visible = _bar.SectionMode &&
                _view.Model.Layout == ProfileLayout.SignedIn;
            if (visible)
            {
                int size = S(StripIconButton.DesignSize);
                // The button's right edge sits at the pill's left edge, vertically centered in the
                // bar.
                int right = SectionChrome.PillLeft(this);
                _stripRefresh.Bounds = new Rectangle(
                    right - size, Math.Max(0, (_bar.Height - size) / 2), size, size);
                _stripRefresh.BackColor = _bar.BackColor;
                // Disabled during any account load; BeginLoadAccount would ignore the click
                // anyway.
                _stripRefresh.Enabled = !_refreshing && !_loading;
            }
            if (_stripRefresh.Visible != visible) { _stripRefresh.Visible = visible; }
        }

        /// <summary>
        /// Quiet account reload plus a device reload; a no-op in preview.
        /// </summary>
        private void RefreshNow()
        {
            if (_preview) { return; }
            BeginLoadAccount(true);
            BeginLoadDevices();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Resizes reposition the column without requesting a new ClientSize, so a resize does
            // not turn into another size request.
            if (IsHandleCreated && _view != null && _scroll != null) { LayoutContent(false); }
            PlaceStripRefresh();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible) { return; }
            // A reshow after more than 3 seconds since the last load start triggers a quiet
            // refresh; the first show is skipped because OnLoad already loads.
            if (_shownOnce && Environment.TickCount - _lastLoadTick > ReloadOnShowAfterMs)
            {
                RefreshNow();
            }
            _shownOnce = true;
            PlaceStripRefresh();
        }

        // Shown view = logic in ProfileTileTexts over one snapshot.
        private void RefreshView()
        {
            // Every tile text is derived from one snapshot of the fields; NowLocal is taken here,
            // so relative dates are computed at refresh time.
            if (_view == null) { return; }
            _view.Apply(ProfileTileTexts.Build(new ProfileInputs
            {
                Account = _account,
                Email = _email,
                HasSession = HasSession(),
                Loading = _loading,
                LoadError = _loadError,
                TrialOffer = _trialOffer,
                BillingAvailable = HasBillingSession(),
                Devices = _devices,
                DevicesLoading = _devicesLoading,
                DevicesFailed = _devicesFailed,
                SupportCopied = _supportCopied,
                MachineName = _machineName,
                OsName = _osName,
                AutoRenewRow = AutoRenewRowText(),
                NowLocal = DateTime.Now,
                OnRenew = RenewRequested != null,
                OnBindEmail = BindEmailRequested != null,
                OnSignOut = SignOutRequested != null,
                OnDevices = DevicesRequested != null,
                OnPayments = PaymentsRequested != null,
                OnAddDevice = AddDeviceRequested != null
            }));
            _view.Invalidate();
        }

        private bool HasSession()
        {
            // Live mode has a session whenever a client token is present.
            return _preview ? !_previewNoSession : !string.IsNullOrEmpty(_clientToken);
        }

        private bool HasBillingSession()
        {
            // Billing additionally needs the billing API.
            return _preview
                ? !_previewNoSession
                : _billing != null && !string.IsNullOrEmpty(_clientToken);
        }

        // Re-read the cached value into the popover's toggle.
        private void RefreshAutoRenew(string error)
        {
            // Hint priority: an error, then saving, then no billing session, then loading, then an
            // unknown value, then the stored value.
            bool available = HasBillingSession();

            _suspendAutoRenew = true;
            // An unknown (null) value shows the switch as off.
            _autoRenewToggle.Checked = _autoRenew.HasValue && _autoRenew.Value;
            _suspendAutoRenew = false;

            // Locked while a save or a non-quiet load is in flight, and whenever there is no
            // billing session.
            _autoRenewToggle.Enabled = available && !_autoRenewBusy && !_loading;

            // Errors show in the danger color and return early, leaving the title cursor as it
            // was.
            if (error != null)
            {
                _autoRenewHint.Text = error;
                _autoRenewHint.ForeColor = Brand.Danger;
                _autoRenewTitle.ForeColor = Brand.Text;
                RelayoutAutoRenewPopover();
                return;
            }
            else if (_autoRenewBusy)
            {
                _autoRenewHint.Text = "Сохраняем…";
            }
            else if (!available)
            {
                _autoRenewHint.Text = "Станет доступно после активации подписки";
            }
            else if (_loading)
            {
                _autoRenewHint.Text = "Проверяем…";
            }
            else if (!_autoRenew.HasValue)
            {
                _autoRenewHint.Text = "Выбрано при оплате — переключите, чтобы изменить";
            }
            else
            {
                // When renewal is on the hint is empty; only the off state gets a hint.
                _autoRenewHint.Text = _autoRenew.Value ? string.Empty : "Продлевать нужно вручную";
            }

            _autoRenewHint.ForeColor = available ? Brand.TextMuted : Brand.TextSubtle;
            _autoRenewTitle.ForeColor = available ? Brand.Text : Brand.TextFaint;
            _autoRenewTitle.Cursor = available ? Cursors.Hand : Cursors.Default;
            _autoRenewHint.Cursor = _autoRenewTitle.Cursor;
            RelayoutAutoRenewPopover();
        }

        private string AutoRenewRowText()
        {
            // The row no longer lives in the personal block.
            return string.Empty;
        }

        private void OnAutoRenewChanged()
        {
            // Ignores programmatic writes and any change while a save is in flight.
            if (_suspendAutoRenew || _autoRenewBusy) { return; }
            bool value = _autoRenewToggle.Checked;

            // Without a billing session the choice stays local; live mode shows a connect-first
            // message instead of calling the server.
            if (_preview || _billing == null || string.IsNullOrEmpty(_clientToken))
            {
                _autoRenew = value;
                RefreshAutoRenew(_preview ? null : "Сначала подключитесь — аккаунт ещё не создан.");
                return;
            }

            // Kept so a rejected save can restore the previous value, including unknown.
            bool? previous = _autoRenew;
            _autoRenew = value;
            _autoRenewBusy = true;
            // Invalidates the snapshot of any account load already running, so it will not
            // overwrite this choice.
            _autoRenewEpoch++;
            RefreshAutoRenew(null);

            // The server call runs off the UI thread; value and previous are captured by the
            // closure.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null;
                try { _billing.SetAutoRenew(_clientToken, value); AppLog.Write("autorenew " + (value ? "on" : "off")); }
                catch (Exception caught) { error = AutoRenewErrorText(caught); }

                string captured = error;
                OnUi(delegate
                {
                    // The busy flag is cleared before RefreshAutoRenew so the switch is
                    // re-enabled.
                    _autoRenewBusy = false;
                    // Rejected save: the toggle reverts.
                    if (captured != null) { _autoRenew = previous; }
                    RefreshAutoRenew(captured);
                    RefreshView();
                    LayoutContent();
                });
            });
        }

        // The «Разрешить автоматическое продление» switch: server codes from
        // autorenew_set / start_payment.
        internal static string AutoRenewErrorText(Exception error)
        {
            // Three known server codes get specific texts; every other code, and any exception
            // that is not an ApiException, falls through to AuthApi.ErrorMessage.
            ApiException apiError = error as ApiException;
            if (apiError != null)
            {
                switch (apiError.Code)
                {
                    case "no_card":
                        return "Нужна сохранённая карта: оплатите с включённым автопродлением";
                    case "recurrents_disabled":
                        return AutoRenewUnavailableText;
                    case "sub_not_found":
                        return "Автопродление появится после оформления подписки";
                }
            }
            return AuthApi.ErrorMessage(error);
        }

        /// <summary>
        /// Does nothing without a support code; preview skips the clipboard but still shows the
        /// copied state.
        /// </summary>
        private void CopySupportCode()
        {
            string code = _account == null ? null : _account.SupportCode;
            if (string.IsNullOrEmpty(code)) { return; }
            if (!_preview)
            {
                // Failure (clipboard locked by another process) must not flash
                // «Скопировано» over an unchanged clipboard.
                try
                {
                    Clipboard.SetText(code);
                }
                catch (Exception error)
                {
                    AppLog.Write("support_code_copy_fail " + error.Message);
                    return;
                }
            }
            _supportCopied = true;
            // Stop then Start restarts the two-second window on repeated copies.
            _supportCopiedTimer.Stop();
            _supportCopiedTimer.Start();
            RefreshView();
        }

        // DPI-scaled design-pixel value; design until the handle exists.
        private int S(int value)
        {
            // Before the handle exists the value is returned unscaled, which is why OnLoad lays
            // out again.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private void LayoutContent()
        {
            LayoutContent(true);
        }

        // Column then content, then the window height from the content.
        private void LayoutContent(bool requestSize)
        {
            // Computes the column, arranges the view inside it, sets the scroll height, then asks
            // for a window height to match.
            if (_view == null) { return; }

            // Before the handle exists the width is 600 - 2 = 598; once _scroll has a size, its
            // real width is used.
            int contentWidth = S(WindowWidth) - Padding.Horizontal;
            if (IsHandleCreated && _scroll.Width > 0) { contentWidth = _scroll.Width; }
            // Scrollbar lane stays clear of the tile border at full width.
            int inner = Math.Max(1, contentWidth - 14);
            int columnWidth = Math.Min(S(Column), inner);
            int columnLeft = Math.Min(ColumnLeft(contentWidth), Math.Max(0, inner - columnWidth));

            int pad = S(Pad);
            // Only the position and width are set here; Arrange lays out the tiles for that width
            // and returns the content height.
            _view.SetBounds(columnLeft, pad, columnWidth, _view.Height);
            int contentHeight = _view.Arrange(columnWidth);
            int scrollHeight = pad + contentHeight + S(Pad);
            _scroll.SetContentHeight(scrollHeight);

            // Example: content of 500 gives scrollHeight 16 + 500 + 16 = 532, and 44 + 532 + 2 =
            // 578, below the 672 cap, so the client becomes 600 by 578.
            int wanted = S(44) + scrollHeight + Padding.Vertical;
            if (requestSize)
            {
                ClientSize = new Size(S(WindowWidth), Math.Min(S(MaxWindowHeight), wanted));
            }
            // Keeps an open popover attached to its row after the layout moves.
            if (_autoRenewPopover != null && _autoRenewPopover.Visible)
            {
                RevealBillingRow();
                PlaceAutoRenewPopover();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel scrolls the host only when the cursor is over it and it accepts the delta;
            // otherwise normal handling continues.
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            // With the handle now created, S scales, so this refresh lays out at the real DPI
            // before fitting the window to the work area with an 8-pixel margin.
            base.OnLoad(e);
            RefreshAll();
            WindowFit.FitToWorkArea(this, 8);
            if (!_preview) { BeginLoadAccount(); BeginLoadDevices(); }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_previewOpenAutoRenew)
            {
                // Deferred until Shown has finished so the popover is placed against a window that
                // is already on screen.
                BeginInvoke((MethodInvoker)delegate
                {
                    if (!IsDisposed) { ShowAutoRenew(); }
                });
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The copied-state timer is disposed with the form.
            if (disposing && _supportCopiedTimer != null)
            {
                _supportCopiedTimer.Dispose();
                _supportCopiedTimer = null;
            }
            if (disposing && _autoRenewPopover != null)
            {
                // The popover owns its own child controls and their resources.
                _autoRenewPopover.Dispose();
                _autoRenewPopover = null;
            }
            else if (disposing)
            {
                // Without a popover these three controls have no parent, so the form frees them
                // itself.
                if (_autoRenewToggle != null) { _autoRenewToggle.Dispose(); }
                if (_autoRenewTitle != null) { _autoRenewTitle.Dispose(); }
                if (_autoRenewHint != null) { _autoRenewHint.Dispose(); }
            }
            base.Dispose(disposing);
        }

        private void BeginLoadAccount()
        {
            BeginLoadAccount(false);
        }

        // quiet: keep the current snapshot on screen — a failed background
        // refresh must not replace a good card with the error screen.
        private void BeginLoadAccount(bool quiet)
        {
            // One account load at a time, whether quiet or not; preview never loads.
            if (_preview || _loading || _refreshing) { return; }
            if (_api == null || string.IsNullOrEmpty(_clientToken))
            {
                // No API or token: clear to the signed-out state without a request.
                _account = null;
                _loadError = null;
                RefreshAll();
                return;
            }
            // A quiet reload only makes sense when there is a card to keep; without one it becomes
            // a normal load that shows loading and errors.
            quiet = quiet && _account != null;
            // Marks the start, so the reshow reload waits at least 3 seconds from here.
            _lastLoadTick = Environment.TickCount;
            if (quiet)
            {
                _refreshing = true;
                PlaceStripRefresh();
            }
            else
            {
                _loading = true;
                _loadError = null;
            }
            // Captured before the worker starts; compared in the callback against the current
            // epoch.
            int epoch = _autoRenewEpoch;
            // Quiet reloads skip this refresh, so the card stays unchanged while the request runs.
            if (!quiet) { RefreshAll(); }

            BillingApi billing = _billing;
            ThreadPool.QueueUserWorkItem(delegate
            {
                AccountState me = null;
                string error = null;
                int? charge = null;
                // Any exception becomes an error message and leaves me null.
                try { me = _api.GetMe(_clientToken); }
                catch (Exception caught) { error = AuthApi.ErrorMessage(caught); }

                AccountState captured = me;
                string capturedError = error;
                int? capturedCharge = charge;
                OnUi(delegate
                {
                    // Both flags clear whichever kind of load this was.
                    _loading = false;
                    _refreshing = false;
                    // A failed quiet reload keeps the old snapshot and only re-enables the
                    // controls.
                    if (quiet && captured == null)
                    {
                        AppLog.Write("profile_refresh_fail");
                        RefreshAll();
                        return;
                    }
                    _account = captured;
                    _loadError = capturedError;
                    _nextChargeRub = capturedCharge;
                    // Adopts the server flag only if no toggle happened since the load began and
                    // none is saving.
                    if (captured != null && epoch == _autoRenewEpoch && !_autoRenewBusy)
                    {
                        _autoRenew = captured.AutoRenew;
                    }
                    RefreshAll();
                });
            });
        }

        private void BeginLoadDevices()
        {
            // Needs a live session and the API, and skips when a load is already running.
            if (_preview || _devicesLoading || _api == null || string.IsNullOrEmpty(_clientToken))
            {
                return;
            }
            bool bound = !string.IsNullOrEmpty(_email);
            // Devices load only in the signed-in layout, when the device section is available for
            // this email and session, and when a handler for the devices action exists.
            if (ProfileTileTexts.LayoutFor(bound, HasSession()) != ProfileLayout.SignedIn
                || !AccountDevicesGate.SectionAvailable(bound, HasSession())
                || DevicesRequested == null)
            {
                return;
            }
            _devicesLoading = true;
            // Clearing the failure flag lets the view show loading instead of the old error.
            _devicesFailed = false;
            RefreshAll();

            // API and token are captured for the worker thread.
            TrialApi api = _api;
            string token = _clientToken;
            ThreadPool.QueueUserWorkItem(delegate
            {
                AppDevicesResult result = null;
                try { result = api.GetAppDevices(token); }
                catch (Exception caught)
                {
                    ApiException apiError = caught as ApiException;
                    // Logs the HTTP status when the ApiException carries one, otherwise the
                    // exception type name.
                    AppLog.Write("profile_devices_fail " +
                        (apiError != null && apiError.StatusCode > 0
                            ? apiError.StatusCode.ToString(CultureInfo.InvariantCulture)
                            : caught.GetType().Name));
                }

                AppDevicesResult captured = result;
                OnUi(delegate
                {
                    _devicesLoading = false;
                    // Success replaces the list; failure keeps the previous list and sets the
                    // failure flag.
                    if (captured != null)
                    {
                        _devices = captured;
                        _devicesFailed = false;
                    }
                    else
                    {
                        _devicesFailed = true;
                    }
                    RefreshAll();
                });
            });
        }

        private void OnUi(MethodInvoker action)
        {
            // Skips callbacks for a disposed form or one without a handle; the catches cover the
            // handle going away between this check and BeginInvoke.
            if (IsDisposed || !IsHandleCreated) { return; }
            // UI handle may vanish while this is queued; InvalidOperation covers the narrow
            // window between IsHandleCreated and Invoke, on top of the pre-check.
            try
            {
                BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Raise(EventHandler handler)
        {
            // Raised synchronously on the calling thread with this form as sender.
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        private static string ReadAccountEmail()
        {
            try
            {
                // Any exception while reading the setting reads as no stored email, and an empty
                // value also becomes null.
                string email = AppSettings.AccountEmail;
                return string.IsNullOrEmpty(email) ? null : email;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string SafeMachineName()
        {
            // An exception here leaves the machine name empty.
            try { return Environment.MachineName; }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string SafeOsName()
        {
            // An exception here leaves the OS description empty.
            try { return AppSettings.OsDescription; }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static Label Caption(string text, Rectangle bounds, Font font,
            Color fore, Color back, ContentAlignment align)
        {
            // Fixed-size label; UseMnemonic is off so an ampersand in the text is shown literally.
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = back,
                TextAlign = align,
                UseMnemonic = false
            };
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape closes the window from any focused child because KeyPreview is on.
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The frame is drawn only as a top-level window; hosted inside another form it relies
            // on the host.
            if (!TopLevel) { return; }
            using (var frame = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1F))
            {
                e.Graphics.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
            }
        }

        // Floating panel with the auto-renewal switch, anchored to the billing control.
        private sealed class AutoRenewPopover : Form
        {
            /// <summary>
            /// Corner radius shared by the region clip and the painted border.
            /// </summary>
            private int _radius = 12;

            /// <summary>
            /// The popover does no scaling of its own; ProfileForm sets its size and control bounds
            /// through its own S.
            /// </summary>
            public AutoRenewPopover()
            {
                // Window faces scale once; nested gets AutoScaleMode.None.
                AutoScaleMode = AutoScaleMode.None;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                MinimizeBox = false;
                MaximizeBox = false;
                KeyPreview = true;
                DoubleBuffered = true;
                BackColor = Brand.Surface;
                Font = Brand.FontBody;
                // Closes on focus loss by default; ProfileForm turns this off in preview so the
                // popover stays open.
                CloseOnDeactivate = true;
            }

            // The deactivate close is routine switch-away UX; not every spawned window wants it.
            public bool CloseOnDeactivate { get; set; }

            protected override void OnDeactivate(EventArgs e)
            {
                base.OnDeactivate(e);
                // Hiding instead of closing keeps the popover and its controls for reuse.
                if (CloseOnDeactivate) { Hide(); }
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    // Escape hides the popover and leaves the profile window open.
                    Hide();
                }
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                // Clips the window to a rounded rectangle so the square corners are not shown;
                // zero sizes are skipped.
                if (Width > 0 && Height > 0)
                {
                    using (var path = Brand.RoundedRect(
                        new RectangleF(0, 0, Width, Height), _radius))
                    {
                        Region = new Region(path);
                    }
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Brand.PrepareGraphics(g);
                g.Clear(Brand.Surface);
                // Half-pixel inset puts the 1-pixel stroke on pixel centers inside the clipped
                // region.
                var edge = new RectangleF(0.5F, 0.5F, Width - 1F, Height - 1F);
                Brand.StrokeRounded(g, edge, _radius, Brand.BorderStrong, 1F);
            }
        }

        // Line-glyph action on a chromeless surface; fixed square design size.
        internal sealed class StripIconButton : Control
        {
            /// <summary>
            /// Design size, scaled by the owner through S when it sets Bounds.
            /// </summary>
            internal const int DesignSize = 32;
            private const int GlyphSize = 16;

            private readonly Ui.LineIcons.Glyph _glyph;
            private bool _hover;
            private bool _pressed;
            private readonly DarkToolTip _tip = new DarkToolTip();

            public StripIconButton(Ui.LineIcons.Glyph glyph, string tip)
            {
                // User-painted and double-buffered; not selectable, so it never takes keyboard
                // focus.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                SetStyle(ControlStyles.Selectable, false);
                _glyph = glyph;
                Size = new Size(DesignSize, DesignSize);
                BackColor = Brand.Bg;
                Cursor = Cursors.Hand;
                // The tooltip text doubles as the accessible name.
                AccessibleName = tip;
                _tip.SetToolTip(this, tip);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Brand.PrepareGraphics(g);
                g.Clear(BackColor);
                // A circular highlight only while enabled: the pressed color wins over hover.
                if (Enabled && (_hover || _pressed))
                {
                    using (var fill = new SolidBrush(_pressed
                        ? Brand.NavSelected : Brand.Inset))
                    {
                        g.FillEllipse(fill, new RectangleF(0, 0, Width - 1, Height - 1));
                    }
                }
                // The glyph keeps a 16-in-32 ratio: a 32-pixel button draws 16, a 48-pixel one
                // draws 24.
                float size = Width * GlyphSize / (float)DesignSize;
                Ui.LineIcons.Draw(g, _glyph, new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size),
                    Enabled ? Brand.TextMuted : Brand.TextFaint);
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                base.OnMouseEnter(e);
                _hover = true;
                Invalidate();
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                _hover = false;
                // Leaving the control also cancels the pressed look.
                _pressed = false;
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                // Only the left button shows the pressed state.
                if (e.Button == MouseButtons.Left)
                {
                    _pressed = true;
                    Invalidate();
                }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                _pressed = false;
                Invalidate();
            }

            protected override void OnEnabledChanged(EventArgs e)
            {
                base.OnEnabledChanged(e);
                // A disabled button loses the hand cursor and repaints its glyph in the faint
                // color.
                Cursor = Enabled ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }

            protected override void Dispose(bool disposing)
            {
                // The tooltip component is owned here and disposed with the button.
                if (disposing) { _tip.Dispose(); }
                base.Dispose(disposing);
            }
        }
    }
}
