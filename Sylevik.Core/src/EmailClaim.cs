namespace Sylevik.Core
{
    /// <summary>The answer to binding an e-mail address to the account (<c>POST /app/v1/auth/email/claim</c>).</summary>
    public sealed class EmailClaim
    {
        /// <summary>A confirmation code was sent to the address.</summary>
        public bool MailSent { get; internal set; }
    }
}
