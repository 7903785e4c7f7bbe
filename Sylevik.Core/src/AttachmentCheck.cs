namespace Sylevik.Core
{
    /// <summary>What the attachment rules say about one picked file: accepted or not, why not,
    /// and what it is.</summary>
    public sealed class AttachmentCheck
    {
        internal AttachmentCheck(bool ok, string kind, bool isImage, string result, string error)
        {
            Ok = ok;
            Kind = kind;
            IsImage = isImage;
            Result = result;
            Error = error;
        }

        public bool Ok { get; private set; }

        /// <summary>The sniffed type: png, jpeg, webp, pdf, docx, xlsx, txt, mp4; null when unknown.</summary>
        public string Kind { get; private set; }

        /// <summary>Sent as a picture (shown inline) rather than as a file.</summary>
        public bool IsImage { get; private set; }

        /// <summary>The text shown to the user when the file is refused; null when accepted.</summary>
        public string Error { get; private set; }

        /// <summary>The log word of the outcome: ok, empty, too_large, bad_type.</summary>
        internal string Result { get; private set; }
    }
}
