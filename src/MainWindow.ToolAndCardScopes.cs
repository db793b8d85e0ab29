/*
 * Small helper objects hold the state of single controls on MainWindow's network tool page, its
 * optimizer feature cards and its advanced-files browser. Each keeps a reference back to the
 * window, either directly or through a NetworkToolScope owner, and exposes a method that is wired
 * as a click, selection or resize handler. Most handlers change a window field such as toolMode,
 * toolPort, toolGraph, profile or the advanced filter, then rebuild the view by calling Navigate
 * with the current page or by calling Render. The window, owner and control fields are
 * dereferenced without null checks, so they must be assigned before any handler runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using WpfClipboard = System.Windows.Clipboard;
using WpfFontWeights = System.Windows.FontWeights;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    private sealed partial class NetworkToolScope {
/// <summary>
/// Finds the first line of toolStatus that starts with prefix and returns the rest of that line,
/// trimmed. For example, prefix "Loss:" and the line "Loss: 2 %" give "2 %". If no line matches, it
/// returns "—".
/// </summary>
internal string StatusValue(string prefix){string b=window.toolStatus.Split('\n').FirstOrDefault(s=>s.StartsWith(prefix)); return b==null?"—":b[prefix.Length..].Trim();}
internal void CopyOutput()=>WpfClipboard.SetText(window.toolOutput);
/// <summary>
/// Nothing is cleared unless the user confirms. Declining leaves networkHistory and the status
/// message untouched.
/// </summary>
internal void ClearHistory(){if(window.Confirm("Clear history","Clear only in-memory measured samples?")){window.networkHistory.Clear(); window.Say("Probe history cleared.");}}
internal void OpenDnsOptimizer()=>window.Navigate("DNS Optimizer");
}
/// <summary>
/// Holds the mode string for one mode button. Select ignores the click while toolCancel is
/// non-null. Otherwise it stores the mode and navigates to the current page again, which rebuilds
/// the view with that mode.
/// </summary>
private sealed class ToolModeSelection { public string mode;
public MainWindow.NetworkToolScope owner;
internal void Select(){ if(owner.window.toolCancel==null){owner.window.toolMode=mode;owner.window.Navigate(owner.window.page);} }
}
/// <summary>
/// The handler copies the selection into toolPort only when the selected item is a boxed int. A
/// null or non-int selection leaves the previous port in place.
/// </summary>
private sealed class PortSelection { public ComboBox port;
public MainWindow.NetworkToolScope owner;
internal void OnPortChanged(object sender,SelectionChangedEventArgs e){if(port.SelectedItem is int selectedPort)owner.window.toolPort=selectedPort;}
}
/// <summary>
/// Only the exact view string "Graph" turns the graph on; any other value sets toolGraph to false
/// before the page is rebuilt.
/// </summary>
private sealed class GraphViewSelection { public string view;
public MainWindow.NetworkToolScope owner;
internal void Select(){owner.window.toolGraph=view=="Graph";owner.window.Navigate(owner.window.page);}
}
/// <summary>
/// Redraws the canvas on every size change, so the graph is laid out again for the new width and
/// height.
/// </summary>
private sealed class GraphResize { public Canvas graph;
public MainWindow.NetworkToolScope owner;
internal void OnSizeChanged(object sender,SizeChangedEventArgs e)=>owner.window.DrawToolGraph(graph);
}
/// <summary>
/// Holds the state of one optimizer card. In instant mode the switch runs toggleAction at once, and
/// the card's state comes from the window's backup records. Otherwise the switch only adds id to,
/// or removes it from, the selections set, and the state comes from the status string.
/// </summary>
private sealed class OptimizerFeatureCard { public bool instantToggle;
public MainWindow window;
public string id;
public string status;
public TextBlock state;
public bool available;
public HashSet<string> selections;
public Func<bool, Task> toggleAction;
public ToggleButton toggle;
public string name;
public string description;
public string usage;
public Action analyze;
public Action verify;
public Action restore;
public bool canVerify;
public bool canRestore;
/// <summary>
/// Instant cards ask ModuleHasAppliedBackup. Other cards count as applied unless status begins with
/// "No saved changes" (ordinal comparison) or equals "On-demand tool".
/// </summary>
internal void UpdateState(){bool applied=instantToggle?window.ModuleHasAppliedBackup(id):!status.StartsWith("No saved changes",StringComparison.Ordinal)&&status!="On-demand tool";
                // Instant cards ask ModuleNeedsRecovery. Other cards look for "Recovery" anywhere
                // in status, ignoring case.
                bool recovery=instantToggle?window.ModuleNeedsRecovery(id):status.Contains("Recovery",StringComparison.OrdinalIgnoreCase);
                // The first matching rule wins, in this order: unavailable (with specific text for
                // the ids "ultimate" and "power"), recovery, applied, already set outside the app,
                // prepared or selected, and otherwise ready. For example, an available non-instant
                // card with status "No saved changes" whose id is in selections shows "●
                // Selected".
                state.Text=!available?id=="ultimate"?"● Plan is not installed on this PC":id=="power"?"● High performance plan unavailable":"● Unavailable":
                    recovery?"● Saved setting needs recovery or changed outside GameLoopFix":applied?"● Applied · original saved":
                    (instantToggle&&window.optimizerAlreadySet.Contains(id))?"● Already configured outside GameLoopFix":(instantToggle&&selections.Contains(id))?"● Prepared by profile · not yet applied":(!instantToggle&&selections.Contains(id))?"● Selected":"● Ready to apply";
                // The colour depends only on recovery and applied, not on availability. An
                // unavailable card can therefore still show amber or green.
                state.Foreground=Brush(recovery?"#EFB469":applied?"#66DDB8":"#A8BBC5");}
internal async void OnToggleClicked(object sender,RoutedEventArgs e){
// Marks the profile Custom and disables the switch while the action is awaited, so repeated clicks
// cannot start overlapping actions; exceptions go to Fail. The finally block sets the switch from
// OptimizerIsOn rather than from the requested value, so a failed action shows the real state. It
// re-enables the switch only if the card is available and not in recovery, refreshes status, and
// rebuilds the page only when the window is not quitting and still shows Optimizer.
if(instantToggle&&toggleAction!=null){bool desired=toggle.IsChecked==true;window.profile="Custom";toggle.IsEnabled=false;try{await toggleAction(desired);}catch(Exception x){window.Fail(x);}finally{toggle.IsChecked=window.OptimizerIsOn(id);toggle.IsEnabled=available&&!window.ModuleNeedsRecovery(id);status=window.BackupState(id);UpdateState();if(!window.quitting&&window.page=="Optimizer")window.Navigate(window.page);}return;}
                // For non-instant cards, HashSet Add and Remove make repeated clicks harmless.
                if(toggle.IsChecked==true)selections.Add(id);else selections.Remove(id);
                // The profile becomes Custom only when this card edits the window's own selected
                // set, the same instance. A card given any other set leaves the profile unchanged.
                if(ReferenceEquals(selections,window.selected))window.profile="Custom";
                UpdateState();
            }
/// <summary>
/// For instant cards the status is read again through BackupState, so the details reflect changes
/// made after the card was built.
/// </summary>
internal void ShowDetails()=>window.FeatureDetails(id,name,description,usage,instantToggle?window.BackupState(id):status,analyze,verify,restore,canVerify,canRestore);
/// <summary>
/// Passes the same arguments to FeatureDetails as ShowDetails.
/// </summary>
internal void OpenDetails()=>window.FeatureDetails(id,name,description,usage,instantToggle?window.BackupState(id):status,analyze,verify,restore,canVerify,canRestore);
}
/// <summary>
/// Fills the results panel with manifest files filtered by the window's advancedFileCategory and
/// advancedFileSearch. completedPaths marks the files that show a completed run.
/// </summary>
private sealed class AdvancedFilesView { public MainWindow window;
public TextBox search;
public StackPanel results;
public AdvancedOptimizationManifest manifest;
public TextBlock resultSummary;
public Button all;
public HashSet<string> completedPaths;
/// <summary>
/// Clears both filter fields and the search box, then renders the home category grid.
/// </summary>
internal void ResetFilter(){window.advancedFileCategory="All categories";window.advancedFileSearch="";search.Text="";Render();}
internal void Render(){
                results.Children.Clear();
                // A file matches when the category filter is "All categories" or equals the file's
                // category, and the search text occurs in its path, category, display name or
                // description, ignoring case. An empty search matches every file, because
                // Contains("") is true.
                var files=manifest.Files.Where(f=>(window.advancedFileCategory=="All categories"||f.Category==window.advancedFileCategory)&&(f.Path.Contains(window.advancedFileSearch,StringComparison.OrdinalIgnoreCase)||f.Category.Contains(window.advancedFileSearch,StringComparison.OrdinalIgnoreCase)||AdvancedOptimizationPresentation.DisplayName(f).Contains(window.advancedFileSearch,StringComparison.OrdinalIgnoreCase)||AdvancedOptimizationPresentation.For(f).Description.Contains(window.advancedFileSearch,StringComparison.OrdinalIgnoreCase))).ToArray();
                window.advancedVisibleFiles=files.Length;
                // Home mode means no category is chosen and the search is empty. In that mode a
                // grid of category cards is shown instead of a file list.
                bool home=window.advancedFileCategory=="All categories"&&window.advancedFileSearch.Length==0;
                resultSummary.Text=home?"Select a category to view and apply its original files":$"{files.Length} of {manifest.Files.Length} original files · verified before Apply";
                all.Visibility=home?Visibility.Collapsed:Visibility.Visible;
                if(home){
                    var grid=new Grid{Margin=new Thickness(0,0,-10,0)};
                    // The grid has 3 star columns and 5 auto rows. Card i goes to row i/3 and
                    // column i%3, so i=7 lands in row 2, column 1.
                    for(int i=0;i<3;i++)grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
                    for(int i=0;i<5;i++)grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
                    for(int i=0;i<AdvancedDisplayCategories.Length;i++)
                    {
                        string category=AdvancedDisplayCategories[i];
                        bool runtimeCard=category=="AIO Runtimes";
                        // The AIO Runtimes card counts AioRuntimesPackage.Files. Every other card
                        // counts the manifest files in its category.
                        int count=runtimeCard?AioRuntimesPackage.Files.Length:manifest.Files.Count(f=>f.Category==category);
                        var content=new Grid{ClipToBounds=true};
                        content.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                        content.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
                        content.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                        // The art is cut from a fixed rectangle of the reference image. The mask
                        // below makes it transparent at the left edge and fully opaque from 60% of
                        // the width. Hit testing is off so clicks reach the card button.
                        var visual=new Rectangle{Width=84,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};visual.Fill=AdvancedReferenceArt(new System.Windows.Rect(600,551,50,72),.75);
                        visual.OpacityMask=new LinearGradientBrush(new GradientStopCollection(new[]{new GradientStop(System.Windows.Media.Color.FromArgb(0,0,0,0),0),new GradientStop(System.Windows.Media.Color.FromArgb(255,0,0,0),.6),new GradientStop(System.Windows.Media.Color.FromArgb(255,0,0,0),1)}),new System.Windows.Point(0,0),new System.Windows.Point(1,0));visual.IsHitTestVisible=false;Grid.SetColumnSpan(visual,3);content.Children.Add(visual);
                        // The runtime card builds its own icon and description instead of looking
                        // them up in AdvancedOptimizationPresentation.Categories.
                        var info=runtimeCard?new AdvancedCategoryInfo("file","Microsoft Visual C++ packages, installed one at a time with hash and result checks."):AdvancedOptimizationPresentation.Categories[category];
                        FrameworkElement icon=Icon(info.Icon,27,"#F71B3F",false);icon.Margin=new Thickness(0,1,13,0);content.Children.Add(icon);
                        var text=new StackPanel();
                        var title=T(category,13,"#ECECEF");title.FontWeight=WpfFontWeights.SemiBold;text.Children.Add(title);
                        var description=T(info.Description,10,"#96AFBB");description.TextWrapping=TextWrapping.NoWrap;description.TextTrimming=TextTrimming.CharacterEllipsis;description.MaxHeight=15;description.Margin=new Thickness(0,2,0,0);text.Children.Add(description);
                        // The completed figure counts the category's manifest files whose path is
                        // in completedPaths.
                        var detail=T(runtimeCard?$"{count} installers  ·  sequential setup":$"{count} files  ·  {manifest.Files.Count(f=>f.Category==category&&completedPaths.Contains(f.Path))} completed",10,"#70DCC5");detail.Margin=new Thickness(0,3,0,0);text.Children.Add(detail);
                        Grid.SetColumn(text,1);content.Children.Add(text);
                        var arrow=T("›",23,"#F5314B");arrow.VerticalAlignment=System.Windows.VerticalAlignment.Center;Grid.SetColumn(arrow,2);content.Children.Add(arrow);
                        // Clicking a card stores its category and renders again, which leaves home
                        // mode. The lambda captures the loop-local category, so each card keeps
                        // its own value. The automation name includes the count.
                        var card=window.B("",()=>{window.advancedFileCategory=category;Render();});card.Content=content;card.Tag="Advanced category: "+category;AutomationProperties.SetName(card,category+" · "+count+(runtimeCard?" installers":" files"));
                        card.MinHeight=73;card.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;
                        card.VerticalContentAlignment=System.Windows.VerticalAlignment.Center;
                        card.Padding=new Thickness(12,7,12,7);
                        // The Restore Defaults card gets a separate background from the other
                        // cards.
                        card.Background=Brush(category=="Restore Defaults"?"#1A2028":"#0D1A24");
                        card.BorderBrush=Brush("#B71B37");
                        card.Margin=new Thickness(0,0,10,8);
                        Grid.SetRow(card,i/3);Grid.SetColumn(card,i%3);
                        grid.Children.Add(card);
                    }
                    results.Children.Add(grid);
                    return;
                }
                // The AIO Runtimes category shows an install panel instead of a file list,
                // whatever the search matched.
                if(window.advancedFileCategory=="AIO Runtimes"){
                    var panel=new StackPanel();panel.Children.Add(PremiumTitle("AIO Runtimes","file"));
                    panel.Children.Add(T("12 Microsoft Visual C++ redistributables from the supplied Runtime AIO folder. The original install_all.bat is preserved. Install All verifies each bundled EXE, launches x86 then x64 for each year, waits for completion, and stops on an installer failure. A restart may be required.",12,"#AFC3CE"));
                    // The label and enabled state are read only when Render runs, so they change
                    // only on the next render.
                    var apply=window.B(window.advancedBatchRunning?"Installing…":"Install All Runtimes",window.ApplyAioRuntimes);apply.IsEnabled=!window.advancedBatchRunning;apply.Tag="Apply AIO runtimes";apply.Margin=new Thickness(0,14,0,12);apply.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;panel.Children.Add(apply);
                    // Lists names from AioRuntimesPackage.Applicable, not from Files.
                    foreach(var runtime in AioRuntimesPackage.Applicable)panel.Children.Add(T("•  "+runtime.Name,11,"#B8CAD3"));
                    results.Children.Add(PremiumSurface(panel,18));return;
                }
                // Shows a single message when the filters leave no files.
                if(files.Length==0){results.Children.Add(PremiumSurface(T("No original files match this search.",12,"#9AADB8"),15));return;}
                // Groups follow the order of AdvancedOptimizationPackage.Categories, so a matching
                // file is shown only if its category is in that list. Within a group, files are
                // sorted by display name and then by path, ignoring case in the current culture.
                foreach(string category in AdvancedOptimizationPackage.Categories){
                    var group=files.Where(f=>f.Category==category).OrderBy(AdvancedOptimizationPresentation.DisplayName,StringComparer.CurrentCultureIgnoreCase).ThenBy(f=>f.Path,StringComparer.CurrentCultureIgnoreCase).ToArray();
                    if(group.Length==0)continue;
                    var groupPanel=new StackPanel();
                    var categoryHeader=new DockPanel{Margin=new Thickness(0,0,0,15)};
                    var count=Chip(group.Length+" files",true);DockPanel.SetDock(count,Dock.Right);categoryHeader.Children.Add(count);
                    // Apply All is disabled while a batch runs or while any single file is running
                    // (advancedRunning is not empty). The lambda captures this group's category
                    // and the manifest.
                    var applyAll=window.B(window.advancedBatchRunning?"Running…":"Apply All",()=>window.ApplyAdvancedCategory(category,manifest));applyAll.Tag="Apply all category: "+category;applyAll.IsEnabled=!window.advancedBatchRunning&&window.advancedRunning.Count==0;applyAll.Margin=new Thickness(10,0,12,0);DockPanel.SetDock(applyAll,Dock.Right);categoryHeader.Children.Add(applyAll);
                    var titleBox=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
                    var categoryIcon=Icon(AdvancedOptimizationPresentation.Categories[category].Icon,20,"#FF2945",true);categoryIcon.Margin=new Thickness(0,0,10,0);titleBox.Children.Add(categoryIcon);
                    var title=T(category,18,"#ECECEF");title.FontWeight=WpfFontWeights.SemiBold;titleBox.Children.Add(title);categoryHeader.Children.Add(titleBox);groupPanel.Children.Add(categoryHeader);
                    foreach(var file in group){
                        var row=new Grid{Margin=new Thickness(0,0,0,7)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                        var text=new StackPanel{Margin=new Thickness(0,2,14,2)};
                        var headline=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
                        var info=AdvancedOptimizationPresentation.For(file);
                        // Only an extension exactly equal to ".REG" (a case-sensitive comparison)
                        // gets the red icon and badge; every other extension is teal.
                        var itemIcon=Icon(info.Icon,19,file.Extension==".REG"?"#FF667E":"#70D8DC",true);itemIcon.Margin=new Thickness(0,0,8,0);headline.Children.Add(itemIcon);
                        // The badge shows the extension without its leading dot.
                        var kindSurface=new System.Windows.Controls.Border{Background=Brush(file.Extension==".REG"?"#32202A":"#152C36"),CornerRadius=new System.Windows.CornerRadius(4),Padding=new Thickness(6,2,6,2),Margin=new Thickness(0,0,9,0),VerticalAlignment=System.Windows.VerticalAlignment.Center};kindSurface.Child=T(file.Extension.TrimStart('.'),9,file.Extension==".REG"?"#FF8497":"#86D5EB");
                        var kind=kindSurface;
                        headline.Children.Add(kind);
                        TextBlock name=T(AdvancedOptimizationPresentation.DisplayName(file),13,"#ECECEF");name.FontWeight=WpfFontWeights.SemiBold;name.TextWrapping=TextWrapping.Wrap;headline.Children.Add(name);text.Children.Add(headline);
                        var detail=T(info.Description,11,"#BDD0DA");detail.TextWrapping=TextWrapping.Wrap;detail.Margin=new Thickness(0,6,0,0);text.Children.Add(detail);
                        var origin=T("Original file kept unchanged",10,"#8EA4B0");origin.ToolTip=file.Path;origin.Margin=new Thickness(0,5,0,0);text.Children.Add(origin);row.Children.Add(text);
                        // The completed marker is added below the origin line, inside the same
                        // text column.
                        if(completedPaths.Contains(file.Path)){
                            var completed=T("✓ Completed run",10,"#70DCC5");completed.Margin=new Thickness(0,5,0,0);text.Children.Add(completed);
                        }
                        // The label reads Running… only for a path in advancedRunning. The button
                        // is disabled during a batch or while this path is running.
                        var apply=window.B(window.advancedRunning.Contains(file.Path)?"Running…":"Apply setting",()=>window.ApplyAdvancedOriginal(file));apply.Tag=file.Path;apply.ToolTip="Run this byte-verified original unchanged. Completion does not verify every Windows effect.";apply.VerticalAlignment=System.Windows.VerticalAlignment.Center;apply.MinWidth=134;apply.Height=37;
                        apply.IsEnabled=!window.advancedBatchRunning&&!window.advancedRunning.Contains(file.Path);
                        apply.Background=Brush("#D90732");apply.Foreground=Brush("#FFFFFF");apply.BorderBrush=Brush("#FA4B68");
                        Grid.SetColumn(apply,1);row.Children.Add(apply);
                        groupPanel.Children.Add(new Border{Child=row,Background=Brush("#10222B"),BorderBrush=Brush("#3E5966"),BorderThickness=new Thickness(2,1,1,1),CornerRadius=new CornerRadius(8),Padding=new Thickness(13),Margin=new Thickness(0,0,0,6)});
                    }
                    results.Children.Add(PremiumSurface(groupPanel,16,new Thickness(0,0,0,11)));
                }
            }
/// <summary>
/// Uses the same predicate as the filter in Render, so any change to the filtering must be made in
/// both places.
/// </summary>
internal bool Matches(AdvancedOptimizationFile f)=>(window.advancedFileCategory=="All categories"||f.Category==window.advancedFileCategory)&&(f.Path.Contains(window.advancedFileSearch,StringComparison.OrdinalIgnoreCase)||f.Category.Contains(window.advancedFileSearch,StringComparison.OrdinalIgnoreCase)||AdvancedOptimizationPresentation.DisplayName(f).Contains(window.advancedFileSearch,StringComparison.OrdinalIgnoreCase)||AdvancedOptimizationPresentation.For(f).Description.Contains(window.advancedFileSearch,StringComparison.OrdinalIgnoreCase));
/// <summary>
/// Typing resets the category to "All categories", so a search always spans every category. Any
/// non-empty text leaves home mode and shows the grouped list.
/// </summary>
internal void OnSearchChanged(object sender,TextChangedEventArgs e) { window.advancedFileSearch=search.Text; window.advancedFileCategory="All categories"; Render(); }
}
private sealed partial class AdvancedCategorySelection { public string category; public MainWindow.AdvancedFilesView view; }
}
