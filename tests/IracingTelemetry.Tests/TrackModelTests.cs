/*
 * Checks TrackModel.Build on synthetic laps. Corners are found from the steering trace of the best
 * lap and then timed on every lap. The newest lap gives YourTime, the fastest valid lap gives
 * BestTime and the per-corner minimum gives OptimalTime. Invalid laps are ignored even when
 * faster.
 */
using IracingTelemetry.Models;
using IracingTelemetry.Services;
using Xunit;

namespace IracingTelemetry.Tests;

/// <summary>Повороты по рулю лучшего круга и время в них по кругам.</summary>
public class TrackModelTests
{
    /// <summary>Левый поворот 20–30%, правый 60–70%; время в повороте растягивается на extra секунд.</summary>
    private static LapData Lap(double lapTime, DateTime when, double extraLeft, double extraRight)
    {
        // Positive steering marks the left corner and negative steering the right one.
        var lap = TestSupport.Lap(lapTime, steer: p => p is >= 0.2f and < 0.3f ? 0.4f : p is >= 0.6f and < 0.7f ? -0.5f : 0f);
        lap.RecordedAt = when;
        for (int i = 0; i < lap.Samples.Count; i++)
        {
            var s = lap.Samples[i];
            // Inside a corner the extra time grows in proportion, and after the corner the full
            // extra is added. For example, extra 0.4 at 25% adds 0.2.
            double add = Stretch(s.LapDistPct, 0.2f, 0.3f, extraLeft) + Stretch(s.LapDistPct, 0.6f, 0.7f, extraRight);
            lap.Samples[i] = s with { SessionTime = s.SessionTime + add };
        }
        // Recomputing LapTime ranks the valid laps as 100.3 s (best), 100.4 s and 101.1 s
        // (newest).
        lap.LapTime = lap.Samples[^1].SessionTime - lap.Samples[0].SessionTime;
        return lap;
    }

    private static double Stretch(float p, float a, float b, double extra) => p < a ? 0 : p >= b ? extra : extra * (p - a) / (b - a);

    [Fact]
    public void CornersFromSteering_TimesFromTheRightLaps()
    {
        var day = new DateTime(2026, 5, 1);
        var best = Lap(100, day, 0, 0.3);          // лучший круг, но теряет в правом
        var fastRight = Lap(100, day.AddMinutes(5), 0.4, 0); // быстрее всех в правом
        var newest = Lap(100, day.AddMinutes(10), 0.8, 0.3);      // последний
        // Negative extras would make this lap the fastest everywhere, so an invalid lap must not
        // feed any timing.
        var invalid = Lap(90, day.AddMinutes(20), -5, -5);
        invalid.IsValid = false;

        var m = TrackModel.Build(new[] { best, fastRight, newest, invalid });
        Assert.True(m.HasData);
        Assert.Equal(2, m.CornerTimings.Count);
        var (left, right) = (m.CornerTimings[0], m.CornerTimings[1]);
        Assert.Equal((1, true), (left.Corner.Number, left.Corner.Left));
        Assert.Equal((2, false), (right.Corner.Number, right.Corner.Left));
        Assert.Equal(0.2f, left.Corner.StartPct, 2);
        Assert.Equal(0.3f, left.Corner.EndPct, 2);
        Assert.Equal(0.6f, right.Corner.StartPct, 2);

        // Each corner covers 10% of pct, and pct spans 0.999 of the 100 s lap, so the base corner
        // time is 10 / 0.999 ≈ 10.01 s.
        double baseTime = 10.0 / 0.999; // 10% круга 100 с
        Assert.Equal(baseTime + 0.8, left.YourTime, 0.15);
        Assert.Equal(baseTime, left.BestTime, 0.15);
        Assert.Equal(baseTime, left.OptimalTime, 0.15);
        Assert.Equal(0.8, left.Delta, 0.05);
        // On the right corner the newest and best laps both take base + 0.3 s, yet the delta is
        // 0.3. The delta is therefore measured against the optimal time, not the best lap.
        Assert.Equal(baseTime + 0.3, right.BestTime, 0.15);
        Assert.Equal(baseTime, right.OptimalTime, 0.15);
        Assert.Equal(0.3, right.Delta, 0.05);
    }

    [Fact]
    public void NoSteeringGivesNoCorners_NoValidLapsNoData()
    {
        var m = TrackModel.Build(new[] { TestSupport.Lap(100) });
        // A valid lap with zero steering still counts as data but yields no corners.
        Assert.True(m.HasData);
        Assert.Empty(m.CornerTimings);
        var inv = TestSupport.Lap(100);
        inv.IsValid = false;
        Assert.False(TrackModel.Build(new[] { inv }).HasData);
    }
}
