using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Whether support takes messages right now, as the service says it: the <c>gate</c> object of a
    /// /chat/messages body, or the <c>context</c> of a 403 <c>support_disabled</c>:
    /// <c>{"blocked":false,"allowRead":true,"title":"…","message":"…","until":"…","rev":1}</c>.
    /// </summary>
    public sealed class SupportGate
    {
        public SupportGate()
        {
            Enabled = true;
            AllowRead = true;
        }

        /// <summary>Support takes messages.</summary>
        public bool Enabled { get; set; }

        /// <summary>Support takes no messages: the composer is locked and the closed panel shows.</summary>
        public bool Blocked { get { return !Enabled; } }

        /// <summary>While closed, the conversation may still be shown on request.</summary>
        public bool AllowRead { get; private set; }

        public string Title { get; set; }
        public string Message { get; set; }

        /// <summary>When support opens again, if the service said.</summary>
        public DateTime? UntilUtc { get; set; }

        /// <summary>The service's revision of the gate; a new one means a new closure or reopening.</summary>
        public int Rev { get; set; }

        /// <summary>The <c>gate</c> of a /chat/messages body; null when the body carries none.</summary>
        public static SupportGate Parse(Dictionary<string, object> root)
        {
            Dictionary<string, object> gate = Json.GetObject(root, "gate");
            return gate == null ? null : Read(gate, true);
        }

        /// <summary>The context of a 403 <c>support_disabled</c>. The code alone already says support is
        /// closed, so a missing context still gives a closed gate.</summary>
        public static SupportGate FromErrorContext(Dictionary<string, object> context)
        {
            if (context == null) return new SupportGate { Enabled = false };
            // A context that does not say otherwise is a closure: that is what the error code reports.
            return Read(context, false);
        }

        private static SupportGate Read(Dictionary<string, object> obj, bool openByDefault)
        {
            bool? blocked = Json.GetNullableBool(obj, "blocked");
            return new SupportGate
            {
                Enabled = blocked.HasValue ? !blocked.Value : openByDefault,
                AllowRead = Json.GetBool(obj, "allowRead", true),
                Title = Blank(Json.GetString(obj, "title")),
                Message = Blank(Json.GetString(obj, "message")),
                UntilUtc = TrialApi.ParseServerDate(Json.GetString(obj, "until")),
                Rev = Json.GetInt(obj, "rev", 0)
            };
        }

        /// <summary>True when the two gates would show differently; a null gate differs from any other.</summary>
        public static bool Differs(SupportGate a, SupportGate b)
        {
            if (a == null || b == null) return !ReferenceEquals(a, b);
            return a.Enabled != b.Enabled
                || a.AllowRead != b.AllowRead
                || a.Rev != b.Rev
                || a.UntilUtc != b.UntilUtc
                || !string.Equals(a.Title, b.Title, StringComparison.Ordinal)
                || !string.Equals(a.Message, b.Message, StringComparison.Ordinal);
        }

        private static string Blank(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
