using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Sylevik.App
{
    /// <summary>
    /// The «sylevik://» link scheme for the current user: registration, parsing of the command
    /// line and handing a command to an instance that already runs.
    /// </summary>
    internal static class UriScheme
    {
        public const string Scheme = "sylevik";
        private const string Prefix = "sylevik://";
        private const string ClassPath = "Software\\Classes\\sylevik";
        private const string CommandPath = "Software\\Classes\\sylevik\\shell\\open\\command";
        private const string IconPath = "Software\\Classes\\sylevik\\DefaultIcon";
        /// <summary>
        /// Every process registering this name gets the same message id, which is what lets the
        /// instances find each other.
        /// </summary>
        private const string IpcMessageName = "SylevikLegacyIpc.v1";
        private const int HwndBroadcast = 0xFFFF;
        private const int AsfwAny = -1;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// Registered once, on first use of the class; zero means registration failed and
        /// forwarding is then refused.
        /// </summary>
        private static readonly int IpcMessageId = RegisterWindowMessage(IpcMessageName);

        /// <summary>The window message a running instance listens for.</summary>
        public static int IpcMessage { get { return IpcMessageId; } }

        public static event EventHandler PaymentReturned;

        public static void RaisePaymentReturned()
        {
            // Copying to a local avoids a race with unsubscribing between the check and the call.
            var handler = PaymentReturned;
            if (handler == null) return;
            try { handler(null, EventArgs.Empty); }
            catch (Exception ex) { AppLog.Write("pay_return_handler_fail " + ex.GetType().Name + ": " + ex.Message); }
        }

        private static string ExpectedCommand
        {
            // Quotes both the exe path and %1 so paths and links with spaces stay whole.
            get { return "\"" + Application.ExecutablePath + "\" \"%1\""; }
        }

        public static bool IsRegistered()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(CommandPath))
                {
                    if (key == null) return false;
                    // A command pointing at another exe path counts as unregistered, so
                    // EnsureRegistered rewrites it after the app moves.
                    return string.Equals(key.GetValue(null) as string, ExpectedCommand, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception) { return false; }
        }

        public static bool Register()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(ClassPath))
                {
                    key.SetValue(null, "URL:Sylevik", RegistryValueKind.String);
                    // The empty «URL Protocol» value is what marks the class as a URL scheme for
                    // the Windows shell.
                    key.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);
                }
                using (var key = Registry.CurrentUser.CreateSubKey(IconPath))
                    key.SetValue(null, "\"" + Application.ExecutablePath + "\",0", RegistryValueKind.String);
                using (var key = Registry.CurrentUser.CreateSubKey(CommandPath))
                    key.SetValue(null, ExpectedCommand, RegistryValueKind.String);
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Write("uri_scheme_register_fail " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        public static bool EnsureRegistered()
        {
            if (IsRegistered()) return true;
            bool registered = Register();
            AppLog.Write(registered ? "uri_scheme_registered sylevik://" : "uri_scheme_register_skipped");
            return registered;
        }

        public static bool Unregister()
        {
            try
            {
                // Passing false makes an absent key count as success.
                Registry.CurrentUser.DeleteSubKeyTree(ClassPath, false);
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Write("uri_scheme_unregister_fail " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>The command of the first «sylevik://» argument, if any.</summary>
        public static UriCommand ParseCommand(string[] args)
        {
            if (args == null) return UriCommand.None;
            foreach (var arg in args)
            {
                if (string.IsNullOrEmpty(arg)) continue;
                var trimmed = arg.Trim();
                if (trimmed.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return ParseUrl(trimmed);
            }
            return UriCommand.None;
        }

        /// <summary>«paid» or «pay» is the return from the payment page; any other link just shows the app.</summary>
        public static UriCommand ParseUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return UriCommand.None;
            var path = url.Substring(Prefix.Length).Trim();
            int end = path.IndexOfAny(new[] { '/', '?', '#' });
            if (end >= 0) path = path.Substring(0, end);
            if (string.Equals(path, "paid", StringComparison.OrdinalIgnoreCase) || string.Equals(path, "pay", StringComparison.OrdinalIgnoreCase))
                return UriCommand.PayReturn;
            return UriCommand.Show;
        }

        public static bool ForwardToRunningInstance(UriCommand command)
        {
            if (IpcMessageId == 0 || command == UriCommand.None) return false;
            // Allows whichever process receives the message to bring its window forward; failure
            // is ignored.
            try { AllowSetForegroundWindow(AsfwAny); }
            catch (Exception) { }
            // True means the message was posted to all top-level windows, not that a running
            // instance handled it.
            try { return PostMessage((IntPtr)HwndBroadcast, IpcMessageId, (IntPtr)(int)command, IntPtr.Zero); }
            catch (Exception) { return false; }
        }

        public static void BringToFront(Form form)
        {
            if (form == null || form.IsDisposed) return;
            try
            {
                if (!form.Visible) form.Show();
                // A minimized window is restored before activation so it actually appears.
                if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                form.Activate();
                SetForegroundWindow(form.Handle);
            }
            catch (Exception) { }
        }
    }
}
