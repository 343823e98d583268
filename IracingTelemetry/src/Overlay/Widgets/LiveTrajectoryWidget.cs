/*
 * Draws a first-person view of the driven line against a reference lap, rotated so that the
 * direction of travel points up. The widget passes each telemetry sample to a nested canvas. The
 * canvas keeps a trimmed history of positions keyed by lap distance. Each position comes from
 * world coordinates or, when those are absent, from dead reckoning with velocity and yaw. On
 * render it finds the heading from recent motion, rotates reference and own points around the car,
 * draws only reference points within ±100 m of lap distance, and shows the sideways offset from
 * the reference. The binary nearest-point search assumes reference distances are ascending.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using IracingTelemetry.Models;
using IracingTelemetry.Services;

namespace IracingTelemetry.Overlay.Widgets;

/// <summary>
/// Живая траектория: первым лицом, относительно эталонного круга.
/// Нарисован эталонный след (зелёный), рядом видна линия, по которой идёшь ты.
/// Машина смотрит вверх, направление — по твоему фактическому движению.
/// </summary>
public sealed class LiveTrajectoryWidget : WidgetWindow
{
    /// <summary>
    /// The natural size is the canvas's fixed size, and uniform resizing keeps the 260×300 aspect.
    /// </summary>
    protected override Size NaturalSizeHint => new(TrajectoryCanvas.W, TrajectoryCanvas.H);
    protected override WidgetResizeMode ResizeBehavior => WidgetResizeMode.Uniform;
    protected override Point DefaultPosition => new(40, 300);

    private readonly TrajectoryCanvas _canvas = new();

    public LiveTrajectoryWidget()
    {
        WidgetId = "live-trajectory";
        DisplayName = "Живая траектория";
        Content = _canvas;
    }

    /// <summary>
    /// The canvas keeps these arrays as given, and it only draws when both have the same length and
    /// at least 10 entries.
    /// </summary>
    public void SetReference(Vec2[] pos, float[] dist) => _canvas.SetReference(pos, dist);

    /// <summary>
    /// Every sample makes the content visible again, even after it was hidden on leaving edit mode.
    /// </summary>
    public void Update(TelemetrySample s)
    {
        _canvas.Push(s);
        SetContentVisible(true);
    }

    public void ResetPath() => _canvas.ResetAll();

    /// <summary>
    /// Leaving edit mode hides the content until the next Update call.
    /// </summary>
    protected override void OnEditModeChanged(bool edit)
    {
        _canvas.ShowPlaceholder(edit);
        SetContentVisible(edit);
    }

    /// <summary>
    /// Холст траектории: машина стоит в фиксированной точке и смотрит вверх,
    /// а эталонный след и твоя линия поворачиваются вокруг неё по направлению
    /// движения. Рисуется только участок впереди и позади машины.
    /// </summary>
    private sealed class TrajectoryCanvas : FrameworkElement
    {
        /// <summary>
        /// H is also the pixel threshold above which a gap between neighbouring reference points is
        /// not drawn.
        /// </summary>
        public const double W = 260, H = 300;

        /// <summary>На сколько метров по обе стороны от тебя рисуем.</summary>
        private const double WindowM = 100;

        /// <summary>Машина сидит ниже центра, чтобы впереди было гораздо больше дороги.</summary>
        private const double CarAtY = 0.62;

        private static readonly Brush Bg = Frozen(Color.FromArgb(180, 11, 13, 16));
        private static readonly Brush Text = Frozen(Color.FromRgb(230, 233, 238));
        private static readonly Brush Muted = Frozen(Color.FromRgb(138, 147, 160));
        private static readonly Brush CarBrush = Frozen(Color.FromRgb(240, 243, 247));

        // Эталонный след: ярко-зелёный, толще твоей линии.
        private static readonly Pen RefPen = FrozenPen(Color.FromRgb(53, 209, 126), 3.5);

        // Твоя линия.
        private static readonly Pen MinePen = FrozenPen(Color.FromRgb(240, 243, 247), 2.5);
        private static readonly Brush Warn = Frozen(Color.FromRgb(242, 197, 78));
        private static readonly Brush Bad = Frozen(Color.FromRgb(230, 70, 80));

        /// <summary>
        /// Dead-reckoned position, in a frame that starts at (0,0) on every reset or lap wrap.
        /// </summary>
        private Vec2 _dead;


        private bool _placeholder;

        /// <summary>
        /// A recorded position paired with its lap distance in metres, which is used to trim the
        /// history and to match reference points.
        /// </summary>
        private readonly struct Pt
        {
            public readonly Vec2 P;
            public readonly float D;

            public Pt(Vec2 p, float d) { P = p; D = d; }
        }

        private Vec2[] _refPos = Array.Empty<Vec2>();
        private float[] _refDist = Array.Empty<float>();

        private readonly List<Pt> _mine = new();
        /// <summary>
        /// -1 means no timestamp or lap fraction yet. _lastTs is also set on samples that have
        /// world positions, so dead reckoning can continue from them.
        /// </summary>
        private double _lastTs = -1;
        private float _lastPct = -1;

        public TrajectoryCanvas() { Width = W; Height = H; }

        public void SetReference(Vec2[] pos, float[] dist)
        {
            _refPos = pos ?? Array.Empty<Vec2>();
            _refDist = dist ?? Array.Empty<float>();
            InvalidateVisual();
        }

        public void ResetAll()
        {
            _mine.Clear();
            _dead = new Vec2(0, 0);
            _lastTs = -1;
            _lastPct = -1;
            InvalidateVisual();
        }

        public void ShowPlaceholder(bool on) { _placeholder = on; InvalidateVisual(); }

        public void Push(TelemetrySample s)
        {
            // A lap wrap shows up as the lap fraction dropping by more than half, for example 0.98
            // to 0.01. That clears the history and restarts dead reckoning from the origin.
            if (_lastPct >= 0 && s.LapDistPct < _lastPct - 0.5f)
            {
                _mine.Clear();
                _dead = new Vec2(0, 0);
                _lastTs = -1;
            }
            _lastPct = s.LapDistPct;

            Vec2 p;
            if (s.HasWorldPos)
            {
                p = new Vec2(s.WorldX, s.WorldY);
                _lastTs = s.SessionTime;
            }
            else
            {
                // A timestamp of -1, and also a session time of exactly 0, gives no step to
                // integrate.
                if (_lastTs > 0)
                {
                    double dt = s.SessionTime - _lastTs;
                    // Gaps of 0.5 s or more, or zero or negative gaps, add no movement, but the
                    // timestamp below is still updated.
                    if (dt > 0 && dt < 0.5)
                    {
                        // Rotates the velocity by yaw into world axes. For example, yaw π/2 with
                        // velocity (10,0) gives (0,10), so 0.1 s adds (0,1) m.
                        double vx = s.VelocityX * Math.Cos(s.Yaw) - s.VelocityY * Math.Sin(s.Yaw);
                        double vy = s.VelocityX * Math.Sin(s.Yaw) + s.VelocityY * Math.Cos(s.Yaw);
                        _dead += new Vec2(vx * dt, vy * dt);
                    }
                }
                _lastTs = s.SessionTime;
                p = _dead;
            }

            _mine.Add(new Pt(p, s.LapDist));

            // Храним только то, что попадёт в экран (с запасом), чтобы не
            // раздувать память и не рисовать лишнюю историю.
            float front = s.LapDist - (float)WindowM - 20;
            // Drops the oldest points while their lap distance is more than 120 m behind. At
            // LapDist 500, every point with D below 380 goes. This relies on D rising along the
            // list, which the lap-wrap clear above keeps.
            int cut = 0;
            while (cut < _mine.Count && _mine[cut].D < front) cut++;
            if (cut > 0) _mine.RemoveRange(0, cut);

            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRoundedRectangle(Bg, null, new Rect(0, 0, W, H), 8, 8);

            if (_placeholder)
            {
                dc.DrawText(Label("Живая траектория", 13, Text), new Point(12, 12));
                dc.DrawText(Label("виден участок ±100 м", 11, Muted), new Point(12, 32));
                DrawCar(dc, new Point(W / 2, H * CarAtY));
                return;
            }

            // Reference data is usable only with at least 10 points and parallel arrays of equal
            // length.
            if (_refPos.Length < 10 || _refDist.Length != _refPos.Length)
            {
                dc.DrawText(Label("Нет эталонного круга", 12, Muted), new Point(12, 12));
                dc.DrawText(Label("проедь чистый круг —", 11, Muted), new Point(12, 32));
                dc.DrawText(Label("он станет эталоном", 11, Muted), new Point(12, 48));
                return;
            }

            // The heading needs at least two recorded points.
            if (_mine.Count < 2)
            {
                dc.DrawText(Label("Ждём телеметрию…", 12, Muted), new Point(12, 12));
                return;
            }

            var me = _mine[_mine.Count - 1];
            Vec2 heading = HeadingVector();
            // A zero heading means every recorded point is at the same spot, so no rotation angle
            // exists.
            if (heading.Length < 1e-6) { dc.DrawText(Label("Машина стоит", 12, Muted), new Point(12, 12)); return; }
            double h = Math.Atan2(heading.Y, heading.X);
            // 1.35 px per metre, so 100 m ahead is 135 px above the car.
            const double scale = 1.35;
            Point origin = new(W / 2, H * CarAtY);
            double cosH = Math.Cos(h), sinH = Math.Sin(h);

            // Translates a point relative to the car, then projects it on the heading (along) and
            // its left normal (side). Ahead goes up and left goes left. A point 10 m straight
            // ahead lands at (130, 186 − 13.5 = 172.5).
            Point ToScreen(Vec2 w)
            {
                double wx = w.X - me.P.X, wy = w.Y - me.P.Y;
                double along = wx * cosH + wy * sinH;
                double side = -wx * sinH + wy * cosH;
                return new Point(origin.X - side * scale, origin.Y - along * scale);
            }

            // Эталон: все точки в окне; большие скачки между соседними
            // точками не рисуем.
            var pts = new List<(double Along, Point P)>();
            // The window is chosen by lap distance, with wraparound through Along, not by distance
            // in space.
            for (int i = 0; i < _refPos.Length; i++)
            {
                double along = Along(_refDist[i], me.D);
                if (along < -WindowM || along > WindowM) continue;
                pts.Add((along, ToScreen(_refPos[i])));
            }
            // Ordered from behind to ahead, so near start/finish the end of the lap joins its
            // start at the car instead of a chord across the window.
            pts.Sort((a, b) => a.Along.CompareTo(b.Along));
            for (int i = 1; i < pts.Count; i++)
            {
                // Skips segments longer than the canvas height, so gaps in the reference are not
                // bridged by long lines.
                if ((pts[i].P - pts[i - 1].P).Length > H) continue;
                dc.DrawLine(RefPen, pts[i - 1].P, pts[i].P);
            }
            // Own history is already trimmed to about 120 m behind, so all of it is drawn.
            for (int i = 1; i < _mine.Count; i++)
                dc.DrawLine(MinePen, ToScreen(_mine[i - 1].P), ToScreen(_mine[i].P));

            DrawCar(dc, origin);

            // Боковое отклонение от эталона: ближайшая точка эталона по
            // дистанции, знак — по нормали к его касательной.
            if (TryLateral(me, out double lateral))
            {
                // Green below 0.5 m, amber below 1.5 m, red beyond. Below 0.2 m the caption reads
                // "на линии" instead of a side.
                double a = Math.Abs(lateral);
                Brush colBrush = a < 0.5 ? Frozen(Color.FromRgb(53, 209, 126)) : a < 1.5 ? Warn : Bad;
                // A positive lateral value means left of the reference, as computed in TryLateral.
                string side = lateral > 0 ? "ты левее" : "ты правее";
                var v = Label($"{a:0.0} м", 22, colBrush);
                dc.DrawText(v, new Point(W / 2 - v.Width / 2, H - 46));
                var sTxt = Label(a < 0.2 ? "на линии" : side, 12, Muted);
                dc.DrawText(sTxt, new Point(W / 2 - sTxt.Width / 2, H - 22));
            }

            // Подписи: эталон и ты.
            dc.DrawText(Label("эталон", 11, Frozen(Color.FromRgb(53, 209, 126))), new Point(10, 8));
            dc.DrawText(Label("ты", 11, Text), new Point(W - 28, 8));
        }

        /// <summary>
        /// Насколько далеко (в метрах, по модклампу) ссылочная точка впереди
        /// или позади тебя по дистанции.
        /// </summary>
        private double Along(float refD, float myD)
        {
            // Lap length is taken as the last reference distance. Wraparound applies only above
            // 200 m. For example, with length 4000, refD 50 and myD 3980, diff is −3930, which is
            // below −2000, so it becomes 70 m ahead.
            double length = _refDist.Length > 0 ? _refDist[^1] : 0;
            double diff = refD - myD;
            if (length > 200)
            {
                if (diff > length / 2) diff -= length;
                else if (diff < -length / 2) diff += length;
            }
            return diff;
        }

        private int NearestRefIndex(float dist)
        {
            int n = _refDist.Length;
            if (n == 0) return -1;
            // Finds the first index whose distance is at or above the target, then steps back if
            // the previous one is closer. With [0,5,10] and target 7, lo ends at 2, and 5 is 2
            // away against 3, so the result is 1.
            int lo = 0, hi = n - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (_refDist[mid] < dist) lo = mid + 1; else hi = mid;
            }
            if (lo > 0 && Math.Abs(_refDist[lo - 1] - dist) < Math.Abs(_refDist[lo] - dist)) lo--;
            return lo;
        }

        /// <summary>
        /// Направление машины — по твоему фактическому движению.
        /// Берём первую точку дальше 2 м назад, иначе слишком частые обновления
        /// делают вектор нестабильным.
        /// </summary>
        private Vec2 HeadingVector()
        {
            Vec2 last = _mine[^1].P;
            // Walks back from the newest point to the first one more than 2 m away.
            for (int i = _mine.Count - 2; i >= 0; i--)
            {
                Vec2 d = last - _mine[i].P;
                if (d.Length > 2) return d;
            }
            if (_mine.Count < 2) return new Vec2(0, 0);
            // Дальше 2 м не отъехали — берём направление от самой старой точки.
            return last - _mine[0].P;
        }

        private bool TryLateral(Pt me, out double lateral)
        {
            lateral = 0;
            int idx = NearestRefIndex(me.D);
            // Gives up when the closest reference point by distance is more than 30 m away in lap
            // distance, even after wraparound.
            if (idx < 0 || Math.Abs(Along(_refDist[idx], me.D)) > 30) return false;
            // The tangent spans two indices on each side, clamped at the array ends. Near the ends
            // it is one-sided.
            int a = Math.Max(0, idx - 2), b = Math.Min(_refPos.Length - 1, idx + 2);
            Vec2 t = _refPos[b] - _refPos[a];
            if (t.Length < 1e-6) return false;
            double len = t.Length;
            double tx = t.X / len, ty = t.Y / len;
            // The offset is measured from the reference point matched by lap distance, not from
            // the nearest point in space.
            Vec2 diff = me.P - _refPos[idx];
            // «Левее» — это знак проекции смещения на нормаль (-ty, tx).
            lateral = -diff.X * ty + diff.Y * tx;
            return true;
        }

        /// <summary>
        /// An upward arrow with a notched tail: its tip is 11 px above the centre and its tail
        /// corners are 9 px below.
        /// </summary>
        private static void DrawCar(DrawingContext dc, Point c)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(c.X, c.Y - 11), true, true);
                ctx.LineTo(new Point(c.X + 7, c.Y + 9), true, false);
                ctx.LineTo(new Point(c.X, c.Y + 4), true, false);
                ctx.LineTo(new Point(c.X - 7, c.Y + 9), true, false);
            }
            g.Freeze();
            dc.DrawGeometry(CarBrush, null, g);
        }

        /// <summary>
        /// Uses this element's DPI, so it needs the element to be in a visual tree when rendering.
        /// </summary>
        private FormattedText Label(string s, double size, Brush b)
            => new(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                   _face, size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        private readonly Typeface _face = new("Segoe UI");

        private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private static Pen FrozenPen(Color c, double t) { var p = new Pen(Frozen(c), t) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; p.Freeze(); return p; }
    }
}
