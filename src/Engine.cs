using System.Collections.Concurrent;
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.XPath;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace GameloopFix;

public record Module(string Id, string Title, string Category, string Description, int Risk);
public record Device(string Title, string Maker, string Model, string Phone)
{
    public override string ToString() => Title;
}
public sealed class Settings
{
    public string Target { get; set; } = "";
    /// <summary>
    /// Defaults to 4 cores, or fewer on machines with less than 4 logical processors.
    /// </summary>
    public int Cpu { get; set; } = Math.Min(4, Environment.ProcessorCount);
    public int Ram { get; set; } = 4096;
    public int Fps { get; set; } = 60;
    public string Resolution { get; set; } = "1920x1080";
    public bool DirectX { get; set; } = true;
    public bool Cache { get; set; } = true;
    public Device Device { get; set; } = Engine.Devices[0];
    /// <summary>
    /// JsonIgnore fields record what was loaded or edited; they are not saved, but Copy keeps them.
    /// </summary>
    [JsonIgnore] public Device? LoadedDevice { get; internal set; }
    [JsonIgnore] public bool ModelEdited { get; set; }
    public int Dpi { get; set; } = 320;
    public bool ShaderCache { get; set; } = true;
    public bool VSync { get; set; }
    public bool Gles3 { get; set; } = true;
    public bool RenderOptimization { get; set; } = true;
    public bool DedicatedGpu { get; set; } = true;
    public bool AdbDebug { get; set; } = true;
    public bool RootAccess { get; set; }
    public int AntiAliasing { get; set; }
    public int GameDefinition { get; set; }
    /// <summary>
    /// -1 is the default and differs from the 0 defaults of the other game integer settings.
    /// </summary>
    public int GameGraphicsQuality { get; set; } = -1;
    [JsonIgnore] public string LoadedTarget { get; internal set; } = "";
    /// <summary>
    /// Keys compare case-insensitively so setting names match whatever their casing.
    /// </summary>
    [JsonIgnore] public Dictionary<string, ValueState> LoadedValues { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    [JsonIgnore] public HashSet<string> EditedFields { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public void MarkEdited(params string[] names) { foreach (var n in names) EditedFields.Add(n); }
    /// <summary>
    /// The copy gets its own LoadedValues and EditedFields collections, so changes to it do not
    /// reach the source; Device records are shared.
    /// </summary>
    public Settings Copy()
    {
        var s = new Settings
        {
            Target = Target, Cpu = Cpu, Ram = Ram, Fps = Fps, Resolution = Resolution, DirectX = DirectX,
            Cache = Cache, Device = Device, LoadedDevice = LoadedDevice, ModelEdited = ModelEdited, Dpi = Dpi,
            ShaderCache = ShaderCache, VSync = VSync, Gles3 = Gles3, RenderOptimization = RenderOptimization,
            DedicatedGpu = DedicatedGpu, AdbDebug = AdbDebug, RootAccess = RootAccess, AntiAliasing = AntiAliasing,
            GameDefinition = GameDefinition, GameGraphicsQuality = GameGraphicsQuality, LoadedTarget = LoadedTarget
        };
        foreach (var value in LoadedValues) s.LoadedValues[value.Key] = value.Value;
        foreach (var field in EditedFields) s.EditedFields.Add(field); return s;
    }
}
