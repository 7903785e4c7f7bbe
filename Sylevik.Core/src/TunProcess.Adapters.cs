using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Sylevik.Core
{
    // The adapter side of the tunnel helper: which network adapters exist and which of them are
    // ours. Read through NetworkInterface, so it needs no native call.
    public sealed partial class TunProcess
    {
        public const string Brand = "Sylevik";

        /// <summary>
        /// The adapter the helper creates is named after the brand, e.g. "SylevikTun".
        /// </summary>
        public const string AdapterNameSuffix = "Tun";

        /// <summary>
        /// One network adapter as the ownership and foreign-VPN checks see it.
        /// </summary>
        public sealed class AdapterCandidate
        {
            public AdapterCandidate(string name, string description, OperationalStatus status,
                NetworkInterfaceType type, int ipv4Index)
            {
                Name = name ?? string.Empty;
                Description = description ?? string.Empty;
                Status = status;
                Type = type;
                Ipv4Index = ipv4Index;
            }

            public string Name { get; private set; }

            public string Description { get; private set; }

            public OperationalStatus Status { get; private set; }

            public NetworkInterfaceType Type { get; private set; }

            /// <summary>
            /// The IPv4 interface index, 0 when the adapter has no IPv4 side.
            /// </summary>
            public int Ipv4Index { get; private set; }
        }

        /// <summary>
        /// Every adapter the system lists, in its order.
        /// </summary>
        public static IList<AdapterCandidate> CollectCandidates()
        {
            var list = new List<AdapterCandidate>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                int index = 0;
                try
                {
                    IPv4InterfaceProperties v4 = nic.GetIPProperties().GetIPv4Properties();
                    if (v4 != null) index = v4.Index;
                }
                catch (NetworkInformationException) { }
                catch (NotImplementedException) { }
                list.Add(new AdapterCandidate(nic.Name, nic.Description, nic.OperationalStatus,
                    nic.NetworkInterfaceType, index));
            }
            return list;
        }

        /// <summary>
        /// True for an adapter named like the one our helper creates: the brand plus "Tun" at the
        /// start, in any case, e.g. "SylevikTun" or "SylevikTun0".
        /// </summary>
        public static bool IsOwnedAdapterName(string name, string brand)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(brand)) return false;
            return name.StartsWith(brand + AdapterNameSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Our adapter by name, or by a description that starts with the brand, which is how the
        /// driver labels adapters of our pool. Some hosts report the name as the description, so
        /// the name check comes first.
        /// </summary>
        public static bool LooksLikeOurAdapter(string name, string description, string brand)
        {
            if (IsOwnedAdapterName(name, brand)) return true;
            return !string.IsNullOrEmpty(brand) && !string.IsNullOrEmpty(description)
                && description.StartsWith(brand, StringComparison.OrdinalIgnoreCase);
        }
    }
}
