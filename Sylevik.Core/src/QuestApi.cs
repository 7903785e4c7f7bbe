/*
 * Talks to the quest endpoints through one ApiCall and turns every successful body into a
 * QuestSnapshot with Parse. Fetch, Start and Submit all go through Call. Call sends the request,
 * sends a 401 to TrialApi.ParseError, and turns any other refusal into a QuestApiException read
 * from the error envelope. A quest id is checked against a pattern before it enters a path. Static
 * helpers write snapshots and states as log words and map refusals to Russian messages for the
 * user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sylevik.Core
{
    /// <summary>
    /// Client of the quest service: <c>GET /app/v1/quest</c> (a token is optional),
    /// <c>POST /app/v1/quest/{id}/start</c> and <c>POST /app/v1/quest/{id}/submit</c>
    /// <c>{"attempt":1,"values":{…}}</c>. Every answer is a fresh <see cref="QuestSnapshot"/>.
    /// A 401 comes as <see cref="ApiException"/> (the session ended); other refusals as
    /// <see cref="QuestApiException"/>.
    /// </summary>
    public sealed class QuestApi
    {
        public const string Path = "/app/v1/quest";

        /// <summary>
        /// Allows 1 to 64 letters, digits, '_' or '-'. An id with '/', '?', a space or anything
        /// else is refused before any request is sent.
        /// </summary>
        private static readonly Regex IdPattern = new Regex("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Holds the base URL, device id and timeout shared by every call from this instance.
        /// </summary>
        private readonly ApiCall _call;

        public QuestApi(string baseUrl, string deviceId, string appTag, int timeoutMs)
        {
            _call = new ApiCall(baseUrl, deviceId, appTag, timeoutMs);
        }

        public string DeviceId
        {
            get { return _call.DeviceId; }
            // Changes the device id for all later requests sent through the same ApiCall.
            set { _call.DeviceId = value; }
        }

        public QuestSnapshot Fetch(string token)
        {
            return Call("GET", Path, null, token);
        }

        public QuestSnapshot Start(string token, string questId)
        {
            return Call("POST", PathFor(questId, "start"), null, token);
        }

        public QuestSnapshot Submit(string token, string questId, int attempt, Dictionary<string, string> values)
        {
            // The values are copied into an object-typed map for Json.Serialize. A null value is
            // sent as an empty string, and a null map is sent as an empty "values" object. For
            // example, attempt 2 with {link: null} sends attempt 2 and values {"link":""}.
            Dictionary<string, object> wireValues = new Dictionary<string, object>(StringComparer.Ordinal);
            if (values != null) foreach (KeyValuePair<string, string> pair in values) wireValues[pair.Key] = pair.Value ?? string.Empty;
            string body = Json.Serialize(new Dictionary<string, object> { { "attempt", attempt }, { "values", wireValues } });
            return Call("POST", PathFor(questId, "submit"), body, token);
        }

        private static string PathFor(string questId, string action)
        {
            // Throws before any request is made, so a bad id never reaches the network.
            if (questId == null || !IdPattern.IsMatch(questId)) throw new ArgumentException("кривой id акции", "questId");
            return Path + "/" + questId + "/" + action;
        }

        private QuestSnapshot Call(string method, string path, string body, string token)
        {
            ApiCall.Answer answer = _call.Send(method, path, body, token);
            // A malformed success body makes Parse throw FormatException, which passes to the
            // caller.
            if (answer.Ok) return Parse(answer.Body);
            // ParseError builds the exception, and Call throws it here.
            if (answer.Status == 401) throw TrialApi.ParseError(answer.Status, answer.Body);
            throw Refusal(answer.Status, answer.Body);
        }

        /// <summary>The error envelope <c>{"code","detail","context":{"fields":{key:text}}}</c>.</summary>
        private static QuestApiException Refusal(int status, string body)
        {
            // The fallback code keeps the status, for example "http_503" when the body has no
            // "code".
            string code = "http_" + status.ToString(CultureInfo.InvariantCulture);
            string detail = null;
            Dictionary<string, string> fields = null;
            try
            {
                Dictionary<string, object> root = Json.ParseObject(body ?? string.Empty);
                code = Json.GetString(root, "code") ?? code;
                detail = Json.GetString(root, "detail");
                // The "fields" object is looked up inside "context". Each entry maps a form key to
                // the text shown next to that field.
                Dictionary<string, object> named = Json.GetObject(Json.GetObject(root, "context"), "fields");
                if (named != null)
                {
                    fields = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, object> pair in named)
                    {
                        string text = pair.Value as string;
                        // Entries whose value is not a non-empty string are dropped.
                        if (!string.IsNullOrEmpty(text)) fields[pair.Key] = text;
                    }
                }
            }
            catch (FormatException)
            {
                // A body that is not the envelope keeps the status code.
            }
            // fields stays null when the envelope has no "fields" object.
            return new QuestApiException(status, code, detail, fields);
        }

        /// <summary>Reads a snapshot body. Throws <see cref="FormatException"/> for a body that is not a JSON object.</summary>
        public static QuestSnapshot Parse(string body)
        {
            // A missing "quest" object gives a null campaign, because QuestCampaign.From returns
            // null for null.
            Dictionary<string, object> root = Json.ParseObject(body ?? string.Empty);
            return new QuestSnapshot(QuestCampaign.From(Json.GetObject(root, "quest")),
                QuestParticipation.From(Json.GetObject(root, "participation")));
        }

        public static string StateWire(QuestState state)
        {
            // Any state not listed below is written as "unknown".
            switch (state)
            {
                case QuestState.Available: return "available";
                case QuestState.Started: return "started";
                case QuestState.Submitted: return "submitted";
                case QuestState.Approved: return "approved";
                case QuestState.Rejected: return "rejected";
                default: return "unknown";
            }
        }

        /// <summary>One journal line about a fetched snapshot.</summary>
        public static string LogLine(QuestSnapshot snapshot)
        {
            // A null snapshot or a null campaign both log "none". Otherwise the line looks like
            // "quest_fetch ok id=q1 rev=3 status=active state=started tab=1".
            QuestCampaign c = snapshot == null ? null : snapshot.Campaign;
            if (c == null) return "quest_fetch ok none";
            return "quest_fetch ok id=" + c.Id + " rev=" + c.Rev.ToString(CultureInfo.InvariantCulture)
                + " status=" + c.Status.ToString().ToLowerInvariant()
                + " state=" + (snapshot.Participation == null ? "none" : StateWire(snapshot.Participation.State))
                + " tab=" + (snapshot.TabVisible ? "1" : "0");
        }

        /// <summary>The line shown when the service refused.</summary>
        public static string FailureText(QuestApiException error)
        {
            if (error == null) return "Не получилось, попробуйте позже";
            // The service code is checked first, and the status only when the code is not one of
            // these. For example, the fallback "http_409" falls through to the 409 branch and
            // gives the state-changed line.
            switch (error.Code)
            {
                case "validation": return "Проверьте выделенные поля.";
                case "state_changed": return "Состояние акции изменилось — обновляем.";
                case "quest_not_found": return "Акция больше не проводится.";
                case "rate_limited": return "Слишком много попыток — попробуйте через минуту.";
            }
            if (error.Status == 404) return "Акция больше не проводится.";
            if (error.Status == 409) return "Состояние акции изменилось — обновляем.";
            if (error.Status == 429) return "Слишком много попыток — попробуйте через минуту.";
            return "Не получилось, попробуйте позже";
        }
    }
}
