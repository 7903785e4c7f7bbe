namespace Sylevik.Core
{
    /// <summary>What <c>GET /app/v1/quest</c> (and start and submit) answer: the campaign, or none, and
    /// this account's part in it.</summary>
    public sealed class QuestSnapshot
    {
        public QuestSnapshot(QuestCampaign campaign, QuestParticipation participation)
        {
            Campaign = campaign;
            Participation = participation;
        }

        /// <summary>Null when no quest runs (<c>{"quest":null}</c>).</summary>
        public QuestCampaign Campaign { get; private set; }
        public QuestParticipation Participation { get; private set; }

        /// <summary>The side menu shows the quest tab.</summary>
        public bool TabVisible { get { return Campaign != null && Campaign.Tab; } }
    }
}
