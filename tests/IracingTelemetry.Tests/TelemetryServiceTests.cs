/*
 * Runs the iRacing path end to end on recorded sessions. A JSON replay file named by the
 * IRSDK_REPLAY variable feeds TelemetryService, which raises samples, grid snapshots and finally
 * Disconnected. The first test attaches a LapRecorder to check lap splitting, pit-lane
 * invalidation and what reaches the LapStore. The second checks grid gaps, standings, the switch
 * of session type and fields parsed from session info. Replay blocks until the recording ends, so
 * the assertions run after the events have fired.
 */
using IracingTelemetry.Models;
using IracingTelemetry.Services;
using Xunit;

namespace IracingTelemetry.Tests;

/// <summary>Путь iRacing: записанная сессия через IRSDK → TelemetryService → LapRecorder → LapStore.</summary>
public class TelemetryServiceTests
{
    /// <summary>
    /// Builds session info with car 0 as the player, two rivals whose class lap estimate is 90 s,
    /// and a pace car.
    /// </summary>
    private static object SessionInfo(params object[] sessions) => new
    {
        WeekendInfo = new { TrackName = "test track", TrackDisplayName = "Test Track", WeekendOptions = new { IncidentLimit = "17" } },
        DriverInfo = new
        {
            DriverCarIdx = 0,
            Drivers = new object[]
            {
                new { CarIdx = 0, UserName = "Me", CarScreenName = "Test Car", CarClassEstLapTime = 90f, LicString = "A 4.99" },
                new { CarIdx = 1, UserName = "Behind", CarScreenName = "Test Car", CarClassEstLapTime = 90f },
                new { CarIdx = 2, UserName = "Ahead", CarScreenName = "Test Car", CarClassEstLapTime = 90f },
                new { CarIdx = 3, UserName = "Pace", CarIsPaceCar = 1 },
            },
        },
        SessionInfo = new { Sessions = sessions },
    };

    /// <summary>Запускает сервис на записи и ждёт отключения в конце записи.</summary>
    private static void Replay(TelemetryService svc, object replay)
    {
        // The replay path must be in the environment before Start. It is cleared afterwards so
        // later tests do not pick it up.
        Environment.SetEnvironmentVariable("IRSDK_REPLAY", TestSupport.WriteJson(replay));
        using var done = new ManualResetEventSlim();
        // Disconnected signals the end of the recording. The 20 s wait bounds a replay that never
        // finishes.
        svc.Disconnected += done.Set;
        svc.Start();
        Assert.True(done.Wait(TimeSpan.FromSeconds(20)), "запись не доиграла");
        Environment.SetEnvironmentVariable("IRSDK_REPLAY", null);
    }

    [Fact]
    public void RecordsLapsOfReplayIntoStore_PitLapInvalid()
    {
        var frames = new List<object>();
        // круг 1 — 10 с, круг 2 — 9 с, но с заездом на пит-лейн; затем начало круга 3
        double t = 0;
        // Appends n frames of one lap, dt seconds apart, while the shared clock t keeps running
        // across laps. pitAt marks the single frame on pit road, and -1 means none.
        void AddLap(int lap, int n, double dt, int pitAt)
        {
            for (int i = 0; i < n; i++, t += dt)
                frames.Add(new { SessionTime = t, Lap = lap, LapDistPct = i / (float)n, LapDist = i * 25f, Speed = 50f, OnPitRoad = i == pitAt });
        }
        AddLap(1, 200, 0.05, -1);
        // Lap 2 takes 200 × 0.045 = 9 s, faster than lap 1, but frame 100 is on pit road. Lap 3
        // has only 5 frames and never completes.
        AddLap(2, 200, 0.045, 100);
        AddLap(3, 5, 0.05, -1);

        var store = new LapStore(TestSupport.TempDir());
        using var svc = new TelemetryService();
        var recorder = new LapRecorder(svc, store);
        var completed = new List<LapData>();
        recorder.LapCompleted += completed.Add;
        recorder.Start();
        Replay(svc, new { sessionInfo = SessionInfo(new { SessionNum = 0, SessionType = "Practice" }), frames });

        // Only laps 1 and 2 are closed, each by the first frame of the following lap.
        Assert.Equal(2, completed.Count);
        var laps = store.LoadLaps("test track", "Test Car");
        Assert.Equal(2, laps.Count);
        // The pit lap is still stored but marked invalid, so it cannot become the best lap despite
        // its 9 s.
        Assert.False(laps.Single(l => l.LapNumber == 2).IsValid);
        Assert.True(laps.Single(l => l.LapNumber == 1).IsValid);
        var best = store.FindBestLap("test track", "Test Car");
        Assert.NotNull(best);
        Assert.Equal(1, best!.LapNumber);
        // Lap 1 frames run from 0 to 9.95 s and lap 2 starts at 10 s, so the lap time is measured
        // to the next lap's first frame: 10.0.
        Assert.Equal(10.0, best.LapTime, 3);
        Assert.Equal("Test Track", best.TrackDisplayName);
        Assert.Equal(2, store.EnumerateRecent().Count);
    }

    [Fact]
    public void GridSnapshots_WrapGaps_AndIsPracticeFollowsSessionNum()
    {
        var frames = new List<object>();
        // SessionNum moves from the practice session to the race at frame 24 of 48.
        for (int i = 0; i < 48; i++)
            frames.Add(new
            {
                SessionTime = i * 0.016,
                SessionNum = i < 24 ? 0 : 1,
                SessionFlags = (uint)(RaceFlags.Yellow | RaceFlags.Blue),
                CarIdxLapDistPct = new[] { 0.1f, 0.95f, 0.2f, 0.5f },
                // по оценке времени: соседу сзади 85 с (через линию), впереди 20 с
                CarIdxEstTime = new[] { 10f, 85f, 20f, 45f },
                CarIdxPosition = new[] { 2, 0, 1, 0 },
            });

        using var svc = new TelemetryService();
        var grids = new List<GridSnapshot>();
        var practice = new List<bool>();
        svc.GridUpdated += grids.Add;
        svc.SampleReceived += _ => practice.Add(svc.IsPractice);
        Replay(svc, new
        {
            sessionInfo = SessionInfo(new { SessionNum = 0, SessionType = "Practice" }, new { SessionNum = 1, SessionType = "Race" }),
            frames,
        });

        // 48 ticks at one snapshot per 12 ticks gives 4.
        Assert.Equal(4, grids.Count); // раз в 12 тиков
        var g = grids[^1];
        Assert.Equal(new[] { 2, 0, 1 }, g.Relative.Select(c => c.Driver.CarIdx));
        // Car 1 at 95% of the lap is 85 − 10 = 75 s ahead by estimate, which wraps by the 90 s lap
        // to −15 s behind. Car 2 is 20 − 10 = 10 s ahead.
        Assert.Equal(-15f, g.Relative[2].GapSeconds, 3);
        Assert.Equal(10f, g.Relative[0].GapSeconds, 3);
        // Standings follow CarIdxPosition: car 2 is first and car 0 second, with car 1's position
        // 0 placed after them. The pace car appears in neither list.
        Assert.Equal(new[] { 2, 0, 1 }, g.Standings.Select(c => c.Driver.CarIdx));
        Assert.Equal(0, g.Self!.Driver.CarIdx);
        // The licence letter comes from the LicString "A 4.99".
        Assert.Equal("A", g.Self.Driver.LicenseLetter);
        Assert.True(practice[0]);
        // IsPractice tracks the current SessionNum: true for session 0 and false once session 1,
        // the race, is reported.
        Assert.False(practice[^1]);
        // IncidentLimit is parsed from the string "17" in WeekendOptions.
        Assert.Equal(17, svc.IncidentLimit);
        Assert.Equal(RaceFlags.Yellow | RaceFlags.Blue, svc.Flags);
        Assert.Equal("Test Car", svc.CarName);
    }
}
