using System.IO;

namespace GameloopFix;

/// <summary>
/// Read-only runtime check for --runtime-read: the selected installation, its processes, the
/// Android guest architecture and the saved Studio request against the running Android runtime.
/// Nothing is written outside runtime-read-results.
/// </summary>
public static class RuntimeReadProbe
{
    public static int Run()
    {
        var folder=Path.Combine(AppContext.BaseDirectory,"runtime-read-results");Directory.CreateDirectory(folder);var lines=new List<string>();string root="";
        // A read that throws is a FAIL line and the next read still runs.
        void Read(string name,Func<string> read){try{lines.Add("INFO "+name+": "+read());}catch(Exception e){lines.Add("FAIL "+name+": "+e);}File.WriteAllLines(Path.Combine(folder,"results.txt"),lines);}
        Read("Selected installation",()=>{var install=GameLoopLauncher.Detect();root=install.Root;return install.Edition+" · "+install.Root;});
        Read("Runtime processes",()=>{var runtime=GameLoopRuntime.Capture(root,true);return $"running={runtime.Running}; window={runtime.WindowPid}; engine={runtime.EnginePid}; processes={string.Join(",",runtime.ProcessIds)}";});
        Read("Android guest architecture",GameLoopLauncher.GuestArchitecture);
        Read("Studio runtime verification",StudioVerification.VerifyRuntime);
        // Exit code 1 when a read failed or a requested preference did not verify.
        return lines.Any(l=>l.StartsWith("FAIL ")||l.Contains("NOT VERIFIED"))?1:0;
    }
}
