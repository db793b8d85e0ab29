/*
 * Partial main window that holds the state flags shared by many tool pages and builds several of
 * its parts. These parts are the adapter power card, the advanced maintenance runner, local file
 * capture and restore, and the branded dashboard visuals. Long work goes through Backend, which
 * refuses to start while another action, a graphics task, a session transition or a RAM clean is
 * running. Backend disables the window body during the work and logs how long it took. Changes are
 * not applied directly: they are handed to ReviewPlan or ApplyPlan as lists of Change records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GameloopFix;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Set by Backend for the length of one background job; together with graphicsBusy,
    /// sessionTransition and ramCleaning it decides whether Backend rejects a new request.
    /// </summary>
    bool actionBusy;
    bool dnsCustomVisible;
    DnsProvider? customProvider;
    GameFpsHud? gameHud;
    GameLoopInstallation? installedGameLoop;
    GameLoopInstallation? gameLoopVisualFixture;
    bool gameLoopGuestChecking;
    bool gameSessionActive;
    bool sessionTransition;
    ProcessTarget[]? rendererCapabilities;
    DateTime rendererChecked;
    bool rendererChecking;
    ManagedApp[]? ramApps;
    bool ramAppsLoading;
    bool ramCleaning;
    PubgTarget? pubgTarget;
    byte[]? pubgBytes;
    GraphicsProfile? pubgChoice;
    bool graphicsBusy;
    bool graphicsConnectionVerified;
    bool graphicsChecking;
    int? graphicsLastAttemptWindowPid;
    bool automaticAdbRestartNotified;
    DesktopTools? desktop;
    MiniHud? overlay;
    DateTime? sessionStart;
    bool busy;
    bool quitting;
    bool closeRequested;
    bool exitRequested;
    int backupPage;
    RigSection[]? rig;
    System.Threading.CancellationTokenSource? rigCancel;
    bool rigAutoQueued;
    System.Threading.Tasks.Task? rigLoadingTask;
    bool networkSessionActive;
    bool networkSessionBusy;
    private PingSummary? networkBefore, networkAfter;
    System.Threading.CancellationTokenSource? routeCancel, comparisonCancel;
    private TextBlock? networkEmulatorStatus;
    DateTime networkStatusReadAt;
    private System.Threading.CancellationTokenSource? networkProbe;
    /// <summary>The result line and button of the latest connection quality surface.</summary>
    (TextBlock, Button)? networkQuality;
    private DateTime? dnsMeasuredAt;
    System.Threading.CancellationTokenSource? analyzerCancel, dnsCancel;
    private TextBlock? networkSummary, networkDetails, networkStatistics, networkLegend;
    private Canvas? networkChart;
    bool dnsBusy;
    bool toolGraph;
    System.Threading.CancellationTokenSource? toolCancel;
    bool advancedBatchRunning;
    int advancedVisibleFiles;
    System.Windows.Controls.Primitives.UniformGrid? optimizerCards;
    System.Windows.Controls.Primitives.ToggleButton? headerMiniToggle, headerFpsToggle, dashboardMiniToggle, dashboardFpsToggle;
    System.Windows.Controls.TextBlock? headerMiniState, headerFpsState, dashboardMiniState, dashboardFpsState;
    bool thermalDashboard;
    System.Windows.Controls.Border? referenceHeader;
    UIElement? referenceEmblem, advancedHeaderArt;
    Image? studioHeaderSoldier;
    StackPanel? referenceSlogan, referenceUtility;
    Button? compactOverlayButton;
    Border? fpsShell;
    bool resizeQueued;
    SessionBenchmark? lastBenchmark;

    /// <summary>
    /// selectedAdapter starts as the first listed adapter, or null when none exist. The combo
    /// callback reassigns it, so each button closure reads the current choice. A null choice makes
    /// the id lookup throw an IOException, which Fail reports.
    /// </summary>
    private void AdapterPowerCard(){var c=Card("Network adapter power saving","Review supported adapter sleep settings. A driver/adapter restart may be needed; this tool saves policy without deliberately restarting your connection.");var adapters=DnsOptimizer.Adapters();var selectedAdapter=adapters.FirstOrDefault();Combo(c,"Selected adapter",adapters.Cast<object>(),selectedAdapter,v=>selectedAdapter=(AdapterChoice)v);var r=Row(c);
        // Reading runs on the thread pool through Backend, and only the Data text of the result is
        // shown.
        r.Children.Add(B("Analyze adapter power",async()=>{try{string id=selectedAdapter?.Id??throw new IOException("Choose an active adapter");var s=await Backend("Reading adapter power controls…",()=>AdapterPower.Read(id));ShowText("Adapter power",s.Data);}catch(Exception e){Fail(e);}}));
        // Nothing is changed here: the checked policy becomes the After value of one Change, and
        // it is applied only if accepted in ReviewPlan.
        r.Children.Add(B("Turn off supported network sleep",async()=>{try{string id=selectedAdapter?.Id??throw new IOException("Choose an active adapter");var s=await Backend("Checking supported adapter sleep controls…",()=>AdapterPower.Disabled(id));await ReviewPlan("Network power policy",new(){new Change{Module="network-power",Kind="adapter-power",Target=id,Name="supported sleep policies",After=s}});}catch(Exception e){Fail(e);}}));
        // The "network-power" module key matches the Module set on the Change above, which lets
        // the restore find what that plan saved.
        r.Children.Add(B("Restore adapter power",()=>RestoreModule("network-power")));
    }
    static void RequireClosedEmulator()=>WindowsHost.RequireClosedEmulator();
    /// <summary>
    /// An empty selection only shows a hint. Each id runs inside its own try, so a failing or
    /// unknown action is reported through Fail and the remaining ids still run. Shader cleanup is
    /// awaited before the next id starts.
    /// </summary>
    private async void RunAdvanced(string[] ids){if(ids.Length==0){Say("Select a maintenance action first.");return;}foreach(var id in ids)try{var action=AdvancedCatalog.Find(id).Action;if(action=="shaders"){var p=await Backend("Scanning shader caches…",()=>engine.Cleanup(true));await ReviewPlan("shader-cleanup",p);}
        else if(action=="capture")CaptureLocalFile();else if(action=="restore-capture")RestoreLocalCapture();else throw new IOException("This action is unavailable.");}catch(Exception e){Fail(e);} }
    /// <summary>
    /// The emulator check runs again after the file dialog and confirmation, because the emulator
    /// could be started while they are open. Cancelling either dialog returns without capturing
    /// anything.
    /// </summary>
    private void CaptureLocalFile(){RequireClosedEmulator();var d=new Microsoft.Win32.OpenFileDialog{Filter="Configuration / keymap files|*.sav;*.json;*.ini;*.xml;*.dat|All files|*.*"};if(d.ShowDialog(this)!=true)return;if(!Confirm("Back up local file","Make an exact local backup of:\n"+d.FileName+"?"))return;RequireClosedEmulator();var cap=FileVault.Capture(d.FileName);engine.Log("Captured local file "+cap.Target);Say("Local file captured and hash verified.");}
    /// <summary>
    /// With no captures it returns before building the dialog. The combo preselects the first
    /// capture, and the button re-checks the emulator before applying a one-step restore plan. The
    /// modal window closes only after ApplyPlan returns.
    /// </summary>
    private void RestoreLocalCapture(){RequireClosedEmulator();var caps=FileVault.List();if(caps.Length==0){Say("No local file captures yet.");return;}var w=Dialog("Restore local file capture");var root=new StackPanel{Margin=new(20)};root.Children.Add(T("Select a local backup",18,"#ECECEF"));var choice=new ComboBox{ItemsSource=caps,SelectedIndex=0};root.Children.Add(choice);root.Children.Add(T("The current file is backed up before replacement. Restore uses the recorded path and verifies the capture hash.",12,"#929DA9"));root.Children.Add(B("Review & restore capture",()=>{if(choice.SelectedItem is not FileCapture cap)throw new IOException("No capture selected.");RequireClosedEmulator();ApplyPlan("restore-capture",[FileVault.RestorePlan(cap)]);w.Close();}));w.Content=root;w.ShowDialog();}

    /// <summary>
    /// The busy check throws before any flag is set, so a rejected call leaves the state untouched.
    /// The finally block clears actionBusy and re-enables the body even when the work throws. The
    /// exception still reaches the caller, and the elapsed time is logged either way.
    /// </summary>
    private async Task<T> Backend<T>(string message,Func<T> work) { if (actionBusy || graphicsBusy || sessionTransition || ramCleaning) throw new InvalidOperationException("Wait for the current action to finish.");actionBusy=true;body.IsEnabled=false;Say(message);var watch=System.Diagnostics.Stopwatch.StartNew();try{return await Task.Run(work);}finally{actionBusy=false;body.IsEnabled=true;engine.Log("Completed background action: "+message+" ("+watch.ElapsedMilliseconds+" ms)");}}
    /// <summary>
    /// Shows the string returned by the work. When refresh is set, it rebuilds the current page,
    /// unless the app is quitting, since the window may be going away.
    /// </summary>
    async void BackendAction(string message,Func<string> work,bool refresh=false){try{Say(await Backend(message,work));if(refresh && !quitting)Navigate(page);}catch(Exception e){Fail(e);}}

    /// <summary>
    /// Draws three paths on a fixed 100×100 canvas and lets the Viewbox scale them uniformly. For
    /// example, size 50 draws every coordinate at half scale.
    /// </summary>
    internal static Viewbox BrandMark(double size)
    {
        var canvas = new Canvas
        {
            Width = 100,
            Height = 100
        };

        // Geometry.Parse reads the WPF path mini-language, so each string is a closed outline of
        // move and line commands.
        void Shape(string data, Brush fill)
        {
            canvas.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Fill = fill });
        }

        // The last LinearGradientBrush argument is the gradient angle in degrees.
        Shape("M 40,5 L 17,27 L 17,52 L 48,84 L 48,64 L 31,47 L 31,35 L 58,8 Z",
            new LinearGradientBrush(Color.FromRgb(0xFF, 0x1C, 0x2F), Color.FromRgb(0x9B, 0x00, 0x12), 50));
        Shape("M 43,6 L 87,6 L 73,20 L 44,20 L 33,31 L 78,31 L 78,47 L 49,77 L 49,58 L 61,46 L 33,46 L 33,32 L 46,20 L 32,20 Z",
            new LinearGradientBrush(Color.FromRgb(0xFA, 0xFD, 0xFF), Color.FromRgb(0x73, 0x82, 0x8C), 90));
        Shape("M 49,77 L 78,47 L 78,59 L 49,91 Z", Brush("#59656E"));

        return new Viewbox
        {
            Width = size,
            Height = size,
            Child = canvas,
            Stretch = Stretch.Uniform
        };
    }

    /// <summary>
    /// Two bold runs of the same size sit side by side with no gap, so they read as one word with
    /// the second part in red.
    /// </summary>
    static StackPanel BrandName(double size)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = "GameLoop",
            FontSize = size,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("#F5F7FA")
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Fix",
            FontSize = size,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("#FF1831")
        });
        return panel;
    }


    /// <summary>
    /// Layers a corner glow, a small set of diagonal lines and then the child in one clipped Grid.
    /// The decorations are not hit-testable, so clicks reach the child. The eight lines run from
    /// (x,0) to (x−42,42) for x = 15…50 in a 54×44 right-aligned canvas, and the clip hides what
    /// falls outside. Padding defaults to 13.
    /// </summary>
    Border DashboardPanel(UIElement child, Thickness? padding = null){var root=new Grid{ClipToBounds=true};var glow=new System.Windows.Media.RadialGradientBrush(new System.Windows.Media.GradientStopCollection{new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0x22,0xEF,0x16,0x37),0),new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0,0xEF,0x16,0x37),1)}){Center=new Point(.98,0),GradientOrigin=new Point(.98,0),RadiusX=.52,RadiusY=.85};root.Children.Add(new Rectangle{Fill=glow,IsHitTestVisible=false});var recoil=new Canvas{IsHitTestVisible=false,Opacity=.26};foreach(int x in new[]{15,20,25,30,35,40,45,50})recoil.Children.Add(new System.Windows.Shapes.Line{X1=x,Y1=0,X2=x-42,Y2=42,Stroke=Brush("#DD1334"),StrokeThickness=.65});recoil.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;recoil.Width=54;recoil.Height=44;root.Children.Add(recoil);root.Children.Add(child);return new Border{Background=new System.Windows.Media.LinearGradientBrush(new System.Windows.Media.GradientStopCollection{new System.Windows.Media.GradientStop(Brush("#080D14").Color,0),new System.Windows.Media.GradientStop(Brush("#0A151C").Color,.52),new System.Windows.Media.GradientStop(Brush("#050B11").Color,1)},new Point(0,0),new Point(1,1)),BorderBrush=new System.Windows.Media.LinearGradientBrush(new System.Windows.Media.GradientStopCollection{new System.Windows.Media.GradientStop(Brush("#F0193E").Color,0),new System.Windows.Media.GradientStop(Brush("#64192B").Color,.30),new System.Windows.Media.GradientStop(Brush("#344A55").Color,.66),new System.Windows.Media.GradientStop(Brush("#E91034").Color,1)},new Point(0,0),new Point(1,1)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8,8,5,8),Padding=padding??new Thickness(13),Margin=new Thickness(0,0,0,8),Child=root};}
    /// <summary>
    /// Registers the TextBlock in dashboardLabels under key, replacing any earlier entry, so later
    /// updates can find it by that key.
    /// </summary>
    TextBlock DashValue(string key,string initial,double size=23,string color="#F4F7F9"){var t=T(initial,size,color);t.Margin=new Thickness(0,1,0,3);dashboardLabels[key]=t;return t;}
    /// <summary>
    /// Registered in dashboardBars by key, like DashValue. Maximum 100 means the values set later
    /// are read on a 0–100 scale.
    /// </summary>
    ProgressBar DashBar(string key){var bar=new ProgressBar{Maximum=100,Margin=new Thickness(0,9,0,0)};dashboardBars[key]=bar;return bar;}
    /// <summary>
    /// Picks one line of a newline-separated text. For "CPU\nGPU", index 1 gives "GPU", and index 2
    /// or a negative index gives "Unavailable".
    /// </summary>
    static string ShortHardware(string text,int index){return text.Split('\n').ElementAtOrDefault(index)?.Trim()??"Unavailable";}
    /// <summary>
    /// The glyph is drawn with the Segoe MDL2 Assets icon font, so it has to be a code point from
    /// that font.
    /// </summary>
    static TextBlock DashboardIcon(string glyph,double size=14)=>new(){Text=glyph,FontFamily=new FontFamily("Segoe MDL2 Assets"),FontSize=size,Foreground=Brush("#FF1230"),VerticalAlignment=VerticalAlignment.Center};
    /// <summary>
    /// Stacks a red glow near the top centre, a teal glow in the bottom-right corner and a band of
    /// slanted lines under the content, all clipped to the deck.
    /// </summary>
    Border DashboardGlassDeck(UIElement content){
        var root=new Grid{ClipToBounds=true};
        var red=new System.Windows.Media.RadialGradientBrush(new System.Windows.Media.GradientStopCollection{
            new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0x3C,0xF1,0x18,0x39),0),
            new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0x10,0xF1,0x18,0x39),.45),
            new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0,0xF1,0x18,0x39),1)})
            {Center=new Point(.56,.02),GradientOrigin=new Point(.56,.02),RadiusX=.62,RadiusY=.9};
        var teal=new System.Windows.Media.RadialGradientBrush(new System.Windows.Media.GradientStopCollection{
            new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0x1D,39,199,188),0),
            new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0,39,199,188),1)})
            {Center=new Point(1,1),GradientOrigin=new Point(1,1),RadiusX=.52,RadiusY=.7};
        root.Children.Add(new Rectangle{Fill=red,IsHitTestVisible=false});
        root.Children.Add(new Rectangle{Fill=teal,IsHitTestVisible=false});
        var crosshair=new Canvas{IsHitTestVisible=false,Opacity=.48};
        // Fifteen lines run from (x,90) to (x+92,0). Even x is bright red and odd x is dark. Lines
        // where x is divisible by 4 are 3 px thick, as at 780; 798 is even but not, so it stays 1
        // px. The band starts at x = 780, so it shows only when the deck is at least that wide.
        foreach(int x in new[]{780,798,817,836,856,876,896,916,936,956,976,996,1016,1036,1056})
            crosshair.Children.Add(new System.Windows.Shapes.Line{X1=x,Y1=90,X2=x+92,Y2=0,
                Stroke=Brush(x%2==0?"#BD1432":"#5B1225"),StrokeThickness=x%4==0?3:1});
        root.Children.Add(crosshair);
        root.Children.Add(content);
        // The gradient angle is 135 degrees, running from the lighter shade at the top-left to the
        // darker one.
        return new Border{Background=new System.Windows.Media.LinearGradientBrush(Brush("#0B1720").Color,Brush("#080E15").Color,135),
            BorderBrush=Brush("#C91435"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),
            Padding=new Thickness(0),Margin=new Thickness(0,0,0,9),Child=root};
    }
}
