namespace Sylevik.Core
{
    /// <summary>
    /// What a connection attempt asked for. Defaults to full tunnel: every program goes through VPN.
    /// </summary>
    public enum ConnectionMode
    {
        /// <summary>Full device tunnel. Needs elevation.</summary>
        FullTunnel = 0,
        /// <summary>Browsers only. No elevation.</summary>
        BrowserOnly = 1,
    }

    /// <summary>
    /// Titles, hints, stored keys and readiness ports of the connection modes.
    /// </summary>
    public static class ConnectionModes
    {
        public const ConnectionMode Default = ConnectionMode.FullTunnel;

        private const string FullTunnelKey = "full";
        private const string BrowserOnlyKey = "browser";

        /// <summary>UI title of a mode, what the picker and the connecting banner show.</summary>
        public static string Title(ConnectionMode mode)
        {
            // Every value other than FullTunnel, including an undefined cast, gets the
            // browser-only text; Hint and Serialize split the same way.
            return mode == ConnectionMode.FullTunnel ? "Весь трафик" : "Только браузер";
        }

        /// <summary>
        /// One-line explanation shown under the picker option, so the difference (and the
        /// elevation cost of full tunnel) is visible before choosing.
        /// </summary>
        public static string Hint(ConnectionMode mode)
        {
            return mode == ConnectionMode.FullTunnel
                ? "Через VPN пойдут все программы: Telegram, игры, почта. Нужны права администратора. На время подключения меняются сетевые настройки компьютера — при отключении они возвращаются."
                : "Через VPN пойдут браузеры. Остальные программы — Telegram, игры, почта — пойдут напрямую.";
        }

        public static string Serialize(ConnectionMode mode)
        {
            // The stored keys are "full" and "browser"; Parse reads them back case-insensitively.
            return mode == ConnectionMode.FullTunnel ? FullTunnelKey : BrowserOnlyKey;
        }

        /// <summary>
        /// Missing, malformed, or unknown stored values default to Default. Full tunnel is the
        /// product choice; an unreadable file must not silently downgrade to browser-only.
        /// </summary>
        public static ConnectionMode Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return Default;
            // Whitespace and case are ignored, so " Browser " reads as BrowserOnly. Anything else,
            // including whitespace only, gives Default.
            var value = raw.Trim();
            if (string.Equals(value, FullTunnelKey, System.StringComparison.OrdinalIgnoreCase))
                return ConnectionMode.FullTunnel;
            if (string.Equals(value, BrowserOnlyKey, System.StringComparison.OrdinalIgnoreCase))
                return ConnectionMode.BrowserOnly;
            return Default;
        }

        /// <summary>
        /// Readiness port of a mode with the default local port pair.
        /// </summary>
        public static int ReadyPort(ConnectionMode mode)
        {
            // null selects LocalPortPicker.Default in the overload below.
            return ReadyPort(mode, (LocalPortPair)null);
        }

        /// <summary>
        /// Local port whose readiness shows that a mode is up: the SOCKS port for full tunnel,
        /// the HTTP port for browser-only. Null ports mean the default pair.
        /// </summary>
        public static int ReadyPort(ConnectionMode mode, LocalPortPair ports)
        {
            var effective = ports ?? LocalPortPicker.Default;
            return mode == ConnectionMode.FullTunnel ? effective.Socks : effective.Http;
        }
    }

    /// <summary>
    /// Result of applying a requested mode to what the platform can actually provide. When the
    /// requested mode is unavailable the effective one differs and a message says so.
    /// </summary>
    public sealed class ModeActivation
    {
        public ModeActivation(
            ConnectionMode requested,
            ConnectionMode effective,
            string message,
            System.Collections.Generic.IList<string> warnings)
        {
            Requested = requested;
            Effective = effective;
            Message = message;
            // The warnings are copied, so later changes to the caller's list do not show here;
            // null becomes an empty list.
            Warnings = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                new System.Collections.Generic.List<string>(warnings ?? new System.Collections.Generic.List<string>()));
        }

        public ConnectionMode Requested { get; private set; }
        public ConnectionMode Effective { get; private set; }
        /// <summary>
        /// FellBack is derived from the two modes, so it cannot disagree with them.
        /// </summary>
        public bool FellBack { get { return Requested != Effective; } }

        /// <summary>
        /// Status text shown to the user when the requested mode could not be honoured.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>Platform-specific fallback warnings.</summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Warnings { get; private set; }
    }
}
