using System;

namespace Sylevik.Core
{
    /// <summary>Ограничитель частоты сообщений «все узлы не подключились».</summary>
    public sealed class AllNodesFailedGate
    {
        /// <summary>Пауза между сообщениями при автопереподключении, в минутах.</summary>
        public const int AutoCooldownMinutes = 10;

        /// <summary>
        /// MinValue means nothing has been sent yet, so the first notice always goes out.
        /// </summary>
        private DateTime _lastEmitUtc = DateTime.MinValue;

        /// <summary>
        /// Можно ли выдать сообщение: при автопереподключении — не чаще раза в
        /// AutoCooldownMinutes, в ручном режиме — всегда.
        /// </summary>
        public bool MayEmit(bool autoReconnect, DateTime nowUtc)
        {
            // A nowUtc earlier than the last send also counts as inside the cooldown.
            if (autoReconnect && _lastEmitUtc != DateTime.MinValue
                && (nowUtc - _lastEmitUtc).TotalMinutes < AutoCooldownMinutes)
                return false;
            // Manual sends also reset the time, so a manual notice starts a cooldown for automatic
            // ones.
            _lastEmitUtc = nowUtc;
            return true;
        }
    }
}
