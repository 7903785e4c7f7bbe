// Stand-in for the TUN helper that Sylevik starts as sylevik-tun.exe beside wintun.dll
// (HOST.md §6). It creates no adapter and moves no traffic: it takes its arguments, writes one
// logrus-style line saying that it started, and runs until it is stopped (exit 0). Full tunnel
// then goes the way the project's code goes when the Windows adapter and route calls fail.
using System;
using System.Threading;

namespace SylevikTunStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("time=\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\" level=info msg=\"tun started (" + string.Join(" ", args) + ")\"");
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
