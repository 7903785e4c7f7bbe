/*
 * Models attribution events and keeps their on-disk state in one folder of JSON files. A
 * first_open event is validated, serialized for sending, and saved as a pending file. Once
 * delivery reaches a terminal outcome, a done marker is written and the pending file is removed.
 * Product app events pass a per-name rule table and are tracked as per-install occurrence slots in
 * a separate state file that is rewritten as a whole. Every read goes through a size-capped,
 * retrying loader that renames unreadable or invalid files aside and logs a single sanitized line
 * for each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The exact first_open event envelope persisted before its side effect.
    /// </summary>
    public sealed class AttributionFirstOpenEvent
    {
        public AttributionFirstOpenEvent(
            string eventId,
            DateTime occurredAtClient,
            AttributionIdentity identity,
            AttributionFirstOpenContext context)
        {
            // The id is checked before the null checks, so a bad id raises FormatException even
            // when identity or context is also null.
            if (!AttributionFormat.IsUuidV4(eventId))
                throw new FormatException("invalid attribution event_id");
            if (identity == null) throw new ArgumentNullException("identity");
            if (context == null) throw new ArgumentNullException("context");

            // Ids are stored lowercase, so ids differing only in case produce the same serialized
            // value.
            EventId = eventId.ToLowerInvariant();
            // ToUniversalTime treats a DateTime of Unspecified kind as local time, so callers
            // should pass Utc or Local kinds to avoid an offset shift.
            OccurredAtClient = occurredAtClient.ToUniversalTime();
            Identity = identity;
            Context = context;
        }

        public string EventId { get; private set; }
        public DateTime OccurredAtClient { get; private set; }
        public AttributionIdentity Identity { get; private set; }
        public AttributionFirstOpenContext Context { get; private set; }

        /// <summary>
        /// Rebuilds an event from its stored form, as produced by ToStoredJson. Any mismatch throws
        /// FormatException, and the store turns that into a schema quarantine.
        /// </summary>
        internal static AttributionFirstOpenEvent FromJson(
            Dictionary<string, object> json)
        {
            // Only schema 1 with an exact, case-sensitive event_name of first_open is accepted. A
            // missing schema falls back to 0 and is rejected.
            if (json == null ||
                Json.GetInt(json, "schema", 0) != 1 ||
                !string.Equals(
                    Json.GetString(json, "event_name"),
                    "first_open",
                    StringComparison.Ordinal))
            {
                throw new FormatException("invalid first_open envelope");
            }

            // A timestamp with no zone is read as UTC, and the result is normalized to UTC either
            // way.
            DateTime clientTime;
            if (!DateTime.TryParse(
                Json.GetString(json, "occurred_at_client"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out clientTime))
            {
                throw new FormatException("invalid first_open client time");
            }

            // The install_token key must be present, but its value may be JSON null. A number or
            // any other non-string value is rejected.
            object installToken;
            if (!json.TryGetValue("install_token", out installToken) ||
                (installToken != null && !(installToken is string)))
            {
                throw new FormatException("invalid first_open install_token");
            }

            // The identity and context constructors do their own validation of these fields, and
            // anything they throw also leads to quarantine.
            AttributionIdentity identity = new AttributionIdentity(
                Json.GetString(json, "install_id"),
                installToken as string);
            AttributionFirstOpenContext context = new AttributionFirstOpenContext(
                Json.GetString(json, "app_build"),
                Json.GetString(json, "arch"),
                Json.GetString(json, "app_version"),
                Json.GetString(json, "os_version"));
            // Passing back through the public constructor checks the event_id format again and
            // lowercases it.
            return new AttributionFirstOpenEvent(
                Json.GetString(json, "event_id"),
                clientTime,
                identity,
                context);
        }

        /// <summary>
        /// Builds JSON by hand in a fixed key order, so the same event always gives the same bytes.
        /// </summary>
        internal string ToWireJson()
        {
            // Times are written to millisecond precision, so sub-millisecond ticks are lost on a
            // round trip through FromJson.
            return "{\"event_id\":" + Json.Quote(EventId) +
                ",\"event_name\":\"first_open\"" +
                ",\"occurred_at_client\":" + Json.Quote(
                    OccurredAtClient.ToString(
                        "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                        CultureInfo.InvariantCulture)) +
                ",\"install_token\":" + (Identity.InstallToken == null
                    ? "null"
                    : Json.Quote(Identity.InstallToken)) +
                ",\"install_id\":" + Json.Quote(Identity.InstallId) +
                ",\"app_build\":" + Json.Quote(Context.AppBuild) +
                ",\"arch\":" + Json.Quote(Context.Arch) +
                ",\"app_version\":" + Json.Quote(Context.AppVersion) +
                ",\"os_version\":" + Json.Quote(Context.OsVersion) + "}";
        }

        /// <summary>
        /// The stored form is the wire form with a leading schema field. FromJson needs that field
        /// to be 1.
        /// </summary>
        internal string ToStoredJson()
        {
            string wire = ToWireJson();
            // ToWireJson always starts with a brace, so Substring(1) drops it and splices the
            // schema in front of the rest. For example, {"event_id":... becomes
            // {"schema":1,"event_id":....
            return "{\"schema\":1," + wire.Substring(1);
        }

        /// <summary>
        /// Ids go through AttributionFormat.Short rather than being printed in full.
        /// </summary>
        public override string ToString()
        {
            return "AttributionFirstOpenEvent(event=" +
                AttributionFormat.Short(EventId) + ", install=" +
                AttributionFormat.Short(Identity.InstallId) + ")";
        }
    }

    /// <summary>
    /// Product analytics envelope. It never carries token material.
    /// </summary>
    public sealed class AttributionAppEvent
    {
        /// <summary>
        /// Construction fails unless the name is in the rule table and campaignId fits that name's
        /// campaign rule.
        /// </summary>
        public AttributionAppEvent(
            string eventId,
            string eventName,
            DateTime occurredAtClient,
            AttributionIdentity identity,
            AttributionFirstOpenContext context,
            string campaignId)
        {
            if (!AttributionFormat.IsUuidV4(eventId))
                throw new FormatException("invalid attribution event_id");
            // Name validity and the campaign rule are checked together here, so the constructor
            // never stores a campaign on a name that must not carry one.
            if (!IsSupported(eventName, campaignId))
                throw new FormatException("unsupported attribution app event");
            if (identity == null) throw new ArgumentNullException("identity");
            if (context == null) throw new ArgumentNullException("context");

            // The event name is kept exactly as given. Matching in TryGetRules is case-sensitive,
            // so only lowercase names get this far.
            EventId = eventId.ToLowerInvariant();
            EventName = eventName;
            OccurredAtClient = occurredAtClient.ToUniversalTime();
            Identity = identity;
            Context = context;
            CampaignId = campaignId;
        }

        public string EventId { get; private set; }
        public string EventName { get; private set; }
        public DateTime OccurredAtClient { get; private set; }
        public AttributionIdentity Identity { get; private set; }
        public AttributionFirstOpenContext Context { get; private set; }
        public string CampaignId { get; private set; }

        /// <summary>
        /// Single table of supported names. Each entry gives the deduplication mode and whether a
        /// campaign id is required.
        /// </summary>
        internal static bool TryGetRules(
            string eventName,
            out AttributionEventDedup dedup,
            out bool campaignRequired)
        {
            campaignRequired = false;
            // A C# string switch compares ordinally, so "App_Active" does not match "app_active".
            switch (eventName)
            {
                // Counted once for the install's whole lifetime.
                case "install_completed":
                    dedup = AttributionEventDedup.OncePerInstall;
                    return true;
                // Counted once per UTC day.
                case "app_active":
                case "connection_success":
                case "plans_viewed":
                    dedup = AttributionEventDedup.OncePerUtcDay;
                    return true;
                // Counted once per UTC day for each campaign, so both need a valid campaign id.
                case "offer_shown":
                case "offer_dismissed":
                    dedup = AttributionEventDedup.OncePerUtcDayPerCampaign;
                    campaignRequired = true;
                    return true;
                // Every occurrence counts, but the campaign is still mandatory.
                case "offer_accepted":
                    dedup = AttributionEventDedup.PerOccurrence;
                    campaignRequired = true;
                    return true;
                case "checkout_started":
                    dedup = AttributionEventDedup.PerOccurrence;
                    return true;
                // Unknown names still assign the out parameter, which C# requires, and report
                // false.
                default:
                    dedup = AttributionEventDedup.PerOccurrence;
                    return false;
            }
        }

        /// <summary>
        /// Validates both the event name and the mandatory campaign_id semantic.
        /// </summary>
        public static bool IsSupported(string eventName, string campaignId)
        {
            // Only the required flag is used here. The dedup mode is discarded.
            AttributionEventDedup dedup;
            bool required;
            // The IsNullOrEmpty check keeps a null name away from the switch.
            if (string.IsNullOrEmpty(eventName) ||
                !TryGetRules(eventName, out dedup, out required))
            {
                return false;
            }
            // For names that take no campaign, only null passes. An empty string is rejected, so
            // callers must pass null rather than "".
            if (!required) return campaignId == null;
            // For example, offer_shown with "summer" passes, while offer_shown with null or a
            // 129-character id fails.
            return IsCampaignId(campaignId);
        }

        /// <summary>
        /// Length is counted in UTF-16 units and must be 1 to 128.
        /// </summary>
        internal static bool IsCampaignId(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 128) return false;
            for (int index = 0; index < value.Length; index++)
            {
                char item = value[index];
                // Rejects C0 control characters and DEL. Anything above 127, including non-ASCII
                // letters, is allowed.
                if (item < 32 || item == 127) return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the first_open form, this omits install_token entirely. The key order is fixed.
        /// </summary>
        internal string ToWireJson()
        {
            StringBuilder output = new StringBuilder(256);
            output.Append('{')
                .Append("\"event_id\":").Append(Json.Quote(EventId)).Append(',')
                .Append("\"event_name\":").Append(Json.Quote(EventName)).Append(',')
                .Append("\"occurred_at_client\":").Append(Json.Quote(
                    OccurredAtClient.ToString(
                        "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                        CultureInfo.InvariantCulture))).Append(',')
                .Append("\"install_id\":").Append(Json.Quote(Identity.InstallId)).Append(',')
                .Append("\"app_build\":").Append(Json.Quote(Context.AppBuild)).Append(',')
                .Append("\"arch\":").Append(Json.Quote(Context.Arch)).Append(',')
                .Append("\"app_version\":").Append(Json.Quote(Context.AppVersion)).Append(',')
                .Append("\"os_version\":").Append(Json.Quote(Context.OsVersion));
            // The campaign key is written only when a campaign is set. Names without one produce
            // no key rather than a null value.
            if (CampaignId != null)
                output.Append(",\"campaignId\":").Append(Json.Quote(CampaignId));
            return output.Append('}').ToString();
        }

        /// <summary>
        /// Ids are passed through AttributionFormat.Short, while the event name is printed as is.
        /// </summary>
        public override string ToString()
        {
            return "AttributionAppEvent(name=" + EventName + ", event=" +
                AttributionFormat.Short(EventId) + ", install=" +
                AttributionFormat.Short(Identity.InstallId) + ")";
        }
    }

    /// <summary>
    /// Per-install frozen occurrence slot for analytics. Stored exclusively in
    /// app_events.state.json, independently from install.json/first_open.done.
    /// </summary>
    public sealed class AttributionAppEventSlot
    {
        /// <summary>
        /// No validation happens here. The store checks the id, time and day format when reading
        /// the file, and callers are trusted when writing.
        /// </summary>
        internal AttributionAppEventSlot(
            string eventId,
            DateTime occurredAtClient,
            string day,
            bool done)
        {
            EventId = eventId;
            // The occurrence time is kept in UTC, matching how it is written and parsed in the
            // state file.
            OccurredAtClient = occurredAtClient.ToUniversalTime();
            Day = day;
            Done = done;
        }

        public string EventId { get; private set; }
        public DateTime OccurredAtClient { get; private set; }
        public string Day { get; private set; }
        public bool Done { get; private set; }

        /// <summary>
        /// Slots cannot be changed, so marking one delivered means building a copy with Done set
        /// and storing that copy back in the map.
        /// </summary>
        internal AttributionAppEventSlot AsDone()
        {
            return new AttributionAppEventSlot(
                EventId, OccurredAtClient, Day, true);
        }
    }

    /// <summary>
    /// Immutable result of one delivery attempt. It carries the HTTP status, the server's reason
    /// token, and an optional back-off in seconds.
    /// </summary>
    internal sealed class AttributionDelivery
    {
        /// <summary>
        /// Used when the response carries no attributed or duplicate flags, so both stay null.
        /// </summary>
        internal AttributionDelivery(
            AttributionDeliveryKind kind,
            string reason,
            int statusCode,
            int retryAfterSeconds)
            : this(kind, reason, statusCode, retryAfterSeconds, null, null)
        {
        }

        internal AttributionDelivery(
            AttributionDeliveryKind kind,
            string reason,
            int statusCode,
            int retryAfterSeconds,
            bool? attributed,
            bool? duplicate)
        {
            Kind = kind;
            Reason = reason;
            StatusCode = statusCode;
            RetryAfterSeconds = retryAfterSeconds;
            Attributed = attributed;
            Duplicate = duplicate;
        }

        internal AttributionDeliveryKind Kind { get; private set; }
        internal string Reason { get; private set; }
        internal int StatusCode { get; private set; }
        internal int RetryAfterSeconds { get; private set; }
        internal bool? Attributed { get; private set; }
        internal bool? Duplicate { get; private set; }
        /// <summary>
        /// Accepted and any other non-Retry kind count as terminal. MarkFirstOpenTerminal refuses
        /// anything that is not terminal.
        /// </summary>
        internal bool Terminal { get { return Kind != AttributionDeliveryKind.Retry; } }

        /// <summary>
        /// Only the kind, reason and status are printed. The flags and the back-off are left out.
        /// </summary>
        public override string ToString()
        {
            return "AttributionDelivery(kind=" + Kind.ToString() + ", reason=" + Reason +
                ", status=" + StatusCode.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>
    /// Attribution store under the common application data folder.
    /// Identity, pending first_open and the done marker are write-once
    /// files; app event slots are replaced atomically.
    /// Corrupt, oversized or unsafe documents are atomically renamed to a
    /// unique quarantine path and logged once as a sanitized line.
    /// </summary>
    public sealed class AttributionStore
    {
        /// <summary>
        /// All file paths are built under this root. A null or empty root turns every read into a
        /// miss and every write into a no-op.
        /// </summary>
        private readonly string _root;

        /// <summary>
        /// Default root is the machine-wide application data folder plus Sylevik\attribution,
        /// shared by every user on the machine.
        /// </summary>
        public AttributionStore()
            : this(System.IO.Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData),
                "Sylevik", "attribution"))
        {
        }

        internal AttributionStore(string root)
        {
            _root = root;
        }

        internal string RootDirectory { get { return _root; } }

        /// <summary>
        /// Optional sink for quarantine lines. Exceptions thrown by the sink are swallowed inside
        /// Quarantine.
        /// </summary>
        internal Action<string> Log { get; set; }

        /// <summary>
        /// Builds the only text that ever reaches Log. It never includes the full path, only a
        /// known file name or "other", and one of three reason tokens.
        /// </summary>
        internal static string QuarantinedLine(string path, string reason)
        {
            // Only the final path segment is compared, so the folder never appears in the line.
            string name = string.IsNullOrEmpty(path)
                ? null
                : System.IO.Path.GetFileName(path);
            string safeFile = "other";
            if (name != null)
            {
                // The comparison ignores case, but the canonical name is what gets printed. For
                // example, ".../INSTALL.JSON" with reason "xyz" gives "file=install.json
                // reason=content".
                for (int index = 0; index < QuarantineFileNames.Length; index++)
                {
                    if (string.Equals(name, QuarantineFileNames[index], StringComparison.OrdinalIgnoreCase))
                    {
                        safeFile = QuarantineFileNames[index];
                        break;
                    }
                }
            }
            // Reference equality against the constants also matches equal literal strings, because
            // literals are interned. Any other reason is logged as content.
            string safeReason = (reason == QuarantineReasonContent ||
                reason == QuarantineReasonSchema || reason == QuarantineReasonIo)
                ? reason
                : QuarantineReasonContent;
            return "attribution_store quarantined file=" + safeFile +
                " reason=" + safeReason;
        }

        /// <summary>
        /// A missing, unreadable or quarantined file gives null. Content that parses but is
        /// rejected by AttributionIdentity.FromJson is moved aside as a schema fault.
        /// </summary>
        public AttributionIdentity ReadIdentity()
        {
            Dictionary<string, object> json = ReadObject(PathFor("install.json"));
            if (json == null) return null;
            try
            {
                return AttributionIdentity.FromJson(json);
            }
            catch (Exception)
            {
                // After the quarantine, the next read sees no file, so a caller can write a fresh
                // identity.
                Quarantine(PathFor("install.json"), QuarantineReasonSchema);
                return null;
            }
        }

        /// <summary>
        /// First writer wins. The identity already on disk is returned in preference to the
        /// argument.
        /// </summary>
        public AttributionIdentity WriteIdentityIfAbsent(
            AttributionIdentity identity)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            AttributionIdentity current = ReadIdentity();
            if (current != null) return current;
            // WriteOnce's return value is ignored. If a concurrent writer created the file first,
            // the reread below returns that writer's identity.
            WriteOnce(PathFor("install.json"), identity.ToStoredJson());
            // Reads back what is actually on disk instead of trusting the argument. The result can
            // be null if the file cannot be read right after writing.
            return ReadIdentity();
        }

        /// <summary>
        /// Returns the saved first_open envelope awaiting delivery, or null when there is none or
        /// the file is unusable.
        /// </summary>
        public AttributionFirstOpenEvent ReadPendingFirstOpen()
        {
            string path = PathFor("first_open.pending.json");
            Dictionary<string, object> json = ReadObject(path);
            if (json == null) return null;
            try
            {
                return AttributionFirstOpenEvent.FromJson(json);
            }
            catch (Exception)
            {
                Quarantine(path, QuarantineReasonSchema);
                return null;
            }
        }

        /// <summary>
        /// Same write-once pattern as the identity. A pending event that already exists is kept and
        /// returned, and the new value is dropped.
        /// </summary>
        public AttributionFirstOpenEvent WritePendingFirstOpenIfAbsent(
            AttributionFirstOpenEvent value)
        {
            if (value == null) throw new ArgumentNullException("value");
            AttributionFirstOpenEvent current = ReadPendingFirstOpen();
            if (current != null) return current;
            // Stored with schema 1 so that FromJson accepts it on the reread.
            WriteOnce(PathFor("first_open.pending.json"), value.ToStoredJson());
            return ReadPendingFirstOpen();
        }

        /// <summary>
        /// True only for a well-formed schema-1 marker whose install_id matches, ignoring case. A
        /// marker for any other install counts as not done and is moved aside.
        /// </summary>
        public bool IsFirstOpenDone(string installId)
        {
            string path = PathFor("first_open.done.json");
            Dictionary<string, object> json = ReadObject(path);
            if (json == null) return false;
            try
            {
                string stored = Json.GetString(json, "install_id");
                string eventId = Json.GetString(json, "event_id");
                // Both ids in the marker must pass the UUID v4 check, even though only install_id
                // is compared.
                if (Json.GetInt(json, "schema", 0) != 1 ||
                    !AttributionFormat.IsUuidV4(stored) ||
                    !AttributionFormat.IsUuidV4(eventId))
                {
                    throw new FormatException("invalid attribution marker");
                }
                if (string.Equals(stored, installId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // A valid marker that belongs to a different install is quarantined. That lets a
                // new marker for the current install be written afterwards.
                Quarantine(path, QuarantineReasonSchema);
                return false;
            }
            catch (Exception)
            {
                Quarantine(path, QuarantineReasonSchema);
                return false;
            }
        }

        /// <summary>
        /// Records the final outcome of first_open, then removes the matching pending file. The
        /// marker is written before the pending file is deleted, so an interruption between the two
        /// leaves both files rather than losing the outcome.
        /// </summary>
        internal void MarkFirstOpenTerminal(
            AttributionFirstOpenEvent value,
            AttributionDelivery delivery,
            DateTime completedAt)
        {
            // A Retry delivery is rejected here, so a first_open that still has to be resent never
            // gets a done marker.
            if (value == null || delivery == null || !delivery.Terminal)
                throw new ArgumentException("only terminal attribution can be persisted");

            string donePath = PathFor("first_open.done.json");
            // Skipping the write when a marker already exists makes repeated calls safe for the
            // same install.
            if (!IsFirstOpenDone(value.Identity.InstallId))
            {
                string marker = "{\"schema\":1,\"install_id\":" +
                    Json.Quote(value.Identity.InstallId) +
                    ",\"event_id\":" + Json.Quote(value.EventId) +
                    ",\"completed_at\":" + Json.Quote(
                        completedAt.ToUniversalTime().ToString(
                            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                            CultureInfo.InvariantCulture)) +
                    ",\"outcome\":" + Json.Quote(
                        delivery.Kind == AttributionDeliveryKind.Accepted
                            ? "accepted"
                            : "permanentFailure") +
                    ",\"reason\":" + Json.Quote(SafeTerminalReason(delivery.Reason)) +
                    ",\"status_code\":" + delivery.StatusCode.ToString(CultureInfo.InvariantCulture) +
                    "}";
                    // If another writer got the marker in first, that is accepted as long as it
                    // belongs to this install. Otherwise an IOException is raised and the pending
                    // file stays.
                    if (!WriteOnce(donePath, marker) &&
                        !IsFirstOpenDone(value.Identity.InstallId))
                    {
                        throw new System.IO.IOException(
                            "attribution done marker conflict");
                    }
                }

            string pending = PathFor("first_open.pending.json");
            // The pending file is deleted only when it holds this same event id, ignoring case. A
            // different pending event is left in place.
            if (System.IO.File.Exists(pending))
            {
                AttributionFirstOpenEvent current = ReadPendingFirstOpen();
                if (current != null &&
                    string.Equals(current.EventId, value.EventId, StringComparison.OrdinalIgnoreCase))
                {
                    // Delete is not guarded, so an I/O failure here reaches the caller after the
                    // marker is already in place.
                    System.IO.File.Delete(pending);
                }
            }
        }

        /// <summary>
        /// Frozen per-install occurrence slots keyed by slot key.
        /// Independent from first_open and install identity.
        /// </summary>
        public Dictionary<string, AttributionAppEventSlot> ReadAppEventSlots(string installId)
        {
            // Keys are compared ordinally, matching the ordinal sort used when the file is
            // written.
            Dictionary<string, AttributionAppEventSlot> result =
                new Dictionary<string, AttributionAppEventSlot>(StringComparer.Ordinal);
            string path = PathFor(AppEventsFileName);
            Dictionary<string, object> json = ReadObject(path);
            if (json == null) return result;
            try
            {
                // The file belongs to one install. If the stored install_id is not a v4 UUID or
                // does not match the caller's, the whole file is quarantined and nothing is
                // returned.
                if (Json.GetInt(json, "schema", 0) != 1 ||
                    !AttributionFormat.IsUuidV4(Json.GetString(json, "install_id")) ||
                    !string.Equals(Json.GetString(json, "install_id"), installId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException("invalid app events state");
                }
                object rawEvents;
                // A missing events object, or one that is not an object, makes the whole document
                // invalid.
                Dictionary<string, object> events =
                    json.TryGetValue("events", out rawEvents)
                        ? rawEvents as Dictionary<string, object>
                        : null;
                if (events == null)
                    throw new FormatException("invalid app events envelope");
                // One bad entry quarantines the whole file. Slots are never loaded partially.
                foreach (KeyValuePair<string, object> entry in events)
                {
                    Dictionary<string, object> item =
                        entry.Value as Dictionary<string, object>;
                    // Keys are used as written, including carried keys of the form
                    // carry:<day>:<slotKey>.
                    if (string.IsNullOrEmpty(entry.Key) || item == null)
                        throw new FormatException("invalid app events entry");
                    string eventId = Json.GetString(item, "event_id");
                    DateTime occurred;
                    // Each entry needs a v4 event id and a parseable occurred_at, which is read as
                    // UTC when it has no zone.
                    if (!AttributionFormat.IsUuidV4(eventId) ||
                        !DateTime.TryParse(
                            Json.GetString(item, "occurred_at"),
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                            out occurred))
                    {
                        throw new FormatException("invalid app events entry");
                    }
                    string day = null;
                    object rawDay;
                    // The day is optional and may be JSON null. When present it must be a day key,
                    // so a non-string value also fails.
                    if (item.TryGetValue("day", out rawDay) && rawDay != null)
                    {
                        day = rawDay as string;
                        if (!AttributionFormat.IsDayKey(day))
                            throw new FormatException("invalid app events day");
                    }
                    // done is read through Json.GetBool with false passed as the fallback
                    // argument.
                    result[entry.Key] = new AttributionAppEventSlot(
                        eventId, occurred, day, Json.GetBool(item, "done", false));
                }
                return result;
            }
            catch (Exception)
            {
                // Clearing the map discards the slots parsed before the failure, so the caller
                // gets an empty map, never a partial one.
                Quarantine(path, QuarantineReasonSchema);
                result.Clear();
                return result;
            }
        }

        /// <summary>
        /// Atomic replacement. Entries without a day or of the given day
        /// survive under their own key, except carried keys. Undelivered
        /// entries of an earlier day within the carry window are kept as
        /// carried entries; all others are dropped.
        /// </summary>
        public void WriteAppEventSlots(
            string installId,
            Dictionary<string, AttributionAppEventSlot> slots,
            string todayUtc)
        {
            // The caller supplies today's UTC day key. Every keep-or-drop decision below is made
            // against it, not against the clock.
            if (!AttributionFormat.IsUuidV4(installId) || slots == null ||
                !AttributionFormat.IsDayKey(todayUtc))
            {
                throw new ArgumentException("invalid app events state");
            }
            // Sorting by ordinal key makes the output depend only on the slots, not on the input
            // dictionary's order.
            SortedDictionary<string, AttributionAppEventSlot> sorted =
                new SortedDictionary<string, AttributionAppEventSlot>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, AttributionAppEventSlot> pair in slots)
            {
                AttributionAppEventSlot value = pair.Value;
                if (value == null) continue;
                // Slots with no day or with today's day keep their plain key. A slot under a
                // carried key whose day is now today is dropped instead.
                if (value.Day == null ||
                    string.Equals(value.Day, todayUtc, StringComparison.Ordinal))
                {
                    string carriedDay;
                    string baseKey;
                    // Only the key's form matters here. The parsed day and base key are not used.
                    if (!TryParseCarriedSlotKey(pair.Key, out carriedDay, out baseKey))
                        sorted[pair.Key] = value;
                }
                else if (!value.Done && WithinCarry(value.Day, todayUtc))
                {
                    string carriedDay;
                    string baseKey;
                    // A slot that is already carried keeps its key. Otherwise the plain key is
                    // wrapped with the slot's own day. For example, a day three days back and key
                    // app_active give carry:<that day>:app_active.
                    string key = TryParseCarriedSlotKey(pair.Key, out carriedDay, out baseKey)
                        ? pair.Key
                        : CarriedSlotKey(value.Day, pair.Key);
                    // When two slots map to the same carried key, the first one enumerated wins.
                    if (!sorted.ContainsKey(key))
                        sorted[key] = value;
                }
            }
            // Written in the same shape ReadAppEventSlots expects, with the install id lowercased.
            StringBuilder output = new StringBuilder(512)
                .Append("{\"schema\":1,\"install_id\":")
                .Append(Json.Quote(installId.ToLowerInvariant()))
                .Append(",\"events\":{");
            bool first = true;
            foreach (KeyValuePair<string, AttributionAppEventSlot> pair in sorted)
            {
                AttributionAppEventSlot item = pair.Value;
                if (!first) output.Append(',');
                first = false;
                output.Append(Json.Quote(pair.Key)).Append(":{")
                    .Append("\"event_id\":").Append(Json.Quote(item.EventId)).Append(',')
                    .Append("\"occurred_at\":").Append(Json.Quote(
                        item.OccurredAtClient.ToString(
                            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                            CultureInfo.InvariantCulture)));
                // Day is left out when null, which the reader treats as a slot with no day.
                if (item.Day != null)
                    output.Append(",\"day\":").Append(Json.Quote(item.Day));
                output.Append(",\"done\":")
                    .Append(item.Done ? "true" : "false")
                    .Append('}');
            }
            output.Append("}}");
            // The whole state is rewritten at once. Slots left out of the map are gone after this
            // call.
            ReplaceAtomic(PathFor(AppEventsFileName), output.ToString());
        }

        private string PathFor(string name)
        {
            // Returns null for an empty root. Every caller handles a null path as a miss or a
            // no-op.
            return string.IsNullOrEmpty(_root)
                ? null
                : System.IO.Path.Combine(_root, name);
        }

        /// <summary>
        /// 64 KiB limit, checked against the size on disk before reading. Larger files are
        /// quarantined as a content fault.
        /// </summary>
        internal const int MaxFileBytes = 64 * 1024;
        /// <summary>
        /// With 4 retries and 25 ms between them, a busy file is tried five times over about 100 ms
        /// before giving up.
        /// </summary>
        private const int BusyFileRetries = 4;
        private const int BusyFileRetryDelayMs = 25;

        /// <summary>
        /// A transient read failure (IO or access) is retried a few times and
        /// then returns null without quarantine. Oversized or unparsable
        /// documents are quarantined.
        /// </summary>
        private Dictionary<string, object> ReadObject(string path)
        {
            // A null path means the store has no root, and that reads as an absent file.
            if (string.IsNullOrEmpty(path)) return null;
            string text = null;
            int attempt = 0;
            while (true)
            {
                bool transient = false;
                try
                {
                    // Not existing is a normal miss, not a fault.
                    if (!System.IO.File.Exists(path)) return null;
                    // Checking size before reading keeps an oversized file from being loaded into
                    // memory.
                    if (new System.IO.FileInfo(path).Length > MaxFileBytes)
                    {
                        Quarantine(path, QuarantineReasonContent);
                        return null;
                    }
                    // Read as UTF-8. A byte-order mark, if present, is consumed by the reader.
                    text = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
                }
                catch (System.IO.IOException)
                {
                    // Sharing violations and locks are treated as transient and retried, without
                    // quarantine.
                    transient = true;
                }
                catch (UnauthorizedAccessException)
                {
                    transient = true;
                }
                catch (Exception)
                {
                    // Any other failure, such as an invalid path, is treated as an unusable file
                    // and moved aside with the io reason.
                    Quarantine(path, QuarantineReasonIo);
                    return null;
                }
                // A successful read leaves the loop. Only transient failures go round again.
                if (!transient) break;
                // attempt counts sleeps. Reads happen at attempt 0 through 4, so the fifth failure
                // returns null and the file is left where it is.
                if (attempt >= BusyFileRetries) return null;
                System.Threading.Thread.Sleep(BusyFileRetryDelayMs);
                attempt++;
            }
            try
            {
                // Text that does not parse, or is not a JSON object, is a content fault. Schema
                // checks are left to the callers.
                return Json.ParseObject(text);
            }
            catch (Exception)
            {
                // Only content faults are quarantined here. Callers quarantine separately with the
                // schema reason.
                Quarantine(path, QuarantineReasonContent);
                return null;
            }
        }

        /// <summary>
        /// Creates the target only if it does not exist yet. Returns true only when this call's
        /// move created it.
        /// </summary>
        private static bool WriteOnce(string target, string json)
        {
            // A missing path reports false, the same result as losing a race, so callers reread to
            // see what is on disk.
            if (string.IsNullOrEmpty(target)) return false;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
            // This is an early exit for the common case. The move below still guards against a
            // writer that appears after this check.
            if (System.IO.File.Exists(target)) return false;
            // The process id plus a GUID makes the temp name unique across processes and threads,
            // so CreateNew below never collides.
            string temp = target + "." +
                System.Diagnostics.Process.GetCurrentProcess().Id.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) +
                "_" + System.Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF-8 without a byte-order mark, so the file holds exactly the JSON bytes.
                byte[] data = new System.Text.UTF8Encoding(false).GetBytes(json);
                using (System.IO.FileStream stream = new System.IO.FileStream(
                    temp, System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    stream.Write(data, 0, data.Length);
                    // Flush(true) asks the OS to write through to disk before the move publishes
                    // the file.
                    stream.Flush(true);
                }
                // File.Move never overwrites: when a concurrent writer has
                // created the target first, the move fails and this writer
                // returns false.
                int attempt = 0;
                while (true)
                {
                    try
                    {
                        System.IO.File.Move(temp, target);
                        return true;
                    }
                    catch (System.IO.IOException)
                    {
                        // Losing the race to another writer is not an error;
                        // any other busy I/O error is retried.
                        if (System.IO.File.Exists(target)) return false;
                        // A move that fails while the target is still absent is retried. After the
                        // fifth failure the IOException propagates.
                        if (attempt >= BusyFileRetries) throw;
                        System.Threading.Thread.Sleep(BusyFileRetryDelayMs);
                    }
                    attempt++;
                }
            }
            finally
            {
                // The temp file is cleaned up on every path. Failures while cleaning up are
                // ignored.
                try
                {
                    if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp);
                }
                catch (Exception)
                {
                }
            }
        }

        // Atomic replacement that (unlike File.Replace) also creates a
        // missing target file via temp + Replace/Move.
        private static void ReplaceAtomic(string target, string json)
        {
            // With no root this silently writes nothing.
            if (string.IsNullOrEmpty(target)) return;
            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(target));
            // Temp name pattern matches WriteOnce, so each call writes to its own file.
            string temp = target + "." +
                System.Diagnostics.Process.GetCurrentProcess().Id.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) +
                "_" + System.Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] data = new System.Text.UTF8Encoding(false).GetBytes(json);
                using (System.IO.FileStream stream = new System.IO.FileStream(
                    temp, System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush(true);
                }
                // Replace when the target exists, else commit with File.Move.
                bool replacing = System.IO.File.Exists(target);
                try
                {
                    // File.Replace swaps content over an existing target with no backup file, and
                    // true ignores metadata merge errors.
                    if (replacing)
                        System.IO.File.Replace(temp, target, null, true);
                    else
                        System.IO.File.Move(temp, target);
                }
                catch (System.IO.IOException)
                {
                    // Losing the create race to another writer counts as success. A failed replace
                    // of an existing file is rethrown.
                    if (replacing || !System.IO.File.Exists(target)) throw;
                    // Another writer committed the state first.
                }
            }
            finally
            {
                try
                {
                    // Ignoring cleanup errors keeps the original exception, if any, as the one
                    // that propagates.
                    if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp);
                }
                catch (Exception)
                {
                }
            }
        }

        // An unsent slot of an earlier day is persisted under a carried key
        // that holds its original occurrence day.
        private const string CarriedSlotPrefix = "carry:";
        /// <summary>
        /// Undelivered slots are kept for up to 7 whole UTC days before today. After that they are
        /// dropped on the next write.
        /// </summary>
        internal const int CarryDays = 7;

        /// <summary>
        /// Moves the file aside under a unique name and logs only when the move succeeded. If the
        /// move fails, the file stays and nothing is logged.
        /// </summary>
        private void Quarantine(string path, string reason)
        {
            try
            {
                // A file already gone, or a missing root, is treated as nothing to do.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
                // Tick count plus GUID keeps repeated quarantines of the same file from colliding,
                // and the .damaged suffix means no reader picks it up again.
                System.IO.File.Move(path, path + "." +
                    DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) +
                    "_" + Guid.NewGuid().ToString("N") + ".damaged");
            }
            catch (Exception)
            {
                return;
            }
            // The log property is read once into a local, so the null check and the call use the
            // same delegate.
            Action<string> log = Log;
            if (log == null) return;
            try { log(QuarantinedLine(path, reason)); }
            catch (Exception) { }
        }

        // Only device-independent constant tokens are ever persisted.
        private static string SafeTerminalReason(string value)
        {
            // Any server reason outside these three is written to the done marker as "terminal".
            return value == "accepted" || value == "token_conflict" ||
                value == "client_error" ? value : "terminal";
        }

        /// <summary>
        /// These three reason tokens are the only ones QuarantinedLine lets through into the log.
        /// </summary>
        internal const string QuarantineReasonContent = "content";
        internal const string QuarantineReasonSchema = "schema";
        internal const string QuarantineReasonIo = "io";
        /// <summary>
        /// File that holds every app event slot for the current install.
        /// </summary>
        internal const string AppEventsFileName = "app_events.state.json";

        /// <summary>
        /// Only these names can appear in a quarantine log line. Any other file is reported as
        /// "other".
        /// </summary>
        private static readonly string[] QuarantineFileNames = new string[]
        {
            "install.json",
            "first_open.pending.json",
            "first_open.done.json",
            AppEventsFileName
        };

        // Formats a carried key as carry:<day>:<slotKey>.
        internal static string CarriedSlotKey(string day, string slotKey)
        {
            // No validation. A day must be a 10-character day key, or TryParseCarriedSlotKey will
            // not recognize the result.
            return CarriedSlotPrefix + day + ":" + slotKey;
        }

        // Returns the key of the undelivered slot holding the given
        // occurrence id: the given slot key when it matches, otherwise
        // any other slot with that id. No match -> null.
        internal static string DeliveredSlotKey(
            System.Collections.Generic.IDictionary<string, AttributionAppEventSlot> slots,
            string slotKey, string eventId)
        {
            // Returns null for a missing map or empty event id, so callers treat that as nothing
            // to mark.
            if (slots == null || string.IsNullOrEmpty(eventId)) return null;
            AttributionAppEventSlot value;
            // The slot given by the caller is checked first, with an ordinal id comparison.
            if (slotKey != null && slots.TryGetValue(slotKey, out value) &&
                value != null && string.Equals(value.EventId, eventId, StringComparison.Ordinal))
            {
                // If that slot already holds the id but is done, null is returned at once without
                // searching other slots.
                return value.Done ? null : slotKey;
            }
            // Fallback scan in dictionary order. When several undelivered slots share the id, the
            // first one enumerated is returned.
            foreach (System.Collections.Generic.KeyValuePair<string, AttributionAppEventSlot> pair in slots)
            {
                if (pair.Value != null && !pair.Value.Done &&
                    string.Equals(pair.Value.EventId, eventId, StringComparison.Ordinal))
                {
                    return pair.Key;
                }
            }
            return null;
        }

        // Returns false for anything not matching carry:<day>:<slotKey>.
        internal static bool TryParseCarriedSlotKey(
            string key, out string day, out string slotKey)
        {
            // Both out values are null whenever the result is false.
            day = null;
            slotKey = null;
            // The prefix is 6 characters. The day occupies indexes 6 to 15, the separator is at
            // 16, and the base key starts at 17.
            int baseIndex = CarriedSlotPrefix.Length;
            // Requiring the length to exceed 17 guarantees at least one character of base key. For
            // example, "carry:<day>:" alone is rejected.
            if (string.IsNullOrEmpty(key) || key.Length <= baseIndex + 11 ||
                !key.StartsWith(CarriedSlotPrefix, StringComparison.Ordinal) ||
                key[baseIndex + 10] != ':')
            {
                return false;
            }
            // The day is checked both against the key format and as a real calendar date, so
            // impossible dates fail here.
            string candidate = key.Substring(baseIndex, 10);
            DateTime parsed;
            if (!AttributionFormat.IsDayKey(candidate) ||
                !DateTime.TryParseExact(candidate, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal |
                        DateTimeStyles.AdjustToUniversal, out parsed))
            {
                return false;
            }
            day = candidate;
            // The base key may itself contain colons. Everything after the separator is returned.
            slotKey = key.Substring(baseIndex + 11);
            return true;
        }

        // A day is within carry when it lies 1 to CarryDays whole UTC days
        // before today.
        internal static bool WithinCarry(string day, string todayUtc)
        {
            DateTime occurrence;
            DateTime today;
            // Either string failing the exact yyyy-MM-dd format makes the slot fall outside the
            // carry window.
            if (!DateTime.TryParseExact(day, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out occurrence) ||
                !DateTime.TryParseExact(todayUtc, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out today))
            {
                return false;
            }
            // Both dates fall at midnight UTC, so the difference is a whole number of days.
            double whole =
                (today - occurrence).TotalDays;
            // For example, three days back gives 3 and is kept. Today gives 0, a future day is
            // negative, and eight days back gives 8, and all three are rejected.
            return whole >= 1d && whole <= CarryDays;
        }
    }

    /// <summary>
    /// Minimal response holder: status code, body text and the raw Retry-After header value, if
    /// any.
    /// </summary>
    internal sealed class AttributionHttpResponse
    {
        internal AttributionHttpResponse(
            int statusCode,
            string body,
            string retryAfter)
        {
            StatusCode = statusCode;
            // A null body is stored as an empty string, so Body is never null. RetryAfter may
            // still be null.
            Body = body ?? string.Empty;
            RetryAfter = retryAfter;
        }

        internal int StatusCode { get; private set; }
        internal string Body { get; private set; }
        internal string RetryAfter { get; private set; }
    }
}
