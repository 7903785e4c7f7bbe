namespace Sylevik.App.Bypass
{
    public enum IpRangesFetchStatus
    {
        Fresh,        // 200 — body saved to disk
        NotModified,  // 304 — the cached body is current
        NoContent,    // 204 — the server publishes no list (distinct from empty 200)
        /// <summary>
        /// Kept apart from Failed so a caller can tell throttling from a fault.
        /// </summary>
        RateLimited,  // 429
        Failed,       // transport / 5xx / body too large — cached copy stays intact
    }
}
