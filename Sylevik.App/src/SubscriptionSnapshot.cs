/*
 * A data holder for one saved subscription: its URL, status, expiry, save time, links and
 * location, with Links starting as an empty list rather than null.
 */
using System;
using System.Collections.Generic;

namespace Sylevik.App
{
    // The persisted record of one confirmed subscription.
    internal sealed class SubscriptionSnapshot
    {
        public string SubUrl;
        public string Status;
        public DateTime? ExpireAtUtc;
        public DateTime SavedAtUtc;
        public List<string> Links;
        public string Location;

        public SubscriptionSnapshot() { Links = new List<string>(); }
    }
}
