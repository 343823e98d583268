using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

/// <summary>Источник живой телеметрии симулятора (iRacing или Le Mans Ultimate).
/// События приходят из фонового потока источника.</summary>
public interface ITelemetrySource : IDisposable
{
    bool IsConnected { get; }
    string TrackName { get; }
    string TrackDisplayName { get; }
    string CarName { get; }
    bool IsPractice { get; }
    RaceFlags Flags { get; }
    int IncidentLimit { get; }

    event Action<TelemetrySample>? SampleReceived;
    event Action? Connected;
    event Action? Disconnected;
    event Action? SessionInfoUpdated;
    event Action<GridSnapshot>? GridUpdated;

    void Start();
    void Stop();
}
