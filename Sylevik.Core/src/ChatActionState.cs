namespace Sylevik.Core
{
    /// <summary>How one action button of a support message is drawn and whether it can be pressed.</summary>
    public enum ChatActionState
    {
        /// <summary>Zero value: a button without a known result can be pressed.</summary>
        Ready,
        Busy,
        Disabled,
        Done,
        Unavailable,
        Failed
    }
}
