namespace IracingTelemetry.Models;

/// <summary>
/// A stretch of the reference lap where the brake is applied,
/// given as fractions of the lap (LapDistPct).
/// </summary>
public readonly record struct BrakingZone(float StartPct, float EndPct, float PeakBrake)
{
    public float StartMeters(float trackLength) => StartPct * trackLength;
}

/// <summary>
/// Extracts braking zones from a reference lap. Pro-driver "brake markers".
/// </summary>
public sealed class BrakingReference
{
    private const float BrakeThreshold = 0.08f;
    private const int MinZoneBins = 6; // ~0.6% of lap – filter noise

    private readonly NormalizedLap _reference;

    public IReadOnlyList<BrakingZone> Zones { get; }
    public float TrackLength { get; }

    private BrakingReference(NormalizedLap reference, float trackLength, List<BrakingZone> zones)
    {
        _reference = reference;
        TrackLength = trackLength;
        Zones = zones;
    }

    public static BrakingReference Build(LapData lap)
    {
        var reference = NormalizedLap.FromLap(lap);

        // estimate track length from the lap itself
        float len = 0;
        foreach (var s in lap.Samples)
            if (s.LapDist > len) len = s.LapDist;
        // A maximum LapDist under 100 m is treated as unusable and 5000 m is assumed instead, so
        // meter distances are then estimates.
        if (len < 100) len = 5000; // fallback guess

        var zones = new List<BrakingZone>();
        int i = 0;
        // Scans the 1000 bins once; each run of brake at or above 0.08 becomes one zone, and runs
        // shorter than six bins are dropped.
        while (i < NormalizedLap.BinCount)
        {
            if (reference.Brake[i] < BrakeThreshold) { i++; continue; }

            int start = i;
            float peak = 0;
            // A zone still braking at bin 999 is closed at 1.0 and is not joined to a zone
            // starting at bin 0.
            while (i < NormalizedLap.BinCount && reference.Brake[i] >= BrakeThreshold)
            {
                peak = Math.Max(peak, reference.Brake[i]);
                i++;
            }
            if (i - start >= MinZoneBins)
                zones.Add(new BrakingZone(start / (float)NormalizedLap.BinCount, i / (float)NormalizedLap.BinCount, peak));
        }

        return new BrakingReference(reference, len, zones);
    }

    /// <summary>Required throttle/brake at this position from the reference lap.</summary>
    public float RequiredBrake(float lapDistPct) => _reference.Brake[NormalizedLap.BinFor(lapDistPct)];
    public float RequiredThrottle(float lapDistPct) => _reference.Throttle[NormalizedLap.BinFor(lapDistPct)];

    public bool InBrakingZone(float lapDistPct)
    {
        foreach (var z in Zones)
            if (lapDistPct >= z.StartPct && lapDistPct < z.EndPct) return true;
        return false;
    }

    /// <summary>Distance (in meters, measured from current position) to the next braking point.</summary>
    public (BrakingZone Zone, float Distance)? NextBrakingPoint(float lapDistPct)
    {
        // With no zones there is no next point, so callers get null rather than a zone.
        if (Zones.Count == 0) return null;
        float best = float.MaxValue;
        var bestZone = Zones[0];
        foreach (var z in Zones)
        {
            var d = z.StartPct - lapDistPct;
            // Zones behind the car count from the next lap: at 0.9 a zone starting at 0.1 is 0.2
            // of a lap away.
            if (d < 0) d += 1f; // wraps around lap
            // Strict comparison keeps the first zone in list order when two are equally far.
            if (d < best) { best = d; bestZone = z; }
        }
        return (bestZone, best * TrackLength);
    }

    public float? MetersToNextBrakingPoint(float lapDistPct) =>
        NextBrakingPoint(lapDistPct) is { } r ? r.Distance : null;
}
