/*
 * Builds and wires parts of the main window's pages. It provides width-driven layouts that restack
 * two panels when space runs short, plus DNS filter buttons and custom DNS fields. It also covers
 * GameLoop install, engine, shortcut and connection actions, and the RAM application list with its
 * trim preferences. Most handlers only change shared window state, such as dnsFilter,
 * installedGameLoop, ramApps or sessionPreferences, and then call Navigate, so the page is rebuilt
 * from that state rather than edited in place.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Net.NetworkInformation; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using System.Threading; using Microsoft.Win32; using LibreHardwareMonitor.Hardware; namespace GameloopFix;
using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Media;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// compactColumns starts null, so the first SizeChanged applies a layout; later events only
    /// re-layout when the width crosses 1040. For example, going from 1100 to 1050 does nothing,
    /// while going from 1050 to 1000 stacks rightColumn under the left column in row 1 and
    /// collapses the gap and right columns to zero width.
    /// </summary>
    void Columns(Grid columns, StackPanel rightColumn) { bool? compactColumns = null; columns.SizeChanged += (_, _) => { bool compact = columns.ActualWidth < 1040;
        if (compactColumns == compact) return; compactColumns = compact;
        // The row definitions are cleared first so that wide mode ends with the single implicit
        // row and compact mode does not pile up extra rows on each switch.
        columns.RowDefinitions.Clear(); columns.ColumnDefinitions[0].Width = new GridLength(compact ? 1 : 1.65, GridUnitType.Star);
        columns.ColumnDefinitions[1].Width = compact ? new GridLength(0) : new GridLength(10); columns.ColumnDefinitions[2].Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        if (compact) { columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(rightColumn, 0); Grid.SetRow(rightColumn, 1); rightColumn.Margin = new Thickness(0,8,0,0); }
        else { Grid.SetColumn(rightColumn, 2); Grid.SetRow(rightColumn, 0); rightColumn.Margin = new Thickness(0); } }; }
    /// <summary>
    /// Same crossing-only rule as the column layout at the same 1040 threshold. In compact mode the
    /// footer gets three Auto rows: current moves to row 1 and restore to row 2, both in column 0,
    /// leaving row 0 to whatever already sits there.
    /// </summary>
    void FooterLayout(Grid footer, StackPanel current, StackPanel restore) { bool? compactFooter = null; footer.SizeChanged += (_, _) => { bool compact = footer.ActualWidth < 1040;
        if (compactFooter == compact) return; compactFooter = compact;
        footer.RowDefinitions.Clear(); footer.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        footer.ColumnDefinitions[1].Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star); footer.ColumnDefinitions[2].Width = compact ? new GridLength(0) : GridLength.Auto;
        // The rows are recreated after the clear, so Grid.SetRow values 1 and 2 point at rows that
        // exist.
        if (compact) { for (int i = 0; i < 3; i++) footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(current, 0); Grid.SetColumn(restore, 0); Grid.SetRow(current, 1); Grid.SetRow(restore, 2); current.Margin = new Thickness(0,8,0,8); }
        else { Grid.SetColumn(current, 1); Grid.SetColumn(restore, 2); Grid.SetRow(current, 0); Grid.SetRow(restore, 0); current.Margin = new Thickness(0); } }; }

    /// <summary>B with a tooltip, for the DNS filter buttons.</summary>
    Button B(string caption, string tooltip, Action action) { var button = B(caption, action); button.ToolTip = tooltip; return button; }
    /// <summary>
    /// Each tuple holds a caption, a tooltip and the filter value stored in dnsFilter. Only the
    /// value "Custom" also shows the custom entry, and Navigate rebuilds the analyzer page with the
    /// new filter.
    /// </summary>
    void DnsFilter(StackPanel actions)
    {
        foreach(var (label,tip,f) in new[]{("ALL","Show every DNS preset","All"),("RECOM","Show recommended presets only for the selected address type","Recommended"),("REGION","Show presets geographically relevant to your public IP and public DNS servers","Near me"),("CUSTOM","Show custom DNS entry","Custom")})
            actions.Children.Add(B(label,tip,()=>{ dnsFilter=f; dnsCustomVisible=f=="Custom"; Navigate("Network Analyzer");}));
    }

    void CustomDnsFields(TextBox name, TextBox primary, TextBox secondary)
    {
        // Each keystroke copies the box text straight into the matching field, unchecked, so
        // whatever reads those fields sees the latest text.
        name.TextChanged+=(_, _)=>customDnsName=name.Text; primary.TextChanged+=(_, _)=>customDnsPrimary=primary.Text; secondary.TextChanged+=(_, _)=>customDnsSecondary=secondary.Text;
    }

    /// <summary>
    /// Providers are matched by primary address only. A null list or no match gives null, and if
    /// two results share a primary the first one wins.
    /// </summary>
    static DnsBenchmark DnsResult(DnsProvider provider, IEnumerable<DnsBenchmark> measured) => measured?.FirstOrDefault(r=>r.Provider.Primary==provider.Primary);
    void SelectDns(DnsProvider provider){dnsSelected=provider.Primary; ApplyDns(provider);}
    /// <summary>
    /// Unlike SelectDns, this only records the selection and opens the analyzer page; it does not
    /// apply the DNS.
    /// </summary>
    void AnalyzeDns(Button button, DnsProvider provider){button.Click+=(_, _)=>{dnsSelected=provider.Primary;Navigate("Network Analyzer");};}

    /// <summary>
    /// Installs are considered the same when their root paths match ignoring case.
    /// </summary>
    static bool IsInstall(GameLoopInstallChoice choice, GameLoopInstallation install) => choice.Installation.Root.Equals(install.Root,StringComparison.OrdinalIgnoreCase);
    void SelectGameLoopInstall(object value)
    {
        // The value is cast directly, so anything other than a GameLoopInstallChoice throws
        // InvalidCastException.
        var choice=(GameLoopInstallChoice)value; GameLoopLauncher.Select(choice.Installation); installedGameLoop=choice.Installation;
        // Switching installs clears the target, reloads the config and drops the cached PUBG data
        // and the graphics verification, so nothing found for the previous install carries over.
        settings.Target=""; GameLoopConfig.Load(settings,null); pubgTarget=null; pubgBytes=null; pubgChoice=null; graphicsConnectionVerified=false;
        gameLoopGuest="Connect to check"; gameLoopConnection="Not checked"; Navigate("GameLoop");
    }
    void SelectGameLoopEngine(GameLoopInstallation install, object value){GameLoopLauncher.SelectTgbEngine(install,(GameLoopEngineChoice)value);Navigate("GameLoop");}
    static void AddStatTile(UniformGrid tiles, string label, string value, string note){var tile=StatTile(label.ToUpperInvariant(),value,note);tile.Margin=new Thickness(0,0,10,0);tiles.Children.Add(tile);}
    /// <summary>
    /// UseShellExecute lets the shell open the folder path rather than trying to run it as a
    /// program.
    /// </summary>
    static void OpenGameLoopFolder(GameLoopInstallation install) => Process.Start(new ProcessStartInfo(install.Root){UseShellExecute=true});
    void ToggleGameLoopShortcut(GameLoopInstallation install)
    {
        // Acts as a toggle: an owned shortcut is removed, otherwise one is created for this
        // install.
        if(GameLoopLauncher.OwnedShortcut())GameLoopLauncher.RemoveDesktopShortcut(); else GameLoopLauncher.CreateDesktopShortcut(null,install);
        Say("GameLoop desktop shortcut updated."); Navigate("GameLoop");
    }
    async void ConnectGameLoop()
    {
        // As an async void method, it catches every exception here. On failure the status becomes
        // Unavailable and Fail reports it, but the page is not rebuilt on that path.
        try{gameLoopGuest=await Backend<string>("Checking GameLoop Android architecture…",GameLoopLauncher.GuestArchitecture);gameLoopConnection="Connected to verified local GameLoop";Navigate("GameLoop");}
        catch(Exception e){gameLoopConnection="Unavailable";Fail(e);}
    }
    void SelectGameLoopInstallation(GameLoopInstallChoice choice) => SelectGameLoopInstall(choice);
    void SelectGameLoopInstallation(GameLoopInstallation install) => SelectGameLoopInstall(new GameLoopInstallChoice(install));
    /// <summary>
    /// Needs installedGameLoop to be set already; the null-forgiving operator only silences the
    /// compiler.
    /// </summary>
    void SelectTgbEngine(GameLoopEngineChoice choice) => new GameLoopPageScope{owner=this,install=installedGameLoop!}.OnEngineChanged(choice);
    /// <summary>Only the GameLoop page rebuilds itself after the launch; Studio stays as it is.</summary>
    void LaunchGameLoop() => LaunchGameLoopNormally(page=="GameLoop");
    /// <summary>
    /// These parameterless wrappers share the same precondition: installedGameLoop must not be
    /// null.
    /// </summary>
    void OpenGameLoopFolder() => OpenGameLoopFolder(installedGameLoop!);
    void ToggleGameLoopShortcut() => ToggleGameLoopShortcut(installedGameLoop!);
    void ReadGameLoopGuest() => ConnectGameLoop();
    /// <summary>
    /// Runs one legacy-page action on the detected install. A string result is the message to show;
    /// any other result shows done. Failures reach Fail through B.
    /// </summary>
    void GameLoopHub(string action, Func<GameLoopInstallation, object> work, string done)
    {
        // Detect runs only when no install is known yet, and its result is cached in
        // installedGameLoop for later calls.
        var install=installedGameLoop ?? (installedGameLoop=GameLoopLauncher.Detect()); var result=work(install);
        var message=result as string ?? done; engine.Log("GameLoop "+action+": "+message); Say(message); Navigate("GameLoop");
    }

    GameLoopLaunchSelection? PickGameLoopLaunch(GameLoopInstallation install, Window choice, TextBlock problem, bool shortcut)
    {
        // Shortcut mode picks a .lnk file starting on the desktop; otherwise it picks an .exe
        // starting in the install root.
        var dialog=new OpenFileDialog{Title=shortcut?"Choose working GameLoop shortcut":"Choose GameLoop executable",Filter=shortcut?"Windows shortcut (*.lnk)|*.lnk":"Executable (*.exe)|*.exe",
            InitialDirectory=shortcut?Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory):install.Root,CheckFileExists=true,Multiselect=false};
        // On cancel it returns null and leaves the choice window open.
        if(dialog.ShowDialog(choice)!=true)return null;
        // The window is closed only after Save succeeds. A Save error is shown in problem and
        // logged while the window stays open, so the user can pick again.
        try{var selected=GameLoopLauncher.Save(dialog.FileName,install);Say("GameLoop launch location saved.");choice.Close();return selected;}
        catch(Exception e){problem.Text=e.Message;engine.Log("ERROR GameLoop launch location: "+e.Message);return null;}
    }

    /// <summary>
    /// Clearing ramApps makes the rebuilt list show its detecting message instead of stale rows.
    /// </summary>
    void RefreshRamApps(){ramApps=null;Navigate(page);}
    /// <summary>
    /// Each preference change is saved right away.
    /// </summary>
    void SetAutoTrim(ToggleButton sw){sessionPreferences.AutoTrim=sw.IsChecked==true;sessionPreferences.Save();}
    /// <summary>
    /// The value must be a boxed int; any other type throws on unboxing.
    /// </summary>
    void SetTrimThreshold(object value){sessionPreferences.TrimThreshold=(int)value;sessionPreferences.Save();}
    void SetTrimCooldown(object value){sessionPreferences.TrimCooldown=(int)value;sessionPreferences.Save();}
    /// <summary>
    /// Re-renders the whole list on every keystroke in the search box.
    /// </summary>
    void RamSearch(StackPanel list, TextBox search){search.TextChanged+=(_, _)=>RenderRamList(list,search);}

    /// <summary>
    /// Header and rows are separate grids, so fixed widths keep the columns aligned: icon,
    /// application, memory, clean list, exclusion.
    /// </summary>
    static Grid RamGrid(){var g=new Grid();foreach(var w in new[]{new GridLength(46),new GridLength(1,GridUnitType.Star),new GridLength(100),new GridLength(115),new GridLength(115)})g.ColumnDefinitions.Add(new ColumnDefinition{Width=w});return g;}
    static void Add(Grid grid, UIElement element, int column){Grid.SetColumn(element,column);grid.Children.Add(element);}

    void RenderRamList(StackPanel list, TextBox search)
    {
        // The list is rebuilt from scratch each time, header included.
        list.Children.Clear();
        // Headings start at column 1; column 0 is the icon column and has no heading.
        var header=RamGrid(); foreach(var (column,text) in new[]{(1,"APPLICATION"),(2,"MEMORY"),(3,"CLEAN LIST"),(4,"EXCLUSION")}){var h=T(text,10,"#8FA2AE");h.Margin=new Thickness(0);Add(header,h,column);}
        list.Children.Add(new Border{Child=header,Padding=new Thickness(17,10,17,10),Background=Brush("#111E26")});
        // A null ramApps means detection has not finished, so only the header and a wait message
        // are shown.
        if(ramApps==null){var wait=T("Detecting visible applications…",12,"#ECECEF");wait.Margin=new Thickness(17);list.Children.Add(wait);return;}
        // Entries are deduplicated by path ignoring case, keeping the first, then filtered on name
        // plus path; an empty search matches every app.
        var apps=ramApps.GroupBy(a=>a.Path,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).Where(a=>(a.Name+" "+a.Path).Contains(search.Text,StringComparison.OrdinalIgnoreCase)).ToArray();
        foreach(var app in apps)
        {
            // keep means the path is in AllowApps (excluded from trimming); pick means it is in
            // TrimApps.
            var row=RamGrid();bool keep=sessionPreferences.AllowApps.Contains(app.Path,StringComparer.OrdinalIgnoreCase),pick=sessionPreferences.TrimApps.Contains(app.Path,StringComparer.OrdinalIgnoreCase);
            var icon=ApplicationIcon(app.Path);
            // Without an icon, a tile shows the first letter of the name, or "A" when the name is
            // empty.
            var icon0=new Border{Width=32,Height=32,CornerRadius=new CornerRadius(8),Background=Brush("#23313B"),HorizontalAlignment=HorizontalAlignment.Left};icon0.Child=icon!=null?new Image{Source=icon,Width=25,Height=25,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}:new TextBlock{Text=app.Name.Length>0?app.Name[..1].ToUpperInvariant():"A",FontSize=15,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center};Add(row,icon0,0);
            var n=new StackPanel{ToolTip=app.Path,Margin=new Thickness(0,0,12,0)};var title=T(app.Name,13,"#ECECEF");title.FontWeight=FontWeights.SemiBold;title.Margin=new Thickness(0);n.Children.Add(title);var note=T(keep?"Essential exclusion · untouched":"Eligible app · keep running",10,"#8FA3AF");note.Margin=new Thickness(0,4,0,0);n.Children.Add(note);Add(row,n,1);
            // Memory sums every original entry with this path, so two entries of 120 and 80 MB
            // show as one row reading "200 MB".
            var usage=T(ramApps.Where(a=>a.Path.Equals(app.Path,StringComparison.OrdinalIgnoreCase)).Sum(a=>a.Mb)+" MB",12,"#ECECEF");usage.FontWeight=FontWeights.SemiBold;usage.Margin=new Thickness(0);Add(row,usage,2);
            // Select is disabled for kept apps. It flips the pick state, with the false flag
            // telling SetRamSelection this is the clean-list button.
            var select=B(pick?"Selected":"Select",()=>{SetRamSelection(app.Path,!pick,false);Navigate(page);});select.IsEnabled=!keep;select.FontSize=11;select.Padding=new Thickness(10,7,10,7);select.Margin=new Thickness(0,0,8,0);if(pick)Accent(select);Add(row,select,3);
            // Keep open flips the exclusion, with the flag set to true, and then rebuilds the
            // page.
            var keepOpen=B(keep?"Keep open ✓":"Keep open",()=>{SetRamSelection(app.Path,!keep,true);Navigate(page);});keepOpen.FontSize=11;keepOpen.Padding=new Thickness(10,7,10,7);keepOpen.Margin=new Thickness(0);Add(row,keepOpen,4);
            list.Children.Add(new Border{Child=row,Padding=new Thickness(17,2,17,2),BorderBrush=Brush("#25343E"),BorderThickness=new Thickness(0,0,0,1)});
        }
        // This message appears only after deduplication and filtering leave nothing to show.
        if(apps.Length==0){var none=T("No matching visible applications.",12,"#91A3AF");none.Margin=new Thickness(17);list.Children.Add(none);}
    }
}
