/*
 * A borderless WinForms window lists the user's devices by merging two server lists: app records
 * and VPN seats. It also shows a pill with used and paid seats and lets the user free one seat or
 * all of them. The constructor reads cached account numbers and builds the controls. OnLoad then
 * starts BeginLoad, which fetches both lists on a thread-pool thread and hands the results back to
 * the UI thread through OnUi. After every state change, LayoutContent rebuilds the position of
 * each control and the window height from the stored fields. DeviceList.Join pairs app records
 * with seats by VpnDeviceId, and ListModel wraps that result with the flags DeviceListView draws.
 * A preview path fills the same fields with canned data and makes no network calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// v1.3.117: свои устройства. Видит весь свой рой, включая ядро, и только
    /// то, что может открыть, — слот вместе с приложением, которое через него
    /// подключалось. Понять, чей появился младший по времени, одним взглядом.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public sealed class DevicesForm : Form
    {
        /// <summary>
        /// Design width in 96-DPI units; it goes through S before use, and the height is capped by
        /// MaxWindowHeight so taller content scrolls inside _scroll.
        /// </summary>
        const int WindowWidth = 600;
        const int MaxWindowHeight = 672;
        // v1.4.7: «Устройства» полностью ушли в Свои устройства — кнопка на
        // Обзоре убрана, и самостоятельного окна у списка больше нет.
        internal const string SectionTitle = "Мои устройства";
        // Кнопка-раздел: «Мои устройства» + справа точка с числом — занято мест
        // из оплаченных. Точка открывает то же окно.
        internal const string LeadFormat = "В вашем тарифе — {0}";
        /// <summary>
        /// Arguments are used count, then paid count; LayoutContent switches the pill to the
        /// warning tone when the first is larger.
        /// </summary>
        internal const string UsedFormat = "Занято мест: {0} из {1}";
        internal const string SlotsHint = "Отвяжите устройство — его место сразу освободится для нового.";

        /// <summary>
        /// When both sources fail, ListModel reports this text rather than SeatsFailedText.
        /// </summary>
        internal const string LoadFailedText = "Не удалось загрузить список устройств";
        /// <summary>Второй источник — слоты из core-ноды. Упало — список всё равно
        /// виден, слоты честно считаются неизвестными.</summary>
        internal const string SeatsFailedText = "Не удалось загрузить места в тарифе";
        /// <summary>
        /// Shown only while a load runs and no device list has arrived yet, so a reload after a
        /// success keeps the old list on screen instead.
        /// </summary>
        internal const string LoadingText = "Загружаем список устройств…";
        /// <summary>
        /// BeginLoad picks between this and ConnectOnceHint by _hasEmail when the section gate
        /// refuses access.
        /// </summary>
        internal const string SignInHint = "Войдите, чтобы управлять устройствами";
        /// <summary>Email есть, а запрос к серверу ни разу не прошёл, — тогда
        /// управлять ещё нечем, и «войдите» неверно: вход уже в аккаунте.</summary>
        internal const string ConnectOnceHint = "Подключитесь один раз — аккаунт и список устройств появятся сами.";
        /// <summary>
        /// Shown as a toast after an unlink request throws; the list stays as it was.
        /// </summary>
        internal const string UnlinkFailedText = "Нет соединения с сервером. Проверьте интернет";

        /// <summary>
        /// Null in preview, together with _clientToken; load and unlink both check for that before
        /// touching the network.
        /// </summary>
        readonly TrialApi _api;
        readonly string _clientToken;
        readonly bool _hasEmail;
        readonly bool _preview;
        /// <summary>
        /// Controls created once in Build; LayoutContent only moves, fills and shows or hides them.
        /// </summary>
        ScrollHost _scroll;
        G2Heading _heading;
        StatusPill _usedPill;
        G2Text _status;
        DeviceListView _list;
        G2Text _hint;

        // чистые данные — выбор показываемого решается в ListModel, не здесь
        AppDevicesResult _devices;
        VpnDevicesResult _slots;
        /// <summary>
        /// Derived after each load from whether _devices is still null, not from the outcome of the
        /// latest request alone.
        /// </summary>
        bool _devicesFailed;
        bool _seatsFailed;
        /// <summary>
        /// When set, it replaces the list and hides the used-seats pill.
        /// </summary>
        string _notice;
        /// <summary>
        /// Set while a fetch runs, so BeginLoad refuses to start a second overlapping one.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Null when idle; otherwise the seat PublicId being freed, or UnlinkAllMarker, passed to
        /// the list so it can mark the pending row.
        /// </summary>
        string _unlinking;
        internal const string UnlinkAllMarker = "all";

        /// <summary>
        /// Raised on the UI thread after the server accepted an unlink, before the list is
        /// reloaded.
        /// </summary>
        public event EventHandler SeatsChanged;

        public DevicesForm(TrialApi api, string clientToken, bool hasEmail)
            : this(api, clientToken, hasEmail, false)
        {
        }

        /// <summary>
        /// Preview skips the account snapshot so the canned _limit and _used are not mixed with
        /// real cached values.
        /// </summary>
        DevicesForm(TrialApi api, string clientToken, bool hasEmail, bool preview)
        {
            _api = api;
            _clientToken = clientToken;
            _hasEmail = hasEmail;
            _preview = preview;
            if (!preview)
                ReadAccountNumbers();
            Build();
            // Заголовок, название, кнопка закрытия, строка устройств, линии и
            // состояния — всё рисовалось физическими пикселями, и на 120 % DPI
            // этот класс остался в 144 px вместо 180. Теперь геометрия задаётся в
            // px/96 и масштабируется одним вызовом, как на каждом другом экране.
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>Превью окна: заголовок, заполненный список с возрастом и
        /// слотом, пустое состояние и провал обоих источников. Никакой сети —
        /// запрос на сервер стал бы замыслом выгорания для устройства.</summary>
        internal static DevicesForm CreateForPreview(string demo)
        {
            // A null demo becomes an empty string and falls into the last branch, the full
            // four-seat list.
            string kind = (demo ?? string.Empty).Trim().ToLowerInvariant();
            DevicesForm form = new DevicesForm(null, null, true, true);
            DateTime now = DateTime.UtcNow;
            // With a limit of 2 and four seats, the full preview shows "4 of 2" in the warning
            // tone.
            form._limit = 2;
            if (kind == "empty")
            {
                form._devices = new AppDevicesResult();
                form._slots = new VpnDevicesResult();
                form._used = 0;
            }
            else if (kind == "failed")
            {
                // Both failure flags set with no data; ListModel reports LoadFailedText, and the
                // list stays visible only to show that failure.
                form._devicesFailed = true;
                form._seatsFailed = true;
                form._used = 4;
            }
            else if (kind == "seats-failed")
            {
                form._devices = PreviewDevices(now, false);
                form._seatsFailed = true;
                form._used = 4;
            }
            else
            {
                // The old-server variants leave every newer field null, so no record carries a
                // VpnDeviceId, nothing joins, and JoinKnown is false.
                bool old = kind == "old-server" || kind == "detail-old";
                form._devices = PreviewDevices(now, old);
                form._slots = PreviewSeats(now, old);
                form._used = form._slots.Devices.Count;
            }
            // Stored so OpenPreviewDialog can open the detail or confirmation dialog once the
            // window is shown, without a click.
            if (kind.StartsWith("detail", StringComparison.Ordinal) || kind == "unlink-all")
                form._previewDialog = kind;
            // Needed because these fields are set after the constructor's own layout ran with no
            // data.
            form.LayoutContent();
            return form;
        }

        internal static AppDevicesResult PreviewDevices(DateTime now, bool oldServer)
        {
            AppDevicesResult result = new AppDevicesResult { OnlineWindowS = 600 };
            // Traced through Join with a new server: pd_1 joins jd_1 as seat 1, pd_2 and pd_3 stay
            // app-only, and jd_2 to jd_4 become seat-only rows 2 to 4. Sorting puts pd_1 first
            // (current), then the offline rows by last seen: jd_2, jd_3, jd_4, pd_2, pd_3.
            result.Devices.Add(new AppDeviceInfo
            {
                PublicId = "pd_1",
                OsName = "Windows 7",
                OsVersion = "6.1.7601",
                AppBuild = "legacy/1.4.132",
                AppOnline = true,
                LastSeenAtUtc = now,
                IsCurrent = !oldServer,
                Platform = oldServer ? null : "windows",
                DeviceName = oldServer ? null : "DESKTOP-7",
                VpnDeviceId = oldServer ? null : "jd_1",
                ConnectionState = oldServer ? null : "connected",
                CurrentSessionDownBytes = oldServer ? (long?)null : 1395864371L,
                CurrentSessionUpBytes = oldServer ? (long?)null : 50331648L,
                UptimeS = oldServer ? (long?)null : 12060L,
                FirstSeenAtUtc = oldServer ? (DateTime?)null : now.AddDays(-58),
            });
            // With no VpnDeviceId and AppOnline false, this record ranks 2 and sorts by its
            // last-seen time among the seat-only rows.
            result.Devices.Add(new AppDeviceInfo
            {
                PublicId = "pd_2",
                OsName = "Windows 10",
                AppBuild = "modern/0.5.35",
                AppOnline = false,
                LastSeenAtUtc = now.AddDays(-57),
                Platform = oldServer ? null : "windows",
                DeviceName = oldServer ? null : "DESKTOP-K3J9Q",
            });
            result.Devices.Add(new AppDeviceInfo
            {
                PublicId = "pd_3",
                OsName = "Windows 7",
                AppBuild = "legacy/1.4.30",
                AppOnline = false,
                LastSeenAtUtc = now.AddDays(-57).AddHours(-3),
                Platform = oldServer ? null : "windows",
            });
            return result;
        }

        internal static VpnDevicesResult PreviewSeats(DateTime now, bool oldServer)
        {
            // Four seats with last-seen ages of zero, 4, 5 and 14 days; only jd_1 matches an app
            // record.
            return new VpnDevicesResult
            {
                Devices =
                {
                    new VpnDeviceInfo { PublicId="jd_1", Title="DESKTOP-7",
                        LastSeenAtUtc=now, Platform = oldServer ? null : "windows" },
                    new VpnDeviceInfo { PublicId="jd_2", Title="iPhone 15 Pro Max",
                        LastSeenAtUtc=now.AddDays(-4), Platform = oldServer ? null : "ios" },
                    new VpnDeviceInfo { PublicId="jd_3", Title="Mac",
                        LastSeenAtUtc=now.AddDays(-5), Platform = oldServer ? null : "other" },
                    new VpnDeviceInfo { PublicId="jd_4", Title="Pixel 7",
                        LastSeenAtUtc=now.AddDays(-14), Platform = oldServer ? null : "android" },
                },
            };
        }

        /// <summary>
        /// Null when the snapshot has no positive limit; the heading lead and the pill then stay
        /// hidden.
        /// </summary>
        Nullable<int> _limit;
        Nullable<int> _used;
        /// <summary>Окно сразу в состоянии «удаляем ВСЕ места?» — превью
        /// открывает диалог без второго клика.</summary>
        string _previewDialog;

        /// <summary>
        /// Restores the cached account snapshot for the pill. A null snapshot leaves both numbers
        /// unchanged, and an exception is logged by type name only.
        /// </summary>
        void ReadAccountNumbers()
        {
            try
            {
                AccountState state = AccountCache.Restore(AppSettings.AccountSnapshot,
                    DateTime.UtcNow);
                if (state != null)
                {
                    // A limit of zero or less is treated as unknown rather than as "no seats".
                    _limit = state.DeviceLimit > 0 ? state.DeviceLimit : (Nullable<int>)null;
                    _used = state.DevicesUsed;
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("devices_account_snapshot_fail " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Sets window chrome, then adds the heading, pill, status, list and hint to the scroll
        /// host's content in top-to-bottom order.
        /// </summary>
        void Build()
        {
            Text = "Sylevik — мои устройства";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            // Lets Escape reach OnKeyDown even while a child control has focus.
            KeyPreview = true;

            _scroll = new ScrollHost
            {
                Dock = DockStyle.Fill,
                BackColor = Brand.Bg,
                CenterContent = true
            };
            G2.WatchStaleCenter(_scroll);
            Controls.Add(_scroll);

            TitleBar titleBar = new TitleBar
            {
                Text = SectionTitle,
                ShowMinimize = false,
                // v1.4.8: «Мои устройства» — контент по центру, как у «Поддержки».
                TitleMode = SectionTitleMode.None,
            };
            titleBar.CloseRequested += (a, b) => Close();
            Controls.Add(titleBar);

            _heading = new G2Heading(this)
            {
                Name = "devicesHeading",
                Glyph = LineIcons.Glyph.MonitorSmartphone,
                Title = SectionTitle
            };
            _scroll.Content.Controls.Add(_heading);
            _usedPill = new StatusPill
            {
                Name = "devicesUsedPill",
                BackColor = Brand.Bg,
                Large = true,
                Glyph = LineIcons.Glyph.MonitorSmartphone,
                Visible = false
            };
            _scroll.Content.Controls.Add(_usedPill);
            _status = new G2Text(this) { Name = "devicesStatus", Visible = false };
            _scroll.Content.Controls.Add(_status);
            _list = new DeviceListView(this) { Name = "devicesList", Visible = false };
            _list.RowClicked += ShowDetail;
            // Rows without a seat are app-only and have nothing to free, so their unlink clicks
            // are dropped.
            _list.UnlinkClicked += entry => { if (entry != null && entry.Seat != null) UnlinkOne(entry.Seat.PublicId); };
            _list.UnlinkAllClicked += (a, b) => UnlinkAll();
            // Retry goes through BeginLoad, which does nothing while a load is running or in
            // preview.
            _list.RetryClicked += (a, b) => BeginLoad();
            _scroll.Content.Controls.Add(_list);
            _hint = new G2Text(this) { Name = "devicesHint", Text = SlotsHint, Visible = false };
            _scroll.Content.Controls.Add(_hint);

            // Runs before a window handle exists, so S returns the design values unscaled.
            LayoutContent();
        }

        bool ShowSlots
        {
            // When this is false, ListModel treats the seat list as empty even if one was fetched.
            get { return VpnDevicesFeature.SectionVisible(VpnDevicesFeature.UnlinkEnabled, _slots); }
        }

        /// <summary>Снимок строек из чистых данных, без похода в сеть и без
        /// чтения формы: тестам хватает то, что рисуется.</summary>
        internal DeviceListModel ListModel()
        {
            // Empty seats remove every seat row and switch off ActionSlot and UnlinkAll, leaving
            // app records only.
            List<VpnDeviceInfo> seats = ShowSlots ? _slots.Devices : new List<VpnDeviceInfo>();
            List<AppDeviceInfo> apps = _devices == null ? new List<AppDeviceInfo>() : _devices.Devices;
            DeviceListModel model = new DeviceListModel
            {
                Entries = DeviceList.Join(apps, seats),
                ActionSlot = seats.Count > 0,
                JoinKnown = DeviceList.JoinKnown(seats.Count > 0, apps),
                UnlinkAll = seats.Count > 1,
                Unlinking = _unlinking,
                // обрезка — свойство источника записей, а не главного запроса:
                // ядро может не ответить, и провалившиеся слоты не должны скрыть
                // «показаны не все».
                Truncated = _devices != null && _devices.Truncated,
            };
            // True once any device response arrived, even an empty one, or when seats alone
            // produce rows.
            model.ShowList = _devices != null || model.Entries.Count > 0;
            // A device-list failure outranks a seat failure, so at most one message is passed to
            // the list.
            model.Failure = _devicesFailed ? LoadFailedText
                : _seatsFailed ? SeatsFailedText : null;
            return model;
        }

        /// <summary>Видимые строки в том порядке, в котором их отбирает список.</summary>
        internal IList<DeviceEntry> ShownEntries
        {
            // Reads the model last applied by LayoutContent, not a fresh ListModel, so it matches
            // what is drawn.
            get { return _list.Model.Entries.AsReadOnly(); }
        }

        internal DeviceListView List
        {
            get { return _list; }
        }

        internal StatusPill UsedPill
        {
            get { return _usedPill; }
        }

        internal G2Heading Heading
        {
            get { return _heading; }
        }

        /// <summary>
        /// Stacks heading, pill, status, list and hint down a running top offset, all in S-scaled
        /// units, then sizes the window to fit. It reads only stored fields, so every state change
        /// just calls it again.
        /// </summary>
        void LayoutContent()
        {
            int contentWidth = S(568);
            int contentLeft = S(G2.ColumnLeft(WindowWidth, 568));
            int top = S(8);
            _heading.Lead = _limit.HasValue ? string.Format(LeadFormat,
                SessionDeviceWords.DevicesCount(_limit.Value)) : null;
            int headingHeight = _heading.Arrange(contentWidth);
            _heading.SetBounds(contentLeft, top, contentWidth, headingHeight);
            top += headingHeight;

            // The pill needs an account email, no notice, and both numbers known; any one missing
            // hides it.
            bool showed = _hasEmail && _notice == null && _limit.HasValue && _used.HasValue;
            _usedPill.Visible = showed;
            if (showed)
            {
                _usedPill.Set(string.Format(UsedFormat, _used.Value, _limit.Value),
                    _used.Value > _limit.Value ? PillTone.Warn : PillTone.Accent);
                _usedPill.Height = S(28);
                _usedPill.FitToText();
                top += S(16);
                _usedPill.Location = new Point(contentLeft + (contentWidth - _usedPill.Width) / 2, top);
                top += _usedPill.Height;
            }

            top += S(32);
            string status = null;
            // A notice outranks the loading text, and neither appears once devices are loaded.
            if (_notice != null)
                status = _notice;
            else if (_loading && _devices == null)
                status = LoadingText;

            DeviceListModel model = ListModel();
            // While a status line shows, the list is hidden; a failure alone still shows the list
            // so its message and retry appear.
            bool listVisible = status == null && (model.ShowList || model.Failure != null);

            _status.Visible = status != null;
            if (status != null)
            {
                _status.Text = status;
                int height = _status.Arrange(contentWidth);
                _status.SetBounds(contentLeft, top, contentWidth, height);
                top += height;
            }
            _list.Visible = listVisible;
            if (listVisible)
            {
                _list.Apply(model);
                int height = _list.Arrange(contentWidth);
                _list.SetBounds(contentLeft, top, contentWidth, height);
                top += height;
            }
            // The hint about freeing seats appears only when seat rows exist.
            bool hintVisible = listVisible && model.ActionSlot;
            _hint.Visible = hintVisible;
            if (hintVisible)
            {
                top += S(12);
                int height = _hint.Arrange(contentWidth);
                _hint.SetBounds(contentLeft, top, contentWidth, height);
                top += height;
            }
            int contentHeight = top + S(12);
            G2.SetContentHeight(_scroll, contentHeight);
            // Adds a fixed 44 design units and the padding above the content. Example at 96 DPI:
            // content 500 gives 546, so the window is 600 by 546; content 700 is capped at 672 and
            // scrolls.
            int targetHeight = S(44) + contentHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(S(MaxWindowHeight), targetHeight));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Fits the window to the monitor work area before any data arrives.
            WindowFit.FitToWorkArea(this, 8);
            if (_preview)
            {
                // данные заданы конструктору — повторный локальный fallback
                // стёр бы слоты, которые тест только что отдал
                LayoutContent();
                return;
            }
            BeginLoad();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Both this and OnVisibleChanged call OpenPreviewDialog; it clears the pending state,
            // so only the first call opens a dialog.
            OpenPreviewDialog();
        }

        // OnShown не вызывается за невидимым предком: на x86 wine-ходы
        // показывают окно через Show(), и wintest засекает кадр по MoveOnScreen,
        // а не по OnShown. Второе открытие гасится _previewDialog.
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
                OpenPreviewDialog();
        }

        /// <summary>
        /// Opens the pending preview dialog only when the form is hosted as a child control, not
        /// top-level, and has a handle. The state is cleared before queuing, so a second trigger
        /// cannot queue it twice.
        /// </summary>
        void OpenPreviewDialog()
        {
            string state = _previewDialog;
            if (state == null || !IsHandleCreated || TopLevel)
                return;
            _previewDialog = null;
            // Deferred through BeginInvoke so the dialog opens after the current show event
            // returns.
            BeginInvoke((MethodInvoker)(() =>
            {
                if (IsDisposed)
                    return;
                if (state == "unlink-all")
                {
                    UnlinkAll();
                    return;
                }
                List<DeviceEntry> entries = ListModel().Entries;
                // If the index falls outside the list, for example on an empty one, no dialog
                // opens.
                int pick = DeviceDetailDialog.PreviewIndex(state, entries);
                if (pick < entries.Count)
                    ShowDetail(entries[pick]);
            }));
        }

        /// <summary>
        /// Starts one background fetch of both lists unless a fetch is running or the form is a
        /// preview.
        /// </summary>
        void BeginLoad()
        {
            if (_preview || _loading)
                return;
            // Ни входа, ни токена сборкам вроде wintest не дают — окно честно
            // сообщает «войдите» и не делает ни одного похода в сеть.
            bool hasToken = _api != null && !string.IsNullOrEmpty(_clientToken);
            // Without access the data is cleared, so a list from an earlier session is not left on
            // screen under the hint.
            if (!AccountDevicesGate.SectionAvailable(_hasEmail, hasToken))
            {
                _devices = null;
                _slots = null;
                _devicesFailed = false;
                _seatsFailed = false;
                _notice = _hasEmail ? ConnectOnceHint : SignInHint;
                LayoutContent();
                return;
            }
            // Layout runs before the worker starts, so the loading text appears at once when no
            // list is held yet.
            _loading = true;
            _notice = null;
            LayoutContent();
            // Copied to locals so the worker reads no form fields.
            TrialApi api = _api;
            string token = _clientToken;
            ThreadPool.QueueUserWorkItem(delegate(object ignored)
            {
                AppDevicesResult result = null;
                VpnDevicesResult slots = null;
                try
                {
                    // Each fetch is caught on its own, so one failing still lets the other's
                    // result through.
                    result = api.GetAppDevices(token);
                }
                catch (Exception ex)
                {
                    AppLog.Write("app_devices_fetch_fail " + ex.GetType().Name);
                }
                // Seats are fetched only when the feature is on; otherwise _seatsFailed stays
                // false after the load.
                if (VpnDevicesFeature.UnlinkEnabled)
                {
                    try
                    {
                        slots = api.GetVpnDevices(token);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("vpn_devices_fetch_fail " + ex.GetType().Name);
                    }
                }
                AppDevicesResult capturedDevices = result;
                VpnDevicesResult capturedSlots = slots;
                // If the form was disposed meanwhile, OnUi drops this update and the results are
                // discarded.
                OnUi(delegate
                {
                    _loading = false;
                    // A null result keeps the previous one. Example: the first load succeeds and a
                    // reload fails; the list stays and no failure text appears.
                    if (capturedDevices != null)
                        _devices = capturedDevices;
                    if (capturedSlots != null)
                        _slots = capturedSlots;
                    _devicesFailed = _devices == null;
                    _seatsFailed = VpnDevicesFeature.UnlinkEnabled && _slots == null;
                    if (!_preview)
                    {
                        // снимок входа совпадает с окном до минуты; свежий ответ
                        // сервера новее, и пилюля обязана показать его
                        ReadAccountNumbers();
                        // After an unlink, the fresh seat count replaces the snapshot's used
                        // number. This happens only if the seat fetch succeeded; otherwise the
                        // flag waits for the next load.
                        if (_seatsJustUnlinked && capturedSlots != null)
                        {
                            _used = capturedSlots.Devices.Count;
                            _seatsJustUnlinked = false;
                        }
                    }
                    LayoutContent();
                });
            });
        }

        /// <summary>
        /// Opens the detail dialog modally. Unlinking is offered only when none is in flight, and a
        /// chosen unlink goes through UnlinkOne, which checks its conditions again.
        /// </summary>
        void ShowDetail(DeviceEntry entry)
        {
            if (entry == null)
                return;
            DeviceListModel model = ListModel();
            bool seatKnown = DeviceList.SeatKnown(entry, model.JoinKnown);
            IWin32Window owner = DialogOwner();
            using (DeviceDetailDialog dialog = new DeviceDetailDialog(entry, seatKnown,
                _unlinking == null, DeviceDetailDialog.CompactFor(owner)))
            {
                dialog.ShowDialog(owner);
                if (dialog.UnlinkChosen && entry.Seat != null)
                    UnlinkOne(entry.Seat.PublicId);
            }
        }

        /// <summary>Диалоги принадлежат своему окну: TopMost диалог без хозяина
        /// уезжает на чужой монитор.</summary>
        IWin32Window DialogOwner()
        {
            // Falls back to this form when the top-level control is not a Form.
            Form top = TopLevelControl as Form;
            return top ?? (IWin32Window)this;
        }

        void UnlinkOne(string publicId)
        {
            // Ignored while another unlink runs, in preview, or without an API and token.
            if (_unlinking != null || _preview || _api == null
                || string.IsNullOrEmpty(_clientToken))
                return;
            RunUnlink(publicId, () => _api.UnlinkVpnDevice(_clientToken, publicId));
        }

        /// <summary>
        /// The confirmation dialog appears even in preview, but no request is sent unless a real
        /// API and token exist.
        /// </summary>
        void UnlinkAll()
        {
            if (_unlinking != null)
                return;
            bool confirmed;
            using (DeviceDetailDialog dialog = DeviceDetailDialog.ForUnlinkAll())
            {
                dialog.ShowDialog(DialogOwner());
                confirmed = dialog.UnlinkChosen;
            }
            if (!confirmed || _preview || _api == null
                || string.IsNullOrEmpty(_clientToken))
                return;
            RunUnlink(UnlinkAllMarker, () => _api.UnlinkAllVpnDevices(_clientToken));
        }

        /// <summary>Пришёл ответ сервера об успехе — место считается освободившимся,
        /// однако пилюля перечитает аккаунт по новой загрузке обзора, не вслепую.</summary>
        bool _seatsJustUnlinked;

        /// <summary>
        /// Marks the operation in _unlinking and redraws, then runs the request on the thread pool.
        /// On failure it clears the mark and shows a toast if a Form owns the window. On success it
        /// sets the flag, raises SeatsChanged and reloads.
        /// </summary>
        void RunUnlink(string marker, ThreadStart action)
        {
            _unlinking = marker;
            LayoutContent();
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool failed = false;
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // сеть не ответила — честный провал, строки
                    // остаются кнопкой повтора.
                    AppLog.Write("vpn_devices_unlink_fail " + ex.GetType().Name);
                    failed = true;
                }
                bool captured = failed;
                OnUi(delegate
                {
                    _unlinking = null;
                    if (captured)
                    {
                        LayoutContent();
                        Form owner = TopLevelControl as Form;
                        if (owner != null)
                            Toast.Show(owner, UnlinkFailedText, null, null);
                        return;
                    }
                    // Read by the next completed load, which takes the used count from the fresh
                    // seat list.
                    _seatsJustUnlinked = true;
                    EventHandler changed = SeatsChanged;
                    if (changed != null)
                        changed(this, EventArgs.Empty);
                    // If a load is still running, this returns at once and the list shows that
                    // earlier load's results.
                    BeginLoad();
                });
            });
        }

        /// <summary>
        /// Before the handle exists this returns the design value unchanged; Dpi.ApplyDesignScale
        /// in the constructor scales that first layout.
        /// </summary>
        int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The scroll host takes the wheel only when the cursor is over it and it actually
            // scrolled; otherwise the event falls through.
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
                return;
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Posts work to the UI thread, dropping it if the form is gone. The two catches cover the
        /// handle being destroyed between the check and BeginInvoke.
        /// </summary>
        void OnUi(MethodInvoker action)
        {
            if (IsDisposed || !IsHandleCreated)
                return;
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

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                // Suppresses the key so Escape does not also reach the focused child before the
                // form closes.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // No border is drawn when the form is embedded as a child control.
            if (!TopLevel)
                return;
            // Width and height minus one keep the right and bottom edges of the one-pixel border
            // inside the client area.
            using (Pen border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>Строка окна: запись сервера плюс слот, если он есть.</summary>
    internal sealed class DeviceEntry
    {
        /// <summary>
        /// Null for a seat-only row; Seat is null for an app-only row, and at least one is set by
        /// Join.
        /// </summary>
        public AppDeviceInfo App;
        public VpnDeviceInfo Seat;
        /// <summary>Номер по списку слотов.</summary>
        public Nullable<int> SeatNumber;

        /// <summary>
        /// The app record's id wins; seat-only rows fall back to the seat's PublicId.
        /// </summary>
        public string Id { get { return App == null ? (Seat == null ? null : Seat.PublicId) : App.PublicId; } }
        public bool HoldsSeat { get { return Seat != null; } }
        public bool IsCurrent { get { return App != null && App.IsCurrent; } }
        public bool Online { get { return App != null && App.AppOnline; } }
        /// <summary>
        /// Returns the later of the two last-seen times, or whichever exists. Example: app 57 days
        /// ago and seat 4 days ago give 4 days ago.
        /// </summary>
        public Nullable<DateTime> LastSeenUtc
        {
            get
            {
                Nullable<DateTime> appSeen = App == null ? (Nullable<DateTime>)null : App.LastSeenAtUtc;
                Nullable<DateTime> seatSeen = Seat == null ? (Nullable<DateTime>)null : Seat.LastSeenAtUtc;
                if (!appSeen.HasValue)
                    return seatSeen;
                if (!seatSeen.HasValue)
                    return appSeen;
                return appSeen.Value > seatSeen.Value ? appSeen : seatSeen;
            }
        }
    }

    /// <summary>Строки окна, взятые из того же запроса, что и сборка.</summary>
    internal sealed class DeviceListModel
    {
        /// <summary>
        /// True once any device response arrived or seat rows exist; LayoutContent may still hide
        /// the list under a status line.
        /// </summary>
        public bool ShowList;
        /// <summary>
        /// True when any seat rows are present; it also controls the hint below the list.
        /// </summary>
        public bool ActionSlot;
        /// <summary>
        /// Tells SeatKnown whether a missing VpnDeviceId on a record means "no seat" rather than
        /// "server did not say".
        /// </summary>
        public bool JoinKnown;
        /// <summary>
        /// Offered only with more than one seat.
        /// </summary>
        public bool UnlinkAll;
        /// <summary>
        /// At most one message; the device-list failure outranks the seat failure.
        /// </summary>
        public string Failure;
        public string Unlinking;
        /// <summary>Сервер не показал все записи.</summary>
        public bool Truncated;
        /// <summary>
        /// Already joined and sorted by DeviceList.Join.
        /// </summary>
        public List<DeviceEntry> Entries = new List<DeviceEntry>();
    }

    /// <summary>
    /// Pure functions that turn the two server lists into sorted rows, with no UI or network
    /// access.
    /// </summary>
    internal static class DeviceList
    {
        /// <summary>Сборка чистая: основной список отдаёт записи приложений,
        /// роем слотов — места. Совпадение по vpn_device_id связывает запись с тем,
        /// через
        /// какой слот она подключалась.</summary>
        public static List<DeviceEntry> Join(IList<AppDeviceInfo> apps, IList<VpnDeviceInfo> seats)
        {
            // Null lists are treated as empty, and null items in them are skipped below.
            apps = apps ?? new List<AppDeviceInfo>();
            seats = seats ?? new List<VpnDeviceInfo>();
            // Maps each seat PublicId to its first index only, so a later duplicate never links
            // and never becomes a row.
            Dictionary<string, int> seatByPublicId = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < seats.Count; i++)
            {
                string id = seats[i] == null ? null : seats[i].PublicId;
                if (id != null && !seatByPublicId.ContainsKey(id))
                    seatByPublicId[id] = i;
            }
            HashSet<int> linkedSeats = new HashSet<int>();
            List<DeviceEntry> joined = new List<DeviceEntry>();
            foreach (AppDeviceInfo app in apps)
            {
                if (app == null)
                    continue;
                int seatIndex;
                // linkedSeats.Add lets a seat join at most one record; a second record with the
                // same VpnDeviceId becomes an app-only row.
                if (app.VpnDeviceId != null && seatByPublicId.TryGetValue(app.VpnDeviceId, out seatIndex)
                    && linkedSeats.Add(seatIndex))
                {
                    joined.Add(new DeviceEntry { App = app, Seat = seats[seatIndex], SeatNumber = seatIndex + 1 });
                }
                else
                {
                    joined.Add(new DeviceEntry { App = app });
                }
            }
            // слот, которого в записях не оказалось, всё равно место — показывается как есть
            for (int i = 0; i < seats.Count; i++)
            {
                // Seats already joined to a record are skipped, so no seat appears twice.
                if (seats[i] == null || linkedSeats.Contains(i))
                    continue;
                int seatIndex;
                // The seatIndex == i check drops duplicate-id seats that lost to an earlier index
                // in the map.
                if (seats[i].PublicId != null && seatByPublicId.TryGetValue(seats[i].PublicId, out seatIndex)
                    && seatIndex == i)
                {
                    joined.Add(new DeviceEntry { Seat = seats[i], SeatNumber = i + 1 });
                }
            }
            // индекс в паре с записью: заменой порядка в исходном списке → индексы пар
            List<KeyValuePair<int, DeviceEntry>> pairs = new List<KeyValuePair<int, DeviceEntry>>();
            for (int i = 0; i < joined.Count; i++)
                pairs.Add(new KeyValuePair<int, DeviceEntry>(i, joined[i]));
            pairs.Sort(Compare);
            List<DeviceEntry> ordered = new List<DeviceEntry>(pairs.Count);
            foreach (KeyValuePair<int, DeviceEntry> pair in pairs)
                ordered.Add(pair.Value);
            return ordered;
        }

        /// <summary>
        /// True only when seats are shown and at least one record carries a VpnDeviceId; with none,
        /// the field is treated as absent rather than empty.
        /// </summary>
        public static bool JoinKnown(bool showSlots, IList<AppDeviceInfo> apps)
        {
            if (!showSlots || apps == null)
                return false;
            foreach (AppDeviceInfo app in apps)
                if (app != null && app.VpnDeviceId != null)
                    return true;
            return false;
        }

        /// <summary>
        /// The current device ranks 0, other online apps 1, and everything else, including
        /// seat-only rows, 2.
        /// </summary>
        static int Rank(DeviceEntry entry)
        {
            if (entry.IsCurrent)
                return 0;
            return entry.Online ? 1 : 2;
        }

        /// <summary>
        /// Orders by rank, then newest last-seen first, then rows with a time before rows without,
        /// then original index. Example: two offline rows seen 4 and 57 days ago sort 4 first.
        /// </summary>
        static int Compare(KeyValuePair<int, DeviceEntry> x, KeyValuePair<int, DeviceEntry> y)
        {
            int byRank = Rank(x.Value) - Rank(y.Value);
            if (byRank != 0)
                return byRank;
            Nullable<DateTime> left = x.Value.LastSeenUtc;
            Nullable<DateTime> right = y.Value.LastSeenUtc;
            if (left.HasValue && right.HasValue)
            {
                int byTime = right.Value.CompareTo(left.Value);
                if (byTime != 0)
                    return byTime;
            }
            else if (left.HasValue)
            {
                return -1;
            }
            else if (right.HasValue)
            {
                return 1;
            }
            // порядок сервера — тай-брейк, а не третий ключ сортировки
            return x.Key - y.Key;
        }

        /// <summary>
        /// Known when the row holds a seat, or when the join is known and the record reports no
        /// VpnDeviceId, which then means it holds none.
        /// </summary>
        public static bool SeatKnown(DeviceEntry entry, bool joinKnown)
        {
            return entry != null
                && (entry.HoldsSeat
                    || (joinKnown && entry.App != null && entry.App.VpnDeviceId == null));
        }
    }
}
