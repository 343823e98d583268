/*
 * Polls rFactor 2 shared memory for Le Mans Ultimate in a background loop started by Start,
 * turning telemetry frames into TelemetrySample events and scoring frames into session properties,
 * flags and a GridSnapshot. Scoring is re-read at most every 200 ms and cached between reads,
 * while telemetry is read on every pass of roughly 20 ms. The cached scoring supplies the player
 * id, lap distance and pit state that telemetry lacks. Connected and Disconnected fire only on
 * changes of _connected, which PollLoop and Stop both write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IracingTelemetry.Models;
using Microsoft.Extensions.Logging;
using rF2SharedMemoryNet;
using rF2SharedMemoryNet.RF2Data.Structs;

namespace IracingTelemetry.Services
{
    /// <summary>
    /// Источник телеметрии Le Mans Ultimate через стандартную общую память rFactor 2
    /// (rFactor2SharedMemoryMapPlugin). Читает Scoring / Telemetry и выдаёт TelemetrySample,
    /// GridUpdated и метаданные сессии через те же события, что и источник iRacing.
    /// </summary>
    public sealed class LmuTelemetrySource : ITelemetrySource, IDisposable
    {
        /// <summary>
        /// Shared with PollLoop, which re-reads it on each pass and exits once Stop has nulled it.
        /// </summary>
        private RF2MemoryReader? _reader;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set by the first frame with vehicles and cleared by a frame without them or by Stop, so
        /// each Connected is followed by at most one Disconnected.
        /// </summary>
        private bool _connected;

        public bool IsConnected => _connected;

        public event Action<TelemetrySample>? SampleReceived;
        public event Action? Connected;
        public event Action? Disconnected;
        public event Action? SessionInfoUpdated;
        public event Action<GridSnapshot>? GridUpdated;

        public void Start()
        {
            // Stopping first cancels any earlier loop and disposes its reader, so repeated Start
            // calls never leave two loops polling.
            Stop();
            _cts = new CancellationTokenSource();
            _reader = new RF2MemoryReader((ILogger?)null, false);
            Log.Info("LMU: жду игру (читаю shared memory rFactor2SharedMemoryMapPlugin).");
            // The task is discarded without being awaited; PollLoop catches its own cancellation
            // and read errors.
            _ = PollLoop(_cts.Token);
        }

        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }
            _cts = null;
            try { _reader?.Dispose(); } catch { }
            _reader = null;
            // Disconnected is raised here only if a connection had been reported, which keeps the
            // two events paired.
            if (_connected) { _connected = false; Disconnected?.Invoke(); }
        }

        public void Dispose() => Stop();

        private async Task PollLoop(CancellationToken ct)
        {
            // Scoring опрашиваем реже — раз в 200 мс; телеметрия — каждую итерацию.
            var scoringTimer = Stopwatch.StartNew();
            // Kept across passes so telemetry frames between scoring reads reuse the last scoring;
            // while it is null, scoring is read again on every pass.
            Scoring? scoring = null;

            // The delay at the end of each pass absorbs its own cancellation through ContinueWith,
            // so the loop ends through this condition or a break and no exception leaves the task.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var reader = _reader;
                    // Stop clears _reader, so a loop that misses the cancellation check still
                    // exits here.
                    if (reader == null) break;

                    if (scoring == null || scoringTimer.ElapsedMilliseconds >= 200)
                    {
                        scoringTimer.Restart();
                        scoring = await reader.GetScoringAsync(ct);
                        // A null result still restarts the timer, but because scoring stays null
                        // the next pass reads it again.
                        if (scoring != null) ApplySessionInfo(scoring.Value);
                    }
                    var telNull = await reader.GetTelemetryAsync(ct);
                    // A Stop during the read has already raised Disconnected; this frame is dropped.
                    ct.ThrowIfCancellationRequested();
                    // A frame with zero vehicles counts as the game not running and drives the
                    // disconnect branch below.
                    if (telNull != null && telNull.Value.NumVehicles > 0)
                    {
                        if (!_connected)
                        {
                            _connected = true;
                            Log.Info("LMU обнаружен — начинаю обработку данных.");
                            Connected?.Invoke();
                        }
                        var tel = telNull.Value;
                        var player = FindPlayerTelemetry(tel, scoring);
                        if (player != null)
                        {
                            // GridUpdated is raised only together with a sample, and only after
                            // scoring has been read at least once.
                            SampleReceived?.Invoke(ToSample(player.Value, scoring));
                            if (scoring != null)
                                GridUpdated?.Invoke(ToGrid(scoring.Value));
                        }
                    }
                    else if (_connected)
                    {
                        _connected = false;
                        Log.Info("LMU отключён — возобновляю поиск игры.");
                        Disconnected?.Invoke();
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Any other error is logged and polling continues; the connection state is
                    // left as it was.
                    Log.Error("LMU: ошибка чтения shared memory", ex);
                }

                // ~50 Гц
                await Task.Delay(20, ct).ContinueWith(_ => { }, CancellationToken.None);
            }
        }

        // ---------- сессия ----------

        private double _trackLen = 5000.0;

        /// <summary>
        /// TrackName is the display name after Sanitize, so "Spa/GP" becomes "spa_gp"; both names
        /// keep their defaults until scoring reports a non-empty track.
        /// </summary>
        public string TrackName { get; private set; } = "unknown-track";
        public string TrackDisplayName { get; private set; } = "Unknown Track";
        public string CarName { get; private set; } = "unknown-car";
        public bool IsPractice => _sessionKind < 0 || _sessionKind <= 4 || _sessionKind == 9; // HOTLAP/PRACTICE/WARMUP
        public RaceFlags Flags { get; private set; }
        public int IncidentLimit => 0; // в LMU нет лимита инцидентов как в iRacing

        /// <summary>
        /// Raw Session value from scoring, -1 until the first scoring read; IsPractice reads it.
        /// </summary>
        private int _sessionKind = -1;
        /// <summary>
        /// Vehicle ID of the player from scoring. It is kept through scoring frames that mark no
        /// player, and FindPlayerTelemetry, ToGrid and BuildFlags all match on it.
        /// </summary>
        private int _playerId = -1;

        private void ApplySessionInfo(Scoring scoring)
        {
            string trackRaw = Str(scoring.ScoringInfo.TrackName);
            double lapDist = scoring.ScoringInfo.LapDist;
            // Distances of 100 m or less are ignored, so the last good length (5000 m at first)
            // stays in use for lap fractions.
            if (lapDist > 100) _trackLen = lapDist;

            _sessionKind = scoring.ScoringInfo.Session;

            // Flags are built before the player search below, so BuildFlags matches the player by
            // IsPlayer or by the _playerId from the previous scoring read.
            Flags = BuildFlags(scoring);

            // найти игрока: IsPlayer != 0
            string carName = CarName;
            if (scoring.Vehicles != null)
            {
                // Bounded by both the array length and NumVehicles, so slots past NumVehicles are
                // never read.
                for (int i = 0; i < scoring.Vehicles.Length && i < scoring.ScoringInfo.NumVehicles; i++)
                {
                    var v = scoring.Vehicles[i];
                    if (v.IsPlayer != 0)
                    {
                        _playerId = v.ID;
                        carName = Str(v.VehicleName);
                        break;
                    }
                }
            }

            bool changed = false;
            // Compared with the display name, not the sanitized one, so SessionInfoUpdated fires
            // once per actual rename.
            if (trackRaw.Length > 0 && trackRaw != TrackDisplayName)
            {
                TrackDisplayName = trackRaw;
                TrackName = Sanitize(trackRaw);
                changed = true;
            }
            if (carName.Length > 0 && carName != CarName)
            {
                CarName = carName;
                changed = true;
            }

            // Fires only when the track or car changed, not on every scoring read.
            if (changed)
            {
                Log.Info($"LMU сессия: трасса='{TrackDisplayName}' машина='{CarName}' длина круга={_trackLen:0} м");
                SessionInfoUpdated?.Invoke();
            }
        }

        private VehicleTelemetry? FindPlayerTelemetry(Telemetry tel, Scoring? scoring)
        {
            if (tel.Vehicles == null) return null;
            int count = Math.Min(tel.NumVehicles, tel.Vehicles.Length);
            // Matches the scoring player id first; if it is unknown or absent from this frame, the
            // first vehicle is used, so the sample may come from another car.
            if (_playerId >= 0)
            {
                for (int i = 0; i < count; i++)
                    if (tel.Vehicles[i].ID == _playerId) return tel.Vehicles[i];
            }
            return count > 0 ? tel.Vehicles[0] : null;
        }

        // ---------- телеметрия ----------

        private TelemetrySample ToSample(VehicleTelemetry t, Scoring? scoring)
        {
            double lapDistMeters = 0;
            bool inPits = false;
            // Lap distance and pit state come from the scoring entry with the same ID; with no
            // scoring or no match they stay 0 and false.
            if (scoring.HasValue && scoring.Value.Vehicles != null)
            {
                var sc = scoring.Value;
                for (int i = 0; i < sc.Vehicles.Length && i < sc.ScoringInfo.NumVehicles; i++)
                {
                    if (sc.Vehicles[i].ID == t.ID)
                    {
                        lapDistMeters = sc.Vehicles[i].LapDist;
                        inPits = sc.Vehicles[i].InPits != 0;
                        break;
                    }
                }
            }

            // For example, 2500 m on a 5000 m lap gives 0.5; distances past the lap length clamp
            // to 1.
            float lapDistPct = _trackLen > 1 ? (float)Math.Clamp(lapDistMeters / _trackLen, 0.0, 1.0) : 0f;

            var vel = t.LocalVelocity;
            // Magnitude of the local velocity vector; for example, (3, 0, 4) gives 5 m/s.
            double speedMps = Math.Sqrt(vel.X * vel.X + vel.Y * vel.Y + vel.Z * vel.Z);

            // Yaw — горизонтальная ориентация машины: берём третью строку матрицы ориентации
            double yaw = 0;
            var o = t.Orientation;
            if (o != null && o.Length >= 3)
            {
                // Angle of the orientation's third row in the X–Z plane, computed as atan2(-X, Z);
                // it stays 0 when the matrix is missing or short.
                yaw = Math.Atan2(-t.Orientation[2].X, t.Orientation[2].Z);
            }

            // Scales -1..1 to -π..π, so 0.5 becomes π/2, matching the SteeringAngleMax of π set
            // below.
            double steeringRad = t.UnfilteredSteering * Math.PI; // UnfilteredSteering: -1..1

            // Axes are remapped: VelocityX takes local Z, VelocityY takes local X and WorldY takes
            // position Z. LapCurrentLapTime is elapsed time minus lap start, floored at 0.
            return new TelemetrySample
            {
                SessionTime = t.ElapsedTime,
                Lap = t.LapNumber,
                LapDistPct = lapDistPct,
                LapDist = (float)lapDistMeters,
                LapCurrentLapTime = (float)Math.Max(0, t.ElapsedTime - t.LapStartTime),
                Speed = (float)speedMps,
                Throttle = (float)t.UnfilteredThrottle,
                Brake = (float)t.UnfilteredBrake,
                Clutch = (float)t.UnfilteredClutch,
                Gear = t.Gear,
                Rpm = (float)t.EngineRPM,
                SteeringAngle = (float)steeringRad,
                SteeringAngleMax = (float)Math.PI,
                OnPitRoad = inPits,
                VelocityX = (float)vel.Z,
                VelocityY = (float)vel.X,
                Yaw = (float)yaw,
                WorldX = (float)t.Position.X,
                WorldY = (float)t.Position.Z,
                AbsActive = false // точного флага нет
            };
        }

        private GridSnapshot ToGrid(Scoring sc)
        {
            var all = new List<GridCar>();
            GridCar? player = null;
            // A null vehicle array gives a count of 0 and so an empty grid with no Self.
            int count = sc.Vehicles == null ? 0 : Math.Min(sc.ScoringInfo.NumVehicles, sc.Vehicles.Length);

            for (int i = 0; i < count; i++)
            {
                var v = sc.Vehicles[i];
                // A car counts as the player by its IsPlayer flag or by the remembered id; if
                // several match, the last one becomes Self.
                bool isSelf = v.IsPlayer != 0 || v.ID == _playerId;
                float pct = _trackLen > 1 ? (float)Math.Clamp(v.LapDist / _trackLen, 0.0, 1.0) : 0f;
                // CarClassId is the string hash of the class name, so equal classes share an id,
                // but the value holds only within one process run.
                var driver = new DriverEntry
                {
                    CarIdx = v.ID,
                    UserName = Str(v.DriverName),
                    CarName = Str(v.VehicleName),
                    CarClassShortName = Str(v.VehicleClass),
                    CarClassId = Str(v.VehicleClass).GetHashCode(),
                    IsSelf = isSelf,
                    ClassEstLapTime = v.EstimatedLapTime
                };
                // EstTime is the lap fraction times the estimated lap time, falling back to 90 s
                // when that is 1 s or less; 0.25 of a 100 s lap gives 25 s.
                var car = new GridCar
                {
                    Driver = driver,
                    LapDistPct = pct,
                    Lap = v.TotalLaps,
                    Position = v.Place,
                    ClassPosition = 0,
                    OnPitRoad = v.InPits != 0,
                    TrackSurface = v.InGarageStall != 0 ? -1 : 0,
                    EstTime = (float)(pct * ((v.EstimatedLapTime > 1) ? v.EstimatedLapTime : 90.0))
                };
                all.Add(car);
                if (isSelf) player = car;
            }

            if (player != null)
            {
                double lapEstTime = player.Driver.ClassEstLapTime > 1 ? player.Driver.ClassEstLapTime : 90.0;
                foreach (var car in all)
                {
                    // Wraps each gap into half a lap either way. With a 100 s lap, the player at 5
                    // s and a car at 95 s, the raw 90 s becomes -10 s, so the car is 10 s behind.
                    // Without a player, every gap stays 0.
                    double gap = car.EstTime - player.EstTime;
                    while (gap > lapEstTime / 2) gap -= lapEstTime;
                    while (gap < -lapEstTime / 2) gap += lapEstTime;
                    car.GapSeconds = (float)gap;
                }
            }

            // Relative lists the car with the largest gap, the one furthest ahead, first.
            // Standings puts positions of 0 or below last. Multiclass is set when more than one
            // distinct class name appears.
            return new GridSnapshot
            {
                Relative = all.Where(c => c.IsSelf || c.InWorld).OrderByDescending(c => c.GapSeconds).ToList(),
                Standings = all.OrderBy(c => c.Position <= 0 ? int.MaxValue : c.Position).ToList(),
                Self = player,
                Multiclass = all.Select(c => c.Driver.CarClassShortName).Distinct().Count() > 1,
                CarLeftRight = 0
            };
        }

        private RaceFlags BuildFlags(Scoring sc)
        {
            var f = RaceFlags.None;
            var info = sc.ScoringInfo;
            // Game phases 5 to 8 set Green, Yellow plus Caution, Red and Checkered; any other
            // phase adds nothing here.
            switch (info.GamePhase)
            {
                case 5: f |= RaceFlags.Green; break;
                case 6: f |= RaceFlags.Yellow | RaceFlags.Caution; break;
                case 7: f |= RaceFlags.Red; break;
                case 8: f |= RaceFlags.Checkered; break;
            }
            // A yellow state above 0 other than 6, or any positive sector flag, adds Yellow, so
            // several sources can set the same bit.
            if (info.YellowFlagState > 0 && info.YellowFlagState != 6)
                f |= RaceFlags.Yellow;
            if (info.SectorFlag != null)
            {
                foreach (sbyte sv in info.SectorFlag)
                    if (sv > 0) { f |= RaceFlags.Yellow; break; }
            }
            if (sc.Vehicles != null)
            {
                int vn = Math.Min(info.NumVehicles, sc.Vehicles.Length);
                for (int i = 0; i < vn; i++)
                {
                    var v = sc.Vehicles[i];
                    // Only the player's own flag is read: 6 maps to Blue, 2 to Black.
                    if (v.IsPlayer != 0 || v.ID == _playerId)
                    {
                        if (v.Flag == 6) f |= RaceFlags.Blue;
                        else if (v.Flag == 2) f |= RaceFlags.Black;
                        // Stops at the first vehicle matching the player, so only one car's flag
                        // is ever read.
                        break;
                    }
                }
            }
            return f;
        }

        // ---------- утилиты ----------

        private static string Str(byte[]? raw)
        {
            // The text ends at the first zero byte or at the buffer's end, then is trimmed; for
            // example, the bytes "Spa\0xx" give "Spa".
            if (raw == null) return "";
            int len = Array.IndexOf(raw, (byte)0);
            if (len < 0) len = raw.Length;
            return System.Text.Encoding.UTF8.GetString(raw, 0, len).Trim();
        }

        private static string Sanitize(string name)
        {
            // Every character the platform forbids in file names becomes '_', then the result is
            // trimmed and lowercased.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim().ToLowerInvariant();
        }
    }
}
