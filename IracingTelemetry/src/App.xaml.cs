/*
 * Wires the application together at startup and tears it down on exit. OnStartup runs a fixed
 * sequence. It checks the license, restores the account session or asks for a login, and detects
 * the sim. It then builds the lap store, telemetry source, recorder, overlay widgets, LiveSession
 * and MainWindow, and links them through callbacks for lap upload, coach plans and the OBS stream.
 * The telemetry starts only after the main window is shown. The services are kept in fields so
 * that OnLapUpload and OnExit can reach them, and any early exit during startup leaves the later
 * fields null.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IracingTelemetry.Models;
using IracingTelemetry.Overlay;
using IracingTelemetry.Overlay.Widgets;
using IracingTelemetry.Services;

namespace IracingTelemetry
{
    public partial class App : Application
    {
        /// <summary>
        /// The null! initializers only silence nullability warnings. A field stays null if
        /// OnStartup returns before assigning it, which is why OnExit uses ?. and OnLapUpload
        /// checks _api.
        /// </summary>
        private ITelemetrySource _telemetry = null!;
        private LapStore _store = null!;
        private LapRecorder _recorder = null!;
        private DeltaCalculator _delta = null!;
        private OverlayViewModel _overlayVm = null!;
        private OverlayWindow _overlay = null!;
        private LiveSession _session = null!;
        private OverlayManager _overlayManager = null!;
        private BrakeCoachWidget _brakeWidget = null!;
        private PedalsWidget _pedalsWidget = null!;
        private SteeringWheelWidget _wheelWidget = null!;
        private AlertsWidget _alertsWidget = null!;
        private RelativeWidget _relativeWidget = null!;
        private StandingsWidget _standingsWidget = null!;
        private RadarWidget _radarWidget = null!;
        private CoachCueWidget _cueWidget = null!;
        private LiveTrajectoryWidget _trajectoryWidget = null!;
        private FlagBarWidget _flagBarWidget = null!;
        private FlagLightWidget _flagLightWidget = null!;

        private ScreenFlagGlow _flagGlow = null!;
        private AccountStore _accountStore = null!;
        private ApiClient _api = null!;
        /// <summary>
        /// Resolved once in OnStartup. It picks the lap folder, the telemetry source and the status
        /// text.
        /// </summary>
        private SimId _simId;
        /// <summary>
        /// Set by SimDetector.Resolve when it reports more than one candidate; it only changes the
        /// status text shown at the end of startup.
        /// </summary>
        private bool _simAmbiguous;
        private StreamOverlayServer _streamServer = null!;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Log.Init(AppInfo.Version);
            HookExceptionLogging();
            // Without explicit shutdown, WPF could end the app when the license or login dialog
            // closes, before any main window exists. Every exit path here must therefore call
            // Shutdown itself.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // лицензия: без действующего доступа — окно промокода; отмена закрывает программу
            var license = new LicenseManager();
            // The promo dialog appears only when the license is not Active. Any dialog result
            // other than true, including closing the window, exits the app.
            if (license.Check() != LicenseStatus.Active && new LoginWindow(license).ShowDialog() != true)
            {
                Log.Info("Доступ не активирован — выход.");
                Shutdown();
                return;
            }

            _accountStore = new AccountStore();
            _api = new ApiClient(_accountStore);

            // вход в аккаунт
            bool restored = false;
            if (_accountStore.HasSession)
            {
                try
                {
                    var restoreTask = _api.RestoreSessionAsync();
                    // Wait returns false when the 8-second timeout expires, and Result is read
                    // only if it completed. A timeout, a false result or an exception all fall
                    // through to the login dialog.
                    restored = restoreTask.Wait(TimeSpan.FromSeconds(8)) && restoreTask.Result;
                }
                catch { /* сеть недоступна — просим войти */ }
            }
            if (!restored)
            {
                var login = new AccountLoginWindow(_api);
                if (login.ShowDialog() != true)
                {
                    Log.Info("Вход отменён — выход.");
                    Shutdown();
                    return;
                }
            }
            // Reached only after a restored session or a successful login dialog.
            Log.Info("Вход выполнен: " + _api.Email);

            Log.Info("Инициализация сервисов…");
            var settings = OverlaySettings.Load();
            // источник телеметрии под активный сим: авто-детект по запущенному процессу
            // (iRacing/rF2/LMU) либо ручной выбор в настройках.
            var detector = new SimDetector();
            // ParseChoice turns the settings string into a choice for the detector. The running
            // list is used only in the log line below.
            _simId = detector.Resolve(SimDetector.ParseChoice(settings.Sim), out var running, out _simAmbiguous);
            SimContext.Set(_simId);
            Log.Info($"Активный сим: {SimContext.Name} (выбор='{settings.Sim}', запущено=[{string.Join(",", running.Select(SimDetector.Name))}])");

            // круги хранятся у каждого сима отдельно (legacy путь — только для iRacing)
            string? simLapsDir = _simId == SimId.IRacing
                ? null
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                               "IracingTelemetry", "laps", SimContext.Current);
            // For iRacing, null leaves the folder choice to LapStore. For another sim the path is
            // Documents\IracingTelemetry\laps\ plus SimContext.Current, so each sim's laps stay
            // apart.
            _store = new LapStore(simLapsDir);

            // Only Le Mans Ultimate gets LmuTelemetrySource; every other sim id uses
            // TelemetryService.
            _telemetry = _simId == SimId.LeMansUltimate
                ? new LmuTelemetrySource()
                : new TelemetryService();
            _recorder = new LapRecorder(_telemetry, _store);
            _delta = new DeltaCalculator();
            // Each lap the recorder completes goes to OnLapUpload, which filters it before
            // uploading.
            _recorder.LapCompleted += OnLapUpload;

            _overlayVm = new OverlayViewModel();
            _overlay = new OverlayWindow(_overlayVm);

            _overlayManager = new OverlayManager(settings);

            _brakeWidget = new BrakeCoachWidget();

            _pedalsWidget = new PedalsWidget();
            _wheelWidget = new SteeringWheelWidget();

            _alertsWidget = new AlertsWidget();
            // Alerts read the loaded settings directly; the other widgets are created without
            // them.
            _alertsWidget.BindSettings(settings);

            _relativeWidget = new RelativeWidget();
            _standingsWidget = new StandingsWidget();
            _radarWidget = new RadarWidget();
            _cueWidget = new CoachCueWidget();
            _trajectoryWidget = new LiveTrajectoryWidget();
            _flagBarWidget = new FlagBarWidget();
            _flagLightWidget = new FlagLightWidget();
            _flagGlow = new ScreenFlagGlow();
            _flagGlow.SetEnabled(settings.FlagGlowEnabled);

            // Every overlay window except _flagGlow is handed to the manager. The glow's on/off
            // state comes from settings above, and it is passed on to LiveSession and MainWindow.
            _overlayManager.Add(_overlay);
            _overlayManager.Add(_brakeWidget);
            _overlayManager.Add(_pedalsWidget);
            _overlayManager.Add(_wheelWidget);
            _overlayManager.Add(_alertsWidget);
            _overlayManager.Add(_relativeWidget);
            _overlayManager.Add(_standingsWidget);
            _overlayManager.Add(_radarWidget);
            _overlayManager.Add(_cueWidget);
            _overlayManager.Add(_trajectoryWidget);
            _overlayManager.Add(_flagBarWidget);
            _overlayManager.Add(_flagLightWidget);
            // Hotkeys are registered after all twelve Add calls, so they cover every registered
            // overlay.
            _overlayManager.RegisterHotkeys();
            // LiveSession and MainWindow receive the same widget instances that the manager holds.
            _session = new LiveSession(_telemetry, _recorder, _store, _delta, _overlayVm, Dispatcher,
                _brakeWidget, _pedalsWidget, _wheelWidget, _alertsWidget,
                _relativeWidget, _standingsWidget, _radarWidget, _cueWidget,
                _trajectoryWidget, _flagBarWidget, _flagGlow, _flagLightWidget);

            var main = new MainWindow(_telemetry, _store, _recorder,
                _overlay, _overlayManager,
                _brakeWidget, _pedalsWidget, _wheelWidget, _alertsWidget,
                settings, _api);
            MainWindow = main;

            // аннотации круга с сервера передаём в живую сессию
            main.CoachViewPanel.CoachPlanReceived = plan => _session.SetCoachPlan(plan);

            // ScreenFlagGlow — управляется LiveSession; передаём подсветку/бар/лампу в MainWindow.
            main.FlagGlow = _flagGlow;
            main.FlagBar  = _flagBarWidget;
            main.FlagLight = _flagLightWidget;

            // OBS-оверлей: локальный сервер
            _streamServer = new StreamOverlayServer();
            // The sink is wired whether or not StreamEnabled is set; MainWindow also receives the
            // server.
            _session.StreamSink = (s, delta) => _streamServer.Push(s, delta);
            main.StreamServer = _streamServer;
            if (settings.StreamEnabled)
            {
                // A failed start is only logged, and the app continues without the OBS overlay.
                try { _streamServer.Start(settings.StreamPort); }
                catch (Exception ex) { Log.Error("OBS-оверлей не запустился", ex); }
            }

            main.Show();
            Log.Info("Главное окно показано, оверлей поднят.");
            // The recorder and telemetry start only after the main window is shown and all
            // callbacks are wired.
            _recorder.Start();
            _telemetry.Start();
            if (_simId == SimId.LeMansUltimate)
                _overlayVm.StatusText = "Le Mans Ultimate — нужен плагин rFactor2SharedMemoryMapPlugin64.dll";
            // This check runs after the LMU one, so when both apply the ambiguity message
            // overwrites the plugin hint.
            if (_simAmbiguous)
                _overlayVm.StatusText = "Запущено несколько симуляторов — выбери нужный в Настройках";
        }

        private void OnLapUpload(LapData lap)
        {
            // Laps completed without a signed-in account are not uploaded.
            if (_api == null || !_api.IsSignedIn) return;
            if (!lap.IsValid || !lap.CoversFullLap) return; // только зачётные полные круги
            // The upload is not awaited. If it faults and nobody observes the task, the
            // UnobservedTaskException handler below logs it.
            _ = _api.UploadLapAsync(lap);
        }

        /// <summary>Логируем любые необработанные исключения и показываем понятную ошибку
        /// вместо тихого закрытия — диагностика «закрывается без предупреждения».</summary>
        private void HookExceptionLogging()
        {
            // Marking the exception handled keeps the UI thread alive, so the user sees the dialog
            // instead of the app closing.
            DispatcherUnhandledException += (_, args) =>
            {
                Log.Error("Необработанное исключение UI-потока", args.Exception);
                MessageBox.Show("Произошла ошибка. Она записана в лог:\n" + Log.Directory +
                    "\n\nПришлите этот файл разработчику.",
                    "iRacing Telemetry", MessageBoxButton.OK, MessageBoxImage.Warning);
                args.Handled = true; // не даём приложению умереть молча — окно остаётся живым
            };
            // This handler can only log; the process still terminates after it runs.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                Log.Error("Фатальное исключение (приложение завершается)", args.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Log.Error("Необработанное исключение в задаче", args.Exception);
                // Once logged, the exception is marked observed so it is not raised again.
                args.SetObserved();
            };
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.Info("Приложение закрыто.");
            // The ?. calls cover an exit during startup, before these fields were assigned.
            _streamServer?.Dispose();
            // Exceptions from closing the glow window are swallowed so the remaining disposals
            // still run.
            try { _flagGlow?.Close(); } catch { }
            _session?.Dispose();
            _overlayManager?.Dispose();
            _recorder?.Stop();
            // The telemetry source is disposed last, after the recorder that reads from it has
            // been stopped.
            _telemetry?.Dispose();
            base.OnExit(e);
        }
    }
}
