// STAND-IN for the rF2SharedMemoryNet library (not served by NuGet). The real library reads the
// shared memory of rFactor 2 / Le Mans Ultimate (rFactor2SharedMemoryMapPlugin); the game is the
// host program and isn't here. This stand-in replays a recorded session from the JSON file named
// by the RF2_REPLAY environment variable:
//   { "frames": [ { "scoring": { "ScoringInfo": {...}, "Vehicles": [...] },
//                   "telemetry": { "NumVehicles": 1, "Vehicles": [...] } } ] }
// Each GetTelemetryAsync returns the next frame's telemetry, GetScoringAsync the current frame's
// scoring; past the last frame (or without the file) both return null, as when no game runs.
// Names are plain strings in the file and zero-terminated UTF-8 byte arrays in the structs.
using System.Text.Json;
using Microsoft.Extensions.Logging;
using rF2SharedMemoryNet.RF2Data.Structs;

namespace rF2SharedMemoryNet;

public sealed class RF2MemoryReader : IDisposable
{
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    private readonly List<(Scoring Scoring, Telemetry Telemetry)> _frames = new();
    private int _current = -1;

    public RF2MemoryReader(ILogger? logger, bool enableDebug)
    {
        var path = Environment.GetEnvironmentVariable("RF2_REPLAY");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        foreach (var f in doc.RootElement.GetProperty("frames").EnumerateArray())
            _frames.Add((f.GetProperty("scoring").Deserialize<Scoring>(Options),
                         f.GetProperty("telemetry").Deserialize<Telemetry>(Options)));
        logger?.LogDebug("RF2 replay: {Count} frames", _frames.Count);
    }

    public Task<Scoring?> GetScoringAsync(CancellationToken ct)
    {
        int i = Math.Max(_current, 0);
        return Task.FromResult(i < _frames.Count ? _frames[i].Scoring : (Scoring?)null);
    }

    public Task<Telemetry?> GetTelemetryAsync(CancellationToken ct)
    {
        if (_current < _frames.Count) _current++;
        return Task.FromResult(_current < _frames.Count ? _frames[_current].Telemetry : (Telemetry?)null);
    }

    public void Dispose() => _frames.Clear();
}
