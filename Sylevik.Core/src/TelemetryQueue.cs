using System.Collections.Generic;
using System.Threading;

namespace Sylevik.Core
{
    // How much it matters when an event is dropped.
    public enum TelemetryDropClass
    {
        /// <summary>
        /// Zero value: an event with no class set counts as Ordinary, not Unknown.
        /// </summary>
        Ordinary,
        Critical,
        Unknown
    }

    // Sends one batch of event lines.
    internal delegate TelemetrySendResult TelemetrySend(
        string endpoint,
        IDictionary<string, string> headers,
        string body,
        CancellationToken cancellation);
}
