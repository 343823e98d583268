/*
 * Wraps one IRacingSdk instance and turns its connection, session-info and telemetry callbacks
 * into this class's own events and properties. Start runs a 30-second heartbeat timer and the
 * SDK's polling: connecting stops the timer and disconnecting restarts it. Each session-info
 * update refreshes the track, car, incident limit, driver list and a map from session number to
 * session type. Each telemetry tick stores the session number and flags, reads a TelemetrySample
 * through guarded channel getters, and on every twelfth tick builds a grid snapshot from the
 * stored drivers. Subscribers are invoked from inside the SDK callbacks, on the SDK's thread.
 */
using IRSDKSharper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

/// <summary>iRacing source backed by the IRSDKSharper library (runs on a background thread
/// internally; events are raised on that thread).</summary>
public sealed class TelemetryService : ITelemetrySource, IDisposable
{
    /// <summary>
    /// YAML reading is enabled because HandleSessionInfo reads Data.SessionInfo for the track,
    /// drivers and sessions.
    /// </summary>
    private readonly IRacingSdk _irsdk = new(loggingEnable: false, readYaml: true, pauseReadOnSessionUpdate: false);
    private System.Timers.Timer? _searchTimer;
    private bool _disposed;

    // ─── Public API ───────────────────────────────────────────────────────────
    public bool IsConnected => _irsdk.IsConnected;
    /// <summary>
    /// Reassigned on every telemetry tick from the SessionFlags channel.
    /// </summary>
    public RaceFlags Flags { get; private set; }
    public string TrackName { get; private set; } = "unknown-track";
    public string TrackDisplayName { get; private set; } = "Unknown Track";
    public string CarName { get; private set; } = "unknown-car";
    /// <summary>
    /// Stays 0 when the weekend options have no limit or it is not a number.
    /// </summary>
    public int IncidentLimit { get; private set; } = 0;

    /// <summary>True if the current session is Practice/Warmup/Testing, or its type is unknown.</summary>
    public bool IsPractice
    {
        get
        {
            // Until the first session-info update fills the map, the session counts as practice.
            if (_sessionTypes.Count == 0) return true;
            // An unknown session number, such as the initial -1 before any telemetry, also counts
            // as practice. With the map {0:"Practice", 1:"Race"} and _sessionNum 1, the lookup
            // succeeds and "Race" matches none of the keywords, so the result is false.
            return !_sessionTypes.TryGetValue(_sessionNum, out var type) || IsPracticeType(type);
        }
    }

    /// <summary>
    /// Case-insensitive substring test, so "Open Practice" and "practice" both match.
    /// </summary>
    private static bool IsPracticeType(string type) =>
        type.Contains("Practice", StringComparison.OrdinalIgnoreCase) ||
        type.Contains("Testing", StringComparison.OrdinalIgnoreCase) ||
        type.Contains("Warmup", StringComparison.OrdinalIgnoreCase);

    public event Action<TelemetrySample>? SampleReceived;
    public event Action? Connected;
    public event Action? Disconnected;
    public event Action? SessionInfoUpdated;
    public event Action<GridSnapshot>? GridUpdated;

    public TelemetryService()
    {
        _irsdk.OnConnected      += HandleConnected;
        _irsdk.OnDisconnected   += HandleDisconnected;
        _irsdk.OnSessionInfo    += HandleSessionInfo;
        _irsdk.OnTelemetryData  += HandleTelemetryData;
        _irsdk.OnException      += ex => Log.Error("IRSDKSharper OnException", ex);
        _irsdk.OnDebugLog       += msg => Log.Debug("IRSDKSharper: " + msg);
        _irsdk.OnStopped        += () => Log.Warn("IRSDKSharper: фоновый поток остановлен (OnStopped).");
        _irsdk.UpdateInterval = 1;
    }

    // ─── Non-blocking shared-memory listener ─────────────────────────────────
    public void Start()
    {
        Log.Info("Поиск iRacing запущен — жду запуск игры " +
                 $"(сканирую shared memory каждые {_irsdk.ConnectionCheckIntervalInMS} мс).");

        // Heartbeat every 30 s so the log file is never empty while waiting
        _searchTimer = new System.Timers.Timer(30_000) { AutoReset = true };
        // The timer fires on a thread-pool thread; it only logs while the SDK reports no
        // connection.
        _searchTimer.Elapsed += (_, _) =>
        {
            if (!_irsdk.IsConnected)
                Log.Info("iRacing ещё не запущен — продолжаю ждать…");
        };
        _searchTimer.Start();

        _irsdk.Start();
    }

    public void Stop()
    {
        _searchTimer?.Stop();
        _irsdk.Stop();
    }

    // ─── IRSDK events ─────────────────────────────────────────────────────────
    private void HandleConnected()
    {
        Log.Info("iRacing обнаружен — начинаю обработку данных.");
        // The heartbeat is only needed while searching, so it is halted here and resumed on
        // disconnect.
        _searchTimer?.Stop();
        // Re-arms the one-time channel dump so it runs again on the first tick of every new
        // connection.
        _channelsLogged = false;
        Connected?.Invoke();
    }

    private void HandleDisconnected()
    {
        Log.Info("iRacing отключён — возобновляю поиск игры.");
        // The null check covers a disconnect that arrives before Start has created the timer.
        _searchTimer?.Start();
        Disconnected?.Invoke();
    }

    private void HandleSessionInfo()
    {
        // The outer catch swallows any parsing failure, so the summary log and SessionInfoUpdated
        // below still fire.
        try
        {
            var si = _irsdk.Data.SessionInfo;
            var wk = si?.WeekendInfo;
            if (wk != null)
            {
                // Blank values are ignored, so earlier names or the defaults are kept.
                if (!string.IsNullOrWhiteSpace(wk.TrackName))        TrackName        = wk.TrackName;
                if (!string.IsNullOrWhiteSpace(wk.TrackDisplayName)) TrackDisplayName = wk.TrackDisplayName;

                // Incident limit — parsed from WeekendOptions.IncidentLimit
                try
                {
                    // WeekendOptions is reached through dynamic; a missing member throws at
                    // runtime and the catch sets the limit to 0.
                    string? incStr = ((dynamic)wk).WeekendOptions?.IncidentLimit?.ToString();
                    IncidentLimit = int.TryParse(incStr, out int inc) ? inc : 0;
                }
                catch { IncidentLimit = 0; }
            }

            var dinfo = si?.DriverInfo;
            // The player's car and the full driver table are refreshed together; ParseDrivers
            // replaces _drivers and sets _playerCarIdx through its out parameter.
            if (dinfo?.Drivers != null)
            {
                int myIdx = dinfo.DriverCarIdx;
                var me = dinfo.Drivers.FirstOrDefault(d => d.CarIdx == myIdx);
                if (me != null && !string.IsNullOrWhiteSpace(me.CarScreenName))
                    CarName = me.CarScreenName;

                // Parse all drivers for the grid
                _drivers = GridCollector.ParseDrivers(dinfo, out _playerCarIdx);
            }

            // Parse session types array so we know when we're in Practice/Quali
            try
            {
                // Read through dynamic; any binding failure falls into the empty catch and leaves
                // the previous _sessionTypes untouched.
                var sessions = ((dynamic?)si?.SessionInfo)?.Sessions;
                if (sessions != null)
                {
                    // Collected into a temporary map first, so _sessionTypes is replaced only when
                    // at least one SessionNum parsed. A repeated SessionNum keeps the last type
                    // seen.
                    var typesDict = new Dictionary<int, string>();
                    foreach (var s in sessions)
                    {
                        if (int.TryParse(s.SessionNum?.ToString(), out int num))
                            typesDict[num] = s.SessionType?.ToString() ?? "";
                    }
                    if (typesDict.Count > 0)
                    {
                        _sessionTypes.Clear();
                        foreach (var kv in typesDict) _sessionTypes[kv.Key] = kv.Value;
                        Log.Info("Сессии уикенда: " + string.Join(", ",
                            typesDict.Select(kv => $"{kv.Key}={kv.Value}")));
                    }
                }
            }
            catch { }
        }
        catch { }

        Log.Info($"Сессия: трасса='{TrackDisplayName}' машина='{CarName}'");
        SessionInfoUpdated?.Invoke();
    }

    private void HandleTelemetryData()
    {
        var d = _irsdk.Data;

        // Feeds IsPractice, so the practice check follows session changes tick by tick.
        _sessionNum = SafeInt(d, "SessionNum");
        // The int is cast through uint so its bit pattern passes to the flags enum unchanged.
        Flags = (RaceFlags)(uint)SafeInt(d, "SessionFlags");

        // TrackTempCrew is preferred. A reading of exactly 0, or a missing channel, falls back to
        // TrackTemp.
        float trackTempCrew = SafeFloat(d, "TrackTempCrew");

        // Each field goes through a guarded getter, so a channel the current car lacks becomes 0
        // or false and does not throw.
        var sample = new TelemetrySample
        {
            SessionTime        = SafeDouble(d, "SessionTime"),
            Lap                = SafeInt(d,    "Lap"),
            LapDistPct         = SafeFloat(d,  "LapDistPct"),
            LapDist            = SafeFloat(d,  "LapDist"),
            LapCurrentLapTime  = SafeFloat(d,  "LapCurrentLapTime"),
            Speed              = SafeFloat(d,  "Speed"),
            Throttle           = SafeFloat(d,  "Throttle"),
            Brake              = SafeFloat(d,  "Brake"),
            Clutch             = SafeFloat(d,  "Clutch"),
            Gear               = SafeInt(d,    "Gear"),
            Rpm                = SafeFloat(d,  "RPM"),
            SteeringAngle      = SafeFloat(d,  "SteeringWheelAngle"),
            OnPitRoad          = SafeBool(d,   "OnPitRoad"),
            Lat                = SafeDouble(d, "Lat"),
            Lon                = SafeDouble(d, "Lon"),
            VelocityX          = SafeFloat(d,  "VelocityX"),
            VelocityY          = SafeFloat(d,  "VelocityY"),
            Yaw                = SafeFloat(d,  "Yaw"),
            AbsActive          = SafeBool(d,   "BrakeABSactive"),
            TcsActive          = SafeBool(d,   "TractionControlActive"),
            TrackTemp          = trackTempCrew != 0 ? trackTempCrew : SafeFloat(d, "TrackTemp"),
            FuelLevel          = SafeFloat(d,  "FuelLevel"),
            IncidentCount      = SafeInt(d,    "PlayerCarMyIncidentCount"),
            SteeringAngleMax   = SafeFloat(d,  "SteeringWheelAngleMax"),
        };

        // Runs once per connection and logs the first sample's values and the available channel
        // names.
        if (!_channelsLogged)
        {
            _channelsLogged = true;
            Log.Info($"Каналы: speed={sample.Speed:0.0}м/с gear={sample.Gear} rpm={sample.Rpm:0} " +
                     $"throttle={sample.Throttle:0.00} brake={sample.Brake:0.00} " +
                     $"steer={sample.SteeringAngle:0.00}рад gps=({sample.Lat:0.00000},{sample.Lon:0.00000})");

            // Discover all available channels to find Z/altitude if it exists
            try
            {
                var allKeys = _irsdk.Data.TelemetryDataProperties.Keys.OrderBy(k => k).ToList();
                Log.Info($"Всего каналов: {allKeys.Count}");
                // The names are filtered by plain substring, so broad terms like "Track" or "Pos"
                // also catch unrelated channels.
                var posKeys = allKeys.Where(n => n.Contains("Lat") || n.Contains("Lon") || n.Contains("Velocity")
                    || n.Contains("Yaw") || n.Contains("Pitch") || n.Contains("Roll")
                    || n.Contains("Accel") || n.StartsWith("Alt") || n.Contains("Gps")
                    || n.Contains("Pos") || n.Contains("Track")).ToList();
                Log.Info("Каналы позиции/движения: " + string.Join(", ", posKeys));
                Log.Debug("ВСЕ каналы: " + string.Join(", ", allKeys));
            }
            catch (Exception ex) { Log.Error("Не удалось перечислить каналы", ex); }
        }

        // The sample is raised before any grid work, so a failing grid build cannot hold it back.
        SampleReceived?.Invoke(sample);

        // Throttle grid build to every N ticks (~5 Hz at 60 Hz data)
        if (GridUpdated != null && ++_gridTick >= GridEveryNTicks)
        {
            // _gridTick only advances while GridUpdated has subscribers. Ticks 1 to 11 skip, and
            // the 12th builds a snapshot and resets the count to 0.
            _gridTick = 0;
            try
            {
                var snap = GridCollector.BuildSnapshot(d, _drivers, _playerCarIdx);
                // A null snapshot from the collector is not raised.
                if (snap != null) GridUpdated.Invoke(snap);
            }
            catch (Exception ex) { Log.Error("Ошибка сборки сетки", ex); }
        }
    }

    // ─── Grid state ───────────────────────────────────────────────────────────
    private Dictionary<int, DriverEntry> _drivers = new();
    /// <summary>
    /// Holds -1 until ParseDrivers sets it; it is passed unchanged to BuildSnapshot.
    /// </summary>
    private int _playerCarIdx = -1;
    private readonly Dictionary<int, string> _sessionTypes = new(); // sessionNum → "Practice", "Race", etc.
    /// <summary>
    /// Holds -1 until the first telemetry tick. That key is never in _sessionTypes, so IsPractice
    /// returns true meanwhile.
    /// </summary>
    private int _sessionNum = -1;
    private int _gridTick = 0;
    /// <summary>
    /// Ratio of telemetry ticks to grid snapshots; raising it lowers the snapshot rate.
    /// </summary>
    private const int GridEveryNTicks = 12;

    private bool _channelsLogged;

    // ─── Safe getters (IRSDK channels may be missing in some cars/iracing versions) ──
    private static double SafeDouble(IRacingSdkData d, string name)
        => d.TelemetryDataProperties.ContainsKey(name) ? d.GetDouble(name) : 0;
    /// <summary>
    /// Each getter checks TelemetryDataProperties before reading, so an absent channel gives 0 and
    /// the SDK getter is never called for it.
    /// </summary>
    private static float  SafeFloat (IRacingSdkData d, string name)
        => d.TelemetryDataProperties.ContainsKey(name) ? d.GetFloat(name)  : 0f;
    private static int    SafeInt   (IRacingSdkData d, string name)
        => d.TelemetryDataProperties.ContainsKey(name) ? d.GetInt(name)    : 0;
    /// <summary>
    /// The &amp;&amp; short-circuits, so GetBool runs only when the channel exists.
    /// </summary>
    private static bool   SafeBool  (IRacingSdkData d, string name)
        => d.TelemetryDataProperties.ContainsKey(name) && d.GetBool(name);

    // ─── IDisposable ──────────────────────────────────────────────────────────
    public void Dispose()
    {
        // Repeated calls return at once.
        if (_disposed) return;
        _disposed = true;

        // The four handlers are detached first, so later SDK callbacks no longer raise this
        // object's events during shutdown.
        _irsdk.OnConnected      -= HandleConnected;
        _irsdk.OnDisconnected   -= HandleDisconnected;
        _irsdk.OnSessionInfo    -= HandleSessionInfo;
        _irsdk.OnTelemetryData  -= HandleTelemetryData;

        _searchTimer?.Stop();
        _searchTimer?.Dispose();

        // Exceptions from stopping the SDK are swallowed so that Dispose always completes.
        try { _irsdk.Stop(); } catch { }
    }
}
