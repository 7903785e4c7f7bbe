using System;

namespace Sylevik.Core
{
    /// <summary>
    /// What the user typed or pasted into the invitation field: a code (<c>K7MPQ2</c>) or a whole
    /// invitation link (<c>https://sylevik.example/r/K7MPQ2</c>), read into the code that is sent.
    /// </summary>
    public sealed class InviteCodeInput
    {
        public const int MinLength = 4;
        public const int MaxLength = 16;

        private InviteCodeInput(string code, bool empty, bool valid)
        {
            Code = code;
            IsEmpty = empty;
            IsValid = valid;
        }

        /// <summary>The code in upper case; null when none could be read.</summary>
        public string Code { get; private set; }
        public bool IsEmpty { get; private set; }
        public bool IsValid { get; private set; }

        public static InviteCodeInput Parse(string text)
        {
            string raw = (text ?? string.Empty).Trim();
            if (raw.Length == 0) return new InviteCodeInput(null, true, false);
            if (raw.Length > ReferralLimits.InputMax) return new InviteCodeInput(null, false, false);
            string candidate = raw;
            Uri uri;
            if (raw.IndexOf("://", StringComparison.Ordinal) > 0 && Uri.TryCreate(raw, UriKind.Absolute, out uri))
            {
                // A link carries the code as its last path segment (…/r/K7MPQ2).
                candidate = uri.AbsolutePath.TrimEnd('/');
                candidate = candidate.Substring(candidate.LastIndexOf('/') + 1);
            }
            string code = candidate.ToUpperInvariant();
            bool valid = code.Length >= MinLength && code.Length <= MaxLength;
            foreach (char c in code)
            {
                if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) valid = false;
            }
            return new InviteCodeInput(valid ? code : null, false, valid);
        }
    }
}
