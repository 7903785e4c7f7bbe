/*
 * Keeps one anonymous install identity and one first-open event in persistent storage, then
 * delivers them, along with app events, through IAttributionApi with bounded retries. RunFirstOpen
 * does its work once per instance: concurrent callers wait on a monitor, and later callers get the
 * cached outcome. BindAuthenticated and RaiseAppEvent call RunFirstOpen first so that an identity
 * exists before they read one. App events are deduplicated through per-install slots updated under
 * _appEventsGate; unconfirmed slots from an earlier UTC day are moved under carried keys and
 * resent later by DeliverCarriedAppEvents. Storage exceptions are turned into outcome values
 * rather than propagated.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>Persists one anonymous First-Open truth and drains it independently of auth/network.</summary>
    public sealed class AttributionCoordinator
    {
        /// <summary>
        /// Guards the three first-open state fields and serves as the monitor that waiting callers
        /// block on.
        /// </summary>
        private readonly object _firstOpenGate = new object();
        /// <summary>
        /// Serializes each read-modify-write of the app event slots so that concurrent raises
        /// cannot overwrite each other's changes. Network sends happen outside this lock.
        /// </summary>
        private readonly object _appEventsGate = new object();
        private readonly AttributionStore _store;
        private readonly IAttributionApi _api;
        private readonly AttributionFirstOpenContext _context;
        /// <summary>
        /// With capture on, the coordinator creates and stores the identity and the pending
        /// first-open; with delivery on, it sends them. The public constructor turns both on.
        /// </summary>
        private readonly bool _captureEnabled;
        private readonly bool _deliveryEnabled;
        private readonly Func<string> _uuid;
        private readonly Func<DateTime> _now;
        private readonly Action<int> _sleep;
        private readonly Func<double> _random;
        private readonly Action<string> _log;
        private bool _firstOpenRunning;
        /// <summary>
        /// Read without a lock by IdentityKind; once NoteIdentityKind sets it to a non-null value,
        /// it is never changed again.
        /// </summary>
        private volatile string _identityKind;
        private bool _firstOpenComplete;
        private AttributionFirstOpenOutcome _firstOpenOutcome;

        /// <summary>How this device entered the funnel: "ad" when the stored identity carries an
        /// install token, "organic" when it does not, "none" when no identity exists, and "unknown"
        /// when the store cannot be read.</summary>
        public string IdentityKind
        {
            // Computes the kind lazily from the store if RunFirstOpen has not recorded it yet. A
            // store exception returns "unknown" without caching, so a later call tries again. The
            // value reflects the identity as first read, before RunFirstOpen creates one, so a
            // fresh install reports "none" for the rest of the process.
            get
            {
                var answer = _identityKind;
                if (answer != null) return answer;
                try
                {
                    NoteIdentityKind(_store.ReadIdentity());
                }
                catch (Exception)
                {
                    return "unknown";
                }
                return _identityKind ?? "unknown";
            }
        }

        private void NoteIdentityKind(AttributionIdentity identity)
        {
            if (_identityKind != null) return;
            _identityKind = identity == null
                ? "none"
                : (string.IsNullOrEmpty(identity.InstallToken) ? "organic" : "ad");
        }

        /// <summary>The device-identity hash, sent as X-Hwid on every anonymous attribution event.</summary>
        public string DeviceHwid
        {
            // Forwards to the API client, which is the only place that actually sends the header.
            get { return _api.DeviceHwid; }
            set { _api.DeviceHwid = value; }
        }

        /// <summary>
        /// Production wiring: a real store and HTTP client, capture and delivery both on, UTC
        /// clock, Thread.Sleep, and cryptographic jitter.
        /// </summary>
        public AttributionCoordinator(string baseUrl, string appTag, AttributionFirstOpenContext context, Action<string> log)
            : this(
                new AttributionStore(),
                new AttributionApiClient(baseUrl, appTag),
                context,
                true,
                true,
                () => AttributionFormat.NewUuidV4(),
                () => DateTime.UtcNow,
                milliseconds => Thread.Sleep(milliseconds),
                SecureRandomDouble,
                log) { }

        internal AttributionCoordinator(
            AttributionStore store,
            IAttributionApi api,
            AttributionFirstOpenContext context,
            bool captureEnabled,
            bool deliveryEnabled,
            Func<string> uuid,
            Func<DateTime> now,
            Action<int> sleep,
            Func<double> random,
            Action<string> log)
        {
            // The store, API and context are required; the remaining delegates fall back to the
            // same defaults the public constructor uses.
            _store = store ?? throw new ArgumentNullException("store");
            _api = api ?? throw new ArgumentNullException("api");
            _context = context ?? throw new ArgumentNullException("context");
            _captureEnabled = captureEnabled;
            _deliveryEnabled = deliveryEnabled;
            _uuid = uuid ?? (() => AttributionFormat.NewUuidV4());
            _now = now ?? (() => DateTime.UtcNow);
            _sleep = sleep ?? (milliseconds => Thread.Sleep(milliseconds));
            _random = random ?? new Func<double>(SecureRandomDouble);
            _log = log ?? (_ => { });
            // The store gets the exception-swallowing logger unless it already has one.
            if (_store.Log == null) _store.Log = SafeLog;
        }

        /// <summary>One-shot, deadline-free storage + delivery attempt for this process.</summary>
        public AttributionFirstOpenOutcome RunFirstOpen()
        {
            // Only the first caller runs the core. Others wait while it is running, then return
            // the cached outcome, including PendingRetry or StorageUnavailable, so no instance
            // tries twice. The core runs outside the lock, and Monitor.Wait releases the lock
            // while a caller waits.
            AttributionFirstOpenOutcome outcome;
            lock (_firstOpenGate)
            {
                while (_firstOpenRunning) Monitor.Wait(_firstOpenGate);
                if (_firstOpenComplete) return _firstOpenOutcome;
                _firstOpenRunning = true;
            }
            try { outcome = RunFirstOpenCore(); }
            catch (Exception)
            {
                SafeLog("attribution first_open outcome=storage_unavailable");
                outcome = AttributionFirstOpenOutcome.StorageUnavailable;
            }
            lock (_firstOpenGate)
            {
                // Every exit from the core, including exceptions, reaches this block, so waiters
                // are never left blocked.
                _firstOpenOutcome = outcome;
                _firstOpenComplete = true;
                _firstOpenRunning = false;
                // PulseAll wakes every waiter, and each one then finds _firstOpenComplete set.
                Monitor.PulseAll(_firstOpenGate);
            }
            return outcome;
        }

        public AttributionBindOutcome BindAuthenticated(string clientToken)
        {
            if (!_deliveryEnabled) return AttributionBindOutcome.Disabled;
            if (string.IsNullOrEmpty(clientToken)) return AttributionBindOutcome.PermanentFailure;
            // Makes sure an identity exists and first-open was attempted before binding; its
            // outcome does not affect the bind.
            RunFirstOpen();
            AttributionIdentity identity;
            try { identity = _store.ReadIdentity(); }
            catch (Exception) { return AttributionBindOutcome.StorageUnavailable; }
            if (identity == null) return AttributionBindOutcome.NoIdentity;

            // Makes at most two bind attempts with one sleep between them. Accepted (including a
            // 204) returns Bound, and a permanent rejection stops at once.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                var result = _api.Bind(identity.InstallId, clientToken);
                SafeLog("attribution bind install=" + AttributionFormat.Short(identity.InstallId)
                    + " attempt=" + attempt.ToString(CultureInfo.InvariantCulture)
                    + " outcome=" + result.Reason);
                if (result.Kind == AttributionDeliveryKind.Accepted) return AttributionBindOutcome.Bound;
                if (result.Kind == AttributionDeliveryKind.PermanentFailure) return AttributionBindOutcome.PermanentFailure;
                // After a first Retry with no Retry-After hint, the wait is 5 s plus up to 25%
                // jitter.
                if (attempt < 2) _sleep(RetryDelayMs(attempt, result.RetryAfterSeconds));
            }
            return AttributionBindOutcome.PendingRetry;
        }

        /// <summary>The device's install_id, if a capture already established one — the same
        /// anonymous key every attribution event carries. Null while capture is still pending/unavailable.</summary>
        public string TryGetInstallId()
        {
            // Returns null when delivery is off or the store throws. It does not call
            // RunFirstOpen, so it can return null before first-open has created an identity.
            if (!_deliveryEnabled) return null;
            try
            {
                var identity = _store.ReadIdentity();
                return identity == null ? null : identity.InstallId;
            }
            catch (Exception) { return null; }
        }

        public AttributionAppEventOutcome RaiseAppEvent(string eventName)
        {
            return RaiseAppEvent(eventName, null);
        }

        public AttributionAppEventOutcome RaiseAppEvent(string eventName, string campaignId)
        {
            if (!_deliveryEnabled) return AttributionAppEventOutcome.Disabled;
            // The event name is logged only if TryGetRules recognizes it, so unknown names never
            // reach the log.
            if (!AttributionAppEvent.IsSupported(eventName, campaignId))
            {
                AttributionEventDedup rule;
                bool campaignScoped;
                SafeLog(!string.IsNullOrEmpty(eventName)
                    && AttributionAppEvent.TryGetRules(eventName, out rule, out campaignScoped)
                    ? "attribution app_event name=" + eventName + " outcome=unsupported"
                    : "attribution app_event outcome=unsupported");
                return AttributionAppEventOutcome.Unsupported;
            }
            // Any exception from storage inside the core becomes StorageUnavailable instead of
            // propagating.
            try { return RaiseAppEventCore(eventName, campaignId); }
            catch (Exception)
            {
                SafeLog("attribution app_event name=" + eventName + " outcome=storage_unavailable");
                return AttributionAppEventOutcome.StorageUnavailable;
            }
        }

        private AttributionAppEventOutcome RaiseAppEventCore(string eventName, string campaignId)
        {
            // Creates the identity if needed; without one, nothing can be sent.
            RunFirstOpen();
            var identity = _store.ReadIdentity();
            if (identity == null) return AttributionAppEventOutcome.NoIdentity;
            // The current event is sent before any carried ones, and carried events are held back
            // while the current one is still pending.
            var current = RaiseCurrentAppEvent(eventName, campaignId, identity);
            // Carry-forward only once the CURRENT event has resolved — never behind a pending one.
            if (current != AttributionAppEventOutcome.PendingRetry)
            {
                try { DeliverCarriedAppEvents(identity); }
                catch (Exception) { /* Carry-over is best-effort; a held event waits for the next launch. */ }
            }
            return current;
        }

        /// <summary>
        /// Delivers OTHER local days' unconfirmed events (same immutable ids), bounded by
        /// <see cref="AttributionStore.WithinCarry"/>.
        /// Quick-first: a transport failure stops the drain for this launch.
        /// </summary>
        private void DeliverCarriedAppEvents(AttributionIdentity identity)
        {
            // Candidates are gathered under the lock and sent after it is released, so slow sends
            // do not block other slot updates.
            var carried = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, AttributionAppEvent>>();
            lock (_appEventsGate)
            {
                var slots = _store.ReadAppEventSlots(identity.InstallId);
                var today = DayKey(_now());
                foreach (var pair in slots)
                {
                    var slot = pair.Value;
                    if (slot == null || slot.Done) continue;
                    string day;
                    string logicalKey;
                    // A carried key encodes the original day and the logical key. Any other key is
                    // taken as-is, with its day read from slot.Day; a null day (once-per-install
                    // slots) is skipped.
                    if (!AttributionStore.TryParseCarriedSlotKey(pair.Key, out day, out logicalKey))
                    {
                        day = slot.Day;
                        logicalKey = pair.Key;
                    }
                    if (day == null || !AttributionStore.WithinCarry(day, today)) continue;
                    // Splits the logical key at its first bar: "shown|A" gives name "shown" and
                    // campaign "A", while "launch" gives campaign null.
                    var bar = logicalKey.IndexOf('|');
                    var name = bar < 0 ? logicalKey : logicalKey.Substring(0, bar);
                    var campaign = bar < 0 ? null : logicalKey.Substring(bar + 1);
                    // Entries whose stored id is not a v4 UUID, or whose event is no longer
                    // supported, are skipped and stay in storage.
                    if (!AttributionFormat.IsUuidV4(slot.EventId) || !AttributionAppEvent.IsSupported(name, campaign)) continue;
                    carried.Add(new System.Collections.Generic.KeyValuePair<string, AttributionAppEvent>(
                        pair.Key,
                        new AttributionAppEvent(slot.EventId, name, slot.OccurredAtClient, identity, _context, campaign)));
                }
            }
            // Ordered by slot key.
            carried.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            // Sends in ordinal slot-key order. Each terminal result marks its own slot done before
            // the next event is sent.
            foreach (var entry in carried)
            {
                // Single immediate send: the drain must not stall on one event's four-attempt schedule.
                var result = _api.SendAppEvent(entry.Value);
                SafeLog("attribution app_event name=" + entry.Value.EventName
                    + " event=" + AttributionFormat.Short(entry.Value.EventId)
                    + " attempt=1 outcome=" + result.Reason + Verdict(result));
                // The first non-terminal result ends the whole drain for this call.
                if (!result.Terminal) return; // Transport failure — the event stays staged for the next launch.
                MarkAppEventSlotDone(identity.InstallId, entry.Key, entry.Value.EventId);
            }
        }

        private AttributionAppEventOutcome RaiseCurrentAppEvent(string eventName, string campaignId, AttributionIdentity identity)
        {
            // The TryGetRules result is not checked here because RaiseAppEvent already confirmed
            // that the event is supported.
            AttributionEventDedup rule;
            bool campaignScoped;
            AttributionAppEvent.TryGetRules(eventName, out rule, out campaignScoped);
            AttributionAppEvent appEvent;
            string slotKey = null;
            // A per-occurrence event gets a fresh id on every call and no slot, so it is never
            // deduplicated or carried.
            if (rule == AttributionEventDedup.PerOccurrence)
            {
                appEvent = new AttributionAppEvent(_uuid(), eventName, _now(), identity, _context, campaignId);
            }
            else
            {
                // The campaign-scoped key keeps per-campaign frequency rules INDEPENDENT (a 30-day offer
                // on campaign A must not suppress campaign B's first eligible show). The plain key stays
                // the old-slot namespace, and existing old-format slots are the exact dedup truth for
                // their campaign — no migration needed.
                slotKey = rule == AttributionEventDedup.OncePerUtcDayPerCampaign ? eventName + "|" + campaignId : eventName;
                lock (_appEventsGate)
                {
                    var slots = _store.ReadAppEventSlots(identity.InstallId);
                    var today = DayKey(_now());
                    AttributionAppEventSlot slot;
                    slots.TryGetValue(slotKey, out slot);
                    // A slot with a null Day (once per install) always counts as today's, so once
                    // it is done it suppresses every later raise. A dated slot matches only the
                    // current UTC day.
                    var alignedToToday = slot != null && (slot.Day == null || string.Equals(slot.Day, today, StringComparison.Ordinal));
                    // A done slot for today means nothing is sent. An aligned slot that is not
                    // done is resent with its stored id and timestamp.
                    if (alignedToToday && slot.Done) return AttributionAppEventOutcome.Deduplicated;
                    if (!alignedToToday)
                    {
                        // UTC rollover starts a fresh attempt/backoff. Relabeling an old slot would make
                        // its stale NextAttemptAtUtc postpone the new UTC day's first send.
                        if (slot != null && !slot.Done && slot.Day != null)
                            slots[AttributionStore.CarriedSlotKey(slot.Day, slotKey)] = slot; // Never orphaned.
                        // The new slot gets a fresh id and the current time; its Day is null for
                        // OncePerInstall and today otherwise. For example, an unfinished slot from
                        // yesterday is first moved to yesterday's carried key, and then this slot
                        // replaces the plain key.
                        slot = new AttributionAppEventSlot(_uuid(), _now(), rule == AttributionEventDedup.OncePerInstall ? null : today, false);
                        slots[slotKey] = slot;
                        // The slot is written before sending, so a crash or PendingRetry later
                        // reuses the same id, and with it the same Idempotency-Key.
                        _store.WriteAppEventSlots(identity.InstallId, slots, today);
                    }
                    appEvent = new AttributionAppEvent(slot.EventId, eventName, slot.OccurredAtClient, identity, _context, campaignId);
                }
            }
            // Up to four sends with a backoff sleep after each of the first three.
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                var result = _api.SendAppEvent(appEvent);
                SafeLog("attribution app_event name=" + eventName
                    + " event=" + AttributionFormat.Short(appEvent.EventId)
                    + " attempt=" + attempt.ToString(CultureInfo.InvariantCulture)
                    + " outcome=" + result.Reason + Verdict(result));
                if (result.Terminal)
                {
                    // Transport success is delivered even when the ledger reports a semantic suppression.
                    if (slotKey != null) MarkAppEventSlotDone(identity.InstallId, slotKey, appEvent.EventId);
                    // Any terminal result other than Accepted is reported as PermanentFailure.
                    return result.Kind == AttributionDeliveryKind.Accepted
                        ? AttributionAppEventOutcome.Delivered
                        : AttributionAppEventOutcome.PermanentFailure;
                }
                if (attempt < 4) _sleep(RetryDelayMs(attempt, result.RetryAfterSeconds));
            }
            // On PendingRetry the slot stays undone, so a later raise on the same day, or a carry
            // on a later day, resends it.
            return AttributionAppEventOutcome.PendingRetry;
        }

        /// <summary>Marks the slot holding the event id the server accepted, not an inferred logical slot.</summary>
        private void MarkAppEventSlotDone(string installId, string slotKey, string eventId)
        {
            // DeliveredSlotKey finds the key that holds this event id; if none is found, nothing
            // is written. A failed write is only logged, so the event may be sent again later
            // under the same id.
            try
            {
                lock (_appEventsGate)
                {
                    var slots = _store.ReadAppEventSlots(installId);
                    var delivered = AttributionStore.DeliveredSlotKey(slots, slotKey, eventId);
                    if (delivered != null)
                    {
                        slots[delivered] = slots[delivered].AsDone();
                        _store.WriteAppEventSlots(installId, slots, DayKey(_now()));
                    }
                }
            }
            catch (Exception)
            {
                SafeLog("attribution app_event outcome=dedup_write_failed");
            }
        }

        private static string DayKey(DateTime value)
        {
            // Slot days therefore roll over at UTC midnight. A Local time is converted to UTC, and
            // an Unspecified time is treated as local by ToUniversalTime.
            return value.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private AttributionFirstOpenOutcome RunFirstOpenCore()
        {
            // With both flags off, the store is never touched. In capture mode the identity and
            // the pending event are each created only if absent; a null result from either write
            // ends as StorageUnavailable.
            if (!_captureEnabled && !_deliveryEnabled) return AttributionFirstOpenOutcome.Disabled;
            AttributionIdentity identity = null;
            AttributionFirstOpenEvent first = null;
            if (_captureEnabled)
            {
                identity = _store.ReadIdentity();
                NoteIdentityKind(identity);
                if (identity == null)
                    identity = _store.WriteIdentityIfAbsent(new AttributionIdentity(_uuid(), null));
                if (identity == null) return AttributionFirstOpenOutcome.StorageUnavailable;
                // A completion already recorded for this install short-circuits with Delivered,
                // and nothing is sent.
                if (_store.IsFirstOpenDone(identity.InstallId)) return AttributionFirstOpenOutcome.Delivered;
                first = _store.ReadPendingFirstOpen();
                if (first == null)
                    first = _store.WritePendingFirstOpenIfAbsent(new AttributionFirstOpenEvent(_uuid(), _now(), identity, _context));
                if (first == null) return AttributionFirstOpenOutcome.StorageUnavailable;
                // A pending event tied to a different install id (compared without case) is never
                // sent.
                if (!string.Equals(first.Identity.InstallId, identity.InstallId, StringComparison.OrdinalIgnoreCase))
                {
                    SafeLog("attribution first_open outcome=storage_mismatch");
                    return AttributionFirstOpenOutcome.StorageMismatch;
                }
                SafeLog("attribution first_open event=" + AttributionFormat.Short(first.EventId)
                    + " install=" + AttributionFormat.Short(identity.InstallId)
                    + " outcome=staged");
            }
            // In capture-only mode the event is staged but never sent.
            if (!_deliveryEnabled) return AttributionFirstOpenOutcome.Staged;
            // In delivery-only mode the coordinator relies on what an earlier capture stored; it
            // never creates an identity or an event.
            if (identity == null)
            {
                identity = _store.ReadIdentity();
                if (identity == null) return AttributionFirstOpenOutcome.StorageUnavailable;
                if (_store.IsFirstOpenDone(identity.InstallId)) return AttributionFirstOpenOutcome.Delivered;
                first = _store.ReadPendingFirstOpen();
            }
            if (first == null) return AttributionFirstOpenOutcome.StorageUnavailable;
            if (!string.Equals(first.Identity.InstallId, identity.InstallId, StringComparison.OrdinalIgnoreCase))
            {
                SafeLog("attribution first_open outcome=storage_mismatch");
                return AttributionFirstOpenOutcome.StorageMismatch;
            }

            // Four sends at most, with waits after attempts 1 to 3; without any server hint that
            // is about 5, 10 and 20 seconds, each with up to 25% jitter.
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                var result = _api.SendFirstOpen(first);
                SafeLog("attribution first_open event=" + AttributionFormat.Short(first.EventId)
                    + " install=" + AttributionFormat.Short(identity.InstallId)
                    + " attempt=" + attempt.ToString(CultureInfo.InvariantCulture)
                    + " outcome=" + result.Reason + Verdict(result));
                if (result.Terminal)
                {
                    // The terminal result is persisted so that later launches take the
                    // IsFirstOpenDone short-circuit.
                    _store.MarkFirstOpenTerminal(first, result, _now());
                    return result.Kind == AttributionDeliveryKind.Accepted
                        ? AttributionFirstOpenOutcome.Delivered
                        : AttributionFirstOpenOutcome.PermanentFailure;
                }
                if (attempt < 4) _sleep(RetryDelayMs(attempt, result.RetryAfterSeconds));
            }
            return AttributionFirstOpenOutcome.PendingRetry;
        }

        /// <summary>
        /// The base wait is 5·2^(attempt−1) seconds, capped at 900, plus up to 25% random jitter;
        /// it is then raised to any Retry-After, itself capped at 86,400 s. For example, attempt 3
        /// gives 20,000 ms, and a random value of 0.5 makes it 22,500 ms; a Retry-After of 60
        /// raises it to 60,000. The exponent cap of 8 keeps the shift small, and 86,400,000 ms
        /// still fits in an int.
        /// </summary>
        private int RetryDelayMs(int attempt, int retryAfterSeconds)
        {
            var exponent = Math.Min(Math.Max(attempt - 1, 0), 8);
            var baseSeconds = Math.Min(5 * (1 << exponent), 900);
            var delay = baseSeconds * 1000;
            var jitter = (int)(delay * 0.25 * Math.Max(0, Math.Min(1, _random())));
            var total = delay + jitter;
            if (retryAfterSeconds > 0) total = Math.Max(total, Math.Min(retryAfterSeconds, 86400) * 1000);
            return total;
        }

        private void SafeLog(string message)
        {
            // Logger exceptions are swallowed so that logging can never change an outcome.
            try { _log(message); }
            catch (Exception) { }
        }

        /// <summary>
        /// Appends attributed/duplicate only when the server included them; otherwise it returns an
        /// empty string.
        /// </summary>
        private static string Verdict(AttributionDelivery delivery)
        {
            var suffix = string.Empty;
            if (delivery.Attributed.HasValue) suffix += " attributed=" + (delivery.Attributed.Value ? "true" : "false");
            if (delivery.Duplicate.HasValue) suffix += " duplicate=" + (delivery.Duplicate.Value ? "true" : "false");
            return suffix;
        }

        private static double SecureRandomDouble()
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // Four random bytes read as a uint and divided by 2^32 give a value in [0, 1).
            return BitConverter.ToUInt32(bytes, 0) / 4294967296.0;
        }
    }
}
