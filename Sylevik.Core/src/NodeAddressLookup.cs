/*
 * Resolves a node host to IPv4 addresses by racing the system resolver against a second opinion;
 * in the live wiring that is one DNS-over-HTTPS address. Resolve gives the system resolver a head
 * start, then asks the second opinion, then waits out a ceiling. ResolveCapped starts both at once
 * and loops on their wait handles until a usable answer or the cap. SystemLookup runs the system
 * query on the thread pool, keeps only usable addresses, marks a non-empty reply with none usable
 * as a stub, and can pass a late reply to a callback. Results carry a source tag, an optional
 * Describe note and elapsed milliseconds; failures are thrown as NodeAddressException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// Узнаёт адрес узла. Первым спрашивается системный резолвер. DNS-over-HTTPS идёт в ход, когда системный
    /// ничего не дал, не ответил вовремя или вернул только заглушку.
    /// </summary>
    public static class NodeAddressLookup
    {
        /// <summary>Адрес дал системный резолвер.</summary>
        public const string SourceSystem = "system";
        /// <summary>Ответил только DNS-over-HTTPS: системный резолвер ничего не дал или вернул заглушку.</summary>
        public const string SourceDoh = "doh";

        /// <summary>Хост уже задан IPv4-литералом, спрашивать некого.</summary>
        public const string SourceLiteral = "literal";

        /// <summary>Сколько ждать системный резолвер, прежде чем спросить DNS-over-HTTPS.</summary>
        public const int SystemFirstLookMs = 3000;

        /// <summary>Общий потолок ожидания системного резолвера.</summary>
        public const int SystemCeilingMs = 15000;

        /// <summary>С потолком по умолчанию (<see cref="SystemCeilingMs"/>).</summary>
        public static NodeAddressResult Resolve(string host)
        {
            // The system resolver gets SystemFirstLookMs before DNS-over-HTTPS is asked, and
            // SystemCeilingMs in total.
            return Resolve(host, NetworkRoutes.ResolveServerAddresses, LiveSecondOpinion,
                SystemFirstLookMs, SystemCeilingMs);
        }

        /// <summary>Системный резолвер и DNS-over-HTTPS спрашиваются одновременно, ожидание ограничено
        /// <paramref name="capMs"/>.</summary>
        public static NodeAddressResult ResolveCapped(string host, int capMs)
        {
            return ResolveCapped(host, NetworkRoutes.ResolveServerAddresses, LiveSecondOpinion, capMs, null);
        }

        /// <summary>То же, но если системный резолвер ответил уже после того, как решение принято,
        /// <paramref name="lateSystem"/> получает его адреса.</summary>
        public static NodeAddressResult ResolveCapped(string host, int capMs, Action<IList<string>> lateSystem)
        {
            return ResolveCapped(host, NetworkRoutes.ResolveServerAddresses, LiveSecondOpinion, capMs, lateSystem);
        }

        public static NodeAddressResult ResolveCapped(string host, Func<string, IList<string>> system,
            Func<string, string> secondOpinion, int capMs)
        {
            return ResolveCapped(host, system, secondOpinion, capMs, null);
        }

        /// <summary>Общий спуск: системный резолвер и второй способ спрашиваются параллельно. Годный системный ответ
        /// побеждает. Годный ответ второго способа принимается, если системного ещё нет. По истечении
        /// <paramref name="capMs"/> или когда оба способа ответили без годного адреса, бросается
        /// <see cref="NodeAddressException"/>. <paramref name="lateSystem"/>, если задан, получает адреса
        /// системного резолвера, когда тот ответит.</summary>
        public static NodeAddressResult ResolveCapped(string host, Func<string, IList<string>> system,
            Func<string, string> secondOpinion, int capMs, Action<IList<string>> lateSystem)
        {
            if (string.IsNullOrEmpty(host))
            {
                // An empty string also throws ArgumentNullException, not only null.
                throw new ArgumentNullException("host");
            }

            string trimmedHost = host.Trim();
            // An IPv4 literal host is returned as is, with zero elapsed time and without passing
            // IsUsable.
            if (NetworkRoutes.IsIpv4Literal(trimmedHost))
            {
                return new NodeAddressResult(new List<string> { trimmedHost }, SourceLiteral, null, 0);
            }

            int cap = capMs < 0 ? 0 : capMs;
            int started = Environment.TickCount;
            SystemLookup lookup = new SystemLookup(trimmedHost, system);
            lookup.Start();
            // With no second opinion, the event starts already set and its box holds null. The
            // loop then treats it as answered with nothing usable.
            ManualResetEvent opinionDone = new ManualResetEvent(secondOpinion == null);
            // A one-element array lets the pool callback publish the string. The Volatile write
            // and read pair makes it visible to the waiting thread.
            string[] opinionBox = new string[1];
            if (secondOpinion != null)
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    string opinion = null;
                    try
                    {
                        opinion = secondOpinion.Invoke(trimmedHost);
                    }
                    catch (Exception)
                    {
                        // An exception from the second opinion counts as no answer; it does not
                        // end the resolve.
                        opinion = null;
                    }

                    Volatile.Write(ref opinionBox[0], opinion);
                    try
                    {
                        opinionDone.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                });
            }

            WaitHandle[] doneAny = new WaitHandle[] { lookup.Handle, opinionDone };
            while (true)
            {
                // A usable system answer is checked first on every pass, so it wins whenever both
                // are ready.
                if (lookup.Wait(0) && lookup.HasAddresses)
                {
                    return new NodeAddressResult(lookup.Addresses, SourceSystem, null,
                        Elapsed(started));
                }

                bool opinionReady = opinionDone.WaitOne(0);
                string opinionAddress = opinionReady
                    ? Volatile.Read(ref opinionBox[0])
                    : null;
                // The second opinion is used only if usable. The system note is attached only if
                // the system lookup has already finished.
                if (opinionReady && IsUsable(opinionAddress))
                {
                    NodeAddressResult result = new NodeAddressResult(
                        new List<string> { opinionAddress.Trim() }, SourceDoh,
                        lookup.Wait(0) ? lookup.Describe(Elapsed(started)) : null,
                        Elapsed(started));
                    // The system lookup may still be running. Its eventual usable addresses go to
                    // lateSystem, if one was given.
                    lookup.OnLate(lateSystem);
                    return result;
                }

                int left = cap - Elapsed(started);
                // The call fails once the cap is spent, or once both sides have finished with
                // nothing usable.
                if (left <= 0 || (lookup.Wait(0) && opinionReady))
                {
                    lookup.OnLate(lateSystem);
                    throw new NodeAddressException(trimmedHost, lookup.Describe(Elapsed(started)),
                        secondOpinion != null);
                }

                // Only the handle still pending is waited on. A signalled ManualResetEvent would
                // make WaitAny return at once and spin the loop. For example, a system stub at 200
                // ms leaves a wait on the opinion for up to the remaining cap.
                if (lookup.Wait(0))
                {
                    opinionDone.WaitOne(left);
                }
                else if (opinionReady)
                {
                    lookup.Wait(left);
                }
                else
                {
                    WaitHandle.WaitAny(doneAny, left);
                }
            }
        }

        /// <summary>Строка лога о том, что адрес дал DNS-over-HTTPS, с пояснением, что ответил системный резолвер.
        /// <c>null</c>, если адрес не от DNS-over-HTTPS или пояснения нет.</summary>
        public static string DohSourceLine(string host, TunnelAddressResolution resolved)
        {
            // The line is produced only for DNS-over-HTTPS answers that carry a system note.
            if (resolved == null || resolved.ServerSource != SourceDoh || string.IsNullOrEmpty(resolved.ServerSystemNote))
            {
                return null;
            }

            return "node_dns source=doh node=" + (host ?? string.Empty) + " system=" + resolved.ServerSystemNote;
        }

        private static string LiveSecondOpinion(string host)
        {
            // The resolver is called with null as its second argument, and the resulting address
            // is returned as a string.
            IPAddress address = DohResolver.Resolve(host, null);
            return address == null ? null : address.ToString();
        }

        /// <summary>Общий спуск с разными опросами и сроками: чистый, чтобы тесты не трогали сеть.</summary>
        public static NodeAddressResult Resolve(string host, Func<string, IList<string>> system,
            Func<string, string> secondOpinion, int firstLookMs, int ceilingMs)
        {
            if (string.IsNullOrEmpty(host))
            {
                throw new ArgumentNullException("host");
            }

            int started = Environment.TickCount;
            string trimmedHost = host.Trim();
            if (NetworkRoutes.IsIpv4Literal(trimmedHost))
            {
                return new NodeAddressResult(new List<string> { trimmedHost }, SourceLiteral, null, 0);
            }

            SystemLookup first = new SystemLookup(trimmedHost, system);
            first.Start();
            // If the system resolver gives usable addresses within the first look, the second
            // opinion is never asked.
            if (first.Wait(Math.Max(0, firstLookMs)) && first.HasAddresses)
            {
                return new NodeAddressResult(first.Addresses, SourceSystem, null, Elapsed(started));
            }

            string opinion = null;
            if (secondOpinion != null)
            {
                try
                {
                    // The second opinion runs synchronously on the calling thread while the system
                    // lookup keeps running in the background.
                    opinion = secondOpinion(trimmedHost);
                }
                catch (Exception)
                {
                    opinion = null;
                }
            }

            // The system lookup is checked again because it may have finished while the second
            // opinion ran. A usable system answer still wins.
            if (first.Wait(0) && first.HasAddresses)
            {
                return new NodeAddressResult(first.Addresses, SourceSystem, null, Elapsed(started));
            }

            if (IsUsable(opinion))
            {
                return new NodeAddressResult(new List<string> { opinion }, SourceDoh,
                    first.Describe(Elapsed(started)), Elapsed(started));
            }

            // Whatever is left of the ceiling goes to the system resolver. With a 15000 ceiling, a
            // 3000 first look and a 2000 ms second opinion, up to 10000 ms more.
            int waitMs = ceilingMs - Elapsed(started);
            if (first.Wait(waitMs > 0 ? waitMs : 0) && first.HasAddresses)
            {
                return new NodeAddressResult(first.Addresses, SourceSystem, null, Elapsed(started));
            }

            // The exception is told whether a second opinion was available. Its message uses
            // Describe to explain what the system resolver did.
            throw new NodeAddressException(trimmedHost, first.Describe(Elapsed(started)), secondOpinion != null);
        }

        private static int Elapsed(int started)
        {
            int ms = Environment.TickCount - started;
            return ms < 0 ? 0 : ms;
        }

        /// <summary>Годен ли адрес: IPv4-литерал, который <see cref="NodeReachProbe.IsUsableAddress"/> считает пригодным.</summary>
        public static bool IsUsable(string address)
        {
            IPAddress parsed;
            return NetworkRoutes.IsIpv4Literal(address)
                && IPAddress.TryParse(address.Trim(), out parsed)
                && NodeReachProbe.IsUsableAddress(parsed);
        }

        /// <summary>
        /// A null list gives an empty list. Entries are trimmed and de-duplicated, with their
        /// original order kept.
        /// </summary>
        private static List<string> UsableOnly(IList<string> addresses)
        {
            List<string> usable = new List<string>();
            if (addresses == null)
            {
                return usable;
            }

            foreach (string address in addresses)
            {
                if (IsUsable(address) && !usable.Contains(address.Trim()))
                {
                    usable.Add(address.Trim());
                }
            }

            return usable;
        }

        /// <summary>Один опрос системного резолвера в фоне. Из ответа остаются только годные адреса; ответ,
        /// в котором годных нет вовсе, считается заглушкой.</summary>
        private sealed class SystemLookup
        {
            private readonly string _host;
            private readonly Func<string, IList<string>> _resolve;
            private readonly ManualResetEvent _done = new ManualResetEvent(false);
            private readonly object _sync = new object();
            private IList<string> _addresses;
            private Exception _error;
            private bool _finished;
            private bool _stubOnly;
            private Action<IList<string>> _late;

            public SystemLookup(string host, Func<string, IList<string>> resolve)
            {
                _host = host;
                _resolve = resolve;
            }

            public void Start()
            {
                // A missing resolver finishes at once with an error, so Wait returns true
                // immediately and Describe reports that error.
                if (_resolve == null)
                {
                    Finish(null, new NetworkRoutesException("системный резолвер не задан"));
                    return;
                }

                ThreadPool.QueueUserWorkItem(delegate
                {
                    IList<string> answered = null;
                    Exception error = null;
                    try
                    {
                        answered = _resolve(_host);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }

                    Finish(answered, error);
                });
            }

            private void Finish(IList<string> addresses, Exception error)
            {
                List<string> usable = UsableOnly(addresses);
                Action<IList<string>> late;
                lock (_sync)
                {
                    _addresses = usable;
                    // Marks a stub: a reply that listed entries but had none usable. A null or
                    // empty reply is not a stub.
                    _stubOnly = usable.Count == 0 && addresses != null && addresses.Count > 0;
                    _error = error;
                    _finished = true;
                    // The pending late callback is taken and cleared under the lock, so it is
                    // delivered at most once, and outside the lock.
                    late = _late;
                    _late = null;
                }

                try
                {
                    _done.Set();
                }
                catch (ObjectDisposedException)
                {
                }

                Deliver(late, usable);
            }

            /// <summary>Передаёт <paramref name="late"/> годные адреса опроса: сразу, если опрос уже завершён,
            /// иначе из фонового потока, когда он завершится.</summary>
            public void OnLate(Action<IList<string>> late)
            {
                if (late == null)
                {
                    return;
                }

                IList<string> usable;
                lock (_sync)
                {
                    // The finished check and the callback hand-off share the lock with Finish. A
                    // callback is therefore either stored for Finish or delivered here, and never
                    // lost between them.
                    if (!_finished)
                    {
                        // Only the last callback stored before the lookup finishes is kept.
                        _late = late;
                        return;
                    }

                    usable = _addresses;
                }

                Deliver(late, usable);
            }

            private static void Deliver(Action<IList<string>> late, IList<string> usable)
            {
                // Nothing usable means the callback is not called. Its exceptions are swallowed,
                // and it receives a copy of the addresses.
                if (late == null || usable == null || usable.Count == 0)
                {
                    return;
                }

                try
                {
                    late(new List<string>(usable));
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Negative timeouts are clamped to zero, because WaitOne(-1) would wait forever.
            /// </summary>
            public bool Wait(int timeoutMs) { return _done.WaitOne(timeoutMs < 0 ? 0 : timeoutMs); }

            public WaitHandle Handle
            {
                get { return _done; }
            }

            /// <summary>Опрос завершён и дал хотя бы один годный адрес.</summary>
            public bool HasAddresses
            {
                get
                {
                    lock (_sync)
                    {
                        return _finished && _addresses != null && _addresses.Count > 0;
                    }
                }
            }

            public IList<string> Addresses
            {
                get
                {
                    lock (_sync)
                    {
                        return _addresses;
                    }
                }
            }

            public string Describe(int elapsedMs)
            {
                lock (_sync)
                {
                    // Checks run in order: unfinished, stub, finished without error, then the
                    // error text.
                    if (!_finished)
                    {
                        // Whole seconds by integer division; 2999 ms reads as 2.
                        return "системный DNS не ответил за " + (elapsedMs / 1000).ToString(CultureInfo.InvariantCulture) + " с";
                    }

                    if (_stubOnly)
                    {
                        return "системный DNS ответил заглушкой фильтра";
                    }

                    if (_error == null)
                    {
                        return "системный DNS не дал IPv4-адреса";
                    }

                    string message = _error.Message ?? string.Empty;
                    // Strips the known prefix from the error message so the host is not repeated
                    // in the note.
                    string prefix = "Не удалось определить адрес сервера " + _host + ": ";
                    return message.StartsWith(prefix, StringComparison.Ordinal) ? message.Substring(prefix.Length) : message;
                }
            }
        }
    }
}
