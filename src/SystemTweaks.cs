/*
 * Turns each optimizer card id into journal Change entries and provides the read and write pairs
 * that move a live Windows setting to and from the ValueState those entries carry. Plan only
 * describes the target value; WindowsHost and the journal take the reading, backup and writing.
 * Keyboard repeat uses SystemParametersInfo, service startup types use sc.exe, core parking and
 * plan lookup use powercfg.exe, and the NTFS policy uses fsutil.exe. Each writer checks the backup
 * before applying it, so a bad journal value throws instead of reaching Windows.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GameloopFix;

/// <summary>
/// Minimum unparked cores of a power plan, as AC and DC setting indices (percent).
/// </summary>
public record CoreParking(uint Ac, uint Dc);

/// <summary>
/// The Windows tweaks beside the original optimizer modules. Each one reads and writes a single
/// value through WindowsHost, so the journal backs it up and restores it like any other change.
/// </summary>
public static class SystemTweaks
{
    internal const string HighPerformance = "8c5e7fda-e8bf-4a96-9a85-d6e23a8c635c", Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e", Ultimate = "e9a42b02-d5df-448d-aa00-03f14749eb61";
    const string GameConfig = @"HKCU|64|System\GameConfigStore", GameDvr = @"HKCU|64|Software\Microsoft\Windows\CurrentVersion\GameDVR", GpuPreferences = @"HKCU|64|Software\Microsoft\DirectX\UserGpuPreferences";
    /// <summary>
    /// Each id here needs a matching case in Plan, or Plan throws ArgumentException for that card.
    /// </summary>
    public static readonly Module[] Modules =
    [
        new("recording", "Background recording off", "Graphics", "Turns off Xbox Game Bar background recording and app capture, which keep encoding the screen while a game runs.", 0),
        new("keyboard", "Fastest keyboard repeat", "Input", "Sets the shortest key-repeat delay and the fastest repeat rate, so held movement keys respond at once.", 0),
        new("gpu-preference", "High-performance GPU for the emulator", "Graphics", "Asks Windows to run the detected emulator on the high-performance graphics adapter.", 1),
        new("unpark", "Keep CPU cores unparked", "Power", "Sets the active power plan's minimum unparked cores to 100% on AC and battery, so cores are not parked during play.", 1),
        new("ntfs-access", "No last-access timestamps", "Maintenance", "Stops NTFS from updating last-access times on every file read.", 1),
        new("sysmain", "SysMain service off", "Maintenance", "Disables the SysMain (Superfetch) service, which preloads apps and can cause disk activity during play.", 2),
        new("indexing", "Windows Search indexing off", "Maintenance", "Disables the Windows Search service, which indexes files in the background.", 2),
        new("ultimate", "Ultimate Performance power plan", "Power", "Activates the Ultimate Performance power plan where Windows provides it.", 2),
    ];

    /// <summary>
    /// Overload for the get actions: Windows writes the result into the out value, and SetLastError
    /// lets the parameterless Win32Exception report the failure code.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] static extern bool SystemParametersInfo(uint action, uint parameter, out uint value, uint flags);
    /// <summary>
    /// Overload for the set actions: the new value travels in the parameter argument and the
    /// pointer argument is passed as 0.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] static extern bool SystemParametersInfo(uint action, uint parameter, nint value, uint flags);

    /// <summary>
    /// Switching a card on is the plan with off = false.
    /// </summary>
    public static List<Change> Plan(string id) => Plan(id, false);

    /// <summary>
    /// The "off" plans are the Windows defaults, so switching a card off is journaled and reversible
    /// like switching it on.
    /// </summary>
    internal static List<Change> Plan(string id, bool off) => id switch
    {
        "recording" => [new() { Module = id, Target = GameConfig, Name = "GameDVR_Enabled", After = WindowsHost.Dword(off ? 1 : 0) }, new() { Module = id, Target = GameDvr, Name = "AppCaptureEnabled", After = WindowsHost.Dword(off ? 1 : 0) }],
        "keyboard" => [new() { Module = id, Kind = "keyboard", Target = "user", Name = "repeat", After = Keyboard(off ? new(1, 20) : new(0, 31)) }],
        "gpu-preference" => [new() { Module = id, Target = GpuPreferences, Name = GameLoopLauncher.Detect().Emulator, After = off ? new(false, "None", "") : WindowsHost.Text("GpuPreference=2;") }],
        // 10% is the minimum Windows ships in its default plans.
        "unpark" => [new() { Module = id, Kind = "core-parking", Target = WindowsHost.Power(), Name = "minimum unparked cores", After = Parking(off ? new(10, 10) : new(100, 100)) }],
        "ntfs-access" => [new() { Module = id, Kind = "ntfs-policy", Target = "system", Name = "last-access", After = WindowsHost.Dword(off ? 0 : 1) }],
        "sysmain" => [new() { Module = id, Kind = "service", Target = "SysMain", Name = "startup type", After = WindowsHost.Text(off ? "Automatic" : "Disabled") }],
        "indexing" => [new() { Module = id, Kind = "service", Target = "WSearch", Name = "startup type", After = WindowsHost.Text(off ? "AutomaticDelayed" : "Disabled") }],
        "ultimate" => [new() { Module = id, Kind = "power", Target = "active", Name = "plan", After = WindowsHost.Text(off ? Balanced : Ultimate) }],
        _ => throw new ArgumentException("Unknown module: " + id)
    };

    /// <summary>
    /// The "KeyboardRepeat" and "CoreParking" kinds tag the JSON so WriteKeyboard and WriteParking
    /// can reject a backup of the wrong kind.
    /// </summary>
    static ValueState Keyboard(KeyboardRepeat r) => new(true, "KeyboardRepeat", JsonSerializer.Serialize(r));
    static ValueState Parking(CoreParking p) => new(true, "CoreParking", JsonSerializer.Serialize(p));

    /// <summary>
    /// SPI_GETKEYBOARDDELAY (0..3) and SPI_GETKEYBOARDSPEED (0..31).
    /// </summary>
    public static ValueState ReadKeyboard()
    {
        // Both reads must succeed; either failure throws with the last Win32 error instead of
        // returning half a value.
        if (!SystemParametersInfo(0x16, 0, out uint delay, 0) || !SystemParametersInfo(0x0A, 0, out uint speed, 0)) throw new System.ComponentModel.Win32Exception();
        return Keyboard(new(delay, speed));
    }
    public static void WriteKeyboard(ValueState v)
    {
        if (v.Kind != "KeyboardRepeat") throw new ArgumentException("Invalid keyboard backup.");
        // A "null" JSON payload deserializes to null and is rejected here.
        var r = JsonSerializer.Deserialize<KeyboardRepeat>(v.Data) ?? throw new ArgumentException("Invalid keyboard backup.");
        // The fields are unsigned, so only the upper bounds need checking; they match the read
        // ranges, 0..3 for delay and 0..31 for speed.
        if (r.Delay > 3 || r.Speed > 31) throw new ArgumentException("Keyboard repeat values are out of range.");
        // SPIF_UPDATEINIFILE | SPIF_SENDCHANGE keeps the value after sign-out and tells open apps.
        if (!SystemParametersInfo(0x17, r.Delay, 0, 3) || !SystemParametersInfo(0x0B, r.Speed, 0, 3)) throw new System.ComponentModel.Win32Exception();
    }

    /// <summary>
    /// The service's startup type from "sc qc": Automatic, AutomaticDelayed, Manual or Disabled.
    /// </summary>
    public static ValueState ReadService(string name)
    {
        var output = WindowsHost.Run("sc.exe", "qc", name);
        // Only the first line mentioning START_TYPE is used; output without one throws rather than
        // guessing a startup type.
        var line = output.Split('\n').FirstOrDefault(l => l.Contains("START_TYPE", StringComparison.OrdinalIgnoreCase)) ?? throw new IOException(name + " startup type unavailable.");
        // DELAYED is tested before AUTO_START so that a line carrying both still reads as delayed.
        // Any unmatched type, such as a demand start, becomes Manual.
        return WindowsHost.Text(line.Contains("DELAYED", StringComparison.OrdinalIgnoreCase) ? "AutomaticDelayed" : line.Contains("AUTO_START", StringComparison.OrdinalIgnoreCase) ? "Automatic" : line.Contains("DISABLED", StringComparison.OrdinalIgnoreCase) ? "Disabled" : "Manual");
    }
    public static void WriteService(string name, ValueState v)
    {
        // The check runs before sc.exe, so a non-administrator run fails with a clear message
        // instead of an sc error.
        if (!WindowsHost.Admin) throw new UnauthorizedAccessException("Changing a Windows service requires administrator.");
        // This is the inverse of ReadService's names, so any value ReadService returns can be
        // written back; any other string throws before sc.exe runs.
        var start = JsonSerializer.Deserialize<string>(v.Data) switch { "Automatic" => "auto", "AutomaticDelayed" => "delayed-auto", "Manual" => "demand", "Disabled" => "disabled", _ => throw new ArgumentException("Invalid service startup type.") };
        WindowsHost.Run("sc.exe", "config", name, "start=", start);
    }

    /// <summary>
    /// CPMINCORES of the plan, from its "Current AC/DC Power Setting Index" lines.
    /// </summary>
    public static ValueState ReadParking(string planGuid)
    {
        var output = WindowsHost.Run("powercfg.exe", "/query", planGuid, "SUB_PROCESSOR", "CPMINCORES");
        // The index is parsed as hex; "Current AC Power Setting Index: 0x00000064" gives 100. A
        // missing AC or DC line throws IOException.
        uint Index(string power) => Convert.ToUInt32(Regex.Match(output, "Current " + power + " Power Setting Index: 0x([0-9a-fA-F]+)") is { Success: true } m ? m.Groups[1].Value : throw new IOException("Core parking setting unavailable."), 16);
        return Parking(new(Index("AC"), Index("DC")));
    }
    public static void WriteParking(string planGuid, ValueState v)
    {
        var p = JsonSerializer.Deserialize<CoreParking>(v.Data) ?? throw new ArgumentException("Invalid core parking backup.");
        // The range is checked before any powercfg call, so an invalid backup changes neither the
        // AC nor the DC index.
        if (v.Kind != "CoreParking" || p.Ac > 100 || p.Dc > 100) throw new ArgumentException("Invalid core parking backup.");
        WindowsHost.Run("powercfg.exe", "/setacvalueindex", planGuid, "SUB_PROCESSOR", "CPMINCORES", p.Ac.ToString());
        WindowsHost.Run("powercfg.exe", "/setdcvalueindex", planGuid, "SUB_PROCESSOR", "CPMINCORES", p.Dc.ToString());
        // Index changes reach the running system only when the plan is set active again.
        if (WindowsHost.Power() == planGuid) WindowsHost.Run("powercfg.exe", "/setactive", planGuid);
    }

    public static ValueState ReadNtfs()
    {
        // The first "= digits" in fsutil's output is taken as the policy number.
        var m = Regex.Match(WindowsHost.Run("fsutil.exe", "behavior", "query", "disablelastaccess"), @"=\s*(\d+)");
        // The number is stored as-is, so values other than 0 and 1 are kept in the backup and
        // written back unchanged by WriteNtfs.
        return m.Success ? WindowsHost.Dword(int.Parse(m.Groups[1].Value)) : throw new IOException("NTFS last-access policy unavailable.");
    }
    /// <summary>
    /// The Dword JSON is passed back to fsutil as a decimal argument; ntfs-access turns on with 1
    /// and off with 0.
    /// </summary>
    public static void WriteNtfs(ValueState v) => WindowsHost.Run("fsutil.exe", "behavior", "set", "disablelastaccess", JsonSerializer.Deserialize<int>(v.Data).ToString());

    public static bool HasHighPerformancePlan() => HasPlan(HighPerformance);
    public static bool HasUltimatePerformancePlan() => HasPlan(Ultimate);
    /// <summary>
    /// The GUID match ignores case, and any powercfg failure counts as the plan being absent.
    /// </summary>
    static bool HasPlan(string guid) { try { return WindowsHost.Run("powercfg.exe", "/list").Contains(guid, StringComparison.OrdinalIgnoreCase); } catch { return false; } }
}
