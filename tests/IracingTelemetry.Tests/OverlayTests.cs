/*
 * Tests the overlay parts that run without WPF: an HTTP server that returns pushed telemetry as
 * JSON and a page that polls it, the view model's formatted delta and lap-time texts, and a
 * settings round trip through a JSON file. The settings test relies on TestSupport having moved
 * HOME, so it writes only into the temporary tree.
 */
using System.Net;
using System.Text.Json;
using IracingTelemetry.Models;
using IracingTelemetry.Overlay;
using Xunit;

namespace IracingTelemetry.Tests;

/// <summary>Не-WPF часть оверлея: страница для OBS и настройки с раскладкой виджетов.</summary>
public class OverlayTests
{
    [Fact]
    public async Task StreamServer_ServesPushedValuesAndPage_StopFreesPort()
    {
        // The port is chosen up front so a second server can claim the same number later. That
        // only works if stopping the first server released it.
        int port = TestSupport.FreePort();
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        using (var server = new StreamOverlayServer())
        {
            // Pushing before Start must not throw, so samples can arrive while the server is still
            // down.
            server.Push(new TelemetrySample(), null); // до старта — без ошибок
            server.Start(port);
            server.Push(new TelemetrySample { Speed = 50f, Gear = 5, Throttle = 0.7f, LapCurrentLapTime = 65.5f }, -0.25);

            using var data = JsonDocument.Parse(await http.GetStringAsync("data"));
            // A speed of 50 is expected back as 180, which is scaled by 3.6 from metres per second
            // to km/h.
            Assert.Equal(180, data.RootElement.GetProperty("speed").GetInt32());
            Assert.Equal(5, data.RootElement.GetProperty("gear").GetInt32());
            Assert.Equal(-0.25, data.RootElement.GetProperty("delta").GetDouble(), 6);
            // 65.5 seconds is rendered as minutes, zero-padded seconds and three decimals:
            // 1:05.500.
            Assert.Equal("1:05.500", data.RootElement.GetProperty("lapTime").GetString());

            var page = await http.GetStringAsync("");
            Assert.Contains("fetch('/data'", page);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("nope")).StatusCode);
            server.Stop();
        }
        using var again = new StreamOverlayServer();
        again.Start(port); // порт освобождён
        Assert.True(again.IsRunning);
    }

    [Fact]
    public void ViewModel_DeltaAndLapTimeTexts()
    {
        // Invariant culture fixes the decimal separator, so the expected strings hold on any
        // machine.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        var vm = new OverlayViewModel();
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        vm.Update(new TelemetrySample { LapCurrentLapTime = 83.25f }, 0.234);
        // The delta gets an explicit sign and two decimals, so 0.234 becomes +0.23. 83.25 s
        // becomes 1:23.250.
        Assert.Equal(("+0.23", "1:23.250"), (vm.DeltaText, vm.LapTimeText));
        vm.Update(new TelemetrySample(), -0.1);
        Assert.Equal("-0.10", vm.DeltaText);
        vm.Update(new TelemetrySample(), null);
        // A null delta shows placeholder dashes instead of a number.
        Assert.Equal("--.--", vm.DeltaText);
        Assert.Contains(nameof(OverlayViewModel.LapTimeText), changed);
    }

    [Fact]
    public void Settings_SaveLoadLayout_BrokenFileGivesDefaults()
    {
        var s = OverlaySettings.Load();
        s.StreamPort = 9100;
        s.Widgets["pedals"] = new WidgetLayout { Left = 12, Top = 34, Width = 300, Height = 120, Visible = false };
        s.Save();

        var back = OverlaySettings.Load();
        Assert.Equal(9100, back.StreamPort);
        var l = back.Widgets["pedals"];
        Assert.Equal((12.0, 34.0, 300.0, 120.0, false), (l.Left, l.Top, l.Width, l.Height, l.Visible));

        // The file sits under HOME/.local/share, where LocalApplicationData resolves once
        // TestSupport has cleared the XDG variables.
        var file = Directory.GetFiles(Path.Combine(TestSupport.Home, ".local", "share", "IracingTelemetry"), "overlay-settings.json").Single();
        File.WriteAllText(file, "{ broken");
        var d = OverlaySettings.Load();
        // Unparseable JSON must not throw. Load falls back to the default values and an empty
        // widget layout.
        Assert.Equal(("auto", true, false, 8787, 10.0), (d.Sim, d.FlagGlowEnabled, d.StreamEnabled, d.StreamPort, d.AlertSpeedDeltaKmh));
        Assert.Empty(d.Widgets);
    }
}
