using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Pure-логика автоматического перехода между нодами.
    /// </summary>
    public sealed class FailoverPolicy
    {
        /// <summary>
        /// Cap on distinct nodes that may raise a probe-fail notice in one attempt; see
        /// ShouldEmitProbeFail.
        /// </summary>
        public const int MaxProbeFailEventsPerAttempt = 10;

        public FailoverPolicy()
        {
        }

        /// <summary>
        /// Every key tried in this attempt, with or without a hurried check. Comparison ignores
        /// case, as all key comparisons in this class do.
        /// </summary>
        private readonly HashSet<string> _tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Order in which keys were first tried. NextSecondPass walks this order, not profile
        /// order.
        /// </summary>
        private readonly List<string> _triedOrder = new List<string>();
        /// <summary>
        /// Keys checked with a full, non-hurried check. They are never offered for the second pass.
        /// </summary>
        private readonly HashSet<string> _fullTried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys that already raised a probe-fail notice. Its size is held to
        /// MaxProbeFailEventsPerAttempt.
        /// </summary>
        private readonly HashSet<string> _probeFailEmitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _refreshUsed;

        /// <summary>
        /// Стабильный ключ узла: host:port плюс id узла из link.NodeIdentity —
        /// за одним хостом могут жить несколько узлов.
        /// </summary>
        public static string NodeKey(string host, int port, string uuid)
        {
            // Null host or uuid becomes empty text, so the key is never null. For example, host
            // "h", port 443 and uuid "u" give "h:443#u".
            return (host ?? string.Empty) + ":" +
                port.ToString(CultureInfo.InvariantCulture) + "#" + (uuid ?? string.Empty);
        }

        /// <summary>Ключ узла по ссылке.</summary>
        public static string NodeKey(VlessLink link)
        {
            // A null link gives an empty key. No real node produces that key, because the port is
            // always in it.
            return link == null ? string.Empty : NodeKey(link.Host, link.Port, link.NodeIdentity);
        }

        /// <summary>
        /// С какого узла начинать. preferDifferent — следующий по кругу после прошлого узла,
        /// иначе — сам прошлый узел.
        /// </summary>
        public static VlessLink ChooseStart(
            IList<VlessLink> profiles, string previousKey, bool preferDifferent)
        {
            if (profiles == null || profiles.Count == 0) return null;
            int idx = -1;
            for (int i = 0; i < profiles.Count; i++)
                if (string.Equals(NodeKey(profiles[i]), previousKey, StringComparison.OrdinalIgnoreCase))
                {
                    idx = i;
                    break;
                }
            // An unknown or null previousKey starts from the first profile.
            if (idx < 0) return profiles[0];
            // With a single profile, preferDifferent still returns that same node.
            if (preferDifferent && profiles.Count > 1)
                return profiles[(idx + 1) % profiles.Count];
            return profiles[idx];
        }

        /// <summary>Вердикт доказывает, что узел или выход мёртв.</summary>
        public static bool BurnsNode(VerifyVerdict verdict)
        {
            return verdict == VerifyVerdict.NodeUnreachable || verdict == VerifyVerdict.ExitDead;
        }

        /// <summary>Сколько ключей уже опробовано.</summary>
        public int TriedCount { get { return _tried.Count; } }

        public bool RefreshUsed { get { return _refreshUsed; } }

        /// <summary>Какая это будет ступень, если ключ опробовать: уже опробованный —
        /// та же, новый — следующая.</summary>
        public int TriedIncludingCurrent(string key)
        {
            // If 2 keys are tried, a new key gives 3 and an already-tried key gives 2.
            return _tried.Count + (IsTried(key) ? 0 : 1);
        }

        /// <summary>
        /// Был ли узел уже опробован, по строке ключа (NodeKey).
        /// </summary>
        public bool IsTried(string key)
        {
            return key != null && _tried.Contains(key);
        }

        /// <summary>Помечает узел как «уже пробовали в текущей попытке».</summary>
        public void MarkTried(string key)
        {
            MarkTried(key, false);
        }

        /// <summary>
        /// Помечает узел опробованным. hurried — узел проверен ускоренно и остаётся
        /// кандидатом второго круга (NextSecondPass).
        /// </summary>
        public void MarkTried(string key, bool hurried)
        {
            // Empty keys are ignored, so a null link never counts as tried.
            if (string.IsNullOrEmpty(key))
                return;
            // Only the first try of a key sets its place in _triedOrder.
            if (_tried.Add(key))
                _triedOrder.Add(key);
            // A full check is never undone by a later hurried mark. A hurried node that is later
            // fully checked leaves the second pass.
            if (!hurried)
                _fullTried.Add(key);
        }

        /// <summary>
        /// Второй круг: первый по порядку опробования узел, проверенный только ускоренно.
        /// </summary>
        public VlessLink NextSecondPass(IList<VlessLink> profiles)
        {
            if (profiles == null)
                return null;
            // Takes the earliest-tried node that has only hurried checks. It keeps being returned
            // until it is marked tried without the hurried flag.
            foreach (string key in _triedOrder)
            {
                if (_fullTried.Contains(key))
                    continue;
                // Keys that are no longer in profiles, for example after a subscription refresh,
                // are skipped.
                foreach (VlessLink profile in profiles)
                    if (string.Equals(NodeKey(profile), key, StringComparison.OrdinalIgnoreCase))
                        return profile;
            }
            return null;
        }

        public bool HasSecondPass(IList<VlessLink> profiles)
        {
            return NextSecondPass(profiles) != null;
        }

        public bool HasUntried(IList<VlessLink> profiles)
        {
            // A null or empty list has nothing untried.
            if (profiles == null) return false;
            foreach (VlessLink profile in profiles)
                if (!_tried.Contains(NodeKey(profile)))
                    return true;
            return false;
        }

        /// <summary>
        /// Следующий неопробованный узел по кругу после currentKey. null — круг замкнулся.
        /// </summary>
        public VlessLink NextUntried(IList<VlessLink> profiles, string currentKey)
        {
            if (profiles == null || profiles.Count == 0) return null;
            // If currentKey is not found, the scan starts at index 0, so the first profile is
            // checked first.
            int start = 0;
            for (int i = 0; i < profiles.Count; i++)
                if (string.Equals(NodeKey(profiles[i]), currentKey, StringComparison.OrdinalIgnoreCase))
                {
                    start = i + 1;
                    break;
                }
            for (int k = 0; k < profiles.Count; k++)
            {
                VlessLink candidate = profiles[(start + k) % profiles.Count];
                if (!_tried.Contains(NodeKey(candidate)))
                    return candidate;
            }
            return null;
        }

        public List<string> TriedKeys
        {
            // Returns a copy in first-tried order, so callers cannot change the tried set.
            get { return new List<string>(_triedOrder); }
        }

        /// <summary>
        /// Keys of a circle that stopped with nodes left untried, kept so the next attempt can
        /// continue the circle from them; null when the circle ended with nothing to continue.
        /// </summary>
        public List<string> Remembered { get; private set; }

        /// <summary>
        /// Запоминает опробованные ключи для продолжения круга; null — продолжать нечего.
        /// </summary>
        public void Remember(ICollection<string> keys)
        {
            // A copy, so later changes to the caller's list do not reach the memory.
            Remembered = keys == null ? null : new List<string>(keys);
        }

        /// <summary>
        /// One row per candidate. In every field a lower value sorts first.
        /// </summary>
        private sealed class RankRow
        {
            public VlessLink Link;
            public int Avoided;
            public int Paused;
            public int PauseMs;
            public int Mark;
            public int Bad;
            public int Position;
        }

        /// <summary>
        /// Обход списка по кругу от узла fromKey. inclusive: стартовый узел в голове,
        /// иначе — в хвосте.
        /// </summary>
        public static List<VlessLink> Circ(IList<VlessLink> list, string fromKey, bool inclusive)
        {
            List<VlessLink> result = new List<VlessLink>();
            if (list == null || list.Count == 0)
                return result;
            // If fromKey is not found, both modes start at index 0. For A,B,C from B: inclusive
            // gives B,C,A and exclusive gives C,A,B.
            int start = 0;
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(NodeKey(list[i]), fromKey, StringComparison.OrdinalIgnoreCase))
                {
                    start = inclusive ? i : i + 1;
                    break;
                }
            for (int k = 0; k < list.Count; k++)
                result.Add(list[(start + k) % list.Count]);
            return result;
        }

        /// <summary>
        /// Ранжированный обход круга от fromKey (см. Rank).
        /// </summary>
        public static List<VlessLink> OrderOf(
            IList<VlessLink> list, string fromKey, bool inclusive,
            Func<VlessLink, ReachMark> markOf,
            Func<VlessLink, int> pauseMsOf, ICollection<string> avoidKeys,
            Func<VlessLink, bool> badOf)
        {
            return Rank(Circ(list, fromKey, inclusive), markOf, pauseMsOf, Avoid(avoidKeys), badOf);
        }

        /// <summary>
        /// Выбор стартового узла круга failover.
        /// </summary>
        public static StartDecision DecideStart(
            IList<VlessLink> profiles, string startKey,
            ICollection<string> avoidKeys, Func<VlessLink, ReachMark> markOf,
            Func<VlessLink, int> pauseMsOf, Func<VlessLink, bool> badOf,
            bool capReached)
        {
            if (profiles == null || profiles.Count == 0)
                return new StartDecision(null, false);

            // A fresh set, so the bad-node additions below do not touch the caller's avoidKeys.
            HashSet<string> avoid = Avoid(avoidKeys);
            VlessLink anchorLink = null;
            foreach (VlessLink link2 in profiles)
            {
                if (string.Equals(NodeKey(link2), startKey, StringComparison.OrdinalIgnoreCase))
                {
                    anchorLink = link2;
                    break;
                }
            }
            if (anchorLink == null)
                anchorLink = profiles[0];

            // bad-узлы избегаются, только если есть годная альтернатива.
            if (badOf != null)
            {
                // Bad nodes join avoid only if some node is neither avoided nor bad. Otherwise
                // badness only breaks ties inside Rank.
                bool goodExists = false;
                foreach (VlessLink link3 in profiles)
                {
                    if (!avoid.Contains(NodeKey(link3)) && !badOf(link3))
                    {
                        goodExists = true;
                        break;
                    }
                }
                if (goodExists)
                {
                    foreach (VlessLink link4 in profiles)
                    {
                        if (badOf(link4))
                            avoid.Add(NodeKey(link4));
                    }
                }
            }

            // The anchor is avoided but something else is not. Rank puts non-avoided nodes first,
            // so [0] is a non-avoided node.
            if (avoid.Contains(NodeKey(anchorLink)) && AnyNotAvoided(profiles, avoid))
            {
                VlessLink next = Rank(
                    Circ(profiles, NodeKey(anchorLink), true),
                    markOf, pauseMsOf, avoid, badOf)[0];
                return new StartDecision(next, false);
            }

            // anyFreeGood looks only at other nodes that are not avoided and are marked Ok.
            // anyRateLimited includes the anchor.
            bool anyFreeGood = false;
            bool anyRateLimited = false;
            foreach (VlessLink link5 in profiles)
            {
                if (!ReferenceEquals(link5, anchorLink)
                    && !avoid.Contains(NodeKey(link5)) && MarkOf(markOf, link5) == ReachMark.Ok)
                    anyFreeGood = true;
                if (PauseOf(pauseMsOf, link5) > 0)
                    anyRateLimited = true;
            }

            ReachMark anchorMark = MarkOf(markOf, anchorLink);
            int anchorPause = PauseOf(pauseMsOf, anchorLink);

            // The anchor has no measurement yet, but another node is Ok. Start on the anchor and
            // wait, unless the caller's cap is reached.
            if (anchorMark == ReachMark.Pend && anchorPause == 0 && anyFreeGood && !capReached)
                return new StartDecision(anchorLink, true);

            // No better alternative and nothing paused: ranking cannot improve on the anchor.
            if (!anyFreeGood && !anyRateLimited)
                return new StartDecision(anchorLink, false);

            // A paused anchor gives way to the node Rank puts first, which has no pause or the
            // shortest one.
            if (anchorPause != 0)
            {
                List<VlessLink> next = Rank(
                    Circ(profiles, NodeKey(anchorLink), true),
                    markOf, pauseMsOf, avoid, badOf);
                return new StartDecision(next.Count > 0 ? next[0] : anchorLink, false);
            }
            // Reached with the anchor unpaused. The anchor is kept if its mark counts as good, or
            // if the only reason to get here was a pause on another node.
            if (ReachMarks.IsGood(anchorMark) || !anyFreeGood)
                return new StartDecision(anchorLink, false);

            List<VlessLink> rankedNext = Rank(
                Circ(profiles, NodeKey(anchorLink), true),
                markOf, pauseMsOf, avoid, badOf);
            return new StartDecision(rankedNext.Count > 0 ? rankedNext[0] : anchorLink, false);
        }

        /// <summary>
        /// Старт продолжения круга: первый после currentKey узел не из triedKeys,
        /// иначе — следующий по кругу.
        /// </summary>
        public static VlessLink ChooseResumeStart(
            IList<VlessLink> profiles, string currentKey, ICollection<string> triedKeys)
        {
            if (profiles == null || profiles.Count == 0)
                return null;
            // Null and empty keys in triedKeys are dropped.
            HashSet<string> tried = Avoid(triedKeys);
            foreach (VlessLink link in Circ(profiles, currentKey, false))
            {
                if (!tried.Contains(NodeKey(link)))
                    return link;
            }
            // Every node is tried, so fall back to the next node in the circle, ignoring tried
            // state.
            return ChooseStart(profiles, currentKey, true);
        }

        private static bool AnyNotAvoided(
            IList<VlessLink> profiles, HashSet<string> avoid)
        {
            foreach (VlessLink link in profiles)
            {
                if (!avoid.Contains(NodeKey(link)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Следующий неопробованный узел круга по ранжированию; если нет ни удачного замера,
        /// ни паузы, ни избегаемых узлов — простой обход по кругу.
        /// </summary>
        public VlessLink NextUntriedRanked(
            IList<VlessLink> profiles, string currentKey,
            Func<VlessLink, ReachMark> markOf,
            Func<VlessLink, int> pauseMsOf, ICollection<string> avoidKeys,
            Func<VlessLink, bool> badOf)
        {
            if (profiles == null || profiles.Count == 0)
                return null;
            HashSet<string> avoid = Avoid(avoidKeys);
            bool anyUntried = false;
            // Only untried nodes are counted here; tried ones cannot be picked.
            bool anyFaceGood = false;
            bool anyFacePause = false;
            bool anyAvoided = false;
            foreach (VlessLink link in profiles)
            {
                string key = NodeKey(link);
                if (_tried.Contains(key))
                    continue;
                anyUntried = true;
                if (avoid.Contains(key))
                    anyAvoided = true;
                else if (MarkOf(markOf, link) == ReachMark.Ok)
                    anyFaceGood = true;
                if (PauseOf(pauseMsOf, link) > 0)
                    anyFacePause = true;
            }
            if (!anyUntried)
                return null;
            // With no Ok, paused or avoided candidate, ranking would not change the order, so the
            // plain circular walk is used.
            if (!(anyFaceGood || anyFacePause || anyAvoided))
                return NextUntried(profiles, currentKey);

            List<VlessLink> circle = new List<VlessLink>();
            // Exclusive walk: the current node goes last and is skipped anyway if it is tried.
            foreach (VlessLink link in Circ(profiles, currentKey, false))
                if (!_tried.Contains(NodeKey(link)))
                    circle.Add(link);
            List<VlessLink> ranked = Rank(circle, markOf, pauseMsOf, avoid, badOf);
            return ranked.Count > 0 ? ranked[0] : null;
        }

        private static HashSet<string> Avoid(ICollection<string> avoidKeys)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (avoidKeys != null)
            {
                foreach (string key in avoidKeys)
                {
                    if (!string.IsNullOrEmpty(key))
                        result.Add(key);
                }
            }
            return result;
        }

        private static ReachMark MarkOf(Func<VlessLink, ReachMark> markOf, VlessLink link)
        {
            // With no mark source, every node reads as None, which is never Ok.
            return markOf != null ? markOf(link) : ReachMark.None;
        }

        private static int PauseOf(Func<VlessLink, int> pauseMsOf, VlessLink link)
        {
            if (pauseMsOf == null)
                return 0;
            int pauseMs = pauseMsOf(link);
            // A negative pause counts as no pause.
            return pauseMs >= 0 ? pauseMs : 0;
        }

        /// <summary>
        /// Ранжирование круга: узлы вне avoid выше, без паузы выше, меньшая пауза первой,
        /// затем хорошая отметка (если в круге есть Ok-узел), затем не-bad;
        /// внутри ранга — порядок обхода.
        /// </summary>
        private static List<VlessLink> Rank(
            List<VlessLink> circle,
            Func<VlessLink, ReachMark> markOf, Func<VlessLink, int> pauseMsOf,
            HashSet<string> avoid, Func<VlessLink, bool> badOf)
        {
            // Marks take part in ranking only if some non-avoided node in the circle is Ok.
            // Otherwise every row gets Mark 1.
            bool hasElite = false;
            foreach (VlessLink candidate in circle)
            {
                if (avoid.Contains(NodeKey(candidate)))
                    continue;
                if (MarkOf(markOf, candidate) == ReachMark.Ok)
                {
                    hasElite = true;
                    break;
                }
            }
            List<RankRow> rows = new List<RankRow>(circle.Count);
            for (int i = 0; i < circle.Count; i++)
            {
                VlessLink link = circle[i];
                int pauseMs = PauseOf(pauseMsOf, link);
                rows.Add(new RankRow
                {
                    Link = link,
                    Avoided = avoid.Contains(NodeKey(link)) ? 1 : 0,
                    Paused = pauseMs > 0 ? 1 : 0,
                    PauseMs = pauseMs,
                    Mark = hasElite && ReachMarks.IsGood(MarkOf(markOf, link)) ? 0 : 1,
                    Bad = badOf != null && badOf(link) ? 1 : 0,
                    Position = i
                });
            }
            // For example, A avoided, B paused 500, C paused 200 and D unpaused sort as D, C, B,
            // A. Position keeps the walk order inside a rank, because List.Sort is not stable.
            rows.Sort(delegate(RankRow a, RankRow b)
            {
                int c = a.Avoided.CompareTo(b.Avoided);
                if (c != 0) return c;
                c = a.Paused.CompareTo(b.Paused);
                if (c != 0) return c;
                c = a.PauseMs.CompareTo(b.PauseMs);
                if (c != 0) return c;
                c = a.Mark.CompareTo(b.Mark);
                if (c != 0) return c;
                c = a.Bad.CompareTo(b.Bad);
                if (c != 0) return c;
                return a.Position.CompareTo(b.Position);
            });
            List<VlessLink> result = new List<VlessLink>(rows.Count);
            foreach (RankRow row in rows)
                result.Add(row.Link);
            return result;
        }

        /// <summary>Обновление подписки — один раз за попытку, когда неопробованных не осталось.</summary>
        public bool ShouldRefreshSubscription(IList<VlessLink> profiles)
        {
            return !_refreshUsed && !HasUntried(profiles);
        }

        /// <summary>
        /// Отмечает обновление подписки; true — в обновлённом списке есть неопробованные узлы.
        /// </summary>
        public bool RegisterRefresh(IList<VlessLink> refreshedProfiles)
        {
            // The flag is set even if the refreshed list is null or empty, so the attempt gets no
            // second refresh.
            _refreshUsed = true;
            return HasUntried(refreshedProfiles);
        }

        /// <summary>
        /// Отчёт «не встал узел»: не более MaxProbeFailEventsPerAttempt за попытку
        /// и не более одного на ключ.
        /// </summary>
        public bool ShouldEmitProbeFail(string key)
        {
            // After 10 distinct keys, even a key not yet seen gets false.
            if (_probeFailEmitted.Count >= MaxProbeFailEventsPerAttempt)
                return false;
            // A null key uses the same slot as an empty one. A repeated key returns false because
            // Add fails.
            return _probeFailEmitted.Add(key ?? string.Empty);
        }
    }

    /// <summary>Решение о стартовом узле.</summary>
    public sealed class StartDecision
    {
        public StartDecision(VlessLink node, bool wait)
        {
            // Wait true means: start on Node, but only after waiting.
            Node = node;
            Wait = wait;
        }

        /// <summary>Стартовый узел.</summary>
        public VlessLink Node { get; private set; }

        /// <summary>Признак ожидания перед стартом.</summary>
        public bool Wait { get; private set; }
    }
}
