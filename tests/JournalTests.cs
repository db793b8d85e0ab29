/*
 * Drives Journal through a ValueHost that holds one value, counts writes and can be told to fail,
 * and through a DeafHost whose writes never take. Each check applies changes, changes the host
 * behind the journal's back, then looks at entries, statuses and host values. Building a second
 * Journal on the same backups.json shows what was persisted. The file also tests the engine
 * catalogue and the file vault with a real WindowsHost.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace GameloopFix.Tests;

/// <summary>
/// The backup journal's rules, through the program's Journal with a small host that holds one
/// value, as the program's own SelfTests do.
/// </summary>
public class JournalTests : IDisposable
{
    /// <summary>
    /// One folder per test instance, removed in Dispose.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("journal-").FullName;
    string File_ => Path.Combine(dir, "backups.json");
    public void Dispose() => Directory.Delete(dir, true);
    static ValueState Dword(int n) => new(true, "DWord", n.ToString());
    /// <summary>
    /// Every Set change hits the same target and name, so repeated calls land on one journal entry.
    /// </summary>
    static Change Set(int n, string module = "game-mode") => new() { Module = module, Target = "HKCU|64|Test", Name = "value", After = Dword(n) };

    [Fact]
    public void RepeatWritesMergeKeepTheFirstOriginalAndMoveOwnership()
    {
        var host = new ValueHost { Value = Dword(4) };
        var journal = new Journal(File_, host);
        var first = Set(8, "studio");
        Assert.True(journal.Apply(first));
        Assert.Equal("applied", first.Status);
        // A second write to the same value merges into the first entry rather than adding one.
        Assert.True(journal.Apply(Set(12, "resources")));
        var entry = Assert.Single(journal.Entries);
        Assert.Same(first, entry);
        // The first original, 4, is kept as Before. After becomes 12, and ownership moves to the
        // last module that wrote.
        Assert.Equal(("resources", Dword(4), Dword(12)), (entry.Module, entry.Before, entry.After));
        // Asking for the value already there is no change and makes no entry.
        Assert.False(journal.Apply(Set(12)));
        Assert.Single(journal.Entries);
        Assert.StartsWith("verified", journal.Verify(entry));
        // Restore writes the original 4 back, and Verify then reports that.
        journal.Restore(entry);
        Assert.Equal((Dword(4), "restored"), (host.Value, entry.Status));
        Assert.StartsWith("original is back", journal.Verify(entry));
    }

    [Fact]
    public void StaleReviewAndOutsideChangeAreRefusedBeforeAnyWrite()
    {
        var host = new ValueHost { Value = Dword(8) };
        var journal = new Journal(File_, host);
        // Review expected 12 but the host holds 8, so nothing is written and no entry is made.
        var stale = Set(1); stale.ExpectedBefore = Dword(12);
        Assert.Throws<IOException>(() => journal.Apply(stale));
        Assert.Empty(journal.Entries);
        journal.Apply(Set(1));
        host.Value = Dword(9);
        // A repeat write over an outside value keeps the entry as it was.
        Assert.Throws<IOException>(() => journal.Apply(Set(2)));
        Assert.Equal(Dword(1), journal.Entries[0].After);
        Assert.StartsWith("changed outside GameloopFix", journal.Verify(journal.Entries[0]));
        // Restore is refused as well. Host.Writes stays 1, the first apply.
        Assert.Throws<IOException>(() => journal.Restore(journal.Entries[0]));
        Assert.Equal((Dword(9), "applied", 1), (host.Value, journal.Entries[0].Status, host.Writes));
    }

    [Fact]
    public void FailedWriteIsSavedForRecoveryRethrownAndRestorableAfterReload()
    {
        var host = new ValueHost { Value = Dword(4096) };
        new Journal(File_, host).Apply(Set(1));
        var journal = new Journal(File_, host);
        // Error 5 is raised on the next write, and the same exception reaches the caller.
        host.Fail = new System.ComponentModel.Win32Exception(5);
        var error = Assert.Throws<System.ComponentModel.Win32Exception>(() => journal.Apply(Set(12288)));
        Assert.Equal(5, error.NativeErrorCode);
        host.Fail = null;
        var reloaded = new Journal(File_, host);
        var entry = Assert.Single(reloaded.Entries);
        // PendingFrom keeps the value before the failed write, 1. Before keeps the first original,
        // 4096.
        Assert.Equal(("recovery-needed", Dword(1), Dword(4096)), (entry.Status, entry.PendingFrom, entry.Before));
        Assert.NotEmpty(entry.Error);
        reloaded.Restore(entry);
        Assert.Equal(Dword(4096), host.Value);
    }

    /// <summary>A host whose writes do not take: it keeps reading its first value.</summary>
    sealed class DeafHost : IChangeHost
    {
        public ValueState Read(Change c) => Dword(4);
        public void Write(Change c, ValueState v) { }
    }

    [Fact]
    public void WriteThatDoesNotReadBackThrowsAndStaysForRecovery()
    {
        // The host still reads 4 after writing 8, so Apply throws, and the saved entry is left as
        // recovery-needed.
        var error = Assert.Throws<IOException>(() => new Journal(File_, new DeafHost()).Apply(Set(8)));
        Assert.Contains("did not read back", error.Message);
        Assert.Equal("recovery-needed", Assert.Single(new Journal(File_, new DeafHost()).Entries).Status);
    }

    [Fact]
    public void RestoreClosesWithoutWritingWhenTheOriginalIsBack()
    {
        var host = new ValueHost();
        var journal = new Journal(File_, host);
        var change = Set(1);
        journal.Apply(change);
        // The original here is absent, and the host is set back to absent before restoring.
        host.Value = new(false, "None", "");
        journal.Restore(change);
        // The value already equals Before, so the entry closes without a second write.
        Assert.Equal(("restored", 1), (change.Status, host.Writes));
        // A second restore of a closed entry does nothing.
        journal.Restore(change);
        Assert.Equal(1, host.Writes);
    }

    [Fact]
    public void ClearCompletedDropsOnlyRestoredEntries()
    {
        var host = new ValueHost();
        var journal = new Journal(File_, host);
        // One entry applied and restored, and a second one on another target left applied.
        var done = Set(1); journal.Apply(done); journal.Restore(done);
        var active = new Change { Target = "HKCU|64|Other", Name = "value", After = Dword(3) };
        journal.Apply(active);
        journal.ClearCompleted();
        Assert.Same(active, Assert.Single(journal.Entries));
        // A reload shows the cleared state was saved to the file.
        Assert.Single(new Journal(File_, host).Entries);
    }

    [Fact]
    public void JournalFileDefaultsAMissingKindAndRefusesAnUnreadableFile()
    {
        // An entry written without Kind loads as "registry".
        File.WriteAllText(File_, """[{"Module":"old","Target":"t","Name":"n","Before":{"Exists":false,"Kind":"None","Data":""},"After":{"Exists":true,"Kind":"DWord","Data":"1"},"Status":"applied"}]""");
        var entry = Assert.Single(new Journal(File_, new ValueHost()).Entries);
        Assert.Equal(("registry", Dword(1)), (entry.Kind, entry.After));
        // Unreadable text makes the constructor throw JsonException rather than start an empty
        // journal.
        File.WriteAllText(File_, "invalid");
        Assert.ThrowsAny<JsonException>(() => new Journal(File_, new ValueHost()));
    }

    /// <summary>
    /// A minimal save: the GVAS header and the graphics fields PubgGraphics requires, then one
    /// byte that stands for the rest of the game's data.
    /// </summary>
    static byte[] Save(int quality, int fps, byte tail)
    {
        using var ms = new MemoryStream(); using var w = new BinaryWriter(ms);
        w.Write("GVAS"u8); w.Write(2); w.Write(529); w.Write(new byte[100]);
        foreach (var (name, value) in new[] { ("BattleRenderQuality", quality), ("LobbyRenderQuality", quality), ("ManorRenderQuality", quality), ("MainCityRenderQuality", quality), ("BattleFPS", fps), ("LobbyFPS", fps), ("MainCityFPS", fps) })
        {
            foreach (var s in new[] { name, "IntProperty" }) { var raw = Encoding.ASCII.GetBytes(s + "\0"); w.Write(raw.Length); w.Write(raw); }
            // Each field has size 4, a zero int, a zero byte, then the value, the same layout the
            // other file's Save writes.
            w.Write(4); w.Write(0); w.Write((byte)0); w.Write(value);
        }
        w.Write(tail);
        return ms.ToArray();
    }
    static ValueState State(byte[] bytes) => new(true, "PubgSave", Convert.ToBase64String(bytes));
    /// <summary>
    /// ExpectedBefore is the save as reviewed, and After is the edited save.
    /// </summary>
    static Change Graphics(byte[] reviewed, byte[] after) => new() { Module = "pubg-graphics", Kind = "pubg-save", Target = "fixture", Name = "Active.sav", ExpectedBefore = State(reviewed), After = State(after) };

    [Fact]
    public void FreshGraphicsEditKeepsLaterGameBytesAndRefusesOtherChanges()
    {
        var source = Save(3, 4, 0);
        var host = new ValueHost { Value = State(source) };
        var journal = new Journal(File_, host);
        journal.ApplyFreshPubg(Graphics(source, PubgGraphics.Edit(source, new(5, 5, 5, 5, null))));
        // The game rewrites an unrelated byte; the next edit is reviewed against that save.
        var played = Convert.FromBase64String(host.Value.Data); played[^1] = 7;
        host.Value = State(played);
        journal.ApplyFreshPubg(Graphics(played, PubgGraphics.Edit(played, new(6, 6, 6, 6, null))));
        var entry = Assert.Single(journal.Entries);
        // Both edits share one entry. Before stays the first save, and Revisions records the
        // played save the second edit started from.
        Assert.Equal((State(source), State(played)), (entry.Before, Assert.Single(entry.Revisions)));
        // The game's byte 7 survives the second edit.
        Assert.Equal(7, Convert.FromBase64String(host.Value.Data)[^1]);
        // An After that changes more than graphics is refused, and so is a stale review.
        var current = Convert.FromBase64String(host.Value.Data);
        var sneaky = PubgGraphics.Edit(current, new(3, 3, 3, 3, null)); sneaky[^1] = 9;
        // Tail byte 9 differs from the current save outside the graphics fields, so it is refused.
        Assert.Throws<IOException>(() => journal.ApplyFreshPubg(Graphics(current, sneaky)));
        // The review was made against an older save than the one now held, so it is refused as
        // stale.
        Assert.Throws<IOException>(() => journal.ApplyFreshPubg(Graphics(played, PubgGraphics.Edit(played, new(3, 3, 3, 3, null)))));
        Assert.Equal(State(current), host.Value);
        journal.Restore(entry);
        // Restore goes back to the first save, not to the revision.
        Assert.Equal(State(source), host.Value);
    }

    [Fact]
    public void LargeByteValuesAreSummarised()
    {
        var text = StateDisplay.Format(new ValueState(true, "FileBytes", Convert.ToBase64String(new byte[10_000])));
        // 10,000 zero bytes are shown as a short summary with the byte count, not as base64 text.
        Assert.True(text.Length < 150 && text.Contains("10,000"), text);
        Assert.Equal(("Not read", "Not set (absent)", "5"), (StateDisplay.Format(null), StateDisplay.Format(new(false, "None", "")), StateDisplay.Format(Dword(5))));
    }
}

/// <summary>
/// The optimizer's catalogue rules and the file vault, which Backups & Restore lists.
/// </summary>
[Collection("StateDir")]
public class EngineTests
{
    [Fact]
    public void ValidateAndPlanRefuseWhatTheOptimizerDoesNotOffer()
    {
        Engine.Validate(new Settings { Cpu = 4, Ram = 4096 });
        // Zero CPUs and 512 MB RAM are each refused.
        Assert.Throws<ArgumentException>(() => Engine.Validate(new Settings { Cpu = 0 }));
        Assert.Throws<ArgumentException>(() => Engine.Validate(new Settings { Cpu = 4, Ram = 512 }));
        using var state = new TempStateDir("engine-");
        var engine = new Engine();
        // Each id, the made-up one included, is refused by Plan with default Settings.
        foreach (var id in new[] { "audio", "pubg", "network", "memory", "timer", "priority", "invented" })
            Assert.Throws<ArgumentException>(() => engine.Plan(id, new Settings()));
        // Background priorities need the user's picks.
        Assert.Throws<ArgumentException>(() => engine.Plan("background", new Settings()));
        var pick = engine.Plan("background", new Settings(), [new ProcessTarget("42:7", "helper", 10, "Normal")]).Single();
        // The pick's id becomes the target, planned as a priority change to BelowNormal.
        Assert.Equal(("priority", "42:7", WindowsHost.Text("BelowNormal")), (pick.Kind, pick.Target, pick.After));
        // Module ids are unique.
        Assert.Equal(Engine.Modules.Length, Engine.Modules.Select(m => m.Id).Distinct().Count());
        Assert.Contains(Engine.Modules, m => m.Category == "Maintenance");
    }

    [Fact]
    public void CapturedFileIsListedAndRestoredThroughTheJournal()
    {
        var folder = Directory.CreateTempSubdirectory("vault-");
        // The vault is redirected into the temp folder and reset in finally, since TestDirectory
        // is static.
        FileVault.TestDirectory = Path.Combine(folder.FullName, "vault");
        try
        {
            var target = Path.Combine(folder.FullName, "Active.sav");
            File.WriteAllBytes(target, [0, 1, 2, 250]);
            var capture = FileVault.Capture(target);
            Assert.Equal(capture, Assert.Single(FileVault.List()));
            File.WriteAllText(target, "changed");
            var journal = new Journal(Path.Combine(folder.FullName, "backups.json"), new WindowsHost());
            var change = FileVault.RestorePlan(capture);
            // Backups & Restore finds the entry under the "Restore a captured file" tool's id.
            Assert.Equal(AdvancedCatalog.All.Single(f => f.Action == "restore-capture").Id, change.Module);
            Assert.True(journal.Apply(change));
            Assert.Equal(new byte[] { 0, 1, 2, 250 }, File.ReadAllBytes(target));
            // Undoing the restore brings back the "changed" text the journal saw as Before.
            journal.Restore(change);
            Assert.Equal("changed", File.ReadAllText(target));
            // A stored copy changed after capture is refused.
            File.WriteAllText(Path.Combine(FileVault.TestDirectory, capture.Id + ".bin"), "tampered");
            Assert.Throws<IOException>(() => FileVault.RestorePlan(capture));
        }
        finally { FileVault.TestDirectory = null; folder.Delete(true); }
    }
}
