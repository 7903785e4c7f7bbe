using System;
using System.Collections.Generic;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>Чей процесс слушает локальный порт моста.</summary>
    public sealed class PortHolderReport
    {
        /// <summary>
        /// A fresh report means "unknown": name "?", PidKnown false, TimedOut false.
        /// </summary>
        public PortHolderReport(int port)
        {
            Port = port;
            Name = PortHolder.UnknownName;
        }

        public int Port { get; private set; }

        /// <summary><c>false</c>, если слушателя с известным PID на порту не нашлось.</summary>
        public bool PidKnown { get; internal set; }

        public int Pid { get; internal set; }

        /// <summary>Имя процесса после <see cref="PortHolder.SanitizeName"/>, иначе
        /// <see cref="PortHolder.UnknownName"/>.</summary>
        public string Name { get; internal set; }

        /// <summary>Порт слушает процесс с именем нашего ядра. Это подозрение по имени, не свидетельство.</summary>
        public bool IsOurCore { get; internal set; }

        /// <summary>Поиск не уложился в предел времени (<see cref="PortHolder.BudgetMs"/>).</summary>
        public bool TimedOut { get; internal set; }
    }

    public static class PortHolder
    {
        /// <summary>Литерал «узнать не смогли».</summary>
        public const string UnknownName = "?";

        public const int BudgetMs = 1000;

        public const int MaxNameLength = 32;

        /// <summary>Имя процесса ядра без расширения.</summary>
        private static readonly string OurCoreName = "sylevik-core7.exe".Substring(
            0, "sylevik-core7.exe".Length - ".exe".Length);

        /// <summary>Владелец порта с пределом времени <see cref="BudgetMs"/>.</summary>
        public static PortHolderReport Find(int port)
        {
            return Find(port, BudgetMs);
        }

        public static PortHolderReport Find(int port, int budgetMs)
        {
            try
            {
                PortHolderReport result = null;
                // The lookup runs on a pool thread so a slow TCP table or process query cannot
                // hold the caller past the budget; a late result is discarded.
                ManualResetEvent done = new ManualResetEvent(false);
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        result = Lookup(port);
                    }
                    catch (Exception)
                    {
                        result = null;
                    }
                    finally
                    {
                        try { done.Set(); } catch (ObjectDisposedException) { }
                    }
                });
                PortHolderReport report = new PortHolderReport(port);
                // -1 waits without limit; a smaller negative makes WaitOne throw, which the outer
                // catch turns into an unknown report.
                if (!done.WaitOne(budgetMs))
                {
                    report.TimedOut = true;
                    return report;
                }
                // If Lookup threw, the report stays unknown but TimedOut is false.
                return result ?? new PortHolderReport(port);
            }
            catch (Exception)
            {
                return new PortHolderReport(port);
            }
        }

        /// <summary>Имя процесса попадает в отчёт, только если оно короткое и состоит из
        /// ASCII-букв, цифр, '.', '_' и '-'; иначе <see cref="UnknownName"/>.</summary>
        public static string SanitizeName(string name)
        {
            // Length is checked first, so a name over 32 characters is "?" even if every character
            // is allowed. "svchost" is kept; "my app" becomes "?".
            if (string.IsNullOrEmpty(name) || name.Length > MaxNameLength) return UnknownName;
            string value = name;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '.' || c == '_' || c == '-'))
                {
                    return UnknownName;
                }
            }
            return name;
        }

        /// <summary>Совпадает ли имя с именем нашего ядра.</summary>
        public static bool IsOurCore(string sanitizedName)
        {
            // Case is ignored, so "Sylevik-Core7" also matches.
            return string.Equals(sanitizedName, OurCoreName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Добавка к строкам диагноза порта.</summary>
        public static string LogSuffix(PortHolderReport report)
        {
            // Example: " port_holder=? pid_known=0".
            return " port_holder=" + (report == null ? UnknownName : report.Name)
                + " pid_known=" + (report != null && report.PidKnown ? "1" : "0");
        }

        /// <summary>Чистое определение: таблица слушателей + имя процесса по PID → <see cref="PortHolderReport"/>.
        /// Когда слушателей на порту несколько, предпочитается loopback-адрес.</summary>
        public static PortHolderReport Resolve(int port, IList<ListeningPortRow> rows, Func<int, string> processNameOf)
        {
            PortHolderReport report = new PortHolderReport(port);
            if (rows == null) return report;
            ListeningPortRow best = null;
            foreach (ListeningPortRow row in rows)
            {
                if (row == null || row.Port != port) continue;
                // The first matching row is kept unless a later one is loopback and it is not;
                // among loopback rows the first stays.
                if (best == null || (row.Loopback && !best.Loopback)) best = row;
            }
            // A PID of zero or below is treated as no known owner.
            if (best == null || best.OwnerPid <= 0) return report;
            report.PidKnown = true;
            report.Pid = best.OwnerPid;
            string name = processNameOf == null ? null : processNameOf(best.OwnerPid);
            // A name that cannot be read becomes "?" while PidKnown stays true.
            report.Name = SanitizeName(name);
            // This uses the sanitized name, so a rejected name never counts as our core.
            report.IsOurCore = IsOurCore(report.Name);
            return report;
        }

        private static PortHolderReport Lookup(int port)
        {
            IList<ListeningPortRow> rows = TcpTable.ListeningTcp();
            return Resolve(port, rows, ProcessNameOf);
        }

        /// <summary>Имя процесса по PID; null, если процесс недоступен или уже вышел.</summary>
        public static string ProcessNameOf(int pid)
        {
            try
            {
                using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pid))
                {
                    return process.ProcessName;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
