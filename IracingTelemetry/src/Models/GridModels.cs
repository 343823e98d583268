/*
 * Pairs each car's live position and timing state with its DriverEntry. GridSnapshot bundles the
 * relative order, the standings, the player's own car and the side-proximity code that the overlay
 * widgets read.
 */
using System.Collections.Generic;

namespace IracingTelemetry.Models;

public sealed class GridCar
{
    public DriverEntry Driver = null!;
    public float LapDistPct;
    public int Lap;
    public int Position;
    public int ClassPosition;
    public float EstTime;
    public bool OnPitRoad;
    public int TrackSurface;
    public float GapSeconds;
    public float LastLapTime;
    public float BestLapTime;
    public float OptimalLapTime;

    /// <summary>
    /// A negative TrackSurface marks a car that is not in the world, and RadarWidget skips such
    /// cars.
    /// </summary>
    public bool InWorld => TrackSurface >= 0;
    public bool IsSelf => Driver.IsSelf;
}

public sealed class GridSnapshot
{
    public IReadOnlyList<GridCar> Relative { get; init; } = System.Array.Empty<GridCar>();
    public IReadOnlyList<GridCar> Standings { get; init; } = System.Array.Empty<GridCar>();
    public GridCar? Self { get; init; }
    public bool Multiclass { get; init; }
    /// <summary>
    /// A code for cars alongside; RadarWidget decodes it into left and right counts.
    /// </summary>
    public int CarLeftRight { get; init; }
}
