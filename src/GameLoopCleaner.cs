/*
 * Finds a TxGameAssistant/GameLoop installation, stops its running processes, plans cache
 * quarantine and removes the whole installation. InstallRoot and ValidateInstall fix the install
 * root. Processes lists running images under that root or under a launcher folder from the
 * uninstall registry, and Destroy kills a reviewed subset of them. PreviewRemoval gathers
 * directories, registry keys, services and shortcuts into a RemovalPlan. Remove only acts after
 * rebuilding that preview and finding it identical to the plan. It exports registry keys first,
 * then deletes services, shortcuts, directories and keys, and logs each failure instead of
 * stopping.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace GameloopFix;

public static class GameLoopCleaner
{
    /// <summary>
    /// Only strict descendants match: the root itself fails because the root has no trailing
    /// separator while the test string does. Appending the separator also stops sibling prefixes,
    /// so C:\X\TxGameAssistant2\a.exe is not inside C:\X\TxGameAssistant.
    /// </summary>
    public static bool Within(string path, string root)
    {
        var full = Path.GetFullPath(path);
        var container = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        return full.StartsWith(container + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    public static string InstallRoot()
    {
        // Takes the grandparent of the executable: for X\A\B.exe the root is X. A missing parent
        // yields "", which ValidateInstall cannot accept.
        var root = Directory.GetParent(WindowsHost.FindExe())?.Parent?.FullName ?? "";
        ValidateInstall(root);
        return root;
    }
    public static void ValidateInstall(string root)
    {
        root = Path.GetFullPath(root);
        // The root's last segment must be TxGameAssistant and AppMarket\AppMarket.exe must exist
        // beneath it; otherwise nothing downstream runs.
        if (!Path.GetFileName(Path.TrimEndingDirectorySeparator(root)).Equals("TxGameAssistant", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(Path.Combine(root, "AppMarket", "AppMarket.exe")))
            throw new IOException("A verified TxGameAssistant installation with AppMarket.exe is required. No broad folder deletion is allowed.");
        WindowsHost.EnsureNoReparse(root);
    }
    public static List<CleanerProcess> Processes(string root)
    {
        var result = new List<CleanerProcess>();
        // Launcher folders from the uninstall registry count as install roots too. Duplicates are
        // removed case-insensitively.
        var roots = new[] { root }.Concat(Launchers().Select(l => l.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var process in Process.GetProcesses())
        {
            // Each Process object is disposed. A process that exits or denies access while its
            // image is read is skipped silently.
            using (process)
            {
                try
                {
                    var path = WindowsHost.ProcessImage(process);
                    if (!roots.Any(r => Within(path, r))) continue;
                    // The identity is stored so that Destroy can detect a PID reused by another
                    // process before it kills anything.
                    result.Add(new CleanerProcess(process.Id, WindowsHost.IdentityOf(process), process.ProcessName, path));
                }
                catch { }
            }
        }
        return result;
    }
    public static string Destroy(IReadOnlyList<CleanerProcess> reviewed, string root)
    {
        ValidateInstall(root);
        var logs = new List<string>();
        int stopped = 0;
        var handles = new List<Process>();
        // The reviewed list comes from the caller, so each entry's path is checked again against
        // these roots.
        var roots = new[] { root }.Concat(Launchers().Select(l => l.Path)).ToArray();
        if (reviewed.Any(p => p.Name.Equals("QMEmulatorService", StringComparison.OrdinalIgnoreCase)))
        {
            var service = ServicePath("QMEmulatorService");
            // The service stop is only requested when its registry image lies under the install
            // root. Failure is logged and the process loop still runs.
            if (service != null && Within(service, root)) { try { WindowsHost.Run("sc.exe", "stop", "QMEmulatorService"); logs.Add("Owned QMEmulatorService stop requested."); } catch (Exception e) { logs.Add("Service stop: " + e.Message); } }
        }
        foreach (var candidate in reviewed)
        {
            try
            {
                if (!roots.Any(r => Within(candidate.Path, r))) throw new IOException("Process path is outside the reviewed installation.");
                var live = Process.GetProcessById(candidate.Pid);
                try
                {
                    // A changed identity means the PID now belongs to another process, so that
                    // process is skipped.
                    if (WindowsHost.IdentityOf(live) != candidate.Identity) throw new IOException("Process identity changed; skipped.");
                    live.Kill();
                    // Killed handles stay open for the exit wait below. On any failure the handle
                    // is disposed and the error goes to the outer catch, which logs it.
                    handles.Add(live);
                }
                catch { live.Dispose(); throw; }
            }
            catch (Exception e) { logs.Add(candidate.Name + ": " + e.Message); }
        }
        foreach (var process in handles)
        {
            using (process)
            {
                // The wait is 3000 ms per killed process, so three stubborn processes can take
                // about nine seconds. Only confirmed exits count toward the total.
                try { if (!process.WaitForExit(3000)) throw new IOException("Process did not exit."); stopped++; }
                catch (Exception e) { logs.Add("Exit verification: " + e.Message); }
            }
        }
        // The count of remaining processes comes from a fresh Processes scan taken after the
        // kills.
        return $"{stopped} reviewed GameLoop processes stopped.\n" + string.Join("\n", logs)
            + $"\n{Processes(root).Count} identifiable GameLoop processes remain. Protected processes may require administrator access.";
    }
    public static string[] CacheRoots(string root)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Two folders lie under the install root and two under the user's LocalApplicationData.
        return [
            Path.Combine(root, "ui", "ShaderCache"),
            Path.Combine(root, "ui", "cache"),
            Path.Combine(local, @"Tencent\MobileGamePC\ShaderCache"),
            Path.Combine(local, @"Tencent\TxGameAssistant\ShaderCache"),
        ];
    }
    public static List<Change> CachePlan(string root)
    {
        // The emulator must be closed before planning. CollectCacheFiles skips that check for
        // internal callers.
        WindowsHost.RequireClosedEmulator();
        return CollectCacheFiles(root);
    }
    internal static List<Change> CollectCacheFiles(string root)
    {
        ValidateInstall(root);
        var changes = new List<Change>();
        // Only existing folders are scanned, and each folder is scanned once even when two entries
        // differ only by case.
        foreach (var folder in CacheRoots(root).Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
        {
            WindowsHost.EnsureNoReparse(folder);
            // Reparse points are skipped rather than followed. An inaccessible entry throws and
            // aborts the whole plan.
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false }))
            {
                // The check runs before each add, so a plan holds at most 2000 files, and the
                // 2001st file aborts it.
                if (changes.Count >= 2000) throw new IOException("More than 2,000 cache files found; use the emulator's own repair controls.");
                WindowsHost.EnsureNoReparse(file.FullName);
                // Each file gets its own quarantine path under the state directory. The After text
                // is derived from a hash of the file's full path.
                changes.Add(new Change { Kind = "file", Module = "gameloop-cache", Target = file.FullName, Name = Path.Combine(WindowsHost.StateDir, "quarantine", Guid.NewGuid().ToString("N")), After = WindowsHost.Text("quarantine:" + WindowsHost.Hash(file.FullName)) });
            }
        }
        return changes;
    }
    private static string[] DataRoots()
    {
        // Three folder bases times three names give nine candidate Tencent paths.
        var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) }.SelectMany(f => new[] { "MobileGamePC", "TxGameAssistant", "GameLoop" }.Select(n => Path.Combine(f, "Tencent", n))).ToList();
        foreach (var target in WindowsHost.DetectTargets())
        {
            try
            {
                // The registry value data arrives JSON-encoded, so it is deserialized before
                // environment variables are expanded.
                var value = WindowsHost.RegRead(target, "TempPath");
                if (!value.Exists || value.Kind is not ("String" or "ExpandString")) continue;
                var temp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Environment.ExpandEnvironmentVariables(JsonSerializer.Deserialize<string>(value.Data)!)));
                // Walks upward to the first ancestor named TxGameDownload:
                // D:\TxGameDownload\Temp\a yields D:\TxGameDownload. Without such an ancestor,
                // nothing is added.
                for (string? current = temp; current != null; current = Path.GetDirectoryName(current))
                    if (Path.GetFileName(current).Equals("TxGameDownload", StringComparison.OrdinalIgnoreCase)) { roots.Add(current); break; }
            }
            catch { }
        }
        // Only directories that exist now are returned.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists).ToArray();
    }
    private static string? ServicePath(string name)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
        var image = key?.GetValue("ImagePath")?.ToString() ?? "";
        // A quoted ImagePath returns the text between the first two quotes, without expanding
        // variables. An unquoted one must end in .exe or .sys, so trailing arguments give null.
        if (image.StartsWith('"')) return image.Split('"')[1];
        return image.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || image.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ? Environment.ExpandEnvironmentVariables(image) : null;
    }
    private static IEnumerable<(string Target, string Path)> Launchers()
    {
        // Two hives times two views make four scans. The same launcher can appear in several, so
        // callers remove duplicates.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall == null) continue;
                foreach (var subName in uninstall.GetSubKeyNames())
                {
                    using var key = uninstall.OpenSubKey(subName);
                    var name = key?.GetValue("DisplayName")?.ToString() ?? "";
                    var command = key?.GetValue("UninstallString")?.ToString() ?? "";
                    if (!name.Equals("GameLoop", StringComparison.OrdinalIgnoreCase) || !command.StartsWith('"')) continue;
                    var uninstaller = command.Split('"')[1];
                    // The uninstaller must exist, be named Uninstall.exe and report the product
                    // name GameLoop.
                    if (!File.Exists(uninstaller) || !Path.GetFileName(uninstaller).Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase)
                        || FileVersionInfo.GetVersionInfo(uninstaller).ProductName != "GameLoop") continue;
                    // From Tencent\GameLoop\X\Uninstall.exe this yields Tencent\GameLoop. Both
                    // names are compared case-sensitively here.
                    var directory = Directory.GetParent(uninstaller)?.Parent?.FullName;
                    if (directory == null || Path.GetFileName(directory) != "GameLoop" || Path.GetFileName(Path.GetDirectoryName(directory)) != "Tencent") continue;
                    // Target has the form HKLM|64|Software\...\subName, which Remove later splits
                    // on '|'.
                    yield return ((hive == Microsoft.Win32.RegistryHive.CurrentUser ? "HKCU" : "HKLM") + "|" + (view == Microsoft.Win32.RegistryView.Registry32 ? "32" : "64") + @"|Software\Microsoft\Windows\CurrentVersion\Uninstall\" + subName, directory);
                }
            }
    }
    private static string[] Shortcuts(string[] roots)
    {
        var found = new List<string>();
        foreach (var special in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms })
        {
            var folder = Environment.GetFolderPath(special);
            if (!Directory.Exists(folder)) continue;
            // Desktop folders are searched flat, while Start menu program folders are searched
            // recursively.
            var options = new EnumerationOptions { RecurseSubdirectories = special is Environment.SpecialFolder.Programs or Environment.SpecialFolder.CommonPrograms, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true };
            foreach (var shortcut in Directory.EnumerateFiles(folder, "*.lnk", options))
            {
                try
                {
                    var target = DesktopTools.ShortcutTarget(shortcut);
                    // Relative or unresolvable targets are ignored. Any error on one shortcut
                    // skips only that shortcut.
                    if (target != null && Path.IsPathFullyQualified(target) && roots.Any(r => Within(target, r)))
                    {
                        WindowsHost.EnsureNoReparse(shortcut);
                        found.Add(shortcut);
                    }
                }
                catch { }
            }
        }
        // Sorting keeps the shortcut order stable, which Remove relies on when it compares
        // serialized plans.
        return found.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    public static RemovalPlan PreviewRemoval()
    {
        var root = InstallRoot();
        // A service is included only if its image path is absolute and inside the install root.
        var services = new[] { "QMEmulatorService", "aow_drv", "Tensafe" }.Where(n => { var p = ServicePath(n); return p != null && Path.IsPathFullyQualified(p) && Within(p, root); }).ToArray();
        var launchers = Launchers().ToArray();
        var dirs = new[] { root }.Concat(DataRoots()).Concat(launchers.Select(l => l.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A single rejected directory throws and aborts the whole preview.
        foreach (var dir in dirs) ValidateDirectory(dir, root);
        // The registry targets join detected targets with the launcher uninstall keys, with
        // duplicates removed case-insensitively.
        return new RemovalPlan(root, dirs, WindowsHost.DetectTargets().Concat(launchers.Select(l => l.Target)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), services, Shortcuts([root, .. launchers.Select(l => l.Path)]));
    }
    public static void ValidateDirectory(string path, string root)
    {
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The path may equal the root only when the root itself is named TxGameAssistant.
        bool exact = path.Equals(root, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(root).Equals("TxGameAssistant", StringComparison.OrdinalIgnoreCase);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // Allowed paths are the root, the nine Tencent data folders, launcher folders, or a
        // TxGameDownload folder with at least three segments. D:\TxGameDownload splits into two
        // segments and is refused, while D:\Games\TxGameDownload is accepted.
        if (!(exact
            || (new[] { local, roaming, programData }.Any(f => new[] { "MobileGamePC", "TxGameAssistant", "GameLoop" }.Any(n => path.Equals(Path.Combine(f, "Tencent", n), StringComparison.OrdinalIgnoreCase))))
            || (Path.GetFileName(path).Equals("TxGameDownload", StringComparison.OrdinalIgnoreCase) && path.Split(Path.DirectorySeparatorChar).Length >= 3)
            || Launchers().Any(l => path.Equals(l.Path, StringComparison.OrdinalIgnoreCase))))
            throw new IOException("Refusing to remove a folder outside verified GameLoop paths: " + path);
        WindowsHost.EnsureNoReparse(path);
        // Reparse points are deliberately not skipped here, so any link anywhere inside the tree
        // fails the check.
        if (Directory.Exists(path)) foreach (var item in Directory.EnumerateFileSystemEntries(path, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false })) WindowsHost.EnsureNoReparse(item);
    }
    internal static void DeleteReviewedDirectory(string path, string root)
    {
        // Validation repeats at delete time because the plan may have been built earlier.
        ValidateDirectory(path, root);
        DeleteInside(path);
        // The existence check turns a silent partial delete into a logged failure.
        if (Directory.Exists(path)) throw new IOException("Folder still exists.");
        void DeleteInside(string current)
        {
            // Recursion must stay inside the validated folder.
            if (current != path && !Within(current, path)) throw new IOException("Removal escaped the reviewed folder.");
            WindowsHost.EnsureNoReparse(current);
            foreach (var entry in Directory.EnumerateFileSystemEntries(current))
            {
                // Each entry is checked again right before deletion.
                WindowsHost.EnsureNoReparse(entry);
                if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0) DeleteInside(entry);
                else File.Delete(entry);
            }
            // The non-recursive delete fails if anything is left inside the folder.
            WindowsHost.EnsureNoReparse(current); Directory.Delete(current, false);
        }
    }
    public static string Remove(RemovalPlan plan, string confirmation)
    {
        // Only the exact phrase REMOVE GAMELOOP is accepted, compared case-sensitively.
        if (confirmation != "REMOVE GAMELOOP") throw new IOException("Complete removal requires the exact typed confirmation.");
        WindowsHost.RequireClosedEmulator();
        ValidateInstall(plan.InstallRoot);
        // Any difference in content or order between a fresh preview and the plan, compared as
        // JSON, aborts the removal.
        if (JsonSerializer.Serialize(PreviewRemoval()) != JsonSerializer.Serialize(plan)) throw new IOException("The removal scope changed. Review a fresh preview.");
        foreach (var dir in plan.Directories) ValidateDirectory(dir, plan.InstallRoot);
        // QMEmulatorService may still be running because the service loop below stops it.
        if (Processes(plan.InstallRoot).Any(p => p.Name != "QMEmulatorService")) throw new IOException("Close every GameLoop component before removing files. Use Destroy only after saving your game.");
        if (!WindowsHost.Admin) throw new UnauthorizedAccessException("Complete removal requires administrator access.");
        // The record folder name includes milliseconds, so runs a second apart get separate
        // folders.
        var backup = Path.Combine(WindowsHost.StateDir, "removal-records", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(backup);
        File.WriteAllText(Path.Combine(backup, "scope.json"), JsonSerializer.Serialize(plan, new JsonSerializerOptions { WriteIndented = true }));
        var logs = new List<string>();
        for (int i = 0; i < plan.RegistryTargets.Length; i++)
        {
            var p = plan.RegistryTargets[i].Split('|');
            // Exports are not wrapped in a catch, so an exception here stops Remove before
            // anything is deleted.
            WindowsHost.Run("reg.exe", "export", p[0] + "\\" + p[2], Path.Combine(backup, $"registry-{i}.reg"), "/y", "/reg:" + p[1]);
        }
        foreach (var service in plan.Services)
        {
            // A failed stop is accepted only when a query shows the service is already STOPPED.
            // Either way the result is logged and the loop continues.
            try { try { WindowsHost.Run("sc.exe", "stop", service); } catch { if (!WindowsHost.Run("sc.exe", "query", service).Contains("STOPPED")) throw; } WindowsHost.Run("sc.exe", "delete", service); logs.Add("Service removal requested: " + service + " (Windows can require a restart)"); } catch (Exception e) { logs.Add("FAILED service " + service + ": " + e.Message); }
        }
        foreach (var shortcut in plan.Shortcuts)
        {
            // The shortcut's target is re-read and must still lie inside one of the plan's
            // directories.
            try { WindowsHost.EnsureNoReparse(shortcut); var target = DesktopTools.ShortcutTarget(shortcut); if (target == null || !plan.Directories.Any(r => Within(target, r))) throw new IOException("Shortcut target changed."); File.Delete(shortcut); if (File.Exists(shortcut)) throw new IOException("Shortcut still exists."); logs.Add("Removed owned shortcut: " + shortcut); } catch (Exception e) { logs.Add("FAILED shortcut " + shortcut + ": " + e.Message); }
        }
        foreach (var dir in plan.Directories)
        {
            // The emulator check repeats before every directory.
            try { WindowsHost.RequireClosedEmulator(); DeleteReviewedDirectory(dir, plan.InstallRoot); logs.Add("Removed and verified: " + dir); } catch (Exception e) { logs.Add("FAILED " + dir + ": " + e.Message); }
        }
        foreach (var raw in plan.RegistryTargets)
        {
            // A missing key is not an error for the delete. The key is then reopened to confirm it
            // is gone.
            try { var p = raw.Split('|'); using var hk = Microsoft.Win32.RegistryKey.OpenBaseKey(p[0] == "HKCU" ? Microsoft.Win32.RegistryHive.CurrentUser : Microsoft.Win32.RegistryHive.LocalMachine, p[1] == "32" ? Microsoft.Win32.RegistryView.Registry32 : Microsoft.Win32.RegistryView.Registry64); hk.DeleteSubKeyTree(p[2], false); using var check = hk.OpenSubKey(p[2]); if (check != null) throw new IOException("Key still exists."); logs.Add("Removed and verified: " + raw); } catch (Exception e) { logs.Add("FAILED registry " + raw + ": " + e.Message); }
        }
        var result = string.Join("\n", logs) + "\n\nRegistry exports and removal scope: " + backup + "\nDeleted programs/game images cannot be restored by GameloopFix. Other users, shared Tencent data, unverified drivers, custom folders and unowned shortcuts are not removed. Inspect any failures before reinstalling.";
        // The log is written to the record folder next to scope.json and the registry exports.
        File.WriteAllText(Path.Combine(backup, "result.txt"), result);
        return result;
    }
}
