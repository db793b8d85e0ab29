/*
 * Turns a planned list of GameLoop changes into a readable before-and-after summary for the user
 * to confirm. Preview collects the plan's names, emits one line per recognised setting group, and
 * formats values through small helpers that read DWord states as integers. Numeric fields take
 * their before value from the settings' loaded values, while on/off switches take both sides from
 * the change itself. Any plan name outside the recognised set, or a plan that yields no lines,
 * raises an IOException instead of a partial summary.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GameloopFix;

public static class StudioReview
{
    /// <summary>
    /// Yields an integer only for an existing DWord state, deserializing its Data as JSON; missing,
    /// absent or non-DWord states give null, which the formatters show as Default.
    /// </summary>
    private static int? Number(ValueState state) => state is null || !state.Exists || state.Kind != "DWord" ? null : System.Text.Json.JsonSerializer.Deserialize<int>(state.Data);
    private static string DisplayNumber(int? value) => value?.ToString() ?? "Default";
    /// <summary>
    /// Treats the value as megabytes: 6144 becomes "6 GB" and 1536 becomes "1.5 GB".
    /// </summary>
    private static string Memory(int? value) => value is null ? "Default" : $"{value.Value/1024.0:0.#} GB";
    /// <summary>
    /// With invert set, 0 means On; for example AdbDisable 0 shows ADB debugging as On, and any
    /// value other than the On value shows Off.
    /// </summary>
    private static string Switch(int? value, bool invert = false) => value is null ? "Default" : value.Value == (invert ? 0 : 1) ? "On" : "Off";
    private static string Resolution(Settings settings)
    {
        var width = Number(settings.LoadedValues.GetValueOrDefault("VMResWidth"));
        var height = Number(settings.LoadedValues.GetValueOrDefault("VMResHeight"));
        // Both dimensions must be loaded DWords, otherwise the pair is shown as Default.
        return width is null || height is null ? "Default" : $"{width} × {height}";
    }

    public static string Preview(Settings settings, System.Collections.Generic.IReadOnlyList<Change> plan)
    {
        // Case-insensitive so plan names match the lookups below regardless of casing.
        var changes = plan.Select(c => c.Name).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        bool Any(params string[] names) => names.Any(changes.Contains);

        if (Any("VMCpuCount")) lines.Add($"CPU allocation: {DisplayNumber(Number(settings.LoadedValues.GetValueOrDefault("VMCpuCount")))} → {settings.Cpu}");
        if (Any("VMMemorySizeInMB")) lines.Add($"Memory allocation: {Memory(Number(settings.LoadedValues.GetValueOrDefault("VMMemorySizeInMB")))} → {Memory(settings.Ram)}");
        if (Any("VMResWidth", "VMResHeight")) lines.Add($"Resolution: {Resolution(settings)} → {settings.Resolution.Replace("x", " × ")}{(GameLoopConfig.IsIpadResolution(settings.Resolution)?" (iPad view)":"")}");
        if (Any("VMDPI")) lines.Add($"Render DPI: {DisplayNumber(Number(settings.LoadedValues.GetValueOrDefault("VMDPI")))} → {settings.Dpi}");

        // Invert marks AdbDisable, whose stored 0 is displayed as On.
        var switches = new Dictionary<string, (string Label, bool Invert)>
        {
            ["ForceDirectX"] = ("DirectX+ rendering", false), ["LocalShaderCacheEnabled"] = ("Render cache", false),
            ["ShaderCacheEnabled"] = ("Global render cache", false), ["VSyncEnabled"] = ("Vertical sync", false),
            ["EnableGLESv3"] = ("OpenGL ES 3", false), ["RenderOptimizeEnabled"] = ("Render optimization", false),
            ["GraphicsCardEnabled"] = ("Dedicated GPU", false), ["AdbDisable"] = ("ADB debugging", true),
            ["RootEnabled"] = ("Android root access", false)
        };
        foreach (var (name, info) in switches)
            if (Any(name))
            {
                var change = plan.First(c => c.Name == name);
                // Switch rows read both sides from the plan entry, not from the loaded values.
                lines.Add($"{info.Label}: {Switch(Number(change.ExpectedBefore), info.Invert)} → {Switch(Number(change.After), info.Invert)}");
            }
        // Any value other than 0, 1 or 2 falls through to Installed option.
        if (Any("FxaaQuality")) lines.Add("Anti-aliasing: " + (settings.AntiAliasing is 0 ? "Off" : settings.AntiAliasing is 1 ? "Balanced" : settings.AntiAliasing is 2 ? "Ultra" : "Installed option"));
        if (Any("com.tencent.ig_ContentScale")) lines.Add("PUBG MOBILE Game Definition: " + (settings.GameDefinition is 0 ? "SD 720P" : settings.GameDefinition is 1 ? "HD 1080P" : settings.GameDefinition is 2 ? "FHD 2K" : "Installed option"));
        if (Any("com.tencent.ig_RenderQuality"))
            lines.Add("PUBG MOBILE Graphics Quality: " + (settings.GameGraphicsQuality is -1 ? "Automatic" : settings.GameGraphicsQuality is 0 ? "Smooth" : settings.GameGraphicsQuality is 1 ? "Balanced" : settings.GameGraphicsQuality is 2 ? "HD" : "Installed option"));

        if (Any("VMDeviceManufacturer", "VMDeviceModel", "VMPhoneDevice", "Premium profile catalogue"))
            lines.Add($"Premium model: {settings.LoadedDevice?.Title ?? "Installed model"} → {settings.Device.Title}");

        // Must list every name handled above; a name missing here makes Preview refuse the whole
        // plan.
        var known = switches.Keys.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        known.UnionWith(new[]{"VMCpuCount","VMMemorySizeInMB","VMResWidth","VMResHeight","VMDPI","FxaaQuality",
            "com.tencent.ig_ContentScale","com.tencent.ig_RenderQuality",
            "VMDeviceManufacturer","VMDeviceModel","VMPhoneDevice","Premium profile catalogue"});
        if (changes.Any(name => !known.Contains(name)))
            throw new IOException("A GameLoop preference could not be shown for review. No changes were applied.");
        if (lines.Count == 0) throw new IOException("No visible GameLoop settings are ready to apply.");
        // Each line is prefixed with a bullet and the recovery note is appended after a blank
        // line.
        return string.Join("\n", lines.Select(line => "• " + line)) + "\n\nYour previous choices are saved for recovery. Restart only the Android emulator after applying; AppMarket can stay open.";
    }
}
