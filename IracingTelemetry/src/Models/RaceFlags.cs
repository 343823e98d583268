namespace IracingTelemetry.Models;

/// <summary>Биты флагов сессии, как их отдаёт SDK симулятора (канал SessionFlags).</summary>
[Flags]
public enum RaceFlags : uint
{
    None = 0,
    Checkered = 0x1,
    White = 0x2,
    Green = 0x4,
    Yellow = 0x8,
    Red = 0x10,
    Blue = 0x20,
    Debris = 0x40,
    Crossed = 0x80,
    YellowWaving = 0x100,
    OneLapToGreen = 0x200,
    GreenHeld = 0x400,
    TenToGo = 0x800,
    FiveToGo = 0x1000,
    Caution = 0x4000,
    CautionWaving = 0x8000,
    Black = 0x10000,
    Disqualify = 0x20000,
    Furled = 0x80000,
    Repair = 0x100000,
}
