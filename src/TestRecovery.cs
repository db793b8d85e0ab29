using System.IO;

namespace GameloopFix;

/// <summary>
/// "qa-recovery": LiveTests.RecoverAll for every QA result folder. Each journal a live test or
/// probe left behind is reopened and its entries not yet restored are reversed, newest first, so
/// an interrupted run cannot leave the emulator or Windows altered.
/// </summary>
public static class TestRecovery
{
    public static int Run()
    {
        var lines=new List<string>();
        try{LiveTests.RecoverAll();}catch(Exception e){lines.Add("FAIL live-test-results recovery: "+e);}
        using var host=new WindowsHost();bool all=true;
        // live-test-results is checked again after RecoverAll, so anything it left is retried here.
        foreach(var (folder,pattern) in new[]{("live-test-results","journal-*.json"),("feature-live-results","journal-*.json"),("keyboard-live-results","recovery.json"),("session-live-results","journal.json"),("runtime-probe-results","journal.json"),("global-live-results","journal.json"),("graphics-live-results","journal.json")})
        {
            var dir=Path.Combine(AppContext.BaseDirectory,folder);
            if(!Directory.Exists(dir))continue;
            foreach(var file in Directory.GetFiles(dir,pattern,SearchOption.AllDirectories))
            {
                try
                {
                    var journal=new Journal(file,host);
                    foreach(var change in journal.Entries.Where(e=>e.Status!="restored").Reverse().ToArray())
                    {
                        // A priority entry whose process has ended is retired, as SessionLiveProbe
                        // does. One failure does not stop the rest.
                        try{if(!journal.RetireEndedProcess(change))journal.Restore(change);lines.Add("Restored "+change.Module+" / "+change.Name+" · "+file);}
                        catch(Exception e){lines.Add("FAIL "+change.Module+" / "+change.Name+" · "+file+": "+e);}
                    }
                    all&=journal.Entries.All(e=>e.Status=="restored");
                }
                catch(Exception e){lines.Add("FAIL "+file+": "+e);all=false;}
            }
        }
        lines.Add((all?"PASS ":"FAIL ")+"Every QA journal entry is restored");
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory,"qa-recovery-results.txt"),lines);
        return lines.Any(l=>l.StartsWith("FAIL "))?1:0;
    }
}
