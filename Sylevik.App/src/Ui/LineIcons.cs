using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace Sylevik.App.Ui
{
    // Line icons on a 24 × 24 grid, stroked in one colour with round caps. The named glyph art
    // is not part of this build: Draw paints the plainest shape (a ring) for every glyph. DrawSvg
    // strokes the path data that a caller carries itself.
    internal static class LineIcons
    {
        internal enum Glyph
        {
            Info,
            AccountOwner,
            AlertCircle,
            ArrowDownUp,
            ArrowUp,
            ArrowUpRight,
            BadgePercent,
            Bell,
            BellOff,
            CalendarClock,
            ChatSmile,
            Check,
            CheckCircle,
            ChevronDown,
            ChevronLeft,
            ChevronRight,
            CircleAlert,
            CircleCheck,
            CircleUser,
            Clock,
            CloudOff,
            Copy,
            CreditCard,
            Download,
            Earth,
            EnterBox,
            ExternalLink,
            FileText,
            Gauge,
            Gem,
            Gift,
            Globe,
            Headset,
            History,
            Hourglass,
            InfoCircle,
            Key,
            Landmark,
            Laptop,
            Lock,
            LogIn,
            Mail,
            MapPin,
            Megaphone,
            MessageCircle,
            MessageSquarePlus,
            Minus,
            MonitorSmartphone,
            Paperclip,
            Plug,
            Plus,
            Power,
            Puzzle,
            ReceiptText,
            Refresh,
            RotateCcw,
            Route,
            Search,
            Send,
            Settings,
            Shield,
            ShieldCheck,
            Smartphone,
            Sync,
            Ticket,
            Trash2,
            TriangleAlert,
            Tv,
            User,
            UserRound,
            Users,
            UsersRound,
            Wallet,
            Warning,
            Wrench,
            X,
            Zap,
        }

        private const float Grid = 24f;
        private const float StrokeWidth = 2f;

        // Placeholder art: a ring inside the glyph's box, in the glyph's stroke.
        public static void Draw(Graphics g, Glyph glyph, RectangleF r, Color color)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            float k = Math.Min(r.Width, r.Height) / Grid;
            float d = 18f * k;
            using (Pen pen = MakePen(color, k))
            {
                g.DrawEllipse(pen, r.X + (r.Width - d) / 2f, r.Y + (r.Height - d) / 2f, d, d);
            }
        }

        // Strokes SVG path data ("M12 5v14", "m19 12-7 7-7-7", arcs, curves …) drawn on the 24 × 24
        // grid, fitted into r.
        public static void DrawSvg(Graphics g, string[] paths, RectangleF r, Color color)
        {
            if (paths == null || r.Width <= 0 || r.Height <= 0) return;
            float k = Math.Min(r.Width, r.Height) / Grid;
            float ox = r.X + (r.Width - Grid * k) / 2f;
            float oy = r.Y + (r.Height - Grid * k) / 2f;
            using (Pen pen = MakePen(color, k))
            {
                foreach (string data in paths)
                {
                    if (string.IsNullOrEmpty(data)) continue;
                    using (GraphicsPath path = SvgPath.Parse(data))
                    using (Matrix m = new Matrix(k, 0, 0, k, ox, oy))
                    {
                        path.Transform(m);
                        g.DrawPath(pen, path);
                    }
                }
            }
        }

        private static Pen MakePen(Color color, float k)
        {
            Pen pen = new Pen(color, Math.Max(1f, StrokeWidth * k));
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            pen.LineJoin = LineJoin.Round;
            return pen;
        }

        // The SVG path grammar: commands M L H V C S Q T A Z, upper case absolute, lower case
        // relative, with implicit repeats and the number forms "1.5.5" and "2-7".
        private static class SvgPath
        {
            public static GraphicsPath Parse(string d)
            {
                GraphicsPath path = new GraphicsPath();
                Reader rd = new Reader(d);
                PointF cur = PointF.Empty, start = PointF.Empty, ctrl = PointF.Empty;
                char cmd = ' ', last = ' ';
                bool open = false;
                while (rd.More())
                {
                    if (rd.PeekCommand(out char c)) cmd = c;
                    else if (cmd == 'M') cmd = 'L';
                    else if (cmd == 'm') cmd = 'l';
                    else if (cmd == ' ' || cmd == 'Z' || cmd == 'z') throw new FormatException("path command expected");
                    bool rel = char.IsLower(cmd);
                    float bx = rel ? cur.X : 0f, by = rel ? cur.Y : 0f;
                    switch (char.ToUpperInvariant(cmd))
                    {
                        case 'M':
                            cur = new PointF(bx + rd.Num(), by + rd.Num());
                            start = cur;
                            path.StartFigure();
                            open = false;
                            break;
                        case 'L':
                            cur = Line(path, cur, new PointF(bx + rd.Num(), by + rd.Num()), ref open);
                            break;
                        case 'H':
                            cur = Line(path, cur, new PointF(bx + rd.Num(), cur.Y), ref open);
                            break;
                        case 'V':
                            cur = Line(path, cur, new PointF(cur.X, by + rd.Num()), ref open);
                            break;
                        case 'C':
                        case 'S':
                        {
                            // S takes its first control point from the one before, mirrored.
                            PointF c1 = cmd == 'C' || cmd == 'c' ? new PointF(bx + rd.Num(), by + rd.Num())
                                : "CcSs".IndexOf(last) >= 0 ? Reflect(ctrl, cur) : cur;
                            PointF c2 = new PointF(bx + rd.Num(), by + rd.Num());
                            PointF p = new PointF(bx + rd.Num(), by + rd.Num());
                            path.AddBezier(cur, c1, c2, p);
                            open = true;
                            ctrl = c2;
                            cur = p;
                            break;
                        }
                        case 'Q':
                        case 'T':
                        {
                            // T takes its control point from the one before, mirrored.
                            PointF q = cmd == 'Q' || cmd == 'q' ? new PointF(bx + rd.Num(), by + rd.Num())
                                : "QqTt".IndexOf(last) >= 0 ? Reflect(ctrl, cur) : cur;
                            PointF p = new PointF(bx + rd.Num(), by + rd.Num());
                            Quad(path, cur, q, p);
                            open = true;
                            ctrl = q;
                            cur = p;
                            break;
                        }
                        case 'A':
                        {
                            float rx = rd.Num(), ry = rd.Num(), rot = rd.Num();
                            bool large = rd.Flag(), sweep = rd.Flag();
                            PointF p = new PointF(bx + rd.Num(), by + rd.Num());
                            Arc(path, cur, rx, ry, rot, large, sweep, p);
                            open = true;
                            cur = p;
                            break;
                        }
                        case 'Z':
                            if (open) path.CloseFigure();
                            open = false;
                            cur = start;
                            break;
                        default:
                            throw new FormatException("unknown path command '" + cmd + "'");
                    }
                    last = cmd;
                }
                return path;
            }

            private static PointF Line(GraphicsPath path, PointF from, PointF to, ref bool open)
            {
                path.AddLine(from, to);
                open = true;
                return to;
            }

            private static PointF Reflect(PointF ctrl, PointF about)
            {
                return new PointF(2 * about.X - ctrl.X, 2 * about.Y - ctrl.Y);
            }

            private static void Quad(GraphicsPath path, PointF p0, PointF q, PointF p)
            {
                PointF c1 = new PointF(p0.X + 2f / 3f * (q.X - p0.X), p0.Y + 2f / 3f * (q.Y - p0.Y));
                PointF c2 = new PointF(p.X + 2f / 3f * (q.X - p.X), p.Y + 2f / 3f * (q.Y - p.Y));
                path.AddBezier(p0, c1, c2, p);
            }

            // Endpoint arc to centre form (SVG 1.1 appendix F.6), drawn as cubic segments of at
            // most 90 degrees each.
            private static void Arc(GraphicsPath path, PointF p0, float rx, float ry, float rotDeg, bool large, bool sweep, PointF p1)
            {
                if (p0 == p1) return;
                rx = Math.Abs(rx);
                ry = Math.Abs(ry);
                if (rx < 1e-6f || ry < 1e-6f)
                {
                    path.AddLine(p0, p1);
                    return;
                }
                double phi = rotDeg * Math.PI / 180.0, cos = Math.Cos(phi), sin = Math.Sin(phi);
                double dx = (p0.X - p1.X) / 2.0, dy = (p0.Y - p1.Y) / 2.0;
                double x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;
                double lambda = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
                double Rx = rx, Ry = ry;
                if (lambda > 1) { Rx *= Math.Sqrt(lambda); Ry *= Math.Sqrt(lambda); }
                double num = Rx * Rx * Ry * Ry - Rx * Rx * y1 * y1 - Ry * Ry * x1 * x1;
                double den = Rx * Rx * y1 * y1 + Ry * Ry * x1 * x1;
                double coef = den == 0 ? 0 : Math.Sqrt(Math.Max(0, num / den)) * (large == sweep ? -1 : 1);
                double cx1 = coef * Rx * y1 / Ry, cy1 = -coef * Ry * x1 / Rx;
                double cx = cos * cx1 - sin * cy1 + (p0.X + p1.X) / 2.0;
                double cy = sin * cx1 + cos * cy1 + (p0.Y + p1.Y) / 2.0;
                double t1 = Angle(1, 0, (x1 - cx1) / Rx, (y1 - cy1) / Ry);
                double dt = Angle((x1 - cx1) / Rx, (y1 - cy1) / Ry, (-x1 - cx1) / Rx, (-y1 - cy1) / Ry);
                if (!sweep && dt > 0) dt -= 2 * Math.PI;
                else if (sweep && dt < 0) dt += 2 * Math.PI;
                int segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(dt) / (Math.PI / 2) - 1e-9));
                double step = dt / segments;
                double alpha = 4.0 / 3.0 * Math.Tan(step / 4);
                PointF from = p0;
                for (int i = 0; i < segments; i++)
                {
                    double a0 = t1 + i * step, a1 = a0 + step;
                    PointF c1 = OnEllipse(cx, cy, Rx, Ry, cos, sin, Math.Cos(a0) - alpha * Math.Sin(a0), Math.Sin(a0) + alpha * Math.Cos(a0));
                    PointF c2 = OnEllipse(cx, cy, Rx, Ry, cos, sin, Math.Cos(a1) + alpha * Math.Sin(a1), Math.Sin(a1) - alpha * Math.Cos(a1));
                    PointF to = i == segments - 1 ? p1 : OnEllipse(cx, cy, Rx, Ry, cos, sin, Math.Cos(a1), Math.Sin(a1));
                    path.AddBezier(from, c1, c2, to);
                    from = to;
                }
            }

            private static PointF OnEllipse(double cx, double cy, double rx, double ry, double cos, double sin, double ux, double uy)
            {
                double x = rx * ux, y = ry * uy;
                return new PointF((float)(cos * x - sin * y + cx), (float)(sin * x + cos * y + cy));
            }

            private static double Angle(double ux, double uy, double vx, double vy)
            {
                return Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
            }

            private sealed class Reader
            {
                private readonly string _s;
                private int _i;

                public Reader(string s) { _s = s; }

                private void Skip()
                {
                    while (_i < _s.Length && (char.IsWhiteSpace(_s[_i]) || _s[_i] == ',')) _i++;
                }

                public bool More() { Skip(); return _i < _s.Length; }

                public bool PeekCommand(out char c)
                {
                    Skip();
                    c = _i < _s.Length ? _s[_i] : ' ';
                    if (char.IsLetter(c) && c != 'e' && c != 'E') { _i++; return true; }
                    return false;
                }

                // Arc flags are single digits that may run into the next number ("a2 2 0 012 2").
                public bool Flag()
                {
                    Skip();
                    if (_i >= _s.Length || (_s[_i] != '0' && _s[_i] != '1')) throw new FormatException("arc flag expected at " + _i);
                    return _s[_i++] == '1';
                }

                public float Num()
                {
                    Skip();
                    int start = _i;
                    if (_i < _s.Length && (_s[_i] == '-' || _s[_i] == '+')) _i++;
                    bool dot = false;
                    while (_i < _s.Length)
                    {
                        char c = _s[_i];
                        if (char.IsDigit(c)) { _i++; continue; }
                        if (c == '.' && !dot) { dot = true; _i++; continue; }
                        if ((c == 'e' || c == 'E') && _i > start)
                        {
                            _i++;
                            if (_i < _s.Length && (_s[_i] == '-' || _s[_i] == '+')) _i++;
                            continue;
                        }
                        break;
                    }
                    if (_i == start) throw new FormatException("number expected at " + start);
                    return float.Parse(_s.Substring(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
