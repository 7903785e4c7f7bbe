namespace Sylevik.Core
{
    /// <summary>A start of the core or the TUN helper that was refused before the program ran.</summary>
    public sealed class CoreStartBlockHit
    {
        public CoreStartBlockHit(CoreStartBlockKind kind, int? osCode, bool tun)
        {
            Kind = kind;
            OsCode = osCode;
            Tun = tun;
        }

        public CoreStartBlockKind Kind { get; private set; }
        /// <summary>The Windows error code of the refused start, when there was one.</summary>
        public int? OsCode { get; private set; }
        /// <summary>The refused program was the TUN helper, not the core.</summary>
        public bool Tun { get; private set; }
    }
}
