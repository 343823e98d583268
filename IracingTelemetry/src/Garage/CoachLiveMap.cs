/*
 * Rebuilds a track map from a student's telemetry by integrating velocity rotated by heading, then
 * draws the lap line coloured by pedal phase, the points where braking starts and the coach's
 * zones over it. PushFrame adds samples to the lap in progress. When the lap position falls back
 * by more than half a lap, FreezeLap closes the path and keeps it as the ghost, which then becomes
 * the drawn and hit-tested path. OnRender refreshes the bounds that ToScreen, LookupXY and
 * NearestPct read together with zoom and pan. Mouse and key handlers select, create, drag and
 * nudge zone edges, raising AnnotationsChanged and SelectionChanged.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using IracingTelemetry.Models;
using IracingTelemetry.Services;

namespace IracingTelemetry.Garage;

/// <summary>
/// КАРТА ТРАССЫ для тренера. Линия строится на этом экране по кадрам ученика:
/// позиция восстанавливается интегрированием скорости по курсу.
///
/// ТРИ СЛОЯ: линия — фаза ученика (тормоз / накат / газ), точки начала торможения,
/// манипуляции — зоны, которые тренер расставил сам.
///
/// Интерактивность: выделить, потянуть край мышью, подвинуть стрелками, призрак
/// прошлого круга, масштаб и пан.
/// </summary>
public sealed class CoachLiveMap : FrameworkElement
{
    /// <summary>
    /// Frozen brushes can't be modified, so one instance can back a static field and be reused on
    /// every render.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b) => Frozen(Color.FromRgb(r, g, b));
    private static Brush Frozen(Color c) { var br = new SolidColorBrush(c); br.Freeze(); return br; }
    private static Pen FrozenPen(Color c, double t)
    {
        // Round caps let the many short segments of a path join without visible notches at bends.
        var pen = new Pen(Frozen(c), t) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze(); return pen;
    }
    private static readonly Brush Bg = Frozen(11, 13, 16);
    private static readonly Brush LiveB = Frozen(240, 243, 247);
    // свет на чёрном: чистые цвета без приглушения
    private static readonly Color BrakeC = Color.FromRgb(230, 70, 80);
    private static readonly Color CoastC = Color.FromRgb(63, 208, 224);
    private static readonly Color ThrC = Color.FromRgb(53, 209, 126);
    /// <summary>
    /// Fill for zone kinds other than Brake, Coast and Throttle.
    /// </summary>
    private static readonly Color SegC = Color.FromRgb(255, 138, 61);   // прочие виды
    private static readonly Color SelC = Color.FromRgb(177, 76, 255);   // выделенный
    private static readonly Brush BrakeB = Frozen(BrakeC);
    private static readonly Brush CoastB = Frozen(CoastC);
    private static readonly Brush ThrB = Frozen(ThrC);
    private static readonly Brush SelB = Frozen(SelC);
    private static readonly Pen PenBrake = FrozenPen(BrakeC, 3.5);
    private static readonly Pen PenCoast = FrozenPen(CoastC, 3.5);
    private static readonly Pen PenThr = FrozenPen(ThrC, 3.5);
    /// <summary>
    /// Draws the line in Plan view, where the phase colours are hidden.
    /// </summary>
    private static readonly Pen PenFaint = FrozenPen(Color.FromRgb(57, 66, 78), 3);
    private const double MapMargin = 18;
    /// <summary>
    /// Measured in lap fraction: one arrow press moves an edge 0.002 of a lap, so 500 presses span
    /// a full lap.
    /// </summary>
    private const float NudgeStep = 0.002f; // шаг стрелок

    // точка пути: позиция на круге, позиция на плоскости, газ, тормоз
    private struct Smp
    {
        /// <summary>
        /// Lap position; zones, clamps and the new-lap test treat it as a 0..1 value.
        /// </summary>
        public float Pct;
        public Vec2 P;
        public float Th;
        public float Br;
    }

    /// <summary>
    /// Samples of the lap in progress; cleared at each lap change.
    /// </summary>
    private readonly System.Collections.Generic.List<Smp> _cur = new();
    private readonly System.Collections.Generic.List<float> _curBrake = new();       // начала торможения текущего круга
    /// <summary>
    /// Replaced with a fresh list on each frozen lap, never edited in place.
    /// </summary>
    private System.Collections.Generic.List<Smp> _ref = new(); // прошлый круг — призрак
    private System.Collections.Generic.List<float> _brakePts = new();
    /// <summary>
    /// Pixel radius for grabbing a zone handle or a brake dot.
    /// </summary>
    private const double HandleHit = 20;
    /// <summary>
    /// -1 means no frame has arrived yet, so the new-lap test is skipped.
    /// </summary>
    private float _lastPct = -1;
    private double _lastTs = -1;
    private Vec2 _p;
    /// <summary>
    /// Hysteresis state: braking starts above 0.5 and only ends below 0.3, so pedal flutter around
    /// one threshold doesn't add extra brake points.
    /// </summary>
    private bool _braking;
    /// <summary>
    /// -1 hides the live car marker.
    /// </summary>
    private float _livePct = -1;

    // границы пути
    private double _minx, _maxx, _miny, _maxy;

    // масштаб и пан
    private double _zoom = 1;
    private double _panX, _panY;
    /// <summary>
    /// Lap position of the last click near the line; AddAnnotation starts new zones here.
    /// </summary>
    private float _lastClickPct = -1;
    private bool _panning;
    private Point _panStart;

    public System.Collections.Generic.List<CoachAnnotation> Annotations { get; } = new();
    public CoachAnnotation? Selected { get; private set; }

    // слои: всё / только план / только ученик
    public enum View { Both, Plan, Student }
    private View _view = View.Both;
    public View ViewMode { get => _view; set { _view = value; InvalidateVisual(); } }

    public event Action? AnnotationsChanged;
    public event Action<CoachAnnotation?>? SelectionChanged;
    private readonly Typeface _face = new("Segoe UI");
    /// <summary>
    /// Zone being dragged with the left button and which of its edges follows the mouse.
    /// </summary>
    private CoachAnnotation? _dragAnn; private bool _dragEnd;

    public CoachLiveMap()
    {
        // Focusable is needed for PreviewKeyDown to reach the element; clipping keeps zoomed or
        // panned drawing inside it.
        Focusable = true; ClipToBounds = true;
        MouseLeftButtonDown += OnClick;
        MouseMove += OnMove;
        MouseLeftButtonUp += (_, _) => { _dragAnn = null; ReleaseMouseCapture(); };
        // Capturing the mouse keeps move events coming while panning past the edge.
        MouseRightButtonDown += (s, e) => { _panning = true; _panStart = e.GetPosition(this); CaptureMouse(); };
        MouseRightButtonUp += (_, _) => { _panning = false; ReleaseMouseCapture(); };
        // Each wheel notch multiplies or divides zoom by 1.15, kept within 0.6..12; ToScreen zooms
        // about the element centre.
        MouseWheel += (s, e) => { _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15), 0.6, 12); InvalidateVisual(); };
        PreviewKeyDown += OnKey;
    }

    public void Reset()
    {
        // The ghost lists get new instances because FreezeLap assigned them its own copies.
        _cur.Clear(); _curBrake.Clear(); _ref = new(); _brakePts = new(); Annotations.Clear(); Select(null);
        _lastPct = -1; _lastTs = -1; _p = new(0, 0); _braking = false; _livePct = -1; _lastClickPct = -1;
        _zoom = 1; _panX = _panY = 0;
        InvalidateVisual();
    }

    public void SetAnnotations(System.Collections.Generic.IEnumerable<CoachAnnotation> items)
    {
        // Replaces the zones wholesale, drops the selection and announces both changes.
        Annotations.Clear(); Annotations.AddRange(items); Select(null);
        AnnotationsChanged?.Invoke(); InvalidateVisual();
    }

    /// <summary>
    /// Кадр ученика: где он на круге, что жмёт. ПОЗИЦИЯ считается интегрированием
    /// скорости, повёрнутой на курс (v = (vx·cosψ − vy·sinψ, vx·sinψ + vy·cosψ)).
    /// Кадры после дыры в телеметрии (шаг 0,5 с и больше) не интегрируются.
    /// </summary>
    public void PushFrame(float pct, float throttle, float brake, float vx, float vy, float yaw, double ts)
    {
        // The first frame only records its timestamp; there is no previous time to measure dt
        // from.
        if (_lastTs > 0)
        {
            double dt = ts - _lastTs;
            // Skips repeated or backward timestamps and gaps of 0.5 s or more, so a pause doesn't
            // produce a jump. At 60 Hz dt is about 0.0167 s.
            if (dt is > 0 and < 0.5)
            {
                // Rotates body-frame velocity into map axes (Math.Cos takes radians). Example: yaw
                // = π/2, vx = 10, vy = 0, dt = 0.1 moves the point by (0, 1).
                _p += new Vec2(
                    (vx * Math.Cos(yaw) - vy * Math.Sin(yaw)) * dt,
                    (vx * Math.Sin(yaw) + vy * Math.Cos(yaw)) * dt);
            }
        }
        _lastTs = ts;

        // новый круг — был приличный круг и позиция на круге сбросилась
        if (_lastPct >= 0 && pct < _lastPct - 0.5f && _cur.Count > 30)
        {
            // A drop from 0.99 to 0.01 passes the test. More than 30 samples are required so a
            // brief wobble at the start doesn't freeze a tiny lap.
            FreezeLap();
            // The next lap is integrated from the origin again, in its own frame.
            _cur.Clear(); _curBrake.Clear(); _p = new Vec2(0, 0); _braking = false;
        }
        _lastPct = pct;

        // Stores the position after this frame's integration step.
        _cur.Add(new Smp { Pct = pct, P = _p, Th = throttle, Br = brake });
        // Records lap positions where braking begins. Example: brake 0.6 adds a point, 0.4 keeps
        // braking on, and 0.2 re-arms the next point.
        if (brake > 0.5f && !_braking) { _braking = true; _curBrake.Add(pct); }
        else if (brake < 0.3f) _braking = false;
        _livePct = pct;
        InvalidateVisual();
    }

    private void FreezeLap()
    {
        // Copies the samples because _cur is cleared right after this returns; the 30-sample check
        // ensures f[0] and f[^1] exist.
        var f = new System.Collections.Generic.List<Smp>(_cur);
        // СТЯЖКА ЗАМКНУТОГО ПУТИ: невязку конца с началом размазываем по кругу
        // пропорционально позиции на круге.
        Vec2 drift = f[^1].P - f[0].P;
        if (drift.Length > 1e-6)
        {
            for (int i = 0; i < f.Count; i++)
            {
                var s = f[i];
                // Example: drift (10, −4). A sample at 0.5 shifts by (−5, 2), and one near 1.0
                // shifts by nearly the full drift, so the end meets the start.
                s.P -= drift * Math.Clamp(s.Pct, 0f, 1f);
                f[i] = s;
            }
        }
        // Copies the brake points because _curBrake is cleared after the freeze.
        _ref = f; _brakePts = new(_curBrake); // тормоза прошлого круга — призраком
    }

    /// <summary>Путь карты: прошлый круг, если он есть, иначе текущий.</summary>
    private System.Collections.Generic.List<Smp> Path => _ref.Count > 5 ? _ref : _cur;

    /// <summary>
    /// Rebuilt on every render from the displayed path; ToScreen maps relative to these bounds.
    /// </summary>
    private void ComputeBounds(System.Collections.Generic.List<Smp> path)
    {
        _minx = _miny = double.MaxValue; _maxx = _maxy = double.MinValue;
        foreach (var s in path)
        {
            _minx = Math.Min(_minx, s.P.X); _maxx = Math.Max(_maxx, s.P.X);
            _miny = Math.Min(_miny, s.P.Y); _maxy = Math.Max(_maxy, s.P.Y);
        }
    }

    private void Select(CoachAnnotation? a)
    {
        Selected = a; SelectionChanged?.Invoke(a);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(Bg, null, new Rect(0, 0, w, h));
        var path = Path;
        // Under five samples there is nothing worth drawing, so a waiting message is shown
        // instead.
        if (path.Count < 5)
        {
            dc.DrawText(Text("Ждём телеметрию ученика… карта строится по мере проезда круга.", 12, CoastB), new Point(14, 14));
            return;
        }
        ComputeBounds(path);

        bool showLine = _view != View.Plan;
        // ЛИНИЯ — фаза ученика; в режиме плана — бледная
        for (int i = 1; i < path.Count; i++)
        {
            // Each segment takes the phase colour of its end sample.
            var pen = showLine ? Phase(path[i].Th, path[i].Br) : PenFaint;
            dc.DrawLine(pen, ToScreen(path[i - 1].P), ToScreen(path[i].P));
        }
        // ТОРМОЗА — точки начала торможения прошлого и текущего круга
        if (showLine)
        {
            // Dots are placed by lap position on the displayed path, so current-lap brake points
            // land on the ghost's geometry once a ghost exists.
            foreach (float p in _brakePts) dc.DrawEllipse(BrakeB, null, LookupXY(p), 4.5, 4.5);
            foreach (float p in _curBrake) dc.DrawEllipse(BrakeB, null, LookupXY(p), 4.5, 4.5);
        }
        // МАНИПУЛЯЦИИ — везде, кроме режима «ученик»
        if (_view != View.Student) foreach (var a in Annotations) DrawAnnotation(dc, a);

        // The live marker is a filled dot with a ring, at the sample closest in lap position.
        if (_livePct >= 0)
        {
            var c = LookupXY(_livePct);
            dc.DrawEllipse(LiveB, null, c, 6, 6);
            dc.DrawEllipse(null, new Pen(LiveB, 1.5), c, 9, 9);
        }
    }

    /// <summary>
    /// Brake wins over throttle. Example: th 0.5, br 0.2 gives brake; th 0.05, br 0 gives coast; th
    /// 0.5, br 0 gives throttle.
    /// </summary>
    private static Pen Phase(float th, float br)
        => br > 0.12f ? PenBrake : th < 0.08f ? PenCoast : PenThr;

    private void DrawAnnotation(DrawingContext dc, CoachAnnotation a)
    {
        bool sel = a == Selected;
        // The fallback allocates a new frozen brush on every draw.
        var (col, brush) = a.Kind switch
        {
            CoachAnnKind.Brake => (BrakeC, BrakeB),
            CoachAnnKind.Coast => (CoastC, CoastB),
            CoachAnnKind.Throttle => (ThrC, ThrB),
            _ => (SegC, Frozen(SegC)),
        };
        // A zone over start/finish is ordered from its start, so its two ends join at the line.
        var pts = Path.Where(x => InZone(x.Pct, a)).OrderBy(x => x.Pct < a.StartPct ? x.Pct + 1 : x.Pct)
            .Select(x => ToScreen(x.P)).ToList();
        if (sel)
        {
            // A wide, half-transparent stroke drawn before the stripe forms the selection halo.
            var halo = new Pen(new SolidColorBrush(Color.FromArgb(128, SelC.R, SelC.G, SelC.B)), 16) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            for (int i = 1; i < pts.Count; i++) dc.DrawLine(halo, pts[i - 1], pts[i]);
        }
        // полоса шире там, где средняя сила больше
        double width = a.HasForce ? 3 + a.Force.Average(n => n.V) * 9 : 5;
        var pen = new Pen(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        for (int i = 1; i < pts.Count; i++) dc.DrawLine(pen, pts[i - 1], pts[i]);

        // Only the edge that EditingEnd points to is drawn as active.
        DrawHandle(dc, LookupXY(a.StartPct), sel && !a.EditingEnd, brush);
        DrawHandle(dc, LookupXY(a.EndPct), sel && a.EditingEnd, brush);

        // The label shows the first and last force values as percentages, e.g. 0.6 and 1.0 become
        // "60→100%".
        if (a.HasForce && a.Force.Count > 0)
            dc.DrawText(Text($"{a.Force[0].V * 100:0}→{a.Force[^1].V * 100:0}%", 11, brush),
                new Point(LookupXY(a.StartPct).X + 9, LookupXY(a.StartPct).Y - 8));
    }

    private void DrawHandle(DrawingContext dc, Point c, bool active, Brush b)
    {
        double r = active ? 8 : 6;
        dc.DrawEllipse(active ? SelB : b, new Pen(LiveB, 1), c, r, r);
        if (active) dc.DrawEllipse(null, new Pen(SelB, 1.5), c, r + 4, r + 4);
    }

    /// <summary>
    /// PixelsPerDip comes from this element's DPI so text scales correctly on high-DPI screens.
    /// </summary>
    private FormattedText Text(string s, double size, Brush b)
        => new(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, _face, size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// When start &gt; end the zone wraps past the line. Example: start 0.95, end 0.05 includes
    /// 0.98 and 0.02 but not 0.5.
    /// </summary>
    private static bool InZone(float u, CoachAnnotation a)
        => a.StartPct <= a.EndPct ? u >= a.StartPct && u <= a.EndPct : u >= a.StartPct || u <= a.EndPct;

    // ------------------------------------------------------- масштаб и пан

    private Point ToScreen(Vec2 p)
    {
        // Uniform fit into the element minus the margin. Example: w 400, h 300, dx 100, dy 50
        // gives scale min(3.64, 5.28) = 3.64 and offsets 18 and 59.
        double w = ActualWidth, h = ActualHeight;
        double dx = _maxx - _minx, dy = _maxy - _miny;
        // A path with no width or height can't be scaled, so every point lands at the centre.
        if (dx < 1e-6 || dy < 1e-6) return new Point(w / 2, h / 2);
        double scale = Math.Min((w - MapMargin * 2) / dx, (h - MapMargin * 2) / dy);
        double ox = (w - dx * scale) / 2, oy = (h - dy * scale) / 2;
        // Screen Y grows downward, so map Y is flipped.
        double bx = ox + (p.X - _minx) * scale, by = h - (oy + (p.Y - _miny) * scale);
        double cx = w / 2, cy = h / 2;
        // Zoom scales distances from the centre, then the pan is added in pixels.
        return new Point(cx + (bx - cx) * _zoom + _panX, cy + (by - cy) * _zoom + _panY);
    }

    private Point LookupXY(float pct)
    {
        var path = Path;
        if (path.Count == 0) return new Point(ActualWidth / 2, ActualHeight / 2);
        // A start distance of 2 exceeds any gap between 0..1 positions. The search doesn't wrap,
        // so 0.999 is far from 0.001.
        int best = 0; float bestD = 2;
        for (int i = 0; i < path.Count; i++)
        {
            float d = Math.Abs(path[i].Pct - pct);
            if (d < bestD) { bestD = d; best = i; }
        }
        return ToScreen(path[best].P);
    }

    private void OnClick(object sender, MouseButtonEventArgs e)
    {
        // Taking keyboard focus lets arrows, Tab and Delete act on the selection.
        Keyboard.Focus(this);
        Focus();
        Point pos = e.GetPosition(this);
        // сначала ручки манипуляций — иначе щелчок ушёл бы на соседнюю точку карты
        foreach (var a in Annotations)
        {
            // Handles are tested in list order, start before end, and the first within reach takes
            // the click.
            if (NearR(pos, LookupXY(a.StartPct), HandleHit)) { a.EditingEnd = false; Select(a); _dragAnn = a; _dragEnd = false; CaptureMouse(); InvalidateVisual(); return; }
            if (NearR(pos, LookupXY(a.EndPct), HandleHit)) { a.EditingEnd = true; Select(a); _dragAnn = a; _dragEnd = true; CaptureMouse(); InvalidateVisual(); return; }
        }
        // точка торможения становится манипуляцией-тормозом от неё, конец тянется мышью
        foreach (float pct in _brakePts.Concat(_curBrake))
        {
            if (NearR(pos, LookupXY(pct), HandleHit))
            {
                // The new zone is 0.04 of a lap, capped at 1. Example: a dot at 0.98 gives end
                // 1.0.
                var fresh = new CoachAnnotation { Kind = CoachAnnKind.Brake, StartPct = pct, EndPct = Math.Min(1f, pct + 0.04f) };
                Annotations.Add(fresh); Select(fresh); _dragAnn = fresh; _dragEnd = true;
                CaptureMouse();
                AnnotationsChanged?.Invoke(); InvalidateVisual(); return;
            }
        }
        var nearest = NearestPct(pos, out var dist);
        // Within 34 px the click counts as on the line. With a selection, its active edge jumps
        // here and the selection stays.
        if (dist < 34) // щелчок по линии: активный край выделенной манипуляции переезжает сюда
        {
            _lastClickPct = nearest;
            if (Selected is { } sel) { MoveTo(sel, sel.EditingEnd, nearest); return; }
        }
        // A click away from handles, dots and line, or on the line with nothing selected, clears
        // the selection.
        Select(null);
        InvalidateVisual();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (_panning && e.RightButton == MouseButtonState.Pressed)
        {
            var p = e.GetPosition(this);
            // The start point moves with each event, so pan grows by increments rather than from
            // the original press.
            _panX += p.X - _panStart.X; _panY += p.Y - _panStart.Y; _panStart = p;
            InvalidateVisual(); return;
        }
        if (_dragAnn is null || e.LeftButton != MouseButtonState.Pressed) return;
        // The dragged edge snaps to the lap position of the path sample nearest on screen.
        float pct = NearestPct(e.GetPosition(this), out _);
        MoveTo(_dragAnn, _dragEnd, pct);
    }

    private float NearestPct(Point p, out double dist)
    {
        var path = Path;
        // An empty path returns 0 with an infinite distance, so the caller's distance test rejects
        // it.
        dist = double.MaxValue; float pct = 0;
        foreach (var s in path)
        {
            double d = (ToScreen(s.P) - p).Length;
            if (d < dist) { dist = d; pct = s.Pct; }
        }
        return pct;
    }

    private static bool NearR(Point a, Point b, double r) => (a - b).Length < r;

    private void OnKey(object sender, KeyEventArgs e)
    {
        var a = Selected;
        // Масштаб клавишами даём и без выделения.
        if (a is null)
        {
            // Without a selection only the zoom keys are handled; everything else passes on.
            if (e.Key is Key.OemPlus or Key.Add) { _zoom = Math.Clamp(_zoom * 1.15, 0.6, 12); InvalidateVisual(); e.Handled = true; }
            else if (e.Key is Key.OemMinus or Key.Subtract) { _zoom = Math.Clamp(_zoom / 1.15, 0.6, 12); InvalidateVisual(); e.Handled = true; }
            return;
        }
        switch (e.Key)
        {
            // Arrows move the active edge by NudgeStep, and Move keeps it between 0..1 and the
            // other edge.
            case Key.Left: Move(a, a.EditingEnd, -NudgeStep); break;
            case Key.Right: Move(a, a.EditingEnd, +NudgeStep); break;
            case Key.Delete: DeleteSelected(); break;
            // Tab switches the active edge; marking it handled also keeps focus on the map.
            case Key.Tab: a.EditingEnd = !a.EditingEnd; Select(a); InvalidateVisual(); break;
            case Key.OemPlus or Key.Add: _zoom = Math.Clamp(_zoom * 1.15, 0.6, 12); InvalidateVisual(); break;
            case Key.OemMinus or Key.Subtract: _zoom = Math.Clamp(_zoom / 1.15, 0.6, 12); InvalidateVisual(); break;
            // Other keys stay unhandled so they reach other handlers.
            default: return;
        }
        e.Handled = true;
    }

    private void Move(CoachAnnotation a, bool end, float d)
    {
        // Example: start 0.45, end 0.5, step −0.002 on the end gives 0.498. The end can't pass the
        // start, and the start can't pass the end.
        if (end) a.EndPct = Math.Clamp(a.EndPct + d, a.StartPct, 1f);
        else a.StartPct = Math.Clamp(a.StartPct + d, 0f, a.EndPct);
        AnnotationsChanged?.Invoke(); InvalidateVisual();
    }

    private void MoveTo(CoachAnnotation a, bool end, float pct)
    {
        // Like Move, but sets an absolute position, clamped the same way.
        if (end) a.EndPct = Math.Clamp(pct, a.StartPct, 1f);
        else a.StartPct = Math.Clamp(pct, 0f, a.EndPct);
        AnnotationsChanged?.Invoke(); InvalidateVisual();
    }

    // ------------------------------------------------------- манипуляции

    /// <summary>
    /// Новая манипуляция в точке последнего щелчка по линии, иначе у машины ученика.
    /// </summary>
    public void AddAnnotation(CoachAnnKind kind)
    {
        // Order: last click on the line, then the live car when past 0, then 0.40.
        float start = _lastClickPct >= 0 ? _lastClickPct : _livePct > 0 ? _livePct : 0.40f;
        // Zones are 0.04 of a lap long, with the end capped at 1.
        var a = new CoachAnnotation { Kind = kind, StartPct = start, EndPct = Math.Min(1f, start + 0.04f) };
        // газ нарастает с 60 %, остальное — полной силой
        a.Force = kind == CoachAnnKind.Throttle
            ? new System.Collections.Generic.List<ForceNode> { new ForceNode(0f, 0.6f), new ForceNode(1f, 1f) }
            : new System.Collections.Generic.List<ForceNode> { new ForceNode(0f, 1f), new ForceNode(1f, 1f) };
        Annotations.Add(a);
        Select(a); AnnotationsChanged?.Invoke(); InvalidateVisual();
    }

    public void DeleteSelected()
    {
        // Does nothing without a selection, so no events fire.
        if (Selected is null) return;
        Annotations.Remove(Selected);
        Select(null); AnnotationsChanged?.Invoke(); InvalidateVisual();
    }

    /// <summary>Сдвиг края выделенной манипуляции; без выделения ничего не делает.</summary>
    public void NudgeSelected(bool end, float delta)
    {
        var a = Selected;
        if (a is null) return;
        // The edge comes from the caller, not from EditingEnd.
        Move(a, end, delta);
    }

    /// <summary>
    /// Only schedules a repaint; the state is unchanged.
    /// </summary>
    public void Redraw() => InvalidateVisual();
}
