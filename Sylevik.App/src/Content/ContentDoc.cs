using System;
using System.Collections.Generic;
using System.Globalization;
using Sylevik.Core;

namespace Sylevik.App.Content
{
    // One content document: a help page in "docs" under its slot, or a notice card of the "feed".
    // Local cards (subscription notices, broadcasts) are documents too, built by the program.
    public sealed class ContentDoc
    {
        public ContentDoc()
        {
            Blocks = new List<ContentBlock>();
        }

        public string Id { get; set; }
        public int Ver { get; set; }
        public string Title { get; set; }
        // Card tone: "low", "normal", "high" or "critical".
        public string Tone { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        // The date a legal text is in force from, when the document gives one.
        public DateTime? EffectiveFromUtc { get; set; }
        public bool Dismissible { get; set; }
        public List<ContentBlock> Blocks { get; set; }
        // The broadcast a local broadcast card stands for; null for every other document.
        public BroadcastNotice Broadcast { get; set; }

        // The key read and hidden marks are kept under: id and version, so a new version of a
        // card counts as new again.
        public string MarkKey
        {
            get { return (Id ?? string.Empty) + "#" + Ver.ToString(CultureInfo.InvariantCulture); }
        }
    }
}
