/*
 * Checks lap analysis on small synthetic laps from TestSupport.Lap and on generated demo laps. It
 * covers resampling onto fixed bins of lap position, live and per-segment time delta to a
 * reference, braking zone detection, JSON save and load with lap-time text, each rejection reason
 * of lap validation, and garage statistics with session grouping. Expected values are worked from
 * the sample times and positions these laps hold, so changing TestSupport.Lap or DemoLaps changes
 * them.
 */
using IracingTelemetry.Models;
using IracingTelemetry.Services;
using IracingTelemetry.Validation;
using Xunit;

namespace IracingTelemetry.Tests;

/// <summary>Круги и их разбор: нормализация, дельта, зоны торможения, гараж, проверка круга.</summary>
public class LapAnalysisTests
{
    [Fact]
    public void NormalizedLap_InterpolatesBetweenSamples()
    {
        var lap = new LapData { LapTime = 10 };
        // Two samples 10 s apart running from position 0 to 1, so each bin is a straight-line
        // blend of the two.
        lap.Samples.Add(new TelemetrySample { SessionTime = 5, LapDistPct = 0f, Speed = 10, Gear = 2 });
        lap.Samples.Add(new TelemetrySample { SessionTime = 15, LapDistPct = 1f, Speed = 30, Gear = 3 });
        var n = NormalizedLap.FromLap(lap);
        // Times count from the first sample, not from SessionTime 5: bin 250 gives 2.5 s, and
        // speed halfway between 10 and 30 gives 20.
        Assert.Equal(2.5, n.TimeAtPct[250], 6);  // время от первого сэмпла
        Assert.Equal(20f, n.Speed[500], 3);
        // Gear is not blended: bin 400 keeps gear 2 and bin 600 already has gear 3.
        Assert.Equal(2, n.Gear[400]);
        Assert.Equal(3, n.Gear[600]);
        // A position past the end falls into the last bin, 999.
        Assert.Equal(999, NormalizedLap.BinFor(1.5f));
    }

    [Fact]
    public void DeltaCalculator_LiveDeltaRestartsOnNewLap_AndBreakdown()
    {
        var calc = new DeltaCalculator();
        // With no reference set, no delta is given.
        Assert.Null(calc.ComputeLiveDelta(new TelemetrySample()));
        var reference = NormalizedLap.FromLap(TestSupport.Lap(100));
        calc.SetReference(reference);
        Assert.Equal(100, calc.ReferenceLapTime, 6);

        // This first sample starts the lap clock at 1000 s.
        calc.ComputeLiveDelta(new TelemetrySample { SessionTime = 1000, LapDistPct = 0f });
        // на середине круга через 52 с — на 2 с медленнее эталона
        Assert.Equal(2.0, calc.ComputeLiveDelta(new TelemetrySample { SessionTime = 1052, LapDistPct = 0.4995f })!.Value, 0.1);
        calc.ComputeLiveDelta(new TelemetrySample { SessionTime = 1100, LapDistPct = 0.95f });
        // пересечение линии: часы круга стартуют заново
        Assert.Equal(0.0, calc.ComputeLiveDelta(new TelemetrySample { SessionTime = 1110, LapDistPct = 0.0f })!.Value, 3);

        // второй круг теряет 1 с только на участке 50–55%
        var slow = TestSupport.Lap(100);
        for (int i = 0; i < slow.Samples.Count; i++)
        {
            var s = slow.Samples[i];
            // Extra time rises linearly from 0 to 1 s across 50–55% and then stays at 1 s, so at
            // 52.5% it is 0.5 s.
            double extra = s.LapDistPct < 0.5f ? 0 : s.LapDistPct < 0.55f ? (s.LapDistPct - 0.5f) / 0.05f : 1;
            slow.Samples[i] = s with { SessionTime = s.SessionTime + extra };
        }
        var seg = DeltaCalculator.SegmentBreakdown(NormalizedLap.FromLap(slow), reference);
        // Twenty segments of 5% each; the first entry is segment 10, covering 50–55% with the full
        // 1 s loss, so the largest loss is listed first.
        Assert.Equal(20, seg.Count);
        Assert.Equal(10, seg[0].Index);
        Assert.Equal(1.0, seg[0].DeltaSeconds, 0.05);
        var curve = DeltaCalculator.DeltaCurve(NormalizedLap.FromLap(slow), reference);
        Assert.Equal(0.0, curve[400], 3);
        Assert.Equal(1.0, curve[700], 0.01);
    }

    [Fact]
    public void BrakingReference_FindsZones_AndNextPointWrapsAroundLap()
    {
        // A brake of 0.9 over 20–25% and a short blip over 70–70.2%.
        var lap = TestSupport.Lap(100, brake: p => p is >= 0.2f and < 0.25f ? 0.9f : p is >= 0.7f and < 0.702f ? 0.9f : 0f);
        var r = BrakingReference.Build(lap);
        var z = Assert.Single(r.Zones); // короткая зона у 70% отброшена как шум
        Assert.Equal(0.2f, z.StartPct, 2);
        Assert.Equal(0.9f, z.PeakBrake, 3);
        Assert.True(r.InBrakingZone(0.22f));
        Assert.False(r.InBrakingZone(0.5f));
        var next = r.NextBrakingPoint(0.9f)!.Value;
        // From 90% the next zone is at 20% on the next lap, 30% of the track ahead, with 10 m
        // tolerance.
        Assert.Equal(0.3 * r.TrackLength, next.Distance, 10.0);
        // A lap without braking has no next braking point.
        Assert.Null(BrakingReference.Build(TestSupport.Lap(100)).NextBrakingPoint(0.5f));
    }

    [Fact]
    public void LapData_SaveLoadRoundTrip_AndFormat()
    {
        var lap = TestSupport.Lap(92.3456);
        var path = Path.Combine(TestSupport.TempDir(), "a", "lap.json");
        lap.Save(path);
        var back = LapData.Load(path);
        Assert.Equal(lap.Samples.Count, back.Samples.Count);
        Assert.Equal(lap.Samples[7].LapDistPct, back.Samples[7].LapDistPct);
        Assert.Equal(92.3456, back.LapTime, 6);
        Assert.True(back.CoversFullLap);
        // 92.3456 s is rounded to milliseconds as 1:32.346, while zero and NaN give the
        // placeholder.
        Assert.Equal("1:32.346", LapData.FormatLapTime(92.3456));
        Assert.Equal("--:--.---", LapData.FormatLapTime(0));
        Assert.Equal("--:--.---", LapData.FormatLapTime(double.NaN));
    }

    [Fact]
    public void LapValidation_EachCheck()
    {
        // Each block below breaks one rule, and the reason is matched by a Russian substring of
        // its message.
        Assert.True(LapValidation.Validate(TestSupport.Lap(100)).Ok);

        Assert.Contains("мало сэмплов", LapValidation.Validate(TestSupport.Lap(100, n: 50)).Reason);

        var partial = TestSupport.Lap(100);
        partial.Samples.RemoveRange(0, 50);
        Assert.Contains("не полный круг", LapValidation.Validate(partial).Reason);

        var flat = TestSupport.Lap(100);
        for (int i = 0; i < flat.Samples.Count; i++) flat.Samples[i] = flat.Samples[i] with { SessionTime = 5 };
        Assert.Contains("неположительная", LapValidation.Validate(flat).Reason);

        var claimed = TestSupport.Lap(100);
        claimed.LapTime = 99;
        Assert.Contains("время не сходится", LapValidation.Validate(claimed).Reason);

        var back = TestSupport.Lap(100);
        back.Samples[10] = back.Samples[10] with { SessionTime = 0 };
        Assert.Contains("откат", LapValidation.Validate(back).Reason);

        var gap = TestSupport.Lap(100, n: 150);
        // From sample 75 on, 0.6 s is added, which widens one step; the last sample stays put, so
        // the total still matches the claimed 100 s and its step stays forward because the spacing
        // is over 0.6 s.
        for (int i = 75; i < gap.Samples.Count - 1; i++) gap.Samples[i] = gap.Samples[i] with { SessionTime = gap.Samples[i].SessionTime + 0.6 };
        Assert.Contains("разрыв", LapValidation.Validate(gap).Reason);

        var jumpy = TestSupport.Lap(100);
        // Every twentieth sample is pulled back to 1% of the lap, so the position goes backwards.
        for (int i = 20; i <= 120; i += 20) jumpy.Samples[i] = jumpy.Samples[i] with { LapDistPct = 0.01f };
        Assert.Contains("немонотонная", LapValidation.Validate(jumpy).Reason);

        // A 100 s lap checked against a threshold of 101 is rejected with the threshold reason.
        Assert.Contains("порога", LapValidation.Validate(TestSupport.Lap(100), 101).Reason);
    }

    [Fact]
    public void GarageStats_OnDemoLaps()
    {
        var laps = DemoLaps.Generate();
        var st = GarageStats.Compute(laps);
        var valid = laps.Where(l => l.IsValid).ToList();
        Assert.True(st.HasData);
        // LapCount counts every lap, while the best lap and the histogram use only valid laps.
        Assert.Equal(laps.Count, st.LapCount);
        Assert.Equal(valid.Min(l => l.LapTime), st.BestLap, 6);
        Assert.True(st.TheoreticalLap <= st.BestLap);
        Assert.Equal(st.BestLap - st.TheoreticalLap, st.Potential, 6);
        Assert.Equal(valid.Count, st.Histogram.Sum(b => b.Count));
        Assert.InRange(st.CornerLosses.Count, 1, 5);
        // Corner losses are sorted from largest to smallest.
        Assert.True(st.CornerLosses.Zip(st.CornerLosses.Skip(1)).All(p => p.First.LossSeconds >= p.Second.LossSeconds));
        Assert.True(st.MonthDelta < 0); // сессия 34 дня назад медленнее
        Assert.False(GarageStats.Compute(Array.Empty<LapData>()).HasData);

        var sessions = GarageStats.BuildSessions(laps);
        Assert.Equal(4, sessions.Count);
        // Demo laps fall into four sessions of 5, 7, 5 and 6 laps, and the session holding the
        // overall best lap is marked Record.
        Assert.Equal(new[] { 5, 7, 5, 6 }, sessions.Select(s => s.Laps));
        Assert.Equal(SessionResultKind.Record, sessions.Single(s => Math.Abs(s.Best - st.BestLap) < 0.001).ResultKind);
        // The second argument limits the result to two sessions.
        Assert.Equal(2, GarageStats.BuildSessions(laps, 2).Count);
    }
}
