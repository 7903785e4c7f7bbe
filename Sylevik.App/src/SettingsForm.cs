/*
 * Builds and runs the settings window as a scrolling column of flat cards, stacked by adding up
 * each card's returned height. Switches and fields write straight to AppSettings, while many rows
 * only raise events for the owner to handle. Every write goes through ApplySetting, which is
 * skipped in preview and while _suspendApply is set, so code that changes a control itself sets
 * that flag first to keep the change from being saved again. The traffic mode choice never saves a
 * blocked full tunnel: the first attempt only warns, and the next one asks the owner for an
 * explanation. On closing, a pending key edit is saved, and if the VPN is connected and the shown
 * mode differs from the mode at opening, a reconnect dialog sets ReconnectRequested.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Настройки Sylevik: плоские карточки. Два режима соединения, два юридических документа.
    /// Выход — в конце списка, действие над системой, не настройка.
    /// </summary>
    public sealed class SettingsForm : Form
    {
        /// <summary>
        /// Layout values here are in 96-DPI units: Build places everything in these units, and
        /// Dpi.ApplyDesignScale scales the finished tree once at the end.
        /// </summary>
        private const int WindowWidth = 600;
        /// <summary>
        /// Gap between cards and margin used for the footer and for the bottom of the scrolled
        /// content.
        /// </summary>
        private const int Pad = 16;
        /// <summary>
        /// Horizontal inner padding of a card. With the 1-unit form padding, the widths work out as
        /// 600 - 2 = 598 for content, 598 - 32 = 566 for a card and 566 - 48 = 518 inside a card.
        /// </summary>
        private const int TilePad = 24;
        /// <summary>
        /// Vertical padding added under the last row of each card, and half of it between the key
        /// label and its field.
        /// </summary>
        private const int TilePadV = 16;
        private const int SectionBadge = 32;
        /// <summary>
        /// Gap above the mode control; it is also trimmed off the key label row's arranged height.
        /// </summary>
        private const int RowPadV = 12;

        private readonly TelemetryClient _telemetry;

        private ScrollHost _scroll;

        /// <summary>
        /// Set only by the preview and test factories. It turns off saving, the blocked-tunnel
        /// check, the rejected-key log line, the content refresh and the closing checks.
        /// </summary>
        private readonly bool _preview;

        private SegmentedChoice _modeChoice;
        private Label _modeHint;
        private ToggleSwitch _autoStartToggle;
        private ToggleSwitch _autoConnectToggle;
        private ToggleSwitch _telemetryToggle;
        private ToggleSwitch _promoToggle;
        private TextBox _subUrlBox;
        private Label _footerNote;
        /// <summary>
        /// While true, control changes made by this code are neither saved nor re-checked; it is
        /// set only around each programmatic change.
        /// </summary>
        private bool _suspendApply;
        private HeartbeatClient _pulse;
        private readonly ContentStore _content;
        private LegalForm _legalForm;
        /// <summary>
        /// When true, the extra card lists server documents that have content, and _serverDocLinks
        /// maps each listed slot to its row.
        /// </summary>
        private readonly bool _serverDocRows;
        private readonly System.Collections.Generic.Dictionary<string, SettingsRow> _serverDocLinks =
            new System.Collections.Generic.Dictionary<string, SettingsRow>(System.StringComparer.Ordinal);

        // Режим на момент открытия окна: с ним сейчас работает VPN.
        private ConnectionMode _modeAtOpen = ReadTrafficMode();

        /// <summary>Заголовок первой секции.</summary>
        public const string TrafficSectionTitle = "Что идёт через VPN";

        /// <summary>
        /// {why} is replaced by a short diagnosis text; the hint height is also measured with this
        /// template filled with a sample reason.
        /// </summary>
        private const string BlockedHintTemplate =
            "На этом компьютере включить не получится: {why}. Нажмите «Весь трафик» ещё раз — программа покажет, что делать.";

        /// <summary>
        /// Set by the first rejected pick of a blocked full tunnel, so that later picks go to
        /// ExplainBlockedTunnel instead of only warning.
        /// </summary>
        private bool _tunnelWarned;

        private FlatButton _updateButton;
        private SettingsRow _updateRow;
        /// <summary>
        /// Last key text that failed the format check, so leaving the box again with the same text
        /// writes no second log line.
        /// </summary>
        private string _lastRejectedKeyInput;

        public event EventHandler BypassRequested;

        public event EventHandler LogsRequested;

        internal event EventHandler<SectionRequest> SectionRequested;
        public event EventHandler SendLogRequested;
        public event EventHandler UpdateCheckRequested;

        /// <summary>Состояние строки обновления: надпись и доступность кнопки, подпись строки.</summary>
        public void SetUpdateRow(string title, string hint, bool enabled)
        {
            // Does nothing until the about card has been built; a null title or hint becomes empty
            // text.
            if (_updateRow == null) return;
            _updateButton.Text = title ?? string.Empty;
            _updateButton.Enabled = enabled;
            _updateRow.HintText = hint ?? string.Empty;
        }
        public event EventHandler ExitRequested;
        public event EventHandler<ServerDocRowEventArgs> ServerDocRequested;
        public event EventHandler ExplainTunnelRequested;

        public SettingsForm(TelemetryClient telemetry, HeartbeatClient pulse, ContentStore content)
            : this(telemetry, pulse, content, preview: false, serverDocRows: false) { }

        public SettingsForm(TelemetryClient telemetry, HeartbeatClient pulse, ContentStore content, bool serverDocRows)
            : this(telemetry, pulse, content, preview: false, serverDocRows: serverDocRows) { }

        /// <summary>
        /// Set by the owner and read only at closing, to decide whether a mode change needs the
        /// reconnect dialog.
        /// </summary>
        public bool VpnConnected { get; set; }

        /// <summary>
        /// Answer from the reconnect dialog; it stays false unless the dialog ran and was
        /// confirmed.
        /// </summary>
        public bool ReconnectRequested { get; private set; }

        private SettingsForm(TelemetryClient telemetry, HeartbeatClient pulse, ContentStore content, bool preview, bool serverDocRows)
        {
            _telemetry = telemetry;
            _pulse = pulse;
            _content = content;
            _preview = preview;
            _serverDocRows = serverDocRows;
            // Builds every control at once, so all control fields are set by the time the
            // constructor returns.
            Build();
        }

        internal static SettingsForm CreateForPreview() { return CreateForPreview(string.Empty); }

        internal static SettingsForm CreateForPreview(string state)
        {
            // A state text equal to docs, ignoring surrounding spaces and case, turns on the
            // server document rows; null or any other text does not. The preview has no telemetry,
            // heartbeat or content store.
            bool rows = string.Equals((state ?? string.Empty).Trim(), "docs", StringComparison.OrdinalIgnoreCase);
            return new SettingsForm(null, null, null, preview: true, serverDocRows: rows);
        }

        internal static SettingsForm CreateForTest(ContentStore content, bool serverDocRows)
        {
            // Preview mode, so nothing is saved, but with a given content store from which the
            // server document rows are read.
            return new SettingsForm(null, null, content, preview: true, serverDocRows: serverDocRows);
        }

        /// <summary>
        /// Titles of the listed server document rows in DocRowSlots order. Slots without a row are
        /// skipped, so the list can be shorter than the slot list.
        /// </summary>
        internal System.Collections.Generic.List<string> ServerDocRowLabels
        {
            get
            {
                var labels = new System.Collections.Generic.List<string>();
                // В порядке слотов, как на экране.
                foreach (string slot in MainForm.DocRowSlots)
                {
                    SettingsRow row;
                    if (_serverDocLinks.TryGetValue(slot, out row)) labels.Add(row.TitleText);
                }
                return labels;
            }
        }

        internal void PressServerDocRow(string slot)
        {
            // Acts as a press on the row; a slot without a listed row raises nothing.
            if (_serverDocLinks.ContainsKey(slot)) RaiseServerDoc(slot);
        }

        private void Build()
        {
            Text = "Sylevik — настройки";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            DoubleBuffered = true;
            // No system border: the title bar control supplies closing, and OnPaint draws a 1-unit
            // outline inside Padding(1).
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            // Lets OnKeyDown see Escape and Enter even while a child control has focus.
            KeyPreview = true;

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);
            Panel rail = _scroll.Content;

            var title = new TitleBar { Text = "Настройки", ShowMinimize = false, TitleMode = SectionTitleMode.RowHeader, SectionGlyph = LineIcons.Glyph.Settings };
            // Closing goes through OnFormClosing, so a pending key is saved and the reconnect
            // question is asked, just as with Escape or Enter.
            title.CloseRequested += (s, e) => Close();
            Controls.Add(title);

            int contentWidth = WindowWidth - Padding.Horizontal;
            int cardWidth = contentWidth - SectionBadge;
            int innerWidth = cardWidth - TilePad * 2;

            // Each card builder returns its height, and y adds it plus Pad between cards, starting
            // 8 units down. The about card gets no trailing Pad because the footer note follows it
            // directly.
            int y = 8;
            y += BuildConnectionCard(rail, cardWidth, innerWidth, y) + Pad;
            y += BuildGeneralCard(rail, cardWidth, innerWidth, y) + Pad;
            y += BuildNoticesCard(rail, cardWidth, innerWidth, y) + Pad;
            y += BuildExtraCard(rail, cardWidth, innerWidth, y) + Pad;
            y += BuildLegalCard(rail, cardWidth, innerWidth, y) + Pad;
            y += BuildAboutCard(rail, cardWidth, innerWidth, y);
            y += BuildFooter(rail, contentWidth, y) + Pad;
            _scroll.SetContentHeight(y);
            // 44 units above the scrolled content are added to the window height, together with
            // the 2 units of form padding.
            ClientSize = new Size(WindowWidth, 44 + y + Padding.Vertical);
            // Must run last, because everything above is placed in 96-DPI units.
            Dpi.ApplyDesignScale(this);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel goes to the scroll host only while the cursor is over it and it actually
            // scrolled; otherwise normal handling applies.
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) return;
            base.OnMouseWheel(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Content height is measured again after scaling, with Pad scaled for this form as the
            // bottom margin. The window is then fitted to the screen work area with a margin of 8.
            _scroll.MeasureContentHeight(Dpi.Scale(this, Pad));
            WindowFit.FitToWorkArea(this, 8);
        }

        private int BuildConnectionCard(Control host, int cardWidth, int innerWidth, int top)
        {
            int cy;
            // NewSection returns the card and, through cy, the top of its first row.
            var card = NewSection(host, TrafficSectionTitle, LineIcons.Glyph.Globe, cardWidth, top, out cy);
            cy += RowPadV;

            _modeChoice = new SegmentedChoice
            {
                Bounds = new Rectangle(TilePad, cy, innerWidth, 40),
                BackColor = Brand.Surface,
            };
            // Index 0 is full tunnel and index 1 is browser-only; SelectedMode and every place
            // that sets SelectedIndex rely on this order.
            _modeChoice.SetOptions(AppSettings.ModeTitle(ConnectionMode.FullTunnel), AppSettings.ModeTitle(ConnectionMode.BrowserOnly));
            // Starts from the saved mode even when the tunnel is blocked; the hint then shows the
            // warning at once.
            _modeChoice.SelectedIndex = ReadTrafficMode() == ConnectionMode.BrowserOnly ? 1 : 0;
            _modeChoice.SelectedChanged += (s, e) =>
            {
                // A rejected pick gets neither the normal hint update nor a save.
                if (RejectUnavailableMode()) return;
                UpdateModeHint();
                ApplyModeChoice();
            };
            _modeChoice.Reselected += (s, e) =>
            {
                // Повторный клик по уже выбранному «Весь трафик» при закрытом пути —
                // объяснить, иначе кнопка выглядит мёртвой.
                if (_preview || _suspendApply) return;
                // Only a reselected full tunnel with a blocked path leads to the explanation; a
                // reselected browser-only does nothing.
                if (SelectedMode() != ConnectionMode.FullTunnel) return;
                if (BlockedTunnel() == null) return;
                ExplainBlockedTunnel();
            };
            card.Controls.Add(_modeChoice);
            cy += _modeChoice.Height + 8;

            // Высота — под САМУЮ длинную из трёх подписей: при смене режима нижний край
            // и карточка не двигаются.
            int hintHeight = 0;
            // Example: if the three samples measure 36, 36 and 54 units high, the caption is 54
            // high for every mode.
            foreach (string sample in new[]
            {
                AppSettings.ModeDescription(ConnectionMode.FullTunnel),
                AppSettings.ModeDescription(ConnectionMode.BrowserOnly),
                BlockedHintTemplate.Replace("{why}", "нет обновления Windows KB4474419"),
            })
            {
                hintHeight = Math.Max(hintHeight, ContentView.MeasureTextFor(card, sample, Brand.FontBodySmall, innerWidth));
            }
            _modeHint = Caption(string.Empty, new Rectangle(TilePad, cy, innerWidth, hintHeight),
                Brand.FontBodySmall, Brand.TextMuted, Brand.Surface, ContentAlignment.TopLeft);
            card.Controls.Add(_modeHint);
            cy += hintHeight;
            UpdateModeHint();

            // Card height is the bottom of the last row plus TilePadV; every card builder ends
            // this way.
            card.Height = cy + TilePadV;
            return card.Height;
        }

        private ConnectionMode SelectedMode()
        {
            // Index 1 is BrowserOnly. Any other index, or a control not yet built, counts as FullTunnel.
            return _modeChoice != null && _modeChoice.SelectedIndex == 1 ? ConnectionMode.BrowserOnly : ConnectionMode.FullTunnel;
        }

        private void UpdateModeHint()
        {
            // Covers calls made before the caption exists.
            if (_modeHint == null) return;
            TunnelDiagnosis blocked = BlockedTunnel();
            // Путь закрыт — говорим до нажатия, а не после провала.
            if (blocked != null && SelectedMode() == ConnectionMode.FullTunnel)
            {
                // Blocked path with full tunnel selected: the warning replaces the description and
                // is drawn in the warning colour.
                _modeHint.Text = BlockedHintTemplate.Replace("{why}", blocked.Short);
                _modeHint.ForeColor = Brand.Warn;
                return;
            }
            // Otherwise the plain description of the selected mode is shown in the muted colour.
            _modeHint.Text = AppSettings.ModeDescription(SelectedMode());
            _modeHint.ForeColor = Brand.TextMuted;
        }

        private TunnelDiagnosis BlockedTunnel()
        {
            // Preview never reports a blocked tunnel, so it shows only the plain descriptions.
            if (_preview) return null;
            TunnelDiagnosis diagnosis = TunnelGate.Current;
            // Only an existing diagnosis marked unavailable counts; a missing diagnosis means not
            // blocked.
            if (diagnosis != null && !diagnosis.Available) return diagnosis;
            return null;
        }

        // Первый выбор недоступного «Весь трафик» только предупреждает подписью,
        // повторный — объясняет, что делать.
        private bool RejectUnavailableMode()
        {
            // Returning true makes the SelectedChanged handler skip its hint update and the save.
            // The first blocked pick leaves the control on full tunnel with the warning hint; a
            // later pick switches to browser-only and raises ExplainTunnelRequested.
            if (_preview || _suspendApply) return false;
            if (BlockedTunnel() == null || SelectedMode() != ConnectionMode.FullTunnel) return false;
            if (!_tunnelWarned)
            {
                _tunnelWarned = true;
                UpdateModeHint();
                return true;
            }
            ExplainBlockedTunnel();
            return true;
        }

        private void ExplainBlockedTunnel()
        {
            // The switch back to browser-only is made under _suspendApply, so it is neither
            // rejected nor saved, and the saved mode stays as it was.
            _suspendApply = true;
            _modeChoice.SelectedIndex = 1;
            _suspendApply = false;
            UpdateModeHint();
            Raise(ExplainTunnelRequested);
        }

        internal void SyncModeAfterExplain(ConnectionMode savedBefore)
        {
            if (_modeChoice == null) return;
            ConnectionMode saved = ReadTrafficMode();
            // If the explanation flow changed the saved mode, the new value becomes the baseline,
            // so closing the window does not count that change and ask about reconnecting.
            if (saved != savedBefore) _modeAtOpen = saved;
            // The control never shows «All» while the tunnel is blocked. For example, saved All
            // with a blocked tunnel is shown as index 1 (BrowserOnly), while the saved value stays
            // All.
            ConnectionMode shown = saved == ConnectionMode.FullTunnel && BlockedTunnel() != null ? ConnectionMode.BrowserOnly : saved;
            // Set under _suspendApply so that this sync does not trigger a save or a rejection.
            _suspendApply = true;
            _modeChoice.SelectedIndex = shown == ConnectionMode.BrowserOnly ? 1 : 0;
            _suspendApply = false;
            UpdateModeHint();
        }

        /// <summary>
        /// A failure to read settings falls back to full tunnel, so the window still opens.
        /// </summary>
        private static ConnectionMode ReadTrafficMode() { try { return AppSettings.TrafficMode; } catch (Exception) { return ConnectionMode.FullTunnel; } }

        /// <summary>
        /// Fallbacks on a read failure: auto-connect off, error reports on, promo notices on.
        /// </summary>
        private static bool SafeAutoConnectEnabled() { try { return AppSettings.AutoConnectEnabled; } catch (Exception) { return false; } }
        private static bool SafeTelemetryEnabled() { try { return AppSettings.TelemetryEnabled; } catch (Exception) { return true; } }
        private static bool SafePromoNoticesEnabled() { try { return AppSettings.PromoNoticesEnabled; } catch (Exception) { return true; } }

        // Чтение при открытии настроек не должно падать.
        private static string SafeSubscriptionUrl() { try { return AppSettings.SubscriptionUrl; } catch (Exception) { return null; } }

        private int BuildGeneralCard(Control host, int cardWidth, int innerWidth, int top)
        {
            int y;
            var card = NewSection(host, "Подключение", LineIcons.Glyph.Plug, cardWidth, top, out y);
            _autoStartToggle = AddSwitchRow(card, ref y, cardWidth,
                "Запуск вместе с Windows", "Открывать Sylevik при входе в систему",
                AppSettings.AutoStartEnabled, divider: false);
            // Each switch saves through ApplySetting; the Russian name is used in the footer note
            // and in the log line if the write fails.
            _autoStartToggle.CheckedChanged += (s, e) => ApplySetting(_autoStartToggle, "запуск вместе с Windows",
                () => AppSettings.AutoStartEnabled = _autoStartToggle.Checked);
            _autoConnectToggle = AddSwitchRow(card, ref y, cardWidth,
                "Подключаться при входе в Windows",
                "Если открыли программу сами — подключение по кнопке",
                SafeAutoConnectEnabled(), divider: true);
            _autoConnectToggle.CheckedChanged += (s, e) => ApplySetting(_autoConnectToggle, "подключение при входе в Windows",
                () => AppSettings.AutoConnectEnabled = _autoConnectToggle.Checked);

            // This row only raises BypassRequested; the list itself is handled by the owner.
            AddRow(card, ref y, cardWidth,
                "В обход VPN",
                "Список задаёт Sylevik — банки, госуслуги, платежи открываются напрямую; можно дополнить своими сайтами",
                (s, e) => Raise(BypassRequested), divider: true);

            _telemetryToggle = AddSwitchRow(card, ref y, cardWidth,
                "Отчёты об ошибках", "Отправлять технические отчёты об ошибках",
                SafeTelemetryEnabled(), divider: true);
            _telemetryToggle.CheckedChanged += (s, e) => ApplySetting(_telemetryToggle, "отчёты об ошибках",
                () =>
                {
                    AppSettings.TelemetryEnabled = _telemetryToggle.Checked;
                    // Согласие уходит на сервер сразу.
                    if (_telemetry != null)
                    {
                        // The consent call is not awaited. The fault-only continuation reads the
                        // exception, so a failure is observed and dropped instead of becoming an
                        // unobserved task exception.
                        _telemetry.ApplyConsentEpoch(AppSettings.DiagnosticTelemetryEpoch)
                            .ContinueWith(t => { var ignored = t.Exception; },
                                TaskContinuationOptions.OnlyOnFaulted);
                        // The telemetry client and the heartbeat follow the switch only when they
                        // exist; previews and tests pass null.
                        _telemetry.Enabled = _telemetryToggle.Checked;
                    }
                    if (_pulse != null) _pulse.SetEnabled(_telemetryToggle.Checked);
                });

            card.Height = y + TilePadV;
            return card.Height;
        }

        private int BuildNoticesCard(Control host, int cardWidth, int innerWidth, int top)
        {
            int y;
            var card = NewSection(host, "Уведомления", LineIcons.Glyph.Bell, cardWidth, top, out y);
            _promoToggle = AddSwitchRow(card, ref y, cardWidth,
                "Акции и новости Sylevik", "Сообщения о подписке, техработах и ответы поддержки приходят всегда.",
                SafePromoNoticesEnabled(), divider: false);
            _promoToggle.CheckedChanged += (s, e) => ApplySetting(_promoToggle, "акции и новости",
                () => AppSettings.PromoNoticesEnabled = _promoToggle.Checked);
            card.Height = y + TilePadV;
            return card.Height;
        }

        private int BuildLegalCard(Control host, int cardWidth, int innerWidth, int top)
        {
            int y;
            var card = NewSection(host, "Документы", LineIcons.Glyph.FileText, cardWidth, top, out y);
            // Each row opens its own document kind; only the second row gets a divider.
            AddDocumentRow(card, ref y, cardWidth, "Оферта", "Условия доступа и оплаты", LegalKind.Offer, false);
            AddDocumentRow(card, ref y, cardWidth, "Политика конфиденциальности",
                "Какие данные мы собираем и зачем", LegalKind.Privacy, true);
            card.Height = y + TilePadV;
            return card.Height;
        }

        private int BuildAboutCard(Control host, int cardWidth, int innerWidth, int top)
        {
            int y;
            var card = NewSection(host, "О программе", LineIcons.Glyph.Info, cardWidth, top, out y);

            _updateButton = new FlatButton
            {
                Kind = FlatButtonKind.Tonal,
                Text = "Проверить обновления",
                Font = Brand.FontBodySemibold,
            };
            // Ширина — по самой длинной из возможных надписей, а не по текущей:
            // иначе кнопка уезжает с места при смене надписи.
            int labelWidth = 0;
            // Example: the widest of these four measured labels sets the width, and 32 is added to
            // it. The version text is a sample meant to be long.
            foreach (string candidate in new[]
            {
                "Проверить обновления", "Проверяем обновления…", "Скачивание обновления…",
                "Обновить до версии 1.44.444",
            })
            {
                labelWidth = Math.Max(labelWidth, TextRenderer.MeasureText(candidate, _updateButton.Font).Width);
            }
            // The button is 36 units high.
            _updateButton.Size = new Size(Dpi.ToLayout(card, labelWidth) + SectionBadge, 36);
            _updateButton.Click += (s, e) => Raise(UpdateCheckRequested);

            // Version text and hint are fixed here; SetUpdateRow later replaces the hint and the
            // button label.
            _updateRow = new SettingsRow("Sylevik 1.4.132",
                "Проверяем сами раз в несколько часов",
                chevron: false, divider: false)
            {
                Location = new Point(0, y),
                BackColor = Brand.Surface,
                RightControl = _updateButton,
            };
            card.Controls.Add(_updateRow);
            // Arrange lays the row out for the card width and returns the row height, which
            // advances y.
            y += _updateRow.Arrange(cardWidth);

            card.Height = y + TilePadV;
            return card.Height;
        }

        private void AddDocumentRow(Control card, ref int y, int cardWidth, string title, string description,
            LegalKind kind, bool divider)
        {
            // Copied for the lambda, so each row opens its own kind.
            LegalKind captured = kind;
            AddRow(card, ref y, cardWidth, title, description, (s, e) => OpenLegal(captured), divider);
        }

        private static Card NewSection(Control host, string title, LineIcons.Glyph glyph, int cardWidth, int top, out int cy)
        {
            // Cards sit 16 units from the left, with no shadow and a corner radius of 18.
            var card = new Card { Location = new Point(16, top), Width = cardWidth, ShadowSpread = 0, CornerRadius = 18 };
            host.Controls.Add(card);

            var badge = new SectionBadge(glyph)
            {
                Bounds = new Rectangle(TilePad, 16, SectionBadge, SectionBadge),
                BackColor = Brand.Surface,
            };
            card.Controls.Add(badge);

            // The heading starts at 24 + 32 + 12 = 68, and its width leaves TilePad on the right;
            // for a 566-wide card that is 474.
            int tx = TilePad + SectionBadge + 12;
            var heading = Caption(title, new Rectangle(tx, 16, cardWidth - tx - TilePad, SectionBadge),
                SectionTitleFont, Brand.Text, Brand.Surface, ContentAlignment.MiddleLeft);
            card.Controls.Add(heading);
            // Rows start at 52: the 16-unit top margin, plus the 32-unit badge, plus 4.
            cy = 52;
            return card;
        }

        private static SettingsRow AddRow(Control card, ref int y, int cardWidth,
            string title, string description, EventHandler onClick, bool divider)
        {
            // A chevron is shown only when the row has a press handler.
            var row = new SettingsRow(title, description, chevron: onClick != null, divider: divider)
            {
                Location = new Point(0, y),
                BackColor = Brand.Surface,
            };
            if (onClick != null) row.Pressed += onClick;
            card.Controls.Add(row);
            y += row.Arrange(cardWidth);
            return row;
        }

        private int BuildExtraCard(Control host, int cardWidth, int innerWidth, int top)
        {
            int y;
            var card = NewSection(host, "Дополнительно", LineIcons.Glyph.Wrench, cardWidth, top, out y);

            // Документы с сервера — только те, у которых есть содержимое.
            bool firstRow = false;
            // firstRow is passed as the divider flag. The first listed document row gets no
            // divider and each later one gets one; the Journal row gets a divider only if at least
            // one document row was listed.
            if (_serverDocRows)
            {
                foreach (string slot in MainForm.DocRowSlots)
                {
                    ContentDoc doc = ServerDocFor(slot);
                    // Slots whose document has no content get no row and no entry in
                    // _serverDocLinks.
                    if (!ServerDocForm.HasContent(doc)) continue;
                    // Copied per iteration, so each row raises its own slot.
                    string captured = slot;
                    var docRow = AddRow(card, ref y, cardWidth,
                        ServerDocForm.TitleOf(slot, doc), ServerDocForm.HintOf(doc),
                        (s, e) => RaiseServerDoc(captured), firstRow, twoLineHint: true);
                    // Длинная подпись усекается многоточием.
                    docRow.Hint.AutoEllipsis = true;
                    // Kept by slot for ServerDocRowLabels and PressServerDocRow.
                    _serverDocLinks[slot] = docRow;
                    firstRow = true;
                }
            }

            AddRow(card, ref y, cardWidth,
                "Журнал", "Пригодится, если поддержка попросит журнал",
                (s, e) => Raise(LogsRequested), firstRow);
            AddActionRow(card, ref y, cardWidth,
                "Отправить журнал в поддержку", "Одним сообщением, вместе с описанием компьютера",
                (s, e) => Raise(SendLogRequested));

            // This builder returns its height instead of taking y by ref, so the height is added
            // here.
            y += AddSubscriptionRow(card, y, cardWidth);

            AddActionRow(card, ref y, cardWidth,
                "Выйти из Sylevik", "Полностью закрыть приложение",
                (s, e) => Raise(ExitRequested));

            card.Height = y + TilePadV;
            return card.Height;
        }

        private static void AddActionRow(Control card, ref int y, int cardWidth, string title, string description, EventHandler onClick)
        {
            // Action rows have no chevron and always have a divider.
            var row = new SettingsRow(title, description, chevron: false, divider: true)
            {
                Location = new Point(0, y),
                BackColor = Brand.Surface,
                IsAction = true,
            };
            row.Pressed += onClick;
            card.Controls.Add(row);
            y += row.Arrange(cardWidth);
        }

        private static SettingsRow AddRow(Control card, ref int y, int cardWidth,
            string title, string description, EventHandler onClick, bool divider, bool twoLineHint)
        {
            var row = new SettingsRow(title, description, chevron: onClick != null, divider: divider)
            {
                Location = new Point(0, y),
                BackColor = Brand.Surface,
                TwoLineHint = twoLineHint,
            };
            if (onClick != null) row.Pressed += onClick;
            card.Controls.Add(row);
            y += row.Arrange(cardWidth);
            return row;
        }

        private void Raise(EventHandler handler)
        {
            // An event with no subscriber is ignored.
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void RaiseServerDoc(string slot)
        {
            // Copied to a local before the null check, then raised with the slot name.
            EventHandler<ServerDocRowEventArgs> handler = ServerDocRequested;
            if (handler != null) handler(this, new ServerDocRowEventArgs(slot));
        }

        // Без хранилища содержимого документ есть только в превью — из заготовки.
        private ContentDoc ServerDocFor(string slot)
        {
            // With a store, the document comes from it. Without one, only the preview builds one
            // from the preview envelope JSON for the slot, and a failed parse gives null, which
            // HasContent then checks.
            if (_content != null) return _content.Doc(slot);
            if (!_preview) return null;
            ContentEnvelope preview = ContentModel.ParseEnvelope(ServerDocForm.PreviewEnvelopeJson(slot));
            return preview == null ? null : preview.Doc(slot);
        }

        // Если есть обработчик секций — документ открывает главное окно; иначе отдельное окно документов.
        private void OpenLegal(LegalKind kind)
        {
            // A SectionRequested subscriber takes over opening. Otherwise a single LegalForm is
            // kept: it is brought forward if still open and cleared when it closes.
            EventHandler<SectionRequest> global = SectionRequested;
            if (global != null)
            {
                global(this, SectionRequest.Legal(kind));
                return;
            }
            if (_legalForm != null && !_legalForm.IsDisposed)
            {
                _legalForm.Activate();
                return;
            }
            _legalForm = new LegalForm(_content, kind);
            _legalForm.FormClosed += (s, e) => _legalForm = null;
            // Shown modeless with this window as owner; OnFormClosed also closes it.
            _legalForm.Show(FindForm());
            // Outside preview, opening a new document window also starts a content refresh, which
            // is not awaited.
            if (_content != null && !_preview) _content.RefreshAsync(null, false);
        }

        private int AddSubscriptionRow(Control card, int top, int cardWidth)
        {
            var subLabel = new SettingsRow("Ключ доступа", "Заполняйте, только если ключ прислала поддержка.", chevron: false, divider: true);
            subLabel.Location = new Point(0, top);
            subLabel.BackColor = Brand.Surface;
            card.Controls.Add(subLabel);
            // Example: if the row arranges to 70, the label is cut to 58, the field sits at top +
            // 66, and the method returns 58 + 8 + 40 + 12 = 118.
            int labelHeight = subLabel.Arrange(cardWidth) - RowPadV;
            subLabel.Height = labelHeight;

            var field = new LabeledField
            {
                Bounds = new Rectangle(TilePad, top + labelHeight + TilePadV / 2, cardWidth - TilePad * 2, 40),
                BackColor = Brand.Surface,
                Cue = "Ключ, который прислала поддержка",
                Text = SafeSubscriptionUrl() ?? string.Empty,
            };
            card.Controls.Add(field);
            _subUrlBox = field.Box;
            // The key is saved when the box loses focus and again on closing; saving an unchanged
            // value a second time does nothing further.
            _subUrlBox.Leave += (s, e) => ApplySubscriptionUrl();
            return labelHeight + TilePadV / 2 + 40 + RowPadV;
        }

        private int BuildFooter(Control host, int contentWidth, int top)
        {
            // The note is 566 wide with the default widths, never narrower than 80, one line of 24
            // units in the danger colour. It stays empty until a save fails or a key is rejected.
            _footerNote = Caption(string.Empty, new Rectangle(Pad, top, Math.Max(80, contentWidth - SectionBadge), TilePad),
                Brand.FontBodySmall, Brand.Danger, Brand.Bg, ContentAlignment.MiddleCenter);
            host.Controls.Add(_footerNote);
            // Footer height is TilePad.
            return TilePad;
        }

        // Запись могла сорваться, а переключатель уже показывает новое значение: сбой
        // показываем подписью и возвращаем переключатель, чтобы он соответствовал сохранённому.
        private void ApplySetting(ToggleSwitch toggle, string name, Action write)
        {
            // Returns without writing in preview or during programmatic changes. On success, any
            // earlier failure note is cleared. On failure, the error type and message are logged,
            // the note names the setting, and a given switch is flipped back under _suspendApply
            // so the revert is not saved. Mode and key writes pass no switch, so they are not
            // reverted.
            if (_preview || _suspendApply) return;
            try
            {
                write();
                ShowFooterNote(null);
            }
            catch (Exception ex)
            {
                AppLog.Write("settings_write_fail " + name + ": " + ex.GetType().Name + ": " + ex.Message);
                ShowFooterNote("Не удалось сохранить: " + name);
                if (toggle != null)
                {
                    _suspendApply = true;
                    toggle.Checked = !toggle.Checked;
                    _suspendApply = false;
                }
            }
        }

        private void ShowFooterNote(string text)
        {
            if (_footerNote != null) _footerNote.Text = text ?? string.Empty;
        }

        private static ToggleSwitch AddSwitchRow(Control card, ref int y, int cardWidth, string title, string description,
            bool value, bool divider)
        {
            var toggle = new ToggleSwitch { Checked = value, BackColor = Brand.Surface };

            var row = new SettingsRow(title, description, chevron: false, divider: divider)
            {
                Location = new Point(0, y),
                BackColor = Brand.Surface,
                RightControl = toggle,
            };
            // Clicking anywhere on the row flips the switch, as a click on the switch itself
            // would.
            row.Pressed += (s, e) => toggle.Checked = !toggle.Checked;
            row.Cursor = Cursors.Hand;
            card.Controls.Add(row);
            y += row.Arrange(cardWidth);
            return toggle;
        }

        internal static readonly Font SectionTitleFont = Brand.FontTitleMedium;

        private static Label Caption(string text, Rectangle bounds, Font font, Color fore, Color back, ContentAlignment align)
        {
            // UseMnemonic is off, so an ampersand in the text is shown as is.
            return new Label
            {
                Text = text, AutoSize = false, Bounds = bounds,
                Font = font, ForeColor = fore, BackColor = back,
                TextAlign = align, UseMnemonic = false,
            };
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape closes the window. Enter also closes it unless a switch has focus, and
            // SuppressKeyPress keeps the key from reaching the focused control.
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
            else if (e.KeyCode == Keys.Enter && !(ActiveControl is ToggleSwitch))
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        private void ApplyModeChoice()
        {
            // No switch to revert: a failed mode save only shows the note, and the control keeps
            // the unsaved choice.
            ApplySetting(null, "режим работы", () => AppSettings.TrafficMode = SelectedMode());
        }

        private void ApplySubscriptionUrl()
        {
            string cleaned;
            // Inspect returns the cleaned key through the out parameter; None and Empty are the
            // two accepted results.
            SubUrlProblem problem = SubscriptionKey.Inspect(_subUrlBox.Text, out cleaned);
            if (problem != SubUrlProblem.None && problem != SubUrlProblem.Empty)
            {
                // Не тот формат: подпись и одна строка в журнал на каждый новый ввод.
                ShowFooterNote("Это не похоже на ключ — проверьте, что скопировали его целиком");
                // Nothing is logged in preview.
                if (!_preview && !string.Equals(_lastRejectedKeyInput, _subUrlBox.Text, StringComparison.Ordinal))
                {
                    _lastRejectedKeyInput = _subUrlBox.Text;
                    AppLog.Write(ManualKeyPolicy.LogLine("rejected", "bad_format"));
                }
                return;
            }
            // A valid or empty entry resets the guard against repeated log lines.
            _lastRejectedKeyInput = null;
            string before = SafeSubscriptionUrl();
            // An empty box clears the saved key by storing null.
            string next = problem == SubUrlProblem.Empty ? null : cleaned;
            bool saved = false;
            // saved becomes true only if the write did not throw, because ApplySetting catches
            // failures. The comparison after this stops a second save of the same value, for
            // example on Leave and then again on closing.
            ApplySetting(null, "ключ доступа", () => { AppSettings.SubscriptionUrl = next; saved = true; });
            // Перепроверка — только по новому значению.
            if (!saved || string.Equals(before ?? string.Empty, next ?? string.Empty, StringComparison.Ordinal)) return;
            // Reaching here means a new value was saved: null is logged as cleared, and anything
            // else is checked.
            if (next == null)
            {
                AppLog.Write(ManualKeyPolicy.LogLine("cleared", "none"));
                return;
            }
            CheckSavedKey(next);
        }

        // Проверку ключа задаёт программа; по умолчанию её нет.
        internal Func<string, ManualKeyVerdict> ManualKeyCheck { get; set; }

        // Проверка идёт в фоне и ждёт не дольше 15 с, чтобы окно не зависало на сети.
        private void CheckSavedKey(string key)
        {
            // Reads the check once; with none set, only a set line is logged. Otherwise a
            // thread-pool item runs the check as a long-running task and waits at most 15000 ms,
            // and a timeout, fault or cancellation yields Net. The fault-only continuation
            // observes a late exception from a check that outlived the wait.
            Func<string, ManualKeyVerdict> check = ManualKeyCheck;
            if (check == null)
            {
                AppLog.Write(ManualKeyPolicy.LogLine("set", "none"));
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate (object ignored)
            {
                ManualKeyVerdict verdict;
                try
                {
                    var handoff = Task.Factory.StartNew(
                        () => check(key),
                        CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    verdict = handoff.Wait(15000) && handoff.Status == TaskStatus.RanToCompletion
                        ? handoff.Result
                        : ManualKeyVerdict.Net;
                    handoff.ContinueWith(
                        t => { if (t.Exception != null) t.Exception.Handle(ignored2 => true); },
                        TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception) { verdict = ManualKeyVerdict.Net; }
                // Every verdict is logged; only Stub shows a message to the user.
                AppLog.Write(ManualKeyPolicy.CheckLine(verdict));
                if (verdict != ManualKeyVerdict.Stub) return;
                // The note is marshalled to the UI thread and shown only if the form is still
                // alive and the saved key still equals the checked one. InvalidOperationException
                // from BeginInvoke on a closing window is swallowed.
                try
                {
                    // Пока шла проверка, ключ могли сменить или убрать.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke((Action)(() => { if (!IsDisposed && string.Equals(SafeSubscriptionUrl(), key, StringComparison.Ordinal)) ShowFooterNote("Ключ не действует"); }));
                }
                catch (InvalidOperationException) { }
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // A document window opened from here closes together with this window.
            if (_legalForm != null && !_legalForm.IsDisposed) _legalForm.Close();
            base.OnFormClosed(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Preview closes without saving or asking.
            if (_preview) return;
            // Незавершённое редактирование ключа сохраняется до решения о перезапуске.
            ApplySubscriptionUrl();
            // The reconnect question comes only with a live connection, and it compares the choice
            // now shown with _modeAtOpen, not with the saved value.
            if (!VpnConnected) return;
            if (_modeAtOpen != SelectedMode()) AskAboutReconnect("Новый режим");
        }

        private void AskAboutReconnect(string subject)
        {
            using (var dialog = new ReconnectDialog(subject))
            {
                // The owner is the top-level form when there is one, else this window; Confirmed
                // becomes ReconnectRequested after the dialog closes.
                dialog.ShowDialog((TopLevelControl as Form) ?? this);
                ReconnectRequested = dialog.Confirmed;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The border is drawn only when the form is top-level: a 1-unit outline blended 0.35
            // between the border and faint text colours.
            if (!TopLevel) return;
            using (var pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
