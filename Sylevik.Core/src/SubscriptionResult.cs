using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// One answer of the subscription address (<see cref="SubscriptionClient.Fetch"/>): the links
    /// the core can use, and what the headers say about the subscription, the served location and
    /// the freshness of the body.
    /// </summary>
    public sealed class SubscriptionResult
    {
        public SubscriptionResult()
        {
            Profiles = new List<VlessLink>();
            Served = ServedLocation.None;
        }

        /// <summary>The HTTP status of the answer.</summary>
        public int HttpStatus { get; internal set; }

        /// <summary>The server is still issuing the subscription (202); there are no links yet.</summary>
        public bool Activating { get; internal set; }

        /// <summary>The links a configuration can be built for, in the server's order.</summary>
        public List<VlessLink> Profiles { get; internal set; }

        /// <summary>Some links were dropped because the core cannot use them.</summary>
        public bool AnyUnsupported { get; internal set; }

        /// <summary>Links came, but none the core can use.</summary>
        public bool UnsupportedOnly { get { return AnyUnsupported && Profiles.Count == 0; } }

        /// <summary>The dropped links, e.g. <c>vmess:xhttp/tls=network:xhttp</c>.</summary>
        public string UnsupportedSummary { get; internal set; }

        /// <summary>An answer without any proxy link: the panel's handshake for an ended, blocked
        /// or over-limit subscription.</summary>
        public bool IsStub { get { return !Activating && Profiles.Count == 0 && !AnyUnsupported; } }

        /// <summary><c>profile-title</c>, or the name of the stub's placeholder link.</summary>
        public string Title { get; set; }

        /// <summary><c>x-sub-state</c>, lower case: active, expired, limited, disabled, device_limit, hwid_not_supported.</summary>
        public string SubState { get; set; }

        /// <summary>The <c>announce</c> text of the panel.</summary>
        public string Announce { get; internal set; }

        public bool DeviceLimit { get { return SubState == "device_limit"; } }
        public bool Suspended { get { return SubState == "disabled" || SubState == "suspended"; } }
        public bool HwidNotSupported { get { return SubState == "hwid_not_supported"; } }

        /// <summary>The server answered from a kept copy (<c>X-Ion-Sub-Stale</c>).</summary>
        public bool Stale { get; internal set; }
        public int StaleAgeS { get; internal set; }
        public string StaleReason { get; internal set; }

        /// <summary>The location asked for; null is Auto.</summary>
        public string RequestedLocation { get; internal set; }

        /// <summary>The location the server says it served.</summary>
        public ServedLocation Served { get; internal set; }
    }
}
