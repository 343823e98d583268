/*
 * Connects a telemetry source and lap recorder to the lap reference and the overlay widgets. Each
 * sample updates track length, live delta, the fuel estimate and the coaching cue, then applies
 * every widget update in one BeginInvoke on the UI dispatcher. When the track or car changes, the
 * best stored lap is loaded as the reference for delta, braking zones and trajectory. A faster
 * valid completed lap replaces that reference. A coach plan, when set, replaces the braking
 * reference and comparison lap given to widgets, but live delta still uses the DeltaCalculator's
 * own reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using IracingTelemetry.Models;
using IracingTelemetry.Overlay;
using IracingTelemetry.Overlay.Widgets;

namespace IracingTelemetry.Services;

/// <summary>
/// Координатор живой сессии: источник телеметрии (iRacing или rFactor 2) → записчик кругов
/// → хранилище → калькулятор дельты → виджеты струнки и педалей.
/// </summary>
public sealed class LiveSession : IDisposable
{
    private readonly ITelemetrySource _telemetry;
    private readonly LapRecorder _recorder;
    private readonly LapStore _store;
    private readonly DeltaCalculator _delta;
    private readonly OverlayViewModel _overlayVm;
    private readonly Dispatcher _dispatcher;
    private readonly BrakeCoachWidget? _brakeWidget;
    private readonly PedalsWidget? _pedalsWidget;
    private readonly SteeringWheelWidget? _wheelWidget;
    private readonly AlertsWidget? _alertsWidget;
    private readonly RelativeWidget? _relativeWidget;
    private readonly StandingsWidget? _standingsWidget;
    private readonly RadarWidget? _radarWidget;
    private readonly CoachCueWidget? _cueWidget;
    private readonly LiveTrajectoryWidget? _trajectoryWidget;
    private readonly FlagBarWidget? _flagBar;
    private readonly FlagLightWidget? _flagLight;
    private readonly ScreenFlagGlow? _flagGlow;
    /// <summary>
    /// Largest LapDist seen so far; it only grows and stays 0 until the first sample arrives. The
    /// radar, the cue distances and the coach plan build all use it.
    /// </summary>
    private float _trackLen;

    /// <summary>
    /// Formatted time of the current own reference lap, or null when there is none.
    /// </summary>
    private string? _bestLapText;

    /// <summary>
    /// Holds "track|car". A real key always contains "|", so the first session info update never
    /// matches this empty start value and always loads a reference.
    /// </summary>
    private string _referenceKey = "";

    /// <summary>Получатель каждого сэмпла вместе с живой дельтой.</summary>
    public Action<TelemetrySample, double?>? StreamSink;

    // Датчик расхода топлива за круг (по смене номера круга)
    private int _fuelLap = -1;
    /// <summary>
    /// Fuel level recorded when the current lap number was first seen.
    /// </summary>
    private float _fuelAtLapStart;
    /// <summary>
    /// Smoothed fuel used per lap; stays 0 until one lap has been measured.
    /// </summary>
    private double _fuelPerLap;

    /// <summary>
    /// The cue brushes are frozen, so ComputeCue can hand them out before dispatch and the UI
    /// thread can still use them.
    /// </summary>
    private static readonly System.Windows.Media.Brush CueBrake = FrozenBrush(0xE6, 0x46, 0x50);
    private static readonly System.Windows.Media.Brush CueCoast = FrozenBrush(0x3F, 0xD0, 0xE0);
    private static readonly System.Windows.Media.Brush CueThrottle = FrozenBrush(0x35, 0xD1, 0x7E);
    private static readonly System.Windows.Media.Brush CueSegment = FrozenBrush(0xFF, 0x8A, 0x3D);

    // Эталон торможений идеального круга (текущий)
    private BrakingReference? _brakingReference;

    // Тренерский эталон: если задан — сравниваем и ведём на нём, а не на своём лучшем.
    private NormalizedLap? _coachTargetLap;
    /// <summary>
    /// Set and cleared together with _coachTargetLap; both are null when no coach plan is active.
    /// </summary>
    private BrakingReference? _coachBraking;

    // Тренерские вырезки: подсказки в текущей точке трассы.
    private IReadOnlyList<CoachAnnotation>? _coachPlan;

    /// <summary>
    /// Every widget is optional; a null widget is skipped through ?. calls. The constructor
    /// subscribes six handlers, and Dispose removes the same six.
    /// </summary>
    public LiveSession(ITelemetrySource telemetry, LapRecorder recorder, LapStore store,
        DeltaCalculator delta, OverlayViewModel overlayVm, Dispatcher dispatcher,
        BrakeCoachWidget? brakeWidget = null, PedalsWidget? pedalsWidget = null,
        SteeringWheelWidget? wheelWidget = null, AlertsWidget? alertsWidget = null,
        RelativeWidget? relativeWidget = null, StandingsWidget? standingsWidget = null, RadarWidget? radarWidget = null,
        CoachCueWidget? cueWidget = null,
        LiveTrajectoryWidget? trajectoryWidget = null,
        FlagBarWidget? flagBar = null, ScreenFlagGlow? flagGlow = null, FlagLightWidget? flagLight = null)
    {
        _radarWidget = radarWidget;
        _cueWidget = cueWidget;
        _trajectoryWidget = trajectoryWidget;
        _flagBar = flagBar;
        _flagLight = flagLight;
        _flagGlow = flagGlow;
        _pedalsWidget = pedalsWidget;
        _wheelWidget = wheelWidget;
        _alertsWidget = alertsWidget;
        _relativeWidget = relativeWidget;
        _standingsWidget = standingsWidget;
        _telemetry = telemetry;
        _recorder = recorder;
        _store = store;
        _delta = delta;
        _overlayVm = overlayVm;
        _dispatcher = dispatcher;
        _brakeWidget = brakeWidget;

        _telemetry.Connected += OnConnected;
        _telemetry.Disconnected += OnDisconnected;
        _telemetry.SessionInfoUpdated += OnSessionInfoUpdated;
        _telemetry.SampleReceived += OnSample;
        _telemetry.GridUpdated += OnGridUpdated;
        _recorder.LapCompleted += OnLapCompleted;
    }

    private void OnGridUpdated(GridSnapshot grid)
    {
        // Skips dispatching entirely when none of the three grid widgets exists.
        if (_relativeWidget == null && _standingsWidget == null && _radarWidget == null) return;
        _dispatcher.BeginInvoke(() =>
        {
            _relativeWidget?.Update(grid);
            _standingsWidget?.Update(grid);
            // The radar gets _trackLen as it is when the lambda runs on the dispatcher, not as it
            // was when the event fired.
            _radarWidget?.Update(grid, _trackLen);
        });
    }

    private void OnConnected()
    {
        _dispatcher.BeginInvoke(() =>
            _overlayVm.StatusText = SimContext.Name + " подключён");
    }

    private void OnDisconnected()
    {
        _dispatcher.BeginInvoke(() =>
        {
            _overlayVm.StatusText = $"Ожидание {SimContext.Name}…";
            // After a disconnect, all three flag displays return to the no-flag state.
            _flagGlow?.Reset();
            _flagBar?.Update(RaceFlags.None);
            _flagLight?.Update(RaceFlags.None);
        });
    }

    private void OnSessionInfoUpdated()
    {
        var key = _telemetry.TrackName + "|" + _telemetry.CarName;
        // Repeated session info updates for the same track and car return here, so the reference
        // is reloaded only when the combination changes.
        if (key == _referenceKey) return;
        _referenceKey = key;

        LoadReference();
    }

    private void LoadReference()
    {
        var best = _store.FindBestLap(_telemetry.TrackName, _telemetry.CarName);
        _bestLapText = best != null ? LapData.FormatLapTime(best.LapTime) : null;
        // With no stored lap, the delta reference is cleared by passing null.
        _delta.SetReference(best != null ? NormalizedLap.FromLap(best) : null);

        // Эталон торможений меняется вместе с круговым эталоном
        _brakingReference = best != null ? BrakingReference.Build(best) : null;
        Log.Info(best != null
            ? $"Эталон загружен: {_telemetry.TrackName}/{_telemetry.CarName} — {LapData.FormatLapTime(best.LapTime)}, зон торможения: {_brakingReference?.Zones.Count ?? 0}"
            : $"Эталон для {_telemetry.TrackName}/{_telemetry.CarName} не найден (нет сохранённых кругов).");

        var status = best != null
            ? $"{_telemetry.TrackDisplayName} · эталон {LapData.FormatLapTime(best.LapTime)}"
            : $"{_telemetry.TrackDisplayName} · нет эталона";

        // The status string is built before dispatch, so the lambda only assigns a finished value.
        _dispatcher.BeginInvoke(() => _overlayVm.StatusText = status);

        // Референс-траектория струнки — эталонный круг трассы,
        // чтобы живой трек было с чем сравнивать.
        PublishReferenceTrajectory(best);
    }

    /// <summary>Публикует эталонную траекторию струнке: мировой трэк или реконструкция по курсу.</summary>
    private void PublishReferenceTrajectory(LapData? lap)
    {
        if (_trajectoryWidget is null) return;

        // A lap shorter than 20 samples clears the reference with two empty arrays.
        if (lap is null || lap.Samples.Count < 20)
        {
            _dispatcher.BeginInvoke(() => _trajectoryWidget.SetReference(Array.Empty<Vec2>(), Array.Empty<float>()));
            return;
        }

        var ss = lap.Samples;
        // World position is checked only on the first and middle samples. If either has it,
        // WorldX/WorldY are taken from every sample. Otherwise the path is rebuilt by
        // TrajectoryEngine.
        var hasWorld = ss[0].HasWorldPos || ss[ss.Count / 2].HasWorldPos;

        Vec2[] pos = hasWorld
            ? ss.Select(s => new Vec2(s.WorldX, s.WorldY)).ToArray()
            : TrajectoryEngine.ReconstructPath(lap, false);

        // The distances come from the lap's samples in the same order as the positions.
        float[] dist = ss.Select(s => s.LapDist).ToArray();
        _dispatcher.BeginInvoke(() =>
        {
            _trajectoryWidget.SetReference(pos, dist);
            // Clears the drawn live path once the new reference is set.
            _trajectoryWidget.ResetPath();
        });
    }

    /// <summary>Текст, подпись и акцент-кисть живой подсказки в данной точке круга по плану тренера.</summary>
    private (string text, string sub, System.Windows.Media.Brush? accent) ComputeCue(TelemetrySample s)
    {
        var plan = _coachPlan;
        // An empty cue is three nulls; null! only silences nullable warnings.
        if (plan is null || plan.Count == 0) return (null!, null!, null);
        float p = s.LapDistPct;
        // Uses 5000 m until a track length above 100 m has been observed.
        float lenNow = _trackLen > 100f ? _trackLen : 5000f;

        // Внутри вырезки — толкаем сильнее всего
        foreach (var a in plan)
        {
            // Zones are checked in plan order, and the first one that contains the current
            // position wins.
            if (InZone(p, a))
            {
                return a.Kind switch
                {
                    CoachAnnKind.Brake => ($"ТОРМОЗ {a.ValueAt(p) * 100f:0}%", "держи усилие", CueBrake),
                    CoachAnnKind.Coast => ("НАКАТ", "газ и тормоз отпущены", CueCoast),
                    CoachAnnKind.Throttle => ($"ГАЗ {a.ValueAt(p) * 100f:0}%", "разгон по плану", CueThrottle),
                    _ => ("УЧАСТОК", string.IsNullOrWhiteSpace(a.Note) ? "по плану тренера" : a.Note, CueSegment),
                };
            }
        }

        // Снаружи — вырезка ближайшая впереди, не дальше ~400 м
        CoachAnnotation? next = null;
        double best = double.MaxValue;
        foreach (var a in plan)
        {
            // The forward distance wraps across start/finish. With p=0.95, StartPct=0.02 and 5000
            // m: dp=-0.93+1=0.07, which gives 350 m, so the cue reads "через 350 м".
            double dp = a.StartPct - p;
            if (dp < 0) dp += 1;
            double dm = dp * lenNow;
            if (dm < best) { best = dm; next = a; }
        }
        // Nothing is shown when the nearest zone ahead is more than 400 m away.
        if (next is null || best > 400) return (null!, null!, null);

        string sub = $"через {best:0} м";
        return next.Kind switch
        {
            CoachAnnKind.Brake => ("ТОРМОЗ", sub, CueBrake),
            CoachAnnKind.Coast => ("ОТПУСТИ ГАЗ", sub, CueCoast),
            CoachAnnKind.Throttle => ($"ГАЗ {next.Force[0].V * 100f:0}%", sub, CueThrottle),
            _ => ("УЧАСТОК", sub, CueSegment),
        };
    }

    private static System.Windows.Media.Brush FrozenBrush(byte r, byte g, byte b)
    {
        var br = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        br.Freeze();
        return br;
    }

    /// <summary>
    /// Bounds are inclusive. For StartPct=0.97 and EndPct=0.03, u=0.99 and u=0.01 are inside and
    /// u=0.5 is outside.
    /// </summary>
    private static bool InZone(float u, CoachAnnotation a)
    {
        // Допускаем круг с переходом через старт/финиш: [start..1] ∪ [0..end]
        return a.StartPct <= a.EndPct ? u >= a.StartPct && u <= a.EndPct : (u >= a.StartPct || u <= a.EndPct);
    }

    /// <summary>
    /// Режим «Тренер ведёт»: подменяем эталон сравнения и виджету ведения на ИДЕАЛЬНЫЙ круг,
    /// построенный из плана тренера (<see cref="CoachPlanReference"/>) вместо своего лучшего.
    /// Пока план не задан — всё сравнивается с лучшим кругом пользователя, как раньше.
    /// </summary>
    public void SetCoachPlan(IReadOnlyList<CoachAnnotation>? plan)
    {
        // Stored first because ComputeCue reads _coachPlan on every sample.
        _coachPlan = plan;
        if (plan is null || plan.Count == 0)
        {
            _coachTargetLap = null;
            _coachBraking = null;
            // Clears the on-track cue when the plan is removed.
            _dispatcher.BeginInvoke(() => _cueWidget?.Show(null, null, null));
            _dispatcher.BeginInvoke(() => _overlayVm.StatusText = _telemetry.TrackDisplayName + " · эталон: свой лучший круг");
            return;
        }

        // The plan is built with _trackLen as it stands at this call, which is 0 if no sample has
        // arrived yet.
        var (lap, braking) = CoachPlanReference.Build(plan, _trackLen, _telemetry.TrackName, _telemetry.CarName);
        _coachTargetLap = lap;
        _coachBraking = braking;
        _dispatcher.BeginInvoke(() => _overlayVm.StatusText =
            $"{_telemetry.TrackDisplayName} · ЭТАЛОН ТРЕНЕРА ({plan.Count} пометок)");
    }

    private void OnSample(TelemetrySample sample)
    {
        // Track length is learned from the largest lap distance seen.
        if (sample.LapDist > _trackLen) _trackLen = sample.LapDist;
        // The delta is computed against the DeltaCalculator reference even in coach mode.
        var liveDelta = _delta.ComputeLiveDelta(sample);
        StreamSink?.Invoke(sample, liveDelta);

        // Оценка запаса топлива в кругах
        double fuelLaps = ComputeFuelLaps(sample);
        int incidentLimit = _telemetry.IncidentLimit;

        // Source properties and fields are read into locals here, so the dispatched lambda works
        // on values from this moment.
        var bestLapText = _bestLapText;

        // В режиме тренера подставляем его торможения и идеальный круг вместо своих.
        var braking = _coachBraking ?? _brakingReference;
        // The coach values take priority; otherwise the own best lap and its braking zones are
        // used.
        var referenceLap = _coachTargetLap ?? _delta.Reference;

        // Подсказка на трассе — пересчитываем на фоне, применяем вместе с остальным в одном Invoke
        var cue = _cueWidget != null ? ComputeCue(sample) : (null!, null!, null);
        var flags = _telemetry.Flags;
        var practice = _telemetry.IsPractice;
        _dispatcher.BeginInvoke(() =>
        {
            _overlayVm.Update(sample, liveDelta);
            _cueWidget?.Show(cue.Item1, cue.Item2, cue.Item3);

            // Флаги в гонке: панель вверху, мигающие лампы, общая свечка
            _flagBar?.Update(flags);
            _flagLight?.Update(flags);
            _flagGlow?.Apply(flags);

            // Вне практики виджеты торможений и струнки скрыты,
            // флаги и тренерская подсказка остаются.
            if (practice)
            {
                _brakeWidget?.Update(sample, braking);
                _trajectoryWidget?.Update(sample);
            }
            else
            {
                // Outside practice, these two widgets are told to hide their content on every
                // sample.
                _brakeWidget?.SetContentVisible(false);
                _trajectoryWidget?.SetContentVisible(false);
            }
            // The pedals widget receives the full snapshot: the reference lap, delta, fuel laps,
            // incident limit and best lap text.
            _pedalsWidget?.Update(sample, referenceLap, liveDelta, fuelLaps, incidentLimit, bestLapText);
            _wheelWidget?.Update(sample, referenceLap);
            _alertsWidget?.Update(sample, referenceLap);
        });
    }

    private double ComputeFuelLaps(TelemetrySample sample)
    {
        // A change in lap number marks a lap boundary. The very first sample only records a
        // baseline, because _fuelLap starts at -1.
        if (sample.Lap != _fuelLap)
        {
            // Новый круг: считаем расход закончившегося круга
            if (_fuelLap >= 0 && !sample.OnPitRoad)
            {
                double used = _fuelAtLapStart - sample.FuelLevel;
                // Usage of 0.05 or less is ignored. Otherwise the value is blended: a prior 3.0
                // and a new 3.5 give 3.0*0.6+3.5*0.4=3.2.
                if (used > 0.05)
                    _fuelPerLap = _fuelPerLap <= 0 ? used : _fuelPerLap * 0.6 + used * 0.4;
            }
            _fuelLap = sample.Lap;
            _fuelAtLapStart = sample.FuelLevel;
        }

        // Laps of fuel left; for example, 32 / 3.2 = 10. It returns 0 while consumption is still
        // unknown.
        return _fuelPerLap > 0 ? sample.FuelLevel / _fuelPerLap : 0;
    }

    private void OnLapCompleted(LapData lap)
    {
        // Invalid laps never become the reference.
        if (!lap.IsValid) return;

        // Если этот круг — новый эталон, обновляем дельту
        if (_delta.HasReference == false || lap.LapTime < _delta.ReferenceLapTime)
        {
            // Only the own reference (delta, text, braking zones, trajectory) is replaced. The
            // coach target and coach braking values are left unchanged.
            _delta.SetReference(NormalizedLap.FromLap(lap));
            _bestLapText = LapData.FormatLapTime(lap.LapTime);
            _brakingReference = BrakingReference.Build(lap);
            PublishReferenceTrajectory(lap);

            _dispatcher.BeginInvoke(() =>
                _overlayVm.StatusText = $"Новый эталон! {LapData.FormatLapTime(lap.LapTime)}");
        }
    }

    public void Dispose()
    {
        // Detaches every handler attached in the constructor; widget contents are left as they
        // are.
        _telemetry.Connected -= OnConnected;
        _telemetry.Disconnected -= OnDisconnected;
        _telemetry.SessionInfoUpdated -= OnSessionInfoUpdated;
        _telemetry.SampleReceived -= OnSample;
        _telemetry.GridUpdated -= OnGridUpdated;
        _recorder.LapCompleted -= OnLapCompleted;
    }
}
