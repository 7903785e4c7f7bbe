namespace Sylevik.Core
{
    /// <summary>The one button of a broadcast: a link, an offer campaign or a screen of the program.</summary>
    public sealed class BroadcastButton
    {
        public string Label { get; internal set; }
        public BroadcastAction Action { get; internal set; }
        public string CampaignId { get; internal set; }
        public BroadcastScreen? Screen { get; internal set; }
        public string Url { get; internal set; }
    }
}
