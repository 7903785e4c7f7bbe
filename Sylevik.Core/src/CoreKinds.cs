namespace Sylevik.Core {
    public enum CoreDialKind {
        None,
        Timeout,
        Refused,
        Reset,
        Tls
    }
    public enum CoreFailKind {
        Unknown,
        PortBusy,
        ConfigRejected,
        NotElevated,
        Crashed,
        CoreBlocked,
        // The core started, but its loopback listener or its SOCKS inbound never came up.
        LoopbackNotReady,
        SocksNotReady
    }
    /// <summary>
    /// Full is 0, so an unset log mode reads as Full.
    /// </summary>
    public enum CoreLogMode {
        Full,
        Redacted,
        Stats,
        Off
    }
    public enum CoreLogSource {
        Xray,
        Tun
    }
    public enum CoreStartBlockKind {
        None,
        CoreBlocked,
        CoreMissing
    }
}
