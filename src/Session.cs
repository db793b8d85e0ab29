/*
 * Defines the row type for listed apps and the user's session preferences, which are saved as JSON
 * in the state folder. Load returns defaults when the file is missing, unreadable or invalid. Save
 * writes to a temp file, then replaces the real one.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace GameloopFix;

public record ManagedApp(string Path, string Name, string Identity, long Mb)
{
    /// <summary>
    /// This is the display text for the app list, such as "Chrome · 512 MB".
    /// </summary>
    public override string ToString() => $"{Name} · {Mb} MB";
}

public sealed class SessionPreferences
{
    public bool AutoTrim { get; set; }
    public bool Automatic { get; set; }
    public bool Lightweight { get; set; }
    public string[] CloseApps { get; set; } = [];
    public string[] AllowApps { get; set; } = [];
    public string[] TrimApps { get; set; } = [];
    public int TrimThreshold { get; set; } = 85;
    public int TrimCooldown { get; set; } = 10;
    public string Priority { get; set; } = "AboveNormal";
    public string HardwareProfile { get; set; } = "720p";
    public Dictionary<string, SessionHardwareOptions> HardwareProfiles { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public bool MiniHudEnabled { get; set; }
    public bool GameFpsEnabled { get; set; }
    public int? GameFpsX { get; set; }
    public int? GameFpsY { get; set; }

    public static string FilePath => Path.Combine(WindowsHost.StateDir, "session-preferences.json");

    public static SessionPreferences Load()
    {
        // Any read or parse error falls back to a fresh default instance.
        try
        {
            // Deserialize returns null for a JSON "null" literal, which is why the second fallback
            // is needed.
            var saved = !File.Exists(FilePath)
                ? new SessionPreferences()
                : JsonSerializer.Deserialize<SessionPreferences>(File.ReadAllText(FilePath)) ?? new SessionPreferences();
            // An explicit null for HardwareProfiles in the file would otherwise leave the
            // dictionary null.
            saved.HardwareProfiles ??= new Dictionary<string, SessionHardwareOptions>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(saved.HardwareProfile)) saved.HardwareProfile = "720p";
            return saved;
        }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(WindowsHost.StateDir);
        var temp = FilePath + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, this);
            // Flush(true) pushes the data to disk before the move, so the rename never exposes a
            // partly written file.
            stream.Flush(true);
        }
        // Passing true overwrites an existing preferences file.
        File.Move(temp, FilePath, true);
    }
}

public sealed class SessionHardwareOptions
{
    public int Cpu { get; set; }
    public int Ram { get; set; }
}
