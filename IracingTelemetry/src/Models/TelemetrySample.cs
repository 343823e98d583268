namespace IracingTelemetry.Models;

/// <summary>
/// One raw sample per iRacing tick (~100Hz). Units follow iRacing SDK conventions.
/// </summary>
public readonly struct TelemetrySample
{
    // --- Timing
    public double SessionTime { get; init; }
    public int Lap { get; init; }

    // --- Position
    /// <summary>Normalized lap distance [0..1].</summary>
    public float LapDistPct { get; init; }
    /// <summary>Meters from the start/finish line.</summary>
    public float LapDist { get; init; }
    public float LapCurrentLapTime { get; init; }

    // --- Motion
    /// <summary>m/s.</summary>
    public float Speed { get; init; }

    // --- Driver inputs
    /// <summary>0..1.</summary>
    public float Throttle { get; init; }
    /// <summary>0..1.</summary>
    public float Brake { get; init; }
    /// <summary>0..1.</summary>
    public float Clutch { get; init; }
    public int Gear { get; init; }
    public float Rpm { get; init; }
    /// <summary>Radians as iRacing SteeringWheelAngle reports.</summary>
    public float SteeringAngle { get; init; }
    public bool OnPitRoad { get; init; }

    // --- GPS
    /// <summary>Latitude deg.</summary>
    public double Lat { get; init; }
    public double Lon { get; init; }

    // --- Dynamics (world-space, m/s)
    public float VelocityX { get; init; }
    public float VelocityY { get; init; }
    /// <summary>Body yaw, rad.</summary>
    public float Yaw { get; init; }
    /// <summary>Meters, iRacing WorldPosX.</summary>
    public float WorldX { get; init; }
    /// <summary>Meters, iRacing WorldPosY.</summary>
    public float WorldY { get; init; }
    /// <summary>
    /// A position exactly at the world origin is indistinguishable from absent and reads as false.
    /// </summary>
    public bool HasWorldPos => WorldX != 0 || WorldY != 0;

    // --- Extra (broader schema)
    public bool AbsActive { get; init; }
    public bool TcsActive { get; init; }
    public float TrackTemp { get; init; }
    public float FuelLevel { get; init; }
    public int IncidentCount { get; init; }
    public float SteeringAngleMax { get; init; }
}
