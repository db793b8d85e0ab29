/*
 * Runs a PowerShell script after binding the supplied data to $d. The data is serialized to JSON
 * and embedded as Base64. The whole source is then sent UTF-16 Base64-encoded through
 * -EncodedCommand.
 */
using System.Text;
using System.Text.Json;

namespace GameloopFix;

public static class PowerShellBridge
{
    public static string Run(string script, object? data = null)
    {
        // Base64 keeps quotes in the JSON from breaking the single-quoted literal.
        string json = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data)));
        var source = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; $d=ConvertFrom-Json ([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + json + "'))); " + script;
        return WindowsHost.Run("powershell.exe", "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(source)));
    }
}
