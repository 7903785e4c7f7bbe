/*
 * Tracks the user's server-country choice for one client session and turns server replies, catalog
 * updates and user actions into state that the UI and telemetry read. Choice holds a normalized
 * country code, and null stands for Auto. During a substitution, requests go out through
 * RequestChoice as Auto while Choice stays unchanged, so the user's pick is kept. NoteServed
 * accepts a reply only when its requested wire matches the current RequestWire; it then records
 * the served location and schedules fallback retries. Select and EndSubstitution set SwitchPending
 * and the reconnect flag, and ConsumeReconnectOnConnected, NoteServed or ConnectionEnded later
 * clear them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Result of NoteServed. Each call sets at most one field, and an all-default instance means
    /// the reply was accepted with nothing more to do.
    /// </summary>
    public sealed class LocationServedResult
    {
        /// <summary>
        /// Response arrived for a request that's no longer current - ignore it.
        /// </summary>
        public bool Stale;

        /// <summary>
        /// The server reported an unknown fallback for the chosen country; the choice
        /// was reverted to Auto. Holds the dropped code.
        /// </summary>
        public string DroppedToAuto;

        /// <summary>
        /// Next attempt delay for transient fallback (null if none needed).
        /// </summary>
        public TimeSpan? RetryIn;
    }

    /// <summary>
    /// Holds mutable state and has no locking of its own.
    /// </summary>
    public sealed class LocationSession
    {
        public LocationsCatalog Catalog
        {
            get { return _catalog; }
        }

        // ---------- Public state ----------

        public string Choice { get; private set; }

        public string ChoiceWire
        {
            get { return ServerLocations.HeaderValue(Choice); }
        }

        public ServedLocation Served
        {
            get { return _served; }
        }

        /// <summary>
        /// Wire of the location requested by the last answered connect request
        /// (normalized: null/auto/unknown → Auto). NoteServed compares it against
        /// RequestWire, not Choice.
        /// </summary>
        public string LinksChoice { get; private set; }

        /// <summary>
        /// A switch is in progress: the previous tunnel hasn't gone down and we asked for a
        /// reconnect. Cleared by ConnectionEnded() and ConsumeReconnectOnConnected().
        /// </summary>
        public bool SwitchPending { get; private set; }

        public string DroppedCode { get; private set; }

        public bool NoticeDismissed { get; private set; }

        public int FallbackRetries
        {
            get { return _fallbackRetries; }
        }

        public bool Substituted { get; private set; }
        public string SubstitutionReason { get; private set; }

        /// <summary>
        /// Null while substituted, so the connect request asks for Auto; otherwise it is the user's
        /// Choice.
        /// </summary>
        public string RequestChoice
        {
            get { return Substituted ? null : Choice; }
        }

        public string RequestWire
        {
            get { return ServerLocations.HeaderValue(RequestChoice); }
        }

        /// <summary>
        /// Starts a substitution only when a concrete country is chosen and none is already
        /// running. It clears the served location, the retry counter, the pending switch and the
        /// reconnect flag, so nothing from the failed attempt carries over, and it re-arms the
        /// notice and the one-shot report.
        /// </summary>
        public bool BeginSubstitution(string reason)
        {
            if (Choice == null || Substituted)
            {
                return false;
            }
            Substituted = true;
            SubstitutionReason = reason;
            _substitutionReported = false;
            NoticeDismissed = false;
            SwitchPending = false;
            _reconnectWanted = false;
            _served = ServedLocation.None;
            _fallbackRetries = 0;
            return true;
        }

        /// <summary>
        /// Ends a substitution without marking a switch pending or asking for a reconnect.
        /// </summary>
        public bool EndSubstitution()
        {
            return EndSubstitution(false, false);
        }

        // Returns whether a substitution was ended; a reconnect to the user's choice
        // is wanted when a connection is in progress.
        public bool EndSubstitution(bool tunnelUp, bool connecting)
        {
            if (!Substituted)
            {
                return false;
            }
            Substituted = false;
            SubstitutionReason = null;
            _substitutionReported = false;
            _served = ServedLocation.None;
            // SwitchPending covers a tunnel that is up or still connecting, but a reconnect is
            // wanted only mid-connect. For example, tunnelUp=true with connecting=false marks the
            // switch, yet ConsumeReconnectOnConnected will not ask for a reconnect.
            SwitchPending = tunnelUp || connecting;
            _reconnectWanted = connecting;
            return true;
        }

        /// <summary>
        /// The country actually served during a substitution: the country of the
        /// active host, otherwise the served code unless it is Auto.
        /// </summary>
        public string SubstitutedCountry(string activeHost)
        {
            // The host's catalog country is preferred. The served code is used only when the host
            // maps to no country, and a served Auto carries no country, so null is returned.
            string country = CountryOfHost(activeHost);
            if (country != null)
            {
                return country;
            }

            string served = ServerLocations.NormalizeCode(_served.Code);
            if (served != "auto")
            {
                return served;
            }
            return null;
        }

        public string TakeSubstitutionReport(bool connected, string activeHost)
        {
            // The report is produced at most once per substitution; BeginSubstitution and
            // EndSubstitution reset the once-flag.
            if (!Substituted || _substitutionReported || Choice == null)
            {
                return null;
            }
            _substitutionReported = true;
            // When not connected, the served country is written as "?". A missing reason defaults
            // to all_nodes_failed.
            string served = connected ? SubstitutedCountry(activeHost) : null;

            return "location_fallback from=" + ChoiceWire + " to=auto served=" + (served ?? "?")
                + " reason=" + (SubstitutionReason ?? LocationFallbackPolicy.ReasonAllNodesFailed);
        }

        public bool Visible
        {
            get { return !_catalog.IsEmpty; }
        }

        public bool InUse
        {
            get { return Visible || Choice != null; }
        }

        public void Restore(string choice, LocationsCatalog catalog)
        {
            // Restores persisted state without touching the substitution, served or notice fields.
            // A null catalog becomes the empty one, so later lookups never see null.
            Choice = ServerLocations.NormalizeCode(choice);
            _catalog = catalog ?? LocationsCatalog.Empty;
        }

        // ---------- Catalog update ----------
        // Returns the dropped code when the remembered choice disappeared (→ Auto).
        // cameBack — the chosen country was down and is selectable again while we fell back.

        public string ApplyCatalog(LocationsCatalog catalog, out bool cameBack)
        {
            cameBack = false;
            if (catalog == null)
            {
                return null;
            }

            // The previous catalog is kept only to detect a chosen country going from Down to
            // selectable.
            LocationsCatalog previous = _catalog;
            _catalog = catalog;

            string choice = Choice;
            // A null choice or an empty catalog never drops the choice; the catalog is stored but
            // nothing else changes.
            if (choice == null || catalog.IsEmpty)
            {
                return null;
            }

            // The chosen country doesn't exist in the catalog - Auto.
            if (catalog.ByCode(choice) == null)
            {
                Choice = null;
                _served = ServedLocation.None;
                DroppedCode = choice;
                NoticeDismissed = false;
                _fallbackRetries = 0;
                // Runs after Choice is cleared. With no arguments it ends any substitution but
                // never marks a switch pending.
                EndSubstitution();
                return choice;
            }

            ServerLocation previous_loc = previous.ByCode(choice);
            ServerLocation now = catalog.ByCode(choice);
            // cameBack needs all three conditions: the country was Down in the previous catalog,
            // it is selectable now, and the served location is a real fallback (non-null and not
            // unknown). now cannot be null here, because the ByCode check above has already
            // returned for that case.
            cameBack = previous_loc != null && previous_loc.Status == LocationStatus.Down
                && now.Selectable && IsFallback(_served.Fallback);

            return null;
        }

        // ---------- Choice ----------

        public LocationSelectResult Select(string code, bool tunnelUp, bool connecting)
        {
            // Auto = null.
            string wanted = code == null || code == "auto" ? null : ServerLocations.NormalizeCode(code);
            // A non-Auto code that fails normalization is ignored rather than treated as Auto.
            if (code != null && code != "auto" && wanted == null)
            {
                return LocationSelectResult.Ignored;
            }

            if (wanted != null)
            {
                ServerLocation chosen = _catalog.ByCode(wanted);
                // Only a catalog entry that exists and is selectable can be chosen.
                if (chosen == null || !chosen.Selectable)
                {
                    return LocationSelectResult.Ignored;
                }
            }

            // Re-selecting the current choice never changes state. It returns RetryChoice while
            // substituted and RetryNow while the choice is served by a fallback; otherwise it
            // returns Ignored, and Auto always lands in Ignored.
            if (wanted == Choice)
            {
                // Selecting the same country again retries it.
                if (wanted != null && Substituted)
                {
                    return LocationSelectResult.RetryChoice;
                }
                if (wanted == null || !IsFallback(_served.Fallback))
                {
                    return LocationSelectResult.Ignored;
                }
                return LocationSelectResult.RetryNow;
            }

            Choice = wanted;
            _served = ServedLocation.None;
            DroppedCode = null;
            NoticeDismissed = false;
            _fallbackRetries = 0;
            // Called before SwitchPending and the reconnect flag are set, so its own reset of
            // SwitchPending is overwritten by the values for this switch.
            EndSubstitution();
            SwitchPending = tunnelUp || connecting;
            _reconnectWanted = connecting;
            return LocationSelectResult.Changed;
        }

        // ---------- Served location ----------

        public LocationServedResult NoteServed(ServedLocation served, string requested)
        {
            LocationServedResult result = new LocationServedResult();
            served = served ?? ServedLocation.None;

            // Different requested country while our request was sent — response belongs to a previous attempt.
            string requestedWire = ServerLocations.HeaderValue(requested);
            // LinksChoice is recorded even for a stale reply, so ConsumeReconnectOnConnected
            // compares against the most recent answer, not the last accepted one.
            LinksChoice = requestedWire;
            // Example: the user picks a country while an Auto request is in flight. The reply
            // carries the Auto wire, but RequestWire is now the country's, so the reply is marked
            // stale and leaves Choice and the served state untouched.
            if (requestedWire != RequestWire)
            {
                result.Stale = true;
                return result;
            }

            SwitchPending = false;
            _reconnectWanted = false;

            ServedLocation previous = _served;
            _served = served;

            // During a substitution the served location is stored and the retry counter reset, but
            // no notice, drop or retry logic runs.
            if (Substituted)
            {
                _fallbackRetries = 0;
                return result;
            }

            // A new fallback shows the notice again.
            if (served.Fallback != null && previous.Fallback == null)
            {
                NoticeDismissed = false;
            }

            string choiceStr = Choice;

            // Unknown fallback for the chosen country — drop the choice to Auto.
            if (served.Fallback == "unknown" && choiceStr != null)
            {
                // LinksChoice is set to auto to line up with the choice that has just become Auto.
                Choice = null;
                DroppedCode = choiceStr;
                NoticeDismissed = false;
                _fallbackRetries = 0;
                LinksChoice = "auto";
                result.DroppedToAuto = choiceStr;
                return result;
            }

            // Each fallback reply for a concrete choice advances the retry counter; any other
            // accepted reply outside a substitution resets it to zero.
            if (choiceStr != null && IsFallback(served.Fallback))
            {
                result.RetryIn = NextFallbackRetry();
            }
            else
            {
                _fallbackRetries = 0;
            }
            return result;
        }

        // ---------- Fallback retries ----------
        // The delay for transient-fall retries.

        public TimeSpan NextFallbackRetry()
        {
            // The delay is taken for the count before incrementing, so the first call after a
            // reset uses FallbackRetryDelay(0) and the next uses FallbackRetryDelay(1).
            TimeSpan delay = LocationPolicy.FallbackRetryDelay(_fallbackRetries);
            _fallbackRetries++;
            return delay;
        }

        // ---------- Connecting / Disconnect ----------

        public void ConnectionEnded()
        {
            SwitchPending = false;
            _reconnectWanted = false;
        }

        public bool ConsumeReconnectOnConnected()
        {
            // A reconnect is asked for only when one was wanted and the last answered request
            // differs from what would be requested now. If the answer already matches, the pending
            // switch is simply cleared.
            bool wanted = _reconnectWanted && LinksChoice != RequestWire;
            _reconnectWanted = false;
            if (!wanted)
            {
                SwitchPending = false;
            }
            return wanted;
        }

        // ---------- Notice ----------

        public bool FellBack(bool connected)
        {
            return connected && Choice != null && IsFallback(_served.Fallback);
        }

        public bool FallbackStillFor(string code)
        {
            return code != null && Choice == code && IsFallback(_served.Fallback);
        }

        public LocationNotice NoticeFor(bool connected)
        {
            if (NoticeDismissed)
            {
                return null;
            }
            if (DroppedCode != null)
            {
                // A dropped choice takes precedence over a fallback and is shown even when
                // disconnected; dismissing hides both.
                return new LocationNotice(DroppedCode, true);
            }
            if (!FellBack(connected))
            {
                return null;
            }
            return new LocationNotice(Choice, false);
        }

        // During a substitution the notice names the country actually served.
        public LocationNotice NoticeFor(bool connected, string activeHost)
        {
            // This branch applies only while a choice exists and no dropped-code notice is
            // pending. If the host's country equals the choice, no notice is shown.
            if (Substituted && Choice != null && DroppedCode == null)
            {
                if (!connected || NoticeDismissed)
                {
                    return null;
                }
                string country = SubstitutedCountry(activeHost);
                if (country == Choice)
                {
                    return null;
                }
                return new LocationNotice(Choice, false, true, country);
            }
            return NoticeFor(connected);
        }

        public void DismissNotice()
        {
            NoticeDismissed = true;
            // Dismissing also forgets the dropped code, so that notice does not return after
            // NoticeDismissed is reset later.
            DroppedCode = null;
        }

        public string CountryOfHost(string host)
        {
            return _catalog.CountryOfHost(host);
        }

        public LocationButtonView Button(bool connected, bool connecting, string activeHost, PingRound pings)
        {
            LocationButtonView view = new LocationButtonView();

            ServerLocation chosen = _catalog.ByCode(Choice);
            // A pending switch outranks every other label while connected or connecting. A chosen
            // code missing from the catalog gives the generic switching label.
            if (SwitchPending && (connected || connecting))
            {
                string target = chosen != null ? chosen.NameRu : (Choice == null ? "Авто" : null);
                view.Switching = true;
                view.Label = target == null ? "Переключаемся…" : target + " · переключаемся…";
                return view;
            }

            ServerLocation shown;
            // Substitution and fallback both show Auto plus the host's country, so the flag and
            // ping then follow the host's country, not the choice.
            if (Substituted && Choice != null && (connected || connecting))
            {
                shown = _catalog.ByCode(CountryOfHost(activeHost));
                view.Label = shown == null ? "Авто" : "Авто · " + shown.NameRu;
            }
            else if (FellBack(connected))
            {
                shown = _catalog.ByCode(CountryOfHost(activeHost));
                view.Label = shown == null ? "Авто" : "Авто · " + shown.NameRu;
            }
            else if (chosen != null)
            {
                shown = chosen;
                view.Label = chosen.NameRu;
            }
            else
            {
                // When the choice is Auto, the host's country is shown. A chosen code missing from
                // the catalog shows plain Auto with no flag.
                shown = Choice == null ? _catalog.ByCode(CountryOfHost(activeHost)) : null;
                view.Label = shown == null ? "Авто" : "Авто · " + shown.NameRu;
            }

            view.FlagCode = shown != null ? shown.Code : null;
            // Ms stays null when no row is shown or no ping round is given.
            view.Ms = shown != null && pings != null ? pings.MsOf(shown.Code) : (int?)null;
            return view;
        }

        public Dictionary<string, string> TelemetryFields(string activeHost, PingRound pings)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!InUse)
            {
                return fields;
            }
            fields["loc"] = ChoiceWire;
            string country = CountryOfHost(activeHost);
            // loc_served prefers the host's country and falls back to the served code. loc_ms is
            // looked up only by the host's country, so it can be absent even when loc_served is
            // set.
            string served = country ?? _served.Code;
            if (served != null)
            {
                fields["loc_served"] = served;
            }
            int? ms = pings != null ? pings.MsOf(country) : (int?)null;
            if (ms.HasValue)
            {
                fields["loc_ms"] = ms.Value.ToString(CultureInfo.InvariantCulture);
            }
            return fields;
        }

        static bool IsFallback(string fallback)
        {
            // unknown counts as no fallback here; NoteServed handles it separately by dropping the
            // choice to Auto.
            return fallback != null && fallback != "unknown";
        }

        // ---------- State ----------

        LocationsCatalog _catalog = LocationsCatalog.Empty;
        ServedLocation _served = ServedLocation.None;
        int _fallbackRetries;
        bool _reconnectWanted;
        bool _substitutionReported;
    }
}
