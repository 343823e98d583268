/*
 * Rotates a wheel to the current steering angle and a second marker to the reference lap's angle
 * at the same lap-distance bin. The top stripe turns orange when the driver's steering magnitude
 * exceeds the reference by more than OverSteerThreshold. Without a reference, the marker follows
 * the wheel.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using IracingTelemetry.Models;

namespace IracingTelemetry.Overlay.Widgets;

public partial class SteeringWheelWidget : WidgetWindow
{
    /// <summary>
    /// In radians, about 9.2 degrees.
    /// </summary>
    private const float OverSteerThreshold = 0.16f;

    private static readonly Brush StripeNormal;
    private static readonly Brush StripeOver;

    protected override Point DefaultPosition => new(320, 560);

    public SteeringWheelWidget()
    {
        WidgetId = "steering-wheel";
        DisplayName = "Руль";
        InitializeComponent();
    }

    static SteeringWheelWidget()
    {
        StripeNormal = new SolidColorBrush(Color.FromRgb(0xE6, 0xE9, 0xEE));
        StripeOver = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x3D));
        StripeNormal.Freeze();
        StripeOver.Freeze();
    }

    // Shows where the driver's rim sits vs where the rim sat in the reference.
    public void Update(TelemetrySample sample, NormalizedLap? reference)
    {
        // Converts radians to degrees and negates. For example, 0.5 rad gives about -28.6°.
        double deg = -sample.SteeringAngle * (180.0 / Math.PI);
        WheelRotation.Angle = deg;
        // Shows an explicit sign, such as "+12°", "-12°" or "0°".
        AngleText.Text = $"{deg:+0;-0;0}°";

        if (reference is null)
        {
            RefRotation.Angle = deg;
            TopStripe.Fill = StripeNormal;
            return;
        }

        int bin = NormalizedLap.BinFor(sample.LapDistPct);
        float refAngle = reference.Steering[bin];
        RefRotation.Angle = -refAngle * (180.0 / Math.PI);

        // Compares magnitudes only, so direction is ignored. For example, 0.6 against -0.4 gives
        // 0.2, which is above 0.16 and turns the stripe orange.
        float overRad = Math.Abs(sample.SteeringAngle) - Math.Abs(refAngle);
        TopStripe.Fill = overRad > OverSteerThreshold ? StripeOver : StripeNormal;
    }

    protected override void OnEditModeChanged(bool edit)
    {
        // In edit mode the border uses the Brush.Info resource and grows to 1.5 px thick.
        Root.BorderBrush = edit ? (Brush)FindResource("Brush.Info") : (Brush)FindResource("Brush.Rule");
        Root.BorderThickness = new Thickness(edit ? 1.5 : 1);
    }
}
