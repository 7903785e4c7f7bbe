/*
 * Tries each browser launch that PaymentPageOpen proposes for a content link, in order, and stops
 * at the first Process.Start that does not throw; if every launch throws, it puts the URL on the
 * clipboard instead. The returned string is the message to show the user, and it is empty on
 * success.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App
{
    internal static class ContentLinkOpen
    {
        // Opens a content link in the browser; when no launch works, copies it to the clipboard.
        public static string OpenOrCopy(string url)
        {
            var attempts = PaymentPageOpen.AttemptsForContentLink(url);
            // No attempts means there is nothing to launch, so the support message comes back
            // without touching the clipboard.
            if (attempts.Count == 0)
            {
                AppLog.Write("content_open_fail no_url");
                return "Не удалось открыть ссылку. Напишите нам в поддержку.";
            }

            for (int i = 0; i < attempts.Count; i++)
            {
                BrowserLaunch launch = attempts[i];
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = launch.FileName,
                        Arguments = launch.Arguments ?? string.Empty,
                        UseShellExecute = launch.UseShellExecute
                    });
                    // Only a success after a failed first launch is logged; attempt numbers are
                    // one-based, so a success on the second launch logs attempt=2.
                    if (i > 0)
                    {
                        AppLog.Write("content_open_shell attempt=" + (i + 1));
                    }
                    return string.Empty;
                }
                catch (Exception ex)
                {
                    AppLog.Write("content_open_fail attempt=" + (i + 1) + " " + ex.GetType().Name);
                }
            }

            // Reached only when every launch threw; the clipboard call can throw too, and that
            // yields the last message.
            try
            {
                Clipboard.SetText(url);
                AppLog.Write("content_copy_ok");
                return "Браузер не открылся. Ссылка скопирована — вставьте её в адресную строку браузера.";
            }
            catch (Exception ex)
            {
                AppLog.Write("content_copy_fail " + ex.GetType().Name);
                return "Браузер не открылся, и скопировать ссылку не вышло. Напишите нам в поддержку.";
            }
        }
    }
}
