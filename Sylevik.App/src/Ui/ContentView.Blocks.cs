using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.Core;

namespace Sylevik.App.Ui
{
    // The content blocks as ContentView parts. Button blocks are left out: the screens that show
    // a document draw its buttons as their own controls.
    internal sealed partial class ContentView
    {
        public void SetBlocks(IEnumerable<ContentBlock> blocks)
        {
            List<Part> parts = new List<Part>();
            if (blocks != null)
            {
                foreach (ContentBlock block in blocks)
                {
                    Part part = block == null ? null : PartFor(block);
                    if (part != null) parts.Add(part);
                }
            }
            SetParts(parts);
        }

        private static Part PartFor(ContentBlock b)
        {
            Color ink = b.ColorOverride.IsEmpty ? Brand.Text : b.ColorOverride;
            switch (b.Kind)
            {
                case ContentBlockKind.Title:
                    return Plain(b.Text, b.FontOverride ?? TitleFont(b.Level), ink, b.CenterOverride, 16);
                case ContentBlockKind.Lead:
                    return Rich(b, b.FontOverride ?? Brand.FontBodyLarge, b.ColorOverride.IsEmpty ? Brand.TextMuted : ink);
                case ContentBlockKind.Text:
                    return Rich(b, b.FontOverride ?? Brand.FontBody, b.ColorOverride.IsEmpty ? ToneInk(b.Tone) : ink);
                case ContentBlockKind.Steps:
                case ContentBlockKind.List:
                    if (b.Items == null || b.Items.Count == 0) return null;
                    return new ItemsPart
                    {
                        Items = b.Items,
                        Numbered = b.Kind == ContentBlockKind.Steps,
                        Font = b.FontOverride ?? Brand.FontBody,
                        Color = ink,
                    };
                case ContentBlockKind.Callout:
                    if (string.IsNullOrEmpty(b.Text)) return null;
                    return new CalloutPart { Text = b.Text, Font = b.FontOverride ?? Brand.FontBody, Tone = b.Tone };
                case ContentBlockKind.KeyField:
                    if (string.IsNullOrEmpty(b.Text)) return null;
                    return new KeyPart { Label = b.Label, Text = b.Text };
                case ContentBlockKind.Qr:
                    string value = !string.IsNullOrEmpty(b.Url) ? b.Url : b.Text;
                    bool[,] modules;
                    if (string.IsNullOrEmpty(value) || !QrCode.TryEncode(value, out modules)) return null;
                    return new QrPart { Modules = modules };
                case ContentBlockKind.Divider:
                    return new DividerPart();
                default:
                    return null;
            }
        }

        // A text block's colour by its tone: "muted", "warn", else the body ink.
        private static Color ToneInk(string tone)
        {
            if (string.Equals(tone, "muted", StringComparison.OrdinalIgnoreCase)) return Brand.TextMuted;
            if (string.Equals(tone, "warn", StringComparison.OrdinalIgnoreCase)) return Brand.Warn;
            return Brand.Text;
        }

        private static Font TitleFont(int level)
        {
            if (level <= 1) return Brand.FontHeadlineSmall;
            if (level == 2) return Brand.FontTitleLarge;
            return Brand.FontTitleMedium;
        }

        private static Part Plain(string text, Font font, Color color, bool center, int gap)
        {
            if (string.IsNullOrEmpty(text)) return null;
            return new TextPart { Text = text, Font = font, Color = color, Center = center, Gap = gap };
        }

        // A paragraph with marked-up spans or coloured runs goes through RichTextLayout; plain
        // text is a TextPart.
        private static Part Rich(ContentBlock b, Font font, Color ink)
        {
            bool hasSpans = b.Spans != null && b.Spans.Count > 0;
            bool hasRuns = b.Runs != null && b.Runs.Count > 0;
            if (!hasSpans && !hasRuns) return Plain(b.Text, font, ink, b.CenterOverride, 12);
            return new RichPart
            {
                Spans = hasSpans ? b.Spans : null,
                Runs = hasSpans ? null : b.Runs,
                Font = font,
                Color = ink,
                Accent = b.AccentOverride.IsEmpty ? Brand.Accent : b.AccentOverride,
            };
        }

        private static Font BoldOf(Font font)
        {
            if (ReferenceEquals(font, Brand.FontBody)) return Brand.FontBodyBold;
            Font bold;
            lock (BoldFonts)
            {
                if (!BoldFonts.TryGetValue(font, out bold))
                {
                    bold = new Font(font, font.Style | FontStyle.Bold);
                    BoldFonts[font] = bold;
                }
            }
            return bold;
        }

        private static readonly Dictionary<Font, Font> BoldFonts = new Dictionary<Font, Font>();

        // A Graphics to measure rich text with before the control can paint.
        private static RichTextLayout.Layout BuildRich(RichPart p, int width, Graphics g)
        {
            Font bold = BoldOf(p.Font);
            return p.Spans != null
                ? RichTextLayout.Build(p.Spans, p.Font, bold, width, g)
                : RichTextLayout.Build(p.Runs, p.Font, bold, width, g);
        }

        private sealed class RichPart : Part
        {
            public IList<QuestSpan> Spans;
            public IList<RichTextLayout.Run> Runs;
            public Font Font;
            public Color Color;
            public Color Accent;

            public override int Measure(ContentView view, int width)
            {
                using (Bitmap b = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(b))
                {
                    return BuildRich(this, width, g).Height;
                }
            }

            public override void Paint(ContentView view, Graphics g, Rectangle r)
            {
                RichTextLayout.Paint(g, BuildRich(this, r.Width, g), r.X, r.Y, Color, Accent);
            }
        }

        // Numbered steps (a number in an accent circle) or a bulleted list.
        private sealed class ItemsPart : Part
        {
            public IList<string> Items;
            public bool Numbered;
            public Font Font;
            public Color Color;

            private int Mark(ContentView v) { return v.S(Numbered ? 22 : 14); }
            private int ItemGap(ContentView v) { return v.S(8); }

            public override int Measure(ContentView view, int width)
            {
                int textW = width - Mark(view) - view.S(10);
                int h = 0;
                for (int i = 0; i < Items.Count; i++)
                {
                    if (i > 0) h += ItemGap(view);
                    h += Math.Max(Mark(view), MeasureTextFor(view, Items[i], Font, textW));
                }
                return h;
            }

            public override void Paint(ContentView view, Graphics g, Rectangle r)
            {
                int mark = Mark(view);
                int textLeft = r.X + mark + view.S(10);
                int textW = r.Right - textLeft;
                int y = r.Y;
                for (int i = 0; i < Items.Count; i++)
                {
                    if (i > 0) y += ItemGap(view);
                    int th = MeasureTextFor(view, Items[i], Font, textW);
                    if (Numbered)
                    {
                        using (SolidBrush fill = new SolidBrush(Brand.AccentSoft))
                        {
                            g.FillEllipse(fill, r.X, y, mark, mark);
                        }
                        TextRenderer.DrawText(g, (i + 1).ToString(CultureInfo.InvariantCulture), Brand.FontSmallBold,
                            new Rectangle(r.X, y, mark, mark), Brand.Accent,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                    }
                    else
                    {
                        int dot = Math.Max(4, mark / 3);
                        int lineH = TextRenderer.MeasureText("Ag", Font).Height;
                        using (SolidBrush fill = new SolidBrush(Brand.TextMuted))
                        {
                            g.FillEllipse(fill, r.X + (mark - dot) / 2f, y + (lineH - dot) / 2f, dot, dot);
                        }
                    }
                    Rectangle text = new Rectangle(textLeft, y + (Numbered ? Math.Max(0, (mark - TextRenderer.MeasureText("Ag", Font).Height) / 2) : 0), textW, th);
                    TextRenderer.DrawText(g, Items[i], Font, text, Color, view.BackColor, FlagsFor(Items[i], Font, textW));
                    y += Math.Max(mark, th);
                }
            }
        }

        // Text in a soft tinted box; the tone picks the tint.
        private sealed class CalloutPart : Part
        {
            public string Text;
            public Font Font;
            public string Tone;

            private void Colors(out Color fill, out Color ink)
            {
                string t = (Tone ?? string.Empty).ToLowerInvariant();
                if (t.Contains("warn")) { fill = Brand.WarnSoft; ink = Brand.Text; }
                else if (t.Contains("crit") || t.Contains("danger") || t.Contains("error")) { fill = Brand.DangerSoft; ink = Brand.Text; }
                else if (t.Contains("success") || t == "ok") { fill = Brand.SuccessSoft; ink = Brand.Text; }
                else { fill = Brand.AccentSoft; ink = Brand.Text; }
            }

            public override int Measure(ContentView view, int width)
            {
                int pad = view.S(12);
                return MeasureTextFor(view, Text, Font, width - pad * 2) + pad * 2;
            }

            public override void Paint(ContentView view, Graphics g, Rectangle r)
            {
                Color fill, ink;
                Colors(out fill, out ink);
                int pad = view.S(12);
                Brand.FillRounded(g, r, view.S(10), fill);
                Rectangle text = Rectangle.Inflate(r, -pad, -pad);
                TextRenderer.DrawText(g, Text, Font, text, ink, fill, FlagsFor(Text, Font, text.Width));
            }
        }

        // A key or code on an inset field, under an optional label.
        private sealed class KeyPart : Part
        {
            public string Label;
            public string Text;

            private int LabelHeight(ContentView v, int width)
            {
                return string.IsNullOrEmpty(Label) ? 0 : MeasureTextFor(v, Label, Brand.FontBodySmall, width) + v.S(4);
            }

            public override int Measure(ContentView view, int width)
            {
                int pad = view.S(10);
                return LabelHeight(view, width) + MeasureTextFor(view, Text, Brand.FontBodySemibold, width - pad * 2) + pad * 2;
            }

            public override void Paint(ContentView view, Graphics g, Rectangle r)
            {
                int lh = LabelHeight(view, r.Width);
                if (lh > 0)
                {
                    TextRenderer.DrawText(g, Label, Brand.FontBodySmall, new Rectangle(r.X, r.Y, r.Width, lh), Brand.TextMuted,
                        view.BackColor, FlagsFor(Label, Brand.FontBodySmall, r.Width));
                }
                Rectangle field = new Rectangle(r.X, r.Y + lh, r.Width, r.Height - lh);
                Brand.FillRounded(g, field, view.S(8), Brand.Inset);
                Rectangle text = Rectangle.Inflate(field, -view.S(10), -view.S(10));
                TextRenderer.DrawText(g, Text, Brand.FontBodySemibold, text, Brand.Text, Brand.Inset,
                    FlagsFor(Text, Brand.FontBodySemibold, text.Width));
            }
        }

        // A QR code, centred, at most 180 px across.
        private sealed class QrPart : Part
        {
            public bool[,] Modules;

            public override int Measure(ContentView view, int width)
            {
                return Math.Min(width, view.S(180));
            }

            public override void Paint(ContentView view, Graphics g, Rectangle r)
            {
                int n = Modules.GetLength(0);
                int side = Math.Min(r.Width, r.Height);
                int quiet = 2;
                float cell = side / (float)(n + quiet * 2);
                float left = r.X + (r.Width - side) / 2f + quiet * cell;
                float top = r.Y + quiet * cell;
                using (SolidBrush white = new SolidBrush(Color.White))
                using (SolidBrush dark = new SolidBrush(Brand.Text))
                {
                    g.FillRectangle(white, r.X + (r.Width - side) / 2f, r.Y, side, side);
                    for (int y = 0; y < n; y++)
                        for (int x = 0; x < n; x++)
                            if (Modules[x, y]) g.FillRectangle(dark, left + x * cell, top + y * cell, cell + 0.5f, cell + 0.5f);
                }
            }
        }

        private sealed class DividerPart : Part
        {
            public override int Measure(ContentView view, int width) { return Math.Max(1, view.S(1)); }

            public override void Paint(ContentView view, Graphics g, Rectangle r)
            {
                using (SolidBrush line = new SolidBrush(Brand.Divider))
                {
                    g.FillRectangle(line, r.X, r.Y, r.Width, Math.Max(1, r.Height));
                }
            }
        }
    }
}
