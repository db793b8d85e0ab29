/*
 * Finds GameLoop and TGB installations on disk, remembers which installation, Android VM engine
 * and launch file are chosen, and either starts the emulator or builds a desktop shortcut for it.
 * Detection merges the executables from WindowsHost.FindExes with manually registered
 * AppMarket.exe paths and turns each one into a GameLoopInstallation through FromLauncher. Each
 * choice is kept as a small JSON or text file under WindowsHost.StateDir. A VM's architecture
 * comes from its comp_ver.conf, or else from a cache keyed by rootfs.bin's size and write time,
 * which GuestArchitecture fills after querying a running guest. Start and CreateDesktopShortcut
 * both derive their target from the edition and check that it lies inside the install root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
namespace GameloopFix;

/// <summary>
/// All members are static and keep no fields, so every call rereads its state files and sees
/// changes made by earlier calls at once.
/// </summary>
public static class GameLoopLauncher
{
    /// <summary>
    /// Each state path is rebuilt from WindowsHost.StateDir on every access rather than cached.
    /// </summary>
    static string SelectionPath => Path.Combine(WindowsHost.StateDir, "gameloop-launch.json");
    static string ShortcutReceiptPath => Path.Combine(WindowsHost.StateDir, "gameloop-launch-shortcut.json");
    static string ActiveInstallationPath => Path.Combine(WindowsHost.StateDir, "gameloop-active-installation.txt");
    static string ManualInstallationsPath => Path.Combine(WindowsHost.StateDir, "gameloop-manual-installations.json");
    static string TgbEnginePath => Path.Combine(WindowsHost.StateDir, "gameloop-tgb-engine.json");
    /// <summary>
    /// Cache of architectures confirmed from a running guest; RememberVerifiedTgbArchitecture caps
    /// it at 64 entries.
    /// </summary>
    static string VerifiedEnginePath => Path.Combine(WindowsHost.StateDir, "gameloop-verified-engines.json");

    /// <summary>
    /// For example, root C:\G with vmId 2 gives C:\G\AOW_Rootfs_2\rootfs.bin.
    /// </summary>
    static string RootfsPath(string root, int vmId) =>
        Path.Combine(root, "AOW_Rootfs_" + vmId, "rootfs.bin");

    /// <summary>
    /// RootfsLength and RootfsWriteUtcTicks fingerprint the disk image, so replacing or rewriting
    /// rootfs.bin makes the entry stop matching.
    /// </summary>
    sealed record VerifiedEngine(string Root, int VmId, long RootfsLength,
        long RootfsWriteUtcTicks, string Architecture);

    static VerifiedEngine[] VerifiedEngines()
    {
        try
        {
            var stateFile = new FileInfo(VerifiedEnginePath);
            // A missing file, a file over 256 KiB, unreadable JSON or a null result all count as
            // an empty cache.
            if (!stateFile.Exists || stateFile.Length > 262_144) return [];
            return JsonSerializer.Deserialize<VerifiedEngine[]>(
                File.ReadAllText(stateFile.FullName)) ?? [];
        }
        catch { return []; }
    }

    /// Fresh verified cache only.
    public static string CachedTgbArchitecture(string root, int vmId)
    {
        try
        {
            var path = RootfsPath(root, vmId);
            WindowsHost.EnsureNoReparse(path);
            var file = new FileInfo(path);
            if (!file.Exists) return "Unknown";
            // An entry is used only if root (case-insensitive), VM id, current file length and
            // write time all match and the stored value is 32-bit or 64-bit; anything else,
            // including any exception, yields "Unknown".
            var remembered = VerifiedEngines().FirstOrDefault(e =>
                e.Root.Equals(root, StringComparison.OrdinalIgnoreCase) && e.VmId == vmId &&
                e.RootfsLength == file.Length &&
                e.RootfsWriteUtcTicks == file.LastWriteTimeUtc.Ticks &&
                e.Architecture is "32-bit" or "64-bit");
            return remembered?.Architecture ?? "Unknown";
        }
        catch { return "Unknown"; }
    }

    public static void RememberVerifiedTgbArchitecture(string root, int vmId, string architecture)
    {
        // ARM64 and "Unknown" are rejected here, so the cache only ever holds the two values
        // CachedTgbArchitecture accepts.
        if (architecture is not ("32-bit" or "64-bit") || vmId <= 0)
            throw new ArgumentException("A verified TGB Android architecture is required.");
        var path = RootfsPath(root, vmId);
        WindowsHost.EnsureNoReparse(path);
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException(
            "Selected TGB Android rootfs is missing.", path);
        // The fingerprint is taken now, so a later change to rootfs.bin invalidates this entry.
        var remembered = new VerifiedEngine(root, vmId, file.Length,
            file.LastWriteTimeUtc.Ticks, architecture);
        // Any old entry for the same root and VM is dropped and at most 63 others are kept in file
        // order before the new one is appended, giving at most 64 entries.
        var engines = VerifiedEngines()
            .Where(e => !(e.Root.Equals(root, StringComparison.OrdinalIgnoreCase) && e.VmId == vmId))
            .Take(63).Append(remembered).ToArray();
        Directory.CreateDirectory(WindowsHost.StateDir);
        // Writing to a uniquely named temp file and moving it over the target means readers see
        // either the old or the new file; the finally block deletes the temp file only when the
        // move did not happen.
        var tempPath = VerifiedEnginePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, JsonSerializer.Serialize(engines));
            File.Move(tempPath, VerifiedEnginePath, true);
        }
        finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
    }

    public static string DesktopShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        "GameLoop - GameloopFix.lnk");

    /// <summary>
    /// Picks the active installation in priority order: the root saved by Select, then the first
    /// with a running emulator window, then the first detected.
    /// </summary>
    public static GameLoopInstallation Detect()
    {
        var all = DetectAll();
        if (all.Length == 0) throw new FileNotFoundException(
            "No complete GameLoop AppMarket installation was found. Install or repair TGB/Global and refresh detection.");

        var saved = "";
        // A missing or unreadable file is ignored, so the choice falls through to the next rule.
        try { saved = File.ReadAllText(ActiveInstallationPath).Trim(); } catch { }
        return all.FirstOrDefault(i => i.Root.Equals(saved, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(i => GameLoopRuntime.Capture(i.Root, true).WindowPid != null)
            ?? all[0];
    }

    /// <summary>
    /// Manually registered AppMarket.exe paths; an absent or corrupt file gives an empty list.
    /// </summary>
    static string[] ManualLaunchers()
    {
        try { return JsonSerializer.Deserialize<string[]>(File.ReadAllText(ManualInstallationsPath)) ?? []; }
        catch { return []; }
    }

    /// <summary>
    /// Launcher paths are de-duplicated case-insensitively and the ones FromLauncher rejects are
    /// dropped. Only the first installation per root is kept, so root\AppMarket.exe and
    /// root\AppMarket\AppMarket.exe collapse into one.
    /// </summary>
    public static GameLoopInstallation[] DetectAll() => WindowsHost.FindExes()
        .Concat(ManualLaunchers()).Distinct(StringComparer.OrdinalIgnoreCase)
        .Select(FromLauncher).Where(i => i != null).Cast<GameLoopInstallation>()
        .DistinctBy(i => i.Root, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// The path must be named AppMarket.exe and pass FromLauncher before it is stored, so the
    /// manual list only gains launchers that were valid when registered.
    /// </summary>
    public static GameLoopInstallation RegisterLauncher(string path)
    {
        path = Path.GetFullPath(path);
        WindowsHost.EnsureNoReparse(path);
        if (!Path.GetFileName(path).Equals("AppMarket.exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Select this installation's AppMarket.exe.");
        var install = FromLauncher(path) ?? throw new IOException(
            "This AppMarket.exe has no supported Android emulator beside it.");

        Directory.CreateDirectory(WindowsHost.StateDir);
        // The manual list is written before Select runs, because Select re-detects and would
        // otherwise not find this installation.
        File.WriteAllText(ManualInstallationsPath, JsonSerializer.Serialize(
            ManualLaunchers().Append(path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()));
        Select(install);
        return install;
    }

    /// <summary>
    /// Re-runs full detection so that a root which has since vanished cannot be saved as active.
    /// </summary>
    public static void Select(GameLoopInstallation install)
    {
        if (!DetectAll().Any(i => i.Root.Equals(install.Root, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Selected GameLoop installation is no longer available.");
        Directory.CreateDirectory(WindowsHost.StateDir);
        File.WriteAllText(ActiveInstallationPath, install.Root);
    }

    /// <summary>
    /// Any exception, including a reparse-point rejection, returns null, so DetectAll silently
    /// skips that launcher.
    /// </summary>
    static GameLoopInstallation? FromLauncher(string launcher)
    {
        // The helper returns "Unavailable" when the file is missing and "Unknown" when it has no
        // file version.
        string version(string path) => File.Exists(path)
            ? FileVersionInfo.GetVersionInfo(path).FileVersion ?? "Unknown" : "Unavailable";
        try
        {
            WindowsHost.EnsureNoReparse(launcher);
            var root = InstallRootOf(launcher);
            WindowsHost.EnsureNoReparse(root);
            // TGB exposes either AndroidEmulatorEx.exe or AndroidEmulator.exe;
            // GameLoop Global exposes AndroidEmulatorEn.exe.  Accept every
            // officially supported emulator name without guessing elsewhere.
            var emu = Path.Combine(root, "ui", "AndroidEmulatorEx.exe");
            if (!File.Exists(emu)) emu = Path.Combine(root, "ui", "AndroidEmulator.exe");
            if (!File.Exists(emu)) emu = Path.Combine(root, "ui", "AndroidEmulatorEn.exe");
            if (!File.Exists(emu)) return null;
            WindowsHost.EnsureNoReparse(emu);
            // The edition is TGB when the product name carries either TGB marker. Otherwise a
            // GameLoop name or the presence of AndroidEmulatorEn.exe means Global, and anything
            // else falls back to TGB.
            var name = FileVersionInfo.GetVersionInfo(launcher).ProductName ?? "";
            var edition = name.Contains("腾讯手游助手", StringComparison.Ordinal) ||
                name.Contains("TGB", StringComparison.OrdinalIgnoreCase) ? "TGB Chinese" :
                name.Contains("GameLoop", StringComparison.OrdinalIgnoreCase) ||
                File.Exists(Path.Combine(root, "ui", "AndroidEmulatorEn.exe")) ? "GameLoop Global" :
                "TGB Chinese";
            // The reported Android architecture is computed at detection time from the VM folders
            // under root.
            return new(root, launcher, emu, edition,
                version(launcher), version(emu), InstalledAndroidArchitecture(root));
        }
        catch { return null; }
    }

    public static string InstallRootOf(string launcher)
    {
        // Modern TGB puts the launcher in an AppMarket subfolder.  Handle that
        // real layout without requiring a manual selection.
        var folder = Path.GetDirectoryName(launcher)
            ?? throw new IOException("GameLoop install folder unavailable.");
        var name = Path.GetFileName(folder);
        if (!name.Equals("AppMarket", StringComparison.OrdinalIgnoreCase) &&
            !name.Equals("ui", StringComparison.OrdinalIgnoreCase)) return folder;
        // A folder with no parent, such as a drive root, is returned unchanged.
        return Directory.GetParent(folder)?.FullName ?? folder;
    }

    /// <summary>
    /// Reads the PE header. It checks the DOS "MZ" magic, follows the e_lfanew pointer at 0x3C,
    /// checks the "PE\0\0" signature and then maps the machine field.
    /// </summary>
    public static string PeArchitecture(string path)
    {
        try
        {
            // ReadWrite sharing lets this read an executable that is currently running or being
            // written.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new BinaryReader(stream);
            if (reader.ReadUInt16() != 0x5A4D) return "Unknown";
            stream.Position = 0x3C;
            var offset = reader.ReadInt32();
            // The offset must lie past the 64-byte DOS header and leave room for the 4-byte
            // signature and 2-byte machine field.
            if (offset < 64 || offset > stream.Length - 6) return "Unknown";
            stream.Position = offset;
            if (reader.ReadUInt32() != 0x00004550) return "Unknown";
            return reader.ReadUInt16() switch
            {
                0x014C => "32-bit",
                0x8664 => "64-bit",
                0xAA64 => "ARM64",
                _ => "Unknown"
            };
        }
        catch { return "Unknown"; }
    }

    /// Android ABI declared by per-VM virtual-disk metadata.
    public static string InstalledAndroidArchitecture(string root)
    {
        try
        {
            // An exception in any single folder, such as malformed JSON or a missing property,
            // aborts the whole scan and returns "Unknown".
            var detected = Directory.GetDirectories(root, "AOW_Rootfs_*")
                .Select(folder =>
                {
                    WindowsHost.EnsureNoReparse(folder);
                    var file = Path.Combine(folder, "comp_ver.conf");
                    if (!File.Exists(file))
                    {
                        // Without comp_ver.conf, only a verified cache entry for
                        // this VM's unchanged rootfs.bin is accepted.
                        return int.TryParse(Path.GetFileName(folder)[11..], out var vmId)
                            ? CachedTgbArchitecture(root, vmId) : "Unknown";
                    }
                    WindowsHost.EnsureNoReparse(file);
                    // Config files over 16 KiB are not parsed.
                    if (new FileInfo(file).Length > 16 * 1024) return "Unknown";
                    using var json = JsonDocument.Parse(File.ReadAllText(file));
                    var ui = json.RootElement.GetProperty("ui").GetProperty("comp_ver").GetString();
                    var rootfs = json.RootElement.GetProperty("rootfs").GetProperty("comp_ver").GetString();
                    // The ui and rootfs components must declare the same ABI; a mismatch such as
                    // x64 with x86 counts as unknown.
                    if (!string.Equals(ui, rootfs, StringComparison.OrdinalIgnoreCase)) return "Unknown";
                    return ui?.ToLowerInvariant() switch
                    {
                        "x64" => "64-bit",
                        "x86" or "x32" => "32-bit",
                        _ => "Unknown"
                    };
                })
                .Where(v => v != "Unknown").Distinct(StringComparer.Ordinal).ToArray();
            if (detected.Length == 1) return detected[0];
            // For example, VM 1 set to x86 and VM 2 set to x64 give "32-bit + 64-bit".
            return detected.Contains("32-bit") && detected.Contains("64-bit")
                ? "32-bit + 64-bit" : "Unknown";
        }
        catch { return "Unknown"; }
    }

    /// <summary>
    /// A .lnk file resolves to its target, an .exe file is returned as is, and every other
    /// extension is rejected.
    /// </summary>
    static string TargetOf(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException(
            "Selected launch file is missing.", path);
        if (Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            return DesktopTools.ShortcutTarget(path) ??
                throw new IOException("Windows shortcut target unavailable.");
        }
        if (!Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Select a GameLoop executable or working Windows shortcut.");
        return path;
    }

    static void Validate(string path, GameLoopInstallation install)
    {
        var target = Path.GetFullPath(TargetOf(path));
        WindowsHost.EnsureNoReparse(target);
        // The trailing separator makes the prefix test exact, so root C:\Game does not accept
        // C:\GameX\a.exe.
        var installRoot = Path.GetFullPath(install.Root).TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        // Both the resolved target and its extension are checked, so a shortcut pointing outside
        // the root or to a non-exe fails.
        if (!target.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase) ||
            !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose a working GameLoop executable or shortcut inside the detected installation.");
    }

    /// <summary>
    /// Returns null for any failure, including a saved selection for a different root or a target
    /// that no longer validates.
    /// </summary>
    public static GameLoopLaunchSelection? Read(GameLoopInstallation install)
    {
        try
        {
            if (!File.Exists(SelectionPath)) return null;
            // The saved selection is revalidated on every read, so a stale file never yields a
            // path outside the current root.
            var selected = JsonSerializer.Deserialize<GameLoopLaunchSelection>(
                File.ReadAllText(SelectionPath));
            if (selected == null || !selected.Root.Equals(
                install.Root, StringComparison.OrdinalIgnoreCase)) return null;
            Validate(selected.Path, install);
            return selected;
        }
        catch { return null; }
    }

    public static GameLoopLaunchSelection Save(string path, GameLoopInstallation install)
    {
        // The path is made absolute before it is validated and stored, so a later read does not
        // depend on the current directory.
        path = Path.GetFullPath(path);
        Validate(path, install);
        var selected = new GameLoopLaunchSelection(path, install.Root);
        Directory.CreateDirectory(WindowsHost.StateDir);
        var tempPath = SelectionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, JsonSerializer.Serialize(selected));
            File.Move(tempPath, SelectionPath, true);
        }
        finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
        return selected;
    }

    /// <summary>The launch location already saved for this installation (chooser's "Shortcut location").</summary>
    public static GameLoopLaunchSelection KeptShortcutSelection(GameLoopInstallation install) =>
        Read(install) ?? throw new IOException("No working shortcut or executable is saved for this installation. Select its .exe.");

    /// <summary>A user-picked executable, validated and saved. The selection record has no field for source.</summary>
    public static GameLoopLaunchSelection ManualSelection(GameLoopInstallation install, string path, string source) =>
        Save(path, install);

    /// <summary>
    /// Global editions always launch their detected AppMarket.exe with no arguments.
    /// </summary>
    public static (GameLoopLaunchSelection Selection, string Arguments) GlobalLaunch(
        GameLoopInstallation install)
    {
        if (install.Edition != "GameLoop Global")
            throw new IOException("AppMarket launch is available only for detected Global GameLoop.");
        var selected = new GameLoopLaunchSelection(install.Launcher, install.Root);
        Validate(selected.Path, install);
        if (!Path.GetFileName(selected.Path).Equals("AppMarket.exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("The selected Global installation has no AppMarket.exe launcher.");
        return (selected, "");
    }

    /// <summary>
    /// Lists VMs in ascending id order. A folder that throws, or has a non-numeric or non-positive
    /// suffix, is skipped rather than failing the list.
    /// </summary>
    public static GameLoopEngineChoice[] TgbEngines(GameLoopInstallation install)
    {
        var engines = new List<GameLoopEngineChoice>();
        foreach (var folder in Directory.GetDirectories(
            install.Root, "AOW_Rootfs_*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                WindowsHost.EnsureNoReparse(folder);
                if (!int.TryParse(Path.GetFileName(folder)[11..], out var vmId) || vmId <= 0) continue;
                var architecture = "Unknown";
                var file = Path.Combine(folder, "comp_ver.conf");
                if (File.Exists(file))
                {
                    WindowsHost.EnsureNoReparse(file);
                    using var json = JsonDocument.Parse(File.ReadAllText(file));
                    var ui = json.RootElement.GetProperty("ui").GetProperty("comp_ver").GetString();
                    var rootfs = json.RootElement.GetProperty("rootfs").GetProperty("comp_ver").GetString();
                    architecture = string.Equals(ui, rootfs, StringComparison.OrdinalIgnoreCase) ?
                        ui?.ToLowerInvariant() switch {
                            "x64" => "64-bit", "x86" or "x32" => "32-bit", _ => "Unknown" } : "Unknown";
                }
                // The cache is consulted only when comp_ver.conf is absent; a present but
                // unrecognized config stays "Unknown".
                if (architecture == "Unknown" && !File.Exists(file))
                    architecture = CachedTgbArchitecture(install.Root, vmId);
                engines.Add(new GameLoopEngineChoice(vmId, architecture));
            }
            catch { }
        }
        return engines.OrderBy(c => c.VmId).ToArray();
    }

    /// <summary>
    /// With no saved id the value stays 0, which matches no engine because engine ids are positive.
    /// A single installed engine is then chosen automatically.
    /// </summary>
    public static GameLoopEngineChoice? SelectedTgbEngine(GameLoopInstallation install)
    {
        var available = TgbEngines(install);
        var saved = 0;
        try
        {
            // The empty if body exists only so TryGetValue can write into saved.
            if (JsonSerializer.Deserialize<Dictionary<string, int>>(
                File.ReadAllText(TgbEnginePath))?.TryGetValue(install.Root, out saved) == true) { }
        }
        catch { }
        var selected = available.FirstOrDefault(c => c.VmId == saved);
        if (selected == null && available.Length == 1) selected = available[0];
        return selected;
    }

    public static void SelectTgbEngine(GameLoopInstallation install, GameLoopEngineChoice choice)
    {
        // The choice must be one of the engines listed right now, and Global installs have no
        // engine choice.
        if (install.Edition == "GameLoop Global" ||
            !TgbEngines(install).Contains(choice)) throw new IOException(
            "Choose an installed TGB Android engine.");
        Dictionary<string, int> saved;
        try { saved = JsonSerializer.Deserialize<Dictionary<string, int>>(
            File.ReadAllText(TgbEnginePath)) ??
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); }
        catch { saved = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); }
        // The new choice overwrites any earlier one for this root while leaving other roots'
        // choices in place.
        saved[install.Root] = choice.VmId;
        Directory.CreateDirectory(WindowsHost.StateDir);
        File.WriteAllText(TgbEnginePath, JsonSerializer.Serialize(saved));
    }

    /// <summary>
    /// For example, selected VM 2 gives ui\AndroidEmulatorEn.exe with arguments "-vm 2".
    /// </summary>
    public static (GameLoopLaunchSelection Selection, string Arguments) TgbLaunch(
        GameLoopInstallation install)
    {
        if (install.Edition == "GameLoop Global")
            throw new IOException("Direct Android emulator launch is available only for TGB.");
        // Fails when no engine is saved and more than one is installed, since SelectedTgbEngine
        // then returns null.
        var engine = SelectedTgbEngine(install) ?? throw new IOException(
            "Choose the TGB 32-bit or 64-bit Android engine first.");
        var emulator = Path.Combine(install.Root, "ui", "AndroidEmulatorEn.exe");
        WindowsHost.EnsureNoReparse(emulator);
        if (!File.Exists(emulator)) throw new IOException(
            "This TGB installation has no ui\\AndroidEmulatorEn.exe.");
        var selected = new GameLoopLaunchSelection(emulator, install.Root);
        Validate(selected.Path, install);
        return (selected, "-vm " + engine.VmId);
    }

    /// <summary>
    /// The target and arguments are always recomputed from the edition, replacing the passed
    /// selection.
    /// </summary>
    public static void Start(GameLoopLaunchSelection selected, GameLoopInstallation install)
    {
        var arguments = "";
        (selected, arguments) = install.Edition ==
            "GameLoop Global" ? GlobalLaunch(install) : TgbLaunch(install);
        Validate(selected.Path, install);
        // When an emulator window for this root already exists, it is focused instead of starting
        // a second instance.
        if (GameLoopRuntime.Capture(install.Root, true).WindowPid != null)
        {
            DesktopTools.FocusEmulator(install.Root);
            return;
        }
        // The working directory is the executable's own folder, resolving through a shortcut if
        // the path is one.
        var startInfo = new ProcessStartInfo(selected.Path)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(TargetOf(selected.Path))!,
            Arguments = arguments
        };
        using var process = Process.Start(startInfo) ??
            throw new IOException("Windows did not start the GameLoop emulator.");
    }

    /// <summary>
    /// True only when the shortcut and its receipt both exist, the receipt names the current
    /// desktop path, and the stored SHA-256 still matches, so any edit to the .lnk ends ownership.
    /// </summary>
    public static bool OwnedShortcut()
    {
        try
        {
            if (!File.Exists(DesktopShortcutPath) || !File.Exists(ShortcutReceiptPath)) return false;
            var receipt = JsonSerializer.Deserialize<GameLoopShortcutReceipt>(
                File.ReadAllText(ShortcutReceiptPath));
            return receipt?.Path == DesktopShortcutPath &&
                receipt.Sha256.Equals(WindowsHost.Hash(DesktopShortcutPath),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Refuses to overwrite any existing shortcut with this name, owned or not, so the user must
    /// remove it first.
    /// </summary>
    public static void CreateDesktopShortcut(GameLoopLaunchSelection selected,
        GameLoopInstallation install)
    {
        var arguments = "";
        (selected, arguments) = install.Edition ==
            "GameLoop Global" ? GlobalLaunch(install) : TgbLaunch(install);
        Validate(selected.Path, install);
        if (File.Exists(DesktopShortcutPath))
        {
            if (OwnedShortcut()) throw new IOException(
                "The GameLoop shortcut already exists. Remove it first to replace its launch location.");
            throw new IOException("A desktop shortcut with this name already exists and is not owned by GameloopFix.");
        }
        var target = TargetOf(selected.Path);
        var workingDirectory = Path.GetDirectoryName(target)!;
        // When the launch path is itself a shortcut, its arguments and non-blank working directory
        // replace the computed ones.
        if (selected.Path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell") ??
                throw new IOException("Windows shortcut service unavailable.");
            var sourceShell = Activator.CreateInstance(shellType) ??
                throw new IOException("Windows shortcut service unavailable.");
            dynamic source = sourceShell;
            dynamic sourceLink = source.CreateShortcut(selected.Path);
            try
            {
                arguments = (string)sourceLink.Arguments;
                var sourceDirectory = (string)sourceLink.WorkingDirectory;
                if (!string.IsNullOrWhiteSpace(sourceDirectory))
                    workingDirectory = sourceDirectory;
            }
            finally
            {
                // Releasing the COM objects in finally frees the shell objects even when reading a
                // property throws.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sourceLink);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sourceShell);
            }
        }
        var shellRuntimeType = Type.GetTypeFromProgID("WScript.Shell") ??
            throw new IOException("Windows shortcut service unavailable.");
        var shellInstance = Activator.CreateInstance(shellRuntimeType) ??
            throw new IOException("Windows shortcut service unavailable.");
        dynamic shell = shellInstance;
        dynamic link = shell.CreateShortcut(DesktopShortcutPath);
        try
        {
            link.TargetPath = target;
            link.Arguments = arguments;
            link.WorkingDirectory = workingDirectory;
            link.Description = "Launch GameLoop · GameloopFix by Alex Doe";
            link.Save();
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shellInstance);
        }
        // The receipt is hashed from the saved file, so OwnedShortcut recognizes this exact
        // shortcut.
        Directory.CreateDirectory(WindowsHost.StateDir);
        try
        {
            File.WriteAllText(ShortcutReceiptPath, JsonSerializer.Serialize(new GameLoopShortcutReceipt(
                DesktopShortcutPath, WindowsHost.Hash(DesktopShortcutPath))));
        }
        catch
        {
            // If the receipt cannot be written, the new shortcut is deleted before rethrowing, so
            // no unowned shortcut is left on the desktop.
            if (File.Exists(DesktopShortcutPath)) File.Delete(DesktopShortcutPath);
            throw;
        }
    }

    /// <summary>
    /// Deletes only a shortcut that OwnedShortcut still recognizes, then removes its receipt.
    /// </summary>
    public static void RemoveDesktopShortcut()
    {
        if (!OwnedShortcut()) throw new IOException(
            "No unchanged GameloopFix-owned GameLoop shortcut was found.");
        File.Delete(DesktopShortcutPath);
        File.Delete(ShortcutReceiptPath);
    }

    public static string GuestArchitecture()
    {
        var runtime = GameLoopConnection.Connect(false);
        // Any non-empty 64-bit ABI list means 64-bit; otherwise a non-empty 32-bit list means
        // 32-bit.
        var abi64 = GameLoopConnection.Shell(runtime.Adb, runtime.Serial,
            ["getprop", "ro.product.cpu.abilist64"]).Trim();
        var abi32 = GameLoopConnection.Shell(runtime.Adb, runtime.Serial,
            ["getprop", "ro.product.cpu.abilist32"]).Trim();
        var architecture = abi64.Length > 0 ? "64-bit" : abi32.Length > 0 ? "32-bit" : "Unknown";
        // Cache it only when the selected install has one unambiguous running
        // instance and a selected TGB engine.
        if (architecture != "Unknown")
        {
            try
            {
                var selected = Detect();
                // The result is written to the cache only when the active install is TGB, matches
                // the connected root, is the single installation with a running window, and has a
                // selected engine. Any failure here is swallowed so the query still returns.
                if (selected.Edition != "GameLoop Global" &&
                    selected.Root.Equals(runtime.Root, StringComparison.OrdinalIgnoreCase) &&
                    DetectAll().Count(i => GameLoopRuntime.Capture(i.Root, true).WindowPid != null) == 1 &&
                    SelectedTgbEngine(selected) is { } selectedEngine)
                {
                    RememberVerifiedTgbArchitecture(
                        selected.Root, selectedEngine.VmId, architecture);
                }
            }
            catch { }
        }
        // For example, both lists present give "64-bit ABI available · 32-bit too", and only a
        // 32-bit list gives "32-bit Android ABI".
        return abi64.Length > 0 ? "64-bit ABI available" + (abi32.Length > 0 ? " · 32-bit too" : "") :
            abi32.Length > 0 ? "32-bit Android ABI" : "Unknown";
    }
}
