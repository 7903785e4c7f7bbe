namespace Sylevik.Core
{
    /// <summary>A link the quest points to (an example, a site to publish on): a button label and its address.</summary>
    public sealed class QuestLink
    {
        public QuestLink(string label, string url)
        {
            Label = label;
            Url = url;
        }

        public string Label { get; private set; }

        /// <summary>An absolute http(s) address.</summary>
        public string Url { get; private set; }
    }
}
