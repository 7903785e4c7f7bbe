using System;

namespace Sylevik.Core
{
    /// <summary>
    /// Общая вина источника: несколько узлов подряд умерли с тем же симптомом —
    /// виноват не узел, и обход узлов альтернативы не находит. Подозрение
    /// проставляется двумя одинаковыми исходами подряд с РАЗНЫХ хостов.
    /// </summary>
    public sealed class SharedFailureDetector
    {
        /// <summary>Порог общей вины — два одинаковых исхода с разных хостов подряд.</summary>
        public const int RepeatsToSuspect = 2;

        private string _signature;
        private string _host;
        private int _streak;
        private bool _suspected;

        public string Signature { get { return _signature; } }

        public int Streak { get { return _streak; } }

        public bool Suspected { get { return _suspected; } }

        /// <summary>Подпись исхода: вердикт, причина и ошибка.</summary>
        public static string SignatureOf(string verdict, string cause, string err)
        {
            return (string.IsNullOrEmpty(verdict) ? "-" : verdict) + "/" +
                (string.IsNullOrEmpty(cause) ? "-" : cause) + "/" +
                (string.IsNullOrEmpty(err) ? "-" : err);
        }

        /// <summary>Учитывает исход проверки; host — хост проверенного узла.</summary>
        public void Add(string verdict, string cause, string err, string host)
        {
            string sig = SignatureOf(verdict, cause, err);
            // An empty host never matches the last host, so it can extend a streak.
            bool sameHost = !string.IsNullOrEmpty(host)
                && string.Equals(host, _host, StringComparison.OrdinalIgnoreCase);
            // The streak grows only on the same signature from a different host. A repeat from the
            // same host restarts it at 1.
            _streak = string.Equals(sig, _signature, StringComparison.Ordinal) && !sameHost
                ? _streak + 1 : 1;
            _signature = sig;
            _host = host;
            // Once set, Suspected stays true for this instance, even if the streak later resets.
            if (_streak >= RepeatsToSuspect)
                _suspected = true;
        }
    }
}
