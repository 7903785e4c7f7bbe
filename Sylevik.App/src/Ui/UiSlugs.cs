using System.Text;

namespace Sylevik.App.Ui
{
    // The names that ui_click / ui_screen events carry for server documents (the "billing",
    // "device2", "site" slots): screen_doc_<slot>, doc_<slot>_open for the row that opens one, and
    // doc_<slot>_<action> for a button inside it. Anything outside [a-z0-9_] becomes "_", so a
    // server-chosen slot or action never breaks the event's format.
    internal static class UiSlugs
    {
        public static string DocScreen(string slot)
        {
            return "screen_doc_" + Part(slot);
        }

        public static string DocClick(string slot)
        {
            return "doc_" + Part(slot) + "_open";
        }

        public static string DocAction(string slot, string action)
        {
            return "doc_" + Part(slot) + "_" + Part(action);
        }

        private static string Part(string value)
        {
            if (string.IsNullOrEmpty(value)) return "none";
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value.ToLowerInvariant())
            {
                sb.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' ? c : '_');
            }
            return sb.ToString();
        }
    }
}
