using System;
using System.Collections.Generic;
using IracingTelemetry.Models;

namespace IracingTelemetry.Garage;

/// <summary>
/// Симулированный ученик для демо-режима Гаража. Едет по замкнутой петле.
/// Газ и тормоз берутся из аннотаций трека (Coast, Brake, Throttle).
/// Вне зон аннотаций работает базовый тормоз по кривизне петли.
/// </summary>
public sealed class DemoStudent
{
    /// <summary>
    /// Sample radius for the closed test loop. Pos adds a sin(2t) term on Y, so the loop has bends
    /// of varying sharpness rather than being a plain circle.
    /// </summary>
    private const double R = 200;
    /// <summary>
    /// Lap fraction in [0, 1). It wraps back to 0 at the start line.
    /// </summary>
    private double _u;
    /// <summary>
    /// Current speed in m/s. It starts at 35 and Step always keeps it within 9..78.
    /// </summary>
    private double _v = 35;
    private double _ts;
    private readonly double _length;
    private static (double X, double Y) Pos(double u)
    {
        double t = System.Math.Tau * u;
        return (R * System.Math.Cos(t),
                R * System.Math.Sin(t) + 84 * System.Math.Sin(2 * t));
    }

    /// <summary>
    /// Measures the loop length once as a 720-segment polyline. Step divides distance by this
    /// length to advance _u, so the demo's lap time follows real path length.
    /// </summary>
    public DemoStudent()
    {
        double L = 0, px = 0, py = 0;
        (px, py) = Pos(0);
        for (int s = 1; s <= 720; s++)
        {
            (double x, double y) = Pos(s / 720.0);
            L += Dist(px, py, x, y);
            px = x; py = y;
        }
        _length = L;
    }

    private static double Heading(double u)
    {
        // Central difference over ±1e-4 of a lap. The +1 before % keeps the argument non-negative
        // near u = 0, so the heading has no jump at the start line.
        var (ax, ay) = Pos((u - 1e-4 + 1) % 1);
        var (bx, by) = Pos((u + 1e-4) % 1);
        return System.Math.Atan2(by - ay, bx - ax);
    }
    private static double Dist(double ax, double ay, double bx, double by)
        => System.Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
    private static double AngleDiff(double a, double b)
    {
        // Wraps the difference into [-π, π]. Without it, two headings on either side of ±π would
        // read as a near-full turn.
        double e = a - b;
        while (e > System.Math.PI) e -= System.Math.Tau;
        while (e < -System.Math.PI) e += System.Math.Tau;
        return e;
    }

    public struct Frame
    {
        public float Pct, Throttle, Brake, Vx, Vy, Yaw, Speed, Rpm, Steer;
        public int Gear;
        public double Ts;
    }

    /// <summary>Один шаг демо-поведения. ann содержит аннотации трека.
    /// Если список пуст, газ и тормоз задаёт базовый тормоз по кривизне
    /// петли.</summary>
    public Frame Step(double dt, IReadOnlyList<CoachAnnotation> ann)
    {
        var (gas, brake) = Inputs(_u, ann);
        // Throttle adds up to 22 m/s² and brake takes off up to 48 m/s². Drag is 7 m/s² when both
        // pedals are under 0.01 and 1.5 m/s² otherwise, so coasting zones lose speed noticeably.
        _v += (gas * 22 - brake * 48 - (gas < .01 && brake < .01 ? 7 : 1.5)) * dt;
        _v = Math.Clamp(_v, 9, 78);
        // Converts metres travelled into a lap fraction. At 39 m/s and dt 0.1 the car covers 3.9
        // m, which is 3.9 / _length of a lap.
        double du = _v * dt / _length;
        _u = (_u + du) % 1;
        _ts += dt;
        double yaw = Heading(_u);
        // One gear per 12 m/s. For example, 30 m/s gives 30/12 = 2, plus 1, which is gear 3. The
        // result is clamped to 1..6.
        int gear = Math.Clamp((int)(_v / 12) + 1, 1, 6);
        // Position within the current 12 m/s gear band, in 0..1. At 30 m/s it is 6/12 = 0.5, so
        // Rpm = 2500 + 0.5·4500 = 4750, and the value saws back down on each upshift.
        double rpmCycle = _v % 12 / 12;
        // Heading change across ±0.01 of a lap, used as a curvature proxy for Steer. Steer is
        // scaled by 6 and clamped to ±1.
        double curv = AngleDiff(Heading((_u + .01) % 1), Heading((_u - .01 + 1) % 1));
        return new Frame
        {
            Pct = (float)_u, Throttle = (float)gas, Brake = (float)brake,
            Vx = (float)_v, Vy = 0, Yaw = (float)yaw, Speed = (float)_v,
            Rpm = (float)(2500 + (gear > 0 ? rpmCycle : 0) * 4500),
            Steer = (float)Math.Clamp(curv * 6, -1, 1), Gear = gear, Ts = _ts,
        };
    }

    /// <summary>В зоне Coast нет ни газа, ни тормоза. В зонах Brake и
    /// Throttle берётся значение профиля. Вне зон действует базовый тормоз
    /// по кривизне, а если он мал, то полный газ.</summary>
    private static (double Gas, double Brake) Inputs(
        double u, IReadOnlyList<CoachAnnotation> ann)
    {
        // Zone priority is Coast, then Brake, then Throttle. If zones overlap, the earlier kind
        // wins, whatever order the list is in.
        foreach (var a in ann)
            if (a.Kind == CoachAnnKind.Coast && InZone(u, a)) return (0, 0);
        foreach (var a in ann)
            if (a.Kind == CoachAnnKind.Brake && InZone(u, a))
                return (0, a.ValueAt((float)u));
        foreach (var a in ann)
            if (a.Kind == CoachAnnKind.Throttle && InZone(u, a))
                return (a.ValueAt((float)u), 0);
        // Applies only outside every annotation zone. Baseline brake below 0.05 is treated as
        // none, and the car goes to full throttle instead.
        double baseBrake = BaselineBrake(u);
        return baseBrake > 0.05 ? (0, baseBrake) : (1, 0);
    }

    /// <summary>
    /// Heading change over ±0.006 of a lap. Bends under 0.035 rad give no brake, and the brake is
    /// capped at 0.85. For example, a change of 0.09 gives (0.09 − 0.035)·9 ≈ 0.5.
    /// </summary>
    private static double BaselineBrake(double u) =>
        Math.Clamp((Math.Abs(AngleDiff(Heading((u + .006) % 1),
                                       Heading((u - .006 + 1) % 1))) - .035) * 9, 0, .85);

    /// <summary>
    /// When StartPct &gt; EndPct the zone crosses the start line. For example, 0.9..0.1 matches u ≥
    /// 0.9 or u ≤ 0.1.
    /// </summary>
    private static bool InZone(double u, CoachAnnotation a) =>
        a.StartPct <= a.EndPct ? u >= a.StartPct && u <= a.EndPct
                               : u >= a.StartPct || u <= a.EndPct;
}
