namespace Sylevik.Core
{
    /// <summary>Whether a new connect should start on another node than the last one.</summary>
    public static class ReconnectStartPolicy
    {
        /// <summary>
        /// A reconnect inside a loop of short-lived sessions moves on. So does any connect after
        /// the core crashed during the last attempt, unless the crash had a local cause (a port,
        /// the config, rights, a block) that another node would not change.
        /// </summary>
        public static bool PreferDifferentNode(bool wasAutoReconnect, bool staleLocalCause,
            bool loopCircle, bool crashedDuringConnect, CoreFailKind crashKind)
        {
            if (wasAutoReconnect && (staleLocalCause || loopCircle)) return true;
            return crashedDuringConnect && !IsLocalCause(crashKind);
        }

        static bool IsLocalCause(CoreFailKind kind)
        {
            return kind == CoreFailKind.PortBusy || kind == CoreFailKind.ConfigRejected
                || kind == CoreFailKind.NotElevated || kind == CoreFailKind.CoreBlocked;
        }
    }
}
