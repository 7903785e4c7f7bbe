namespace Sylevik.Core
{
    /// <summary>
    /// What a click on the main dial does (DialClickPolicy.Decide). None is 0, so an unset
    /// action does nothing.
    /// </summary>
    public enum DialClickAction
    {
        None,
        Connect,
        OpenAuth,
        OpenRenew
    }
}
