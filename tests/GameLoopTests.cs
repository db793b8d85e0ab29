/*
 * Tests the launcher, Studio planning, device catalogue, engine logs, joystick patch, graphics
 * save editor, ADB connection, installer and cleaner checks, all against fixtures built in a
 * per-test temp folder. The constructor points XDG_DATA_HOME and XDG_CONFIG_HOME into that folder.
 * Dispose puts the earlier values back and then deletes the folder. The helpers build the
 * fixtures: Touch makes empty files, Tgb a two-VM install, Loaded a Settings that matches its
 * loaded values, and Save a minimal GVAS save. Refused input is checked by the exception type it
 * throws, IOException or ArgumentException.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace GameloopFix.Tests;

/// <summary>
/// GameLoop page, Studio, Graphics Editor, installer ADB, Install and Cleaner pages: the parts of
/// their chains that run off Windows, on fixtures in a temp folder. StateDir follows XDG_DATA_HOME
/// and TVM_100.xml XDG_CONFIG_HOME here, so both point into the fixture ("StateDir" collection).
/// </summary>
[Collection("StateDir")]
public class GameLoopTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own fresh folder.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("h6-").FullName;
    /// <summary>
    /// The earlier values are kept here, null when unset, so Dispose can put them back; setting
    /// null removes the variable again.
    /// </summary>
    readonly string? data = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// Registry target in the form hive|view|path. It is used as Settings.Target and as the user
    /// target the ADB test expects to be chosen.
    /// </summary>
    const string Global = @"HKCU|64|Software\Tencent\MobileGamePC";

    public GameLoopTests()
    {
        // GetFolderPath gives "" for a folder that does not exist, so both are created first.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(temp, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(temp, "config")).FullName);
    }

    /// <summary>
    /// The variables are restored before the folder is deleted, so no later test sees paths into a
    /// removed folder.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Directory.Delete(temp, true);
    }

    /// <summary>
    /// Creates an empty file at temp joined with parts, making parent folders as needed, and
    /// returns its full path; Touch("a", "b.txt") gives temp/a/b.txt.
    /// </summary>
    string Touch(params string[] parts)
    {
        var path = Path.Combine([temp, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    /// <summary>
    /// Builds an install root with AppMarket/AppMarket.exe as launcher, ui/AndroidEmulatorEn.exe as
    /// emulator, and one AOW_Rootfs_N folder per VM.
    /// </summary>
    GameLoopInstallation Tgb(out string emulator)
    {
        var root = Path.Combine(temp, "TxGameAssistant");
        emulator = Touch("TxGameAssistant", "ui", "AndroidEmulatorEn.exe");
        // VM 1 is recorded as x86 and VM 2 as x64 in both the ui and rootfs entries; the first
        // test expects these to list as the 32-bit and 64-bit engines.
        foreach (var (vm, abi) in new[] { (1, "x86"), (2, "x64") })
            File.WriteAllText(Touch("TxGameAssistant", "AOW_Rootfs_" + vm, "comp_ver.conf"), $"{{\"ui\":{{\"comp_ver\":\"{abi}\"}},\"rootfs\":{{\"comp_ver\":\"{abi}\"}}}}");
        return new(root, Touch("TxGameAssistant", "AppMarket", "AppMarket.exe"), emulator, "TGB Chinese", "1", "1", "32-bit + 64-bit");
    }

    [Fact]
    public void GameLoopPageResolvesInstallEngineAndLaunchTarget()
    {
        var install = Tgb(out var emulator);
        // The launcher sits two levels under the root, and InstallRootOf walks back up to it.
        Assert.Equal(install.Root, GameLoopLauncher.InstallRootOf(install.Launcher));
        Assert.Equal("32-bit + 64-bit", GameLoopLauncher.InstalledAndroidArchitecture(install.Root));
        // A minimal PE image: "MZ", the PE header offset at 0x3C set to 0x80, the "PE\0\0"
        // signature there, and machine 0x8664 (AMD64) right after it, which reads as "64-bit".
        var pe = new byte[0x100];
        "MZ"u8.CopyTo(pe); BitConverter.GetBytes(0x80).CopyTo(pe, 0x3C); "PE\0\0"u8.CopyTo(pe.AsSpan(0x80)); BitConverter.GetBytes((ushort)0x8664).CopyTo(pe, 0x84);
        File.WriteAllBytes(emulator, pe);
        Assert.Equal("64-bit", GameLoopLauncher.PeArchitecture(emulator));
        // With the offset at 0xFC the signature bytes are all zero, so no PE header is found and
        // the result is "Unknown".
        BitConverter.GetBytes(0xFC).CopyTo(pe, 0x3C); File.WriteAllBytes(emulator, pe);
        Assert.Equal("Unknown", GameLoopLauncher.PeArchitecture(emulator));

        // Two engines and no saved choice: the page asks, and launching is refused until then.
        var engines = GameLoopLauncher.TgbEngines(install);
        // Each label joins the ABI from comp_ver.conf with its VM number.
        Assert.Equal(["Android 32-bit · VM 1", "Android 64-bit · VM 2"], engines.Select(e => e.ToString()));
        Assert.Null(GameLoopLauncher.SelectedTgbEngine(install));
        Assert.Throws<IOException>(() => GameLoopLauncher.TgbLaunch(install));
        GameLoopLauncher.SelectTgbEngine(install, engines[1]);
        // After VM 2 is chosen, the launch targets the emulator with the install root and passes
        // "-vm 2".
        Assert.Equal((new GameLoopLaunchSelection(emulator, install.Root), "-vm 2"), GameLoopLauncher.TgbLaunch(install));
        // VM 3 is not among the listed engines, so choosing it is refused.
        Assert.Throws<IOException>(() => GameLoopLauncher.SelectTgbEngine(install, new GameLoopEngineChoice(3, "64-bit")));
        // The Global edition has no engine choice: selecting one is refused, and its launch path
        // is the launcher itself.
        var global = install with { Edition = "GameLoop Global" };
        Assert.Throws<IOException>(() => GameLoopLauncher.SelectTgbEngine(global, engines[0]));
        Assert.Equal(install.Launcher, GameLoopLauncher.GlobalLaunch(global).Selection.Path);
    }

    [Fact]
    public void SavedLaunchSelectionHoldsOnlyExecutablesInsideTheInstall()
    {
        var install = Tgb(out var emulator);
        Assert.Null(GameLoopLauncher.Read(install));
        // Save returns the stored selection, and Read gives back an equal one.
        Assert.Equal(GameLoopLauncher.Save(emulator, install), GameLoopLauncher.Read(install));
        // A sibling folder that shares the root's name as a prefix is outside the install.
        var sibling = Touch("TxGameAssistant2", "ui", "AndroidEmulatorEn.exe");
        // The containment check compares whole path segments, so "TxGameAssistant2" does not pass
        // as inside "TxGameAssistant".
        Assert.Throws<IOException>(() => GameLoopLauncher.Save(sibling, install));
        // Read against a root of the sibling folder gives null, because the stored emulator path
        // lies outside that root.
        Assert.Null(GameLoopLauncher.Read(install with { Root = Path.GetDirectoryName(Path.GetDirectoryName(sibling))! }));
    }

    /// <summary>
    /// CPU 2, RAM 4096, 1280x720, DirectX on and the first device are stored as registry-shaped
    /// values, so a plan is empty until a test edits a field.
    /// </summary>
    Settings Loaded()
    {
        var s = new Settings { Target = Global, Cpu = 2, Ram = 4096, Resolution = "1280x720", DirectX = true, LoadedDevice = Engine.Devices[0], Device = Engine.Devices[0] };
        // The resolution is stored as two values, 1280 width and 720 height, which PlanEdited
        // pairs again.
        foreach (var (name, value) in new[] { ("VMCpuCount", 2), ("VMMemorySizeInMB", 4096), ("VMResWidth", 1280), ("VMResHeight", 720), ("ForceDirectX", 1) })
            s.LoadedValues[name] = WindowsHost.Dword(value);
        foreach (var (name, text) in new[] { ("VMDeviceManufacturer", s.Device.Maker), ("VMDeviceModel", s.Device.Model), ("VMPhoneDevice", s.Device.Phone) })
            s.LoadedValues[name] = WindowsHost.Text(text);
        return s;
    }

    [Fact]
    public void StudioPlansAndReviewsOnlyChangedValues()
    {
        var s = Loaded();
        // RAM is left at 4096, so VMMemorySizeInMB must not appear in the plan.
        s.Cpu = 4; s.Resolution = "1440x1080"; s.DirectX = false; s.Device = Engine.Devices[1]; s.ModelEdited = true;
        var plan = GameLoopConfig.PlanEdited("studio", s, n => s.LoadedValues[n]);
        // Seven changes in a fixed order: CPU, DirectX, the width/height pair, then the three
        // device strings.
        Assert.Equal(["VMCpuCount", "ForceDirectX", "VMResWidth", "VMResHeight", "VMDeviceManufacturer", "VMDeviceModel", "VMPhoneDevice"], plan.Select(c => c.Name));
        // VMPhoneDevice is written as the catalogue profile name of the new device, not as its raw
        // Phone value.
        Assert.Equal(WindowsHost.Text(DeviceCatalog.ProfileName(Engine.Devices[1])), plan[^1].After);
        // Each change carries its loaded value as ExpectedBefore, which lets the journal refuse a
        // write over a value that moved since loading.
        Assert.All(plan, c => Assert.Equal(s.LoadedValues[c.Name], c.ExpectedBefore));
        var review = StudioReview.Preview(s, plan);
        Assert.Contains("CPU allocation: 2 → 4", review);
        Assert.Contains("Resolution: 1280 × 720 → 1440 × 1080 (iPad view)", review);
        Assert.Contains("DirectX+ rendering: On → Off", review);
        Assert.Contains($"Premium model: {Engine.Devices[0].Title} → {Engine.Devices[1].Title}", review);

        // A value changed since loading, a row the review cannot show, and half a resolution pair.
        Assert.Throws<IOException>(() => GameLoopConfig.PlanEdited("studio", s, n => n == "VMCpuCount" ? WindowsHost.Dword(3) : s.LoadedValues[n]));
        Assert.Throws<IOException>(() => StudioReview.Preview(s, [new Change { Name = "Mystery", After = WindowsHost.Dword(1) }]));
        // With only the width loaded, planning the resolution throws IOException instead of
        // writing one half of the pair.
        s.LoadedValues.Remove("VMResHeight");
        Assert.Throws<IOException>(() => GameLoopConfig.PlanEdited("resolution", s, n => s.LoadedValues[n]));
        // A width of 639, a leading plus sign and a third dimension each raise ArgumentException.
        foreach (var bad in new[] { "639x480", "+1920x1080", "1920x1080x1" })
            Assert.Throws<ArgumentException>(() => GameLoopConfig.ValidateResolution(bad));
    }

    [Fact]
    public void DeviceCatalogAppendsMissingProfilesOnly()
    {
        var first = Engine.Devices[0];
        // The catalogue starts with a UTF-8 byte order mark and holds one entry whose profile id
        // equals the first device's Phone.
        byte[] catalogue = [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes($"[{{\"name\":\"小米 12S\",\"profile\":{{\"id\":\"{first.Phone}\"}}}}]")];
        var merged = DeviceCatalog.Merge(catalogue);
        var entries = JsonNode.Parse(merged)!.AsArray();
        Assert.Equal("小米 12S", (string)entries[0]!["name"]!);
        // The existing entry stays first, and every other device is appended once. The first
        // device is matched by Phone and not added again.
        Assert.Equal(Engine.Devices.Skip(1).Select(d => d.Phone), entries.Skip(1).Select(e => (string)e!["Phone"]!));
        Assert.Equal(Engine.Devices[1].Model, (string)entries[1]!["Model"]!);
        // Merging the output again returns it unchanged, so repeated merges add nothing.
        Assert.Equal(merged, DeviceCatalog.Merge(merged));
        // A top-level object instead of an array is refused.
        Assert.Throws<IOException>(() => DeviceCatalog.Merge("{\"devices\":[]}"u8.ToArray()));
    }

    [Fact]
    public void EngineLaunchBudgetReadsTheNewestLogsLastMemoryLine()
    {
        var t = new DateTime(2025, 1, 2, 3, 4, 5);
        // Of the two memory lines, 2048 and 6144, the later one wins.
        Assert.Equal(6144, EngineLaunchBudget.Parse("VM memory size: 2048 MB\ncpu 4\r\n[engine] RAM budget = 6144MB (requested)\r\n", t)!.MemoryMb);

        var logs = Path.Combine(temp, "engine");
        // An empty log folder gives IOException rather than a zero budget.
        Assert.Throws<IOException>(() => EngineLaunchBudget.Read(Directory.CreateDirectory(logs).FullName));
        File.WriteAllText(Touch("engine", "a", "old.log"), "memory 2048 MB");
        File.SetLastWriteTime(Path.Combine(logs, "a", "old.log"), t.AddHours(-1));
        // Logs are searched in subfolders, and the one with the latest write time wins: 4096 from
        // b/new.log, timestamped with that file's time.
        File.WriteAllText(Touch("engine", "b", "new.log"), "start\nAllocated memory: 4096 MB\n");
        File.SetLastWriteTime(Path.Combine(logs, "b", "new.log"), t);
        Assert.Equal(new EngineLaunchBudget(4096, t), EngineLaunchBudget.Read(logs));
        // c.log is written with the current clock and becomes the newest. Its line has no memory
        // figure, so reading fails instead of falling back to an older log.
        File.WriteAllText(Touch("engine", "c.log"), "disk 512 MB free");
        Assert.Throws<IOException>(() => EngineLaunchBudget.Read(logs));
    }

    [Fact]
    public void JoystickSpeedPatchesOnlyWasdAndRestores()
    {
        // Four Item entries, modes 1 to 4, each with a WASD CrossKey mapping at the given speed
        // and a Fire mapping at speed 0, preceded by a BOM.
        string Xml(int speed) => "\uFEFF" + string.Concat(Enumerable.Range(1, 4).Select(mode =>
            $"<Item ApkName=\"com.tencent.ig\"><Mode ModeID=\"{mode}\"><KeyMappingEx ItemName=\"WASD\" Type=\"CrossKey\" UP_AsciiCode=\"87\" DOWN_AsciiCode=\"83\" LEFT_AsciiCode=\"65\" RIGHT_AsciiCode=\"68\" speed=\"{speed}\" Point_X=\"0.2\" Point_Y=\"0.7\" Offset=\"0.1\" ShiftOffset=\"0.05\"/><KeyMappingEx ItemName=\"Fire\" speed=\"0\"/></Mode></Item>\n"));
        // Comparison is byte for byte, so the patch must keep the BOM and the layout, and change
        // only the WASD speeds to 120.
        byte[] original = Encoding.UTF8.GetBytes(Xml(0)), faster = Encoding.UTF8.GetBytes(Xml(120));
        Directory.CreateDirectory(Path.GetDirectoryName(JoystickSpeed.TargetPath)!);
        File.WriteAllBytes(JoystickSpeed.TargetPath, original);
        // A real WindowsHost, with its journal file in the fixture.
        using var host = new WindowsHost();
        var journal = new Journal(Path.Combine(temp, "backups.json"), host);
        JoystickSpeed.Apply(journal);
        Assert.Equal(faster, File.ReadAllBytes(JoystickSpeed.TargetPath));
        // The whole file is one journal entry.
        Assert.Equal("applied", Assert.Single(journal.Entries).Status);
        JoystickSpeed.Restore(journal);
        Assert.Equal(original, File.ReadAllBytes(JoystickSpeed.TargetPath));

        // A choice queued while Android ran is applied once it has closed; a damaged one stays queued.
        var marker = Path.Combine(WindowsHost.StateDir, "joystick-restart-pending.txt");
        Directory.CreateDirectory(WindowsHost.StateDir);
        // The marker holds the queued speed; applying "120" clears Pending and patches the file.
        File.WriteAllText(marker, "120");
        Assert.NotEmpty(JoystickSpeed.ApplyPending(journal));
        Assert.False(JoystickSpeed.Pending);
        Assert.Equal(faster, File.ReadAllBytes(JoystickSpeed.TargetPath));
        // "99" is refused, and the marker stays, so Pending remains true.
        File.WriteAllText(marker, "99");
        Assert.Throws<IOException>(() => JoystickSpeed.ApplyPending(journal));
        Assert.True(JoystickSpeed.Pending);
        // Three WASD modes are refused before anything is written.
        Assert.Throws<IOException>(() => JoystickSpeed.Patch(Encoding.UTF8.GetBytes(Xml(0).Replace("ModeID=\"4\"", "ModeID=\"3\""))));
    }

    /// <summary>
    /// Each field is written as a header, then one zero byte and the int value. After the fields
    /// come a false HasGraphicsSeparateConfig flag and the "None\0" terminator.
    /// </summary>
    static byte[] Save(params (string Name, int Value)[] fields)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // Each string is written as its length including the terminator, then the bytes:
        // "BattleFPS" gives 10 and "BattleFPS\0". Next come the size and a zero int.
        void Head(string name, string type, int size) { foreach (var s in new[] { name, type }) { w.Write(s.Length + 1); w.Write(Encoding.ASCII.GetBytes(s + "\0")); } w.Write(size); w.Write(0); }
        w.Write("GVAS"u8); w.Write(2); w.Write(529); w.Write(new byte[64]);
        foreach (var (name, value) in fields) { Head(name, "IntProperty", 4); w.Write((byte)0); w.Write(value); }
        Head("HasGraphicsSeparateConfig", "BoolProperty", 0); w.Write((byte)0); w.Write((byte)0);
        w.Write("None\0"u8);
        return stream.ToArray();
    }

    [Fact]
    public void PubgGraphicsEditChangesOnlyGraphicsValues()
    {
        // FPS fields are set to 4 and all others to 3.
        var names = PubgGraphics.QualityFields.Concat(PubgGraphics.FpsFields).ToArray();
        var save = Save([.. names.Select(n => (n, n.EndsWith("FPS") ? 4 : 3))]);
        Assert.Equal(new GraphicsProfile(3, 3, 4, 4, false), PubgGraphics.Read(save));
        // The last profile value is null on input, and the saved flag reads true after the edit.
        var edited = PubgGraphics.Edit(save, new GraphicsProfile(5, 1, 8, 3, null));
        Assert.Equal(new GraphicsProfile(5, 1, 8, 3, true), PubgGraphics.Read(edited));
        // The lobby value 1 is also written to ManorRenderQuality and MainCityRenderQuality, and
        // the fourth value 3 to MainCityFPS.
        Assert.Equal([5, 1, 1, 1, 3], new[] { "GFBestQBattle", "GFBestQLobby", "ManorRenderQuality", "MainCityRenderQuality", "MainCityFPS" }.Select(n => PubgGraphics.ReadInt(edited, n)));
        // Values are rewritten in place, so the save keeps its exact length.
        Assert.Equal(save.Length, edited.Length);

        // An unlisted option is refused unless it is the value already saved.
        Assert.Throws<IOException>(() => PubgGraphics.Edit(save, new GraphicsProfile(2, 3, 4, 4, null)));
        // An unknown 9 passes when kept as it is, while BattleFps changes to 8.
        var unknown = Save([.. names.Select(n => (n, n.EndsWith("FPS") ? 4 : 9))]);
        Assert.Equal(8, PubgGraphics.Read(PubgGraphics.Edit(unknown, new GraphicsProfile(9, 9, 8, 4, null))).BattleFps);
        // A second BattleFPS field makes the save unreadable.
        Assert.Throws<IOException>(() => PubgGraphics.Read(Save([.. names.Select(n => (n, 3)), ("BattleFPS", 4)])));
        // Byte 8 is the first byte of the int after the version 2, so changing it fails
        // validation.
        var version = (byte[])save.Clone(); version[8] = 1;
        Assert.Throws<IOException>(() => PubgGraphics.Validate(version));
    }

    [Fact]
    public void AndroidConnectionEnablesAdbThroughTheJournal()
    {
        const string tgb = @"HKCU|64|Software\Tencent\TxGameAssistant", machine = @"HKLM|64|Software\Tencent\MobileGamePC";
        // Only the HKCU 64-bit entry whose path ends with the name is chosen. The HKLM path and
        // the other product are skipped.
        Assert.Equal(Global, GameLoopConfig.MatchingUserTarget("MobileGamePC", [machine, Global, tgb]));
        // Two user matches, one 64-bit and one 32-bit, give null rather than a guess.
        Assert.Null(GameLoopConfig.MatchingUserTarget("MobileGamePC", [Global, @"HKCU|32|Software\Tencent\MobileGamePC"]));
        // Loopback and Any listeners are kept and returned in ascending order. The LAN address and
        // the 5037 listener are left out.
        Assert.Equal([5555, 7555], GameLoopConnection.CandidateLocalPorts([new(IPAddress.Loopback, 7555), new(IPAddress.Any, 5555), new(IPAddress.Parse("192.168.1.2"), 5556), new(IPAddress.Loopback, 5037)]));

        // AdbDisable already 0 needs no plan, and an unexpected 2 is refused.
        Assert.Null(GameLoopConnection.PlanEnableAdb(Global, WindowsHost.Dword(0)));
        Assert.Throws<IOException>(() => GameLoopConnection.PlanEnableAdb(Global, WindowsHost.Dword(2)));
        // A fresh install has no AdbDisable yet: enabling creates it, and its absence is the backup.
        var host = new ValueHost();
        var journal = new Journal(Path.Combine(temp, "backups.json"), host);
        var enable = GameLoopConnection.PlanEnableAdb(Global, host.Value);
        Assert.True(WindowsHost.IsLiveAdbPreference(enable));
        Assert.True(journal.Apply(enable));
        // The host now holds 0, and the backup records that the value did not exist.
        Assert.Equal((WindowsHost.Dword(0), false), (host.Value, enable.Before!.Exists));
        // Back to absent, as after a reset. Retiring closes the entry as restored.
        host.Value = new(false, "None", "");
        Assert.True(GameLoopConnection.RetireResetAdb(journal, Global, host.Value));
        Assert.Equal("restored", enable.Status);

        // The installer step keeps its request when it cannot finish, and never throws.
        Assert.False(InstallerAdb.Pending);
        Assert.Equal(0, InstallerAdb.TryApplyPending());
        // Here the installer step returns 1 and keeps a pending request.
        Assert.Equal(1, InstallerAdb.RunInstaller());
        Assert.True(InstallerAdb.Pending);
    }

    [Fact]
    public void InstallAndCleanerPagesRefuseWhatTheyCannotVerify()
    {
        // Both checks fail in this build output with IOException; a script name outside the bundle
        // is an ArgumentException instead.
        Assert.Throws<IOException>(() => BundledSetups.Verify(BundledSetups.All[1]));
        Assert.Throws<IOException>(() => BundledCleanerScripts.Verify(BundledCleanerScripts.CacheFile));
        Assert.Throws<ArgumentException>(() => BundledCleanerScripts.Verify("other.bat"));
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Installers", "Chinese_GameLoop_Installation_Guide.txt")));

        var root = Path.Combine(temp, "TxGameAssistant");
        Directory.CreateDirectory(Path.Combine(root, "AppMarket"));
        // An AppMarket folder without AppMarket.exe is refused.
        Assert.Throws<IOException>(() => GameLoopCleaner.ValidateInstall(root));
        Touch("TxGameAssistant", "AppMarket", "AppMarket.exe");
        GameLoopCleaner.ValidateInstall(root);
        Touch("TxGameAssistant2", "AppMarket", "AppMarket.exe");
        // The same layout under a different folder name is still refused.
        Assert.Throws<IOException>(() => GameLoopCleaner.ValidateInstall(root + "2"));
        Assert.True(GameLoopCleaner.Within(Path.Combine(root, "ui", "x.exe"), root));
        // Within needs a real descendant: neither a prefix-named sibling nor the root itself
        // counts.
        Assert.False(GameLoopCleaner.Within(Path.Combine(root + "2", "x.exe"), root) || GameLoopCleaner.Within(root, root));
    }

    [Fact]
    public void UninstallPrepareRestoresOriginalsAndReportsChangedOnes()
    {
        var file = Touch("save.bin");
        var state = Path.Combine(temp, "state");
        ValueState Bytes(string text) => new(true, "FileBytes", Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
        // Writes before to the file, then journals a file-content change to after, through a fresh
        // journal on the same state folder.
        void Apply(string before, string after)
        {
            File.WriteAllText(file, before);
            using var host = new WindowsHost();
            new Journal(Path.Combine(state, "backups.json"), host).Apply(new Change { Kind = "file-content", Module = "pl-savrestore", Target = file, Name = "save", After = Bytes(after) });
        }
        Apply("old", "new");
        // The file still holds after, so uninstall preparation puts back old and returns 0.
        Assert.Equal(0, ReleaseMaintenance.PrepareUninstall(state));
        Assert.Equal("old", File.ReadAllText(file));
        Apply("old", "newer");
        File.WriteAllText(file, "outside");
        // The file was changed outside the journal, so it is left as "outside", the call returns
        // 3, and the entry is named in uninstall-prepare.log.
        Assert.Equal(3, ReleaseMaintenance.PrepareUninstall(state));
        Assert.Equal("outside", File.ReadAllText(file));
        Assert.Contains("pl-savrestore / save", File.ReadAllText(Path.Combine(state, "uninstall-prepare.log")));
    }
}
