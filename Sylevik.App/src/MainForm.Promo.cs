/*
 * Runs the sidebar promo tile. Each tick can fetch the promo feed on a thread-pool worker, apply
 * the answer on the UI thread, prefetch slide images and render either server slides (at most
 * three) or a subscription service tile, depending on plan state and the current route. The feed,
 * its bucket, the retry time, the image cache and a single-flight fetch flag are shared across
 * these methods. A refresh requested while a fetch is running sets _promoAgain, so ApplyPromoFetch
 * replays it once. UpdatePromoSlot re-arms the rotation and "shown" timers, which add analytics
 * events to a capped queue that each tick flushes as a batch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Compares the trigger key ordinally with the last one. On the first call, when
        /// _promoTrigger is still null, the refresh is not forced, so a pending retry time is
        /// respected. Later changes force a refresh past the backoff. Events are flushed on every
        /// tick whether or not a refresh happened.
        /// </summary>
        private void OnPromoTick()
        {
            if (_promoApi == null) return;
            string bucket = PromoTriggerKey();
            if (!string.Equals(bucket, _promoTrigger, StringComparison.Ordinal))
            {
                bool start = _promoTrigger == null;
                _promoTrigger = bucket;
                RefreshPromo(start ? "запуск" : "сменилось положение", !start);
            }
            else RefreshPromoIfStale(false);
            FlushPromoEvents();
        }

        /// <summary>
        /// Refetches when the cached feed belongs to another bucket, or when the store reports it
        /// stale against the feed's TTL. The TTL is 3600 s until a feed has been parsed.
        /// </summary>
        private void RefreshPromoIfStale(bool force)
        {
            if (_promoApi == null || _promoStore == null || !PromoWindowShown()) return;
            if (_promoFeedBucket != PromoBucket()
                || _promoStore.Stale(_promoFeed == null ? 3600 : _promoFeed.TtlS, DateTime.UtcNow))
                RefreshPromo("срок ответа", force);
        }

        /// <summary>
        /// Returns early in demo mode, and also while _promoRetryAtUtc is in the future unless
        /// forced. CompareExchange keeps at most one fetch in flight; a second request only records
        /// _promoAgain.
        /// </summary>
        private void RefreshPromo(string why, bool force)
        {
            PromoApi api = _promoApi;
            if (api == null || _demo) return;
            if (!force && _promoRetryAtUtc != null && DateTime.UtcNow < _promoRetryAtUtc.Value) return;
            if (Interlocked.CompareExchange(ref _promoFetching, 1, 0) != 0)
            {
                _promoAgain = true;
                return;
            }
            // Bucket, caps, token and etag are captured on the UI thread before queuing. The
            // worker then reads no form state, and ApplyPromoFetch can compare them with the
            // current values. The etag is sent only when the cached feed matches this bucket, so a
            // not-modified answer never confirms a feed from another bucket.
            string bucket = PromoBucket();
            string caps = PromoCaps();
            string token = HasSession() ? CachedToken() : null;
            string etag = bucket == _promoFeedBucket && _promoStore != null ? _promoStore.ETag : null;
            api.DeviceId = _deviceId;
            ThreadPool.QueueUserWorkItem(delegate
            {
                PromoFetch answer;
                // Any exception becomes a Failed answer carrying the exception type name. The
                // finally block clears the flag before posting back, so a replay from
                // ApplyPromoFetch can take it again.
                try { answer = api.Fetch(caps, token, etag); }
                catch (Exception ex) { answer = new PromoFetch { Kind = PromoFetchKind.Failed, Reason = ex.GetType().Name }; }
                finally { Interlocked.Exchange(ref _promoFetching, 0); }
                OnUi(delegate { ApplyPromoFetch(answer, bucket, caps, why); });
            });
        }

        /// <summary>
        /// If the bucket or caps changed while the request was in flight, the answer is dropped and
        /// a forced refetch starts instead. _promoAgain is cleared because this refetch already
        /// covers it.
        /// </summary>
        private void ApplyPromoFetch(PromoFetch answer, string bucket, string caps, string why)
        {
            if (PromoBucket() != bucket || PromoCaps() != caps)
            {
                _promoAgain = false;
                RefreshPromo("сменилось положение", true);
                return;
            }
            DateTime now = DateTime.UtcNow;
            switch (answer.Kind)
            {
                // A body that fails to parse backs off 15 minutes and keeps the old feed. A parsed
                // feed replaces the old one, clears the backoff and the failure dedupe, is
                // persisted with its etag, and starts image prefetch and a re-render.
                case PromoFetchKind.Ok:
                    PromoFeed feed = PromoApi.Parse(answer.Body);
                    if (feed == null)
                    {
                        _promoRetryAtUtc = now.AddMinutes(15);
                        LogPromoFailure("ответ /promos не разобран");
                    }
                    else
                    {
                        _promoFeed = feed;
                        _promoFeedBucket = bucket;
                        _promoRetryAtUtc = null;
                        _promoLastFailure = null;
                        _promoStore.SaveFeed(answer.Body, answer.ETag, bucket, now);
                        AppLog.Write("promo: с сервера " + feed.Slides.Count + " плит. (rev " + feed.Rev + ", " + why + ")"
                                     + (feed.Skipped > 0 ? ", непонятных " + feed.Skipped : string.Empty));
                        PrefetchPromoImages(feed);
                        UpdatePromoSlot();
                    }
                    break;
                // Not modified: the cached feed stays, and Touch restarts its staleness clock.
                case PromoFetchKind.NotModified:
                    _promoRetryAtUtc = null;
                    _promoLastFailure = null;
                    _promoStore.Touch(now);
                    break;
                // No endpoint: drops the feed and the stored copy. Passing null to
                // PrunePromoImages keeps no images. Retries after six hours and re-renders only if
                // a feed was showing.
                case PromoFetchKind.NoEndpoint:
                {
                    bool had = _promoFeed != null;
                    _promoFeed = null;
                    _promoFeedBucket = null;
                    _promoRetryAtUtc = now.AddHours(6);
                    _promoStore.Forget();
                    PrunePromoImages(null);
                    LogPromoFailure("ручки /promos для боковой панели нет (" + answer.HttpStatus + ") — плитки нет");
                    if (had) UpdatePromoSlot();
                    break;
                }
                // Any other answer keeps the current feed. RetryAfterS defaults to 300 and is
                // clamped to 30..3600, so 5 becomes 30, 7200 becomes 3600 and null becomes 300.
                default:
                    int wait = Math.Max(30, Math.Min(3600, answer.RetryAfterS.GetValueOrDefault(300)));
                    _promoRetryAtUtc = now.AddSeconds(wait);
                    LogPromoFailure("сервер не ответил (" + answer.Reason + ") — показываю, что было");
                    break;
            }
            // A request that arrived during the fetch is replayed once, forced, with this fetch's
            // reason.
            if (_promoAgain)
            {
                _promoAgain = false;
                RefreshPromo(why, true);
            }
        }

        /// <summary>
        /// Suppresses a line identical to the previous failure. Success clears _promoLastFailure,
        /// so the next failure is logged again.
        /// </summary>
        private void LogPromoFailure(string line)
        {
            if (string.Equals(line, _promoLastFailure, StringComparison.Ordinal)) return;
            _promoLastFailure = line;
            AppLog.Write("promo: " + line);
        }

        /// <summary>
        /// Prunes images of slides no longer in the feed first, then downloads only when the layout
        /// is not compact.
        /// </summary>
        private void PrefetchPromoImages(PromoFeed feed)
        {
            if (_promoApi == null || feed == null) return;
            PrunePromoImages(feed);
            if (PromoCompact()) return;
            StartPromoImageLoads(feed);
        }

        /// <summary>
        /// Skips null URLs, cached images and URLs already loading, since HashSet.Add returns false
        /// for those. A failed download is logged and still posted back with null bytes, so the
        /// loading mark gets removed.
        /// </summary>
        private void StartPromoImageLoads(PromoFeed feed)
        {
            PromoApi api = _promoApi;
            if (api == null || feed == null) return;
            foreach (PromoSlide slide in feed.Slides)
            {
                string url = slide.Image;
                if (url == null || _promoImages.ContainsKey(url) || !_promoImagesLoading.Add(url)) continue;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    byte[] bytes = null;
                    try { bytes = api.Image(url); }
                    catch (Exception ex) { AppLog.Write("promo: картинка не скачалась " + ex.GetType().Name); }
                    OnUi(delegate { TakePromoImage(url, bytes); });
                });
            }
        }

        /// <summary>
        /// Runs on the UI thread. The loading mark is removed before any check, so a URL whose
        /// download or decode failed can be retried by a later StartPromoImageLoads.
        /// </summary>
        private void TakePromoImage(string url, byte[] bytes)
        {
            _promoImagesLoading.Remove(url);
            if (bytes == null || IsDisposed) return;
            Image image, old;
            try
            {
                image = Image.FromStream(new MemoryStream(bytes));
            }
            catch (Exception ex)
            {
                AppLog.Write("promo: картинка не прочиталась " + ex.GetType().Name);
                return;
            }
            // A previous image for the same URL is disposed before it is replaced.
            if (_promoImages.TryGetValue(url, out old) && old != null && old != image) old.Dispose();
            _promoImages[url] = image;
            UpdatePromoSlot();
        }

        /// <summary>
        /// A null feed leaves the keep set empty, so every cached image is disposed. Keys are
        /// collected into a list first because the dictionary cannot change while its keys are
        /// enumerated. Re-renders only when something was removed.
        /// </summary>
        private void PrunePromoImages(PromoFeed feed)
        {
            if (_promoImages.Count == 0) return;
            HashSet<string> keep = new HashSet<string>(StringComparer.Ordinal);
            if (feed != null)
            {
                foreach (PromoSlide slide in feed.Slides)
                    if (slide.Image != null) keep.Add(slide.Image);
            }
            List<string> stale = new List<string>();
            foreach (string url in _promoImages.Keys)
                if (!keep.Contains(url)) stale.Add(url);
            if (stale.Count == 0) return;
            foreach (string url in stale)
            {
                Image image = _promoImages[url];
                _promoImages.Remove(url);
                if (image != null) image.Dispose();
            }
            UpdatePromoSlot();
        }

        /// <summary>
        /// Maps the plan kind to a service tile title. A3 yields a title only when
        /// HomeCenterPolicy.IsLastDay(daysLeft) holds. A null kind and unlisted kinds give null.
        /// </summary>
        internal static string PromoSystemTitle(PlanStripKind? kind, int daysLeft)
        {
            if (kind == null) return null;
            switch (kind.Value)
            {
                case PlanStripKind.E2: return TrialEndedNoticeTitle;
                case PlanStripKind.E1: return "Подписка закончилась";
                case PlanStripKind.E3: return "Нужна подписка";
                case PlanStripKind.T3:
                    return "Последний день пробного доступа";
                case PlanStripKind.A3:
                    return HomeCenterPolicy.IsLastDay(daysLeft) ? "Последний день подписки" : null;
                default: return null;
            }
        }

        /// <summary>
        /// Returns 0 for promo slides, 1 for the service tile and 2 for nothing. Any current value
        /// that SectionNav.IsRoute accepts gives 2. The three titles in platform show the service
        /// tile except on home, "plans" and "profile", where nothing is shown. Other titles yield
        /// slides on home and "plans" and the service tile elsewhere. For example, a platform title
        /// on "plans" gives 2, while a non-platform title there gives 0.
        /// </summary>
        internal static int PromoSlotMode(string systemTitle, string current)
        {
            if (!string.IsNullOrEmpty(current) && SectionNav.IsRoute(current)) return 2;
            if (systemTitle == null) return 0;
            bool platform = systemTitle == TrialEndedNoticeTitle || systemTitle == "Подписка закончилась" || systemTitle == "Нужна подписка";
            bool home = string.IsNullOrEmpty(current);
            bool plans = current == "plans";
            if (platform)
                return !(home || plans) && current != "profile" ? 1 : 2;
            return home || plans ? 0 : 1;
        }

        /// <summary>
        /// Returns null when there is no offer, it is used up, it has expired at nowUtc, or
        /// (outside demo) the offer marks say its campaign was already paid.
        /// </summary>
        private OfferInfo PromoLiveOffer(DateTime nowUtc)
        {
            OfferInfo offer = CurrentLiveOffer();
            if (offer == null || offer.IsUsedUp) return null;
            if (offer.ValidUntilUtc != null && nowUtc >= offer.ValidUntilUtc.Value) return null;
            if (!_demo && OfferPromoPolicy.WasPaid(SafeOfferMarks(), offer.CampaignId)) return null;
            return offer;
        }

        /// <summary>
        /// An offer with a non-positive discount gets the generic text. Otherwise the percent is
        /// formatted with invariant culture, using the prolong wording when the account plan code
        /// starts ordinally with the offer's. For example, "personal_12m" against "personal" at 30
        /// gives "Продлить −30%". Without an offer, trial-type titles get the choose-plan text and
        /// all others the renew text.
        /// </summary>
        internal static string PromoSystemCapsule(string systemTitle, OfferInfo offer, string planCode)
        {
            if (offer != null)
            {
                if (offer.DiscountPercent <= 0) return "Для вас скидка";
                bool prolong = !string.IsNullOrEmpty(planCode)
                               && !string.IsNullOrEmpty(offer.PlanCode)
                               && planCode.StartsWith(offer.PlanCode, StringComparison.Ordinal);
                return string.Format(CultureInfo.InvariantCulture,
                    prolong ? "Продлить −{0}%" : "Скидка −{0}%",
                    offer.DiscountPercent);
            }
            if (systemTitle == TrialEndedNoticeTitle || systemTitle == "Последний день пробного доступа"
                || systemTitle == "Нужна подписка") return "Выбрать тариф";
            return "Продлить";
        }

        /// <summary>
        /// Referral and Tg are available only when their tab flags are set; every other screen
        /// counts as available.
        /// </summary>
        private bool PromoScreenAvailable(PromoScreen screen)
        {
            switch (screen)
            {
                case PromoScreen.Referral: return _questTab;
                case PromoScreen.Tg: return _tgTab;
                default: return true;
            }
        }

        /// <summary>
        /// A link counts as live when it is null, has no screen (a URL link), or points to an
        /// available screen.
        /// </summary>
        private bool PromoLinkLive(PromoLink link)
        {
            return link == null || link.Screen == null || PromoScreenAvailable(link.Screen.Value);
        }

        /// <summary>
        /// A preview list takes precedence. Otherwise the feed is used only if its bucket matches
        /// the current one and BroadcastPromoOn holds. Slides that resolve to null or are hidden
        /// are skipped and do not count toward the limit of three.
        /// </summary>
        private List<PromoSlide> PromoSlidesNow(DateTime nowUtc)
        {
            List<PromoSlide> now = new List<PromoSlide>();
            List<PromoSlide> feed;
            if (_promoPreview != null) feed = _promoPreview;
            else if (_promoFeed != null && _promoFeedBucket == PromoBucket() && BroadcastPromoOn()) feed = _promoFeed.Slides;
            else return now;
            foreach (PromoSlide slide in feed)
            {
                if (now.Count >= 3) break;
                PromoSlide live = ResolvePromoSlide(slide, nowUtc);
                if (live == null || (_promoStore != null && _promoStore.IsHidden(live, nowUtc))) continue;
                now.Add(live);
            }
            return now;
        }

        /// <summary>
        /// Drops ended slides and slides whose Go link targets an unavailable screen. Non-offer
        /// slides are returned unchanged. Offer slides need a live offer, a matching campaign when
        /// the slide pins one, and a title. Missing title and text are taken from the offer,
        /// collapsed to one line, and a "−N%" badge is added when the discount is positive.
        /// </summary>
        private PromoSlide ResolvePromoSlide(PromoSlide slide, DateTime nowUtc)
        {
            if (slide.EndedAt(nowUtc)) return null;
            if (slide.Action != null && slide.Action.Go != null && !PromoLinkLive(slide.Action.Go))
                return null;
            if (slide.Kind != PromoKind.Offer) return slide;
            OfferInfo offer = PromoLiveOffer(nowUtc);
            if (offer == null) return null;
            if (slide.OfferCampaign != null && slide.OfferCampaign != offer.CampaignId) return null;
            string title = slide.Title ?? OneLine(offer.Title);
            if (title == null) return null;
            return slide.CopyWith(title, slide.Text ?? OneLine(offer.Text),
                offer.DiscountPercent > 0 ? "−" + offer.DiscountPercent.ToString(CultureInfo.InvariantCulture) + "%" : null,
                offer.ValidUntilUtc, offer.CampaignId);
        }

        /// <summary>
        /// Collapses whitespace runs into single spaces, so " a\n b " becomes "a b". Null or
        /// whitespace-only input gives null.
        /// </summary>
        private static string OneLine(string value)
        {
            string line = string.Join(" ", (value ?? string.Empty).Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            return line.Length == 0 ? null : line;
        }

        /// <summary>
        /// Uses 9 as days left when there is no account.
        /// </summary>
        private void UpdatePromoSlot()
        {
            if (_sideNav == null) return;
            SidebarPromo slot = _sideNav.Promo;
            DateTime now = DateTime.UtcNow;
            int mode = PromoSlotMode(PromoSystemTitle(_planModel == null ? (PlanStripKind?)null : _planModel.Kind,
                                     _account == null ? 9 : _account.DaysLeft), _nav.Current);
            // Remembers the previous service-tile state so UpdatePlansChip is called only when
            // that state changes.
            bool firstShowWas = _promoServiceShown;
            _promoServiceShown = false;
            slot.Compact = PromoCompact();
            if (mode == 1)
            {
                slot.SetService(PromoSystemTitle(_planModel == null ? (PlanStripKind?)null : _planModel.Kind, _account == null ? 9 : _account.DaysLeft),
                    PromoSystemCapsule(PromoSystemTitle(_planModel == null ? (PlanStripKind?)null : _planModel.Kind, _account == null ? 9 : _account.DaysLeft),
                        PromoLiveOffer(now), _account == null ? null : _account.PlanCode));
                _promoServiceShown = true;
                _promoVisible = new List<PromoSlide>();
            }
            else if (mode == 0)
            {
                _promoVisible = PromoSlidesNow(now);
                // Wraps the index to 0 when the slide count has shrunk below it.
                if (_promoIndex >= _promoVisible.Count) _promoIndex = 0;
                List<PromoTileView> views = new List<PromoTileView>();
                foreach (PromoSlide slide in _promoVisible) views.Add(PromoViewOf(slide, now));
                slot.SetSlides(views, _promoIndex);
                // Retries image loads on every full-layout render. StartPromoImageLoads skips
                // cached and in-flight URLs, so repeated calls only pick up failures.
                if (!slot.Compact && _promoFeed != null && _promoPreview == null)
                    StartPromoImageLoads(_promoFeed);
            }
            else
            {
                _promoVisible = new List<PromoSlide>();
                slot.SetSlides(null, 0);
            }

            // The tile is requested only if there is content and the area fits. If the sidebar
            // still does not show it, the service tile counts as not shown.
            bool banners = slot.Current != null && PromoAreaFits(slot.TileDesignHeight);
            _sideNav.SetPromoWanted(banners);
            if (!_sideNav.PromoShown) _promoServiceShown = false;
            if (firstShowWas != _promoServiceShown) UpdatePlansChip();
            ArmPromoTimers();
        }

        /// <summary>
        /// An image not downloaded yet is null, so the tile renders without it until TakePromoImage
        /// re-renders.
        /// </summary>
        private PromoTileView PromoViewOf(PromoSlide slide, DateTime nowUtc)
        {
            Image image = null;
            if (slide.Image != null) _promoImages.TryGetValue(slide.Image, out image);
            return new PromoTileView
            {
                Title = slide.Title,
                Text = PromoDialog.Subline(slide, nowUtc),
                Badge = slide.Badge,
                Gift = slide.Style == PromoTileStyle.Gift,
                Icon = slide.Icon,
                Image = image,
            };
        }

        /// <summary>
        /// Converts the height to design units by dividing by the DPI factor, or uses the raw
        /// height when the factor is not positive.
        /// </summary>
        private bool PromoCompact()
        {
            float f = Dpi.Factor(this);
            return (f <= 0 ? ClientSize.Height : (int)(ClientSize.Height / f)) < SidebarPromo.FullFromWindowHeight;
        }

        private bool PromoAreaFits(int tileDesignHeight)
        {
            return PromoAreaFits(_sideNav.DesignWidth, tileDesignHeight, _grid.DialSize);
        }

        /// <summary>
        /// Compares the tile area (side width minus 25, times tile height) with the dial area,
        /// using long to avoid overflow. Width 225, tile 100 and dial 150 give 20000 &lt; 22500, so
        /// it fits.
        /// </summary>
        internal static bool PromoAreaFits(int sideDesignWidth, int tileDesignHeight, int dialSize)
        {
            return (long)(sideDesignWidth - 1 - 24) * tileDesignHeight < (long)dialSize * dialSize;
        }

        /// <summary>
        /// Rotation needs a visible, non-yielded slide tile that is not the service tile, no manual
        /// stop, more than one slide, positive autoplay seconds (8 in preview, 0 without a feed)
        /// and a closed menu.
        /// </summary>
        private void ArmPromoTimers()
        {
            if (_promoRotate == null || _sideNav == null) return;
            bool shown = _sideNav.PromoShown && !_sideNavYielded && PromoWindowShown() && !_promoServiceShown;
            int seconds = _promoPreview != null ? 8 : _promoFeed == null ? 0 : _promoFeed.AutoplayS;
            bool go = shown && !_promoManualStop && _promoVisible.Count > 1 && seconds > 0
                      && (_promoMenu == null || !_promoMenu.Visible);
            if (go)
            {
                int interval = seconds * 1000;
                // Restarts only when the timer is stopped or the interval changed, so each
                // re-render does not reset a running countdown.
                if (!_promoRotate.Enabled || _promoRotate.Interval != interval)
                {
                    _promoRotate.Interval = interval;
                    _promoRotate.Start();
                }
            }
            else _promoRotate.Stop();
            ArmPromoShown(shown && _promoVisible.Count > 0
                ? _promoVisible[Math.Min(_promoIndex, _promoVisible.Count - 1)] : null);
        }

        /// <summary>
        /// Advances cyclically: with three slides, index 2 becomes 0.
        /// </summary>
        private void OnPromoRotate()
        {
            if (_promoVisible.Count < 2 || !PromoWindowShown() || _sideNavYielded) return;
            _promoIndex = (_promoIndex + 1) % _promoVisible.Count;
            UpdatePromoSlot();
        }

        /// <summary>
        /// The key combines the hide key and the position, so the same slide at another index
        /// restarts the timer. An unchanged key leaves it running. In demo mode the key is null,
        /// which disarms the timer.
        /// </summary>
        private void ArmPromoShown(PromoSlide slide)
        {
            string key = slide == null || _demo ? null : PromoStore.HideKey(slide) + "#" + _promoIndex;
            if (key == _promoShownKey) return;
            _promoShown.Stop();
            _promoShownKey = key;
            if (key != null) _promoShown.Start();
        }

        /// <summary>
        /// Records "shown" only if the slide is still visible, and at most once per PromoShownGap
        /// for each hide key. Auto is true unless rotation was stopped manually.
        /// </summary>
        private void OnPromoShownElapsed()
        {
            _promoShown.Stop();
            if (_promoShownKey == null || !PromoWindowShown() || !_sideNav.PromoShown
                || _sideNavYielded || _promoVisible.Count == 0) return;
            PromoSlide slide = _promoVisible[Math.Min(_promoIndex, _promoVisible.Count - 1)];
            string key = PromoStore.HideKey(slide);
            DateTime last; DateTime now = DateTime.UtcNow;
            if (_promoShownAt.TryGetValue(key, out last) && now - last < PromoShownGap) return;
            _promoShownAt[key] = now;
            NotePromo(slide, "shown", null, null, _promoIndex, !_promoManualStop);
        }

        /// <summary>
        /// Clicks on the service tile take the plan path. Otherwise the click is recorded, and a
        /// modal takes precedence over the Go link.
        /// </summary>
        private void OnPromoTileClick()
        {
            if (_promoServiceShown) { OnPromoSystemClick(); return; }
            if (_promoVisible.Count == 0) return;
            PromoSlide slide = _promoVisible[Math.Min(_promoIndex, _promoVisible.Count - 1)];
            NotePromo(slide, "click", null, null, null, null);
            PromoAction action = slide.Action;
            if (action == null) return;
            if (action.Modal != null) { ShowPromoDialog(slide, action.Modal); return; }
            GoPromo(action.Go);
        }

        /// <summary>
        /// Rotation stops while the modal is open. Link and button clicks inside it become events.
        /// After disposal, the slide may be hidden forever and a screen opened, then the timers are
        /// re-armed.
        /// </summary>
        private void ShowPromoDialog(PromoSlide slide, PromoModal modal)
        {
            _promoRotate.Stop();
            PromoScreen? screen = null;
            bool foreverHide = false;
            using (PromoDialog dialog = new PromoDialog(slide, modal, PromoLinkLive, DateTime.UtcNow,
                delegate(PromoLink link, int? number) { if (number != null) NotePromo(slide, "link", null, number, null, null); },
                delegate(PromoButton button) { NotePromo(slide, "button", button.Index, null, null, null); }))
            {
                // Only in demo hover preview is the first footer button hovered once the dialog is
                // shown.
                if (_demo && _promoPreviewHover)
                {
                    PromoDialog shown = dialog;
                    shown.Shown += delegate { shown.Footer.HoverForPreview(0); };
                }
                ShowDialogShell(dialog);
                screen = dialog.ScreenAfterClose;
                foreverHide = dialog.NeverAgain;
            }
            if (foreverHide) HidePromo(slide, true);
            if (screen != null) OpenPromoScreen(screen.Value);
            ArmPromoTimers();
        }

        /// <summary>
        /// A screen takes precedence over a URL. URLs are not opened in demo, and a non-empty
        /// result from OpenOrCopy is shown as a toast.
        /// </summary>
        private void GoPromo(PromoLink link)
        {
            if (link == null) return;
            if (link.Screen != null) { OpenPromoScreen(link.Screen.Value); return; }
            if (link.Url != null && !_demo)
            {
                AppLog.Write("promo: открываю ссылку " + (link.Host ?? "?"));
                string error = ContentLinkOpen.OpenOrCopy(link.Url);
                if (!string.IsNullOrEmpty(error)) Toast.Show(this, error, null, null);
            }
        }

        /// <summary>
        /// Does nothing in demo. The offer screen falls back to plans when no live offer remains.
        /// </summary>
        private void OpenPromoScreen(PromoScreen screen)
        {
            if (_demo) return;
            switch (screen)
            {
                case PromoScreen.Plans:
                    OpenAccountScreen(AccountScreen.Plans, false, true);
                    break;
                case PromoScreen.Referral:
                    OpenQuest();
                    break;
                case PromoScreen.Support:
                    OpenAccountScreen(AccountScreen.Support, false, false);
                    break;
                case PromoScreen.Devices:
                    OnAndroidPromoClick(MenuScreenSlug());
                    break;
                case PromoScreen.Tg:
                    OpenTelegram();
                    break;
                case PromoScreen.Offer:
                    if (PromoLiveOffer(DateTime.UtcNow) != null) OpenOfferPromoFromNotice();
                    else OpenAccountScreen(AccountScreen.Plans, false, true);
                    break;
            }
        }

        /// <summary>
        /// E2, E3 and T3 map to the plans action and other kinds to renew. With a live offer, the
        /// offer flow opens first and receives the plan action as a callback.
        /// </summary>
        private void OnPromoSystemClick()
        {
            if (_demo) return;
            PlanStripKind? kind = _planModel == null ? (PlanStripKind?)null : _planModel.Kind;
            bool trial = kind == PlanStripKind.E2 || kind == PlanStripKind.E3
                         || kind == PlanStripKind.T3;
            PlanCtaAction action = trial ? PlanCtaAction.Plans : PlanCtaAction.Renew;
            OfferInfo offer = PromoLiveOffer(DateTime.UtcNow);
            if (offer != null)
            {
                OpenOfferPromoFromNotice(() => OnPlanAction(action));
                return;
            }
            OnPlanAction(action);
        }

        /// <summary>
        /// The menu is rebuilt each time and the old one disposed. Rotation stops while it is open,
        /// and Closed re-arms the timers.
        /// </summary>
        private void OnPromoCloseClick()
        {
            if (_promoVisible.Count == 0) return;
            PromoSlide slide = _promoVisible[Math.Min(_promoIndex, _promoVisible.Count - 1)];
            if (_promoMenu != null) _promoMenu.Dispose();
            _promoMenu = new BrandMenu();
            _promoMenu.AddItem("Скрыть один раз", null, false,
                delegate { HidePromo(slide, false); });
            _promoMenu.AddItem("Скрыть навсегда", null, false,
                delegate { HidePromo(slide, true); });
            _promoMenu.Closed += delegate { ArmPromoTimers(); };
            _promoRotate.Stop();
            _promoMenu.Show(_sideNav.Promo.CloseMenuPoint());
        }

        /// <summary>
        /// Creates a store in the temp folder when none exists, as for preview forms. In demo,
        /// "forever" only hides once, so nothing is hidden permanently. The index is reset to 0.
        /// </summary>
        private void HidePromo(PromoSlide slide, bool forever)
        {
            DateTime now = DateTime.UtcNow;
            if (_promoStore == null) _promoStore = new PromoStore(Path.Combine(Path.GetTempPath(), "sylevik-preview-promo"));
            if (forever)
            {
                if (!_demo) _promoStore.HideForever(slide);
                else _promoStore.HideOnce(slide, now);
                NotePromo(slide, "hide_forever", null, null, null, null);
                AppLog.Write("promo: «" + slide.Id + "» скрыт навсегда");
            }
            else
            {
                _promoStore.HideOnce(slide, now);
                NotePromo(slide, "hide_once", null, null, null, null);
                AppLog.Write("promo: «" + slide.Id + "» скрыт на сутки");
            }
            _promoIndex = 0;
            UpdatePromoSlot();
        }

        /// <summary>
        /// Nothing is recorded in demo, with events off, or for a null slide. At the cap the oldest
        /// event is removed first. Rev is 0 without a feed.
        /// </summary>
        private void NotePromo(PromoSlide slide, string type, int? button, int? link, int? pos, bool? auto)
        {
            if (_demo || _promoEventsOff || slide == null) return;
            if (_promoQueue.Count >= PromoQueueCap) _promoQueue.RemoveAt(0);
            _promoQueue.Add(new PromoEvent
            {
                Id = Guid.NewGuid().ToString(),
                SlideId = slide.Id, Type = type, AtUtc = DateTime.UtcNow,
                Ver = slide.Ver, Rev = _promoFeed == null ? 0 : _promoFeed.Rev,
                Button = button, Link = link, Pos = pos, Auto = auto,
                Campaign = slide.CampaignId
            });
        }

        /// <summary>
        /// The batch is copied and the queue cleared before sending, so events noted during the
        /// send go into a fresh queue.
        /// </summary>
        private void FlushPromoEvents()
        {
            PromoApi api = _promoApi;
            if (api == null || _promoEventsOff || _promoQueue.Count == 0) return;
            List<PromoEvent> batch = new List<PromoEvent>(_promoQueue);
            _promoQueue.Clear();
            string token = HasSession() ? CachedToken() : null;
            ThreadPool.QueueUserWorkItem(delegate
            {
                PromoSendResult result;
                try { result = api.SendEvents(batch, token); }
                catch (Exception) { result = PromoSendResult.RetryLater; }
                OnUi(delegate
                {
                    switch (result)
                    {
                        // Exceptions also land here. The batch goes back in front of newer events,
                        // then the oldest are trimmed to the cap.
                        case PromoSendResult.RetryLater:
                            _promoQueue.InsertRange(0, batch);
                            while (_promoQueue.Count > PromoQueueCap) _promoQueue.RemoveAt(0);
                            break;
                        // Turns events off for the lifetime of this form.
                        case PromoSendResult.NoEndpoint:
                            _promoEventsOff = true;
                            AppLog.Write("promo: ручки событий нет — события не шлём");
                            break;
                        case PromoSendResult.Rejected:
                            AppLog.Write("promo: пакет событий отклонён (" + batch.Count + ")");
                            break;
                    }
                });
            });
        }

        /// <summary>
        /// The state is trimmed and lower-cased. system-* modes pick a plan state and the adddevice
        /// section, and system-offer adds a 30% offer valid for three days. "dots" previews three
        /// slides, "gift" one, and any other mode the dialog's sample slide. xmenu, modal and
        /// modal-hover run their action after Shown through BeginInvoke.
        /// </summary>
        internal static MainForm CreateForPromoPreview(string state)
        {
            MainForm form;
            string mode = (state == null ? string.Empty : state.Trim().ToLowerInvariant());
            switch (mode)
            {
                case "system-lastday":
                    form = CreateForPreview("lastday"); form._demoSection = "adddevice"; break;
                case "system-paywall":
                    form = CreateForPreview("paywall"); form._demoSection = "adddevice"; break;
                case "system-offer":
                    form = CreateForPreview("expired"); form._demoSection = "adddevice";
                    form._liveOffer = new OfferInfo { CampaignId = "oc_preview", Title = "Скидка на продление", DiscountPercent = 30, PlanCode = "personal", ValidUntilUtc = DateTime.UtcNow.AddDays(3) }; break;
                default: form = CreateForPreview("active"); break;
            }
            List<PromoSlide> preview = new List<PromoSlide>();
            switch (mode)
            {
                case "dots":
                    preview.Add(PromoDialog.PreviewSlide());
                    preview.Add(PreviewPromoSlide("family", "Тариф «Семейная» — для всей семьи", "devices", true, "Новое", PromoScreen.Plans));
                    preview.Add(PreviewPromoSlide("support", "Поддержка прямо в программе", "chat", false, null, PromoScreen.Support));
                    break;
                case "gift":
                    preview.Add(PreviewPromoSlide("family", "Тариф «Семейная» — для всей семьи", "devices", true, "Новое", PromoScreen.Plans)); break;
                default: preview.Add(PromoDialog.PreviewSlide()); break;
            }
            form._promoPreview = preview;
            form._promoPreviewAction = (mode == "xmenu" || mode == "modal" || mode == "modal-hover")
                ? mode : null;
            form.UpdatePromoSlot();
            if (form._promoPreviewAction != null) form.Shown += delegate
            {
                form.BeginInvoke(new MethodInvoker(() => form.RunPromoPreviewAction()));
            };
            return form;
        }

        /// <summary>
        /// Builds a version 1 card slide whose Go link opens the given screen.
        /// </summary>
        private static PromoSlide PreviewPromoSlide(string id, string title, string icon,
                                                    bool gift, string badge, PromoScreen screen)
        {
            return new PromoSlide
            {
                Id = id, Ver = 1, Kind = PromoKind.Card,
                Style = gift ? PromoTileStyle.Gift : PromoTileStyle.Surface,
                Icon = icon, Title = title, Badge = badge,
                Action = new PromoAction { Go = new PromoLink { Screen = screen } }
            };
        }
    }
}
