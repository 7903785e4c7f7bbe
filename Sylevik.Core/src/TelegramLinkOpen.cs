using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Sylevik.Core
{
    /// <summary>
    /// Hands a Telegram link (tg:// or https://t.me/) to the program registered for it, so
    /// Telegram Desktop opens it.
    /// </summary>
    public static class TelegramLinkOpen
    {
        public static bool Open(string link)
        {
            if (string.IsNullOrEmpty(link)) return false;
            if (!link.StartsWith("tg://", StringComparison.OrdinalIgnoreCase)
                && !link.StartsWith("https://t.me/", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                using (Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }))
                {
                }
                return true;
            }
            catch (Win32Exception) { return false; }
            catch (InvalidOperationException) { return false; }
        }
    }
}
