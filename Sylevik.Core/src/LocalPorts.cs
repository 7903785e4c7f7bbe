using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>Пара локальных портов моста: SOCKS-листенер ядра и HTTP-листенер.</summary>
    public sealed class LocalPortPair
    {
        public LocalPortPair(int socks, int http)
        {
            // Only 1..65535 is accepted; 0 is rejected rather than meaning "any port".
            if (socks <= 0 || socks > 65535) throw new ArgumentOutOfRangeException("socks");
            if (http <= 0 || http > 65535) throw new ArgumentOutOfRangeException("http");
            // The two listeners cannot share a port.
            if (socks == http) throw new ArgumentException("socks и http не могут быть одним портом", "http");
            Socks = socks;
            Http = http;
        }

        /// <summary>SOCKS-листенер ядра.</summary>
        public int Socks { get; private set; }

        public int Http { get; private set; }

        public bool Contains(int port)
        {
            return port == Socks || port == Http;
        }

        public override string ToString()
        {
            return "socks=" + Socks.ToString(CultureInfo.InvariantCulture) + " http=" + Http.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Итог выбора портов до старта ядра: назначенная пара, сдвиг от пары по умолчанию
    /// и сведения для строки отчёта.</summary>
    public sealed class LocalPorts
    {
        public LocalPorts(LocalPortPair pair, int shift, int busyPort, bool exhausted, string holderName,
            string failure)
        {
            if (pair == null) throw new ArgumentNullException("pair");
            Pair = pair;
            // Negative shift or busy port is clamped to 0, so LogLine never prints a negative.
            Shift = shift < 0 ? 0 : shift;
            BusyPort = busyPort < 0 ? 0 : busyPort;
            Exhausted = exhausted;
            // This may be null; LogLine prints it as "?".
            HolderName = holderName;
            Failure = failure;
        }

        /// <summary>Назначенная пара портов.</summary>
        public LocalPortPair Pair { get; private set; }

        public int Socks
        {
            get { return Pair.Socks; }
        }

        public int Http
        {
            get { return Pair.Http; }
        }

        /// <summary>На сколько шагов пара сдвинута от пары по умолчанию; 0 — не сдвигалась.</summary>
        public int Shift { get; private set; }

        /// <summary>Занятый порт, из-за которого пришлось сдвигаться.</summary>
        public int BusyPort { get; private set; }

        /// <summary><c>true</c> — все кандидаты оказались заняты.</summary>
        public bool Exhausted { get; private set; }

        /// <summary>Имя процесса, занявшего порт.</summary>
        public string HolderName { get; private set; }

        /// <summary>Текст сбоя выбора портов.</summary>
        public string Failure { get; private set; }

        /// <summary>Пара по умолчанию без сдвига и без сбоя.</summary>
        public static readonly LocalPorts Default = new LocalPorts(LocalPortPicker.Default, 0, 0, false, null, null);

        public static LocalPorts Fallback(string failure)
        {
            // An empty failure becomes "unknown", so Failure is non-null and LogLine always writes
            // a fail= field.
            return new LocalPorts(LocalPortPicker.Default, 0, 0, false, null, string.IsNullOrEmpty(failure) ? "unknown" : failure);
        }

        public LocalPorts WithHolder(string holderName)
        {
            // Returns a copy, because every property has a private setter.
            return new LocalPorts(Pair, Shift, BusyPort, Exhausted, holderName, Failure);
        }

        /// <summary>Строка отчёта о выборе портов; пустой владелец пишется как <see cref="PortHolder.UnknownName"/>.</summary>
        public string LogLine()
        {
            string socksPick = "local_ports socks=" + Socks.ToString(CultureInfo.InvariantCulture)
                + " http=" + Http.ToString(CultureInfo.InvariantCulture);
            string holder = string.IsNullOrEmpty(HolderName) ? PortHolder.UnknownName : HolderName;
            // Exhausted is checked before Shift: "local_ports socks=2000 http=2001 pick=none
            // busy=2000 holder=?".
            if (Exhausted)
            {
                return socksPick + " pick=none busy=" + BusyPort.ToString(CultureInfo.InvariantCulture)
                    + " holder=" + holder;
            }
            if (Shift > 0)
            {
                // Example: "local_ports socks=2002 http=2003 pick=shift n=2 busy=2000
                // holder=svchost".
                return socksPick + " pick=shift n=" + Shift.ToString(CultureInfo.InvariantCulture)
                    + " busy=" + BusyPort.ToString(CultureInfo.InvariantCulture) + " holder=" + holder;
            }
            // fail= is added only here, for the default pair; shifted and exhausted lines never
            // carry it.
            return socksPick + " pick=default" + (Failure == null ? string.Empty : " fail=" + Failure);
        }
    }
}
