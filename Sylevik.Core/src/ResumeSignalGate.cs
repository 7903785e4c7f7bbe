using System;

namespace Sylevik.Core
{
    /// <summary>
    /// health-check: шлюз приёма сигнала возобновления (чистая бизнес-логика, без Windows-вызовов -- по образцу
    /// <see cref="ResumePolicy"/>).
    ///
    /// Один физический сон может прийти парой сигналов подряд; второй сигнал внутри окна глотается, чтобы не
    /// запускать цепочку reconnect дважды.
    /// </summary>
    public sealed class ResumeSignalGate
    {
        private readonly TimeSpan _window;
        /// <summary>Last ACCEPTED signal time (UTC), or MinValue = no signal accepted yet.</summary>
        private DateTime _lastAcceptedUtc;

        /// <param name="window">
        /// Минимальный интервал между приёмом сигнала и предыдущего: сигнал, пришедший не раньше чем через window
        /// после последнего принятого, считается новым; более ранний — это сдвоенный сигнал возобновления и глотается.</param>
        public ResumeSignalGate(TimeSpan window)
        {
            _window = window;
        }

        /// <summary>true = сигнал принят (и записан); false = сигнал-дубликат (проглочен).</summary>
        public bool TryAccept(DateTime nowUtc)
        {
            // MinValue means nothing accepted yet, so the first signal always passes. A signal
            // earlier than the last accepted one, as after a clock step back, is accepted too.
            bool tooSoon = _lastAcceptedUtc != DateTime.MinValue
                && nowUtc >= _lastAcceptedUtc
                && (nowUtc - _lastAcceptedUtc) < _window;
            if (tooSoon) return false;

            // Only accepted signals move the anchor. With a 5-second window, signals at 0, 3 and 6
            // seconds give accept, swallow, accept.
            _lastAcceptedUtc = nowUtc;
            return true;
        }
    }
}
