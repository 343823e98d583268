using System.IO;
using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

/// <summary>
/// Хранит записанные круги на диске: по одному JSON-файлу на круг, в папке
/// трасса/машина.
/// </summary>
public sealed class LapStore
{
    public string RootDir { get; }

    public LapStore(string? rootDir = null)
    {
        // MyDocuments, а не ApplicationData: здесь эталоны, которые пользователь
        // вправе забрать себе и перенести на другую машину.
        RootDir = rootDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "IracingTelemetry", "laps");
        Directory.CreateDirectory(RootDir);
    }

    /// <summary>
    /// Distinct raw names can map to the same folder after sanitizing.
    /// </summary>
    private string DirFor(string track, string car)
        => Path.Combine(RootDir, Sanitize(track), Sanitize(car));

    /// <summary>Сохраняет круг и возвращает путь к файлу. Первой в имени идёт дата записи,
    /// затем время круга.</summary>
    public string Save(LapData lap)
    {
        string dir = DirFor(lap.Track, lap.Car);
        Directory.CreateDirectory(dir);
        // Rounded to whole milliseconds, e.g. 92.3456 s gives 92346 ms in the file name.
        int millis = (int)Math.Round(lap.LapTime * 1000.0);
        // Putting the date first makes file names sort by recording time. Resolution is one
        // second.
        string stamp = lap.RecordedAt.ToString("yyyyMMdd_HHmmss");
        string mark = lap.IsValid ? "ok" : "inv";
        string path = Path.Combine(dir, $"{stamp}_{millis}ms_{mark}.json");
        lap.Save(path);
        return path;
    }

    public List<LapData> LoadLaps(string track, string car)
    {
        string dir = DirFor(track, car);
        var list = new List<LapData>();
        if (!Directory.Exists(dir)) return list;
        foreach (var path in Directory.EnumerateFiles(dir, "*.json"))
        {
            try
            {
                var lap = LapData.Load(path);
                if (lap != null) list.Add(lap);
            }
            catch
            {
                // повреждённый файл пропускается, остальные не страдают
            }
        }
        // Sorted fastest first, so FindBestLap's FirstOrDefault returns the quickest qualifying
        // lap.
        return list.OrderBy(l => l.LapTime).ToList();
    }

    /// <summary>Лучший валидный круг, готовый служить эталоном.</summary>
    public LapData? FindBestLap(string track, string car)
        => LoadLaps(track, car).FirstOrDefault(l => l.IsValid && l.LapTime > 0 && l.CoversFullLap);

    /// <summary>Последние записанные круги по всем трассам, новейшие сверху,
    /// до max штук. Порядок — по времени изменения файла.</summary>
    public List<LapData> EnumerateRecent(int max = 50)
    {
        var found = new List<(DateTime Written, LapData Lap)>();
        if (!Directory.Exists(RootDir)) return new();
        // Scans every track and car folder and parses each file, so cost grows with the whole
        // archive.
        foreach (var path in Directory.EnumerateFiles(RootDir, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                var lap = LapData.Load(path);
                if (lap != null) found.Add((File.GetLastWriteTime(path), lap));
            }
            catch { }
        }
        // Ordered by file write time, not RecordedAt, so copied or touched files move up.
        return found.OrderByDescending(x => x.Written).Take(max).Select(x => x.Lap).ToList();
    }

    private static string Sanitize(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // Invalid characters become '_' before trimming. An empty or all-whitespace name goes to
        // "unknown".
        return string.IsNullOrWhiteSpace(name) ? "unknown" : name.Trim();
    }
}
