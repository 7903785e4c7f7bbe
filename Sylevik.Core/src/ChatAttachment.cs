namespace Sylevik.Core
{
    /// <summary>A picture in a chat message, or the service's answer to an upload:
    /// {kind, id, name, mime, bytes, width, height}.</summary>
    public sealed class ChatAttachment
    {
        public string Id { get; set; }

        /// <summary>"image" or "file" as the service named it; null when it did not say.</summary>
        public string Kind { get; set; }

        public string Name { get; set; }
        public string Mime { get; set; }
        public long Bytes { get; set; }

        /// <summary>0 when the service did not send the size.</summary>
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>The HTTP status the upload was answered with (0 for a received message).</summary>
        public int UploadStatus { get; set; }
    }
}
