using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Проход кругом узлов: один объект решения на все ступени попытки,
    /// включая второй круг.
    /// </summary>
    public sealed class FailoverCircle
    {
        private readonly FailoverPolicy _policy;
        private readonly SharedFailureDetector _shared;
        private readonly string _startKey;
        private VlessLink _active;
        private string _previousKey;
        private bool _secondPass;
        private int _steps;

        public const string BrowserOnlyAfterAdapterTimeoutLine = "failover_mode browser_only why=adapter_timeout";

        public FailoverCircle(VlessLink start)
            : this(new FailoverPolicy(), new SharedFailureDetector(), start)
        {
        }

        public FailoverCircle(FailoverPolicy policy, SharedFailureDetector shared, VlessLink start)
        {
            if (policy == null)
                throw new ArgumentNullException("policy");
            if (shared == null)
                throw new ArgumentNullException("shared");
            if (start == null)
                throw new ArgumentNullException("start");
            _policy = policy;
            _shared = shared;
            // _previousKey starts null, so SwitchedEntry is false until the first Advance or
            // RetryOnNewAddress.
            _startKey = FailoverPolicy.NodeKey(start);
            _active = start;
        }

        public FailoverPolicy Policy { get { return _policy; } }

        /// <summary>Подписка в этой попытке уже обновлялась.</summary>
        public bool RefreshUsed { get { return _policy.RefreshUsed; } }

        /// <summary>Общая вина источника: один экземпляр на весь круг.</summary>
        public SharedFailureDetector Shared { get { return _shared; } }

        public VlessLink Active { get { return _active; } }

        public string ActiveKey { get { return FailoverPolicy.NodeKey(_active); } }

        /// <summary>Текущая ступень — второй круг.</summary>
        public bool SecondPassStep { get { return _secondPass; } }

        /// <summary>Сколько ступеней уже стартовало.</summary>
        public int Steps { get { return _steps; } }

        /// <summary>Стартовало больше одной ступени.</summary>
        public bool InCircle { get { return _steps > 1; } }

        /// <summary>Текущая ступень — стартовый узел первого круга.</summary>
        public bool StartStep { get { return !_secondPass && string.Equals(ActiveKey, _startKey, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>Активный узел отличается от предыдущего.</summary>
        public bool SwitchedEntry { get { return _previousKey != null && !string.Equals(_previousKey, ActiveKey, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>Номер ступени активного узла.</summary>
        public int EntryNumber { get { return _policy.TriedIncludingCurrent(ActiveKey); } }

        /// <summary>Номер ступени для узла.</summary>
        public int EntryNumberOf(VlessLink link)
        {
            return _policy.TriedIncludingCurrent(FailoverPolicy.NodeKey(link));
        }

        /// <summary>
        /// Старт ступени: счётчик стартованных ступеней.
        /// </summary>
        public void BeginStep()
        {
            // InCircle turns true on the second BeginStep.
            _steps++;
        }

        /// <summary>
        /// Первый диагноз таймаута адаптера за попытку.
        /// </summary>
        public TunnelDiagnosis AdapterTimeoutFallback { get; private set; }

        public bool NoteAdapterTimeout(TunnelDiagnosis fallback)
        {
            // The first diagnosis wins. True is returned only for the call that stores it.
            if (fallback == null || AdapterTimeoutFallback != null)
                return false;
            AdapterTimeoutFallback = fallback;
            return true;
        }

        /// <summary>
        /// Первый диагноз блокировки запуска TUN за попытку.
        /// </summary>
        public TunnelDiagnosis TunSpawnBlockedFallback { get; private set; }

        public bool NoteTunSpawnBlocked(TunnelDiagnosis fallback)
        {
            if (fallback == null || TunSpawnBlockedFallback != null)
                return false;
            TunSpawnBlockedFallback = fallback;
            return true;
        }

        /// <summary>Причина ускоренной проверки ступени; на втором круге — null.</summary>
        public string HurriedWhy(ReachMark mark)
        {
            // The second pass always runs a full check, so no hurried reason is given.
            return _secondPass ? null : VerifyPolicy.HurriedWhy(mark, _shared.Suspected, StartStep);
        }

        /// <summary>
        /// Хватает ли времени на повтор узла по новому адресу.
        /// </summary>
        public bool MayRetryNewAddress(int elapsedMs)
        {
            return AttemptBudget.MayRetryNewAddress(elapsedMs);
        }

        /// <summary>Повтор активного узла по новому адресу; состояние круга не меняется.</summary>
        public void RetryOnNewAddress()
        {
            // Previous and active keys are equal, so SwitchedEntry reads false during the retry.
            _previousKey = ActiveKey;
        }

        /// <summary>
        /// Активный узел сгорел: помечается опробованным и учитывается в общей вине.
        /// true — общая вина только что достигла порога.
        /// </summary>
        public bool Burn(VerifyResult verify, string hurriedWhy, string cause)
        {
            if (verify == null)
                throw new ArgumentNullException("verify");
            // The hurried flag decides whether this node stays a second-pass candidate.
            _policy.MarkTried(ActiveKey, VerifyPolicy.RanHurriedSeries(hurriedWhy, verify));
            _shared.Add(VerifyPolicy.VerdictName(verify.Verdict), cause, verify.Error, _active.Host);
            // Equality, not ">=", so true is returned only on the burn that reaches the threshold.
            // Later matching burns return false.
            return _shared.Streak == SharedFailureDetector.RepeatsToSuspect;
        }

        /// <summary>
        /// Следующая ступень: неопробованный узел по ранжированию или второй круг
        /// в пределах бюджета. Next == null — круг остановлен.
        /// </summary>
        public CircleDecision Decide(
            int elapsedMs, IList<VlessLink> profiles, Func<VlessLink, ReachMark> markOf,
            Func<VlessLink, int> pauseMsOf, ICollection<string> avoidKeys)
        {
            // Both flags are taken before the step is chosen, so CircleDecision can report why it
            // stopped.
            bool hasUntried = _policy.HasUntried(profiles);
            bool hasSecondPass = _policy.HasSecondPass(profiles);
            FailoverStep step = AttemptBudget.DecideStep(elapsedMs, hasUntried, hasSecondPass);
            VlessLink next = null;
            if (step == FailoverStep.NextNode)
                next = _policy.NextUntriedRanked(
                    profiles, ActiveKey,  markOf, pauseMsOf, avoidKeys, null);
            else if (step == FailoverStep.SecondPass)
                next = _policy.NextSecondPass(profiles);
            bool switchesEntry = next != null
                && !string.Equals(FailoverPolicy.NodeKey(next), ActiveKey, StringComparison.OrdinalIgnoreCase);
            return new CircleDecision(step, next, elapsedMs, hasUntried, hasSecondPass, switchesEntry);
        }

        /// <summary>
        /// Переход к узлу <see cref="CircleDecision.Next"/>.
        /// </summary>
        public void Advance(CircleDecision decision)
        {
            // A stop decision must not be advanced to; check Next before calling.
            if (decision == null || decision.Next == null)
                throw new ArgumentException("стоп круга — не следующая ступень", "decision");
            _previousKey = ActiveKey;
            _active = decision.Next;
            _secondPass = decision.SecondPass;
        }

        /// <summary>
        /// Один ход круга по вердикту проверки активного узла.
        /// </summary>
        public CircleTurn Turn(VerifyResult verify, string hurriedWhy, CircleTurnIo io)
        {
            if (verify == null)
                throw new ArgumentNullException("verify");
            if (io == null)
                throw new ArgumentNullException("io");
            // Staleness is rechecked after every callback. A turn that goes stale reports
            // Cancelled and takes no further step.
            if (verify.Cancelled || io.Stale())
                return new CircleTurn(CircleTurnKind.Cancelled, verify, null);
            if (verify.Verdict == VerifyVerdict.NoInternet && io.RecheckNoInternet != null)
            {
                // A null recheck result keeps the original verdict.
                verify = io.RecheckNoInternet(verify) ?? verify;
                if (io.Stale())
                    return new CircleTurn(CircleTurnKind.Cancelled, verify, null);
            }
            // NoInternet and Verified return before Burn, so the node is not marked tried.
            if (verify.Verdict == VerifyVerdict.NoInternet)
                return new CircleTurn(CircleTurnKind.NoInternet, verify, null);
            if (verify.Verdict == VerifyVerdict.Verified)
                return new CircleTurn(CircleTurnKind.Verified, verify, null);
            if (io.AddressMoved != null)
            {
                // The callback is told whether the budget still allows a retry. A moved address
                // retries the same node without marking it tried.
                bool moved = io.AddressMoved(verify, MayRetryNewAddress(io.Elapsed()));
                if (io.Stale())
                    return new CircleTurn(CircleTurnKind.Cancelled, verify, null);
                if (moved)
                {
                    RetryOnNewAddress();
                    return new CircleTurn(CircleTurnKind.RetryNewAddress, verify, null);
                }
            }
            string cause = io.CauseOf == null ? null : io.CauseOf(verify);
            // Burn comes before the decision, so the active node is already tried when the next
            // one is picked.
            bool scale = Burn(verify, hurriedWhy, cause);
            NoteInternet(verify);
            if (io.Burned != null)
                io.Burned(verify, cause, scale);
            CircleDecision decision = DecideNow(io);
            if (decision.Next == null)
            {
                if (io.Stale())
                    return new CircleTurn(CircleTurnKind.Cancelled, verify, decision);
                // Exhausted fires before any refresh, even if the refresh later finds more nodes.
                if (io.Exhausted != null)
                    io.Exhausted();
                if (io.Refresh != null && _policy.ShouldRefreshSubscription(io.CurrentProfiles()))
                {
                    CircleRefresh refresh = io.Refresh();
                    if (refresh == CircleRefresh.Ended)
                        return new CircleTurn(CircleTurnKind.Ended, verify, decision);
                    // Only a changed list is decided again. Any other result falls through to
                    // Stop.
                    if (refresh == CircleRefresh.Changed)
                        decision = DecideNow(io);
                }
                if (decision.Next == null)
                    return new CircleTurn(CircleTurnKind.Stop, verify, decision);
            }
            if (io.Stale())
                return new CircleTurn(CircleTurnKind.Cancelled, verify, decision);
            // False from BeforeNext ends the turn without advancing, so Active stays on the burned
            // node.
            if (io.BeforeNext != null && !io.BeforeNext(decision))
                return new CircleTurn(CircleTurnKind.Ended, verify, decision);
            Advance(decision);
            return new CircleTurn(CircleTurnKind.Next, verify, decision);
        }

        private CircleDecision DecideNow(CircleTurnIo io)
        {
            // Profiles are read again on each decision, so a refreshed list is seen.
            return Decide(io.Elapsed(), io.CurrentProfiles(), io.MarkOf, io.PauseMsOf, io.AvoidKeys);
        }

        /// <summary>
        /// За попытку получено свидетельство, что интернет есть.
        /// </summary>
        public bool InternetSeen { get; private set; }
        public string InternetBy { get; private set; }

        /// <summary>
        /// Вид свидетельства наличия интернета в вердикте; null — свидетельства нет.
        /// </summary>
        public static string InternetEvidence(VerifyResult verify)
        {
            if (verify == null)
                return null;
            // A direct check that worked is the strongest evidence and is tested first.
            if (verify.DirectOk == "1")
                return "direct";
            // ExitDead means the node was reached, so the network itself works.
            if (verify.Verdict == VerifyVerdict.ExitDead)
                return "node_tcp";
            if (VerifyPolicy.ProvesConnectivity(verify.DirectError))
                return "err_class";
            // The main error counts only when the failure was at the tcp stage and the first probe
            // did not pass.
            if (!verify.P1Ok && string.Equals(verify.Stage, "tcp", StringComparison.Ordinal)
                && VerifyPolicy.ProvesConnectivity(verify.Error))
                return "err_class";
            return null;
        }

        private void NoteInternet(VerifyResult verify)
        {
            string evidence = InternetEvidence(verify);
            if (evidence == null)
                return;
            InternetSeen = true;
            // "direct" replaces any earlier kind. Other kinds only fill an empty InternetBy.
            if (evidence == "direct" || InternetBy == null)
                InternetBy = evidence;
        }
    }

    /// <summary>Исход хода круга <see cref="FailoverCircle.Turn"/>.</summary>
    public sealed class CircleTurn
    {
        internal CircleTurn(CircleTurnKind kind, VerifyResult verify, CircleDecision decision)
        {
            Kind = kind;
            Verify = verify;
            Decision = decision;
        }

        /// <summary>Род исхода.</summary>
        public CircleTurnKind Kind { get; private set; }

        /// <summary>Вердикт проверки.</summary>
        public VerifyResult Verify { get; private set; }

        /// <summary>Решение о следующей ступени, если оно принималось.</summary>
        public CircleDecision Decision { get; private set; }
    }

    /// <summary>
    /// Обработчики и данные для одного хода <see cref="FailoverCircle.Turn"/>.
    /// </summary>
    public sealed class CircleTurnIo
    {
        /// <summary>Прошедшее время попытки.</summary>
        public Func<int> ElapsedMs;
        /// <summary>Попытка устарела; null — не устаревает.</summary>
        public Func<bool> IsStale;
        /// <summary>Перепроверка вердикта NoInternet; null — без перепроверки.</summary>
        public Func<VerifyResult, VerifyResult> RecheckNoInternet;
        /// <summary>Адрес узла сменился (второй аргумент — хватает ли времени на повтор).</summary>
        public Func<VerifyResult, bool, bool> AddressMoved;
        /// <summary>Причина отказа; null — без причины.</summary>
        public Func<VerifyResult, string> CauseOf;
        /// <summary>Узел сгорел: вердикт, причина, достигнут ли порог общей вины.</summary>
        public Action<VerifyResult, string, bool> Burned;
        /// <summary>Текущий список узлов.</summary>
        public Func<IList<VlessLink>> Profiles;
        public Func<VlessLink, ReachMark> MarkOf;
        public Func<VlessLink, int> PauseMsOf;
        public ICollection<string> AvoidKeys;
        /// <summary>Кандидаты закончились.</summary>
        public Action Exhausted;
        /// <summary>Обновление подписки; null — без обновления.</summary>
        public Func<CircleRefresh> Refresh;
        /// <summary>Перед переходом к следующей ступени; false — завершить.</summary>
        public Func<CircleDecision, bool> BeforeNext;

        /// <summary>
        /// ElapsedMs is required once a turn reaches a decision or an address-move check; it throws
        /// if unset.
        /// </summary>
        internal int Elapsed()
        {
            if (ElapsedMs == null)
                throw new InvalidOperationException("CircleTurnIo.ElapsedMs не задан");
            return ElapsedMs();
        }

        internal bool Stale()
        {
            return IsStale != null && IsStale();
        }

        /// <summary>
        /// Profiles is required the same way; it is read fresh on every call.
        /// </summary>
        internal IList<VlessLink> CurrentProfiles()
        {
            if (Profiles == null)
                throw new InvalidOperationException("CircleTurnIo.Profiles не задан");
            return Profiles();
        }
    }

    /// <summary>
    /// Решение о следующей ступени круга.
    /// </summary>
    public sealed class CircleDecision
    {
        private readonly bool _hasUntried;
        private readonly bool _hasSecondPass;

        internal CircleDecision(
            FailoverStep step, VlessLink next, int elapsedMs,
            bool hasUntried, bool hasSecondPass, bool switchesEntry)
        {
            Step = step;
            Next = next;
            ElapsedMs = elapsedMs;
            _hasUntried = hasUntried;
            _hasSecondPass = hasSecondPass;
            SwitchesEntry = switchesEntry;
        }

        /// <summary>Шаг круга.</summary>
        public FailoverStep Step { get; private set; }

        /// <summary>Следующий узел; null — круг стоп.</summary>
        public VlessLink Next { get; private set; }

        /// <summary>Прошедшее время попытки на момент решения.</summary>
        public int ElapsedMs { get; private set; }

        /// <summary>Этот Next — ступень второго круга.</summary>
        public bool SecondPass { get { return Step == FailoverStep.SecondPass && Next != null; } }

        /// <summary>Следующий узел отличается от активного.</summary>
        public bool SwitchesEntry { get; private set; }

        /// <summary>Второй круг был, но на него не хватило времени.</summary>
        public bool SecondPassSkippedNoTime
        {
            // There were second-pass nodes and nothing untried, yet no step: less than 35000 ms of
            // budget was left.
            get { return Next == null && !_hasUntried && _hasSecondPass; }
        }

        /// <summary>Причина остановки круга (<see cref="FailoverStopReasons"/>); null — круг продолжается.</summary>
        public string StopReason
        {
            // "budget" if untried nodes remained, "circle" otherwise.
            get { return Next != null ? null : FailoverStopReasons.Of(_hasUntried); }
        }
    }
}
