using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.App
{
    // The device identifier can take a while to read. This resolves it outside the lock and
    // hands the waiting continuations back to the caller once it completes.
    internal sealed class DeviceIdResolution
    {
        // Written at the apply entry, so a stall shows as this line with no resolved line after it.
        public const string StallWhere = "hwid_apply";

        private readonly object _gate = new object();
        private readonly List<Action> _waiters = new List<Action>();
        private bool _running;

        // A continuation arriving while one is in flight simply waits for it.
        public bool Begin(Action continuation)
        {
            lock (_gate)
            {
                // A null continuation is allowed; it just joins or starts a run.
                if (continuation != null)
                {
                    _waiters.Add(continuation);
                }
                // Only the caller that gets true resolves the identifier, and it must call
                // Complete or later callers wait forever.
                if (_running)
                {
                    return false;
                }
                _running = true;
                return true;
            }
        }

        public Action[] Complete(bool success)
        {
            lock (_gate)
            {
                // On failure the waiters are dropped rather than run. Either way the list is
                // cleared, so the next Begin starts a fresh run.
                Action[] waiters = success ? _waiters.ToArray() : new Action[0];
                _waiters.Clear();
                _running = false;
                return waiters;
            }
        }

        public static string ResolvedLine(int ms, bool resolved)
        {
            // Example: ms -5 with resolved false gives "hwid_resolved ms=0 fail=1".
            return "hwid_resolved ms=" + Math.Max(0, ms).ToString(CultureInfo.InvariantCulture)
                + (resolved ? string.Empty : " fail=1");
        }
    }
}
