/*
 * Stores denial records per identity in a JSON file, noting whether the process was elevated when
 * each was recorded. The Gate lock serializes file access within the process.
 */
using System.IO;
using System.Text.Json;

namespace GameloopFix;

public static class PriorityAccess
{
    internal static string? TestPath;
    private static readonly object Gate = new();
    private static string PathName => TestPath ?? Path.Combine(WindowsHost.StateDir, "priority-access.json");
    private static Dictionary<string, bool> Read()
    {
        // A missing, unreadable or malformed file counts as no records.
        try { return File.Exists(PathName) ? JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(PathName)) ?? [] : []; }
        catch { return []; }
    }
    public static bool Denied(string identity)
    {
        // A denial only counts when it was recorded under the current elevation state.
        lock (Gate) return Read().TryGetValue(identity, out bool elevated) && elevated == WindowsHost.Admin;
    }
    public static void RememberDenied(string identity)
    {
        lock (Gate)
        {
            var denials = Read();
            // Once 128 entries exist, adding a new identity wipes the others first.
            if (denials.Count >= 128 && !denials.ContainsKey(identity)) denials.Clear();
            denials[identity] = WindowsHost.Admin;
            Directory.CreateDirectory(WindowsHost.StateDir);
            // Writing to a temp file and then moving it over the original replaces the file in one
            // step.
            var temp = PathName + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(denials));
            File.Move(temp, PathName, true);
        }
    }
    public static void Recheck() { lock (Gate) if (File.Exists(PathName)) File.Delete(PathName); }
}
