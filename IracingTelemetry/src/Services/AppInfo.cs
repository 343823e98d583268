/*
 * Reads the entry assembly's version once at type initialization as a short string and a parsed
 * Version; a missing version or any failure falls back to 0.4.
 */
using System.Reflection;

namespace IracingTelemetry.Services;

/// <summary>Текущая версия приложения — единый источник правды (AssemblyVersion).</summary>
public static class AppInfo
{
    public static string Version { get; } = Read();
    public static Version Parsed { get; } = System.Version.TryParse(Version, out var v) ? v : new Version(0, 4);

    private static string Read()
    {
        try
        {
            var v = Assembly.GetEntryAssembly()?.GetName().Version;
            if (v is not null) return v.Build > 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}";
        }
        catch { }
        return "0.4";
    }
}
