using System.IO;

namespace GameloopFix;

// The installer asks for Android debugging (GameLoop's AdbDisable = 0) so Graphics Editor can
// connect on first use. The request is a small marker in StateDir; every launch, and the window's
// Tick while it is pending, tries it again until GameLoop has a settings key to write.
public static class InstallerAdb {
    private static string PendingPath => Path.Combine(WindowsHost.StateDir, "installer-adb-pending.txt");
    public static bool Pending => File.Exists(PendingPath);
    /// <summary>
    /// The window's journal, set in its constructor. backups.json then has one writer while the
    /// window is open, so neither side drops the other's entries. Without a window the step opens
    /// its own journal on the same file.
    /// </summary>
    public static Journal? Journal;

    /// <summary>Records the request, then tries it at once. Never throws: startup must go on.</summary>
    public static int RunInstaller() {
        try {
            Directory.CreateDirectory(WindowsHost.StateDir);
            File.WriteAllText(PendingPath, "0");
        } catch { return 1; }
        return TryApplyPending();
    }

    /// <summary>
    /// 0: nothing pending, or applied and read back with the emulator closed (marker removed).
    /// 1: failed. 2: no installation with one unambiguous settings key yet. 3: saved while the
    /// emulator runs. Codes 1, 2 and 3 keep the marker. Never throws.
    /// </summary>
    public static int TryApplyPending() {
        try {
            if (!Pending) return 0;
            string[] targets = GameLoopLauncher.DetectAll().Select(GameLoopConfig.TargetFor).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (targets.Length == 0) return 2;
            using var host = new WindowsHost();
            var journal = Journal ?? new Journal(Path.Combine(WindowsHost.StateDir, "backups.json"), host);
            // The same steps as Graphics Editor's EnableAdbForGraphics, for every installation.
            foreach (string target in targets) {
                ValueState current = WindowsHost.RegRead(target, "AdbDisable");
                GameLoopConnection.RetireResetAdb(journal, target, current);
                Change? change = GameLoopConnection.PlanEnableAdb(target, current);
                if (change != null) journal.Apply(change);
                if (WindowsHost.RegRead(target, "AdbDisable") != WindowsHost.Dword(0)) return 1;
            }
            if (WindowsHost.EmulatorRunning) return 3;
            File.Delete(PendingPath);
            return 0;
        } catch { return 1; }
    }
}
