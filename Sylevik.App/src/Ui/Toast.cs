/*
 * Shows a short message, with an optional clickable action label, as a borderless layered window
 * centred near the bottom of an owner form. Show keeps at most one toast per owner in a static map
 * and closes the previous one before registering and showing the new one. ShowFor sizes and places
 * the window, then Render builds the image through Compose: the text is drawn on an opaque bitmap,
 * a separate white-on-black rounded mask is drawn, and ApplyAlpha copies that mask into the
 * image's alpha channel. SetBitmap hands the result to UpdateLayeredWindow. The timer, a click on
 * the action, or a later Show for the same owner ends the toast through CloseToast.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// Non-activating confirmation toast: renders a per-pixel-alpha layered window over an
    /// owner form without stealing focus, and self-destructs after its lifetime elapses.
    /// </summary>
    internal sealed class Toast : Form
    {
        /// <summary>
        /// The sizes below are in 96-DPI design pixels and are multiplied by the DPI factor k
        /// before use. LifetimeMs is the timer interval after which the toast closes itself.
        /// </summary>
        internal const int LifetimeMs = 2500;
        internal const int PadH = 16;
        internal const int DesignHeight = 40;
        internal const int BottomGap = 24;

        /// <summary>
        /// Win32 extended window styles, plus the mouse-activation message and the reply used by
        /// CreateParams and WndProc.
        /// </summary>
        private const int WsExLayered = 0x00080000;
        private const int WsExNoActivate = 0x08000000;
        private const int WsExToolWindow = 0x00000080;
        private const int WmMouseActivate = 0x0021;
        private const int MaNoActivate = 3;

        /// <summary>
        /// Maps each owner form to its live toast. Entries are added in Show and are removed in
        /// CloseToast only by the toast they point to.
        /// </summary>
        private static readonly Dictionary<Form, Toast> Current = new Dictionary<Form, Toast>();

        private readonly string _text;
        private readonly string _action;
        private readonly Action _onAction;
        private readonly Timer _timer;
        /// <summary>
        /// Action label area in client coordinates, set in ShowFor. Rectangle.Empty means there is
        /// no action, which also turns off the hand cursor and click handling.
        /// </summary>
        private Rectangle _actionRect;
        private readonly Form _ownerForm;

        /// <summary>
        /// Private, so every toast is created by Show and registered in Current. A null text
        /// becomes empty, while a null action stays null and means there is no action label. The
        /// manual start position lets ShowFor set Bounds directly.
        /// </summary>
        private Toast(Form owner, string text, string action, Action onAction)
        {
            _ownerForm = owner;
            _text = text ?? string.Empty;
            _action = action;
            _onAction = onAction;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            _timer = new Timer { Interval = LifetimeMs };
            // Tick first fires after LifetimeMs, and CloseToast stops the timer, so it does not
            // repeat.
            _timer.Tick += delegate { CloseToast(); };
        }

        /// <summary>
        /// The toast appears without taking focus from the owner form.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Layered is required for UpdateLayeredWindow. No-activate keeps showing and
                // clicking from taking focus. Tool window keeps the toast out of the task
                // switcher.
                cp.ExStyle |= WsExLayered | WsExNoActivate | WsExToolWindow;
                return cp;
            }
        }

        /// <summary>
        /// The same style combination that CreateParams adds, exposed within the assembly.
        /// </summary>
        internal static int ExStyleFlags => WsExLayered | WsExNoActivate | WsExToolWindow;

        /// <summary>Shows a toast over <paramref name="owner"/>, closing any active one first.</summary>
        public static void Show(Form owner, string text, string action = null, Action onAction = null)
        {
            // No toast is shown for a missing, disposed, hidden or minimized owner, since there is
            // no visible client area to place it over.
            if (owner == null || owner.IsDisposed || !owner.Visible || owner.WindowState == FormWindowState.Minimized)
            {
                return;
            }

            Form host = owner;
            Toast existing;
            // Closing the old toast first removes its map entry, so the new toast takes over the
            // owner's slot.
            if (Current.TryGetValue(host, out existing))
            {
                existing.CloseToast();
            }

            Toast toast = new Toast(host, text, action, onAction);
            // The toast stays in the map until CloseToast on this same toast removes it.
            Current[host] = toast;
            toast.ShowFor(host);
        }

        /// <summary>Returns the toast currently attached to <paramref name="owner"/>, or null.</summary>
        internal static Toast CurrentFor(Form owner)
        {
            Toast toast;
            return owner != null && Current.TryGetValue(owner, out toast) ? toast : null;
        }

        internal string Message => _text;

        /// <summary>
        /// Width before any clamp to the owner: padding on both sides plus the message, and, when
        /// there is an action, another padding gap plus the action width. At k = 1.5 the padding is
        /// 24, so a 200-pixel message with a 60-pixel action gives 24 * 2 + 200 + 24 + 60 = 332.
        /// Text is measured single-line, without prefix handling or padding, matching how
        /// ComposeInto draws it.
        /// </summary>
        private static int NaturalWidth(string text, string action, float k, out int actionWidth)
        {
            Func<int, int> px = v => (int)Math.Round(v * k);
            Size unbounded = new Size(int.MaxValue, int.MaxValue);
            int messageWidth = TextRenderer.MeasureText(text ?? string.Empty, Brand.FontBody, unbounded,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            actionWidth = string.IsNullOrEmpty(action) ? 0 : TextRenderer.MeasureText(action, Brand.FontBodySemibold, unbounded,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            return px(PadH) * 2 + messageWidth + (actionWidth > 0 ? px(PadH) + actionWidth : 0);
        }

        /// <summary>
        /// Builds the image a toast would show at system DPI, using the unclamped natural width and
        /// no window. The caller owns the returned bitmap, which is null if a bitmap could not be
        /// created.
        /// </summary>
        internal static Bitmap Sample(string text, string action)
        {
            float k = Dpi.Factor(Dpi.SystemDpi);
            int actionWidth;
            int width = NaturalWidth(text, action, k, out actionWidth);
            int height = (int)Math.Round(DesignHeight * k);
            // The action label is right-aligned one padding in from the right edge and spans the
            // full height.
            Rectangle actionRect = actionWidth > 0
                ? new Rectangle(width - (int)Math.Round(PadH * k) - actionWidth, 0, actionWidth, height)
                : Rectangle.Empty;
            return Compose(new Size(width, height), text, action, actionRect, k);
        }

        /// <summary>
        /// Order matters: Render returns early until the window handle exists, so Show must run
        /// before Render, and the lifetime timer starts only after the first paint.
        /// </summary>
        private void ShowFor(Form owner)
        {
            float k = Dpi.Factor(Dpi.SystemDpi);
            Func<int, int> px = v => (int)Math.Round(v * k);
            int actionWidth;
            int width = NaturalWidth(_text, _action, k, out actionWidth);
            int height = px(DesignHeight);
            Rectangle ownerRect = owner.RectangleToScreen(owner.ClientRectangle);
            int margin = px(32);
            // Width is capped at the owner's client width minus a 32-pixel margin, but the cap
            // never falls below 120 pixels (both scaled). At k = 1 with a 300-pixel owner, the cap
            // is max(120, 268) = 268, so a natural width of 332 shrinks to 268. With a 100-pixel
            // owner the cap is 120, and the toast ends up wider than the owner.
            width = Math.Min(width, Math.Max(px(120), ownerRect.Width - margin));
            // Centred horizontally over the client area and lifted BottomGap above its bottom
            // edge, in screen coordinates because the toast is a top-level window.
            Bounds = new Rectangle(
                ownerRect.Left + (ownerRect.Width - width) / 2,
                ownerRect.Bottom - px(BottomGap) - height,
                width,
                height);
            // Computed from the clamped width, so a shrunk toast keeps the action whole and
            // ComposeInto ellipsizes the message instead. At width 268 with pad 16 and action 60,
            // the action starts at 192 and the message ends at 176.
            _actionRect = actionWidth > 0 ? new Rectangle(width - px(PadH) - actionWidth, 0, actionWidth, height) : Rectangle.Empty;
            Show(owner);
            Render();
            _timer.Start();
        }

        /// <summary>
        /// Returns a new bitmap owned by the caller, or null when UiFrame.TryCreate cannot supply
        /// the frame or the mask. Sizes below 1 are raised to 1. If the mask fails, the frame is
        /// disposed here, and the mask is disposed once composing is done.
        /// </summary>
        internal static Bitmap Compose(Size size, string text, string action, Rectangle actionRect, float k)
        {
            Bitmap frame = UiFrame.TryCreate(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppArgb, "toast");
            if (frame == null)
            {
                return null;
            }

            Bitmap mask = UiFrame.TryCreate(frame.Width, frame.Height, PixelFormat.Format32bppArgb, "toast");
            if (mask == null)
            {
                frame.Dispose();
                return null;
            }

            using (mask)
            {
                return ComposeInto(frame, mask, size, text, action, actionRect, k);
            }
        }

        /// <summary>
        /// Draws onto frame in place and returns that same bitmap, with its alpha channel replaced
        /// from the mask.
        /// </summary>
        private static Bitmap ComposeInto(Bitmap frame, Bitmap mask, Size size, string text, string action, Rectangle actionRect, float k)
        {
            using (Graphics g = Graphics.FromImage(frame))
            {
                g.Clear(Brand.TooltipBg);
                int pad = (int)Math.Round(PadH * k);
                // The message stops one padding before the action, or one padding before the right
                // edge. Math.Max keeps the rectangle from getting a negative width when the action
                // leaves no room.
                int rightEdge = actionRect.Width > 0 ? actionRect.Left - (int)Math.Round(PadH * k) : size.Width - pad;
                // The back colour passed here matches the cleared fill, so the text is rendered
                // against the surface it actually sits on.
                TextRenderer.DrawText(g, text ?? string.Empty, Brand.FontBody,
                    Rectangle.FromLTRB(pad, 0, Math.Max(pad, rightEdge), size.Height), Color.White, Brand.TooltipBg,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                if (actionRect.Width > 0)
                {
                    TextRenderer.DrawText(g, action, Brand.FontBodySemibold, actionRect, Brand.Lighten(Brand.GradientFrom, 0.45), Brand.TooltipBg,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }

            using (Graphics m = Graphics.FromImage(mask))
            {
                // The mask is white inside a rounded rectangle with a 10-design-pixel radius and
                // black outside. If PrepareGraphics turns on antialiasing, grey edge pixels become
                // partial alpha in ApplyAlpha.
                m.Clear(Color.Black);
                Brand.PrepareGraphics(m);
                Brand.FillRounded(m, new RectangleF(0, 0, frame.Width, frame.Height), 10f * k, Color.White);
            }

            ApplyAlpha(frame, mask);
            return frame;
        }

        /// <summary>
        /// Copies both bitmaps into managed arrays, sets each frame pixel's alpha byte to the
        /// mask's red byte, and copies the frame back. In 32bpp ARGB the memory order is blue,
        /// green, red, alpha, so offset 3 is alpha and offset 2 is red. Rows are indexed by Stride,
        /// which can exceed Width * 4.
        /// </summary>
        private static void ApplyAlpha(Bitmap frame, Bitmap mask)
        {
            Rectangle rect = new Rectangle(0, 0, frame.Width, frame.Height);
            BitmapData fd = frame.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            BitmapData md = mask.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] fp = new byte[fd.Stride * fd.Height];
                byte[] mp = new byte[md.Stride * md.Height];
                Marshal.Copy(fd.Scan0, fp, 0, fp.Length);
                Marshal.Copy(md.Scan0, mp, 0, mp.Length);
                for (int y = 0; y < frame.Height; y++)
                {
                    for (int x = 0; x < frame.Width; x++)
                    {
                        int fi = y * fd.Stride + x * 4;
                        int mi = y * md.Stride + x * 4;
                        fp[fi + 3] = mp[mi + 2];
                    }
                }
                Marshal.Copy(fp, 0, fd.Scan0, fp.Length);
            }
            finally
            {
                // Unlocking happens in finally, so an exception in the copy does not leave either
                // bitmap locked.
                frame.UnlockBits(fd);
                mask.UnlockBits(md);
            }
        }

        /// <summary>
        /// Redraws the whole window from the current Size and fields. It does nothing before the
        /// handle exists, after disposal, or when no bitmap can be created.
        /// </summary>
        private void Render()
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            // The managed bitmap can be disposed here because SetBitmap works from a separate GDI
            // bitmap created from it.
            using (Bitmap bitmap = Compose(Size, _text, _action, _actionRect, Dpi.Factor(Dpi.SystemDpi)))
            {
                if (bitmap == null)
                {
                    return;
                }

                SetBitmap(bitmap);
            }
        }

        /// <summary>
        /// Pushes the image to the layered window at its current screen position through a memory
        /// device context. The screen DC, the GDI bitmap and the memory DC are released in finally,
        /// and the old bitmap is selected back before the new one is deleted.
        /// </summary>
        private void SetBitmap(Bitmap bitmap)
        {
            IntPtr screenDc = NativeMethods.GetDC(IntPtr.Zero);
            IntPtr memDc = NativeMethods.CreateCompatibleDC(screenDc);
            IntPtr hBitmap = IntPtr.Zero;
            IntPtr oldBitmap = IntPtr.Zero;
            try
            {
                hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
                oldBitmap = NativeMethods.SelectObject(memDc, hBitmap);
                NativeMethods.SizeStruct size = new NativeMethods.SizeStruct(bitmap.Width, bitmap.Height);
                NativeMethods.PointStruct source = new NativeMethods.PointStruct(0, 0);
                NativeMethods.PointStruct target = new NativeMethods.PointStruct(Left, Top);
                // A constant alpha of 255 adds no extra fade, and AlphaFormat 1 tells the system
                // to use each pixel's own alpha.
                NativeMethods.BlendFunction blend = new NativeMethods.BlendFunction
                {
                    BlendOp = 0,
                    BlendFlags = 0,
                    SourceConstantAlpha = 255,
                    AlphaFormat = 1
                };
                // Flag 2 selects per-pixel alpha blending with the blend function above.
                NativeMethods.UpdateLayeredWindow(Handle, screenDc, ref target, ref size, memDc, ref source, 0, ref blend, 0x00000002);
            }
            finally
            {
                NativeMethods.ReleaseDC(IntPtr.Zero, screenDc);
                // A bitmap to deselect and delete exists only if GetHbitmap succeeded.
                if (hBitmap != IntPtr.Zero)
                {
                    NativeMethods.SelectObject(memDc, oldBitmap);
                    NativeMethods.DeleteObject(hBitmap);
                }
                NativeMethods.DeleteDC(memDc);
            }
        }

        /// <summary>
        /// Answering WM_MOUSEACTIVATE with MA_NOACTIVATE lets the toast receive clicks without
        /// activating, so the owner keeps focus.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmMouseActivate)
            {
                m.Result = (IntPtr)MaNoActivate;
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The callback fires only for a release inside the action area when a callback is set.
            // It is saved and the toast is closed first, so the callback runs after this toast has
            // left the owner's slot and can show a new toast for the same owner.
            if (_actionRect.Width > 0 && _actionRect.Contains(e.Location) && _onAction != null)
            {
                Action action = _onAction;
                CloseToast();
                action();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Rectangle.Empty contains no point, so with no action the cursor stays the default.
            Cursor = _actionRect.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        }

        /// <summary>
        /// Stops the timer and frees the owner's slot only if it still points to this toast, so
        /// closing an older toast never unregisters a newer one. It then closes the window unless
        /// it is already disposed.
        /// </summary>
        private void CloseToast()
        {
            _timer.Stop();
            Toast current;
            if (_ownerForm != null && Current.TryGetValue(_ownerForm, out current) && ReferenceEquals(current, this))
            {
                Current.Remove(_ownerForm);
            }
            if (!IsDisposed)
            {
                Close();
            }
        }

        /// <summary>
        /// The timer is disposed along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// P/Invoke declarations for the user32 and gdi32 calls that SetBitmap makes.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref PointStruct pptDst, ref SizeStruct psize,
                IntPtr hdcSrc, ref PointStruct pprSrc, int crKey, ref BlendFunction pblend, int dwFlags);

            [DllImport("user32.dll")]
            internal static extern IntPtr GetDC(IntPtr hWnd);

            [DllImport("user32.dll")]
            internal static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);

            [DllImport("gdi32.dll")]
            internal static extern IntPtr CreateCompatibleDC(IntPtr hDc);

            [DllImport("gdi32.dll")]
            internal static extern bool DeleteDC(IntPtr hdc);

            [DllImport("gdi32.dll")]
            internal static extern IntPtr SelectObject(IntPtr hDc, IntPtr hObject);

            [DllImport("gdi32.dll")]
            internal static extern bool DeleteObject(IntPtr hObject);

            /// <summary>
            /// Matches the native POINT and SIZE layouts: two 32-bit integers each, in declaration
            /// order.
            /// </summary>
            internal struct PointStruct
            {
                public int X; public int Y;

                public PointStruct(int x, int y) { X = x; Y = y; }
            }

            internal struct SizeStruct
            {
                public int Cx; public int Cy;

                public SizeStruct(int cx, int cy) { Cx = cx; Cy = cy; }
            }

            /// <summary>
            /// Pack 1 keeps the four bytes contiguous, matching the native four-byte BLENDFUNCTION.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            internal struct BlendFunction
            {
                public byte BlendOp;
                public byte BlendFlags;
                public byte SourceConstantAlpha;
                public byte AlphaFormat;
            }
        }
    }
}
