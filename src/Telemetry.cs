using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace GameloopFix;

/// <summary>
/// Cpu and Gpu are °C; GpuLoad is GPU usage in % from nvidia-smi or the AMD sensor. Each source
/// names where its value came from or why it is missing.
/// </summary>
public record ThermalReading(double? Cpu, double? Gpu, string CpuSource, string GpuSource, double? GpuLoad, string GpuLoadSource);

/// <summary>
/// Takes one live Sample of the whole PC. Read runs on the thread pool, one call at a time; a value
/// that cannot be measured stays null and the sources say why.
/// </summary>
public sealed class Telemetry : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    struct PerformanceInformation { public uint Size; public nuint CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize; public uint HandleCount, ProcessCount, ThreadCount; }
    [DllImport("psapi.dll", SetLastError = true)] static extern bool GetPerformanceInfo(out PerformanceInformation information, uint size);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    readonly PdhCpuUtility cpu = new();
    (long Idle, long Kernel, long User)? previousTimes;
    PerformanceCounter? disk;
    PerformanceCounter[] gpuEngines = [];
    DateTime gpuListed;
    Dictionary<string, (long In, long Out)>? previousNetwork;
    DateTime previousNetworkAt;
    // The sensor reading and the time it was taken are kept together under the lock, because the
    // background refresh replaces them while Read is running.
    readonly object thermalGate = new();
    (ThermalReading Reading, DateTime At)? thermal;
    Task? thermalRefresh;

    public FpsCapture Frames { get; } = new();
    public string CounterStatus { get; private set; } = "Windows counters warming up";

    public Sample Read()
    {
        var now = DateTime.Now;
        var used = new List<string>(); var failed = new List<string>();
        string cpuSource = "Whole PC · Windows system times";
        double? cpuValue = cpu.Read();
        if (cpuValue is not null) { cpuSource = "Whole PC · Processor Utility"; used.Add("Processor Utility"); }
        else if (GetSystemTimes(out long idle, out long kernel, out long user))
        {
            // Kernel time includes idle time, so busy is the non-idle share of kernel plus user.
            // The first call has nothing to compare with and stays null.
            if (previousTimes is { } old && kernel - old.Kernel + user - old.User > 0) cpuValue = Math.Clamp(100 * (1 - (double)(idle - old.Idle) / (kernel - old.Kernel + user - old.User)), 0, 100);
            previousTimes = (idle, kernel, user);
            used.Add("system times");
        }
        else failed.Add("system times");

        var (total, available) = WindowsHost.Memory();
        double ramUsed = total - available;

        // A running renderer that cannot be read makes the whole value unavailable rather than
        // undercounted.
        double? emulatorMb = 0; bool emulatorRunning = false;
        foreach (var name in WindowsHost.EmulatorNames)
            foreach (var process in Process.GetProcessesByName(name))
                using (process)
                {
                    emulatorRunning = true;
                    try { emulatorMb += process.WorkingSet64 / 1048576d; } catch { emulatorMb = null; }
                }
        if (!emulatorRunning) emulatorMb = null;

        double? gpu = null;
        try
        {
            var values = new List<(string Name, double Value)>();
            foreach (var counter in gpuEngines)
                // An instance whose process ended throws; it is skipped and the list renewed.
                try { values.Add((counter.InstanceName, counter.NextValue())); } catch (InvalidOperationException) { gpuListed = default; }
            gpu = TelemetryValues.Busiest3DEngine(values);
            // 3D engine instances come and go with processes, so the list is renewed every 10 s,
            // after the values are taken: the first value of a rate counter is always 0, so each
            // new one is primed here and read from the next sample on.
            if (DateTime.UtcNow - gpuListed > TimeSpan.FromSeconds(10))
            {
                foreach (var counter in gpuEngines) counter.Dispose();
                gpuEngines = [];
                gpuListed = DateTime.UtcNow;
                gpuEngines = new PerformanceCounterCategory("GPU Engine").GetInstanceNames().Where(n => n.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase))
                    .Select(n => new PerformanceCounter("GPU Engine", "Utilization Percentage", n, true)).ToArray();
                foreach (var counter in gpuEngines) try { counter.NextValue(); } catch { }
            }
            used.Add("GPU Engine");
        }
        catch (Exception ex) { failed.Add("GPU Engine " + ex.GetType().Name); gpuListed = default; }

        double? diskBusy = null;
        string? drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        try
        {
            // A new counter is primed only: its first value is always 0, so it is read from the
            // next sample on.
            if (disk is null) { disk = new PerformanceCounter("LogicalDisk", "% Idle Time", drive!.TrimEnd('\\'), true); disk.NextValue(); }
            else diskBusy = TelemetryValues.BusyFromIdle(disk.NextValue());
            used.Add("LogicalDisk " + disk.InstanceName);
        }
        catch (Exception ex) { failed.Add("LogicalDisk " + ex.GetType().Name); disk?.Dispose(); disk = null; }

        double? down = null, up = null;
        try
        {
            var current = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Count > 0)
                .ToDictionary(n => n.Id, n => { var statistics = n.GetIPStatistics(); return (statistics.BytesReceived, statistics.BytesSent); });
            // The first sample has nothing to compare with, so its rates stay unknown.
            if (previousNetwork is not null) (down, up) = NetworkRates.Calculate(previousNetwork, current, (DateTime.UtcNow - previousNetworkAt).TotalSeconds);
            previousNetwork = current; previousNetworkAt = DateTime.UtcNow;
            used.Add("gateway adapters");
        }
        catch (Exception ex) { failed.Add("Network " + ex.GetType().Name); }

        double? diskFree = null, diskTotal = null;
        try { var info = new DriveInfo(drive!); diskFree = info.AvailableFreeSpace / 1073741824d; diskTotal = info.TotalSize / 1073741824d; }
        catch (Exception ex) { failed.Add("Drive " + ex.GetType().Name); }

        double? commit = null, commitLimit = null; uint? processes = null, threads = null, handles = null;
        if (GetPerformanceInfo(out var performance, (uint)Marshal.SizeOf<PerformanceInformation>()))
        {
            // Commit values are counted in pages.
            commit = (double)performance.CommitTotal * performance.PageSize / 1073741824d;
            commitLimit = (double)performance.CommitLimit * performance.PageSize / 1073741824d;
            processes = performance.ProcessCount; threads = performance.ThreadCount; handles = performance.HandleCount;
            used.Add("GetPerformanceInfo");
        }
        else failed.Add("GetPerformanceInfo");

        // Sensors are slow (nvidia-smi), so a refresh runs in the background every 5 s and this
        // read uses the last finished one.
        (ThermalReading Reading, DateTime At)? cached;
        lock (thermalGate)
        {
            cached = thermal;
            if ((cached is null || DateTime.UtcNow - cached.Value.At > TimeSpan.FromSeconds(5)) && (thermalRefresh is null || thermalRefresh.IsCompleted))
                thermalRefresh = Task.Run(() => { var reading = ThermalSensors.Read(); lock (thermalGate) thermal = (reading, DateTime.UtcNow); });
        }
        double? age = cached is { } c ? (DateTime.UtcNow - c.At).TotalSeconds : null;
        // Readings older than 15 s are not shown as current.
        bool fresh = age <= 15;
        var sensor = cached?.Reading;
        string Stale(string source) => $"Stale sensor reading ({age:F0}s old) · {source}";
        string cpuTempSource = sensor is null ? "Waiting for sensor" : fresh ? sensor.CpuSource : Stale(sensor.CpuSource);
        string gpuTempSource = sensor is null ? "Waiting for sensor" : fresh ? sensor.GpuSource : Stale(sensor.GpuSource);
        string gpuFallback = "";
        if (gpu is null && fresh && sensor!.GpuLoad is not null) { gpu = sensor.GpuLoad; gpuFallback = " · GPU usage from " + sensor.GpuLoadSource; }

        var frame = emulatorRunning ? Frames.ReadGameLoop() : Frames.ReadDetailed();
        CounterStatus = "Windows counters · " + string.Join(", ", used) + (failed.Count > 0 ? " · unavailable: " + string.Join(", ", failed) : "") + gpuFallback;
        return new Sample(Time: now, Cpu: cpuValue, RamPercent: 100 * ramUsed / total, RamGb: ramUsed / 1073741824d, EmulatorMb: emulatorMb, Gpu: gpu, Disk: diskBusy,
            DownBps: down, UpBps: up, UptimeSeconds: Environment.TickCount64 / 1000.0, DiskFreeGb: diskFree, DiskTotalGb: diskTotal,
            CpuTemp: fresh ? sensor!.Cpu : null, GpuTemp: fresh ? sensor!.Gpu : null, Fps: frame.Fps, FrameMs: frame.FrameMs,
            CpuTempSource: cpuTempSource, GpuTempSource: gpuTempSource, FpsSource: frame.Status, CpuSource: cpuSource,
            RamAvailableGb: available / 1073741824d, RamTotalGb: total / 1073741824d, CommitGb: commit, CommitLimitGb: commitLimit,
            ProcessCount: processes, ThreadCount: threads, HandleCount: handles, EmulatorRunning: emulatorRunning,
            SensorAgeSeconds: age, CounterSource: CounterStatus);
    }

    public void Dispose()
    {
        Frames.Dispose();
        cpu.Dispose();
        disk?.Dispose();
        foreach (var counter in gpuEngines) counter.Dispose();
        ThermalSensors.Close();
    }
}
