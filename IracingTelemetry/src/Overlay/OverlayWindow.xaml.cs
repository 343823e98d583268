using System.Windows;
using System.Windows.Media;
using IracingTelemetry.Overlay.Widgets;

namespace IracingTelemetry.Overlay;

/// <summary>Основное окно оверлея: статус, живая дельта к эталону, время круга.</summary>
public partial class OverlayWindow : WidgetWindow
{
    protected override Point DefaultPosition => new(700, 20);

    public OverlayWindow(OverlayViewModel viewModel)
    {
        WidgetId = "overlay";
        DisplayName = "Дельта и время круга";
        InitializeComponent();
        DataContext = viewModel;
    }

    protected override void OnEditModeChanged(bool edit)
    {
        Root.BorderBrush = edit ? (Brush)FindResource("Brush.Info") : (Brush)FindResource("Brush.Rule");
        Root.BorderThickness = new Thickness(edit ? 1.5 : 1);
    }
}
