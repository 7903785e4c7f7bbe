using System;
using System.Collections.Generic;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// Results of action buttons this computer already ran, kept in the settings so a pressed
    /// button stays answered after a restart even before the service records it. Stored as
    /// <c>id=result;id=result</c>; only the newest <see cref="Capacity"/> entries are kept.
    /// </summary>
    public sealed class ChatActionMemory
    {
        public const int Capacity = 200;

        private readonly List<string> _order = new List<string>();
        private readonly Dictionary<string, ChatActionResult> _results = new Dictionary<string, ChatActionResult>(StringComparer.Ordinal);

        /// <summary>None for an action this computer has no result for.</summary>
        public ChatActionResult Lookup(string id)
        {
            ChatActionResult result;
            return id != null && _results.TryGetValue(id, out result) ? result : ChatActionResult.None;
        }

        public void Remember(string id, ChatActionResult result)
        {
            if (!ChatActions.IsValidId(id) || result == ChatActionResult.None) return;
            if (_results.ContainsKey(id)) _order.Remove(id);
            _order.Add(id);
            _results[id] = result;
            while (_order.Count > Capacity)
            {
                _results.Remove(_order[0]);
                _order.RemoveAt(0);
            }
        }

        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string id in _order)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(id).Append('=').Append(ChatActions.ResultSlug(_results[id]));
            }
            return sb.ToString();
        }

        /// <summary>Unreadable entries are skipped; null or empty text gives an empty memory.</summary>
        public static ChatActionMemory Parse(string text)
        {
            ChatActionMemory memory = new ChatActionMemory();
            if (string.IsNullOrEmpty(text)) return memory;
            foreach (string entry in text.Split(';'))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0) continue;
                memory.Remember(entry.Substring(0, eq), ChatActions.ParseResult(entry.Substring(eq + 1)));
            }
            return memory;
        }
    }
}
