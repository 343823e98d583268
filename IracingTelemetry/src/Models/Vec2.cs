namespace IracingTelemetry.Models;

/// <summary>Точка или вектор на плоскости трассы, метры.</summary>
public readonly struct Vec2
{
    public double X { get; }
    public double Y { get; }

    public Vec2(double x, double y) { X = x; Y = y; }

    public double Length => Math.Sqrt(X * X + Y * Y);

    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, double k) => new(a.X * k, a.Y * k);
}
