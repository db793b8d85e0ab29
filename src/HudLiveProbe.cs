using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace GameloopFix;

/// <summary>
/// Live check of the two HUD windows for --hud-probe, run on the UI thread: both open without
/// taking focus, keep the extended styles they set on SourceInitialized, stay inside the work
/// area, and the Game FPS value follows Update. The same checks as the --ui-test harness.
/// </summary>
public static class HudLiveProbe
{
  [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW")]
  static extern IntPtr GetWindowLongPtr(IntPtr hwnd,int index);

  public static async Task<int> Run()
  {
    var folder=Path.Combine(AppContext.BaseDirectory,"hud-probe-results");
    Directory.CreateDirectory(folder); var lines=new List<string>();
    // Rewritten after every line, as FpsLiveProbe does, so a crash still leaves the results so far.
    void Log(string value){lines.Add(value);File.WriteAllLines(Path.Combine(folder,"results.txt"),lines);}
    void Check(bool ok,string name)=>Log((ok?"PASS ":"FAIL ")+name);
    var game=new GameFpsHud(); var mini=new MiniHud(()=>{});
    try{
      // Update shows the Game FPS window itself; a reading with no emulator in front still shows its value.
      game.Update(new FpsReading(60,16.7,"HUD probe"));
      mini.Show();
      await Task.Delay(500);
      var work=SystemParameters.WorkArea;
      foreach(Window hud in new Window[]{game,mini})
      {
        Check(hud.IsVisible&&!hud.ShowActivated&&hud.IsHitTestVisible,hud.Title+" is visible, never activated and accepts drag input");
        // Index -20 is the extended style: no-activate 0x08000000 and tool window 0x80 set,
        // click-through 0x20 clear.
        long style=GetWindowLongPtr(new WindowInteropHelper(hud).Handle,-20);
        Check((style&0x08000000L)!=0&&(style&0x80L)!=0&&(style&0x20L)==0,hud.Title+" keeps its no-activate tool-window style and stays clickable");
        Check(hud.Left>=work.Left&&hud.Top>=work.Top&&hud.Left+hud.ActualWidth<=work.Right&&hud.Top+hud.ActualHeight<=work.Bottom,hud.Title+" lies inside the work area");
      }
      Check(game.Content is Border{Child:StackPanel panel}&&panel.Children.OfType<TextBlock>().Last().Text=="60 FPS","Game FPS value follows Update");
    }
    catch(Exception e){Log("FAIL HUD probe: "+e);}
    finally{game.Close();mini.Close();}
    // Exit code is 1 on any FAIL line, otherwise 0.
    return lines.Any(l=>l.StartsWith("FAIL "))?1:0;
  }
}
