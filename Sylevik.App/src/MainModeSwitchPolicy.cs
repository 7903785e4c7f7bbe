/*
 * Chooses which connection mode the main switch displays and what a mode change does: while
 * connected the active mode is shown, a busy state ignores the change, and only a change away from
 * the active mode while connected triggers a reconnect.
 */
using Sylevik.Core;

namespace Sylevik.App
{
    internal static class MainModeSwitchPolicy
    {
        public static ConnectionMode ModeToShow(bool connected, ConnectionMode activeMode, ConnectionMode selectedMode)
        {
            return connected ? activeMode : selectedMode;
        }

        public static MainModeSwitchAction Decide(
            bool busy,
            bool connected,
            ConnectionMode activeMode,
            ConnectionMode requestedMode)
        {
            if (busy)
            {
                return MainModeSwitchAction.Ignore;
            }
            return connected && requestedMode != activeMode
                ? MainModeSwitchAction.SaveAndReconnect
                : MainModeSwitchAction.SaveOnly;
        }
    }
}
