/*
 * Runs one whole connect attempt as a single blocking call: it checks the network and account,
 * fetches the subscription, walks the nodes, starts the core, verifies the tunnel, and then
 * switches the form into the connected state. The attempt is tied to an epoch. Between most steps
 * the code asks IsStale(epoch) and returns, often through AbortStaleAttempt, so the attempt stops
 * once IsStale reports true. Profiles come from a fresh fetch or, on transient API, network or
 * activating errors, from the connectable cache. A while loop then makes one FailoverCircle step
 * per pass, and each CircleTurn decides whether to retry, move on, fail with a card, or accept the
 * node. Shared fields and tray state are written through PublishIfCurrent, OnUi and OnCurrentUi
 * delegates, and failures not handled inside reach the outer catch blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace Sylevik.App
{
    /// <summary>
    /// Менеджер подключения: выбирает лучшую ноду по измеренной задержке,
    /// поднимает ядро и держит его под наблюдением до явного «Отключить».
    /// </summary>
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Runs one connect attempt numbered by epoch and returns nothing: every outcome is a side
        /// effect such as FailUnlessStale, FailWithDeniedCard, HandleAllNodesFailed,
        /// StartLocationFallback or the connected-state OnUi block. The raw source goes to the
        /// email gate, the precheck and the location fallback, while ConnectSourcePolicy derives
        /// the effective source for waits and budgets. fullTunnelRequested is read only by the
        /// fallback notice at the very end.
        /// </summary>
        private void ConnectWorkerCore(int epoch, string source, bool fullTunnelRequested)
        {
            string subUrl = null;
            string profilesLocation = null;     // страна из тела подписки (для тихого отката страны)
            // attemptTick is taken before any waits, so attempt_ms in the budget-stop line and the
            // durations sent with AllNodesFailed and ConnectVerified include the account, fetch
            // and network waits.
            int attemptTick = Environment.TickCount;
            // fromCache and the three subStale fields record where the profile list came from.
            // They go into failure reports and telemetry, and keyTrusted in the stop branch is
            // true only when fromCache and subStale are both false.
            bool fromCache = false;
            bool subStale = false;
            string subStaleReason = null;
            int subStaleAge = -1;
            // ServedAutoInstead fills servedAuto after a fresh fetch, and
            // PrecheckSubscriptionAccess fills sawActivating through its out argument. Both are
            // read again only in the stop branch, by the location fallback decision and by
            // QuerySubscriptionAccess.
            bool servedAuto = false;
            bool sawActivating = false;
            // LocationFallbackPolicy.Decide fills locStopLine through its out argument. A value
            // other than null or "auto" is logged as a skipped location fallback when no fallback
            // is started.
            string locStopLine = null;
            // Стоп-лист «старого» ключа на круг: испробованные ноды не должны вернуться как кандидаты.
            ICollection<string> refreshBurnedNodes = null;
            // Снимок эпохи аккаунта: смена аккаунта посреди попытки делает её устаревшей.
            int accountEpochAtEntry = CurrentAccountEpoch();
            // trialAsk goes into EnsureAccountAndSubUrl and is read back afterwards. DeniedByLever
            // ends the attempt with the trial-disabled card, and Requested feeds
            // ConnectFailureTelemetry.Classify in the outer ApiException handler.
            TrialAsk trialAsk = new TrialAsk { ByHand = _connectByHand };
            // The gate value is copied once, so both EmailGateStopsAttemptAfterMe calls, after the
            // account call and after the cache fallback, judge with the same value.
            string gateCarried = _connectGateCarried;
            // Anything not handled by the inner fetch try or the loop ends up in the handlers at
            // the end. There ApiException, WebException, SubscriptionActivatingException and any
            // other exception each get their own message and telemetry.
            try
            {
                // The account epoch is checked only at entry here. A stale connect epoch or an
                // account switched since accountEpochAtEntry was read ends the attempt with no
                // message.
                if (IsStale(epoch) || !IsAccountEpochCurrent(accountEpochAtEntry))
                {
                    return;
                }

                // The startup network wait comes before _reconnecting is sampled and before the
                // source policy runs. A false result ends the attempt quietly.
                if (!WaitForStartupNetworkReady(epoch))
                {
                    return;
                }

                // _reconnecting is read once. Every later choice in this attempt uses
                // wasAutoReconnect, so a change to the field while the attempt runs does not
                // change its loop and crash handling.
                bool wasAutoReconnect = _reconnecting;
                // connectSource drives the network wait, CoreReadyBudget.For, CoreReadyRetry,
                // TryRefreshProfiles and the logs. requestedByHand is derived from the raw source
                // and only affects WaitEntryPause.
                string connectSource = ConnectSourcePolicy.Effective(source, wasAutoReconnect);
                bool requestedByHand = ConnectSourcePolicy.RequestedByHand(source);
                // requestStartTick comes from SystemUptime, so the core_ready_budget line can
                // print it divided by 1000 as since_boot_s. Example: 95000 ms since boot prints
                // since_boot_s=95.
                long requestStartTick = SystemUptime.Milliseconds();

                if (!WaitForNetworkReady(epoch, connectSource, requestStartTick))
                {
                    return;
                }
                // Called before the fast check and the first status hint. The same call appears
                // again with other values when a step retries on a new address and after a
                // verified connect.
                NetworkTransition.Mark(45000);
                // The fast check round starts this early so it can run during the account and
                // fetch steps. EnsureFastCheck later makes sure it covers the filtered list and
                // the chosen start node.
                StartFastCheck(epoch);
                SetStatusHint(StageAccountText);
                // PublishIfCurrent runs the delegate only while epoch is still current. A false
                // result ends the attempt, and the same pattern guards every tray update and
                // failover memory write below.
                if (!_connectionOperations.PublishIfCurrent(epoch, delegate { _trayState.SetConnecting(); }))
                {
                    return;
                }

                // Both values are reset before the fetch, so a path that falls into a cache
                // handler starts with no country and no auto-served flag until the snapshot's
                // location is applied.
                profilesLocation = null;
                servedAuto = false;
                // Inner try: transient account or fetch failures are absorbed here by loading the
                // connectable cache. When no cache exists the exception is rethrown, and the outer
                // handlers report it.
                try
                {
                    // EnsureAccountAndSubUrl may update trialAsk as a side effect. The checks
                    // right after read its ByHand and DeniedByLever values.
                    subUrl = EnsureAccountAndSubUrl(trialAsk, accountEpochAtEntry);
                    if (IsStale(epoch))
                    {
                        return;
                    }
                    // First of two email gate checks. The second one, after this try, also covers
                    // attempts whose profiles came from a cache handler.
                    if (EmailGateStopsAttemptAfterMe(epoch, source, wasAutoReconnect, trialAsk.ByHand, gateCarried))
                    {
                        return;
                    }
                    if (trialAsk.DeniedByLever)
                    {
                        FailWithDeniedCard(epoch, SubscriptionDeniedCard.TrialDisabled, null);
                        return;
                    }
                    // An empty subUrl is reported in one of two ways. If SubscriptionAccessPolicy
                    // gives a denied card for the account, that card is logged and shown.
                    // Otherwise it counts as a server fault: it is tracked once and the generic
                    // key text is shown.
                    if (string.IsNullOrEmpty(subUrl))
                    {
                        SubscriptionDeniedCard noKey = SubscriptionAccessPolicy.CardForAccount(_account);
                        if (noKey != SubscriptionDeniedCard.None)
                        {
                            LogDeniedCard(noKey);
                            FailWithDeniedCard(epoch, noKey, null);
                            return;
                        }
                        TrackSubEmptyOnce("server returned empty subUrl");
                        FailUnlessStale(epoch, "Сервер не выдал ключ доступа. Попробуйте позже.");
                        return;
                    }
                    // Окончательный отказ по подписке — рано, до долгого фетча. Ручная ссылка — вне политики.
                    AccountState precheckAccount = _account;
                    // A manually set AppSettings.SubscriptionUrl skips the ended-subscription
                    // check below and is passed on as precheckManual, so the manual link stays
                    // outside the access policy.
                    bool precheckManual = !string.IsNullOrEmpty(AppSettings.SubscriptionUrl);
                    // An ended account status is handled before the long fetch. The denial is
                    // logged, the subscription cache is cleared, the empty result is tracked with
                    // the status, the ended note is shown, and a trial block is noted for "me".
                    if (!precheckManual && precheckAccount != null
                        && ExpiredSubscriptionPolicy.IsEnded(precheckAccount.Status))
                    {
                        AppLog.Write(ConnectDeniedEndedByMeLine);
                        SubscriptionCacheStore.Clear();
                        TrackSubEmptyOnce("account status: " + precheckAccount.Status);
                        FailUnlessStale(epoch, SubscriptionEndedNote(), true);
                        NoteTrialBlock("me", false);
                        return;
                    }
                    // The precheck can deny access before any profile download. Its sawActivating
                    // out value is kept for QuerySubscriptionAccess if the circle later stops.
                    SubscriptionDeniedCard precheckDenied = PrecheckSubscriptionAccess(
                        epoch, source, precheckManual, out SubscriptionAccess earlyAccess, out sawActivating);
                    if (IsStale(epoch))
                    {
                        return;
                    }
                    if (precheckDenied != SubscriptionDeniedCard.None)
                    {
                        FailWithSubscriptionDenied(epoch, precheckDenied, earlyAccess, "preconnect");
                        return;
                    }
                    SetStatusHint(StageProfilesText);
                    if (!_connectionOperations.PublishIfCurrent(epoch, delegate { _trayState.SetConnecting(); }))
                    {
                        return;
                    }
                    // Waits up to SubRevWaitForFetchMs for a non-zero subscription revision and
                    // stops early on a stale epoch. The wait's own result is not checked; only
                    // staleness decides whether the fetch goes ahead.
                    WaitForNonZeroSubRev(SubRevWaitForFetchMs, delegate { return IsStale(epoch); });
                    if (IsStale(epoch))
                    {
                        return;
                    }
                    // A null result from FetchSubscriptionWithPayRetry ends the attempt with no
                    // further message, the same as a stale epoch.
                    SubscriptionResult fetched = FetchSubscriptionWithPayRetry(subUrl, epoch);
                    if (IsStale(epoch) || fetched == null)
                    {
                        return;
                    }
                    // После оплаты тело из слишком старой копии — перечитываем один раз.
                    if (PaymentRefreshPolicy.LinksNeedRefetch(fetched.Stale, fetched.StaleAgeS,
                            _paymentSettle.SettledTick, Environment.TickCount))
                    {
                        AppLog.Write("subscription: после оплаты тело из копии возрастом "
                            + fetched.StaleAgeS.ToString(CultureInfo.InvariantCulture) + " с (потолок "
                            + 3600.ToString() + " с) — перечитываю");
                        Thread.Sleep(PaymentRefreshPolicy.Pause);
                        if (IsStale(epoch))
                        {
                            return;
                        }
                        fetched = RefetchSubscriptionAfterStaleCopy(subUrl, epoch, fetched);
                        if (IsStale(epoch) || fetched == null)
                        {
                            return;
                        }
                    }
                    // _profiles now holds the full fetched list. The staleness values copied next
                    // are used only in reports, telemetry and the keyTrusted decision.
                    _profiles = fetched.Profiles;
                    subStale = fetched.Stale;
                    subStaleReason = fetched.StaleReason;
                    subStaleAge = fetched.StaleAgeS;
                    NoteSubscriptionLocation(fetched);
                    // A true result means ReportUnsupportedSubscription has already dealt with
                    // this body, so the attempt ends here.
                    if (ReportUnsupportedSubscription(epoch, fetched))
                    {
                        return;
                    }
                    // An empty list from a supported body is failed through FailForStub before
                    // SubscriptionCacheStore.Save runs, so an empty list never replaces the cached
                    // one.
                    if (_profiles.Count == 0)
                    {
                        FailForStub(epoch, fetched);
                        return;
                    }
                    // Последнее тело со ссылкой — кэш свежести и офлайна.
                    SubscriptionCacheStore.Save(subUrl, _profiles, precheckAccount, fetched);
                    // Страна из этого тела.
                    profilesLocation = LinksLocationOf(fetched);
                    servedAuto = ServedAutoInstead(fetched);
                    // Records this subUrl with the current UTC time. _keySeenS is later read back
                    // from the same store and used by the fresh-key check.
                    KeySeenStore.Note(subUrl, DateTime.UtcNow);
                }
                catch (ApiException apiError)
                {
                    // Only API failures that ConnectFallbackPolicy calls transient may fall back
                    // to the cache. Any other API error is rethrown to the outer ApiException
                    // handler, including the auth-required and trial_disabled cases.
                    if (!ConnectFallbackPolicy.IsTransientApiFailure(apiError))
                    {
                        throw;
                    }
                    // LoadConnectableCache returns null when no usable list exists. In that case
                    // FailIfCacheSubscriptionEnded may report an ended subscription from the
                    // snapshot; otherwise the original exception is rethrown.
                    _profiles = LoadConnectableCache(out SubscriptionSnapshot cacheErrorSnapshot);
                    if (_profiles == null)
                    {
                        if (FailIfCacheSubscriptionEnded(epoch, cacheErrorSnapshot))
                        {
                            return;
                        }
                        throw;
                    }
                    // Even with cached profiles the country is known: it comes from the snapshot's
                    // Location through ServerLocations.HeaderValue and feeds the location
                    // fallback.
                    fromCache = true;
                    profilesLocation = ServerLocations.HeaderValue(cacheErrorSnapshot.Location);
                    AppLog.Write("connect_from_cache api " + apiError.Code + ": " + apiError.Message);
                }
                catch (WebException networkError)
                {
                    // Network failures always try the cache, with no transient test. They still
                    // rethrow when neither a list nor an ended-subscription snapshot applies.
                    _profiles = LoadConnectableCache(out SubscriptionSnapshot cacheNetworkSnapshot);
                    if (_profiles == null)
                    {
                        if (FailIfCacheSubscriptionEnded(epoch, cacheNetworkSnapshot))
                        {
                            return;
                        }
                        throw;
                    }
                    fromCache = true;
                    profilesLocation = ServerLocations.HeaderValue(cacheNetworkSnapshot.Location);
                    AppLog.Write("connect_from_cache sub_fetch " + networkError.Message);
                }
                catch (SubscriptionActivatingException activating)
                {
                    // An activating subscription connects from the cache when one exists. Without
                    // a cache it rethrows to FailSubscriptionActivating, and this path has no
                    // ended-subscription check.
                    _profiles = LoadConnectableCache(out SubscriptionSnapshot cacheSnapshot);
                    if (_profiles == null)
                    {
                        throw;
                    }
                    fromCache = true;
                    profilesLocation = ServerLocations.HeaderValue(cacheSnapshot.Location);
                    AppLog.Write("connect_from_cache sub_activating " + activating.Message);
                }

                // Second gate check, reached both after a fresh fetch and after any of the three
                // cache handlers.
                if (EmailGateStopsAttemptAfterMe(epoch, source, wasAutoReconnect, trialAsk.ByHand, gateCarried))
                {
                    return;
                }

                // circleStartTick is the base of the circle clock that CircleTurnIo.ElapsedMs
                // reports. Later additions of decideMs, entry pauses, node dial time and
                // stale-address checks move it forward, so those waits are not counted. Example:
                // start 10000, decideMs 700, then 3000 ms of real time gives ElapsedMs 2300.
                int circleStartTick = Environment.TickCount;
                // Круг — по полному телу; сборка — только список клиента.
                IList<VlessLink> bodyProfiles = _profiles;
                _profiles = ApplyBuildableFilter(epoch, _profiles);
                if (_profiles == null)
                {
                    return;
                }
                // The previous session's node is read once. Its key seeds ChooseStart and
                // ChooseResumeStart and can become the only entry of avoidKeys.
                VlessLink activeProfile = _activeProfile;
                // coreReadyBudgetMs bounds WaitForCoreReady on every step. Only budgets of 120000
                // ms or more are logged, with the source and the seconds since boot.
                int coreReadyBudgetMs = CoreReadyBudget.For(connectSource, requestStartTick);
                // Declared outside the loop and never reset per step, so
                // CoreReadyRetry.ShouldRetry sees the number of cheap core restarts across the
                // whole attempt.
                int coreOnlyAttempts = 0;
                if (coreReadyBudgetMs >= 120000)
                {
                    AppLog.Write("core_ready_budget seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                        + " budget_ms=" + coreReadyBudgetMs.ToString(CultureInfo.InvariantCulture)
                        + " source=" + connectSource
                        + " since_boot_s=" + (requestStartTick / 1000L).ToString(CultureInfo.InvariantCulture));
                }
                bool crashedDuringConnect = false;
                CoreFailKind crashKind = CoreFailKind.Unknown;
                bool resumePending = false;
                bool loopCircleNext = false;
                ICollection<string> resumeTriedKeys = null;
                // The crash and resume fields are read inside PublishIfCurrent, so the values are
                // taken only while the epoch is current and in the same pass that sets the tray to
                // connecting.
                if (!_connectionOperations.PublishIfCurrent(epoch, delegate
                {
                    crashedDuringConnect = _crashedDuringConnect;
                    crashKind = _crashKind;
                    // A circle the last attempt stopped on its time budget left its tried keys
                    // with that attempt's failover policy; this attempt continues the circle.
                    List<string> remembered = _failover == null ? null : _failover.Remembered;
                    // resumePending is true when _resumeCircle is set or the old failover policy
                    // still remembers keys. _resumeTriedKeys takes precedence over Remembered as
                    // the list of keys already tried.
                    resumePending = _resumeCircle || remembered != null;
                    loopCircleNext = _loopCircleNext;
                    resumeTriedKeys = _resumeTriedKeys ?? remembered;
                    _trayState.SetConnecting();
                }))
                {
                    return;
                }

                // Переподключение после петли переподключений — первый ход идёт на другую ноду.
                bool staleLocalCause = wasAutoReconnect && _loopDetector.PreferDifferentNode;
                bool loopCircle = wasAutoReconnect && loopCircleNext;
                // Продолжение круга с ноды, где оборвался прошлый сеанс.
                bool resumeCircle = resumePending || ReconnectStartPolicy.PreferDifferentNode(
                    wasAutoReconnect, staleLocalCause, loopCircle, crashedDuringConnect, crashKind);
                bool crashAntidote = ReconnectStartPolicy.PreferDifferentNode(
                    wasAutoReconnect, false, false, crashedDuringConnect, crashKind);
                VlessLink startLink = FailoverPolicy.ChooseStart(_profiles,
                    activeProfile == null ? null : FailoverPolicy.NodeKey(activeProfile), resumeCircle);
                // avoidKeys is built as follows. A resumed circle uses the remembered tried keys,
                // or an empty list. Otherwise it holds the previous node's key when resumeCircle
                // is true and a previous node exists, and is empty in every other case. Example: a
                // plain manual connect gives an empty list.
                ICollection<string> avoidKeys = resumePending
                    ? (resumeTriedKeys ?? (ICollection<string>)new List<string>())
                    : (ICollection<string>)(resumeCircle && activeProfile != null
                        ? new List<string> { FailoverPolicy.NodeKey(activeProfile) } : new List<string>());
                {
                    // Substitute avoid keys are appended to a new list, so the list taken from
                    // _resumeTriedKeys or Remembered is not changed here.
                    ICollection<string> substituteAvoid = TakeSubstituteAvoidKeys(epoch);
                    if (substituteAvoid != null)
                    {
                        List<string> extended = new List<string>(avoidKeys);
                        extended.AddRange(substituteAvoid);
                        avoidKeys = extended;
                    }
                }
                // ChooseResumeStart picks a node outside resumeTriedKeys. When it returns null,
                // the ChooseStart choice stays.
                if (resumePending)
                {
                    // Бюджет обрезал прошлый круг мимо части нод — начинаем с первой непробованной.
                    startLink = FailoverPolicy.ChooseResumeStart(_profiles,
                        activeProfile == null ? null : FailoverPolicy.NodeKey(activeProfile), resumeTriedKeys) ?? startLink;
                    AppLog.Write("circle_resume: budget stop — starting with node " + startLink.Host);
                }
                // One start reason is logged, in this order: loop antidote, loop circle, crash
                // antidote, skipped crash. Only the loop antidote also tells the loop detector
                // that the node switched.
                if (staleLocalCause)
                {
                    _loopDetector.NodeSwitched();
                    AppLog.Write("reconnect_loop_antidote: starting with node " + startLink.Host);
                }
                else if (loopCircle)
                {
                    AppLog.Write("reconnect_loop_circle: starting with node " + startLink.Host);
                }
                else if (crashAntidote)
                {
                    AppLog.Write("crash_antidote: starting with node " + startLink.Host
                        + " core_fail_kind=" + CoreFailureClassifier.Name(crashKind));
                }
                else if (crashedDuringConnect)
                {
                    AppLog.Write("crash_antidote: skipped, local cause core_fail_kind="
                        + CoreFailureClassifier.Name(crashKind));
                }
                // Here the fast check is ensured with the chosen start node. Inside the loop it is
                // ensured again with null on every step.
                EnsureFastCheck(epoch, _profiles, startLink);
                // Both delegates are built once per attempt and passed to every CircleTurn as
                // MarkOf and PauseMsOf. entryPauseMs also feeds ExplainBudgetStop.
                Func<VlessLink, ReachMark> fastCheckMark = FastCheckMarkOf(epoch);
                Func<VlessLink, int> entryPauseMs = EntryPauseOf(epoch);
                // A fresh FailoverPolicy and SharedFailureDetector per attempt. The previous
                // policy's Remembered keys were already read in the PublishIfCurrent block above,
                // so replacing _failover here does not lose them.
                _failover = new FailoverPolicy();
                NodeAddressBurnGuard staleGuard = new NodeAddressBurnGuard();
                _sharedFailure = new SharedFailureDetector();
                // One AttemptAddresses serves the whole attempt. Each step's Resolve and StepNode
                // calls, ApplyNodeAddressHint and the stale-address guard all use it.
                AttemptAddresses addresses = AttemptAddresses.Live();
                // Отметка журнала ядра на весь сеанс: исчерпанный круг видит причину первого провала.
                long coreLogStart = XrayProcess.LogLength(AppPaths.CoreLogPath);
                // These tallies and counters are reset per attempt, filled while the turns run,
                // and read in the all-nodes-failed branch. _circleDnsOnly starts true and is
                // passed to AllNodesFailedTextPolicy.Choose.
                _tally = new VerdictTally();
                _realityInvalidSteps = 0;
                _circleDnsOnly = true;
                _causes = new VerdictTally();
                // Свежесть ключа — с его получения.
                _keySeenS = KeySeenStore.SecondsSince(subUrl, DateTime.UtcNow);
                WaitForFirstBypassList(connectSource);
                SetStatusHint(StageCoreText);
                // DecideStartByFastCheck may replace the start node with a better one from the
                // fast check. A null result ends the attempt. decideMs is added to circleStartTick
                // so the decision time does not count against the circle.
                VlessLink decided = DecideStartByFastCheck(epoch, _profiles, bodyProfiles,
                    startLink, avoidKeys, out int decideMs);
                if (decided == null)
                {
                    return;
                }
                circleStartTick += decideMs;
                startLink = decided;
                // The circle is built from the attempt's failover policy and shared failure
                // detector, so turns record tried keys and failures where the stop branch reads
                // them.
                _circle = new FailoverCircle(_failover, _sharedFailure, startLink);
                // Each pass is one node step. The loop ends only by return. The Next and
                // RetryNewAddress turns continue with the node the circle picks in BeginStep.
                while (true)
                {
                    // BeginStep chooses this step's node. Active, SecondPassStep and EntryNumber
                    // are read right after and stay fixed for the rest of the pass.
                    _circle.BeginStep();
                    VlessLink active = _circle.Active;
                    bool step2 = _circle.SecondPassStep;
                    int nodeAttempt = _circle.EntryNumber;
                    EnsureFastCheck(epoch, _profiles, null);
                    // The tray is reset for every node, including the first, before any per-step
                    // work.
                    OnUi(delegate { _trayState.ResetForNextNode(); });
                    if (IsStale(epoch))
                    {
                        return;
                    }

                    // Bypass rules are reloaded on every step, so each step's ranges, direct
                    // rules, core config and refresh use the list as it is now.
                    BypassRuleLoader.Loaded bypass = LoadBypassRules();
                    IpRangesForAttempt(bypass);
                    // AcquireAsync is waited on synchronously with GetResult. A false result ends
                    // the attempt; the delegate sets the tray to checking.
                    if (!_connectionOperations.AcquireAsync(epoch, delegate { OnUi(delegate { _trayState.SetChecking(); }); }).GetAwaiter().GetResult())
                    {
                        return;
                    }
                    // A negative pause means the attempt must be abandoned. Otherwise the paused
                    // milliseconds are added to circleStartTick. Example: base 50000 and a 1500 ms
                    // pause give 51500, so the pause is not counted as circle time.
                    int entryPause = WaitEntryPause(epoch, active, requestedByHand, _circle.InCircle);
                    if (entryPause < 0)
                    {
                        AbortStaleAttempt(epoch);
                        return;
                    }
                    circleStartTick += entryPause;
                    // Не подключаться «сквозь» идущую установку обновления.
                    UpdateFilesWaitOutcome engineGate = WaitForInstallFilesIfSetupRunning(epoch);
                    if (engineGate == UpdateFilesWaitOutcome.Cancelled)
                    {
                        return;
                    }
                    // A missing core executable fails the whole attempt instead of moving to
                    // another node, because the same file is needed by every step.
                    if (!File.Exists(AppPaths.CoreExePath))
                    {
                        _telemetry.Track("core_start_fail", "error",
                            "core binary missing: sylevik-core7.exe");
                        if (IsStale(epoch))
                        {
                            return;
                        }
                        FailCoreFileMissing(epoch);
                        return;
                    }
                    if (IsStale(epoch))
                    {
                        return;
                    }
                    // Per-step state. mode can drop from FullTunnel to BrowserOnly within this
                    // pass, and verify, plan, ownedProbeAllowed and sessionBlock feed the turn and
                    // the connected state.
                    ConnectionMode mode = _selectedMode;
                    TunnelDiagnosis sessionBlock = null;
                    bool sessionBlocked = false;
                    TunnelPlan plan = null;
                    bool ownedProbeAllowed = true;
                    IList<string> ownedProbeIps = new List<string>();
                    VerifyResult verify = null;
                    IList<int> coveredTorrentPorts = null;
                    bool tunPrepareFailed = false;          // ошибка подготовки маршрутов — к отдельной проверке
                    string hurriedWhy = null;
                    IList<ProbeTarget> stepP3Targets = null;
                    // Probe hosts are built from the API address, the subscription link (or
                    // SafeManualSubUrl when subUrl is empty) and this node's host, then filtered
                    // by ApiBypassGuard.Session.
                    string[] probeHosts = ApiBypassGuard.Session.Filter(VerifyPolicy.BuildProbeHosts(
                        "https://api.tunnel.example",
                        string.IsNullOrEmpty(subUrl) ? SafeManualSubUrl() : subUrl,
                        active.Host));
                    // For a full tunnel the first blocker found wins: the session block, a tunnel
                    // blocker, then the circle's adapter-timeout and spawn-blocked fallbacks.
                    // Routes are prepared only when none of them is set.
                    if (mode == ConnectionMode.FullTunnel)
                    {
                        sessionBlock = DescribeSessionBlock(connectSource);
                        sessionBlocked = sessionBlock != null;
                        if (sessionBlock == null)
                        {
                            sessionBlock = DescribeTunnelBlocker();
                        }
                        if (sessionBlock == null)
                        {
                            sessionBlock = _circle.AdapterTimeoutFallback;
                        }
                        if (sessionBlock == null)
                        {
                            sessionBlock = _circle.TunSpawnBlockedFallback;
                        }
                        if (sessionBlock == null)
                        {
                            // Маршруты готовятся до старта ядра.
                            int tunPrepareStart = Environment.TickCount;
                            AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                                + " phase=tun_prepare status=start");
                            try
                            {
                                // The finally block adds the resolution time to circleStartTick
                                // even when Resolve or StepNode throws. The guard skips zero or
                                // negative differences.
                                int stepNodeStart = Environment.TickCount;
                                NodeAddressResult resolved;
                                try
                                {
                                    addresses.Resolve("probe.tunnel.example", probeHosts);
                                    ownedProbeIps = addresses.ProbeHostIps;
                                    if (addresses.ProbeHostFailure != null)
                                    {
                                        AppLog.Write("verify_primary_preflight_skip " + addresses.ProbeHostFailure);
                                    }
                                    NodeAddressResult stepNode = addresses.StepNode(FastCheckFor(epoch), active,
                                        delegate(string host) { return ResolveNodeAddress(host, epoch); });
                                    // PreparationAddresses combines the step node's result with
                                    // the probe hosts, their resolved IPs and the service IPs into
                                    // what PrepareForDial needs.
                                    resolved = NetworkRoutes.PreparationAddresses(stepNode, probeHosts, ownedProbeIps,
                                        addresses.ServiceIpsOf);
                                }
                                finally
                                {
                                    int stepDialMs = Environment.TickCount - stepNodeStart;
                                    if (stepDialMs > 0)
                                    {
                                        circleStartTick += stepDialMs;
                                    }
                                }
                                // The resolved addresses may be replaced by ApplyNodeAddressHint.
                                // When a DoH source line is returned for the host, it is logged.
                                resolved = ApplyNodeAddressHint(epoch, active.Host, resolved, addresses);
                                string dohSourceLine = NodeAddressLookup.DohSourceLine(active.Host, resolved);
                                if (dohSourceLine != null)
                                {
                                    AppLog.Write(dohSourceLine);
                                }
                                // PrepareForDial runs through RunConnectOperation, and a null plan
                                // ends the attempt. The plan later supplies the dial address,
                                // default route, physical interface index and uplink.
                                plan = RunConnectOperation(epoch,
                                    delegate { return NetworkRoutes.PrepareForDial(resolved); }, null);
                                if (plan == null)
                                {
                                    return;
                                }
                                // When the owned probe cannot cross the tunnel, a preflight skip
                                // is logged. The flag goes into BuildVerifyPlan and later into
                                // _sessionOwnedProbeAllowed.
                                ownedProbeAllowed = OwnedProbeCanTraverseTunnel(plan, ownedProbeIps);
                                if (!ownedProbeAllowed)
                                {
                                    AppLog.Write("verify_primary_preflight_skip route_collision_or_dns");
                                }
                                AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                                    + " phase=tun_prepare status=ok elapsed_ms="
                                    + (Environment.TickCount - tunPrepareStart).ToString(CultureInfo.InvariantCulture));
                            }
                            catch (NodeAddressException nodeAddressErr)
                            {
                                AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                                    + " phase=tun_prepare status=fail elapsed_ms="
                                    + (Environment.TickCount - tunPrepareStart).ToString(CultureInfo.InvariantCulture)
                                    + " error=" + nodeAddressErr.GetType().Name);
                                AppLog.Write("tun_prepare_fail seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " "
                                    + nodeAddressErr.GetType().Name + ": " + nodeAddressErr.Message);
                                // Адрес ноды не разрешился — шаг судится отдельной проверкой.
                                tunPrepareFailed = true;
                            }
                            catch (Exception tunErr)
                            {
                                AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                                    + " phase=tun_prepare status=fail elapsed_ms="
                                    + (Environment.TickCount - tunPrepareStart).ToString(CultureInfo.InvariantCulture)
                                    + " error=" + tunErr.GetType().Name);
                                AppLog.Write("tun_prepare_fail seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " "
                                    + tunErr.GetType().Name + ": " + tunErr.Message);
                                StopTunnel(TunStopReasonBrowserOnly);
                                sessionBlock = DescribeTunnelFailure(tunErr);
                            }
                        }
                        // ownedProbeAllowed is set back to true because the route check it came
                        // from applies only to the tunnel.
                        if (sessionBlock != null)
                        {
                            // TUN недоступен — подключаемся в браузерном режиме.
                            mode = ConnectionMode.BrowserOnly;
                            ownedProbeAllowed = true;
                        }
                    }

                    if (tunPrepareFailed)
                    {
                        // The unresolved node is judged without starting a core.
                        // JudgeUnresolvedNode also supplies the step's P3 targets through its out
                        // argument.
                        verify = JudgeUnresolvedNode(active, probeHosts, epoch, out stepP3Targets);
                    }
                    else
                    {
                        // A tunnel left up while this step runs in browser mode is stopped before
                        // the core and the verification start.
                        if (mode == ConnectionMode.BrowserOnly && _tunState != TunSessionState.None)
                        {
                            // Откат с полного на браузерный: поднятый TUN гасим до проверки.
                            StopTunnel(TunStopReasonBrowserOnly);
                        }
                        // Torrent ports are collected only for a full tunnel with a plan.
                        // coveredTorrentPorts keeps them only when TorrentBypassPolicy finds a
                        // send-through address, and only those go to the torrent watch after
                        // connect.
                        IList<int> apiTorrentPorts = mode == ConnectionMode.FullTunnel && plan != null
                            ? CollectTorrentPorts() : null;
                        // Local ports are picked per step, avoiding _busyLocalPorts. The Http port
                        // is used again by the verify plan and by the proxy readback check.
                        _sessionPorts = LocalPortProbe.Pick(_busyLocalPorts);
                        AppLog.Write(_sessionPorts.LogLine());
                        // The direct rules come from mode, plan and bypass. When they are active,
                        // the log shows the interface, the process count, the server apps and
                        // whether the QUIC block goes into this config.
                        _attemptDirectRules = BuildDirectRules(mode, plan, bypass);
                        if (_attemptDirectRules.Active)
                        {
                            AppLog.Write("direct_rules if=" + _attemptDirectRules.InterfaceIndex.ToString(CultureInfo.InvariantCulture)
                                + " procs=" + _attemptDirectRules.ProcessNames.Count.ToString(CultureInfo.InvariantCulture)
                                + " server_apps=" + bypass.ActiveServerApps.Count.ToString(CultureInfo.InvariantCulture)
                                + " quic_block=" + (XrayConfigBuilder.QuicBlockBelongsHere(mode,
                                    _attemptDirectRules.Active, bypass) ? "1" : "0"));
                        }
                        string coreIpRangesLine;
                        // Core IP ranges are computed before the config. Their log line is written
                        // only inside the core start operation, so it appears only when that
                        // operation runs.
                        IpRangesSnapshot coreIpRanges = IpRangesForCoreStart(mode, bypass,
                            plan == null ? null : plan.DefaultRoute.InterfaceAddress,
                            plan == null ? 0 : plan.PhysicalInterfaceIndex,
                            out coreIpRangesLine);
                        // Without a plan the dial address, interface address and interface index
                        // are passed as null, null and 0, which is the browser-mode and unresolved
                        // case.
                        string config = XrayConfigBuilder.Build(active, bypass, mode,
                            plan == null ? null : plan.DialAddress,
                            plan == null ? null : plan.DefaultRoute.InterfaceAddress,
                            apiTorrentPorts,
                            _sessionPorts.Pair,
                            plan == null ? 0 : plan.PhysicalInterfaceIndex,
                            coreIpRanges);
                        // Порты, реально вошедшие в выходное правило.
                        coveredTorrentPorts = plan != null && TorrentBypassPolicy.SendThroughAddress(mode,
                            plan.DefaultRoute.InterfaceAddress) != null ? apiTorrentPorts : null;
                        // The tray gets the node, mode and dial address before the core starts.
                        // _connected and the status line are set only after verification succeeds.
                        if (!_connectionOperations.PublishIfCurrent(epoch,
                            delegate { _trayState.SetConnectedAt(active, mode, plan == null ? null : plan.DialAddress); }))
                        {
                            return;
                        }

                        if (IsStale(epoch))
                        {
                            AbortStaleAttempt(epoch);
                            return;
                        }

                        // The hint shows the failover text when the circle switched entry and the
                        // core text otherwise.
                        SetStatusHint(_circle.SwitchedEntry ? StageFailoverText : StageCoreText);
                        if (!_connectionOperations.PublishIfCurrent(epoch, delegate { _trayState.SetChecking(); }))
                        {
                            return;
                        }
                        int coreSpawnStart = Environment.TickCount;
                        // Writes the config, stops any core still running from the previous step,
                        // prepares the core log, and starts the new core with this epoch, in that
                        // order. A false result from RunConnectOperation ends the attempt.
                        if (!RunConnectOperation(epoch, delegate
                        {
                            if (coreIpRangesLine != null)
                            {
                                AppLog.Write(coreIpRangesLine);
                            }
                            AppLog.Write(coreIpRanges == null ? "bypass_ip.txt (pfsense): пусто"
                                : "bypass_ip.txt (pfsense): в core-range добавлено IP-префиксов "
                                    + coreIpRanges.V4.Count.ToString(CultureInfo.InvariantCulture));
                            // The core is launched with ConfigPath, so the config is written first.
                            File.WriteAllText(AppPaths.ConfigPath, config);
                            // The previous failover step's core is stopped before this step's starts.
                            if (_core.IsRunning) StopCore();
                            PrepareCoreLogRun(active, plan == null ? null : plan.DialAddress, config);
                            _core.Start(AppPaths.CoreExePath, AppPaths.ConfigPath, AppPaths.CoreLogPath, epoch);
                        }))
                        {
                            return;
                        }
                        int coreSpawnEnd = Environment.TickCount;
                        int coreSpawnMs = coreSpawnEnd - coreSpawnStart;
                        AppLog.Write("core_start ok pid=" + (_core.Pid.HasValue
                            ? _core.Pid.Value.ToString(CultureInfo.InvariantCulture) : "none")
                            + " seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                            + " spawn_ms=" + coreSpawnMs.ToString(CultureInfo.InvariantCulture));

                        int coreWaitStart = Environment.TickCount;
                        if (IsStale(epoch))
                        {
                            AbortStaleAttempt(epoch);
                            return;
                        }
                        if (!_connectionOperations.PublishIfCurrent(epoch, delegate { _trayState.SetWaitingForCore(); }))
                        {
                            return;
                        }
                        LocalPortWaitReport coreWait = new LocalPortWaitReport();
                        // WaitForCoreReady waits within coreReadyBudgetMs and fills coreWait. Only
                        // LocalPortWait.Open counts as ready.
                        LocalPortWait wait = WaitForCoreReady(mode, coreReadyBudgetMs, epoch, coreWait);
                        bool coreReady = wait == LocalPortWait.Open;
                        int coreWaitMs = Environment.TickCount - coreWaitStart;
                        AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                            + " phase=core_ready status=" + (coreReady ? "ok" : "fail")
                            + " elapsed_ms=" + (coreSpawnMs + coreWaitMs).ToString(CultureInfo.InvariantCulture)
                            + " spawn_ms=" + coreSpawnMs.ToString(CultureInfo.InvariantCulture)
                            + " wait_ms=" + coreWaitMs.ToString(CultureInfo.InvariantCulture));

                        // A core that is not ready gets a cheap in-place restart only when
                        // CoreReadyRetry allows it for this source and count. RetryStuckCore
                        // updates wait, the report and both timings by ref, and false ends the
                        // attempt as stale.
                        if (!coreReady && !IsStale(epoch)
                            && CoreReadyRetry.ShouldRetry(wait, connectSource, coreOnlyAttempts))
                        {
                            // Дешёвая замена ядра на том же ходу вместо перехода к следующей ноде.
                            coreOnlyAttempts++;
                            if (!RetryStuckCore(epoch, coreOnlyAttempts, connectSource, mode, coreReadyBudgetMs,
                                    active, plan == null ? null : plan.DialAddress, config,
                                    ref wait, ref coreWait, ref coreSpawnMs, ref coreWaitMs))
                            {
                                AbortStaleAttempt(epoch);
                                return;
                            }
                            coreReady = wait == LocalPortWait.Open;
                        }

                        // A core that never listens fails the whole attempt instead of going to
                        // the next node. The log tail goes to telemetry and the log, and a Blocked
                        // wait gets the loopback-blocked text.
                        if (!coreReady)
                        {
                            if (IsStale(epoch))
                            {
                                AbortStaleAttempt(epoch);
                                return;
                            }
                            string coreLogTail = ReadCoreLogTail();
                            AppLog.Write("core_not_listening: inbound port did not open in time");
                            AppLog.Write(CoreReadyReport.Line(wait, _core.LastExitCode,
                                coreWaitMs, coreSpawnMs, coreLogTail == null ? 0 : coreLogTail.Length,
                                coreReadyBudgetMs, connectSource, coreWait));
                            _telemetry.Track("core_start_fail", "error", CoreReadyReport.Message(wait), null, coreLogTail);
                            WriteCoreTailLines(ReadCoreRunTailForWire());
                            if (wait == LocalPortWait.Blocked)
                            {
                                FailUnlessStale(epoch, CoreFailureDiagnosis.DescribeLoopbackBlocked());
                                return;
                            }
                            FailUnlessStale(epoch, "Соединение не установилось за отведённое время. Попробуйте ещё раз.");
                            return;
                        }

                        if (IsStale(epoch))
                        {
                            AbortStaleAttempt(epoch);
                            return;
                        }

                        // The adapter starts only after the core listens. A false return ends the
                        // attempt through AbortStaleAttempt, while an exception drops to browser
                        // mode and restarts the core for it.
                        if (mode == ConnectionMode.FullTunnel)
                        {
                            bool tunSpawnBlocked = false;
                            try
                            {
                                tunSpawnBlocked = !StartTunnelAdapter(plan, epoch);
                            }
                            catch (Exception tunErr)
                            {
                                if (IsStale(epoch))
                                {
                                    AppLog.Write("tun_start_cancelled seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " " + tunErr.GetType().Name);
                                    AbortStaleAttempt(epoch);
                                    return;
                                }
                                AppLog.Write("tun_start_fail seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " "
                                    + tunErr.GetType().Name + ": " + tunErr.Message);
                                StopTunnel(TunStopReasonCreateFail);
                                sessionBlock = DescribeTunnelFailure(tunErr);
                                // An adapter timeout accepted by NoteAdapterTimeout, or a start
                                // block, is recorded on the circle. Later full-tunnel steps check
                                // the circle's AdapterTimeoutFallback and TunSpawnBlockedFallback
                                // before preparing routes.
                                if (tunErr is TunAdapterTimeoutException
                                    && _circle.NoteAdapterTimeout(sessionBlock))
                                {
                                    AppLog.Write("failover_mode browser_only why=adapter_timeout");
                                }
                                else if (CoreFailureDiagnosis.IsStartBlocked(sessionBlock))
                                {
                                    // Блокировка запуска не чинится перебором нод.
                                    _circle.NoteTunSpawnBlocked(sessionBlock);
                                }
                                mode = ConnectionMode.BrowserOnly;
                                RestartCoreForBrowserOnly(active, bypass, coreReadyBudgetMs, epoch);
                            }
                            if (tunSpawnBlocked)
                            {
                                AbortStaleAttempt(epoch);
                                return;
                            }
                        }

                        if (IsStale(epoch))
                        {
                            AbortStaleAttempt(epoch);
                            return;
                        }

                        SetStatusHint(StageVerifyText);
                        if (!_connectionOperations.PublishIfCurrent(epoch, delegate { _trayState.SetTunnelCounterChecking(); }))
                        {
                            return;
                        }
                        int verifyStart = Environment.TickCount;
                        FastCheckRound fastCheck = FastCheckFor(epoch);
                        // HurriedWhy reads the fast check mark for this node and for the dial
                        // address, which is given only in a full tunnel with a plan. A non-null
                        // reason sets the verifier's Hurried flag and is passed to the turn.
                        hurriedWhy = _circle.HurriedWhy(fastCheck == null ? default(ReachMark) : fastCheck.MarkOfDial(active,
                            mode == ConnectionMode.FullTunnel && plan != null ? plan.DialAddress : null));
                        AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " phase=verify status=start"
                            + " mode=" + (mode == ConnectionMode.FullTunnel ? "full" : "browser")
                            + (hurriedWhy == null ? string.Empty : " hurried=1 why=" + hurriedWhy)
                            + (step2 ? " pass2=1" : string.Empty));
                        AppLog.Write("verify_p2_targets primary=probe.tunnel.example fallback=cp.cloudflare.com"
                            + " primary_allowed=" + (ownedProbeAllowed ? "1" : "0"));
                        // Один план проверки на обе ветки.
                        VerifyPlan shared = BuildVerifyPlan(active, mode, plan, probeHosts, ownedProbeAllowed, _sessionPorts.Http);
                        stepP3Targets = shared.P3Targets;
                        int stepNeutral = VerifyPolicy.CountNeutral(shared.P3Targets);
                        if (stepNeutral > 0)
                        {
                            AppLog.Write("verify_p3_neutral targets=" + stepNeutral.ToString(CultureInfo.InvariantCulture)
                                + " own=" + (shared.P3Targets.Count - stepNeutral).ToString(CultureInfo.InvariantCulture)
                                + " bypass_off=" + (ApiBypassGuard.Session.AnyRolledBack ? "1" : "0"));
                        }
                        // The verifier keeps running only while the epoch is current and either
                        // the tunnel is attached or a check page is running.
                        ConnectVerifier verifier = ConnectVerifier.ForPlan(shared, delegate
                        {
                            return !IsStale(epoch)
                                && (_tunState == TunSessionState.Attached || _checkPageRunning > 0);
                        });
                        verifier.Hurried = hurriedWhy != null;
                        verify = verifier.Run();
                        AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " phase=verify status=done"
                            + " verdict=" + VerifyPolicy.VerdictName(verify.Verdict)
                            + " elapsed_ms=" + (Environment.TickCount - verifyStart).ToString(CultureInfo.InvariantCulture));
                    }

                    // Both fields are reset just before the turn, so the verdict reads only what
                    // this step's core reported.
                    _coreDial = CoreDialKind.None; // класс обрыва текущего запуска — до вердикта
                    _coreRealityInvalid = false;
                    // The turn judges this step's verify result and returns the next move. The
                    // CircleTurnIo delegates give it the clock, staleness, rechecks, cause, burn
                    // marking, profile refresh, fast check marks and budget logging.
                    CircleTurn turn = _circle.Turn(verify, hurriedWhy, new CircleTurnIo
                    {
                        ElapsedMs = delegate { return Environment.TickCount - circleStartTick; },
                        IsStale = delegate { return IsStale(epoch); },
                        RecheckNoInternet = delegate(VerifyResult failed) { return RecheckNoInternetVerdict(epoch, active, mode, failed, probeHosts); },
                        AddressMoved = delegate(VerifyResult failed, bool credited)
                        {
                            // The stale-address check runs only when the budget allows a retry and
                            // a full-tunnel step pinned a dial address; its time is kept out of the
                            // circle clock.
                            int staleTicks;
                            // A dial address is passed only for a full tunnel with a plan when the
                            // failure was credited, and null otherwise. staleTicks is added to
                            // circleStartTick so the check's time is not counted.
                            bool retry = StaleAddressGuardRetries(epoch, active,
                                mode == ConnectionMode.FullTunnel && plan != null && credited ? plan.DialAddress : null,
                                staleGuard, addresses, out staleTicks);
                            circleStartTick += staleTicks;
                            return retry;
                        },
                        CauseOf = delegate(VerifyResult failed) { return FairCauseOf(failed, mode); },
                        Burned = BurnAttempt,
                        Profiles = delegate { return _profiles; },
                        MarkOf = fastCheckMark,
                        PauseMsOf = entryPauseMs,
                        AvoidKeys = avoidKeys,
                        Exhausted = delegate { ExplainExhaustedCircle(refreshBurnedNodes); },
                        Refresh = delegate { return TryRefreshProfiles(epoch, _circle.RefreshUsed, bypass, connectSource, ref refreshBurnedNodes); },
                        BeforeNext = delegate(CircleDecision decision)
                        {
                            if (IsStale(epoch))
                            {
                                return false;
                            }
                            ExplainBudgetStop(epoch, decision, entryPauseMs);
                            return true;
                        },
                    });
                    // The turn may return a different VerifyResult, for example after a recheck,
                    // so the rest of the pass uses turn.Verify.
                    verify = turn.Verify;
                    if (turn.Kind == CircleTurnKind.Cancelled)
                    {
                        AbortStaleAttempt(epoch);
                        return;
                    }
                    if (turn.Kind == CircleTurnKind.Ended)
                    {
                        return;
                    }
                    if (turn.Kind == CircleTurnKind.NoInternet)
                    {
                        // NoInternet reports the failure, rolls back an isolated API bypass, stops
                        // the tunnel and marks the tray failed on the UI thread, then shows the
                        // verdict text.
                        ReportVerifyFailure(active, mode, verify, epoch, nodeAttempt, false,
                            _failover, null, _keySeenS, subStale, subStaleReason, subStaleAge, null);
                        OnUi(delegate
                        {
                            ApiBypassGuard.Session.RollBackIfIsolated();
                            StopTunnel(TunStopReasonVerifyFailed); // явный провал верификации — гасим
                            _trayState.SetFailed();
                        });
                        FailUnlessStale(epoch, VerifyFailureText(verify.Verdict));
                        return;
                    }
                    if (turn.Kind == CircleTurnKind.RetryNewAddress)
                    {
                        // A retry on a new address marks the network transition and repeats the
                        // loop. BeginStep decides which node that pass uses.
                        NetworkTransition.Mark(30000);
                        continue;
                    }
                    if (turn.Kind == CircleTurnKind.Next)
                    {
                        continue;
                    }

                    // A stop ends the circle with no working node. What follows decides between a
                    // subscription denial, a location fallback and a failure card.
                    if (turn.Kind == CircleTurnKind.Stop)
                    {
                        // Цикл выбора не нашёл рабочей ноды — подключаться не к чему.
                        CircleDecision circleDecision = turn.Decision;
                        string stop = circleDecision.StopReason;
                        bool internetSeen = _circle.InternetSeen;
                        string internetBy = _circle.InternetBy;
                        // The second pass was skipped because too little time was left. The log
                        // shows the elapsed time with SubRevWaitForFetchMs as reserve_ms.
                        if (circleDecision.SecondPassSkippedNoTime)
                        {
                            AppLog.Write("failover_pass2 skipped=no_time elapsed_ms="
                                + circleDecision.ElapsedMs.ToString(CultureInfo.InvariantCulture)
                                + " reserve_ms=" + SubRevWaitForFetchMs.ToString(CultureInfo.InvariantCulture));
                        }

                        // A budget stop remembers the tried keys on _failover. The next attempt
                        // reads them as Remembered and resumes the circle; any other stop clears
                        // the memory further down.
                        if (stop == "budget")
                        {
                            // Стоп по потолку времени: «Повторить» продолжит круг с непробованных нод.
                            List<string> triedInCircle = _failover.TriedKeys;
                            if (!_connectionOperations.PublishIfCurrent(epoch, delegate { _failover.Remember(triedInCircle); }))
                            {
                                return;
                            }
                            AppLog.Write("failover: стоп по потолку времени elapsed_ms="
                                + circleDecision.ElapsedMs.ToString(CultureInfo.InvariantCulture) + " attempt_ms="
                                + (Environment.TickCount - attemptTick).ToString(CultureInfo.InvariantCulture)
                                + " — непробованные ноды остались, «Повторить» продолжит круг");
                        }
                        // QuerySubscriptionAccess uses whether internet was seen and the earlier
                        // sawActivating. A non-None card replaces the local failure text below.
                        SubscriptionDeniedCard deniedAccess = QuerySubscriptionAccess(epoch, internetSeen,
                            sawActivating, out SubscriptionAccess access, out string accessNote);
                        FastCheckCounts screen = FastCheckRound.CountsFor(FastCheckFor(epoch), _profiles);
                        int poolCount = screen.N;
                        AppLog.Write("all_nodes_failed tried=" + _failover.TriedCount.ToString()
                            + " internet=" + (internetSeen ? "1" : "0")
                            + " refreshed=" + (_failover.RefreshUsed ? "1" : "0")
                            + " verdicts=" + _tally.Summary
                            + " causes=" + _causes.Summary
                            + " key_seen_s=" + _keySeenS.ToString(CultureInfo.InvariantCulture)
                            + " sub_stale=" + (subStale ? "1" : "0")
                            + SubStaleSuffix(subStale, subStaleReason, subStaleAge)
                            + (internetSeen && internetBy != null ? " internet_by=" + internetBy : string.Empty)
                            + " sub_access=" + accessNote
                            + (_realityInvalidSteps > 0 ? " reality_invalid=" + _realityInvalidSteps.ToString(CultureInfo.InvariantCulture) : string.Empty)
                            + " n=" + poolCount.ToString(CultureInfo.InvariantCulture) + FastCheck.VerdictFields(screen)
                            + " stop=" + stop);
                        // The core log since coreLogStart is written only when no denial explains
                        // the failure, and _allNodesFailedGate may still hold back the telemetry
                        // event.
                        if (deniedAccess == SubscriptionDeniedCard.None)
                        {
                            string accessLog = ReadCoreLogSince(coreLogStart);
                            WriteCoreTailLines(accessLog);
                            if (_allNodesFailedGate.MayEmit(wasAutoReconnect, DateTime.UtcNow))
                            {
                                _telemetry.Enqueue(ConnectivityEvents.AllNodesFailed(AttemptContext(epoch, nodeAttempt, mode), internetSeen,
                                    _failover.TriedCount, _failover.RefreshUsed, _tally,
                                    Environment.TickCount - attemptTick,
                                    wasAutoReconnect ? "reconnect" : EmailGateReasonConnect,
                                    accessLog, _causes,
                                    _keySeenS, subStale, internetBy, subStaleReason, subStaleAge,
                                    stop, poolCount));
                            }
                        }
                        // A stop for any reason other than budget clears the remembered keys, so
                        // the next attempt starts a fresh circle.
                        if (!_connectionOperations.PublishIfCurrent(epoch, delegate { if (stop != "budget") { _failover.Remember(null); } }))
                        {
                            return;
                        }
                        string lcDirect = internetBy == "direct" ? "1" : "0";
                        // The tunnel is marked suspect only in full tunnel mode, and only when
                        // both the verdict tally and the cause tally agree under the same
                        // direct-internet flag.
                        if (mode == ConnectionMode.FullTunnel
                            && TunSuspectPolicy.AllNodesFailedMakesSuspect(_tally, lcDirect)
                            && TunSuspectPolicy.AllNodesFailedMakesSuspect(_causes, lcDirect))
                        {
                            RunConnectOperation(epoch, delegate { MarkTunSuspect("all_nodes_failed"); });
                        }
                        // freshKeyFail comes from the cause tally and the key's age. keyTrusted
                        // needs a fresh fetch that is not stale. Both feed the TLS-interception
                        // test and the failure card.
                        bool freshKeyFail = VerifyPolicy.LooksLikeFreshKey(_causes, _keySeenS);
                        bool keyTrusted = !fromCache && !subStale;
                        bool tlsIntercept = AllNodesFailedTextPolicy.TlsInterceptSide(stop,
                            internetSeen ? internetBy : null, screen, _realityInvalidSteps, _tally.Total, keyTrusted);
                        string choiceWire = _loc.ChoiceWire;
                        // NoInternet is false here because the NoInternet turn returned earlier.
                        // Denied is passed in, but a denied result returns below before the
                        // location reason is used.
                        string locReason = LocationFallbackPolicy.Decide(new LocationFallbackInput
                        {
                            ChoiceWire = choiceWire,
                            Substituted = _loc.Substituted,
                            AttemptWire = profilesLocation,
                            ServedAuto = servedAuto,
                            FromCache = fromCache,
                            StopReason = stop,
                            NoInternet = false,
                            Denied = deniedAccess != SubscriptionDeniedCard.None,
                            FreshKey = freshKeyFail,
                            TlsIntercept = tlsIntercept
                        }, out locStopLine);
                        if (deniedAccess != SubscriptionDeniedCard.None)
                        {
                            // Окончательный отказ по подписке вместо локального провала.
                            FailWithSubscriptionDenied(epoch, deniedAccess, access, "all_nodes_failed");
                            return;
                        }
                        AllNodesFailedCard failCard = AllNodesFailedTextPolicy.Choose(freshKeyFail, stop, _circleDnsOnly,
                            internetSeen ? internetBy : null, screen, _realityInvalidSteps, _tally.Total, keyTrusted);
                        string failText = AllNodesFailedTextFor(failCard);
                        string failCardLine = AllNodesFailedTextPolicy.CardLine(failCard);
                        // A location reason remembers the tried keys and hands control to
                        // StartLocationFallback on the current UI with the original source. That
                        // ends this attempt without showing a failure card.
                        if (locReason != null)
                        {
                            List<string> burnedInCountry = _failover.TriedKeys;
                            if (!_connectionOperations.PublishIfCurrent(epoch, delegate { _failover.Remember(burnedInCountry); }))
                            {
                                return;
                            }
                            string fallbackSource = source;
                            OnCurrentUi(epoch, delegate { StartLocationFallback(fallbackSource, locReason); });
                            return;
                        }
                        if (locStopLine != null && locStopLine != "auto")
                        {
                            AppLog.Write("location_fallback skip=" + locStopLine
                                + " from=" + choiceWire + " stop=" + stop);
                        }
                        if (IsStale(epoch))
                        {
                            return;
                        }
                        // Only the Network card counts as a local cause for HandleAllNodesFailed.
                        bool localCause = failCard == AllNodesFailedCard.Network;
                        OnCurrentUi(epoch, delegate { HandleAllNodesFailed(failText, localCause); });
                        return;
                    }

                    // Success path: the entry is noted with its key from the plan and the fast
                    // check, and the fast check verdict is kept for the ConnectVerified event.
                    NoteEntrySuccess(active, EntryKeyOf(active, plan, FastCheckFor(epoch)));
                    _fastCheckVerdict = FastCheckVerdictFor(FastCheckFor(epoch), _profiles, bodyProfiles, active, decideMs);
                    AppLog.Write("connect_verified ok node=" + active.Host
                        + " variant=" + ClientCaps.VariantLabel(active)
                        + " p1=" + verify.ProbeTcpMs + "мс p2=" + verify.ProbeTunnelMs
                        + "мс total=" + verify.ElapsedMs + "мс tried=" + _circle.EntryNumber
                        + " p2_primary=" + (verify.P2Primary ?? "-")
                        + " p2_fallback=" + (verify.P2Fallback ?? "-")
                        + (verify.ProbeUnavailable ? " probe_unavailable=1" : string.Empty)
                        + VerifyPolicy.RateLimitedSuffix(verify));
                    // A probe server error still counts as verified. It is logged and sent as a
                    // ProbeUnavailable event with the HTTP status.
                    if (verify.ProbeUnavailable)
                    {
                        AppLog.Write("probe_unavailable err=probe_5xx status="
                            + verify.HttpStatus.ToString(CultureInfo.InvariantCulture) + " node=" + active.Host);
                        _telemetry.Enqueue(ConnectivityEvents.ProbeUnavailable(
                            AttemptContext(epoch, nodeAttempt, mode),
                            active.Host, "probe_5xx", verify.HttpStatus));
                    }
                    NetworkTransition.Mark(8000);
                    // A 2xx P2 answer other than 204 is accepted as success and only logged.
                    if (verify.P2Non204)
                    {
                        AppLog.Write("verify_p2_no_204: P2 ответила 2xx, но не 204 — засчитано как успех (возможен captive-портал)");
                    }
                    if (verify.P2FallbackUsed)
                    {
                        AppLog.Write("verify_p2_fallback_used target=cp.cloudflare.com");
                    }
                    // В браузерном режиме системный прокси включается только после успешной проверки.
                    if (mode == ConnectionMode.BrowserOnly)
                    {
                        // The pre-apply hint is logged and later used by ShouldRefuse and the
                        // explain texts. The tray shows proxying while the proxy is applied.
                        ProxyBlockReason hint = ProxyCapability.InspectBeforeApply();
                        AppLog.Write("proxy_hint " + hint.ToString());
                        OnUi(delegate { _trayState.SetProxying(); });
                        try
                        {
                            if (!RunConnectOperation(epoch, delegate { ApplySystemProxy(); }))
                            {
                                return;
                            }
                        }
                        catch (SystemProxyBlockedException proxyBlocked)
                        {
                            FailUnlessStale(epoch, ExplainProxyBlock(proxyBlocked, hint, sessionBlock));
                            return;
                        }

                        // Запись — не доказательство: проверяем обратным чтением.
                        SystemProxyState proxyState = ReadProxyStateSafely();
                        // ClassifyApplied compares the read-back state with this step's Http port.
                        // A mismatch is logged, and ShouldRefuse decides together with the hint
                        // whether the attempt fails.
                        ProxyApplyResult proxyApplied = ProxyCapability.ClassifyApplied(proxyState, _sessionPorts.Http);
                        if (proxyApplied != ProxyApplyResult.Applied)
                        {
                            AppLog.Write("proxy_readback " + proxyApplied.ToString() + " hint=" + hint.ToString()
                                + " " + ProxyCapability.DescribeVerdict(proxyState, _sessionPorts.Http));
                        }
                        if (ProxyCapability.ShouldRefuse(proxyApplied, hint))
                        {
                            FailUnlessStale(epoch, ExplainProxyNotApplied(proxyApplied, hint, sessionBlock));
                            return;
                        }
                    }
                    else
                    {
                        // In full tunnel mode the system proxy is restored instead of set.
                        RestoreSystemProxy("full-tunnel");
                    }

                    if (IsStale(epoch))
                    {
                        AbortStaleAttempt(epoch);
                        return;
                    }

                    ConnectionMode connectedMode = mode;
                    TunnelDiagnosis reason = sessionBlock; // почему сессия осталась в браузерном режиме (если так)
                    // Only a full tunnel gets a caveat. It is appended after a separator to the
                    // connected banner.
                    string caveat = connectedMode == ConnectionMode.FullTunnel ? DescribeTunnelCaveat() : null;
                    // Every session flag and counter is reset together on the UI thread, and the
                    // connect watchdog is stopped, so monitoring starts from this verified step.
                    OnUi(delegate
                    {
                        _connected = true;
                        _userWantsConnected = true; // ручное подключение = явное желание держать
                        _mode = connectedMode;
                        _reconnectTicks = 0;
                        _reconnectAttempt = 0;
                        _healthTicks = 0;
                        _acceptanceMarked = false;
                        _lastVerifyWarningTick = null; // новая сессия — без унаследованного кд
                        _networkGraceTicks = 0;
                        _networkDownTicks = 0;
                        _lastNetworkRecoveryTick = Environment.TickCount;
                        StopConnectWatchdog();
                        _watchKillTick = 0;
                        _loopDetector.NodeSwitched();
                        _trayState.SetConnected(active);
                        // The session's watches start from the verified step: torrent ports, the
                        // uplink of a full tunnel, the node address and the owned probe.
                        _torrentWatch.StartSession(connectedMode == ConnectionMode.FullTunnel ? coveredTorrentPorts : null);
                        // An uplink is recorded only for a full tunnel with a plan and an active
                        // direct-rule interface; otherwise the index is 0 and the address null.
                        bool hasUplink = connectedMode == ConnectionMode.FullTunnel && plan != null
                            && _attemptDirectRules.InterfaceIndex > 0;
                        _sessionUplinkIndex = hasUplink ? plan.PhysicalInterfaceIndex : 0;
                        _sessionUplinkAddress = hasUplink ? plan.DefaultRoute.InterfaceAddress : null;
                        StartNodeAddressWatch(connectedMode, plan, active);
                        // Browser mode always allows the owned probe. A full tunnel keeps the
                        // result of the route check.
                        _sessionOwnedProbeAllowed = connectedMode != ConnectionMode.FullTunnel || ownedProbeAllowed;
                        if (connectedMode == ConnectionMode.BrowserOnly)
                        {
                            StartProxyRechecks();
                            ArmProxyGuard("browser");
                        }
                        ToggleButton.Text = "Отключить";
                        // endedBy is set from subStale, so a connect from a stale copy shows
                        // SubscriptionEndedByServer in the status.
                        string endedBy = subStale ? SubscriptionEndedByServer : null;
                        // With a fallback reason the status shows that diagnosis in the failed
                        // tray state even though the session is connected. Otherwise it shows the
                        // mode, expiry and connect-via line.
                        if (reason != null)
                        {
                            _modeFallbackDiagnosis = reason;
                            SetStatus(reason.Title, reason.Text, TrayState.Failed);
                        }
                        else
                        {
                            DateTime? subExpires = _account != null ? _account.ExpiresParsed : null;
                            string caveatSuffix = caveat == null ? string.Empty : " · " + caveat;
                            SetStatus(connectedMode == ConnectionMode.FullTunnel ? "Полный туннель" : "Браузерный режим",
                                (connectedMode == ConnectionMode.FullTunnel ? "На этом ПК весь трафик идёт через подключку." : "В браузере трафик идёт через подключку."),
                                TrayState.Connected, subExpires, endedBy, caveat,
                                connectVia: ConnectBanner.ViaLine(ConnectedLocation(), caveatSuffix, connectedMode));
                        }
                        ReportBypassState(bypass, "core_start", BypassStateContextFor(bypass, connectedMode, true));
                        _telemetry.Enqueue(ConnectivityEvents.ConnectVerified(AttemptContext(epoch, nodeAttempt, connectedMode),
                            active.Host, _circle.EntryNumber, verify.ProbeTcpMs, verify.ProbeTunnelMs,
                            Environment.TickCount - attemptTick, wasAutoReconnect, connectSource,
                            _loopDetector.CountInWindow(DateTime.UtcNow), verify.P2Non204,
                            ClientCaps.VariantLabel(active), _fastCheckVerdict));
                        // A connect made from the cached list refreshes the session's subscription.
                        if (fromCache) BeginSessionRefresh();
                        AppLog.InfoWithUserHint("connected", "Tunnel connected through " + active.Host);
                        SendAppLaunch("connected");
                        // Last, since the fix dialog it may open is modal.
                        if (reason != null) ShowFallbackNotice(reason, FallbackNoticePolicy.ShouldForce(sessionBlocked, source == "manual", fullTunnelRequested));
                    });
                    // The loop has no other exit. A verified node returns here after the UI update
                    // has been queued.
                    return;
                }
            }
            catch (ApiException apiError)
            {
                // Auth required goes to sign-in instead of an error text, before any failure
                // telemetry is sent.
                if (string.Equals(apiError.Code, AuthRequiredCode, StringComparison.Ordinal))
                {
                    AppLog.Write("connect_auth_required: показываем вход");
                    RequireSignInUnlessStale(epoch, source);
                    return;
                }
                AppLog.Write("api_error " + apiError.Code + ": " + apiError.Message);
                // The failure event type depends on the API code and whether a trial was
                // requested. Unreachable APIs get a prefix in the telemetry text.
                ConnectFailureVerdict failure = ConnectFailureTelemetry.Classify(apiError.Code, trialAsk.Requested);
                _telemetry.Track(failure.EventType, "error",
                    (failure.ApiUnreachable ? "api unreachable: " : string.Empty) + apiError.Code + ": " + apiError.Message);
                // trial_disabled from the API shows the same card as the DeniedByLever path, after
                // the telemetry event.
                if (string.Equals(apiError.Code, "trial_disabled", StringComparison.Ordinal))
                {
                    AppLog.Write("trial_disabled: платный вход вместо пробного");
                    FailWithDeniedCard(epoch, SubscriptionDeniedCard.TrialDisabled, null);
                    return;
                }
                FailUnlessStale(epoch, DescribeApiError(apiError));
            }
            catch (WebException networkError)
            {
                // A network failure that no cache could absorb is logged, tracked and shown with
                // the network error text.
                AppLog.Write("sub_fetch_fail " + networkError.Message);
                _telemetry.Track("sub_fetch_fail", "error", networkError.Message);
                FailUnlessStale(epoch, NetworkErrorText());
            }
            catch (SubscriptionActivatingException activating)
            {
                // Reached only when no cache existed for an activating subscription, or when the
                // exception came from outside the inner fetch try.
                FailSubscriptionActivating(epoch, activating);
            }
            catch (Exception error)
            {
                // Generic failures log the type and message, then the phase, the stale flag and
                // NetworkFailureDetail. Telemetry gets the sanitized text only when the epoch is
                // not stale.
                string ctx = "connect_fail " + error.GetType().Name + ": " + error.Message;
                AppLog.Write(ctx);
                bool staleError = IsStale(epoch);
                // Первопричина уходит и в журнал, и в телеметрию (очищенной от ключей и путей).
                string coreFailDetail = NetworkFailureDetail.Describe(error);
                AppLog.Write("connect_fail_code phase=" + _connectPhaseForDiag + " seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                    + " stale=" + (staleError ? "yes" : "no")
                    + (coreFailDetail.Length > 0 ? " " + coreFailDetail : string.Empty));
                if (!staleError)
                {
                    string wire = AppLogStream.SanitizeForWire(ctx)
                        + (coreFailDetail.Length > 0 ? " " + coreFailDetail : string.Empty);
                    _telemetry.Track("connect_fail", "error", wire);
                }
                // The spawn-blocked line is logged whenever CoreStartBlock recognizes the error,
                // stale or not.
                string startBlockLine = CoreStartBlock.SpawnBlockedLine(error);
                if (startBlockLine != null)
                {
                    AppLog.Write(startBlockLine);
                }
                if (!staleError && error is CoreLoopbackBlockedException)
                {
                    FailUnlessStale(epoch, CoreFailureDiagnosis.DescribeLoopbackBlocked());
                }
                else
                {
                    // Запуск, запертый локальной блокировкой, распознаётся по сигнатуре ошибки.
                    CoreStartBlockHit coreStartBlock = staleError ? null : CoreStartBlock.Inspect(
                        _connectPhaseForDiag, error, AppPaths.CoreExePath, TunExePath, File.Exists);
                    if (coreStartBlock != null)
                    {
                        // True means FailCoreStartBlocked has already shown its message. False
                        // falls through to the generic failure text.
                        if (FailCoreStartBlocked(epoch, coreStartBlock))
                        {
                            return;
                        }
                    }
                    FailUnlessStale(epoch, "Не удалось поднять соединение. Подробности — в журнале.");
                }
            }
        }
    }
}
