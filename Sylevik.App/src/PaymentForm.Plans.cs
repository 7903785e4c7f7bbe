/*
 * Loads billing plans on a thread-pool worker and applies the result on the form. When the server
 * fails or returns nothing, it falls back to a disk cache of the raw response body. It then groups
 * the plans into families and terms and drives the showcase cards, family switch, pay button,
 * heading and status line. The shared state is `_plans`, `_selectedCode`, `_selectedFamily`,
 * `_plansFromServer`, `_plansLoading` and `_plansError`. The usual path is LoadPlans, ApplyPlans,
 * RebuildList, SyncShowcase and then ApplyCards. Selection changes go through SelectPlan,
 * SelectTerm, SelectFamily or PayCard, which end in SyncShowcase or RebuildList and then
 * UpdateSummary. Static helpers turn plan prices into per-month, period-total and auto-renewal
 * texts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Sylevik.Core;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    /// <summary>The plans screen: the builder, the loading and the errors.</summary>
	    public sealed partial class PaymentForm : Form
	    {
	        /// <summary>
	        /// Stacks the done page's mark, title, subtitle, optional order line, button and
	        /// optional phone link in one centered column. The total height is computed first so
	        /// the block can be centered vertically, then each control is placed going down.
	        /// </summary>
	        private void LayoutDonePage(int pageHeight)
	        {
	            // The done-page controls may not exist yet, and every later line dereferences
	            // them.
	            if (_doneTitle == null) { return; }
	            int column = S(WaitColumn);
	            int left = (_donePage.Width - column) / 2;
	            int titleH = MeasureCentered(_doneTitle.Text, _doneTitle.Font, column);
	            int subH = MeasureCentered(_doneSub.Text, _doneSub.Font, column);
	            int orderH = MeasureCentered(_doneOrder.Text, _doneOrder.Font, column);
	            // The phone link is shown only when something is subscribed to PhoneRequested.
	            bool hasKey = PhoneRequested != null;
	            _donePhone.Visible = hasKey;
	            _doneButton.Text = DoneOffersConnect() ? DoneConnectText : DoneOkText;
	            // This sum must match the steps below. S(80) is the mark step S(72) plus the title
	            // gap S(8). S(68) is the S(24) gap plus the S(44) button. S(40) is S(4) plus the
	            // S(36) phone row. Changing one step without the other shifts the centering.
	            int total = S(80) + titleH + subH + (orderH > 0 ? S(4) + orderH : 0) + S(68) + (hasKey ? S(40) : 0);
	            int y = ShowcaseLayout.CenteredTop(pageHeight, total, S(16));
	            // Centers the square mark in the column: with a 400 px column and a 64 px mark,
	            // its left edge sits at left + 168.
	            _doneMark.SetBounds(left + (column - S(DoneMark)) / 2, y, S(DoneMark), S(DoneMark));
	            y += S(72);
	            _doneTitle.SetBounds(left, y, column, titleH);
	            y += titleH + S(8);
	            _doneSub.SetBounds(left, y, column, subH);
	            y += subH;
	            _doneOrder.Visible = orderH > 0;
	            // When the order text measures zero height, the line is hidden and takes no space,
	            // including its S(4) gap.
	            if (orderH > 0) { y += S(4); _doneOrder.SetBounds(left, y, column, orderH); y += orderH; }
	            y += S(24);
	            _doneButton.SetBounds(left + (column - S(312)) / 2, y, S(312), S(44));
	            y += S(44);
	            if (hasKey) { y += S(4); _donePhone.SetBounds(left, y, column, S(36)); y += S(36); }
	            // Records the y just below the last placed control.
	            _doneBottom = y;
	        }

	        /// <summary>
	        /// Builds a fixed-size label from the given bounds. UseMnemonic is off so an ampersand
	        /// in the text is drawn literally instead of underlining the next character.
	        /// </summary>
	        private static Label Caption(string text, Rectangle bounds, Font font, Color fore, Color back,
	            ContentAlignment align)
	        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = back,
                TextAlign = align,
                UseMnemonic = false,
            };
        }

        private void LoadPlans()
        {
            // Stops a second fetch while one is running and never fetches in demo mode.
            if (_plansLoading || _demo) { return; }
            _plansLoading = true;
            _plansError = null;
            // With `_plansLoading` set and no cards yet, this rebuild shows the loading card.
            RebuildList();
	            // The fetch runs on a pool thread, so its result must be applied on the UI thread.
	            ThreadPool.QueueUserWorkItem(LoadPlansWorker);
	        }

	        private void ApplyPlans(List<BillingPlan> plans, Exception error)
	        {
	            ApplyPlans(plans, error, null);
	        }

	        private void ApplyPlans(List<BillingPlan> plans, Exception error, string rawBody)
	        {
	            // Resetting the cache stamp to zero means a fresh server result is never labelled
	            // with an old "prices on" date. Only RestorePlansFromCache sets it again.
	            _plansLoading = false;
	            _plans.Clear();
	            _plansCachedAtMs = 0;
	            if (error != null)
	            {
                _plansFromServer = false;
	                AppLog.Write("plans_fetch_fail " + ErrorCode(error));
	                _plansError = ErrorText(error, "Не удалось получить тарифы.");
	            }
            else if (plans == null || plans.Count == 0)
            {
                _plansFromServer = false;
                _plansError = "Тарифы временно недоступны.";
            }
	            else
	            {
	                // When the previous selection is missing from the new list, the selection
	                // falls back to DefaultCode.
	                _plans.AddRange(plans);
	                _plansFromServer = true;
	                _plansError = null;
	                if (SelectedPlan() == null) { _selectedCode = DefaultCode(); }
	                // Only the overload that receives the raw body can fill the cache. The
	                // two-argument ApplyPlans passes null, so those results are never saved.
	                SavePlansCache(rawBody);
	            }
	            // On either failure path a readable cache takes over: it sets `_plansFromServer`
	            // to true and clears the error, so cards show instead of the offline message.
	            if (!_plansFromServer) { RestorePlansFromCache(); }
	            RebuildList();
	            UpdateSummary();
	            // The MyPlan card depends on the plan list, so it is refreshed and its page height
	            // reapplied when that stage is open.
	            if (_stage == Stage.MyPlan) { RefreshMyPlanCard(); ApplyPageHeight(PageHeightFor(Stage.MyPlan)); }
	            // Runs last, after the list, summary and MyPlan card already reflect the new
	            // plans.
	            ApplyPendingOpen(true);
	        }

	        private void SavePlansCache(string rawBody)
	        {
	            // Demo mode and missing bodies leave the cache untouched.
	            if (_demo || string.IsNullOrEmpty(rawBody)) { return; }
	            PlansCache.Save(rawBody, PlansCache.NowMs());
	        }

	        private void RestorePlansFromCache()
	        {
	            if (_demo) { return; }
	            PlansSnapshot snap = PlansCache.Load();
	            if (snap == null) { return; }
	            List<BillingPlan> plans;
	            // A snapshot that fails to parse, or parses to no plans, is deleted so it is not
	            // tried again on the next failure.
	            try { plans = BillingApi.ParsePlans(snap.Body); }
	            catch (Exception) { PlansCache.Delete(); return; }
	            if (plans == null || plans.Count == 0) { PlansCache.Delete(); return; }
	            _plans.Clear();
	            _plans.AddRange(plans);
	            _plansFromServer = true;
	            // A non-zero fetch time makes RefreshHeading add a prices stamp to the heading.
	            _plansCachedAtMs = snap.FetchedAtMs;
	            _plansError = null;
	            if (SelectedPlan() == null) { _selectedCode = DefaultCode(); }
	            AppLog.Write("plans_from_cache count=" + plans.Count.ToString(CultureInfo.InvariantCulture));
	        }

        /// <summary>
        /// Picks the family of the first plan in the list. It tries the policy preselection for
        /// that family, then the family's first code, then the first plan's code. It returns null
        /// only when there are no plans.
        /// </summary>
        private string DefaultCode()
        {
	            if (_plans.Count == 0) { return null; }
	            string family = FamilyOf(_plans[0]);
	            return PreselectCode(family) ?? FirstCodeOf(family) ?? _plans[0].Code;
        }

	        /// <summary>
	        /// Matches codes exactly by ordinal comparison. A null result means either nothing is
	        /// selected or the code is gone from the list, and callers use it to trigger a
	        /// reselection.
	        /// </summary>
	        private BillingPlan SelectedPlan()
	        {
	            if (string.IsNullOrEmpty(_selectedCode)) { return null; }
	            for (int i = 0; i < _plans.Count; i++)
	            {
	                if (string.Equals(_plans[i].Code, _selectedCode, StringComparison.Ordinal)) { return _plans[i]; }
	            }
	            return null;
	        }

        private void RebuildList()
        {
            // The layout is suspended while the old controls are disposed and new ones added, and
            // resumed once below.
            _listPanel.SuspendLayout();
            ClearList();
            // Cards show whenever plans are present and came from the server or the cache. The
            // scrolling list panel is then hidden and only serves the message card.
            bool cards = _plansFromServer && _plans.Count > 0;
            _showcaseShown = cards;
            _listPanel.Visible = !cards;
            SyncShowcase();
            LayoutPick(cards);
            // The message card appears only without cards, and only while loading or after an
            // error. Otherwise the list stays empty.
            if (!cards && (_plansLoading || _plansError != null)) { BuildMessageCard(_plansLoading); }
            _listPanel.ResumeLayout();
            // Only the pick page's height depends on this list, so other stages keep their height.
            if (_stage == Stage.Pick) { ApplyPageHeight(PageHeightFor(Stage.Pick)); }
        }

        private void BuildMessageCard(bool loading)
        {
            // The loading variant has a sync glyph and no body. The offline variant has an info
            // glyph, an explanatory body and a retry action below.
            EmptyState card = new EmptyState
            {
                Glyph = loading ? LineIcons.Glyph.Sync : LineIcons.Glyph.InfoCircle,
                Tone = GlyphTone.Brand,
                Title = loading ? PlansLoadingText : PlansOfflineText,
                Body = loading ? string.Empty : PlansNeedText,
                BackColor = Brand.Bg,
            };
            if (!loading)
            {
                // Retry simply calls LoadPlans again, and its own guard ignores presses while a
                // fetch is running.
                card.SetAction(PlansRetryText, delegate { LoadPlans(); });
                card.Action.Kind = FlatButtonKind.Tonal;
            }
            _listPanel.Content.Controls.Add(card);
            // Reading Handle creates the card's window handle when the form already has one, so
            // the card is realized before Arrange measures it.
            if (IsHandleCreated && !card.IsHandleCreated) { IntPtr hold = card.Handle; GC.KeepAlive(hold); }
            _message = card;
            PlaceMessage();
        }

        /// <summary>
        /// Lays out the card at the viewport width, never below S(120), and centers it vertically.
        /// For example, a 400 px panel and a 160 px card put the top at 120. The content height is
        /// at least the panel height, so a short card never scrolls.
        /// </summary>
        private void PlaceMessage()
        {
            EmptyState card = _message;
            // ClearList sets `_message` to null and disposes old cards, so a stale reference is
            // skipped here.
            if (card == null || card.IsDisposed) { return; }
            int width = Math.Max(S(120), _listPanel.ViewportWidth);
            int cardH = card.Arrange(width);
            card.Location = new Point(0, Math.Max(0, (_listPanel.Height - cardH) / 2));
            _listPanel.SetContentHeight(Math.Max(_listPanel.Height, cardH));
        }

	        /// <summary>
	        /// A non-empty server title wins. Otherwise the family key itself is shown, and the
	        /// result is never null.
	        /// </summary>
	        internal static string CardTitle(string serverTitle, string family)
	        {
	            if (!string.IsNullOrEmpty(serverTitle)) { return serverTitle; }
	            return family ?? string.Empty;
	        }

	        internal static LineIcons.Glyph CardGlyph(string family)
	        {
	            // Only these two exact family keys get their own icons. Any other key, including
	            // null, gets the gem icon.
	            if (string.Equals(family, "personal", StringComparison.Ordinal)) { return LineIcons.Glyph.UserRound; }
	            if (string.Equals(family, "family", StringComparison.Ordinal)) { return LineIcons.Glyph.UsersRound; }
	            return LineIcons.Glyph.Gem;
	        }

	        /// <summary>The monthly cost of a plan in whole rubles, rounded half up.
	        /// A one month plan is the monthly cost itself and is returned unchanged.</summary>
	        public static int PerMonthRub(int priceRub, int months)
	        {
	            // Prices of zero or less, and terms of one month or less, pass through unchanged.
	            // Otherwise the price is divided and rounded, halves away from zero. For example,
	            // 2990 over 12 months is 249.17 and becomes 249, while 1497 over 6 months is 249.5
	            // and becomes 250.
	            if (months <= 1 || priceRub <= 0) { return priceRub; }
	            return (int)Math.Round(priceRub / (double)months, MidpointRounding.AwayFromZero);
	        }

	        /// <summary>The monthly cost header figure in rubles consistent with <see cref="PerMonthRub"/>.</summary>
		        public static string PerMonthText(BillingPlan plan)
		        {
		            if (plan == null) { return string.Empty; }
		            return PerMonthText(plan, plan.PriceRub);
		        }

		        /// <summary>
		        /// Takes an explicit price, such as an offer price, but still divides by the plan's
		        /// own month count.
		        /// </summary>
		        public static string PerMonthText(BillingPlan plan, int priceRub)
		        {
		            if (plan == null) { return string.Empty; }
		            return FormatRub(PerMonthRub(priceRub, plan.Months)) + " в месяц";
		        }

	        /// <summary>The strike figure beside a discounted header: the same plan at its full price per month.</summary>
	        public static string FullPerMonthText(BillingPlan plan, bool discounted)
	        {
	            // Empty unless the caller reports a discount. The strike figure always uses the
	            // plan's full PriceRub, never the offer price.
	            if (plan == null || !discounted || plan.PriceRub <= 0) { return string.Empty; }
	            return FormatRub(PerMonthRub(plan.PriceRub, plan.Months));
	        }

	        /// <summary>The period navigator's second line: the bill for the whole chosen period.</summary>
	        public static string PeriodTotalText(BillingPlan plan)
	        {
	            if (plan == null) { return string.Empty; }
	            return PeriodTotalText(plan, plan.PriceRub);
	        }

	        public static string PeriodTotalText(BillingPlan plan, int priceRub)
	        {
	            // One-month plans and unpriced plans have no second line. For a 12-month plan at
	            // 2990, the line is the formatted 2990 joined to the months label.
	            if (plan == null || plan.Months <= 1 || priceRub <= 0) { return string.Empty; }
	            return FormatRub(priceRub) + " за " + MonthsLabel(plan.Months);
	        }

		        /// <summary>
		        /// Removes and disposes every control in the list content, forgets the message card
		        /// and scrolls back to the top.
		        /// </summary>
		        private void ClearList()
	        {
	            List<Control> old = new List<Control>();
	            // The children are copied first because Controls.Clear detaches them without
	            // disposing them, and disposing while enumerating would change the collection
	            // under the loop.
	            foreach (Control c in _listPanel.Content.Controls) { old.Add(c); }
	            _listPanel.Content.Controls.Clear();
	            for (int i = 0; i < old.Count; i++) { old[i].Dispose(); }
	            _message = null;
	            _listPanel.ScrollToTop();
	        }

	        private void SelectPlan(string code)
	        {
	            // Selecting the already selected code does nothing, so it does not mark the pick
	            // as made by hand.
	            if (string.Equals(_selectedCode, code, StringComparison.Ordinal)) { return; }
	            _selectedCode = code;
	            _pickedByHand = true;
	            // SyncShowcase keeps this code only if its family equals `_selectedFamily`. A code
	            // from another family is replaced by that family's preselected code.
	            SyncShowcase();
	            UpdateSummary();
	        }

		        private void SelectTerm(int months)
		        {
		            // Term changes are ignored while a payment is being created.
		            if (_payInProgress) { return; }
		            string code = TermCodeIn(_selectedFamily, months);
		            // A term length that the current family does not offer as a priced plan leaves
		            // the selection as it is.
		            if (code == null) { return; }
		            SelectPlan(code);
		        }

		        private void PayCard(string family)
		        {
		            // Switches to the pressed card's family at the same term length and then
		            // starts payment, but only on the pick stage and only when no payment is
		            // running.
		            if (_payInProgress || _stage != Stage.Pick) { return; }
		            string code = SameTermCodeIn(family, SelectedPlan());
	            // Without a priced plan of the same length in that family, nothing changes and no
	            // payment starts.
	            if (code == null) { return; }
	            // Read before the refresh below, so PayAfterPlanChangeLine gets the text as it was
	            // before this switch.
	            string shownBefore = _planChangeShownText;
	            // The family is set before SyncShowcase, so SyncShowcase keeps the new code
	            // instead of replacing it.
	            _selectedFamily = family;
	            _selectedCode = code;
	            _pickedByHand = true;
	            _planChangeEager = family;
	            SyncShowcase();
	            UpdateSummary();
	            if (_planChangeLayoutStale) { RelayoutPlanChangeLine(); }
		            // When PayAfterPlanChangeLine returns false, the new selection stays on screen
		            // but no payment is created.
		            if (!PayAfterPlanChangeLine(family, shownBefore)) { return; }
		            StartPayment();
		        }

		        private string TermCodeIn(string family, int months)
		        {
		            BillingPlan plan = TermPlanIn(family, months);
		            return plan == null ? null : plan.Code;
		        }

		        private BillingPlan TermPlanIn(string family, int months)
		        {
		            // Returns the first plan in list order with this exact month count, a positive
		            // price and this family. A null or empty family, or a month count of zero or
		            // less, yields null.
		            if (string.IsNullOrEmpty(family) || months <= 0) { return null; }
		            for (int i = 0; i < _plans.Count; i++)
		            {
		                BillingPlan plan = _plans[i];
		                if (plan.Months == months && plan.PriceRub > 0 && string.Equals(FamilyOf(plan), family, StringComparison.Ordinal)) { return plan; }
		            }
		            return null;
		        }

	        protected override void OnMouseWheel(MouseEventArgs e)
	        {
	            // The wheel goes to the plan list first on the pick stage, then to the page
	            // scroller. A ScrollByWheel call that returns false lets the event fall through to
	            // the next handler and finally to the base class.
	            if (_stage == Stage.Pick && _listPanel.ContainsCursor() && _listPanel.ScrollByWheel(e.Delta)) { return; }
	            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) { return; }
	            base.OnMouseWheel(e);
	        }

	        /// <summary>Families from the server data.</summary>
	        public static string FamilyOf(BillingPlan plan)
	        {
	            if (plan == null) { return string.Empty; }
	            // An explicit PlanCode from the server takes precedence over parsing the code.
	            if (!string.IsNullOrEmpty(plan.PlanCode)) { return plan.PlanCode; }
	            return FamilyOf(plan.Code);
	        }

	        /// <summary>The family prefix of a plan code, for codes that carry no explicit <c>plan_code</c>.</summary>
	        public static string FamilyOf(string code)
	        {
	            if (string.IsNullOrEmpty(code)) { return string.Empty; }
	            int cut = code.LastIndexOf('_');
	            // Cuts at the last underscore, so "pro_annual" gives "pro" and "a_b_c" gives
	            // "a_b". A code with no underscore, or with one only at the start, is its own
	            // family.
	            return cut <= 0 ? code : code.Substring(0, cut);
	        }

	        /// <summary>The period code of a plan — the suffix after the family prefix.</summary>
	        public static string PeriodOf(BillingPlan plan)
	        {
	            if (plan == null) { return string.Empty; }
	            if (!string.IsNullOrEmpty(plan.PeriodCode)) { return plan.PeriodCode; }
	            string code = plan.Code ?? string.Empty;
	            int cut = code.LastIndexOf('_');
	            // Takes the text after the last underscore, so "pro_annual" gives "annual". No
	            // underscore, a leading one or a trailing one gives an empty string.
	            return cut <= 0 || cut >= code.Length - 1 ? string.Empty : code.Substring(cut + 1);
	        }

	        /// <summary>
	        /// Lists distinct families in the order they first appear in `_plans`, leaving out
	        /// top-up codes.
	        /// </summary>
	        private List<string> Families()
	        {
	            List<string> result = new List<string>(2);
	            for (int i = 0; i < _plans.Count; i++)
		            {
		                if (IsTopupCode(_plans[i].Code)) { continue; }
		                string family = FamilyOf(_plans[i]);
		                if (!result.Contains(family)) { result.Add(family); }
		            }
		            return result;
		        }

		        /// <summary>
		        /// Rebuilds `_families` and settles which family and code are selected before
		        /// anything is drawn.
		        /// </summary>
		        private void SyncShowcase()
		        {
		            List<string> families = Families();
		            bool cards = _plansFromServer && _plans.Count > 0;
		            _families.Clear();
		            // Without cards or families, the chip and receipt are hidden. The family is
		            // kept unless there are no families at all, and the cards are still refreshed
		            // so they empty out.
		            if (families.Count == 0 || !cards)
		            {
		                _selectedFamily = families.Count == 0 ? null : _selectedFamily;
		                _chipShown = false;
		                _receiptShown = false;
		                ApplyCards();
		                RefreshHeading();
		                RefreshPlanChangeText();
		                return;
		            }
		            // A missing or vanished family is replaced by the selected plan's family, or
		            // by the first family when nothing is selected.
		            if (_selectedFamily == null || !families.Contains(_selectedFamily))
		            {
		                BillingPlan current = SelectedPlan();
		                _selectedFamily = current == null ? families[0] : FamilyOf(current);
		            }
		            BillingPlan chosen = SelectedPlan();
		            // A selection outside the chosen family is replaced by that family's
		            // preselected code, or else its first code.
		            if (chosen == null || !string.Equals(FamilyOf(chosen), _selectedFamily, StringComparison.Ordinal))
		            {
		                _selectedCode = PreselectCode(_selectedFamily) ?? FirstCodeOf(_selectedFamily);
		            }
		            // Filled only after the family and code are settled, because ApplyCards reads
		            // `_families`.
		            _families.AddRange(families);
	            bool discounted = AnySubscriptionDiscounted();
	            // The offer chip needs both a discounted subscription and a live offer. Its text
	            // is built from the local time.
	            _chipShown = discounted && ShowcaseOfferLive();
	            _offerChip.Text = _chipShown ? ShowcaseTexts.OfferChip(_showcaseOffer, DateTime.Now) : string.Empty;
		            ApplyCards();
		            RefreshHeading();
		            PrefetchPlanChanges();
		            RefreshPlanChangeText();
		        }

	        /// <summary>
	        /// Collects the distinct positive term lengths of priced, non-top-up plans across all
	        /// families, sorted in ascending order.
	        /// </summary>
	        private List<int> TermMonths()
	        {
	            List<int> result = new List<int>(3);
	            for (int i = 0; i < _plans.Count; i++)
		            {
		                BillingPlan plan = _plans[i];
		                if (plan.Months <= 0 || plan.PriceRub <= 0 || IsTopupCode(plan.Code)) { continue; }
		                if (!result.Contains(plan.Months)) { result.Add(plan.Months); }
		            }
		            result.Sort();
	            return result;
	        }

	        /// <summary>
	        /// True when any non-top-up plan has an offer price according to TryOfferPrice.
	        /// </summary>
	        private bool AnySubscriptionDiscounted()
	        {
	            for (int i = 0; i < _plans.Count; i++)
	            {
	                int actual;
	                if (IsTopupCode(_plans[i].Code)) { continue; }
	                if (TryOfferPrice(_plans[i], out actual)) { return true; }
	            }
	            return false;
	        }

	        /// <summary>
	        /// Walks the term lengths from longest to shortest, so months 1, 3 and 12 become cards
	        /// for 12, 3 and 1. Lengths the selected family lacks are skipped.
	        /// </summary>
	        private List<BillingPlan> ShownTerms()
	        {
	            List<BillingPlan> result = new List<BillingPlan>(3);
	            if (string.IsNullOrEmpty(_selectedFamily)) { return result; }
	            List<int> months = TermMonths();
	            for (int i = months.Count - 1; i >= 0; i--)
	            {
	                BillingPlan plan = TermPlanIn(_selectedFamily, months[i]);
	                if (plan != null) { result.Add(plan); }
	            }
	            return result;
	        }

		        private void ApplyCards()
		        {
		            // The flag stays raised while the switch is repopulated and reselected, and
		            // the finally block lowers it even if SetOptions throws.
		            _syncingFamily = true;
		            try
		            {
		                // The switch options are replaced only when there are two or more
		                // families. A single family is shown as a plain name label below.
		                if (_families.Count >= 2)
		                {
		                    string[] named = new string[_families.Count];
		                    for (int i = 0; i < _families.Count; i++) { named[i] = CardTitle(FamilyTitle(_families[i]), _families[i]); }
		                    _familySwitch.SetOptions(named);
		                }
		                SyncFamilySwitchSelection();
		            }
		            finally { _syncingFamily = false; }
		            _familyName.Text = _families.Count == 1 ? FamilyTitle(_families[0]) : string.Empty;
		            _checks.Items = FamilyFacts(_selectedFamily);
		            List<BillingPlan> terms = ShownTerms();
		            // Enough cards are ensured before filling them, and `_termCount` records how
		            // many are in use.
		            EnsureTermCards(terms.Count);
		            _termCount = terms.Count;
		            // A zero base, meaning no one-month plan in the family, turns every saving
		            // figure off.
		            int monthlyBase = MonthlyBase(_selectedFamily);
	            // The figure and period total use the price as TryOfferPrice returns it, while the
	            // strike uses the full price only when an offer applied.
	            for (int i = 0; i < terms.Count; i++)
	                {
	                    BillingPlan term = terms[i];
	                    int actual;
	                    bool discounted = TryOfferPrice(term, out actual);
	                    _termCards[i].Apply(new TermCardModel
	                    {
	                        Code = term.Code,
	                        Months = term.Months,
	                        Title = MonthsLabel(term.Months),
	                        SavingPercent = ShowcaseRowPolicy.TermSaving(SavingsPercent(monthlyBase, actual, term.Months)),
	                        Figure = FormatRub(PerMonthRub(actual, term.Months)),
	                        Suffix = "/мес",
	                        Strike = FullPerMonthText(term, discounted),
	                        Sub = PeriodTotalText(term, actual),
	                        Selected = string.Equals(term.Code, _selectedCode, StringComparison.Ordinal),
	                        Locked = _payInProgress,
	                    });
	                }
		            BillingPlan chosen = SelectedPlan();
		            // Pay needs shown plans, a selection, no payment running, no hold, and a
		            // client token or a way to get one (EnsureToken) unless in demo mode.
		            bool can = _plansFromServer && chosen != null && !_payInProgress && !PayHeld() && (_demo || !string.IsNullOrEmpty(_clientToken) || _acquireToken != null);
		            // Busy and the label follow `_payInProgress`. With no selection, the button
		            // falls back to the generic pay label.
		            _payButton.Enabled = can;
		            _payButton.Busy = _payInProgress;
		            _payButton.Text = _payInProgress ? "Создаём платёж…" : (chosen == null ? "Оплатить" : PayButtonLabel(chosen));
		            string legalVerb = RenewVerb() ? "Продлить" : "Оплатить";
		            // The legal verb is assigned only when it differs from the current one.
		            if (!string.Equals(_payFooter.Legal.Verb, legalVerb, StringComparison.Ordinal)) { _payFooter.Legal.Verb = legalVerb; }
		        }

		        /// <summary>The main card's action button: pay or renew, with the total up front.</summary>
		        private string PayButtonLabel(BillingPlan plan)
		        {
		            // The label uses the effective amount, so an offer price shows up on the
		            // button.
		            int rub = EffectiveRub(plan);
		            if (!RenewVerb()) { return KassaTexts.PayLabel(rub); }
		            return KassaTexts.RenewLabel(rub);
		        }

		        private bool RenewVerb()
		        {
		            // The renew wording applies only when the account is known and no showcase
		            // heading is set. It is true exactly when the plan strip policy returns kind
		            // E1.
		            if (_account != null && _showcaseHeading == null)
		            {
		                PlanStripModel strip = PlanStripPolicy.For(_account, null, false, null, false, WasTrial, true, false);
		                return strip.Kind == PlanStripKind.E1;
		            }
		            return false;
		        }

	        /// <summary>
	        /// Moves the switch to `_selectedFamily` without letting the change count as a user
	        /// choice. A family not in the list leaves the switch as it is.
	        /// </summary>
	        private void SyncFamilySwitchSelection()
	        {
	            int index = _families.IndexOf(_selectedFamily ?? string.Empty);
	            if (index < 0) { return; }
	            // The earlier flag is saved and restored because ApplyCards calls this with the
	            // flag already raised.
	            bool prev = _syncingFamily;
	            _syncingFamily = true;
	            try { _familySwitch.SelectedIndex = index; }
	            finally { _syncingFamily = prev; }
	        }

	        private string[] FamilyFacts(string family)
	        {
	            string note = FamilyNote(family);
	            if (string.IsNullOrEmpty(note)) { return new string[0]; }
	            // Splits the plan note on " · ", so a note with a device count and traffic becomes
	            // two check items. An empty note gives no items.
	            return note.Split(new string[] { " · " }, StringSplitOptions.RemoveEmptyEntries);
	        }

	        private void RefreshHeading()
	        {
	            if (_heading == null) { return; }
	            // A stamp appears only for cached plans, because ApplyPlans resets
	            // `_plansCachedAtMs` to zero for fresh server data.
	            string stamp = _plansCachedAtMs > 0 ? PricesStamp(PlansCache.ToLocal(_plansCachedAtMs), DateTime.Now) : null;
	            PlanStripModel plan = _account == null ? null : PlanStripPolicy.For(_account, null, false, null, false, WasTrial, true, false);
	            PlanStripKind kind = plan == null ? PlanStripKind.None : plan.Kind;
	            bool pick = _showcaseHeading != null;
	            string current = PlanScreenPolicy.CurrentFamily(_account, _plans);
	            string shown = _selectedFamily ?? current;
	            // Counts as the same plan when the account has no current family, or when the
	            // shown family equals it. When no family is shown, the target title uses the
	            // renewal title of the current family.
	            bool same = string.IsNullOrEmpty(current) || string.Equals(shown, current, StringComparison.Ordinal);
	            string target = string.IsNullOrEmpty(shown) ? RenewTitleOf(current) : PlanTitleOf(shown);
	            KassaHeader head = KassaTexts.For(kind, plan, _account, Paywall, pick, same, target, stamp);
	            _heading.Set(head.Title, head.Tail, head.TailWarn, head.Lines.ToArray(), head.Recap);
	        }

	        private void SelectFamily(string family)
	        {
	            // An empty family or the family already shown is ignored.
	            if (string.IsNullOrEmpty(family) || string.Equals(_selectedFamily, family, StringComparison.Ordinal)) { return; }
	            BillingPlan was = SelectedPlan();
	            _selectedFamily = family;
	            // Keeps the term length across families when possible. Otherwise it uses the
	            // preselected code, then the first code. A full RebuildList follows because the
	            // term cards change.
	            _selectedCode = SameTermCodeIn(family, was) ?? PreselectCode(family) ?? FirstCodeOf(family);
	            RebuildList();
	            UpdateSummary();
	        }

	        private string SameTermCodeIn(string family, BillingPlan current)
	        {
	            // Returns null for no plan or a non-positive length, and otherwise the first
	            // priced plan of the same length in the family.
	            if (current == null || current.Months <= 0) { return null; }
	            for (int i = 0; i < _plans.Count; i++)
	            {
	                BillingPlan plan = _plans[i];
	                if (plan.Months == current.Months && plan.PriceRub > 0 && string.Equals(FamilyOf(plan), family, StringComparison.Ordinal))
	                {
	                    return plan.Code;
	                }
	            }
	            return null;
	        }

	        private string FirstCodeOf(string family)
	        {
	            // Unlike the term lookups, this takes the first plan of the family whatever its
	            // price or code type.
	            for (int i = 0; i < _plans.Count; i++)
	            {
	                if (string.Equals(FamilyOf(_plans[i]), family, StringComparison.Ordinal)) { return _plans[i].Code; }
	            }
	            return null;
	        }

	        private string FamilyNote(string family)
	        {
	            BillingPlan found = null;
	            for (int i = 0; i < _plans.Count; i++)
	            {
	                // The note comes from the first plan in the family. With no such plan,
	                // PlanNoteText gets null and returns an empty string.
	                if (string.Equals(FamilyOf(_plans[i]), family, StringComparison.Ordinal)) { found = _plans[i]; break; }
	            }
	            return PlanNoteText(found);
	        }

	        /// <summary>The device count and traffic of a plan.</summary>
	        public static string PlanNoteText(BillingPlan plan)
	        {
	            if (plan == null) { return string.Empty; }
	            List<string> parts = new List<string>(2);
	            // For example, a device limit of 3 gives "3 " plus the plural form chosen for 3.
	            // Traffic is added only when present and positive.
	            if (plan.DeviceLimit > 0) { parts.Add(plan.DeviceLimit.ToString(CultureInfo.InvariantCulture) + " " + Plural(plan.DeviceLimit, "устройство", "устройства", "устройств")); }
	            if (plan.TrafficGb.HasValue && plan.TrafficGb.Value > 0) { parts.Add(FormatGb(plan.TrafficGb.Value) + " в месяц"); }
	            // When neither devices nor traffic are known, the server subtitle is used, or an
	            // empty string if it is null.
	            return parts.Count == 0 ? (plan.Subtitle ?? string.Empty) : string.Join(" · ", parts.ToArray());
	        }

	        private string FamilyTitle(string family)
	        {
	            for (int i = 0; i < _plans.Count; i++)
	            {
	                if (string.Equals(FamilyOf(_plans[i]), family, StringComparison.Ordinal) && !string.IsNullOrEmpty(_plans[i].Title)) { return _plans[i].Title; }
	            }
	            return string.Empty;
	        }

	        private string PreselectCode(string family)
	        {
	            // Delegates to the shared policy with the Shortest rule, pricing plans by their
	            // effective amount.
	            return ShowcaseRowPolicy.PreselectCode(_plans, family, this.EffectiveRub, PreselectRule.Shortest);
	        }

	        /// <summary>
	        /// Returns the effective price of the family's first one-month plan, or 0 when there is
	        /// none.
	        /// </summary>
	        private int MonthlyBase(string family)
	        {
	            for (int i = 0; i < _plans.Count; i++)
	            {
	                if (_plans[i].Months != 1) { continue; }
	                if (!string.Equals(FamilyOf(_plans[i]), family, StringComparison.Ordinal)) { continue; }
	                return EffectiveRub(_plans[i]);
	            }
	            return 0;
	        }

	        private static int SavingsPercent(int monthlyBase, int priceRub, int months)
	        {
	            // Neither a missing base nor a term of one month or less produces a saving.
	            if (monthlyBase <= 0 || months <= 1) { return 0; }
	            int full = monthlyBase * months;
	            if (full <= priceRub) { return 0; }
	            // For example, a base of 300 over 12 months gives a full price of 3600. Against a
	            // price of 2990 the saving is 610, which is 16.94 % and rounds to 17. Math.Round
	            // here uses its default midpoint rounding.
	            return (int)Math.Round((full - priceRub) * 100.0 / full);
	        }

		        private void UpdateSummary()
		        {
		            // Nothing is drawn before the pay button exists.
		            if (_payButton == null) { return; }
		            ApplyCards();
		            UpdateStatusLine();
		        }

		        /// <summary>The renewal notice for the main card: which products extend themselves.</summary>
		        internal static string AutoRenewNoticeText(BillingPlan plan)
		        {
		            // Plans without auto-renewal get no notice. Otherwise the notice states the
		            // full price and the renewal interval.
		            if (!AutoRenewFor(plan)) { return string.Empty; }
		            return "Подписка продлевается автоматически: " + FormatRub(plan.PriceRub) + " " + AutoRenewEvery(plan);
		        }

		        /// <summary>The displayed checkout amount is only the first-payment offer; renewal always uses the full price.</summary>
		        internal static string AutoRenewNoticeText(BillingPlan plan, int shownRub)
		        {
		            if (!AutoRenewFor(plan)) { return string.Empty; }
		            // A shown amount of zero or less, or one at or above the full price, is not an
		            // offer, so the plain notice is used. For example, 990 shown against a 2990
		            // price yields the offer form.
		            if (shownRub <= 0 || shownRub >= plan.PriceRub) { return AutoRenewNoticeText(plan); }
		            return "Сейчас " + FormatRub(shownRub) + " по акции, дальше " + FormatRub(plan.PriceRub) + " " + AutoRenewEvery(plan);
		        }

		        private static string AutoRenewEvery(BillingPlan plan)
		        {
		            // One-month plans renew monthly; longer ones are described with the months
		            // label.
		            return plan.Months == 1 ? "каждый месяц" : "каждые " + MonthsLabel(plan.Months);
		        }

		        private void SetFlash(string text)
		        {
		            // On the upgrade stage, messages go to that stage's own flash line.
		            if (_stage == Stage.Upgrade) { SetUpgradeFlash(text); return; }
		            // A plain message drops any pending resume target, and an empty text hides the
		            // status row.
		            _flashResume = null;
		            _flashText = string.IsNullOrEmpty(text) ? null : text;
		            UpdateStatusLine();
		        }

	        private void SetFlashResume(PendingPayment pending)
	        {
	            // A resume flash makes the status line clickable and colors it with the accent
	            // instead of the danger color.
	            _flashResume = pending;
	            _flashText = "Платёж уже создан — открыть его страницу оплаты";
	            UpdateStatusLine();
	        }

	        private void ResumeFromFlash()
	        {
	            PendingPayment pending = _flashResume;
	            // Resuming needs a stored payment with a page, no running payment, and the pick
	            // stage.
	            if (pending == null || !pending.HasPage || _payInProgress || _stage != Stage.Pick) { return; }
	            // SetFlash clears `_flashResume`, but the pending payment has already been copied
	            // into a local.
	            SetFlash(null);
	            AppLog.Write("pay_resume_open id=" + pending.PaymentId, "pay_resume_open");
	            PayFunnel.Step("create/resumed", pending.PaymentId);
	            RememberLastPayment(pending.PaymentId, pending.PlanCode);
	            NotePaymentStarted();
	            // The amount is formatted only when the pending payment carries one.
	            _payingAmount = pending.AmountRub.HasValue ? FormatRub(pending.AmountRub.Value) : null;
		            _waitNoteText = WaitNoteFor(null, pending.PlanChange);
		            _payingCode = pending.PlanCode;
	            EnterWaiting(pending.ToResponse());
	        }

	        /// <summary>Whether the pay button is held until the hold time passes.</summary>
	        private bool PayHeld()
	        {
	            // Compares in UTC, so the hold does not depend on the local clock's offset.
	            return DateTime.UtcNow < _payHoldUntilUtc;
	        }

	        private void HoldPay(int seconds)
	        {
	            // Zero or negative seconds and demo mode never hold the button.
	            if (seconds <= 0 || _demo) { return; }
	            _payHoldUntilUtc = DateTime.UtcNow.AddSeconds(seconds);
	            if (_payHoldTimer == null)
	            {
	                // One timer is created lazily and reused. Its tick stops it, so it fires only
	                // once per hold.
	                _payHoldTimer = new System.Windows.Forms.Timer();
	                _payHoldTimer.Tick += delegate { _payHoldTimer.Stop(); UpdateSummary(); UpdateTopupButton(); };
	            }
	            _payHoldTimer.Stop();
	            // One extra second means the tick lands after the hold has passed, so PayHeld is
	            // false by then. For example, 5 seconds gives 6000 ms.
	            _payHoldTimer.Interval = (seconds + 1) * 1000;
	            _payHoldTimer.Start();
	            AppLog.Write("pay_hold s=" + seconds.ToString(CultureInfo.InvariantCulture));
		            // Refreshes right away so the button turns disabled as the hold begins.
		            UpdateSummary();
		            UpdateTopupButton();
		        }

		        private void UpdateStatusLine()
		        {
		            if (_flashLabel == null) { return; }
		            // A resume target turns the line into a link with a hand cursor and the accent
		            // color. Plain messages use the danger color.
		            _flashLabel.Cursor = _flashResume != null ? Cursors.Hand : Cursors.Default;
		            _flashLabel.ForeColor = _flashResume != null ? Brand.Accent : Brand.Danger;
		            string text = _flashText ?? string.Empty;
		            bool changed = !string.Equals(_flashLabel.Text, text, StringComparison.Ordinal);
		            _flashLabel.Text = text;
		            SyncStatusRow(changed);
		        }

		        private void SyncStatusRow(bool textChanged)
		        {
		            bool shown = !string.IsNullOrEmpty(_flashLabel.Text);
		            // Lays out again only when the row appears, disappears, or changes text while
		            // visible.
		            if (shown == _statusShown && !(shown && textChanged)) { return; }
		            _statusShown = shown;
		            // Only the showcase pick layout contains the status row, so other stages skip
		            // the relayout.
		            if (_stage == Stage.Pick && _showcaseShown && _payButton != null)
		            {
		                LayoutPick(true);
		                ApplyPageHeight(PageHeightFor(Stage.Pick));
		            }
		        }

	        /// <summary>The date the shown prices were fetched.</summary>
	        public static string PricesStamp(DateTime local, DateTime nowLocal)
	        {
	            return "Цены на " + DayMonthText(local, nowLocal);
	        }

	        internal static string DayMonthText(DateTime local, DateTime nowLocal)
	        {
	            // Looks up the month name by index, so month 1 maps to entry 0. The year is added
	            // only when StampNeedsYear says so.
	            string stamp = local.Day.ToString(CultureInfo.InvariantCulture) + " " + MonthNames[local.Month - 1];
	            if (PlansCache.StampNeedsYear(local, nowLocal)) { stamp += " " + local.Year.ToString(CultureInfo.InvariantCulture); }
	            return stamp;
	        }

		        private void LoadAccountLine()
		        {
		            // Needs a live API, a client token and no fetch already running. Demo mode
		            // never fetches.
		            if (_demo || _api == null || string.IsNullOrEmpty(_clientToken) || _meLoading) { return; }
		            _meLoading = true;
		            ThreadPool.QueueUserWorkItem(delegate(object o)
		            {
		                AccountState me = null;
		                // Any failure is swallowed, and a null account leaves the screen
		                // unchanged.
		                try { me = _api.GetMe(_clientToken); }
		                catch (Exception) { }
		                // The flag is reset on the worker thread before the result is applied.
		                _meLoading = false;
		                if (me == null) { return; }
		                AccountState captured = me;
		                // The account is applied through OnUi rather than on the worker thread.
		                OnUi(delegate { ApplyAccountOnUi(captured); });
		            });
		        }

		        private string AccountLine(AccountState account)
		        {
		            // Uses the same plan strip policy call as RenewVerb and RefreshHeading, and
		            // takes its title.
		            return PlanStripPolicy.For(account, null, false, null, false, WasTrial, true, false).Title;
		        }

        private int S(int value)
        {
            // Before the handle exists, values are returned unscaled.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }
    }
}
