// STAND-IN structs of the rF2SharedMemoryNet library: only the fields the program reads.
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace rF2SharedMemoryNet.RF2Data.Structs;

public struct Vec3
{
    public double X, Y, Z;
}

public struct Scoring
{
    public ScoringInfo ScoringInfo;
    public VehicleScoring[] Vehicles;
}

public struct ScoringInfo
{
    [JsonConverter(typeof(Utf8ZConverter))] public byte[] TrackName;
    public double LapDist;
    public int Session;
    public int NumVehicles;
    public byte GamePhase;
    public sbyte YellowFlagState;
    public sbyte[] SectorFlag;
}

public struct VehicleScoring
{
    public int ID;
    [JsonConverter(typeof(Utf8ZConverter))] public byte[] DriverName;
    [JsonConverter(typeof(Utf8ZConverter))] public byte[] VehicleName;
    [JsonConverter(typeof(Utf8ZConverter))] public byte[] VehicleClass;
    public double LapDist;
    public double EstimatedLapTime;
    public byte InPits;
    public byte IsPlayer;
    public byte InGarageStall;
    public byte Flag;
    public byte Place;
    public short TotalLaps;
}

public struct Telemetry
{
    public int NumVehicles;
    public VehicleTelemetry[] Vehicles;
}

public struct VehicleTelemetry
{
    public int ID;
    public Vec3 LocalVelocity;
    public Vec3 Position;
    public Vec3[] Orientation;
    public double UnfilteredSteering;
    public double UnfilteredThrottle;
    public double UnfilteredBrake;
    public double UnfilteredClutch;
    public double ElapsedTime;
    public double LapStartTime;
    public double EngineRPM;
    public int LapNumber;
    public int Gear;
}

/// <summary>A plain string in the replay file becomes a zero-terminated UTF-8 buffer, as in the game's memory.</summary>
internal sealed class Utf8ZConverter : JsonConverter<byte[]>
{
    public override byte[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => Encoding.UTF8.GetBytes((reader.GetString() ?? "") + "\0");

    public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
        => writer.WriteStringValue(Encoding.UTF8.GetString(value).TrimEnd('\0'));
}
