/*
 * Writes six frames of recorded rF2 shared memory that differ only in elapsed time to a JSON file
 * and points the replay reader at it through RF2_REPLAY. It then runs LmuTelemetrySource until
 * Disconnected fires after the frames run out. Finally it checks how a frame maps onto a sample,
 * track and car names, flags and the grid.
 */
using IracingTelemetry.Models;
using IracingTelemetry.Services;
using Xunit;

namespace IracingTelemetry.Tests;

/// <summary>Путь Le Mans Ultimate: записанная общая память rF2 → LmuTelemetrySource.</summary>
public class LmuTelemetrySourceTests
{
    [Fact]
    public void ReplayGivesSamplesGridFlagsAndDisconnect()
    {
        var frames = new List<object>();
        for (int i = 0; i < 6; i++)
        {
            // The track is 13626 m long and the player car, ID 5 with IsPlayer set, sits at 6813
            // m, which is half a lap.
            var scoring = new
            {
                ScoringInfo = new { TrackName = "Le Mans / 24h", LapDist = 13626.0, Session = 10, NumVehicles = 2, GamePhase = 6, SectorFlag = new sbyte[] { 0, 0, 0 } },
                Vehicles = new object[]
                {
                    new { ID = 7, DriverName = "Other", VehicleName = "Ferrari 499P", VehicleClass = "Hypercar", LapDist = 13000.0, EstimatedLapTime = 210.0, Place = 2 },
                    new { ID = 5, DriverName = "Me", VehicleName = "Porsche 963", VehicleClass = "Hypercar", LapDist = 6813.0, EstimatedLapTime = 210.0, IsPlayer = 1, Place = 1, Flag = 6 },
                },
            };
            var telemetry = new
            {
                NumVehicles = 2,
                Vehicles = new object[]
                {
                    new { ID = 7, Orientation = new object[3] { new { X = 0 }, new { X = 0 }, new { Z = 1.0 } } },
                    new { ID = 5, LocalVelocity = new { X = 3.0, Y = 0.0, Z = 4.0 }, Orientation = new object[3] { new { X = 0 }, new { X = 0 }, new { Z = 1.0 } },
                          UnfilteredThrottle = 0.8, UnfilteredSteering = 0.5, ElapsedTime = 100.0 + i * 0.02, LapStartTime = 90.0, LapNumber = 3, Gear = 4 },
                },
            };
            frames.Add(new { scoring, telemetry });
        }
        Environment.SetEnvironmentVariable("RF2_REPLAY", TestSupport.WriteJson(new { frames }));

        using var src = new LmuTelemetrySource();
        var samples = new List<TelemetrySample>();
        var grids = new List<GridSnapshot>();
        using var done = new ManualResetEventSlim();
        // Handlers are attached before Start so no event is missed.
        src.SampleReceived += samples.Add;
        src.GridUpdated += grids.Add;
        src.Disconnected += done.Set;
        src.Start();
        // Past the last frame the reader returns null, which the source reports as Disconnected;
        // the wait gives up after 10 s.
        Assert.True(done.Wait(TimeSpan.FromSeconds(10)), "нет Disconnected после последнего кадра");
        // Cleared so that later readers in this process find no replay.
        Environment.SetEnvironmentVariable("RF2_REPLAY", null);

        // One sample per frame.
        Assert.Equal(6, samples.Count);
        var s = samples[0];
        Assert.Equal(0.5f, s.LapDistPct, 4);           // 6813 / 13626
        Assert.Equal(5f, s.Speed, 4);                   // |(3,0,4)|
        Assert.Equal(10f, s.LapCurrentLapTime, 3);
        Assert.Equal(3, s.Lap);
        // The track name is lower-cased with "/" turned into "_", while the display name keeps the
        // text as given.
        Assert.Equal("le mans _ 24h", src.TrackName);
        Assert.Equal("Le Mans / 24h", src.TrackDisplayName);
        Assert.Equal("Porsche 963", src.CarName);
        Assert.False(src.IsPractice);
        // The expected set comes from the phase, sector and vehicle flag values in the frames
        // above.
        Assert.Equal(RaceFlags.Yellow | RaceFlags.Caution | RaceFlags.Blue, src.Flags);
        var g = grids[^1];
        Assert.Equal(5, g.Self!.Driver.CarIdx);
        // Standings follow Place, so car 5 comes before car 7 although the frame lists them in the
        // other order.
        Assert.Equal(new[] { 5, 7 }, g.Standings.Select(c => c.Driver.CarIdx));
    }
}
