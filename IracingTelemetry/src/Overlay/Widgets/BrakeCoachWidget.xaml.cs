/*
 * Shows a braking coach overlay with two phases: on approach it shows metres left to the next
 * braking point, and inside a braking zone it compares the required brake pressure with the actual
 * pressure. Update runs on each telemetry sample and picks the phase. It stores the chosen render
 * call, with its arguments captured, in _rerender, so SizeChanged can redraw the last frame at the
 * new size. Edit mode sets _editing, which makes Update return early, and renders a fixed demo
 * frame instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IracingTelemetry.Models;

namespace IracingTelemetry.Overlay.Widgets;

/// <summary>Точка торможения. Две фазы: ПОДХОД (до точки торможения — метры до старта тормоза)
/// и ТОРМОЖЕНИЕ (метры = 0, шкала требуемого и фактического давления на тормоз); вне зон виджет скрыт.</summary>
public partial class BrakeCoachWidget : WidgetWindow
{
    private static readonly Brush DotApproach = new SolidColorBrush(Color.FromRgb(63, 208, 224));
    private static readonly Brush DotBraking = new SolidColorBrush(Color.FromRgb(230, 70, 80));
    private static readonly Brush DotClean = new SolidColorBrush(Color.FromRgb(53, 209, 126));
    private static readonly Brush TextNormal = new SolidColorBrush(Color.FromRgb(230, 233, 238));
    private static readonly Brush TextBrake = new SolidColorBrush(Color.FromRgb(230, 70, 80));
    private static readonly Brush TextExcess = new SolidColorBrush(Color.FromRgb(255, 138, 61));
    private static readonly Brush TextClean = new SolidColorBrush(Color.FromRgb(53, 209, 126));
    private static readonly Brush TextFaint = new SolidColorBrush(Color.FromRgb(90, 98, 109));
    /// <summary>
    /// Freezes each of the eight shared static brushes once, which makes them read-only so every
    /// instance can reuse them.
    /// </summary>
    static BrakeCoachWidget()
    {
        foreach (var b in new Brush[] { DotApproach, DotBraking, DotClean, TextNormal,
                                        TextBrake, TextExcess, TextClean, TextFaint })
            b.Freeze();
    }

    /// <summary>
    /// Before layout ActualHeight is 0, so 86 is used as a fallback and bars and ticks still get a
    /// position.
    /// </summary>
    private double GaugeHeight =>
        Gauge.ActualHeight > 1 ? Gauge.ActualHeight : 86;

    protected override WidgetResizeMode ResizeBehavior => WidgetResizeMode.Fluid;

    /// <summary>Синхронизирует ширину полос и тиков с шириной гейджа.</summary>
    private void SyncGaugeWidth()
    {
        // Before layout the width is under 1, so the bars keep their current width.
        double w = Gauge.ActualWidth;
        if (w < 1) return;
        UnderBar.Width = OverBar.Width = NeedBar.Width = TargetTick.Width = GhostTick.Width = w;
    }

    protected override Point DefaultPosition => new(60, 320);

    /// <summary>Дистанция (м) до точки торможения, с которой виджет появляется.</summary>
    public double TriggerMeters { get; set; } = 200;

    public BrakeCoachWidget()
    {
        WidgetId = "brake-coach";
        DisplayName = "Точка торможения";
        InitializeComponent();
        Opacity = 0;
        // Bar sizes depend on ActualWidth and ActualHeight, so a resize replays the last render;
        // nothing happens while _rerender is null.
        SizeChanged += (_, _) => _rerender?.Invoke();
    }

    /// <summary>
    /// The last render call with its captured sample or distances; null while the widget is hidden.
    /// </summary>
    private System.Action? _rerender;
    private bool _editing;

    public void Update(TelemetrySample sample, BrakingReference? reference)
    {
        if (_editing) return; // в режиме правки виджет показывает демо (OnEditModeChanged)
        if (reference is null) { SetContentVisible(false); return; }

        bool inZone = reference.InBrakingZone(sample.LapDistPct);
        var next = reference.NextBrakingPoint(sample.LapDistPct);
        // For example, with TriggerMeters 200, a braking point 150 m ahead shows the widget, but
        // one 250 m ahead hides it unless the car is already in a zone.
        bool show = inZone || (next.HasValue && next.Value.Distance <= TriggerMeters);
        SetContentVisible(show);

        // Clearing the closure stops a later resize from redrawing stale content while hidden.
        if (!show) { _rerender = null; return; }

        if (inZone)
        {
            // The closure captures this sample, so a resize redraws this frame rather than
            // fetching newer data.
            _rerender = () => RenderBraking(sample, reference);
        }
        else
        {
            // The null-forgiving operator cannot fail here, because show is true and inZone is
            // false, which means next.HasValue was true.
            float m = next!.Value.Distance;
            float pk = next.Value.Zone.PeakBrake;
            _rerender = () => RenderApproach(m, pk);
        }
        _rerender();
    }

    /// <summary>ПОДХОД: метры до старта тормоза и тик пикового давления следующей зоны.</summary>
    private void RenderApproach(float meters, float upcomingPeak)
    {
        SyncGaugeWidth();
        StatusDot.Fill = DotApproach;
        MetersText.Text = Math.Max(0, Math.Round(meters)).ToString("0");
        MetersText.Foreground = TextNormal;
        // The fill grows as the car closes in: at 50 m with TriggerMeters 200, frac = 1 - 0.25 =
        // 0.75, giving three quarters of the track width.
        double frac = 1 - Math.Clamp(meters / TriggerMeters, 0, 1);
        DistFill.Width = InnerWidth() * frac;
        DistFill.Background = DotApproach;

        // Полосы обнулены; виден только тик пикового давления следующей зоны.
        NeedBar.Height = OverBar.Height = UnderBar.Height = 0;
        TargetTick.Visibility = System.Windows.Visibility.Collapsed;
        GhostTick.Visibility = upcomingPeak > 0.01f ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Canvas top is measured from the gauge top, so a peak p sits at GaugeHeight·(1-p): a peak
        // of 0.8 with height 86 gives top 17.2.
        Canvas.SetTop(GhostTick, GaugeHeight - Math.Clamp(upcomingPeak, 0f, 1f) * GaugeHeight);
        NeedText.Text = "—";
        NeedText.Foreground = TextFaint;
        OverText.Text = "—";
        OverText.Foreground = TextFaint;
    }

    /// <summary>ТОРМОЖЕНИЕ: требуемое давление против фактического — попадание, перебор
    /// и недожим, тик требуемого уровня; метры «0».</summary>
    private void RenderBraking(TelemetrySample sample, BrakingReference reference)
    {
        SyncGaugeWidth();
        // Both values are clamped to 0..1 so no bar grows past the gauge height.
        float need = Math.Clamp(reference.RequiredBrake(sample.LapDistPct), 0f, 1f);
        float have = Math.Clamp(sample.Brake, 0f, 1f);
        float over = Math.Max(0f, have - need);
        float under = Math.Max(0f, need - have);

        MetersText.Text = "0";
        MetersText.Foreground = over > 0.02f ? TextExcess : TextBrake;
        StatusDot.Fill = over > 0.02f ? DotBraking : DotClean;
        DistFill.Width = InnerWidth();
        DistFill.Background = over > 0.02f ? TextExcess : TextBrake;

        double needH = need * GaugeHeight;
        double haveH = have * GaugeHeight;
        // NeedBar fills from the bottom up to the lower of the two levels. OverBar stacks on the
        // need level by the excess, and UnderBar stacks on the actual level by the shortfall. With
        // height 86, need 0.6 and have 0.8, NeedBar spans 0–51.6 and OverBar adds 17.2 above it.
        Place(NeedBar, 0, Math.Min(needH, haveH));
        Place(OverBar, needH, over * GaugeHeight);
        Place(UnderBar, haveH, under * GaugeHeight);
        Canvas.SetTop(TargetTick, GaugeHeight - needH - 1);
        TargetTick.Visibility = need > 0.01f ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        GhostTick.Visibility = System.Windows.Visibility.Collapsed;

        NeedText.Text = $"{Math.Round(need * 100)}%";
        NeedText.Foreground = TextBrake;
        // The thresholds are asymmetric: an excess counts above 2%, but a shortfall shows only
        // above 5%. Anything inside that band reads as a clean hit.
        if (over > 0.02f) { OverText.Text = $"+{Math.Round(over * 100)}%"; OverText.Foreground = TextExcess; }
        else if (under > 0.05f) { OverText.Text = $"−{Math.Round(under * 100)}%"; OverText.Foreground = TextFaint; }
        else { OverText.Text = "точно"; OverText.Foreground = TextClean; }
    }

    /// <summary>
    /// Turns a bottom-based offset into a Canvas top, and clamps a negative height to zero.
    /// </summary>
    private void Place(System.Windows.Shapes.Rectangle bar, double bottomOffset, double h)
    {
        h = Math.Max(0, h);
        bar.Height = h;
        Canvas.SetTop(bar, GaugeHeight - bottomOffset - h);
    }

    /// <summary>
    /// Returns 76 as the track width when layout has not run yet.
    /// </summary>
    private double InnerWidth() => DistTrack.ActualWidth > 1 ? DistTrack.ActualWidth : 76;

    /// <summary>
    /// While editing, Update is blocked and a fixed approach frame (143 m, peak 0.8) is shown with
    /// a thicker highlighted border. Leaving edit mode clears the closure, restores the border from
    /// the "Brush.Rule" resource and hides the content.
    /// </summary>
    protected override void OnEditModeChanged(bool edit)
    {
        _editing = edit;
        if (edit)
        {
            _rerender = () => RenderApproach(143f, 0.8f);
            _rerender();
            SetContentVisible(true);
            Root.BorderBrush = DotApproach; // голубой контур — идёт редактирование
            Root.BorderThickness = new Thickness(1.5);
        }
        else
        {
            _rerender = null;
            Root.BorderBrush = (Brush)FindResource("Brush.Rule");
            Root.BorderThickness = new Thickness(1);
            SetContentVisible(false);
        }
    }
}
