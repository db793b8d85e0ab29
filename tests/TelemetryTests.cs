/*
 * Feeds hand-built inputs straight into the telemetry classes: PresentMon CSV rows go into the
 * frame windows, candidate lists into the target selector, counter values into the pure math
 * helpers, and samples into the session summary and comparison. Only the capture, sensor and
 * frame-window classes hold state between calls. Each test builds its own instances, so the tests
 * share nothing but the fixed CSV header.
 */
using System.Diagnostics;
using LibreHardwareMonitor.Hardware;
using Xunit;

namespace GameloopFix.Tests;

/// <summary>
/// Live readings through the program's own classes: PresentMon frame parsing and target choice,
/// FPS capture without PresentMon, counter math, performance recording and baseline, sensors
/// through the stand-in. Telemetry.Read itself calls pdh, psapi and kernel32 and runs on Windows only.
/// </summary>
public class TelemetryTests
{
    /// <summary>
    /// QPCTime is the column the multi-process window uses to judge each frame's age against the
    /// timestamp passed with the row.
    /// </summary>
    const string Header = "Application,ProcessID,SwapChainAddress,QPCTime,MsBetweenPresents";

    [Fact]
    public void FrameWindowsRateEachProcessFromPresentMonRows()
    {
        // Taking the wall clock and the performance counter together makes a row stamped with qpc
        // count as fresh at now. A row at qpc minus three times Stopwatch.Frequency is three
        // seconds old.
        var now = DateTime.UtcNow; long qpc = Stopwatch.GetTimestamp();
        var window = new MultiProcessFrameWindow();
        window.Add("game.exe,10,0x1,0,16", now, qpc); // before any header: no columns yet
        window.Add(Header, now, qpc);
        window.Add($"game.exe,10,0x1,{qpc},16", now, qpc);
        window.Add($"game.exe,10,0x1,{qpc},17", now, qpc);
        // The quoted name contains a comma, so it must stay one field, as the Application check
        // below expects.
        window.Add($"\"Studio, Inc.exe\",20,0x2,{qpc},10", now, qpc);
        window.Add($"\"Studio, Inc.exe\",20,0x2,{qpc},10", now, qpc);
        window.Add($"\"broken.exe,30,0x3,{qpc},5", now, qpc);     // unclosed quote: dropped
        window.Add($"old.exe,40,0x4,{qpc - 3 * Stopwatch.Frequency},5", now, qpc); // 3 s old
        window.Add($"old.exe,40,0x4,{qpc - 3 * Stopwatch.Frequency},5", now, qpc);
        // Rows with a zero frame time give process 50 no candidate, so only processes 10 and 20
        // come back.
        window.Add($"bad.exe,50,0x5,{qpc},0", now, qpc);
        window.Add($"bad.exe,50,0x5,{qpc},0", now, qpc);
        var read = window.Read(now);
        Assert.Equal(new[] { 10, 20 }, read.Select(c => c.ProcessId).Order());
        var game = read.Single(c => c.ProcessId == 10);
        // game.exe has frames of 16 and 17 ms, which average to 16.5 ms, or 1000 / 16.5 ≈ 60.6
        // FPS.
        Assert.Equal(16.5, game.FrameMs, 6); Assert.Equal(1000 / 16.5, game.Fps, 6);
        Assert.Equal("Studio, Inc.exe", read.Single(c => c.ProcessId == 20).Application);
        // After two seconds the frames are no longer fresh.
        Assert.Empty(window.Read(now.AddSeconds(2.5)));

        // This window watches process 10 only, and this header has no QPCTime column, so rows
        // count without an age check.
        var single = new FrameWindow(10);
        single.Add("Application,ProcessID,SwapChainAddress,MsBetweenPresents", now);
        single.Add("game.exe,10,0x1,20", now);
        Assert.Equal((null, null), single.Read(now)); // one frame is no rate
        // Rows from process 11 are ignored. Frames of 20 and 30 ms average 25 ms, which is 40 FPS,
        // hence (40.0, 25.0) as (fps, frame ms).
        single.Add("game.exe,10,0x1,30", now); single.Add("other.exe,11,0x1,5", now); single.Add("other.exe,11,0x1,5", now);
        Assert.Equal((40.0, 25.0), single.Read(now));
    }

    [Fact]
    public void FrameTargetSelectorPrefersForegroundThenNameEmulatorPreviousBusiest()
    {
        // Candidates differ only by process id, application name and frame count, which are the
        // inputs the selector ranks on.
        FrameCandidate C(int pid, string app, int frames) => new(pid, app, "0x1", 60, 16.7, frames, DateTime.UtcNow);
        var own = C(1, "GameloopFix.exe", 500); var dwm = C(2, "dwm.exe", 400); var busy = C(3, "chrome.exe", 300);
        var emulator = C(4, "aow_exe.exe", 100); var child = C(5, "Game.exe", 50); var previous = C(6, "tool.exe", 10);
        FrameCandidate[] all = [own, dwm, busy, emulator, child, previous];
        // The foreground process 3 is measurable and its name matches, so it wins over the busier
        // own process and shell.
        Assert.Same(busy, FrameTargetSelector.Choose(all, 3, "chrome", null, 1));
        // No process 99 exists, so the name filter picks Game.exe over busier entries; the match
        // ignores case.
        Assert.Same(child, FrameTargetSelector.Choose(all, 99, "game", null, 1));
        // With no foreground match and no name, the emulator is chosen ahead of the previous
        // target, process 6.
        Assert.Same(emulator, FrameTargetSelector.Choose(all, 99, "", 6, 1));
        // The foreground and the name both point at this program, which is excluded, so the
        // previous target is kept.
        Assert.Same(previous, FrameTargetSelector.Choose([own, dwm, busy, previous], 1, "GameloopFix", 6, 1));
        // The foreground is the shell, which is excluded; among the rest, chrome.exe's 300 frames
        // beat tool.exe's 10.
        Assert.Same(busy, FrameTargetSelector.Choose([own, dwm, busy, previous], 2, "dwm", null, 1));
        // This program and the shell are never measured, even in the foreground.
        Assert.Null(FrameTargetSelector.Choose([own, dwm], 1, "GameloopFix", 2, 1));
    }

    [Fact]
    public void FpsCaptureWithoutPresentMonStaysUnavailableAndStopsTwice()
    {
        // Before any start the status says so rather than reporting a stopped capture.
        using var capture = new FpsCapture();
        Assert.Equal("Capture not started", capture.ReadDetailed().Status);
        var folder = Directory.CreateTempSubdirectory("h4-fps-");
        try
        {
            // The PresentMon path does not exist, so StartAutomatic throws and leaves the capture
            // inactive.
            Assert.Throws<IOException>(() => capture.StartAutomatic(Path.Combine(folder.FullName, "Tools", "PresentMon-2.3.1-x64.exe")));
            // An existing file that is not PresentMon is refused too.
            var other = Path.Combine(folder.FullName, "notepad.exe"); File.WriteAllText(other, "");
            Assert.Throws<IOException>(() => capture.StartAutomatic(other));
            Assert.False(capture.IsAutomatic); Assert.False(capture.Active);
            Assert.Equal(new FpsReading(null, null, "Capture stopped"), capture.ReadGameLoop());
            Assert.Equal((null, null, "Capture stopped"), capture.Read());
            // A second Stop on an already stopped capture must not throw.
            capture.Stop(); capture.Stop();
            Assert.False(capture.Active);
        }
        finally { folder.Delete(true); }
    }

    [Fact]
    public void TelemetryValuesBusyDiskAndBusiest3DEngine()
    {
        // Busy time is 100 minus idle, so idle 12.5 gives 87.5. An idle of 140 clamps to 0, and
        // negative or NaN idle gives null.
        Assert.Equal(87.5, TelemetryValues.BusyFromIdle(12.5));
        Assert.Equal(0.0, TelemetryValues.BusyFromIdle(140));
        Assert.Null(TelemetryValues.BusyFromIdle(-1)); Assert.Null(TelemetryValues.BusyFromIdle(double.NaN));
        // Two processes on one engine add up; the busiest engine wins; copy engines do not count.
        Assert.Equal(70.0, TelemetryValues.Busiest3DEngine([
            ("pid_10_luid_0x1_phys_0_eng_0_engtype_3D", 30), ("pid_22_luid_0x1_phys_0_eng_0_engtype_3D", 40),
            ("pid_10_luid_0x1_phys_0_eng_1_engtype_3D", 50), ("pid_10_luid_0x1_phys_0_eng_2_engtype_Copy", 95),
            ("pid_10_luid_0x1_phys_0_eng_1_engtype_3D", double.NaN)]));
        // Above, engine 0 sums 30 + 40 = 70 and engine 1 has 50 with its NaN skipped. Here two
        // processes at 80 on one engine make 160, capped at 100.
        Assert.Equal(100.0, TelemetryValues.Busiest3DEngine([("pid_1_eng_0_engtype_3D", 80), ("pid_2_eng_0_engtype_3D", 80)]));
        // A list with no 3D engine gives null rather than zero.
        Assert.Null(TelemetryValues.Busiest3DEngine([("pid_1_eng_0_engtype_VideoDecode", 20)]));
    }

    [Fact]
    public void NetworkRatesSkipNewAndResetAdapters()
    {
        var first = new Dictionary<string, (long, long)> { ["wifi"] = (1000, 500), ["lan"] = (9000, 9000) };
        var second = new Dictionary<string, (long, long)> { ["wifi"] = (4000, 1500), ["lan"] = (10, 10), ["vpn"] = (50_000, 50_000) };
        // Wi-Fi gives (4000 − 1000) / 2 = 1500 received and (1500 − 500) / 2 = 500 sent. The LAN
        // counters fell, so they are treated as reset and skipped, and the new VPN adapter has no
        // earlier reading.
        Assert.Equal((1500.0, 500.0), NetworkRates.Calculate(first, second, 2));
        // The only adapter present has reset, so no rate is left.
        Assert.Equal((null, null), NetworkRates.Calculate(first, new Dictionary<string, (long, long)> { ["lan"] = (1, 1) }, 1));
        // A zero-second interval gives no rate instead of dividing by zero.
        Assert.Equal((null, null), NetworkRates.Calculate(first, second, 0));
    }

    /// <summary>
    /// Memory fields are fixed; only CPU, FPS, frame time and emulator memory vary between samples.
    /// </summary>
    static Sample S(double? cpu, double? fps, double? frameMs, double? emulatorMb) =>
        new(DateTime.Now, cpu, 50, 8, emulatorMb, null, null, Fps: fps, FrameMs: frameMs);

    [Fact]
    public void RecordingSummaryAndBaselineComparison()
    {
        // Samples without data still count, but every average, percentile and peak stays null.
        var none = SessionComparison.Summarize([S(null, null, null, null), S(null, null, null, null)]);
        Assert.Equal((2, 0), (none.Samples, none.FrameSamples));
        Assert.Null(none.CpuAverage); Assert.Null(none.FpsAverage); Assert.Null(none.FrameP95); Assert.Null(none.EmulatorMemoryPeak);
        // Frame times run 1 to 20 ms; CPU is 40 on the even samples, and one extra sample has CPU
        // 10 but no frame data.
        var frames = Enumerable.Range(1, 20).Select(i => S(i % 2 == 0 ? 40 : null, 60, i, i == 5 ? 2048 : null)).Append(S(10, null, null, null)).ToArray();
        var recorded = SessionComparison.Summarize(frames);
        Assert.Equal((21, 20), (recorded.Samples, recorded.FrameSamples));
        // Over 20 frame times, P95 is 19 and P99 is 20; the memory peak comes from the single 2048
        // MB sample.
        Assert.Equal((19.0, 20.0, 2048.0), (recorded.FrameP95, recorded.FrameP99, recorded.EmulatorMemoryPeak));
        // The CPU average covers only the 11 samples that carry CPU: (10 × 40 + 10) / 11.
        Assert.Equal(Math.Round((40 * 10 + 10) / 11.0, 9), Math.Round(recorded.CpuAverage!.Value, 9));

        // The same recording is still recognised as itself.
        Assert.Contains("itself", Assert.Throws<IOException>(() => SessionComparison.Compare(recorded, recorded)).Message);
        // Only the time and FPS change, so the comparison shows the FPS moving to 75.
        var later = recorded with { Time = recorded.Time.AddMinutes(5), FpsAverage = 75 };
        Assert.Contains("→ 75", SessionComparison.Compare(recorded, later));
        // A baseline without frame samples cannot be compared.
        Assert.Throws<IOException>(() => SessionComparison.Compare(none with { Time = later.Time }, later));
    }

    [Fact]
    public void ThermalSensorsWithoutHardwareAndTheirParsers()
    {
        // The stand-in lists no hardware, no registry means no PawnIO driver, and no nvidia-smi.
        var reading = ThermalSensors.Read();
        // Each part of the reading carries its own reason when no hardware, driver or tool is
        // found.
        Assert.Equal(new ThermalReading(null, null, "CPU sensor unavailable · PawnIO driver not installed", "Supported GPU sensor unavailable", null, "GPU usage sensor unavailable"), reading);
        ThermalSensors.Close();

        // Whitespace and a trailing newline are trimmed, giving 54 °C and 37 % usage.
        Assert.Equal((54.0, 37.0), ThermalSensors.ParseNvidiaMetrics(" 54, 37\n"));
        // A temperature of 0 and usage over 100 are both rejected.
        Assert.Equal((null, null), ThermalSensors.ParseNvidiaMetrics("0, 101"));
        Assert.Equal((71.5, null), ThermalSensors.ParseNvidiaMetrics("71.5"));
        Assert.Equal((null, null), ThermalSensors.ParseNvidiaMetrics("[N/A], [N/A]"));

        // Core beats hot spot, an invalid temperature is skipped, and unknown loads do not count.
        Assert.Equal((61.0, 44.0), ThermalSensors.SelectAmdMetrics([
            ("GPU Hot Spot", SensorType.Temperature, 80), ("GPU Core", SensorType.Temperature, 0), ("GPU Edge", SensorType.Temperature, 61),
            ("GPU Memory", SensorType.Load, 90), ("D3D 3D", SensorType.Load, 30), ("GPU Core", SensorType.Load, 44)]));
        // Hot spot is used when no core or edge temperature exists; the out-of-range load of 120
        // and the memory load leave usage null.
        Assert.Equal((80.0, null), ThermalSensors.SelectAmdMetrics([("GPU Hot Spot", SensorType.Temperature, 80), ("GPU Memory", SensorType.Load, 90), ("GPU Core", SensorType.Load, 120)]));
        Assert.Equal((null, null), ThermalSensors.SelectAmdMetrics([]));
    }
}
