/*
 * Exercises several program services through their public calls. It checks how a coach's
 * annotation plan becomes a reference lap with braking zones, how coach templates are saved per
 * sim in a JSON file under My Documents, and how a simulated student follows a coast plan. It also
 * covers parsing of the sim choice, flag priority, the license gate in its fresh state, and path
 * reconstruction from world coordinates, demo data and speed with heading. Tests share
 * process-wide state through SimContext.Set and that templates file, so the template test ends by
 * switching back to iRacing and removing the file it wrote.
 */
using IracingTelemetry.Garage;
using IracingTelemetry.Models;
using IracingTelemetry.Services;
using Xunit;

namespace IracingTelemetry.Tests;

/// <summary>Тренерский план, шаблоны, демо-ученик, выбор сима, флаги, лицензия, траектория.</summary>
public class CoachAndRulesTests
{
    [Fact]
    public void CoachPlanReference_BrakeZoneBecomesBrakingZone()
    {
        // One brake span and one coast span, so exactly one braking zone is expected and the coast
        // span must only lift the throttle.
        var plan = new List<CoachAnnotation>
        {
            new() { Kind = CoachAnnKind.Brake, StartPct = 0.30f, EndPct = 0.36f },
            new() { Kind = CoachAnnKind.Coast, StartPct = 0.60f, EndPct = 0.65f },
        };
        // 4000 is the track length, echoed back in the braking reference, and "t" and "c" are the
        // track and car names.
        var (lap, braking) = CoachPlanReference.Build(plan, 4000f, "t", "c");
        var zone = Assert.Single(braking.Zones);
        Assert.Equal(0.30f, zone.StartPct, 2);
        Assert.Equal(0.36f, zone.EndPct, 2);
        // Bins are read as thousandths of the lap: 330 lies in the brake span 0.30–0.36, 620 in
        // the coast span 0.60–0.65, and 100 is outside both, where full throttle is expected.
        Assert.Equal(1f, lap.Brake[330], 3);
        Assert.Equal(0f, lap.Throttle[620], 3);
        Assert.Equal(1f, lap.Throttle[100], 3);
        Assert.Equal(4000f, braking.TrackLength, 0);
    }

    [Fact]
    public void CoachTemplateStore_ReplacesSameName_AndHidesOtherSim()
    {
        var items = new[] { new CoachAnnotation { Kind = CoachAnnKind.Brake, StartPct = 0.1f, EndPct = 0.2f } };
        SimContext.Set(SimId.IRacing);
        CoachTemplateStore.Save("monza", "T1", items);
        // The second save differs from the first only in letter case and holds two items, yet a
        // single template with two items remains, so it replaced the first.
        CoachTemplateStore.Save("MONZA", "t1", items.Concat(items));
        Assert.Equal(2, Assert.Single(CoachTemplateStore.ForTrack("monza")).Items.Count);

        // Templates are kept per sim: under LMU the iRacing template is hidden, an LMU template of
        // the same name stays separate, and switching back shows the two-item iRacing one again.
        SimContext.Set(SimId.LeMansUltimate);
        Assert.Empty(CoachTemplateStore.ForTrack("monza"));
        CoachTemplateStore.Save("monza", "T1", items);
        Assert.Single(Assert.Single(CoachTemplateStore.ForTrack("monza")).Items);
        SimContext.Set(SimId.IRacing);
        Assert.Equal(2, Assert.Single(CoachTemplateStore.ForTrack("monza")).Items.Count);

        // Битый файл сохранение не затирает, а ошибка записи доходит до вызывающего.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "IracingTelemetry", "coach-templates.json");
        // Writes the real templates file, so any templates stored there are replaced and the file
        // is then deleted.
        File.WriteAllText(path, "[{broken");
        // An unreadable file makes Save throw a JSON error instead of overwriting it, and the next
        // assert checks the content is unchanged.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => CoachTemplateStore.Save("spa", "T1", items));
        Assert.Equal("[{broken", File.ReadAllText(path));
        File.Delete(path);
        // A folder in place of the file makes the write fail, and that error reaches the caller.
        Directory.CreateDirectory(path);
        Assert.ThrowsAny<UnauthorizedAccessException>(() => CoachTemplateStore.Save("spa", "T1", items));
        Directory.Delete(path);
    }

    [Fact]
    public void DemoStudent_FollowsCoastAnnotation()
    {
        // Coast covers the whole lap from 0 to 1, so the student should neither brake nor
        // accelerate anywhere.
        var plan = new List<CoachAnnotation> { new() { Kind = CoachAnnKind.Coast, StartPct = 0.0f, EndPct = 1.0f } };
        var student = new DemoStudent();
        var first = student.Step(0.1, plan);
        DemoStudent.Frame f = first;
        // Together with the first call that makes 21 steps of 0.1 s, which gives the expected Ts
        // of 2.1, so Ts starts at zero and adds dt each step.
        for (int i = 0; i < 20; i++) f = student.Step(0.1, plan);
        Assert.Equal(0f, f.Throttle);
        Assert.Equal(0f, f.Brake);
        Assert.True(f.Speed < first.Speed);   // накат: машина теряет скорость
        Assert.True(f.Pct > first.Pct);
        Assert.Equal(2.1, f.Ts, 6);
    }

    [Fact]
    public void SimDetector_ExplicitChoiceWins()
    {
        // Surrounding spaces and upper case are accepted, null means Auto, and the choice is
        // written back as lower-case "lmu".
        Assert.Equal(SimChoice.LeMansUltimate, SimDetector.ParseChoice(" LMU "));
        Assert.Equal(SimChoice.IRacing, SimDetector.ParseChoice("iRacing"));
        Assert.Equal(SimChoice.Auto, SimDetector.ParseChoice(null));
        Assert.Equal("lmu", SimDetector.ChoiceToString(SimChoice.LeMansUltimate));
        var sim = new SimDetector().Resolve(SimChoice.LeMansUltimate, out _, out bool ambiguous);
        Assert.Equal(SimId.LeMansUltimate, sim);
        Assert.False(ambiguous);
        // With Auto and no running sim found, as on a test machine, the result falls back to
        // iRacing and the list of running sims is empty.
        Assert.Equal(SimId.IRacing, new SimDetector().Resolve(SimChoice.Auto, out var running, out _));
        Assert.Empty(running);
    }

    [Fact]
    public void RaceFlagInfo_PriorityAndGlow()
    {
        // Black outranks Blue and Green for Top, TopGlow skips Black, and Active lists flags in
        // that same priority order.
        var flags = RaceFlags.Green | RaceFlags.Black | RaceFlags.Blue;
        Assert.Equal(RaceFlags.Black, RaceFlagInfo.Top(flags)!.Flag);
        Assert.Equal(RaceFlags.Blue, RaceFlagInfo.TopGlow(flags)!.Flag); // чёрный не светится
        Assert.Equal(new[] { RaceFlags.Black, RaceFlags.Blue, RaceFlags.Green }, RaceFlagInfo.Active(flags).Select(f => f.Flag));
        Assert.Equal("СИНИЙ ФЛАГ", RaceFlagInfo.ShortName(RaceFlagInfo.TopGlow(flags)!));
        Assert.Equal("ЖЁЛТЫЙ ФЛАГ", RaceFlagInfo.ShortName(RaceFlagInfo.Top(RaceFlags.Yellow)!));
        // With no flags there is no top flag, and Checkered alone has nothing that glows.
        Assert.Null(RaceFlagInfo.Top(RaceFlags.None));
        Assert.Null(RaceFlagInfo.TopGlow(RaceFlags.Checkered));
    }

    [Fact]
    public void LicenseGate_FreshStateNeedsActivation_WrongCodeRefused()
    {
        var lm = new LicenseManager();
        Assert.Equal(LicenseStatus.NeedsActivation, lm.Check());
        // A refused code leaves the status at NeedsActivation.
        Assert.False(lm.Activate("NOT-A-CODE"));
        Assert.Equal(LicenseStatus.NeedsActivation, lm.Check());
    }

    [Fact]
    public void TrajectoryEngine_WorldGpsAndDeadReckoning()
    {
        var world = TestSupport.Lap(10, n: 120);
        for (int i = 0; i < world.Samples.Count; i++)
            world.Samples[i] = world.Samples[i] with { WorldX = 100 + i, WorldY = -5 };
        var wp = TrajectoryEngine.ReconstructPath(world, false);
        Assert.Equal(world.Samples.Count, wp.Length);
        Assert.Equal(110, wp[10].X, 6);

        var demo = DemoLaps.Generate()[0];
        var gp = TrajectoryEngine.ReconstructPath(demo, false);
        // For the demo lap the path starts at the origin.
        Assert.Equal(0, gp[0].Length, 6);
        double size = gp.Max(p => p.X) - gp.Min(p => p.X);
        Assert.InRange(size, 1500, 3500); // трасса демо ~2.6 км в ширину

        // по кругу: 100 сэмплов по 0.1 с, скорость 10 м/с вперёд, курс поворачивается на 2π за круг
        var dead = TestSupport.Lap(9.9, n: 100);
        // The 9.9 s lap over 100 samples gives 0.1 s steps, so each step moves 10 × 0.1 = 1 m
        // along the heading.
        for (int i = 0; i < dead.Samples.Count; i++)
            dead.Samples[i] = dead.Samples[i] with { VelocityX = 10, Yaw = (float)(2 * Math.PI * i / 100) };
        var dp = TrajectoryEngine.ReconstructPath(dead, false);
        Assert.Equal(0, dp[0].Length, 6);
        // The cosine is taken of the heading at sample 1, so each step uses the speed and heading
        // of the sample it reaches, not of the one it leaves.
        Assert.Equal(1.0 * Math.Cos(2 * Math.PI / 100), dp[1].X, 6); // v·cos(yaw)·dt
        Assert.True((dp[^1] - dp[0]).Length > 1);                   // невязка без стяжки
        // With closing on, the end is pulled back within 0.01 m of the start while the first point
        // stays where it was.
        var closed = TrajectoryEngine.ReconstructPath(dead, true);
        Assert.True((closed[^1] - closed[0]).Length < 0.01);
        Assert.Equal(dp[0].X, closed[0].X, 6);

        var gapLap = TestSupport.Lap(9.9, n: 100);
        // From sample 50 on, one extra second is added, so the step from 49 to 50 spans 1.1 s and
        // is skipped; 99 steps of 1 m minus that one gives 98.
        for (int i = 0; i < gapLap.Samples.Count; i++)
            gapLap.Samples[i] = gapLap.Samples[i] with { VelocityX = 10, SessionTime = i < 50 ? i * 0.1 : i * 0.1 + 1 };
        Assert.Equal(98.0, TrajectoryEngine.ReconstructPath(gapLap, false)[^1].X, 6); // шаг с дырой 1.1 с пропущен
    }
}
