/*
 * Shows the Dashboard readings in a small borderless window that stays on top. The constructor
 * builds a heading with a × button, a two-column grid of ten captioned cells and a status line,
 * and keeps each value TextBlock in a dictionary keyed by its caption. Update later fills those
 * cells from a Sample. The × only calls the toggle it was given. The window's extended style is
 * changed on SourceInitialized, once a native handle exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace GameloopFix;

/// <summary>
/// The desktop stats panel: the Dashboard readings in a small topmost window that does not take
/// focus. It can be dragged, and its × turns it off through the toggle it was built with.
/// </summary>
public sealed class MiniHud:Window
{
  [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW")]
  static extern IntPtr GetWindowLongPtr(IntPtr hwnd,int index);
  [DllImport("user32.dll", EntryPoint="SetWindowLongPtrW")]
  static extern IntPtr SetWindowLongPtr(IntPtr hwnd,int index,IntPtr value);

  /// <summary>
  /// These captions are also the dictionary keys that Update indexes by literal text, so renaming
  /// one here without changing Update makes Update throw KeyNotFoundException.
  /// </summary>
  static readonly string[] Captions={"CPU USAGE","MEMORY","FPS","GAMELOOP MEMORY","GPU USAGE","CPU TEMP","GPU TEMP","FRAME TIME","AVAILABLE RAM","PROCESSES"};
  readonly Dictionary<string,TextBlock> values=new();
  readonly TextBlock status=new(){FontFamily=new FontFamily("Segoe UI"),FontSize=9,Foreground=new SolidColorBrush(Color.FromRgb(145,170,184)),Text="Waiting for the first sample"};

  public MiniHud(Action toggle)
  {
    // The width is fixed and the height follows the content, so the ten cells in two columns give
    // five rows.
    Title="GameloopFix mini HUD";Width=236;SizeToContent=SizeToContent.Height;
    // WPF refuses AllowsTransparency unless WindowStyle is None, so these two settings must stay
    // together.
    WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;AllowsTransparency=true;
    Background=Brushes.Transparent;Topmost=true;ShowInTaskbar=false;ShowActivated=false;
    // The window opens 24 px inside the work area's right edge: with a right edge of 1920, Left =
    // 1920 − 236 − 24 = 1660.
    Left=SystemParameters.WorkArea.Right-Width-24;Top=SystemParameters.WorkArea.Top+46;
    DockPanel heading=new(){Margin=new Thickness(0,0,0,4)};
    Button close=new(){Content="×",Width=20,Height=20,Padding=new Thickness(0),Background=Brushes.Transparent,BorderThickness=new Thickness(0),Foreground=Brushes.White,ToolTip="Turn off the mini HUD"};
    // The button does not close the window; the owner of toggle decides what turning the HUD off
    // means.
    close.Click+=(_,_)=>toggle();
    DockPanel.SetDock(close,Dock.Right);heading.Children.Add(close);
    heading.Children.Add(new TextBlock{Text="GAMELOOPFIX",FontFamily=new FontFamily("Segoe UI"),FontSize=9,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(255,109,132)),VerticalAlignment=VerticalAlignment.Center});
    // Two readings per row, each a small caption over its value.
    UniformGrid grid=new(){Columns=2};
    foreach(var caption in Captions)
    {
      StackPanel cell=new(){Margin=new Thickness(0,0,8,5)};
      cell.Children.Add(new TextBlock{Text=caption,FontFamily=new FontFamily("Segoe UI"),FontSize=8,Foreground=new SolidColorBrush(Color.FromRgb(155,183,196))});
      TextBlock value=new(){Text="—",FontFamily=new FontFamily("Segoe UI"),FontSize=14,FontWeight=FontWeights.Bold,Foreground=Brushes.White};
      cell.Children.Add(value);values[caption]=value;grid.Children.Add(cell);
    }
    StackPanel panel=new(){Margin=new Thickness(13,6,8,6)};
    panel.Children.Add(heading);panel.Children.Add(grid);panel.Children.Add(status);
    Border border=new(){Background=new SolidColorBrush(Color.FromArgb(238,8,22,29)),
      BorderBrush=new SolidColorBrush(Color.FromRgb(243,35,69)),
      BorderThickness=new Thickness(4,1,1,1),CornerRadius=new CornerRadius(10),
      Child=panel,ToolTip="Drag to move"};
    // DragMove throws InvalidOperationException if the left button is already released, so a very
    // quick click is ignored rather than crashing.
    border.MouseLeftButtonDown+=(_,e)=>{if(e.ChangedButton==MouseButton.Left)try{DragMove();}catch(InvalidOperationException){}};
    Content=border;
    SourceInitialized+=(_,_)=>
    {
      var hwnd=new WindowInteropHelper(this).Handle;
      // As GameFpsHud: 0x08000000 stops the panel taking focus and 0x80 keeps it out of the task
      // switcher.
      long value=GetWindowLongPtr(hwnd,-20);
      // OR-ing keeps the existing style bits, and the click-through bit 0x20 is left unset, so the
      // panel can still be dragged.
      SetWindowLongPtr(hwnd,-20,new IntPtr(value|0x08000000L|0x00000080L));
    };
  }

  /// <summary>
  /// A missing reading shows "—", never 0.
  /// </summary>
  public void Update(Sample s,string state)
  {
    // A null reading shows "—", and a value is formatted in the current culture: a FrameMs of
    // 16.66 with "F1" gives "16.7 ms".
    string V(double? value,string format,string unit)=>value is double v?v.ToString(format)+unit:"—";
    values["CPU USAGE"].Text=V(s.Cpu,"F0","%");
    values["MEMORY"].Text=V(s.RamPercent,"F0","%");
    values["FPS"].Text=V(s.Fps,"F0","");
    values["GAMELOOP MEMORY"].Text=V(s.EmulatorMb,"F0"," MB");
    values["GPU USAGE"].Text=V(s.Gpu,"F0","%");
    values["CPU TEMP"].Text=V(s.CpuTemp,"F0"," °C");
    values["GPU TEMP"].Text=V(s.GpuTemp,"F0"," °C");
    values["FRAME TIME"].Text=V(s.FrameMs,"F1"," ms");
    values["AVAILABLE RAM"].Text=V(s.RamAvailableGb,"F1"," GB");
    values["PROCESSES"].Text=V(s.ProcessCount,"F0","");
    status.Text=$"{s.Time:T} · {state}";
  }
}
