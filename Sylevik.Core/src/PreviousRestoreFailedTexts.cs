using System;

namespace Sylevik.Core
{
    /// <summary>
    /// The text a route failure carries when the snapshot of an earlier session could not be put
    /// back. Such a machine may still route through a dead tunnel, so the tunnel stays off until
    /// the network is repaired.
    /// </summary>
    public static class PreviousRestoreFailedTexts
    {
        public const string Message = "прошлые сетевые настройки не восстановлены";

        public static NetworkRoutesException Exception(string details)
        {
            return new NetworkRoutesException(string.IsNullOrEmpty(details) ? Message : Message + ": " + details);
        }

        /// <summary>
        /// PreviousRestoreFailed for the exception built above, RoutesFailed for any other route
        /// failure.
        /// </summary>
        public static TunnelBlockReason ReasonFor(NetworkRoutesException ex)
        {
            if (ex != null && ex.Message != null && ex.Message.StartsWith(Message, StringComparison.Ordinal))
                return TunnelBlockReason.PreviousRestoreFailed;
            return TunnelBlockReason.RoutesFailed;
        }
    }
}
