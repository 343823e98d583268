using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IracingTelemetry.Garage;
using IracingTelemetry.Models;
using IracingTelemetry.Overlay;
using IracingTelemetry.Overlay.Widgets;
using IracingTelemetry.Services;

namespace IracingTelemetry;

/// <summary>
/// Главное окно: Гараж (статистика связки трасса/машина, рекорды), Анализ, Повороты, Тренер,
/// Настройки (сим, виджеты, флаги, OBS, демо оверлея, аккаунт) и строка статуса.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ITelemetrySource _telemetry;
    private readonly LapStore _store;
    private readonly OverlayManager _overlayManager;
    private readonly BrakeCoachWidget _brake;
    private readonly PedalsWidget _pedals;
    private readonly SteeringWheelWidget _wheel;
    private readonly AlertsWidget _alerts;
    private readonly OverlaySettings _settings;
    private readonly ApiClient _api;
    private readonly GarageViewModel _garage = new();
    private List<LapData>? _demoLaps;
    private DemoTelemetrySource? _overlayDemo;
    /// <summary>
    /// An empty _track means no track and car pair is known. The leaderboard and the best-lap
    /// download then do nothing.
    /// </summary>
    private string _track = "", _car = "";

    public ScreenFlagGlow? FlagGlow { get; set; }
    public FlagBarWidget? FlagBar { get; set; }
    public FlagLightWidget? FlagLight { get; set; }
    public StreamOverlayServer? StreamServer { get; set; }

    public MainWindow(ITelemetrySource telemetry, LapStore store, LapRecorder recorder,
        OverlayWindow overlay, OverlayManager overlayManager,
        BrakeCoachWidget brake, PedalsWidget pedals, SteeringWheelWidget wheel, AlertsWidget alerts,
        OverlaySettings settings, ApiClient api)
    {
        _telemetry = telemetry;
        _store = store;
        _overlayManager = overlayManager;
        _brake = brake;
        _pedals = pedals;
        _wheel = wheel;
        _alerts = alerts;
        _settings = settings;
        _api = api;
        InitializeComponent();

        GaragePanel.DataContext = _garage;
        StatusLine.DataContext = overlay.DataContext;
        Analysis.Attach(store);
        CoachViewPanel.Init(api, telemetry);

        SimCombo.ItemsSource = new[] { "Авто", "iRacing", "Le Mans Ultimate" };
        // The combo items must stay in SimChoice order, because the index and the enum are cast
        // into each other here and in Sim_Changed.
        SimCombo.SelectedIndex = (int)SimDetector.ParseChoice(settings.Sim);
        WidgetList.ItemsSource = overlayManager.Widgets
            .Select(w => new { Name = w.DisplayName, Visible = overlayManager.IsVisible(w), Widget = w }).ToList();
        GlowCheck.IsChecked = settings.FlagGlowEnabled;
        StreamCheck.IsChecked = settings.StreamEnabled;
        StreamPortBox.Text = settings.StreamPort.ToString();
        AccountText.Text = $"{api.DisplayName} · {api.Email} · роль: {api.Role}";

        // круги и сессия приходят из потока телеметрии — обновляем через Dispatcher
        telemetry.SessionInfoUpdated += () => Dispatcher.BeginInvoke(RefreshData);
        recorder.LapCompleted += _ => Dispatcher.BeginInvoke(RefreshData);
        // The garage fills immediately. The session text appears only after the server answers.
        Loaded += async (_, _) =>
        {
            RefreshData();
            CoachViewPanel.Refresh();
            SessionText.Text = await _api.CheckSessionAsync() switch
            {
                ApiClient.SessionState.Ok => "Сессия активна.",
                ApiClient.SessionState.Unauthorized => "Сессия истекла — выйди и войди заново.",
                _ => "Нет связи с сервером Delta.",
            };
        };
        Closed += (_, _) =>
        {
            _overlayDemo?.Stop();
            // Closing the main window ends the whole application, overlay windows included. The
            // demo is stopped first.
            Application.Current.Shutdown();
        };
    }

    // ---------- Гараж, анализ, повороты ----------

    private void RefreshData()
    {
        IReadOnlyList<LapData> all, trackCar;
        string display;
        if (DemoDataCheck.IsChecked == true)
        {
            // Demo laps are generated once and cached. The same list serves as both all laps and
            // this pair's laps, and its first lap names the pair, so it must not be empty.
            all = trackCar = _demoLaps ??= DemoLaps.Generate();
            (_track, display, _car) = (all[0].Track, all[0].TrackDisplayName, all[0].Car);
        }
        else
        {
            all = _store.EnumerateRecent(500);
            // связка из телеметрии, как только она известна, иначе — последнего записанного круга
            var newest = all.FirstOrDefault();
            // "unknown-track" is the value the telemetry reports before session info arrives.
            // Until then the pair comes from the newest stored lap.
            if (_telemetry.TrackName != "unknown-track")
                (_track, display, _car) = (_telemetry.TrackName, _telemetry.TrackDisplayName, _telemetry.CarName);
            else if (newest != null)
                (_track, display, _car) = (newest.Track, newest.TrackDisplayName, newest.Car);
            else
                (_track, display, _car) = ("", "—", "—");
            // With no known pair the store is not queried and the garage gets an empty list.
            trackCar = _track.Length > 0 ? _store.LoadLaps(_track, _car) : new List<LapData>();
        }
        _garage.Load(trackCar, all, display, _car);
        // анализу — те же круги, без второго чтения архива (сам он берёт 200 последних)
        Analysis.SetLaps(DemoDataCheck.IsChecked == true ? all : all.Take(200).ToList());
        Analysis.Refresh();
        Corners.SetModel(TrackModel.Build(trackCar));
        // The leaderboard load is started without awaiting, so RefreshData returns before the list
        // is filled.
        _ = LoadLeaderboard();
    }

    private void DemoData_Click(object sender, RoutedEventArgs e) => RefreshData();

    private async Task LoadLeaderboard()
    {
        if (_track.Length == 0) { LeaderList.ItemsSource = null; LeaderNote.Text = ""; return; }
        var rows = await _api.LeaderboardAsync(_track, _car);
        LeaderList.ItemsSource = rows.Select((r, i) => new
        {
            Pos = i + 1,
            Name = r.name,
            Time = LapData.FormatLapTime(r.lapTime),
            Date = r.recordedAt.ToLocalTime().ToString("dd.MM.yy"),
        }).ToList();
        LeaderNote.Text = rows.Count == 0 ? "Рекордов на этой связке пока нет." : "";
    }

    private async void DownloadBest_Click(object sender, RoutedEventArgs e)
    {
        if (_track.Length == 0) return;
        var meta = await _api.BestLapMetaAsync(_track, _car);
        var lap = meta is null ? null : await _api.DownloadLapAsync(meta.id);
        // A missing meta and a failed download both give the same message.
        if (meta is null || lap is null) { LeaderNote.Text = "Лучший круг скачать не удалось."; return; }
        _store.Save(lap);
        LeaderNote.Text = $"Круг {meta.name} {LapData.FormatLapTime(meta.lapTime)} сохранён — он станет эталоном.";
        // Refreshing after the save lets the downloaded lap show in the garage and analysis.
        RefreshData();
    }

    // ---------- Настройки ----------

    private void Sim_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 while the selection is cleared. Nothing is saved then.
        if (SimCombo.SelectedIndex < 0) return;
        _settings.Sim = SimDetector.ChoiceToString((SimChoice)SimCombo.SelectedIndex);
        _settings.Save();
    }

    private void WidgetVisible_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { Tag: WidgetWindow w } cb) _overlayManager.SetVisible(w, cb.IsChecked == true);
    }

    private void EditMode_Click(object sender, RoutedEventArgs e) => _overlayManager.EditMode = EditModeCheck.IsChecked == true;

    private void Glow_Click(object sender, RoutedEventArgs e)
    {
        _settings.FlagGlowEnabled = GlowCheck.IsChecked == true;
        FlagGlow?.SetEnabled(_settings.FlagGlowEnabled);
        _settings.Save();
    }

    private void Stream_Click(object sender, RoutedEventArgs e)
    {
        // On an invalid port the checkbox reverts to the saved setting and nothing is stored.
        if (!int.TryParse(StreamPortBox.Text, out int port) || port is < 1 or > 65535)
        {
            StreamNote.Text = "Порт — число от 1 до 65535.";
            StreamCheck.IsChecked = _settings.StreamEnabled;
            return;
        }
        _settings.StreamEnabled = StreamCheck.IsChecked == true;
        _settings.StreamPort = port;
        // Settings are saved before the server starts, so an enabled setting and its port are
        // stored even if the port then fails to open.
        _settings.Save();
        try
        {
            if (_settings.StreamEnabled) StreamServer?.Start(port); else StreamServer?.Stop();
            StreamNote.Text = _settings.StreamEnabled ? $"Источник «Браузер» в OBS: http://localhost:{port}/" : "";
        }
        catch (Exception ex)
        {
            Log.Error("OBS-оверлей не запустился", ex);
            StreamNote.Text = "Не удалось открыть порт: " + ex.Message;
        }
    }

    /// <summary>Демо ведёт виджеты торможения, педалей, руля и предупреждений по демо-эталону;
    /// пока идёт — жёлтый флаг на полосе, лампе и подсветке.</summary>
    private void OverlayDemo_Click(object sender, RoutedEventArgs e)
    {
        // Stopping the demo also clears the yellow flag it set on the bar, lamp and glow.
        if (_overlayDemo is { IsRunning: true })
        {
            _overlayDemo.Stop();
            OverlayDemoBtn.Content = "Запустить демо";
            FlagBar?.Update(RaceFlags.None);
            FlagLight?.Update(RaceFlags.None);
            FlagGlow?.Reset();
            return;
        }
        // Created on the first click and reused afterwards. The callback reads _overlayDemo when
        // it runs, after the assignment has completed.
        _overlayDemo ??= new DemoTelemetrySource((s, braking) =>
        {
            var reference = _overlayDemo!.ReferenceLap;
            _brake.Update(s, braking);
            _pedals.Update(s, reference, null, 0, 0, "");
            _wheel.Update(s, reference);
            _alerts.Update(s, reference);
        });
        _overlayDemo.Start();
        OverlayDemoBtn.Content = "Остановить демо";
        FlagBar?.Update(RaceFlags.Yellow);
        FlagLight?.Update(RaceFlags.Yellow);
        FlagGlow?.Apply(RaceFlags.Yellow);
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        _api.SignOut();
        // Signing out ends the application rather than returning to a login screen.
        Application.Current.Shutdown();
    }
}
