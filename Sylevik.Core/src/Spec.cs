/*
 * Browser proxy check vocabulary: verdicts, what holds the proxy setting, why a check ended, and
 * what triggered a check or recheck.
 */
namespace Sylevik.Core {
    public enum BrowserProxyVerdict {
        Unknown,
        Fine,
        Bypassing
    }
    public enum BrowserProxyHolder {
        None,
        Extension,
        Policy,
        Unknown
    }
    public enum BrowserCheckWhy {
        Ok,
        NoBrowsers,
        NoProfiles,
        ReadFailed,
        Crashed
    }
    public enum BrowserCheckSource {
        Session,
        Recheck,
        Startup,
        // The first check found the app no longer connected.
        TickWhileStopping
    }
    public enum BrowserRecheckSource {
        Auto,
        Focus,
        AfterOpen
    }
}
