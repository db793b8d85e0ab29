/*
 * Builds the graphics-editor fields and the installer and cleaner pages of the main window, and
 * drives the capture, check, apply and restore cycle for the game's graphics save on the emulator.
 * The graphicsBusy flag keeps the capture, enable, apply and restore handlers from overlapping,
 * and graphicsChecking keeps background checks from stacking. pubgTarget, pubgBytes and pubgChoice
 * hold the captured connection, the raw save bytes and the parsed choices; CapturePubg sets all
 * three on success and clears all three on failure. ApplyPubg and RestorePubg return at once
 * unless a capture has succeeded, and RefreshGraphicsConnection re-checks or re-captures while the
 * Graphics Editor page is open. Every handler ends by re-rendering that page through Navigate if
 * it is still current.
 */
namespace GameloopFix
{
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Adds one labelled row to parent: a fixed 130-pixel label column and a star column holding a
    /// 270-pixel combo box. When enabled is false, a hint is drawn over the disabled combo box in
    /// the same grid cell.
    /// </summary>
    void GraphicsField(Panel parent,string label,GraphicsChoice[] choices,GraphicsChoice value,Action<GraphicsChoice> changed,bool enabled){
        var grid=new Grid{Margin=new Thickness(0,2,0,2)};grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(130)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        var labelBlock=T(label,12,"#E5EEF3");labelBlock.VerticalAlignment=VerticalAlignment.Center;grid.Children.Add(labelBlock);
        // The handler is attached after the initializer has set SelectedItem, so the starting
        // value does not call changed. A null selection, or any item that is not a GraphicsChoice,
        // is ignored.
        var control=new ComboBox{ItemsSource=choices,SelectedItem=value,IsEnabled=enabled,HorizontalAlignment=HorizontalAlignment.Left,Width=270,MinHeight=37,Margin=new Thickness(0,3,0,3)};AutomationProperties.SetName(control,label);control.SelectionChanged+=delegate{if(control.SelectedItem is GraphicsChoice selected)changed(selected);};
        // A one-cell grid lets the hint text in the disabled case overlap the combo box instead of
        // sitting beside it.
        var surface=new Grid{Width=270,HorizontalAlignment=HorizontalAlignment.Left};surface.Children.Add(control);
        // The hint wording depends on an exact string match: only the label "Frame rate" gets the
        // frame-rate hint, and any other label gets the quality hint. Turning off hit testing lets
        // pointer input pass through the hint to the control underneath.
        if(!enabled){var guidance=T(label=="Frame rate"?"Select frame rate":"Select graphics quality",11,"#AABDC8");guidance.Margin=new Thickness(11,0,0,0);guidance.VerticalAlignment=VerticalAlignment.Center;guidance.IsHitTestVisible=false;surface.Children.Add(guidance);}
        Grid.SetColumn(surface,1);grid.Children.Add(surface);parent.Children.Add(grid);}
    /// <summary>
    /// Manual entry point: a failure is reported to the user through Say, while automatic retries
    /// stay silent.
    /// </summary>
    void CapturePubg() { CapturePubg(false); }
    /// <summary>
    /// async void, so every exception must be caught here; the finally block always clears
    /// graphicsBusy and redraws the page.
    /// </summary>
    async void CapturePubg(bool automatic){
        // The timestamp is recorded at the start of each attempt as well as on success.
        if(graphicsBusy)return;graphicsBusy=true;graphicsLastChecked=DateTime.UtcNow;graphicsStatus="Connecting to the selected GameLoop…";
        // Detect and Capture run on the UI thread and record the root and window process of this
        // attempt. Connect and Pull then run together on a worker thread and come back as a tuple.
        // The three shared fields are assigned only after both calls succeed.
        try{var installation=GameLoopLauncher.Detect();graphicsLastAttemptRoot=installation.Root;graphicsLastAttemptWindowPid=GameLoopRuntime.Capture(installation.Root,true).WindowPid;var data=await Task.Run(delegate{var connected=GameLoopConnection.Connect(true);return(connected,GameLoopConnection.Pull(connected));});var target=data.Item1;var bytes=data.Item2;pubgTarget=target;pubgBytes=bytes;pubgChoice=PubgGraphics.Read(bytes);
         // The connection is marked verified only on this success path; the catch below resets it
         // together with the target, the bytes and the choices.
         graphicsConnectionVerified=true;graphicsLastChecked=DateTime.UtcNow;graphicsConnectionDetail="PUBG and selected GameLoop Android verified";graphicsStatus="Connected · PUBG version code "+target.Version+" · save read and structure validated";engine.Log(graphicsStatus);}
        catch(Exception ex){graphicsStatus="Not connected: "+ex.Message;graphicsConnectionVerified=false;graphicsConnectionDetail=ex.Message;pubgTarget=null;pubgBytes=null;pubgChoice=null;if(!automatic)Say(graphicsStatus);}
        finally{graphicsBusy=false;if(page=="Graphics Editor")Navigate(page);}
    }
    /// <summary>
    /// Navigates at once so the in-progress status shows while the worker thread enables debugging.
    /// </summary>
    async void EnableGraphicsConnection(){
        if(graphicsBusy)return;graphicsBusy=true;graphicsStatus="Enabling Android debugging for the selected GameLoop…";Navigate("Graphics Editor");
        // Builds the message from two independent parts. For example, changed=false with no
        // emulator or launcher running gives "Android debugging was already on. Launch the
        // selected emulator, then Reconnect."
        try{var changed=await Task.Run(()=>GameLoopConnection.EnableAdbForGraphics(engine));var emulatorOpen=WindowsHost.EmulatorRunning||WindowsHost.GameLoopLauncherRunning;graphicsStatus=(changed?"Android debugging enabled with backup.":"Android debugging was already on.")+(emulatorOpen?" If this Android session stays disconnected, restart the selected emulator, then Reconnect.":" Launch the selected emulator, then Reconnect.");Say(graphicsStatus);}
        catch(Exception ex){graphicsStatus="Connection setup failed: "+ex.Message;Fail(ex);}
        finally{graphicsBusy=false;if(page=="Graphics Editor")Navigate(page);}
    }
    /// <summary>
    /// Periodic connection check. It does nothing while another check or a busy handler is running,
    /// when a different page is shown, or when the process was started with --ui-test.
    /// </summary>
    async void RefreshGraphicsConnection(){
        if(graphicsChecking||graphicsBusy||page!="Graphics Editor"||Environment.GetCommandLineArgs().Contains("--ui-test"))return;
        // With no target it may start a silent automatic capture, but only when
        // GraphicsReconnectDue allows it. Otherwise checks are throttled to one per 10 seconds: a
        // call 7 s after the last check returns early, and one 11 s after it proceeds.
        if(pubgTarget==null){if(GraphicsReconnectDue())CapturePubg(true);return;}if(DateTime.UtcNow-graphicsLastChecked<TimeSpan.FromSeconds(10))return;
        // The earlier verified state is kept so the page is redrawn only when the result flips,
        // not after every check.
        graphicsChecking=true;graphicsLastChecked=DateTime.UtcNow;bool before=graphicsConnectionVerified;
        // The target is copied to a local first, so the worker thread validates the value taken at
        // the start even if pubgTarget is replaced during the await.
        try{var target=pubgTarget;await Task.Run(()=>GameLoopConnection.Validate(target));graphicsConnectionVerified=true;graphicsConnectionDetail="PUBG and selected GameLoop Android verified";}
        catch(Exception ex){graphicsConnectionVerified=false;graphicsConnectionDetail="Disconnected: "+ex.Message;}
        finally{graphicsChecking=false;if(before!=graphicsConnectionVerified&&page=="Graphics Editor")Navigate(page);}
    }
    /// <summary>
    /// Writes the edited save in order: reconnect, fresh pull, edit, compare, a second pull to
    /// guard against outside changes, journaled write, then read-back check.
    /// </summary>
    async void ApplyPubg(){
        // Returns silently until a capture has filled the target, the bytes and the choices.
        if(graphicsBusy||pubgTarget==null||pubgBytes==null||pubgChoice==null)return;
        if(!graphicsConnectionVerified){graphicsStatus="Apply blocked: Android connection is not verified. Keep GameLoop open and click Reconnect first.";Navigate(page);return;}
        // The target and the requested choices are taken before the dialog. Cancelling returns
        // before graphicsBusy is set, so nothing needs resetting.
        var target=pubgTarget;var requested=pubgChoice;if(!Confirm("Apply PUBG graphics","Battle: "+PubgGraphics.QualityName(pubgChoice.BattleQuality)+" / "+PubgGraphics.FpsName(pubgChoice.BattleFps)+"\nLobby: "+PubgGraphics.QualityName(pubgChoice.LobbyQuality)+" / "+PubgGraphics.FpsName(pubgChoice.LobbyFps)+"\n\nBack up your current graphics choices and verify the new choices after applying. Restart PUBG Mobile afterwards; GameLoop can remain open. Close PUBG before applying so it does not replace these choices. Controls and sensitivity are preserved."))return;
        graphicsBusy=true;try{
            // ReconnectForTransfer may return a different target, which replaces pubgTarget. The
            // edit is applied to a fresh pull, not to the cached pubgBytes.
            target=await Task.Run(()=>GameLoopConnection.ReconnectForTransfer(target));pubgTarget=target;var original=await Task.Run(()=>GameLoopConnection.Pull(target));var edited=PubgGraphics.Edit(original,requested);
            // Identical bytes mean nothing to write. The return is inside try, so the finally
            // block still clears graphicsBusy and redraws the page.
            if(original.AsSpan().SequenceEqual(edited)){pubgBytes=original;graphicsStatus="Current save already matches the selected fields. No write needed.";return;}
            // Records the before and after images as Base64 and the target as JSON. RestorePubg
            // later finds entries by comparing that JSON string exactly.
            var change=new Change{Module="pubg-graphics",Kind="pubg-save",Target=JsonSerializer.Serialize(target),Name="/sdcard/Android/data/com.tencent.ig/files/UE4Game/ShadowTrackerExtra/ShadowTrackerExtra/Saved/SaveGames/Active.sav",ExpectedBefore=new ValueState(true,"PubgSave",Convert.ToBase64String(original)),After=new ValueState(true,"PubgSave",Convert.ToBase64String(edited))};
            // The save is pulled again and compared just before the journaled write, on the same
            // worker-thread call. Any byte difference from the copy that was edited stops the
            // apply before ApplyFreshPubg runs.
            await Task.Run(()=>{if(!GameLoopConnection.Pull(target).AsSpan().SequenceEqual(original))throw new IOException("Save changed since capture. Reconnect before applying; no stale overwrite.");engine.Journal.ApplyFreshPubg(change);});
            // Reads the save back after the write. If the device copy no longer equals the edited
            // bytes, an exception is thrown; otherwise pubgChoice is re-parsed from what is
            // actually on the device.
            pubgBytes=await Task.Run(()=>GameLoopConnection.Pull(target));if(!pubgBytes.AsSpan().SequenceEqual(edited))throw new IOException("PUBG overwrote the save after transfer. Backup retained; retry with PUBG closed.");pubgChoice=PubgGraphics.Read(pubgBytes);graphicsStatus="Save transfer and read-back verified. Restart PUBG Mobile (not GameLoop) to load it. In-game activation not yet verified.";engine.Log(graphicsStatus);ShowText("Graphics saved — restart PUBG Mobile",graphicsStatus);}
        catch(Exception ex){if(ex.Message.Contains("device not found",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("connection is unavailable",StringComparison.OrdinalIgnoreCase)){graphicsConnectionVerified=false;graphicsConnectionDetail="Android connection lost. Keep GameLoop open and click Reconnect.";}graphicsStatus="Apply failed: "+ex.Message;Fail(ex);}
        finally{graphicsBusy=false;if(page=="Graphics Editor")Navigate(page);}
    }
    async void RestorePubg(){
        // Serialized the same way as Change.Target in ApplyPubg, so the string equality below
        // matches entries written for this same target.
        if(graphicsBusy||pubgTarget==null)return;var target=JsonSerializer.Serialize(pubgTarget);
        // Keeps only save entries for this target whose status is not "restored"; every match is
        // passed to Restore.
        var entries=engine.Journal.Entries.Where(e=>e.Kind=="pubg-save"&&e.Target==target&&e.Status!="restored").ToArray();
        // An empty match list ends the restore before the confirmation dialog.
        if(entries.Length==0){Say("No active original save backup for this instance/version.");return;}
        if(!Confirm("Restore PUBG graphics backup","Restore the first original save for this instance and version? Outside file changes block overwrite. Restart PUBG Mobile afterwards."))return;
        // The text returned by Restore becomes the status with restart advice added. The save is
        // then pulled again through the pubgTarget field and re-parsed, so the editor shows the
        // restored values.
        graphicsBusy=true;try{graphicsStatus=await Task.Run(()=>engine.Restore(entries))+"\nRestart PUBG Mobile after successful restore.";ShowText("PUBG restore",graphicsStatus);pubgBytes=await Task.Run(()=>GameLoopConnection.Pull(pubgTarget));pubgChoice=PubgGraphics.Read(pubgBytes);}catch(Exception ex){Fail(ex);}finally{graphicsBusy=false;if(page=="Graphics Editor")Navigate(page);}
    }
    /// <summary>
    /// Loads a square image from the application's Assets resources; the 16-pixel right margin
    /// spaces it from the next item in the row.
    /// </summary>
    static Image Asset(string name,double size){
        return new Image{Source=new BitmapImage(new Uri("pack://application:,,,/Assets/"+name)),Width=size,Height=size,Margin=new Thickness(0,0,16,0)};
    }
    /// <summary>
    /// Places the artwork behind the content in one grid cell, then wraps the result in the shared
    /// reference surface.
    /// </summary>
    Border MaintenanceIllustratedSurface(StackPanel content,string asset,double artWidth,double artHeight,Thickness padding,Thickness margin,bool accent=true){
        // Clipping hides the part of the artwork pushed outside the card by its negative top and
        // right margins.
        var surface=new Grid{ClipToBounds=true};
        // Added first so it draws under the content. It is not hit-testable, so clicks reach
        // controls that overlap it.
        var art=new Image{Source=new BitmapImage(new Uri("pack://application:,,,/Assets/"+asset)),Width=artWidth,Height=artHeight,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,-8,-10,0),Opacity=.88,IsHitTestVisible=false};
        surface.Children.Add(art);surface.Children.Add(content);return GameLoopReferenceSurface(surface,padding,margin,accent);
    }
    /// <summary>
    /// Renders a shared intro card, followed by one card for each of the first two bundled setups.
    /// </summary>
    void InstallPage(){
        body.Margin=new Thickness(0,8,0,0);
        var intro=new StackPanel();
        var introHeader=new StackPanel{Orientation=Orientation.Horizontal};introHeader.Children.Add(Icon("gear",30,"#FB173B"));var introTitle=T("Choose your GameLoop installer",16,"#ECECEF");introTitle.FontWeight=FontWeights.Bold;introTitle.Margin=new Thickness(12,3,0,0);introHeader.Children.Add(introTitle);intro.Children.Add(introHeader);
        var description=T("Both original Tencent downloaders are included. They fetch the emulator from the Internet; close any existing GameLoop before opening setup. Installing another edition can replace your current installation.",11,"#B2C7D1");description.TextWrapping=TextWrapping.Wrap;description.Margin=new Thickness(0,11,0,0);intro.Children.Add(description);
        var version=T("These are the files you supplied, labelled 32 Bit. The final version and architecture delivered by Tencent's online setup must be checked after installation.",11,"#B2C7D1");version.TextWrapping=TextWrapping.Wrap;version.Margin=new Thickness(0,12,0,0);intro.Children.Add(version);
        var shared=GameLoopReferenceSurface(intro,new Thickness(14,12,14,12),new Thickness(0,0,0,12),false);shared.MinHeight=172;body.Children.Add(shared);
        // Take(2) limits the cards to entries 0 and 1 of BundledSetups.All.
        foreach(var setup in BundledSetups.All.Take(2)){
            // The entry at index 1 switches the card to its alternate wording, icon, artwork and
            // the extra instructions button.
            bool tgb=setup==BundledSetups.All[1];string action=tgb?"Install 32 Bit TGB GameLoop":"Install 32 Bit GameLoop";
            var content=new StackPanel();var header=new StackPanel{Orientation=Orientation.Horizontal};header.Children.Add(Icon(tgb?"gear":"app-grid",27,"#F7193D"));var title=T(action,16,"#ECECEF");title.FontWeight=FontWeights.Bold;title.Margin=new Thickness(12,1,0,0);header.Children.Add(title);content.Children.Add(header);
            var note=T(setup.Details,11,"#B2C7D1");note.TextWrapping=TextWrapping.Wrap;note.Margin=new Thickness(39,0,0,11);content.Children.Add(note);
            var controls=new WrapPanel{Margin=new Thickness(0,0,0,9)};content.Children.Add(controls);controls.Children.Add(Asset(setup.Icon,57));
            // Each loop pass has its own setup variable, so each button opens the setup of its own
            // card.
            var installButton=B("Open "+action,delegate{OpenSetup(setup);});installButton.MinHeight=47;installButton.Margin=new Thickness(0,0,7,0);controls.Children.Add(installButton);
            // The success message appears only if Verify returns without throwing.
            var verifyButton=B("Verify setup file",delegate{BundledSetups.Verify(setup);Say(setup.Title+": bundled SHA-256 integrity verified. Tencent signature was validated when packaged.");});verifyButton.MinHeight=47;verifyButton.Margin=new Thickness(0,0,7,0);controls.Children.Add(verifyButton);
            // Only the card for the entry at index 1 gets the instructions button.
            if(tgb){var instructions=Accent(B("Install Instructions",OpenTgbGuide));instructions.MinHeight=47;controls.Children.Add(instructions);}
            var note2=T(tgb?"Video tutorial coming soon":"Official GameLoop branding from the supplied setup file",10,"#AFC6D1");note2.Margin=new Thickness(0);content.Children.Add(new Border{Child=note2,Background=Brush("#0B1821"),BorderBrush=Brush("#37505B"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(4),Padding=new Thickness(10,8,10,8)});
            // The card's artwork is chosen by the same index-1 test.
            var box=MaintenanceIllustratedSurface(content,tgb?"Installer-tgb-box-v1.png":"Installer-global-box-v1.png",174,171,new Thickness(13,11,13,11),new Thickness(0,0,0,12));box.MinHeight=228;body.Children.Add(box);
        }
    }
    /// <summary>
    /// Checks the setup file before any prompt. Cancelling the dialog returns before Launch, so
    /// nothing is started.
    /// </summary>
    void OpenSetup(BundledSetup setup){
        BundledSetups.Verify(setup);
        // The entry at index 2 gets a driver-install warning; every other entry gets the
        // downloader warning built from its title.
        var risk=setup==BundledSetups.All[2]?"Install the bundled, signed PawnIO 2.2.0 kernel driver for supported CPU sensors? This is a persistent Windows driver, not a portable setting. Windows may ask for administrator permission. Restart GameloopFix after installation. Uninstall PawnIO through Windows Installed apps if no longer wanted. Unsupported hardware can still show Unavailable.":"Open "+setup.Title+"?\n\nThis is Tencent's Internet downloader. Its setup can replace an existing GameLoop installation. Save your game and back up any important data first. This opens the setup wizard; completion is controlled by that installer.";
        if(!Confirm(setup.Title,risk))return;BundledSetups.Launch(setup);Say("Setup opened. Finish its wizard; GameloopFix does not report installation success until it is independently verified.");
    }
    /// <summary>
    /// Builds four cards: a safety notice and three action cards, each with one accent button.
    /// </summary>
    void CleanerPage()
    {
        // Local helper that returns a stack with an icon-and-title header and a wrapped
        // description, so callers can append notes and buttons below.
        StackPanel CardContent(string title,string icon,string description){
            var contentStack=new StackPanel();
            var cardHeader=new StackPanel{Orientation=Orientation.Horizontal};cardHeader.Children.Add(Icon(icon,29,"#FB153C"));var cardTitle=T(title,16,"#ECECEF");cardTitle.FontWeight=FontWeights.Bold;cardTitle.Margin=new Thickness(12,1,0,0);cardHeader.Children.Add(cardTitle);contentStack.Children.Add(cardHeader);
            var cardDescription=T(description,11,"#B9CED8");cardDescription.Margin=new Thickness(0,9,0,8);cardDescription.TextWrapping=TextWrapping.Wrap;contentStack.Children.Add(cardDescription);
            return contentStack;
        }
        body.Margin=new Thickness(0,8,0,0);
        // The safety card has no action button; it only adds the note about the supplied batch
        // files.
        var safety=CardContent("GameLoop Cleaner","trash","Sensitive actions. Every action requires your confirmation. Save your game before proceeding. Cancel closes the warning without making changes.");
        var note=T("Cache Cleaner and Clean Gameloop Completely launch your supplied BAT files unchanged. They act outside GameLoopFix backups and can affect Windows Temp, Prefetch, network access and shared Tencent data. Review each warning before launch.",11,"#AABCC8");note.TextWrapping=TextWrapping.Wrap;note.Margin=new Thickness(0,0,0,0);safety.Children.Add(note);
        // accent is false only for this notice card; the three action cards keep the default.
        var safetySurface=MaintenanceIllustratedSurface(safety,"Cleaner-trash-v1.png",140,116,new Thickness(13,11,13,11),new Thickness(0,0,0,11),false);safetySurface.MinHeight=140;body.Children.Add(safetySurface);
        var destroy=CardContent("01 / Destroy","trash","Force close identified GameLoop components immediately. Unsaved gameplay can be lost. This does not remove files.");
        // The button is stretched to the card's width.
        var destroyBtn=Accent(B("Destroy",DestroyGameLoop));destroyBtn.MinHeight=36;destroyBtn.HorizontalAlignment=HorizontalAlignment.Stretch;destroy.Children.Add(destroyBtn);
        var destroySurface=MaintenanceIllustratedSurface(destroy,"Cleaner-warning-v1.png",160,112,new Thickness(13,11,13,11),new Thickness(0,0,0,9));destroySurface.MinHeight=140;body.Children.Add(destroySurface);
        var cacheTile=CardContent("02 / Cache Cleaner","nav-broom","Launch the supplied 2 Cache-Cleaner.bat unchanged. It deletes Windows/user temporary files and Prefetch, flushes DNS, then releases and renews network addresses. These actions are not backed up by GameLoopFix.");
        // The warning sits in an amber-bordered box above the launch button, and LaunchCacheScript
        // runs only when that button is pressed.
        var cacheWarn=T("The script runs in its own administrator Command Prompt and asks for input as written. Network connectivity may briefly drop. This is broader than GameLoop cache cleanup.",10,"#F5BE78");cacheWarn.TextWrapping=TextWrapping.Wrap;cacheWarn.Margin=new Thickness(0);cacheTile.Children.Add(new Border{Child=cacheWarn,Background=Brush("#211709"),BorderBrush=Brush("#D2911F"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(4),Padding=new Thickness(8,5,8,5),Margin=new Thickness(0,0,0,8)});var cacheLaunch=Accent(B("Cache Cleaner",LaunchCacheScript));cacheLaunch.MinHeight=36;cacheLaunch.HorizontalAlignment=HorizontalAlignment.Stretch;cacheTile.Children.Add(cacheLaunch);
        var cacheSurface=MaintenanceIllustratedSurface(cacheTile,"Cleaner-broom-v1.png",168,150,new Thickness(13,11,13,11),new Thickness(0,0,0,9));body.Children.Add(cacheSurface);
        var removalTile=CardContent("03 / Clean Gameloop, Completely from your computer","database","Launch the supplied 3 Clean Gameloop Completely from your computer.bat unchanged. It force closes named processes, stops services, deletes registry keys and removes GameLoop, Tencent and Temp folders across several drives.");
        // Uses the same amber warning box and stretched accent button as the cache card, but calls
        // LaunchRemovalScript.
        var removalWarn=T("The script includes shared Tencent data and Windows components. It has no GameLoopFix backup or scoped preview, and deletion may start immediately when launched. Confirm the warning before opening it.",10,"#F5BE78");removalWarn.TextWrapping=TextWrapping.Wrap;removalWarn.Margin=new Thickness(0);removalTile.Children.Add(new Border{Child=removalWarn,Background=Brush("#211709"),BorderBrush=Brush("#D2911F"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(4),Padding=new Thickness(8,5,8,5),Margin=new Thickness(0,0,0,8)});var removalLaunch=Accent(B("Clean Gameloop Completely",LaunchRemovalScript));removalLaunch.MinHeight=36;removalLaunch.HorizontalAlignment=HorizontalAlignment.Stretch;removalTile.Children.Add(removalLaunch);
        // The removal card keeps the default accent and sets no minimum height, like the cache
        // card.
        var removalSurface=MaintenanceIllustratedSurface(removalTile,"Cleaner-drive-v1.png",166,158,new Thickness(13,11,13,11),new Thickness(0,0,0,9));body.Children.Add(removalSurface);
    }
}
}
