/*
 * Stores the latest 1800 pedal samples in parallel ring arrays that share one head index, and
 * draws the newest ones right-aligned at 2 px per sample. Push writes every channel at the head
 * and then advances it, so index i across all arrays is one sample. OnRender works out how many
 * samples fit the width and finds the oldest visible slot. It draws a grid, throttle and brake
 * fills, reference lines and live lines, then overlays TCS runs on the throttle line and ABS runs
 * on the brake line.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace IracingTelemetry.Overlay.Widgets;

/// <summary>
/// Трасса педалей за скользящее окно: кольцевой буфер последних сэмплов
/// газа, тормоза, эталонных значений и флагов ABS/TCS, рисуется отрезками.
/// </summary>
public sealed class PedalTrace : FrameworkElement
{
    /// <summary>
    /// 1800 samples fill 3600 px at 2 px each, so no narrower width uses the whole buffer.
    /// </summary>
    private const int Capacity = 1800;
    private const double PxPerSample = 2.0;

    private readonly float[] _throttle = new float[Capacity];
    private readonly float[] _brake = new float[Capacity];
    private readonly float[] _refThrottle = new float[Capacity];
    private readonly float[] _refBrake = new float[Capacity];
    private readonly bool[] _abs = new bool[Capacity];
    private readonly bool[] _tcs = new bool[Capacity];

    public double VisibleSeconds { get; private set; } = 5.0;
    /// <summary>
    /// _count holds the number of valid samples, up to Capacity. _head is the next slot to write,
    /// which is also the oldest sample once the buffer is full.
    /// </summary>
    private int _count;
    private int _head;

    private static readonly Color ThrottleCol = Color.FromRgb(53, 209, 126);
    private static readonly Color BrakeCol = Color.FromRgb(230, 70, 80);
    private static readonly Color TcsCol = Color.FromRgb(59, 107, 245);
    private static readonly Color AbsCol = Color.FromRgb(242, 197, 78);

    private static readonly Pen ThrottlePen = MakePen(ThrottleCol, 2.0);
    private static readonly Pen BrakePen = MakePen(BrakeCol, 2.0);
    private static readonly Pen TcsPen = MakePen(TcsCol, 2.4);
    private static readonly Pen AbsPen = MakePen(AbsCol, 2.4);
    private static readonly Pen RefThrottlePen = MakePen(Color.FromRgb(28, 107, 66), 1.4);
    private static readonly Pen RefBrakePen = MakePen(Color.FromRgb(120, 42, 47), 1.4);
    private static readonly Pen GridPen = MakePen(Color.FromArgb(20, 255, 255, 255), 1.0);

    private static readonly Brush ThrottleFill = Frozen(Color.FromArgb(46, 53, 209, 126));
    private static readonly Brush BrakeFill = Frozen(Color.FromArgb(46, 230, 70, 80));

    private static Pen MakePen(Color color, double thickness)
    {
        var p = new Pen(new SolidColorBrush(color), thickness) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        p.Freeze();
        return p;
    }

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    public void Push(float throttle, float brake, float refThrottle, float refBrake,
                     bool absActive = false, bool tcsActive = false)
    {
        _throttle[_head] = throttle;
        _brake[_head] = brake;
        _refThrottle[_head] = refThrottle;
        _refBrake[_head] = refBrake;
        _abs[_head] = absActive;
        _tcs[_head] = tcsActive;
        _head = (_head + 1) % Capacity;
        if (_count < Capacity) _count++;
        InvalidateVisual();
    }

    /// <summary>
    /// Old values stay in the arrays but are ignored, because only _count samples are read.
    /// </summary>
    public void Clear() { _count = 0; _head = 0; InvalidateVisual(); }

    /// <summary>
    /// The newest sample (i = visible−1) sits at the right edge, and each older one is 2 px further
    /// left. With w=200 and visible=101, i=0 lands at x=0.
    /// </summary>
    private static double Xof(int i, int visible, double w) => w - (visible - 1 - i) * PxPerSample;
    /// <summary>
    /// Clamps to 0..1 and leaves 1.5 px top and bottom. 0 maps to h−1.5 and 1 maps to 1.5.
    /// </summary>
    private static double Yof(float v, double h) => h - 1.5 - Math.Clamp(v, 0f, 1f) * (h - 3);

    /// <summary>
    /// An open, stroked polyline through the visible samples in oldest-to-newest order.
    /// </summary>
    private StreamGeometry BuildTrace(float[] channel, int start, int visible, double w, double h)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            for (int i = 0; i < visible; i++)
            {
                var pt = new Point(Xof(i, visible, w), Yof(channel[(start + i) % Capacity], h));
                if (i == 0) ctx.BeginFigure(pt, false, false);
                else ctx.LineTo(pt, true, false);
            }
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// A closed polygon from the baseline up through the samples and back down, with unstroked
    /// edges so only the fill shows.
    /// </summary>
    private StreamGeometry BuildArea(float[] channel, int start, int visible, double w, double h)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(Xof(0, visible, w), h), true, true);
            for (int i = 0; i < visible; i++)
                ctx.LineTo(new Point(Xof(i, visible, w), Yof(channel[(start + i) % Capacity], h)), false, false);
            ctx.LineTo(new Point(Xof(visible - 1, visible, w), h), false, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Рисует последние сэмплы, сколько влезает по ширине: сетку, заливку газа и тормоза,
    /// эталонные линии, живые линии, TCS поверх газа и ABS поверх тормоза.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 2 || h < 2) return;
        // Grid lines at 25%, 50% and 75% pedal travel.
        for (int k = 1; k < 4; k++)
        {
            double y = Yof(k / 4f, h);
            dc.DrawLine(GridPen, new Point(0, y), new Point(w, y));
        }

        // One sample per 2 px plus one, so both edges are covered. For example, w=200 gives up to
        // 101 samples.
        int visible = Math.Min(_count, (int)(w / PxPerSample) + 1);
        if (visible < 2) return;
        // Adding Capacity keeps the index non-negative. For example, head 5 with 101 visible gives
        // start 1704.
        int start = (_head - visible + Capacity) % Capacity;

        // The fills are drawn first so that all lines sit on top of them.
        dc.DrawGeometry(ThrottleFill, null, BuildArea(_throttle, start, visible, w, h));
        dc.DrawGeometry(BrakeFill, null, BuildArea(_brake, start, visible, w, h));
        dc.DrawGeometry(null, RefThrottlePen, BuildTrace(_refThrottle, start, visible, w, h));
        dc.DrawGeometry(null, RefBrakePen, BuildTrace(_refBrake, start, visible, w, h));
        dc.DrawGeometry(null, ThrottlePen, BuildTrace(_throttle, start, visible, w, h));
        dc.DrawGeometry(null, BrakePen, BuildTrace(_brake, start, visible, w, h));
        DrawFlagged(dc, _throttle, _tcs, start, visible, w, h, TcsPen);
        DrawFlagged(dc, _brake, _abs, start, visible, w, h, AbsPen);
    }

    /// <summary>
    /// Each run of consecutive flagged samples becomes a separate figure. An unflagged sample ends
    /// the run, so separate runs are never joined.
    /// </summary>
    private void DrawFlagged(DrawingContext dc, float[] channel, bool[] flag, int start, int visible, double w, double h, Pen pen)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            bool figureOpen = false;
            for (int i = 0; i < visible; i++)
            {
                int idx = (start + i) % Capacity;
                var pt = new Point(Xof(i, visible, w), Yof(channel[idx], h));
                if (flag[idx])
                {
                    if (!figureOpen) { ctx.BeginFigure(pt, false, false); figureOpen = true; }
                    else ctx.LineTo(pt, true, false);
                }
                else figureOpen = false;
            }
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }
}
