/*
 * Holds the emulator settings chosen in the interface and turns module ids into lists of Change
 * records. Plan builds the "on" changes and PlanOff the Windows-default "off" changes, both
 * journaled under their own module names. Apply and Restore push each change through the shared
 * Journal, backed by backups.json in the state directory. The change guard runs before each
 * journal call, failures are collected instead of thrown, and every outcome is appended to
 * activity.log.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.XPath;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace GameloopFix;

/// <summary>
/// Risk is a small integer level: 0 for the Windows toggles here, 1 for changes to power, emulator
/// files or other processes.
/// </summary>
public record Module(string Id, string Title, string Category, string Description, int Risk);
/// <summary>
/// Maker, Model and Phone are the strings behind a device model choice; Title is the text shown in
/// the combo.
/// </summary>
public record Device(string Title, string Maker, string Model, string Phone)
{
    public override string ToString() => Title;
}
/// <summary>
/// Emulator options edited in the interface. JsonIgnore members record what was loaded and which
/// fields the user changed, and are not serialized.
/// </summary>
public sealed class Settings
{
    public string Target { get; set; } = "";
    /// <summary>
    /// Defaults to four cores, or fewer on a smaller machine; a 2-core machine gets 2.
    /// </summary>
    public int Cpu { get; set; } = Math.Min(4, Environment.ProcessorCount);
    public int Ram { get; set; } = 4096;
    public int Fps { get; set; } = 60;
    public string Resolution { get; set; } = "1920x1080";
    public bool DirectX { get; set; } = true;
    public bool Cache { get; set; } = true;
    /// <summary>
    /// The first entry of Engine.Devices is the default model.
    /// </summary>
    public Device Device { get; set; } = Engine.Devices[0];
    [JsonIgnore] public Device? LoadedDevice { get; internal set; }
    [JsonIgnore] public bool ModelEdited { get; set; }
    public int Dpi { get; set; } = 320;
    public bool ShaderCache { get; set; } = true;
    public bool VSync { get; set; }
    public bool Gles3 { get; set; } = true;
    public bool RenderOptimization { get; set; } = true;
    public bool DedicatedGpu { get; set; } = true;
    public bool AdbDebug { get; set; } = true;
    public bool RootAccess { get; set; }
    public int AntiAliasing { get; set; }
    public int GameDefinition { get; set; }
    /// <summary>
    /// -1 is kept as the default, distinct from the 0 default of the other quality fields.
    /// </summary>
    public int GameGraphicsQuality { get; set; } = -1;
    [JsonIgnore] public string LoadedTarget { get; internal set; } = "";
    [JsonIgnore] public Dictionary<string, ValueState> LoadedValues { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    [JsonIgnore] public HashSet<string> EditedFields { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names are stored case-insensitively, so marking "Fps" and "fps" records one field.
    /// </summary>
    public void MarkEdited(params string[] names) { foreach (var n in names) EditedFields.Add(n); }
    /// <summary>
    /// Copies every property, including the loaded-state ones that JsonIgnore keeps out of
    /// serialization.
    /// </summary>
    public Settings Copy()
    {
        var s = new Settings
        {
            Target = Target, Cpu = Cpu, Ram = Ram, Fps = Fps, Resolution = Resolution, DirectX = DirectX,
            Cache = Cache, Device = Device, LoadedDevice = LoadedDevice, ModelEdited = ModelEdited, Dpi = Dpi,
            ShaderCache = ShaderCache, VSync = VSync, Gles3 = Gles3, RenderOptimization = RenderOptimization,
            DedicatedGpu = DedicatedGpu, AdbDebug = AdbDebug, RootAccess = RootAccess, AntiAliasing = AntiAliasing,
            GameDefinition = GameDefinition, GameGraphicsQuality = GameGraphicsQuality, LoadedTarget = LoadedTarget
        };
        // The dictionary and set are new instances with the same case-insensitive comparers, but
        // the ValueState and Device objects inside are shared.
        foreach (var value in LoadedValues) s.LoadedValues[value.Key] = value.Value;
        foreach (var field in EditedFields) s.EditedFields.Add(field); return s;
    }
}

/// <summary>
/// The optimizer: the modules and premium device models it offers, their plans, and the journal
/// every change goes through. Its journal is StateDir/backups.json, the same file the uninstall
/// preparation restores from.
/// </summary>
public sealed class Engine
{
    /// <summary>
    /// The seven emulator and Windows modules listed here, followed by every module from
    /// SystemTweaks.
    /// </summary>
    public static readonly Module[] Modules =
    [
        new("game-mode", "Windows Game Mode", "Gaming", "Turns on Windows Game Mode so the game's processes get priority for CPU and GPU time.", 0),
        new("power", "High performance power plan", "Power", "Activates the Windows High performance power plan, which keeps the processor from dropping to low clock states.", 1),
        new("resources", "Emulator CPU and RAM", "Emulator", "Saves the CPU core and memory allocation chosen in GameLoop Studio to the emulator's settings.", 1),
        new("graphics", "Emulator graphics", "Graphics", "Saves the renderer, frame rate and resolution chosen in GameLoop Studio to the emulator's settings.", 1),
        new("visual", "Minimize/maximize animation off", "Graphics", "Turns off the Windows minimize and maximize window animation.", 0),
        new("background", "Background app priority", "Gaming", "Lowers the priority of the background applications you pick, so they take less CPU time from the emulator.", 1),
        new("cleanup", "Emulator cache cleanup", "Maintenance", "Moves the emulator's cache and shader cache files into a restorable quarantine.", 1),
        .. SystemTweaks.Modules
    ];
    /// <summary>
    /// Device model choices; index 0 is the Settings default.
    /// </summary>
    public static readonly Device[] Devices =
    [
        new("Xiaomi 22081212C", "XIAOMI", "22081212C", "XIAOMI 22081212C"),
        new("ASUS ROG Phone 8 (ASUS_AI2401)", "ASUS", "ASUS_AI2401", "ASUS ASUS_AI2401"),
        new("ASUS ROG Phone 6 (ASUS_AI2201)", "ASUS", "ASUS_AI2201", "ASUS ASUS_AI2201"),
        new("nubia RedMagic (NX809J)", "nubia", "NX809J", "nubia NX809J"),
        new("Samsung Galaxy S23 Ultra (SM-S918B)", "samsung", "SM-S918B", "samsung SM-S918B"),
        new("Samsung Galaxy S24 Ultra (SM-S928B)", "samsung", "SM-S928B", "samsung SM-S928B"),
        new("OnePlus 11 (CPH2449)", "OnePlus", "CPH2449", "OnePlus CPH2449"),
        new("vivo V2320A", "vivo", "V2320A", "vivo V2320A"),
        new("Black Shark (KTUS-A0)", "blackshark", "KTUS-A0", "blackshark KTUS-A0"),
        new("ASUS ROG Phone 5 (ASUS_I005DA)", "ASUS", "ASUS_I005DA", "ASUS ASUS_I005DA"),
    ];
    /// <summary>
    /// Serializes Log calls from concurrent actions so lines are not interleaved.
    /// </summary>
    readonly object logGate = new();
    public WindowsHost Host { get; } = new();
    public Journal Journal { get; }
    public string LogPath { get; } = Path.Combine(WindowsHost.StateDir, "activity.log");

    /// <summary>
    /// The journal gets the same WindowsHost instance as the engine.
    /// </summary>
    public Engine() => Journal = new(Path.Combine(WindowsHost.StateDir, "backups.json"), Host);

    /// <summary>
    /// Throws ArgumentException for a CPU/RAM pair the emulator cannot run with.
    /// </summary>
    public static void Validate(Settings s)
    {
        // Only the bounds are checked: 1 to 64 cores and at least 1024 MB. For example, 0 cores or
        // 512 MB throws.
        if (s.Cpu is < 1 or > 64) throw new ArgumentException("CPU cores must be between 1 and 64.");
        if (s.Ram < 1024) throw new ArgumentException("Memory must be at least 1024 MB.");
    }

    /// <summary>
    /// Appends a timestamped line. Logging never fails the action that logs.
    /// </summary>
    public void Log(string text)
    {
        // The state directory is recreated on each call, and any I/O error is swallowed so logging
        // cannot fail the caller.
        lock (logGate)
            try { Directory.CreateDirectory(WindowsHost.StateDir); File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine); }
            catch { }
    }

    public List<Change> Plan(string id, Settings s, IEnumerable<ProcessTarget>? picks = null)
    {
        switch (id)
        {
            // Both Game Bar values are set to 1.
            case "game-mode": return GameMode(1);
            case "power": return [new() { Module = id, Kind = "power", Target = "active", Name = "plan", After = WindowsHost.Text(SystemTweaks.HighPerformance) }];
            case "visual": return [new() { Module = id, Kind = "animation", Target = "MinimizeMaximize", After = WindowsAnimation.Desired(false) }];
            // The emulator must be closed before its resource or graphics settings are planned;
            // studio, resolution and model are planned without that check.
            case "resources" or "graphics": WindowsHost.RequireClosedEmulator(); return GameLoopConfig.Plan(id, s);
            case "studio" or "resolution" or "model": return GameLoopConfig.Plan(id, s);
            case "background":
                if (picks is null) throw new ArgumentException("Choose the background applications first.");
                // One BelowNormal priority change per picked process, targeted by its Identity. An
                // empty pick list gives an empty plan.
                return picks.Select(p => new Change { Module = id, Kind = "priority", Target = p.Identity, Name = p.Name, After = WindowsHost.Text("BelowNormal") }).ToList();
            case "cleanup": return Cleanup(false);
        }
        // Ids not handled above fall through to SystemTweaks; anything else throws.
        if (SystemTweaks.Modules.Any(m => m.Id == id)) return SystemTweaks.Plan(id);
        throw new ArgumentException("Unknown or removed optimization module: " + id);
    }

    /// <summary>
    /// The module's reversible off value: the Windows default, journaled under its own module
    /// name so switching the card on again restores the previous value.
    /// </summary>
    public List<Change> PlanOff(string id)
    {
        // The power plan goes back to Balanced and the animation back to enabled; SystemTweaks
        // supplies its own off values.
        List<Change> plan = id switch
        {
            "game-mode" => GameMode(0),
            "power" => [new() { Kind = "power", Target = "active", Name = "plan", After = WindowsHost.Text(SystemTweaks.Balanced) }],
            "visual" => [new() { Kind = "animation", Target = "MinimizeMaximize", After = WindowsAnimation.Desired(true) }],
            _ when SystemTweaks.Modules.Any(m => m.Id == id) => SystemTweaks.Plan(id, true),
            _ => throw new ArgumentException(id + " has no reversible off value.")
        };
        // Relabelling, e.g. "power" to "optimizer-off:power", keeps off changes separate from the
        // module's on changes in the journal.
        foreach (var c in plan) c.Module = "optimizer-off:" + id;
        return plan;
    }

    /// <summary>
    /// Writes both Game Bar values under the 64-bit HKCU key with the same value: 1 for on, 0 for
    /// off.
    /// </summary>
    List<Change> GameMode(int value) => new[] { "AutoGameModeEnabled", "AllowAutoGameMode" }.Select(n => new Change { Module = "game-mode", Target = @"HKCU|64|Software\Microsoft\GameBar", Name = n, After = WindowsHost.Dword(value) }).ToList();

    /// <summary>
    /// Quarantines the detected emulator's cache files; with shaders, only the shader caches.
    /// </summary>
    public List<Change> Cleanup(bool shaders)
    {
        var root = GameLoopCleaner.InstallRoot();
        var plan = GameLoopCleaner.CachePlan(root);
        if (shaders)
        {
            // The separator is appended so a folder such as "ShaderCacheOld" does not match
            // "ShaderCache" by prefix.
            var folders = GameLoopCleaner.CacheRoots(root).Where(r => Path.GetFileName(r) == "ShaderCache").Select(r => r + Path.DirectorySeparatorChar).ToArray();
            plan = plan.Where(c => folders.Any(f => c.Target.StartsWith(f, StringComparison.OrdinalIgnoreCase))).ToList();
        }
        // Shader-only cleanup is journaled under its own module name.
        foreach (var c in plan) c.Module = shaders ? "shader-cleanup" : "cleanup";
        return plan;
    }

    /// <summary>
    /// Applies each change through the journal and carries on past failures; the report ends with
    /// "N failed.". The change guard runs first, so a refusal leaves no recovery entry.
    /// </summary>
    public string Apply(IEnumerable<Change> changes)
    {
        // A change for which Journal.Apply returns false counts as neither applied nor failed and
        // is not logged.
        var lines = new List<string>(); int applied = 0, failed = 0;
        foreach (var c in changes)
            try
            {
                // The guard runs before the journal, so a refused change leaves no journal entry
                // and counts as failed.
                WindowsHost.EnsureChangeAllowed(c);
                if (Journal.Apply(c)) { applied++; Log("APPLY " + c.Module + " / " + c.Name + " = " + StateDisplay.Format(c.After)); }
            }
            catch (Exception ex) { failed++; lines.Add(c.Module + " / " + c.Name + ": " + ex.Message); Log("ERROR APPLY " + c.Module + " / " + c.Name + ": " + ex.Message); }
        // Failure lines come first, then the summary. For example, 3 applies with 1 refusal gives
        // one error line, then "2 applied and verified. 1 failed."
        lines.Add($"{applied} applied and verified. {failed} failed.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Restores newest first and never throws for one entry: callers read each entry's Status.
    /// A priority entry whose process has ended is retired instead.
    /// </summary>
    public string Restore(IEnumerable<Change> changes)
    {
        var lines = new List<string>(); int restored = 0, failed = 0;
        // Changes are undone newest first so stacked changes to one value unwind in order. Entries
        // already restored are skipped, and ToArray fixes the list before any status changes.
        foreach (var c in changes.Reverse().Where(c => c.Status != "restored").ToArray())
            try
            {
                // A priority entry the journal retires because its process has ended counts as
                // restored without passing the guard or being logged.
                if (c.Kind == "priority" && Journal.RetireEndedProcess(c)) { restored++; continue; }
                WindowsHost.EnsureChangeAllowed(c);
                Journal.Restore(c); restored++;
                Log("RESTORE " + c.Module + " / " + c.Name + " = " + StateDisplay.Format(c.Before));
            }
            catch (Exception ex) { failed++; lines.Add(c.Module + " / " + c.Name + ": " + ex.Message); Log("ERROR RESTORE " + c.Module + " / " + c.Name + ": " + ex.Message); }
        lines.Add($"{restored} restored. {failed} failed.");
        return string.Join("\n", lines);
    }
}
