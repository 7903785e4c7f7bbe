namespace Sylevik.Core
{
    /// <summary>One way to reach support outside the chat: what to show and what to open.</summary>
    public sealed class SupportContactLink
    {
        public SupportContactLink(string label, string url)
        {
            Label = label;
            Url = url;
        }

        /// <summary>"@username" for Telegram, the address for mail.</summary>
        public string Label { get; private set; }

        /// <summary>An https:// or mailto: link that passed <see cref="SupportContacts.IsOpenableSupportUrl"/>.</summary>
        public string Url { get; private set; }
    }
}
