/*
 * Maps RaceFlags bits to display text, colour and whether the flag can glow. The order of All
 * alone sets priority. Active returns every set flag in table order, Top returns the first and
 * TopGlow the first that can glow. ShortName and Tier derive a label and a severity group from an
 * entry's text and colour.
 */
using System.Collections.Generic;

namespace IracingTelemetry.Models;

public sealed record FlagInfo(RaceFlags Flag, string Text, string ColorHex, bool CanGlow);

public static class RaceFlagInfo
{
    // Порядок = порядок отображения и порядок приоритета (сначала самые критичные).
    public static readonly FlagInfo[] All = new[]
    {
        new FlagInfo(RaceFlags.Black,          "ЧЁРНЫЙ ФЛАГ — В БОКСЫ",              "1A1D22", false),
        new FlagInfo(RaceFlags.Disqualify,     "ДИСКВАЛИФИКАЦИЯ",                    "1A1D22", false),
        new FlagInfo(RaceFlags.Repair,         "ПОВРЕЖДЕНИЯ — РЕМОНТ",               "E64650", false),
        new FlagInfo(RaceFlags.Red,            "КРАСНЫЙ — ЗАЕЗД ОСТАНОВЛЕН",         "E64650", false),
        new FlagInfo(RaceFlags.YellowWaving,   "ЖЁЛТЫЙ — ОПАСНОСТЬ РЯДОМ",           "F2C54E", true),
        new FlagInfo(RaceFlags.Caution,        "ЖЁЛТЫЙ ПО ТРАССЕ",                   "F2C54E", true),
        new FlagInfo(RaceFlags.CautionWaving,  "ЖЁЛТЫЙ ПО ТРАССЕ",                   "F2C54E", true),
        new FlagInfo(RaceFlags.Yellow,         "ЖЁЛТЫЙ ФЛАГ",                        "F2C54E", true),
        new FlagInfo(RaceFlags.Blue,           "СИНИЙ — ПРОПУСТИ",                   "3B6BF5", true),
        new FlagInfo(RaceFlags.Debris,         "ОБЛОМКИ НА ТРАССЕ",                  "F2C54E", true),
        new FlagInfo(RaceFlags.Checkered,      "КЛЕТЧАТЫЙ — ФИНИШ",                  "E6E9EE", false),
        new FlagInfo(RaceFlags.White,          "БЕЛЫЙ — ПОСЛЕДНИЙ КРУГ",             "E6E9EE", false),
        new FlagInfo(RaceFlags.Green,          "ЗЕЛЁНЫЙ — ГОНКА",                    "35D17E", true),
        new FlagInfo(RaceFlags.GreenHeld,      "ЗЕЛЁНЫЙ",                            "35D17E", true),
        new FlagInfo(RaceFlags.OneLapToGreen,  "КРУГ ДО ЗЕЛЁНОГО",                   "35D17E", true),
        new FlagInfo(RaceFlags.Crossed,        "ПЕРЕКРЕЩЕННЫЕ ФЛАГИ",                "AEB6C2", false),
        new FlagInfo(RaceFlags.Furled,         "ПРЕДУПРЕЖДЕНИЕ",                     "F2C54E", false),
        new FlagInfo(RaceFlags.FiveToGo,       "5 КРУГОВ ДО КОНЦА",                  "AEB6C2", false),
        new FlagInfo(RaceFlags.TenToGo,        "10 КРУГОВ ДО КОНЦА",                 "AEB6C2", false),
    };

    /// <summary>
    /// Tests each table entry's bit against the mask and keeps table order, so index 0 is the
    /// highest-priority active flag.
    /// </summary>
    public static List<FlagInfo> Active(RaceFlags flags)
    {
        var list = new List<FlagInfo>();
        foreach (var f in All)
            if ((flags & f.Flag) != 0) list.Add(f);
        return list;
    }

    /// <summary>
    /// Returns null when no table bit is set, including a zero mask or bits not listed in All.
    /// </summary>
    public static FlagInfo? Top(RaceFlags flags)
    {
        foreach (var f in All)
            if ((flags & f.Flag) != 0) return f;
        return null;
    }

    public static bool IsCheckered(FlagInfo f) => f.Flag == RaceFlags.Checkered;

    /// <summary>
    /// Keeps the text before the dash, trims it, and appends " ФЛАГ" unless it is already there.
    /// For example, "СИНИЙ — ПРОПУСТИ" becomes "СИНИЙ ФЛАГ", while "ЖЁЛТЫЙ ФЛАГ" is unchanged.
    /// </summary>
    public static string ShortName(FlagInfo f)
    {
        int dash = f.Text.IndexOf('—');
        string baseText = dash >= 0 ? f.Text[..dash] : f.Text;
        baseText = baseText.Trim();
        return baseText.Contains("ФЛАГ") ? baseText : baseText + " ФЛАГ";
    }

    // Группировка для оверлея: чем ниже число — тем серьёзнее.
    public static int Tier(FlagInfo f) => f.ColorHex switch
    {
        "E64650" or "1A1D22" => 0,
        "F2C54E" or "3B6BF5" => 1,
        _ => 2,
    };

    /// <summary>
    /// Does the same scan as Top but skips entries with CanGlow false. With Black and Blue both
    /// set, it returns Blue.
    /// </summary>
    public static FlagInfo? TopGlow(RaceFlags flags)
    {
        foreach (var f in All)
            if (f.CanGlow && (flags & f.Flag) != 0) return f;
        return null;
    }
}
