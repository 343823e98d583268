/*
 * Shared test plumbing. A module initializer points HOME at a fresh temporary directory before any
 * test runs. Helpers create scratch folders, find a free loopback port, write replay JSON and
 * synthesize full laps. Parallel runs are turned off because tests change process-wide state such
 * as environment variables and the current culture.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using IracingTelemetry.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IracingTelemetry.Tests;

/// <summary>Каждый прогон живёт в своём HOME: файлы приложения (Documents, LocalApplicationData) не трогают настоящие.</summary>
internal static class TestSupport
{
    public static string Home { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        // Eight hex characters of a GUID give each run its own directory.
        Home = Path.Combine(Path.GetTempPath(), "irt-tests-" + Guid.NewGuid().ToString("N")[..8]);
        // GetFolderPath отдаёт пустую строку, если папки нет — создаём Documents и LocalApplicationData
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Home);
        // The tree is deleted at process exit, and a failed delete is ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Home, true); } catch { } };
        // With the XDG variables cleared, .NET on Unix derives its special folders from HOME.
        foreach (var v in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_DOCUMENTS_DIR" })
            Environment.SetEnvironmentVariable(v, null);
    }

    public static string TempDir()
    {
        var d = Path.Combine(Home, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the OS assign a free port. The listener is stopped so the caller
        // can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string WriteJson(object value)
    {
        var path = Path.Combine(TempDir(), "replay.json");
        File.WriteAllText(path, JsonSerializer.Serialize(value));
        return path;
    }

    /// <summary>Полный круг: n сэмплов от линии до линии, время круга lapTime, тормоз в зонах brake(pct).</summary>
    public static LapData Lap(double lapTime, int n = 400, Func<float, float>? brake = null,
        Func<float, float>? steer = null, double t0 = 0)
    {
        var lap = new LapData { Track = "test", Car = "car", LapTime = lapTime, IsValid = true };
        for (int i = 0; i < n; i++)
        {
            // pct runs from 0 to 0.999 and never reaches the line. With n = 400, i = 399 gives
            // exactly 0.999.
            float pct = i / (float)(n - 1) * 0.999f;
            // Wherever brake returns a value above zero, the throttle is set to 0; otherwise it is
            // 1.
            float br = brake?.Invoke(pct) ?? 0f;
            // SessionTime goes from t0 to t0 + lapTime, so the first and last samples span exactly
            // the lap time.
            lap.Samples.Add(new TelemetrySample
            {
                SessionTime = t0 + lapTime * i / (n - 1),
                Lap = 1,
                LapDistPct = pct,
                LapDist = pct * 5000f,
                Speed = 50f,
                Throttle = br > 0 ? 0f : 1f,
                Brake = br,
                SteeringAngle = steer?.Invoke(pct) ?? 0f,
                Gear = 4,
            });
        }
        return lap;
    }
}
