namespace Sylevik.Core
{
    /// <summary>
    /// The newest release of the update channel as <c>GET /app/v1/update/manifest</c> names it:
    /// <c>{"version","url","sha256","mandatory","notes","releasedAt"}</c>. Also built from a
    /// verified signed release, so the download path takes one shape.
    /// </summary>
    public sealed class UpdateManifest
    {
        public string Version { get; set; }

        /// <summary>Where the installer is downloaded from; only our own hosts are trusted.</summary>
        public string Url { get; set; }

        /// <summary>Lower- or upper-case hex SHA-256 of the installer.</summary>
        public string Sha256 { get; set; }

        public bool Mandatory { get; set; }
        public string Notes { get; set; }
        public string ReleasedAt { get; set; }
    }
}
