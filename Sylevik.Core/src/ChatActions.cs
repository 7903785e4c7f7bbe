using System;
using System.Collections.Generic;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>One button of a proactive card — the service's wire row
    /// {id, kind, label, done}.</summary>
    public sealed class ChatAction
    {
        /// <summary>The action's id.</summary>
        public string Id;

        /// <summary>The kind the card offers.</summary>
        public ChatActionKind Kind;

        /// <summary>The button's display text.</summary>
        public string Label;

        /// <summary>The action's recorded result.</summary>
        public ChatActionResult Done;
    }

    /// <summary>The payload a client sends back with a proactive message's button result:
    /// id, kind, result and a detail.</summary>
    public sealed class ChatActionReport
    {
        /// <summary>
        /// BuildSendBody rejects the report unless this passes ChatActions.IsValidId.
        /// </summary>
        public string Id;
        public ChatActionKind Kind;
        /// <summary>
        /// Must not be None when sent; BuildSendBody throws otherwise.
        /// </summary>
        public ChatActionResult Result;
        /// <summary>
        /// Null is sent as an empty string; a value failing IsValidDetail throws.
        /// </summary>
        public string Detail;
    }

    /// <summary>A button-press request with its completion callback.</summary>
    public sealed class ChatActionRequest
    {
        /// <summary>
        /// The id and kind identify which button was pressed.
        /// </summary>
        public string Id;
        public ChatActionKind Kind;
        /// <summary>Receives what the button press came to.</summary>
        public Action<ChatActionOutcome> Complete;
    }

    /// <summary>What one button press came to: the result, its detail, the text that
    /// accompanies it, and an operator note. The factories pair a result with the
    /// shared <see cref="ChatActions"/> texts.</summary>
    public sealed class ChatActionOutcome
    {
        public ChatActionResult Result;
        /// <summary>
        /// The factories store null as an empty string.
        /// </summary>
        public string Detail;
        public string Text;
        /// <summary>Operator-log note.</summary>
        public string Note;

        /// <summary>A successful run with the kind's done text.</summary>
        public static ChatActionOutcome Done(ChatActionKind kind, string detail)
        {
            // A done outcome carries no operator note.
            return new ChatActionOutcome
            {
                Result = ChatActionResult.Done,
                Detail = detail ?? string.Empty,
                Text = ChatActions.DoneText(kind)
            };
        }

        /// <summary>The action could not be offered here.</summary>
        public static ChatActionOutcome Unavailable(ChatActionKind kind, string detail, string reasonShort, string note)
        {
            return new ChatActionOutcome
            {
                Result = ChatActionResult.Unavailable,
                Detail = detail ?? string.Empty,
                Text = ChatActions.UnavailableText(kind, reasonShort),
                Note = note
            };
        }

        /// <summary>The action failed.</summary>
        public static ChatActionOutcome Failed(ChatActionKind kind, string detail, string note)
        {
            // The failure text is built from both the kind and the detail.
            return new ChatActionOutcome
            {
                Result = ChatActionResult.Failed,
                Detail = detail ?? string.Empty,
                Text = ChatActions.FailedText(kind, detail),
                Note = note
            };
        }
    }

    /// <summary>
    /// The shared rules and texts of the support chat's action buttons: the wire slugs of kinds
    /// and results, the id and detail checks, and the sentences a finished action sends back.
    /// </summary>
    public static class ChatActions
    {
        public const int MaxIdLength = 64;
        public const int MaxLabelLength = 32;
        public const int MaxDetailLength = 500;

        /// <summary>An action id as the service hands it out (<c>ca_…</c>): letters, digits, '_' and '-'.</summary>
        public static bool IsValidId(string id)
        {
            return AttachmentPolicy.IsValidId(id);
        }

        /// <summary>A detail may be empty; otherwise it is one readable text without control characters.</summary>
        public static bool IsValidDetail(string detail)
        {
            if (string.IsNullOrEmpty(detail)) return true;
            if (detail.Length > MaxDetailLength) return false;
            foreach (char c in detail)
            {
                if ((c < ' ' && c != '\n') || c == 0x7F) return false;
            }
            return true;
        }

        public static string KindSlug(ChatActionKind kind)
        {
            switch (kind)
            {
                case ChatActionKind.ModeFull: return "mode_full";
                case ChatActionKind.ModeBrowser: return "mode_browser";
                default: return "send_logs";
            }
        }

        public static bool TryParseKind(string slug, out ChatActionKind kind)
        {
            switch (slug)
            {
                case "mode_full": kind = ChatActionKind.ModeFull; return true;
                case "mode_browser": kind = ChatActionKind.ModeBrowser; return true;
                case "send_logs": kind = ChatActionKind.SendLogs; return true;
                default: kind = ChatActionKind.ModeFull; return false;
            }
        }

        public static string ResultSlug(ChatActionResult result)
        {
            switch (result)
            {
                case ChatActionResult.Done: return "done";
                case ChatActionResult.Unavailable: return "unavailable";
                case ChatActionResult.Failed: return "failed";
                default: return "none";
            }
        }

        /// <summary>The <c>done</c> of a wire action; empty or unknown means no result yet.</summary>
        public static ChatActionResult ParseResult(string slug)
        {
            switch (slug)
            {
                case "done": return ChatActionResult.Done;
                case "unavailable": return ChatActionResult.Unavailable;
                case "failed": return ChatActionResult.Failed;
                default: return ChatActionResult.None;
            }
        }

        public static string DefaultLabel(ChatActionKind kind)
        {
            switch (kind)
            {
                case ChatActionKind.ModeFull: return "Весь трафик";
                case ChatActionKind.ModeBrowser: return "Только браузер";
                default: return "Отправить логи";
            }
        }

        /// <summary>The service's label on one line, without control characters, cut to
        /// <see cref="MaxLabelLength"/>; empty gives the kind's own label.</summary>
        public static string NormalizeLabel(string label, ChatActionKind kind)
        {
            StringBuilder sb = new StringBuilder();
            bool space = false;
            foreach (char c in label ?? string.Empty)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c)) { space = sb.Length > 0; continue; }
                if (space) { sb.Append(' '); space = false; }
                sb.Append(c);
            }
            if (sb.Length == 0) return DefaultLabel(kind);
            if (sb.Length > MaxLabelLength) return sb.ToString(0, MaxLabelLength - 1).TrimEnd() + "…";
            return sb.ToString();
        }

        /// <summary>What the user's side reports when the action worked.</summary>
        public static string DoneText(ChatActionKind kind)
        {
            switch (kind)
            {
                case ChatActionKind.ModeFull: return "Переключил Sylevik на весь трафик.";
                case ChatActionKind.ModeBrowser: return "Переключил Sylevik в режим «Только браузер».";
                default: return "Отправил логи.";
            }
        }

        /// <summary>What the user's side reports when the action cannot run on this computer.</summary>
        public static string UnavailableText(ChatActionKind kind, string reasonShort)
        {
            string head = Attempt(kind);
            return string.IsNullOrEmpty(reasonShort) ? head + "." : head + ": " + reasonShort.TrimEnd('.') + ".";
        }

        /// <summary>What the user's side reports when the action failed; the detail says how.</summary>
        public static string FailedText(ChatActionKind kind, string detail)
        {
            string how;
            switch (detail)
            {
                case "busy": how = "программа была занята другим подключением"; break;
                case "reconnect_failed": how = "переподключиться не вышло"; break;
                default: how = null; break;
            }
            return how == null ? Attempt(kind) + "." : Attempt(kind) + " — " + how + ".";
        }

        private static string Attempt(ChatActionKind kind)
        {
            switch (kind)
            {
                case ChatActionKind.ModeFull: return "Не получилось переключить Sylevik на весь трафик";
                case ChatActionKind.ModeBrowser: return "Не получилось переключить Sylevik в режим «Только браузер»";
                default: return "Не получилось отправить логи";
            }
        }

        /// <summary>The wire detail of a tunnel block: the reason's name in snake case
        /// (NoAdminRights gives no_admin_rights).</summary>
        public static string DetailFor(TunnelBlockReason reason)
        {
            return CoreCrashEvent.Slug(reason.ToString());
        }

        public static Dictionary<string, string> TelemetryData(ChatActionKind kind, ChatActionResult result, string detail)
        {
            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "kind", KindSlug(kind) },
                { "result", ResultSlug(result) }
            };
            if (!string.IsNullOrEmpty(detail)) data["detail"] = detail.Length > 100 ? detail.Substring(0, 100) : detail;
            return data;
        }
    }
}
