using System;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>The gate for every place that may say "the system tunnel is off".
    ///
    /// State lives in one place so that the same numbers answer the same question in every window.
    /// <see cref="Refresh"/> collects the environment, folds in the remembered verdict, and publishes
    /// the result; the windows ask <see cref="Current"/> and change nothing themselves.</summary>
    internal static class TunnelGate
    {
        private static readonly object Sync = new object();
        private static TunnelDiagnosis _current;
        private static EnvironmentReport _environment;

        /// <summary>The session-scoped block. Shared app-wide like <see cref="Current"/>, and cleared
        /// by <see cref="ClearSessionBlock"/>.</summary>
        public static readonly TunnelSessionBlock SessionBlock = new TunnelSessionBlock();

        /// <summary>The session-scoped "the user already said No to tunnelling approval" hold.
        /// Cleared together with <see cref="SessionBlock"/>.</summary>
        public static readonly TunnelPromptDeclinedHold PromptDeclined = new TunnelPromptDeclinedHold();

        public static TunnelDiagnosis Current { get { lock (Sync) return _current; } }
        public static EnvironmentReport Environment { get { lock (Sync) return _environment; } }

        /// <summary>Re-collect and recompute. This is where a remembered verdict meets reality: a
        /// state that no longer matches the machine's stamp is dropped, so the next diagnosis is a
        /// real one rather than a stored opinion.</summary>
        public static TunnelDiagnosis Refresh(bool forget)
        {
            EnvironmentReport env;
            try
            {
                env = EnvironmentReport.Collect(null);
                // Overlay the app's own session-seen bit; a read that fails leaves it unknown.
                if (env != null)
                    try { env.TunAdapterSeen = AppSettings.TunAdapterSeen; } catch { env.TunAdapterSeen = null; }
            }
            catch (Exception ex) { AppLog.Write("tunnel_gate_env_fail " + ex.GetType().Name + ": " + ex.Message); env = null; }

            // A recheck clears the stored verdict and both session holds before evaluating, so the
            // result reflects only the current environment.
            if (forget) { Forget(); ClearSessionBlock("recheck"); }

            TunnelBlockReason remembered = TunnelBlockReason.None;
            // Only a complete snapshot is matched against the stored stamp; a null or incomplete
            // one is evaluated with no remembered reason.
            if (!forget && env != null && env.Complete) remembered = ReadRemembered(env.Stamp());

            TunnelDiagnosis d = TunnelCapability.Evaluate(env, remembered);
            // Both fields are published under one lock, so readers never pair an environment from
            // one refresh with a diagnosis from another.
            lock (Sync) { _environment = env; _current = d; }
            return d;
        }

        /// <summary>Classify a failure observation. Kept as a thin wrapper so callers don't need a
        /// reference to the environment separately.</summary>
        public static TunnelBlockReason Explain(string logTail)
        {
            return TunnelFailure.Classify(logTail, Environment);
        }

        /// <summary>Remember why an attempt failed on a snapshot this complete. Refused for anything
        /// <see cref="TunnelCapability.CanRemember"/> does not accept.</summary>
        public static void Remember(TunnelBlockReason reason)
        {
            EnvironmentReport env;
            // Works on a snapshot taken under the lock; a Refresh running meanwhile does not
            // change the environment being stamped.
            lock (Sync) { env = _environment; }
            if (!TunnelCapability.CanRemember(reason, env))
            {
                AppLog.Write("tunnel_verdict_not_remembered " + reason + (env == null || !env.Complete ? ": снимок машины не досчитан" : ""));
                return;
            }
            try
            {
                AppSettings.TunnelVerdict = TunnelCapabilityCache.Serialize(reason, env.Stamp(), DateTime.UtcNow);
                AppLog.Write("tunnel_verdict_saved " + reason + " ttl=" + TunnelCapability.TtlDaysFor(reason));
            }
            catch (Exception ex) { AppLog.Write("tunnel_verdict_save_fail " + ex.GetType().Name + ": " + ex.Message); return; }
            // Publishes the captured environment again, replacing whatever a concurrent Refresh
            // stored in between.
            lock (Sync) { _environment = env; _current = TunnelCapability.Describe(reason, env.OsArch, env.OsHeader); }
        }

        /// <summary>Record a failure observation as a short session-only block. A live observation
        /// is not a statement about the machine, so it never reaches <see cref="Remember"/>.</summary>
        public static void NoteSessionFailure(TunnelBlockReason reason, string codes)
        {
            // A declined prompt goes only to its own hold and never counts towards the session
            // block.
            if (reason == TunnelBlockReason.DriverPromptDeclined) { PromptDeclined.Note(); return; }
            // Logged only when Note reports that it recorded the failure.
            if (SessionBlock.Note(reason, codes, System.Environment.TickCount))
                AppLog.Write("tun_session_block set reason=" + reason + " code=" + (string.IsNullOrEmpty(codes) ? "none" : codes) + " count=" + SessionBlock.Count);
        }

        /// <summary>Drop the session-scoped block. Not durable — it never was one. Also clears the
        /// decline hold (<see cref="PromptDeclined"/>).</summary>
        public static void ClearSessionBlock(string why)
        {
            // The decline hold is cleared even when no block is active, which is why this runs
            // before the early return.
            if (PromptDeclined.Clear()) AppLog.Write(TunnelPromptDeclinedHold.ClearedLine(why));
            if (!SessionBlock.IsActive) return;
            SessionBlock.Clear();
            AppLog.Write("tun_session_block cleared why=" + why);
        }

        /// <summary>Drop the remembered verdict.</summary>
        public static void Forget()
        {
            // A failed write is ignored; the next ReadRemembered can still drop a stale or
            // disallowed entry.
            try { AppSettings.TunnelVerdict = null; } catch { }
        }

        private static TunnelBlockReason ReadRemembered(string stamp)
        {
            // Any read or parse failure counts as nothing remembered, and the stored value is left
            // untouched.
            try
            {
                TunnelCapabilityCache c = TunnelCapabilityCache.Parse(AppSettings.TunnelVerdict);
                if (c == null) return TunnelBlockReason.None;
                if (!TunnelCapability.IsWorthRemembering(c.Reason))
                {
                    // Written by a build that remembered it, or hand-edited: either way it must not be
                    // allowed to lock the screen.
                    AppLog.Write("tunnel_verdict_dropped " + c.Reason + ": причина больше не запоминается");
                    // Erased so the same entry is not logged and rejected again on every refresh.
                    Forget(); return TunnelBlockReason.None;
                }
                // Freshness needs both a matching machine stamp and an age within the reason's own
                // number of days.
                if (!c.IsFresh(stamp, DateTime.UtcNow, TunnelCapability.TtlDaysFor(c.Reason)))
                {
                    AppLog.Write("tunnel_verdict_stale " + c.Reason);
                    Forget(); return TunnelBlockReason.None;
                }
                return c.Reason;
            }
            catch { return TunnelBlockReason.None; }
        }
    }
}
