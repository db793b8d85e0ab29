using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameloopFix;

// GameLoop offers the phone profiles listed in ui\phone_device.json (TGB) and
// ui\phone_device_oversea.json (Global). A premium model writes its profile name to VMPhoneDevice,
// so that name must be in the catalogue too; Plan adds the missing ones ahead of the model fields.
public static class DeviceCatalog {
    /// <summary>The text GameLoop stores in VMPhoneDevice for this model.</summary>
    public static string ProfileName(Device d) => d.Phone;

    /// <summary>One file-content change per catalogue that lacks a premium profile; empty when none does.</summary>
    public static List<Change> Plan() {
        var changes = new List<Change>();
        foreach (var install in GameLoopLauncher.DetectAll())
            foreach (string name in new[] { "phone_device.json", "phone_device_oversea.json" }) {
                string path = Path.Combine(install.Root, "ui", name);
                if (!File.Exists(path)) continue;
                byte[] current = FileVault.ReadBytes(path), merged = Merge(current);
                if (merged.AsSpan().SequenceEqual(current)) continue;
                changes.Add(new Change { Kind = "file-content", Module = "device-catalog", Target = path, Name = "Premium profile catalogue",
                    ExpectedBefore = new ValueState(true, "FileBytes", Convert.ToBase64String(current)), After = new ValueState(true, "FileBytes", Convert.ToBase64String(merged)) });
            }
        return changes;
    }

    /// <summary>
    /// Appends every Engine.Devices profile the array does not hold yet; existing entries keep their
    /// content. A catalogue that already holds them all is returned unchanged.
    /// </summary>
    internal static byte[] Merge(byte[] catalogue) {
        var entries = JsonNode.Parse(new MemoryStream(catalogue)) as JsonArray
            ?? throw new IOException("The GameLoop phone profile catalogue is not a JSON list; it was left unchanged.");
        Device[] missing = Engine.Devices.Where(d => !entries.Any(e => Holds(e, ProfileName(d)))).ToArray();
        if (missing.Length == 0) return catalogue;
        foreach (Device d in missing) entries.Add(new JsonObject { ["Title"] = d.Title, ["Maker"] = d.Maker, ["Model"] = d.Model, ["Phone"] = d.Phone });
        // Relaxed escaping keeps the existing (often Chinese) titles as readable text.
        return JsonSerializer.SerializeToUtf8Bytes(entries, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    // A profile is present when the entry holds its name as a string value, at any depth.
    private static bool Holds(JsonNode? node, string text) => node switch {
        JsonValue v => v.TryGetValue<string>(out string? s) && s == text,
        JsonObject o => o.Any(p => Holds(p.Value, text)),
        JsonArray a => a.Any(n => Holds(n, text)),
        _ => false };
}
