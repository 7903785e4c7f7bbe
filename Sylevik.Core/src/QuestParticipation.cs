/*
 * Reads this account's standing in a quest from the snapshot's participation object: its state,
 * try number, reviewer message, sent report and reward.
 */
using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Where this account stands with the quest: the <c>participation</c> object of the snapshot,
    /// <c>{"state","attempt","message","report":{key:value},"reward":{"days","until"}}</c>.
    /// </summary>
    public sealed class QuestParticipation
    {
        /// <summary>
        /// Sets Attempt to 1 and Report to an empty ordinal-keyed map, so a participation built
        /// directly never has a null Report or a zero attempt.
        /// </summary>
        public QuestParticipation()
        {
            Attempt = 1;
            Report = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// The only property that can be set from outside the class.
        /// </summary>
        public QuestState State { get; set; }

        /// <summary>The try number a report is sent with.</summary>
        public int Attempt { get; private set; }

        /// <summary>The reviewer's words.</summary>
        public string Message { get; private set; }

        /// <summary>The report as sent, by field key.</summary>
        public Dictionary<string, string> Report { get; private set; }

        public int RewardDays { get; private set; }
        public DateTime? RewardUntilUtc { get; private set; }

        /// <summary>
        /// Returns null for a null object. Attempt is raised to at least 1, so 0 or -2 both read as
        /// 1. RewardDays is clamped at 0, and the until time goes through TrialApi.ParseServerDate.
        /// </summary>
        internal static QuestParticipation From(Dictionary<string, object> obj)
        {
            if (obj == null) return null;
            QuestParticipation p = new QuestParticipation
            {
                State = StateOf(Json.GetString(obj, "state")),
                Attempt = Math.Max(1, Json.GetInt(obj, "attempt", 1)),
                Message = QuestCampaign.Text(Json.GetString(obj, "message"))
            };
            Dictionary<string, object> report = Json.GetObject(obj, "report");
            if (report != null)
            {
                // Keeps only report values that are strings; numbers, booleans and nested objects
                // under a key are dropped.
                foreach (KeyValuePair<string, object> pair in report)
                {
                    string value = pair.Value as string;
                    if (value != null) p.Report[pair.Key] = value;
                }
            }
            Dictionary<string, object> reward = Json.GetObject(obj, "reward");
            p.RewardDays = Math.Max(0, Json.GetInt(reward, "days", 0));
            p.RewardUntilUtc = TrialApi.ParseServerDate(Json.GetString(reward, "until"));
            return p;
        }

        /// <summary>
        /// Maps the exact wire words to states; anything else, including null or different casing,
        /// gives Unknown.
        /// </summary>
        internal static QuestState StateOf(string value)
        {
            switch (value)
            {
                case "available": return QuestState.Available;
                case "started": return QuestState.Started;
                case "submitted": return QuestState.Submitted;
                case "approved": return QuestState.Approved;
                case "rejected": return QuestState.Rejected;
                default: return QuestState.Unknown;
            }
        }
    }
}
