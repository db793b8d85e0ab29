using System.Text.Json;
using Xunit;

namespace GameloopFix.Tests;

/// <summary>
/// What the Optimizer, Advance Optimization and Backups &amp; Restore pages and the Activity Log
/// rest on, through the program's own classes. The pages themselves are WPF and Windows-only.
/// Engine opens its journal under WindowsHost.StateDir, which follows XDG_DATA_HOME on Linux; the
/// "StateDir" collection keeps that variable to one test at a time.
/// </summary>
[Collection("StateDir")]
public class OptimizerPagesTests
{
    // Bare names: AdvancedOptimizationFile.Name splits the package's backslash paths on Windows only.
    static AdvancedOptimizationFile Entry(string path, string hash = "AA") => new() { Path = path, Category = "GPU", Sha256 = hash };

    [Fact]
    public void AdvancedPackageRefusesMissingOrChangedManifest()
    {
        // The page shows this refusal when the release package is absent or edited.
        var root = AdvancedOptimizationPackage.Root;
        Assert.False(Directory.Exists(root));
        Assert.Contains("missing or changed", Assert.Throws<IOException>(AdvancedOptimizationPackage.LoadVerified).Message);
        try
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "manifest.json"), "{\"FileCount\":101}");
            Assert.Contains("missing or changed", Assert.Throws<IOException>(AdvancedOptimizationPackage.LoadVerified).Message);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void RecommendedPlanNeedsBothOriginalsAndWritesFiveValues()
    {
        var files = Enumerable.Range(0, 99).Select(i => Entry(i + ".bat")).ToList();
        var manifest = new AdvancedOptimizationManifest { Files = [.. files, .. AdvancedOptimizationPackage.RecommendedOriginals.Select(p => Entry(p))] };
        var plan = AdvancedOptimizationPackage.RecommendedPlan(manifest);
        Assert.Equal(["GPU Priority", "Priority", "Scheduling Category", "SFIO Priority", "SystemResponsiveness"], plan.Select(c => c.Name));
        Assert.All(plan, c => Assert.True(c.Module == "advanced-recommended" && c.Kind == "registry" && c.Target.StartsWith(@"HKLM|64|SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile")));
        Assert.Equal(WindowsHost.Dword(8), plan[0].After);
        Assert.Equal(WindowsHost.Dword(0), plan[4].After);
        // A package without one of the two originals offers no recommended apply.
        manifest.Files[^1] = Entry("Other.bat");
        Assert.Throws<IOException>(() => AdvancedOptimizationPackage.RecommendedPlan(manifest));
    }

    [Fact]
    public void PresentationRejectsAFileWithoutDetails()
    {
        var manifest = new AdvancedOptimizationManifest { Files = [Entry("GPU Priority.reg"), Entry("16GB Ram.reg"), Entry("Tweaks de Registro.reg")] };
        AdvancedOptimizationPresentation.Validate(manifest);
        Assert.Equal("Registry Tweaks.reg", AdvancedOptimizationPresentation.DisplayName(manifest.Files[2]));
        Assert.Contains("16 GB", AdvancedOptimizationPresentation.For(manifest.Files[1]).Description);
        manifest.Files = [.. manifest.Files, Entry("Unlisted.bat")];
        Assert.Throws<InvalidDataException>(() => AdvancedOptimizationPresentation.Validate(manifest));
    }

    [Fact]
    public void HistoryKeepsOneRunPerVerifiedFile()
    {
        var folder = Directory.CreateTempSubdirectory("h3-history-");
        try
        {
            var path = Path.Combine(folder.FullName, "runs.json");
            var gpu = Entry("GPU Priority.reg"); var latency = Entry("Lower Latency.bat", "BB");
            var manifest = new AdvancedOptimizationManifest { Files = [gpu, latency] };
            AdvancedOptimizationHistory.Record(manifest, gpu, path);
            AdvancedOptimizationHistory.Record(manifest, gpu, path);
            AdvancedOptimizationHistory.Record(manifest, latency, path);
            Assert.Equal([gpu.Path, latency.Path], AdvancedOptimizationHistory.Load(manifest, path).Select(r => r.Path));
            Assert.False(File.Exists(path + ".tmp"));
            // A file outside the verified package is never tracked.
            Assert.Throws<InvalidDataException>(() => AdvancedOptimizationHistory.Record(manifest, Entry("GPU Priority.reg", "CC"), path));
            // A run of a file whose bytes have since changed no longer counts as completed.
            latency.Sha256 = "DD";
            Assert.Equal([gpu.Path], AdvancedOptimizationHistory.Load(manifest, path).Select(r => r.Path));
            // A damaged history throws, and the page then hides the completed counts.
            File.WriteAllText(path, "{ damaged");
            Assert.Throws<JsonException>(() => AdvancedOptimizationHistory.Load(manifest, path));
        }
        finally { folder.Delete(true); }
    }

    [Fact]
    public void OptimizerSwitchPlansOnAndOffValues()
    {
        using var state = new TempStateDir("h3-state-");
        var engine = new Engine();
        var on = engine.Plan("game-mode", new Settings());
        var off = engine.PlanOff("game-mode");
        Assert.Equal(["AutoGameModeEnabled", "AllowAutoGameMode"], on.Select(c => c.Name));
        Assert.All(on, c => Assert.True(c.Module == "game-mode" && c.Kind == "registry" && c.Target == @"HKCU|64|Software\Microsoft\GameBar" && c.After == WindowsHost.Dword(1)));
        // The off value is journaled under its own key, so switching on again restores it.
        Assert.Equal(on.Select(c => (c.Target, c.Name)), off.Select(c => (c.Target, c.Name)));
        Assert.All(off, c => Assert.True(c.Module == "optimizer-off:game-mode" && c.After == WindowsHost.Dword(0)));
        Assert.Equal(new KeyboardRepeat(0, 31), JsonSerializer.Deserialize<KeyboardRepeat>(engine.Plan("keyboard", new Settings()).Single().After.Data));
        Assert.Equal(new KeyboardRepeat(1, 20), JsonSerializer.Deserialize<KeyboardRepeat>(engine.PlanOff("keyboard").Single().After.Data));
    }

    [Fact]
    public void EngineAppliesPastAFailureAndRestoresEveryEntry()
    {
        // The card switch, Run tool and Backups & Restore all go through Engine.Apply and Restore;
        // file contents are the kind the real host can write on Linux.
        using var state = new TempStateDir("r2-engine-");
        var folder = state.Folder;
        var engine = new Engine();
        string good = Path.Combine(folder.FullName, "good.sav"), bad = Path.Combine(folder.FullName, "bad.sav");
        // The first After is no file payload, so the host refuses it after the entry is saved.
        var plan = new[] { (bad, WindowsHost.Text("x")), (good, new ValueState(true, "FileBytes", Convert.ToBase64String(new byte[] { 1, 2 }))) }
            .Select(t => new Change { Module = "test-fixture", Kind = "file-content", Target = t.Item1, After = t.Item2 });
        Assert.EndsWith("1 applied and verified. 1 failed.", engine.Apply(plan));
        Assert.Equal(["recovery-needed", "applied"], engine.Journal.Entries.Select(e => e.Status));
        // "Restore all active": the failed write closes without a write, the written file goes.
        Assert.EndsWith("2 restored. 0 failed.", engine.Restore(engine.Journal.Entries.ToArray()));
        Assert.All(engine.Journal.Entries, e => Assert.Equal("restored", e.Status));
        Assert.False(File.Exists(good));
        // The Activity Log's filters key on these words.
        Assert.All(new[] { "APPLY", "ERROR", "RESTORE" }, word => Assert.Contains(word, File.ReadAllText(engine.LogPath)));
    }

    [Fact]
    public void WriteNoFollowWritesTextAndRefusesLinks()
    {
        var folder = Directory.CreateTempSubdirectory("h3-log-");
        try
        {
            var log = Path.Combine(folder.FullName, "activity.log");
            WindowsHost.WriteNoFollow(log, "APPLY game-mode");
            Assert.Equal("APPLY game-mode", File.ReadAllText(log));
            // Clear log writes an empty string.
            WindowsHost.WriteNoFollow(log, "");
            Assert.Equal("", File.ReadAllText(log));
            var link = Path.Combine(folder.FullName, "export.txt");
            File.CreateSymbolicLink(link, log);
            Assert.Throws<IOException>(() => WindowsHost.WriteNoFollow(link, "exported"));
            var linkedFolder = Path.Combine(folder.FullName, "linked");
            Directory.CreateSymbolicLink(linkedFolder, folder.FullName);
            Assert.Throws<IOException>(() => WindowsHost.WriteNoFollow(Path.Combine(linkedFolder, "activity.log"), "exported"));
            Assert.Equal("", File.ReadAllText(log));
        }
        finally { folder.Delete(true); }
    }
}
