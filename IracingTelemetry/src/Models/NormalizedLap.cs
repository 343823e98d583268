namespace IracingTelemetry.Models;

/// <summary>
/// Lap telemetry re-sampled by <c>LapDistPct</c> – always comparable, regardless of sample rate.
/// Bin index = floor(LapDistPct * 1000). So a reference lap can be looked up by the LapDistPct of any sample.
///
/// All actual pedal/speed data lives here.
/// </summary>
public sealed class NormalizedLap
{
    public const int BinCount = 1000;

    public double LapTime { get; private set; }
    public string Track { get; private set; } = "";
    public string Car { get; private set; } = "";

    // Per-bin values at LapDistPct = index/1000
    public double[] TimeAtPct { get; } = new double[BinCount];   // seconds since the lap's first sample
    public float[] Speed { get; } = new float[BinCount];
    public float[] Throttle { get; } = new float[BinCount];
    public float[] Brake { get; } = new float[BinCount];
    public int[] Gear { get; } = new int[BinCount];
    public float[] Steering { get; } = new float[BinCount];

    /// <summary>Linear-interpolate raw samples into the 1000 fixed LapDistPct bins.</summary>
    public static NormalizedLap FromLap(LapData lap)
    {
        var r = new NormalizedLap { LapTime = lap.LapTime, Track = lap.Track, Car = lap.Car };
        var src = lap.Samples;
        // With fewer than two samples nothing can be interpolated, so every bin stays zero.
        if (src.Count < 2) return r;

        var t0 = src[0].SessionTime;
        int i = 0;
        for (int bin = 0; bin < BinCount; bin++)
        {
            float target = bin / (float)BinCount;
            while (i < src.Count - 2 && src[i + 1].LapDistPct < target) i++;

            var s0 = src[i];
            var s1 = src[Math.Min(i + 1, src.Count - 1)];
            float span = s1.LapDistPct - s0.LapDistPct;
            // A near-zero span, such as duplicate positions, takes the first sample instead of
            // dividing by almost zero.
            float t = span > 1e-6f ? (target - s0.LapDistPct) / span : 0;
            // Clamping holds each value inside its two samples, so bins before the first sample
            // copy it rather than extrapolate.
            t = Math.Clamp(t, 0, 1);

            r.TimeAtPct[bin] = Lerp(s0.SessionTime - t0, s1.SessionTime - t0, t);
            r.Speed[bin] = Lerp(s0.Speed, s1.Speed, t);
            r.Throttle[bin] = Lerp(s0.Throttle, s1.Throttle, t);
            r.Brake[bin] = Lerp(s0.Brake, s1.Brake, t);
            r.Steering[bin] = Lerp(s0.SteeringAngle, s1.SteeringAngle, t);
            // Gear cannot be blended, so the nearer sample's gear is used.
            r.Gear[bin] = t < 0.5f ? s0.Gear : s1.Gear;
        }

        return r;
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    private static double Lerp(double a, double b, float t) => a + (b - a) * t;

    public static int BinFor(float lapDistPct) =>
        Math.Clamp((int)(lapDistPct * BinCount), 0, BinCount - 1);
}
