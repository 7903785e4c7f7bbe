using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;

namespace Sylevik.Core
{
    /// <summary>
    /// Dial-up and built-in Windows VPN connections (RAS). A live RAS link owns the default
    /// route the same way a foreign VPN does, so the environment report names it.
    /// </summary>
    public static class RasConnections
    {
        /// <summary>
        /// What kind of RAS link is up now: "none", "ppp" (dial-up or PPPoE) or "vpn" (a
        /// phonebook VPN entry carried over a tunnel interface).
        /// </summary>
        public sealed class Snapshot
        {
            public Snapshot(string kindWord)
            {
                KindWord = kindWord;
            }

            public string KindWord { get; private set; }
        }

        /// <summary>
        /// Entry names from the user's and the machine's phonebook files. A file that exists but
        /// cannot be read sets <paramref name="failed"/>.
        /// </summary>
        public static IList<string> PhonebookEntryNames(out bool failed)
        {
            failed = false;
            var names = new List<string>();
            foreach (string path in PhonebookPaths())
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    // Phonebooks are INI files: each [section] is one entry.
                    foreach (string raw in File.ReadAllLines(path))
                    {
                        string line = raw.Trim();
                        if (line.Length > 2 && line[0] == '[' && line[line.Length - 1] == ']')
                        {
                            string name = line.Substring(1, line.Length - 2);
                            if (!names.Contains(name)) names.Add(name);
                        }
                    }
                }
                catch (IOException) { failed = true; }
                catch (UnauthorizedAccessException) { failed = true; }
            }
            return names;
        }

        public static Snapshot Inspect()
        {
            bool failed;
            IList<string> entries = PhonebookEntryNames(out failed);
            string kind = "none";
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ppp)
                {
                    // A phonebook entry carried over PPP is the built-in VPN client.
                    if (entries.Contains(nic.Name)) return new Snapshot("vpn");
                    kind = "ppp";
                }
                else if (entries.Contains(nic.Name)) return new Snapshot("vpn");
            }
            return new Snapshot(kind);
        }

        private static IEnumerable<string> PhonebookPaths()
        {
            const string Tail = @"Microsoft\Network\Connections\Pbk\rasphone.pbk";
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Tail);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Tail);
        }
    }
}
