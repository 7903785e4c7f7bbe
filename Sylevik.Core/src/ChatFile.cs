namespace Sylevik.Core
{
    /// <summary>A file (not a picture) in a chat message: {kind:'file', id, name, mime, bytes, available}.</summary>
    public sealed class ChatFile
    {
        public string Id { get; set; }

        /// <summary>The display name, already made safe by <see cref="AttachmentPolicy.SafeFileName"/>.</summary>
        public string Name { get; set; }

        public string Mime { get; set; }
        public long Bytes { get; set; }

        /// <summary>False once the service no longer keeps the file; it can then not be downloaded.</summary>
        public bool Available { get; set; }
    }
}
