/*
 * Keeps the account session between runs. The constructor fills the properties from the file once,
 * Save sets them and rewrites the file, and Clear empties all four and deletes the file. Only the
 * refresh token, email and name are ever serialized, so after a restart HasSession can be true
 * while AccessToken is still empty until it is obtained again. No file operation here throws to
 * the caller.
 */
using System.IO;
using System.Text.Json;

namespace IracingTelemetry.Services;

/// <summary>
/// Сессия аккаунта Delta: refresh-токен, email и имя пилота лежат в маленьком JSON-файле
/// (LocalApplicationData\IracingTelemetry\account.json); access-токен живёт только в памяти.
/// </summary>
public sealed class AccountStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IracingTelemetry", "account.json");

    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; private set; } = "";
    public string Email { get; private set; } = "";
    public string DisplayName { get; private set; } = "";

    /// <summary>Сохранён refresh-токен — сессию можно восстановить.</summary>
    public bool HasSession => RefreshToken.Length > 0;

    public AccountStore()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            // A file holding the JSON literal null deserializes to null, which the next line
            // treats as no session.
            var s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath));
            if (s is null) return;
            RefreshToken = s.RefreshToken ?? "";
            Email = s.Email ?? "";
            DisplayName = s.DisplayName ?? "";
        }
        catch { /* повреждённый файл — как будто сессии нет */ }
    }

    public void Save(string refreshToken, string email, string displayName)
    {
        RefreshToken = refreshToken ?? "";
        Email = email ?? "";
        DisplayName = displayName ?? "";
        // The properties change before the write, so they stay set for this run even if saving
        // fails and the failure is only logged.
        Write(new Saved { RefreshToken = RefreshToken, Email = Email, DisplayName = DisplayName });
    }

    public void Clear()
    {
        AccessToken = RefreshToken = Email = DisplayName = "";
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }

    private static void Write(Saved s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s));
        }
        catch (Exception ex) { Log.Error("Не удалось сохранить аккаунт", ex); }
    }

    private sealed class Saved
    {
        /// <summary>
        /// These are nullable so that keys absent from the file load as null; the constructor turns
        /// them into empty strings.
        /// </summary>
        public string? RefreshToken { get; set; }
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
    }
}
