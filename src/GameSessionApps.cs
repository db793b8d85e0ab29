/*
 * Finds visible windowed apps in the current session that the user may ask to close, and sends
 * them a normal close request. AllowedPath excludes executables in the Windows folder or the game
 * root, this program itself, and explorer. RequestClose lists the apps again and checks the
 * process identity twice, so it only acts on a process that still matches what the user picked.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace GameloopFix;

public static partial class GameSessionApps
{
    public static bool AllowedPath(string path, string gameRoot)
    {
        // Relative paths and non-.exe files are rejected before GetFullPath could resolve them
        // against the current directory.
        if (!Path.IsPathFullyQualified(path) || !Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            return false;
        path = Path.GetFullPath(path);
        var windows = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        // The trailing separator keeps sibling folders such as "C:\WindowsApps" from matching the
        // Windows folder.
        return !path.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith(Path.GetFullPath(gameRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            !path.Equals(Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) &&
            !Path.GetFileName(path).Equals("explorer.exe", StringComparison.OrdinalIgnoreCase);
    }

    public static ManagedApp[] List()
    {
        var rows = new List<ManagedApp>();
        string root;
        try { root = GameLoopCleaner.InstallRoot(); }
        catch { root = Path.Combine(WindowsHost.StateDir, "nonexistent-game"); }
        foreach (var process in Process.GetProcesses())
            using (process)
                try
                {
                    // This skips this program, processes in other sessions and processes without a
                    // main window.
                    if (process.Id == Environment.ProcessId ||
                        process.SessionId != Process.GetCurrentProcess().SessionId ||
                        process.MainWindowHandle == IntPtr.Zero) continue;
                    var image = WindowsHost.ProcessImage(process);
                    if (image is null || !AllowedPath(image, root)) continue;
                    WindowsHost.EnsureNoReparse(image);
                    rows.Add(new(image, process.ProcessName, WindowsHost.IdentityOf(process), process.WorkingSet64 / 1048576));
                }
                catch { continue; }
        // Apps using the most memory come first.
        return rows.OrderByDescending(p => p.Mb).ToArray();
    }

    public static string RequestClose(ManagedApp app)
    {
        // If the app is gone, the request is cancelled; SingleOrDefault throws if two rows share
        // the identity and path. The process id is the part of the identity before the first
        // colon.
        var current = List().SingleOrDefault(p => p.Identity == app.Identity && p.Path.Equals(app.Path, StringComparison.OrdinalIgnoreCase))
            ?? throw new IOException("App ended or changed; close request cancelled.");
        using var process = Process.GetProcessById(int.Parse(current.Identity.Split(':')[0]));
        // Checking again after opening catches an id that was reused between the listing and the
        // open.
        if (WindowsHost.IdentityOf(process) != current.Identity)
            throw new IOException("Process identity changed.");
        return process.CloseMainWindow()
            ? $"{app.Name}: normal close requested. Any save-work prompt must be handled by you; no force-kill."
            : $"{app.Name}: normal close was not accepted; left running.";
    }
}
