using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App
{
    // Numbered steps, one per block. Each step is laid out as two parts: the
    // number circle at the left and a content column beside it, so the text
    // wraps at the width left of the gap instead of reaching back across the
    // circle. Each part's height comes from its own ContentView.Measure, so
    // every step stacks with no overlap.
    internal sealed class QuestStepsView : Control
    {
        private readonly Control _owner;
        private readonly List<Ui.ContentView> _items = new List<Ui.ContentView>();
        private readonly List<Rectangle> _numbers = new List<Rectangle>();

        public QuestStepsView(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Name = "questSteps";
            BackColor = Ui.Brand.Surface;
            Size = new Size(568, 80);
        }

        internal int Count { get { return _items.Count; } }

        // One ContentView per block; each view wraps its own text at its width.
        public void SetItems(IEnumerable<Content.ContentBlock> items)
        {
            // Old views are removed and disposed before new ones are added, so repeated calls
            // don't pile up child controls.
            foreach (var v in _items) { Controls.Remove(v); v.Dispose(); }
            _items.Clear();
            if (items == null) return;
            foreach (var block in items)
            {
                var v = new Ui.ContentView { BackColor = Ui.Brand.Surface };
                v.SetBlocks(new[] { block });
                Controls.Add(v);
                _items.Add(v);
            }
        }

        // Lay the steps out into `width`, record the circle each one draws, and
        // pin self to the total height the caller must use for its window.
        //
        // Every step is a circle plus the content column beside it, indented by
        // the circle's width plus a gap. The content is shifted down so its
        // first line is centred on the circle, and each step takes the taller
        // of the circle and its content.
        public int Arrange(int width)
        {
            _numbers.Clear();
            var circle = Ui.G2.S(_owner, 22);
            var indent = circle + Ui.G2.S(_owner, 12);
            // The floor of 1 keeps the column width positive when the panel is narrower than the
            // indent.
            var w = Math.Max(1, width - indent);
            var line = Ui.G2.LineHeight(_owner, Ui.Brand.FontBody);
            var y = 0;
            for (int i = 0; i < _items.Count; i++)
            {
                // Spacing goes only between steps, never above the first.
                if (i > 0) y += Ui.G2.S(_owner, 16);
                var part = _items[i];
                part.Width = w;
                var h = Math.Max(1, part.Measure(w));
                var dy = Math.Max(0, (circle - line) / 2);
                _numbers.Add(new Rectangle(0, y, circle, circle));
                part.SetBounds(indent, y + dy, w, h);
                // A step takes the taller of its circle and its shifted content, so with dy 3 and
                // h 40 it takes 43, not 22.
                y += Math.Max(circle, dy + h);
            }
            // With no steps this is still 1, never 0.
            Height = Math.Max(1, y);
            Invalidate();
            return Math.Max(1, y);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Ui.Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Circles come only from the last Arrange, numbered from 1.
            for (int i = 0; i < _numbers.Count; i++)
            {
                var c = _numbers[i];
                Ui.StepNumber.Draw(g, new RectangleF(c.X, c.Y, c.Width, c.Height), i + 1, BackColor);
            }
        }
    }
}
