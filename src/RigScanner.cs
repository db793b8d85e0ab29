/*
 * Builds a text inventory of the Windows machine as titled sections of display lines. Scan starts
 * one delegate per section on the thread pool and awaits them together, so the returned array
 * follows the order of the delegates, not the order they finish in. Most sections go through
 * Query, which runs a WMI SELECT and formats each object with a lambda; V, N, Size and State turn
 * missing or odd property values into "Unknown". Other sections merge several queries or read the
 * registry, native display and firmware calls, or an external nvidia-smi process. Failures become
 * text lines; cancellation is the exception.
 */
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace GameloopFix;

/// <summary>
/// One titled group of My Rig lines; a record so the page can swap lines with `with`.
/// </summary>
public sealed record RigSection(string Name, string[] Lines);

/// <summary>
/// Every member is static and nothing is cached, so each Scan call queries the machine again.
/// </summary>
public static class RigScanner
{
    /// <summary>
    /// Mirrors the native display-mode structure field for field. Field order and the 32-character
    /// inline strings must stay as they are, or Width, Height and Frequency would be read from the
    /// wrong offsets.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct DevMode
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields; public int PositionX, PositionY;
        public uint Orientation, FixedOutput; public short Color, Duplex, YResolution, TTOption, Collate;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels; public uint Bits, Width, Height, Flags, Frequency, ICMMethod, ICMIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string name, int mode, ref DevMode result);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool GetFirmwareType(out uint type);
    /// <summary>
    /// Reading a property the object lacks throws, and a null value is possible, so both become
    /// "Unknown". Arrays are joined, so {1, 2} becomes "1 · 2".
    /// </summary>
    private static string V(ManagementBaseObject obj, string name) { try { var a = obj[name]; if (a is null) return "Unknown"; if (a is System.Array arr) return string.Join(" · ", arr.Cast<object>()); return a.ToString() ?? "Unknown"; } catch { return "Unknown"; } }
    /// <summary>
    /// Gives null when the property is absent, null or not convertible to a number, so callers can
    /// pattern-match on the result.
    /// </summary>
    private static double? N(ManagementBaseObject obj, string name) { try { return obj[name] is { } v ? Convert.ToDouble(v) : null; } catch { return null; } }
    /// <summary>
    /// Divides by 2^30 and keeps one decimal, so 17179869184 becomes "16.0 GB". Null, zero or
    /// negative input becomes "Unknown".
    /// </summary>
    private static string Size(double? bytes) => bytes is > 0 and var b ? $"{b / 1_073_741_824:F1} GB" : "Unknown";
    /// <summary>
    /// Only a real bool is mapped, so a missing value shows as Unknown rather than Disabled.
    /// </summary>
    private static string State(object? value) => value is bool b ? (b ? "Enabled" : "Disabled") : "Unknown";
    /// <summary>
    /// Maps five SMBIOS memory-type codes; every other code, and null, gives "Type unknown".
    /// </summary>
    private static string MemoryType(double? code) => code is 24 ? "DDR3" : code is 26 ? "DDR4" : code is 34 ? "DDR5" : code is 30 ? "LPDDR4" : code is 35 ? "LPDDR5" : "Type unknown";
    /// <summary>
    /// Native result 2 is UEFI and 1 is legacy BIOS. A false return, any other value or a throwing
    /// call all give "Unknown".
    /// </summary>
    private static string Firmware() { try { return GetFirmwareType(out var type) ? type is 2 ? "UEFI" : type is 1 ? "Legacy BIOS" : "Unknown" : "Unknown"; } catch { return "Unknown"; } }
    /// <summary>
    /// Builds "SELECT * FROM cls" and appends " WHERE filter" only when a filter is given. Each
    /// object is disposed right after formatting, and the loop stops at 64 lines. No results give a
    /// placeholder line. Any exception, such as a bad namespace, a timeout or a throwing formatter,
    /// gives one "Unavailable: message" line under the same title.
    /// </summary>
    private static RigSection Query(string title, string cls, Func<ManagementBaseObject, string> format, string scope = @"root\cimv2", string filter = "") { try { using var search = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery($"SELECT * FROM {cls}{(filter.Length > 0 ? " WHERE " + filter : "")}"), new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(8), ReturnImmediately = false }); using var objects = search.Get(); var lines = new List<string>(); foreach (var o in objects) { using (o) lines.Add(format(o)); if (lines.Count == 64) break; } return new RigSection(title, lines.Count > 0 ? lines.ToArray() : ["Unknown / no exposed devices"]); } catch (Exception ex) { return new(title, ["Unavailable: " + ex.Message]); } }
    /// <summary>
    /// Cancellation is checked only before a delegate starts; it then throws outside the inner try
    /// and faults WhenAll. Other delegate exceptions become a section titled "Unavailable". The
    /// slot capacity value is treated as kilobytes: 67108864 × 1024 bytes gives "64.0 GB", and
    /// MaxCapacity is used only when MaxCapacityEx is absent or not positive. Link speed divides
    /// bits per second by 10^6, so 1000000000 gives "1000 Mbps". Uptime comes from
    /// Environment.TickCount64, not from WMI, and prints like "3d 04h 12m".
    /// </summary>
    public static async Task<RigSection[]> Scan(CancellationToken cancel) => await Task.WhenAll(new Func<RigSection>[] {
    () => Query("CPU", "Win32_Processor", o => $"{V(o,"Name")}\nPhysical cores: {V(o,"NumberOfCores")}  ·  Logical threads: {V(o,"NumberOfLogicalProcessors")}\nMaximum reported clock: {V(o,"MaxClockSpeed")} MHz  ·  L2 cache: {V(o,"L2CacheSize")} KiB  ·  L3 cache: {V(o,"L3CacheSize")} KiB\nFirmware virtualization: {State(o["VirtualizationFirmwareEnabled"])}  ·  Virtualization extensions: {(o["VMMonitorModeExtensions"] is true ? "Reported" : "Not reported / Unknown under a hypervisor")}"),
    () => Query("GPU adapters", "Win32_VideoController", o => $"{V(o,"Name")}\nDriver: {V(o,"DriverVersion")}\nVRAM: use the dedicated-memory reading below; WMI's 32-bit VRAM value is not reliable for modern GPUs"),
    () => Query("Memory modules", "Win32_PhysicalMemory", o => $"Slot {V(o,"DeviceLocator")}  ·  Bank {V(o,"BankLabel")}  ·  {Size(N(o,"Capacity"))}  ·  {MemoryType(N(o,"SMBIOSMemoryType"))}\nConfigured data rate: {V(o,"ConfiguredClockSpeed")} MT/s  ·  Rated data rate: {V(o,"Speed")} MT/s\n{V(o,"Manufacturer")}  ·  Part: {V(o,"PartNumber").Trim()}"),
    () => Query("Memory slots", "Win32_PhysicalMemoryArray", o => "Slots exposed by firmware: " + V(o,"MemoryDevices") + "  ·  Maximum capacity (firmware): " + (N(o,"MaxCapacityEx") is > 0 and var e ? Size(e * 1024) : N(o,"MaxCapacity") is { } linear ? Size(linear * 1024) : "Unknown")),
    () => Query("Motherboard", "Win32_BaseBoard", o => $"{V(o,"Manufacturer")}  ·  {V(o,"Product")}\nRevision: {V(o,"Version")}"),
    () => Query("BIOS", "Win32_BIOS", o => $"{V(o,"Manufacturer")}  ·  {V(o,"SMBIOSBIOSVersion")}\nRelease date: {BiosDate(V(o,"ReleaseDate"))}"),
    () => Query("Storage devices", "Win32_DiskDrive", o => $"{V(o,"Model")}  ·  {Size(N(o,"Size"))}\nWindows interface: {V(o,"InterfaceType")}  ·  Media: {V(o,"MediaType")}"),
    () => Query("Volumes", "Win32_LogicalDisk", o => $"{V(o,"DeviceID")}  ·  {V(o,"FileSystem")}\nCapacity {Size(N(o,"Size"))}  ·  Free {Size(N(o,"FreeSpace"))}"),
    () => Query("Windows", "Win32_OperatingSystem", o => $"{V(o,"Caption")}  ·  {V(o,"OSArchitecture")}\nVersion {V(o,"Version")}  ·  Build {V(o,"BuildNumber")}\nUptime {TimeSpan.FromMilliseconds(Environment.TickCount64):d\\d\\ hh\\h\\ mm\\m}"),
    () => Query("Virtualization runtime", "Win32_ComputerSystem", o => "Windows hypervisor active: " + State(o["HypervisorPresent"])),
    () => Query("Network adapters", "Win32_NetworkAdapter", o => $"{V(o,"Name")}\nPhysical adapter: {State(o["PhysicalAdapter"])}  ·  Enabled: {State(o["NetEnabled"])}\nReported link speed: {(N(o,"Speed") is > 0 and var s ? $"{s / 1_000_000:F0} Mbps" : "Unknown")}"),
    () => Query("Audio devices", "Win32_SoundDevice", o => V(o,"Name") + "  ·  Status: " + V(o,"Status")),
    () => Query("USB devices", "Win32_PnPEntity", o => $"{V(o,"Name")}  ·  Maker: {V(o,"Manufacturer")}  ·  Status: {V(o,"Status")}", filter: "PNPClass = 'USB'"),
    () => InputDevices(), () => Security(), () => Displays(), () => DedicatedMemory(), () => new RigSection("Power", ["Active power plan: " + WindowsHost.Power()])
}.Select(f => Task.Run(() => { cancel.ThrowIfCancellationRequested(); try { return f(); } catch (Exception ex) { return new RigSection("Unavailable", [ex.Message]); } }, cancel)));
    /// <summary>
    /// Parses the WMI datetime string. Anything unparsable, including the "Unknown" that V returns,
    /// gives "Unknown".
    /// </summary>
    private static string BiosDate(string raw) { try { return ManagementDateTimeConverter.ToDateTime(raw).ToString("yyyy-MM-dd"); } catch { return "Unknown"; } }
    /// <summary>
    /// Only an integer registry value of 1 or 0 maps to Enabled or Disabled; a missing key or value
    /// leaves "Unknown". The TPM class lives in its own WMI namespace. Every TPM line, including
    /// placeholder and error lines, gets the "TPM: " prefix before the fixed closing note.
    /// </summary>
    private static RigSection Security() { string tpm = "Unknown"; try { using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"); tpm = key?.GetValue("UEFISecureBootEnabled") is int b ? b is 1 ? "Enabled" : b is 0 ? "Disabled" : "Unknown" : "Unknown"; } catch { } var t = Query("TPM", @"Win32_Tpm", o => "Spec version: " + V(o,"SpecVersion") + "  ·  Enabled: " + State(o["IsEnabled_InitialValue"]), @"root\CIMV2\Security\MicrosoftTpm"); return new RigSection("Security & firmware", [$"Firmware mode: {Firmware()}", $"Secure Boot: {tpm}", .. t.Lines.Select(s => "TPM: " + s), "Unknown is not Disabled. This page does not alter firmware or security settings."]); }
    /// <summary>
    /// Uses the first nvidia-smi path that exists; if neither does, the thrown IOException becomes
    /// the "Unavailable" line. Each CSV line is split at its last comma, so a name with commas
    /// stays whole: "Card, 8192" becomes "Card  ·  8192 MiB dedicated". Trim also removes the
    /// carriage returns left after splitting on '\n'.
    /// </summary>
    private static RigSection DedicatedMemory() { try { var path = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe"), @"C:\Program Files\NVIDIA Corporation\NVSMI\nvidia-smi.exe" }.FirstOrDefault(File.Exists) ?? throw new IOException("No supported NVIDIA memory query installed; other vendors remain unavailable."); var result = WindowsHost.Run(path, ["--query-gpu=name,memory.total", "--format=csv,noheader,nounits"]); return new("Dedicated GPU memory", result.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(s => { int comma = s.LastIndexOf(','); return comma >= 0 ? s[..comma].Trim() + "  ·  " + s[(comma + 1)..].Trim() + " MiB dedicated" : s.Trim(); }).ToArray()); } catch (Exception ex) { return new("Dedicated GPU memory", ["Unavailable: " + ex.Message]); } }
    /// <summary>
    /// Both queries run in turn and their titles are dropped. A failed or empty query still adds
    /// its placeholder line.
    /// </summary>
    private static RigSection InputDevices() { var k = Query("Keyboards", "Win32_Keyboard", o => "Keyboard: " + V(o,"Name") + "  ·  Status: " + V(o,"Status")); var p = Query("Pointing devices", "Win32_PointingDevice", o => "Mouse / pointer: " + V(o,"Name") + "  ·  Status: " + V(o,"Status")); return new("Input devices", k.Lines.Concat(p.Lines).ToArray()); }
    /// <summary>
    /// Size must be set to the marshaled struct size before the call. Mode -1 asks for the current
    /// settings. A frequency of 0 or 1 means the hardware default, so it is shown as unknown.
    /// Monitor identities from root\wmi are appended after the screen lines, not matched to them.
    /// </summary>
    private static RigSection Displays() { var screens = new List<string>(); foreach (var screen in System.Windows.Forms.Screen.AllScreens) { var mode = new DevMode { Size = (ushort)System.Runtime.InteropServices.Marshal.SizeOf<DevMode>() }; var ok = EnumDisplaySettings(screen.DeviceName, -1, ref mode); screens.Add($"{screen.DeviceName}{(screen.Primary ? " · Primary" : "")}\n{(ok ? $"{mode.Width} × {mode.Height}  ·  {(mode.Frequency > 1 ? mode.Frequency + " Hz" : "Refresh rate unknown")}" : "Current mode unavailable")}"); } var monitors = Query("Monitor identities", @"WmiMonitorID", o => Decode(o["UserFriendlyName"]) + " · " + Decode(o["ManufacturerName"]), @"root\wmi"); return new("Attached displays", screens.Concat(monitors.Lines).ToArray()); }
    /// <summary>
    /// These WMI strings arrive as arrays of UTF-16 code units padded with zeros. Every zero is
    /// removed, not only trailing ones. A non-array value gives "Unknown".
    /// </summary>
    private static string Decode(object? data) => data is not ushort[] chars ? "Unknown" : new string(chars.Where(c => c != 0).Select(c => (char)c).ToArray());
}
