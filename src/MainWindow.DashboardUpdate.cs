/*
 * Pushes one monitoring sample into the window's text labels. The sidebar CPU, RAM and disk
 * figures, the FPS readout and the change-ledger badges refresh on every call. The larger
 * dashboard label set is filled only while the page is "Dashboard" or "Live Monitor", and extra
 * memory, disk, process and clock labels only on "Live Monitor". Labels are found by string key in
 * dashboardLabels and sidebarLabels, so a key with no registered label is simply skipped. Ledger
 * state comes from engine.Journal and cadence text from sessionPreferences, both read at call
 * time.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using LibreHardwareMonitor.Hardware;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    private void UpdateDashboard(Sample s)
    {
        // A null value shows a dash; otherwise one decimal place, so 42.345 becomes "42.3%".
        string Percent(double? value) => value is null ? "—" : $"{value.Value:F1}%";
        // Missing keys are ignored, which lets the same calls serve both pages even though their
        // label sets differ.
        void Set(string key, string value) { if (dashboardLabels.TryGetValue(key, out var label)) label.Text = value; }
        referenceFps.Text = s.Fps is null ? "— FPS" : $"{s.Fps.Value:F0} FPS";
        foreach (var (key, value) in new (string Key, double? Value)[] { ("cpu", s.Cpu), ("ram", s.RamPercent), ("disk", s.Disk) })
            if (sidebarLabels.TryGetValue(key, out var label)) label.Text = Percent(value);
        // Restored entries drop out; any remaining entry whose status is not "applied" counts as
        // needing recovery, so 3 remaining entries with 1 not applied show "1 need recovery"
        // instead of "3 protected changes".
        var ledger = engine.Journal.Entries.Where(e => e.Status != "restored").ToArray();
        var needsRecovery = ledger.Count(e => e.Status != "applied");
        activeBadge.Text = needsRecovery > 0 ? $"{needsRecovery} need recovery" : $"{ledger.Length} protected changes";
        sidebarActive.Text = needsRecovery > 0 ? $"{needsRecovery} need recovery" : $"{ledger.Length} protected changes";
        // Other pages stop here, after only the sidebar, FPS and badge text have been updated.
        if (page is not ("Dashboard" or "Live Monitor")) return;
        Set("cpu-temp", s.CpuTemp is null ? "Unavailable" : $"{s.CpuTemp.Value:F0} °C");
        Set("cpu-temp-hint", s.CpuTempSource);
        Set("gpu-temp", s.GpuTemp is null ? "Unavailable" : $"{s.GpuTemp.Value:F0} °C");
        Set("gpu-temp-hint", s.GpuTempSource);
            Set("fps", s.Fps is null ? "Unavailable" : $"{s.Fps.Value:F1} FPS");
            Set("fps-hint", s.FpsSource);
            Set("frame-ms", s.FrameMs is null ? "Unavailable" : $"{s.FrameMs.Value:F2} ms");
            Set("frame-ms-hint", s.FpsSource);
            Set("capture-status", s.FpsSource);
            Set("cpu", Percent(s.Cpu));
            Set("cpu-hint", "Overall PC usage");
            // The visible hint stays fixed while the actual CPU counter source is exposed as the
            // tooltip.
            if (dashboardLabels.TryGetValue("cpu-hint", out var cpuTip)) cpuTip.ToolTip = s.CpuSource;
            Set("ram", Percent(s.RamPercent));
            Set("ram-hint", s.RamTotalGb is null ? $"{s.RamGb:F1} GB used" : $"{s.RamGb:F1} / {s.RamTotalGb.Value:F1} GB");
            Set("gpu", Percent(s.Gpu));
            // The hint checks CounterSource for the vendor names without regard to case and falls
            // back to "Busiest 3D engine"; it is read only when Gpu has a value.
            Set("gpu-hint", s.Gpu is null ? "Waiting for GPU source" : s.CounterSource.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "NVIDIA GPU sensor" : s.CounterSource.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? "AMD GPU sensor" : "Busiest 3D engine");
            Set("storage", Percent(s.Disk));
            Set("storage-hint", s.DiskFreeGb is null ? "Busy time" : $"{s.DiskFreeGb.Value:F1} GB free");
            Set("network", BytesRate(s.DownBps));
            Set("network-hint", "Upload " + BytesRate(s.UpBps));
            var dashboardUptime = TimeSpan.FromSeconds(s.UptimeSeconds);
            // Past one day the text shows days and hours, otherwise hours and minutes: 93,784
            // seconds shows "1d 2h", while 7,500 seconds shows "2h 5m".
            Set("uptime", dashboardUptime.Days > 0 ? $"{dashboardUptime.Days}d {dashboardUptime.Hours}h" : $"{dashboardUptime.Hours}h {dashboardUptime.Minutes}m");
            Set("uptime-hint", "Since Windows started");
            Set("graph-cpu", Percent(s.Cpu));
            Set("graph-ram", Percent(s.RamPercent));
            Set("graph-down", BytesRate(s.DownBps));
            Set("graph-up", BytesRate(s.UpBps));
            Set("session-state", s.EmulatorRunning ? "● Running" : "Closed");
            // EmulatorMb is divided by 1024 for gigabytes, so 3,072 shows "3.00 GB in use".
            Set("session-memory", s.EmulatorMb is null ? "Unavailable" : $"{s.EmulatorMb.Value / 1024d:F2} GB in use");
            Set("recovery-state", needsRecovery > 0 ? "Needs attention" : "Ready");
            if (page == "Live Monitor")
            {
                Set("monitor-cadence", sessionPreferences.Lightweight ? "Lightweight · 3 second samples" : "Live · 0.5 second samples");
                Set("upload", BytesRate(s.UpBps));
                Set("upload-hint", "Gateway network adapters");
                // Replaces the network hint set above, so on Live Monitor the upload rate moves to
                // its own label.
                Set("network-hint", "Gateway network adapters");
                Set("emulator", s.EmulatorMb is null ? "Unavailable" : $"{s.EmulatorMb.Value / 1024d:F2} GB");
                Set("emulator-hint", s.EmulatorRunning ? "Renderer working sets · shared pages may overlap" : "GameLoop is closed");
                Set("available-ram", s.RamAvailableGb is null ? "Unavailable" : $"{s.RamAvailableGb.Value:F1} GB");
                Set("available-ram-hint", "Immediately available physical RAM");
                Set("commit", s.CommitGb is null ? "Unavailable" : $"{s.CommitGb.Value:F1} GB");
                Set("commit-hint", s.CommitLimitGb is null ? "System commit limit unavailable" : $"System commit limit {s.CommitLimitGb.Value:F1} GB");
                Set("disk-free", s.DiskFreeGb is null ? "Unavailable" : $"{s.DiskFreeGb.Value:F1} GB");
                Set("disk-free-hint", s.DiskTotalGb is null ? "System-volume capacity unavailable" : $"{s.DiskTotalGb.Value:F1} GB system-volume capacity");
                Set("processes", s.ProcessCount?.ToString() ?? "Unavailable");
                Set("processes-hint", s.ThreadCount is null ? "Thread count unavailable" : $"{s.ThreadCount.Value:N0} Windows threads");
                Set("monitor-clock", $"Last sample {s.Time:HH:mm:ss.fff} · temperature age " + (s.SensorAgeSeconds is null ? "waiting for sensor" : $"{s.SensorAgeSeconds.Value:F1}s"));
                Set("counter-status", s.CounterSource);
                // Only HandleCount is null-checked here; a null ProcessCount or ThreadCount is
                // formatted by the interpolation as empty text.
                Set("monitor-system", s.HandleCount is null ? "Windows system counts unavailable" : $"Windows system counts · {s.ProcessCount:N0} processes · {s.ThreadCount:N0} threads · {s.HandleCount.Value:N0} handles");
            }
    }
}
