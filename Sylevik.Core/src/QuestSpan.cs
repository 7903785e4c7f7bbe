namespace Sylevik.Core
{
    /// <summary>One run of a quest text: plain, bold (<c>**…**</c>) or marked with the accent (<c>==…==</c>).</summary>
    public sealed class QuestSpan
    {
        public QuestSpan(string text, bool bold, bool accent)
        {
            Text = text ?? string.Empty;
            Bold = bold;
            Accent = accent;
        }

        public string Text { get; private set; }
        public bool Bold { get; private set; }
        public bool Accent { get; private set; }
    }
}
