using System.IO;
using System.Text.Json;

namespace GameloopFix;

/// <summary>
/// Journal-backed live Studio cycle for --runtime-probe: a changed resolution is saved as a Studio
/// request, verified on the Android runtime once the user has started GameLoop, and restored after
/// the user has closed it. Progress text asks the user for each step.
/// </summary>
public static class RuntimeCycleProbe
{
    public static int Run(Action<string> progress)
    {
        var dir=Path.Combine(AppContext.BaseDirectory,"runtime-probe-results",DateTime.Now.ToString("yyyyMMdd-HHmmss"));var lines=new List<string>();
        void Save()=>File.WriteAllLines(Path.Combine(dir,"results.txt"),lines);
        Directory.CreateDirectory(dir);
        // VerifyRuntime compares against the saved Studio request, so the probe saves its own and
        // puts the user's request (or its absence) back at the end.
        var request=File.Exists(StudioVerification.PathName)?File.ReadAllBytes(StudioVerification.PathName):null;
        using var host=new WindowsHost();var journal=new Journal(Path.Combine(dir,"journal.json"),host);
        Settings s=new();Dictionary<string,ValueState>? initial=null;
        try
        {
            if(!GameLoopConfig.Load(s))throw new IOException("Installed GameLoop settings missing");
            var root=GameLoopLauncher.Detect().Root;
            // Raw values of every known field before the edit, as LiveTests takes them.
            initial=GameLoopConfig.Fields.ToDictionary(n=>n,n=>WindowsHost.RegRead(s.Target,n));
            File.WriteAllText(Path.Combine(dir,"configuration-before.json"),JsonSerializer.Serialize(initial,new JsonSerializerOptions{WriteIndented=true}));
            // Resolution is observable on the Android side; toggling guarantees a real change.
            s.Resolution=s.Resolution=="1280x720"?"1920x1080":"1280x720";
            var plan=GameLoopConfig.Plan("studio",s);
            if(plan.Count==0)throw new IOException("No editable Studio resolution in this installation");
            foreach(var change in plan){WindowsHost.EnsureChangeAllowed(change);journal.Apply(change);}
            StudioVerification.Save(s.Target,plan);lines.Add("INFO Saved Studio resolution "+s.Resolution+" at "+s.Target);Save();
            progress("Backed-up test resolution "+s.Resolution+" saved. Start GameLoop now and wait for Android home.");
            Wait(root,true);
            var verified=StudioVerification.VerifyRuntime();lines.Add("INFO "+verified);
            lines.Add((verified.Contains("NOT VERIFIED")?"FAIL ":"PASS ")+"Started GameLoop runs the saved Studio request");Save();
            progress("Runtime checked. Close GameLoop normally now; the original settings are restored after it exits.");
            Wait(root,false);
        }
        catch(Exception e){lines.Add("FAIL Runtime cycle: "+e);}
        finally
        {
            // Newest first, so each restore returns to the value before that entry.
            foreach(var change in journal.Entries.AsEnumerable().Reverse().ToArray())
                try{journal.Restore(change);}catch(Exception e){lines.Add("FAIL Recovery "+change.Name+": "+e);}
            if(initial!=null)lines.Add((initial.All(p=>WindowsHost.RegRead(s.Target,p.Key)==p.Value)?"PASS ":"FAIL ")+"All installed preferences match the pre-test snapshot");
            if(request!=null)File.WriteAllBytes(StudioVerification.PathName,request);else if(File.Exists(StudioVerification.PathName))File.Delete(StudioVerification.PathName);
            Save();progress("Original GameLoop settings restored. Results are in runtime-probe-results.");
        }
        return lines.Any(l=>l.StartsWith("FAIL "))?1:0;
    }

    /// <summary>
    /// Polls once a second until the installation is running (or has stopped). Ten minutes without
    /// it ends the probe, so the originals are restored rather than waiting for ever.
    /// </summary>
    static void Wait(string root,bool running)
    {
        for(int second=0;GameLoopRuntime.Capture(root,true).Running!=running;second++)
        {
            if(second>=600)throw new TimeoutException(running?"GameLoop was not started within ten minutes.":"GameLoop was not closed within ten minutes.");
            Thread.Sleep(1000);
        }
    }
}
