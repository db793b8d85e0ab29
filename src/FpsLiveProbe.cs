/*
 * Runs a live frame-rate probe against a running emulator renderer and returns 0 only when both
 * capture stages succeed, otherwise 1. It checks three process names in order and uses the first
 * process whose identity can be read. A targeted FpsCapture then watches that identity, polled
 * once a second for up to 20 seconds. An automatic capture follows, polled for up to 10 seconds.
 * The local Log function rewrites both result files on every line, so a crash part-way still
 * leaves the lines and samples gathered so far.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
namespace GameloopFix;

public static class FpsLiveProbe
{
  public static int Run()
  {
    var folder = Path.Combine(AppContext.BaseDirectory, "fps-live-test-results");
    // ok starts false and only the targeted stage can set it true; the automatic stage can only
    // clear it through the &= below.
    Directory.CreateDirectory(folder); var lines=new List<string>(); var samples=new List<object>(); bool ok=false;
    Log("INFO Read-only GameLoop frame probe; administrator="+WindowsHost.Admin+"; "+DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture));
    try {
    string identity=""; string liveName=""; int pid=0;
    foreach(var name in new[]{"AndroidEmulatorEn","AndroidEmulatorEx","AndroidEmulator"}){
      // The using declaration disposes each process object when its iteration ends, including
      // after break. If IdentityOf throws, the failure is logged and the next process is tried.
      foreach(var p in Process.GetProcessesByName(name)){ using var candidate=p; try{ identity=WindowsHost.IdentityOf(candidate); pid=candidate.Id; liveName=candidate.ProcessName; break;}catch(Exception exception){Log("INFO Could not inspect "+name+": "+exception.Message);} }
      // The inner break only leaves the per-name loop, so a non-zero pid is checked here to stop
      // trying the remaining names.
      if(pid!=0) break;
    }
    // This throw lands in the outer catch, which logs the exception and forces exit code 1.
    if(pid==0) throw new IOException("A live AndroidEmulator renderer could not be inspected.");
    Log("INFO Exact renderer "+liveName+".exe; PID="+pid+"; identity="+identity);
    var exe=Path.Combine(AppContext.BaseDirectory,"Tools","PresentMon-2.3.1-x64.exe");
    using(var capture=new FpsCapture()){
      try{
        capture.Start(exe,identity); Log("INFO Owned targeted session="+capture.SessionName);
        int measuredWindows=0;
        for(int second=1;second<=20;second++){
          // Sleeping before each read makes each reading cover roughly one second of frames.
          Thread.Sleep(1000); var reading=capture.ReadDetailed(); var candidates=capture.Candidates();
          samples.Add(new {mode="ExactGameLoop",second,reading,candidates});
          Log($"INFO Target {second}s; active={capture.Active}; fps={reading.Fps?.ToString("F2",CultureInfo.InvariantCulture)??"Unavailable"}; frameMs={reading.FrameMs?.ToString("F3",CultureInfo.InvariantCulture)??"Unavailable"}; {reading.Status}");
          // Null Fps or FrameMs compare as false, so unavailable seconds never count. For example,
          // readings of 60, null and 59.8 for the matching PID give measuredWindows=2, which is
          // enough to pass.
          if(reading.ProcessId==pid&&reading.Identity==identity&&reading.Fps>0&&reading.FrameMs>0) measuredWindows++;
          if(!capture.Active) break;
        }
        if(measuredWindows>=2){ok=true;Log("PASS Exact live GameLoop identity produced multiple measured frame windows ("+measuredWindows+").");}
        else Log("FAIL Exact renderer did not produce two fresh measured windows. It may be idle/minimized, inaccessible or unsupported; no FPS is substituted.");
      } finally { capture.Stop(); Log((!capture.Active?"PASS ":"FAIL ")+"Targeted owned capture stopped.");}
    }
    using(var auto=new FpsCapture()){
      try{
        auto.StartAutomatic(exe); Log("INFO Owned automatic session="+auto.SessionName);
        bool autoOk=false;
        for(int second=1;second<=10;second++){
          Thread.Sleep(1000); var reading=auto.ReadGameLoop(); var candidates=auto.Candidates();
          samples.Add(new {mode="Automatic",second,reading,candidates});
          // A null Fps fails the > 0 test, so the null-forgiving Value access only runs on a real
          // number.
          if(reading.Fps>0){autoOk=true;Log("INFO Automatic stream GameLoop PID="+reading.ProcessId+"; fps="+reading.Fps!.Value.ToString("F2",CultureInfo.InvariantCulture)+"; chain="+reading.SwapChain);}
          Log("INFO Automatic selected "+second+"s; "+reading.Status);
          if(!auto.Active) break;
        }
        Log((autoOk?"PASS ":"FAIL ")+"Automatic stream discovered a verified GameLoop process-family renderer.");
        ok&=autoOk;
      } finally { auto.Stop(); Log((!auto.Active?"PASS ":"FAIL ")+"Automatic owned capture stopped.");}
    }
    } catch(Exception e) { Log("FAIL Probe: "+e); ok=false; }
    // Final save after the catch, so a failure logged there is also on disk.
    Save(folder,lines,samples);
    return ok?0:1;
    // A local function capturing lines, samples and folder, so it can rewrite both files on each
    // call.
    void Log(string value){lines.Add(value); Save(folder,lines,samples);}
  }
  /// <summary>
  /// Overwrites results.txt and samples.json completely each call; the anonymous sample objects
  /// serialize with their property names as indented JSON.
  /// </summary>
  private static void Save(string folder,List<string>lines,List<object>samples){File.WriteAllLines(Path.Combine(folder,"results.txt"),lines);File.WriteAllText(Path.Combine(folder,"samples.json"),System.Text.Json.JsonSerializer.Serialize(samples,new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));}
}
