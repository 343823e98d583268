using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace IracingTelemetry;

public enum LicenseStatus { NeedsActivation, Active, Expired }

/// <summary>
/// Контроль срока действия по коду доступа.
/// Пользователь вводит код один раз; дальше программа каждый запуск сама проверяет,
/// есть ли доступ. Лимит — 3 дня от момента активации, идёт и когда программа закрыта.
///
/// Переведённые назад часы учитываются (запоминается самая поздняя увиденная дата);
/// состояние зашифровано DPAPI для текущего пользователя и хранится в файле и в реестре.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Measured from ActivatedUtc in UTC, so time keeps counting while the program is closed.
    /// </summary>
    public static readonly TimeSpan Validity = TimeSpan.FromDays(3);
    private static readonly TimeSpan RollbackTolerance = TimeSpan.FromHours(2);
    private const string RegistryKey = @"Software\IracingTelemetry";
    private const string RegistryValue = "svc";

    public LicenseStatus Status { get; private set; }
    public int DaysLeft { get; private set; }
    /// <summary>Часы до окончания срока.</summary>
    public int HoursLeft { get; private set; }

    /// <summary>SHA-256 принимаемых кодов.</summary>
    private static readonly HashSet<string> AcceptedHashes = new(StringComparer.OrdinalIgnoreCase)
    {
        "3ca83fc6bbe9962886381cd8bcec7dd1cca7d60b8c441296fc351bf9f1820ea0",
        "a511c6be58f44fe7c951a6e894608fb726012e9105c7caa47453ef893443219a",
    };

    /// <summary>Проверяет, действует ли доступ. Сравнивает только хеш сохранённого
    /// кода, сам код в свежем процессе не нужен.</summary>
    public LicenseStatus Check()
    {
        var state = Load();
        // Missing or undecryptable state in both stores, or a hash no longer in the list, means
        // activation is needed again.
        if (state is null || !AcceptedHashes.Contains(state.CodeHash))
        {
            Status = LicenseStatus.NeedsActivation;
            return Status;
        }
        var now = DateTime.UtcNow;

        // With LastSeenUtc at 12:00, a clock reading 10:30 passes the 2 h tolerance, but 9:59
        // counts as expired.
        if (now < state.LastSeenUtc - RollbackTolerance)
        {
            // время пошло назад сильнее допуска на погрешность — подкрутка часов
            Status = LicenseStatus.Expired;
            return Status;
        }
        var expires = state.ActivatedUtc + Validity;
        if (now >= expires)
        {
            Status = LicenseStatus.Expired;
            return Status;
        }
        // LastSeenUtc only ever moves forward. It is not saved on the expired paths, so an expired
        // state stays as it was.
        state.LastSeenUtc = now > state.LastSeenUtc ? now : state.LastSeenUtc;
        Save(state);

        var left = expires - now;
        // Ceiling rounds up any remainder: 49.5 h left gives DaysLeft 3 and HoursLeft 50, and 10
        // minutes left gives 1 and 1.
        DaysLeft = (int)Math.Ceiling(left.TotalDays);
        HoursLeft = (int)Math.Ceiling(left.TotalHours);
        Status = LicenseStatus.Active;
        return Status;
    }

    /// <summary>
    /// Принимает код, если его хеш есть в списке принимаемых.
    /// Срок отсчитывается от первой активации, повторный ввод же — не сбрасывает его.
    /// </summary>
    public bool Activate(string code)
    {
        string hash = Sha256(code.Trim());
        if (!AcceptedHashes.Contains(hash)) return false;

        var now = DateTime.UtcNow;
        var old = Load();
        // Re-entering the same code keeps the original activation time. A different accepted code
        // starts a new period from now.
        var activated = old is not null && old.CodeHash == hash ? old.ActivatedUtc : now;
        Save(new State { CodeHash = hash, ActivatedUtc = activated, LastSeenUtc = now });
        // Re-runs the check so Status, DaysLeft and HoursLeft reflect the new state.
        Check();
        return true;
    }

    // ----- состояние -----
    // Файл закрыт DPAPI, но DPAPI привязан к пользователю и плохо живёт в песочницах —
    // поэтому параллельно пишется и в реестр. Читается то состояние, где дата активации раньше.

    private sealed class State
    {
        public DateTime ActivatedUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public string CodeHash { get; set; } = "";
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IracingTelemetry", ".state");

    private State? Load()
    {
        var a = Decrypt(ReadRegistry());
        var b = Decrypt(ReadFile());
        if (a is null) return b;
        if (b is null) return a;
        // The earlier activation wins, so deleting or replacing one copy cannot push the start
        // date later.
        return a.ActivatedUtc <= b.ActivatedUtc ? a : b;
    }

    private void Save(State state)
    {
        string blob = Encrypt(state);
        // Both stores get the same blob. A failure writing either one is swallowed, so the other
        // may be the only copy.
        WriteRegistry(blob);
        WriteFile(blob);
    }

    private static string Encrypt(State state)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(state);
        byte[] sealed_ = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(sealed_);
    }

    private static State? Decrypt(string? blob)
    {
        if (string.IsNullOrWhiteSpace(blob)) return null;
        try
        {
            byte[] open = ProtectedData.Unprotect(Convert.FromBase64String(blob), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<State>(open);
        }
        catch
        {
            // Bad Base64, a blob from another user, or malformed JSON all read as no state.
            return null; // подмена блока ломает DPAPI — состояние считается утерянным
        }
    }

    private static string? ReadRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            return key?.GetValue(RegistryValue) as string;
        }
        catch { return null; }
    }

    private static void WriteRegistry(string blob)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
            key?.SetValue(RegistryValue, blob, RegistryValueKind.String);
        }
        catch { }
    }

    private static string? ReadFile()
    {
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; }
        catch { return null; }
    }

    private static void WriteFile(string blob)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, blob);
        }
        catch { }
    }

    /// <summary>
    /// The code is trimmed by the caller and hashed as UTF-8, giving lowercase hex. The set
    /// compares case-insensitively anyway.
    /// </summary>
    private static string Sha256(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
