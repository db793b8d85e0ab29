/*
 * Prepares for uninstall by undoing recorded changes and writing a short report to the state
 * directory. It refuses while the app's named mutex exists, undoes unrestored journal entries
 * newest first, and returns 0 on success, 2 if the app may be running, 3 if some entries failed,
 * and 4 if preparation itself failed. With a state override, the running check and shortcut
 * removal are skipped.
 */
using System.IO;

namespace GameloopFix;

// App-private preflight for the official uninstaller; it must never restore unrelated
// user files and never deletes state itself (the uninstaller removes it).
public static class ReleaseMaintenance
{
    public static int PrepareUninstall(string? stateOverride=null)
    {
        string state=stateOverride??WindowsHost.StateDir; Directory.CreateDirectory(state);
        string log=Path.Combine(state,"uninstall-prepare.log");
        if(stateOverride is null)
        {
            try
            {
                // Opening succeeds only if the mutex exists; WaitHandleCannotBeOpenedException
                // means it does not, and access denied is treated as still running.
                using var _=Mutex.OpenExisting(@"Local\GameloopFix-Lorveza-V01");
                File.WriteAllText(log,"Close GameLoopFix from its tray menu before uninstalling.");
                return 2;
            }
            catch(WaitHandleCannotBeOpenedException){}catch(UnauthorizedAccessException)
            {
                File.WriteAllText(log,"GameLoopFix may still be running. Close it before uninstalling.");
                return 2;
            }
        }
        try
        {
            using var host=new WindowsHost(); var journal=new Journal(Path.Combine(state,"backups.json"),host);
            // Undoing in reverse journal order reverts later changes to a target before earlier
            // ones.
            var changes=journal.Entries.Where(c=>c.Status!="restored").Reverse().ToArray();
            var failures=new List<string>();
            foreach(var c in changes)try
            {
                // A priority change whose process has ended is retired rather than restored.
                if(c.Kind=="priority"&&journal.RetireEndedProcess(c))continue;
                WindowsHost.EnsureChangeAllowed(c);
                journal.Restore(c);
            }catch(Exception ex)
            {failures.Add(c.Module+" / "+c.Name+": "+ex.Message);}
            // On any failure, shortcuts are left in place.
            if(failures.Count>0)
            {
                File.WriteAllLines(log,new[]{"Uninstall may continue. Some originals could not be restored because their targets changed or are unavailable; this report is temporary and will be removed with GameLoopFix."}.Concat(failures));
                return 3;
            }
            if(stateOverride is null&&GameLoopLauncher.OwnedShortcut())GameLoopLauncher.RemoveDesktopShortcut();
            if(stateOverride is null&&File.Exists(Path.Combine(state,"shortcut.txt")))
                try{DesktopTools.RemoveShortcut();}catch(IOException){}
            File.WriteAllText(log,$"Restored {changes.Length} app-managed change(s). This temporary uninstall report and all GameloopFix state are removed during uninstall.");
            return 0;
        }
        catch(Exception ex)
        {
            // Errors outside the per-entry loop, such as opening the journal, end here with code
            // 4.
            File.WriteAllText(log,"Uninstall can continue. Some app-managed changes could not be prepared for restoration; GameloopFix state will be removed. "+ex.Message);
            return 4;
        }
    }
}
