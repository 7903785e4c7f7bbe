/*
 * Holds one input of a quest report form as read-only values, set once through the constructor.
 */
namespace Sylevik.Core
{
    /// <summary>One field of a quest's report form:
    /// <c>{"key","kind":"url|text|multiline","label","required","placeholder","maxLen"}</c>.</summary>
    public sealed class QuestField
    {
        /// <summary>
        /// Stores the arguments as given, with no checks: key, label and placeholder may be null,
        /// and maxLen is not clamped.
        /// </summary>
        public QuestField(string key, QuestFieldKind kind, string label, string placeholder, int maxLen, bool required)
        {
            Key = key;
            Kind = kind;
            Label = label;
            Placeholder = placeholder;
            MaxLen = maxLen;
            Required = required;
        }

        public string Key { get; private set; }
        public QuestFieldKind Kind { get; private set; }
        public string Label { get; private set; }
        public string Placeholder { get; private set; }

        /// <summary>Longest value in characters; 0 sets no limit.</summary>
        public int MaxLen { get; private set; }

        public bool Required { get; private set; }
    }
}
