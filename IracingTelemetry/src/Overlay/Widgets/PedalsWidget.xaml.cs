/*
 * Refreshes the dashboard panel from one telemetry sample. It pushes clamped throttle and brake,
 * together with the reference lap's values at the same lap position, into the pedal trace, then
 * writes gear, speed, best lap, delta, track temperature, fuel laps and incidents into the named
 * XAML elements. The delta also sets the colours of its box.
 */
using System;
using System.Windows;
using System.Windows.Media;
using IracingTelemetry.Models;

namespace IracingTelemetry.Overlay.Widgets;

/// <summary>
/// Педали, передача, скорость, дельта, топливо, инциденты, температура трека.
/// </summary>
public partial class PedalsWidget : WidgetWindow
{
    private static readonly Brush FasterBg = Frozen(Color.FromRgb(53, 209, 126));
    private static readonly Brush FasterFg = Frozen(Color.FromRgb(8, 51, 31));
    private static readonly Brush SlowerBg = Frozen(Color.FromRgb(230, 70, 80));
    private static readonly Brush SlowerFg = Frozen(Color.FromRgb(244, 246, 248));
    private static readonly Brush NeutralBg = Frozen(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));

    protected override Point DefaultPosition => new(60, 560);
    protected override WidgetResizeMode ResizeBehavior => WidgetResizeMode.Fluid;

    public PedalsWidget()
    {
        WidgetId = "pedals";
        DisplayName = "Панель (педали/передача/скорость)";
        InitializeComponent();
    }

    public void Update(TelemetrySample sample, NormalizedLap? reference, double? delta,
        double fuelLaps, int incidentLimit, string bestLapText)
    {
        // The live values are clamped to 0..1 before tracing, to match the trace's vertical range.
        float throttle = Math.Clamp(sample.Throttle, 0f, 1f);
        float brake = Math.Clamp(sample.Brake, 0f, 1f);
        float refThrottle = 0f, refBrake = 0f;
        if (reference != null)
        {
            // The reference values come from the reference lap's bin for the current lap fraction.
            // With no reference, both stay 0.
            int bin = NormalizedLap.BinFor(sample.LapDistPct);
            refThrottle = Math.Clamp(reference.Throttle[bin], 0f, 1f);
            refBrake = Math.Clamp(reference.Brake[bin], 0f, 1f);
        }
        Trace.Push(throttle, brake, refThrottle, refBrake, sample.AbsActive, sample.TcsActive);

        // -1 shows as R, 0 shows as N, and any other value is shown as its number.
        GearText.Text = sample.Gear switch
        {
            -1 => "R",
            0 => "N",
            _ => sample.Gear.ToString()
        };
        // Multiplies by 3.6, the m/s to km/h factor, then rounds to whole numbers.
        SpeedText.Text = ((int)Math.Round(sample.Speed * 3.6f)).ToString();
        BestText.Text = string.IsNullOrEmpty(bestLapText) ? "--:--.---" : bestLapText;

        if (delta.HasValue)
        {
            double d = delta.Value;
            DeltaText.Text = (d >= 0 ? "+" : "") + d.ToString("0.00");
            // ±0.02 is a neutral band. For example, −0.01 stays neutral, while −0.05 turns green
            // as faster.
            bool faster = d < -0.02;
            bool slower = d > 0.02;
            DeltaBox.Background = faster ? FasterBg : slower ? SlowerBg : NeutralBg;
            DeltaText.Foreground = faster ? FasterFg : slower ? SlowerFg : (Brush)FindResource("Brush.Text");
        }
        else
        {
            DeltaText.Text = "--.--";
            DeltaBox.Background = NeutralBg;
            DeltaText.Foreground = (Brush)FindResource("Brush.Muted");
        }

        // A temperature of zero or below, and fuel laps of zero or below, show dashes.
        TrackTempText.Text = sample.TrackTemp > 0 ? $"трек {sample.TrackTemp:0}°C" : "трек —";
        FuelText.Text = fuelLaps > 0 ? $"{fuelLaps:0.0} кр топлива" : "— кр топлива";
        // A limit of 0 or less omits the "/ limit" part.
        IncidentsText.Text = incidentLimit > 0 ? $"{sample.IncidentCount}x / {incidentLimit}x" : $"{sample.IncidentCount}x";
    }

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    protected override void OnEditModeChanged(bool edit)
    {
        // Edit mode switches to the info border brush with a thicker border.
        Root.BorderBrush = edit ? (Brush)FindResource("Brush.Info") : (Brush)FindResource("Brush.Rule");
        Root.BorderThickness = new Thickness(edit ? 1.5 : 1);
    }
}
