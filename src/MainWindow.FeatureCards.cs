/*
 * Builds the optimizer card view of the main window. FilterOriginalCards walks Engine.Modules,
 * keeps those that match the current category and search text, and makes one card for each with
 * FeatureCard. A card is either an instant switch, which awaits ToggleOptimizerDirect and then
 * re-reads the module's state, or a selection switch, which only adds or removes its id in the
 * shared selected set for a later run. Every rebuild clears featureSwitches and registers the
 * switches again. Saved-change counts come from the engine journal through BackupState, and the
 * progress ring draws completed runs out of a total.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Documents;
using LibreHardwareMonitor.Hardware;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;

namespace GameloopFix;
public sealed partial class MainWindow:Window{
    /// <summary>
    /// Maps a module id to stroke path data drawn on a 32 by 32 grid; any id without its own entry
    /// gets the default shape.
    /// </summary>
    static FrameworkElement OptimizationIcon(string id){
        string geometry=id switch{
            "game-mode"=>"M5 11H27L30 23Q30 28 26 28L21 23H11L6 28Q2 28 2 24L5 11Z M8 14V21 M5 17H11 M23 15V18 M26 19V22",
            "power"=>"M18 2L6 18H15L12 30L27 13H18Z",
            "resources"=>"M6 6H26V26H6Z M11 11H21V21H11Z M10 2V6 M16 2V6 M22 2V6 M10 26V30 M16 26V30 M22 26V30 M2 10H6 M2 16H6 M2 22H6 M26 10H30 M26 16H30 M26 22H30",
            "graphics"=>"M3 8H29V26H3Z M2 4V29 M9 26V29 M14 26V29 M15 17A4 4 0 1 1 7 17A4 4 0 1 1 15 17 M27 17A4 4 0 1 1 19 17A4 4 0 1 1 27 17",
            "cleanup"=>"M25 3L16 15 M13 12L20 19 M13 12L3 24Q10 31 19 28L20 19Z M7 23L12 18 M11 26L16 21",
            "visual"=>"M3 5H29V25H3Z M13 29H19 M16 25V29 M7 11H25 M7 16H21",
            "background"=>"M4 7H18V20H4Z M14 13H28V27H14Z M7 23H11 M21 9H25",
            "recording"=>"M4 9H23V25H4Z M23 13L29 9V25L23 21Z M10 14A4 4 0 1 1 10 22A4 4 0 1 1 10 14",
            "keyboard"=>"M3 9H29V24H3Z M7 13H10 M13 13H16 M19 13H22 M25 13H27 M7 18H10 M13 18H16 M19 18H22 M7 22H25",
            "gpu-preference"=>"M3 7H24V25H3Z M8 13H18V20H8Z M24 11H29 M24 16H29 M24 21H29 M10 25V29 M17 25V29",
            "unpark"=>"M6 6H26V26H6Z M12 12H20V20H12Z M2 13H6 M2 19H6 M26 13H30 M26 19H30 M13 2V6 M19 2V6 M13 26V30 M19 26V30",
            "ntfs-access"=>"M5 4H19L25 10V28H5Z M19 4V10H25 M10 18A6 6 0 1 1 22 18A6 6 0 1 1 10 18 M16 14V18L19 20",
            "sysmain"=>"M5 7H27V13H5Z M5 16H27V22H5Z M5 25H27V29H5Z M8 10H11 M8 19H11 M8 27H11",
            "indexing"=>"M4 5H19L23 9V18 M19 5V9H23 M12 15A6 6 0 1 1 12 27A6 6 0 1 1 12 15 M21 24L29 31",
            "ultimate"=>"M16 2L27 7V17Q26 25 16 30Q6 25 5 17V7Z M18 8L11 18H17L15 25L23 15H17Z",
            "pl-shaders"=>"M4 7H28V25H4Z M10 13H22 M10 19H18 M8 25V29 M16 25V29 M24 25V29",
            "pl-savcapture"=>"M6 3H20L26 9V29H6Z M20 3V9H26 M16 13V23 M11 18L16 23L21 18",
            "pl-savrestore"=>"M6 3H20L26 9V29H6Z M20 3V9H26 M22 19A6 6 0 1 1 16 13 M16 13V18H21",
            _=>"M25 16A9 9 0 1 1 7 16A9 9 0 1 1 25 16 M19 16A3 3 0 1 1 13 16A3 3 0 1 1 19 16"
        };
        // Stretch None keeps the path at its own coordinates, so the 32 units of path data map one
        // to one onto the 32 pixel box the Viewbox holds in the header's 54 pixel icon column.
        var icon=new System.Windows.Shapes.Path{Data=Geometry.Parse(geometry),Stroke=Brush("#F3183D"),StrokeThickness=1.8,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round,Width=32,Height=32,Stretch=Stretch.None};
        return new Viewbox{Width=32,Height=32,Child=icon};
    }

    /// <summary>
    /// Builds one card. When available is false, both the switch and the Run tool button are
    /// disabled. instantToggle picks between awaiting toggleAction on each click and only editing
    /// the selections set. The status text is shown as passed only on selection cards; instant
    /// cards replace it with OptimizerState.
    /// </summary>
    Border FeatureCard(string id,string name,string category,string description,string usage,string status,bool available,HashSet<string> selections,Action apply,Action analyze,Action verify,Action restore,bool canVerify=true,bool canRestore=true,string applyLabel="Apply…",string restoreLabel="Restore",bool instantToggle=false,Func<bool,Task>? toggleAction=null){
        var grid=new Grid();
        // Rows are header, description, state line, links and Run tool button; only the
        // description row is star-sized, so it takes any spare height, and instant cards leave the
        // last row empty.
        for(int i=0;i<5;i++)grid.RowDefinitions.Add(new RowDefinition{Height=i==1?new GridLength(1,GridUnitType.Star):GridLength.Auto});

        var header=new Grid{Height=36};
        header.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(54)});
        header.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        // Instant cards read the live setting, while selection cards show whether the id is
        // already in the set, so ticks made earlier survive a rebuild of the grid.
        bool on=instantToggle?OptimizerIsOn(id):selections.Contains(id);
        // An instant switch stays disabled while its module needs recovery, and each switch is
        // stored in featureSwitches under its id, so a repeated id replaces the earlier entry.
        var toggle=new System.Windows.Controls.Primitives.ToggleButton{Style=(Style)FindResource("OptimizationSwitch"),IsChecked=on,IsEnabled=available&&(!instantToggle||!ModuleNeedsRecovery(id)),VerticalAlignment=VerticalAlignment.Center};featureSwitches[id]=toggle;AutomationProperties.SetName(toggle,(instantToggle?"Apply or restore ":"Select ")+name);toggle.ToolTip=instantToggle?"On applies and verifies this setting. Off restores a saved original or applies a reversible off value; the previous active value is backed up.":"Select this maintenance tool";Grid.SetColumn(toggle,2);header.Children.Add(toggle);
        var icon=OptimizationIcon(id);Grid.SetColumn(icon,0);header.Children.Add(icon);
        var title=T(name,14,"#ECECEF");title.FontWeight=FontWeights.Bold;title.VerticalAlignment=VerticalAlignment.Center;title.Margin=new Thickness(0,0,7,0);Grid.SetColumn(title,1);header.Children.Add(title);
        grid.Children.Add(header);
        var subtitle=T(description,11,"#B4C5CE");subtitle.Margin=new Thickness(54,3,0,0);subtitle.LineHeight=15;subtitle.MaxHeight=36;subtitle.TextTrimming=TextTrimming.CharacterEllipsis;subtitle.ToolTip=description;Grid.SetRow(subtitle,1);grid.Children.Add(subtitle);
        // Starts empty because RefreshState fills the text straight after it is defined.
        var stateText=T("",10,"#A8BBC5");stateText.Margin=new Thickness(54,3,0,0);stateText.ToolTip=status;
        // For instant cards this reassigns the captured status parameter, so the Details dialog
        // opened later by the links shows the refreshed state rather than the one the card was
        // built with.
        void RefreshState(){
            if(instantToggle){
                status=OptimizerState(id);
                bool pending=ModuleNeedsRecovery(id);
                // Pending recovery overrides everything. Otherwise "Applied / verified" shows "On
                // · verified", "Custom value" shows as is, and any other status shows "Off · value
                // ready".
                stateText.Text=pending?"Recovery pending":status=="Applied / verified"?"On · verified":status=="Custom value"?"Custom value":"Off · value ready";
                stateText.Foreground=pending?Brush("#E9BC63"):Brush(status=="Off / ready"?"#7E8E99":"#83D6A6");
                toggle.ToolTip=status+"\n"+BackupState(id);
                stateText.ToolTip=toggle.ToolTip;
            }else stateText.Text=status;
        }
        RefreshState();
        // WPF has already flipped IsChecked by the time Click runs, so it holds the state the user
        // asked for, not the previous one.
        toggle.Click+=async(_,_)=>{
            if(instantToggle&&toggleAction!=null){
                bool requested=toggle.IsChecked==true;
                // Disabling the switch while the action is awaited stops a second click from
                // starting another toggle before the first finishes.
                toggle.IsEnabled=false;
                try{
                    await toggleAction(requested);
                }catch(Exception ex){
                    Status($"{name} toggle failed.",ex.Message,"#F3B48A");
                }
                toggle.IsEnabled=true;
                RefreshState();
            }else{
                // Selection cards, and instant cards given no toggleAction, only record the choice
                // here; nothing changes on the system until the apply action runs.
                if(toggle.IsChecked==true)selections.Add(id);else selections.Remove(id);
            }
        };
        Grid.SetRow(stateText,2);grid.Children.Add(stateText);
        var actionRow=new DockPanel{LastChildFill=false,Margin=new Thickness(54,2,0,0)};
        // Both links open the same dialog; the caution link differs only in its text, colour and
        // tooltip.
        var details=B("Details ↗",()=>FeatureDetails(id,name,description,usage,status,analyze,verify,restore,canVerify,canRestore));details.FontSize=11;details.Padding=new Thickness(0);details.Margin=new Thickness(0);details.Background=Brushes.Transparent;details.BorderThickness=new Thickness(0);details.Foreground=Brush("#90A7B5");DockPanel.SetDock(details,Dock.Right);actionRow.Children.Add(details);
        var caution=B("⚠  Not recommended if…",()=>FeatureDetails(id,name,description,usage,status,analyze,verify,restore,canVerify,canRestore));caution.FontSize=11;caution.Padding=new Thickness(0);caution.Margin=new Thickness(0);caution.Background=Brushes.Transparent;caution.BorderThickness=new Thickness(0);caution.Foreground=Brush("#E7B172");caution.ToolTip="Not recommended if "+Caution(id);actionRow.Children.Add(caution);
        Grid.SetRow(actionRow,3);grid.Children.Add(actionRow);

        if(!instantToggle){
            // The default label "Apply…" is shown as "Run tool", a custom label is shown
            // unchanged, and an unavailable module keeps a disabled button labelled Unavailable.
            var applyButton=B(available?(applyLabel=="Apply…"?"Run tool":applyLabel):"Unavailable",apply);
            applyButton.IsEnabled=available;applyButton.FontSize=10;applyButton.Padding=new Thickness(8,3,8,3);applyButton.Height=25;applyButton.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;applyButton.Margin=new Thickness(54,2,0,0);Grid.SetRow(applyButton,4);grid.Children.Add(applyButton);
        }

        // dedicated artwork aligned to cards
        var art=id switch{
            "game-mode"=>new Rect(600,410,80,70),
            "power"=>new Rect(1070,410,80,70),
            "resources"=>new Rect(1550,410,80,70),
            "graphics"=>new Rect(600,560,80,70),
            "cleanup"=>new Rect(1070,560,80,70),
            "visual"=>new Rect(1550,560,80,70),
            "background"=>new Rect(600,710,80,70),
            "recording"=>new Rect(1070,710,80,70),
            "keyboard"=>new Rect(1550,710,80,70),
            "gpu-preference"=>new Rect(600,850,80,70),
            "unpark"=>new Rect(1070,850,80,70),
            "ntfs-access"=>new Rect(1550,850,80,70),
            _=>Rect.Empty
        };
        // Clipping keeps the artwork inside the card, and adding it before the grid layers it
        // underneath the card's text and controls.
        var faceHost=new Grid{ClipToBounds=true};
        if(!art.IsEmpty){
            var faceArt=new System.Windows.Shapes.Rectangle{Width=120,Height=82,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center,Fill=OptimizerReferenceArt(art)};
            // The horizontal mask runs from fully transparent at the left edge to opaque at the
            // middle, so the artwork fades in toward the right side where it is aligned.
            faceArt.OpacityMask=new LinearGradientBrush(new GradientStopCollection{new GradientStop(Color.FromArgb(0,0,0,0),0),new GradientStop(Color.FromArgb(255,0,0,0),.5),new GradientStop(Color.FromArgb(255,0,0,0),1)},new Point(0,0),new Point(1,0));
            // With hit testing off, clicks on empty parts of the grid above the artwork are not
            // caught by the rectangle.
            faceArt.IsHitTestVisible=false;
            faceHost.Children.Add(faceArt);
        }
        faceHost.Children.Add(grid);
        var card=GameLoopReferenceSurface(faceHost,new Thickness(14,7,14,7),new Thickness(0,0,12,10),true);
        // Instant cards have no Run tool row, so they get a smaller minimum height.
        card.MinHeight=instantToggle?125:137;
        return card;
    }

    /// <summary>
    /// Opens a modal dialog for one module. Each action button closes the dialog before calling its
    /// action, and the Verify and Restore buttons appear only when the card allows them.
    /// </summary>
    void FeatureDetails(string id,string name,string description,string usage,string status,Action analyze,Action verify,Action restore,bool canVerify,bool canRestore){
        var window=Dialog(name+" · details & usage");
        var panel=new StackPanel{Margin=new Thickness(22)};
        panel.Children.Add(PremiumTitle(name,PageIcon(name)));
        panel.Children.Add(T(description,13,"#B8C8D1"));
        panel.Children.Add(T("⚠  NOT RECOMMENDED IF",10,"#E7B172"));
        panel.Children.Add(T(Caution(id),13,"#EFD0A5"));
        panel.Children.Add(T("HOW TO USE",10,"#90A5B1"));
        panel.Children.Add(T(usage,13,"#D7E1E7"));
        // For instant cards this is the status as last refreshed by the card, because the caller's
        // lambda captures the reassigned parameter.
        panel.Children.Add(T(status,11,"#90A7B5"));
        var actions=new WrapPanel{Margin=new Thickness(0,12,0,0)};
        actions.Children.Add(B("Analyze",()=>{window.Close();analyze();}));
        if(canVerify)actions.Children.Add(B("Verify current",()=>{window.Close();verify();}));
        if(canRestore)actions.Children.Add(B("Restore original",()=>{window.Close();restore();}));
        actions.Children.Add(B("Close",window.Close));
        panel.Children.Add(actions);
        window.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        window.ShowDialog();
    }

    /// <summary>
    /// Summarises the module's unrestored journal entries. For example, with one restored "power"
    /// entry and one applied "optimizer-off:power" entry, only the second counts and the result is
    /// "1 changes backed up". Any recovery-needed entry takes precedence over the count.
    /// </summary>
    string BackupState(string id){
        // Entries recorded under the module id and those recorded under the "optimizer-off:"
        // prefix for the same id both count, so changes backed up by switching off show too.
        var changes=engine.Journal.Entries.Where(c=>(c.Module==id||c.Module=="optimizer-off:"+id)&&c.Status!="restored").ToArray();
        if(changes.Length==0)return "No saved changes";
        if(changes.Any(c=>c.Status=="recovery-needed"))return "Recovery needs attention";
        return $"{changes.Length} changes backed up · Verify checks current values";
    }

    /// <summary>
    /// How to use each optimizer card, shown under Details and matched by the card search. A
    /// module left out gets the generic switch text at the card.
    /// </summary>
    static readonly Dictionary<string,string> ModuleUsage=new(){
        ["game-mode"]="Switch on to turn on Windows Game Mode for your account (AutoGameModeEnabled and AllowAutoGameMode set to 1). Switch off to restore the saved values, or to set both to 0 when none were saved.",
        ["power"]="Switch on to make the High performance power plan active. Switch off to return to the plan that was active before, or to Balanced when none was saved. The card is unavailable when Windows has no High performance plan.",
        ["resources"]="Choose the CPU cores and RAM for GameLoop in GameLoop Studio, then use Run tool to review and save them to GameLoop's configuration. Close GameLoop and its AppMarket launcher first.",
        ["graphics"]="Choose the renderer and graphics options in GameLoop Studio, then use Run tool to review and save them to GameLoop's configuration. Close GameLoop and its AppMarket launcher first.",
        ["cleanup"]="Close GameLoop and its AppMarket launcher, then use Run tool. It lists GameLoop's shader and UI cache files for review and moves them into quarantine instead of deleting them. Restore original moves them back.",
        ["visual"]="Switch on to turn off the minimize and maximize window animation. Switch off to restore the saved setting, or to turn the animation back on when none was saved.",
        ["background"]="Run tool lists the visible applications you can change. Tick the ones to lower to Below normal priority and review the change. Their original priorities are saved and put back on restore or when GameloopFix exits.",
        ["recording"]="Switch on to turn off Game DVR background recording for your account (GameDVR_Enabled and AppCaptureEnabled set to 0). Switch off to restore the saved values, or to set both back to 1 when none were saved.",
        ["keyboard"]="Switch on to set the shortest keyboard repeat delay and the fastest repeat rate. Switch off to restore the saved setting, or a slower delay and rate when none was saved.",
        ["gpu-preference"]="Switch on to set the Windows graphics preference of the GameLoop emulator to High performance, so it runs on the dedicated graphics adapter. Switch off to restore the saved preference, or to remove it when none was saved.",
        ["unpark"]="Switch on to keep every processor core unparked (minimum unparked cores 100% on AC and battery) in the active power plan. Switch off to restore the saved values, or the Windows default of 10% when none were saved. Administrator access is required.",
        ["ntfs-access"]="Switch on to stop NTFS from updating each file's last access time. Switch off to restore the saved setting, or to turn the updates back on when none was saved. Administrator access is required.",
        ["sysmain"]="Switch on to disable the SysMain (Superfetch) service. Switch off to restore its saved startup type, or Automatic when none was saved. Administrator access is required.",
        ["indexing"]="Switch on to disable the Windows Search indexing service. Switch off to restore its saved startup type, or Automatic (delayed start) when none was saved. Administrator access is required.",
        ["ultimate"]="Switch on to make the Ultimate Performance power plan active. Switch off to return to the plan that was active before, or to Balanced when none was saved. The card is unavailable when Windows has no Ultimate Performance plan, and the High Performance profile leaves it out."
    };
    /// <summary>
    /// Completes the sentence "Not recommended if …" on each optimizer card.
    /// </summary>
    static readonly Dictionary<string,string> ModuleCaution=new(){
        ["game-mode"]="a game, recorder or streaming app on this PC stutters or misbehaves while Windows Game Mode is on.",
        ["power"]="the PC runs on battery or runs hot, since High performance keeps the processor at higher clocks and uses more power.",
        ["resources"]="the CPU cores or RAM you give GameLoop would leave Windows and your other apps short, or GameLoop is still open.",
        ["graphics"]="your graphics driver has trouble with the chosen renderer or options, or GameLoop is still open.",
        ["cleanup"]="GameLoop is running or updating, or you want to avoid the slower first start while its caches are rebuilt.",
        ["visual"]="you prefer the window animation or rely on it to follow windows on screen.",
        ["background"]="an app you lower records, streams, downloads or syncs while you play, since it gets less processor time.",
        ["recording"]="you use Xbox Game Bar to record clips or screenshots of your games.",
        ["keyboard"]="the fastest key repeat makes you type doubled letters or over-scroll in menus.",
        ["gpu-preference"]="the PC has only one graphics adapter, or GameLoop runs better on the integrated one.",
        ["unpark"]="the PC runs on battery or its cooling is limited, since every processor core stays awake.",
        ["ntfs-access"]="a backup, sync or storage tool on this PC relies on each file's last access time.",
        ["sysmain"]="Windows starts from a hard disk drive, where SysMain speeds up the start of your apps.",
        ["indexing"]="you search files, mail or the Start menu by content, since searches get slower without the index.",
        ["ultimate"]="the PC is a laptop or runs on battery, since Ultimate Performance turns off power saving and raises power use."
    };
    /// <summary>
    /// Reports a failure in the status bar. Its colour is fixed with the window, so color is not
    /// used.
    /// </summary>
    void Status(string title,string detail,string color)=>Say(title+" "+detail);

    void BuildOriginalCards(){
        // Three equal columns; the negative right margin widens the grid past the body's right
        // edge.
        optimizerCards=new UniformGrid{Columns=3,Margin=new Thickness(0,0,-15,0)};
        body.Children.Add(optimizerCards);
        // Fills the new grid at once with the cards matching the current category and search.
        FilterOriginalCards();
    }

    void FilterOriginalCards(){
        // Can be called before BuildOriginalCards has created the grid, and then does nothing.
        if(optimizerCards==null)return;
        optimizerCards.Children.Clear();
        // Cleared along with the cards, so switches of cards now filtered out do not stay
        // registered.
        featureSwitches.Clear();
        // The search text is matched case-insensitively against the title, category, description
        // and usage text joined together; an empty search matches every module, since Contains
        // with an empty string is true.
        foreach(var m in Engine.Modules.Where(m=>(category=="All"||m.Category==category)&&(m.Title+" "+m.Category+" "+m.Description+" "+ModuleUsage.GetValueOrDefault(m.Id,"")).Contains(optimizerSearch,StringComparison.OrdinalIgnoreCase)))
        optimizerCards.Children.Add(FeatureCard(m.Id,m.Title,m.Category,m.Description,ModuleUsage.GetValueOrDefault(m.Id,"Switch on to apply and check the change. Switch off to restore its saved original. Hardware support and administrator access may be required."),BackupState(m.Id),m.Id switch{"ultimate"=>SystemTweaks.HasUltimatePerformancePlan(),"power"=>SystemTweaks.HasHighPerformancePlan(),_=>true},selected,()=>ApplyModules([m.Id]),()=>Analyze([m.Id]),()=>VerifyModule(m.Id),()=>RestoreModule(m.Id),canVerify:true,canRestore:true,restoreLabel:"Restore",instantToggle:m.Id is not ("resources" or "graphics" or "cleanup" or "background"),toggleAction:on=>ToggleOptimizerDirect(m.Id,on)));
        // Shows a placeholder line so an empty filter result does not leave a blank grid.
        if(optimizerCards.Children.Count==0)optimizerCards.Children.Add(T("No optimizations match your search.",12,"#91A5B1"));
    }

    /// <summary>
    /// Draws a grey track circle with a red arc that grows clockwise from the top in proportion to
    /// completed out of total, and puts the count in the middle.
    /// </summary>
    static FrameworkElement AdvancedProgressRing(int completed,int total,bool unavailable){
        var grid=new Grid{Width=118,Height=118};
        grid.Children.Add(new System.Windows.Shapes.Ellipse{Width=108,Height=108,Stroke=Brush("#36505C"),StrokeThickness=8});
        // With zero completed or unavailable data only the grey track shows. This guard together
        // with the else branch means the arc code runs only when total is greater than completed
        // and completed is positive, so the division by total never sees zero.
        if(!unavailable && completed>0){
            // A full ring is drawn as an ellipse because an ArcSegment whose start and end points
            // are equal draws nothing; completed at or above total, including any total of zero,
            // takes this path.
            if(completed>=total)grid.Children.Add(new System.Windows.Shapes.Ellipse{Width=108,Height=108,Stroke=Brush("#FF3152"),StrokeThickness=8});
            else{
                // Angle is measured clockwise from twelve o'clock; for example, 3 of 12 gives π/2,
                // so the end point is (110, 59), a quarter arc ending at three o'clock.
                double angle=2*Math.PI*completed/total;
                var start=new Point(59,8);
                var end=new Point(59+51*Math.Sin(angle),59-51*Math.Cos(angle));
                var figure=new PathFigure{StartPoint=start,IsClosed=false};
                // Integer division sets the large-arc flag; with total 7, total/2 is 3, so 4 of 7
                // takes the large arc and 3 of 7 the small one.
                figure.Segments.Add(new ArcSegment{Point=end,Size=new Size(51,51),SweepDirection=SweepDirection.Clockwise,IsLargeArc=completed>total/2});
                grid.Children.Add(new System.Windows.Shapes.Path{Data=new PathGeometry(new[]{figure}),Stroke=Brush("#FF3152"),StrokeThickness=8,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round});
            }
        }
        var center=new StackPanel{VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=System.Windows.HorizontalAlignment.Center};
        // Unavailable data shows a dash instead of a number, matching the empty ring.
        var count=T(unavailable?"—":completed.ToString(),33,"#F5FAFC");count.FontWeight=FontWeights.Bold;count.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;count.Margin=new Thickness(0);center.Children.Add(count);
        var applied=T("APPLIED",9,"#93AFBB");applied.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;applied.Margin=new Thickness(0);center.Children.Add(applied);
        grid.Children.Add(center);
        return grid;
    }

    /// <summary>
    /// Places the progress ring left of a label column showing the total, inside a rounded bordered
    /// panel with a 45 degree gradient fill.
    /// </summary>
    static FrameworkElement AdvancedSignalCard(int completed,int total,bool unavailable){
        var layout=new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        var ring=AdvancedProgressRing(completed,total,unavailable);ring.Margin=new Thickness(0,0,14,0);layout.Children.Add(ring);
        var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
        var label=T("TRACKED",10,"#FF647E");label.FontWeight=FontWeights.Bold;label.Margin=new Thickness(0,0,0,3);text.Children.Add(label);
        var value=T($"of {total}",13,"#F2F8FB");value.FontWeight=FontWeights.SemiBold;value.Margin=new Thickness(0,0,0,12);text.Children.Add(value);
        var note=T("Completed runs\nonly",11,"#A9D3E1");note.TextWrapping=TextWrapping.Wrap;note.Margin=new Thickness(0);text.Children.Add(note);
        Grid.SetColumn(text,1);layout.Children.Add(text);
        return new Border{Child=layout,Width=290,Padding=new Thickness(13,9,13,9),BorderBrush=Brush("#704355"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Background=new LinearGradientBrush(Brush("#271F2D").Color,Brush("#132630").Color,45)};
    }
}
