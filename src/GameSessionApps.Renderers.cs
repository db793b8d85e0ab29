/*
 * Lists emulator processes for display with their memory and priority. A process qualifies if its
 * image lies under the install root with no reparse point, or if it is an aow_exe whose id is in
 * the runtime snapshot's process set. Only the first kind gets its priority read and can be marked
 * settable. If the install root cannot be found, the list is empty.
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
    public static ProcessTarget[] Renderers()
    {
        string root;
        try { root = GameLoopCleaner.InstallRoot(); } catch { return []; }
        var result = new List<ProcessTarget>();
        var engines = GameLoopRuntime.Capture(root).ProcessIds.ToHashSet();
        foreach (var name in WindowsHost.EmulatorNames)
            foreach (var process in Process.GetProcessesByName(name))
                using (process)
                    try
                    {
                        // This becomes true only after the image passes both the root prefix check
                        // and EnsureNoReparse without throwing.
                        var trustedName = false;
                        try
                        {
                            var image = WindowsHost.ProcessImage(process);
                            if (image.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            {
                                WindowsHost.EnsureNoReparse(image);
                                trustedName = true;
                            }
                        }
                        catch { }
                        // A process with an unverified path is kept only if it is an aow_exe that
                        // the runtime snapshot already trusts.
                        if (!trustedName &&
                            (!name.Equals("aow_exe", StringComparison.OrdinalIgnoreCase) || !engines.Contains(process.Id)))
                            continue;
                        var identity = WindowsHost.IdentityOf(process);
                        var priority = "Unavailable / process protected";
                        if (trustedName) try { priority = WindowsHost.ReadPriority(identity); } catch { }
                        result.Add(new(identity, process.ProcessName,
                            process.WorkingSet64 / 1048576, priority, trustedName && WindowsHost.CanSetPriority(identity)));
                    }
                    catch { }
        return result.ToArray();
    }
}
