namespace Sylevik.Core
{
    /// <summary>The server's look at an e-mail address before it is bound (<c>POST /app/v1/auth/email/check</c>).</summary>
    public sealed class EmailCheck
    {
        /// <summary>Mail to the address can be delivered.</summary>
        public bool Deliverable { get; internal set; }
        /// <summary>An account with this address exists.</summary>
        public bool Exists { get; internal set; }
        /// <summary>That account is the caller's own.</summary>
        public bool Mine { get; internal set; }
        /// <summary>A corrected address the server proposes; null when none.</summary>
        public string Suggestion { get; internal set; }
    }
}
