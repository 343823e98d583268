/*
 * Runs the coach's window: a track map where the coach marks brake, throttle, coast and plain
 * zones, a live readout of one student's telemetry with a lap list, and per-track templates of
 * those marks. In live mode a WebSocket opened through the API client delivers JSON messages. A
 * background loop parses them and posts each frame to the UI thread, which feeds the map, the
 * gauges and the lap counter. In demo mode a 33 ms timer drives a simulated student along the
 * coach's own marks instead. Changes to the marks are serialized as a "plan" message and sent back
 * over the same socket, one send at a time. Closing the window stops the timer, cancels the
 * receive loop and starts closing the socket.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using IracingTelemetry.Garage;
using IracingTelemetry.Models;
using IracingTelemetry.Services;

namespace IracingTelemetry;

/// <summary>
/// Окно тренера: карта трассы с пометками, живая телеметрия
/// ученика и его круги, шаблоны пометок по трассам.
/// </summary>
public partial class CoachWindow : Window
{
    private readonly ApiClient _api;
    private readonly Guid? _studentId;
    private readonly bool _demo;
    /// <summary>
    /// Set only in live mode once the watch connection opens; shared by the receive loop, SendPlan
    /// and StopAll.
    /// </summary>
    private ClientWebSocket? _watchWs;
    private CancellationTokenSource? _watchCts;
    private readonly SemaphoreSlim _sendLock = new(1, 1);   // одна отправка плана за раз
    private DispatcherTimer? _demoTimer;
    private DemoStudent? _demoStudent;
    /// <summary>
    /// Holds the newest lap first and at most 30 rows. It is bound directly as the list's source,
    /// so every change needs an explicit Items.Refresh.
    /// </summary>
    private readonly List<LapRow> _laps = new();
    /// <summary>
    /// Zero until the first counted lap, which RecordLap reads as "no best yet".
    /// </summary>
    private double _bestLap;
    private int _lapNum;
    /// <summary>
    /// Lap-distance fraction of the previous frame; -1 means no frame seen yet, so the first frame
    /// can never count as a crossing.
    /// </summary>
    private float _lastLapPct = -1f;
    /// <summary>
    /// -1 until the first frame, whose timestamp then becomes the start of the first lap.
    /// </summary>
    private double _lapStartTs = -1;   // ts начала текущего круга

    public CoachWindow(ApiClient api, Guid? studentId, string studentName, bool demo)
    {
        InitializeComponent();
        _api = api;
        _studentId = studentId;
        _demo = demo;
        StudentName.Text = studentName;
        LapsList.ItemsSource = _laps;

        // Both handlers run on each annotation change: the plan goes to the student and the
        // start/end readouts of the selected mark are refreshed.
        LiveMap.AnnotationsChanged += SendPlan;
        LiveMap.AnnotationsChanged += RefreshPropsPos;

        // Панель свойств выбранного участка
        LiveMap.SelectionChanged += OnAnnotationSelected;
        // A force-profile edit changes both how the zone is drawn and what the student receives,
        // so the map is redrawn and the plan is sent.
        ForceEditor.Changed += () => { LiveMap.Redraw(); SendPlan(); };

        // Demo mode gets no hello message naming the track, so a fixed name is set here and
        // templates are looked up under it.
        if (_demo)
        {
            StCar.Text = "Демо-болид";
            StTrack.Text = "Демо-трасса";
            _trackName = "Демо-трасса";
        }
        // In live mode the template list first uses the default track name; a later hello message
        // replaces the name and reloads the list.
        Loaded += (_, _) =>
        {
            RefreshTemplates();
            if (_demo) StartDemo(); else StartWatch();
        };
        Closed += (_, _) => StopAll();
    }

    // ---------- Демо: ученик едет по пометкам тренера ----------

    private void StartDemo()
    {
        Status.Text = "🟢 Демо-ученик едет по твоим пометкам.";
        _demoStudent = new DemoStudent();
        // Each tick advances the simulated student by a fixed 0.033 s, matching the 33 ms
        // interval, so demo time only keeps pace with the clock while ticks arrive on time.
        _demoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _demoTimer.Tick += (_, _) =>
        {
            // The current marks are passed on every step. The delta readout gets 0, which displays
            // as a dash.
            var f = _demoStudent!.Step(0.033, LiveMap.Annotations);
            LiveMap.PushFrame(f.Pct, f.Throttle, f.Brake, f.Vx, f.Vy, f.Yaw, f.Ts);
            UpdateTelemetry(f.Throttle, f.Brake, f.Speed, f.Rpm, f.Gear, f.Steer, 0, f.Pct);
            RecordLap(f.Pct, f.Ts);
        };
        _demoTimer.Start();
    }

    /// <summary>
    /// Nudge size for a zone edge as a lap fraction: 0.002 moves the edge 0.2% of the lap per
    /// click.
    /// </summary>
    private const float PctStep = 0.002f;

    // ---------- Живой просмотр ----------

    private async void StartWatch()
    {
        // Without an API client or a student id there is nothing to watch, and the status text is
        // left unchanged.
        if (_api is null || _studentId is null) return;
        try
        {
            _watchCts = new CancellationTokenSource();
            _watchWs = await _api.OpenCoachWatchAsync(_studentId.Value, _watchCts.Token);
            Status.Text = "Подключено. Ждём телеметрию…";
            // The receive loop is started without awaiting so this handler returns at once; the
            // loop catches its own errors.
            _ = ReceiveWatch(_watchCts.Token);
        }
        catch (Exception ex)
        {
            // Any failure to open the connection ends up here, and no retry is made.
            Status.Text = "Не удалось подключиться: " + ex.Message +
                          " (ученик должен разрешить тебе живой доступ).";
        }
    }

    private async Task ReceiveWatch(CancellationToken ct)
    {
        // A local copy is taken so the loop keeps working on the connection it started with.
        var ws = _watchWs;
        if (ws is null) return;
        var buf = new byte[8192];
        using var msg = new System.IO.MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // Pieces are gathered until EndOfMessage, so a message bigger than the 8192-byte
                // buffer or split across several receives is parsed whole.
                var res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                if (res.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, res.Count);
                if (!res.EndOfMessage) continue;
                // GetBuffer returns the stream's whole backing array, so the length limits parsing
                // to this message's bytes.
                if (msg.Length > 0) ApplyMessage(msg.GetBuffer(), (int)msg.Length);
                // Resetting the length keeps the backing array for reuse by the next message.
                msg.SetLength(0);
            }
        }
        catch { /* соединение оборвано */ }
        // The connection is over: the socket is released here, whatever ended it.
        ws.Dispose();
        // The loop may resume off the UI thread, so the status change is marshalled to the
        // dispatcher.
        await Dispatcher.InvokeAsync(() => Status.Text = "Соединение закрыто (ученик выключил эфир или доступ отозван).");
    }

    /// <summary>
    /// Runs on the receive loop's thread. Parsing happens here and only UI work is posted to the
    /// dispatcher, so every value is copied into locals first, because the JsonDocument is disposed
    /// before the posted work runs.
    /// </summary>
    private void ApplyMessage(byte[] buf, int count)
    {
        try
        {
            using var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(buf, 0, count));
            var root = doc.RootElement;
            // A hello message carries the session's track and car. Empty or missing values leave
            // the labels as they are, and a new track name reloads the template list for that
            // track.
            if (root.TryGetProperty("k", out var k) && k.GetString() == "hello")
            {
                var track = root.TryGetProperty("track", out var tt) ? tt.GetString() ?? "" : "";
                var car = root.TryGetProperty("car", out var cc) ? cc.GetString() ?? "" : "";
                _ = Dispatcher.BeginInvoke(() =>
                {
                    if (track.Length > 0) { StTrack.Text = track; _trackName = track; RefreshTemplates(); }
                    if (car.Length > 0) StCar.Text = car;
                });
                return;
            }
            // Any other message is a telemetry frame, and "t" is used as the lap-distance
            // fraction. A missing or non-numeric field reads as 0, so a partial frame still
            // updates every gauge.
            float t = GetF(root, "t"), th = GetF(root, "th"), br = GetF(root, "br");
            float sp = GetF(root, "sp"), vx = GetF(root, "vx"), vy = GetF(root, "vy"), yaw = GetF(root, "yaw");
            float rpm = GetF(root, "rpm"), st = GetF(root, "st"), dl = GetF(root, "dl");
            double ts = root.TryGetProperty("ts", out var tsv) && tsv.ValueKind == JsonValueKind.Number ? tsv.GetDouble() : 0;
            int g = GetI(root, "g");
            _ = Dispatcher.BeginInvoke(() =>
            {
                Status.Text = "🔴 Смотрим вживую.";
                LiveMap.PushFrame(t, th, br, vx, vy, yaw, ts);
                UpdateTelemetry(th, br, sp, rpm, g, st, dl, t);
                RecordLap(t, ts);
            });
        }
        catch { /* битое сообщение — пропускаем */ }
    }

    /// <summary>
    /// A crossing is detected when the lap fraction drops by more than half a lap between frames,
    /// e.g. 0.98 then 0.01. The lap time is the timestamp difference since the previous crossing: a
    /// crossing at 100.0 and another at 192.5 gives a lap of 92.5.
    /// </summary>
    private void RecordLap(float pct, double ts)
    {
        if (_lastLapPct >= 0 && pct < _lastLapPct - 0.5f && _lapStartTs >= 0)
        {
            var t = ts - _lapStartTs;
            // Only times between 3 and 600 are listed; a shorter or longer span still restarts
            // timing below without adding a row.
            if (t > 3 && t < 600)
            {
                _lapNum++;
                _laps.Insert(0, new LapRow { Num = _lapNum.ToString(), Time = LapData.FormatLapTime(t) });
                // The oldest row sits at the end and is dropped past 30.
                if (_laps.Count > 30) _laps.RemoveAt(_laps.Count - 1);
                LapsList.Items.Refresh();
                LapsEmpty.Visibility = Visibility.Collapsed;
                // The best time covers every counted lap, including rows already dropped from the
                // list.
                if (_bestLap <= 0 || t < _bestLap) { _bestLap = t; StBest.Text = LapData.FormatLapTime(t); }
            }
            _lapStartTs = ts;
        }
        if (_lapStartTs < 0) _lapStartTs = ts;
        _lastLapPct = pct;
        // Shows the lap in progress, one past the number of counted laps.
        StLap.Text = (_lapNum + 1).ToString();
    }

    /// <summary>
    /// Pedal bars are 160 wide at full input and the steering thumb moves up to 100 either side,
    /// clamped. The steering percent text shows the raw value. Speed is scaled by 3.6 for display,
    /// so 50 shows as 180.
    /// </summary>
    private void UpdateTelemetry(float throttle, float brake, float speed, float rpm, int gear, float steer, float delta, float pct)
    {
        ThrottleFill.Width = Math.Clamp(throttle, 0, 1) * 160;
        BrakeFill.Width = Math.Clamp(brake, 0, 1) * 160;
        SteerThumb.Margin = new Thickness(Math.Clamp(steer, -1f, 1f) * 100, 0, 0, 0);
        RoSteer.Text = $"{steer * 100f:0}%";
        RoSpeed.Text = (speed * 3.6).ToString("0");
        RoRpm.Text = rpm.ToString("0");
        // Gear 0 shows N and any negative gear shows R.
        RoGear.Text = gear == 0 ? "N" : (gear < 0 ? "R" : gear.ToString());
        // A delta below 0.001 in size shows a dash; a positive one gets a plus sign (0.25 shows
        // "+0.25"), while a negative one already carries its minus sign.
        RoDelta.Text = Math.Abs(delta) < 0.001 ? "—" : (delta > 0 ? "+" : "") + delta.ToString("0.00");
        RoLapDist.Text = (pct * 100f).ToString("0.0") + "%";
    }

    // ---------- План тренера → ученику ----------

    private async void SendPlan()
    {
        // Nothing is sent in demo mode or once the socket is not open. Changes made then are not
        // sent later on their own.
        var ws = _watchWs;
        if (ws is null || ws.State != WebSocketState.Open) return;
        // The whole set of marks is sent each time: id, kind as its integer value, start and end
        // fractions, the force-profile points and the note.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            k = "plan",
            items = LiveMap.Annotations.Select(a => new
            {
                id = a.Id, kind = (int)a.Kind, s = a.StartPct, e = a.EndPct,
                f = a.Force.Select(n => new { t = n.T, v = n.V }), note = a.Note
            })
        });
        // Sends go out one at a time in call order, so the last change is the last plan sent. A
        // failed send is ignored; the next change sends the full plan again.
        await _sendLock.WaitAsync();
        try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { }
        finally { _sendLock.Release(); }
    }

    // ---------- Панель свойств выбранного участка ----------

    private void OnAnnotationSelected(CoachAnnotation? a)
    {
        // Clearing the selection hides the properties and unbinds the force editor.
        if (a is null)
        {
            PropsPanel.Visibility = Visibility.Collapsed;
            PropsEmpty.Visibility = Visibility.Visible;
            ForceEditor.Bind(null);
            return;
        }
        // Selecting a mark switches the side panel to the properties tab.
        ShowTab(true);
        PropsEmpty.Visibility = Visibility.Collapsed;
        PropsPanel.Visibility = Visibility.Visible;

        // The title names the zone edge the mark reports as being edited.
        PropTitle.Text = KindName(a.Kind) + " · двигаем: " + (a.EditingEnd ? "конец" : "начало");
        PropStart.Text = $"{a.StartPct * 100f:0.0}%";
        PropEnd.Text = $"{a.EndPct * 100f:0.0}%";

        ForcePanel.Visibility = a.HasForce ? Visibility.Visible : Visibility.Collapsed;
        if (a.HasForce)
        {
            // Only Brake gets the braking title; every other mark with a force profile is titled
            // as a throttle profile.
            ForceTitle.Text = (a.Kind == CoachAnnKind.Brake ? "ПРОФИЛЬ ТОРМОЖЕНИЯ" : "ПРОФИЛЬ ГАЗА") + " (вдоль зоны →)";
            ForceEditor.Bind(a);
        }
        else ForceEditor.Bind(null);
    }

    /// <summary>
    /// Only the start/end readouts are refreshed, since this runs on every annotation change and
    /// after each nudge.
    /// </summary>
    private void RefreshPropsPos()
    {
        var a = LiveMap.Selected;
        if (a is null) return;
        PropStart.Text = $"{a.StartPct * 100f:0.0}%";
        PropEnd.Text = $"{a.EndPct * 100f:0.0}%";
    }

    /// <summary>
    /// Segment and any unlisted kind fall to the generic name.
    /// </summary>
    private static string KindName(CoachAnnKind k) => k switch
    {
        CoachAnnKind.Brake => "Зона торможения",
        CoachAnnKind.Coast => "Зона наката",
        CoachAnnKind.Throttle => "Зона газа",
        _ => "Участок",
    };

    private void AddBrake_Click(object s, RoutedEventArgs e) => LiveMap.AddAnnotation(CoachAnnKind.Brake);
    private void AddThrottle_Click(object s, RoutedEventArgs e) => LiveMap.AddAnnotation(CoachAnnKind.Throttle);
    private void AddCoast_Click(object s, RoutedEventArgs e) => LiveMap.AddAnnotation(CoachAnnKind.Coast);
    private void AddSegment_Click(object s, RoutedEventArgs e) => LiveMap.AddAnnotation(CoachAnnKind.Segment);
    private void DeleteAnn_Click(object s, RoutedEventArgs e) => LiveMap.DeleteSelected();

    /// <summary>
    /// Each click moves one edge of the selected zone by PctStep; false picks the start edge, true
    /// the end.
    /// </summary>
    private void StartMinus_Click(object s, RoutedEventArgs e) { LiveMap.NudgeSelected(false, -PctStep); RefreshPropsPos(); }
    private void StartPlus_Click(object s, RoutedEventArgs e) { LiveMap.NudgeSelected(false, +PctStep); RefreshPropsPos(); }
    private void EndMinus_Click(object s, RoutedEventArgs e) { LiveMap.NudgeSelected(true, -PctStep); RefreshPropsPos(); }
    private void EndPlus_Click(object s, RoutedEventArgs e) { LiveMap.NudgeSelected(true, +PctStep); RefreshPropsPos(); }

    private void TabTelemetry_Click(object s, RoutedEventArgs e) => ShowTab(false);
    private void TabProps_Click(object s, RoutedEventArgs e) => ShowTab(true);

    /// <summary>
    /// The active tab's button gets the secondary style and the other the ghost style; FindResource
    /// throws if either style resource is absent.
    /// </summary>
    private void ShowTab(bool props)
    {
        TelemetryTab.Visibility = props ? Visibility.Collapsed : Visibility.Visible;
        PropsTab.Visibility = props ? Visibility.Visible : Visibility.Collapsed;
        TabTelemetryBtn.Style = (Style)FindResource(props ? "Btn.Ghost" : "Btn.Secondary");
        TabPropsBtn.Style = (Style)FindResource(props ? "Btn.Secondary" : "Btn.Ghost");
    }

    /// <summary>
    /// Key for listing and saving templates, replaced by the demo name or by the hello message's
    /// track.
    /// </summary>
    private string _trackName = "трасса";

    private void ViewBoth_Click(object s, RoutedEventArgs e) => SetView(CoachLiveMap.View.Both);
    private void ViewPlan_Click(object s, RoutedEventArgs e) => SetView(CoachLiveMap.View.Plan);
    private void ViewStudent_Click(object s, RoutedEventArgs e) => SetView(CoachLiveMap.View.Student);

    private void SetView(CoachLiveMap.View v)
    {
        LiveMap.ViewMode = v;
        ViewBothBtn.Style = (Style)FindResource(v == CoachLiveMap.View.Both ? "Btn.Secondary" : "Btn.Ghost");
        ViewPlanBtn.Style = (Style)FindResource(v == CoachLiveMap.View.Plan ? "Btn.Secondary" : "Btn.Ghost");
        ViewStudentBtn.Style = (Style)FindResource(v == CoachLiveMap.View.Student ? "Btn.Secondary" : "Btn.Ghost");
    }

    private void RefreshTemplates()
    {
        // The list shows templates for the current track name only; DisplayMemberPath shows each
        // by its Name.
        TplList.ItemsSource = CoachTemplateStore.ForTrack(_trackName);
        TplList.DisplayMemberPath = "Name";
    }

    private void SaveTemplate_Click(object s, RoutedEventArgs e)
    {
        // Requires a non-empty trimmed name and at least one mark. A failed save shows its message
        // and leaves the list unchanged.
        var name = TplName.Text.Trim();
        if (name.Length == 0) { Status.Text = "Введи название шаблона."; return; }
        if (LiveMap.Annotations.Count == 0) { Status.Text = "Нет пометок для сохранения."; return; }
        try { CoachTemplateStore.Save(_trackName, name, LiveMap.Annotations); }
        catch (Exception ex) { Status.Text = "Не удалось сохранить шаблон: " + ex.Message; return; }
        RefreshTemplates();
        Status.Text = $"Шаблон «{name}» сохранён для «{_trackName}».";
    }

    private void LoadTemplate_Click(object s, RoutedEventArgs e)
    {
        if (TplList.SelectedItem is not CoachTemplate tpl)
        {
            Status.Text = "Выбери шаблон из списка.";
            return;
        }
        // Loading replaces all current marks, and the new plan is sent straight away.
        LiveMap.SetAnnotations(tpl.Items);
        SendPlan();
        Status.Text = $"Шаблон «{tpl.Name}» загружен ({tpl.Items.Count} пометок).";
    }

    /// <summary>
    /// Cancelling the token ends the receive loop, which disposes the socket itself. The close
    /// handshake here is only started while the socket is still open, and each step is guarded so
    /// teardown carries on past a failure.
    /// </summary>
    private void StopAll()
    {
        if (_demoTimer is not null) { _demoTimer.Stop(); _demoTimer = null; }
        _demoStudent = null;
        try { _watchCts?.Cancel(); } catch { }
        _watchCts?.Dispose();
        try { if (_watchWs?.State == WebSocketState.Open) _watchWs.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
    }

    /// <summary>
    /// A missing or non-numeric property reads as 0; GetI does the same for integers.
    /// </summary>
    private static float GetF(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f;

    private static int GetI(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>
    /// Display row for the laps list; both values are preformatted strings.
    /// </summary>
    private sealed class LapRow
    {
        public string Num { get; init; } = "";
        public string Time { get; init; } = "";
    }
}
