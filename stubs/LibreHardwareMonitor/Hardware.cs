// Stand-in for the sensor library's LibreHardwareMonitor.Hardware namespace: only the members the
// program calls. It stands in for hardware, so a Computer lists none and the program reports its
// sensors as unavailable.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuAmd }

public enum SensorType { Load, Temperature }

public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    /// <summary>No hardware is opened by the stand-in, so the list stays empty.</summary>
    public IList<IHardware> Hardware { get; } = new List<IHardware>();
    public void Open() { }
    public void Close() { }
}
