using System.ComponentModel;
using System.Runtime.CompilerServices;
using IracingTelemetry.Models;

namespace IracingTelemetry.Overlay;

/// <summary>Статус, живая дельта и время текущего круга для окна оверлея.</summary>
public sealed class OverlayViewModel : INotifyPropertyChanged
{
    private string _statusText = "Ожидание симулятора…";
    private string _deltaText = "--.--";
    private string _lapTimeText = LapData.FormatLapTime(0);

    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
    public string DeltaText { get => _deltaText; private set => Set(ref _deltaText, value); }
    public string LapTimeText { get => _lapTimeText; private set => Set(ref _lapTimeText, value); }

    public void Update(TelemetrySample sample, double? delta)
    {
        // без эталона дельты нет — прочерк
        DeltaText = delta is { } d ? (d >= 0 ? "+" : "") + d.ToString("0.00") : "--.--";
        LapTimeText = LapData.FormatLapTime(sample.LapCurrentLapTime);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set(ref string field, string value, [CallerMemberName] string? name = null)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
