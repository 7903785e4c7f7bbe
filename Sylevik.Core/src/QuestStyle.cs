/*
 * Reads a quest's per-part look (title, intro, task, reward) from one JSON object, handing each
 * part's sub-object to QuestPartStyle.From.
 */
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>The quest's own look, part by part: <c>{"title":{…},"intro":{…},"task":{…},"reward":{…}}</c>.
    /// A new style changes nothing.</summary>
    public sealed class QuestStyle
    {
        /// <summary>
        /// Gives every part a fresh default QuestPartStyle, so a style built directly has no null
        /// part.
        /// </summary>
        public QuestStyle()
        {
            Title = new QuestPartStyle();
            Intro = new QuestPartStyle();
            Task = new QuestPartStyle();
            Reward = new QuestPartStyle();
        }

        public QuestPartStyle Title { get; private set; }
        public QuestPartStyle Intro { get; private set; }
        public QuestPartStyle Task { get; private set; }
        public QuestPartStyle Reward { get; private set; }

        /// <summary>
        /// Returns null when the whole object is null. Otherwise each part is whatever
        /// QuestPartStyle.From returns for its own sub-object.
        /// </summary>
        internal static QuestStyle From(Dictionary<string, object> obj)
        {
            if (obj == null) return null;
            return new QuestStyle
            {
                Title = QuestPartStyle.From(Json.GetObject(obj, "title")),
                Intro = QuestPartStyle.From(Json.GetObject(obj, "intro")),
                Task = QuestPartStyle.From(Json.GetObject(obj, "task")),
                Reward = QuestPartStyle.From(Json.GetObject(obj, "reward"))
            };
        }
    }
}
