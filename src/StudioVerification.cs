/*
 * Records the GameLoop registry values last applied, queues live changes until the emulator stops,
 * and compares the saved request with what Android reports. Save merges still-present earlier
 * values with new registry changes and writes the request atomically as JSON, which Load reads
 * back. RecheckAfterEmulatorStops replays pending changes through the engine journal once the
 * emulator is down. VerifyRuntime queries Android over adb and, when all observations match,
 * stores a locked snapshot that WasVerified compares with the registry; Save clears that snapshot,
 * so verification has to follow the latest save.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GameloopFix;

/// <summary>
/// Values maps registry value names to the states written for Target; PendingChanges are live
/// changes still to be re-applied once the emulator stops.
/// </summary>
public record StudioRequest(
    System.DateTime Saved, string Target, Dictionary<string, ValueState> Values)
{
    public bool NeedsRestartRecheck { get; init; }
    public Change[] PendingChanges { get; init; } = System.Array.Empty<Change>();
}

public static class StudioVerification
{
    /// <summary>
    /// Guards the verified snapshot, which VerifyRuntime sets and Save clears.
    /// </summary>
    private static readonly object VerificationLock = new();
    private static string verifiedTarget = "";
    private static Dictionary<string, ValueState> verifiedValues = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True only when the snapshot is for this target and each named field both appears in it and
    /// still reads back from the registry as that exact state.
    /// </summary>
    public static bool WasVerified(string target, params string[] fields)
    {
        lock (VerificationLock)
            return verifiedTarget == target && fields.All(n => verifiedValues.TryGetValue(n, out var v) && WindowsHost.RegRead(target, n) == v);
    }

    public static string PathName => System.IO.Path.Combine(WindowsHost.StateDir, "studio-request.json");
    public static void Save(string target, System.Collections.Generic.IEnumerable<Change> changes)
    {
        // Dropping the snapshot first means no earlier verification survives a new save.
        lock (VerificationLock) { verifiedTarget = ""; verifiedValues.Clear(); }
        var old = Load();
        // Preserve only exact changes that are still present.
        var values = old?.Target == target ? old.Values.Where(v => WindowsHost.RegRead(target, v.Key) == v.Value).ToDictionary(v => v.Key, v => v.Value) : new Dictionary<string, ValueState>();
        foreach (var change in changes.Where(c => c.Kind == "registry" && c.Target == target)) values[change.Name] = change.After;
        // Older pending changes carry forward only for the same target and while a recheck is
        // still flagged.
        var pending = old?.Target == target && old.NeedsRestartRecheck ? old.PendingChanges! : System.Array.Empty<Change>();
        // Live changes are queued only while the emulator runs.
        var live = WindowsHost.EmulatorRunning ? changes.Where(WindowsHost.IsLiveStudioChange) : System.Array.Empty<Change>();
        // Grouping by kind, target and name keeps the last entry, so a new live change replaces an
        // older pending one; e.g. pending VMDPI 240 and live VMDPI 320 leave only 320.
        var latest = pending.Concat(live).GroupBy(c => (c.Kind, c.Target, c.Name)).Select(group => group.Last()).ToArray();
        Persist(new(System.DateTime.UtcNow, target, values) { NeedsRestartRecheck = latest.Length > 0, PendingChanges = latest });
    }
    private static void Persist(StudioRequest record)
    {
        // Writing to a temporary file, flushing it to disk and then moving it over the target
        // keeps readers from seeing a half-written request.
        var temp = PathName + ".tmp";
        using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
        { System.Text.Json.JsonSerializer.Serialize(stream, record); stream.Flush(true); }
        System.IO.File.Move(temp, PathName, true);
    }
    /// <summary>
    /// A missing file or any read or parse failure gives null rather than an exception.
    /// </summary>
    public static StudioRequest? Load() { try { return System.IO.File.Exists(PathName) ? System.Text.Json.JsonSerializer.Deserialize<StudioRequest>(System.IO.File.ReadAllText(PathName)) : null; } catch { return null; } }
    public static bool NeedsRestartRecheck => Load()?.NeedsRestartRecheck == true;

    /// <summary>
    /// Returns the number of pending changes re-applied; 0 while the emulator runs or nothing is
    /// pending.
    /// </summary>
    public static int RecheckAfterEmulatorStops(Engine engine)
    {
        if (WindowsHost.EmulatorRunning) return 0;
        var request = Load();
        if (request?.NeedsRestartRecheck != true) return 0;
        int resumed = 0;
        foreach (var change in request.PendingChanges!)
        {
            // This remains defensive even though Save only stores allow-listed
            // Studio rows. A tampered request cannot reach arbitrary Windows paths.
            if (!WindowsHost.IsLiveStudioChange(change)) throw new IOException("A pending Studio setting is not recognized; no further changes were made.");
            var current = engine.Host.Read(change);
            // A value that already equals After is left alone and not counted.
            if (current != change.After)
            {
                // Adopt the applied value as the restore point only when the journal
                // still holds the applied entry and the current value is
                // the one recorded before that exchange.
                var interrupted = engine.Journal.Entries.SingleOrDefault(entry =>
                    entry.Kind == change.Kind && entry.Target == change.Target && entry.Name == change.Name && entry.Status != "restored");
                if (interrupted is not null && interrupted.Status == "applied" && interrupted.After == change.After && current == interrupted.Before)
                    engine.Journal.Restore(interrupted);
                else if (current != change.ExpectedBefore)
                    throw new IOException("A GameLoop setting changed outside GameLoopFix. Pending choices were kept for review.");
                // The new change records the value actually read as its expected before state, so
                // the journal entry matches the current value.
                var after = new Change
                {
                    Module = change.Module, Kind = change.Kind, Target = change.Target, Name = change.Name,
                    ExpectedBefore = current, After = change.After
                };
                WindowsHost.EnsureChangeAllowed(after);
                engine.Journal.Apply(after);
                // Re-reading confirms the write landed before it is counted.
                if (engine.Host.Read(after) != after.After)
                    throw new IOException("A saved GameLoop setting did not verify after the emulator closed.");
                resumed++;
            }
        }
        // Reached only if every pending change succeeded; any exception leaves the request as it
        // was for another attempt.
        Persist(request with { NeedsRestartRecheck = false, PendingChanges = System.Array.Empty<Change>() });
        return resumed;
    }

    /// <summary>
    /// Tolerance is the larger of 512 MB and 10% of the request: for 4096 MB, 3,670,016 kB is 3584
    /// MB, 512 off, and still matches. Zero or negative readings never match.
    /// </summary>
    public static bool MemoryMatches(int requestedMb, long actualKb) =>
        actualKb > 0 && System.Math.Abs(actualKb / 1024.0 - requestedMb) <= System.Math.Max(512, requestedMb * 0.10);

    public static string VerifyRuntime()
    {
        var request = Load() ?? throw new IOException("No saved Studio request to compare yet.");
        var session = GameLoopConnection.Connect(false);
        var lines = new List<string>{"ACTUAL ANDROID RUNTIME · " + System.DateTime.Now.ToString("g"), "Requested preferences saved " + request.Saved.ToLocalTime().ToString("g")};
        bool all = true;
        int observations = 0;
        // Every check counts as one observation and any failure clears the overall result.
        void Check(string label, bool okay, string detail) { observations++; all &= okay; lines.Add((okay ? "VERIFIED · " : "NOT VERIFIED · ") + label + " · " + detail); }
        // Only DWord entries yield a number; other kinds or absent names skip the related check.
        int? I(string name) => request.Values.TryGetValue(name, out var v) && v.Kind == "DWord" ? System.Text.Json.JsonSerializer.Deserialize<int>(v.Data) : null;
        // A saved value that no longer reads back counts as a failed observation even without any
        // Android query.
        foreach (var saved in request.Values)
            if (WindowsHost.RegRead(request.Target, saved.Key) != saved.Value)
                Check(saved.Key, false, "Saved Windows preference changed since apply");
        if (I("VMMemorySizeInMB") is int mb)
        {
            var meminfo = GameLoopConnection.Shell(session.Adb, session.Serial, ["cat", "/proc/meminfo"]);
            var match = System.Text.RegularExpressions.Regex.Match(meminfo, "(?m)^MemTotal:\\s*(\\d+)\\s+kB");
            // An unmatched MemTotal line leaves 0, which MemoryMatches rejects.
            long kb = match.Success ? long.Parse(match.Groups[1].Value) : 0;
            // Only the engine budget is a pass/fail check, compared exactly in megabytes; failure
            // to read it is recorded as a failed check with the error text.
            try { var budget = EngineLaunchBudget.Read(session.Root); Check("GameLoop engine RAM budget", budget.MemoryMb == mb, $"Requested {mb} MB; this launch read {budget.MemoryMb} MB at {budget.LoggedAt:T}."); }
            catch (System.Exception ex) { Check("GameLoop engine RAM budget", false, ex.Message); }
            // MemTotal is reported for information and does not affect the result.
            lines.Add("Android MemTotal reports " + (kb > 0 ? (kb/1024.0).ToString("F0") : "Unavailable") + " MB. " + (MemoryMatches(mb, kb) ? "This also matches the requested budget." : "This differs from the engine budget. Android compatibility memory, engine budget and Windows process memory are distinct; an increase in Android-addressable or resident RAM is not being claimed."));
        }
        if (I("VMResWidth") is int width && I("VMResHeight") is int height)
        {
            var size = GameLoopConnection.Shell(session.Adb, session.Serial, ["wm", "size"]);
            // The last WxH pair in the output is used, so when several sizes are printed the final
            // one is compared.
            var match = System.Linq.Enumerable.LastOrDefault(System.Text.RegularExpressions.Regex.Matches(size, "(\\d+)x(\\d+)"));
            var okay = match is not null && int.Parse(match.Groups[1].Value) == width && int.Parse(match.Groups[2].Value) == height;
            Check("Resolution", okay, "Requested " + width + "×" + height + "; " + size.Trim());
        }
        if (I("VMCpuCount") is int cpu)
        {
            var present = GameLoopConnection.Shell(session.Adb, session.Serial, ["cat", "/sys/devices/system/cpu/present"]).Trim();
            int count = 0;
            // Parses a list such as "0-3" as 4 CPUs or "0,2-3" as 3; malformed parts and reversed
            // ranges add nothing.
            foreach (var part in present.Split(','))
            {
                var bounds = part.Split('-');
                if (bounds.Length == 1 && int.TryParse(bounds[0], out _)) count++;
                else if (bounds.Length == 2 && int.TryParse(bounds[0], out var first) && int.TryParse(bounds[1], out var last) && last >= first) count += last - first + 1;
            }
            Check("Logical CPUs", count == cpu, $"Requested {cpu}; Android present list {present}");
        }
        foreach (var (name, prop) in new[] { ("VMDeviceModel", "ro.product.model"), ("VMDeviceManufacturer", "ro.product.manufacturer") })
            if (request.Values.TryGetValue(name, out var value))
            {
                // A null deserialized string compares as empty, and the match ignores case.
                var expected = System.Text.Json.JsonSerializer.Deserialize<string>(value.Data) ?? "";
                var actual = GameLoopConnection.Shell(session.Adb, session.Serial, ["getprop", prop]).Trim();
                Check(name, expected.Equals(actual, System.StringComparison.OrdinalIgnoreCase), $"Requested {expected}; Android reports {actual}");
            }
        // A snapshot is stored only if something was observed and all of it matched.
        if (all && observations > 0)
            lock (VerificationLock)
            {
                verifiedTarget = request.Target;
                verifiedValues = new(request.Values, System.StringComparer.OrdinalIgnoreCase);
            }
        lines.Add(observations == 0
            ? "This request has no observable RAM/resolution/CPU/model changes to compare. No runtime success is being claimed."
            : all ? "Requested observable preferences match. RAM verification refers to the engine's launch budget, not a physical resident-memory reservation."
            : "Some requested fields do not match. Restart GameLoop fully and verify again; saved preferences alone are not runtime success.");
        lines.Add("Renderer/cache flags and VMPhoneDevice UI label require separate engine/UI checks.");
        return string.Join("\n\n", lines);
    }
}
