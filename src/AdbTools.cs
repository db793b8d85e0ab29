/*
 * Runs adb only against local emulators and only for four allowlisted Android settings. Target
 * packs the full adb.exe path, the serial and the emulator's boot id into a JSON array string.
 * Read and Write unpack that string through Parts, which re-reads the boot id, so an emulator
 * restart between selection and use stops the operation. Setting values are accepted or sent only
 * when they look like plain decimal numbers.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GameloopFix;
public static class AdbTools
{
    public static bool LocalSerial(string serial)
    {
        if (Regex.IsMatch(serial, "^emulator-[0-9]+$")) return true;
        if (Regex.IsMatch(serial, "^:[0-9]{1,5}$") && int.TryParse(serial[1..], out var port) && port is >= 1 and <= 65535) return true;
        return Regex.IsMatch(serial, @"^(127\.0\.0\.1|localhost):[0-9]{1,5}$") && int.TryParse(serial.Split(':')[1], out var hostPort) && hostPort is >= 1 and <= 65535;
    }
    static void ValidateExe(string path)
    {
        if (!File.Exists(path) || !Path.GetFileName(path).Equals("adb.exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("Select your local adb.exe first.");
    }
    public static string[] Devices(string path)
    {
        ValidateExe(path);
        // Keeps only lines of exactly two tokens whose state is device, so the header line,
        // offline or unauthorized entries and non-local serials are dropped.
        return WindowsHost.Run(path, ["devices"]).Split('\n')
            .Select(line => line.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length == 2 && parts[1] == "device" && LocalSerial(parts[0])).Select(parts => parts[0]).ToArray();
    }
    public static string Target(string path, string serial)
    {
        ValidateExe(path);
        if (!LocalSerial(serial) || !Devices(path).Contains(serial)) throw new IOException("Select a connected local emulator; physical/remote devices are excluded.");
        var boot = WindowsHost.Run(path, ["-s", serial, "shell", "cat", "/proc/sys/kernel/random/boot_id"]).Trim();
        // A boot id that does not parse as a GUID means the shell read failed or returned
        // something else, so no target is produced.
        if (!Guid.TryParse(boot, out _)) throw new IOException("Emulator boot identity is unavailable.");
        return JsonSerializer.Serialize(new[] { Path.GetFullPath(path), serial, boot });
    }
    static string[] Parts(string target)
    {
        var v = JsonSerializer.Deserialize<string[]>(target) ?? throw new IOException("Invalid ADB target.");
        if (v.Length != 3 || !LocalSerial(v[1])) throw new IOException("Invalid local emulator target.");
        ValidateExe(v[0]);
        // Exact comparison with the boot id recorded by Target; any difference means a reboot or a
        // lost connection.
        if (WindowsHost.Run(v[0], ["-s", v[1], "shell", "cat", "/proc/sys/kernel/random/boot_id"]).Trim() != v[2])
            throw new IOException("Emulator restarted or is unavailable. Original backup retained; reconnect and inspect before recovery.");
        return v;
    }
    static string[] Setting(string name)
    {
        var parts = name.Split(':');
        if (parts.Length != 2 || !new[] { "global:window_animation_scale", "global:transition_animation_scale", "global:animator_duration_scale", "system:pointer_speed" }.Contains(name)) throw new IOException("ADB setting is not allowlisted.");
        return parts;
    }
    public static ValueState Read(string target, string name)
    {
        var t = Parts(target); var p = Setting(name);
        var raw = WindowsHost.Run(t[0], ["-s", t[1], "shell", "settings", "get", p[0], p[1]]).Trim();
        // The settings command prints null for an unset key, which is returned as a non-existing
        // value instead of a number.
        if (raw == "null") return new(false, "None", "");
        if (!Regex.IsMatch(raw, @"^-?[0-9]+(\.[0-9]+)?$")) throw new IOException("Unexpected Android setting value; not recording a false success.");
        return WindowsHost.Text(raw);
    }
    public static void Write(string target, string name, ValueState value)
    {
        var t = Parts(target); var p = Setting(name);
        // A non-existing value restores the unset state by deleting the key; otherwise Data holds
        // a JSON string that is re-checked as numeric before it becomes a shell argument.
        if (!value.Exists) WindowsHost.Run(t[0], ["-s", t[1], "shell", "settings", "delete", p[0], p[1]]);
        else
        {
            var text = JsonSerializer.Deserialize<string>(value.Data)!;
            if (!Regex.IsMatch(text, @"^-?[0-9]+(\.[0-9]+)?$")) throw new IOException("Invalid Android numeric setting.");
            WindowsHost.Run(t[0], ["-s", t[1], "shell", "settings", "put", p[0], p[1], text]);
        }
    }
}
