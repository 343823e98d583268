/*
 * Turns lap data into display-ready text, brushes and list items for the Garage page. Load is the
 * entry point. It asks GarageStats for summary figures on the track and car laps and formats them.
 * It then converts corner losses and recent sessions into CornerLossItem and SessionItem rows and
 * raises PropertyChanged for each output so bindings refresh. Only the name and data-flag
 * properties notify through Set; the rest are plain properties that rely on the notifications at
 * the end of Load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using IracingTelemetry.Models;
using IracingTelemetry.Services;

namespace IracingTelemetry.Garage;

/// <summary>
/// One formatted row of the corner-loss chart; BuildLossItems gives the bar and the value the same
/// brush.
/// </summary>
public sealed class CornerLossItem
{
    public string Label { get; init; } = "";
    public string ValueText { get; init; } = "";      // "+0.230"
    public double BarFraction { get; init; }          // 0..1 от max
    public Brush BarBrush { get; init; } = Brushes.Gray;
    public Brush ValueBrush { get; init; } = Brushes.Gray;
}

/// <summary>
/// One formatted row of the session list, with its brushes chosen from the result kind in
/// BuildSessionItems.
/// </summary>
public sealed class SessionItem
{
    public string DateText { get; init; } = "";
    public string Track { get; init; } = "";
    public string Car { get; init; } = "";
    public string LapsText { get; init; } = "";
    public string BestText { get; init; } = "";
    public string AvgText { get; init; } = "";
    public string StabilityText { get; init; } = "";
    public string Result { get; init; } = "";
    public Brush ResultBrush { get; init; } = Brushes.Gray;
    public Brush ResultBg { get; init; } = Brushes.Transparent;
    public Brush BestBrush { get; init; } = Brushes.White;
}

/// <summary>Состояние страницы Гаража. Содержит сводку по связке трассы и
/// машины, потери по поворотам и список последних сессий.</summary>
public sealed class GarageViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Frozen brushes are immutable and can be shared by all rows, and the optional alpha gives the
    /// translucent background variants.
    /// </summary>
    private static SolidColorBrush Frozen(byte r, byte g, byte b, byte a = 255)
    { var br = new SolidColorBrush(Color.FromArgb(a, r, g, b)); br.Freeze(); return br; }
    private static readonly Brush Personal = Frozen(0x35, 0xD1, 0x7E);
    private static readonly Brush Excess = Frozen(0xFF, 0x8A, 0x3D);
    private static readonly Brush Brake = Frozen(0xE6, 0x46, 0x50);
    private static readonly Brush Slower = Frozen(0xF2, 0xC5, 0x4E);
    private static readonly Brush Fastest = Frozen(0xB1, 0x4C, 0xFF);
    private static readonly Brush Text = Frozen(0xE6, 0xE9, 0xEE);
    private static readonly Brush Faint = Frozen(0x5A, 0x62, 0x6D);
    private static readonly Brush ExcessBg = Frozen(0xFF, 0x8A, 0x3D, 0x28);
    private static readonly Brush PersonalBg = Frozen(0x35, 0xD1, 0x7E, 0x28);
    private static readonly Brush FastestBg = Frozen(0xB1, 0x4C, 0xFF, 0x28);
    private static readonly Brush BrakeBg = Frozen(0xE6, 0x46, 0x50, 0x28);
    private static readonly Brush RaisedBg = Frozen(0x17, 0x1B, 0x21);

    public GarageStats Stats { get; private set; } = GarageStats.Empty;

    private string _trackName = "—", _carName = "—";
    private string _seasonName = "2026 S3";
    public string TrackName
    {
        get => _trackName;
        private set => Set(ref _trackName, value);
    }

    public string CarName
    {
        get => _carName;
        private set => Set(ref _carName, value);
    }

    public string SeasonName
    {
        get => _seasonName;
        private set => Set(ref _seasonName, value);
    }

    private bool _hasData;
    public bool HasData { get => _hasData; private set => Set(ref _hasData, value); }
    /// <summary>
    /// It is derived from _hasData and has no setter of its own, so Load raises its change
    /// notification by hand.
    /// </summary>
    public bool NoData => !_hasData;

    public string BestLapText { get; private set; } = "—";
    public string BestLapSub { get; private set; } = "нет данных";
    public string TheoreticalText { get; private set; } = "—";
    public string PotentialText { get; private set; } = "—";
    public string StabilityText { get; private set; } = "—";
    public string StabilitySub { get; private set; } = "";
    public string MonthDeltaText { get; private set; } = "—";
    public Brush MonthDeltaBrush { get; private set; } = Faint;
    public IReadOnlyList<CornerLossItem> CornerLosses { get; private set; }
        = Array.Empty<CornerLossItem>();
    public IReadOnlyList<SessionItem> Sessions { get; private set; }
        = Array.Empty<SessionItem>();
    public string TopLossInsight { get; private set; } = "";

    public void Load(IReadOnlyList<LapData> trackCarLaps, IReadOnlyList<LapData> allLaps,
                     string trackDisplay, string car)
    {
        Stats = GarageStats.Compute(trackCarLaps);
        // Null names leave the previous text in place. HasData goes through Set, so it notifies
        // only when its value actually changes.
        if (trackDisplay != null) TrackName = trackDisplay;
        if (car != null) CarName = car;
        HasData = Stats.HasData;
        Notify(nameof(NoData));
        if (Stats.HasData)
        {
            BestLapText = LapData.FormatLapTime(Stats.BestLap);
            BestLapSub = $"на этой связке · {Stats.LapCount} кругов";
            TheoreticalText = LapData.FormatLapTime(Stats.TheoreticalLap);
            // The sign is added by hand because the 0.000 format prints none for positive values,
            // so a Potential of 0.2 shows +0.200.
            PotentialText = $"+{Stats.Potential:0.000}";
            // Math.Round rounds halves to even by default, so a stability of 0.625 shows 62%.
            StabilityText = $"{Math.Round(Stats.Stability * 100)}%";
            StabilitySub = "кругов в пределах +1.0 с";
            // Deltas within ±0.001 count as no change: -0.25 shows -0.25 with the Personal brush,
            // 0.31 shows +0.31 with Brake, and 0.0004 shows 0.00 with Faint.
            if (Stats.MonthDelta < -0.001)
            { MonthDeltaText = $"{Stats.MonthDelta:0.00}"; MonthDeltaBrush = Personal; }
            else if (Stats.MonthDelta > 0.001)
            { MonthDeltaText = $"+{Stats.MonthDelta:0.00}"; MonthDeltaBrush = Brake; }
            else { MonthDeltaText = "0.00"; MonthDeltaBrush = Faint; }

            CornerLosses = BuildLossItems(Stats.CornerLosses);
            // The insight names the first entry of Stats.CornerLosses in the order GarageStats
            // returns them, and it stays empty when there are none.
            TopLossInsight = Stats.CornerLosses.Count > 0
                ? $"Больше всего теряешь на «{Stats.CornerLosses[0].Label}» — {Stats.CornerLosses[0].LossSeconds:0.000} с."
                : "";
        }
        // Sessions are rebuilt from all laps whether or not this track and car have data.
        Sessions = BuildSessionItems(
            GarageStats.BuildSessions(allLaps, 12));
        // These properties have no notifying setters, so one notification each is raised after all
        // values are assigned.
        foreach (var k in new[] { nameof(BestLapText), nameof(BestLapSub), nameof(TheoreticalText),
                                   nameof(PotentialText), nameof(StabilityText), nameof(StabilitySub),
                                   nameof(MonthDeltaText), nameof(MonthDeltaBrush),
                                   nameof(CornerLosses), nameof(Sessions),
                                   nameof(TopLossInsight) })
            Notify(k);
    }

    private static List<CornerLossItem> BuildLossItems(IReadOnlyList<CornerLoss> losses)
    {
        var list = new List<CornerLossItem>();
        foreach (var l in losses)
        {
            // Each loss is shown as a share of MaxLoss, with 0 used when MaxLoss is not positive
            // so nothing is divided by zero. With MaxLoss 0.3 and a loss of 0.15 the share is 0.5,
            // which falls in the middle band and gets Excess.
            double frac = l.MaxLoss > 0 ? l.LossSeconds / l.MaxLoss : 0;
            var c = frac > 0.66 ? Brake : frac > 0.33 ? Excess : Slower;
            list.Add(new CornerLossItem
            {
                Label = l.Label,
                ValueText = $"+{l.LossSeconds:0.000}",
                BarFraction = frac,
                BarBrush = c,
                ValueBrush = c,
            });
        }
        return list;
    }

    private List<SessionItem> BuildSessionItems(List<SessionRow> rows)
    {
        var list = new List<SessionItem>();
        foreach (var r in rows)
        {
            Brush resultBrush, resultBg, bestBrush;
            // Record rows use the Fastest set and Progress rows the Personal set. Invalid rows get
            // the Brake label with plain Text for the best time, and any other kind gets Faint on
            // RaisedBg.
            switch (r.ResultKind)
            {
                case SessionResultKind.Record:
                    (resultBrush, resultBg, bestBrush) = (Fastest, FastestBg, Fastest);
                    break;
                case SessionResultKind.Progress:
                    (resultBrush, resultBg, bestBrush) = (Personal, PersonalBg, Personal);
                    break;
                case SessionResultKind.Invalid:
                    (resultBrush, resultBg, bestBrush) = (Brake, BrakeBg, Text);
                    break;
                default:
                    (resultBrush, resultBg, bestBrush) = (Faint, RaisedBg, Text);
                    break;
            }
            list.Add(new SessionItem
            {
                DateText = r.When.ToString("dd.MM HH:mm"),
                Track = r.Track,
                Car = r.Car,
                LapsText = r.Laps.ToString(),
                BestText = r.Best > 0 ? LapData.FormatLapTime(r.Best) : "—",
                AvgText = r.Avg > 0 ? LapData.FormatLapTime(r.Avg) : "—",
                StabilityText = r.Laps > 0 ? $"{Math.Round(r.Stability * 100)}%" : "—",
                Result = r.Result,
                ResultBrush = resultBrush,
                ResultBg = resultBg,
                BestBrush = bestBrush,
            });
        }
        return list;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new(n));
    private void Set<T>(ref T field, T value, [CallerMemberName] string? n = null)
    {
        // Equal values return early, so setting the same value raises no event; the property name
        // comes from CallerMemberName.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value; Notify(n);
    }
}
