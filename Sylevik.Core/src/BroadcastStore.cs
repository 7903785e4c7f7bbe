using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The broadcasts last received, kept across starts with the account they came for. At an
    /// account boundary the store is sealed: it shows nothing until the same account is back
    /// (Adopt) or the heartbeat of the new one answers.
    /// </summary>
    public sealed class BroadcastStore
    {
        // A broadcast the server has not repeated for this long is not kept.
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);
        public const int MaxItems = 50;

        private readonly List<StoredBroadcast> _items = new List<StoredBroadcast>();

        public bool Sealed { get; private set; }
        public string Owner { get; private set; }
        public int Count { get { return _items.Count; } }
        public bool IsEmpty { get { return _items.Count == 0; } }

        /// <summary>Newest first.</summary>
        public IList<StoredBroadcast> Items { get { return _items.AsReadOnly(); } }

        public void Restore(string json, Func<string, bool> urlAllowed, DateTime nowUtc, bool sealedStore)
        {
            _items.Clear();
            Owner = null;
            Sealed = sealedStore;
            if (string.IsNullOrEmpty(json)) return;
            Dictionary<string, object> obj = Json.ParseObject(json);
            if (Json.GetInt(obj, "schema", 0) != 1) return;
            Owner = Json.GetString(obj, "owner");
            object raw;
            List<object> items = obj.TryGetValue("items", out raw) ? raw as List<object> : null;
            if (items == null) return;
            foreach (object entry in items)
            {
                Dictionary<string, object> item = entry as Dictionary<string, object>;
                object wire;
                if (item == null || !item.TryGetValue("notice", out wire)) continue;
                // The link check runs again: a rule tightened since the last start applies.
                BroadcastNotice notice = BroadcastNotice.ParseElement(wire, urlAllowed);
                DateTime? received = TrialApi.ParseServerDate(Json.GetString(item, "received"));
                DateTime? heard = TrialApi.ParseServerDate(Json.GetString(item, "heard")) ?? received;
                if (notice == null || !received.HasValue || nowUtc - heard.Value > MaxAge) continue;
                if (Find(notice.Id) >= 0) continue;
                _items.Add(new StoredBroadcast(notice, received.Value) { LastHeardUtc = heard.Value });
            }
        }

        public string ToJson()
        {
            List<object> items = new List<object>();
            foreach (StoredBroadcast s in _items)
            {
                items.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "received", s.ReceivedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
                    { "heard", s.LastHeardUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
                    { "notice", s.Notice.ToWire() },
                });
            }
            return Json.Serialize(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "schema", 1.0 },
                { "owner", Owner },
                { "items", items },
            });
        }

        /// <summary>Marks an account boundary; false when already sealed.</summary>
        public bool Seal()
        {
            if (Sealed) return false;
            Sealed = true;
            return true;
        }

        /// <summary>
        /// Binds the store to the signed-in account. The same account (or a store without owner)
        /// sees its broadcasts again; another account starts empty. True when anything changed.
        /// </summary>
        public bool Adopt(string owner)
        {
            if (string.IsNullOrEmpty(owner)) return false;
            if (string.Equals(Owner, owner, StringComparison.Ordinal))
            {
                if (!Sealed) return false;
                Sealed = false;
                return true;
            }
            if (Owner != null) _items.Clear();
            Owner = owner;
            Sealed = false;
            return true;
        }

        /// <summary>
        /// Takes a heartbeat answer. An authoritative one replaces the set (and opens a sealed store
        /// for its owner); a partial one only adds and updates. True when the stored set changed.
        /// </summary>
        public bool Merge(IList<BroadcastNotice> notices, bool authoritative, DateTime nowUtc, string owner, out bool ownerChanged)
        {
            ownerChanged = false;
            bool changed = false;
            if (authoritative && Sealed)
            {
                if (!string.Equals(Owner, owner, StringComparison.Ordinal))
                {
                    changed = _items.Count > 0;
                    _items.Clear();
                }
                Sealed = false;
                ownerChanged = true;
            }
            else if (Sealed)
            {
                // A partial answer may still belong to the account that left.
                return false;
            }
            if (owner != null && !string.Equals(Owner, owner, StringComparison.Ordinal))
            {
                Owner = owner;
                ownerChanged = true;
            }
            HashSet<string> given = new HashSet<string>(StringComparer.Ordinal);
            List<BroadcastNotice> incoming = new List<BroadcastNotice>();
            if (notices != null)
                foreach (BroadcastNotice n in notices)
                    if (n != null && given.Add(n.Id)) incoming.Add(n);
            if (authoritative)
            {
                for (int i = _items.Count - 1; i >= 0; i--)
                {
                    if (given.Contains(_items[i].Notice.Id)) continue;
                    _items.RemoveAt(i);
                    changed = true;
                }
            }
            foreach (BroadcastNotice n in incoming)
            {
                int at = Find(n.Id);
                if (at >= 0)
                {
                    StoredBroadcast s = _items[at];
                    if (!string.Equals(Json.Serialize(s.Notice.ToWire()), Json.Serialize(n.ToWire()), StringComparison.Ordinal))
                    {
                        _items[at] = new StoredBroadcast(n, nowUtc);
                        changed = true;
                    }
                    else
                    {
                        s.LastHeardUtc = nowUtc;
                    }
                    continue;
                }
                _items.Add(new StoredBroadcast(n, nowUtc));
                changed = true;
            }
            if (changed) Sort();
            while (_items.Count > MaxItems) _items.RemoveAt(_items.Count - 1);
            return changed;
        }

        internal bool Remove(string id)
        {
            int at = Find(id);
            if (at < 0) return false;
            _items.RemoveAt(at);
            return true;
        }

        private int Find(string id)
        {
            for (int i = 0; i < _items.Count; i++)
                if (string.Equals(_items[i].Notice.Id, id, StringComparison.Ordinal)) return i;
            return -1;
        }

        private void Sort()
        {
            // Newest creation first; a broadcast without a time sorts by when it arrived.
            _items.Sort((a, b) => (b.Notice.CreatedAtUtc ?? b.ReceivedAtUtc).CompareTo(a.Notice.CreatedAtUtc ?? a.ReceivedAtUtc));
        }
    }
}
