using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>What the core log pipeline needs to know about the next core run.</summary>
    public sealed class CoreLogRunContext
    {
        // The transport variant label of the link.
        public string Variant { get; set; }
        public string Node { get; set; }
        // Hosts and addresses that stay readable in masked lines (the service's own).
        public List<string> KeepHosts { get; set; }
        public List<string> KeepIps { get; set; }
        // Link secrets that must never leave in a line.
        public List<string> Secrets { get; set; }
        // The log level the core was started with.
        public string XrayLogLevel { get; set; }
    }
}
