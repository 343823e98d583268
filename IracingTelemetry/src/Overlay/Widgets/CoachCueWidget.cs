/*
 * Builds a coach cue card in code: a bordered card with a large action line over a smaller detail
 * line. Show fills both lines and the colour, and it hides the card when the action is null or
 * empty. Edit mode shows a fixed demo cue, and leaving edit mode hides the card again. Every
 * Frozen call creates a new frozen brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IracingTelemetry.Overlay.Widgets;

/// <summary>Подсказки тренера — карточка с командой и пояснением.
/// Пустая команда = карточка спрятана.</summary>
public sealed class CoachCueWidget : WidgetWindow
{
    /// <summary>
    /// The natural size hint is the card's fixed W×H.
    /// </summary>
    protected override Size NaturalSizeHint => new(W, H);
    protected override WidgetResizeMode ResizeBehavior => WidgetResizeMode.Uniform;
    protected override Point DefaultPosition => new(700, 80);

    private const double W = 300;
    private const double H = 96;

    private readonly Border _card;
    private readonly TextBlock _action = new() { FontSize = 30, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
    private readonly TextBlock _detail = new() { FontSize = 15, Foreground = Frozen(174, 182, 194), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

    /// <summary>Пусто → карточка прячется.</summary>
    public void Show(string action, string detail, Brush? color)
    {
        if (string.IsNullOrEmpty(action))
        {
            // Hidden keeps the card's layout space, and the old texts stay until the next
            // non-empty Show.
            _card.Visibility = Visibility.Hidden;
            return;
        }
        _card.Visibility = Visibility.Visible;
        _action.Text = action;
        // A null colour falls back to a new light grey brush on each call.
        _action.Foreground = color ?? Frozen(230, 233, 238);
        // A null detail is shown as an empty line.
        _detail.Text = detail ?? "";
    }

    public CoachCueWidget()
    {
        WidgetId = "coach-cue";
        DisplayName = "Подсказки тренера";
        var stack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        stack.Children.Add(_action);
        stack.Children.Add(_detail);
        _card = new Border
        {
            Width = W,
            Height = H,
            CornerRadius = new CornerRadius(8),
            Background = Frozen(0xB4, 11, 13, 16), // #B40B0D10
            BorderBrush = Frozen(36, 42, 51),
            BorderThickness = new Thickness(1),
            Child = stack,
            Visibility = Visibility.Hidden,
        };
        // The card starts Hidden, so nothing appears until Show gets a non-empty action.
        Content = _card;
    }

    protected override void OnEditModeChanged(bool edit)
    {
        if (edit) { Show("ТОРМОЗ", "через 120 м", Frozen(230, 70, 80)); return; }
        _card.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Opaque overload that passes alpha 255.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b) => Frozen(255, r, g, b);
    private static Brush Frozen(byte a, byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        br.Freeze();
        return br;
    }
}
