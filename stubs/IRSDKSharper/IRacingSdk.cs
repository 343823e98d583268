// STAND-IN for the IRSDKSharper library (not served by NuGet). The real library reads iRacing's
// shared memory; iRacing is the host program and isn't here. This stand-in replays a recorded
// session from the JSON file named by the IRSDK_REPLAY environment variable:
//   { "sessionInfo": { "WeekendInfo": {...}, "DriverInfo": {...}, "SessionInfo": {...} },
//     "frames": [ { "SessionTime": 1.0, "Lap": 1, "CarIdxLapDistPct": [0.1, 0.2], ... } ] }
// Without the variable (or the file) it never connects, as when the sim isn't running.
// Only the members the program calls exist.
using System.Text.Json;

namespace IRSDKSharper;

public sealed class IRacingSdk
{
    private Thread? _thread;
    private volatile bool _stop;

    public event Action? OnConnected;
    public event Action? OnDisconnected;
    public event Action? OnSessionInfo;
    public event Action? OnTelemetryData;
    public event Action? OnStopped;
    public event Action<Exception>? OnException;
    public event Action<string>? OnDebugLog;

    public bool IsConnected { get; private set; }
    /// <summary>
    /// Both intervals are stored but never read in this stub, whereas IRSDKSharper uses
    /// UpdateInterval to thin out how often OnTelemetryData fires.
    /// </summary>
    public int UpdateInterval { get; set; } = 1;
    public int ConnectionCheckIntervalInMS { get; set; } = 1000;
    public IRacingSdkData Data { get; } = new();

    private readonly bool _loggingEnable;

    public IRacingSdk(bool loggingEnable, bool readYaml, bool pauseReadOnSessionUpdate)
    {
        _loggingEnable = loggingEnable;
    }

    public void Start()
    {
        if (_thread != null) return;
        var path = Environment.GetEnvironmentVariable("IRSDK_REPLAY");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return; // игры нет — не подключаемся
        _stop = false;
        _thread = new Thread(() => Run(path)) { IsBackground = true, Name = "IRSDK replay" };
        _thread.Start();
    }

    public void Stop()
    {
        var t = _thread;
        if (t == null) return;
        _stop = true;
        if (t != Thread.CurrentThread) t.Join();
        _thread = null;
        OnStopped?.Invoke();
    }

    private void Run(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            IsConnected = true;
            OnConnected?.Invoke();
            if (root.TryGetProperty("sessionInfo", out var si))
            {
                Data.SessionInfo = si.Deserialize<IRacingSdkSessionInfo>();
                OnSessionInfo?.Invoke();
            }
            if (root.TryGetProperty("frames", out var frames))
            {
                // Frames are replayed back to back with no pause, unlike iRacing, which delivers
                // telemetry at a fixed 60 frames per second.
                foreach (var frame in frames.EnumerateArray())
                {
                    if (_stop) break;
                    Data.SetFrame(frame);
                    OnTelemetryData?.Invoke();
                }
            }
        }
        catch (Exception ex)
        {
            OnException?.Invoke(ex);
        }
        if (_loggingEnable) OnDebugLog?.Invoke("replay finished");
        if (IsConnected)
        {
            IsConnected = false;
            OnDisconnected?.Invoke();
        }
    }
}

/// <summary>Session info and the channels of the current frame.</summary>
public sealed class IRacingSdkData
{
    public IRacingSdkSessionInfo? SessionInfo { get; internal set; }
    public Dictionary<string, JsonElement> TelemetryDataProperties { get; private set; } = new();

    internal void SetFrame(JsonElement frame)
    {
        var props = new Dictionary<string, JsonElement>();
        foreach (var p in frame.EnumerateObject()) props[p.Name] = p.Value.Clone();
        TelemetryDataProperties = props;
    }

    public double GetDouble(string name, int index = 0) => Value(name, index) switch
    {
        { ValueKind: JsonValueKind.Number } v => v.GetDouble(),
        { ValueKind: JsonValueKind.True } => 1,
        _ => 0,
    };

    public float GetFloat(string name, int index = 0) => (float)GetDouble(name, index);

    /// <summary>Bit fields such as SessionFlags may use the top bit, so they are read as long.</summary>
    public int GetInt(string name, int index = 0) => unchecked((int)(long)GetDouble(name, index));

    public bool GetBool(string name, int index = 0) => GetDouble(name, index) != 0;

    private JsonElement Value(string name, int index)
    {
        if (!TelemetryDataProperties.TryGetValue(name, out var v)) return default;
        if (v.ValueKind != JsonValueKind.Array) return v;
        return index >= 0 && index < v.GetArrayLength() ? v[index] : default;
    }
}

public sealed class IRacingSdkSessionInfo
{
    public WeekendInfoModel? WeekendInfo { get; set; }
    public DriverInfoModel? DriverInfo { get; set; }
    public SessionInfoModel? SessionInfo { get; set; }
}

public sealed class WeekendInfoModel
{
    public string? TrackName { get; set; }
    public string? TrackDisplayName { get; set; }
    public WeekendOptionsModel? WeekendOptions { get; set; }
}

public sealed class WeekendOptionsModel
{
    public string? IncidentLimit { get; set; }
}

public sealed class DriverInfoModel
{
    public int DriverCarIdx { get; set; }
    public List<DriverModel> Drivers { get; set; } = new();
}

public sealed class DriverModel
{
    public int CarIdx { get; set; }
    public string? UserName { get; set; }
    public string? CarNumber { get; set; }
    public string? CarScreenName { get; set; }
    public string? CarScreenNameShort { get; set; }
    public string? CarClassShortName { get; set; }
    public int CarClassID { get; set; }
    public int CarClassColor { get; set; }
    public int IRating { get; set; }
    public float CarClassEstLapTime { get; set; }
    public int LicColor { get; set; }
    public string? LicString { get; set; }
    public int CarIsPaceCar { get; set; }
    public int IsSpectator { get; set; }
}

public sealed class SessionInfoModel
{
    public List<SessionModel> Sessions { get; set; } = new();
}

public sealed class SessionModel
{
    public int SessionNum { get; set; }
    public string? SessionType { get; set; }
}
