using System;

namespace Sylevik.Core
{
    /// <summary>The service's answer to a sent message: {id, ts}, plus the HTTP status.</summary>
    public sealed class SentMessage
    {
        public long Id { get; set; }
        public DateTime TsUtc { get; set; }
        public string TsRaw { get; set; }
        public int Status { get; set; }
    }
}
