using System;
using System.Drawing;
using Sylevik.App.Content;

namespace Sylevik.App.Ui
{
    // One notice of the notices screen, read from its content document: its title and date, the
    // badge glyph and colours by tone (critical, high, the rest), whether it may be dismissed and
    // whether it is still unread.
    internal sealed class NoticeCard
    {
        public NoticeCard()
        {
            Title = string.Empty;
            Glyph = LineIcons.Glyph.Bell;
            BadgeFill = Brand.Neutral;
            BadgeInk = Brand.Text;
        }

        public NoticeCard(ContentDoc doc, bool isNew) : this()
        {
            Doc = doc;
            IsNew = isNew;
            if (doc == null) return;
            Title = doc.Title ?? string.Empty;
            CreatedAtUtc = doc.CreatedAtUtc;
            Dismissible = doc.Dismissible;
            string tone = (doc.Tone ?? string.Empty).Trim().ToLowerInvariant();
            if (tone == "critical")
            {
                Glyph = LineIcons.Glyph.TriangleAlert;
                BadgeFill = Brand.DangerSoft;
                BadgeInk = Brand.Danger;
            }
            else if (tone == "high")
            {
                Glyph = LineIcons.Glyph.AlertCircle;
                BadgeFill = Brand.WarnSoft;
                BadgeInk = Brand.Warn;
            }
            else if (doc.Broadcast != null)
            {
                Glyph = LineIcons.Glyph.Megaphone;
            }
        }

        public ContentDoc Doc { get; private set; }
        public string Title { get; set; }
        public DateTime CreatedAtUtc { get; private set; }
        public bool Dismissible { get; private set; }
        public bool IsNew { get; private set; }
        public LineIcons.Glyph Glyph { get; private set; }
        public Color BadgeFill { get; private set; }
        public Color BadgeInk { get; private set; }
    }
}
