using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

public static class DemoLaps
{
    private const double Lat0 = 50.437;   // Spa-Francorchamps
    private const double Lon0 = 5.971;

    public static List<LapData> Generate()
    {
        // Fixed seed keeps demo laps identical on every run.
        var rng = new Random(20260721);
        var laps = new List<LapData>();

        // Схема трассы: 20 сегментов, у каждого своё среднее время.
        double[] mean = new double[20];
        // Mean lap is about 20×6.25 = 125 s before session boost and noise.
        for (int s = 0; s < 20; s++) mean[s] = 4.5 + rng.NextDouble() * 3.5;   // по 4.5–8 с на сектор

        // Четыре сессии в разные дни, с разным числом кругов.
        int[] lapsPerMode = { 6, 5, 7, 5 };
        int[] daysAgo = { 34, 21, 9, 1 };
        int lapNo = 0;

        for (int m = 0; m < lapsPerMode.Length; m++)
        {
            // Каждая следующая сессия чуть быстрее предыдущей.
            double baseBoost = 1.0 - m * 0.012;
            // Recorded dates are relative to now, at 20:00 shifted by however late it is, so demo
            // history always looks recent.
            var day = DateTime.Now.AddDays(-daysAgo[m]).AddHours(20);

            for (int rep = 0; rep < lapsPerMode[m]; rep++)
            {
                var segTime = new double[20];
                for (int s = 0; s < 20; s++)
                {
                    // Noise only slows a lap, by up to 1.2% per segment.
                    double noise = rng.NextDouble() * 0.012;
                    segTime[s] = mean[s] * baseBoost * (1.0 + noise);
                }

                double lapTime = segTime.Sum();
                // Roughly 88% of laps come out valid.
                bool valid = rng.NextDouble() > 0.12;   // ~12% бракованных кругов

                // У каждого круга своя траектория: сумма четырёх синусоид со случайными
                // амплитудами и фазами смещает линию от средней.
                var amp = new double[4];
                var phase = new double[4];
                for (int h = 0; h < 4; h++)
                {
                    // Each harmonic adds up to ±22 m, so the line deviates by at most 88 m.
                    amp[h] = (rng.NextDouble() * 2 - 1) * 22;
                    phase[h] = rng.NextDouble() * Math.PI * 2;
                }

                laps.Add(new LapData
                {
                    Track = "spa gp", TrackDisplayName = "Spa-Francorchamps", Car = "Porsche 963 GTP",
                    LapTime = lapTime, IsValid = valid,
                    LapNumber = ++lapNo,
                    RecordedAt = day.AddMinutes(rep * 2.5),
                    Samples = BuildSamples(segTime, pct =>
                    {
                        // Whole-number harmonics of 2π·pct make the offset match at pct 0 and 1,
                        // keeping the line closed.
                        double t = 2 * Math.PI * pct;
                        double w = 0;
                        for (int h = 0; h < 4; h++)
                            w += amp[h] * Math.Sin((h + 1) * t + phase[h]);
                        return w;   // смещение от средней линии, метры
                    }),
                });
            }
        }

        return laps;
    }

    /// <summary>
    /// Замкнутая кривая трассы: координаты в метрах для доли круга <paramref name="pct"/>.
    /// </summary>
    private static (double x, double y) TrackXY(double pct)
    {
        double t = 2 * Math.PI * pct;
        // Sum of integer harmonics gives a closed loop roughly 2.6 km wide and 2 km tall.
        double x = 1000 * Math.Cos(t) + 300 * Math.Cos(2 * t + 0.5) + 110 * Math.Cos(3 * t - 0.4);
        double y = 700 * Math.Sin(t) + 220 * Math.Sin(3 * t) + 95 * Math.Sin(5 * t + 1.0);
        return (x, y);
    }

    private static (double nx, double ny) TrackNormal(double pct)
    {
        // Central difference; pct outside 0–1 is fine because the curve is periodic.
        const double h = 0.0001;
        var (x1, y1) = TrackXY(pct + h);
        var (x0, y0) = TrackXY(pct - h);
        double dx = x1 - x0, dy = y1 - y0;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Degenerate tangent gives no offset rather than dividing by zero.
        if (len < 1e-9) return (0, 0);
        dx /= len; dy /= len;
        return (-dy, dx);   // левая нормаль = вектор влево от движения
    }

    /// <summary>По 20 семплов на каждый из 20 сегментов; время берётся из <paramref name="segTime"/>,
    /// а <paramref name="offset"/> сдвигает точку по нормали к направлению движения, в метрах.</summary>
    private static List<TelemetrySample> BuildSamples(double[] segTime, Func<double, double> offset)
    {
        // Prefix sums: cumTime[s] is the time at which segment s begins.
        var cumTime = new double[21];
        for (int s = 0; s < 20; s++) cumTime[s + 1] = cumTime[s] + segTime[s];
        // Cosine of the reference latitude in radians scales metres to degrees of longitude.
        double cosLat = Math.Cos(Lat0 * Math.PI / 180.0);

        var samples = new List<TelemetrySample>(400);
        for (int seg = 0; seg < 20; seg++)
        {
            for (int i = 0; i < 20; i++)
            {
                // f stops at 0.95, so pct never reaches 1 and the last sample sits just before the
                // line.
                double f = i / 20.0;
                double pct = (seg + f) / 20.0;
                float pctF = (float)pct;
                double time = cumTime[seg] + f * segTime[seg];

                var (cx, cy) = TrackXY(pct);
                var (nx, ny) = TrackNormal(pct);
                double off = offset(pct);
                double x = cx + nx * off;
                double y = cy + ny * off;

                // About 111320 m per degree of latitude; flat-earth approximation around the fixed
                // origin.
                double lat = Lat0 + y / 111320.0;
                double lon = Lon0 + x / (111320.0 * cosLat);

                // Тормоз — первые 20% каждого сегмента (нарастание до 90%),
                // в остальное время газ 100%.
                float f2 = (float)f;
                // Brake rises linearly to 0.9 at f=0.2, e.g. f=0.1 gives 0.45.
                float brake = f2 < 0.2f ? f2 / 0.2f * 0.9f : 0f;
                // The f=0 sample has brake 0 and so full throttle.
                float throttle = brake > 0.05f ? 0f : 1f;

                samples.Add(new TelemetrySample
                {
                    SessionTime = time,
                    Lap = 1,
                    LapDistPct = pctF,
                    LapDist = pctF * 7004f,
                    LapCurrentLapTime = (float)time,
                    Speed = 60f + throttle * 20f,
                    Throttle = throttle,
                    Brake = brake,
                    Gear = 5,
                    Rpm = 7000,
                    Lat = lat,
                    Lon = lon,
                });
            }
        }
        return samples;
    }
}
