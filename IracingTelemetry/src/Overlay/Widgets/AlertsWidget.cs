using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IracingTelemetry.Models;

namespace IracingTelemetry.Overlay.Widgets;

/// <summary>Предупреждения: работает ABS, работает TC, скорость ниже эталона в этой точке круга
/// больше чем на порог из настроек. Нет предупреждения — карточка спрятана.</summary>
public sealed class AlertsWidget : WidgetWindow
{
    protected override Size NaturalSizeHint => new(W, H);
    protected override WidgetResizeMode ResizeBehavior => WidgetResizeMode.Uniform;
    protected override Point DefaultPosition => new(700, 190);

    private const double W = 260;
    private const double H = 52;

    private static readonly Brush AbsBrush = Frozen(242, 197, 78);
    private static readonly Brush TcBrush = Frozen(59, 107, 245);
    private static readonly Brush SpeedBrush = Frozen(255, 138, 61);

    private readonly Border _card;
    private readonly TextBlock _text = new() { FontSize = 24, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private OverlaySettings? _settings;
    private bool _editing;

    public AlertsWidget()
    {
        WidgetId = "alerts";
        DisplayName = "Предупреждения (ABS/TC/скорость)";
        _card = new Border
        {
            Width = W,
            Height = H,
            CornerRadius = new CornerRadius(8),
            Background = Frozen(0xB4, 11, 13, 16), // #B40B0D10
            BorderBrush = Frozen(36, 42, 51),
            BorderThickness = new Thickness(1),
            Child = _text,
            Visibility = Visibility.Hidden,
        };
        Content = _card;
    }

    /// <summary>Порог скорости берётся из настроек на каждом сэмпле.</summary>
    public void BindSettings(OverlaySettings settings) => _settings = settings;

    public void Update(TelemetrySample sample, NormalizedLap? reference)
    {
        if (_editing) return;
        if (sample.AbsActive) { Show("ABS", AbsBrush); return; }
        if (sample.TcsActive) { Show("TC", TcBrush); return; }
        if (reference != null)
        {
            // м/с → км/ч: недобор к эталону в этой же точке круга
            double lackKmh = (reference.Speed[NormalizedLap.BinFor(sample.LapDistPct)] - sample.Speed) * 3.6;
            if (lackKmh > (_settings?.AlertSpeedDeltaKmh ?? 10))
            {
                Show($"−{lackKmh:0} км/ч к эталону", SpeedBrush);
                return;
            }
        }
        Show(null, null);
    }

    private void Show(string? text, Brush? color)
    {
        if (string.IsNullOrEmpty(text)) { _card.Visibility = Visibility.Hidden; return; }
        _text.Text = text;
        _text.Foreground = color;
        _card.Visibility = Visibility.Visible;
    }

    protected override void OnEditModeChanged(bool edit)
    {
        _editing = edit;
        // демо-предупреждение, чтобы виджет было видно при расстановке
        if (edit) Show("ABS", AbsBrush);
        else Show(null, null);
    }

    private static Brush Frozen(byte r, byte g, byte b) => Frozen(255, r, g, b);
    private static Brush Frozen(byte a, byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        br.Freeze();
        return br;
    }
}
