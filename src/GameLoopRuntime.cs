/*
 * Finds the emulator processes installed under a given root and links a window process to its
 * engine child through WMI parent ids. It then collects that engine's descendants into a process
 * set, which ChooseFrame uses to filter frame candidates. Capture caches one snapshot per root for
 * one second, with Gate guarding only the cache fields. The slow Read runs outside the lock, so
 * two callers can both read, and the last one to finish overwrites the cache.
 */
using System.Diagnostics;
using System.IO;
using System.Management;

namespace GameloopFix;

public sealed record GameLoopRuntimeSnapshot(
    int? WindowPid,
    int? EnginePid,
    int[] ProcessIds)
{
    /// <summary>
    /// Both ids must be found; the fallback paths in Read leave EnginePid null, which makes Running
    /// false.
    /// </summary>
    public bool Running => WindowPid is not null && EnginePid is not null;
}

public static class GameLoopRuntime
{
    private static readonly object Gate = new();
    /// <summary>
    /// These cache fields are read and written only while holding Gate.
    /// </summary>
    private static string cachedRoot = "";
    private static DateTime cachedAt;
    private static GameLoopRuntimeSnapshot cached = new(null, null, []);

    public static GameLoopRuntimeSnapshot Capture(string root, bool refresh = false)
    {
        // Normalizing first lets "C:\Games\" and "C:\Games" share one cache entry.
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        lock (Gate)
            if (!refresh && cachedRoot.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                DateTime.UtcNow - cachedAt < TimeSpan.FromSeconds(1))
                return cached;
        var fresh = Read(root);
        lock (Gate) (cachedRoot, cachedAt, cached) = (root, DateTime.UtcNow, fresh);
        return fresh;
    }

    private static GameLoopRuntimeSnapshot Read(string root)
    {
        var windows = new Dictionary<int, DateTime>();
        foreach (var name in new[] { "AndroidEmulatorEn", "AndroidEmulatorEx", "AndroidEmulator" })
            foreach (var process in Process.GetProcessesByName(name))
                using (process)
                    try
                    {
                        var image = WindowsHost.ProcessImage(process);
                        // Appending the separator stops a root of "C:\Games" from matching an
                        // image under "C:\Games2".
                        if (image.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            windows[process.Id] = process.StartTime.ToUniversalTime();
                    }
                    catch { }
        // With no emulator window there is nothing to anchor on, so the snapshot is empty and not
        // Running.
        if (windows.Count == 0) return new(null, null, []);

        var parents = new Dictionary<int, int>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, ParentProcessId, Name FROM Win32_Process WHERE Name='aow_exe.exe'");
            using var results = searcher.Get();
            foreach (ManagementObject item in results)
                using (item)
                    if (item["ProcessId"] is not null && item["ParentProcessId"] is not null)
                        parents[Convert.ToInt32(item["ProcessId"])] = Convert.ToInt32(item["ParentProcessId"]);
        }
        catch
        {
            // If the WMI query fails, the first window id in dictionary order stands in, with no
            // engine, and every window id counts as trusted.
            var first = windows.Keys.First();
            return new(first, null, [.. windows.Keys]);
        }

        var trusted = new HashSet<int>();
        int? windowPid = null, enginePid = null;
        foreach (var (child, parent) in parents)
            if (windows.TryGetValue(parent, out var launched))
                try
                {
                    using var process = Process.GetProcessById(child);
                    // A child that started before its recorded parent cannot really be its child,
                    // because the parent id was reused, so it is skipped.
                    if (process.StartTime.ToUniversalTime() < launched) continue;
                    windowPid = parent; enginePid = child;
                    trusted.Add(parent); trusted.Add(child);
                    // Only the first valid window and engine pair is kept.
                    break;
                }
                catch { continue; }

        if (windowPid is not null)
        {
            // This expands the set until a full pass adds nothing, so chains of any depth are
            // reached. For example, W trusts E, E's child F is added on one pass, and the next
            // pass finds nothing new. Only aow_exe processes appear in parents.
            bool grew;
            do
            {
                grew = false;
                foreach (var (child, parent) in parents)
                    if (!trusted.Contains(child) && trusted.Contains(parent))
                    {
                        trusted.Add(child);
                        grew = true;
                    }
            } while (grew);
        }
        else trusted.UnionWith(windows.Keys);

        // If no pair was found, all window ids were trusted above and EnginePid stays null.
        return new(windowPid ?? windows.Keys.First(), enginePid, [.. trusted]);
    }

    // Pick trusted emulator output, preferring the previously chosen process.
    public static FrameCandidate? ChooseFrame(IReadOnlyList<FrameCandidate> candidates,
        GameLoopRuntimeSnapshot runtime, int? previousPid)
    {
        if (!runtime.Running) return null;
        var trusted = runtime.ProcessIds.ToHashSet();
        var frames = candidates
            .Where(c => trusted.Contains(c.ProcessId) &&
                        WindowsHost.EmulatorNames.Contains(Path.GetFileNameWithoutExtension(c.Application), StringComparer.OrdinalIgnoreCase))
            .ToArray();
        // Staying on the previous process avoids switching sources; otherwise the candidate with
        // the most frames wins, with the latest frame breaking ties.
        return frames.FirstOrDefault(c => c.ProcessId == previousPid) ??
            frames.OrderByDescending(c => c.Frames).ThenByDescending(c => c.LastFrame).FirstOrDefault();
    }
}
