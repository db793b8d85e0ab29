using Xunit;

namespace GameloopFix.Tests;

/// <summary>
/// Session preferences, priority recheck, the session's retiring of ended renderers and the My
/// Rig scan, through the program's own classes. SessionPreferences lives under
/// WindowsHost.StateDir, which follows XDG_DATA_HOME on Linux; the "StateDir" collection keeps
/// that variable to one test at a time.
/// </summary>
[Collection("StateDir")]
public class RigTests
{
    [Fact]
    public void SessionPreferencesRoundTripAndRepair()
    {
        using var state = new TempStateDir("h7-session-");
        var folder = state.Folder;
        Assert.StartsWith(folder.FullName, SessionPreferences.FilePath);
        var saved = new SessionPreferences { AutoTrim = true, TrimThreshold = 90, TrimCooldown = 15, Priority = "High", HardwareProfile = "2K", TrimApps = [@"C:\Apps\chat.exe"] };
        saved.HardwareProfiles["2K"] = new SessionHardwareOptions { Cpu = 8, Ram = 12288 };
        saved.Save();
        Assert.False(File.Exists(SessionPreferences.FilePath + ".tmp"));
        var loaded = SessionPreferences.Load();
        Assert.True(loaded.AutoTrim);
        Assert.Equal((90, 15, "High", "2K"), (loaded.TrimThreshold, loaded.TrimCooldown, loaded.Priority, loaded.HardwareProfile));
        Assert.Equal(saved.TrimApps, loaded.TrimApps);
        Assert.Equal(12288, loaded.HardwareProfiles["2K"].Ram);

        File.WriteAllText(SessionPreferences.FilePath, "{\"HardwareProfile\":\" \",\"HardwareProfiles\":null}");
        loaded = SessionPreferences.Load();
        Assert.Equal("720p", loaded.HardwareProfile);
        Assert.NotNull(loaded.HardwareProfiles);

        File.WriteAllText(SessionPreferences.FilePath, "{ damaged");
        loaded = SessionPreferences.Load();
        Assert.Equal((false, 85, 10, "720p"), (loaded.AutoTrim, loaded.TrimThreshold, loaded.TrimCooldown, loaded.HardwareProfile));
    }

    [Fact]
    public void PriorityAccessRecheckForgetsDenials()
    {
        var folder = Directory.CreateTempSubdirectory("h7-priority-");
        PriorityAccess.TestPath = Path.Combine(folder.FullName, "priority-access.json");
        try
        {
            File.WriteAllText(PriorityAccess.TestPath, "{\"4242:638000000000000000\":false}");
            PriorityAccess.Recheck();
            Assert.False(File.Exists(PriorityAccess.TestPath));
            PriorityAccess.Recheck(); // nothing remembered: no error
        }
        finally
        {
            PriorityAccess.TestPath = null;
            folder.Delete(true);
        }
    }

    /// <summary>A renderer priority per process identity, as WindowsHost holds it on Windows.</summary>
    sealed class PriorityHost : IChangeHost
    {
        public readonly Dictionary<string, ValueState> Values = new();
        public int Writes;
        public ValueState Read(Change c) => Values.GetValueOrDefault(c.Target) ?? WindowsHost.Text("Normal");
        public void Write(Change c, ValueState value) { Writes++; Values[c.Target] = value; }
    }

    [Fact]
    public void SessionPriorityOfAnEndedRendererIsRetiredWithoutAWrite()
    {
        // The session's restore (renderer gone, and on exit) retires entries whose process ended.
        var folder = Directory.CreateTempSubdirectory("r7-journal-");
        try
        {
            var host = new PriorityHost();
            var path = Path.Combine(folder.FullName, "backups.json");
            var journal = new Journal(path, host);
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            var running = WindowsHost.IdentityOf(self);
            // Still running; the same PID with another start time (reused); a PID no process has.
            var entries = new[] { running, self.Id + ":1", int.MaxValue + ":1" }
                .Select(target => new Change { Module = "game-session", Kind = "priority", Target = target, Name = "renderer", After = WindowsHost.Text("High") }).ToArray();
            Assert.All(entries, c => Assert.True(journal.Apply(c)));
            Assert.Equal([false, true, true], entries.Select(journal.RetireEndedProcess));
            Assert.Equal(3, host.Writes);
            Assert.Equal(["applied", "restored", "restored"], new Journal(path, host).Entries.Select(e => e.Status));
        }
        finally { folder.Delete(true); }
    }

    [Fact]
    public async Task RigScanReturnsEverySectionWhenSourcesFail()
    {
        // Here every WMI, registry and native source fails; each must come back as its own section.
        var sections = await RigScanner.Scan(CancellationToken.None);
        Assert.Equal(18, sections.Length);
        Assert.All(sections, s => Assert.NotEmpty(s.Lines));
        Assert.Equal(new[] { "CPU", "GPU adapters", "Memory modules", "Memory slots", "Motherboard", "BIOS", "Storage devices", "Volumes", "Windows", "Virtualization runtime", "Network adapters", "Audio devices", "USB devices" }, sections.Take(13).Select(s => s.Name));
    }
}
