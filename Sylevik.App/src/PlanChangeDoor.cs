/*
 * Keeps, per tariff family, the plan-change preview from the billing server and turns it into a
 * card line, a pay step and downgrade confirmations. Learn reads an offer's periods to collect
 * families, their titles and a price-per-month rank. Ask sends one background GetPlanChange per
 * family and stores the result inside the onUi delegate; Remember and Put store an answer without
 * a request. LineFor, Kind, Step and the confirm methods join the stored answer with a local kind
 * built from the ranks of the current and target family.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App
{
    // Дверь выбора тарифа: сколько стоит перейти, и сверху ли. Старт, экран тарифов
    // и шлюз оплаты открывают одну и ту же, ответы разделяют — вести нужно только её.
    internal sealed class PlanChangeDoor
    {
        private readonly AccountState _account;
        private readonly IList<BillingPlan> _showcase;
        /// <summary>
        /// The first non-empty title seen for a family is kept, and later titles for it are
        /// ignored.
        /// </summary>
        private readonly Dictionary<string, string> _titles =
            new Dictionary<string, string>(StringComparer.Ordinal);

        // Полная цена (рубли) и длина самого короткого периода семейства —
        // из них ранг: цена в месяц.
        private readonly Dictionary<string, KeyValuePair<int, int>> _rankSource =
            new Dictionary<string, KeyValuePair<int, int>>(StringComparer.Ordinal);

        /// <summary>
        /// A value may be null when the request failed; the presence of the key, not the value, is
        /// what ends Waiting.
        /// </summary>
        private readonly Dictionary<string, PlanChangePreview> _answers =
            new Dictionary<string, PlanChangePreview>(StringComparer.Ordinal);
        /// <summary>
        /// Families already requested or filled in by Remember or Put; the result of Add is what
        /// stops a second request.
        /// </summary>
        private readonly HashSet<string> _asked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Families whose card line has already been written to the log.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// With no showcase, the catalog ranks, titles and current family are looked up against
        /// null.
        /// </summary>
        public PlanChangeDoor(AccountState account) : this(account, null)
        {
        }

        public PlanChangeDoor(AccountState account, IList<BillingPlan> showcase)
        {
            _account = account;
            _showcase = showcase;
        }

        // Проверять ли: спрашивать стоит, только если экран показывает текущий тариф.
        public bool Worth
        {
            // With no account there is nothing to rule it out, so asking is always worth it.
            get { return _account == null || PlanScreenPolicy.ShowsMyPlan(_account); }
        }

        // Код периода: PayCode из ответа, иначе собрать из кода тарифа и периода.
        public static string CodeOf(OfferInfo offer, OfferPeriod period)
        {
            if (period == null) return null;
            // A PayCode from the server wins; otherwise one is built from the offer's plan code
            // and the period code.
            if (!string.IsNullOrEmpty(period.PayCode)) return period.PayCode;
            return offer == null ? null : OfferPayPolicy.PayCode(offer.PlanCode, period.PeriodCode);
        }

        // Семейства тарифов из счёта: за них и спрашивать, и чем угодно выбирать.
        public List<string> Learn(OfferInfo offer)
        {
            var families = new List<string>(2);
            if (offer == null) return families;
            foreach (OfferPeriod period in offer.Periods)
            {
                string code = CodeOf(offer, period);
                // Top-up codes are skipped, and so are codes with no family, so a family never
                // comes from them.
                if (string.IsNullOrEmpty(code) || PaymentForm.IsTopupCode(code)) continue;
                string family = PaymentForm.FamilyOf(code);
                if (string.IsNullOrEmpty(family)) continue;
                if (!families.Contains(family)) families.Add(family);
                // The period's own title wins; the offer title is used only when the offer's plan
                // code is in the same family, so a period of another family doesn't take it.
                string title = !string.IsNullOrEmpty(period.PlanTitle)
                    ? period.PlanTitle
                    : string.Equals(PaymentForm.FamilyOf(offer.PlanCode ?? string.Empty), family, StringComparison.Ordinal)
                        ? offer.PlanTitle
                        : null;
                if (!string.IsNullOrEmpty(title) && !_titles.ContainsKey(family)) _titles[family] = title;
                // The rank is learned even when no title was found.
                LearnRank(family, period);
            }
            return families;
        }

        private void LearnRank(string family, OfferPeriod period)
        {
            int months = RetentionForm.MonthsOf(period);
            if (months <= 0 || period.FullRub <= 0) return;
            KeyValuePair<int, int> seen;
            // The shortest period sets the rank: after (900 rub, 3 months), a (350, 1) period
            // replaces it, while a 12-month one is ignored; at equal length the first stays.
            if (_rankSource.TryGetValue(family, out seen) && seen.Value <= months) return;
            _rankSource[family] = new KeyValuePair<int, int>(period.FullRub, months);
        }

        // Спросить про каждое семейство один раз; ответ отдаётся на UI-поток через onUi.
        public void Ask(BillingApi billing, string token, IEnumerable<string> families,
            Action<MethodInvoker> onUi, Action<string> answered)
        {
            // On missing input nothing is queued or marked as asked, so a later call can still
            // ask.
            if (billing == null || string.IsNullOrEmpty(token) || families == null || onUi == null) return;
            foreach (string family in families)
            {
                // Each family is asked at most once for the life of the door, across all calls,
                // and not at all after Remember or Put.
                if (string.IsNullOrEmpty(family) || !_asked.Add(family)) continue;
                // Each queued delegate captures its own copy of the family.
                string asked = family;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    PlanChangePreview answer = null;
                    try
                    {
                        // This runs on a pool thread; the answer stays null if the call throws.
                        answer = billing.GetPlanChange(token, asked);
                    }
                    catch (Exception exc)
                    {
                        AppLog.Write("plan_change_fail " + PaymentForm.ErrorCode(exc));
                    }
                    // The answer is stored on the UI side even when it is null, so Waiting ends
                    // after a failure as well.
                    onUi(delegate
                    {
                        // This overwrites any answer stored by Remember while the request was
                        // running.
                        _answers[asked] = answer;
                        if (answered != null) answered(asked);
                    });
                });
            }
        }

        public bool Asked(string family)
        {
            return !string.IsNullOrEmpty(family) && _asked.Contains(family);
        }

        public bool Waiting(string family)
        {
            // True only between Ask and its callback; a family never asked is not waiting.
            return Asked(family) && !_answers.ContainsKey(family);
        }

        public PlanChangeKind Kind(string family)
        {
            return PlanChangePolicy.Effective(Answer(family), LocalKind(family));
        }

        // Строка карточки о смене тарифа; пока ответ не пришёл — null.
        // В лог пишется один раз на семейство.
        public string LineFor(string family)
        {
            // A family that was never asked still gets a line, built from no answer and the local
            // kind.
            if (string.IsNullOrEmpty(family) || Waiting(family)) return null;
            PlanChangePreview answer = Answer(family);
            PlanChangeKind local = LocalKind(family);
            string line = PlanChangePolicy.LineText(answer, local,
                FromTitle(answer), TitleOf(family), UntilText(answer));
            // A null line doesn't mark the family, so the first non-null line is the one that is
            // logged.
            if (line != null && _logged.Add(family))
                AppLog.Write(PlanChangePolicy.LogLine(PlanChangePolicy.Effective(answer, local), answer));
            return line;
        }

        // Шаг перед оплатой — по виду смены и строке карточки.
        public PlanChangeStep Step(string family, string lineBefore)
        {
            // Because LineFor runs here, Step can trigger the one-time log.
            return PlanChangePolicy.StepAtPay(Kind(family), LineFor(family), lineBefore);
        }

        public PlanChangeStep Step(string family, string lineBefore, bool chargesSavedCard)
        {
            return PlanChangePolicy.StepAtPay(Kind(family), LineFor(family), lineBefore, chargesSavedCard);
        }

        public bool ConfirmDowngrade(IWin32Window owner, string family)
        {
            // Both the dialog text and the logged kind come from the stored answer.
            bool asked = AskDowngrade(owner, family, Answer(family));
            AppLog.Write(PlanChangePolicy.ConfirmLogLine(Kind(family), asked));
            return asked;
        }

        // Подтверждение понижения по свежему ответу из оплаты.
        public bool ConfirmDowngradeAfterPay(IWin32Window owner, string family, PlanChangePreview fromPay)
        {
            // The fresh answer is used for the text only; Remember must be called to keep it.
            bool asked = AskDowngrade(owner, family, fromPay);
            AppLog.Write(PlanChangePolicy.DowngradeAfterPayLogLine(asked));
            return asked;
        }

        private bool AskDowngrade(IWin32Window owner, string family, PlanChangePreview server)
        {
            // An unknown target title becomes an empty string.
            string targetTitle = TitleOf(family) ?? string.Empty;
            return PayConfirmForm.AskDowngrade(owner, DowngradeTextFor(family, server), targetTitle);
        }

        // Свежий ответ из оплаты: дверь возьмёт его для сноски и надписи оплаты
        // без лишнего обращения к серверу.
        public void Remember(string family, PlanChangePreview fromPay)
        {
            if (string.IsNullOrEmpty(family) || fromPay == null) return;
            // Marking the family as asked stops Ask from sending a request and makes Waiting
            // false.
            _asked.Add(family);
            _answers[family] = fromPay;
        }

        // Чистая сборка текста понижения — для проверки без Windows-диалога.
        internal string DowngradeTextFor(string family)
        {
            return DowngradeTextFor(family, Answer(family));
        }

        internal string DowngradeTextFor(string family, PlanChangePreview server)
        {
            return PlanChangePolicy.DowngradeText(server, FromTitle(server), TitleOf(family), UntilText(server));
        }

        internal void Put(string family, PlanChangePreview answer)
        {
            // Unlike Remember, a null answer is stored as it is, which ends Waiting with no server
            // data.
            _asked.Add(family);
            _answers[family] = answer;
        }

        public string TitleOf(string family)
        {
            if (string.IsNullOrEmpty(family)) return null;
            string title;
            // Order: a title learned from offers, then the account title if this is the current
            // family, then the showcase sample.
            if (_titles.TryGetValue(family, out title)) return title;
            if (_account != null && !string.IsNullOrEmpty(_account.PlanTitle)
                && string.Equals(PlanScreenPolicy.CurrentFamily(_account, _showcase), family, StringComparison.Ordinal))
                return _account.PlanTitle;
            BillingPlan sample = PlanScreenPolicy.SampleOf(family, _showcase);
            return sample == null || string.IsNullOrEmpty(sample.Title) ? null : sample.Title;
        }

        private PlanChangePreview Answer(string family)
        {
            PlanChangePreview answer;
            // A null family is looked up as an empty string because Dictionary keys can't be null;
            // a missing key gives null.
            _answers.TryGetValue(family ?? string.Empty, out answer);
            return answer;
        }

        private void RanksOf(string current, string target, out int currentRank, out int targetRank)
        {
            currentRank = OfferRank(current);
            targetRank = OfferRank(target);
            // Offer ranks are used only when both are positive; otherwise catalog ranks replace
            // both, but only when both are positive. For example, offer ranks 300 and 0 with
            // catalog ranks 2 and 3 give 2 and 3.
            if (currentRank > 0 && targetRank > 0) return;
            // Нет рангов из оферов — берём ранги каталога показа, если они есть у обоих.
            int catalogCurrentRank = PlanScreenPolicy.FamilyRank(current, _showcase);
            int catalogTargetRank = PlanScreenPolicy.FamilyRank(target, _showcase);
            if (catalogCurrentRank > 0 && catalogTargetRank > 0)
            {
                currentRank = catalogCurrentRank;
                targetRank = catalogTargetRank;
            }
        }

        private PlanChangeKind LocalKind(string family)
        {
            string currentFamily = PlanScreenPolicy.CurrentFamily(_account, _showcase);
            int current, target;
            RanksOf(currentFamily, family, out current, out target);
            return PlanChangePolicy.LocalKind(PlanScreenPolicy.ShowsMyPlan(_account),
                currentFamily, family, current, target);
        }

        private int OfferRank(string family)
        {
            KeyValuePair<int, int> source;
            return string.IsNullOrEmpty(family) || !_rankSource.TryGetValue(family, out source) || source.Value <= 0
                ? 0 : source.Key / source.Value;
        }

        // Название текущего тарифа: по семейству из ответа, затем из аккаунта.
        private string FromTitle(PlanChangePreview server)
        {
            if (server != null && !string.IsNullOrEmpty(server.FromPlan))
            {
                // FromPlan is used as a family key for the title lookup.
                string byFamily = TitleOf(server.FromPlan);
                if (!string.IsNullOrEmpty(byFamily)) return byFamily;
            }
            if (_account != null && !string.IsNullOrEmpty(_account.PlanTitle)) return _account.PlanTitle;
            return TitleOf(PlanScreenPolicy.CurrentFamily(_account, _showcase));
        }

        private static string UntilText(PlanChangePreview server)
        {
            // The UTC expiry is changed to local time before formatting; with no answer or no date
            // the result is null.
            return server == null || !server.CurrentExpireAtUtc.HasValue
                ? null
                : PaymentForm.FormatDate(server.CurrentExpireAtUtc.Value.ToLocalTime());
        }
    }
}
