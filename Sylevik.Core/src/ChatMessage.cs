using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>One message of the support chat as the service sends it (or as the window adds it
    /// locally): author, text, time, pictures, files and the service's action buttons.</summary>
    public sealed class ChatMessage
    {
        public long Id { get; set; }

        /// <summary>"support", "user" or "note" (a line the window itself adds).</summary>
        public string Author { get; set; }

        public string Text { get; set; }

        /// <summary>DateTime.MinValue when the service sent no readable time.</summary>
        public DateTime TsUtc { get; set; }

        /// <summary>The time exactly as the service wrote it.</summary>
        public string TsRaw { get; set; }

        public List<ChatAttachment> Attachments { get; set; }
        public List<ChatFile> Files { get; set; }
        public List<ChatAction> Actions { get; set; }

        public bool FromUser
        {
            get { return string.Equals(Author, "user", StringComparison.Ordinal); }
        }

        /// <summary>A line the window wrote itself; it never came from the service.</summary>
        public bool LocalNote { get; set; }

        public bool HasAttachments { get { return Attachments != null && Attachments.Count > 0; } }
        public bool HasFiles { get { return Files != null && Files.Count > 0; } }
        public bool HasActions { get { return Actions != null && Actions.Count > 0; } }
    }
}
