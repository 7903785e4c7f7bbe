namespace Sylevik.Core
{
    /// <summary>One run of broadcast text with its tone and weight.</summary>
    public sealed class BroadcastSpan
    {
        public BroadcastSpan(string text, bool bold, BroadcastSpanTone tone)
        {
            Text = text;
            Bold = bold;
            Tone = tone;
        }

        public string Text { get; private set; }
        public bool Bold { get; private set; }
        public BroadcastSpanTone Tone { get; private set; }
    }
}
