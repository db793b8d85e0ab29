/*
 * Empties the working sets of chosen background processes while leaving them running, and reports
 * memory before and after. Run takes candidates from the session app list, confirms each still has
 * its recorded identity and image path, and skips the foreground window's process. TrimProcess
 * then reopens the process and checks its creation time again before emptying its working set. Due
 * separately decides whether an automatic trim should run.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GameloopFix;

public static class RamTrimmer
{
    /// <summary>
    /// The threshold is forced into 75–95 and the cooldown to at least five minutes: threshold 60
    /// with used 80 becomes 75 and passes, while cooldown 2 still waits 5 minutes.
    /// </summary>
    public static bool Due(bool enabled,bool gameRunning,double used,int threshold,TimeSpan elapsed,int cooldown)=>
        enabled && gameRunning && used>=Math.Clamp(threshold,75,95) && elapsed.TotalMinutes>=Math.Max(5,cooldown);

    [DllImport("psapi.dll",SetLastError=true)] static extern bool EmptyWorkingSet(IntPtr process);
    [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetProcessTimes(IntPtr handle,out long created,out long exit,out long kernel,out long user);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window,out uint pid);

    // Use least privilege: QUERY_LIMITED_INFORMATION | SET_QUOTA. No debug-power request.
    internal static void TrimProcess(System.Diagnostics.Process process,string identity)
    {
        var handle=OpenProcess(0x1100,false,process.Id);
        if(handle==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if(!GetProcessTimes(handle,out long created,out _,out _,out _))throw new Win32Exception(Marshal.GetLastWin32Error());
            // Identity is "pid:creation ticks", so a reused process id with a different start time
            // is refused.
            if($"{process.Id}:{DateTime.FromFileTimeUtc(created).Ticks}"!=identity)throw new InvalidOperationException("Process identity changed; no trim performed.");
            if(!EmptyWorkingSet(handle))throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally{CloseHandle(handle);}
    }

    public static string Run(string[] selected,string[] exclusions)
    {
        var before=WindowsHost.Memory();var result=new List<string>();
        // ToArray snapshots the filtered list; paths match ignoring case, and an exclusion
        // overrides a selection.
        foreach(var app in GameSessionApps.List().Where(candidate=>selected.Contains(candidate.Path,StringComparer.OrdinalIgnoreCase)&&!exclusions.Contains(candidate.Path,StringComparer.OrdinalIgnoreCase)).ToArray())
            try
            {
                // The process id is the part of the identity before the colon; any failure for one
                // app is reported as skipped and the loop continues.
                int pid=int.Parse(app.Identity.Split(':')[0]);using var p=System.Diagnostics.Process.GetProcessById(pid);
                if(WindowsHost.IdentityOf(p)!=app.Identity||!WindowsHost.ProcessImage(p).Equals(app.Path,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Process changed; skipped.");
                GetWindowThreadProcessId(GetForegroundWindow(),out uint foreground);
                if(foreground==pid){result.Add(app.Name+": foreground app skipped.");continue;}
                // Refresh is needed so WorkingSet64 reports the value after the trim, not the
                // cached one.
                long previous=p.WorkingSet64;TrimProcess(p,app.Identity);p.Refresh();
                result.Add($"{app.Name}: still running · working set {previous/1048576.0:F1} → {p.WorkingSet64/1048576.0:F1} MB");
            }catch(Exception ex){result.Add($"{app.Name}: skipped / unavailable — "+ex.Message);}
        var after=WindowsHost.Memory();
        // Working sets are divided by 1048576 to give MB and available memory by 1073741824 to
        // give GB.
        return (result.Count==0?"No selected eligible background apps. Nothing changed.":string.Join("\n",result))+
            $"\nAvailable RAM observed: {before.Available/1073741824.0:F2} → {after.Available/1073741824.0:F2} GB. Apps remain open; pages may return. No direct allocation to GameLoop.";
    }
}
