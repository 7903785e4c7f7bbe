/*
 * Parses the preview flags and opens a single form in a UI-only mode that skips the mutex,
 * telemetry and network setup. ReadPreviewMode yields the mode text, and ReadPreviewArea yields an
 * optional simulated work area and DPI. RunUiPreview passes the area to MainForm and Dpi, then
 * splits the mode at the first colon. The base name picks the form, and the suffix goes to that
 * form's preview factory.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>ui_preview разметки legacy.</summary>
    internal static partial class Program
    {
        /// <summary>
        /// Returns null without the flag, an empty string for a bare flag, or the trimmed
        /// lower-case text after '='. For example, ' --UI-Preview=Main:Devices ' gives
        /// 'main:devices'. The first matching argument wins, and --ui-preview-area=... does not
        /// match because '=' does not follow the flag name.
        /// </summary>
        internal static string ReadPreviewMode(string[] args)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.IsNullOrEmpty(args[i])) continue;
                string value = args[i].Trim();
                if (string.Equals(value, PreviewArgument, StringComparison.OrdinalIgnoreCase)) return string.Empty;
                if (value.StartsWith(PreviewArgument + "=", StringComparison.OrdinalIgnoreCase))
                    return value.Substring(PreviewArgument.Length + 1).Trim().ToLowerInvariant();
            }
            return null;
        }

        // `--ui-preview-area=1106x507` и `…@192`: рабочая область экрана
        // в физических px + DPI.
        internal const string PreviewAreaArgument = "--ui-preview-area";

        internal static Nullable<System.Drawing.Size> ReadPreviewArea(string[] args, out int dpi)
        {
            dpi = 96;
            if (args == null) return null;
            System.Drawing.Size parsed = new System.Drawing.Size();
            for (int i = 0; i < args.Length; i++)
            {
                if (string.IsNullOrEmpty(args[i])) continue;
                string value = args[i].Trim();
                if (!value.StartsWith(PreviewAreaArgument + "=", StringComparison.OrdinalIgnoreCase)) continue;

                string tail = value.Substring(PreviewAreaArgument.Length + 1).Trim().ToLowerInvariant();
                int at = tail.IndexOf('@');
                int parsedDpi = 96;
                if (at >= 0)
                {
                    // NumberStyles.None rejects signs, spaces and separators, so only plain digits
                    // parse.
                    if (!int.TryParse(tail.Substring(at + 1), NumberStyles.None, CultureInfo.InvariantCulture, out parsedDpi))
                    {
                        return null;
                    }
                    tail = tail.Substring(0, at);
                }
                // An 'x' at index 0 means there is no width, so x <= 0 fails. The tail is already
                // lower-case, so 'X' also works.
                int x = tail.IndexOf('x');
                int parsedWidth, parsedHeight;
                if (x <= 0
                    || !int.TryParse(tail.Substring(0, x), NumberStyles.None, CultureInfo.InvariantCulture, out parsedWidth)
                    || !int.TryParse(tail.Substring(x + 1), NumberStyles.None, CultureInfo.InvariantCulture, out parsedHeight))
                {
                    return null;
                }
                // The allowed size is 640–3840 by 480–2160. DPI must be one of five values from 96
                // to 192 in steps of 24, that is 100% to 200% scaling.
                if (parsedWidth < 640 || parsedWidth > 3840 || parsedHeight < 480 || parsedHeight > 2160
                    || (parsedDpi != 96 && parsedDpi != 120 && parsedDpi != 144
                        && parsedDpi != 168 && parsedDpi != 192))
                {
                    return null;
                }
                parsed = new System.Drawing.Size(parsedWidth, parsedHeight);
                dpi = parsedDpi;
                return parsed;
            }
            return null;
        }

        /// <summary>
        /// Mode names arrive lower-case from ReadPreviewMode, which is why the cases are
        /// lower-case. Unknown names, and an empty mode logged as gallery, go to the generic
        /// PreviewForm with the full mode text.
        /// </summary>
        private static void RunUiPreview(string mode, string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppLog.Write("ui_preview mode=" + (String.IsNullOrEmpty(mode) ? "gallery" : mode));
            int previewDpi;
            Nullable<System.Drawing.Size> previewArea = ReadPreviewArea(args, out previewDpi);
            if (previewArea.HasValue)
            {
                // Set as statics before any form is created, so the forms lay out for the
                // simulated screen.
                MainForm.PreviewArea = previewArea;
                MainForm.PreviewDpi = previewDpi;
                Ui.Dpi.SimulatedDpi = previewDpi;
                AppLog.Write("ui_preview area=" + previewArea.Value.Width.ToString(CultureInfo.InvariantCulture)
                    + "x" + previewArea.Value.Height.ToString(CultureInfo.InvariantCulture)
                    + "@" + previewDpi.ToString(CultureInfo.InvariantCulture));
            }
            // Суффикс после ':' — состояние экрана (`main:devices:detail`); без него — обычный вид.
            int modeSplit = mode.IndexOf(':');
            // Only the first colon splits: 'main:devices:detail' gives base 'main' and suffix
            // 'devices:detail'.
            string baseMode = modeSplit < 0 ? mode : mode.Substring(0, modeSplit);
            string modeSuffix = modeSplit < 0 ? String.Empty : mode.Substring(modeSplit + 1);
            switch (baseMode)
            {
                case "main":
                    Application.Run(MainForm.CreateForPreview(modeSuffix));
                    break;
                case "auth":
                case "login":
                    // The leave-paid suffix opens the leave-paid-account dialog instead of the
                    // auth form.
                    if (string.Equals(modeSuffix, "leave-paid", StringComparison.OrdinalIgnoreCase))
                    {
                        Application.Run(LeavePaidAccountDialog.CreateForPreview(modeSuffix));
                    }
                    else
                    {
                        Application.Run(AuthForm.CreateForPreview(modeSuffix));
                    }
                    break;
                case "limit":
                case "sessions":
                    Application.Run(SessionLimitForm.CreateForPreview(modeSuffix));
                    break;
                case "chat":
                case "support":
                    Application.Run(ChatForm.CreateForPreview(modeSuffix));
                    break;
                case "history":
                case "payments":
                    Application.Run(PaymentsHistoryForm.CreateForPreview(modeSuffix));
                    break;
                case "logs":
                    // LogsForm is built directly and ignores the suffix.
                    Application.Run(new LogsForm());
                    break;
                case "phone":
                case "mobile":
                    Application.Run(PhoneForm.CreateForPreview(modeSuffix));
                    break;
                case "pc":
                    // Passes 'pc' or 'pc-<suffix>' as one key. The tv case below ignores any
                    // suffix.
                    Application.Run(InstallPartForm.CreateForPreview("pc" + (modeSuffix.Length > 0 ? "-" + modeSuffix : String.Empty)));
                    break;
                case "tv":
                    Application.Run(InstallPartForm.CreateForPreview("tv"));
                    break;
                case "tg":
                case "telegram":
                    Application.Run(TelegramProxyForm.CreateForPreview(modeSuffix));
                    break;
                case "site":
                case "device2":
                    // Both names reach one factory, which gets the base name to tell them apart.
                    Application.Run(ServerDocForm.CreateForPreview(baseMode, modeSuffix));
                    break;
                case "bell":
                case "notices":
                    Application.Run(NoticesForm.CreateForPreview(modeSuffix));
                    break;
                case "bypass":
                case "whitelist":
                    Application.Run(BypassForm.CreateForPreview(modeSuffix));
                    break;
                case "legal":
                case "docs":
                    Application.Run(LegalForm.CreateForPreview(modeSuffix));
                    break;
                case "tunnel":
                case "fix":
                    Application.Run(TunnelFixForm.CreateForPreview(modeSuffix));
                    break;
                case "proxy":
                    Application.Run(TunnelFixForm.CreateProxyPreview(modeSuffix));
                    break;
                case "browser":
                    Application.Run(TunnelFixForm.CreateBrowserPreview(modeSuffix));
                    break;
                case "extensions":
                    Application.Run(TunnelFixForm.CreateExtensionsPreview(modeSuffix));
                    break;
                case "retention":
                    Application.Run(RetentionForm.CreateForPreview(modeSuffix));
                    break;
                case "adddevice":
                    Application.Run(AddDeviceForm.CreateForPreview(modeSuffix));
                    break;
                case "broadcast":
                    Application.Run(BroadcastForm.CreateForPreview(modeSuffix));
                    break;
                case "profile":
                    Application.Run(ProfileForm.CreateForPreview(modeSuffix));
                    break;
                case "settings":
                    Application.Run(SettingsForm.CreateForPreview(modeSuffix));
                    break;
                case "devices":
                    // `detail`/`detail-corrupt` — диалог клика по карточке, остальное — список.
                    if (string.Equals(modeSuffix, "unlink-all", StringComparison.OrdinalIgnoreCase)
                        || modeSuffix.StartsWith("detail", StringComparison.OrdinalIgnoreCase))
                    {
                        // unlink-all is also handled by the detail dialog.
                        Application.Run(DeviceDetailDialog.CreateForPreview(modeSuffix));
                    }
                    else
                    {
                        Application.Run(DevicesForm.CreateForPreview(modeSuffix));
                    }
                    break;
                case "payment":
                case "plans":
                    Application.Run(PaymentForm.CreateForPreview(modeSuffix));
                    break;
                case "payask":
                    Application.Run(PayConfirmForm.CreateForPreview(modeSuffix));
                    break;
                // The suffixes legal and downgrade become the OfferForm keys promo-legal and
                // promo-downgrade. Any other suffix shows the promo inside MainForm.
                case "promo":
                    if (string.Equals(modeSuffix, "legal", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(modeSuffix, "downgrade", StringComparison.OrdinalIgnoreCase))
                    {
                        Application.Run(OfferForm.CreateForPreview("promo-" + modeSuffix.ToLowerInvariant()));
                    }
                    else
                    {
                        Application.Run(MainForm.CreateForPromoPreview(modeSuffix));
                    }
                    break;
                case "offer":
                    Application.Run(OfferForm.CreateForPreview(modeSuffix));
                    break;
                case "clock":
                    Application.Run(ClockForm.CreateForPreview(modeSuffix));
                    break;
                case "billing":
                    Application.Run(BillingForm.CreateForPreview(modeSuffix));
                    break;
                case "quest":
                    Application.Run(QuestForm.CreateForPreview(modeSuffix));
                    break;
                case "section":
                    Application.Run(MainForm.CreateForSectionPreview(modeSuffix));
                    break;
                default:
                    Application.Run(new Sylevik.App.Ui.PreviewForm(mode));
                    break;
            }
        }
    }
}
