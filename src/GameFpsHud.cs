/*
 * A topmost, non-activating WPF overlay that shows an FPS value. When the foreground window
 * belongs to an emulator process, it places itself inside that window's client area. The caller
 * invokes Update repeatedly, and each call picks which reading to show, sizes the overlay in
 * device pixels by DPI and works out a position. It then moves the window with SetWindowPos unless
 * a drag is in progress. A position chosen by dragging (movedX/movedY) overrides the computed one,
 * clamped to the virtual desktop, and is reported through the constructor's callback.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace GameloopFix;

/// <summary>
/// This WPF window shows the game FPS over the foreground GameLoop window.
/// It stays topmost, does not take focus and can be dragged to a saved position.
/// </summary>
public sealed class GameFpsHud:Window
{
  /// <summary>
  /// Win32 calls used to find the foreground window and its process, read its client area in screen
  /// pixels, and set the overlay's extended styles and z-order.
  /// </summary>
  [DllImport("user32.dll")]  static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")]  static extern uint GetWindowThreadProcessId(IntPtr hwnd,out uint pid);
  [DllImport("user32.dll")]  static extern bool GetClientRect(IntPtr hwnd,out NativeRect rect);
  [DllImport("user32.dll")]  static extern bool ClientToScreen(IntPtr hwnd,ref NativePoint point);
  [DllImport("user32.dll")]  static extern bool IsIconic(IntPtr hwnd);
  [DllImport("user32.dll")]  static extern bool GetWindowRect(IntPtr hwnd,out NativeRect rect);
  [DllImport("user32.dll")]  static extern int GetSystemMetrics(int index);
  [DllImport("user32.dll")]  static extern uint GetDpiForWindow(IntPtr hwnd);
  [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW")]
  static extern IntPtr GetWindowLongPtr(IntPtr hwnd,int index);
  [DllImport("user32.dll", EntryPoint="SetWindowLongPtrW")]
  static extern IntPtr SetWindowLongPtr(IntPtr hwnd,int index,IntPtr value);
  [DllImport("user32.dll")]
  static extern bool SetWindowPos(IntPtr hwnd,IntPtr after,int x,int y,int width,int height,uint flags);

  readonly TextBlock label=new()
  {
    FontFamily=new FontFamily("Segoe UI"),FontSize=18,FontWeight=FontWeights.Bold,
    Foreground=Brushes.White
  };
  /// <summary>
  /// Sizes are in device-independent units; Update converts them to pixels with a DPI scale before
  /// calling SetWindowPos.
  /// </summary>
  const int OverlayWidth=130;
  const int OverlayHeight=52;
  readonly Action<int,int>? savePosition;
  /// <summary>
  /// Set from the constructor and after each drag; only when both are set do they replace automatic
  /// placement.
  /// </summary>
  int? movedX;
  int? movedY;
  /// <summary>
  /// True while DragMove runs, so Update does not move the window out from under the cursor.
  /// </summary>
  bool dragging;

  public GameFpsHud(int? savedX=null,int? savedY=null,Action<int,int>? onMoved=null)
  {
    movedX=savedX; movedY=savedY; savePosition=onMoved;
    Title="GameloopFix game FPS";Width=OverlayWidth;Height=OverlayHeight;
    WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;AllowsTransparency=true;
    Background=Brushes.Transparent;Topmost=true;ShowInTaskbar=false;ShowActivated=false;
    IsHitTestVisible=true;
    StackPanel panel=new() { Margin=new Thickness(13,5,7,3) };
    panel.Children.Add(new TextBlock {
      Text="GAME FPS",
      FontFamily=new FontFamily("Segoe UI"),FontSize=8,FontWeight=FontWeights.SemiBold,
      Foreground=new SolidColorBrush(Color.FromRgb(255,109,132))
    });
    panel.Children.Add(label);
    Border border=new(){Background=new SolidColorBrush(Color.FromArgb(238,8,22,29)),
      BorderBrush=new SolidColorBrush(Color.FromRgb(243,35,69)),
      BorderThickness=new Thickness(4,1,1,1),CornerRadius=new CornerRadius(10),
      Child=panel,ToolTip="Drag to move"};
    border.MouseLeftButtonDown+=DragOverlay;
    Content=border;
    // The native handle exists only after SourceInitialized, so extended styles are changed here.
    SourceInitialized+=(_,_)=>
    {
      var hwnd=new WindowInteropHelper(this).Handle;
      long value=GetWindowLongPtr(hwnd,-20);
      // Index -20 is GWL_EXSTYLE. Clearing 0x20 (WS_EX_TRANSPARENT) keeps mouse input for
      // dragging, 0x08000000 (WS_EX_NOACTIVATE) stops clicks from taking focus, and 0x80
      // (WS_EX_TOOLWINDOW) keeps the window out of Alt+Tab.
      SetWindowLongPtr(hwnd,-20,new IntPtr((value&~0x20L)|0x08000000L|0x00000080L));
    };
  }

  /// <summary>
  /// Sets the overlay 12 px in from the right edge and 12 px below the top, kept inside the area.
  /// For left=100, top=50, right=1380, bottom=770 and a 130x52 overlay: Left=max(100,1238)=1238 and
  /// Top=min(62,718)=62.
  /// </summary>
  public static (int Left,int Top) Position(
    int left,int top,int right,int bottom,int width,int height) => (
      Math.Max(left,right-width-12),
      Math.Min(Math.Max(top,top+12),Math.Max(top,bottom-height)));

  /// <summary>
  /// Metrics 76–79 give the virtual-desktop origin and size across all monitors. Math.Max keeps
  /// Clamp's max at or above its min when the overlay is larger than the desktop.
  /// </summary>
  static (int X,int Y) ClampToDesktop(int x,int y,int width,int height)
  {
    int left=GetSystemMetrics(76), top=GetSystemMetrics(77);
    int right=left+GetSystemMetrics(78), bottom=top+GetSystemMetrics(79);
    return (Math.Clamp(x,left,Math.Max(left,right-width)),Math.Clamp(y,top,Math.Max(top,bottom-height)));
  }

  public void Update(FpsReading reading,FpsReading? desktopReading=null)
  {
    IntPtr foreground=GetForegroundWindow();
    // With no foreground window the process id is 0, and GetProcessById then throws into the catch
    // path.
    GetWindowThreadProcessId(foreground,out uint processId);
    try
    {
      using Process p=Process.GetProcessById((int)processId);
      NativeRect rect=default;
      // The checks short-circuit, so the client rect is only read once the process is an emulator
      // and its window is not minimized.
      bool attach=WindowsHost.IsEmulator(p)&&!IsIconic(foreground)&&
        GetClientRect(foreground,out rect);
      // When not attached, desktopReading is preferred if the caller supplied one.
      FpsReading shown=attach?reading:(desktopReading??reading);
      label.Text=shown.Fps is double fps?$"{fps:F0} FPS":"— FPS";
      var work=SystemParameters.WorkArea;
      int defaultLeft=(int)work.Left+24,defaultTop=(int)work.Top+46;
      DpiScale own=VisualTreeHelper.GetDpi(this);
      int width=(int)Math.Round(OverlayWidth*own.DpiScaleX),height=(int)Math.Round(OverlayHeight*own.DpiScaleY);
      if(attach)
      {
        NativePoint point=default;
        if(ClientToScreen(foreground,ref point))
        {
          uint dpi=GetDpiForWindow(foreground);
          // GetDpiForWindow returns 0 on failure, and falling back to 96 gives scale 1. At 144
          // DPI, scale 1.5 sizes the overlay to 195x78.
          double scale=(dpi==0?96u:dpi)/96.0;
          width=(int)Math.Round(OverlayWidth*scale);height=(int)Math.Round(OverlayHeight*scale);
          // GetClientRect gives client-relative coordinates with origin 0,0, so Right and Bottom
          // are added to the screen origin from ClientToScreen.
          var p2=Position(point.X,point.Y,point.X+rect.Right,point.Y+rect.Bottom,width,height);
          defaultLeft=p2.Left;defaultTop=p2.Top;
        }
      }
      // A saved drag position wins even when attached to the emulator window.
      if(movedX is int mx&&movedY is int my)
      {
        var clamped=ClampToDesktop(mx,my,width,height);
        defaultLeft=clamped.X;defaultTop=clamped.Y;
      }
      if(!IsVisible) Show();
      if(!dragging)
        SetWindowPos(new WindowInteropHelper(this).Handle,new IntPtr(-1),defaultLeft,defaultTop,width,height,0x0050);
    }
    catch
    {
      // Any failure, such as a foreground process that has exited, shows a dash and falls back to
      // the saved or default placement sized by the overlay's own DPI.
      label.Text="— FPS";
      var work=SystemParameters.WorkArea;
      DpiScale own=VisualTreeHelper.GetDpi(this);
      int width=(int)Math.Round(OverlayWidth*own.DpiScaleX),height=(int)Math.Round(OverlayHeight*own.DpiScaleY);
      (int left,int top)=movedX is int mx&&movedY is int my
        ? ClampToDesktop(mx,my,width,height)
        : ((int)work.Left+24,(int)work.Top+46);
      if(!IsVisible) Show();
      if(!dragging)
        SetWindowPos(new WindowInteropHelper(this).Handle,new IntPtr(-1),left,top,width,height,0x0050);
    }
  }

  void DragOverlay(object sender,MouseButtonEventArgs e)
  {
    if(e.ChangedButton!=MouseButton.Left) return;
    dragging=true;
    try{
      // DragMove returns when the mouse is released; an InvalidOperationException from it is
      // swallowed below.
      DragMove();
      // GetWindowRect is in screen pixels; the position is clamped so a drop partly off the
      // desktop is stored on-screen before being reported.
      if(!GetWindowRect(new WindowInteropHelper(this).Handle,out NativeRect rect)) return;
      (int x,int y)=ClampToDesktop(rect.Left,rect.Top,rect.Right-rect.Left,rect.Bottom-rect.Top);
      movedX=x;movedY=y;savePosition?.Invoke(movedX.Value,movedY.Value);
    }
    catch(InvalidOperationException){}
    finally{dragging=false;}
  }

  /// <summary>
  /// Sequential layouts match the Win32 POINT and RECT structures that the imports fill.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct NativePoint{public int X,Y;}
  [StructLayout(LayoutKind.Sequential)] struct NativeRect
  {
    public int Left,Top,Right,Bottom;
  }
}
