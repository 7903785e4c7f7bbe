using System;
using System.Collections.Generic;

namespace Sylevik.App.Ui
{
    // The main window's ladder of open sections (ids such as "plans", "profile", "auth"),
    // bottom to top; Back steps down it. Each entry may carry a state string that lets a section
    // come back as it was (the plans mode). Routes ("auth", "notices", "location") are passes
    // opened over a page: a page entered over them drops them first.
    internal sealed class SectionNav
    {
        private sealed class Entry
        {
            public string Id;
            public string State;
        }

        private static readonly HashSet<string> Routes = new HashSet<string>(StringComparer.Ordinal)
        {
            "auth", "notices", "location",
        };

        // Every id the main window can show as an embedded section.
        private static readonly HashSet<string> Embeddable = new HashSet<string>(StringComparer.Ordinal)
        {
            "profile", "plans", "notices", "add_device", "phone", "tv", "pc", "mac", "quest", "tg",
            "device2", "site", "location", "support", "auth", "billing", "legal", "settings", "bypass",
            "devices", "payments", "logs",
        };

        private readonly List<Entry> _stack = new List<Entry>();

        public static bool IsRoute(string id)
        {
            return id != null && Routes.Contains(id);
        }

        public static bool CanEmbed(string id)
        {
            return id != null && Embeddable.Contains(id);
        }

        // The top section's id, or null at home.
        public string Current
        {
            get { return _stack.Count == 0 ? null : _stack[_stack.Count - 1].Id; }
        }

        public string CurrentState
        {
            get { return _stack.Count == 0 ? null : _stack[_stack.Count - 1].State; }
        }

        // The ids bottom to top.
        public string[] Sections
        {
            get
            {
                string[] ids = new string[_stack.Count];
                for (int i = 0; i < ids.Length; i++) ids[i] = _stack[i].Id;
                return ids;
            }
        }

        public void SetCurrentState(string state)
        {
            if (_stack.Count > 0) _stack[_stack.Count - 1].State = state;
        }

        // Puts a section on top. False for an empty id or the section already on top, so the
        // caller does not build a second copy.
        public bool Enter(string id)
        {
            if (string.IsNullOrEmpty(id) || string.Equals(Current, id, StringComparison.Ordinal)) return false;
            _stack.Add(new Entry { Id = id });
            return true;
        }

        // Leaves the top section; returns the one now on top, or null when the ladder is empty.
        public string Back()
        {
            if (_stack.Count > 0) _stack.RemoveAt(_stack.Count - 1);
            return Current;
        }

        // Takes the routes off the top of the ladder; returns how many went.
        public int DropRoutesOnTop()
        {
            int dropped = 0;
            while (_stack.Count > 0 && IsRoute(Current))
            {
                _stack.RemoveAt(_stack.Count - 1);
                dropped++;
            }
            return dropped;
        }

        // Steps down to the nearest entry of a rail tab's root. False (nothing changes) when the
        // root is not on the ladder.
        public bool ReturnToTabRoot(string root)
        {
            int at = _stack.FindLastIndex(e => string.Equals(e.Id, root, StringComparison.Ordinal));
            if (at < 0) return false;
            _stack.RemoveRange(at + 1, _stack.Count - at - 1);
            return true;
        }

        public void Reset()
        {
            _stack.Clear();
        }
    }
}
