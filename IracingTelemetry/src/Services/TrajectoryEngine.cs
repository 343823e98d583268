using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

/// <summary>
/// Траектория круга на плоскости, точка на каждый сэмпл (индекс в индекс): мировая позиция,
/// иначе GPS в локальных метрах, иначе счисление пути — скорость, повёрнутая на курс,
/// проинтегрированная по SessionTime (как в CoachLiveMap и живой траектории).
/// </summary>
public static class TrajectoryEngine
{
    private const double MetersPerDegree = 111320.0;

    public static Vec2[] ReconstructPath(LapData lap, bool closeLoop)
    {
        var ss = lap.Samples;
        var path = new Vec2[ss.Count];
        if (ss.Count == 0) return path;

        var gps = ss.FirstOrDefault(s => s.Lat != 0 || s.Lon != 0);
        bool hasGps = gps.Lat != 0 || gps.Lon != 0;
        double cosLat = Math.Cos(gps.Lat * Math.PI / 180.0);

        var dead = new Vec2(0, 0);
        for (int i = 0; i < ss.Count; i++)
        {
            var s = ss[i];
            if (s.HasWorldPos) { path[i] = new Vec2(s.WorldX, s.WorldY); continue; }
            if (hasGps)
            {
                path[i] = new Vec2((s.Lon - gps.Lon) * MetersPerDegree * cosLat, (s.Lat - gps.Lat) * MetersPerDegree);
                continue;
            }
            // Шаги с дырой в телеметрии (0,5 с и больше) и время назад не интегрируются.
            double dt = i > 0 ? s.SessionTime - ss[i - 1].SessionTime : 0;
            if (dt > 0 && dt < 0.5)
            {
                double vx = s.VelocityX * Math.Cos(s.Yaw) - s.VelocityY * Math.Sin(s.Yaw);
                double vy = s.VelocityX * Math.Sin(s.Yaw) + s.VelocityY * Math.Cos(s.Yaw);
                dead += new Vec2(vx * dt, vy * dt);
            }
            path[i] = dead;
        }

        // Стяжка замкнутого пути: невязку конца с началом размазываем по кругу по LapDistPct.
        if (closeLoop && path.Length > 1)
        {
            Vec2 drift = path[^1] - path[0];
            for (int i = 0; i < path.Length; i++)
                path[i] -= drift * Math.Clamp(ss[i].LapDistPct, 0f, 1f);
        }
        return path;
    }
}
