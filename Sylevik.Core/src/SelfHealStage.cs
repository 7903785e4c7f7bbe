namespace Sylevik.Core
{
    /// <summary>The stage at which a self-heal run noticed the session was broken.</summary>
    public static class SelfHealStage
    {
        public const string CoreExit = "core_exit";
        public const string Tcp = "tcp";
        public const string Tunnel = "tunnel";

        /// <summary>Named like the health-check log: "tcp" for the node, "tunnel" for the path through it.</summary>
        public static string FromVerdict(HealthTickVerdict verdict)
        {
            return verdict == HealthTickVerdict.TunnelFail ? Tunnel : Tcp;
        }
    }
}
