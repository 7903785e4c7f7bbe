/*
 * Drives the hero card's server-location interface and the logic for choosing, restoring,
 * substituting and re-probing a location. BuildLocationControls creates the controls once. The
 * layout helpers turn Grid metrics into dial, status and text offsets, and the view methods read
 * the _loc session and the connection _state to decide what the plate, notice and error line show.
 * A choice flows from SelectLocation into _loc, then through ApplyLocationRequest into
 * _subscription and the subscription cache, and reconnects when the tunnel was up. Served answers
 * pass through ApplyServedLocation, which may reset the choice or arm a retry timer that runs
 * LocationProbe. Probes and catalog refreshes run on the thread pool and come back through OnUi,
 * guarded by busy flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Sylevik.Core;
using Sylevik.App.Ui;
#pragma warning disable CS0618

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// The text moves down by 44 less the dial's give, so a smaller dial moves it less; with a
        /// give of 10 the shift is 34.
        /// </summary>
        internal static int LocationTextShift(Grid grid)
        {
            return 44 - LocationDialGive(grid);
        }
        /// <summary>
        /// The button sits under the status line, which rises by the give, plus the 36-pixel button
        /// height and a 4-pixel gap; with StatusTop 300 and a give of 10 this gives 330.
        /// </summary>
        internal static int LocationButtonTop(Grid grid)
        {
            return grid.StatusTop - LocationDialGive(grid) + 36 + 4;
        }
        internal static int LocationTextTop(Grid grid)
        {
            return grid.TextTop + LocationTextShift(grid);
        }

        /// <summary>
        /// The saved choice is restored first (not in demo) so the views built afterwards see it.
        /// Every control starts hidden at design-unit bounds and is placed later by the layout
        /// methods. The auto button and error line live on _errorTile, the rest on _heroCard.
        /// </summary>
        private void BuildLocationControls() {
            if (!_demo) RestoreLocations();

            _locButton = new LocationButton {
                Visible = false, Bounds = new Rectangle((HeroCardWidth - 240) / 2, _grid.TextTop, 240, 36),
                BackColor = Brand.Bg
            };
            // Both the button and the plate open the same picker.
            _locButton.Click += (a, b) => OpenLocationPicker();
            _heroCard.Controls.Add(_locButton);
            _locTip = new ToolTip { InitialDelay = 500, AutoPopDelay = 8000, ReshowDelay = 200 };
            _locTip.SetToolTip(_locButton, LocationButtonTip);

            _locPlate = new LocationPlate {
                Visible = false, Bounds = new Rectangle((HeroCardWidth - 160) / 2, _grid.TextTop, 160, 32),
                BackColor = Brand.Bg
            };
            _locPlate.Click += (a, b) => OpenLocationPicker();
            _heroCard.Controls.Add(_locPlate);

            _locNotice = new HeroNotice {
                Bounds = new Rectangle((HeroCardWidth - NoticeWidth) / 2, _grid.TextTop, NoticeWidth, 80),
                BackColor = Brand.Bg, Visible = false
            };
            _locNotice.Click += (a, b) => DismissLocationNotice();
            _heroCard.Controls.Add(_locNotice);

            _locAutoButton = new FlatButton {
                Text = LocationConnectAuto, Kind = FlatButtonKind.Primary,
                Bounds = new Rectangle(0, 0, RetryButtonWidth, 32),
                BackColor = Brand.Surface, Visible = false
            };
            _locAutoButton.Click += (a, b) => ConnectViaAutoLocation();
            _errorTile.Controls.Add(_locAutoButton);

            _locRetryButton = new FlatButton {
                Kind = FlatButtonKind.Secondary,
                Bounds = new Rectangle((HeroCardWidth - RetryButtonWidth) / 2, _grid.TextTop, RetryButtonWidth, 32),
                BackColor = Brand.Bg, Visible = false
            };
            // The source tag becomes part of the log reason, since RetryChosenLocation prefixes it
            // with "retry_".
            _locRetryButton.Click += (a, b) => RetryChosenLocation("notice");
            _heroCard.Controls.Add(_locRetryButton);

            // The text stays empty until LayoutLocationErrorLine formats it for the current
            // choice.
            _locErrorLine = MakeLabel(string.Empty, new Rectangle(0, 0, HeroTextWidth, 22),
                Brand.FontBodySemibold, Brand.Text, ContentAlignment.MiddleCenter, Brand.Surface);
            _locErrorLine.Visible = false;
            _errorTile.Controls.Add(_locErrorLine);
        }

        /// <summary>
        /// In Error the error tile takes over this area with the auto button and error line, so the
        /// plate is wanted only outside Error and outside the account-closed hero.
        /// </summary>
        private bool PlateWanted() {
            return _locPlate != null && _loc.Visible && _state != ConnectionState.Error && !_accountClosedHero;
        }

        /// <summary>
        /// designTop is in design units and is scaled through S. The view comes from the same
        /// _loc.Button call as ApplyLocationButtonView, so the plate and button agree on label,
        /// flag and ping.
        /// </summary>
        private void SetPlateShown(bool shown, int designTop) {
            if (_locPlate == null) return;
            if (!shown) { _locPlate.Visible = false; return; }

            bool connectedPlate = _state == ConnectionState.Connected;
            var view = _loc.Button(connectedPlate, _state == ConnectionState.Connecting, LocationActiveHost(), _locPings);
            var plateLabel = view.Label ?? string.Empty;
            // A label that begins with the auto prefix while connected and not switching has the
            // prefix removed from the plate, and the auto marker goes into the tooltip instead.
            bool fallbackPlate = connectedPlate && !view.Switching && plateLabel.StartsWith(LocationAutoPrefix, StringComparison.Ordinal);
            if (fallbackPlate) plateLabel = plateLabel.Substring(LocationAutoPrefix.Length);
            // No flag is passed while switching, so a stale country flag is not shown during the
            // change.
            _locPlate.SetView(plateLabel, view.Switching ? null : view.FlagCode, connectedPlate, view.Switching);

            string plateTip = LocationButtonTip;
            if (fallbackPlate) plateTip += " · Авто";
            if (view.Ms.HasValue && !view.Switching) plateTip += " · " + LocationButton.PingText(view.Ms.Value);
            // The tooltip is set only when its text differs from the cached _locPlateTip, and only
            // once _homeTip exists.
            if (_homeTip != null && !string.Equals(plateTip, _locPlateTip, StringComparison.Ordinal)) {
                _locPlateTip = plateTip;
                _homeTip.SetToolTip(_locPlate, plateTip);
            }

            // The width is the plate's preferred width at the scaled 32-pixel height, capped at
            // the scaled text width and centred in the scaled card.
            int phraseHeight = S(32);
            int phraseWidth = Dpi.ToLayout(this, _locPlate.PreferredWidthFor(Dpi.Scale(this, 32)));
            int plateWidth = Math.Min(S(HeroTextWidth), phraseWidth);
            _locPlate.SetBounds((S(HeroCardWidth) - plateWidth) / 2, S(designTop), plateWidth, phraseHeight);
            _locPlate.Visible = true;
        }

        /// <summary>
        /// Computes the extra downward drop that centres the dial-plus-content stack in the free
        /// space below the status line. It returns 0 when there is no plan model, or when the
        /// service strip is shown and fits at rest; &amp;&amp; binds tighter than || here. Example:
        /// textBottom 500, StatusTop 300, give 10, grow 0 and stack 62 give a gap of 500-290-62 =
        /// 148 and a drop of 74; a negative gap gives 0.
        /// </summary>
        private int CenteredDialDrop(bool band, int give, int grow) {
            int stackHeight;
            int textBottom;
            if (_accountClosedHero) {
                stackHeight = 188;
                textBottom = _grid.TextBottom;
            } else {
                PlanStripKind? pref = _planModel == null ? (PlanStripKind?)null : _planModel.Kind;
                if (_planModel == null || HomeCenterPolicy.ShowsServiceStrip(pref, false, false) && ServiceStripFitsAtRest(band, give, grow))
                    return 0;
                stackHeight = 62 + (band ? 44 : 0);
                textBottom = _grid.PlanStripTop - 8;
            }
            int gap = textBottom - (_grid.StatusTop - give + grow) - stackHeight;
            return Math.Max(0, gap / 2);
        }

        /// <summary>
        /// Checks the room the strip would get with the dial at its default drop: text top, plus a
        /// 22-pixel line, an optional 44-pixel band and 32. The room runs to 8 above the plan strip
        /// when the strip is shown, otherwise to TextBottom; a null StripModeForRoom means nothing
        /// fits.
        /// </summary>
        private bool ServiceStripFitsAtRest(bool band, int give, int grow) {
            int textTop = _grid.TextTop + grow + DialDrop(_grid, band) - give;
            int contentBottom = textTop + 22 + (band ? 44 : 0) + 32;
            var stripMode = StripModeForRoom((_stripShown ? _grid.PlanStripTop - 8 : _grid.TextBottom) - contentBottom);
            return stripMode != null;
        }

        /// <summary>
        /// Returns the label from the last SetPlateShown call without recomputing it, or null when
        /// the plate is not wanted.
        /// </summary>
        internal string LocationPlateText {
            get {
                if (_locPlate == null || !PlateWanted()) return null;
                return _locPlate.Label;
            }
        }

        /// <summary>
        /// A null parse result or any exception falls back to the empty catalog or a logged type
        /// name, and the request and seed steps still run. ApplyLocationRequest pushes the restored
        /// choice into the subscription before any fetch.
        /// </summary>
        private void RestoreLocations() {
            try {
                var catalog = ServerLocations.ParseCatalog(AppSettings.LocationsBody) ?? LocationsCatalog.Empty;
                _loc.Restore(AppSettings.ServerLocation, catalog);
            } catch (Exception ex) { AppLog.Write("location_restore_fail " + ex.GetType().Name); }
            ApplyLocationRequest();
            SeedLocationFromCache();
            if (_loc.Choice != null || _loc.Visible)
                AppLog.Write("location restore loc=" + _loc.ChoiceWire
                    + " n=" + _loc.Catalog.Locations.Count.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Remembers the host of the first cached link and the cached location in header form, so
        /// LocationActiveHost has a host before profiles arrive. With no cache or no links the
        /// previous seed stays as it was.
        /// </summary>
        private void SeedLocationFromCache() {
            try {
                var cached = SubscriptionCacheStore.Load();
                var links = SubscriptionCacheStore.ParseLinks(cached);
                if (cached == null || links.Count == 0) return;
                _locSeedHost = links[0].Host;
                _locSeedWire = ServerLocations.HeaderValue(cached.Location);
            } catch (Exception ex) { AppLog.Write("location_seed_fail " + ex.GetType().Name); }
        }
        /// <summary>
        /// Clearing both halves makes the seed branch of LocationActiveHost return null.
        /// </summary>
        private void ForgetLocationSeed() {
            _locSeedHost = null;
            _locSeedWire = null;
        }
        /// <summary>
        /// Passes the requested location as both the request and the current choice, ignores
        /// KeyFor's bool result, and returns the header form of the key location it reports; a null
        /// subscription gives null.
        /// </summary>
        private static string LinksLocationOf(SubscriptionResult subscription) {
            if (subscription == null) return null;
            string keyLocation;
            SubscriptionCacheStore.KeyFor(subscription.RequestedLocation, subscription.Served,
                subscription.RequestedLocation, out keyLocation);
            return ServerLocations.HeaderValue(keyLocation);
        }
        /// <summary>
        /// True only when KeyFor matches the fetched result against the session's current
        /// RequestChoice; a null argument gives false.
        /// </summary>
        internal static bool AnswerForCurrentRequest(SubscriptionResult fetched, LocationSession loc) {
            if (fetched == null || loc == null) return false;
            string keyLocation;
            return SubscriptionCacheStore.KeyFor(fetched.RequestedLocation, fetched.Served,
                loc.RequestChoice, out keyLocation);
        }
        /// <summary>
        /// True only when the served record carries a Fallback value.
        /// </summary>
        private static bool ServedAutoInstead(SubscriptionResult subscription) {
            return subscription != null && subscription.Served != null && subscription.Served.Fallback != null;
        }

        /// <summary>
        /// A notice takes 80, or 106 when it keeps the mode line, plus 36 for the retry button;
        /// keepsLine with retry gives 142.
        /// </summary>
        internal static int LocationNoticeBlock(bool keepsLine) { return keepsLine ? 106 : 80; }
        internal static int LocationNoticeBlock(bool keepsLine, bool retry) {
            return LocationNoticeBlock(keepsLine) + (retry ? 36 : 0);
        }
        /// <summary>
        /// The vertical room from the constant top down to 8 above the plan strip, or to TextBottom
        /// when no tile is shown. The constant top is the button-shifted text top when withButton
        /// is set.
        /// </summary>
        internal static int HeroTextRegion(Grid grid, bool tileShown, bool withButton) {
            int constantTop = withButton ? LocationTextTop(grid) : grid.TextTop;
            return (tileShown ? grid.PlanStripTop - 8 : grid.TextBottom) - constantTop;
        }
        /// <summary>
        /// The button gives way only to a non-zero notice that does not fit under it.
        /// </summary>
        internal static bool LocationButtonYields(Grid grid, bool tileShown, int noticeBlock) {
            return noticeBlock > 0 && HeroTextRegion(grid, tileShown, true) < noticeBlock;
        }
        /// <summary>
        /// Fit is measured with the tile shown and without the button shift.
        /// </summary>
        internal static bool LocationNoticeFits(Grid grid, int noticeBlock) {
            return HeroTextRegion(grid, true, false) >= noticeBlock;
        }

        /// <summary>
        /// An external notice while connected takes precedence at a fixed 80; otherwise the size
        /// comes from the location notice flags, or 0 when nothing is shown.
        /// </summary>
        private int ShownNoticeBlock() {
            if (_extNoticeShown && _state == ConnectionState.Connected) return 80;
            if (_locNoticeShown) return LocationNoticeBlock(_locNoticeKeepsModeLine, _locNoticeRetryShown);
            return 0;
        }

        /// <summary>
        /// With the location visible the dial shrinks by give; otherwise it grows by grow. The drop
        /// is the larger of DialDrop and the centred drop. The return value, grow + drop - give, is
        /// the net shift for content below; missing controls give 0. Bounds are assigned only when
        /// they change, so no relayout is triggered needlessly.
        /// </summary>
        private int LayoutLocationRow() {
            if (_locButton == null || _dial == null || _statusLabel == null) return 0;
            bool showingLocation = _loc.Visible;
            int give = showingLocation ? LocationDialGive(_grid) : 0;
            int grow = showingLocation ? 0 : LocationDialGrow(_grid);
            int drop = DialDrop(_grid, showingLocation);
            drop = Math.Max(drop, CenteredDialDrop(showingLocation, give, grow));
            int side = _grid.DialSize - give + grow;
            var dialBounds = new Rectangle(S((HeroCardWidth - side) / 2), S(HeroDialTop + drop), S(side), S(side));
            if (_dial.Bounds != dialBounds) _dial.Bounds = dialBounds;
            int statusTop = S(_grid.StatusTop - give + grow + drop);
            if (_statusLabel.Top != statusTop) _statusLabel.Top = statusTop;
            // The old button is always hidden here; the plate is what shows the location.
            _locButton.Visible = false;
            return grow + drop - give;
        }
        /// <summary>
        /// Half of the spare air goes above the dial. Without the band the air gains 44 minus grow:
        /// Air 20 and grow 14 give 50, so the drop is 25. Negative air gives 0.
        /// </summary>
        internal static int DialDrop(Grid grid, bool buttonBand) {
            int air = grid.Air + (buttonBand ? 0 : 44 - LocationDialGrow(grid));
            return Math.Max(0, air) / 2;
        }

        /// <summary>
        /// The signature joins flag, label, ping and the switching flag. The View is assigned only
        /// when it changes, and nulling _locButtonSignature elsewhere forces the next assignment.
        /// </summary>
        private void ApplyLocationButtonView() {
            var view = _loc.Button(_state == ConnectionState.Connected,
                _state == ConnectionState.Connecting,
                LocationActiveHost(),
                _locPings);
            string signature = (view.FlagCode ?? "-") + "|" + view.Label + "|"
                + (view.Ms.HasValue ? view.Ms.Value.ToString(CultureInfo.InvariantCulture) : "-") + "|"
                + (view.Switching ? "1" : "0");
            if (signature == _locButtonSignature) return;
            _locButtonSignature = signature;
            _locButton.View = view;
        }

        /// <summary>
        /// The view is applied before reading, so the text is current even while the button is
        /// hidden.
        /// </summary>
        internal string LocationButtonText {
            get {
                if (_locButton == null || !_loc.Visible) return null;
                ApplyLocationButtonView();
                return _locButton.DisplayText;
            }
        }
        /// <summary>
        /// Host priority: the active profile while connected; then, if the loaded profiles belong
        /// to the current request wire, the active profile or the first profile; then the cached
        /// seed host, only when its wire matches; otherwise null. Matching uses string ==, so two
        /// null wires count as equal.
        /// </summary>
        private string LocationActiveHost() {
            VlessLink activeLink = _activeProfile;
            if (_state == ConnectionState.Connected && activeLink != null) return activeLink.Host;
            string requestWire = _loc.RequestWire;
            List<VlessLink> profiles = _profiles;
            if (_profilesLocation == requestWire) {
                if (activeLink != null) return activeLink.Host;
                if (profiles != null && profiles.Count > 0) return profiles[0].Host;
            }
            if (_locSeedWire != requestWire) return null;
            return _locSeedHost;
        }

        /// <summary>
        /// The auto offer needs Error with a concrete, unsubstituted choice and none of the
        /// account, device-limit, support, manual-key or local-cause errors. Any _errorFix must be
        /// a plain Retry without a machine cause.
        /// </summary>
        private bool LocationAutoWanted() {
            return _state == ConnectionState.Error && !_accountClosedHero && _loc.Choice != null && !_loc.Substituted
                && !_errorNeedsSubscription && !_errorDeviceLimit && !_errorSupport && !_errorManualKeyDead && !_errorLocalCause
                && (_errorFix == null || _errorFix.Fix == TunnelFixKind.Retry && !_errorFix.MachineCause);
        }

        internal bool LocationAutoButtonWanted { get { return LocationAutoWanted(); } }
        /// <summary>
        /// A notice is considered only while Connected or Disconnected, and never for the
        /// account-closed hero.
        /// </summary>
        private bool LocationNoticeWanted() {
            if (_locNotice == null || _accountClosedHero) return false;
            if (_state != ConnectionState.Connected && _state != ConnectionState.Disconnected) return false;
            return CurrentLocationNotice() != null;
        }
        private LocationNotice CurrentLocationNotice() {
            return _loc.NoticeFor(_state == ConnectionState.Connected, LocationActiveHost());
        }
        /// <summary>
        /// Hiding first clears any earlier notice state; the retry action is offered only for a
        /// substituted location. The modeLineWarns argument does not affect the result.
        /// </summary>
        private void ApplyLocationNotice(bool modeLineWarns) {
            HideLocationNotice();
            if (!LocationNoticeWanted()) return;
            var notice = CurrentLocationNotice();
            ShowLocationNotice(true, notice != null && notice.Substituted);
        }
        /// <summary>
        /// Builds the HomeNotice candidate and full text and sets the flags read by
        /// ShownNoticeBlock and the accessors; it does not make _locNotice visible itself. A null
        /// notice clears everything instead.
        /// </summary>
        private void ShowLocationNotice(bool keepsLine, bool retry) {
            var notice = CurrentLocationNotice();
            if (notice == null) { HideLocationNotice(); return; }
            string name = LocationName(notice.Code);
            string servedName = notice.ServedCode == null ? null : LocationName(notice.ServedCode);
            HomeNotice hn;
            // For a substitution, the retry button text and body come from LocationFallbackPolicy,
            // and the action label is attached only when retry is requested.
            if (notice.Substituted) {
                _locRetryButton.Text = LocationFallbackPolicy.ActionText(name);
                _locNoticeFullText = LocationFallbackPolicy.NoticeText(name, servedName);
                string detailTitle = string.Format(CultureInfo.InvariantCulture, LocationNotAnsweringFormat, name);
                hn = new HomeNotice {
                    Kind = HomeNoticeKind.Location, Glyph = LineIcons.Glyph.MapPin, Tone = GlyphTone.Brand,
                    Title = detailTitle, DialogTitle = HomeNoticeTexts.BalancedTitle(detailTitle, "сейчас"), Body = _locNoticeFullText,
                    ActionLabel = retry ? _locRetryButton.Text : null
                };
            } else {
                // Without a substitution, the title and both hints depend on whether the location
                // was dropped or fell back, and the full text joins all three.
                string detailTitle = string.Format(CultureInfo.InvariantCulture, notice.Dropped ? LocationDroppedTitleFormat : LocationFallbackTitleFormat, name);
                string info = notice.Dropped ? LocationDroppedHint : LocationFallbackHint;
                string secondInfo = notice.Dropped ? LocationDroppedHintSecond : LocationFallbackHintSecond;
                _locNoticeFullText = detailTitle + " " + info + " " + secondInfo;
                hn = new HomeNotice {
                    Kind = HomeNoticeKind.Location, Glyph = LineIcons.Glyph.MapPin, Tone = GlyphTone.Brand,
                    Title = detailTitle, DialogTitle = HomeNoticeTexts.BalancedTitle(detailTitle, notice.Dropped ? "больше" : "сейчас"), Body = info + " " + secondInfo
                };
            }
            _locNoticeCandidate = hn;
            _locNoticeShown = true;
            _locNoticeKeepsModeLine = keepsLine;
            // The retry flag stays false unless the notice really is a substitution, whatever the
            // caller asked for.
            _locNoticeRetryShown = retry && notice.Substituted;
        }
        /// <summary>
        /// Resets every notice flag and text, then hides both controls; the null checks allow a
        /// call before BuildLocationControls.
        /// </summary>
        private void HideLocationNotice() {
            _locNoticeShown = false;
            _locNoticeKeepsModeLine = false;
            _locNoticeRetryShown = false;
            _locNoticeCandidate = null;
            _locNoticeFullText = null;
            if (_locNotice != null) _locNotice.Visible = false;
            if (_locRetryButton != null) _locRetryButton.Visible = false;
        }
        internal string LocationRetryButtonText {
            get { return _locNoticeRetryShown && _locRetryButton != null ? _locRetryButton.Text : null; }
        }
        internal string LocationNoticeText { get { return _locNoticeShown ? _locNoticeFullText : null; } }
        internal bool LocationNoticeShown { get { return _locNoticeShown; } }
        /// <summary>
        /// Reports the plate policy, not _locButton.Visible, which LayoutLocationRow always sets to
        /// false.
        /// </summary>
        internal bool LocationButtonShown { get { return _locButton != null && PlateWanted(); } }
        internal bool LocationNoticeKeepsModeLine { get { return _locNoticeShown && _locNoticeKeepsModeLine; } }

        /// <summary>
        /// Returns the height used, 26 (a 22-pixel line plus a gap), or 0 when hidden;
        /// LocationErrorLineHeight must return the same numbers.
        /// </summary>
        private int LayoutLocationErrorLine(int designTop, int left, int width) {
            if (_locErrorLine == null) return 0;
            bool show = LocationAutoWanted();
            _locErrorLine.Visible = show;
            if (!show) return 0;
            _locErrorLine.Text = string.Format(CultureInfo.InvariantCulture, LocationNotAnsweringFormat, LocationName(_loc.Choice));
            _locErrorLine.SetBounds(S(left), S(designTop), S(width), S(22));
            return 26;
        }
        internal string LocationErrorLineText {
            get { return LocationAutoWanted() && _locErrorLine != null ? _locErrorLine.Text : null; }
        }
        private int LocationErrorLineHeight() {
            if (_locErrorLine == null || !LocationAutoWanted()) return 0;
            return 26;
        }

        /// <summary>
        /// The dismissal is stored in the session, then the mode line is rebuilt so the notice
        /// disappears.
        /// </summary>
        private void DismissLocationNotice() {
            _loc.DismissNotice();
            AppLog.Write("location notice dismissed");
            UpdateModeLine();
        }
        /// <summary>
        /// The name comes from the catalog first, then the country-name table, then the upper-cased
        /// code; a null code with no match gives an empty string.
        /// </summary>
        private string LocationName(string code) {
            var known = _loc.Catalog.ByCode(code);
            if (known != null) return known.NameRu;
            return LocationCountryNames.NameOf(code) ?? (code ?? string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Any state other than Connected hides the notice; on Disconnected, a notice that would
        /// apply offline triggers a mode-line update on the UI thread. Disconnected and Error end
        /// the session's connection and stop the retry timer. Connecting returns after hiding.
        /// </summary>
        private void OnLocationStateChanged(ConnectionState state) {
            if (state != ConnectionState.Connected) {
                HideLocationNotice();
                if (state == ConnectionState.Disconnected && _loc.NoticeFor(false) != null)
                    OnUi(() => UpdateModeLine());
            }
            if (state == ConnectionState.Error) WriteLocationSubstitutionReport(false);
            if (state == ConnectionState.Disconnected || state == ConnectionState.Error) {
                _loc.ConnectionEnded();
                CancelLocationFallbackRetry();
                return;
            }
            if (state != ConnectionState.Connected || _demo) return;
            WriteLocationSubstitutionReport(true);
            // When the session has a pending reconnect, the reconnect runs on the UI thread and
            // only if the connection is still up by then.
            if (_loc.ConsumeReconnectOnConnected()) {
                AppLog.Write("location: доводим смену страны переподключением ("
                    + _loc.ChoiceWire + ")");
                OnUi(() => { if (_state == ConnectionState.Connected) BeginConnect(); });
                return;
            }
            // Pings are scheduled when none have been measured yet or the network generation moved
            // on since the last measurement, and only if the catalog has nodes.
            if (_locPings == null || _locPingsNetworkGen != _locNetworkGen)
            {
                if (_loc.Catalog.HasNodes)
                    ScheduleLocationPing("подключение");
            }
        }
        private void WriteLocationSubstitutionReport(bool connected) {
            if (_demo) return;
            // The report is taken out of the session, so each report is logged at most once; null
            // means there is nothing to log.
            string report = _loc.TakeSubstitutionReport(connected, connected ? LocationActiveHost() : null);
            if (report != null) AppLog.Write(report);
        }
        /// <summary>
        /// Debounce: one lazily created 5-second timer is restarted by each call, and the last
        /// source wins, so a burst of calls ends in one measurement.
        /// </summary>
        private void ScheduleLocationPing(string source) {
            if (_demo || _shutdownStarted) return;
            if (_locPingSettleTimer == null)
            {
                _locPingSettleTimer = new System.Windows.Forms.Timer { Interval = 5000 };
                _locPingSettleTimer.Tick += (a, b) => {
                    _locPingSettleTimer.Stop();
                    MeasureLocationPings(_locPingSettleSource ?? "подключение", true);
                };
            }
            _locPingSettleSource = source;
            _locPingSettleTimer.Stop();
            _locPingSettleTimer.Start();
        }
        private void OnLocationNetworkChanged()
        {
            if (_demo || !_loc.Catalog.HasNodes) return;
            // Bumping the generation also makes the next Connected transition re-ping.
            _locNetworkGen++;
            ScheduleLocationPing("сеть");
        }
        /// <summary>
        /// priorWire is captured before Select changes the choice, for the log. Ignored returns at
        /// once, RetryNow probes straight away, and RetryChoice ends the substitution instead of
        /// switching.
        /// </summary>
        private void SelectLocation(string code, string source) {
            bool isConnectedNow = _state == ConnectionState.Connected;
            bool isConnectingNow = _state == ConnectionState.Connecting;
            string priorWire = _loc.ChoiceWire;
            var result = _loc.Select(code, isConnectedNow, isConnectingNow);
            if (result == LocationSelectResult.Ignored) return;
            if (result == LocationSelectResult.RetryNow) {
                AppLog.Write("location select " + _loc.ChoiceWire + " повторно — пробуем сейчас src=" + source);
                LocationProbe("повтор");
                return;
            }
            if (result == LocationSelectResult.RetryChoice) { RetryChosenLocation(source); return; }

            PersistLocationChoice();
            CancelLocationFallbackRetry();
            AppLog.Write("location select " + _loc.ChoiceWire + " (было " + priorWire + ") src=" + source);
            NoteUiClick("location_select", "home", new Dictionary<string, string> { { "loc", _loc.ChoiceWire } });
            // Clearing the signature forces the button view to refresh with the new choice.
            _locButtonSignature = null;
            UpdateModeLine();
            if (isConnectedNow && !_demo) BeginConnect();
        }
        /// <summary>
        /// The request is applied even in demo; only the settings write is skipped, and a failed
        /// save is logged.
        /// </summary>
        private void PersistLocationChoice() {
            ApplyLocationRequest();
            if (_demo) return;
            try { AppSettings.ServerLocation = _loc.Choice; }
            catch (Exception ex) { AppLog.Write("location_save_fail " + ex.GetType().Name); }
        }
        /// <summary>
        /// RequestChoice, not Choice, is pushed, because during a substitution the session asks for
        /// a different location than the one chosen.
        /// </summary>
        private void ApplyLocationRequest() {
            _subscription.Location = _loc.RequestChoice;
            if (!_demo) SubscriptionCacheStore.ConnectLocation = _loc.RequestChoice;
        }
        /// <summary>
        /// Nothing happens for a stale epoch. If the choice changed since the failure, or the
        /// session refuses the substitution, the original failure is reported on the UI thread and
        /// cardLine is logged when given.
        /// </summary>
        private void SubstituteLocationOrFail(int epoch, string choiceWire, string reason, string source,
            string failText, string cardLine) {
            if (IsStale(epoch)) return;
            if (_loc.ChoiceWire != choiceWire || !_loc.BeginSubstitution(reason)) {
                AppLog.Write("location_fallback skip=changed from=" + choiceWire
                    + " now=" + _loc.ChoiceWire);
                if (cardLine != null) AppLog.Write(cardLine);
                FailOnUi(failText, false, null, false);
                return;
            }
            ApplyLocationRequest();
            CancelLocationFallbackRetry();
            _locButtonSignature = null;
            AppLog.Write("location_fallback start from=" + choiceWire + " to=auto reason=" + reason
                + " src=" + (source ?? "manual"));
            // The by-hand flag and epoch are read before BeginConnect. If the epoch did not
            // advance while the state is still Connecting, the state is set back to Disconnected.
            bool byHand = _connectByHand;
            int begun = _connectEpoch;
            BeginConnect(source, byHand, true);
            if (_connectEpoch == begun && _state == ConnectionState.Connecting)
                SetState(ConnectionState.Disconnected, "Отключено");
        }
        /// <summary>
        /// Reconnects only if the session agreed to end the substitution and the tunnel was up.
        /// </summary>
        private void RetryChosenLocation(string source) {
            bool isConnectedNow = _state == ConnectionState.Connected;
            if (!EndLocationSubstitution("retry_" + source, isConnectedNow, _state == ConnectionState.Connecting)) return;
            _locButtonSignature = null;
            UpdateModeLine();
            if (isConnectedNow && !_demo) BeginConnect();
        }
        /// <summary>
        /// This overload reports neither a running tunnel nor a connection in progress.
        /// </summary>
        private bool EndLocationSubstitution(string why) { return EndLocationSubstitution(why, false, false); }
        private bool EndLocationSubstitution(string why, bool tunnelUp, bool connecting) {
            if (!_loc.EndSubstitution(tunnelUp, connecting)) return false;
            ApplyLocationRequest();
            AppLog.Write("location_fallback end loc=" + _loc.ChoiceWire + " why=" + why);
            return true;
        }
        /// <summary>
        /// A null code selects automatic location; a manual connect follows except in demo.
        /// </summary>
        private void ConnectViaAutoLocation() {
            NoteUiClick("location_via_auto", "home");
            SelectLocation(null, "error");
            if (!_demo) ConnectByHand();
        }

        /// <summary>
        /// Served and requested are read before the hop to the UI thread; results without a
        /// requested location are ignored.
        /// </summary>
        private void NoteSubscriptionLocation(SubscriptionResult subscription) {
            if (subscription == null || subscription.RequestedLocation == null) return;
            var served = subscription.Served;
            var requested = subscription.RequestedLocation;
            OnUi(() => ApplyServedLocation(served, requested, "подписка"));
        }
        /// <summary>
        /// wasFallback is a snapshot taken before NoteServed, so the fallback is logged only when
        /// its kind or code changes. A stale result means the answer was for an earlier choice and
        /// changes nothing.
        /// </summary>
        private LocationServedResult ApplyServedLocation(ServedLocation served, string requested, string source) {
            var wasFallback = _loc.Served;
            var result = _loc.NoteServed(served, requested);
            if (result.Stale) {
                AppLog.Write("location served под прежний выбор (" + requested
                    + ") — жду ответ под " + _loc.ChoiceWire);
                return result;
            }
            if (served.Fallback != null) {
                if (wasFallback.Fallback != served.Fallback || wasFallback.Code != served.Code) {
                    AppLog.Write("location fallback " + served.Fallback + " requested=" + requested
                        + " served=" + (served.Code ?? "?"));
                }
            }
            // DroppedToAuto means the server did not know the code: the reset choice is persisted
            // and any retry stops. RetryIn arms a retry for the current choice; otherwise the
            // timer is cancelled.
            if (result.DroppedToAuto != null) {
                AppLog.Write("location " + result.DroppedToAuto + " сервер не знает (unknown) — выбор сброшен на auto");
                PersistLocationChoice();
                CancelLocationFallbackRetry();
            } else if (result.RetryIn.HasValue) {
                ScheduleLocationFallbackRetry(result.RetryIn.Value, _loc.Choice);
            }
            else CancelLocationFallbackRetry();
            _locButtonSignature = null;
            UpdateModeLine();
            PushLocationPicker();
            // The catalog refresh is requested every time and decides for itself whether it is
            // due.
            RefreshLocationsAsync(source, open: false);
            return result;
        }
        /// <summary>
        /// Any previous timer is stopped and disposed before a new one replaces it. The interval is
        /// clamped to between 1000 ms and int.MaxValue, so 0.3 s becomes 1000 ms. Each Tick stops
        /// the timer, so it fires once.
        /// </summary>
        private void ScheduleLocationFallbackRetry(TimeSpan delay, string code) {
            if (_demo || _shutdownStarted) return;
            if (_locFallbackTimer != null) { _locFallbackTimer.Stop(); _locFallbackTimer.Dispose(); }
            var timer = new System.Windows.Forms.Timer {
                Interval = (int)Math.Min(int.MaxValue, Math.Max(1000, delay.TotalMilliseconds))
            };
            _locFallbackTimer = timer;
            string captured = code;
            timer.Tick += (a, b) => {
                timer.Stop();
                if (_shutdownStarted) return;
                // The retry is abandoned if the fallback no longer applies to the captured code.
                // When not connected, or a probe is already running, it is rearmed with the next
                // delay instead.
                if (!_loc.FallbackStillFor(captured)) return;
                if (_state != ConnectionState.Connected || _locProbeBusy) {
                    RearmLocationFallbackRetry(captured, _locProbeBusy ? "проба занята" : "переход");
                    return;
                }
                LocationProbe("подмена");
            };
            _locFallbackTimer.Start();
            AppLog.Write("location " + code + " выдан через auto — повтор через "
                + ((int)delay.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " с");
        }
        /// <summary>
        /// Rearms only while the fallback still applies to this code and the state is Connected or
        /// Connecting; the delay comes from the session's NextFallbackRetry.
        /// </summary>
        private void RearmLocationFallbackRetry(string code, string why) {
            if (_demo || _shutdownStarted || !_loc.FallbackStillFor(code)) return;
            if (_state != ConnectionState.Connected && _state != ConnectionState.Connecting) return;
            AppLog.Write("location повтор подмены не дошёл до ответа (" + why + ") — следующий");
            ScheduleLocationFallbackRetry(_loc.NextFallbackRetry(), code);
        }
        /// <summary>
        /// Only stops the timer; disposal happens when ScheduleLocationFallbackRetry replaces it.
        /// </summary>
        private void CancelLocationFallbackRetry() {
            if (_locFallbackTimer != null) _locFallbackTimer.Stop();
        }

        /// <summary>
        /// _locProbeBusy allows one probe at a time and is cleared on the UI thread. The account
        /// epoch is captured so no fetch happens after an account change. An empty answer rearms
        /// the retry.
        /// </summary>
        private void LocationProbe(string source) {
            if (_demo || _shutdownStarted || _teardownActive || _locProbeBusy || _state != ConnectionState.Connected) return;
            _locProbeBusy = true;
            int accountEpoch = CurrentAccountEpoch();
            string code = _loc.Choice;
            ThreadPool.QueueUserWorkItem(delegate {
                SubscriptionResult fetched = null;
                try {
                    string sub = EnsureAccountAndSubUrl(new TrialAsk(), accountEpoch);
                    if (!string.IsNullOrEmpty(sub) && IsAccountEpochCurrent(accountEpoch))
                        fetched = _subscription.Fetch(sub);
                } catch (Exception ex) {
                    AppLog.Write("location probe fail " + ex.GetType().Name + " src=" + source);
                }
                var captured = fetched;
                OnUi(() => {
                    _locProbeBusy = false;
                    if (_shutdownStarted) return;
                    if (captured == null || captured.RequestedLocation == null) {
                        RearmLocationFallbackRetry(code, "нет ответа");
                        return;
                    }
                    // FellBack(true) is read before the answer is applied. A reconnect follows
                    // only if it returned true, the tunnel is up, the choice is concrete, the
                    // answer is not a fallback and has profiles.
                    bool servedChanged = _loc.FellBack(true);
                    if (ApplyServedLocation(captured.Served, captured.RequestedLocation, source).Stale) return;
                    if (servedChanged && _state == ConnectionState.Connected && _loc.Choice != null
                        && captured.Served.Fallback == null && captured.Profiles.Count > 0)
                    {
                        AppLog.Write("location " + _loc.ChoiceWire
                            + " снова выдаётся — переподключаемся src=" + source);
                        BeginConnect("auto");
                    }
                });
            });
        }
        /// <summary>
        /// A new client is built for each refresh, with the device id and app tag.
        /// </summary>
        private LocationsApi NewLocationsApi() {
            return new LocationsApi("https://sylevik.example", _deviceId, AppSettings.AppTag, 20000);
        }
        /// <summary>
        /// _locCatalogFetching allows one fetch at a time. Without a device id, the earliest
        /// pending source is kept for OnLocationsDeviceIdReady to replay. The schedule decides
        /// whether a fetch is due, and a session change relabels the source.
        /// </summary>
        private void RefreshLocationsAsync(string source, bool open) {
            if (_demo || _shutdownStarted || _locCatalogFetching) return;
            if (!HasDeviceId) {
                _locCatalogAfterHwid = _locCatalogAfterHwid ?? source;
                return;
            }
            string token = CachedToken();
            DateTime now = DateTime.UtcNow;
            if (!_locCatalogSchedule.Due(token, now, open)) return;
            if (_locCatalogSchedule.SessionChanged(token)) source = "сессия";
            _locCatalogFetching = true;
            var api = NewLocationsApi();
            ThreadPool.QueueUserWorkItem(delegate {
                LocationsCatalog catalog = null;
                string body = null;
                try { catalog = api.Fetch(token, ref body); }
                catch (Exception ex) {
                    // ThreadAbortException is rethrown; any other error is only logged and leaves
                    // catalog null.
                    if (ex is ThreadAbortException) throw;
                    AppLog.Write("locations_fetch_fail " + ex.GetType().Name + " src=" + source);
                }
                var fetched = catalog;
                var fetchedBody = body;
                OnUi(() => {
                    _locCatalogFetching = false;
                    if (_shutdownStarted) return;
                    // Success applies the catalog together with its raw body; failure is recorded
                    // against the token as read at that moment, and the picker is refreshed.
                    if (fetched != null) ApplyLocationsCatalog(fetched, fetchedBody, source);
                    else {
                        _locCatalogSchedule.NoteFailure(CachedToken(), DateTime.UtcNow);
                        PushLocationPicker();
                    }
                });
            });
        }
        /// <summary>
        /// Replays the deferred refresh once and clears the marker, so a second call does nothing.
        /// </summary>
        private void OnLocationsDeviceIdReady() {
            string source = _locCatalogAfterHwid;
            if (source == null || !HasDeviceId) return;
            _locCatalogAfterHwid = null;
            OnUi(() => RefreshLocationsAsync(source, open: false));
        }
        /// <summary>
        /// Refreshes only when the schedule sees a different session token.
        /// </summary>
        private void CheckLocationsSession() {
            if (_demo || !_locCatalogSchedule.SessionChanged(CachedToken())) return;
            RefreshLocationsAsync("сессия", open: false);
        }
    }
}
