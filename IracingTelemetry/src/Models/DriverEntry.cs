/*
 * Holds one session participant's identity, car class and licence data, plus short display strings
 * for rating and licence.
 */
namespace IracingTelemetry.Models;

public sealed class DriverEntry
{
    public int CarIdx;
    public string UserName = "";
    public string CarNumber = "";
    public string CarName = "";
    public string CarClassShortName = "";
    public string CarClassColorHex = "FFFFFF";
    public long CarClassId;
    public int IRating;
    public string LicenseLetter = "R";
    public double LicenseSubLevel;
    public string LicenseColorHex = "FFFFFF";
    public double ClassEstLapTime;
    public bool IsPaceCar;
    public bool IsSpectator;
    public bool IsSelf;

    /// <summary>
    /// For example, 850 gives "850" and 2340 gives "2.3k".
    /// </summary>
    public string IRatingShort => IRating < 1000 ? IRating.ToString() : $"{IRating / 1000.0:0.0}k";
    /// <summary>
    /// For example, letter "A" with sub-level 2.5 gives "A 2.5".
    /// </summary>
    public string LicenseShort => $"{LicenseLetter} {LicenseSubLevel:0.0}";
}
