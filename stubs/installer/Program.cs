// Stand-in for Sylevik's installer (SylevikLegacySetup-<ver>.exe, an Inno Setup program), which
// can't be had here. The backend stand-in publishes this file as the update blob. It installs
// nothing, closes nothing and starts nothing: it records how it was started (its command line
// on stdout and, with /LOG="file", in that file as the installer's log) and exits 0.
using System;
using System.IO;

public static class Program
{
    public static int Main(string[] args)
    {
        string line = "Setup command line: " + string.Join(" ", args);
        Console.WriteLine(line);
        foreach (string arg in args)
        {
            if (arg.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase))
            {
                File.AppendAllText(arg.Substring(5).Trim('"'), line + Environment.NewLine);
            }
        }
        return 0;
    }
}
