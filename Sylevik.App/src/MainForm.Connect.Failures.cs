/*
 * These are the failure paths of a connect attempt. They turn a missing or blocked core, an
 * unusable or stub subscription, an ended cached snapshot, denied subscription access, a failed
 * tunnel or a stuck system proxy into log lines, once-per-session telemetry and a card for the
 * user. Methods that take an epoch either return early on IsStale(epoch) or post their UI work
 * through OnCurrentUi(epoch, ...). Antivirus inspection and network queries run before that UI
 * hop, so only the finished card is posted. Shared state includes the once-flags _subEmptyReported
 * and _subAccessReported, the _lastPrecheckTicks stamp, the rejected manual key kept for the clear
 * action, and the evidence throttle guarded by EvidenceSync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Inspects antivirus state before touching the UI and treats a null snapshot as nothing
        /// found. The Av360 flag is captured in quarantine, and that one value decides both the
        /// card input and the hint line. The Mse flag only feeds the card.
        /// </summary>
        private void FailCoreFileMissing(int epoch)
        {
            // The inspection runs through Capped with SnapshotCapMs and a null third argument.
            // Every later read checks av for null before it touches Av360 or Mse.
            ForeignSoftware.Snapshot av = ForeignSoftware.Capped(delegate { return ForeignSoftware.InspectAv(ForeignSoftware.LookReason.CoreMissing); }, ForeignSoftware.SnapshotCapMs, null);
            bool quarantine = (av != null && av.Av360);
            TunnelDiagnosis card = CoreFailureDiagnosis.DescribeFilesMissing(quarantine, av != null && av.Mse);
            // The hint line is written inside the same callback as FailOnUi. It is therefore
            // logged only when this card is actually posted.
            OnCurrentUi(epoch, () =>
            {
                if (quarantine)
                    AppLog.Write(CoreFailureDiagnosis.Av360HintLine("core_missing"));
                FailOnUi(card);
            });
        }

        // true — предстарт принял решение и оставил экран; false — решать дальше
        // по паспорту события.
        private bool FailCoreStartBlocked(int epoch, CoreStartBlockHit hit)
        {
            // The result is false only for a core-missing hit on the tun path, which leaves the
            // decision to the caller. A missing core outside tun gets the missing-files card and
            // returns true.
            if (hit.Kind == CoreStartBlockKind.CoreMissing)
            {
                if (hit.Tun)
                    return false;
                FailCoreFileMissing(epoch);
                return true;
            }
            // This is the blocked branch. The OS code and the antivirus value are logged first.
            // Av360 then selects the dedicated quarantine card, and otherwise the generic blocked
            // card is built with the Mse flag.
            ForeignSoftware.Snapshot av = ForeignSoftware.Capped(delegate { return ForeignSoftware.InspectAv(ForeignSoftware.LookReason.CoreBlocked); }, ForeignSoftware.SnapshotCapMs, null);
            AppLog.Write(CoreStartBlock.LogLine(hit.OsCode, ForeignSoftware.BlockAvValue(av)));
            bool quarantine = (av != null && av.Av360);
            TunnelDiagnosis card = quarantine
                ? CoreFailureDiagnosis.DescribeAntivirus360Blocked()
                : CoreFailureDiagnosis.DescribeCoreBlocked(av != null && av.Mse);
            OnCurrentUi(epoch, () =>
            {
                if (quarantine)
                    AppLog.Write(CoreFailureDiagnosis.Av360HintLine("core_blocked"));
                FailOnUi(card);
            });
            // The blocked branch always returns true, whichever card it chose.
            return true;
        }

        /// <summary>
        /// Repeats the antivirus selection of the blocked branch in FailCoreStartBlocked, but
        /// returns the card instead of posting it. It writes no Av360 hint line.
        /// DescribeTunnelFailure uses it when the tun executable's own start is blocked.
        /// </summary>
        private static TunnelDiagnosis DescribeTunSpawnBlocked(CoreStartBlockHit hit)
        {
            ForeignSoftware.Snapshot av = ForeignSoftware.Capped(delegate { return ForeignSoftware.InspectAv(ForeignSoftware.LookReason.CoreBlocked); }, ForeignSoftware.SnapshotCapMs, null);
            AppLog.Write(CoreStartBlock.LogLine(hit.OsCode, ForeignSoftware.BlockAvValue(av)));
            return av != null && av.Av360
                ? CoreFailureDiagnosis.DescribeAntivirus360Blocked()
                : CoreFailureDiagnosis.DescribeCoreBlocked(av != null && av.Mse);
        }

        // Один раз за сессию: репупы списка не дают sub_empty каждую минуту.
        private void TrackSubEmptyOnce(string message)
        {
            // CompareExchange turns the flag from 0 to 1 and returns the old value. The first call
            // therefore passes false ("not yet reported") to the policy, and every later call
            // passes true. The flag stays set even if the policy declines to report.
            if (!ExpiredSubscriptionPolicy.ShouldReportSubEmpty(Interlocked.CompareExchange(ref _subEmptyReported, 1, 0) != 0))
                return;
            _telemetry.Track("sub_empty", "info", message);
        }

        // true — подключение стоп: целиком нерабочие пункты не лечатся переподключением
        private bool ReportUnsupportedSubscription(int epoch, SubscriptionResult subscription)
        {
            // A null subscription, or one with nothing unsupported, returns false so the caller
            // keeps connecting.
            if (subscription == null || !subscription.AnyUnsupported) return false;
            string summary = subscription.UnsupportedSummary;
            AppLog.Write("subscription_unsupported " + summary + " usable=" + subscription.Profiles.Count.ToString(CultureInfo.InvariantCulture));
            // In a mixed list the unsupported part is only logged, and the connection goes on with
            // the usable profiles. Only a list where every entry is unsupported stops here.
            if (!subscription.UnsupportedOnly) return false;
            TrackSubEmptyOnce("unsupported transport: " + summary);
            FailUnlessStale(epoch, UnsupportedTransportText, false);
            return true;
        }

        // Часть пунктов собираемая — подключаемся через неё, про выпавшее пишем в лог
        private List<VlessLink> ApplyBuildableFilter(int epoch, List<VlessLink> profiles)
        {
            // There are three outcomes. The same list object is returned when nothing was dropped,
            // a new list of the buildable links when some were dropped, and null after the failure
            // is reported when none remain. Callers must treat null as a stop. Example: with 5
            // profiles and 2 unbuildable, the log shows usable=3 and a 3-item list is returned.
            BuildableLinkSet buildable = XrayTransport.SelectBuildable(profiles);
            if (!buildable.AnyDropped)
                return profiles;
            AppLog.Write("links_unbuildable " + buildable.Summary + " usable=" + buildable.Links.Count.ToString(CultureInfo.InvariantCulture));
            if (buildable.Links.Count == 0)
            {
                TrackSubEmptyOnce("unbuildable links: " + buildable.Summary);
                FailUnlessStale(epoch, UnsupportedTransportText, false);
                return null;
            }
            return new List<VlessLink>(buildable.Links);
        }

        // Снимок от обрыва берём только под тем же выбором; битый — не берём никогда
        private static List<VlessLink> LoadConnectableCache(out SubscriptionSnapshot snapshot)
        {
            // The out snapshot is set from Load before any check. A caller can still inspect it
            // when this method returns null, as FailIfCacheSubscriptionEnded does.
            snapshot = SubscriptionCacheStore.Load();
            if (snapshot == null)
                return null;
            string active = SubscriptionCacheStore.ConnectLocation;
            // A snapshot saved under a different location than the current connect choice is never
            // used, and the two header values are logged.
            if (!SubscriptionCacheStore.MatchesLocation(snapshot, active))
            {
                AppLog.Write("connect_from_cache skip: снимок под " + ServerLocations.HeaderValue(snapshot.Location)
                    + ", выбор " + ServerLocations.HeaderValue(active));
                return null;
            }
            List<VlessLink> profiles = SubscriptionCacheStore.ParseLinks(snapshot);
            // The policy gets whether any link parsed, plus the snapshot's status and expiry
            // against the current UTC time. A refusal returns null while the out snapshot stays
            // set.
            if (!ConnectFallbackPolicy.ShouldConnectFromCache(true, profiles.Count > 0, snapshot.Status, snapshot.ExpireAtUtc, DateTime.UtcNow))
                return null;
            return profiles;
        }

        /// <summary>
        /// A null snapshot returns false. The subscription counts as ended when the status policy
        /// says so or the expiry is at or before now, so an expiry exactly equal to now is ended.
        /// On that path it logs, reports telemetry once, fails with the ended note, notes the trial
        /// block and returns true.
        /// </summary>
        private bool FailIfCacheSubscriptionEnded(int epoch, SubscriptionSnapshot snapshot)
        {
            if (snapshot == null) return false;
            bool ended = ExpiredSubscriptionPolicy.IsEnded(snapshot.Status)
                || (snapshot.ExpireAtUtc.HasValue && snapshot.ExpireAtUtc.Value <= DateTime.UtcNow);
            if (!ended) return false;
            AppLog.Write("connect_blocked_expired: cached subscription snapshot " + (snapshot.Status ?? "?"));
            TrackSubEmptyOnce("cached subscription ended: " + (snapshot.Status ?? "no status"));
            FailUnlessStale(epoch, SubscriptionEndedNote(), true);
            NoteTrialBlock("cached_sub", false);
            return true;
        }

        // Панель ответила 200, но без VLESS: исчерпанная подписка отдаёт это рукопожатие.
        // Ключ из настроек мёртв — ведём чинить его; отказ панели выходит карточкой;
        // остальное — доступ сначала.
        private void FailForStub(int epoch, SubscriptionResult subscription)
        {
            // The telemetry text tells a stub (title plus an optional x-sub-state) apart from a
            // response that simply had no VLESS links. Like all sub_empty events, it goes out at
            // most once per session.
            TrackSubEmptyOnce(subscription.IsStub
                ? "subscription stub: " + (subscription.Title ?? "?")
                  + (subscription.SubState == null ? string.Empty : " x-sub-state=" + subscription.SubState)
                : "subscription returned no vless links");
            // Заглушку кэшем не уходим: без этого сброса вторая попытка снова хватала бы
            // вчерашний снимок, с реквизитами, и приложение показывало бы доступ тому,
            // у кого его уже нет.
            SubscriptionCacheStore.Clear();
            // The dead-key card is used only when a manual key is set in settings and the policy
            // says this stub means that key is dead. Every other case gets a card chosen by the
            // access policy, with the panel's announce text.
            string manual = SafeManualSubUrl();
            if (!string.IsNullOrEmpty(manual) && ManualKeyPolicy.StubMeansKeyDead(subscription))
            {
                AppLog.Write("sub_stub card=manual_key_dead x-sub-state=" + (subscription.SubState ?? "-")
                    + " announce=" + (string.IsNullOrEmpty(subscription.Announce) ? "0" : "1"));
                FailManualKeyDead(epoch, manual);
                return;
            }
            SubscriptionDeniedCard card = SubscriptionAccessPolicy.CardForStub(subscription);
            AppLog.Write("sub_stub card=" + card + " x-sub-state=" + (subscription.SubState ?? "-")
                + " announce=" + (string.IsNullOrEmpty(subscription.Announce) ? "0" : "1"));
            FailWithDeniedCard(epoch, card, subscription.Announce);
        }

        // Контекст — ключ из настроек: ведём к его очистке.
        private void FailManualKeyDead(int epoch, string deadKey)
        {
            // Returns at once for a stale epoch, so an outdated attempt neither shows the card nor
            // records the key.
            if (IsStale(epoch)) return;
            OnCurrentUi(epoch, () =>
            {
                FailOnUi(
                    "Ключ доступа, вписанный в настройках, сервер больше не принимает. "
                    + "Очистите его — и Sylevik подключится как обычно.",
                    false, null, false, "Ключ из настроек больше не действует",
                    false, SubscriptionDeniedCard.None, true);
                // Recorded inside the UI callback. ClearManualKeyByHand later uses it to check
                // that the key still in settings is the one the server rejected.
                _errorManualKeyDeadKey = deadKey;
            });
        }

        private bool ClearManualKeyByHand()
        {
            // Returns true without writing when the policy says there is nothing to clear. Returns
            // true after a successful clear, and false only when the settings write throws; the
            // exception type is logged.
            if (!ManualKeyPolicy.ShouldClear(SafeManualSubUrl(), _errorManualKeyDeadKey))
                return true;
            try { AppSettings.SubscriptionUrl = null; }
            catch (Exception ex) { AppLog.Write("settings_write_fail ключ доступа: " + ex.GetType().Name); return false; }
            AppLog.Write(ManualKeyPolicy.LogLine("cleared", "none"));
            return true;
        }

        private ManualKeyVerdict CheckManualKey(string key)
        {
            // Without a device id the verdict is Net, and no request is made. Any exception from
            // the client or the judge also maps to Net, so this method never throws. The client is
            // built with 10000 as its third argument.
            if (!HasDeviceId) return ManualKeyVerdict.Net;
            try { return ManualKeyPolicy.Judge(new SubscriptionClient(_deviceId, AppSettings.AppTag, 10000).Fetch(key)); }
            catch (Exception) { return ManualKeyVerdict.Net; }
        }

        // Страховка в конце пути: все пункты не поднялись, а отдельный способ доступа
        // может всё ещё знать ответ. Терпимо к любому сбою.
        private SubscriptionDeniedCard QuerySubscriptionAccess(int epoch, bool internetSeen,
            bool preconnectAllowed, out SubscriptionAccess access, out string logTag)
        {
            // The order of checks matters. If the precheck already allowed access, no second query
            // is made. Next, ShouldCheck weighs whether internet was seen and whether a token
            // exists. Only then is the service called, with a 5000 timeout. logTag is set on every
            // path.
            access = null;
            string token = CachedToken();
            if (preconnectAllowed)
            {
                AppLog.Write("sub_access skip stage=all_nodes_failed preallowed");
                logTag = "preallowed";
                return SubscriptionDeniedCard.None;
            }
            if (!SubscriptionAccessPolicy.ShouldCheck(internetSeen, !string.IsNullOrEmpty(token)))
            {
                AppLog.Write("sub_access skip stage=all_nodes_failed internet=" + (internetSeen ? "1" : "0")
                    + " token=" + (string.IsNullOrEmpty(token) ? "0" : "1"));
                logTag = "skip";
                return SubscriptionDeniedCard.None;
            }
            return CallSubscriptionAccess(epoch, "all_nodes_failed", token, 5000, out access, out logTag);
        }

        // Проверка перед подключением. Не разрешено — знакомая карточка;
        // разрешено — дальше всё идёт штатно.
        private SubscriptionDeniedCard PrecheckSubscriptionAccess(int epoch, string source,
            bool manualKey, out SubscriptionAccess access, out bool preconnectAllowed)
        {
            // Both out values are reset first, so every early return leaves access null and
            // preconnectAllowed false.
            access = null;
            preconnectAllowed = false;
            string token = CachedToken();
            // The source is normalised through ConnectSourcePolicy together with the _reconnecting
            // flag before the policy and the log see it.
            string effective = ConnectSourcePolicy.Effective(source, _reconnecting);
            DateTime nowUtc = DateTime.UtcNow;
            // Interlocked.Read gives an untorn 64-bit read of the stamp. A field still at zero
            // yields the minimum DateTime in UTC.
            DateTime last = new DateTime(Interlocked.Read(ref _lastPrecheckTicks), DateTimeKind.Utc);
            if (!SubscriptionAccessPolicy.ShouldPrecheck(effective, manualKey, !string.IsNullOrEmpty(token), last, nowUtc))
            {
                AppLog.Write("sub_access skip stage=preconnect source=" + effective + " manual_key="
                    + (manualKey ? "1" : "0") + " token=" + (string.IsNullOrEmpty(token) ? "0" : "1"));
                return SubscriptionDeniedCard.None;
            }
            // The stamp is written before the call, so a slow or failed query still counts as a
            // precheck for ShouldPrecheck's throttle.
            Interlocked.Exchange(ref _lastPrecheckTicks, nowUtc.Ticks);
            string stageTag;
            // The card returned here is discarded. PreconnectCard recomputes the card from access
            // and also sets preconnectAllowed; access is null when the call was stale or failed.
            CallSubscriptionAccess(epoch, "preconnect", token, TrialApi.SubscriptionAccessPreconnectTimeoutMs, out access, out stageTag);
            return SubscriptionAccessPolicy.PreconnectCard(access, out preconnectAllowed);
        }

        private SubscriptionDeniedCard CallSubscriptionAccess(int epoch, string stage, string token,
            int timeoutMs, out SubscriptionAccess access, out string logTag)
        {
            access = null;
            // Staleness is checked both before and after the network call because a newer attempt
            // may start during the wait. access is published only after the second check.
            if (IsStale(epoch))
            {
                AppLog.Write("sub_access skip stage=" + stage + " stale");
                logTag = "stale";
                return SubscriptionDeniedCard.None;
            }
            SubscriptionAccess result;
            // Any exception becomes card None with logTag "fail", so a failing service never
            // blocks the connection by itself.
            try { result = _api.GetSubscriptionAccess(token, timeoutMs); }
            catch (Exception ex)
            {
                AppLog.Write("sub_access_fail stage=" + stage + " " + ex.GetType().Name + ": " + ex.Message);
                logTag = "fail";
                return SubscriptionDeniedCard.None;
            }
            AppLog.Write(result.SummaryAt(stage));
            if (IsStale(epoch))
            {
                AppLog.Write("sub_access skip stage=" + stage + " stale");
                logTag = "stale";
                return SubscriptionDeniedCard.None;
            }
            access = result;
            SubscriptionDeniedCard card = SubscriptionAccessPolicy.CardFor(access);
            // A TrialDisabled verdict that arrives just after a payment settled is suppressed.
            // access is cleared and the tag is just_paid, which avoids showing a trial refusal to
            // someone who has just paid.
            if (card == SubscriptionDeniedCard.TrialDisabled && _paymentSettle.JustSettled(Environment.TickCount))
            {
                AppLog.Write("sub_access skip stage=" + stage + " just_paid trial_disabled");
                access = null;
                logTag = "just_paid";
                return SubscriptionDeniedCard.None;
            }
            if (card == SubscriptionDeniedCard.None)
            {
                logTag = "allowed";
                return SubscriptionDeniedCard.None;
            }
            // A denied result carries the service's reason in the tag, or "-" when it is empty.
            logTag = "denied:" + (string.IsNullOrEmpty(access.Reason) ? "-" : access.Reason);
            return card;
        }

        /// <summary>
        /// A stale epoch returns before anything happens. Otherwise telemetry comes first, then the
        /// cache is cleared, so a later attempt cannot fall back to a snapshot. Then the card is
        /// shown with a null announce text.
        /// </summary>
        private void FailWithSubscriptionDenied(int epoch, SubscriptionDeniedCard card, SubscriptionAccess access, string stage)
        {
            if (IsStale(epoch)) return;
            TrackSubAccessDeniedOnce(access, stage);
            SubscriptionCacheStore.Clear();
            FailWithDeniedCard(epoch, card, null);
        }

        // Один раз за сессию, чтобы репуп не наполнял отчёт
        private void TrackSubAccessDeniedOnce(SubscriptionAccess access, string stage)
        {
            // Same once-per-session pattern as TrackSubEmptyOnce, but with its own flag. A session
            // can therefore report both an empty subscription and a denied access, each under the
            // sub_empty event name.
            if (!ExpiredSubscriptionPolicy.ShouldReportSubEmpty(Interlocked.CompareExchange(ref _subAccessReported, 1, 0) != 0))
                return;
            // The message names the stage: preconnect reads as before connect, and any other stage
            // as after all nodes failed. Empty reason or panel fields are shown as "-" and "?".
            _telemetry.Track("sub_empty", "info",
                "subscription access denied " + (stage == "preconnect" ? "before connect" : "after all nodes failed")
                + ": reason=" + (string.IsNullOrEmpty(access.Reason) ? "-" : access.Reason)
                + " trial=" + (access.IsTrial ? "1" : "0")
                + " panel=" + (string.IsNullOrEmpty(access.PanelPath) ? "?" : access.PanelPath));
        }

        // Пробный, кончившийся, — предыдущий тариф снят: продления нет, путь ведёт на тарифы
        private string SubscriptionEndedNote()
        {
            // When TrialNoticeWasTrial is false the note promises renewal; when it is true it
            // points to choosing a plan.
            if (!TrialNoticeWasTrial())
                return "Продление вернёт доступ сразу";
            return "Выберите тариф — доступ вернётся сразу";
        }

        private DateTime? AccountExpiresAtUtc()
        {
            // _account is copied into a local, so the null check and the parse use the same
            // reference.
            AccountState account = _account;
            if (account == null || string.IsNullOrEmpty(account.ExpireAt)) return null;
            DateTime value;
            // AssumeUniversal reads a string without an offset as UTC, and AdjustToUniversal
            // converts a string with an offset to UTC. The result is UTC either way. An empty or
            // unparseable value returns null.
            if (!DateTime.TryParse(account.ExpireAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
                return null;
            return value;
        }

        /// <summary>
        /// Null becomes an empty string after trimming. The text is cut after the first ". ",
        /// keeping the period. Example: "Server down. Try later." has the match at index 11 and
        /// becomes "Server down.".
        /// </summary>
        private static string FirstSentence(string text)
        {
            string t = (text ?? string.Empty).Trim();
            int end = t.IndexOf(". ", StringComparison.Ordinal);
            // end > 0 stops a text that starts with ". " from being cut down to a bare period.
            if (end > 0) t = t.Substring(0, end + 1);
            // Text over 110 chars keeps its first 109, drops trailing spaces and gains an
            // ellipsis, so the result never exceeds 110 chars.
            if (t.Length > 110) t = t.Substring(0, 109).TrimEnd() + "…";
            return t;
        }

        private static string DescribeApiError(ApiException ex)
        {
            switch (ex.Code)
            {
                case AuthRequiredCode: return SignedOutSignInText;
                case "rate_limited":
                    // Minutes come from integer division with a floor of 1. For example, 30 s
                    // gives 0 and shows 1 min, and 150 s gives 2 min because the division rounds
                    // down. Zero or negative seconds show the text without a number.
                    return ex.RetryAfterSeconds > 0
                        ? "Слишком много запросов. Повторите через " + Math.Max(1, ex.RetryAfterSeconds / 60).ToString(CultureInfo.InvariantCulture) + " мин."
                        : "Слишком много запросов. Повторите позже.";
                case "bad_hwid": return "Не удалось определить устройство — перезапустите компьютер и напишите в поддержку.";
                case "network_error": return NetworkErrorText();
                case BadSubUrlCode: return "Это не похоже на ключ — проверьте, что скопировали его целиком. Уберите его в настройках или впишите заново.";
                // Any code not listed falls through to the generic server-error text.
                default: return "Сервер ответил ошибкой. Попробуйте позже.";
            }
        }

        // Если диагноз TLS подменил текст, он пишется в лог
        private static string NetworkErrorText()
        {
            string line = SecureTransport.DescribeNetworkFailure("Нет сети или сервер недоступен. Повторите попытку.");
            // ReferenceEquals compares identity with the same literal, which is interned within
            // the assembly. An unchanged return is not logged, while any other string instance is
            // logged even if its content is equal.
            if (!ReferenceEquals(line, "Нет сети или сервер недоступен. Повторите попытку."))
                AppLog.Write("tls_diagnosis_shown " + line);
            return line;
        }

        private static string TunExePath
        {
            // Resolved next to the running executable on every access, so the directory can differ
            // from the current working directory.
            get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "sylevik-tun.exe"); }
        }

        private static string TunDriverPath
        {
            get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "wintun.dll"); }
        }

        private static string TunLogPath { get { return AppPaths.TunLogPath; } }

        /// <summary>
        /// Refresh(false) is evaluated on each call. The method returns null when the tunnel is
        /// available, and otherwise the blocking diagnosis.
        /// </summary>
        private TunnelDiagnosis DescribeTunnelBlocker()
        { TunnelDiagnosis block = TunnelGate.Refresh(false); return block.Available ? null : block; }

        private TunnelDiagnosis DescribeSessionBlock(string source)
        {
            // The session block is checked first and gets the manual flag and the current tick. If
            // it does not skip, the decision passes to the prompt-declined hold, whose null result
            // lets the attempt proceed.
            TunnelSessionBlock block = TunnelGate.SessionBlock;
            int now = Environment.TickCount;
            bool manual = string.Equals(source, "manual", StringComparison.Ordinal);
            if (!block.ShouldSkipAttempt(manual, now))
                return DescribePromptDeclinedHold(source, manual);
            AppLog.Write("tun_session_block skip reason=DriverInstallFailed"
                + " code=" + (block.Codes ?? "none")
                + " age_s=" + (block.AgeMs(now) / 1000).ToString(CultureInfo.InvariantCulture)
                + " source=" + (source ?? "unknown") + " count=" + block.Count.ToString(CultureInfo.InvariantCulture));
            return block.Describe();
        }

        private static TunnelDiagnosis DescribePromptDeclinedHold(string source, bool manual)
        {
            TunnelPromptDeclinedHold hold = TunnelGate.PromptDeclined;
            // Returns null when the hold lets this attempt through. Otherwise it logs the skip and
            // builds the DriverPromptDeclined card, adding architecture and OS header when an
            // environment report exists.
            if (!hold.ShouldSkipAttempt(manual))
                return null;
            AppLog.Write(TunnelPromptDeclinedHold.SkipLine(source, hold.Count));
            EnvironmentReport env = TunnelGate.Environment;
            return env != null
                ? TunnelCapability.Describe(TunnelBlockReason.DriverPromptDeclined, env.OsArch, env.OsHeader)
                : TunnelCapability.Describe(TunnelBlockReason.DriverPromptDeclined);
        }

        // Причина и все хвосты — в журнал; пользователю — паспорт туннеля
        private TunnelDiagnosis DescribeTunnelFailure(Exception ex)
        {
            // The checks run in a fixed order: a blocked tun spawn, another active VPN, rejected
            // routes, an adapter timeout, and then classification from the tun log tail. Only the
            // last two write evidence, and only the last one calls NoteSessionFailure.
            string spawnDead = CoreStartBlock.SpawnBlockedLine(ex);
            if (spawnDead != null)
                AppLog.Write(spawnDead);
            // Inspect gets the tun executable path and a File.Exists probe. Only a tun hit of kind
            // CoreBlocked takes the antivirus card path.
            CoreStartBlockHit spawnBlock = CoreStartBlock.Inspect(
                null, ex, null, TunExePath, path => File.Exists(path));
            if (spawnBlock != null && spawnBlock.Tun && spawnBlock.Kind == CoreStartBlockKind.CoreBlocked)
                return DescribeTunSpawnBlocked(spawnBlock);
            // Не «недоступно»: чужой активный VPN — выбор, а не сбой железа, и репарейр
            // его не вылечит.
            OtherVpnActiveException otherVpn = ex as OtherVpnActiveException;
            if (otherVpn != null)
            {
                AppLog.Write("vpn_coexistence fallback=browser_only reason=" + otherVpn.Reason);
                return TunnelCapability.Describe(TunnelBlockReason.OtherVpnActive);
            }
            // Таблица или DNS машины отвергли маршрут до tun — карточку ведёт паспорт самого отказа
            if (ex is NetworkRoutesException)
                return TunnelCapability.Describe(PreviousRestoreFailedTexts.ReasonFor((NetworkRoutesException)ex));
            TunAdapterTimeoutException waited = ex as TunAdapterTimeoutException;
            if (waited != null)
            {
                EnvironmentReport timeoutEnv = TunnelGate.Environment;
                // A timeout is classified from the environment report, not from the log tail, and
                // the log line records waited_ms against budget_ms.
                TunnelBlockReason timedOut = TunnelFailure.ClassifyTimeout(timeoutEnv);
                AppLog.Write("tun_failure_classified " + timedOut.ToString());
                AppLog.Write("tun_fail_code reason=" + timedOut.ToString() + " code=none ex=" + ex.GetType().Name
                    + " waited_ms=" + waited.WaitedMs.ToString(CultureInfo.InvariantCulture) + " budget_ms=" + waited.TimeoutMs.ToString(CultureInfo.InvariantCulture));
                WriteTunnelFailureEvidence();
                // A plain AdapterTimeout is not remembered, so the next attempt tries again. A
                // more specific reason drawn from the environment is remembered.
                if (timedOut != TunnelBlockReason.AdapterTimeout)
                    TunnelGate.Remember(timedOut);
                return timeoutEnv != null
                    ? TunnelCapability.Describe(timedOut, timeoutEnv.OsArch, timeoutEnv.OsHeader)
                    : TunnelCapability.Describe(timedOut);
            }
            // The tail is capped at 4096 and feeds both the reason classifier and the failure-code
            // extraction.
            string tail = TunProcess.ReadLogTail(TunLogPath, 4096);
            TunnelBlockReason reason = TunnelGate.Explain(tail);
            AppLog.Write("tun_failure_classified " + reason.ToString());
            if (reason == TunnelBlockReason.DriverPromptDeclined)
                AppLog.Write(TunnelFailure.PromptDeclinedLine(EmailGateReasonConnect));
            string code = TunnelFailureCode.Extract(tail);
            string netDetail = NetworkFailureDetail.Describe(ex);
            AppLog.Write("tun_fail_code reason=" + reason.ToString() + " code=" + (code == null ? "none" : code)
                + " ex=" + ex.GetType().Name + (netDetail.Length > 0 ? " " + netDetail : string.Empty));
            WriteTunnelFailureEvidence();
            // Адаптер, запрет драйвера и отказ UAC — факт этого компьютера до рестарта, на весь сеанс
            TunnelGate.Remember(reason);
            // Also records the session failure with its code, which DescribeSessionBlock can later
            // use to skip attempts.
            TunnelGate.NoteSessionFailure(reason, code);
            EnvironmentReport env = TunnelGate.Environment;
            return env != null
                ? TunnelCapability.Describe(reason, env.OsArch, env.OsHeader)
                : TunnelCapability.Describe(reason);
        }

        // Последние строки ядра
        private static string ReadCoreLogTail()
        {
            // The tail is capped at 16384 and redacted before it is returned. Any failure yields
            // null, never an exception.
            try { return CoreLogTailRedactor.Redact(XrayProcess.ReadLogTail(AppPaths.CoreLogPath, 16384)); }
            catch (Exception) { return null; }
        }

        // Хвост ядра в журнал
        private static void WriteCoreTailLines(string tail)
        {
            if (string.IsNullOrEmpty(tail)) return;
            // Splitting on both CR and LF with empty entries removed keeps CRLF endings from
            // producing blank lines. PrepareTail then gets 470 and 4000 as its limits.
            string[] raw = tail.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> lines = WireLines.PrepareTail(raw, 470, 4000);
            // Lines are numbered i/n so that entries that interleave in the shared log can be
            // reassembled.
            for (int i = 0; i < lines.Count; i++)
                AppLog.Write("core_tail " + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" + lines.Count.ToString(CultureInfo.InvariantCulture) + ": " + lines[i]);
        }

        // Журнал ядра с заданного смещения
        private static string ReadCoreLogSince(long offset)
        {
            // Reads from the given offset up to CoreCircleMaxChars and redacts the result. Any
            // failure returns null.
            try { return CoreLogTailRedactor.Redact(XrayProcess.ReadLogFrom(AppPaths.CoreLogPath, offset, CoreCircleMaxChars)); }
            catch (Exception) { return null; }
        }

        // Хвосты журналов драйвера и SetupAPI — в журнал, не чаще раза в десять минут.
        private static void WriteTunnelFailureEvidence()
        {
            // The throttle state is read and updated under EvidenceSync. The stamp is set before
            // any file is read, so concurrent failures skip instead of writing twice. The file
            // reading itself happens outside the lock.
            int now = Environment.TickCount;
            lock (EvidenceSync)
            {
                // The first call always writes because _evidenceWrittenOnce starts false. The
                // unchecked TickCount difference stays correct across wraparound: last =
                // int.MaxValue-1000 and now = int.MinValue+1000 give 2001.
                if (_evidenceWrittenOnce && unchecked(now - _lastEvidenceTick) < EvidenceIntervalMs)
                {
                    _evidenceSkipped++;
                    AppLog.Write("tun_tail skipped since_ms=" + unchecked(now - _lastEvidenceTick).ToString(CultureInfo.InvariantCulture)
                        + " skipped=" + _evidenceSkipped.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                _evidenceWrittenOnce = true;
                _lastEvidenceTick = now;
                _evidenceSkipped = 0;
            }
            AppLog.Write("tun_tail env " + EnvironmentReport.DescribeAdapterFacts());
            string tail = null;
            int cap = SetupApiTailCap;
            // A failed tun log read ends the whole method, so the SetupAPI tail is not attempted
            // either.
            try { tail = TunProcess.ReadLogTail(TunLogPath, 16384); }
            catch (Exception ex) { AppLog.Write("tun_tail read_fail " + ex.GetType().Name); return; }
            WriteEvidenceLines("tun_tail", SplitTail(tail));
            SetupApiLog.ReadResult apiLog;
            IList<string> selected;
            SetupApiLog.Stats st;
            try
            {
                apiLog = SetupApiLog.ReadTail(SetupApiLog.DefaultPath(), cap);
                if (apiLog.Text == null)
                {
                    AppLog.Write("setupapi_tail read_fail " + apiLog.Error);
                    return;
                }
                // Only SetupAPI entries from the last five minutes of local time are selected,
                // with 3 and 60 as extraction limits. st carries the stats that are logged next.
                selected = SetupApiLog.Extract(apiLog.Text, DateTime.Now.AddMinutes(-5), 3, 60, out st);
            }
            catch (Exception e) { AppLog.Write("setupapi_tail read_fail " + e.GetType().Name); return; }
            AppLog.Write("setupapi_tail bytes=" + apiLog.Bytes.ToString(CultureInfo.InvariantCulture) + " " + st.Describe());
            WriteEvidenceLines("setupapi_tail", selected);
        }

        private static IList<string> SplitTail(string tail)
        {
            List<string> lines = new List<string>();
            // Returns an empty list, not null, for missing text. WriteEvidenceLines then logs
            // "none".
            if (string.IsNullOrEmpty(tail)) return lines;
            lines.AddRange(tail.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            return lines;
        }

        private static void WriteEvidenceLines(string prefix, IList<string> lines)
        {
            // An empty source still leaves a "none" line, showing that the source was checked.
            if (lines == null || lines.Count == 0)
            {
                AppLog.Write(prefix + " none");
                return;
            }
            List<string> shown = new List<string>(lines.Count);
            // Each raw line is split into pieces of at most 470, and the i/n numbering counts the
            // pieces rather than the original lines.
            foreach (string raw in lines)
                shown.AddRange(WireLines.Split(raw, 470));
            for (int i = 0; i < shown.Count; i++)
                AppLog.Write(prefix + " " + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" + shown.Count.ToString(CultureInfo.InvariantCulture) + ": " + shown[i]);
        }

        private bool RestoreSystemProxyCore(string @where)
        {
            try
            {
                // True comes only from a successful Disable. Success clears the warned flag, so a
                // later stuck proxy warns again.
                if (_systemProxy.Disable()) { _proxyStuckWarned = false; return true; }
                AppLog.Write("proxy_restore_blocked " + @where);
            }
            catch (Exception ex) { AppLog.Write("proxy_restore_fail " + @where + " " + ex.GetType().Name + ": " + ex.Message); }
            // Reached when Disable returns false or throws. The telemetry failure is tracked and
            // flushed straight away, and any error from that is swallowed so the recovery steps
            // below still run.
            try
            {
                _telemetry.Track("connect_fail", "error", "system proxy could not be restored",
                    new Dictionary<string, string> { { "proxyBlock", "Restore" }, { "where", @where } });
                _telemetry.Flush();
            }
            catch (Exception) { }
            // The proxy guard is armed on the UI thread. The user warning is shown once per stuck
            // episode, until the next successful restore.
            OnUi(delegate { ArmProxyGuard("stuck"); });
            if (!_proxyStuckWarned) { _proxyStuckWarned = true; WarnProxyStuck(); }
            return false;
        }

        private void WarnProxyStuck()
        {
            // No warning in demo mode or while the session or Windows is shutting down. A call
            // from another thread re-posts itself to the UI thread and returns.
            if (_demo || _sessionEnding || _windowsShutdownClosing) return;
            if (InvokeRequired) { OnUi(WarnProxyStuck); return; }
            string text = "Windows не дала вернуть настройки прокси в прежний вид. Сейчас браузеры ходят через выключённый VPN, и страницы в них открываться не будут." + Environment.NewLine + Environment.NewLine
                + "Верните их сами: «Панель управления» → «Свойства обозревателя» → вкладка «Подключения» → «Настройка сети» → снимите галочку «Использовать прокси-сервер для локальных подключений». Интернет вернётся сразу.";
            try
            {
                // A visible, live window gets an in-app notice with the two paragraphs joined by a
                // space. Otherwise a modal MessageBox shows the full text.
                if (!IsDisposed && !Disposing && IsHandleCreated && Visible)
                    ShowNotice(LineIcons.Glyph.Globe, GlyphTone.Warn, "Настройки прокси не вернулись", text.Replace(Environment.NewLine + Environment.NewLine, " "));
                else
                    MessageBox.Show(text, "Sylevik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex) { AppLog.Write("proxy_warn_fail " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Logs the exception's reason and message, then passes the reason to ExplainProxyTrouble
        /// with the tag "refused".
        /// </summary>
        private TunnelDiagnosis ExplainProxyBlock(SystemProxyBlockedException ex, ProxyBlockReason hint, TunnelDiagnosis modeBlocker)
        {
            AppLog.Write("proxy_blocked " + ex.Reason + ": " + ex.Message);
            return ExplainProxyTrouble(ex.Reason, hint, "refused", modeBlocker);
        }

        private TunnelDiagnosis ExplainProxyNotApplied(ProxyApplyResult applied, ProxyBlockReason hint, TunnelDiagnosis modeBlocker)
        {
            AppLog.Write("proxy_not_applied " + applied + " hint=" + hint);
            // The reason is derived from the hint by ProxyCapability.ExplainNotApplied, and the
            // apply result's name serves as the tag.
            return ExplainProxyTrouble(ProxyCapability.ExplainNotApplied(hint), hint, applied.ToString(), modeBlocker);
        }
    }
}
