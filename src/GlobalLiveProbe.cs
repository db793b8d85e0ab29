using System.IO;

namespace GameloopFix;

/// <summary>
/// Live ADB setup for --global-live on the GameLoop Global edition: AdbDisable is journaled to 0,
/// the Android connection is opened, and the original value is restored and read back. The
/// sequence of the self-test "GameLoop ADB reset ..." on the live registry.
/// </summary>
public static class GlobalLiveProbe
{
    public static int Run()
    {
        var dir=Path.Combine(AppContext.BaseDirectory,"global-live-results",DateTime.Now.ToString("yyyyMMdd-HHmmss"));var lines=new List<string>();
        void Save()=>File.WriteAllLines(Path.Combine(dir,"results.txt"),lines);
        Directory.CreateDirectory(dir);
        using var host=new WindowsHost();var journal=new Journal(Path.Combine(dir,"journal.json"),host);
        string? target=null;ValueState? original=null;
        try
        {
            target=GameLoopConnection.GlobalSettingsTarget()??throw new IOException("No GameLoop Global settings key found");
            original=WindowsHost.RegRead(target,"AdbDisable");
            var enable=GameLoopConnection.PlanEnableAdb(target,original);
            // A null plan means debugging is already enabled; the connection is still checked.
            if(enable==null)lines.Add("INFO AdbDisable already 0 at "+target);
            else{WindowsHost.EnsureChangeAllowed(enable);journal.Apply(enable);}
            lines.Add((WindowsHost.RegRead(target,"AdbDisable")==WindowsHost.Dword(0)?"PASS ":"FAIL ")+"AdbDisable reads back 0");Save();
            var session=GameLoopConnection.Connect();
            lines.Add("PASS Android connection "+session.Serial+" · PUBG version "+session.Version);
        }
        catch(Exception e){lines.Add("FAIL Global ADB setup: "+e);}
        finally
        {
            foreach(var change in journal.Entries.AsEnumerable().Reverse().ToArray())
                try{journal.Restore(change);}catch(Exception e){lines.Add("FAIL Recovery: "+e);}
            if(target!=null&&original!=null)lines.Add((WindowsHost.RegRead(target,"AdbDisable")==original?"PASS ":"FAIL ")+"Original AdbDisable restored");
            Save();
        }
        return lines.Any(l=>l.StartsWith("FAIL "))?1:0;
    }
}
