/*
 * Implements the coach-mode tab as a WPF control, with student, coach and admin sections shown by
 * the roles on the signed-in ApiClient. A student can request a pairing code and go live for a
 * linked coach. Going live opens a websocket and sends a "hello" frame. Telemetry samples are then
 * pushed through it, while a background reader turns "plan" frames into CoachAnnotation lists
 * handed out through CoachPlanReceived. StopLive undoes all of that and is reached from the
 * toggle, from revoking a link, from a failed start or from the socket dropping. Coaches redeem
 * codes, list students and open CoachWindow, and admins assign roles by email.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IracingTelemetry.Models;
using IracingTelemetry.Services;

namespace IracingTelemetry.Garage;

/// <summary>
/// «Для тренера»: привязка ученика к тренеру и просмотр.
///
/// Секции видны по роли с сервера
/// (<see cref="ApiClient.IsCoach"/> / <see cref="ApiClient.IsAdmin"/>).
///
///  • ученик: получает код → передаёт тренеру; может «выйти в эфир» (телеметрия идёт
///    через сервер) — его эталон при этом заменяется планом тренера;
///  • тренер: вводит код ученика, видит список учеников, открывает сравнение — живое
///    (пока ученик в эфире) или демо;
///  • админ: выдача роли по email.
/// </summary>
public partial class CoachView : UserControl
{
    /// <summary>
    /// Null until Init is called, so every handler returns early before then.
    /// </summary>
    private ApiClient? _api;
    private ITelemetrySource? _telemetry;

    // ── ученик: эфир ────────────────────────────────────────────────────────
    private ClientWebSocket? _streamWs;
    /// <summary>
    /// Live-session state is set together in StartLive and cleared in StopLive; a non-null
    /// _liveCoachId is the flag for "on air".
    /// </summary>
    private CancellationTokenSource? _streamCts;
    private Guid? _liveCoachId;
    /// <summary>
    /// Counts incoming samples so that PushSample sends only one in four.
    /// </summary>
    private int _pushTick;

    /// <summary>План тренера, пришедший в эфире. null = «показывать файловый».</summary>
    public Action<IReadOnlyList<CoachAnnotation>?>? CoachPlanReceived;
    /// <summary>
    /// Reused list; it is filled only in the Dispatcher callback of ApplyPlanFromCoach and cleared
    /// in StopLive.
    /// </summary>
    private readonly List<CoachAnnotation> _coachPlan = new();

    public CoachView()
    {
        InitializeComponent();
    }

    /// <summary>Передаёт сервисы и заполняет список ролей.</summary>
    public void Init(ApiClient api, ITelemetrySource telemetry)
    {
        _api = api;
        _telemetry = telemetry;
        RoleCombo.ItemsSource = new[] { "user", "coach", "admin" };
        // Index 1 preselects "coach" as the role to grant.
        RoleCombo.SelectedIndex = 1;
    }

    /// <summary>Перечитать привязки/роли.</summary>
    public async void Refresh()
    {
        if (_api is null) return;
        CoachSection.Visibility = _api.IsCoach ? Visibility.Visible : Visibility.Collapsed;
        AdminSection.Visibility = _api.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        // Links load for every user, but the student list is fetched only when the server reports
        // the coach role.
        await LoadLinks();
        if (_api.IsCoach) await LoadStudents();
    }

    // ── ученик ──────────────────────────────────────────────────────────────

    private async void Invite_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null) return;
        // The button stays disabled during the request, so repeated clicks cannot issue several
        // codes at once.
        InviteBtn.IsEnabled = false;
        var (code, ttl, error) = await _api.PairCodeAsync();
        InviteBtn.IsEnabled = true;
        if (code is null)
        {
            CodeText.Text = "";
            CodeTtl.Text = error ?? "Ошибка.";
            return;
        }
        CodeText.Text = code;
        // ttl is shown divided by 60 and labelled as minutes.
        CodeTtl.Text = $"истекает через {ttl / 60} мин — передай тренеру";
    }

    private async Task LoadLinks()
    {
        if (_api is null) return;
        // Only links where this user has the "student" role are kept, so the list holds this
        // user's coaches.
        var links = (await _api.LinksAsync()).Where(l => l.role == "student").ToList();
        MyCoaches.ItemsSource = links;
        NoCoaches.Visibility = links.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // комбо эфира должно указывать на тренера, которому шлём телеметрию
        LiveCoachCombo.ItemsSource = links;
        LiveCoachCombo.DisplayMemberPath = "coach";
        // The first coach is preselected only when nothing is selected yet, so a reload keeps an
        // existing choice.
        if (links.Count > 0 && LiveCoachCombo.SelectedIndex < 0) LiveCoachCombo.SelectedIndex = 0;
    }

    private async void Revoke_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null || sender is not Button { Tag: Guid id }) return;
        if (!await _api.RevokeLinkAsync(id)) return;
        // Any live session is stopped after a revoke, whichever link was revoked.
        if (_liveCoachId is not null) await StopLive();
        await LoadLinks();
    }

    private async void LiveToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null) return;
        // The same button both starts and stops the broadcast, depending on whether a session is
        // active.
        if (_liveCoachId is not null) { await StopLive(); return; }

        if (LiveCoachCombo.SelectedItem is not ApiClient.CoachLinkDto link)
        {
            OnAir.Text = "Сначала выбери тренера в списке.";
            OnAir.Visibility = Visibility.Visible;
            return;
        }

        // The server is switched to live for this coach before the socket opens; a non-null result
        // is an error text, and nothing is opened then.
        var switchErr = await _api.SetLiveAsync(link.coachId);
        if (switchErr is not null)
        {
            OnAir.Text = switchErr;
            OnAir.Visibility = Visibility.Visible;
            return;
        }
        await StartLive(link.coachId, link.coach);
    }

    /// <summary>
    /// The order matters: the socket and _liveCoachId are ready before PushSample is subscribed,
    /// and any exception falls through to StopLive, which also resets the server-side live flag set
    /// by the caller.
    /// </summary>
    private async Task StartLive(Guid coachId, string coachName)
    {
        if (_api is null || _telemetry is null) return;
        try
        {
            _streamCts = new CancellationTokenSource();
            _streamWs = await _api.OpenStudentStreamAsync(_streamCts.Token);
            _liveCoachId = coachId;

            // первый кадр — пометка «где едем»: трасса и машина.
            var hello = JsonSerializer.SerializeToUtf8Bytes(new
            {
                k = "hello",
                track = _telemetry.TrackDisplayName,
                car = _telemetry.CarName,
            });
            // A failed hello is ignored, and the session carries on with sample frames.
            try { await _streamWs.SendAsync(hello, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch { /* не критично: дальше пойдут кадры телеметрии */ }

            _telemetry.SampleReceived += PushSample;
            LiveToggleBtn.Content = "Выключить эфир";
            OnAir.Text = $"🔴 В эфире для {coachName}. Тренер видит твою телеметрию.";
            OnAir.Visibility = Visibility.Visible;

            // фоновое чтение плана от тренера: первый план подменит эталон в плеере.
            _ = DrainStudentSocket(_streamCts.Token);
        }
        catch (Exception ex)
        {
            OnAir.Text = $"Не удалось начать эфир: {ex.Message}";
            OnAir.Visibility = Visibility.Visible;
            await StopLive();
        }
    }

    private async Task StopLive()
    {
        // PushSample is unsubscribed first, and _liveCoachId cleared before the socket closes, so
        // DrainStudentSocket sees the session already ended and does not call StopLive a second
        // time.
        if (_telemetry is not null) _telemetry.SampleReceived -= PushSample;
        _liveCoachId = null;
        try { _streamCts?.Cancel(); } catch { }
        await CloseWs(_streamWs);
        _streamWs = null;
        // снимаем эфир на стороне сервера
        if (_api is not null) await _api.SetLiveAsync(null);

        _coachPlan.Clear();
        // Passing null tells the subscriber to drop the coach plan and go back to the file-based
        // reference.
        CoachPlanReceived?.Invoke(null);
        LiveToggleBtn.Content = "Включить эфир";
        OnAir.Visibility = Visibility.Collapsed;
    }

    private async void PushSample(TelemetrySample s)
    {
        // The socket is read into a local, so StopLive nulling the field mid-send does not affect
        // this call; a closed or missing socket skips the sample.
        var ws = _streamWs;
        if (ws is not { State: WebSocketState.Open }) return;
        // The counter runs 1, 2, 3 (skip) and then 4 (reset and send), so 60 samples give 15
        // frames.
        if (++_pushTick < 4) return;   // ~15 Гц из 60: сравнению траектории хватает в разы
        _pushTick = 0;

        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            t = s.LapDistPct,
            th = s.Throttle,
            br = s.Brake,
            g = s.Gear,
            sp = s.Speed,
            rpm = s.Rpm,
            st = s.SteeringAngle,
            lap = s.Lap,
            vx = s.VelocityX,
            vy = s.VelocityY,
            yaw = s.Yaw,
            ts = s.SessionTime,
            ff = 0f,
        });
        // A send failure loses just this frame; the session is ended by the reader, not here.
        try { await ws.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { /* обрыв — кадр пропускаем */ }
    }

    /// <summary>Читает фреймы тренера: план заметок вешается поверх эталона.</summary>
    private async Task DrainStudentSocket(CancellationToken ct)
    {
        var ws = _streamWs;
        if (ws is null) return;
        var buf = new byte[8 * 1024];
        using var msg = new System.IO.MemoryStream();
        try
        {
            // Chunks are gathered until EndOfMessage, so a plan frame bigger than the 8 KB buffer
            // or split across several receives is parsed whole.
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // Every chunk is written into msg, and the plan is parsed only on EndOfMessage;
                // msg is then emptied for the next message.
                var r = await ws.ReceiveAsync(buf, ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                if (msg.Length > 0) ApplyPlanFromCoach(msg.GetBuffer(), (int)msg.Length);
                msg.SetLength(0);
            }
        }
        catch { /* обрыв/отмена — штатно */ }

        // сокет закрыт / обрыв: выключаем эфир на нашей стороне
        if (_liveCoachId is not null)
            await Dispatcher.InvokeAsync(async () => await StopLive());
    }

    /// <summary>Разбор плана из кадра {k:"plan", items:[{kind,s,e,f:[{t,v}]}]}.</summary>
    private void ApplyPlanFromCoach(byte[] buf, int count)
    {
        // The whole frame is parsed into a new list first, so a malformed frame leaves the current
        // plan untouched.
        List<CoachAnnotation> plan;
        try
        {
            using var doc = JsonDocument.Parse(buf.AsMemory(0, count));
            var root = doc.RootElement;
            // Frames whose k is not "plan", or that have no items array, are ignored silently.
            if (!root.TryGetProperty("k", out var k) || k.GetString() != "plan") return;
            if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return;

            plan = new List<CoachAnnotation>();
            foreach (var it in items.EnumerateArray())
            {
                // Missing or non-numeric fields become 0 via GetF/GetI; for example
                // {"kind":2,"s":0.1} gives Kind 2, StartPct 0.1 and EndPct 0.
                var ann = new CoachAnnotation
                {
                    Kind = (CoachAnnKind)GetI(it, "kind"),
                    StartPct = GetF(it, "s"),
                    EndPct = GetF(it, "e"),
                };
                if (it.TryGetProperty("f", out var fn) && fn.ValueKind == JsonValueKind.Array)
                {
                    // Each f entry becomes a ForceNode(t, v), and NormalizeForce is called only
                    // when an f array is present.
                    ann.Force = fn.EnumerateArray()
                        .Select(x => new ForceNode(GetF(x, "t"), GetF(x, "v"))).ToList();
                    ann.NormalizeForce();
                }
                plan.Add(ann);
            }
        }
        catch { return; }

        // список плана меняется только в UI-потоке
        Dispatcher.BeginInvoke(() =>
        {
            _coachPlan.Clear();
            // Each plan replaces the previous one entirely, and subscribers receive the same list
            // instance every time.
            _coachPlan.AddRange(plan);
            CoachPlanReceived?.Invoke(_coachPlan);
            OnAir.Text = $"🔴 В эфире. Эталон заменён планом тренера ({_coachPlan.Count} пометок).";
            OnAir.Visibility = Visibility.Visible;
        });
    }

    private async void Redeem_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null) return;
        // Whitespace is trimmed, and an empty code sends nothing.
        var code = RedeemCode.Text.Trim();
        if (code.Length == 0) return;
        var error = await _api.RedeemAsync(code);
        RedeemResult.Visibility = Visibility.Visible;
        RedeemResult.Text = error ?? "Ученик привязан.";
        // The code box is cleared and the list reloaded only on success; on error the typed code
        // stays for correction.
        if (error is null) { RedeemCode.Text = ""; await LoadStudents(); }
    }

    private async void RefreshStudents_Click(object sender, RoutedEventArgs e) => await LoadStudents();

    // ── тренер ──────────────────────────────────────────────────────────────

    private async Task LoadStudents()
    {
        if (_api is null) return;
        // Status priority is: offline first, then "not allowed", then live. CanWatch needs both
        // online and allowed.
        var rows = (await _api.StudentsAsync()).Select(s => new StudentRow
        {
            StudentId = s.studentId,
            Name = s.name,
            OnlineBrush = s.online ? DotOnline : DotOffline,
            StatusText = !s.online ? "оффлайн" : !s.allowed ? "не разрешил" : "в эфире",
            CanWatch = s.online && s.allowed,
        }).ToList();
        StudentsList.ItemsSource = rows;
        NoStudents.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Watch_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its StudentRow. CanWatch comes from the last load, so it may be
        // stale until the list is refreshed.
        if (_api is null || sender is not Button { Tag: StudentRow row }) return;
        if (!row.CanWatch)
        {
            MessageBox.Show("Ученик сейчас не в эфире или не разрешил тебе живой доступ. " +
                            "Он должен включить «эфир» и выбрать тебя.", "Режим тренера",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenWindow(row.StudentId, row.Name, demo: false);
    }

    private void Demo_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null) return;
        OpenWindow(null, "Демо-ученик", demo: true);
    }

    private void OpenWindow(Guid? studentId, string name, bool demo)
    {
        // The null-forgiving _api is backed by the null checks in both callers; Owner ties the
        // window to the one hosting this control.
        var win = new CoachWindow(_api!, studentId, name, demo) { Owner = Window.GetWindow(this) };
        win.Show();
    }

    // ── админ ───────────────────────────────────────────────────────────────

    private async void GrantRole_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null) return;
        var email = RoleEmail.Text.Trim();
        // Falls back to "coach" when nothing is selected; an empty email sends nothing.
        var role = RoleCombo.SelectedItem as string ?? "coach";
        if (email.Length == 0) return;
        var error = await _api.SetRoleByEmailAsync(email, role);
        RoleResult.Text = error ?? $"Готово: {email} → {role}.";
    }

    // ── утилиты ─────────────────────────────────────────────────────────────

    private static async Task CloseWs(ClientWebSocket? ws)
    {
        if (ws is null) return;
        try
        {
            // The close handshake is sent only on an open socket and its errors are swallowed,
            // while Dispose runs in every case.
            if (ws.State == WebSocketState.Open)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch { }
        finally { ws.Dispose(); }
    }

    /// <summary>
    /// A missing or non-numeric property yields 0.
    /// </summary>
    private static float GetF(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f;
    private static int GetI(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    private static readonly Brush DotOnline = Freeze(53, 209, 126);
    private static readonly Brush DotOffline = Freeze(90, 98, 109);
    /// <summary>
    /// Frozen brushes are read-only and can be shared by every row and across threads.
    /// </summary>
    private static Brush Freeze(byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromRgb(r, g, b));
        br.Freeze();
        return br;
    }

    private sealed class StudentRow
    {
        public Guid StudentId { get; init; }
        public string Name { get; init; } = "";
        public Brush OnlineBrush { get; init; } = DotOffline;
        public string StatusText { get; init; } = "";
        public bool CanWatch { get; init; }
    }
}
