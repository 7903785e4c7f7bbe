namespace Sylevik.App.Content
{
    public enum ContentBlockKind
    {
        Title,
        Text,
        Steps,
        Button,
        KeyField,
        Qr,
        Divider,
        Callout,
        Lead,
        List,
    }

    /// <summary>
    /// Has the same first three members as IpRangesFetchStatus, but no member for 204 or 429.
    /// </summary>
    public enum ContentFetchStatus
    {
        Fresh,        // 200 — body saved to disk
        NotModified,  // 304 — the cached body is current
        Failed,       // transport / 5xx / body too large — cached copy stays intact
    }

    internal enum NoticeCardKind
    {
        Feed,
        Subscription,
        Broadcast,
    }
}
