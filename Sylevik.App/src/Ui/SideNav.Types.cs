using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    internal enum SideNavAccountMode
    {
        // A mailbox attached
        Email,
        // The signed-in profile row
        Profile,
        // The profile row plus a sign-in offer
        ProfileAndSignIn,
        // No mailbox — the left nav offers to sign in
        SignIn,
    }

    internal static class SideNavChipTexts
    {
        internal const string Renew = "Продлить";
        internal const string Buy = "Купить";
        internal const string Topup = "Докупить";
        internal const string Reply = "Ответ";
    }

    internal enum SideNavItem
    {
        Home,
        Telegram,
        Plans,
        AddDevice,
        Support,
        Quest,
        Site,
        Settings,
        Account,
        SignIn,
    }

    internal enum TgOutcomeTone { None, Success, Warn }
    internal enum TileRowPlace { Middle, First, Last, Single }
    internal enum UiConnectionState
    {
        /// <summary>
        /// Disconnected comes first, so a default value reads as disconnected, not Error.
        /// </summary>
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Error,
    }
}
