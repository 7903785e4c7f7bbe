/*
 * Shows a QR code for the Data string on a rounded white plate. It hides itself when
 * QrCode.TryEncode fails. Module squares are whole pixels and are centred on the plate.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App.Ui
{
    internal sealed class QrView : Control
    {
        public const int ModuleArea = 188;
        public const int QuietZone = 12;
        public const int DesignSide = ModuleArea + QuietZone * 2;

        private static readonly Color Ink = Color.FromArgb(22, 22, 22);
        private bool[,] _modules;
        private string _data;

        public QrView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
        }

        public string Data
        {
            get { return _data; }
            set
            {
                _data = value;
                bool[,] modules;
                // On encode failure the modules are dropped and the control hides itself; HasCode
                // reports the same condition.
                _modules = QrCode.TryEncode(value, out modules) ? modules : null;
                Visible = _modules != null;
                Invalidate();
            }
        }

        public bool HasCode { get { return _modules != null; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (_modules == null) return;

            int side = Math.Min(Width, Height);
            int quiet = Dpi.Scale(this, QuietZone);
            RectangleF plate = new RectangleF((Width - side) / 2f, (Height - side) / 2f,
                side - 1, side - 1);
            Brand.PrepareGraphics(g);
            Brand.FillRounded(g, plate, quiet, Color.White);

            int count = _modules.GetLength(0);
            int pad = Dpi.Scale(this, QuietZone);
            // Module size is floored to whole pixels, so the drawn grid can be smaller than the
            // target and is centred instead. Example: side 212, pad 12, 25 modules: target 188,
            // module 7, drawn 175, offset 18.
            int target = side - pad * 2;
            int module = Math.Max(1, target / count);
            int drawn = module * count;
            int left = (int)plate.X + (side - drawn) / 2;
            int top = (int)plate.Y + (side - drawn) / 2;

            using (SolidBrush ink = new SolidBrush(Ink))
            {
                SmoothingMode was = g.SmoothingMode;
                // Smoothing is turned off so module edges stay crisp, then restored for later
                // painting.
                g.SmoothingMode = SmoothingMode.None;
                for (int row = 0; row < count; row++)
                    for (int col = 0; col < count; col++)
                        if (_modules[col, row])
                            g.FillRectangle(ink, left + col * module, top + row * module, module, module);
                g.SmoothingMode = was;
            }
        }
    }
}
