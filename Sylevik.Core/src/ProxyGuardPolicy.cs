namespace Sylevik.Core
{
    /// <summary>Когда принудительно восстанавливать прокси WinINet, предупреждать пользователя и писать в лог.</summary>
    public static class ProxyGuardPolicy
    {
        /// <summary>Первую блокировку ещё прощают: следующий тик видит всё сам.
        /// Вторая подряд — уже форсируем.</summary>
        public const int ForceWinInetAfter = 2;

        /// <summary>С третьей подряд — предупреждение пользователю.</summary>
        public const int WarnUserAfter = 3;

        /// <summary>Первые блокировки пишутся все, затем — раз в двадцать.</summary>
        public const int RepeatLogEvery = 20;

        /// <summary>Сколько спокойных тиков подряд нужно, чтобы перестать следить.</summary>
        public const int CalmTicksBeforeRest = 20;

        public static bool ShouldLog(int stuckCount)
        {
            // stuckCount 0, 1 and 2 are logged, then only 20, 40, 60 and so on.
            return stuckCount < WarnUserAfter || stuckCount % RepeatLogEvery == 0;
        }

        /// <summary>Форсировать WinINet только ровно на второй блокировке подряд и только
        /// при известном снимке соединений: прокси выключен или он наш.</summary>
        public static bool ShouldForceWinInet(int stuckCount, bool connectionsKnown, bool connectionsProxyOn, bool connectionsOurs)
        {
            // stuckCount counts the earlier blocks, so +1 is the current one. Exact equality
            // forces once per streak: 1 forces, 0 and 2 do not.
            if (stuckCount + 1 != ForceWinInetAfter) return false;  // только вторая подряд.
            if (!connectionsKnown) return false;                    // снимок неизвестен — ждём следующий тик.
            // A proxy that is on and not ours is never overwritten.
            return !connectionsProxyOn || connectionsOurs;
        }

        public static bool ShouldWarnUser(int stuckCount)
        {
            // Warns from stuckCount 2 onward, on every later tick of the streak.
            return stuckCount + 1 >= WarnUserAfter;
        }

        /// <summary>Следить дальше, пока есть сессия браузера, трасса на диске или спокойных тиков мало.</summary>
        public static bool ShouldKeepWatching(bool browserSession, bool traceOnDisk, int calmTicks)
        {
            // Any one reason keeps watching; only 20 or more calm ticks, with no session and no
            // trace, let it rest.
            return browserSession || traceOnDisk || calmTicks < CalmTicksBeforeRest;
        }
    }
}
