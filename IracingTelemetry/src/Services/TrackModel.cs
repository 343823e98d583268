using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

/// <summary>Поворот: номер по ходу круга, сторона и границы в долях круга.</summary>
public sealed record Corner(int Number, bool Left, float StartPct, float EndPct);

/// <summary>Время в повороте: твой последний круг, лучший круг, самый быстрый проход среди всех
/// кругов; Delta — сколько можно вернуть (твоё − оптимальное).</summary>
public sealed record CornerTiming(Corner Corner, double YourTime, double BestTime, double OptimalTime)
{
    public double Delta => YourTime - OptimalTime;
}

/// <summary>
/// Повороты трассы по рулю лучшего круга и время в каждом по всем зачётным полным кругам.
/// Поворот — участок, где |руль| ≥ 0.15 рад не меньше 10 бинов; участки ближе 10 бинов сливаются.
/// </summary>
public sealed class TrackModel
{
    private const float SteerThreshold = 0.15f;
    private const int MinBins = 10;

    /// <summary>Есть хотя бы один зачётный полный круг.</summary>
    public bool HasData { get; private init; }
    public IReadOnlyList<CornerTiming> CornerTimings { get; private init; } = Array.Empty<CornerTiming>();

    public static TrackModel Build(IReadOnlyList<LapData> laps)
    {
        var valid = laps.Where(l => l.IsValid && l.LapTime > 0 && l.CoversFullLap).ToList();
        if (valid.Count == 0) return new TrackModel();

        var norm = valid.Select(NormalizedLap.FromLap).ToList();
        var best = norm[valid.IndexOf(valid.OrderBy(l => l.LapTime).First())];
        var yours = norm[valid.IndexOf(valid.OrderByDescending(l => l.RecordedAt).First())];

        var timings = new List<CornerTiming>();
        foreach (var (start, end) in FindCorners(best.Steering))
        {
            float mean = 0;
            for (int b = start; b < end; b++) mean += best.Steering[b];
            var corner = new Corner(timings.Count + 1, mean > 0, start / (float)NormalizedLap.BinCount, end / (float)NormalizedLap.BinCount);
            int last = Math.Min(end, NormalizedLap.BinCount - 1);
            double TimeIn(NormalizedLap n) => n.TimeAtPct[last] - n.TimeAtPct[start];
            timings.Add(new CornerTiming(corner, TimeIn(yours), TimeIn(best), norm.Min(TimeIn)));
        }
        return new TrackModel { HasData = true, CornerTimings = timings };
    }

    /// <summary>Участки [start, end) бинов с рулём выше порога, в порядке круга.</summary>
    private static List<(int Start, int End)> FindCorners(float[] steering)
    {
        var runs = new List<(int Start, int End)>();
        int i = 0;
        while (i < steering.Length)
        {
            if (Math.Abs(steering[i]) < SteerThreshold) { i++; continue; }
            int start = i;
            while (i < steering.Length && Math.Abs(steering[i]) >= SteerThreshold) i++;
            if (runs.Count > 0 && start - runs[^1].End < MinBins) runs[^1] = (runs[^1].Start, i);
            else runs.Add((start, i));
        }
        return runs.Where(r => r.End - r.Start >= MinBins).ToList();
    }
}
