/*
 * Builds the connectivity telemetry events as flat maps of strings. Every builder except
 * UpdatePrompt starts from Context, which copies the attempt's sequence numbers, mode and
 * location. The builder then adds its own fields, formatted through Flag and Num, and hands the
 * map to Event, which wraps it with the connect-diagnostic tier and a drop class. Keys are set
 * with the indexer, so a field a builder adds replaces any key of the same name that Context put
 * there.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Builds the connectivity telemetry events. The event names are those of
    /// <see cref="TelemetryEventTypes"/>; each event carries the attempt's context (launch, connect
    /// and attempt numbers, mode, location) and its own fields, all as strings.
    /// </summary>
    public static class ConnectivityEvents
    {
        public static TelemetryStoredEvent NodeProbeFail(ConnectContext context, string node, VerifyResult verify,
            bool hasNext, string cause, int keySeenS, bool subStale, string subStaleReason, int subStaleAgeS, string variant)
        {
            Dictionary<string, string> data = Context(context);
            data["node"] = node ?? string.Empty;
            data["variant"] = variant ?? string.Empty;
            data["has_next"] = Flag(hasNext);
            data["cause"] = cause ?? string.Empty;
            data["key_seen_s"] = Num(keySeenS);
            AddSubStale(data, subStale, subStaleReason, subStaleAgeS);
            // The verifier fields appear only when a result is given. The p2 values fall back to
            // "-" rather than an empty string. Status and error are left out when they are zero or
            // empty, so a missing key means there was no value.
            if (verify != null)
            {
                data["verdict"] = VerifyPolicy.VerdictName(verify.Verdict);
                data["stage"] = verify.Stage ?? string.Empty;
                data["elapsed_ms"] = Num(verify.ElapsedMs);
                data["p2_primary"] = verify.P2Primary ?? "-";
                data["p2_fallback"] = verify.P2Fallback ?? "-";
                if (verify.HttpStatus > 0) data["status"] = Num(verify.HttpStatus);
                if (!string.IsNullOrEmpty(verify.Error)) data["error"] = verify.Error;
            }
            // The node also serves as the event message. A failed probe of one node is Ordinary,
            // unlike the failure of the whole pool below.
            return Event(TelemetryEventTypes.NodeProbeFail, "warning", node, data, TelemetryDropClass.Ordinary);
        }

        public static TelemetryStoredEvent AllNodesFailed(ConnectContext context, bool internetSeen, int tried, bool refreshed,
            VerdictTally verdicts, int elapsedMs, string source, string coreLog, VerdictTally causes, int keySeenS,
            bool subStale, string internetBy, string subStaleReason, int subStaleAgeS, string stop, int poolCount)
        {
            Dictionary<string, string> data = Context(context);
            data["internet"] = Flag(internetSeen);
            // internet_by is written only when internet was seen and a source is given; otherwise
            // the key is absent rather than empty.
            if (internetSeen && internetBy != null) data["internet_by"] = internetBy;
            data["tried"] = Num(tried);
            data["refreshed"] = Flag(refreshed);
            data["verdicts"] = verdicts == null ? string.Empty : verdicts.Summary;
            data["causes"] = causes == null ? string.Empty : causes.Summary;
            data["elapsed_ms"] = Num(elapsedMs);
            data["source"] = source ?? string.Empty;
            data["key_seen_s"] = Num(keySeenS);
            AddSubStale(data, subStale, subStaleReason, subStaleAgeS);
            data["stop"] = stop ?? string.Empty;
            data["n"] = Num(poolCount);
            // This is the only builder with level error. It and ReconnectLoop are the two Critical
            // events, and the message is null because no single node applies.
            TelemetryStoredEvent ev = Event(TelemetryEventTypes.AllNodesFailed, "error", null, data, TelemetryDropClass.Critical);
            // The core log of the attempt, already redacted by the caller, rides as evidence.
            ev.Detail = string.IsNullOrEmpty(coreLog) ? null : coreLog;
            return ev;
        }

        public static TelemetryStoredEvent ConnectVerified(ConnectContext context, string node, int entryNumber,
            int probeTcpMs, int probeTunnelMs, int elapsedMs, bool autoReconnect, string source, int cycle,
            bool p2Non204, string variant, FastCheckVerdict fastCheck)
        {
            Dictionary<string, string> data = Context(context);
            data["node"] = node ?? string.Empty;
            data["variant"] = variant ?? string.Empty;
            data["entry"] = Num(entryNumber);
            data["probe_tcp_ms"] = Num(probeTcpMs);
            data["probe_tunnel_ms"] = Num(probeTunnelMs);
            data["elapsed_ms"] = Num(elapsedMs);
            data["auto_reconnect"] = Flag(autoReconnect);
            data["source"] = source ?? string.Empty;
            data["cycle"] = Num(cycle);
            data["p2_non204"] = Flag(p2Non204);
            // The fast-check fields come as a group, and only when a verdict exists. fc_mark is
            // the text of Mark in invariant lower case.
            if (fastCheck != null)
            {
                data["fc"] = fastCheck.Fc ?? string.Empty;
                data["fc_wait_ms"] = Num(fastCheck.WaitMs);
                data["fc_mark"] = fastCheck.Mark.ToString().ToLowerInvariant();
                data["srv_pos"] = Num(fastCheck.SrvPos);
            }
            return Event(TelemetryEventTypes.ConnectVerified, "info", node, data, TelemetryDropClass.Ordinary);
        }

        public static TelemetryStoredEvent ProbeUnavailable(ConnectContext context, string node, string error, int httpStatus)
        {
            Dictionary<string, string> data = Context(context);
            data["node"] = node ?? string.Empty;
            data["err"] = error ?? string.Empty;
            // Unlike NodeProbeFail, this event always writes the status, so a zero status appears
            // as "0".
            data["status"] = Num(httpStatus);
            return Event(TelemetryEventTypes.ProbeUnavailable, "warning", node, data, TelemetryDropClass.Ordinary);
        }

        public static TelemetryStoredEvent ReconnectLoop(ConnectContext context, string node, string lastVerdict,
            ReconnectLoopDetector.LoopReport report)
        {
            Dictionary<string, string> data = Context(context);
            data["node"] = node ?? string.Empty;
            data["verdict"] = lastVerdict ?? string.Empty;
            // Without a report the event still goes out, only without count and avg_uptime_s.
            if (report != null)
            {
                data["count"] = Num(report.Count);
                data["avg_uptime_s"] = Num(report.AvgUptimeS);
            }
            return Event(TelemetryEventTypes.ReconnectLoop, "warning", node, data, TelemetryDropClass.Critical);
        }

        public static TelemetryStoredEvent SelfHeal(ConnectContext context, SelfHealTrack track, string outcome,
            int offlineMs, int cycle)
        {
            Dictionary<string, string> data = Context(context);
            // With no track, the event carries only the context plus outcome, offline_ms and
            // cycle. The variant is added only when it is not empty.
            if (track != null)
            {
                data["stage"] = track.Stage ?? string.Empty;
                data["checks"] = Num(track.Checks);
                data["node"] = track.Node ?? string.Empty;
                if (!string.IsNullOrEmpty(track.Variant)) data["variant"] = track.Variant;
                data["uptime_s"] = Num(track.UptimeS);
                data["attempts"] = Num(track.Attempts);
            }
            data["outcome"] = outcome ?? string.Empty;
            data["offline_ms"] = Num(offlineMs);
            data["cycle"] = Num(cycle);
            // Here the outcome, not a node, is used as the message.
            return Event(TelemetryEventTypes.SelfHeal, "info", outcome, data, TelemetryDropClass.Ordinary);
        }

        /// <summary>type is one of the update_prompt_* names (shown, later, accepted).</summary>
        public static TelemetryStoredEvent UpdatePrompt(string type, string version, bool mandatory, string source, int shownCount)
        {
            // No Context is merged in, so these events carry no launch, connect or attempt
            // numbers. The caller's type becomes the event name and the version becomes the
            // message.
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "version", version ?? string.Empty },
                { "mandatory", Flag(mandatory) },
                { "source", source ?? string.Empty },
                { "shown_count", Num(shownCount) },
            };
            return Event(type, "info", version, data, TelemetryDropClass.Ordinary);
        }

        private static TelemetryStoredEvent Event(string type, string level, string message,
            Dictionary<string, string> data, TelemetryDropClass dropClass)
        {
            // Tier and DropClass are set after construction through the initializer. Every
            // connectivity event therefore has the same tier, and only the drop class varies.
            return new TelemetryStoredEvent(type, level, message, data)
            {
                Tier = WireTier.ConnectDiagnostic,
                DropClass = dropClass,
            };
        }

        private static Dictionary<string, string> Context(ConnectContext context)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            // A null context gives an empty map, so every builder still works without one.
            if (context == null) return data;
            data["launch_seq"] = Num(context.LaunchSeq);
            data["connect_seq"] = Num(context.ConnectSeq);
            data["attempt"] = Num(context.Attempt);
            data["mode"] = context.Mode ?? string.Empty;
            data["api_bypass_off"] = Flag(context.ApiBypassOff);
            if (context.Location != null)
                foreach (KeyValuePair<string, string> pair in context.Location) data[pair.Key] = pair.Value;
            return data;
        }

        private static void AddSubStale(Dictionary<string, string> data, bool subStale, string reason, int ageS)
        {
            // sub_stale is always present; reason and age follow only when it is 1. For example,
            // stale with a null reason and age 90 gives sub_stale=1, sub_stale_reason=? and
            // sub_stale_age=90.
            data["sub_stale"] = Flag(subStale);
            if (!subStale) return;
            data["sub_stale_reason"] = string.IsNullOrEmpty(reason) ? "?" : reason;
            data["sub_stale_age"] = Num(ageS);
        }

        private static string Flag(bool value)
        {
            // Booleans travel as "1" and "0" in every event.
            return value ? "1" : "0";
        }

        private static string Num(int value)
        {
            // The invariant culture keeps the digits and the minus sign the same whatever the
            // user's locale.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
