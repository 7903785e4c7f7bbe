/*
 * Connects the main window to the desk of server broadcast notices. It decides when a broadcast
 * takes the home notice line and when it pops up as a modal. It also decides whether a pending
 * broadcast for a campaign holds back that campaign's offer balloon, startup promo or trial
 * paywall. Panel cards are rebuilt only when a signature of the current notices changes, and each
 * display is recorded on the desk, persisted, and reported to the log and telemetry. Button
 * actions open a link, look up a live offer on a worker thread, or open an in-app screen. The
 * Telegram tab is shown from its content document and the detected Telegram presence.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using Microsoft.Win32;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// Главное окно.
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Asks the desk to retire offer broadcasts as of now; `reason` appears only in the log. It
        /// persists and refreshes views only when something was removed, logging each as
        /// "id/campaign".
        /// </summary>
        private void JudgeOfferBroadcasts(string reason)
        {
            // Nothing is judged in demo mode, before broadcasts are loaded, or after the form is
            // disposed.
            if (_demo || !_broadcastsLoaded || IsDisposed) return;
            BroadcastDesk desk = Broadcasts;
            List<StoredBroadcast> judged = desk.JudgeOffers(DateTime.UtcNow);
            if (judged.Count > 0)
            {
                List<string> archived = new List<string>();
                foreach (StoredBroadcast s in judged) archived.Add(s.Notice.Id + "/" + s.Notice.OfferCampaignId);
                AppLog.Write("broadcast: со скидкой сняты (" + reason + "): " + string.Join(", ", archived.ToArray()));
                PersistBroadcasts();
                RefreshBroadcastViews();
            }
            // The flag is cleared before retrying the prompt because DecideBroadcastModal logs an
            // AwaitsOffer verdict only when this flag was false beforehand.
            if (desk.ModalAwaitsOffer)
            {
                desk.ModalAwaitsOffer = false;
                MaybePromptBroadcast();
            }
        }

        /// <summary>
        /// Calls InitBroadcasts first, so this works even before anything else has touched the
        /// desk.
        /// </summary>
        private HashSet<string> BroadcastOfferCampaignsHeld()
        {
            InitBroadcasts();
            return Broadcasts.OfferCampaignsHeld(DateTime.UtcNow, BroadcastPromoOn());
        }

        /// <summary>
        /// Holds the balloon when a broadcast holds the campaign and either its modal already ran
        /// this launch or the window is visible and not minimized. A hidden window therefore does
        /// not swallow a balloon for a broadcast nobody has seen yet.
        /// </summary>
        private bool BroadcastHoldsOfferBalloon(string campaign)
        {
            if (_demo || string.IsNullOrEmpty(campaign)) return false;
            if (!BroadcastOfferCampaignsHeld().Contains(campaign)) return false;
            if (!Broadcasts.OfferShownThisLaunch.Contains(campaign) && (!Visible || WindowState == FormWindowState.Minimized)) return false;
            // HashSet.Add returns true only the first time, so the hold is logged once per
            // campaign.
            if (_broadcastOfferHoldLogged.Add(campaign)) AppLog.Write("notices: балун акции придержан — окно рассылки с той же кампанией (" + campaign + ") в этом запуске");
            return true;
        }

        /// <summary>
        /// Returns true, and starts a modal prompt, when some held campaign has not had its
        /// broadcast modal this launch; already shown campaigns are subtracted first.
        /// </summary>
        private bool OfferBalloonYieldsToBroadcast()
        {
            if (_demo) return false;
            HashSet<string> held = BroadcastOfferCampaignsHeld();
            held.ExceptWith(Broadcasts.OfferShownThisLaunch);
            if (held.Count == 0) return false;
            AppLog.Write("offer toast: окно рассылки со скидкой (" + string.Join(", ", held) + ") вместо экрана акции");
            MaybePromptBroadcast();
            return true;
        }

        /// <summary>
        /// Runs on a non-UI thread and marshals the check onto the UI thread with a blocking
        /// Invoke. Any exception, such as the handle going away between the check and the call,
        /// yields false, and the startup offer is not held.
        /// </summary>
        private bool StartupOfferHeldByBroadcast(string campaign)
        {
            if (_demo || IsDisposed || !IsHandleCreated) return false;
            try { return (bool)Invoke(new Func<bool>(() => BroadcastHoldsStartupOffer(campaign))); }
            catch (Exception) { return false; }
        }

        private bool BroadcastHoldsStartupOffer(string campaign)
        {
            if (_demo || string.IsNullOrEmpty(campaign) || !BroadcastOfferCampaignsHeld().Contains(campaign)) return false;
            AppLog.Write("offer: промо при запуске не показываю — окно рассылки с той же кампанией (" + campaign + ") в этом запуске");
            return true;
        }

        /// <summary>
        /// Three answers. True means the broadcast for this campaign already showed this launch.
        /// False means it is still pending and the paywall is postponed, logged once per campaign.
        /// Null means no broadcast concerns this campaign.
        /// </summary>
        private bool? BroadcastCountsTrialPaywall(string campaign)
        {
            if (_demo || string.IsNullOrEmpty(campaign)) return null;
            if (Broadcasts.OfferShownThisLaunch.Contains(campaign)) return true;
            if (BroadcastOfferCampaignsHeld().Contains(campaign))
            {
                if (_broadcastPaywallHoldLogged.Add(campaign)) AppLog.Write("paywall_auto: отложен — окно рассылки с той же кампанией (" + campaign + ") ждёт показа");
                return false;
            }
            return null;
        }

        /// <summary>
        /// Records that the offer screen ran for a campaign this launch; an empty campaign is
        /// ignored.
        /// </summary>
        private void NoteOfferScreenForBroadcasts(string campaign)
        {
            if (!string.IsNullOrEmpty(campaign)) Broadcasts.OfferScreenThisLaunch.Add(campaign);
        }

        /// <summary>
        /// A missing notice or button is unusable. Every action other than Open, and Open without a
        /// screen, is usable. Friends and Tg screens are usable only while their tabs exist.
        /// </summary>
        private bool BroadcastButtonUsable(BroadcastNotice n)
        {
            if (n == null || n.Button == null) return false;
            if (n.Button.Action != BroadcastAction.Open || !n.Button.Screen.HasValue) return true;
            switch (n.Button.Screen.Value)
            {
                case BroadcastScreen.Friends: return _questTab;
                case BroadcastScreen.Tg: return _tgTab;
                default: return true;
            }
        }

        private void RefreshBroadcastViews()
        {
            if (IsDisposed) return;
            SyncBroadcastCards();
            UpdateBroadcastBar();
        }

        /// <summary>
        /// Rebuilds the broadcast cards in the content store and skips the work when nothing
        /// changed. The signature is each notice's wire JSON followed by "|1;" or "|0;" for button
        /// usability. A tab appearing or vanishing therefore also forces a rebuild even when the
        /// notices stay the same.
        /// </summary>
        private void SyncBroadcastCards()
        {
            if (_contentStore == null) return;
            // Demo mode uses an empty list, which removes every broadcast card.
            List<BroadcastNotice> current = _demo ? new List<BroadcastNotice>() : Broadcasts.Current(DateTime.UtcNow);
            StringBuilder sig = new StringBuilder();
            foreach (BroadcastNotice n in current)
                sig.Append(Json.Serialize(n.ToWire())).Append(BroadcastButtonUsable(n) ? "|1;" : "|0;");
            string signature = sig.ToString();
            if (string.Equals(signature, _broadcastCardsSignature, StringComparison.Ordinal)) return;
            _broadcastCardsSignature = signature;
            HashSet<string> want = new HashSet<string>(StringComparer.Ordinal);
            // Card ids are the notice id prefixed with "b:". Ids no longer wanted are removed
            // locally, and the loop walks a copy so the tracked ids can be edited during it.
            foreach (BroadcastNotice n in current) want.Add("b:" + n.Id);
            foreach (string id in new List<string>(_broadcastCardIds))
                if (!want.Contains(id))
                {
                    _contentStore.RemoveLocal(id);
                    _broadcastCardIds.Remove(id);
                }
            // Every current card is put again, walking from the last notice to the first, so
            // changed content replaces the stored card.
            for (int i = current.Count - 1; i >= 0; i--)
            {
                ContentDoc c = BroadcastView.Card(current[i], BroadcastButtonUsable(current[i]));
                _contentStore.PutLocal(c);
                _broadcastCardIds.Add(c.Id);
            }
            UpdateBell();
            if (_noticesForm != null && !_noticesForm.IsDisposed) _noticesForm.ContentUpdated();
        }

        /// <summary>
        /// Builds the title-bar controls once and needs the title bar to exist. The broadcast bar
        /// is added hidden; the notice line is the control that gets laid out, and layout reruns on
        /// every title-bar resize.
        /// </summary>
        private void BuildBroadcastBar()
        {
            if (_titleBar == null || _broadcastBar != null) return;
            _broadcastBar = new BroadcastBar();
            _broadcastBar.Height = 36;
            _broadcastBar.Top = 4;
            _broadcastBar.Visible = false;
            _titleBar.Controls.Add(_broadcastBar);
            _noticeLine = new NoticeLine();
            _noticeLine.Height = 36;
            _noticeLine.Top = 4;
            _noticeLine.Click += delegate { OnNoticeLineClick(); };
            _titleBar.Controls.Add(_noticeLine);
            _titleBar.Resize += delegate { LayoutBroadcastBar(); };
        }

        /// <summary>
        /// Collects home notice candidates: mode notices, the location candidate, the service
        /// notice (skipped in error state), the broadcast banner and the email gate. On home the
        /// policy picks one; off home only the email gate can show.
        /// </summary>
        private void UpdateBroadcastBar()
        {
            if (_noticeLine == null) return;
            bool homeActive = _sectionForm == null;
            // An error that is not about the subscription lets the connect flow take priority over
            // the banner.
            bool yieldErrorToConnect = _state == ConnectionState.Error && !_errorNeedsSubscription;
            string locationHold = BroadcastPick.HomeBannerHeldBy(yieldErrorToConnect, BroadcastFirstConnect(), false);
            BroadcastNotice lineBroadcast = null;
            // The banner is requested only on home, with no location hold, and once broadcasts are
            // loaded or in demo.
            if (homeActive && locationHold == null && (_demo || _broadcastsLoaded))
                lineBroadcast = Broadcasts.HomeBanner(DateTime.UtcNow, BroadcastPromoOn());
            List<HomeNotice> locals = new List<HomeNotice>(_modeNotices);
            if (_locNoticeCandidate != null) locals.Add(_locNoticeCandidate);
            if (_state != ConnectionState.Error)
            {
                HomeNotice svc = ServiceNoticeCandidate();
                if (svc != null) locals.Add(svc);
            }
            if (lineBroadcast != null)
                locals.Add(new HomeNotice { Kind = HomeNoticeKind.Broadcast, Glyph = BroadcastView.GlyphFor(lineBroadcast), Tone = BroadcastForm.ToneOf(lineBroadcast.Tone), Title = lineBroadcast.Title, OpensOwnWindow = true });
            HomeNotice emailGate = EmailGateNotice();
            if (emailGate != null) locals.Add(emailGate);
            HomeNotice pick = homeActive ? HomeNoticePolicy.Pick(locals) : emailGate;
            // The broadcast is remembered for click handling only if the policy actually picked
            // the broadcast entry.
            _lineBroadcast = pick != null && pick.Kind == HomeNoticeKind.Broadcast ? lineBroadcast : null;
            _noticeLine.SetNotice(pick);
            LayoutBroadcastBar();
            // Persists and reports only when the line is visible and the desk says this banner
            // display was new to it.
            if (_lineBroadcast != null && _noticeLine.Visible && !_demo && Broadcasts.NoteBannerShown(_lineBroadcast))
            {
                PersistBroadcasts();
                ReportBroadcast(_lineBroadcast, BroadcastDisplay.Banner, false, null);
            }
        }

        /// Тест: что сейчас показано в строке home (null — строки нет).
        internal HomeNotice HomeNoticeShown { get { return _noticeLine != null ? _noticeLine.Notice : null; } }

        /// <summary>
        /// Lays the notice line out in a 44 px design grid scaled to the title-bar height. With
        /// th=66, s(36)=54. It is centred, pushed left of the right reserve with a left margin of
        /// s(16), and hidden when too narrow.
        /// </summary>
        private void LayoutBroadcastBar()
        {
            NoticeLine line = _noticeLine;
            if (line == null || _titleBar == null) return;
            // At least 1, so the scale and logical width never divide by zero.
            int th = Math.Max(1, _titleBar.Height);
            Func<int, int> s = delegate(int v) { return (int)Math.Round(v * th / 44.0); };
            if (line.Notice == null) { line.Visible = false; SyncNoticeLineTip(); return; }
            int lh = s(36);
            int tw = _titleBar.Width;
            // Logical width undoes the scale before asking the policy: tw=990, th=66 gives 660.
            int logical = (int)Math.Round(tw * 44.0 / th);
            int maxW = s(HomeNoticePolicy.LineWidthFor(logical));
            int w = line.PreferredWidth(maxW, lh);
            int x = (tw - w) / 2;
            int reserveRight = _titleBar.RightReserveWidth() + s(8);
            int right = tw - reserveRight;
            // Example at th=44: tw=800 and reserve 100+8 give right=692. With w=600 centred at
            // x=100, 700>692, so x=max(16,92)=92 and w=min(600,600)=600.
            if (x + w > right) { x = Math.Max(s(16), right - w); w = Math.Min(w, right - x); }
            // Hidden when the space that could be offered is under s(200) or no width remains.
            if (Math.Min(maxW, right - s(16)) < s(200) || w <= 0) { line.Visible = false; SyncNoticeLineTip(); return; }
            line.Bounds = new Rectangle(x, (th - lh) / 2, w, lh);
            line.Visible = true;
            SyncNoticeLineTip();
        }

        /// <summary>
        /// The tooltip carries the full title only while the visible line truncates it. The last
        /// tip is cached so SetToolTip runs only when it changes.
        /// </summary>
        private void SyncNoticeLineTip()
        {
            if (_homeTip == null || _noticeLine == null) return;
            HomeNotice n = _noticeLine.Notice;
            string tip = n != null && _noticeLine.Visible && _noticeLine.TitleTruncated() ? n.Title : null;
            if (string.Equals(tip, _noticeLineTip, StringComparison.Ordinal)) return;
            _noticeLineTip = tip;
            _homeTip.SetToolTip(_noticeLine, tip);
        }

        /// <summary>
        /// Routes a click on the home notice line; inert notices do nothing. The click is reported
        /// first, then the email gate and broadcast kinds go to their own screens.
        /// </summary>
        private void OnNoticeLineClick()
        {
            HomeNotice n = _noticeLine != null ? _noticeLine.Notice : null;
            if (n == null || n.Inert) return;
            NoteUiClick("home_notice_details", _sectionForm == null ? "home" : MenuScreenSlug(),
                new Dictionary<string, string> { { "kind", HomeNoticeSlug(n.Kind) } });
            if (n.Kind == HomeNoticeKind.EmailGate) { OpenEmailGateScreen(MainForm.EmailGateReasonBanner); return; }
            if (n.Kind == HomeNoticeKind.Broadcast) { OnBroadcastBarDetails(); return; }
            Action act;
            if (_modeNoticeActions.TryGetValue(n.Kind, out act) && act != null)
            {
                // Browser bypass and mode fallback run their action through OnModeLineClick via
                // _modeLineAction. Other registered kinds run their action directly, and kinds
                // with no action get the generic dialog.
                if (n.Kind == HomeNoticeKind.BrowserBypass || n.Kind == HomeNoticeKind.ModeFallback)
                {
                    _modeLineAction = act;
                    OnModeLineClick();
                }
                else act();
                return;
            }
            ShowHomeNoticeDialog(n);
        }

        /// <summary>
        /// BrowserExt and BrowserExtFixed share a slug; every kind not listed, Broadcast included,
        /// maps to "broadcast".
        /// </summary>
        internal static string HomeNoticeSlug(HomeNoticeKind kind)
        {
            switch (kind)
            {
                case HomeNoticeKind.BrowserBypass: return "browser_bypass";
                case HomeNoticeKind.Leak: return "leak";
                case HomeNoticeKind.ModeFallback: return "fallback";
                case HomeNoticeKind.BrowserExt:
                case HomeNoticeKind.BrowserExtFixed: return "browser_ext";
                case HomeNoticeKind.Telegram: return "telegram";
                case HomeNoticeKind.Location: return "location";
                case HomeNoticeKind.Service: return "subscription";
                case HomeNoticeKind.EmailGate: return "email_gate";
                default: return "broadcast";
            }
        }

        /// <summary>
        /// Without an action label the single button reads "Понятно". Only an answer of 0 outside
        /// demo leads to a follow-up.
        /// </summary>
        private void ShowHomeNoticeDialog(HomeNotice notice)
        {
            string title = string.IsNullOrEmpty(notice.DialogTitle) ? notice.Title : notice.DialogTitle;
            bool hasAction = !string.IsNullOrEmpty(notice.ActionLabel);
            int r;
            using (NoticeDialog dlg = new NoticeDialog(notice.Glyph, notice.Tone, title, notice.Body,
                hasAction ? notice.ActionLabel : "Понятно", false, hasAction))
            {
                ShowDialogShell(dlg);
                r = dlg.Answer;
            }
            if (r != 0 || _demo) return;
            switch (notice.Kind)
            {
                // With an action, a location notice retries the chosen location; without one,
                // answer 0 dismisses the notice.
                case HomeNoticeKind.Location:
                    if (hasAction) RetryChosenLocation("notice");
                    else DismissLocationNotice();
                    break;
                case HomeNoticeKind.Service:
                    if (hasAction)
                    {
                        // A trial strip leads to the plans list, anything else to renewal.
                        bool trial = _stripNotice != null && _stripNotice.Trial;
                        OnPlanAction(trial ? PlanCtaAction.Plans : PlanCtaAction.Renew);
                    }
                    break;
            }
        }

        /// <summary>
        /// Opens details for the broadcast currently on the line. _broadcastDialogOpen blocks
        /// reentry and is reset in finally even if the dialog throws. Hide takes precedence over
        /// the action button.
        /// </summary>
        private void OnBroadcastBarDetails()
        {
            BroadcastNotice n = _lineBroadcast;
            if (n == null || _broadcastDialogOpen) return;
            bool usable = BroadcastButtonUsable(n);
            bool dismissAllLines, hidePressed;
            using (BroadcastForm form = BroadcastForm.Details(n, usable))
            {
                _broadcastDialogOpen = true;
                try { ShowDialogShell(form); }
                finally { _broadcastDialogOpen = false; }
                dismissAllLines = form.ActionPressed;
                hidePressed = form.HidePressed;
            }
            if (hidePressed) { HideLineBroadcast(n); return; }
            if (dismissAllLines) RunBroadcastAction(n, "home");
        }

        /// <summary>
        /// Persists only when the ledger reports a change, but always recomputes the line so
        /// another notice can take the slot.
        /// </summary>
        private void HideLineBroadcast(BroadcastNotice n)
        {
            if (n == null) return;
            if (Broadcasts.Ledger.HideBanner(n.Id)) { AppLog.Write("broadcast_banner скрыта id=" + n.Id); PersistBroadcasts(); }
            UpdateBroadcastBar();
        }

        /// <summary>
        /// Pre-checks the decision, then queues the prompt on the UI queue and decides again there,
        /// since state may change before the delegate runs. _broadcastPromptQueued keeps at most
        /// one prompt queued.
        /// </summary>
        private void MaybePromptBroadcast()
        {
            if (_demo || IsDisposed || !IsHandleCreated || _broadcastPromptQueued || _broadcastDialogOpen || !_broadcastsLoaded) return;
            if (DecideBroadcastModal() == null) return;
            _broadcastPromptQueued = true;
            OnUi(delegate
            {
                _broadcastPromptQueued = false;
                BroadcastNotice n = DecideBroadcastModal();
                if (n != null) ShowBroadcastModal(n);
            });
        }

        /// <summary>
        /// Turns the desk verdict into a notice to show or null. The awaits-offer flag is read
        /// before DecideModal so the wait is logged only when it begins. Holds after the offer
        /// screen are logged once per notice id.
        /// </summary>
        private BroadcastNotice DecideBroadcastModal()
        {
            BroadcastDesk desk = Broadcasts;
            bool awaitsOffer = desk.ModalAwaitsOffer;
            BroadcastModalDecision d = desk.DecideModal(DateTime.UtcNow, BroadcastPromoOn(), _startupOfferSettled);
            switch (d.Verdict)
            {
                case BroadcastModalVerdict.Show:
                    return d.Notice;
                case BroadcastModalVerdict.AfterOfferScreen:
                    if (_broadcastAfterOfferLogged.Add(d.Notice.Id)) AppLog.Write("broadcast_modal придержано id=" + d.Notice.Id + " — экран акции " + d.Notice.OfferCampaignId + " в этом запуске уже был");
                    return null;
                case BroadcastModalVerdict.AwaitsOffer:
                    if (!awaitsOffer) AppLog.Write("broadcast_modal ждёт /offer id=" + d.Notice.Id + " (кампания " + d.Notice.OfferCampaignId + ")");
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// True only for the auth, notices and location routes; its negation is passed to
        /// ModalBlocker.
        /// </summary>
        private bool BroadcastRouteOnTop()
        {
            string route = _nav.Current;
            return string.Equals(route, "auth", StringComparison.Ordinal)
                || string.Equals(route, "notices", StringComparison.Ordinal)
                || string.Equals(route, "location", StringComparison.Ordinal);
        }

        /// <summary>
        /// A first connect means Connecting while no TUN adapter has been seen; a failing settings
        /// read counts as not first.
        /// </summary>
        private bool BroadcastFirstConnect()
        {
            if (_state != ConnectionState.Connecting) return false;
            try { return !AppSettings.TunAdapterSeen; } catch (Exception) { return false; }
        }

        /// <summary>
        /// Asks BroadcastPick for a blocking reason from open dialogs, install, offer and payment
        /// state, first connect and route. If none applies, a hidden or minimized window yields
        /// "hidden".
        /// </summary>
        private string BroadcastModalBlockerNow()
        {
            string reason = BroadcastPick.ModalBlocker(_broadcastDialogOpen || TopmostDialog() != null,
                _installGuard.InFlight, _offerFormOpen, false, HasOutstandingPayment, _paymentForm != null,
                BroadcastFirstConnect(), !BroadcastRouteOnTop());
            if (reason == null && (!Visible || WindowState == FormWindowState.Minimized)) reason = "hidden";
            return reason;
        }

        /// <summary>
        /// Shows the launch modal unless something blocks it, logging each id and reason pair once.
        /// A form that fails to build is logged and dropped.
        /// </summary>
        private void ShowBroadcastModal(BroadcastNotice n)
        {
            string block = BroadcastModalBlockerNow();
            if (block != null)
            {
                if (_broadcastDeclineLogged.Add(n.Id + ":" + block)) AppLog.Write("broadcast_modal отложено id=" + n.Id + " reason=" + block);
                return;
            }
            BroadcastDesk desk = Broadcasts;
            bool actionable = BroadcastButtonUsable(n);
            BroadcastForm form;
            try { form = BroadcastForm.AtLaunch(n, actionable); }
            catch (Exception ex) { AppLog.Write("broadcast_modal failed id=" + n.Id + ": " + ex.GetType().Name); return; }
            bool neverAgain, dismissAllLines;
            using (form)
            {
                _broadcastDialogOpen = true;
                try
                {
                    // The display is recorded, persisted and reflected on the line before the
                    // blocking ShowDialog, so it is stored even if the dialog never returns
                    // normally.
                    desk.NoteModalShown(n, DateTime.UtcNow);
                    AppLog.Write("broadcast_modal показано id=" + n.Id + " repeat=" + BroadcastWire.Of(n.Repeat));
                    PersistBroadcasts();
                    UpdateBroadcastBar();
                    form.ShowDialog(this);
                }
                finally { _broadcastDialogOpen = false; }
                neverAgain = form.NeverAgain;
                // An action press counts only when the button was usable at show time.
                dismissAllLines = form.ActionPressed && actionable;
            }
            bool left;
            // Persists and refreshes only when the desk reports a change; `left` is reported as
            // never_again.
            if (desk.NoteModalClosed(n, neverAgain, out left))
            {
                PersistBroadcasts();
                RefreshBroadcastViews();
            }
            ReportBroadcast(n, BroadcastDisplay.Modal, left, dismissAllLines ? new BroadcastAction?(n.Button.Action) : null);
            // The action runs after reporting and only while the form still exists.
            if (dismissAllLines && !IsDisposed) RunBroadcastAction(n, "broadcast_modal");
        }

        /// <summary>
        /// Rechecks usability, then reports the click and logs it; both happen before the demo
        /// check, so demo clicks are still recorded.
        /// </summary>
        private void RunBroadcastAction(BroadcastNotice n, string screen)
        {
            if (n == null || n.Button == null || !BroadcastButtonUsable(n)) return;
            BroadcastButton button = n.Button;
            string actionSlug = BroadcastWire.Of(button.Action);
            NoteUiClick("broadcast_action", screen,
                new Dictionary<string, string> { { "id", n.Id }, { "action", actionSlug } });
            AppLog.Write("broadcast_action id=" + n.Id + " action=" + actionSlug + " screen=" + screen);
            if (_demo) return;
            switch (button.Action)
            {
                case BroadcastAction.OpenUrl:
                    // Links outside ContentUrl's allow list are blocked and logged. OpenOrCopy
                    // returns non-empty text when there is something to show, and that text goes
                    // in a toast.
                    if (string.IsNullOrEmpty(button.Url) || !ContentUrl.IsAllowed(button.Url)) { AppLog.Write("content_link_blocked slot=broadcast id=" + n.Id); return; }
                    string copied = ContentLinkOpen.OpenOrCopy(button.Url);
                    if (copied.Length > 0) Toast.Show(this, copied);
                    break;
                case BroadcastAction.Offer:
                    // An offer action without a campaign id does nothing.
                    if (!string.IsNullOrEmpty(button.CampaignId)) OpenBroadcastOffer(n, button.CampaignId, screen);
                    break;
                default:
                    // Open without a screen does nothing; screens not listed are ignored.
                    if (!button.Screen.HasValue) break;
                    switch (button.Screen.Value)
                    {
                        case BroadcastScreen.Plans: OpenAccountScreen(AccountScreen.Plans); break;
                        case BroadcastScreen.Friends: OpenQuest(); break;
                        case BroadcastScreen.Tg: OpenTelegram(); break;
                        case BroadcastScreen.Devices: OpenAddDevice(); break;
                        case BroadcastScreen.Support: OpenAccountScreen(AccountScreen.Support); break;
                    }
                    break;
            }
        }

        /// «Кампания жива → промо» — /public/offer (гость) либо /offer (вошедший): с сервера, не по слепому коду.
        private void OpenBroadcastOffer(BroadcastNotice n, string campaign, string screen)
        {
            // The account epoch is captured so a result that arrives after sign-in or sign-out
            // changed is dropped. The fetch runs on the thread pool.
            int epoch = Volatile.Read(ref _accountEpoch);
            ThreadPool.QueueUserWorkItem(delegate
            {
                OfferInfo offer = null;
                try
                {
                    // Signed in, the token fetches /offer and the response is remembered.
                    // Otherwise the public offer is fetched with the cached ETag and the current
                    // live offer is read.
                    string t = IsSignedOutBarrierUp() ? null : CachedToken();
                    if (!string.IsNullOrEmpty(t))
                    {
                        DateTime reqAt = DateTime.UtcNow;
                        OfferResponse r = _billing.GetOfferResponse(t);
                        RememberLiveOffer(r, reqAt);
                        offer = r == null ? null : r.Offer;
                    }
                    else
                    {
                        PublicOfferResponse r = _billing.GetPublicOfferResponse(_deviceId, SafeOfferInstallId(), CurrentPublicOfferETag());
                        RememberPublicOffer(r);
                        offer = CurrentLiveOffer();
                    }
                }
                catch (Exception ex) { AppLog.Write("broadcast_offer failed: " + ex.GetType().Name); }
                OnUi(delegate
                {
                    if (IsDisposed || epoch != Volatile.Read(ref _accountEpoch)) return;
                    // The promo is shown only if the campaign matches, its discount is still
                    // active and it was not already paid; any other case opens Plans.
                    if (offer != null && string.Equals(offer.CampaignId, campaign, StringComparison.Ordinal)
                        && BroadcastDesk.DiscountActive(offer, DateTime.UtcNow)
                        && !OfferPromoPolicy.WasPaid(SafeOfferMarks(), campaign))
                    {
                        NoteUiClick("broadcast_offer", screen, new Dictionary<string, string> { { "id", n.Id } });
                        AppLog.Write("broadcast_offer id=" + n.Id + ": кампания " + campaign + " жива — промо");
                        ShowOfferPromo(offer);
                        return;
                    }
                    AppLog.Write("broadcast_offer id=" + n.Id + ": кампании " + campaign + " нет — Тарифы");
                    OpenAccountScreen(AccountScreen.Plans);
                });
            });
        }

        /// <summary>
        /// Always logs; telemetry is skipped when absent or in demo mode.
        /// </summary>
        private void ReportBroadcast(BroadcastNotice n, BroadcastDisplay display, bool neverAgain, BroadcastAction? action)
        {
            AppLog.Write("broadcast_notice id=" + n.Id + " display=" + BroadcastWire.Of(display) + " shown=1 repeat=" + BroadcastWire.Of(n.Repeat)
                + (neverAgain ? " never_again=1" : string.Empty)
                + (action.HasValue ? " action=" + BroadcastWire.Of(action.Value) : string.Empty));
            if (_telemetry == null || _demo) return;
            _telemetry.Track("broadcast_notice", "info", n.Id, BroadcastEventData(n, display, neverAgain, action));
        }

        /// <summary>
        /// Builds the telemetry payload. "never_again" and "action" are present only when set;
        /// "shown" is always "1".
        /// </summary>
        internal static Dictionary<string, string> BroadcastEventData(BroadcastNotice n, BroadcastDisplay display, bool neverAgain, BroadcastAction? action)
        {
            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.Ordinal);
            data["id"] = n.Id;
            data["display"] = BroadcastWire.Of(display);
            data["shown"] = "1";
            data["repeat"] = BroadcastWire.Of(n.Repeat);
            if (neverAgain) data["never_again"] = "1";
            if (action.HasValue) data["action"] = BroadcastWire.Of(action.Value);
            return data;
        }

        /// <summary>
        /// Drops the cached desk field and clears the card signature so the next sync rebuilds.
        /// "broadcast-offer" loads the offer preview; "broadcast" and "broadcast-update" load the
        /// service preview.
        /// </summary>
        private void ApplyBroadcastPreview(string mode)
        {
            _broadcastDesk = null;
            _broadcastCardsSignature = string.Empty;
            if (mode == "broadcast" || mode == "broadcast-offer" || mode == "broadcast-update")
            {
                BroadcastNotice pv = mode == "broadcast-offer" ? BroadcastView.PreviewOffer() : BroadcastView.PreviewService();
                Broadcasts.Apply(new List<BroadcastNotice> { pv }, true, DateTime.UtcNow, null);
            }
            UpdateBroadcastBar();
        }

        /// <summary>
        /// Outside demo, starts from the presence remembered in settings.
        /// </summary>
        private void InitTelegramTab()
        {
            if (!_demo) _tgPresence = TelegramPresence.FromRemembered(AppSettings.TelegramSeen);
            ReadTelegramTab();
        }

        /// Вкладка есть, если пришёл непустой документ.
        internal static bool TelegramTabVisible(ContentDoc doc)
        {
            return doc != null && doc.Blocks != null && doc.Blocks.Count > 0;
        }

        /// <summary>
        /// Only a known false presence hides the tab; null leaves it to the document.
        /// </summary>
        internal static bool TelegramTabVisible(ContentDoc doc, bool? telegramPresent)
        {
            return telegramPresent != false && TelegramTabVisible(doc);
        }

        /// <summary>
        /// Unknown presence gives null and installed gives true. Not installed gives false while
        /// the section is closed, and null while it is open, so an open section keeps its tab.
        /// </summary>
        internal static bool? TelegramMenuVerdict(TelegramPresence presence, bool sectionOpen)
        {
            if (presence == null) return null;
            if (presence.Installed) return true;
            if (!sectionOpen) return false;
            return null;
        }

        /// <summary>
        /// Returns a presence to adopt, or null to keep the session one. The first detection is
        /// adopted, later only a change from not installed to installed. A fresh null never
        /// replaces anything.
        /// </summary>
        internal static TelegramPresence NextTelegramPresence(TelegramPresence session, TelegramPresence fresh)
        {
            if (fresh == null) return null;
            if (session == null) return fresh;
            if (!fresh.Installed || session.Installed) return null;
            return fresh;
        }

        /// <summary>
        /// Detects in every call except demo, which returns the preview. The log marks a change
        /// when a session value already existed, and the fresh result is remembered even when not
        /// adopted.
        /// </summary>
        private TelegramPresence QueryTelegramPresence()
        {
            if (_demo) return TelegramPresence.ForPreview();
            TelegramPresence fresh = TelegramPresence.Detect();
            TelegramPresence next = NextTelegramPresence(_tgPresence, fresh);
            if (next != null)
            {
                bool signal = _tgPresence != null;
                _tgPresence = next;
                AppLog.Write(TelegramPresence.LogLine(next, signal));
            }
            RememberTelegramPresence(fresh);
            return fresh;
        }

        private static void RememberTelegramPresence(TelegramPresence presence)
        {
            if (presence != null) AppSettings.TelegramSeen = TelegramPresence.SourceWord(presence.Source);
        }

        /// <summary>
        /// Stops once installed. The first detection is always adopted; later ones only when
        /// installed. Each adoption re-reads the tab and side nav.
        /// </summary>
        private void RecheckTelegramPresence()
        {
            if (_demo || (_tgPresence != null && _tgPresence.Installed)) return;
            TelegramPresence p = TelegramPresence.Detect();
            bool first = _tgPresence == null;
            if (!first && !p.Installed) return;
            _tgPresence = p;
            AppLog.Write(TelegramPresence.LogLine(p, !first));
            RememberTelegramPresence(p);
            ReadTelegramTab();
            UpdateSideNav();
        }

        /// <summary>
        /// Tries the document title, then "Прокси TG", then "TG". The last is returned even if it
        /// is still wider than `available`.
        /// </summary>
        internal static string FitTelegramMenuTitle(string title, Func<string, int> measure, int available)
        {
            string[] steps = new string[] { TelegramProxyForm.TitleOf(new ContentDoc { Title = title }), "Прокси TG", "TG" };
            foreach (string step in steps) if (measure(step) <= available) return step;
            return steps[steps.Length - 1];
        }

        private void ReadTelegramTab()
        {
            ContentDoc doc = _contentStore == null ? null : _contentStore.Doc("tg");
            // The section being open is taken from _tgForm being non-null.
            _tgTab = TelegramTabVisible(doc, TelegramMenuVerdict(_tgPresence, _tgForm != null));
            _tgTabTitle = doc == null ? null : doc.Title;
        }

        private string TelegramMenuLabel()
        {
            // Room is at least 1 px so measuring always has a positive limit.
            int room = _sideNav == null ? 0 : _sideNav.LabelRoomPx(false);
            Font font = SideNav.LabelFont(_sideNav != null && _sideNav.Narrow, true);
            return FitTelegramMenuTitle(_tgTabTitle, text => TextRenderer.MeasureText(text, font,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width, Math.Max(1, room));
        }

        /// <summary>
        /// Relayout is logged only when tab visibility flips. An open Telegram form is updated
        /// while the tab exists and closed when it disappears.
        /// </summary>
        private void OnTelegramContentChanged()
        {
            bool before = _tgTab;
            ReadTelegramTab();
            UpdateSideNav();
            if (before != _tgTab) AppLog.Write("action_row_relayout reason=doc");
            if (_tgForm == null || _tgForm.IsDisposed) return;
            if (_tgTab) _tgForm.ContentUpdated();
            else _tgForm.Close();
        }

        private void OpenTelegram()
        {
            // Presence is queried lazily the first time the tab is opened.
            if (_demo || !_tgTab || !NavEnter("tg")) return;
            if (_tgPresence == null) QueryTelegramPresence();
            AttachTelegram();
        }
    }
}
