/*
 * Converts iRacing driver info and one frame of telemetry into a grid view of relative order and
 * standings. ParseDrivers reads a dynamic driver-info object into a table of DriverEntry records
 * keyed by car index, and reports the player's index. BuildSnapshot takes that table and a
 * telemetry frame, reads each car's per-index arrays, and wraps every car's time gap to the player
 * into half a lap either way. The converters below turn missing or malformed values into zero,
 * false, empty or white instead of throwing.
 */
using IRSDKSharper;
using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

public static class GridCollector
{
    public static Dictionary<int, DriverEntry> ParseDrivers(dynamic driverInfo, out int playerCarIdx)
    {
        var drivers = new Dictionary<int, DriverEntry>();
        playerCarIdx = -1;
        // An exception here, such as a member missing on the dynamic object, ends parsing
        // silently. Entries added before the failure are kept, and playerCarIdx stays -1 if
        // DriverCarIdx could not be read.
        try
        {
            playerCarIdx = (int)driverInfo.DriverCarIdx;
            foreach (var drv in driverInfo.Drivers)
            {
                int idx = (int)drv.CarIdx;
                // Negative car indices are skipped.
                if (idx < 0) continue;
                var e = new DriverEntry
                {
                    CarIdx = idx,
                    UserName = Str(drv.UserName),
                    CarNumber = Str(drv.CarNumber),
                    // Short screen name preferred; the long one is the fallback when it is blank.
                    CarName = Str(drv.CarScreenNameShort, drv.CarScreenName),
                    CarClassShortName = Str(drv.CarClassShortName),
                    CarClassId = ToLong(drv.CarClassID),
                    CarClassColorHex = ToHexColor(drv.CarClassColor),
                    IRating = ToInt(drv.IRating),
                    ClassEstLapTime = ToDouble(drv.CarClassEstLapTime),
                    LicenseColorHex = ToHexColor(drv.LicColor),
                    IsPaceCar = ToBool(drv.CarIsPaceCar),
                    IsSpectator = ToBool(drv.IsSpectator),
                    IsSelf = idx == playerCarIdx
                };
                ParseLicense(Str(drv.LicString), e);
                // A repeated CarIdx overwrites the earlier entry, so each index maps to one entry.
                drivers[idx] = e;
            }
        }
        catch
        {
        }
        return drivers;
    }

    /// Build the grid from the live telemetry of the current frame.
    public static GridSnapshot? BuildSnapshot(IRacingSdkData d, IReadOnlyDictionary<int, DriverEntry> drivers, int playerCarIdx)
    {
        // A null result means no usable grid, either because there are no drivers or because the
        // player's car index is unknown.
        if (drivers.Count == 0 || playerCarIdx < 0) return null;
        if (!drivers.TryGetValue(playerCarIdx, out var self)) return null;

        var cars = new List<GridCar>(drivers.Count);
        foreach (var drv in drivers.Values)
        {
            // Pace cars are dropped from both lists. If the player's own entry is a pace car,
            // selfCar below is null and the method returns null.
            if (drv.IsPaceCar) continue;
            int idx = drv.CarIdx;
            var c = new GridCar
            {
                Driver = drv,
                LapDistPct = GetF(d, "CarIdxLapDistPct", idx),
                Lap = GetI(d, "CarIdxLap", idx),
                Position = GetI(d, "CarIdxPosition", idx),
                ClassPosition = GetI(d, "CarIdxClassPosition", idx),
                EstTime = GetF(d, "CarIdxEstTime", idx),
                LastLapTime = GetF(d, "CarIdxLastLapTime", idx),
                BestLapTime = GetF(d, "CarIdxBestLapTime", idx),
                OnPitRoad = GetB(d, "CarIdxOnPitRoad", idx),
                TrackSurface = HasKey(d, "CarIdxTrackSurface") ? d.GetInt("CarIdxTrackSurface", idx) : 0
            };
            cars.Add(c);
        }

        var selfCar = cars.FirstOrDefault(c => c.Driver.CarIdx == playerCarIdx);
        if (selfCar is null) return null;

        // Estimated lap time for proximity maths — self's, so every gap is to "your" lap.
        // Fall back to the biggest known value so a missing estimate doesn't break the wrap.
        double lap = self.ClassEstLapTime;
        // If every estimate is below one second, lap stays below 1 and gaps are left unwrapped.
        if (lap < 1) lap = drivers.Values.Select(v => v.ClassEstLapTime).DefaultIfEmpty(0).Max();

        foreach (var c in cars)
        {
            // A positive gap means the car is ahead of the player.
            double gap = c.EstTime - selfCar.EstTime;
            // Worked example with lap 90, self EstTime 5 and another car at 80: the raw gap is 75,
            // which exceeds 45, so it wraps to -15. That car is treated as 15 s behind rather than
            // 75 s ahead.
            if (lap > 1)
            {
                while (gap > lap / 2) gap -= lap;   // wrap into ±lap/2
                while (gap < -lap / 2) gap += lap;
            }
            c.GapSeconds = (float)gap;
        }

        // Relative: self plus the non-spectator cars actually in the world, furthest ahead first.
        var relative = cars.Where(c => c.IsSelf || c.InWorld && !c.Driver.IsSpectator)
                           .OrderByDescending(c => c.GapSeconds).ToList();
        // Standings: P1 first, cars without a position sort last.
        var standings = cars.Where(c => !c.Driver.IsSpectator)
                            .OrderBy(c => c.Position <= 0 ? int.MaxValue : c.Position)
                            .ThenBy(c => c.Driver.CarIdx).ToList();

        // Class id 0 is ignored, so Multiclass is true only when two or more distinct nonzero ids
        // are present.
        int distinctClasses = cars.Select(c => c.Driver.CarClassId).Where(id => id != 0).Distinct().Count();

        return new GridSnapshot
        {
            Relative = relative,
            Standings = standings,
            Self = selfCar,
            Multiclass = distinctClasses > 1,
            CarLeftRight = HasKey(d, "CarLeftRight") ? d.GetInt("CarLeftRight", 0) : 0
        };
    }

    // ---------- helpers ----------

    /// iRacing's license string looks like "A 4.99" — letter followed by the sub-level.
    private static void ParseLicense(string lic, DriverEntry e)
    {
        if (string.IsNullOrWhiteSpace(lic)) return;
        var parts = lic.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the first character is kept, upper-cased, so "a 4.99" gives "A".
        if (parts.Length >= 1 && parts[0].Length >= 1) e.LicenseLetter = parts[0][..1].ToUpperInvariant();
        // If the second token does not parse, LicenseSubLevel is left as it was.
        if (parts.Length >= 2 && double.TryParse(parts[1], System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double sub))
            e.LicenseSubLevel = sub;
    }

    /// <summary>
    /// When a telemetry variable is absent, the helpers below return 0 or false instead of reading
    /// it.
    /// </summary>
    private static bool HasKey(IRacingSdkData d, string name) => d.TelemetryDataProperties.ContainsKey(name);

    private static float GetF(IRacingSdkData d, string name, int i) => HasKey(d, name) ? d.GetFloat(name, i) : 0f;
    private static int GetI(IRacingSdkData d, string name, int i) => HasKey(d, name) ? d.GetInt(name, i) : 0;
    private static bool GetB(IRacingSdkData d, string name, int i) => HasKey(d, name) && d.GetBool(name, i);

    private static string Str(object? v, object? fallback = null)
    {
        string? s = v?.ToString();
        // The fallback is used only when the primary value is null or whitespace. When both are
        // missing the result is "".
        if (string.IsNullOrWhiteSpace(s)) s = fallback?.ToString();
        return s ?? "";
    }

    /// <summary>
    /// Parses the value's string form, and any parse failure yields 0.
    /// </summary>
    private static int ToInt(object? v) => v is null ? 0 : (int.TryParse(v.ToString(), out int n) ? n : 0);
    private static long ToLong(object? v) => v is null ? 0 : (long.TryParse(v.ToString(), out long n) ? n : 0);

    /// <summary>
    /// Invariant culture makes "92.5" parse the same way on every system locale.
    /// </summary>
    private static double ToDouble(object? v) => v is null ? 0
        : (double.TryParse(v.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double n) ? n : 0);

    private static bool ToBool(object? v)
    {
        if (v is null) return false;
        string? s = v.ToString();
        // Only "1" or a case-insensitive "true" count as true, and every other value is false.
        return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>iRacing colours come as RRGGBB integers; zero or less means "unset" and maps to white.</summary>
    private static string ToHexColor(object? v)
    {
        long n = ToLong(v);
        // Only the low 24 bits are kept, so 0x1FF0000 becomes "FF0000".
        return n <= 0 ? "FFFFFF" : (n & 0xFFFFFF).ToString("X6");
    }
}
