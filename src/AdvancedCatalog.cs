/*
 * Keeps a JSON history, under local application data, of which manifest files have had an advanced
 * run, and defines the fixed catalog of advanced features. Load keeps only entries whose path and
 * SHA-256 still match the manifest, one latest entry per path. Record builds on Load, so stale
 * entries are pruned whenever a new run is saved.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GameloopFix;

public sealed class AdvancedOptimizationRun
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public DateTimeOffset CompletedAt { get; set; }
}

public static class AdvancedOptimizationHistory
{
    public static string DefaultPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameloopFix", "advanced-optimization-runs.json");
    public static AdvancedOptimizationRun[] Load(AdvancedOptimizationManifest manifest, string path = null!)
    {
        path ??= DefaultPath;
        if (!File.Exists(path)) return [];
        var history = JsonSerializer.Deserialize<AdvancedOptimizationRun[]>(File.ReadAllText(path)) ?? [];
        // Manifest paths that differ only by case make ToDictionary throw.
        var valid = manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        // Example: two runs for the same path at 10:00 and 11:00 with a matching hash collapse to
        // the 11:00 one; a run whose hash no longer matches the manifest is dropped.
        return [.. history.Where(r => r.Path.Length > 0 && valid.TryGetValue(r.Path, out var f) && r.Sha256.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)).GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.MaxBy(r => r.CompletedAt)!).OrderBy(r => r.Path, StringComparer.OrdinalIgnoreCase)];
    }
    public static void Record(AdvancedOptimizationManifest manifest, AdvancedOptimizationFile file, string path = null!)
    {
        path ??= DefaultPath;
        // The file must match a manifest entry by both path and hash, ignoring case; no match is
        // rejected here, and more than one makes SingleOrDefault throw.
        var valid = manifest.Files.SingleOrDefault(f => f.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase) && f.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("Cannot track a file outside the verified original package.");
        var runs = Load(manifest, path).Where(r => !r.Path.Equals(valid.Path, StringComparison.OrdinalIgnoreCase)).ToList();
        runs.Add(new AdvancedOptimizationRun { Path = valid.Path, Sha256 = valid.Sha256, CompletedAt = DateTimeOffset.UtcNow });
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Writing to a sibling .tmp file and then moving it over the history means a failed write
        // leaves the existing history untouched.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(runs));
        File.Move(temp, path, true);
    }
}
public static class AdvancedCatalog
{
    public static readonly AdvancedFeature[] All =
    [
        new("pl-shaders", "Shader cache maintenance", "Cache", "Move eligible old shader files into hashed, recoverable quarantine.", "Close GameLoop first. Review the paths. Shaders rebuild on next launch; quarantine preserves storage until removed manually.", "shaders"),
        new("pl-savcapture", "Back up a local configuration file", "Backup", "Capture an exact local copy of a selected configuration or control-layout file.", "Close GameLoop, select the actual local file and capture it. The backup hash is checked before later restore.", "capture"),
        new("pl-savrestore", "Restore a captured file", "Backup", "Restore an app-created local file capture to its recorded path, with a backup of the current file.", "Close GameLoop first. Review the target and replacement. Outside changes prevent later journal restore from overwriting them.", "restore-capture")
    ];
    /// <summary>
    /// Single throws for an unknown or duplicated id.
    /// </summary>
    public static AdvancedFeature Find(string id) =>
        All.Single(f => f.Id == id);
}
/// <summary>
/// Status and Available take their defaults in all three catalog entries.
/// </summary>
public record AdvancedFeature(string Id, string Title, string Category, string Description, string Usage, string Action, string Status = "Reviewed maintenance action", bool Available = true);
