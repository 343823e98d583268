/*
 * Starts the Delta backend in this process on a free localhost port once per test class and points
 * ApiClient at it through DELTA_API_URL. Tests then drive accounts, saved-session restore, lap
 * upload, leaderboard and download, and coach–student pairing with a live WebSocket relay over
 * real HTTP and WebSocket calls. All tests share one server and its data, so each test signs up
 * its own email addresses. AccountStore keeps the session where a new AccountStore can read it
 * back, which the restore test relies on.
 */
using System.Net.WebSockets;
using System.Text;
using IracingTelemetry.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace IracingTelemetry.Tests;

/// <summary>Заглушка бэкенда Delta на свободном порту 127.0.0.1; ApiClient смотрит на неё через DELTA_API_URL.</summary>
public sealed class DeltaServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Passed to the server with --admin; the coaching test signs up with it and expects the admin
    /// role.
    /// </summary>
    public const string AdminEmail = "admin@delta.ru";
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        var url = $"http://127.0.0.1:{TestSupport.FreePort()}";
        _app = DeltaServer.DeltaServerHost.Build(new[] { "--urls", url, "--admin", AdminEmail });
        await _app.StartAsync();
        // The address is published only after the server is listening, and tests create their
        // ApiClient instances after this method returns.
        Environment.SetEnvironmentVariable("DELTA_API_URL", url);
    }

    public async Task DisposeAsync()
    {
        // The address is cleared before the server shuts down.
        Environment.SetEnvironmentVariable("DELTA_API_URL", null);
        if (_app != null) await _app.DisposeAsync();
    }
}

public class DeltaApiTests : IClassFixture<DeltaServerFixture>
{
    private const string Password = "secret-pass-1";

    /// <summary>
    /// RegisterAsync and LoginAsync return null on success and an error text otherwise, as the
    /// first test shows.
    /// </summary>
    private static async Task<ApiClient> SignUp(string email, string name)
    {
        var api = new ApiClient(new AccountStore());
        Assert.Null(await api.RegisterAsync(email, Password, name));
        Assert.Null(await api.LoginAsync(email, Password));
        return api;
    }

    [Fact]
    public async Task RegisterLogin_DuplicateAndWrongPassword()
    {
        var api = await SignUp("pilot@delta.ru", "Пилот");
        Assert.True(api.IsSignedIn);
        Assert.Equal("pilot@delta.ru", api.Email);
        Assert.Equal("Пилот", api.DisplayName);
        Assert.Equal("user", api.Role);
        Assert.NotNull(api.UserId);

        // The duplicate differs only in the case of its email, so emails are compared without
        // regard to case.
        Assert.Equal("Аккаунт с таким email уже есть.", await api.RegisterAsync("PILOT@delta.ru", Password, "x"));
        Assert.Equal("Неверный email или пароль.", await new ApiClient(new AccountStore()).LoginAsync("pilot@delta.ru", "wrong-pass"));
    }

    [Fact]
    public async Task SavedSessionRestores_WithRotatedRefreshToken()
    {
        var first = new AccountStore();
        var api = new ApiClient(first);
        Assert.Null(await api.RegisterAsync("restore@delta.ru", Password, "R"));
        Assert.Null(await api.LoginAsync("restore@delta.ru", Password));
        // Kept so the test can later try the refresh token that the restore replaces.
        string rt1 = first.RefreshToken;

        var store = new AccountStore(); // читает сохранённый файл
        var restored = new ApiClient(store);
        // Restoring uses the saved refresh token and receives a new one, so the stored token
        // changes.
        Assert.True(await restored.RestoreSessionAsync());
        Assert.NotEqual(rt1, store.RefreshToken);
        Assert.Equal("restore@delta.ru", restored.Email);
        Assert.Equal(ApiClient.SessionState.Ok, await restored.CheckSessionAsync());

        // использованный refresh-токен отозван: сессия на нём не восстанавливается
        var stale = new AccountStore();
        // Saves the old, already used token; restoring with it fails, the store drops the session,
        // and the session check reports Unauthorized.
        stale.Save(rt1, "restore@delta.ru", "R");
        var staleApi = new ApiClient(stale);
        Assert.False(await staleApi.RestoreSessionAsync());
        Assert.False(stale.HasSession);
        Assert.Equal(ApiClient.SessionState.Unauthorized, await staleApi.CheckSessionAsync());
    }

    [Fact]
    public async Task LapUpload_Validated_LeaderboardAndDownload()
    {
        var api = await SignUp("laps@delta.ru", "Быстрый");
        var lap = TestSupport.Lap(100);
        lap.Track = "delta-track";
        Assert.True(await api.UploadLapAsync(lap));

        // The samples of the forged lap span 95 s while it claims 90 s, so the server refuses it
        // and the leaderboard holds only the 100 s lap.
        var forged = TestSupport.Lap(95);
        forged.Track = "delta-track";
        forged.LapTime = 90; // по сэмплам 95 с
        Assert.False(await api.UploadLapAsync(forged));

        var board = await api.LeaderboardAsync("delta-track", "car");
        var row = Assert.Single(board);
        Assert.Equal("Быстрый", row.name);
        Assert.Equal(100, row.lapTime, 6);

        var meta = await api.BestLapMetaAsync("delta-track", "car");
        // The best-lap metadata points at the same lap as the leaderboard row, and the download
        // returns the samples as uploaded.
        Assert.Equal(row.lapId, meta!.id);
        var back = await api.DownloadLapAsync(meta.id);
        Assert.Equal(lap.Samples.Count, back!.Samples.Count);
        Assert.Equal(lap.Samples[123].LapDistPct, back.Samples[123].LapDistPct);
        Assert.Null(await api.BestLapMetaAsync("nowhere", "car"));
    }

    [Fact]
    public async Task Coaching_RolesPairingLiveRelayAndRevoke()
    {
        var admin = await SignUp(DeltaServerFixture.AdminEmail, "Админ");
        Assert.True(admin.IsAdmin);
        var coach = await SignUp("coach@delta.ru", "Тренер");
        var student = await SignUp("student@delta.ru", "Ученик");

        // The student's pairing code comes with a positive lifetime in ttl.
        var (code, ttl, err) = await student.PairCodeAsync();
        Assert.Null(err);
        Assert.True(ttl > 0);
        // Redeeming fails while the user is not yet a coach, and that failure does not use up the
        // code, since it is redeemed successfully once the role is granted.
        Assert.NotNull(await coach.RedeemAsync(code!)); // ещё не тренер
        // Only an admin may change roles, so this call returns an error, while the admin's call
        // that follows returns null.
        Assert.NotNull(await coach.SetRoleByEmailAsync("student@delta.ru", "admin")); // не админ
        Assert.Null(await admin.SetRoleByEmailAsync("coach@delta.ru", "coach"));
        Assert.Null(await coach.RedeemAsync(code!));

        var link = Assert.Single(await student.LinksAsync());
        Assert.Equal(("student", "Тренер", coach.UserId), (link.role, link.coach, (Guid?)link.coachId));
        Assert.Equal("coach", Assert.Single(await coach.LinksAsync()).role);
        var row = Assert.Single(await coach.StudentsAsync());
        // Until the student goes live, the coach sees the student as neither allowed nor online.
        Assert.Equal(("Ученик", false, false), (row.name, row.allowed, row.online));

        // смотреть можно только после эфира ученика для этого тренера
        await Assert.ThrowsAnyAsync<WebSocketException>(() => coach.OpenCoachWatchAsync(student.UserId!.Value, CancellationToken.None));
        Assert.Null(await student.SetLiveAsync(link.coachId));
        using var stream = await student.OpenStudentStreamAsync(CancellationToken.None);
        using var watch = await coach.OpenCoachWatchAsync(student.UserId!.Value, CancellationToken.None);
        // Each field is read with its own StudentsAsync call.
        Assert.Equal((true, true), ((await coach.StudentsAsync())[0].allowed, (await coach.StudentsAsync())[0].online));

        // Text is relayed unchanged in both directions: telemetry from student to coach and a plan
        // from coach to student.
        Assert.Equal("{\"t\":0.5}", await Relay(stream, watch, "{\"t\":0.5}"));
        Assert.Equal("{\"k\":\"plan\",\"items\":[]}", await Relay(watch, stream, "{\"k\":\"plan\",\"items\":[]}"));

        // Revoking removes the link for both sides.
        Assert.True(await student.RevokeLinkAsync(link.id));
        Assert.Empty(await coach.LinksAsync());
        Assert.Empty(await student.LinksAsync());
    }

    /// <summary>Шлёт кадр, пока он не придёт на другой конец (сокет другой стороны регистрируется
    /// сервером сразу после рукопожатия).</summary>
    private static async Task<string> Relay(ClientWebSocket from, ClientWebSocket to, string text)
    {
        // A single ReceiveAsync call is made, so only the first chunk of at most 8192 bytes is
        // returned.
        var buf = new byte[8192];
        // Once 10 s pass, the token cancels and the next send throws, so the loop ends instead of
        // waiting forever.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The receive starts before the first send so that the first frame to arrive is caught.
        var receive = to.ReceiveAsync(buf, cts.Token);
        while (!receive.IsCompleted)
        {
            // The frame is sent again every 50 ms until it arrives, so the other end may get
            // several copies, and only the first is read.
            await from.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cts.Token);
            await Task.WhenAny(receive, Task.Delay(50, cts.Token));
        }
        var r = await receive;
        return Encoding.UTF8.GetString(buf, 0, r.Count);
    }
}
