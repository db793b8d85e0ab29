/*
 * Records hold installation paths, editions and versions, a launch path, a shortcut path with its
 * SHA-256 text, and engine or install choices whose ToString gives a display label.
 */
namespace GameloopFix;

public sealed record GameLoopInstallation(string Root, string Launcher, string Emulator, string Edition, string LauncherVersion, string EmulatorVersion, string AndroidEngineArchitecture);

public sealed record GameLoopLaunchSelection(string Path, string Root);

public sealed record GameLoopShortcutReceipt(string Path, string Sha256);

public sealed record GameLoopEngineChoice(int VmId, string Architecture)
{
    /// <summary>
    /// For VmId 2 and Architecture x64 this gives "Android x64 · VM 2".
    /// </summary>
    public override string ToString() => $"Android {Architecture} · VM {VmId}";
}

public sealed record GameLoopInstallChoice(GameLoopInstallation Installation)
{
    public override string ToString() => $"{Installation.Edition} · {Installation.AndroidEngineArchitecture} · {Installation.Root}";
}
