/*
 * Checks a recorded lap in a fixed order and returns the first failure found, or Pass: enough
 * samples, full-lap coverage, a positive sample duration that matches the stated lap time, then
 * one pass over neighbouring samples for time reversals, gaps and LapDistPct drops, and finally an
 * optional lower lap-time bound.
 */
using IracingTelemetry.Models;

namespace IracingTelemetry.Validation;

public readonly record struct LapValidationResult(bool Ok, string Reason)
{
    public static LapValidationResult Pass => new(true, "ok");
    public static LapValidationResult Fail(string reason) => new(false, reason);
}

/// <summary>
/// Anti-cheat: reference laps must be genuine, continuous telemetry.
/// </summary>
public static class LapValidation
{
    public const double LapTimeToleranceSec = 0.5;
    public const int MinSamples = 100;
    public const double MaxSampleGapSec = 0.5;
    private const int MaxPctRegressions = 5;

    public static LapValidationResult Validate(LapData lap, double? worldRecordFloorSec = null)
    {
        if (lap.Samples.Count < MinSamples)
            return LapValidationResult.Fail($"мало сэмплов: {lap.Samples.Count} < {MinSamples}");

        if (!lap.CoversFullLap)
            return LapValidationResult.Fail("не полный круг (старт не с линии или не доехал до неё)");

        var t0 = lap.Samples[0].SessionTime;
        var t1 = lap.Samples[^1].SessionTime;
        // Example: samples spanning 90.2 s against a stated LapTime of 90.0 s pass, since the 0.2
        // s difference is within the 0.5 s tolerance; a 90.6 s span would fail.
        var durSamples = t1 - t0;
        if (durSamples <= 0)
            return LapValidationResult.Fail("неположительная длительность по SessionTime");

        if (Math.Abs(durSamples - lap.LapTime) > LapTimeToleranceSec)
            return LapValidationResult.Fail(
                $"время не сходится: заявлено {lap.LapTime:0.000}, по сэмплам {durSamples:0.000}");

        // gaps, monotonic SessionTime, dist
        int regress = 0;
        for (int i = 1; i < lap.Samples.Count; i++)
        {
            var dt = lap.Samples[i].SessionTime - lap.Samples[i - 1].SessionTime;
            if (dt < 0) return LapValidationResult.Fail("откат SessionTime назад (склейка/подделка)");
            if (dt > MaxSampleGapSec)
                return LapValidationResult.Fail($"разрыв в данных {dt:0.00}с (потеря телеметрии)");

            var dd = lap.Samples[i].LapDistPct - lap.Samples[i - 1].LapDistPct;
            // A drop of more than 0.02 counts as a regression, except on the step into the final
            // sample; more than five such drops fail the lap, so a few small backward jumps are
            // tolerated.
            if (dd < -0.02f && i < lap.Samples.Count - 1)
            {
                regress++;
                if (regress > MaxPctRegressions) return LapValidationResult.Fail("немонотонная дистанция по кругу");
            }
        }

        // The floor is applied only when the caller passes one.
        if (worldRecordFloorSec is { } floor && lap.LapTime < floor)
            return LapValidationResult.Fail($"быстрее порога правдоподобия ({lap.LapTime:0.000} < {floor:0.000})");

        return LapValidationResult.Pass;
    }
}
