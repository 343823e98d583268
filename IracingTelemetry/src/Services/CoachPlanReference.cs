using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

/// <summary>
/// Строит тот же NormalizedLap и BrakingReference, которыми пользуется HUD —
/// из чистого плана тормозов, без телеметрии. Так подсказки «ТОРМОЗИ» и дельта
/// работают по редактируемому плану.
/// </summary>
public static class CoachPlanReference
{
    /// <summary>
    /// Sample count of the synthetic lap, independent of NormalizedLap.BinCount.
    /// </summary>
    private const int N = 800; // точек на круг

    public static (NormalizedLap Lap, BrakingReference Ref) Build(
        IReadOnlyList<CoachAnnotation> plan, float trackLen, string track, string car)
    {
        // Lengths under 100 m are treated as unknown; timing then scales as if the lap were 5000
        // m.
        if (trackLen < 100f) trackLen = 5000f;   // если длина неизвестна, масштабируем к 5 км

        var samples = new List<TelemetrySample>(N);
        double t = 0;
        for (int i = 0; i < N; i++)
        {
            // Runs from 0 to exactly 1 inclusive, so the first and last samples sit on the
            // start/finish line.
            float u = i / (float)(N - 1);
            var (th, br) = Inputs(u, plan);

            // Full throttle gives 18+55=73, full brake 18-28=-10 clamped to 8; speed stays within
            // 8–90.
            float speed = Math.Clamp(18f + th * 55f - br * 28f, 8f, 90f);
            samples.Add(new TelemetrySample
            {
                SessionTime = t,
                LapDistPct = u,
                LapDist = u * trackLen,
                Throttle = th,
                Brake = br,
                Speed = speed,
                Gear = Math.Clamp((int)(speed / 12f) + 1, 1, 6),
            });
            // Time per step is step length over speed, with a 6 floor guarding against slow steps;
            // e.g. 5000/800=6.25 m at 73 gives about 0.086 s.
            t += (trackLen / N) / Math.Max(6f, speed);
        }

        var lap = new LapData { Track = track, Car = car, LapTime = t, IsValid = true, Samples = samples };
        return (NormalizedLap.FromLap(lap), BrakingReference.Build(lap));
    }

    /// <summary>Что делает водитель в точке u: накат (0,0), тормоз, газ, иначе полный газ.</summary>
    private static (float th, float br) Inputs(float u, IReadOnlyList<CoachAnnotation> plan)
    {
        // Priority is coast, then brake, then throttle, so overlapping zones resolve to the
        // earliest kind in that order.
        foreach (var a in plan)
            if (a.Kind == CoachAnnKind.Coast && InZone(u, a)) return (0f, 0f);
        foreach (var a in plan)
            if (a.Kind == CoachAnnKind.Brake && InZone(u, a)) return (0f, a.ValueAt(u));
        foreach (var a in plan)
            if (a.Kind == CoachAnnKind.Throttle && InZone(u, a)) return (a.ValueAt(u), 0f);
        return (1f, 0f);
    }

    /// <summary>
    /// A zone with StartPct greater than EndPct wraps across the finish line, e.g. 0.95–0.05 covers
    /// both ends.
    /// </summary>
    private static bool InZone(float u, CoachAnnotation a)
        => a.StartPct <= a.EndPct ? u >= a.StartPct && u <= a.EndPct : u >= a.StartPct || u <= a.EndPct;
}
