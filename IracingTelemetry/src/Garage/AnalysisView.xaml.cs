/*
 * Lets the user compare two laps: a comparison lap against a reference lap. Refresh loads the lap
 * list into both combo boxes and picks default selections. RenderAll then clears every canvas and
 * redraws the summary, the delta curve, the speed and pedal traces, the coloured track map and the
 * list of segments where time was lost. Every chart is sized from its canvas's actual width and
 * height, so the view re-renders on each size change. The `_loaded` flag keeps selection events
 * from rendering until the first Refresh has finished.
 */
using IracingTelemetry.Models;
using IracingTelemetry.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace IracingTelemetry.Garage;

/// <summary>
/// Conventional lap analysis: map, speed, time delta and telemetry overlay.
/// Drawing uses plain <see cref="Canvas" /> polylines.
/// </summary>
public partial class AnalysisView : UserControl
{
    /// <summary>
    /// These brushes are frozen so the shared static instances cannot be modified by any view.
    /// </summary>
    private static readonly Brush RefBrush = Frozen(230, 233, 238);
    private static readonly Brush CompBrush = Frozen(242, 197, 78);
    private static readonly Brush GreenBrush = Frozen(53, 209, 126);
    private static readonly Brush RedBrush = Frozen(230, 70, 80);
    private static readonly Brush GridBrush = Frozen(36, 42, 51);

    private LapStore? _store;
    /// <summary>
    /// When this is non-null it replaces the store as the lap source on every Refresh.
    /// </summary>
    private IReadOnlyList<LapData>? _override;
    /// <summary>
    /// This is the current list bound to both combo boxes, and it is replaced on every Refresh.
    /// </summary>
    private List<LapData> _laps = new();
    private bool _loaded;

    public AnalysisView()
    {
        InitializeComponent();
        // Charts depend on ActualWidth and ActualHeight, so they must be redrawn whenever the view
        // is resized.
        SizeChanged += (_, _) => RenderAll();
    }

    public void Attach(LapStore store) => _store = store;

    /// <summary>An injected set takes precedence over the store and survives refreshes.</summary>
    public void SetLaps(IReadOnlyList<LapData>? laps) => _override = laps;

    public void Refresh()
    {
        // The previous selections are read before ItemsSource is replaced, so they can be restored
        // below if the same laps are still listed.
        var reference = ReferenceCombo.SelectedItem as LapData;
        var comparison = ComparisonCombo.SelectedItem as LapData;

        // The source is chosen in order: the injected set, then the store's EnumerateRecent(200),
        // then an empty list.
        _laps = (_override ?? _store?.EnumerateRecent(200) ?? new List<LapData>()).ToList();
        ReferenceCombo.ItemsSource = _laps;
        ComparisonCombo.ItemsSource = _laps;

        var hasLaps = _laps.Count > 0;
        EmptyNote.Visibility = hasLaps ? Visibility.Collapsed : Visibility.Visible;
        ContentGrid.Visibility = hasLaps ? Visibility.Visible : Visibility.Collapsed;

        if (!hasLaps)
        {
            SummaryText.Text = "";
            // This is set even when the list is empty, so selection changes made after this point
            // still render.
            _loaded = true;
            return;
        }

        // Sensible defaults: newest lap vs the fastest lap of the same track/car.
        var newest = _laps[0];
        // The default reference is the fastest valid lap on the newest lap's track and car. If
        // there is none, it falls back to the fastest lap of any track, car or validity.
        var fastest = _laps.Where(l => l.IsValid && l.Track == newest.Track && l.Car == newest.Car)
                           .OrderBy(l => l.LapTime).FirstOrDefault()
                      ?? _laps.OrderBy(l => l.LapTime).First();

        // Each previous choice is kept only if the new list contains it. Otherwise the default is
        // used.
        ComparisonCombo.SelectedItem = _laps.Contains(comparison!) ? comparison : newest;
        ReferenceCombo.SelectedItem = _laps.Contains(reference!) ? reference : fastest;

        _loaded = true;
        RenderAll();
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection events raised while the first Refresh fills the combo boxes are ignored, and
        // Refresh renders once at its end.
        if (_loaded) RenderAll();
    }

    private void RenderAll()
    {
        ClearCanvases();

        // Both laps must be selected. Otherwise the summary and segment list are cleared and the
        // canvases stay empty.
        if (ReferenceCombo.SelectedItem is not LapData reference ||
            ComparisonCombo.SelectedItem is not LapData comparison)
        {
            SummaryText.Text = "";
            SegmentsList.ItemsSource = null;
            return;
        }

        var refN = NormalizedLap.FromLap(reference);
        var compN = NormalizedLap.FromLap(comparison);

        // A positive value means the comparison lap was slower. For example, reference 90.000 and
        // comparison 90.350 show "Δ +0.350 с". Negative values get their minus sign from the
        // number format.
        var deltaS = comparison.LapTime - reference.LapTime;
        var sign = deltaS >= 0 ? "+" : "";
        SummaryText.Text =
            $"Эталон {LapData.FormatLapTime(reference.LapTime)}     " +
            $"Сравн. {LapData.FormatLapTime(comparison.LapTime)}     " +
            $"Δ {sign}{deltaS:0.000} с";

        // The curve is indexed by lap-position bin. It drives the delta chart and also colours the
        // track map.
        var delta = DeltaCalculator.DeltaCurve(compN, refN);
        DrawDelta(delta);
        DrawSpeed(refN, compN);
        DrawPedals(compN);
        DrawTrackMap(comparison, delta);
        FillSegments(compN, refN);
    }

    private void ClearCanvases()
    {
        DeltaCanvas.Children.Clear();
        SpeedCanvas.Children.Clear();
        PedalCanvas.Children.Clear();
        MapCanvas.Children.Clear();
    }

    private void DrawDelta(double[] curve)
    {
        var w = DeltaCanvas.ActualWidth;
        var h = DeltaCanvas.ActualHeight;
        if (w < 10 || h < 10) return;

        // The vertical scale never drops below 0.2 s.
        var scale = Math.Max(0.2, curve.Select(Math.Abs).DefaultIfEmpty(0).Max());
        var mid = h / 2;

        DeltaCanvas.Children.Add(new Line
        {
            X1 = 0, Y1 = mid, X2 = w, Y2 = mid,
            Stroke = GridBrush, StrokeThickness = 1
        });

        var pts = new PointCollection();
        for (var i = 0; i < curve.Length; i++)
        {
            var x = (double)i / (curve.Length - 1) * w;
            // WPF y grows downward, so positive delta (time lost) plots below the midline, with a
            // 4 px margin at the edges.
            var y = mid + curve[i] / scale * (mid - 4);
            pts.Add(new System.Windows.Point(x, y));
        }

        DeltaCanvas.Children.Add(new Polyline
        {
            Points = pts,
            Stroke = CompBrush,
            StrokeThickness = 1.5
        });
    }

    private void DrawSpeed(NormalizedLap refN, NormalizedLap compN)
    {
        var w = SpeedCanvas.ActualWidth;
        var h = SpeedCanvas.ActualHeight;
        if (w < 10 || h < 10) return;

        // Both traces share one maximum so their heights are comparable. An empty channel
        // contributes 1, and a maximum below 1 is raised to 1.
        var max = Math.Max(
            refN.Speed.DefaultIfEmpty(1f).Max(),
            compN.Speed.DefaultIfEmpty(1f).Max());
        if (max < 1f) max = 1f;

        SpeedCanvas.Children.Add(BuildTrace(refN.Speed, max, w, h, RefBrush));
        SpeedCanvas.Children.Add(BuildTrace(compN.Speed, max, w, h, CompBrush));
    }

    private static Polyline BuildTrace(float[] channel, float max, double w, double h, Brush brush)
    {
        var pts = new PointCollection();
        for (var i = 0; i < channel.Length; i++)
        {
            var x = (double)i / (channel.Length - 1) * w;
            // Values from 0 to max map to y from h-2 up to 2. For example, with h = 100, max draws
            // at y = 2 and 0 draws at y = 98.
            var y = h - channel[i] / max * (h - 4) - 2;
            pts.Add(new System.Windows.Point(x, y));
        }

        return new Polyline { Points = pts, Stroke = brush, StrokeThickness = 1.2 };
    }

    private void DrawPedals(NormalizedLap compN)
    {
        var w = PedalCanvas.ActualWidth;
        var h = PedalCanvas.ActualHeight;
        if (w < 10 || h < 10) return;

        // Throttle and brake share one strip.
        PedalCanvas.Children.Add(BuildTrace(compN.Throttle, 1f, w, h, GreenBrush));
        PedalCanvas.Children.Add(BuildTrace(compN.Brake, 1f, w, h, RedBrush));
    }

    private void DrawTrackMap(LapData comparison, double[] deltaCurve)
    {
        var w = MapCanvas.ActualWidth;
        var h = MapCanvas.ActualHeight;
        if (w < 10 || h < 10) return;

        var samples = comparison.Samples;
        if (samples.Count < 2) return;

        // The path is reconstructed from the lap's samples.
        var path = TrajectoryEngine.ReconstructPath(comparison, true);

        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        foreach (var p in path)
        {
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
        }

        var dx = maxX - minX;
        var dy = maxY - minY;
        // A path with no width or no height would make the scale below divide by near zero, so a
        // message is shown instead.
        if (dx < 1e-6 || dy < 1e-6)
        {
            MapCanvas.Children.Add(new TextBlock
            {
                Text = "нет траектории", Foreground = Frozen(90, 98, 109), FontSize = 11
            });
            return;
        }

        // A single scale keeps the track's proportions within a 14 px margin. For example, with w
        // = 300, h = 200, dx = 1000 and dy = 500, the scale is min(0.272, 0.344) = 0.272.
        var scale = Math.Min((w - 28) / dx, (h - 28) / dy);

        // Y is flipped so that larger path Y values draw higher on the canvas.
        System.Windows.Point Project(Vec2 pt) =>
            new(14 + (pt.X - minX) * scale, h - 14 - (pt.Y - minY) * scale);

        // One segment per sample, coloured by the delta at its lap position.
        for (var i = 1; i < samples.Count; i++)
        {
            var sample = samples[i];
            // The segment ending at this sample takes its colour from the delta bin of the
            // sample's LapDistPct.
            var bin = NormalizedLap.BinFor(sample.LapDistPct);
            var a = Project(path[i - 1]);
            var b = Project(path[i]);
            MapCanvas.Children.Add(new Line
            {
                X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
                Stroke = DeltaColor(deltaCurve[bin]),
                StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
        }
    }

    private static Brush DeltaColor(double delta)
    {
        // Deltas are clamped at ±0.5 s. Zero gives grey (90, 98, 109), positive values blend
        // toward the red of RedBrush and negative values toward the green of GreenBrush. For
        // example, 0.25 gives t = 0.5 and the colour (160, 84, 94).
        var t = Math.Clamp(delta / 0.5, -1, 1);
        byte r, g, b;
        if (t >= 0)
        {
            r = (byte)(90 + t * (230 - 90));
            g = (byte)(98 + t * (70 - 98));
            b = (byte)(109 + t * (80 - 109));
        }
        else
        {
            var u = -t;
            r = (byte)(90 + u * (53 - 90));
            g = (byte)(98 + u * (209 - 98));
            b = (byte)(109 + u * (126 - 109));
        }

        return new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    private void FillSegments(NormalizedLap compN, NormalizedLap refN)
    {
        // The lap is split into 20 segments, and only those where the comparison lost time are
        // kept. The first 8 are taken in the order SegmentBreakdown returns them, with no sorting
        // here.
        var top = DeltaCalculator.SegmentBreakdown(compN, refN, 20)
                                 .Where(s => s.DeltaSeconds > 0)
                                 .Take(8)
                                 .ToList();

        // The fallback of 1 only applies when there are no rows. Fraction gives each loss relative
        // to the largest one, from 0 to 1.
        var maxLoss = top.Count > 0 ? top.Max(s => s.DeltaSeconds) : 1;
        var rows = top.Select(s =>
            new
            {
                Pct = $"{s.StartPct * 100f,3:0}–{s.EndPct * 100f,3:0}%",
                Loss = $"+{s.DeltaSeconds:0.000}",
                Fraction = maxLoss > 0 ? s.DeltaSeconds / maxLoss : 0
            }).ToList();

        SegmentsList.ItemsSource = rows;
    }

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
