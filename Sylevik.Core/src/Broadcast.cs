/*
 * Plain enums for a broadcast: its action, banner or modal display, modal verdict, repeat
 * schedule, target screen, and tones for the item and for its text spans.
 */
namespace Sylevik.Core {
    public enum BroadcastAction {
        OpenUrl,
        Offer,
        Open
    }
    public enum BroadcastDisplay {
        Banner,
        Modal
    }
    /// <summary>
    /// None is value zero, so an unset verdict reads as None.
    /// </summary>
    public enum BroadcastModalVerdict {
        None,
        Show,
        AfterOfferScreen,
        AwaitsOffer
    }
    public enum BroadcastRepeat {
        Once,
        EveryLaunch,
        Daily
    }
    public enum BroadcastScreen {
        Plans,
        Friends,
        Tg,
        Devices,
        Support
    }
    public enum BroadcastSpanTone {
        Neutral,
        Accent,
        Good,
        Warn,
        Danger,
        Muted
    }
    public enum BroadcastTone {
        Info,
        Warn,
        Danger,
        Good
    }
}
