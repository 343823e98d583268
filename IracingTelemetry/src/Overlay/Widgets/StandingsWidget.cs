/*
 * Shows up to 16 standings rows with gap to leader, lap and last, best and optimal lap times. When
 * there are more cars than rows and the player's car sits below the first 15, SelectVisible picks
 * the top three, then a window around the player's car. Update fills rows in that order and
 * inserts an ellipsis row after slot gapAfter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using IracingTelemetry.Models;

namespace IracingTelemetry.Overlay.Widgets;

public sealed class StandingsWidget : GridTableWidget
{
    private const int MaxRows = 16;
    private const int LeaderRows = 3;

    protected override int Slots => MaxRows;
    protected override bool ShowTimingColumns => true;
    protected override double NaturalTableWidth => 548;
    protected override Point DefaultPosition => new(40, 40);

    public StandingsWidget() : base("STANDINGS")
    {
        WidgetId = "standings";
        DisplayName = "Standings (общий зачёт)";
    }

    public void Update(GridSnapshot grid)
    {
        var all = grid.Standings;
        if (all.Count == 0) { HideFrom(0); return; }

        var show = SelectVisible(all, out int gapAfter);

        int slot = 0;
        foreach (int idx in show)
        {
            var c = all[idx];
            // Falls back to list index + 1 when Position is not positive.
            string pos = c.Position > 0 ? c.Position.ToString() : (idx + 1).ToString();
            string gapText = FormatGapToLeader(c, all);

            Fill(slot, c, (slot & 1) == 1, pos,
                gapText, TextMuted,
                c.Lap > 0 ? "L" + c.Lap : "—",
                FormatLapTime(c.LastLapTime),
                FormatLapTime(c.BestLapTime),
                FormatLapTime(c.OptimalLapTime));
            slot++;

            // gapAfter is 2 when leaders are split off, so the ellipsis takes slot 3 right after
            // the third leader.
            if (gapAfter == slot - 1 && slot < Slots)
            {
                FillEllipsis(slot);
                slot++;
            }
        }

        HideFrom(slot);
    }

    private static string FormatLapTime(float seconds)
    {
        if (!float.IsFinite(seconds) || seconds <= 0f) return "—";
        // For example, 95.432 gives m = 1 and s = 35.432, shown as "1:35.432".
        int m = (int)(seconds / 60f);
        double s = seconds - m * 60;
        return $"{m}:{s:00.000}";
    }

    private static string FormatGapToLeader(GridCar car, IReadOnlyList<GridCar> all)
    {
        if (car.Position == 1) return "LEAD";
        var leader = all.FirstOrDefault(c => c.Position == 1);
        if (leader is null) return "—";

        // A car laps behind shows "-nL", and a car on more laps than the leader shows a dash.
        if (car.Lap != leader.Lap)
            return car.Lap > leader.Lap ? "—" : $"-{leader.Lap - car.Lap}L";

        // EstTime grows along the lap, so on the same lap the leader, further round, has the
        // larger one.
        float deltaEst = leader.EstTime - car.EstTime;
        return float.IsFinite(deltaEst) && deltaEst > 0 ? $"+{deltaEst:0.0}" : "—";
    }

    private List<int> SelectVisible(IReadOnlyList<GridCar> all, out int gapAfter)
    {
        gapAfter = -1;
        var show = new List<int>();

        if (all.Count <= Slots)
        {
            for (int i = 0; i < all.Count; i++) show.Add(i);
            return show;
        }

        int selfIdx = -1;
        for (int i = 0; i < all.Count; i++) { if (all[i].IsSelf) { selfIdx = i; break; } }

        // If the player's car is not found, or sits at index 14 or lower, the plain top 16 rows
        // already include it.
        if (selfIdx < 0 || selfIdx < Slots - 1)
        {
            for (int i = 0; i < Slots; i++) show.Add(i);
            return show;
        }

        for (int i = 0; i < LeaderRows; i++) show.Add(i);
        gapAfter = LeaderRows - 1;

        // 16 - 3 leaders - 1 ellipsis leaves 12 rows around the player's car.
        int window = Slots - LeaderRows - 1;
        int start = selfIdx - window / 2;
        // Clamped so the window starts after the leaders and does not run past the end. For
        // example, with 40 cars and the player at 30, start is 24 (rows 24..35). At 38, start 32
        // clamps to 28 (rows 28..39).
        start = Math.Max(LeaderRows, Math.Min(start, all.Count - window));
        for (int i = start; i < start + window && i < all.Count; i++) show.Add(i);

        return show;
    }
}
