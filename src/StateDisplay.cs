using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace GameloopFix;

/// <summary>
/// Short text for a journaled value, as the review, backup and analysis pages show it. Binary
/// payloads are summarised by size and hash, never shown whole.
/// </summary>
public static class StateDisplay
{
    public static string Format(ValueState? v)
    {
        if (v is null) return "Not read";
        if (!v.Exists) return "Not set (absent)";
        try
        {
            switch (v.Kind)
            {
                case "DWord" or "QWord": return JsonSerializer.Deserialize<long>(v.Data).ToString(CultureInfo.InvariantCulture);
                case "String" or "ExpandString": return JsonSerializer.Deserialize<string>(v.Data) ?? "";
                case "MultiString": return string.Join("; ", JsonSerializer.Deserialize<string[]>(v.Data) ?? []);
                case "FileBytes" or "PubgSave":
                    var bytes = Convert.FromBase64String(v.Data);
                    return string.Format(CultureInfo.InvariantCulture, "{0:N0} bytes · SHA-256 {1}…", bytes.Length, Convert.ToHexString(SHA256.HashData(bytes))[..12]);
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException) { }
        return v.Kind + ": " + (v.Data.Length > 80 ? v.Data[..80] + "…" : v.Data);
    }
}
