using System.Collections.Generic;
using System.Drawing;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App.Content
{
    // One block of a content document (API §4.10 "blocks"): a title, text, steps, a button, a
    // callout, ... The overrides are set only by local screens that reuse the block renderer.
    public sealed class ContentBlock
    {
        public string Id { get; set; }
        public ContentBlockKind Kind { get; set; }
        public string Text { get; set; }
        // Title level (1 the largest).
        public int Level { get; set; }
        // "normal", "muted", "warn" for text and callouts.
        public string Tone { get; set; }
        // "primary" or "secondary" for buttons.
        public string Style { get; set; }
        public string Label { get; set; }
        // Button action word: open_url, open_phone, open_plans, tg_add_proxy, ...
        public string Action { get; set; }
        public string Url { get; set; }
        // The lines of a steps or list block.
        public List<string> Items { get; set; }
        // Rich text runs drawn instead of Text (broadcast cards).
        internal List<RichTextLayout.Run> Runs { get; set; }
        // Marked-up text spans drawn instead of Text (quest paragraphs).
        public List<QuestSpan> Spans { get; set; }
        public Color AccentOverride { get; set; }
        public Color ColorOverride { get; set; }
        public Font FontOverride { get; set; }
        public bool CenterOverride { get; set; }
    }
}
