using System;

namespace Sylevik.Core
{
    /// <summary>How a self-heal run ended.</summary>
    public static class SelfHealOutcome
    {
        public const string SameNode = "same_node";
        public const string OtherNode = "other_node";
        public const string Failed = "failed";

        /// <summary>A run that did not bring the connection back.</summary>
        public static bool IsBad(string outcome)
        {
            return string.Equals(outcome, Failed, StringComparison.Ordinal);
        }
    }
}
