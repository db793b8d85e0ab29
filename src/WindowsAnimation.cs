/*
 * Reads and sets the Windows window-animation setting both at run time, through
 * SystemParametersInfo, and as the MinAnimate registry value. Both values are carried together as
 * one JSON snapshot inside a ValueState. Write applies a snapshot, reads it back to verify it, and
 * restores the previous state when any step fails.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace GameloopFix;

public record AnimationSnapshot(int Enabled, ValueState Registry);
public static class WindowsAnimation
{
    const string Target = @"HKCU|64|Control Panel\Desktop\WindowMetrics";
    /// <summary>
    /// When set, replaces only the forward registry write, so a test can inject a failure; rollback
    /// still uses the real writer.
    /// </summary>
    internal static Action<ValueState>? RegistryWriterForTest;

    [DllImport("user32.dll", SetLastError = true)] static extern bool SystemParametersInfo(uint action, uint parameter, ref ANIMATIONINFO data, uint flags);
    public static ValueState Read()
    {
        // Size must be 8, matching the struct's two 4-byte fields.
        var info = new ANIMATIONINFO { Size = 8 };
        if (!SystemParametersInfo(0x48, 8, ref info, 0)) throw new Win32Exception();
        return State(new(info.Enabled, WindowsHost.RegRead(Target, "MinAnimate")));
    }
    static ValueState State(AnimationSnapshot snapshot) => new(true, "Animation", JsonSerializer.Serialize(snapshot));
    /// <summary>
    /// Builds the target state with the runtime flag and the registry text both "1" or "0".
    /// </summary>
    public static ValueState Desired(bool enabled) => State(new(enabled ? 1 : 0, WindowsHost.Text(enabled ? "1" : "0")));
    public static void Write(ValueState value)
    {
        if (value.Kind != "Animation") throw new ArgumentException("Invalid animation backup.");
        var snapshot = JsonSerializer.Deserialize<AnimationSnapshot>(value.Data) ?? throw new ArgumentException("Invalid animation snapshot.");
        if (snapshot.Enabled is not 0 and not 1) throw new ArgumentException("Invalid animation state.");
        // Captures the current state before any change so rollback has something to restore.
        var current = Read(); var previous = JsonSerializer.Deserialize<AnimationSnapshot>(current.Data)!;
        try
        {
            SetRuntime(snapshot.Enabled);  // Availability: both runtime and policy changes are read back before reporting success.
            if (RegistryWriterForTest is { } fault) fault(snapshot.Registry); else WriteRegistry(snapshot.Registry);
            if (Read() != value) throw new IOException("Animation read-back verification failed.");
        }
        catch (Exception original)
        {
            // Rollback restores runtime then registry and verifies it; if that fails, both
            // exceptions are combined, otherwise the original exception is rethrown unchanged.
            try { SetRuntime(previous.Enabled); WriteRegistry(previous.Registry); if (Read() != current) throw new IOException("Animation rollback read-back verification failed."); }
            catch (Exception recovery) { throw new AggregateException("Animation update and rollback failed. The original journal snapshot is retained for recovery.", original, recovery); }
            throw;
        }
    }
    static void SetRuntime(int enabled)
    { var info = new ANIMATIONINFO { Size = 8, Enabled = enabled }; if (!SystemParametersInfo(0x49, 8, ref info, 2)) throw new Win32Exception(); }
    static void WriteRegistry(ValueState value) => new WindowsHost().Write(new() { Target = Target, Name = "MinAnimate" }, value);
    struct ANIMATIONINFO { public uint Size; public int Enabled; }
}
