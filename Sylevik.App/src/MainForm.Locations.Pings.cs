/*
 * Handles the country (location) catalog, the ping rounds to country entry nodes, the picker UI,
 * preview scenarios and the sign-in barrier notes. A fetched catalog is applied to _loc and
 * persisted. Ping rounds run on the thread pool and come back through OnUi, where they are
 * accepted only if connection state, connect epoch and network generation are unchanged. Accepted
 * rounds feed the picker model and a throttled server report. The sign-in notes are the signed-out
 * reason, departed email hash, revoke context and new-account flag. They live in fields guarded by
 * _accountSessionLock and are mirrored to AppSettings. They are loaded at start, raised by server
 * refusals or revocation, and consulted when registering or checking a payment email decides
 * whether a new account is created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Applies the catalog to _loc first and only then persists the raw body, so a failed save
        /// leaves the new catalog active for this run. It then reacts to the two outcomes
        /// ApplyCatalog reports: a chosen country that vanished, or one that became available
        /// again. It finishes by refreshing the UI and requesting a non-forced ping round.
        /// </summary>
        private void ApplyLocationsCatalog(LocationsCatalog catalog, string body, string source)
        {
            // Visibility is sampled before ApplyCatalog so the log below records only an actual
            // show/hide change of the location button.
            var was = _loc.Visible;
            // A non-null return is the code of the previous choice that the new catalog lacks;
            // reavailable reports that the current choice is usable again.
            string dropped = _loc.ApplyCatalog(catalog, out bool reavailable);
            try
            {
                // An empty catalog stores null rather than its body, so an empty answer also
                // clears the saved copy.
                AppSettings.LocationsBody = catalog.IsEmpty ? null : body;
            }
            catch (Exception saveError)
            {
                // Only the exception type is logged; nothing is retried.
                AppLog.Write("location_catalog_save_fail " + saveError.GetType().Name);
            }
            AppLog.Write("locations ok n=" + catalog.Locations.Count.ToString(CultureInfo.InvariantCulture) +
                " request=" + (catalog.RequestEnabled ? "1" : "0") + " nodes=" + (catalog.HasNodes ? "1" : "0") +
                " src=" + source);
            if (was != _loc.Visible) AppLog.Write("location_button " + (_loc.Visible ? "shown" : "hidden"));
            // The dropped choice is persisted and any pending fallback retry is cancelled. A
            // reconnect through "auto" happens only when connected and the live link was made for
            // the dropped code; otherwise the current connection is left alone.
            if (dropped != null)
            {
                AppLog.Write("location " + dropped + " нет в каталоге — выбор сброшен на auto");
                PersistLocationChoice();
                CancelLocationFallbackRetry();
                if (_state == ConnectionState.Connected && _loc.LinksChoice == dropped) BeginConnect("auto");
            }
            else if (reavailable && _state == ConnectionState.Connected)
            {
                // Reavailability matters only while connected; the probe re-reads the subscription
                // so the returning country can be used.
                AppLog.Write("location " + _loc.ChoiceWire + " снова доступна — перечитываю подписку");
                LocationProbe("вернулась");
            }
            _locButtonSignature = null; UpdateModeLine(); UpdateCounters();
            PushLocationPicker();
            // Not forced: LocationPolicy.PingDue decides whether a round is due after the last
            // attempt.
            MeasureLocationPings(source, false);
        }

        // Замер пингов: TCP-connect ко входам стран. У работающего VPN замер в обход туннеля.
        private void MeasureLocationPings(string source, bool force)
        {
            // No round in demo mode, during shutdown or teardown, or when the catalog lists no
            // nodes to dial.
            if (_demo || _shutdownStarted || _teardownActive || !_loc.Catalog.HasNodes) return;
            // Single-flight: while a round is running, only the latest source is kept and force is
            // OR-ed in, so a forced request is never downgraded by a later unforced one.
            // RunPendingLocationPing replays it once the round finishes.
            if (_locPingBusy) { _locPingPendingSource = source; _locPingPendingForce |= force; return; }
            var state = _state;
            bool bypass;
            switch (state)
            {
                // Connected means the tunnel is up, so the round is measured in bypass mode,
                // around the tunnel.
                case ConnectionState.Connected: bypass = true; break;
                case ConnectionState.Disconnected:
                case ConnectionState.Error: bypass = false; break;
                // Transitional states return before the attempt is stamped, so they do not use up
                // the throttle window.
                default: return; // в переходах туннель не поднят
            }
            var now = DateTime.UtcNow;
            if (!LocationPolicy.PingDue(_locPingTriedUtc, now, force)) return;
            // The attempt is stamped before the work starts, so calls during the window are
            // skipped even if this round later fails; AcceptLocationPings resets the stamp to null
            // when it discards a stale round.
            _locPingTriedUtc = now;
            _locPingBusy = true;
            // Snapshots taken on the UI thread; AcceptLocationPings compares them with the live
            // values to detect connects, disconnects or network changes that happened during
            // measurement.
            int epoch = _connectEpoch;
            int networkGen = _locNetworkGen;
            var locations = _loc.Catalog.Locations;
            // A host is passed to Measure only in bypass mode, taken from the active profile, and
            // stays null when there is none.
            var must = bypass ? _activeProfile?.Host : null;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                PingRound round = null;
                Exception failure = null;
                // Any exception is captured and carried to the UI thread, where it is logged,
                // instead of escaping on a pool thread.
                try { round = new LocationPinger(null, null, null, new BypassNameResolver(DohResolver.Resolve)).Measure(locations, bypass, DateTime.UtcNow, must); }
                catch (Exception error) { failure = error; }
                OnUi(new MethodInvoker(() =>
                {
                    // The busy flag is cleared on the UI thread before acceptance, and the finally
                    // block runs the pending request even if acceptance throws.
                    _locPingBusy = false;
                    try { AcceptLocationPings(round, failure, state, epoch, networkGen, bypass, source, force); }
                    finally { RunPendingLocationPing(); }
                }));
            });
        }

        /// <summary>
        /// Gates a finished round in a fixed order: shutdown, failure, state or epoch change,
        /// network change, empty round. Only a round passing all of them replaces _locPings and
        /// updates the UI. A state or epoch mismatch is checked before the network generation, so a
        /// round that hit both gets no rescheduled ping.
        /// </summary>
        private void AcceptLocationPings(PingRound round, Exception failure,
            ConnectionState state, int epoch, int networkGen, bool bypass, string source, bool force)
        {
            if (_shutdownStarted) return;
            if (failure != null) { AppLog.Write("loc_ping fail " + failure.GetType().Name + " src=" + source); return; }
            if (_state != state || _connectEpoch != epoch)
            { // сеть не сменилась (тот же state), пинг устарел из-за connect/disconnect:
                // Reset to null, the value before any attempt, so the next trigger is not held
                // back by a round that was thrown away.
                _locPingTriedUtc = null;
                AppLog.Write("loc_ping skip: состояние сменилось src=" + source);
                return;
            }
            if (_locNetworkGen != networkGen)
            { // пинг прошлой сети: размерил бы плитки не той картой.
                _locPingTriedUtc = null;
                AppLog.Write("loc_ping skip: сеть сменилась src=" + source);
                // Unlike the state case, a network change schedules a fresh round at once, because
                // the tiles would otherwise keep pings from the previous network.
                ScheduleLocationPing("сеть");
                return;
            }
            string mode = bypass ? "on" : "off";
            // A null round leaves the previous _locPings in place.
            if (round == null) { AppLog.Write("loc_ping none vpn=" + mode + " src=" + source); return; }
            _locPings = round;
            // The network generation is stored with the round so later code can tell which network
            // these pings were measured on.
            _locPingsNetworkGen = networkGen;
            // Path and DNS details are appended to the log line only when the round provides them.
            string route = round.PathWire, dns = round.ReDnsWire;
            AppLog.Write("loc_ping " + round.Wire + " vpn=" + mode +
                (route == null ? string.Empty : " " + route) + (dns == null ? string.Empty : " " + dns) +
                " src=" + source);
            _locButtonSignature = null; UpdateCounters(); PushLocationPicker();
            // Reporting gets the round only after it is stored; force is passed on to the report
            // throttle.
            ReportLocationPings(round, force);
        }

        /// <summary>
        /// The slot is emptied before calling MeasureLocationPings; that call may return early or
        /// be refused as busy, and a refused call refills the slot itself.
        /// </summary>
        private void RunPendingLocationPing()
        {
            string source = _locPingPendingSource;
            if (source == null) return;
            bool force = _locPingPendingForce;
            _locPingPendingSource = null; _locPingPendingForce = false;
            MeasureLocationPings(source, force);
        }

        /// <summary>
        /// Sends the round to the server only with a non-empty token, a device id and no shutdown.
        /// ReportDue weighs the last send time, the mute deadline, force and the round's report
        /// count. The send time is stamped before the request, so a failed send also counts toward
        /// the interval.
        /// </summary>
        private void ReportLocationPings(PingRound round, bool force)
        {
            var token = CachedToken();
            if (string.IsNullOrEmpty(token) || !HasDeviceId || _shutdownStarted) return;
            var now = DateTime.UtcNow;
            if (!LocationPolicy.ReportDue(now, _locReportAtUtc, _locReportMuteUntilUtc, force, round.ReportCount)) return;
            _locReportAtUtc = now;
            // JSON and API client are built on the UI thread; only the network call runs on the
            // pool.
            string json = round.ToReportJson();
            var api = NewLocationsApi();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                LocationPingReportResult result = api.ReportPings(token, json);
                OnUi(new MethodInvoker(() =>
                {
                    if (result.Ok) { AppLog.Write("loc_ping report ok"); return; }
                    // A failed report may return a mute span that pushes back later reports. The
                    // log shows it in whole minutes, truncated: a 150.5-minute span logs
                    // "mute=150m".
                    var mute = LocationPolicy.ReportMute(result);
                    if (mute != null) _locReportMuteUntilUtc = DateTime.UtcNow + mute.Value;
                    AppLog.Write("loc_ping report " + result.Code + (mute == null ? string.Empty :
                        " mute=" + ((int)mute.Value.TotalMinutes).ToString(CultureInfo.InvariantCulture) + "m"));
                }));
            });
        }

        // ---- форма страны (location-picker, location-de и состояния запроса) ----

        private LocationPickerModel LocationPickerModelNow()
        {
            // Builds a fresh snapshot each call. AutoNowCode is filled only when no explicit
            // country is chosen, from the country of the active host. CanRequest needs the catalog
            // to allow requests and a non-empty token; in demo mode the token is a fixed
            // placeholder, so the request form stays reachable.
            var catalog = _loc.Catalog;
            var token = _demo ? "preview" : CachedToken();
            return new LocationPickerModel
            {
                Catalog = catalog,
                Choice = _loc.Choice,
                Pings = _locPings,
                AutoNowCode = _loc.Choice == null ? _loc.CountryOfHost(LocationActiveHost()) : null,
                CanRequest = catalog.RequestEnabled && !string.IsNullOrEmpty(token)
            };
        }

        /// <summary>
        /// Opens the modal picker after logging the click. When a picker form is already attached
        /// or open, it returns without another refresh, ping or dialog. Otherwise it starts a
        /// forced catalog refresh and a non-forced ping round, whose results reach the open dialog
        /// through PushLocationPicker.
        /// </summary>
        private void OpenLocationPicker()
        {
            NoteUiClick("location_open", "home");
            if (_locationForm != null) return;
            RefreshLocationsAsync("окно", true);
            MeasureLocationPings("окно", false);
            ShowLocationDialog(null);
        }

        private void ShowLocationDialog(string previewState)
        {
            var model = LocationPickerModelNow();
            // Demo mode builds a preview dialog for the given state; the real dialog gets the
            // request sender, the preview one does not.
            using (var dialog = _demo ? LocationDialog.CreateForPreview(previewState, model) : new LocationDialog(model))
            {
                var form = dialog.Picker;
                string chosen = null; bool picked = false;
                form.LocationChosen += (_, e) => { picked = true; chosen = e.Code; };
                if (!_demo) form.RequestSender = SendLocationRequest;
                _locationForm = form;
                // ShowDialogShell blocks until the dialog closes; the finally block clears
                // _locationForm only if it still points to this form, so a form attached meanwhile
                // is not detached.
                try { ShowDialogShell(dialog); }
                finally
                {
                    if (ReferenceEquals(_locationForm, form)) _locationForm = null;
                }
                // The selection is applied after the dialog is closed, never from inside the event
                // handler.
                if (picked) SelectLocation(chosen, "picker");
            }
        }

        /// <summary>
        /// Embeds the picker as a section instead of a dialog. Choices are routed through OnUi to
        /// SelectLocation. The detach callback clears _locationForm only if it still refers to this
        /// form.
        /// </summary>
        private void AttachLocationPicker()
        {
            var form = _demo ? LocationForm.CreateForPreview(string.Empty, LocationPickerModelNow()) : new LocationForm(LocationPickerModelNow());
            form.LocationChosen += (_, e) => { var code = e.Code; OnUi(new MethodInvoker(() => SelectLocation(code, "picker"))); };
            if (!_demo) form.RequestSender = SendLocationRequest;
            _locationForm = form;
            AttachSection(form, () => { if (ReferenceEquals(_locationForm, form)) _locationForm = null; });
        }

        private void PushLocationPicker()
        {
            var form = _locationForm;
            // Skipped when no picker is open or the form is already disposed; otherwise the form
            // receives a fresh model snapshot.
            if (form != null && !form.IsDisposed) form.UpdateModel(LocationPickerModelNow());
        }

        /// <summary>
        /// Installed as the form's RequestSender. Without a device id it returns Unavailable
        /// without contacting the server. Otherwise the API call is synchronous and its outcome is
        /// returned to the form. The log and the click note use the normalized code, "-" when
        /// absent. The click note always carries result, and carries code and kind only when
        /// present; it is posted through OnUi.
        /// </summary>
        private LocationRequestOutcome SendLocationRequest(LocationRequest request)
        {
            if (!HasDeviceId)
            {
                AppLog.Write("location_request unavailable reply=no_hwid");
                return LocationRequestOutcome.Unavailable;
            }
            string reply;
            LocationRequestOutcome outcome = NewLocationsApi().Request(CachedToken(), request, out reply);
            string code = ServerLocations.NormalizeCode(request.Code);
            AppLog.Write("location_request " + OutcomeWire(outcome) + " code=" + (code ?? "-") +
                " kind=" + (request.Kind == null ? "-" : LocationRequest.Wire(request.Kind.Value)) +
                " reply=" + reply);
            var extra = new Dictionary<string, string> { { "result", OutcomeWire(outcome) } };
            if (code != null) extra["code"] = code;
            if (request.Kind != null) extra["kind"] = LocationRequest.Wire(request.Kind.Value);
            OnUi(new MethodInvoker(() => NoteUiClick("location_request", "home", extra)));
            return outcome;
        }

        private static string OutcomeWire(LocationRequestOutcome outcome)
        {
            // Every outcome not listed, including any added later, is reported as "unavailable".
            switch (outcome)
            {
                case LocationRequestOutcome.Ok: return "ok";
                case LocationRequestOutcome.RateLimited: return "rate_limited";
                case LocationRequestOutcome.Rejected: return "rejected";
                default: return "unavailable";
            }
        }

        private Dictionary<string, string> LocationTelemetry()
        {
            var fields = _loc.TelemetryFields(LocationActiveHost(), _locPings);
            // An empty field set becomes null, which lets AddLocationFields and connect contexts
            // skip location data entirely.
            return fields.Count == 0 ? null : fields;
        }

        private ConnectContext WithLocation(ConnectContext context)
        {
            // Mutates the given context and returns the same instance.
            context.Location = LocationTelemetry();
            return context;
        }

        private void AddLocationFields(Dictionary<string, string> data)
        {
            var fields = LocationTelemetry();
            if (fields == null) return;
            // Keys already in data are kept; location fields only fill gaps.
            foreach (var pair in fields) if (!data.ContainsKey(pair.Key)) data[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Runs when the location UI first appears; in real mode it starts a non-forced catalog
        /// refresh.
        /// </summary>
        private void OnLocationsShown()
        {
            _locButtonSignature = null;
            LayoutHeroText();
            if (!_demo) RefreshLocationsAsync("старт", false);
        }

        /// <summary>
        /// Stops both timers and nulls the fields, drops the pending ping source so no queued round
        /// replays, and forgets the catalog held back until a device id exists.
        /// </summary>
        private void StopLocationTimers()
        {
            StopTimer(_locPingSettleTimer);
            StopTimer(_locFallbackTimer);
            _locPingSettleTimer = null; _locFallbackTimer = null;
            _locPingPendingSource = null;
            _locCatalogAfterHwid = null;
        }

        internal static int? TakePreviewShrink(ref string demoState)
        {
            string raw = demoState ?? string.Empty;
            int at = raw.LastIndexOf('@');
            if (at < 0) return null;
            int value;
            bool ok = int.TryParse(raw.Substring(at + 1), NumberStyles.None, CultureInfo.InvariantCulture, out value);
            demoState = raw.Substring(0, at);
            return ok ? (int?)Math.Max(0, Math.Min(MainShrinkCeiling, value)) : null;
        }

        private void ShowLocationDialogAfterShown(string state)
        {
            // BeginInvoke lets the Shown handler return before the modal dialog opens; a form
            // disposed in between shows nothing.
            Shown += (_, __) => BeginInvoke((MethodInvoker)(() => { if (!IsDisposed) ShowLocationDialog(state); }));
        }

        /// <summary>
        /// Prepares a preview of one location screen for a lowercased state starting with
        /// "location". Text after the first '+' is a background demo state applied first, for
        /// example "location-fallback+disconnected". Without it the background defaults to
        /// "connected" where a case asks for one. Every case starts from a built-in catalog and
        /// preview pings. States matching no case keep only that setup.
        /// </summary>
        private void ApplyLocationPreview(string demoState)
        {
            string state = (demoState ?? string.Empty).Trim().ToLowerInvariant();
            if (!state.StartsWith("location", StringComparison.Ordinal)) return;
            string substratum = null;
            int plus = state.IndexOf('+');
            if (plus > 0)
            {
                substratum = state.Substring(plus + 1);
                state = state.Substring(0, plus);
                ApplyDemoState(substratum);
            }
            string bgState = substratum ?? "connected";
            // Sample catalog of six countries: one busy with high load, and one marked down with
            // no nodes; requests are enabled.
            const string countriesJson = @"{""locations"":[
{""code"":""de"",""name"":{""ru"":""Германия"",""en"":""Germany""},""city"":{""ru"":""Франкфурт""},""status"":""ok"",""load"":""low"",""nodes"":[{""host"":""n1.vpn-nodes.example"",""port"":2053}]},
{""code"":""nl"",""name"":{""ru"":""Нидерланды""},""city"":{""ru"":""Амстердам""},""status"":""ok"",""load"":""mid"",""nodes"":[{""host"":""n2.vpn-nodes.example"",""port"":2053}]},
{""code"":""fi"",""name"":{""ru"":""Финляндия""},""city"":{""ru"":""Хельсинки""},""status"":""ok"",""load"":""low"",""nodes"":[{""host"":""n3.vpn-nodes.example"",""port"":2053}]},
{""code"":""kz"",""name"":{""ru"":""Казахстан""},""city"":{""ru"":""Алматы""},""status"":""busy"",""load"":""high"",""nodes"":[{""host"":""pr1.vpn-nodes.example"",""port"":443}]},
{""code"":""ba"",""name"":{""ru"":""Босния и Герцеговина""},""city"":{""ru"":""Сараево""},""status"":""ok"",""load"":""low"",""nodes"":[{""host"":""ba1.vpn-nodes.example"",""port"":2053}]},
{""code"":""us"",""name"":{""ru"":""США""},""city"":{""ru"":""Нью-Йорк""},""status"":""down""}
],""request"":{""enabled"":true}}";
            var catalog = ServerLocations.ParseCatalog(countriesJson);
            _loc.Restore(null, catalog);
            _locPings = LocationForm.PreviewPings();
            _accountEmail = "ivan@example.com";
            switch (state)
            {
                case "location-de": _loc.Restore("de", catalog); break;
                case "location-connected": ApplyDemoState(bgState); _activeProfile = _profiles.Count > 0 ? _profiles[0] : null; break;
                case "location-picker": ShowLocationDialogAfterShown(string.Empty); break;
                case "location-picker-de": _loc.Restore("de", catalog); ShowLocationDialogAfterShown(string.Empty); break;
                case "location-request":
                case "location-request-filled":
                // The part after "location-" becomes the dialog preview state, e.g.
                // "location-request-error" opens with "request-error".
                case "location-request-error": ShowLocationDialogAfterShown(state.Substring("location-".Length)); break;
                case "location-done": ShowLocationDialogAfterShown("done"); break;
                case "location-fallback":
                {
                    _loc.Restore("fi", catalog); ApplyDemoState(bgState);
                    _activeProfile = _profiles.Count > 0 ? _profiles[0] : null;
                    // Shows the fallback look: the chosen country was not the one that served, and
                    // the service answered through "auto".
                    _loc.NoteServed(new ServedLocation("auto", "down"), "fi");
                    break;
                }
                case "location-dropped":
                {
                    // The choice is a code the sample catalog lacks, so applying the catalog again
                    // makes _loc drop it and show the dropped state.
                    _loc.Restore("se", catalog); ApplyDemoState(bgState);
                    _activeProfile = _state == ConnectionState.Connected && _profiles.Count > 0 ? _profiles[0] : null;
                    bool reavailable;
                    _loc.ApplyCatalog(catalog, out reavailable);
                    break;
                }
                case "location-switching":
                    ApplyDemoState("connecting");
                    _loc.Select("nl", false, true);
                    break;
                case "location-error":
                    _loc.Restore("nl", catalog);
                    _errorHeadline = "Не удалось подключиться";
                    SetState(ConnectionState.Error, "Серверы страны не ответили. Попробуйте ещё раз или подключитесь через «Авто».");
                    break;
                case "location-substituted-ba":
                case "location-substituted":
                case "location-substituted-unknown":
                {
                    // The "-ba" variant substitutes from "ba", the others from "nl". The unknown
                    // variant swaps in a single parsed link whose host matches no catalog node.
                    _loc.Restore(state == "location-substituted-ba" ? "ba" : "nl", catalog);
                    _loc.BeginSubstitution("all_nodes_failed");
                    ApplyDemoState(bgState);
                    VlessLink extra;
                    if (state == "location-substituted-unknown" &&
                        VlessLink.TryParse("vless://11111111-1111-1111-1111-111111111111@x9.example.net:443?security=reality&sni=www.microsoft.com&pbk=demo&fp=chrome#X", out extra))
                        _profiles = new List<VlessLink> { extra };
                    _activeProfile = _state == ConnectionState.Connected && _profiles.Count > 0 ? _profiles[0] : null;
                    _loc.NoteServed(new ServedLocation("auto", null), "auto");
                    break;
                }
                case "location-substituted-error":
                    _loc.Restore("nl", catalog);
                    _loc.BeginSubstitution("all_nodes_failed");
                    _errorHeadline = "Не удалось подключиться";
                    SetState(ConnectionState.Error, AllNodesFailedText);
                    break;
            }
            // Common tail for all location states: applies any request preview and refreshes the
            // button, mode line and counters.
            ApplyLocationRequest();
            _locButtonSignature = null; UpdateModeLine(); UpdateCounters();
        }

        /// <summary>
        /// Each stored note is read in its own try block, so one unreadable setting leaves only its
        /// own default. Under the lock, the reason is Unreadable when signed out with an unreadable
        /// marker, and Unknown when not signed out. The revoke context is restored only for a
        /// Revoked reason. The new-account flag is set outside the lock.
        /// </summary>
        private void LoadSignInNotes(bool markerUnreadable)
        {
            string storedReason = null;
            try { storedReason = AppSettings.AccountSignedOutReason; }
            catch (Exception error) { AppLog.Write("sign-in notes read failed: reason " + error.GetType().Name); }
            string departedHash = null;
            try { departedHash = AppSettings.DepartedEmailHash; }
            catch (Exception error) { AppLog.Write("sign-in notes read failed: departed email " + error.GetType().Name); }
            bool storedNewAccount = false;
            try { storedNewAccount = string.Equals(AppSettings.SessionSource, "new_account", StringComparison.Ordinal); }
            catch (Exception error) { AppLog.Write("sign-in notes read failed: session source " + error.GetType().Name); }
            string storedContext = null;
            try { storedContext = AppSettings.AccountSignedOutContext; }
            catch (Exception error) { AppLog.Write("sign-in notes read failed: revoke context " + error.GetType().Name); }
            bool signedOut;
            SignInBarrier stored;
            lock (_accountSessionLock)
            {
                signedOut = _accountSignedOut;
                stored = signedOut && markerUnreadable
                    ? SignInBarrier.Unreadable
                    : NewAccountPolicy.ReadStoredReason(signedOut, storedReason);
                _signedOutReason = signedOut ? stored : SignInBarrier.Unknown;
                _departedEmailHash = string.IsNullOrEmpty(departedHash) ? null : departedHash;
                _revokeContext = signedOut && stored == SignInBarrier.Revoked
                    ? RevokedSessionPolicy.Restore(storedContext) : null;
            }
            _sessionNewAccount = storedNewAccount;
            if (signedOut)
                AppLog.Write("signed-out barrier restored (reason " + NewAccountPolicy.Wire(stored) + ")" +
                    (storedNewAccount ? ", last session is a new account" : string.Empty));
        }

        /// <summary>
        /// Sets the barrier reason to an explicit sign out and drops any server-decided barrier and
        /// revoke context. The two settings writes are independent, so a failed reason write still
        /// clears the stored context.
        /// </summary>
        private void NoteSignOutReasonLocked()
        {
            _signedOutReason = SignInBarrier.SignOut;
            _serverSignIn = SignInBarrier.None;
            _revokeContext = null;
            try { AppSettings.AccountSignedOutReason = NewAccountPolicy.Stored(SignInBarrier.SignOut); }
            catch (Exception error) { AppLog.Write("sign_out_cleanup_fail reason " + error.GetType().Name); }
            try { AppSettings.AccountSignedOutContext = null; }
            catch (Exception error) { AppLog.Write("sign_out_cleanup_fail revoke context " + error.GetType().Name); }
        }

        private void RememberDepartedEmail()
        {
            // Falls back to _accountEmail when no account email can be read; the hash is set in
            // memory under the lock and persisted outside it.
            string hash = NewAccountPolicy.EmailHash(ReadAccountEmail() ?? _accountEmail);
            lock (_accountSessionLock) _departedEmailHash = hash;
            try { AppSettings.DepartedEmailHash = hash; }
            catch (Exception error) { AppLog.Write("departed email note failed " + error.GetType().Name); }
        }

        /// <summary>
        /// Resets every in-memory sign-in note, including the run-scoped revoke flag and the
        /// unknown-outcome timestamp. The three settings are cleared in one try block, so a failure
        /// on an earlier write leaves the later ones unwritten.
        /// </summary>
        private void ClearSignInNotesLocked()
        {
            _signedOutReason = SignInBarrier.Unknown;
            _serverSignIn = SignInBarrier.None;
            _tokenRevokedInRun = false;
            _departedEmailHash = null;
            _serverEmailHint = null;
            _revokeContext = null;
            _newAccountUnknownAt = 0;
            try
            {
                AppSettings.AccountSignedOutReason = null;
                AppSettings.AccountSignedOutContext = null;
                AppSettings.DepartedEmailHash = null;
            }
            catch (Exception error) { AppLog.Write("account_session_notes_clear_fail " + error.GetType().Name); }
        }

        private void NoteTokenRevokedLocked()
        {
            // Read by NoteServerSignInRequired to classify a later server refusal as Revoked
            // rather than AuthRequired.
            _tokenRevokedInRun = true;
        }

        /// <summary>
        /// Raises a Revoked barrier in memory, then persists context, flag and reason with
        /// independent writes, so one failure does not block the others. RememberDepartedEmail then
        /// takes _accountSessionLock; if the caller already holds it, C# lock re-entry on the same
        /// thread allows this.
        /// </summary>
        private void RaiseRevokedBarrierLocked(SessionEndContext sessionEnd)
        {
            _accountSignedOut = true;
            _signedOutReason = SignInBarrier.Revoked;
            _serverSignIn = SignInBarrier.None;
            _revokeContext = sessionEnd;
            try { AppSettings.AccountSignedOutContext = RevokedSessionPolicy.Store(sessionEnd); }
            catch (Exception error) { AppLog.Write("revoked barrier context write failed " + error.GetType().Name); }
            try { AppSettings.AccountSignedOut = true; }
            catch (Exception error) { AppLog.Write("revoked barrier write failed " + error.GetType().Name); }
            try { AppSettings.AccountSignedOutReason = NewAccountPolicy.Stored(SignInBarrier.Revoked); }
            catch (Exception error) { AppLog.Write("revoked barrier reason write failed " + error.GetType().Name); }
            RememberDepartedEmail();
        }

        private bool SignedOutByRevoke()
        {
            lock (_accountSessionLock) return _accountSignedOut && _signedOutReason == SignInBarrier.Revoked;
        }

        /// <summary>
        /// A revoke gets its own text: the paid-without-email message, or text built from the
        /// stored revoke context. Any other barrier uses the connect or sign-in wording.
        /// </summary>
        private string SignInNotice(bool forConnect)
        {
            if (SignedOutByRevoke())
            {
                if (PaidWithoutEmailRevoked())
                    return "Вы оплатили подписку на этом компьютере, но не указали почту, поэтому войти нечем. "
                        + "Напишите нам — восстановим доступ.";
                return RevokedSignInText();
            }
            return forConnect ? SignedOutConnectText : SignedOutSignInText;
        }

        private string RevokedSignInText()
        {
            lock (_accountSessionLock) return RevokedSessionPolicy.SignInTextFor(_revokeContext);
        }

        private void PrefillSignInEmail(AuthForm form)
        {
            if (form == null || !IsSignedOutBarrierUp()) return;
            string email = ReadAccountEmail();
            if (!string.IsNullOrEmpty(email)) form.PrefillEmail(email);
        }

        /// <summary>
        /// A signed-out account never reports None: a missing reason becomes Unknown. Otherwise the
        /// server-decided barrier is returned, None until the server asks for sign-in.
        /// </summary>
        private SignInBarrier CurrentSignInBarrier()
        {
            lock (_accountSessionLock)
            {
                if (_accountSignedOut)
                    return _signedOutReason == SignInBarrier.None ? SignInBarrier.Unknown : _signedOutReason;
                return _serverSignIn;
            }
        }

        /// <summary>
        /// Acts only on server auth-required errors. The email hint is kept even when already
        /// signed out. The barrier is re-decided on every call, so AuthRequired can later turn into
        /// Revoked silently. Only the first decision, made while _serverSignIn was None, remembers
        /// the departed email and logs.
        /// </summary>
        private void NoteServerSignInRequired(Exception error)
        {
            if (!NewAccountPolicy.IsServerAuthRequired(error)) return;
            string hint = ((ApiException)error).EmailHint;
            SignInBarrier decided;
            bool decidedNow;
            lock (_accountSessionLock)
            {
                if (!string.IsNullOrEmpty(hint)) _serverEmailHint = hint;
                if (_accountSignedOut) return;
                // A token revoked earlier in this run makes the barrier Revoked; otherwise
                // AuthRequired. Only the first decision remembers the email and logs.
                decided = _tokenRevokedInRun ? SignInBarrier.Revoked : SignInBarrier.AuthRequired;
                decidedNow = _serverSignIn == SignInBarrier.None;
                _serverSignIn = decided;
            }
            if (!decidedNow) return;
            RememberDepartedEmail();
            AppLog.Write("sign-in required by server (" + NewAccountPolicy.Wire(decided) +
                (string.IsNullOrEmpty(hint) ? ", no email hint" : ", email hint") +
                ") — «Создать аккаунт» makes a new account");
        }

        private bool IsOwnEmail(string email)
        {
            lock (_accountSessionLock)
                return NewAccountPolicy.IsOwnEmail(_departedEmailHash, _serverEmailHint, email);
        }

        /// <summary>
        /// Zero means no unknown outcome is recorded. Stopwatch ticks become seconds: a difference
        /// of 30,000,000 ticks at a frequency of 10,000,000 gives 3 seconds.
        /// </summary>
        private TimeSpan? SinceUnknownOutcome()
        {
            long at;
            lock (_accountSessionLock) at = _newAccountUnknownAt;
            if (at == 0) return null;
            return TimeSpan.FromSeconds(
                (double)(Stopwatch.GetTimestamp() - at) / Stopwatch.Frequency);
        }

        /// <summary>
        /// Log wording depends on the match source: the hint when no departed hash is stored,
        /// otherwise the departed email.
        /// </summary>
        private string OwnEmailWire()
        {
            lock (_accountSessionLock)
                return string.IsNullOrEmpty(_departedEmailHash)
                    ? "email matches the server's hint for this computer's account"
                    : "email of the account this computer left";
        }

        internal static string DeniedCardLogLine(SubscriptionDeniedCard card, bool sessionNewAccount)
        {
            // Only the TrialDisabled card has a log line; any other card yields null.
            if (card != SubscriptionDeniedCard.TrialDisabled) return null;
            return sessionNewAccount
                ? "connect refused — new account has no trial (session without trial)"
                : "trial_disabled: платный вход вместо пробного";
        }

        private void LogDeniedCard(SubscriptionDeniedCard card)
        {
            string line = DeniedCardLogLine(card, _sessionNewAccount);
            if (line != null) AppLog.Write(line);
        }

        private bool TrialPromiseOpen()
        {
            // Trial wording is offered only to a session not marked as a new account and with no
            // sign-in barrier.
            return !_sessionNewAccount && CurrentSignInBarrier() == SignInBarrier.None;
        }

        /// <summary>
        /// Persists on every call but returns true only on the first transition, so callers can log
        /// once.
        /// </summary>
        private bool MarkSessionNewAccountLocked()
        {
            bool alreadySet = _sessionNewAccount;
            _sessionNewAccount = true;
            try { AppSettings.SessionSource = "new_account"; }
            catch (Exception error) { AppLog.Write("session source note failed " + error.GetType().Name); }
            return !alreadySet;
        }

        private void ClearSessionNewAccount()
        {
            // No-op when the flag is already clear, avoiding a settings write and a plan strip
            // refresh; the refresh goes through OnUi.
            if (!_sessionNewAccount) return;
            _sessionNewAccount = false;
            try { AppSettings.SessionSource = null; }
            catch (Exception error) { AppLog.Write("session source clear failed " + error.GetType().Name); }
            OnUi(new MethodInvoker(() => UpdatePlanStrip()));
        }

        private static bool TakeNoTrialEverAnswer(AccountState account)
        {
            // When the answer shows the account never had a trial, the machine trial word is
            // forgotten as a side effect and true is returned.
            if (!NewAccountPolicy.AnswerShowsNoTrialEver(account)) return false;
            NewAccountPolicy.ForgetMachineTrialWord(account);
            return true;
        }

        private void OnRegisterTrialAnswer(AccountState account)
        {
            // Ended sessions are noted even when account is null or the trial check fails.
            NoteEndedSessions(account?.EndedSessions);
            if (!NewAccountPolicy.AnswerShowsNoTrialEver(account)) return;
            bool first;
            // MarkSessionNewAccountLocked runs under _accountSessionLock; only its first
            // transition logs.
            lock (_accountSessionLock) first = MarkSessionNewAccountLocked();
            if (first)
                AppLog.Write("trial: account never had a subscription and this computer has used its trial — no trial promises (session source new_account)");
        }

        private string SessionForRegister(string email, ApiException serverRefusal)
        {
            // The refusal is recorded first so the barrier read next already reflects it.
            if (serverRefusal != null) NoteServerSignInRequired(serverRefusal);
            SignInBarrier barrier = CurrentSignInBarrier();
            // NoBarrier with a refusal rethrows that refusal and without one returns null.
            // OwnEmail refuses with a departed_email error of status 0. Any other decision creates
            // a new account.
            switch (NewAccountPolicy.Decide(NewAccountStep.Register, barrier, IsOwnEmail(email)))
            {
                case NewAccountDecision.NoBarrier:
                    // NoBarrier with a server refusal rethrows the server's own error.
                    if (serverRefusal != null) throw serverRefusal;
                    return null;
                case NewAccountDecision.OwnEmail:
                    AppLog.Write("new account: not created (register) — " + OwnEmailWire());
                    throw new ApiException(0, "departed_email", "this computer's account email");
                default:
                    return CreateNewAccount(NewAccountStep.Register);
            }
        }

        private string SessionForPaymentEmail(string email)
        {
            SignInBarrier barrier = CurrentSignInBarrier();
            // Create makes a new account and OwnEmail refuses with departed_email. Both NotOffered
            // and any other decision fall back to the normal client token; only NotOffered logs
            // the barrier.
            switch (NewAccountPolicy.Decide(NewAccountStep.EmailCheck, barrier, IsOwnEmail(email)))
            {
                case NewAccountDecision.Create:
                    return CreateNewAccount(NewAccountStep.EmailCheck);
                case NewAccountDecision.OwnEmail:
                    AppLog.Write("new account: not needed (email_check) — " + OwnEmailWire() + ", password asked");
                    throw new ApiException(0, "departed_email", "this computer's account email");
                case NewAccountDecision.NotOffered:
                    AppLog.Write("new account: not offered (email_check) — barrier is not «sign out» (" + NewAccountPolicy.Wire(barrier) + ")");
                    return EnsureClientTokenForEmail(email);
                default:
                    return EnsureClientTokenForEmail(email);
            }
        }

        private string EnsureClientTokenForEmail(string email)
        {
            // A server auth-required error becomes departed_email only when the email is this
            // computer's own, with the original kept as inner exception; every other ApiException
            // is rethrown unchanged by the bare throw.
            try { return EnsureClientToken(); }
            catch (ApiException error)
            {
                if (!NewAccountPolicy.IsServerAuthRequired(error) || !IsOwnEmail(email)) throw;
                AppLog.Write("new account: not needed (email_check) — " + OwnEmailWire() + ", password asked");
                throw new ApiException(0, "departed_email", "this computer's account email", error);
            }
        }
    }
}
