namespace Sylevik.Core
{
    /// <summary>Когда после падения ядра сессию можно тихо восстановить.</summary>
    public static class CoreCrashRecoveryPolicy
    {
        public static bool ShouldRestoreSession(bool wasConnected, bool duringConnect, CoreFailKind kind)
        {
            // Only a session that was up, and failed outside a connect attempt, is restored
            // silently; failures during connect are not retried here.
            if (!wasConnected || duringConnect) return false;
            switch (kind)
            {
                case CoreFailKind.ConfigRejected:
                case CoreFailKind.LoopbackNotReady:
                case CoreFailKind.SocksNotReady:
                    // Повтор той же попытки с теми же входными упал бы так же —
                    // и получился бы вечный тихий цикл повторов.
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// For TUN the caller decides through retryHelps whether a retry could change the outcome.
        /// </summary>
        public static bool ShouldRestoreTunSession(bool wasConnected, bool duringConnect, bool retryHelps)
        {
            return wasConnected && !duringConnect && retryHelps;
        }
    }
}
