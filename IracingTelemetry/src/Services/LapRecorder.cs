using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

/// <summary>
/// Записывает «эталонный» круг. В отличие от фиксированной дорожки, треки iRacing —
/// их сотни и все новые, и эталон в iBT есть не на каждом. Поэтому реальные круги
/// записываются здесь сами, а живой круг сравнивается с лучшим из них — на дорожке,
/// где эталона нет вовсе.
///
/// Резать круг по пересечению линии старта (как это сделано для записей iBT) нельзя:
/// круг считается по сессионному времени, а оно лжёт. После паузы или сброса к
/// pit-выезду координата миграет на 10–30 м от истинной линии, и пересечение
/// фиксируется уже после него — реальный круг обрывается посреди дорожки. Поэтому
/// граница теперь — смена счётчика lap.
/// </summary>
public sealed class LapRecorder
{
    private readonly ITelemetrySource _telemetry;
    private readonly LapStore _store;
    private readonly List<TelemetrySample> _buffer = new(8192);
    /// <summary>Stop и Disconnected приходят не из потока сэмплов; буфер и счётчик меняются под ним.</summary>
    private readonly object _gate = new();
    private int _currentLapNumber = int.MinValue;
    private bool _pittedThisLap;

    /// <summary>Вызывается из любого потока, когда круг записан и сохранён.</summary>
    public event Action<LapData>? LapCompleted;

    public bool IsRecording { get; private set; }

    public LapRecorder(ITelemetrySource telemetry, LapStore store)
    {
        _telemetry = telemetry;
        _store = store;
    }

    public void Start()
    {
        if (IsRecording) return;
        IsRecording = true;
        Reset();
        _telemetry.SampleReceived += OnSample;
        _telemetry.Disconnected += OnDisconnected;
    }

    public void Stop()
    {
        if (!IsRecording) return;
        IsRecording = false;
        _telemetry.SampleReceived -= OnSample;
        _telemetry.Disconnected -= OnDisconnected;
        Reset();
    }

    private void Reset()
    {
        lock (_gate)
        {
            _buffer.Clear();
            _currentLapNumber = int.MinValue;
            _pittedThisLap = false;
        }
    }

    /// <summary>
    /// A disconnect drops the partial lap. The next sample restarts the count as if freshly
    /// started.
    /// </summary>
    private void OnDisconnected() => Reset();

    private void OnSample(TelemetrySample sample)
    {
        lock (_gate)
        {
            // int.MinValue means no lap counter has been seen yet. The first sample after start or
            // disconnect opens a lap without finalizing anything, so the partial lap in progress is
            // recorded from mid-track.
            if (_currentLapNumber == int.MinValue)
            {
                // Первый сэмпл только приходивших данных — счётчик до него неизвестен.
                _currentLapNumber = sample.Lap;
                _buffer.Clear();
                _pittedThisLap = sample.OnPitRoad;
                _buffer.Add(sample);
                return;
            }

            if (sample.Lap != _currentLapNumber)
            {
                // Lap time runs to the first sample of the next lap, not the last buffered one, so the
                // gap between the final two samples is counted.
                FinalizeLap(sample.SessionTime);
                _currentLapNumber = sample.Lap;
                _buffer.Clear();
                // The pit flag is cleared before the OnPitRoad check below sees this sample, so a
                // pit-road sample at the boundary marks the new lap, not the finished one.
                _pittedThisLap = false;
            }

            if (sample.OnPitRoad) _pittedThisLap = true;
            _buffer.Add(sample);
        }
    }

    private void FinalizeLap(double boundarySessionTime)
    {
        // Under 10 samples is treated as a fragment. It is neither saved nor reported through
        // LapCompleted.
        if (_buffer.Count < 10) return;

        var first = _buffer[0];
        double sessionLapTime = boundarySessionTime - first.SessionTime;

        var lap = new LapData
        {
            Track = _telemetry.TrackName,
            TrackDisplayName = _telemetry.TrackDisplayName,
            Car = _telemetry.CarName,
            LapNumber = _currentLapNumber,
            LapTime = sessionLapTime,
            RecordedAt = DateTime.Now,
            Samples = new List<TelemetrySample>(_buffer),
        };

        // Круг, на котором машина была в боксах, не является чистым временем круга,
        // даже если счётчик насчитал его лучшим; круг слишком короткий — обрыв, а не круг.
        lap.IsValid = !_pittedThisLap && lap.CoversFullLap && sessionLapTime > 5.0;

        Log.Info($"Круг {lap.LapNumber}: {lap.LapTime:0.000}с валиден={lap.IsValid} " +
                 $"сэмплов={lap.Samples.Count} трасса='{lap.TrackDisplayName}' машина='{lap.Car}'");
        // A failed save is only logged. LapCompleted still fires, so listeners can receive a lap
        // that is not on disk.
        try
        {
            _store.Save(lap);
        }
        catch (Exception ex)
        {
            Log.Error("Не удалось сохранить круг", ex);
        }

        // Raised on whatever thread delivered the telemetry sample.
        LapCompleted?.Invoke(lap);
    }
}
