/*
 * Runs a live round trip of process priorities for each verified GameLoop renderer. It needs
 * administrator rights and records each change in a journal, then checks it by reading it back. A
 * finally block undoes every journal entry whatever happened before. Results go to a timestamped
 * folder whose path is stored in session-live-latest.txt. It returns 0, or 1 on any failure.
 */
using System.IO;
namespace GameloopFix;

public static class SessionLiveProbe
{
    public static int Run()
    {
        var root=AppContext.BaseDirectory; var latest=Path.Combine(AppContext.BaseDirectory,"session-live-results"); var dir=Path.Combine(latest,DateTime.Now.ToString("yyyyMMdd-HHmmss")); var lines=new List<string>();
        void Save()=>File.WriteAllLines(Path.Combine(dir,"results.txt"),lines);
        // The pointer file is written before any work, so it names the folder even if the run
        // later fails.
        Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(root,"session-live-latest.txt"),dir);
        using var host=new WindowsHost();var journal=new Journal(Path.Combine(dir,"journal.json"),host);int code=0;
        try
        {
            if(!WindowsHost.Admin)throw new UnauthorizedAccessException("Administrator access required for live priority QA");
            var targets=GameSessionApps.Renderers(); if(targets.Length==0)throw new IOException("No verified installed GameLoop renderer found");
            int applied=0,skipped=0;foreach(var target in targets){
                if(!target.CanSet){skipped++;lines.Add("SKIP Protected priority: "+target.Name+" · "+target.Identity.Split(':')[0]);continue;}
                // Asks for Normal when the process is AboveNormal and AboveNormal otherwise, so a
                // real change is always requested.
                var probe=new Change{Module="game-session",Kind="priority",Target=target.Identity,Name=target.Name,After=WindowsHost.Text(target.Priority=="AboveNormal"?"Normal":"AboveNormal")};
                // Readback is checked even when Apply reports no change; a mismatch falls through
                // to the outer FAIL. Native error 5 (access denied) counts as skipped, not failed.
                try{if(journal.Apply(probe))applied++;
                    if(host.Read(probe)!=probe.After)throw new IOException("Priority readback mismatch for "+target.Name);
                }catch(System.ComponentModel.Win32Exception x)when(x.NativeErrorCode==5){skipped++;lines.Add("SKIP Windows rejected priority change: "+target.Name+" · "+target.Identity.Split(':')[0]);}
            }
            // PASS needs at least one applied change; all skips report SKIP.
            lines.Add((applied>0?"PASS ":"SKIP ")+"Actual installed GameLoop priority round trip: "+applied+" supported, "+skipped+" protected/unavailable out of "+targets.Length+" path/birth-verified processes.");Save();
        }catch(Exception e){lines.Add("FAIL Live session priorities: "+e);code=1;Save();}
        finally{
            // Entries are undone newest first, from a copy taken before the loop.
            foreach(var change in journal.Entries.AsEnumerable().Reverse().ToArray())
            {
                // Entries whose exact process has ended are retired instead of restored. One
                // entry's error is logged without stopping the rest.
                try{if(!journal.RetireEndedProcess(change))journal.Restore(change);}
                catch(Exception e){lines.Add("FAIL Priority recovery: "+e);code=1;}
            }
            // Any entry left without status "restored" sets the exit code to 1.
            bool restored=journal.Entries.All(e=>e.Status=="restored");lines.Add((restored?"PASS ":"FAIL ")+"All original priority entries restored or safely retired if the exact process ended.");if(!restored)code=1;
            lines.Add("INFO No apps were closed. Protected targets are skipped, never reported applied. Supported controls/readback/restore do not prove a low-end FPS improvement.");Save();}
        return code;
    }
}
