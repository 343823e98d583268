/*
 * Holds one recorded lap's metadata and raw samples, stores it as compact JSON through
 * System.Text.Json, and derives display text; Save creates any missing parent directory before
 * writing, Load reads with the same options, and the JsonIgnore properties are computed from
 * stored fields instead of being written.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IracingTelemetry.Models;

/// <summary>Raw per-tick lap telemetry (100 Hz).</summary>
public sealed class LapData
{
    public int LapNumber { get; set; }
    public double LapTime { get; set; }
    public string Track { get; set; } = "unknown-track";
    public string TrackDisplayName { get; set; } = "Unknown Track";
    public string Car { get; set; } = "unknown-car";
    public DateTime RecordedAt { get; set; } = DateTime.Now;
    public bool IsValid { get; set; }
    public List<TelemetrySample> Samples { get; set; } = [];

    /// <summary>
    /// True only when there are at least two samples, the first inside the opening 2% of the lap
    /// and the last beyond 98%.
    /// </summary>
    [JsonIgnore]
    public bool CoversFullLap => Samples.Count > 1 &&
        Samples[0].LapDistPct < 0.02f && Samples[^1].LapDistPct > 0.98f;

    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        using var fs = File.Create(path);
        JsonSerializer.Serialize(fs, this, JsonOptions);
    }

    public static LapData Load(string path)
    {
        using var fs = File.OpenRead(path);
        return JsonSerializer.Deserialize<LapData>(fs, JsonOptions)!;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        IncludeFields = true,
    };

    [JsonIgnore]
    public string LapTimeFormatted => FormatLapTime(LapTime);

    /// <summary>Display label: "1:45.678 · Track Name · Date".</summary>
    [JsonIgnore]
    public string Display => $"{LapTimeFormatted} · {TrackDisplayName} · {RecordedAt:MM-dd HH:mm}{(IsValid ? "" : " (inv)")}";

    public static string FormatLapTime(double seconds)
    {
        if (seconds <= 0 || double.IsNaN(seconds)) return "--:--.---";
        // Example: 105.678 gives m = 1 and s = 45.678, printed as 1:45.678; zero, negative or NaN
        // input returns the dashed placeholder instead.
        int m = (int)(seconds / 60);
        double s = seconds - m * 60;
        return $"{m}:{s:00.000}";
    }
}
