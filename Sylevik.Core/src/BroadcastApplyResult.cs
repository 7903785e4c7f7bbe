using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>What taking a heartbeat's broadcasts changed.</summary>
    public sealed class BroadcastApplyResult
    {
        // The visible set changed (worth a log line).
        public bool Changed;
        // Something that is stored changed (the set, its account or its seal).
        public bool Persist;
        // The visible broadcasts, one "id display/repeat" each.
        public List<string> Current = new List<string>();
    }
}
