/*
 * Turns frame-timing CSV lines from an external capture process into per-process frame-rate
 * readings. FpsCapture launches that process under a unique session name and feeds each stdout
 * line into a MultiProcessFrameWindow. The window keeps a rolling two-second buffer of frame
 * intervals, keyed by process and swap chain. On each read, FpsCapture picks a target process in
 * one of three ways: a manually chosen identity, the FrameTargetSelector heuristics, or the
 * game-loop path. It then checks that the process is still the one that produced the frames. A
 * generation counter, shared with the output callbacks, stops events from an earlier launch from
 * changing the current status.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace GameloopFix;

/// <summary>
/// Shared between the stdout callback thread and readers, so every access goes through gate. Data
/// rows are ignored until a header row has set the schema.
/// </summary>
public sealed class MultiProcessFrameWindow
{
    private readonly object gate = new();
    /// <summary>
    /// Entries are enqueued in arrival order and trimmed only from the head. An entry stamped older
    /// than one behind it stays in the queue until it reaches the head, and Read filters it out.
    /// </summary>
    private readonly Queue<(DateTime At, int Pid, string Application, string SwapChain, double FrameMs)> frames = new();
    /// <summary>
    /// Maps column name to index, case-insensitively, and stays null until a header line is seen.
    /// If a column name repeats, the last index wins.
    /// </summary>
    private Dictionary<string, int>? header;
    /// <summary>
    /// Combined with the two-second age limit, this caps memory when output arrives faster than
    /// about 4096 frames per second.
    /// </summary>
    private const int Capacity = 8192;
    public bool HasSchema { get { lock (gate) return header is not null; } }
    public int BufferedFrames { get { lock (gate) return frames.Count; } }
    /// <summary>
    /// Drops blank lines, lines over 16384 characters and lines that fail to parse. A row counts as
    /// a header when it contains both ProcessID and MsBetweenPresents, and it replaces the schema.
    /// A data row needs a positive pid, a positive finite interval with a finite reciprocal, and a
    /// swap chain of 1 to 80 characters.
    /// </summary>
    public void Add(string line, DateTime now, long? qpcNow = null)
    {
        if (string.IsNullOrWhiteSpace(line) || line.Length > 16384) return;
        string[] cells;
        try { cells = CsvFields.Parse(line); } catch (FormatException) { return; }
        lock (gate)
        {
            if (cells.Any(c => c.Equals("ProcessID", StringComparison.OrdinalIgnoreCase)) &&
                cells.Any(c => c.Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase)))
            {
                var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < cells.Length; i++) map[cells[i]] = i;
                header = map;
                return;
            }
            if (header is null) return;
            // A missing column or a short row yields an empty string, which then fails the numeric
            // parses below.
            string Cell(string key) => header.TryGetValue(key, out int i) && i < cells.Length ? cells[i] : "";
            if (!int.TryParse(Cell("ProcessID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int pid) || pid <= 0) return;
            // Example: an interval of 1e-320 passes the greater-than-zero test, but 1000 divided
            // by it is infinity, so the row is dropped.
            if (!double.TryParse(Cell("MsBetweenPresents"), NumberStyles.Float, CultureInfo.InvariantCulture, out double frameMs) ||
                frameMs <= 0 || !double.IsFinite(frameMs) || !double.IsFinite(1000.0 / frameMs))
                return;
            string swapChain = Cell("SwapChainAddress");
            if (swapChain.Length == 0 || swapChain.Length > 80) return;
            var eventAt = now;
            // Runs only when the caller supplies the current counter value and the header has a
            // QPCTime column. An unparseable QPCTime drops the row instead of falling back to now.
            if (qpcNow is long local && header.ContainsKey("QPCTime"))
            {
                if (!long.TryParse(Cell("QPCTime"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long qpcEvent))
                    return;
                // Example: if the counter difference equals half of Stopwatch.Frequency, age is
                // 0.5 and the frame is stamped now minus 0.5 s. Ages from -0.5 to 0 are clamped so
                // the stamp becomes now.
                double age = (double)(local - qpcEvent) / Stopwatch.Frequency;
                if (age is < -0.5 or > 2.0) return;
                eventAt = now.AddSeconds(-Math.Max(age, 0));
            }
            frames.Enqueue((eventAt, pid, Cell("Application"), swapChain, frameMs));
            // Trims after every insert, both by the capacity limit and by the age limit relative
            // to now.
            while (frames.Count > Capacity || (frames.Count > 0 && now - frames.Peek().At > TimeSpan.FromSeconds(2)))
                frames.Dequeue();
        }
    }
    /// <summary>
    /// Groups fresh frames by pid and swap chain and requires at least two frames per group. FPS is
    /// 1000 divided by the mean interval: intervals of 16, 17 and 17 ms average 16.67 ms, which
    /// gives 60 FPS. Each process then keeps its busiest swap chain, with ties broken by the newest
    /// frame, and results are ordered by frame count, highest first.
    /// </summary>
    public IReadOnlyList<FrameCandidate> Read(DateTime now)
    {
        lock (gate)
        {
            while (frames.Count > 0 && now - frames.Peek().At > TimeSpan.FromSeconds(2)) frames.Dequeue();
            return frames.Where(f => now - f.At <= TimeSpan.FromSeconds(2) && f.At <= now.AddMilliseconds(500))
                .GroupBy(f => (f.Pid, f.SwapChain))
                .Where(g => g.Count() >= 2)
                .Select(g =>
                {
                    double average = g.Average(f => f.FrameMs);
                    // The reported application name comes from the newest frame in the group.
                    var latest = g.MaxBy(f => f.At)!;
                    return new FrameCandidate(g.Key.Pid, latest.Application, g.Key.SwapChain, 1000.0 / average, average, g.Count(), latest.At);
                })
                .Where(f => double.IsFinite(f.Fps) && f.Fps > 0 && double.IsFinite(f.FrameMs) && f.FrameMs > 0)
                .GroupBy(f => f.ProcessId)
                .Select(g => g.OrderByDescending(f => f.Frames).ThenByDescending(f => f.LastFrame).First())
                .OrderByDescending(f => f.Frames)
                .ToArray();
        }
    }
    /// <summary>
    /// Rebuilds the queue without the given pid and keeps the remaining entries in their order.
    /// </summary>
    public void Forget(int pid)
    {
        lock (gate)
        {
            var keep = frames.Where(f => f.Pid != pid).ToArray();
            frames.Clear();
            foreach (var item in keep) frames.Enqueue(item);
        }
    }
    /// <summary>
    /// Removes only this pid's frames stamped before the process start time. The return value tells
    /// the caller whether a re-read is needed, and the early check avoids a rebuild when nothing
    /// matches.
    /// </summary>
    public bool ForgetBefore(int pid, DateTime processStarted)
    {
        lock (gate)
        {
            if (!frames.Any(f => f.Pid == pid && f.At < processStarted)) return false;
            var keep = frames.Where(f => f.Pid != pid || f.At >= processStarted).ToArray();
            frames.Clear(); foreach (var item in keep) frames.Enqueue(item);
            return true;
        }
    }
}
/// <summary>
/// Single-process wrapper. Add passes no counter value, so frames are stamped with the supplied
/// time, and Read returns nulls when the pid has no qualifying frames.
/// </summary>
public sealed class FrameWindow
{
    private readonly int pid;
    private readonly MultiProcessFrameWindow window = new();
    public FrameWindow(int processId) => pid = processId;
    public void Add(string line, DateTime now) => window.Add(line, now);
    public (double? Fps, double? FrameMs) Read(DateTime now) => window.Read(now).FirstOrDefault(c => c.ProcessId == pid) is { } c ? (c.Fps, c.FrameMs) : (null, null);
}
public static class FrameTargetSelector
{
    private static string Name(string value) => Path.GetFileNameWithoutExtension(value);
    /// <summary>
    /// Excludes this process and a fixed set of shell and tool names, compared by file name without
    /// extension and ignoring case. Priority: foreground pid, then foreground name (skipped when
    /// this process is in the foreground), then a known emulator name, then the previous pid. The
    /// last fallback is the first candidate, which is the one with the most frames given Read's
    /// ordering.
    /// </summary>
    public static FrameCandidate? Choose(IReadOnlyList<FrameCandidate> candidates, int foregroundPid, string foregroundName, int? previousPid, int ownPid)
    {
        var eligible = candidates.Where(c => c.ProcessId != ownPid && !new[] { "dwm", "explorer", "PresentMon", "GameloopFix", "System", "Idle" }
            .Any(n => Name(c.Application).Equals(n, StringComparison.OrdinalIgnoreCase))).ToArray();
        var foreground = eligible.FirstOrDefault(c => c.ProcessId == foregroundPid);
        if (foreground is not null) return foreground;
        if (foregroundPid != ownPid && !string.IsNullOrEmpty(foregroundName))
        {
            foreground = eligible.FirstOrDefault(c => Name(c.Application).Equals(Name(foregroundName), StringComparison.OrdinalIgnoreCase));
            if (foreground is not null) return foreground;
        }
        var emulator = eligible.FirstOrDefault(c => WindowsHost.EmulatorNames.Contains(Name(c.Application), StringComparer.OrdinalIgnoreCase));
        if (emulator is not null) return emulator;
        return eligible.FirstOrDefault(c => c.ProcessId == previousPid) ?? eligible.FirstOrDefault();
    }
}
/// <summary>
/// Owns at most one capture child process at a time. Its state is guarded by gate, because the
/// output callbacks run on other threads.
/// </summary>
public sealed class FpsCapture : IDisposable
{
    private readonly object gate = new();
    private Process? process;
    private MultiProcessFrameWindow? window;
    private string identity = "";
    private string path = "";
    private string session = "";
    private string message = "Capture not started";
    private bool permissionDenied;
    private bool automatic;
    private int? previousPid;
    /// <summary>
    /// Holds the last identity string seen per pid, used to detect a pid that now belongs to a
    /// different process.
    /// </summary>
    private readonly Dictionary<int, string> seenIdentities = new();
    /// <summary>
    /// Incremented on every start and stop. Each callback captures its launch's value and ignores
    /// updates once it no longer matches.
    /// </summary>
    private long generation;
    public bool Active { get { lock (gate) return IsRunning(process); } }
    public bool IsAutomatic { get { lock (gate) return automatic; } }
    public string SessionName { get { lock (gate) return session; } }
    public int BufferedFrames { get { lock (gate) return window?.BufferedFrames ?? 0; } }
    /// <summary>
    /// HasExited can throw, for example without access rights, and that case counts as not running.
    /// </summary>
    private static bool IsRunning(Process? value)
    {
        try { return value is not null && !value.HasExited; }
        catch { return false; }
    }
    public void StartAutomatic(string executable) => StartCore(executable, null);
    /// <summary>
    /// The target's text before the first colon must be a pid. Launch is refused if that process's
    /// identity no longer equals target, or if it is this process.
    /// </summary>
    public void Start(string executable, string target)
    {
        if (!int.TryParse(target.Split(':')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int selected)) throw new IOException("The selected process is invalid.");
        using var selectedProcess = Process.GetProcessById(selected);
        if (WindowsHost.IdentityOf(selectedProcess) != target || selected == Environment.ProcessId) throw new IOException("The selected process changed. Refresh the application list.");
        StartCore(executable, target);
    }
    private void StartCore(string executable, string? target)
    {
        // Tears down any earlier capture before the executable checks, so a failed check leaves
        // nothing running.
        Stop();
        if (!File.Exists(executable) || !Path.GetFileName(executable).StartsWith("PresentMon", StringComparison.OrdinalIgnoreCase))
            throw new IOException("The integrated PresentMon console executable is missing.");
        var start = new ProcessStartInfo(Path.GetFullPath(executable))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // A pid plus a GUID makes the session name unique, so Stop can terminate exactly this
        // session by name.
        string sessionName = $"GameloopFix-{Environment.ProcessId}-{Guid.NewGuid():N}";
        // The qpc_time option supplies the QPCTime column that Add uses to age frames, and the
        // timed run stops the child after 86400 seconds.
        foreach (var argument in new[]
        {
            "--output_stdout", "--no_console_stats", "--v1_metrics", "--qpc_time",
            "--no_track_gpu", "--no_track_input", "--session_name", sessionName,
            "--timed", "86400", "--terminate_after_timed"
        }) start.ArgumentList.Add(argument);
        foreach (var exclusion in new[] { "dwm.exe", "explorer.exe", "GameloopFix.exe" })
        { start.ArgumentList.Add("--exclude"); start.ArgumentList.Add(exclusion); }
        if (target is not null)
        {
            // A manual target narrows capture to that pid and ends the child when the target
            // exits.
            start.ArgumentList.Add("--process_id"); start.ArgumentList.Add(target.Split(':')[0]);
            start.ArgumentList.Add("--terminate_on_proc_exit");
        }
        var next = new Process { StartInfo = start };
        var frames = new MultiProcessFrameWindow();
        long current;
        // Publishes the new process and window before Start, so reads during startup see the
        // fresh, empty state.
        lock (gate)
        {
            current = ++generation;
            process = next;
            window = frames;
            path = start.FileName;
            session = sessionName;
            identity = target ?? "";
            automatic = target is null;
            previousPid = null;
            seenIdentities.Clear();
            permissionDenied = false;
            message = automatic ? "Detecting rendering applications" : "Waiting for application frames";
        }
        next.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            // Stamps each line with the wall clock and the current counter so Add can convert the
            // frame's QPC time into an age.
            try { frames.Add(e.Data, DateTime.UtcNow, Stopwatch.GetTimestamp()); }
            catch (Exception ex) { lock (gate) { if (current == generation) message = "Frame output error: " + ex.GetType().Name; } }
        };
        next.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            lock (gate)
            {
                if (current != generation) return;
                // Sets the permission flag on access-denied text or the Windows access-denied
                // codes. The status message keeps at most 180 characters.
                if ((e.Data.Contains("access", StringComparison.OrdinalIgnoreCase) && e.Data.Contains("denied", StringComparison.OrdinalIgnoreCase)) ||
                    e.Data.Contains("0x00000005", StringComparison.OrdinalIgnoreCase) || e.Data.Contains("0x80070005", StringComparison.OrdinalIgnoreCase))
                    permissionDenied = true;
                message = e.Data.Length > 180 ? e.Data[..180] : e.Data;
            }
        };
        try
        {
            next.Start();
            next.BeginOutputReadLine();
            next.BeginErrorReadLine();
        }
        catch
        {
            // Clears the published state only if no newer start or stop has replaced it, then
            // rethrows to the caller.
            lock (gate)
            {
                if (current == generation) { process = null; window = null; message = "Could not start the integrated FPS capture"; }
            }
            next.Dispose();
            throw;
        }
    }
    public IReadOnlyList<FrameCandidate> Candidates()
    {
        lock (gate) return window?.Read(DateTime.UtcNow) ?? Array.Empty<FrameCandidate>();
    }
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    public (double? Fps, double? FrameMs, string Status) Read()
    {
        var reading = ReadDetailed();
        return (reading.Fps, reading.FrameMs, reading.Status);
    }
    public FpsReading ReadDetailed() => ReadDetailed(false);
    public FpsReading ReadGameLoop() => ReadDetailed(true);
    /// <summary>
    /// If no process exists, the last message is returned. If the process exited, exit code 5 or a
    /// seen permission error gives the administrator status, code 0 gives the ended status, and any
    /// other code is reported with the last message. Otherwise a candidate is chosen by mode and
    /// validated.
    /// </summary>
    private FpsReading ReadDetailed(bool gameLoopOnly)
    {
        lock (gate)
        {
            if (process is null) return new FpsReading(null, null, message);
            if (!IsRunning(process))
            {
                int code; try { code = process.ExitCode; } catch { code = -1; }
                return new FpsReading(null, null, permissionDenied || code == 5 ? "FPS needs administrator permission" : code == 0 ? "FPS capture ended" : $"FPS capture failed ({code}) · {message}");
            }
            var available = window!.Read(DateTime.UtcNow);
            FrameCandidate? chosen;
            if (gameLoopOnly)
            {
                // Any failure while detecting the installation or choosing a frame yields no
                // candidate instead of throwing.
                try
                {
                    var installation = GameLoopLauncher.Detect();
                    chosen = installation.Edition == "GameLoop Global"
                        ? GameLoopRuntime.ChooseFrame(available, GameLoopRuntime.Capture(installation.Root), previousPid)
                        : available.FirstOrDefault(c => WindowsHost.EmulatorNames.Contains(Path.GetFileNameWithoutExtension(c.Application), StringComparer.OrdinalIgnoreCase));
                }
                catch { chosen = null; }
            }
            else if (!automatic)
            {
                // Before reading, re-checks that the selected pid still carries the same identity
                // string.
                if (!int.TryParse(identity.Split(':')[0], out int pid)) return new FpsReading(null, null, "Invalid target identity");
                try
                {
                    using var targetProcess = Process.GetProcessById(pid);
                    if (WindowsHost.IdentityOf(targetProcess) != identity) return new FpsReading(null, null, "Selected application changed");
                }
                catch { return new FpsReading(null, null, "Selected application ended"); }
                chosen = available.FirstOrDefault(c => c.ProcessId == pid);
            }
            else
            {
                GetWindowThreadProcessId(GetForegroundWindow(), out uint foreground);
                string foregroundName = "";
                // If the foreground process cannot be opened, the name stays empty and Choose
                // skips name matching.
                try { using var foregroundProcess = Process.GetProcessById((int)foreground); foregroundName = foregroundProcess.ProcessName; }
                catch { }
                chosen = FrameTargetSelector.Choose(available, (int)foreground, foregroundName, previousPid, Environment.ProcessId);
            }
            // The status tells apart a stream that has not yet sent its header and one that has
            // but lacks fresh frames.
            if (chosen is null) return new FpsReading(null, null, window.HasSchema ? "No fresh application frames" + (automatic ? " · automatic detection active" : " · selected application idle") : message + " · waiting for frame events");
            try
            {
                using var target = Process.GetProcessById(chosen.ProcessId);
                string currentIdentity = WindowsHost.IdentityOf(target);
                var startedUtc = target.StartTime.ToUniversalTime();
                // Treats the pid as reused if any of these holds: its identity differs from the
                // last one seen, it started after the newest frame, or a known application name
                // differs from the process name. In that case the frames are purged and no value
                // is reported.
                if ((seenIdentities.TryGetValue(chosen.ProcessId, out string? previous) && previous != currentIdentity) ||
                    startedUtc > chosen.LastFrame ||
                    (!string.IsNullOrEmpty(chosen.Application) && chosen.Application != "<unknown>" &&
                    !Path.GetFileNameWithoutExtension(chosen.Application).Equals(target.ProcessName, StringComparison.OrdinalIgnoreCase)))
                {
                    window.Forget(chosen.ProcessId);
                    seenIdentities[chosen.ProcessId] = currentIdentity;
                    return new FpsReading(null, null, "Application changed · waiting for fresh frames");
                }
                // Frames stamped before the process start belong to an earlier owner of this pid.
                // After purging them, a re-read may leave no candidate.
                if (window.ForgetBefore(chosen.ProcessId, startedUtc))
                {
                    chosen = window.Read(DateTime.UtcNow).FirstOrDefault(c => c.ProcessId == target.Id);
                    if (chosen is null) return new FpsReading(null, null, "Application changed · waiting for fresh frames");
                }
                // Caps the map at 128 pids by clearing it when a new pid would be added.
                if (seenIdentities.Count >= 128 && !seenIdentities.ContainsKey(chosen.ProcessId)) seenIdentities.Clear();
                seenIdentities[chosen.ProcessId] = currentIdentity;
                previousPid = chosen.ProcessId;
                string executable = target.ProcessName + ".exe";
                return new FpsReading(chosen.Fps, chosen.FrameMs, $"{executable} · PID {chosen.ProcessId} · presentation FPS · 2s", chosen.ProcessId, executable, currentIdentity, chosen.SwapChain);
            }
            catch { return new FpsReading(null, null, "Application ended or cannot be inspected · waiting for fresh frames"); }
        }
    }
    /// <summary>
    /// Swaps all state out under the lock and bumps generation, then does the slow work outside the
    /// lock so readers are not blocked. A helper run asks the session to end within 2 s; the
    /// capture then gets 1 s more, and anything still running is killed and disposed.
    /// </summary>
    public void Stop()
    {
        Process? current; string executable, sessionName;
        lock (gate) { current = process; process = null; window = null; executable = path; sessionName = session; generation++; previousPid = null; seenIdentities.Clear(); message = "Capture stopped"; automatic = false; }
        if (current is null) return;
        try
        {
            if (IsRunning(current))
            {
                var stop = new ProcessStartInfo(executable)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var argument in new[] { "--session_name", sessionName, "--terminate_existing_session" })
                    stop.ArgumentList.Add(argument);
                using var stopper = Process.Start(stop);
                if (stopper is not null && !stopper.WaitForExit(2000)) stopper.Kill();
                if (!current.WaitForExit(1000)) current.Kill();
            }
        }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        catch (IOException) { }
        finally { try { if (IsRunning(current)) current.Kill(); } catch { } current.Dispose(); }
    }
    public void Dispose() => Stop();
}
/// <summary>
/// Splits one CSV line into trimmed cells.
/// </summary>
internal static class CsvFields
{
    // A blind string split would corrupt quoted applications containing commas.
    public static string[] Parse(string line)
    {
        // Without quotes a plain comma split is exact.
        if (!line.Contains('"')) return line.Split(',').Select(c => c.Trim()).ToArray();
        var cells = new List<string>(); var cell = new System.Text.StringBuilder(); bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Inside quotes a doubled quote becomes a literal quote. Example: "x,""y""",z yields
            // the cells x,"y" and z.
            if (c == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; } else quoted = !quoted; }
            else if (c == ',' && !quoted) { cells.Add(cell.ToString().Trim()); cell.Clear(); }
            else cell.Append(c);
        }
        // An unclosed quote throws, and Add catches that exception and drops the line.
        if (quoted) throw new FormatException("Incomplete quoted CSV field");
        cells.Add(cell.ToString().Trim());
        return cells.ToArray();
    }
}
