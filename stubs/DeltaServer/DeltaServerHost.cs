// STAND-IN for the Delta backend, which cannot be had here. An ASP.NET Core minimal API that keeps
// everything in memory and serves every endpoint the app's ApiClient calls: accounts with
// JWT-shaped access tokens (payload sub/email/role) and rotating refresh tokens, lap upload checked by
// the app's own LapValidation, leaderboard, best lap and its samples, coach pairing and links, live
// coaching over two WebSockets, and the admin role grant. Errors are { "error": "..." }.
// "--admin EMAIL" makes that account admin: the only way to get roles.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IracingTelemetry.Models;
using IracingTelemetry.Validation;

namespace DeltaServer;

public static class DeltaServerHost
{
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    private static readonly string[] Roles = { "user", "coach", "admin" };
    private static readonly JsonSerializerOptions LapJson = new() { IncludeFields = true };

    private sealed class User
    {
        public Guid Id = Guid.NewGuid();
        public string Email = "", Name = "", Role = "user";
        public byte[] Salt = Array.Empty<byte>(), Hash = Array.Empty<byte>();
        /// <summary>Тренер, которому ученик сейчас транслирует.</summary>
        public Guid? LiveCoachId;
    }

    private sealed record Lap(Guid Id, Guid UserId, string Track, string Car, string Sim, double LapTime, DateTime RecordedAt, byte[] Gzip);
    private sealed record Link(Guid Id, Guid CoachId, Guid StudentId, DateTime CreatedAt);

    /// <summary>Сокет с очередью отправки: WebSocket не допускает параллельных SendAsync.</summary>
    private sealed class Peer(WebSocket ws, Guid userId)
    {
        private readonly SemaphoreSlim _gate = new(1, 1);
        public WebSocket Ws { get; } = ws;
        public Guid UserId { get; } = userId;

        public async Task Send(byte[] message)
        {
            await _gate.WaitAsync();
            try { if (Ws.State == WebSocketState.Open) await Ws.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch { /* обрыв — кадр теряется */ }
            finally { _gate.Release(); }
        }

        /// <summary>Закрывает со своей стороны, не дожидаясь ответа: приём идёт в цикле Relay.</summary>
        public async Task CloseOutput()
        {
            await _gate.WaitAsync();
            try { if (Ws.State == WebSocketState.Open) await Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
            catch { }
            finally { _gate.Release(); }
        }
    }

    private sealed class State
    {
        public readonly object Gate = new();
        public readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
        public readonly Dictionary<string, User> ByEmail = new();
        public readonly Dictionary<Guid, User> ById = new();
        public readonly Dictionary<string, Guid> Refresh = new();
        public readonly List<Lap> Laps = new();
        public readonly List<Link> Links = new();
        public readonly Dictionary<string, (Guid UserId, DateTime Expires)> Codes = new();
        /// <summary>Эфир ученика: его сокет; и тренеры, которые смотрят ученика.</summary>
        public readonly ConcurrentDictionary<Guid, Peer> Streams = new();
        public readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Peer, byte>> Watchers = new();
        public string? AdminEmail;
    }

    private sealed record RegisterReq(string? Email, string? Password, string? DisplayName);
    private sealed record LoginReq(string? Email, string? Password);
    private sealed record RefreshReq(string? RefreshToken);
    private sealed record CodeReq(string? Code);
    private sealed record LiveReq(Guid? CoachId);
    private sealed record RoleReq(string? Email, string? Role);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var st = new State { AdminEmail = Normalize(builder.Configuration["admin"]) };
        app.UseWebSockets();

        // ---- аккаунт ----

        app.MapPost("/auth/register", (RegisterReq r) =>
        {
            var email = Normalize(r.Email);
            if (email is null || !email.Contains('@')) return Error(400, "Некорректный email.");
            if ((r.Password ?? "").Length < 8) return Error(400, "Пароль минимум 8 символов.");
            lock (st.Gate)
            {
                if (st.ByEmail.ContainsKey(email)) return Error(409, "Аккаунт с таким email уже есть.");
                var u = new User
                {
                    Email = email,
                    Name = string.IsNullOrWhiteSpace(r.DisplayName) ? email.Split('@')[0] : r.DisplayName.Trim(),
                    Salt = RandomNumberGenerator.GetBytes(16),
                    Role = email == st.AdminEmail ? "admin" : "user",
                };
                u.Hash = HashPassword(r.Password!, u.Salt);
                st.ByEmail[email] = u;
                st.ById[u.Id] = u;
                return Results.Json(new { id = u.Id });
            }
        });

        app.MapPost("/auth/login", (LoginReq r) =>
        {
            lock (st.Gate)
            {
                var email = Normalize(r.Email);
                if (email is null || !st.ByEmail.TryGetValue(email, out var u) ||
                    !CryptographicOperations.FixedTimeEquals(u.Hash, HashPassword(r.Password ?? "", u.Salt)))
                    return Error(401, "Неверный email или пароль.");
                return Tokens(st, u);
            }
        });

        app.MapPost("/auth/refresh", (RefreshReq r) =>
        {
            lock (st.Gate)
            {
                // refresh-токен одноразовый: старый забывается, выдаётся новый
                if (r.RefreshToken is null || !st.Refresh.Remove(r.RefreshToken, out var id) || !st.ById.TryGetValue(id, out var u))
                    return Error(401, "Сессия недействительна.");
                return Tokens(st, u);
            }
        });

        app.MapGet("/me", (HttpContext ctx) =>
            Auth(st, ctx) is { } u
                ? Results.Json(new { id = u.Id, email = u.Email, displayName = u.Name, sharePublic = true })
                : Error(401, "Нужен вход."));

        // ---- круги ----

        app.MapPost("/laps", async (HttpContext ctx) =>
        {
            if (Auth(st, ctx) is not { } u) return Error(401, "Нужен вход.");
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            var gz = body.ToArray();
            LapData? lap;
            try
            {
                using var unzip = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress);
                lap = await JsonSerializer.DeserializeAsync<LapData>(unzip, LapJson);
            }
            catch { return Error(400, "Круг не читается (нужен gzip JSON)."); }
            if (lap is null) return Error(400, "Пустой круг.");
            var check = LapValidation.Validate(lap);
            if (!check.Ok) return Error(400, check.Reason);
            var sim = ctx.Request.Headers["X-Sim"].FirstOrDefault() ?? "iracing";
            var saved = new Lap(Guid.NewGuid(), u.Id, lap.Track, lap.Car, sim, lap.LapTime, lap.RecordedAt, gz);
            lock (st.Gate) st.Laps.Add(saved);
            return Results.Json(new { id = saved.Id });
        });

        app.MapGet("/leaderboard", (string track, string car, string? sim, int? limit) =>
        {
            lock (st.Gate)
                return Results.Json(Board(st, track, car, sim).Take(Math.Clamp(limit ?? 50, 1, 500))
                    .Select(l => new { lapId = l.Id, name = st.ById[l.UserId].Name, lapTime = l.LapTime, recordedAt = l.RecordedAt }).ToList());
        });

        app.MapGet("/laps/best", (string track, string car, string? sim) =>
        {
            lock (st.Gate)
                return Board(st, track, car, sim).FirstOrDefault() is { } l
                    ? Results.Json(new { id = l.Id, name = st.ById[l.UserId].Name, lapTime = l.LapTime })
                    : Error(404, "На этой связке кругов нет.");
        });

        app.MapGet("/laps/{id:guid}/samples", (Guid id) =>
        {
            lock (st.Gate)
                return st.Laps.FirstOrDefault(l => l.Id == id) is { } l
                    ? Results.Bytes(l.Gzip, "application/gzip")
                    : Error(404, "Круг не найден.");
        });

        // ---- тренер ----

        app.MapPost("/coach/pair/code", (HttpContext ctx) =>
        {
            if (Auth(st, ctx) is not { } u) return Error(401, "Нужен вход.");
            lock (st.Gate)
            {
                string code;
                do code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");
                while (st.Codes.ContainsKey(code));
                st.Codes[code] = (u.Id, DateTime.UtcNow + CodeLifetime);
                return Results.Json(new { code, expiresInSec = (int)CodeLifetime.TotalSeconds });
            }
        });

        app.MapPost("/coach/pair/redeem", (HttpContext ctx, CodeReq r) =>
        {
            if (Auth(st, ctx) is not { } coach) return Error(401, "Нужен вход.");
            lock (st.Gate)
            {
                if (coach.Role is not ("coach" or "admin")) return Error(403, "Привязывать учеников может только тренер.");
                var code = (r.Code ?? "").Trim();
                if (!st.Codes.TryGetValue(code, out var c) || c.Expires < DateTime.UtcNow) return Error(400, "Код неверный или истёк.");
                if (c.UserId == coach.Id) return Error(400, "Это твой собственный код.");
                st.Codes.Remove(code);
                if (!st.Links.Any(l => l.CoachId == coach.Id && l.StudentId == c.UserId))
                    st.Links.Add(new Link(Guid.NewGuid(), coach.Id, c.UserId, DateTime.UtcNow));
                return Results.Json(new { ok = true });
            }
        });

        app.MapGet("/coach/links", (HttpContext ctx) =>
        {
            if (Auth(st, ctx) is not { } u) return Error(401, "Нужен вход.");
            lock (st.Gate)
                return Results.Json(st.Links.Where(l => l.CoachId == u.Id || l.StudentId == u.Id).Select(l => new
                {
                    id = l.Id,
                    role = l.StudentId == u.Id ? "student" : "coach",
                    coach = st.ById[l.CoachId].Name,
                    student = st.ById[l.StudentId].Name,
                    coachId = l.CoachId,
                    studentId = l.StudentId,
                    createdAt = l.CreatedAt,
                }).ToList());
        });

        app.MapDelete("/coach/links/{id:guid}", (HttpContext ctx, Guid id) =>
        {
            if (Auth(st, ctx) is not { } u) return Error(401, "Нужен вход.");
            lock (st.Gate)
            {
                var link = st.Links.FirstOrDefault(l => l.Id == id && (l.CoachId == u.Id || l.StudentId == u.Id));
                if (link is null) return Error(404, "Связь не найдена.");
                st.Links.Remove(link);
                var student = st.ById[link.StudentId];
                if (student.LiveCoachId == link.CoachId) student.LiveCoachId = null;
                return Results.Json(new { ok = true });
            }
        });

        app.MapPost("/coach/live", (HttpContext ctx, LiveReq r) =>
        {
            if (Auth(st, ctx) is not { } u) return Error(401, "Нужен вход.");
            lock (st.Gate)
            {
                if (r.CoachId is { } coachId && !st.Links.Any(l => l.CoachId == coachId && l.StudentId == u.Id))
                    return Error(403, "Этот тренер к тебе не привязан.");
                u.LiveCoachId = r.CoachId;
                return Results.Json(new { ok = true });
            }
        });

        app.MapGet("/coach/students", (HttpContext ctx) =>
        {
            if (Auth(st, ctx) is not { } u) return Error(401, "Нужен вход.");
            lock (st.Gate)
                return Results.Json(st.Links.Where(l => l.CoachId == u.Id).Select(l => st.ById[l.StudentId]).Select(s => new
                {
                    studentId = s.Id,
                    name = s.Name,
                    allowed = s.LiveCoachId == u.Id,
                    online = st.Streams.ContainsKey(s.Id),
                }).ToList());
        });

        app.MapPost("/admin/role", (HttpContext ctx, RoleReq r) =>
        {
            if (Auth(st, ctx) is not { } u) return Error(401, "Нужен вход.");
            lock (st.Gate)
            {
                if (u.Role != "admin") return Error(403, "Только для администратора.");
                if (!Roles.Contains(r.Role)) return Error(400, "Роль: user, coach или admin.");
                var email = Normalize(r.Email);
                if (email is null || !st.ByEmail.TryGetValue(email, out var target)) return Error(404, "Пользователь не найден.");
                target.Role = r.Role!;
                return Results.Json(new { ok = true });
            }
        });

        // ---- эфир: ученик шлёт кадры тренеру, тренер — план ученику ----

        app.Map("/coach/stream", async (HttpContext ctx) =>
        {
            if (Auth(st, ctx) is not { } u) { await Error(401, "Нужен вход.").ExecuteAsync(ctx); return; }
            if (!ctx.WebSockets.IsWebSocketRequest) { await Error(400, "Нужен WebSocket.").ExecuteAsync(ctx); return; }
            var peer = new Peer(await ctx.WebSockets.AcceptWebSocketAsync(), u.Id);
            st.Streams[u.Id] = peer;
            try
            {
                await Relay(peer, async msg =>
                {
                    // кадры уходят только тренеру, для которого ученик в эфире
                    if (st.Watchers.TryGetValue(u.Id, out var coaches))
                        foreach (var c in coaches.Keys.Where(c => c.UserId == u.LiveCoachId))
                            await c.Send(msg);
                });
            }
            finally
            {
                st.Streams.TryRemove(new KeyValuePair<Guid, Peer>(u.Id, peer));
                if (st.Watchers.TryRemove(u.Id, out var coaches))
                    foreach (var c in coaches.Keys) await c.CloseOutput();
            }
        });

        app.Map("/coach/watch/{studentId:guid}", async (HttpContext ctx, Guid studentId) =>
        {
            if (Auth(st, ctx) is not { } u) { await Error(401, "Нужен вход.").ExecuteAsync(ctx); return; }
            bool allowed;
            lock (st.Gate) allowed = st.ById.TryGetValue(studentId, out var s) && s.LiveCoachId == u.Id;
            if (!allowed) { await Error(403, "Ученик не в эфире для тебя.").ExecuteAsync(ctx); return; }
            if (!ctx.WebSockets.IsWebSocketRequest) { await Error(400, "Нужен WebSocket.").ExecuteAsync(ctx); return; }
            var peer = new Peer(await ctx.WebSockets.AcceptWebSocketAsync(), u.Id);
            var set = st.Watchers.GetOrAdd(studentId, _ => new());
            set[peer] = 0;
            try
            {
                await Relay(peer, async msg =>
                {
                    if (st.Streams.TryGetValue(studentId, out var student)) await student.Send(msg);
                });
            }
            finally { set.TryRemove(peer, out _); }
        });

        return app;
    }

    // ---------- помощники ----------

    private static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

    private static string? Normalize(string? email) => string.IsNullOrWhiteSpace(email) ? null : email.Trim().ToLowerInvariant();

    private static byte[] HashPassword(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>Лучший круг каждого пилота на связке, быстрые сверху.</summary>
    private static IEnumerable<Lap> Board(State st, string track, string car, string? sim) => st.Laps
        .Where(l => l.Track == track && l.Car == car && (sim is null || l.Sim == sim))
        .GroupBy(l => l.UserId)
        .Select(g => g.OrderBy(l => l.LapTime).First())
        .OrderBy(l => l.LapTime);

    private static IResult Tokens(State st, User u)
    {
        var refresh = Base64Url(RandomNumberGenerator.GetBytes(32));
        st.Refresh[refresh] = u.Id;
        var expires = DateTime.UtcNow + AccessLifetime;
        var header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = u.Id.ToString(), email = u.Email, role = u.Role, exp = new DateTimeOffset(expires).ToUnixTimeSeconds(),
        }));
        var access = $"{header}.{payload}.{Sign(st, header + "." + payload)}";
        return Results.Json(new { accessToken = access, refreshToken = refresh, accessExpiresUtc = expires });
    }

    private static string Sign(State st, string data) => Base64Url(HMACSHA256.HashData(st.Key, Encoding.UTF8.GetBytes(data)));

    /// <summary>Пользователь по access-токену: подпись, срок, существование.</summary>
    private static User? Auth(State st, HttpContext ctx)
    {
        var h = ctx.Request.Headers.Authorization.FirstOrDefault();
        if (h is null || !h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var parts = h[7..].Trim().Split('.');
        if (parts.Length != 3) return null;
        var expected = Encoding.ASCII.GetBytes(Sign(st, parts[0] + "." + parts[1]));
        if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(parts[2]))) return null;
        try
        {
            using var doc = JsonDocument.Parse(FromBase64Url(parts[1]));
            if (doc.RootElement.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            lock (st.Gate)
                return st.ById.GetValueOrDefault(Guid.Parse(doc.RootElement.GetProperty("sub").GetString()!));
        }
        catch { return null; }
    }

    private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    /// <summary>Читает целые сообщения сокета и отдаёт каждое дальше, пока сокет открыт.</summary>
    private static async Task Relay(Peer peer, Func<byte[], Task> forward)
    {
        var buf = new byte[16 * 1024];
        using var msg = new MemoryStream();
        try
        {
            while (peer.Ws.State == WebSocketState.Open)
            {
                var r = await peer.Ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                await forward(msg.ToArray());
                msg.SetLength(0);
            }
        }
        catch (WebSocketException) { /* обрыв */ }
        await Close(peer.Ws);
    }

    private static async Task Close(WebSocket ws)
    {
        try
        {
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch { }
    }
}
