/*
 * Collects DNS answers for one connection attempt and keeps what it learns until the attempt ends.
 * Resolve starts the probe-host lookup and each service-host lookup on the thread pool, stores one
 * Answer per key in _answers, and waits on their events against a single shared deadline.
 * ProbeHostIps, ProbeHostFailure and ServiceIpsOf read those answers afterwards. A node address
 * comes from a pin set by NoteMoved, else from the fast-check round, else from a caller-supplied
 * lookup in StepNode. Found addresses go into per-host samples, kept separately for system and
 * DNS-over-HTTPS answers, and move hints hold a one-shot pair that MoveBackFor consumes. Every
 * dictionary is guarded by the single _sync lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// Адреса одной попытки подключения: хост точки проверки и запасные хосты спрашиваются все сразу,
    /// а узнанные адреса помнятся до конца попытки.
    /// </summary>
    public sealed class AttemptAddresses
    {
        /// <summary>
        /// Live passes this to Resolve as the budget for the whole call. All lookups share it; it
        /// is not a per-host limit.
        /// </summary>
        public const int ServiceCapMs = 5000;

        public const int NodeCapMs = 5000;

        /// <summary>
        /// FromFastCheck picks SourceFastCheckDoh when the round says the address came from its
        /// second opinion. IsDohAnswer treats that tag like NodeAddressLookup.SourceDoh.
        /// </summary>
        public const string SourceFastCheck = "fast_check";
        public const string SourceFastCheckDoh = "fast_check_doh";

        private readonly Func<string, IList<string>> _probeHostLookup;
        private readonly Func<string, IList<string>> _serviceLookup;
        private readonly int _capMs;
        /// <summary>
        /// The probe host's answer is stored in the same dictionary as service hosts, but under
        /// this key. It stays apart from any host name that does not begin with that control
        /// character.
        /// </summary>
        private const string ProbeKey = "\u0001probe";
        private readonly object _sync = new object();
        /// <summary>
        /// Ask never replaces an entry. A host asked twice in one attempt, or in two Resolve calls,
        /// keeps the first Answer and is not looked up again.
        /// </summary>
        private readonly Dictionary<string, Answer> _answers =
            new Dictionary<string, Answer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pins are keyed by trimmed host name, and a later NoteMoved for the same host overwrites
        /// the earlier pin.
        /// </summary>
        private readonly Dictionary<string, Pin> _moved =
            new Dictionary<string, Pin>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Addresses remembered per trimmed host from system answers. _knownDoh holds the
        /// DNS-over-HTTPS ones, so the two kinds never overwrite each other.
        /// </summary>
        private readonly Dictionary<string, List<string>> _known =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<string>> _knownDoh =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a trimmed host to a (hint address, previous address) pair. MoveBackFor removes the
        /// pair on its first match.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<string, string>> _moveHints =
            new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <param name="probeHostLookup">Как резолвить хост точки проверки.</param>
        /// <param name="serviceLookup">Как резолвить запасные хосты.</param>
        /// <param name="capMs">Общий потолок ожидания всех ответов.</param>
        public AttemptAddresses(Func<string, IList<string>> probeHostLookup,
            Func<string, IList<string>> serviceLookup, int capMs)
        {
            _probeHostLookup = probeHostLookup;
            _serviceLookup = serviceLookup;
            // A negative cap becomes zero. Resolve then only polls each event with WaitOne(0) and
            // returns without blocking on lookups still running.
            _capMs = capMs < 0 ? 0 : capMs;
        }

        /// <summary>Живые резолверы: точка проверки через <see cref="NodeAddressLookup"/>, запасные хосты через
        /// системный резолвер.</summary>
        public static AttemptAddresses Live()
        {
            return new AttemptAddresses(
                host => NodeAddressLookup.Resolve(host).Ips,
                NetworkRoutes.ResolveServerAddresses,
                ServiceCapMs);
        }

        /// <summary>Спрашивает хост точки проверки и запасные хосты параллельно и ждёт их ответов не дольше
        /// общего потолка.</summary>
        /// <returns>Сколько миллисекунд заняло ожидание.</returns>
        public int Resolve(string probeHost, IEnumerable<string> serviceHosts)
        {
            // The same start tick drives every per-answer wait below and the value returned.
            int started = Environment.TickCount;
            List<Answer> waits = new List<Answer>();
            // The list holds only answers created by this call. Hosts already asked earlier in the
            // attempt are not waited on again.
            Ask(probeHost, _probeHostLookup, waits, true);
            if (serviceHosts != null)
            {
                foreach (string host in serviceHosts)
                {
                    Ask(host, _serviceLookup, waits, false);
                }
            }

            // Each wait gets whatever remains of the shared cap, so the total stays near the cap
            // however many hosts there are. For example, with a cap of 5000 and a first answer
            // after 1200 ms, the second wait gets at most 3800 ms; once the cap is spent, the
            // remaining events are only polled.
            foreach (Answer answer in waits)
            {
                int left = _capMs - Elapsed(started);
                answer.Done.WaitOne(left > 0 ? left : 0);
            }

            return Elapsed(started);
        }

        /// <summary>Адреса точки проверки; пусто, если их нет.</summary>
        public IList<string> ProbeHostIps
        {
            get { return IpsOf(ProbeKey); }
        }

        /// <summary>Почему адреса точки проверки нет: <c>null</c>, если адрес есть или точку не спрашивали;
        /// имя <see cref="TimeoutException"/>, если опрос не завершился; иначе имя типа ошибки опроса.</summary>
        public string ProbeHostFailure
        {
            get
            {
                lock (_sync)
                {
                    Answer answer;
                    // Returns null when the probe was never asked, for example with an empty host,
                    // or when it has at least one address.
                    if (!_answers.TryGetValue(ProbeKey, out answer) || answer.Ips.Count > 0)
                    {
                        return null;
                    }

                    // The answer exists but Finish has not run yet, so the shared cap ran out
                    // before the lookup returned.
                    if (!answer.Finished)
                    {
                        return typeof(TimeoutException).Name;
                    }

                    // The lookup finished with no addresses and no exception, for instance it
                    // returned null or an empty list. The NetworkRoutesException type name is
                    // reported in that case.
                    return answer.ErrorType ?? typeof(NetworkRoutesException).Name;
                }
            }
        }

        /// <summary>Адреса запасного хоста, узнанные в этой попытке.</summary>
        /// <exception cref="NetworkRoutesException">Хост не спрашивали, резолвер отказал или не ответил.</exception>
        public IList<string> ServiceIpsOf(string host)
        {
            Answer answer;
            lock (_sync)
            {
                // A null host is looked up as an empty string, which Ask never stores, so null and
                // empty hosts end in the "not asked" exception.
                _answers.TryGetValue(host ?? string.Empty, out answer);
            }

            if (answer == null)
            {
                throw new NetworkRoutesException("хост " + host + " в этой попытке не спрашивали");
            }

            // The lock is taken again because a pool thread may still be writing the answer in
            // Finish.
            lock (_sync)
            {
                if (answer.Ips.Count > 0)
                {
                    // A copy is handed out so callers cannot alter the stored answer.
                    return new List<string>(answer.Ips);
                }

                // With no error text, the answer is either unfinished or finished empty, and both
                // are reported as no reply within the cap. The seconds come from integer division:
                // 5000 ms gives 5, 1500 ms gives 1.
                string reason = answer.Error
                    ?? "резолвер не ответил за "
                        + (_capMs / 1000).ToString(CultureInfo.InvariantCulture) + " с";
                throw new NetworkRoutesException(reason);
            }
        }

        private IList<string> IpsOf(string key)
        {
            lock (_sync)
            {
                Answer answer;
                return _answers.TryGetValue(key, out answer)
                    ? new List<string>(answer.Ips)
                    : new List<string>();
            }
        }

        /// <param name="probe">Точка проверки: ответ хранится под ключом <c>ProbeKey</c>.</param>
        private void Ask(string host, Func<string, IList<string>> lookup, List<Answer> waits, bool probe)
        {
            // A missing host is skipped with nothing stored, which is why ProbeHostFailure returns
            // null for an absent probe host.
            if (string.IsNullOrEmpty(host))
            {
                return;
            }

            // Service hosts are keyed as given, untrimmed. The case-insensitive comparer still
            // merges "Host" and "host".
            string key = probe ? ProbeKey : host;
            Answer answer;
            lock (_sync)
            {
                // The entry is created under the lock before the lookup starts, so two threads
                // asking the same host cannot both start a lookup.
                if (_answers.ContainsKey(key))
                {
                    return;
                }

                answer = new Answer();
                _answers[key] = answer;
            }

            // The answer is added to the wait list before the null-lookup check. A missing
            // resolver then finishes at once with an error and is not waited on.
            waits.Add(answer);
            if (lookup == null)
            {
                Finish(answer, null, new NetworkRoutesException("резолвер не задан"));
                return;
            }

            // The lookup runs on the thread pool, and any exception it throws is captured. Finish
            // therefore still runs and sets the event.
            ThreadPool.QueueUserWorkItem(delegate
            {
                IList<string> ips = null;
                Exception error = null;
                try
                {
                    ips = lookup(host);
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                Finish(answer, ips, error);
            });
        }

        private void Finish(Answer answer, IList<string> ips, Exception error)
        {
            lock (_sync)
            {
                // The reply is copied, and a null reply becomes an empty list, so readers never
                // see null Ips.
                answer.Ips = ips == null ? new List<string>() : new List<string>(ips);
                answer.Error = error == null ? null : error.Message;
                answer.ErrorType = error == null ? null : error.GetType().Name;
                // Finished is set inside the lock before the event is signalled. A reader woken by
                // Done therefore always sees the final fields.
                answer.Finished = true;
            }

            try
            {
                answer.Done.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>Адрес узла в этой попытке: закреплённый переездом, иначе найденный при быстрой проверке.</summary>
        public NodeAddressResult NodeFor(FastCheckRound round, VlessLink link)
        {
            if (link == null)
            {
                return null;
            }

            // A pin wins unless ProvenOnFrom shows the old address still works in this round;
            // otherwise the fast-check address is used.
            return PinnedFor(round, link) ?? FromFastCheck(round, link);
        }

        private NodeAddressResult PinnedFor(FastCheckRound round, VlessLink link)
        {
            Pin pin;
            lock (_sync)
            {
                if (!_moved.TryGetValue((link.Host ?? string.Empty).Trim(), out pin))
                {
                    return null;
                }
            }

            // When the round reached the node on the very address the pin moved away from, the pin
            // is ignored so the fast-check result can be used.
            if (ProvenOnFrom(round, link, pin))
            {
                return null;
            }

            // The result gets a fresh copy of the pinned list, with no system note and zero
            // elapsed time.
            return new NodeAddressResult(new List<string>(pin.Result.Ips), pin.Result.Source, null, 0);
        }

        private static bool ProvenOnFrom(FastCheckRound round, VlessLink link, Pin pin)
        {
            if (round == null)
            {
                return false;
            }

            string from = pin.From;
            // Without a previous address or an entry key, or when this link has the same node key
            // the pin was made for, the pin is never set aside.
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(pin.EntryKey)
                || string.Equals(FailoverPolicy.NodeKey(link), pin.EntryKey, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The pin is set aside only when the round's selected address for the link, trimmed,
            // equals the pin's previous address and the link's mark is Ok.
            string probed = round.AddressOf(link);
            return probed != null
                && string.Equals(probed.Trim(), from, StringComparison.OrdinalIgnoreCase)
                && round.MarkOf(link) == ReachMark.Ok;
        }

        /// <summary>Адрес узла для шага подключения: закреплённый, из быстрой проверки или, если нет ни того, ни
        /// другого, через <paramref name="lookup"/>. Найденный адрес запоминается.</summary>
        public NodeAddressResult StepNode(FastCheckRound round, VlessLink link,
            Func<string, NodeAddressResult> lookup)
        {
            if (link == null)
            {
                return null;
            }

            NodeAddressResult pinned = PinnedFor(round, link);
            if (pinned != null)
            {
                return pinned;
            }

            NodeAddressResult resolved = FromFastCheck(round, link);
            if (resolved == null && lookup != null)
            {
                // The caller's lookup gets link.Host untrimmed, and any exception it throws
                // propagates to the caller of StepNode.
                resolved = lookup(link.Host);
            }

            if (resolved != null)
            {
                // Only fast-check or lookup results are remembered, never pinned ones. With
                // replace false, the first sample stored for a host stays, and DNS-over-HTTPS
                // results go to the separate DoH samples.
                Remember(link.Host, resolved.Ips, false, IsDohAnswer(resolved));
            }

            return resolved;
        }

        private static bool IsDohAnswer(NodeAddressResult node)
        {
            return node != null
                && (string.Equals(node.Source, NodeAddressLookup.SourceDoh, StringComparison.Ordinal)
                    || string.Equals(node.Source, SourceFastCheckDoh, StringComparison.Ordinal));
        }

        /// <summary>Запомненные адреса хоста; пусто, если хоста нет.</summary>
        public IList<string> KnownFor(string host)
        {
            return Copy(_known, host);
        }

        /// <summary>То же самое, но для адресов, полученных через DNS-over-HTTPS.</summary>
        public IList<string> KnownDohFor(string host)
        {
            return Copy(_knownDoh, host);
        }

        /// <summary>
        /// Hosts are matched trimmed. A copy is returned so the stored sample cannot be changed
        /// from outside.
        /// </summary>
        private List<string> Copy(Dictionary<string, List<string>> samples, string host)
        {
            lock (_sync)
            {
                List<string> value;
                return host != null && samples.TryGetValue(host.Trim(), out value)
                    ? new List<string>(value)
                    : new List<string>();
            }
        }

        public void NoteKnown(string host, IList<string> ips)
        {
            Remember(host, ips, true, false);
        }

        public void NoteKnownDoh(string host, IList<string> ips)
        {
            Remember(host, ips, true, true);
        }

        /// <summary>Обработчик запоздалого ответа системного резолвера: дополняет запомненные адреса хоста.</summary>
        public Action<IList<string>> LateStepSystem(string host)
        {
            // The returned handler only fills a host that has no system sample yet. A late reply
            // never replaces an earlier one.
            return ips => Remember(host, ips, false, false);
        }

        private void Remember(string host, IList<string> ips, bool replace, bool doh)
        {
            if (string.IsNullOrEmpty(host) || ips == null)
            {
                return;
            }

            // Keeps only usable addresses, trimmed and de-duplicated in their original order.
            List<string> usable = new List<string>();
            foreach (string ip in ips)
            {
                if (NodeAddressLookup.IsUsable(ip) && !usable.Contains(ip.Trim()))
                {
                    usable.Add(ip.Trim());
                }
            }

            // If nothing is usable, the call stores nothing and leaves any existing sample as it
            // was.
            if (usable.Count == 0)
            {
                return;
            }

            Dictionary<string, List<string>> samples = doh ? _knownDoh : _known;
            lock (_sync)
            {
                // NoteKnown and NoteKnownDoh pass replace as true and overwrite. StepNode and
                // LateStepSystem pass false and only fill an empty slot.
                if (replace || !samples.ContainsKey(host.Trim()))
                {
                    samples[host.Trim()] = usable;
                }
            }
        }

        public TunnelAddressResolution ApplyMoveHint(TunnelAddressResolution resolved, string host, string hint,
            NodeAddressMoveGuard moveGuard, int now, out bool changed)
        {
            TunnelAddressResolution preferred = NodeAddressDrift.PreferMovedAddress(resolved, hint, out changed);
            // A null guard gives a null previous address, which NoteMoveHint rejects, so no hint
            // is recorded. The preferred resolution is returned either way.
            NoteMoveHint(host, hint, moveGuard == null ? null : moveGuard.MovedFrom(host, now));
            return preferred;
        }

        /// <summary>Закрепляет за хостом адреса, на которые узел переехал.</summary>
        public void NoteMoved(string host, IList<string> ips, string source, string from, string entryKey)
        {
            if (string.IsNullOrEmpty(host) || ips == null)
            {
                return;
            }

            List<string> usable = new List<string>();
            foreach (string ip in ips)
            {
                if (NodeAddressLookup.IsUsable(ip) && !usable.Contains(ip.Trim()))
                {
                    usable.Add(ip.Trim());
                }
            }

            if (usable.Count == 0)
            {
                return;
            }

            // The source defaults to the system tag. An unusable previous address is stored as
            // null, which makes ProvenOnFrom keep this pin.
            Pin pin = new Pin
            {
                Result = new NodeAddressResult(usable, source ?? NodeAddressLookup.SourceSystem, null, 0),
                From = NodeAddressLookup.IsUsable(from) ? from.Trim() : null,
                EntryKey = string.IsNullOrEmpty(entryKey) ? null : entryKey
            };
            lock (_sync)
            {
                _moved[host.Trim()] = pin;
            }
        }

        /// <summary>Запоминает, что хост перенесён с адреса <paramref name="from"/> на <paramref name="hint"/>.</summary>
        public void NoteMoveHint(string host, string hint, string from)
        {
            // A hint is kept only when both addresses are usable and differ. A hint equal to the
            // previous address means no move.
            if (string.IsNullOrEmpty(host) || !NodeAddressLookup.IsUsable(hint) || !NodeAddressLookup.IsUsable(from)
                || string.Equals(hint.Trim(), from.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            lock (_sync)
            {
                _moveHints[host.Trim()] = new KeyValuePair<string, string>(hint.Trim(), from.Trim());
            }
        }

        /// <summary>Прежний адрес хоста, если попытка шла на адрес из подсказки о переезде; подсказка при этом
        /// снимается. <c>null</c>, если подсказки нет или набран другой адрес.</summary>
        public string MoveBackFor(string host, string dialed)
        {
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(dialed))
            {
                return null;
            }

            lock (_sync)
            {
                KeyValuePair<string, string> hint;
                // The dialed address must equal the hint address, ignoring case after trimming.
                // Any other address leaves the hint in place.
                if (!_moveHints.TryGetValue(host.Trim(), out hint)
                    || !string.Equals(hint.Key, dialed.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // The hint is removed when it is read, so a second call for the same host returns
                // null.
                _moveHints.Remove(host.Trim());
                return hint.Value;
            }
        }

        /// <summary>Адреса узла, найденные при быстрой проверке; <c>null</c>, если годного адреса нет.</summary>
        public static NodeAddressResult FromFastCheck(FastCheckRound round, VlessLink link)
        {
            if (round == null || link == null)
            {
                return null;
            }

            string selected = round.AddressOf(link);
            if (!NodeAddressLookup.IsUsable(selected))
            {
                return null;
            }

            // The round's selected address comes first, followed by the link's other usable
            // addresses with duplicates dropped.
            List<string> ips = new List<string> { selected };
            foreach (string ip in round.AddressesOf(link))
            {
                if (NodeAddressLookup.IsUsable(ip) && !ips.Contains(ip))
                {
                    ips.Add(ip);
                }
            }

            return new NodeAddressResult(ips,
                round.FromSecondOpinion(link) ? SourceFastCheckDoh : SourceFastCheck,
                null, 0);
        }

        private static int Elapsed(int started)
        {
            // A negative difference between tick counts counts as zero elapsed time.
            int ms = Environment.TickCount - started;
            return ms < 0 ? 0 : ms;
        }

        private sealed class Pin
        {
            public NodeAddressResult Result;
            public string From;
            public string EntryKey;
        }

        /// <summary>
        /// Ips starts empty, so an unfinished answer reads as having no addresses. Done is set only
        /// by Finish.
        /// </summary>
        private sealed class Answer
        {
            public IList<string> Ips = new List<string>();
            public string Error;
            public string ErrorType;
            public bool Finished;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
        }
    }
}
