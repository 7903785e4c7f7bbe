using System.Collections.Generic;
using Sylevik.App.Content;

namespace Sylevik.App
{
    // The Telegram page's document sorted into the places the screen draws: the lead under the
    // heading, the intro phrase, the steps, the blocks beside them, the callouts and the notes.
    internal sealed class TgPage
    {
        public TgPage()
        {
            Beside = new List<ContentBlock>();
            Callouts = new List<ContentBlock>();
            Notes = new List<ContentBlock>();
        }

        public bool HasDoc { get; set; }
        public string ButtonLabel { get; set; }
        public ContentBlock Lead { get; set; }
        public ContentBlock Intro { get; set; }
        public ContentBlock Steps { get; set; }
        public List<ContentBlock> Beside { get; private set; }
        public List<ContentBlock> Callouts { get; private set; }
        public List<ContentBlock> Notes { get; private set; }
    }
}
