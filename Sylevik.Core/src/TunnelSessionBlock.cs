using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// A failure of Windows to install the adapter driver in this session. Until the computer
    /// restarts another full-tunnel attempt ends the same way, so automatic attempts skip it and
    /// a manual one is tried again only a few times. Nothing of it is saved: a restart clears it.
    /// </summary>
    public sealed class TunnelSessionBlock
    {
        /// <summary>Failures after which a manual attempt is skipped too.</summary>
        public const int ManualRetries = 2;

        private readonly object _sync = new object();
        private TunnelBlockReason _reason;
        private string _codes;
        private int _count;
        private int _lastTick;

        /// <summary>The error codes of the last failure, e.g. <c>0x0000048c,0</c>; null when none.</summary>
        public string Codes
        {
            get { lock (_sync) return _codes; }
            set { lock (_sync) _codes = value; }
        }

        public int Count { get { lock (_sync) return _count; } }

        public bool IsActive { get { lock (_sync) return _count > 0; } }

        /// <summary>Records a failure; only a failed driver install blocks the session.</summary>
        public bool Note(TunnelBlockReason reason, string codes, int nowTick)
        {
            if (reason != TunnelBlockReason.DriverInstallFailed) return false;
            lock (_sync)
            {
                _reason = reason;
                _codes = string.IsNullOrEmpty(codes) ? null : codes;
                _count++;
                _lastTick = nowTick;
            }
            return true;
        }

        /// <summary>Time since the last failure.</summary>
        public int AgeMs(int nowTick)
        {
            lock (_sync) return _count == 0 ? 0 : unchecked(nowTick - _lastTick);
        }

        /// <summary>An automatic attempt is skipped while the block holds; a manual one after <see cref="ManualRetries"/> failures.</summary>
        public bool ShouldSkipAttempt(bool manual, int nowTick)
        {
            lock (_sync)
            {
                if (_count == 0) return false;
                return !manual || _count >= ManualRetries;
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _count = 0;
                _codes = null;
                _reason = TunnelBlockReason.None;
            }
        }

        /// <summary>The card of the block.</summary>
        public TunnelDiagnosis Describe()
        {
            TunnelBlockReason reason;
            lock (_sync) reason = _count == 0 ? TunnelBlockReason.None : _reason;
            return TunnelCapability.Describe(reason);
        }

        /// <summary>The cause in a few words, e.g. for a chat reply.</summary>
        public static string ShortText(string codes)
        {
            string code = FirstCode(codes);
            return "Windows не установила драйвер сетевого адаптера" + (code == null ? string.Empty : " (код " + code + ")");
        }

        /// <summary>The cause and what helps, said plainly: reconnecting does not.</summary>
        public static string HonestText(string codes)
        {
            return ShortText(codes) + ". Переподключение этого не исправит: режим «Весь трафик» заработает после перезагрузки компьютера. До тех пор Sylevik работает в режиме «Только браузер».";
        }

        private static string FirstCode(string codes)
        {
            if (string.IsNullOrEmpty(codes)) return null;
            string first = codes.Split(',')[0].Trim();
            return first.Length == 0 ? null : first;
        }
    }
}
