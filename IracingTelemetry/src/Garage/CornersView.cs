/*
 * Fills the corners tab from a TrackModel: each entry in CornerTimings becomes a display row with
 * direction, span as lap percent, your, best and optimal times, and a colour-coded delta. A footer
 * sums the time lost across all corners. A model without data or corner timings clears the rows
 * and shows the empty note.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IracingTelemetry.Models;
using IracingTelemetry.Services;

namespace IracingTelemetry.Garage;

/// <summary>
/// Вкладка «Повороты»: куда *конкретно* теряется время. По каждому повороту — твоё
/// время, лучшее и оптимальное; Delta — сколько можно вернуть в этом повороте.
/// </summary>
public partial class CornersView : UserControl
{
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromRgb(r, g, b));
        br.Freeze();
        return br;
    }

    private static readonly Brush Brake = Frozen(230, 70, 80);
    private static readonly Brush Personal = Frozen(53, 209, 126);
    private static readonly Brush Slower = Frozen(242, 197, 78);

    public CornersView()
    {
        InitializeComponent();
    }

    public void SetModel(TrackModel model)
    {
        // With no data the rows and total are cleared so that a previous track's figures do not
        // remain on screen.
        var empty = !model.HasData || model.CornerTimings.Count == 0;
        EmptyNote.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (empty)
        {
            Rows.ItemsSource = null;
            TotalText.Text = "";
            return;
        }

        Rows.ItemsSource = model.CornerTimings.Select(t => new
        {
            t.Corner.Number,
            Title = $"{(t.Corner.Left ? "Левый" : "Правый")} · " +
                    $"{t.Corner.StartPct * 100:0}–{t.Corner.EndPct * 100:0}%",
            You = $"{t.YourTime:0.000}",
            Best = $"{t.BestTime:0.000}",
            Optimal = $"{t.OptimalTime:0.000}",
            Delta = t.Delta > 0.001 ? $"+{t.Delta:0.000}" : "0.000",
            DeltaBrush = DeltaColor(t.Delta),
        }).ToList();

        // Negative deltas count as zero; deltas of 0.2, -0.1 and 0.05 total 0.250 s.
        var total = model.CornerTimings.Sum(t => System.Math.Max(0, t.Delta));
        TotalText.Text = $"суммарная потеря в поворотах: +{total:0.000} с";
    }

    private static Brush DeltaColor(double delta)
    {
        // Thresholds are in seconds: a delta of 0.15 is red, 0.05 is yellow, and 0.02 or less is
        // green.
        if (delta > 0.10) return Brake;
        if (delta > 0.02) return Slower;
        return Personal;
    }
}
