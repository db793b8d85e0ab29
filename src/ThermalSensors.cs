/*
 * Reads the CPU temperature, the GPU temperature and the GPU usage, and returns each value with a
 * text naming where it came from. GPU values come first from nvidia-smi when it exists. AMD
 * adapters found by LibreHardwareMonitor are used for any GPU value still missing. CPU temperature
 * always comes from one shared LibreHardwareMonitor Computer. That Computer is opened lazily under
 * a lock, kept for later calls, and reset after an error so that a later Read tries to open it
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace GameloopFix;

public static class ThermalSensors
{
    /// <summary>
    /// Guards computer and tried, so opening, updating and closing the shared Computer never
    /// overlap between threads.
    /// </summary>
    static readonly object Gate = new();
    static Computer? computer;
    /// <summary>
    /// Set only after Open returns, so a throwing Open leaves it false and the next Read retries.
    /// </summary>
    static bool tried;
    public static bool CpuDriverInstalled
    {
        get
        {
            // Only checks whether the PawnIO service key exists, so a missing key and an
            // unreadable registry both report false.
            try { using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO"); return key is not null; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Accepts finite readings above 0 and up to 125, so 0, NaN and 130 give null and 125 passes.
    /// </summary>
    public static double? Valid(double value) => double.IsFinite(value) && value > 0 && value <= 125 ? value : null;

    /// <summary>
    /// The first field is a temperature checked by Valid and the second a usage kept only within 0
    /// to 100, despite the tuple names; "61, 45" gives (61, 45), and a single "61" gives (61,
    /// null).
    /// </summary>
    public static (double? Cpu, double? Gpu) ParseNvidiaMetrics(string output)
    {
        var parts = output.Trim().Split(',');
        var cpu = parts.Length > 0 && double.TryParse(parts[0].Trim(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var temperature) ? Valid(temperature) : null;
        double? gpu = parts.Length > 1 && double.TryParse(parts[1].Trim(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var usage) && double.IsFinite(usage) && usage >= 0 && usage <= 100 ? usage : null;
        return (cpu, gpu);
    }

    internal static (double? Temperature, double? Usage) SelectAmdMetrics(IEnumerable<(string Name, SensorType Kind, double? Value)> sensors)
    {
        // Materialized once because the sequence is filtered twice.
        var readings = sensors.ToArray();
        // OrderBy is stable, so among equal ranks the first valid sensor in input order wins; no
        // match yields null.
        double? temperature = readings
            .Where(s => s.Kind == SensorType.Temperature && s.Value is { } value && Valid(value) is not null)
            .OrderBy(s => TemperatureRank(s.Name))
            .Select(s => s.Value)
            .FirstOrDefault();
        double? usage = readings
            .Where(s => s.Kind == SensorType.Load && s.Value is { } value && double.IsFinite(value) && value is >= 0 and <= 100 && LoadRank(s.Name) < 100)
            .OrderBy(s => LoadRank(s.Name))
            .Select(s => s.Value)
            .FirstOrDefault();
        return (temperature, usage);
    }

    internal static int TemperatureRank(string name) => name.Contains("GPU Core", StringComparison.OrdinalIgnoreCase) || name.Contains("GPU Edge", StringComparison.OrdinalIgnoreCase) ? 0 :
        name.Contains("GPU Hot Spot", StringComparison.OrdinalIgnoreCase) ? 1 : 2;

    internal static int LoadRank(string name) => name.Contains("GPU Core", StringComparison.OrdinalIgnoreCase) ? 0 :
        name.Contains("GPU Util", StringComparison.OrdinalIgnoreCase) || name.Contains("GPU Total", StringComparison.OrdinalIgnoreCase) ? 1 :
        name.Contains("D3D 3D", StringComparison.OrdinalIgnoreCase) ? 2 : 100;

    public static ThermalReading Read()
    {
        double? gpu = null, gpuLoad = null;
        string gpuSource = "Supported GPU sensor unavailable", gpuLoadSource = "GPU usage sensor unavailable";
        try
        {
            var smi = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe");
            if (System.IO.File.Exists(smi))
            {
                // Queries only GPU 0, as headerless comma-separated values without units, which is
                // the format ParseNvidiaMetrics expects.
                var nvidia = ParseNvidiaMetrics(WindowsHost.Run(smi, ["--id=0", "--query-gpu=temperature.gpu,utilization.gpu", "--format=csv,noheader,nounits"]).Trim());
                gpu = nvidia.Cpu; gpuLoad = nvidia.Gpu;
                if (gpu is not null) gpuSource = "NVIDIA · GPU index 0";
                if (gpuLoad is not null) gpuLoadSource = "NVIDIA · GPU index 0 utilization";
            }
        }
        catch { gpuSource = "GPU sensor unavailable"; gpuLoadSource = "GPU usage sensor unavailable"; }
        bool driver = CpuDriverInstalled;
        double? cpu = null;
        // The message depends on the driver check, so a missing driver is reported separately from
        // a failed read.
        string source = driver ? "CPU sensor unavailable · check administrator access or hardware support" : "CPU sensor unavailable · PawnIO driver not installed";
        lock (Gate)
        {
            try
            {
                if (!tried) { computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true }; computer.Open(); tried = true; }
                if (computer is not null)
                {
                    // Sensors are refreshed before reading, otherwise Value would hold the
                    // previous sample.
                    foreach (var hardware in computer.Hardware.Where(h => h.HardwareType == HardwareType.Cpu)) hardware.Update();
                    // Preference order is Tctl/Tdie, then any Package sensor, then the hottest
                    // valid temperature; each stage filters out readings rejected by Valid.
                    var sensor = computer.Hardware.Where(h => h.HardwareType == HardwareType.Cpu).SelectMany(h => h.Sensors)
                        .Where(s => s.SensorType == SensorType.Temperature && s.Value is { } value && Valid(value) is not null)
                        .FirstOrDefault(s => s.Name.Contains("Tctl/Tdie", StringComparison.OrdinalIgnoreCase))
                        ?? computer.Hardware.Where(h => h.HardwareType == HardwareType.Cpu).SelectMany(h => h.Sensors).Where(s => s.SensorType == SensorType.Temperature && s.Value is { } value && Valid(value) is not null)
                            .FirstOrDefault(s => s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase))
                        ?? computer.Hardware.Where(h => h.HardwareType == HardwareType.Cpu).SelectMany(h => h.Sensors).Where(s => s.SensorType == SensorType.Temperature && s.Value is { } value && Valid(value) is not null)
                            .OrderByDescending(s => s.Value).FirstOrDefault();
                    if (sensor is not null) { cpu = Valid(sensor.Value!.Value); source = "LibreHardwareMonitor · " + sensor.Name; }
                    var gpuReadings = new List<(string Hardware, double? Temperature, double? Usage)>();
                    foreach (var hardware in computer.Hardware.Where(h => h.HardwareType == HardwareType.GpuAmd))
                    {
                        hardware.Update();
                        var selected = SelectAmdMetrics(hardware.Sensors.Select(s => (s.Name, s.SensorType, s.Value.HasValue ? (double?)s.Value.Value : null)));
                        if (selected.Temperature is not null || selected.Usage is not null) gpuReadings.Add((hardware.Name, selected.Temperature, selected.Usage));
                    }
                    // Picks the busiest adapter, ranking a missing usage as -1; with no readings
                    // this yields the default tuple, whose null fields skip both assignments
                    // below.
                    var adapter = gpuReadings.OrderByDescending(r => r.Usage ?? -1).FirstOrDefault();
                    // NVIDIA values found earlier take precedence, so AMD readings only fill gaps.
                    if (gpu is null && adapter.Temperature is not null) { gpu = adapter.Temperature; gpuSource = "LibreHardwareMonitor · AMD " + adapter.Hardware; }
                    if (gpuLoad is null && adapter.Usage is not null) { gpuLoad = adapter.Usage; gpuLoadSource = "LibreHardwareMonitor · AMD " + adapter.Hardware; }
                }
            }
            catch (Exception ex)
            {
                // Any failure discards the Computer and clears tried so the next Read reopens it;
                // Close errors are ignored so the reset still happens.
                try { computer?.Close(); } catch { }
                computer = null; tried = false; source = "CPU sensor unavailable · " + ex.GetType().Name;
            }
        }
        return new(cpu, gpu, source, gpuSource, gpuLoad, gpuLoadSource);
    }

    /// <summary>
    /// Releases the shared Computer; a later Read opens a new one.
    /// </summary>
    public static void Close() { lock (Gate) { computer?.Close(); computer = null; tried = false; } }
}
