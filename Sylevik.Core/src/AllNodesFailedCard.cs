/*
 * Six card variants as a plain enum; Default is value zero.
 */
namespace Sylevik.Core {
    public enum AllNodesFailedCard {
        Default,
        Network,
        Dns,
        Budget,
        FreshKey,
        TlsIntercept
    }
}
