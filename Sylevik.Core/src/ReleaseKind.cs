using System.Security.Cryptography;

namespace Sylevik.Core
{
    // What form a release comes in.
    public enum ReleaseKind
    {
        /// <summary>
        /// Zero value: an unset release kind reads as Installer.
        /// </summary>
        Installer,
        Blobs
    }
}
