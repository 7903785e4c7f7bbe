namespace Sylevik.Core
{
    /// <summary>
    /// health-check: каскад reconnect (чистая бизнес-логика, без Win32).
    ///
    /// Один не прошедший тик НЕ убивает живой стек: reconnect только после нескольких подряд упавших тиков. Если сеть
    /// недоступна, по сигналу возобновления не переподключаемся вслепую, а ждём восстановления сети.
    /// </summary>
    public static class ResumePolicy
    {
        /// <summary>Сколько подряд упавших тиков нужно до reconnect. Одиночный сбой считается переходным:
        /// slow start, короткий DNS/tunnel таймаут, конкурирующий probe.</summary>
        public const int HealthCheckFailuresBeforeReconnect = 2;

        /// <summary>The bar for a tick that failed on the tunnel probe: one more consecutive failure than the
        /// general bar before a reconnect round.</summary>
        public const int HealthCheckTunnelFailuresBeforeReconnect = 3;

        public static int FailuresBeforeReconnect(HealthTickVerdict verdict)
        {
            // A tunnel-probe failure needs 3 failed ticks in a row. Every other verdict needs 2.
            return verdict == HealthTickVerdict.TunnelFail
                 ? HealthCheckTunnelFailuresBeforeReconnect : HealthCheckFailuresBeforeReconnect;
        }

        /// <summary>Решение по одному сигналу возобновления. <paramref name="session"/> -- под охраной чего прокси:
        /// None / ServiceMode / FullTunnel. <paramref name="trigger"/> -- что пришло (ResumeTrigger.*).</summary>
        public static ResumeAction Decide(SessionKind session, ResumeTrigger trigger, bool coreAlive, bool tunnelAlive, bool networkAvailable)
        {
            // Прокси выключен осознанно -> resume ничего не трогает.
            if (session == SessionKind.NotConnected) return ResumeAction.Nothing;

            // Core умер -> reconnect.
            if (!coreAlive) return ResumeAction.Reconnect;

            // FullTunnel с упавшим tunnel -> reconnect.
            if (session == SessionKind.FullTunnel && !tunnelAlive) return ResumeAction.Reconnect;

            // Reached only with the session on, the core alive and, under FullTunnel, the tunnel
            // alive. The checks above win over any trigger, so a dead core reconnects even without
            // network.
            switch (trigger)
            {
                // Under FullTunnel a resume reconnects even with the network down and the tunnel
                // reported alive.
                case ResumeTrigger.PowerResume:
                    // На FullTunnel -> Reconnect; иначе без сети -> Nothing, с сетью -> Recheck.
                    if (session == SessionKind.FullTunnel) return ResumeAction.Reconnect;
                    if (!networkAvailable) return ResumeAction.Nothing;
                    return ResumeAction.Recheck;

                // Network availability is not consulted for this trigger.
                case ResumeTrigger.HealthCheckFailed:
                    // monitor уже N раз подряд не прошёл -> reconnect.
                    return ResumeAction.Reconnect;
            }

            // Прочие сигналы: без сети -> Nothing, с сетью -> Recheck.
            if (!networkAvailable) return ResumeAction.Nothing;
            return ResumeAction.Recheck;
        }
    }
}
