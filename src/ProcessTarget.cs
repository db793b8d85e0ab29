/*
 * Describes one process and renders it as a single display line.
 */
using System.Management;
using System.Text.Json;
using System.Windows;

namespace GameloopFix;

public record ProcessTarget(string Identity, string Name, long Mb, string Priority, bool CanSet = true)
{
    /// <summary>
    /// PID is Identity's text before its first colon; CanSet false appends a protected note.
    /// </summary>
    public override string ToString() => $"{Name} · {Mb} MB · {Priority} · PID {Identity.Split(':')[0]}" + (CanSet ? "" : " · priority protected / unavailable");
}
