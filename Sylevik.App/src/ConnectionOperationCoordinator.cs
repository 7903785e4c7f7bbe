using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sylevik.App
{
    // One generation for a foreground Connect/Disconnect. Blocking work is serialised
    // off the WinForms thread, and UI publication is discarded unless its generation is still
    // current. Disconnect advances the generation, so the in-flight Connect can only clean up
    // its own partial resources; it cannot mark the user connected behind the Disconnect.
    internal sealed class ConnectionOperationCoordinator
    {
        private readonly object _gate = new object();
        /// <summary>
        /// An already-completed tail lets the first queued item start immediately.
        /// </summary>
        private Task _tail = Task.FromResult(true);
        private int _epoch;
        // Set by a terminal Advance: from then on nothing publishes or acquires.
        private bool _terminal;

        public int Epoch
        {
            get { lock (_gate) { return _epoch; } }
        }

        // The epoch whose Connect last acquired the queue.
        private int _owner;

        // The managed thread currently running queued work, or 0.
        private int _executorThread;

        public int Owner
        {
            get { lock (_gate) { return _owner; } }
        }

        public bool IsExecuting
        {
            // True only on the thread running queued work right now, so code can tell whether it
            // is already inside the queue.
            get { return Volatile.Read(ref _executorThread) == Thread.CurrentThread.ManagedThreadId; }
        }

        /// <summary>
        /// Each call invalidates every earlier epoch. Terminal is sticky once set.
        /// </summary>
        public int Advance(bool terminal = false)
        {
            lock (_gate)
            {
                _terminal |= terminal;
                return ++_epoch;
            }
        }

        public bool IsCurrent(int epoch)
        {
            lock (_gate)
            {
                return !_terminal && epoch == _epoch;
            }
        }

        public void PostIfCurrent(int epoch, Action<Action> post, Action action)
        {
            // The epoch is tested when the posted delegate runs, not when it is posted. The test
            // is not held across action, so an Advance can still slip between them;
            // PublishIfCurrent closes that gap.
            post(delegate { if (IsCurrent(epoch)) { action(); } });
        }

        // Test the epoch and run the UI publication under the same lock Advance uses.
        public bool PublishIfCurrent(int epoch, Action action)
        {
            lock (_gate)
            {
                if (_terminal || epoch != _epoch)
                {
                    return false;
                }
                // The action runs under the lock Advance takes, so it must not block or wait on a
                // thread that needs this coordinator.
                action();
                return true;
            }
        }

        public Task<bool> AcquireAsync(int epoch, Action action)
        {
            return Enqueue(epoch, acquire: true, cleanup: false, action: delegate
            {
                action();
                return true;
            }, skipped: false);
        }

        public Task<bool> RunAsync(int owner, Action action, bool cleanup = false)
        {
            return Enqueue(owner, acquire: false, cleanup: cleanup, action: delegate
            {
                action();
                return true;
            }, skipped: false);
        }

        public Task<T> RunAsync<T>(int owner, Func<T> action, T skipped, bool cleanup = false)
        {
            return Enqueue(owner, acquire: false, cleanup: cleanup, action: action, skipped: skipped);
        }

        private Task<T> Enqueue<T>(int epoch, bool acquire, bool cleanup, Func<T> action, T skipped)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            lock (_gate)
            {
                // Each item continues the previous one, so work runs one at a time in enqueue
                // order. Continuation option None also runs after a faulted predecessor, so one
                // throwing action does not stall the queue; its own task faults. Allowed is
                // evaluated when the item runs, not when it is queued.
                Task<T> next = _tail.ContinueWith(delegate
                {
                    if (!Allowed(epoch, acquire, cleanup))
                    {
                        return skipped;
                    }
                    Volatile.Write(ref _executorThread, Thread.CurrentThread.ManagedThreadId);
                    try
                    {
                        return action();
                    }
                    finally
                    {
                        Volatile.Write(ref _executorThread, 0);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                _tail = next;
                return next;
            }
        }

        private bool Allowed(int epoch, bool acquire, bool cleanup)
        {
            lock (_gate)
            {
                if (acquire)
                {
                    // Connect acquires only while its generation is still current.
                    if (_terminal || epoch != _epoch)
                    {
                        return false;
                    }
                    // Acquiring moves ownership. The previous owner's queued work, cleanup
                    // included, is skipped from then on.
                    _owner = epoch;
                    return true;
                }
                // Only the owner's work runs; ordinary work also needs a current generation,
                // owner-scoped cleanup does not.
                if (_owner != epoch)
                {
                    return false;
                }
                // Cleanup for the owner still runs after Advance or a terminal Advance, so a
                // superseded Connect can release its partial resources.
                return cleanup || (!_terminal && epoch == _epoch);
            }
        }
    }
}
