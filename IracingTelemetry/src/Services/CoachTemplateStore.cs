using System.IO;
using System.Text.Json;
using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

/// <summary>Шаблоны плана коуча — именованный список зон для трассы.
/// Файл один и тот же для обоих симуляторов, но конкретный шаблон всегда знает свою
/// игру — и список выдаёт только свою, чтобы не трогать чужие.</summary>
public sealed class CoachTemplate
{
    /// <summary>
    /// Name, Track and Sim together identify a template; Save replaces on that triple, ignoring
    /// case.
    /// </summary>
    public string Name { get; set; } = "";
    public string Track { get; set; } = "";
    public string Sim { get; set; } = "iracing";
    public List<CoachAnnotation> Items { get; set; } = new();
}

public static class CoachTemplateStore
{
    /// <summary>
    /// A single file in My Documents holds templates for every track and sim.
    /// </summary>
    private static string FilePath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "IracingTelemetry", "coach-templates.json");

    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    private static List<CoachTemplate> LoadAll(bool strict = false)
    {
        // A missing file yields an empty list. An unreadable or malformed one does too for
        // listing, but with strict (Save) the error reaches the caller, so the file is never
        // rewritten with only the new entry.
        try { if (File.Exists(FilePath)) return System.Text.Json.JsonSerializer.Deserialize<List<CoachTemplate>>(File.ReadAllText(FilePath), Opt) ?? new(); }
        catch when (!strict) { }
        return new();
    }

    /// <summary>
    /// A failed write throws to the caller of Save, so it is never taken for a stored template.
    /// </summary>
    private static void SaveAll(List<CoachTemplate> all)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(all, Opt));
    }

    /// <summary>Шаблоны для этой трассы и только той игры, что сейчас открыта.</summary>
    public static List<CoachTemplate> ForTrack(string track)
        => LoadAll().Where(t =>
            string.Equals(t.Track, track, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(t.Sim, SimContext.Current, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>То же имя для той же трассы и игры — перезапишет тот шаблон, а не
    /// заведёт второй с тем же названием. Файл не прочитать или не записать — исключение.</summary>
    public static void Save(string track, string name, IEnumerable<CoachAnnotation> items)
    {
        // Read-modify-write of the whole file; two concurrent saves can lose one of them.
        var all = LoadAll(strict: true);
        // Removes only same-name templates for this track in the current sim; other sims' entries
        // are written back untouched.
        all.RemoveAll(t => string.Equals(t.Track, track, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(t.Sim, SimContext.Current, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        // Items is copied into a new list, so later changes to the caller's sequence do not reach
        // the stored template.
        all.Add(new CoachTemplate { Name = name, Track = track, Sim = SimContext.Current, Items = items.ToList() });
        SaveAll(all);
    }
}
