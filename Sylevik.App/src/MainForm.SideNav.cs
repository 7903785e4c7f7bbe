/*
 * Drives the main window's side menu and the pages it opens: the Telegram proxy page, rows for
 * documents the server sends, and the account, quest and settings entries. A Telegram add runs in
 * three stages. The click handler on the UI thread starts a local SOCKS forwarder and checks that
 * Telegram is installed. A thread-pool worker may wait for a VPN connect and then opens the proxy
 * link. Results go back through OnUi. Server documents are read into _docRowTitles, which the
 * menu, the rows and the open reader all consult, so ReadServerDocs must run before UpdateSideNav.
 * Preview mode (_demo) uses canned documents, a fixed work area and an opener that does nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Sylevik.Core;
using Sylevik.App.Content;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Creates the Telegram page, stores it in _tgForm and attaches it as a section. The tab
        /// flag is read again both on attach and on detach, and the menu is rebuilt only when that
        /// flag actually changed.
        /// </summary>
        void AttachTelegram()
        {
            var form = new TelegramProxyForm(_contentStore);
            form.AddRequested += (a, b) => OnTelegramAddRequested();
            _tgForm = form;
            AttachSection(form, () =>
            {
                // Clears the field only if it still points at this page, so closing an old page
                // never forgets a newer one opened after it.
                if (ReferenceEquals(_tgForm, form)) _tgForm = null;
                var wasTab = _tgTab;
                ReadTelegramTab();
                if (wasTab != _tgTab) UpdateSideNav();
            });
            var before = _tgTab;
            ReadTelegramTab();
            if (before != _tgTab) UpdateSideNav();
            NoteUiScreen("screen_tg");
            // Starts a content refresh without waiting for it, so the page can show fresher text
            // once it arrives.
            _contentStore.RefreshAsync(CachedToken(), false);
        }

        /// <summary>
        /// Handles the page's add button on the UI thread. The order is fixed: the forwarder must
        /// be listening first because its port goes into the link, then Telegram must be installed,
        /// and only then does the worker start. Each early exit shows a result on the page and
        /// records it with every flag false.
        /// </summary>
        void OnTelegramAddRequested()
        {
            NoteUiClick("tg_add_click", "screen_tg");
            var form = _tgForm;
            // The page may have closed between the click and this handler, leaving nowhere to
            // report.
            if (form == null || form.IsDisposed) return;
            form.ShowOpening();
            var fwd = EnsureTelegramForwarder();
            if (fwd == null)
            {
                // Ours never came to life, so the link would point at whatever already
                // holds that port: never send to that, and never mark it as ours.
                form.ShowResult("listener_down", 0);
                TrackTelegramAdd("listener_down", 0, false, false, false, false, false);
                return;
            }
            var port = fwd.Port;
            // The forwarder stays started here; only the link is not sent, and the port is still
            // reported.
            if (!QueryTelegramPresence().Installed)
            {
                form.ShowResult("no_telegram", port);
                TrackTelegramAdd("no_telegram", port, false, false, false, false, false);
                return;
            }
            StartTelegramAddWorker(form, port);
        }

        /// <summary>
        /// When the VPN is not connected, this either asks for sign-in, if the signed-out barrier
        /// is up, or starts an automatic connect and sets connectedFirst so the worker waits for
        /// it. In every other case the worker does not wait and takes the state as it is. The
        /// worker runs on the thread pool. It checks that the page is still current, then opens the
        /// link, posts the result to the page and records the outcome.
        /// </summary>
        void StartTelegramAddWorker(TelegramProxyForm form, int port)
        {
            var connectedFirst = false;
            if (_state != ConnectionState.Connected)
            {
                if (IsSignedOutBarrierUp())
                {
                    // No connect starts here, yet the worker still runs without waiting, so the
                    // link opens and vpnConnected reflects the state at that moment.
                    form.ShowSignInNeeded(port);
                }
                else
                {
                    // EnsureConnected would decline a manual connect behind the same gate
                    // and leave the button armed against a call that never comes back.
                    if (EmailGateBlocksByHand()) { DropTelegramAddForEmailGate(); return; }
                    connectedFirst = true;
                    form.ShowConnecting();
                    BeginConnect("auto", true);
                }
            }
            var waitForVpn = connectedFirst;
            ThreadPool.QueueUserWorkItem(delegate
            {
                var vpnConnected = WaitForTelegramVpn(waitForVpn);
                // If the user left the page while the worker waited, the link is never opened and
                // FinishTelegramAdd is skipped, so no settings change; only a log line remains.
                if (!ReferenceEquals(_tgForm, form))
                {
                    AppLog.Write("tg_proxy_add_dropped reason=screen_gone connected_first=" + (connectedFirst ? "1" : "0") +
                        " vpn_connected=" + (vpnConnected ? "1" : "0"));
                    return;
                }
                var link = TelegramProxyLink.Build(port);
                // The link opens on the worker thread, and the outcome is reduced to "opened" or
                // "open_failed".
                var result = TelegramLinkOpen.Open(link) ? "opened" : "open_failed";
                OnUi((MethodInvoker)delegate
                {
                    if (form.IsDisposed) return;
                    form.ShowResult(result, port);
                    // Shown only when this add started the connect and it did not reach Connected,
                    // because it failed or the wait ran out.
                    if (waitForVpn && !vpnConnected) form.ShowVpnFailure(LastConnectFailureText());
                });
                // Runs on the worker thread after the UI update has been posted, so the settings
                // writes do not hold up the page.
                FinishTelegramAdd(result, port, connectedFirst, vpnConnected);
            });
        }

        /// <summary>
        /// Polls _state instead of waiting on an event. With wait false it returns the current
        /// state at once. Otherwise it loops until TelegramProxyLink.ConnectWaitMs has passed,
        /// sleeping SleepSliceMs each round. The elapsed time is a difference of
        /// Environment.TickCount values, which in the default unchecked context stays correct when
        /// the counter wraps.
        /// </summary>
        bool WaitForTelegramVpn(bool wait)
        {
            if (!wait) return _state == ConnectionState.Connected;
            var start = Environment.TickCount;
            while (Environment.TickCount - start < TelegramProxyLink.ConnectWaitMs)
            {
                if (_state == ConnectionState.Connected) return true;
                // Disconnected or Error means the connect this add started has ended without success, so
                // the wait stops early instead of using the full minute.
                if (_state == ConnectionState.Disconnected || _state == ConnectionState.Error) return false;
                // Stops when the app is shutting down or the window is gone, so the worker does
                // not sit out the full wait for a window that no longer exists.
                if (_shutdownStarted || _teardownActive || IsDisposed) return false;
                Thread.Sleep(SleepSliceMs);
            }
            // Once the time is up, one last read of the state decides.
            return _state == ConnectionState.Connected;
        }

        /// <summary>
        /// Records the result in the restore state, then turns on auto-connect and enables
        /// autostart. Each change has its own try, so a failure in one does not skip the other.
        /// Logging, telemetry and the autostart warning are posted to the UI thread.
        /// </summary>
        void FinishTelegramAdd(string result, int port, bool connectedFirst, bool vpnConnected)
        {
            // Noted before the settings writes, so the restore state gets the result and port even
            // if both writes fail.
            _tgRestore.NoteAddResult(result, port);
            bool autoconnect = false, autostart = false, autostartFailed = false;
            try { AppSettings.AutoConnectEnabled = true; autoconnect = true; }
            catch (Exception ex) { AppLog.Write("tg_proxy_autoconnect_fail " + ex.GetType().Name); }
            try
            {
                autostart = AutostartTask.SetEnabled(true, System.Windows.Forms.Application.ExecutablePath);
                autostartFailed = !autostart;
                // Marked as decided whenever SetEnabled returns, even if it returned false; only
                // an exception skips this.
                AppSettings.AutoStartDecided = true;
            }
            catch (Exception ex)
            {
                autostartFailed = true;
                AppLog.Write("tg_proxy_autostart_fail " + ex.GetType().Name);
            }
            OnUi((MethodInvoker)delegate
            {
                TrackTelegramAdd(result, port, autostart, autoconnect, autostartFailed, connectedFirst, vpnConnected);
                // Reads _tgForm afresh instead of using the page the worker captured, since that
                // page may have been replaced or closed by now.
                var form = _tgForm;
                if (autostartFailed && form != null && !form.IsDisposed)
                    form.ShowAutostartFailed();
            });
        }

        /// <summary>
        /// Writes one log line and, when telemetry exists, one "tg_proxy_add" event.
        /// TelegramProxyLink builds both from the same arguments, so they carry the same fields.
        /// </summary>
        void TrackTelegramAdd(string result, int port, bool autostart, bool autoconnect,
            bool autostartFailed, bool connectedFirst, bool vpnConnected)
        {
            AppLog.Write(TelegramProxyLink.LogLine(result, port, autostart, autoconnect, autostartFailed, connectedFirst, vpnConnected));
            if (_telemetry == null) return;
            _telemetry.Track("tg_proxy_add", "info", result,
                TelegramProxyLink.EventData(result, port, autostart, autoconnect, autostartFailed, connectedFirst, vpnConnected));
        }

        // Null when the forwarder could not start listening; the caller reports it.
        TelegramSocksForwarder EnsureTelegramForwarder()
        {
            // Reuses the window's single forwarder; the "click" argument goes to Start along with
            // the start request.
            var fwd = TelegramForwarder();
            if (!fwd.Start("click")) return null;
            return fwd;
        }

        /// <summary>
        /// Creates the window's one forwarder the first time it is needed. TelegramUpstreamPort is
        /// passed as a method group, so the forwarder can read the upstream port each time it needs
        /// it instead of holding a value fixed at creation. FirstRequest reports to _tgRestore.
        /// </summary>
        TelegramSocksForwarder TelegramForwarder()
        {
            if (_tgForwarder == null)
            {
                _tgForwarder = new TelegramSocksForwarder(TelegramUpstreamPort)
                {
                    Log = AppLog.Write,
                    FirstRequest = _tgRestore.NoteProbeHit,
                };
            }
            return _tgForwarder;
        }

        /// <summary>
        /// At startup, restarts the forwarder on the port the restore state remembers and hands the
        /// StartOn outcome back to it. Port 0 means there is nothing to restore, and the preview
        /// never listens.
        /// </summary>
        void RestoreTelegramProxyAtStart()
        {
            if (_demo) return;
            var port = _tgRestore.PortForStartup();
            if (port == 0) return;
            _tgRestore.NoteStartup(TelegramForwarder().StartOn(port, _tgRestore.StartupSource));
        }

        /// <summary>
        /// After the VPN connects, asks the restore state for a retry port, telling it whether the
        /// forwarder is already listening; a positive port restarts it tagged "restore". Any
        /// forwarder that is listening afterwards gets CloseStaleSessions.
        /// </summary>
        void OnTelegramVpnConnected()
        {
            if (_demo) return;
            var fwd = _tgForwarder;
            var retry = _tgRestore.TakeRetry(fwd != null && fwd.IsListening);
            if (retry > 0)
            {
                fwd = TelegramForwarder();
                fwd.StartOn(retry, "restore");
            }
            if (fwd != null && fwd.IsListening) fwd.CloseStaleSessions();
        }

        /// <summary>
        /// The session's SOCKS port while the core runs; 0 when it is not running or reading the
        /// port throws.
        /// </summary>
        int TelegramUpstreamPort()
        {
            try { return _core.IsRunning ? _sessionPorts.Socks : 0; }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Clears the field before disposing, so a later TelegramForwarder call builds a new
        /// forwarder instead of reusing the disposed one.
        /// </summary>
        void DisposeTelegramForwarder()
        {
            var fwd = _tgForwarder;
            _tgForwarder = null;
            if (fwd != null) fwd.Dispose();
        }

        /// <summary>
        /// Preview only: loads a fixed envelope holding just the Telegram document and sets a
        /// preview presence. It then reads the tab flag again and rebuilds the menu.
        /// </summary>
        void ApplyTelegramPreviewDocument()
        {
            if (_contentStore == null) return;
            _contentStore.Apply(
                "{\"rev\":10,\"ttlS\":900,\"feed\":[],\"docs\":{\"tg\":{\"id\":\"d:3\",\"ver\":1,\"kind\":\"system\",\"muteable\":false,\"title\":\"Прокси для TG\",\"blocks\":[" +
                "{\"id\":\"lead\",\"kind\":\"lead\",\"text\":\"Когда Sylevik подключена, Telegram работает через неё сам.\"}," +
                "{\"id\":\"why\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Если Telegram всё равно не загружает чаты, добавьте прокси — это займёт несколько секунд.\"}," +
                "{\"id\":\"steps\",\"kind\":\"steps\",\"items\":[\"Нажмите «Добавить прокси в Telegram».\",\"Откроется Telegram и спросит про прокси — нажмите «Подключить».\",\"Готово.\"]}," +
                "{\"id\":\"add\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Добавить прокси в Telegram\",\"action\":\"tg_add_proxy\"}," +
                "{\"id\":\"fix\",\"kind\":\"callout\",\"tone\":\"warn\",\"text\":\"В Telegram включён другой прокси, из-за него чаты могут не открываться.\"}," +
                "{\"id\":\"note\",\"kind\":\"text\",\"tone\":\"muted\",\"text\":\"Прокси работает, пока запущена Sylevik.\"}]}}}", null);
            _tgPresence = TelegramPresence.ForPreview();
            ReadTelegramTab();
            UpdateSideNav();
        }

        internal static int HomeWindowHeight(Grid grid) { return grid.WindowHeight; }

        // Titles of the server rows that have content, in DocRowSlots order.
        // No content is not a zero height row, the row is simply not there.
        void ReadServerDocs()
        {
            // Cleared first, so a slot whose content has gone drops out of the map instead of
            // keeping a stale title.
            _docRowTitles.Clear();
            foreach (var slot in DocRowSlots)
            {
                // Without a content store, every slot counts as having no content.
                var doc = _contentStore == null ? null : _contentStore.Doc(slot);
                if (!ServerDocForm.HasContent(doc)) continue;
                _docRowTitles[slot] = ServerDocForm.TitleOf(slot, doc);
            }
        }

        bool ServerDocShown(string slot) { return _docRowTitles.ContainsKey(slot); }

        // The server's title, or null when the row is not there.
        string ServerDocTitle(string slot)
        {
            string title;
            return _docRowTitles.TryGetValue(slot, out title) ? title : null;
        }

        /// <summary>
        /// Logs only when the "site" row appears or disappears, but rebuilds the menu on every
        /// content change, since titles may have changed too.
        /// </summary>
        void OnServerDocContentChanged()
        {
            var wasShown = ServerDocShown("site");
            ReadServerDocs();
            if (wasShown != ServerDocShown("site"))
                AppLog.Write("doc_row " + (wasShown ? "hidden" : "shown") + " slots=" + _docRowTitles.Count);
            UpdateSideNav();

            // The open reader follows its document exactly as the home row does: a new
            // revision reads in place, a removal closes it, since a page with no document
            // behind it has nothing left to say.
            var form = _serverDocForm;
            if (form == null || form.IsDisposed) return;
            if (_docRowTitles.ContainsKey(form.Slot)) form.ContentUpdated();
            else form.Close();
        }

        // The server's link opens its address; the reader is for a document that has
        // something to read, and would only add a second way to say the same thing.
        internal static DocRowClick DecideDocRowClick(ContentDoc doc, out ContentBlock urlButton)
        {
            // A document with no content gives Nothing and a null block. A document with one
            // open-url button gives OpenUrl with that block. Any other document gives OpenSection.
            urlButton = null;
            if (!ServerDocForm.HasContent(doc)) return DocRowClick.Nothing;
            urlButton = ServerDocForm.SingleOpenUrlButton(doc);
            return urlButton == null ? DocRowClick.OpenSection : DocRowClick.OpenUrl;
        }

        void OnServerDocRowClick(string slot)
        {
            // Clicks on the "device2" row are credited to the phone screen; every other slot is
            // credited to home.
            OpenServerDocFrom(slot, string.Equals(slot, "device2", StringComparison.Ordinal) ? "phone" : "home");
        }

        /// <summary>
        /// Clicks are logged only after the decision, so a row with no content records nothing. A
        /// url row logs two clicks: the row itself and its open_url action.
        /// </summary>
        void OpenServerDocFrom(string slot, string screen)
        {
            ContentBlock url;
            var click = DecideDocRowClick(_contentStore == null ? null : _contentStore.Doc(slot), out url);
            if (click == DocRowClick.Nothing) return;
            NoteUiClick(UiSlugs.DocClick(slot), screen);
            if (click == DocRowClick.OpenUrl)
            {
                NoteUiClick(UiSlugs.DocAction(slot, "open_url"), screen);
                // No reader is passed here; OpenServerDocUrl attaches one only if the opener
                // returns words to show.
                OpenServerDocUrl(slot, url, null);
                return;
            }
            OpenServerDoc(slot);
        }

        bool ServerDocRowsInSettings { get { return false; } }

        // Test seams, dispatching exactly like the row's own click and Settings' card.
        internal void PressServerDocRow(string slot) { OnServerDocRowClick(slot); }
        internal void PressServerDocFromSettings(string slot) { OpenServerDocFrom(slot, "settings"); }
        // Whether a section page is open.
        internal bool SectionIsOpen { get { return _sectionForm != null; } }

        internal Grid GridForTest { get { return _grid; } }

        /// <summary>
        /// Titles follow DocRowSlots order rather than the dictionary's order, and slots without
        /// content are skipped.
        /// </summary>
        internal List<string> DocRowLabels
        {
            get
            {
                var titles = new List<string>();
                foreach (var slot in DocRowSlots)
                {
                    string title;
                    if (_docRowTitles.TryGetValue(slot, out title)) titles.Add(title);
                }
                return titles;
            }
        }

        /// <summary>
        /// Test seam: applies an envelope, then takes the same path as a live change, with the
        /// Telegram tab flag read again first.
        /// </summary>
        internal void ApplyContentForTest(string envelopeJson)
        {
            if (_contentStore == null) return;
            _contentStore.Apply(envelopeJson, null);
            ReadTelegramTab();
            OnServerDocContentChanged();
        }

        // Not in the preview, and only when the navigation lets the slot in.
        void OpenServerDoc(string slot)
        {
            if (_demo || !NavEnter(slot))
                return;
            AttachServerDoc(slot);
        }

        /// <summary>
        /// As with the Telegram page, the detach callback clears _serverDocForm only while it still
        /// points at this reader. Action events carry the slot captured here.
        /// </summary>
        void AttachServerDoc(string slot)
        {
            var form = new ServerDocForm(_contentStore, slot);
            form.ActionRequested += (sender, e) => OnServerDocAction(slot, e.Block);
            _serverDocForm = form;
            AttachSection(form, () =>
            {
                if (ReferenceEquals(_serverDocForm, form)) _serverDocForm = null;
            });
            NoteUiScreen(UiSlugs.DocScreen(slot));
            _contentStore.RefreshAsync(CachedToken(), false);
        }

        // Each known action on this page navigates: a link, the phone page, or one of the
        // account screens. Unknown actions do nothing.
        void OnServerDocAction(string slot, ContentBlock block)
        {
            // Blocks without an action name are ignored and not logged.
            if (block == null || string.IsNullOrEmpty(block.Action)) return;
            NoteUiClick(UiSlugs.DocAction(slot, block.Action), UiSlugs.DocScreen(slot));
            switch (block.Action)
            {
                // Passes the open reader so that a blocked link or the opener's words show on it.
                case "open_url": OpenServerDocUrl(slot, block, _serverDocForm); break;
                case "open_phone": OpenPhone(); break;
                case "open_profile": OpenAccountScreen(AccountScreen.Profile, false, false); break;
                case "open_plans": OpenAccountScreen(AccountScreen.Plans, false, false); break;
                case "open_support": OpenAccountScreen(AccountScreen.Support, false, false); break;
            }
        }

        // Url blocks go through the same allowlist as every other outward address.
        void OpenServerDocUrl(string slot, ContentBlock block, ServerDocForm form)
        {
            // A missing block or url reaches IsAllowed as null. A blocked address is logged with
            // the block id, or "?" when there is no block, and it is reported on a reader only if
            // one is open.
            var url = block == null ? null : block.Url;
            if (!ContentUrl.IsAllowed(url))
            {
                AppLog.Write("content_link_blocked slot=" + slot + " block=" + (block == null ? "?" : block.Id));
                if (form != null && !form.IsDisposed)
                    form.ShowResult("Ссылка не открыта: адрес не из нашего списка.", Brand.Danger);
                return;
            }
            // An opener assigned to LinkOpener takes precedence over the default.
            var settle = LinkOpener ?? DefaultLinkOpener();
            // No fallback words: an unset or silent opener gets no words claiming anything.
            var result = settle(url) ?? string.Empty;
            // An empty result means there is nothing to show, so no reader is opened for it.
            if (result.Length == 0) return;
            // A result with no open reader opens one for the slot, under the same preview and
            // navigation gates as OpenServerDoc, so the words have a page to appear on.
            if (form == null || form.IsDisposed)
            {
                if (_demo || !NavEnter(slot)) return;
                AttachServerDoc(slot);
                form = _serverDocForm;
            }
            if (form != null && !form.IsDisposed) form.ShowResult(result, Brand.Warn);
        }

        // The preview opens nothing and only logs the skip.
        Func<string, string> DefaultLinkOpener()
        {
            // Returns an empty string, so OpenServerDocUrl shows nothing and opens no reader in
            // the preview.
            if (_demo) return url => { AppLog.Write("content_open_skipped preview"); return string.Empty; };
            return ContentLinkOpen.OpenOrCopy;
        }

        /// <summary>
        /// Like ApplyTelegramPreviewDocument, but the envelope first passes through
        /// WithPreviewDocs, and the server document rows are read again before the menu is rebuilt.
        /// </summary>
        void ApplyServerDocPreviewDocuments()
        {
            if (_contentStore == null) return;
            _contentStore.Apply(ServerDocForm.WithPreviewDocs(
                "{\"rev\":10,\"ttlS\":900,\"feed\":[],\"docs\":{\"tg\":{\"id\":\"d:3\",\"ver\":1,\"kind\":\"system\",\"muteable\":false,\"title\":\"Прокси для TG\",\"blocks\":[" +
                "{\"id\":\"lead\",\"kind\":\"lead\",\"text\":\"Когда Sylevik подключена, Telegram работает через неё сам.\"}," +
                "{\"id\":\"why\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Если Telegram всё равно не загружает чаты, добавьте прокси — это займёт несколько секунд.\"}," +
                "{\"id\":\"steps\",\"kind\":\"steps\",\"items\":[\"Нажмите «Добавить прокси в Telegram».\",\"Откроется Telegram и спросит про прокси — нажмите «Подключить».\",\"Готово.\"]}," +
                "{\"id\":\"add\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Добавить прокси в Telegram\",\"action\":\"tg_add_proxy\"}," +
                "{\"id\":\"fix\",\"kind\":\"callout\",\"tone\":\"warn\",\"text\":\"В Telegram включён другой прокси, из-за него чаты могут не открываться.\"}," +
                "{\"id\":\"note\",\"kind\":\"text\",\"tone\":\"muted\",\"text\":\"Прокси работает, пока запущена Sylevik.\"}]}}}"), null);
            ReadTelegramTab();
            ReadServerDocs();
            UpdateSideNav();
        }

        // Takes the "+quest" token out of the preview state, if it is there.
        internal static bool TakePreviewQuest(ref string demoState)
        {
            // A null state is treated as empty. The match ignores case and only the first
            // occurrence is removed: "home+Quest+x" becomes "home+x" and returns true, while a
            // state without the token is left as it was and returns false.
            var text = demoState ?? string.Empty;
            var at = text.IndexOf("+quest", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return false;
            demoState = text.Remove(at, "+quest".Length);
            return true;
        }

        /// <summary>
        /// In the preview with a set area, the work area is that size placed at the origin, scaled
        /// by the preview DPI factor. Otherwise it is the system work area and the system factor.
        /// </summary>
        void HomeWorkArea(out Rectangle work, out float factor)
        {
            if (_demo && PreviewArea.HasValue)
            {
                work = new Rectangle(Point.Empty, PreviewArea.Value);
                factor = Dpi.Factor(PreviewDpi);
                return;
            }
            work = WindowFit.WorkArea(null);
            factor = WindowFit.SystemFactor();
        }

        /// <summary>
        /// For this window, the preview size is converted from the preview DPI to this window's
        /// DPI, then capped at the real work area, and the real origin is kept. For example, a
        /// 1000x800 preview at factor 1.25 on a window at factor 1.5 gives 1200x960, which is then
        /// clipped to the physical size; the casts truncate.
        /// </summary>
        Rectangle EffectiveWorkArea()
        {
            var physical = WindowFit.WorkArea(this);
            if (!_demo || !PreviewArea.HasValue) return physical;
            var previewFactor = Dpi.Factor(PreviewDpi);   // the preview's DPI factor
            // The preview size at this window's DPI, capped by the real work area.
            var widePhys = (int)(PreviewArea.Value.Width / previewFactor * Dpi.Factor(this));
            var tallPhys = (int)(PreviewArea.Value.Height / previewFactor * Dpi.Factor(this));
            return new Rectangle(physical.Location, new Size(Math.Min(widePhys, physical.Width), Math.Min(tallPhys, physical.Height)));
        }

        /// <summary>
        /// The menu's narrow mode and width come from the client width. Tab order runs menu 0,
        /// content 1, title bar 2. The items depend on the Telegram tab and the document rows, so
        /// those are read before the closing UpdateSideNav.
        /// </summary>
        void BuildSideNav(int clientWidth)
        {
            _sideNav = new SideNav
            {
                TabIndex = 0,
                Narrow = SideNavPolicy.NarrowFor(clientWidth),
                Width = SideNavPolicy.WidthFor(clientWidth),
            };
            _sideNav.ItemClicked += (sender, e) => OnSideNavItem(e.Item);
            _sideNav.UpdateBadgeClicked += (a, b) => OnUpdateBadgeClicked();
            Controls.Add(_sideNav);
            BuildPromo();
            _content.TabIndex = 1;
            _titleBar.TabIndex = 2;
            InitTelegramTab();
            ReadServerDocs();
            UpdateSideNav();
        }

        /// <summary>
        /// Rebuilds every item and label from the current flags. The main items depend on the
        /// Telegram tab. The footer depends on the quest tab, whether the "site" row exists and the
        /// account mode. It ends with the highlight sync, which also refreshes the plans chip and
        /// the promo slot.
        /// </summary>
        void UpdateSideNav()
        {
            if (_sideNav == null) return;
            var accountMode = AccountRowMode();
            _sideNav.SetItems(
                SideNavPolicy.MainItems(_tgTab),
                SideNavPolicy.FooterItems(_questTab, ServerDocShown("site"), accountMode));
            _sideNav.SetLabel(SideNavItem.Home, "Главная", false);
            _sideNav.SetLabel(SideNavItem.Plans, "Тарифы", false);
            _sideNav.SetLabel(SideNavItem.AddDevice, "Добавить устройство", false);
            _sideNav.SetLabel(SideNavItem.Support, "Поддержка", false);
            _sideNav.SetLabel(SideNavItem.Settings, "Настройки", false);
            _sideNav.SetLabel(SideNavItem.SignIn, "Уже покупали? Войти", false);
            UpdatePlansChip();
            if (_tgTab)
            {
                _sideNav.SetLabel(SideNavItem.Telegram, TelegramMenuLabel(), true);
                // The tooltip carries the full title from TitleOf, since the label itself may be
                // shortened.
                SetLabelTip(SideNavItem.Telegram, TelegramProxyForm.TitleOf(new ContentDoc { Title = _tgTabTitle }));
            }
            if (_questTab)
            {
                // The server's title when it fits the menu, "Акция" otherwise.
                var server = QuestMenuTitle(_questTabTitle);
                _sideNav.SetLabel(SideNavItem.Quest, FitMenuLabel(server, "Акция"), true);
                // The tooltip shows the trimmed server title when one is set, and otherwise the
                // menu title.
                SetLabelTip(SideNavItem.Quest, string.IsNullOrEmpty(_questTabTitle) ? server : _questTabTitle.Trim());
            }
            UpdateQuestDot();
            var siteTitle = ServerDocTitle("site");
            if (siteTitle != null)
            {
                // Falls back to the slot's own fallback title when the server's title does not fit
                // the menu.
                _sideNav.SetLabel(SideNavItem.Site, FitMenuLabel(siteTitle, ServerDocForm.FallbackTitle("site")), true);
                SetLabelTip(SideNavItem.Site, siteTitle);
            }

            if (accountMode == SideNavAccountMode.Email)
            {
                // In email mode the label is the trimmed address and the monogram is drawn from
                // it; the other modes clear the monogram and pick a glyph instead.
                _sideNav.SetLabel(SideNavItem.Account, _accountEmail.Trim(), true);
                _sideNav.SetMonogram(_accountEmail);
            }
            else
            {
                var signIn = accountMode == SideNavAccountMode.SignIn;
                _sideNav.SetLabel(SideNavItem.Account, signIn ? "Войти" : "Профиль", false);
                _sideNav.SetMonogram(null);
                _sideNav.SetAccountGlyph(signIn ? LineIcons.Glyph.EnterBox : LineIcons.Glyph.User);
            }
            SyncSideNavHighlight();
        }

        /// <summary>
        /// The Plans chip depends on the strip kind, which is null when there is no plan model, and
        /// on whether the current screen or the promo already shows the plan.
        /// </summary>
        void UpdatePlansChip()
        {
            if (_sideNav == null) return;
            var model = _planModel;
            var strip = model == null ? (PlanStripKind?)null : model.Kind;
            // The strip on this screen already says it, so the menu keeps its separate colours.
            var thisScreen = SideNavPolicy.CentreSaysPlan(_nav.Current, strip) || _promoServiceShown;
            _sideNav.SetChip(SideNavItem.Plans, SideNavPolicy.PlansChipFor(strip, thisScreen));
        }

        void SetLabelTip(SideNavItem item, string full) { _sideNav.SetTip(item, full); }

        // The font the menu draws the label in: ApplyLabelFont's own pick, so the width
        // that decides a keep and the size that gets drawn never read differently.
        int MeasureMenuLabel(string text)
        {
            // Without a menu the wide font is used. The text is measured on one line, with no
            // padding and no prefix handling, inside an unbounded size so wrapping never narrows
            // the result.
            var font = SideNav.LabelFont(_sideNav != null && _sideNav.Narrow, true);
            return TextRenderer.MeasureText(text ?? string.Empty, font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        string FitMenuLabel(string server, string fallback)
        {
            // Without a menu the room is 0, so a non-empty server title survives only if it
            // measures zero wide.
            return FitMenuLabel(server, fallback, MeasureMenuLabel, _sideNav == null ? 0 : _sideNav.LabelRoomPx(false));
        }

        // The server's name or the ours: whichever of them still fits the room the label really
        // has. A product that overflows a menu reads as cut off however cleanly it breaks, and
        // an English product on Cyrillic metrics overflows although the lengths fit.
        internal static string FitMenuLabel(string server, string fallback, Func<string, int> measure, int room)
        {
            // The text is trimmed, and null or empty returns the fallback without measuring. With
            // 120 px of room, " Promo " measuring 90 gives "Promo", while measuring 130 gives the
            // fallback; the fallback itself is never measured.
            var text = (server ?? string.Empty).Trim();
            if (text.Length == 0) return fallback;
            return measure(text) <= room ? text : fallback;
        }

        // Signed-in, a local account, or the entry to one: the three things the account
        // row can say.
        SideNavAccountMode AccountRowMode()
        {
            // The third argument is true when there is a session or an account object is loaded.
            return SideNavPolicy.AccountModeFor(_accountEmail, IsSignedOutBarrierUp(), HasSession() || _account != null);
        }

        void SyncSideNavHighlight()
        {
            if (_sideNav == null) return;
            _sideNav.Highlight(SideNavPolicy.HighlightForStack(_nav.Sections, false));
            UpdatePlansChip();
            UpdatePromoSlot();
        }

        // Drives visibility and restyles the title bar to whichever surface it stands on.
        void SetSideNavShown(bool shown)
        {
            // Does nothing without a menu or when the state already matches, so the log line and
            // timer arming happen once per real change. A hidden menu puts the logo and name on
            // the title bar; a shown menu blanks its text.
            if (_sideNav == null || _sideNavYielded == !shown) return;
            _sideNavYielded = !shown;
            _sideNav.Visible = shown;
            _titleBar.ShowLogo = !shown;
            _titleBar.Text = shown ? string.Empty : "Sylevik";
            ArmPromoTimers();
            if (!_demo) AppLog.Write("side_nav " + (shown ? "shown" : "yielded") + " section=" + (_nav.Current ?? "-"));
        }

        int SideNavWidthNow()
        {
            // The menu's design width passed through S; 0 when there is no menu.
            return _sideNav == null ? 0 : S(_sideNav.DesignWidth);
        }

        // The slug names the screen the user is standing on.
        string MenuScreenSlug()
        {
            // The three document-style sections get the "screen_" prefix, and any other or null
            // section reports as "home".
            switch (_nav.Current)
            {
                case "settings": return "settings";
                case "add_device": return "add_device";
                case "phone": return "phone";
                case "tv": return "tv";
                case "pc": return "pc";
                case "mac": return "mac";
                case "quest": return "quest";
                case "tg": return "screen_tg";
                case "device2": return "screen_device2";
                case "site": return "screen_site";
                default: return "home";
            }
        }

        /// <summary>
        /// Home always goes home. Add device or Site pressed while already on that page does
        /// nothing. Account opens sign-in in SignIn mode and the profile otherwise.
        /// </summary>
        void OnSideNavItem(SideNavItem item)
        {
            if (item == SideNavItem.Home) { GoHome(); return; }
            if (item == SideNavItem.AddDevice && _nav.Current == "add_device") return;
            if (item == SideNavItem.Site && _nav.Current == "site") return;
            // Tapping the page the current tab's item leads to goes back to that tab's own page, exactly.
            if (NavReturnToTabRoot(item)) return;
            switch (item)
            {
                case SideNavItem.Telegram: OpenTelegram(); break;
                case SideNavItem.Plans: OpenAccountScreen(AccountScreen.Plans, false, true); break;
                case SideNavItem.AddDevice: OnAndroidPromoClick(MenuScreenSlug()); break;
                case SideNavItem.Support: OpenAccountScreen(AccountScreen.Support, false, false); break;
                case SideNavItem.Quest: OpenQuest(); break;
                case SideNavItem.Site: OpenServerDocFrom("site", MenuScreenSlug()); break;
                case SideNavItem.Settings: OpenSettings(); break;
                case SideNavItem.Account:
                    if (AccountRowMode() == SideNavAccountMode.SignIn) OnSignInLinkClick();
                    else OpenAccountScreen(AccountScreen.Profile, false, true);
                    break;
                case SideNavItem.SignIn: OnSignInLinkClick(); break;
            }
        }

        void GoHome()
        {
            // With no section open there is nothing to leave. The navigation stack is reset and
            // hidden sections are closed before the visible one.
            if (_sectionForm == null) return;
            _nav.Reset();
            CloseHiddenSections();
            _sectionForm.Close();
        }

        /// <summary>
        /// Enables or disables the four account-dependent items together.
        /// </summary>
        void SetSideNavAccountItemsEnabled(bool enabled)
        {
            if (_sideNav == null) return;
            _sideNav.SetEnabled(SideNavItem.Plans, enabled);
            _sideNav.SetEnabled(SideNavItem.Account, enabled);
            _sideNav.SetEnabled(SideNavItem.SignIn, enabled);
            _sideNav.SetEnabled(SideNavItem.Quest, enabled);
        }

        internal void PressSideNav(SideNavItem item) { OnSideNavItem(item); }

        // What the menu really holds.
        internal List<SideNavItem> SideNavItems { get { return _sideNav == null ? new List<SideNavItem>() : _sideNav.VisibleItems; } }
        internal string SideNavLabel(SideNavItem item) { return _sideNav == null ? null : _sideNav.ButtonOf(item).Text; }
        internal string SideNavChip(SideNavItem item) { return _sideNav == null ? null : _sideNav.ButtonOf(item).Chip; }
        internal bool SideNavChipShown(SideNavItem item) { return _sideNav != null && _sideNav.ButtonOf(item).ChipShown; }
        /// <summary>
        /// Reports Home when there is no menu.
        /// </summary>
        internal SideNavItem SideNavHighlighted { get { return _sideNav == null ? SideNavItem.Home : _sideNav.Highlighted; } }
        internal bool SideNavNarrow { get { return _sideNav != null && _sideNav.Narrow; } }

        /// <summary>
        /// In the preview the dot follows the preview flag. Otherwise QuestDot decides from the
        /// tab, the badge, the campaign revision and the saved seen revision, and there is no dot
        /// without a campaign.
        /// </summary>
        void UpdateQuestDot()
        {
            if (_sideNav == null) return;
            bool shown;
            if (_demo) shown = _questTab && _questDotPreview;
            else
            {
                var campaign = _questSnapshot == null ? null : _questSnapshot.Campaign;
                shown = campaign != null && SideNavPolicy.QuestDot(
                    _questTab, campaign.Badge, campaign.Rev, QuestSeenRev());
            }
            _sideNav.SetNewDot(SideNavItem.Quest, shown);
        }

        /// <summary>
        /// Returns -1 when reading the setting throws.
        /// </summary>
        static int QuestSeenRev()
        {
            try { return AppSettings.QuestBadgeSeenRev; }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Saves the campaign revision as seen only when it has a badge and the saved revision
        /// differs, so repeat visits do not write again. A failed save is logged and the dot is
        /// refreshed anyway.
        /// </summary>
        void MarkQuestSeen()
        {
            if (_demo)
            {
                _questDotPreview = false;
                UpdateQuestDot();
                return;
            }
            var campaign = _questSnapshot == null ? null : _questSnapshot.Campaign;
            if (campaign != null && campaign.Badge != QuestBadgeKind.None && QuestSeenRev() != campaign.Rev)
            {
                try { AppSettings.QuestBadgeSeenRev = campaign.Rev; }
                catch (Exception ex) { AppLog.Write("quest_badge_seen_save_fail " + ex.GetType().Name); }
            }
            UpdateQuestDot();
        }

        internal bool QuestDotShown
        {
            get { return _sideNav != null && _sideNav.NewDotOf(SideNavItem.Quest); }
        }

        /// <summary>
        /// How far the dial can shrink: a negative Air is the shortfall, capped at 44 and at the
        /// dial's margin above LocationDialMin. With Air -30, DialSize 180 and LocationDialMin 160,
        /// room is 30 and the give is 20. A non-negative Air gives 0.
        /// </summary>
        internal static int LocationDialGive(Grid grid)
        {
            var room = Math.Min(44, Math.Max(0, -grid.Air));
            return Math.Max(0, Math.Min(room, grid.DialSize - LocationDialMin));
        }

        /// <summary>
        /// How far the dial can grow back: at most 44 and the gap to BaseDialSize, limited by
        /// Air+44. With DialSize 150, BaseDialSize 170 and Air -10 the result is 20; with Air -50,
        /// Air+44 is -6, so the result is 0.
        /// </summary>
        internal static int LocationDialGrow(Grid grid)
        {
            var room = Math.Min(44, BaseDialSize - grid.DialSize);
            return Math.Max(0, Math.Min(room, grid.Air + 44));
        }
    }
}
