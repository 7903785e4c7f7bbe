/*
 * Enums for installer launch decisions and log outcomes, OkStale among them.
 */
namespace Sylevik.Core {
    public enum InstallerLaunch {
        Allow,
        SkipCooldown,
        AskHuman
    }
    public enum InstallerLogOutcome {
        Ok,
        OkStale,
        Failed,
        Unknown
    }
}
