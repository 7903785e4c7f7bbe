namespace Sylevik.Core
{
    /// <summary>One file of a signed release: where it goes, its size and its SHA-256 (which is also
    /// its name under the release's blob base).</summary>
    public sealed class ReleaseFile
    {
        public ReleaseFile(string path, long size, string sha256)
        {
            Path = path;
            Size = size;
            Sha256 = sha256;
        }

        public string Path { get; private set; }
        public long Size { get; private set; }
        public string Sha256 { get; private set; }
    }
}
