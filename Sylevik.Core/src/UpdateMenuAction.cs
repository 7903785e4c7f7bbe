namespace Sylevik.Core
{
    // What the update menu item offers.
    public enum UpdateMenuAction
    {
        /// <summary>
        /// Zero value: an unset menu action reads as Check.
        /// </summary>
        Check,
        Checking,
        Update,
        Downloading
    }
}
