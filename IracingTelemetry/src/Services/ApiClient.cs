/*
 * Talks to the Delta backend over HTTP and WebSocket for the signed-in user, keeping tokens in the
 * AccountStore passed to the constructor. Login and refresh write the access token and the rotated
 * refresh token into that store. Authenticated calls go through Send, which attaches the current
 * access token as a Bearer header and, on a 401, refreshes through RefreshOnceAsync and replays
 * the request once. Role, coach/admin flags and user id are read from the access token's JWT
 * payload without verifying it. Most calls turn failures into null, false, an empty list or an
 * error string; lap samples travel as gzip-compressed JSON.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

/// <summary>
/// HTTP-клиент к Delta-бэкенду: аккаунт, запись/загрузка кругов, таблица рекордов.
/// </summary>
public sealed class ApiClient
{
    // Delta-бэкенд; адрес можно переопределить переменной окружения DELTA_API_URL.
    private const string BaseUrl = "https://delta.example";
    /// <summary>
    /// Case-insensitive matching binds the server's JSON names to the camelCase record parameters;
    /// IncludeFields lets public fields, not only properties, be serialized and deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true, IncludeFields = true };

    /// <summary>
    /// The environment variable is read once, when the instance is created. The 30-second timeout
    /// applies to every request, lap uploads included; a timeout surfaces as an exception, which
    /// the callers' catch blocks turn into a failure result.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("DELTA_API_URL") ?? BaseUrl),
        Timeout = TimeSpan.FromSeconds(30),
    };
    private readonly AccountStore _account;
    /// <summary>Один refresh за раз: refresh-токен одноразовый.</summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public ApiClient(AccountStore account) => _account = account;

    public bool IsSignedIn => _account.HasSession;
    public string DisplayName => _account.DisplayName;
    public string Email => _account.Email;

    /// <summary>admin / coach / user.</summary>
    public string Role =>
        JwtClaim("role") ?? JwtClaim(System.Security.Claims.ClaimTypes.Role) ?? "user";
    /// <summary>
    /// Admins count as coaches too.
    /// </summary>
    public bool IsCoach => Role is "coach" or "admin";
    public bool IsAdmin => Role == "admin";
    /// <summary>
    /// The "sub" claim must parse as a Guid; no token, no claim or a non-Guid subject all give
    /// null.
    /// </summary>
    public Guid? UserId => Guid.TryParse(JwtClaim("sub"), out var id) ? id : null;

    // ---- Аккаунт ----

    public async Task<string?> RegisterAsync(string email, string password, string displayName)
    {
        // Success returns null and a server rejection returns the server's message; no token is
        // stored, so registering does not sign the user in.
        try
        {
            var r = await _http.PostAsJsonAsync("/auth/register",
                new { email, password, displayName });
            if (r.IsSuccessStatusCode) return null;
            return await ReadError(r);
        }
        catch (Exception ex) { return "Сеть недоступна: " + ex.Message; }
    }

    public async Task<string?> LoginAsync(string email, string password)
    {
        try
        {
            var r = await _http.PostAsJsonAsync("/auth/login", new { email, password });
            // Any non-success status, server errors included, is reported as bad credentials.
            if (!r.IsSuccessStatusCode) return "Неверный email или пароль.";
            var t = await r.Content.ReadFromJsonAsync<TokenDto>(Json);
            if (t is null) return "Пустой ответ сервера.";
            _account.AccessToken = t.accessToken;
            // The email is saved in normalized form first so the account stays usable even if /me
            // fails; the second Save overwrites it with the server's values when /me succeeds.
            _account.Save(t.refreshToken, email.Trim().ToLowerInvariant(), "");
            // MeAsync goes through Send and so uses the access token stored just above.
            var me = await MeAsync();
            if (me is not null) _account.Save(t.refreshToken, me.email, me.displayName);
            Log.Info("Вход в аккаунт Delta: " + _account.Email);
            return null;
        }
        catch (Exception ex) { return "Сеть недоступна: " + ex.Message; }
    }

    public void SignOut()
    {
        Log.Info("Выход из аккаунта Delta.");
        _account.Clear();
    }

    /// <summary>При запуске: если был сохранён refresh-токен, восстанавливаем сессию.</summary>
    public async Task<bool> RestoreSessionAsync()
    {
        // With no saved session no request is made.
        if (!_account.HasSession) return false;
        return await RefreshAsync();
    }

    private async Task<bool> RefreshAsync()
    {
        try
        {
            var r = await _http.PostAsJsonAsync("/auth/refresh", new { refreshToken = _account.RefreshToken });
            if (!r.IsSuccessStatusCode)
            {
                // Only a 401 wipes the stored account; other statuses and network exceptions keep
                // it, so a later restore can try again.
                if (r.StatusCode == HttpStatusCode.Unauthorized) _account.Clear();
                return false;
            }
            var t = await r.Content.ReadFromJsonAsync<TokenDto>(Json);
            if (t is null) return false;
            _account.AccessToken = t.accessToken;
            // Stores the rotated refresh token while keeping the already known email and display
            // name.
            _account.Save(t.refreshToken, _account.Email, _account.DisplayName);
            return true;
        }
        catch { return false; }
    }

    public async Task<MeDto?> MeAsync()
    {
        var r = await Send(() => new HttpRequestMessage(HttpMethod.Get, "/me"));
        // A null response, meaning Send caught an exception, or any non-success status gives null.
        return r is { IsSuccessStatusCode: true } ? await r.Content.ReadFromJsonAsync<MeDto>(Json) : null;
    }

    /// <summary>Проверка, что цепочка refresh-токенов жива (обновит access-токен под капотом).
    /// Отличает «сессия протухла» от «сеть недоступна».</summary>
    public async Task<SessionState> CheckSessionAsync()
    {
        var r = await Send(() => new HttpRequestMessage(HttpMethod.Get, "/me"));
        // Send returns null only after an exception, so this is treated as a network problem.
        if (r is null) return SessionState.NetworkError;
        if (r.IsSuccessStatusCode) return SessionState.Ok;
        // By now Send has already tried a refresh, so a 401 means the refresh chain is dead; other
        // codes, such as 500, count as network errors.
        return r.StatusCode == HttpStatusCode.Unauthorized
            ? SessionState.Unauthorized : SessionState.NetworkError;
    }

    // ---- Круги ----

    public async Task<bool> UploadLapAsync(LapData lap)
    {
        // The lap is compressed once, outside the builder, so a retry reuses the same bytes; the
        // builder still creates a new request each time because an HttpRequestMessage cannot be
        // sent twice.
        var gz = GzipLap(lap);
        var r = await Send(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/laps");
            req.Content = new ByteArrayContent(gz);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
            req.Headers.TryAddWithoutValidation("X-App-Version", AppInfo.Version);
            req.Headers.TryAddWithoutValidation("X-Sim", SimContext.Current);
            return req;
        });
        // When r is null the log message shows an empty code.
        bool ok = r is { IsSuccessStatusCode: true };
        Log.Info(ok
            ? "Круг выгружен на сервер: " + LapData.FormatLapTime(lap.LapTime)
            : $"Не удалось выгрузить круг (код {(int?)r?.StatusCode}).");
        return ok;
    }

    public async Task<List<LeaderRow>> LeaderboardAsync(string track, string car, int limit = 50)
    {
        try
        {
            // Track and car are URL-escaped. The request carries no Bearer header, and any
            // failure, including malformed JSON, yields an empty list.
            var url = $"/leaderboard?track={Uri.EscapeDataString(track)}&car={Uri.EscapeDataString(car)}&sim={SimContext.Current}&limit={limit}";
            return await _http.GetFromJsonAsync<List<LeaderRow>>(url, Json) ?? new();
        }
        catch { return new(); }
    }

    public async Task<BestLapMeta?> BestLapMetaAsync(string track, string car)
    {
        try
        {
            var url = $"/laps/best?track={Uri.EscapeDataString(track)}&car={Uri.EscapeDataString(car)}&sim={SimContext.Current}";
            // Sent without a Bearer header; a non-success status gives null.
            var r = await _http.GetAsync(url);
            return r.IsSuccessStatusCode ? await r.Content.ReadFromJsonAsync<BestLapMeta>(Json) : null;
        }
        catch { return null; }
    }

    public async Task<LapData?> DownloadLapAsync(string id)
    {
        try
        {
            // The body is expected to be gzip-compressed JSON, the same format GzipLap produces;
            // any failure while reading or decompressing returns null.
            var r = await _http.GetAsync($"/laps/{id}/samples");
            if (!r.IsSuccessStatusCode) return null;
            await using var stream = await r.Content.ReadAsStreamAsync();
            await using var gz = new System.IO.Compression.GZipStream(stream,
                System.IO.Compression.CompressionMode.Decompress);
            return await JsonSerializer.DeserializeAsync<LapData>(gz, Json);
        }
        catch { return null; }
    }

    // ---- Тренер ----

    /// <summary>Сгенерировать код привязки ученика.</summary>
    public async Task<(string? code, int ttl, string? error)> PairCodeAsync()
    {
        var r = await Send(() => new HttpRequestMessage(HttpMethod.Post, "/coach/pair/code"));
        // SafeError maps a null response to the network-unavailable text.
        if (r is null || !r.IsSuccessStatusCode) return (null, 0, await SafeError(r));
        var d = await r.Content.ReadFromJsonAsync<PairCodeDto>(Json);
        // A missing body gives a null code and a ttl of 0.
        return (d?.code, d?.expiresInSec ?? 0, null);
    }

    /// <summary>Активировать код: стать тренером того, кто его выпустил.</summary>
    public async Task<string?> RedeemAsync(string code)
    {
        var r = await Send(() => JsonReq(HttpMethod.Post, "/coach/pair/redeem", new { code }));
        return r is { IsSuccessStatusCode: true } ? null : await SafeError(r);
    }

    public async Task<List<CoachLinkDto>> LinksAsync()
    {
        var r = await Send(() => new HttpRequestMessage(HttpMethod.Get, "/coach/links"));
        return r is { IsSuccessStatusCode: true }
            ? await r.Content.ReadFromJsonAsync<List<CoachLinkDto>>(Json) ?? new() : new();
    }

    public async Task<bool> RevokeLinkAsync(Guid id)
    {
        var r = await Send(() => new HttpRequestMessage(HttpMethod.Delete, $"/coach/links/{id}"));
        return r is { IsSuccessStatusCode: true };
    }

    /// <summary>Выбрать тренера для трансляции в реальном времени.</summary>
    public async Task<string?> SetLiveAsync(Guid? coachId)
    {
        // A null coachId is sent as a JSON null.
        var r = await Send(() => JsonReq(HttpMethod.Post, "/coach/live", new { coachId }));
        return r is { IsSuccessStatusCode: true } ? null : await SafeError(r);
    }

    public async Task<List<StudentDto>> StudentsAsync()
    {
        var r = await Send(() => new HttpRequestMessage(HttpMethod.Get, "/coach/students"));
        return r is { IsSuccessStatusCode: true }
            ? await r.Content.ReadFromJsonAsync<List<StudentDto>>(Json) ?? new() : new();
    }

    /// <summary>Назначить роль пользователю по email.</summary>
    public async Task<string?> SetRoleByEmailAsync(string email, string role)
    {
        var r = await Send(() => JsonReq(HttpMethod.Post, "/admin/role", new { email, role }));
        return r is { IsSuccessStatusCode: true } ? null : await SafeError(r);
    }

    /// <summary>Поток данных от студента.</summary>
    public Task<ClientWebSocket> OpenStudentStreamAsync(CancellationToken ct)
        => OpenWsAsync("/coach/stream", ct);

    /// <summary>Поток: тренер смотрит круги своего студента.</summary>
    public Task<ClientWebSocket> OpenCoachWatchAsync(Guid studentId, CancellationToken ct)
        => OpenWsAsync($"/coach/watch/{studentId}", ct);

    private async Task<ClientWebSocket> OpenWsAsync(string path, CancellationToken ct)
    {
        // The result is ignored; a 401 here triggers the refresh inside Send, so the header below
        // carries the freshest stored token.
        var resp = await Send(() => new HttpRequestMessage(HttpMethod.Get, "/me"));  // проверка/обновление токена
        resp?.Dispose();
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Authorization", "Bearer " + _account.AccessToken);
        // Host and port of the API address are kept; http maps to ws and https to wss, and the path
        // replaces any path of the address.
        var api = _http.BaseAddress!;
        var uri = new UriBuilder(api) { Scheme = api.Scheme == Uri.UriSchemeHttps ? "wss" : "ws", Path = path }.Uri;
        // ConnectAsync failures are not caught here; the caller receives the open socket and owns
        // its disposal.
        await ws.ConnectAsync(uri, ct);
        return ws;
    }

    // ---- JWT ----

    private string? JwtClaim(string name)
    {
        // The payload is decoded directly; signature and expiry are not checked, and any decoding
        // error yields null.
        try
        {
            var token = _account.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;
            var parts = token.Split('.');
            if (parts.Length < 2) return null;
            // Converts base64url to standard base64 before adding padding.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Example: a 22-character payload gives 22 % 4 = 2, so "==" makes it 24. A remainder
            // of 1 is not valid base64; FromBase64String then throws and the claim reads as null.
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            using var doc = JsonDocument.Parse(json);
            // GetString throws when the claim is not a JSON string, for example an array of roles;
            // the catch returns null, so Role falls back to "user".
            return doc.RootElement.TryGetProperty(name, out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    private static HttpRequestMessage JsonReq(HttpMethod method, string url, object body) =>
        new(method, url) { Content = JsonContent.Create(body) };

    /// <summary>
    /// A null response means Send caught an exception.
    /// </summary>
    private static async Task<string?> SafeError(HttpResponseMessage? r)
        => r is null ? "Сеть недоступна." : await ReadError(r);

    /// <summary>
    /// Запрос с автоматическим обновлением access-токена при 401.
    /// </summary>
    private async Task<HttpResponseMessage?> Send(Func<HttpRequestMessage> build)
    {
        try
        {
            var req = build();
            // The token is captured before sending so RefreshOnceAsync can tell whether another
            // caller has already replaced it.
            var sent = _account.AccessToken;
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sent);
            var resp = await _http.SendAsync(req);
            // Only one retry is made; a second 401 is returned to the caller unchanged.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && await RefreshOnceAsync(sent))
            {
                // The builder runs again because the first request message cannot be resent.
                var retry = build();
                retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _account.AccessToken);
                resp = await _http.SendAsync(retry);
            }
            return resp;
        }
        catch (Exception ex) { Log.Error("Ошибка запроса к серверу", ex); return null; }
    }

    /// <summary>
    /// Concurrent 401s refresh one at a time; a request whose token another refresh has already
    /// replaced just retries with the new one instead of spending the rotated refresh token again.
    /// </summary>
    private async Task<bool> RefreshOnceAsync(string sentToken)
    {
        await _refreshLock.WaitAsync();
        // Example: two requests send token A and both get 401. The first to enter refreshes, which
        // stores token B. The second then sees B ≠ A and retries without refreshing. If the first
        // refresh ended in Clear, HasSession tells the second caller not to retry.
        try { return _account.AccessToken != sentToken ? _account.HasSession : await RefreshAsync(); }
        finally { _refreshLock.Release(); }
    }

    private static byte[] GzipLap(LapData lap)
    {
        // Uses fresh options, so property names keep their declared casing in the uploaded JSON.
        var json = JsonSerializer.SerializeToUtf8Bytes(lap, new JsonSerializerOptions { IncludeFields = true });
        using var ms = new System.IO.MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed; the inner
        // using block disposes gz first, which flushes the gzip trailer before ToArray copies the
        // bytes.
        using (var gz = new System.IO.Compression.GZipStream(ms,
            System.IO.Compression.CompressionLevel.Optimal, true))
            gz.Write(json, 0, json.Length);
        return ms.ToArray();
    }

    private static async Task<string?> ReadError(HttpResponseMessage r)
    {
        // If the body has no error field or is not JSON, the status code is shown instead, for
        // example "Ошибка сервера (502)."
        try { return (await r.Content.ReadFromJsonAsync<ErrorDto>())?.error ?? $"Ошибка сервера ({(int)r.StatusCode})."; }
        catch { return $"Ошибка сервера ({(int)r.StatusCode})."; }
    }

    public enum SessionState { Ok, Unauthorized, NetworkError }
    public sealed record LeaderRow(string lapId, string name, double lapTime, DateTime recordedAt);
    public sealed record BestLapMeta(string id, string name, double lapTime);
    private sealed record TokenDto(string accessToken, string refreshToken, DateTime accessExpiresUtc);
    public sealed record MeDto(string id, string email, string displayName, bool sharePublic);
    private sealed record ErrorDto(string error);
    private sealed record PairCodeDto(string code, int expiresInSec);
    public sealed record CoachLinkDto(Guid id, string role, string coach, string student,
        Guid coachId, Guid studentId, DateTime createdAt);
    public sealed record StudentDto(Guid studentId, string name, bool allowed, bool online);
}
