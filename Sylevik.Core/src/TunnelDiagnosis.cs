namespace Sylevik.Core
{
    /// <summary>
    /// One verdict about the connection mode, in words the windows show as they are: why the
    /// full tunnel (or the browser-only proxy, or the browser) does not work here and what helps.
    /// The code names the verdict for logs and telemetry; its prefix names the policy that made
    /// it ("tunnel_", "proxy_", "browser_policy_", "browser_ext_", "core_"), and a code ending
    /// in "_ok" says nothing blocks.
    /// </summary>
    public sealed class TunnelDiagnosis
    {
        /// <summary>
        /// The code of the verdict "nothing blocks the tunnel".
        /// </summary>
        public const string AvailableCode = "tunnel_ok";

        public TunnelDiagnosis(TunnelBlockReason reason, string code, string headline, string shortText,
            string why, string action, TunnelFixKind fix, string fixLabel,
            string link = null, bool machineCause = false, string lead = null, string successNote = null,
            string browserSlug = null, string browserProfile = null)
        {
            Reason = reason;
            Code = code ?? string.Empty;
            Headline = headline ?? string.Empty;
            Short = shortText ?? string.Empty;
            Why = why ?? string.Empty;
            Action = action ?? string.Empty;
            Fix = fix;
            FixLabel = fixLabel ?? string.Empty;
            Link = link ?? string.Empty;
            MachineCause = machineCause;
            Lead = lead ?? string.Empty;
            SuccessNote = successNote ?? string.Empty;
            BrowserSlug = browserSlug ?? string.Empty;
            BrowserProfile = browserProfile ?? string.Empty;
        }

        public TunnelBlockReason Reason { get; private set; }

        public string Code { get; private set; }

        public bool Available { get { return Code.EndsWith("_ok", System.StringComparison.Ordinal); } }

        /// <summary>
        /// The window title line.
        /// </summary>
        public string Headline { get; private set; }

        /// <summary>
        /// The cause as a sentence fragment, lower case, without a final stop.
        /// </summary>
        public string Short { get; private set; }

        /// <summary>
        /// The cause in full; a blank line separates the main sentence from notes.
        /// </summary>
        public string Why { get; private set; }

        /// <summary>
        /// What to do, as sentences the fix window lists as steps.
        /// </summary>
        public string Action { get; private set; }

        public TunnelFixKind Fix { get; private set; }

        public string FixLabel { get; private set; }

        /// <summary>
        /// The page or file the fix opens; empty when it opens none.
        /// </summary>
        public string Link { get; private set; }

        /// <summary>
        /// The cause lies in this computer, not in the network or the server.
        /// </summary>
        public bool MachineCause { get; private set; }

        /// <summary>
        /// A lead sentence that replaces the cause line where a fix names its culprit.
        /// </summary>
        public string Lead { get; private set; }

        /// <summary>
        /// The line shown once the fix is proven to work.
        /// </summary>
        public string SuccessNote { get; private set; }

        public string BrowserSlug { get; private set; }

        public string BrowserProfile { get; private set; }

        public string Title { get { return Headline; } }

        /// <summary>
        /// The cause and the fix as one status line.
        /// </summary>
        public string Text
        {
            get
            {
                string cause = Short.Length == 0 ? Short : char.ToUpperInvariant(Short[0]) + Short.Substring(1);
                return Action.Length == 0 ? cause : cause + ". " + Action;
            }
        }
    }
}
