/*
 * Simulates a car lapping a 5 km track with a single braking zone. Every timer tick it advances
 * the position, builds a sample and hands it to the callback together with a braking reference.
 * The constructor generates the reference lap once from the same speed and steering profile. The
 * live sample brakes harder than the reference through the middle of the zone, so a consumer sees
 * a deviation. Start puts the car at 8% of the lap with the session time at zero.
 */
using System.Windows.Threading;
using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

public sealed class DemoTelemetrySource
{
    /// <summary>
    /// Converts speed into lap fraction per tick and scales LapDist.
    /// </summary>
    private const float TrackLength = 5000f; // metres
    /// <summary>
    /// The braking zone runs from 24% to 33% of the lap; speed, steering and the reference brake
    /// are all shaped around it.
    /// </summary>
    private const float BrakeStartPct = 0.24f, BrakeEndPct = 0.33f;

    private readonly DispatcherTimer _timer;
    private readonly Action<TelemetrySample, BrakingReference> _onSample;
    private readonly BrakingReference _reference;
    private float _pct;
    private double _sessionTime;

    public NormalizedLap ReferenceLap { get; }
    public bool IsRunning => _timer.IsEnabled;

    public DemoTelemetrySource(Action<TelemetrySample, BrakingReference> onSample)
    {
        _onSample = onSample;

        var refLap = BuildReferenceLap();
        _reference = BrakingReference.Build(refLap);
        ReferenceLap = NormalizedLap.FromLap(refLap);
        // Ticks roughly every 16 ms on the dispatcher of the creating thread, so the callback runs
        // there.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += OnTick;
    }

    public void Start()
    {
        _pct = 0.08f;
        _sessionTime = 0;
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    private void OnTick(object sender, EventArgs e)
    {
        float speed = SpeedAt(_pct);
        // A fixed step is used whatever the real spacing between ticks, so simulated time runs
        // slow when ticks arrive late.
        float dtTick = 0.016f;
        // At 72 m/s one tick advances 72 * 0.016 / 5000 = 0.00023 of a lap.
        _pct += speed * dtTick / TrackLength;
        // Subtracting 1 rather than zeroing keeps the overshoot past the line.
        if (_pct >= 1f) _pct -= 1f;
        _sessionTime += dtTick;

        float refBrake = _reference.RequiredBrake(_pct);
        float actualBrake = refBrake;
        if (refBrake > 0.05f)
        {
            // phase0 goes from 0 at the zone start to 1 at its end; between 0.25 and 0.55 the
            // brake is 0.2 above the reference, capped at 1, e.g. 0.9 becomes 1.0.
            float phase0 = (_pct - BrakeStartPct) / (BrakeEndPct - BrakeStartPct);
            if (phase0 > 0.25f && phase0 < 0.55f) actualBrake = Math.Min(1f, refBrake + 0.20f);
        }

        var sample = new TelemetrySample
        {
            SessionTime = _sessionTime,
            Lap = 1,
            LapDistPct = _pct,
            LapDist = _pct * TrackLength,
            LapCurrentLapTime = (float)_sessionTime,
            Speed = speed,
            Throttle = refBrake > 0.05f ? 0f : 1f,
            Brake = actualBrake,
            Gear = speed > 60f ? 6 : speed > 40f ? 4 : 3,
            Rpm = 6000f + speed * 20f,
            SteeringAngle = SteerAt(_pct) * 1.18f,
            OnPitRoad = false,
        };

        _onSample(sample, _reference);
    }

    /// <summary>
    /// Zero outside 24%–43%, a negative half-sine of amplitude 2.6 inside; the live sample scales
    /// it by 1.18 against the reference.
    /// </summary>
    private static float SteerAt(float pct) =>
        pct < BrakeStartPct || pct > BrakeEndPct + 0.10f ? 0f
        : -(float)Math.Sin((pct - BrakeStartPct) / (BrakeEndPct + 0.10f - BrakeStartPct) * Math.PI) * 2.6f;

    private static float SpeedAt(float pct)
    {
        const float fastSpeed = 72f, corner = 27f;
        // 72 before the zone, falls linearly to 27 at its end, then rises by 260 per lap fraction,
        // capped at +45; at 0.40 that gives 27 + 0.07 * 260 = 45.2.
        if (pct < BrakeStartPct) return fastSpeed;
        if (pct < BrakeEndPct)
        {
            float phase = (pct - BrakeStartPct) / (BrakeEndPct - BrakeStartPct);
            return fastSpeed - phase * (fastSpeed - corner);
        }
        return corner + Math.Min(45f, (pct - BrakeEndPct) * 260f);
    }

    private static LapData BuildReferenceLap()
    {
        var lap = new LapData { Track = "demo", TrackDisplayName = "Демо-трасса", Car = "demo-car", LapTime = 90, IsValid = true };
        for (int i = 0; i < NormalizedLap.BinCount; i++)
        {
            float pct = i / (float)NormalizedLap.BinCount;
            float brk = 0f;
            if (pct >= BrakeStartPct && pct < BrakeEndPct)
            {
                float phase = (pct - BrakeStartPct) / (BrakeEndPct - BrakeStartPct);
                // The brake ramps from 0 to 1 over the first 15% of the zone, then falls linearly
                // to 0.15 at its end.
                brk = phase < 0.15f ? phase / 0.15f : 1f - (phase - 0.15f) / 0.85f * 0.85f;
            }
            lap.Samples.Add(new TelemetrySample
            {
                SessionTime = i * (90.0 / NormalizedLap.BinCount),
                Lap = 1,
                LapDistPct = pct,
                LapDist = pct * TrackLength,
                LapCurrentLapTime = i * (90f / NormalizedLap.BinCount),
                Speed = SpeedAt(pct),
                Throttle = brk > 0.05f ? 0 : 1,
                Brake = brk,
                SteeringAngle = SteerAt(pct),
                Gear = 5,
                Rpm = 7000,
            });
        }
        return lap;
    }
}
