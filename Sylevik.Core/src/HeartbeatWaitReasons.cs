/*
 * Six wait reasons as lowercase string constants, fixed at compile time in each assembly that
 * reads them.
 */
namespace Sylevik.Core {
    public static class HeartbeatWaitReasons {
        public const string Screen = "screen";
        public const string Payment = "payment";
        public const string Expired = "expired";
        public const string Expiring = "expiring";
        public const string Support = "support";
        public const string Server = "server";
    }
}
