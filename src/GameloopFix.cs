/*
 * Starts the desktop app and routes its command-line switches. Maintenance, installer and
 * package-verification switches exit at once with a code. Test, probe and export switches run
 * under explicit shutdown. A plain launch relaunches elevated, takes a single-instance mutex and
 * opens the main window. Helper classes export the brand mark as a PNG and a one-image icon. They
 * also check bundled cleaner scripts and setup programs against fixed hashes, and both launch
 * methods re-run that check right before starting the file.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GameloopFix;
public partial class App:Application{private System.Threading.Mutex? mutex;internal static bool AutomaticAdbForThisLaunch{get;private set;}
/// <summary>
/// Automatic ADB is on only for a bare launch or the elevated relaunch, which passes exactly
/// "--elevated"; any extra switch turns it off. The three early switches are checked before
/// anything else and end the process with their own exit code, so they never reach the mutex,
/// elevation or window. For example, "--verify-advanced-package" exits with 0 only if both package
/// checks complete without throwing.
/// </summary>
protected override void OnStartup(StartupEventArgs e){base.OnStartup(e);AutomaticAdbForThisLaunch=e.Args.Length==0 || (e.Args.Length==1&&e.Args[0]=="--elevated");if(Array.IndexOf(e.Args,"--uninstall-prepare")>=0){Shutdown(ReleaseMaintenance.PrepareUninstall(null));return;}if(Array.IndexOf(e.Args,"--enable-adb-on-install")>=0){Shutdown(InstallerAdb.RunInstaller());return;}if(Array.IndexOf(e.Args,"--verify-advanced-package")>=0){try{AdvancedOptimizationPackage.LoadVerified();AioRuntimesPackage.Verify();Shutdown(0);}catch{Shutdown(1);}return;}
        // Test, probe and export switches also run before elevation, mutex and window. Their
        // runners close windows before Shutdown(code); under OnLastWindowClose that first close
        // would already end the app with 0 and the later code would be ignored.
        int run=Array.FindIndex(e.Args,a=>a is "--self-test" or "--live-test" or "--keyboard-live" or "--hud-probe" or "--feature-probe" or "--runtime-probe" or "--runtime-read" or "--global-live" or "--graphics-live" or "--session-live" or "--qa-recovery" or "--export-brand");
        if(run>=0){ShutdownMode=ShutdownMode.OnExplicitShutdown;switch(e.Args[run]){
            case "--self-test":Shutdown(SelfTests.Run());break;
            case "--live-test":Shutdown(LiveTests.Run());break;
            case "--keyboard-live":Shutdown(KeyboardLiveProbe.Run());break;
            case "--hud-probe":RunHudProbe();break;
            case "--feature-probe":RunFeatureProbe(Array.IndexOf(e.Args,"--mutate")>=0);break;
            case "--runtime-probe":RunRuntimeProbe();break;
            case "--runtime-read":RunRuntimeRead();break;
            case "--global-live":RunGlobalLive();break;
            case "--graphics-live":RunGraphicsProbe();break;
            case "--session-live":RunSessionProbe();break;
            case "--qa-recovery":RunRecovery();break;
            // The folder follows the switch; a missing folder or a failed export exits with 1.
            default:try{BrandAssets.Export(e.Args[run+1]);Shutdown(0);}catch{Shutdown(1);}break;}return;}
        // Only a bare, non-admin launch asks for elevation, and it starts a copy with
        // "--elevated". That copy has one argument, so it will not ask again. If the prompt is
        // refused, startup continues unelevated in this process.
        if(e.Args.Length==0&&!WindowsHost.Admin){try{
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=true,Verb="runas",Arguments="--elevated"});
            Shutdown();
            return;
        }catch(System.ComponentModel.Win32Exception x) when(x.NativeErrorCode==1223){/*UAC refused*/}
        }
        // The mutex is created after the elevation step, so an unelevated parent that hands off to
        // its elevated copy never holds it. The name is session-local, so a second launch in the
        // same session finds it existing and exits.
        mutex=new System.Threading.Mutex(true,"Local\\GameloopFix-Lorveza-V01",out bool isNew);
        if(!isNew){MessageBox.Show("GameloopFix is already running. Open it from the system tray.");Shutdown();return;}
        // A bare or elevated launch runs the full installer step. Any other argument mix only
        // applies whatever is pending.
        if(AutomaticAdbForThisLaunch)InstallerAdb.RunInstaller();
        else InstallerAdb.TryApplyPending();
        // This is registered after the early switches have returned, so it covers only the normal
        // windowed run. Errors on the UI thread are shown and marked handled, which keeps the app
        // running.
        DispatcherUnhandledException+=(_,ex)=>{MessageBox.Show(ex.Exception.Message,"GameloopFix — action failed");ex.Handled=true;};
        try{MainWindow=new MainWindow();MainWindow.Show();}catch(Exception ex){MessageBox.Show(ex.Message,"GameloopFix could not start");Shutdown(1);}
    }
    /// <summary>
    /// This is async void, so nothing awaits it. Each runner therefore catches everything itself,
    /// writes the full exception beside the executable and exits with 1. The same pattern holds for
    /// the runners below.
    /// </summary>
    private async void RunHudProbe(){try{Shutdown(await HudLiveProbe.Run());}catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"hud-probe-error.txt"),ex.ToString());Shutdown(1);}}
    private async void RunFeatureProbe(bool mutate){try{Shutdown(await System.Threading.Tasks.Task.Run(()=>FeatureLiveProbe.Run(mutate)));}catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"feature-probe-error.txt"),ex.ToString());Shutdown(1);}}
    /// <summary>
    /// The probe runs on a worker thread and sends progress text through the dispatcher, because
    /// only the UI thread may set the TextBlock. Closing the window is refused until the finished
    /// flag is set, so the user cannot end the run before it restores state. The flag is set before
    /// Close on both success and failure for the same reason.
    /// </summary>
    private async void RunRuntimeProbe(){var status=new TextBlock{Text="Preparing backed-up live GameLoop tests…",TextWrapping=TextWrapping.Wrap,FontSize=20,Foreground=Brushes.White,Margin=new Thickness(24)};var window=new Window{Title="GameloopFix — Live verification",Width=650,Height=255,WindowStartupLocation=WindowStartupLocation.CenterScreen,Background=new SolidColorBrush(Color.FromRgb(13,22,27)),Content=status};bool finished=false;window.Closing+=(_,e)=>{if(!finished){e.Cancel=true;status.Text="Test still running. Leave this window open until originals are restored. Close GameLoop normally when requested.";}};window.Show();try{int code=await System.Threading.Tasks.Task.Run(()=>RuntimeCycleProbe.Run(m=>Dispatcher.BeginInvoke(()=>status.Text=m)));finished=true;window.Close();Shutdown(code);}catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"runtime-probe-error.txt"),ex.ToString());finished=true;window.Close();Shutdown(1);}}
    private async void RunRuntimeRead(){try{int code=await System.Threading.Tasks.Task.Run(RuntimeReadProbe.Run);Shutdown(code);}catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"runtime-read-error.txt"),ex.ToString());Shutdown(1);}}
    private async void RunGlobalLive(){try{int code=await System.Threading.Tasks.Task.Run(GlobalLiveProbe.Run);Shutdown(code);}catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"global-live-error.txt"),ex.ToString());Shutdown(1);}}
    private async void RunGraphicsProbe(){try{int code=await System.Threading.Tasks.Task.Run(GraphicsLiveProbe.Run);Shutdown(code);}catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"graphics-live-error.txt"),ex.ToString());Shutdown(1);}}
    private async void RunSessionProbe(){try{int code=await System.Threading.Tasks.Task.Run(SessionLiveProbe.Run);Shutdown(code);}catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"session-live-error.txt"),ex.ToString());Shutdown(1);}}
    private async void RunRecovery(){try{int code=await System.Threading.Tasks.Task.Run(TestRecovery.Run);Shutdown(code);}catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"qa-recovery-error.txt"),ex.ToString());Shutdown(1);}}
    /// <summary>
    /// The mutex is null for the early-switch paths and when a duplicate exited before creating it,
    /// hence the null-conditional.
    /// </summary>
    protected override void OnExit(ExitEventArgs e){mutex?.Dispose();base.OnExit(e);}
}
public static class BrandAssets
{
    public static void Export(string folder)
    {
        Directory.CreateDirectory(folder);
        // The visual is never shown on screen, so it is measured, arranged and laid out by hand to
        // 256×256 before rendering. Without this it would render empty.
        var mark=MainWindow.BrandMark(256);
        mark.Measure(new Size(256,256));
        mark.Arrange(new Rect(0,0,256,256));
        mark.UpdateLayout();
        // The bitmap is rendered at 96 DPI, so one device-independent unit maps to one pixel and
        // the 256-unit mark fills the bitmap exactly.
        var bitmap=new RenderTargetBitmap(256,256,96,96,PixelFormats.Pbgra32);
        bitmap.Render(mark);
        var encoder=new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream=new MemoryStream();
        encoder.Save(stream);
        var png=stream.ToArray();
        File.WriteAllBytes(Path.Combine(folder,"GameloopFix-logo.png"),png);
        using var icon=new BinaryWriter(File.Create(Path.Combine(folder,"GameloopFix.ico")));
        // This writes an ICO header: a reserved zero, type 1 for icon, and an image count of 1.
        icon.Write((ushort)0);icon.Write((ushort)1);icon.Write((ushort)1);
        // The directory entry starts here. A width and height of 0 mean 256 in the ICO format,
        // followed by zero colour count and a zero reserved byte.
        icon.Write((byte)0);icon.Write((byte)0);icon.Write((byte)0);icon.Write((byte)0);
        // The entry continues with 1 plane, 32 bits per pixel and the PNG byte length. The offset
        // is 22: the 6-byte header plus one 16-byte entry. The PNG bytes follow, embedded as the
        // only image.
        icon.Write((ushort)1);icon.Write((ushort)32);icon.Write(png.Length);icon.Write(22);icon.Write(png);
    }
}
public static class BundledCleanerScripts
{
    public const string CacheFile="2 Cache-Cleaner.bat";
    public const string RemovalFile="3 Clean Gameloop Completely from your computer.bat";
    private const string CacheHash="8D184F9BDE37BE8DF47185423BD5D1CC9631EC3106AE0DC2D1B45B083A8077CD";
    private const string RemovalHash="8F10F13DC60A2389BA5777932E9ED8BA746FAD54231054CC5C91344C95F4DEE2";
    public static string Verify(string file)
    {
        // Only the two named constants are accepted; any other name throws before any file access.
        string digest=file switch{CacheFile=>CacheHash,RemovalFile=>RemovalHash,_=>throw new ArgumentException("Unknown bundled cleaner script.",nameof(file))};
        string path=Path.Combine(AppContext.BaseDirectory,"Scripts",file);
        WindowsHost.EnsureNoReparse(path);
        // The reparse check runs before the existence and hash checks. A missing file and a
        // mismatching digest produce the same error.
        if(!File.Exists(path)||!WindowsHost.Hash(path).Equals(digest,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Bundled cleaner script is missing or changed. Restore the original release files.");
        return path;
    }
    public static void Launch(string file)
    {
        string path=Verify(file);
        // The script runs elevated from its own folder so relative paths inside it resolve there.
        // The process handle is disposed at once, so the caller does not wait for the script.
        var start=new ProcessStartInfo(path){WorkingDirectory=Path.GetDirectoryName(path)!,UseShellExecute=true,Verb="runas"};
        using(Process.Start(start)??throw new IOException("Windows did not launch the cleaner script."))
        { }
    }
}
public record BundledSetup(string Title,string File,string Hash,string Icon,string Details);
public static class BundledSetups
{
    /// <summary>
    /// The array order matters: Launch compares against index 2 to exempt that entry from the
    /// emulator check.
    /// </summary>
    public static readonly BundledSetup[] All=
    {
        new("Install 32 Bit Gameloop","Gameloop-32.exe",
            "2B43714D8918635488C1D73ACBA773D71F288D65C0A02A8A2056FA15AE9CFBA5",
            "Gameloop.png","Tencent Game Downloader · supplied by Lorveza · Internet required"),
        new("Install 32 Bit TGB Gameloop","TGB-32.exe",
            "91BFB1E88D6F17D0984856B918C1555DAAAE74D29CF7C10BAA6A9498CD61DD4C",
            "TGB.png","TGBDownloader · supplied by Lorveza"),
        new("Enable CPU sensor support","PawnIO_setup.exe",
            "1F519A22E47187F70A1379A48CA604981C4FCF694F4E65B734AAA74A9FBA3032",
            "GameloopFix-logo.png","Official signed PawnIO 2.2.0 sensor driver · Windows administrator permission required")
    };
    public static string Verify(BundledSetup setup)
    {
        string path=Path.Combine(AppContext.BaseDirectory,"Installers",setup.File);
        WindowsHost.EnsureNoReparse(path);
        if(!File.Exists(path)||!WindowsHost.Hash(path).Equals(setup.Hash,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Bundled setup is missing or its integrity check failed. Restore the original release files.");
        return path;
    }
    public static void Launch(BundledSetup setup)
    {
        string path=Verify(setup);
        // Record equality compares all five fields. So only an entry equal to the third one skips
        // the closed-emulator requirement, which throws or blocks per its own code before the
        // setup starts.
        if(setup!=All[2])
            WindowsHost.RequireClosedEmulator();
        // No verb is set, so the setup's own manifest decides whether it asks for elevation. A
        // null return from Start is tolerated here, unlike the cleaner launch.
        var start=new ProcessStartInfo(path){UseShellExecute=true};
        Process.Start(start)?.Dispose();
    }
}
