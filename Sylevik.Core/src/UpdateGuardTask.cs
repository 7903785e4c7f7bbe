/*
 * Removes a scheduled task through late-bound COM calls and classifies the result as removed,
 * absent or failed for one log line. UpdateGuardRemoval decides when that removal runs. It is
 * armed at guard start or by evidence, and deferred on timer ticks while setup is running. It can
 * also be forced before exit within a time cap. Every path goes through one flight claim, so each
 * instance makes at most one removal attempt.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Sylevik.Core
{
    public static class UpdateGuardTask
    {
        public const string TaskName = "SylevikUpdateGuard";
        public const string Argument = "--update-guard";

        private const int TaskNotFoundHr = unchecked((int)0x80070002);
        private const int TaskPathNotFoundHr = unchecked((int)0x80070003);

        public static readonly Guid TaskSchedulerClsid = new Guid("0f87369f-a4e5-4cfc-bd3e-73e6154572dd");

        public static readonly TimeSpan HandoffFreshnessSlack = TimeSpan.FromSeconds(2);

        public static bool HasFreshEvidence(string phasesText, DateTime mtimeUtc, DateTime nowUtc)
        {
            return InstallPhases.HasFreshEvidence(phasesText, mtimeUtc, nowUtc);
        }

        public static bool RegisteredByAttempt(
            InstallPhases phases, DateTime mtimeUtc, DateTime launchedUtc, string targetVersion)
        {
            if (phases == null || !phases.Readable)
            {
                return false;
            }

            // A phases file written up to 2 seconds before launchedUtc still counts; anything
            // older is treated as left from an earlier attempt.
            if (mtimeUtc - launchedUtc < -HandoffFreshnessSlack)
            {
                return false;
            }

            if (!string.Equals(phases.Guard, "registered", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                // Only an exact version match counts; an unparsable version gives false instead of
                // throwing.
                return UpdateChecker.CompareSemver(phases.Ver, targetVersion) == 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public static bool IsTaskNotFound(int hresult)
        {
            return hresult == TaskNotFoundHr
                || hresult == TaskPathNotFoundHr;
        }

        public static string ResultLine(UpdateGuardRemoveResult result, int afterSeconds, string by)
        {
            switch (result.Kind)
            {
                case UpdateGuardRemoveKind.Removed:
                    return "update_guard removed after_s="
                        + Math.Max(0, afterSeconds).ToString(CultureInfo.InvariantCulture)
                        + " by=" + by;
                case UpdateGuardRemoveKind.Absent:
                    return "update_guard absent";
                default:
                    return "update_guard delete_fail "
                        + (string.IsNullOrEmpty(result.Detail) ? "unknown" : result.Detail);
            }
        }

        /// <summary>
        /// Each COM step has its own try block, so the failure detail names the step that failed.
        /// </summary>
        public static UpdateGuardRemoveResult RemoveIfPresent()
        {
            object service;
            try
            {
                // The Task Scheduler coclass exists only on Windows; elsewhere activating it
                // aborts the runtime instead of throwing, so the step fails here first.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    throw new PlatformNotSupportedException();
                }

                Type type = Type.GetTypeFromCLSID(TaskSchedulerClsid, throwOnError: true);
                service = Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                return UpdateGuardRemoveResult.Failed(FailDetail(ex, "CoCreateInstance"));
            }

            try
            {
                Invoke(service, "Connect", new object[]
                    { Type.Missing, Type.Missing, Type.Missing, Type.Missing });
            }
            catch (Exception ex)
            {
                return UpdateGuardRemoveResult.Failed(FailDetail(ex, "Connect"));
            }

            object root;
            try
            {
                root = Invoke(service, "GetFolder", new object[] { @"\" });
            }
            catch (Exception ex)
            {
                return UpdateGuardRemoveResult.Failed(FailDetail(ex, "GetFolder"));
            }

            // Looking the task up before deleting lets a not-found code from either lookup or
            // delete map to Absent. Failures in the first three steps are always reported as
            // Failed.
            try
            {
                Invoke(root, "GetTask", new object[] { TaskName });
            }
            catch (Exception ex)
            {
                return StepFailure(ex, "GetTask");
            }

            try
            {
                Invoke(root, "DeleteTask", new object[] { TaskName, 0 });
                return UpdateGuardRemoveResult.Removed();
            }
            catch (Exception ex)
            {
                return StepFailure(ex, "DeleteTask");
            }
        }

        public static UpdateGuardRemoveResult StepFailure(Exception ex, string step)
        {
            if (IsTaskNotFound(HResultOf(ex)))
            {
                return UpdateGuardRemoveResult.Absent();
            }

            return UpdateGuardRemoveResult.Failed(FailDetail(ex, step));
        }

        /// <summary>
        /// InvokeMember wraps exceptions thrown by the COM call in TargetInvocationException;
        /// unwrapping exposes the real HResult.
        /// </summary>
        public static int HResultOf(Exception ex)
        {
            Exception inner = Unwrap(ex);
            return inner == null ? 0 : inner.HResult;
        }

        /// <summary>
        /// COM errors, and access or IO errors with a negative HResult, become "0x" plus eight
        /// lowercase hex digits and the step name, for example "0x… DeleteTask". Other errors give
        /// their type name only.
        /// </summary>
        public static string FailDetail(Exception ex, string step)
        {
            Exception inner = Unwrap(ex);
            if (inner is COMException
                || ((inner is UnauthorizedAccessException || inner is IOException) && inner.HResult < 0))
            {
                return ("0x" + inner.HResult.ToString("x8", CultureInfo.InvariantCulture))
                    + (string.IsNullOrEmpty(step) ? string.Empty : (" " + step));
            }

            return inner == null ? "unknown" : inner.GetType().Name;
        }

        private static Exception Unwrap(Exception ex)
        {
            Exception current = ex;
            while (current is TargetInvocationException && current.InnerException != null)
            {
                current = current.InnerException;
            }

            return current;
        }

        private static object Invoke(object target, string name, params object[] args)
        {
            return target.GetType().InvokeMember(
                name, BindingFlags.InvokeMethod, null, target, args, CultureInfo.InvariantCulture);
        }
    }

    public struct UpdateGuardRemoveResult
    {
        public UpdateGuardRemoveKind Kind;
        public string Detail;

        public static UpdateGuardRemoveResult Removed()
        {
            return new UpdateGuardRemoveResult { Kind = UpdateGuardRemoveKind.Removed };
        }

        public static UpdateGuardRemoveResult Absent()
        {
            return new UpdateGuardRemoveResult { Kind = UpdateGuardRemoveKind.Absent };
        }

        public static UpdateGuardRemoveResult Failed(string detail)
        {
            return new UpdateGuardRemoveResult
            {
                Kind = UpdateGuardRemoveKind.Failed,
                Detail = detail,
            };
        }
    }

    public sealed class UpdateGuardRemoval
    {
        public const int DelayMs = 60000;

        public const int MaxDeferrals = 10;

        public const int ExitCapMs = 1500;

        private readonly Func<UpdateGuardRemoveResult> _remove;
        private readonly Func<bool> _setupRunning;
        private readonly Func<bool> _shuttingDown;
        private readonly Action<string> _log;
        private readonly Func<int> _aliveSeconds;

        private readonly object _sync = new object();

        /// <summary>
        /// Set when removal is wanted; cleared after the attempt, on shutdown, or when deferrals
        /// run out.
        /// </summary>
        private bool _armed;

        /// <summary>
        /// Set once the single attempt is claimed and never reset, so no later call removes again.
        /// </summary>
        private bool _attempted;

        private int _deferrals;

        /// <summary>
        /// Created with the claim and never cleared; it is signalled when the attempt finishes, so
        /// exit waits on it.
        /// </summary>
        private ManualResetEvent _flight;

        /// <summary>
        /// Only remove is required; missing callbacks default to "not running", "not shutting
        /// down", a discarding log and zero seconds alive.
        /// </summary>
        public UpdateGuardRemoval(
            Func<UpdateGuardRemoveResult> remove,
            Func<bool> setupRunning,
            Func<bool> shuttingDown,
            Action<string> log,
            Func<int> aliveSeconds)
        {
            if (remove == null)
            {
                throw new ArgumentNullException("remove");
            }

            _remove = remove;
            _setupRunning = setupRunning ?? (() => false);
            _shuttingDown = shuttingDown ?? (() => false);
            _log = log ?? (_ => { });
            _aliveSeconds = aliveSeconds ?? (() => 0);
        }

        public bool Armed
        {
            get { lock (_sync) { return _armed; } }
        }

        public int Deferrals
        {
            get { lock (_sync) { return _deferrals; } }
        }

        public void RemoveAtGuardStart()
        {
            lock (_sync)
            {
                _armed = true;
            }

            RemoveOnce("guard_start");
        }

        /// <summary>
        /// Returns true only for the first arming, and only while no attempt has been claimed.
        /// </summary>
        public bool ArmByEvidence()
        {
            lock (_sync)
            {
                if (_armed || _attempted)
                {
                    return false;
                }

                _armed = true;
                return true;
            }
        }

        /// <summary>
        /// Returns true when the caller should tick again because setup is still running. The
        /// probes run outside the lock, and BeginFlight re-checks the claim, so a race with another
        /// path cannot make two attempts.
        /// </summary>
        public bool OnTimer()
        {
            lock (_sync)
            {
                if (!_armed || _attempted)
                {
                    return false;
                }
            }

            if (Safe(_shuttingDown))
            {
                lock (_sync)
                {
                    _armed = false;
                }

                return false;
            }

            if (Safe(_setupRunning))
            {
                bool exhausted;
                lock (_sync)
                {
                    // The first ten ticks with setup running are deferred; the eleventh disarms
                    // and logs a skip.
                    exhausted = _deferrals >= MaxDeferrals;
                    if (exhausted)
                    {
                        _armed = false;
                    }
                    else
                    {
                        _deferrals++;
                    }
                }

                if (exhausted)
                {
                    Log("update_guard skip reason=setup_running");
                    return false;
                }

                return true;
            }

            RemoveOnce("timer");
            return false;
        }

        /// <summary>
        /// Waits on an existing flight, whether running or finished, for up to capMs. Otherwise it
        /// starts one on the thread pool and waits the same cap. A slow removal keeps running in
        /// the background, so exit is not held past capMs.
        /// </summary>
        public void RemoveBeforeExit(int capMs)
        {
            ManualResetEvent flight;
            lock (_sync)
            {
                flight = _flight;
                if (flight == null && (!_armed || _attempted))
                {
                    return;
                }
            }

            if (flight != null)
            {
                flight.WaitOne(capMs);
                return;
            }

            // Skipping here does not claim the attempt.
            if (Safe(_setupRunning))
            {
                return;
            }

            ManualResetEvent started = BeginFlight();
            if (started == null)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                RunFlight("exit", started);
            });
            started.WaitOne(capMs);
        }

        private void RemoveOnce(string by)
        {
            ManualResetEvent flight = BeginFlight();
            if (flight == null)
            {
                return;
            }

            RunFlight(by, flight);
        }

        /// <summary>
        /// Claims the single attempt under the lock; concurrent callers after the first get null
        /// and do nothing.
        /// </summary>
        private ManualResetEvent BeginFlight()
        {
            lock (_sync)
            {
                if (_attempted || _flight != null)
                {
                    return null;
                }

                _attempted = true;
                _flight = new ManualResetEvent(false);
                return _flight;
            }
        }

        private void RunFlight(string by, ManualResetEvent flight)
        {
            try
            {
                int after;
                try
                {
                    // Removal at guard start is logged with after_s=0; other paths use the
                    // alive-seconds callback, with 0 if that throws.
                    after = string.Equals(by, "guard_start", StringComparison.Ordinal)
                        ? 0 : _aliveSeconds();
                }
                catch (Exception)
                {
                    after = 0;
                }

                UpdateGuardRemoveResult result;
                try
                {
                    result = _remove();
                }
                catch (Exception ex)
                {
                    result = UpdateGuardRemoveResult.Failed(ex.GetType().Name);
                }

                lock (_sync)
                {
                    _armed = false;
                }

                Log(UpdateGuardTask.ResultLine(result, after, by));
            }
            finally
            {
                // Signalled in finally, so waiters in RemoveBeforeExit are released even if
                // building the log line throws.
                flight.Set();
            }
        }

        private void Log(string line)
        {
            try
            {
                _log(line);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A throwing probe counts as true, so the caller treats it as shutting down or setup
        /// running and does not remove.
        /// </summary>
        private static bool Safe(Func<bool> probe)
        {
            try
            {
                return probe();
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
