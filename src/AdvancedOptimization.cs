/*
 * Checks a bundled package of batch and registry files against fixed hashes and a manifest, then
 * either launches one original file elevated or applies a fixed set of registry values.
 * RunOriginalAsync and ApplyRecommended each call LoadVerified again rather than trusting an
 * earlier result, so a file changed after an earlier check is caught when it is used.
 * ApplyRecommended accepts a plan only if it matches RecommendedPlan item for item, and it undoes
 * its own changes through the engine's journal when a later step fails.
 */
namespace GameloopFix;

using System.Diagnostics;
using System.IO;
using System.Text.Json;

public static class AdvancedOptimizationPackage
{
    /// <summary>
    /// Expected hash strings for manifest.json and the archive; the comparisons ignore case, so
    /// upper- or lower-case hex both match.
    /// </summary>
    private const string ManifestHash = "720A22371D4F25FCCBF60F50490BBA571454BAB9DCD0B6CE76531ADD863D599C";
    private const string ArchiveHash = "6BFC9BD95A357B3D00273CADD7DCAFB46C2E2BE62607DA1D40A38254950713EB";
    public const int ExpectedFileCount = 101;
    public static string Root => Path.Combine(AppContext.BaseDirectory, "AdvancedOptimization");
    private static string CheckedPath(AdvancedOptimizationFile file)
    {
        // Forward slashes are normalized first, so "Advanced Optimization/.bat/Lower Latency.bat"
        // splits into three segments. The ".bat" folder segment passes because only "." and ".."
        // are rejected.
        var parts = file.Path.Replace('/', '\\').Split('\\');
        if (parts.Length < 2 || parts[0] != "Advanced Optimization" || parts.Any(s => s.Length == 0 || s == "." || s == ".." || s.Contains(':')) ||
            !new[] { ".bat", ".cmd", ".reg" }.Contains(Path.GetExtension(file.Path), StringComparer.OrdinalIgnoreCase))
            throw new IOException("Advanced Optimization manifest contains an invalid file path.");
        var rootFull = Path.GetFullPath(Root);
        var full = Path.GetFullPath(Path.Combine(rootFull, Path.Combine(parts)));
        // The trailing separator stops a sibling folder whose name begins with the same text from
        // passing the prefix test.
        if (!full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Advanced Optimization file is outside its package.");
        WindowsHost.EnsureNoReparse(full);
        return full;
    }
    /// <summary>
    /// Throws IOException at the first failed check, in this order: manifest hash, archive hash,
    /// manifest fields, files on disk, then each entry's category, path and hash.
    /// </summary>
    public static AdvancedOptimizationManifest LoadVerified()
    {
        var root = Root; var manifest = Path.Combine(root, "manifest.json"); var archive = Path.Combine(root, "Advanced Optimization.rar");
        WindowsHost.EnsureNoReparse(root); WindowsHost.EnsureNoReparse(manifest); WindowsHost.EnsureNoReparse(archive);
        if (!File.Exists(manifest) || !WindowsHost.Hash(manifest).Equals(ManifestHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Advanced Optimization file list is missing or changed.");
        if (!File.Exists(archive) || !WindowsHost.Hash(archive).Equals(ArchiveHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Original Advanced Optimization archive is missing or changed.");
        var data = JsonSerializer.Deserialize<AdvancedOptimizationManifest>(File.ReadAllText(manifest)) ?? throw new IOException("Advanced Optimization file list could not be read.");
        if (data.SourceArchive != "Advanced Optimization.rar" || !data.ArchiveSha256.Equals(ArchiveHash, StringComparison.OrdinalIgnoreCase) || data.FileCount != ExpectedFileCount || data.Files.Length != ExpectedFileCount || data.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != ExpectedFileCount)
            throw new IOException("Advanced Optimization file list is incomplete.");
        // These relative paths start with "Advanced Optimization" and use the platform separator,
        // so manifest paths must be written the same way to match; case is ignored.
        var actual = Directory.GetFiles(Path.Combine(root, "Advanced Optimization"), "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(root, p)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Manifest paths are already known to be distinct, so equal counts plus every manifest
        // path being present also rules out extra files.
        if (actual.Count != ExpectedFileCount || data.Files.Any(f => !actual.Contains(f.Path))) throw new IOException("Advanced Optimization package has missing or extra files.");
        foreach (var item in data.Files)
        {
            if (!Categories.Contains(item.Category, StringComparer.Ordinal)) throw new IOException("Advanced Optimization has an unknown category.");
            var path = CheckedPath(item);
            if (!File.Exists(path) || !WindowsHost.Hash(path).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Advanced Optimization original file is missing or changed: " + item.Path);
        }
        return data;
    }
    /// <summary>
    /// Verifies the package again and looks up the selected entry by path, so the manifest's own
    /// record decides what runs, not the caller's object. Returns the process exit code.
    /// </summary>
    public static async Task<int> RunOriginalAsync(AdvancedOptimizationFile selected)
    {
        var data = LoadVerified(); var item = data.Files.SingleOrDefault(f => f.Path.Equals(selected.Path, StringComparison.OrdinalIgnoreCase)) ?? throw new IOException("This file is not in the original Advanced Optimization archive.");
        var path = CheckedPath(item);
        // Entries whose Extension is ".REG" run through regedit.exe with /s and the quoted path;
        // other entries are started directly. Both go through the shell with the "runas" verb,
        // which asks Windows for elevation.
        ProcessStartInfo ps = item.Extension == ".REG"
            ? new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "regedit.exe"))
            { Arguments = "/s \"" + path + "\"", UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(path)! }
            : new(path) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(path)! };
        using var process = Process.Start(ps) ?? throw new IOException("Windows did not launch the original file.");
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
    public static readonly string[] Categories =
    [
        "CPU Priority", "RAM Optimization", "GPU", "Gaming & FPS", "Display & Input", "Input & Latency",
        "Network & DNS", "Boot & BCD", "Services & Windows Features", "Cleanup & Cache", "Windows & General",
        "Runtime Installer", "Restore Defaults"
    ];
    public static readonly string[] RecommendedOriginals =
        { @"Advanced Optimization\GPU Priority.reg", @"Advanced Optimization\.bat\Lower Latency.bat" };

    /// <summary>
    /// Returns five registry changes in a fixed order. ApplyRecommended compares plans by index, so
    /// reordering this list changes which plans it accepts.
    /// </summary>
    public static List<Change> RecommendedPlan(AdvancedOptimizationManifest manifest)
    {
        if (manifest.Files.Length != ExpectedFileCount || RecommendedOriginals.Any(path => !manifest.Files.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase))))
            throw new IOException("Recommended original files are missing from the verified package.");
        const string task = @"HKLM|64|SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
        const string profile = @"HKLM|64|SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        return
        [
            new Change { Module = "advanced-recommended", Target = task, Name = "GPU Priority", After = WindowsHost.Dword(8) },
            new Change { Module = "advanced-recommended", Target = task, Name = "Priority", After = WindowsHost.Dword(6) },
            new Change { Module = "advanced-recommended", Target = task, Name = "Scheduling Category", After = WindowsHost.Text("High") },
            new Change { Module = "advanced-recommended", Target = task, Name = "SFIO Priority", After = WindowsHost.Text("High") },
            new Change { Module = "advanced-recommended", Target = profile, Name = "SystemResponsiveness", After = WindowsHost.Dword(0) }
        ];
    }
    /// <summary>
    /// Rejects any plan that differs from a freshly built RecommendedPlan, refuses targets owned by
    /// other unrestored journal entries, then applies the changes in order and rolls back on
    /// failure.
    /// </summary>
    public static string ApplyRecommended(Engine engine, IReadOnlyList<Change> plan)
    {
        var expected = RecommendedPlan(LoadVerified());
        // The check is pairwise by index: for example, plan[2] must have the same module, kind,
        // target, name and After as expected[2].
        if (plan.Count != expected.Count || plan.Where((c, i) => c.Module != expected[i].Module || c.Kind != expected[i].Kind || c.Target != expected[i].Target || c.Name != expected[i].Name || c.After != expected[i].After).Any())
            throw new IOException("Recommended changes were not recognized.");
        foreach (var change in plan)
        {
            // An unrestored journal entry with the same kind, target and name blocks the change
            // unless it already records the same After value.
            var conflict = engine.Journal.Entries.SingleOrDefault(x => x.Kind == change.Kind && x.Target == change.Target && x.Name == change.Name && x.Status != "restored");
            if (conflict is not null && conflict.After != change.After)
                throw new IOException("Another protected change already owns " + change.Name + ". Restore it first.");
            // ??= keeps a before value the caller already set; only null values are read from the
            // host here.
            change.ExpectedBefore ??= engine.Host.Read(change);
        }
        // exact counts changes for which Journal.Apply returned false. Only changes for which it
        // returned true are rolled back if a later change fails.
        var applied = new List<Change>(); var exact = 0;
        try
        {
            foreach (var change in plan)
            {
                WindowsHost.EnsureChangeAllowed(change);
                if (engine.Journal.Apply(change)) applied.Add(change); else exact++;
                engine.Log("Advanced recommended setting verified: " + change.Name);
            }
        }
        catch (Exception x)
        {
            var restoreFailures = new List<string>();
            // Reverse order undoes the newest change first. Each restore error is collected
            // instead of thrown, so the remaining changes are still attempted.
            foreach (var change in applied.AsEnumerable().Reverse())
            {
                try { engine.Journal.Restore(change); } catch (Exception r) { restoreFailures.Add(change.Name + ": " + r.Message); }
            }
            throw new IOException("Recommended apply stopped: " + x.Message + (restoreFailures.Count == 0 ? " Earlier changes from this attempt were restored." : " Review Backups & Restore: " + string.Join("; ", restoreFailures)), x);
        }
        return $"{applied.Count} settings applied and verified; {exact} already matched. Original values are saved in Backups & Restore.";
    }
}
public sealed record AdvancedCategoryInfo(string Icon, string Description);
public sealed record AdvancedFileInfo(string Icon, string Description);
