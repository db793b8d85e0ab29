/*
 * Runs a self-test of the main window. It clicks its own sidebar, buttons, combo boxes and
 * toggles, then inspects fields and the visual tree and records each outcome as a PASS, FAIL, SKIP
 * or INFO line. It saves PNG snapshots and writes results.txt into a ui-test-results folder next
 * to the executable. The application then exits with code 1 if any line starts with "FAIL ",
 * otherwise 0. Steps that could open a confirmation dialog are paired with a queued dispatcher
 * callback that closes it, so every dialog ends in Cancel. The checks then compare journal entry
 * counts, registry reads or adapter DNS values before and after. Steps that do change system
 * values restore them in finally blocks from journal entries or from saved snapshots.
 */
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WF = System.Windows.Forms;
using static System.Runtime.InteropServices.CollectionsMarshal;
namespace GameloopFix;
public sealed partial class MainWindow:Window{
/// <summary>
/// Chooses a mode from the command-line arguments. "--reference-capture", "--studio-only" and
/// "--screenshots-only" each run their own capture routine and return early. Without any of these
/// flags it runs the full sequence below and then shuts the application down. The sequence is
/// order-dependent: later steps reuse the journal baseline taken at the Optimizer step, and they
/// rely on fields such as page, networkTab and settings left by earlier steps.
/// </summary>
async Task RunUiHarness(){
// IndexOf yields -1 when the flag is absent, so only a real match enters the reference branch,
// which receives the flag's position.
int referenceIndex=Array.IndexOf(Environment.GetCommandLineArgs(),"--reference-capture");
if(referenceIndex>=0){await CaptureReferencePage(referenceIndex);return;}
if(Environment.GetCommandLineArgs().Contains("--studio-only")){await CaptureStudioPreview();return;}
if(Environment.GetCommandLineArgs().Contains("--screenshots-only")){await CaptureUiReview();return;}
// Switching to explicit shutdown keeps the application alive while test dialogs and the window
// itself are closed; the run ends only through the Shutdown call at the bottom. The timer is
// stopped so it cannot update pages between checks, and readings are refreshed by explicit Tick
// awaits instead.
System.Windows.Application.Current.ShutdownMode=ShutdownMode.OnExplicitShutdown;timer.Stop();
var result=new List<string>();var folder=System.IO.Path.Combine(AppContext.BaseDirectory,"ui-test-results");Directory.CreateDirectory(folder);
// Starts as a completed task so that awaiting it is harmless even before any dialog-cancel
// callback has been queued.
Task pendingCancel=Task.CompletedTask;
// Only the "FAIL " prefix affects the exit code. SKIP and INFO lines are recorded but never fail
// the run.
void Check(bool ok,string name)=>result.Add((ok?"PASS ":"FAIL ")+name);
// Matches the first button whose Content string, automation name or any inner TextBlock equals the
// caption. If none matches, First throws, and the outer catch turns that into a single FAIL line
// and ends the run. The routed Click event is raised directly, without any mouse input.
void Click(string caption)=>Descendants<Button>(this).First(b=>b.Content?.ToString()==caption||AutomationProperties.GetName(b)==caption||Descendants<TextBlock>(b).Any(t=>t.Text==caption)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
// Must be called before the click that opens a modal dialog, because that click blocks inside the
// dialog's nested message loop. The callback is queued at ContextIdle, so it runs inside that loop
// once the dialog is up. It closes every visible window owned by this one except the overlay and
// game HUD, which makes the dialog return as cancelled. If no dialog opened, the callback finds
// nothing and simply completes.
void CancelNextDialog()=>pendingCancel=Dispatcher.InvokeAsync(()=>{foreach(var dialog in System.Windows.Application.Current.Windows.OfType<Window>().Where(w=>w!=this&&w!=overlay&&w!=gameHud&&w.Owner==this&&w.IsVisible).ToArray())dialog.Close();},DispatcherPriority.ContextIdle).Task;
// Completes only after the dispatcher has processed all work queued above ApplicationIdle
// priority, including pending layout and render.
Task Idle()=>Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle).Task;
// Renders the element at 96 DPI using its ActualWidth and ActualHeight, truncated to whole pixels,
// and saves it as name.png in the results folder.
void SaveVisual(FrameworkElement element,string name){var bitmap=new RenderTargetBitmap((int)element.ActualWidth,(int)element.ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(element);var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(bitmap));using var file=File.Create(System.IO.Path.Combine(folder,name+".png"));png.Save(file);}
// UpdateLayout first, so a page that was just rebuilt by navigation has been measured and arranged
// before it is rendered.
void Capture(string name){UpdateLayout();SaveVisual((FrameworkElement)Content,name);}
void CaptureWindow(Window window,string name){window.UpdateLayout();SaveVisual((FrameworkElement)window.Content,name);}
try{
// Clicks every sidebar entry in the order the navigation keys enumerate. Each page passes only
// when the title matches the key (ignoring case) and the body has at least one child. Each page is
// also saved as a PNG whose file name has spaces turned into hyphens and "&" into "and", so
// "Backups & Restore" becomes "Backups-and-Restore.png".
foreach(var name in navigation.Keys.ToArray()){navigation[name].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));UpdateLayout();Check(title.Text.Equals(name,StringComparison.OrdinalIgnoreCase)&&body.Children.Count>0,"Navigation and content: "+name);await Tick();UpdateLayout();
var content=(FrameworkElement)Content;var bitmap=new RenderTargetBitmap((int)content.ActualWidth,(int)content.ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(content);var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(bitmap));
using(var file=File.Create(System.IO.Path.Combine(folder,name.Replace(" ","-").Replace("&","and")+".png")))png.Save(file);}
// Treats the enumeration order of navigation keys as the sidebar order. The check passes only when
// the index of "Graphics Editor" is exactly one greater than the index of "GameLoop".
var order=navigation.Keys.ToArray();Check(Array.IndexOf(order,"Graphics Editor")==Array.IndexOf(order,"GameLoop")+1,"Graphics Editor appears immediately below GameLoop in the sidebar");
Navigate("GameLoop");UpdateLayout();Check(Descendants<TextBlock>(body).Any(t=>t.Text=="ANDROID ENGINE")&&Descendants<TextBlock>(body).Any(t=>t.Text=="64-bit"||t.Text=="32-bit"||t.Text=="Unknown"),"GameLoop tab labels installed Android engine architecture");
Navigate("Graphics Editor");UpdateLayout();var globalTarget=GameLoopConnection.GlobalSettingsTarget();var globalSettings=new Settings();
// Only records a result when the global settings target exists, loads successfully and has ADB
// debugging off. In every other case this check is skipped silently rather than failed.
if(globalTarget!=null&&GameLoopConfig.Load(globalSettings,globalTarget)&&!globalSettings.AdbDebug)Check(Descendants<Button>(body).Any(b=>b.Content?.ToString()=="Enable Android connection"),"Graphics Editor offers backed-up Android connection setup when Global ADB is off");
Navigate("Gameloop Cleaner");UpdateLayout();Check(Descendants<Button>(body).Any(b=>b.Content?.ToString()=="Cache Cleaner")&&Descendants<Button>(body).Any(b=>b.Content?.ToString()=="Clean Gameloop Completely"),"Both supplied cleaner actions appear in the Cleaner tab");
Check(File.Exists(BundledCleanerScripts.Verify("2 Cache-Cleaner.bat"))&&File.Exists(BundledCleanerScripts.Verify("3 Clean Gameloop Completely from your computer.bat")),"Both original cleaner BAT files are bundled and match their hashes");
// Journal entry count before the cleaner clicks; any recorded change would raise it.
var cleanerJournal=engine.Journal.Entries.Count;
// Each warning dialog is cancelled before the next click, and pendingCancel is awaited so the
// close has run before the click that follows.
CancelNextDialog();Click("Cache Cleaner");await pendingCancel;
CancelNextDialog();Click("Clean Gameloop Completely");await pendingCancel;
Check(engine.Journal.Entries.Count==cleanerJournal,"Cancelling both BAT launch warnings leaves settings untouched");
// Expects exactly 14 sidebar buttons, each within one device-independent pixel of 39 high.
Check(navigation.Count==14&&navigation.All(pair=>Math.Abs(pair.Value.ActualHeight-39)<1),"All 14 sidebar tabs render at the reference navigation height, with DNS integrated");
// Takes the Data string of the first Path inside each sidebar button, or null when there is none.
// Fourteen distinct non-blank strings means no two tabs share the same geometry.
var icons=navigation.Values.Select(b=>Descendants<System.Windows.Shapes.Path>(b).Select(p=>p.Data?.ToString()).FirstOrDefault()).ToArray();
Check(icons.All(s=>!string.IsNullOrWhiteSpace(s))&&icons.Distinct().Count()==14,"Each sidebar tab renders its own distinct vector icon");
// Worked example: "8,0 GB" and "8.0 GB" must both parse as 8, giving "16 GB total". A line with no
// capacity must yield "Capacity unknown" rather than a zero total.
Check(RigMemoryTotal(new[]{"Slot A · 8,0 GB · DDR4","Slot B · 8.0 GB · DDR4"})=="16 GB total"&&RigMemoryTotal(new[]{"Unavailable"})=="Capacity unknown","My Rig RAM totals support both decimal formats without inventing missing capacity");
Check(RigProcessorBrand(new[]{"AMD Ryzen 7 5800X\nPhysical cores: 8"})=="AMD"&&RigProcessorBrand(new[]{"Intel(R) Core(TM) i7-12700K\nPhysical cores: 12"})=="Intel"&&RigProcessorBrand(new[]{"Unidentified processor"})=="CPU","My Rig chooses AMD, Intel or neutral processor art from the detected CPU model");
// The ScrollViewer that contains the page body. The scrollbar search below is limited to it, so
// scrollbars inside cards are not counted.
var mainScroll=Descendants<ScrollViewer>(this).First(s=>s.IsAncestorOf(body));
Navigate("Optimizer");UpdateLayout();var bars=Descendants<ScrollBar>(mainScroll).Where(s=>s.Orientation==Orientation.Vertical&&s.IsVisible).ToArray();
// Passes only with exactly one visible vertical bar between 0 and 7.5 wide. The result text
// carries the bar count, widths, extent and viewport so a failure shows why.
Check(bars.Length==1&&bars[0].ActualWidth>0&&bars[0].ActualWidth<=7.5,"Overflowing main content uses the narrow dark scrollbar (visible="+bars.Length+", widths="+string.Join(",",bars.Select(s=>s.ActualWidth))+", extent="+mainScroll.ExtentHeight+", viewport="+mainScroll.ViewportHeight+")");
Navigate("Optimizer");UpdateLayout();
Click("Select all");Check(selected.Count==Engine.Modules.Length&&selected.SetEquals(Engine.Modules.Select(m=>m.Id)),"Select all reviewed modules");
Click("Clear selection");Check(selected.Count==0,"Clear selected modules");
// The High Performance selection must equal the set of module ids accepted by
// HighPerformanceEligible, compared as sets so order does not matter.
Click("High Performance optimizer profile");Check(profile=="High Performance"&&selected.SetEquals(Engine.Modules.Where(HighPerformanceEligible).Select(m=>m.Id)),"High Performance profile prepares eligible modules");
Click("Default optimizer profile");Check(profile=="Default"&&selected.Count==0,"Default profile prepares managed-original restoration");
Click("Custom optimizer profile");Check(profile=="Custom"&&selected.Count==0,"Custom profile permits independent choices");
// Setting the category combo's selection is what filters the cards. The switch count must then
// match the number of Graphics modules.
Descendants<ComboBox>(this).First(c=>c.Items.Contains("Graphics")).SelectedItem="Graphics";
Check(featureSwitches.Count==Engine.Modules.Count(m=>m.Category=="Graphics"),"Category filtering");
// Resets the category field and navigates again so the following steps see every module card.
category="All";Navigate("Optimizer");UpdateLayout();
// Baseline journal count that the rest of the run compares against to prove that cancelled or
// read-only steps recorded no change.
var journal=engine.Journal.Entries.Count;
CancelNextDialog();ApplyModules(new[]{"game-mode"});await pendingCancel;
Check(engine.Journal.Entries.Count==journal,"Cancel apply leaves backup/settings untouched");
networkTab="Dashboard";Navigate("Network Analyzer");UpdateLayout();
Check(networkTab=="Dashboard"&&Descendants<Button>(body).Any(b=>b.Content?.ToString()=="Start Network Check"),"Network Analyzer opens dashboard first");
// Keeps only buttons that the scope object's IsNetworkHeaderTab accepts. SequenceEqual then
// requires exactly these seven captions, in this order.
var networkTabs=Descendants<Button>(body).Where(new SelfTestScope{owner=this}.IsNetworkHeaderTab).Select(b=>b.Content?.ToString()).ToArray();
Check(networkTabs.SequenceEqual(new[]{"Dashboard","Real-time monitoring","Scanner","Ping for games","Tools","DNS Optimizer","DNS Server Comparison"}),"Seven Network Analyzer tabs appear in approved order");
Check(Descendants<CheckBox>(body).Any(c=>c.Content?.ToString()=="GameLoop network priority (QoS)"&&!c.IsEnabled),"Unverified game QoS remains disabled and does not install a policy");
networkTab="DNS Server Comparison";Navigate("Network Analyzer");UpdateLayout();
// Passes only when the start button is present, the provider list has at least ten entries, and no
// DNS results exist yet.
Check(Descendants<Button>(body).Any(b=>b.Content?.ToString()=="▶  Start DNS Comparison")&&DnsOptimizer.Providers.Length>=10&&dnsResults.Length==0,"DNS comparison starts unranked with a verified provider catalog");
Capture("DNS-Comparison-Unmeasured");
networkTab="Real-time monitoring";Navigate("Network Analyzer");UpdateLayout();
Click("Test connection quality");Click("Cancel network test");
// Polls up to 15 times at 150 ms, roughly 2.25 s in total, for the cancelled probe to clear
// networkProbe.
for(int n=0;n<15&&networkProbe!=null;n++)await Task.Delay(150);
Check(networkProbe==null&&engine.Journal.Entries.Count==journal,"Network diagnostic cancels without changing system settings");
Navigate("Optimizer");UpdateLayout();
Check(featureSwitches.Count==Engine.Modules.Length&&featureSwitches.Values.All(t=>t.Style!=null),"Retained options use styled toggle cards");
// None of these module ids may appear among the switch keys.
Check(!new[]{"timer","audio","pubg","network","memory","priority"}.Any(featureSwitches.ContainsKey),"Ineffective inaccessible and unverified optimization cards are removed");
Check(Descendants<ComboBox>(this).Any(c=>c.Items.Contains("Maintenance"))&&!Descendants<ComboBox>(this).Any(c=>c.Items.Contains("Memory")),"Category list follows retained modules including maintenance");
var gameMode=featureSwitches["game-mode"];
// The toggle's checked state must equal OptimizerIsOn for the same id. If the tooltip is null, the
// null-coalescing operator makes this part of the check false.
Check(gameMode.IsChecked==OptimizerIsOn("game-mode")&&(gameMode.ToolTip?.ToString()?.Contains("reversible off value")??false),"Optimizer toggle displays verified on or backed-up off state");
Check(!Descendants<Button>(optimizerCards).Any(b=>b.Content?.ToString() is "Review" or "Verify"),"Optimizer cards use one direct switch without redundant per-card Review or Verify buttons");
Check(engine.Journal.Entries.Count==journal,"Read-only optimizer UI checks leave settings untouched");
Navigate("Advance Optimization");UpdateLayout();
var manifest=AdvancedOptimizationPackage.LoadVerified();
// Expects exactly 101 manifest entries, all of them counted as visible when no filter is applied.
Check(manifest.Files.Length==101&&advancedVisibleFiles==manifest.Files.Length,"Every original Advanced Optimization file is present and byte-verified");
// Validate is called outside any Check. Whatever it throws reaches the outer catch and ends the
// run as a FAIL.
AdvancedOptimizationPresentation.Validate(manifest);
Check(manifest.Files.All(f=>AdvancedOptimizationPresentation.For(f).Description.Length>20)&&AdvancedOptimizationPackage.Categories.All(c=>AdvancedOptimizationPresentation.Categories[c].Description.Length>20),"All 101 original files and 13 categories have content-based descriptions and icons");
Check(manifest.Files.All(f=>AdvancedOptimizationPresentation.DisplayName(f).All(c=>c<128)),"All original-file names shown in Advanced Optimization use English display text");
Check(Descendants<TextBlock>(body).Any(t=>t.Text.StartsWith("MISSION CONTROL PLUS"))&&Descendants<TextBlock>(body).Any(t=>t.Text=="TRACKED")&&Descendants<TextBlock>(body).Any(t=>t.Text=="APPLIED"),"Mission Control Plus includes the approved Signal Board tracker card");
Capture("Advance-Optimization-Mission-Control-Plus");
var historyFile=System.IO.Path.Combine(folder,"advanced-run-tracker-test.json");
// Records the same file twice and expects Load to return a single entry, proving that repeats are
// not double counted. The finally clause deletes the temporary history file even when the check
// throws.
try{var first=manifest.Files[0];AdvancedOptimizationHistory.Record(manifest,first,historyFile);AdvancedOptimizationHistory.Record(manifest,first,historyFile);Check(AdvancedOptimizationHistory.Load(manifest,historyFile).Length==1,"Tracker counts each completed original once without running the file");}
finally{if(File.Exists(historyFile))File.Delete(historyFile);}
Check(featureSwitches.Count==0&&!Descendants<TextBlock>(body).Any(t=>t.Text=="Shader cache maintenance"),"Previous Advanced Optimization cards are removed from this tab");
// One category tile per package category plus one extra tile; the result text names that extra
// tile AIO Runtimes.
Check(Descendants<Button>(body).Count(b=>b.Tag?.ToString()?.StartsWith("Advanced category: ")??false)==AdvancedOptimizationPackage.Categories.Length+1,"Mission Control opens all original-file categories and AIO Runtimes");
var plan=AdvancedOptimizationPackage.RecommendedPlan(manifest);
Check(plan.Count==5&&plan.All(c=>c.Module=="advanced-recommended")&&AdvancedOptimizationPackage.RecommendedOriginals.Length==2&&Descendants<Button>(body).Any(b=>b.Tag?.ToString()=="Apply advanced recommended"),"One-click Recommended plan uses two verified originals and five reviewable settings");
var search=Descendants<TextBox>(body).First(t=>t.Tag?.ToString()=="Advanced file search");
// The check assumes that changing the search text updates advancedVisibleFiles and the visible
// buttons immediately, with no layout pass needed.
search.Text="Intel CPU Priority";
Check(advancedVisibleFiles==1&&Descendants<Button>(body).Any(b=>(b.Tag?.ToString()?.Contains("Intel CPU Priority")??false)&&b.Content?.ToString()=="Apply setting"),"Advanced file search finds the exact original file with an Apply button");
// Clears the box before entering the next query, so the earlier filter cannot carry over into the
// new result.
search.Text="";search.Text="Disable Memory Compression";UpdateLayout();
Check(advancedVisibleFiles==1&&Descendants<TextBlock>(body).Any(t=>t.Text=="Disable Memory Compression.cmd"),"Search finds an English display name for an unchanged Portuguese original");
Capture("Advance-Optimization-English-Search");
search.Text="";
// For each category, opens its tile and requires one "Apply setting" button per manifest file in
// that category. It then returns through the Back button and checks that every tile is shown
// again.
foreach(var groupName in AdvancedOptimizationPackage.Categories){
Descendants<Button>(body).First(b=>b.Tag?.ToString()=="Advanced category: "+groupName).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
// Apply buttons are recognised by a Tag that starts with the package folder path. That gives a
// count independent of their captions.
var applyButtons=Descendants<Button>(body).Where(b=>b.Tag?.ToString()?.StartsWith("Advanced Optimization\\")??false).ToArray();
Check(advancedVisibleFiles==manifest.Files.Count(f=>f.Category==groupName)&&applyButtons.Length==advancedVisibleFiles&&applyButtons.All(b=>b.Content?.ToString()=="Apply setting"),"Every original file in "+groupName+" has its own Apply button");
var back=Descendants<Button>(body).First(b=>b.Tag?.ToString()=="Advanced all categories");
Check(back.IsVisible&&back.Content?.ToString()=="← Back to categories","Category detail has a clear Back to categories button");
if(groupName=="Gaming & FPS")Capture("Advance-Optimization-Gaming-FPS");
back.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
Check(advancedFileCategory=="All categories"&&Descendants<Button>(body).Count(b=>b.Tag?.ToString()?.StartsWith("Advanced category: ")??false)==AdvancedOptimizationPackage.Categories.Length+1,"Back returns to all category tiles");}
Check(advancedVisibleFiles==manifest.Files.Length&&engine.Journal.Entries.Count==journal,"Browsing original optimization files does not execute them or change settings");
Navigate("GameLoop Studio");UpdateLayout();
// Last picks the final combo whose items include a 16384 MB choice. It is looked up again after
// layout further down, because the earlier reference may no longer be in the tree.
var ram=Descendants<ComboBox>(body).Last(c=>c.Items.Cast<object>().Any(x=>x is RamChoice{Mb:16384}));
Check(ram.IsEnabled&&Descendants<Button>(body).Any(b=>b.Content?.ToString()=="Apply Settings"&&b.IsEnabled),"Installed GameLoop lets Studio edit and apply unsaved values");
// Selects a newly constructed RamChoice, not an item taken from the combo. The check then reads
// the result back through settings.Ram.
ram.SelectedItem=new RamChoice(8192);Check(settings.Ram==8192,"8 GB RAM dropdown wiring");
Check(Descendants<Button>(body).Any(b=>b.Content?.ToString()=="Apply Settings"&&b.Visibility==Visibility.Visible&&b.Width>=350),"Studio shows a larger Apply Settings button beneath the dashboard after an edit");
ram.SelectedItem=new RamChoice(12288);Check(settings.Ram==12288,"12 GB RAM dropdown wiring");
ram.SelectedItem=new RamChoice(16384);Check(settings.Ram==16384,"16 GB RAM dropdown wiring");
Check(!Descendants<TextBlock>(body).Any(t=>t.Text=="FPS preference"),"Unverified FPS preference remains removed");
var models=Descendants<ComboBox>(this).First(c=>c.Items.Contains(Engine.Devices[9]));
models.SelectedItem=Engine.Devices[9];
Check(settings.Device.Model=="ASUS_I005DA"&&engine.Journal.Entries.Count==journal,"Premium model dropdown edits selection without silently applying");
Check(Engine.Devices.All(d=>models.Items.Contains(d)),"All ten supplied premium models available");
var resolution=Descendants<ComboBox>(this).First(c=>c.Items.Cast<object>().Any(r=>r is ResolutionChoice{Value:"2048x1536"}));
resolution.SelectedItem=resolution.Items.Cast<ResolutionChoice>().First(r=>r.Value=="2048x1536");
Check(settings.Resolution=="2048x1536"&&GameLoopConfig.IsIpadResolution(settings.Resolution),"iPad resolution is wired to numeric settings");
UpdateLayout();
ram=Descendants<ComboBox>(body).Last(c=>c.Items.Cast<object>().Any(x=>x is RamChoice{Mb:16384}));
// ApplyTemplate makes sure the template's ToggleButton exists in the visual tree, so it can be
// found and checked to open the drop-down.
ram.ApplyTemplate();var dropToggle=Descendants<ToggleButton>(ram).First();dropToggle.IsChecked=true;
// Waits for idle, then 120 ms, then idle again, which gives the popup time to open and render
// before it is inspected.
await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);await Task.Delay(120);await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);
Check(Descendants<Border>(dropToggle).Any(b=>b.Background is SolidColorBrush brush&&brush.Color!=Colors.White),"Dropdown template renders its dark field background instead of the Windows white default");
var popup=(Popup)ram.Template.FindName("PART_Popup",ram);
// Three outcomes. PASS when both the combo and its popup report open. SKIP when the window is not
// active, since the popup may not show behind other windows. FAIL otherwise.
if(ram.IsDropDownOpen&&popup.IsOpen)Check(true,"Dark dropdown toggle opens native popup");else if(!IsActive)result.Add("SKIP Native popup visibility needs a foreground test window");else Check(false,"Dark dropdown toggle opens native popup");
dropToggle.IsChecked=false;Check(!ram.IsDropDownOpen,"Dark dropdown toggle closes popup");
// Snapshot of the values that the recommendation must leave alone.
var resolutionBefore=settings.Resolution;var dpiBefore=settings.Dpi;var directXBefore=settings.DirectX;var cacheBefore=settings.Cache;var shaderBefore=settings.ShaderCache;
// Expected CPU count is the smaller of 4 and the logical processor count. For example, 8
// processors give 4 and 2 processors give 2.
Click("Load conservative recommendation");Check(settings.Cpu==Math.Min(4,Environment.ProcessorCount),"CPU recommendation loads into controls");
Check(settings.Resolution==resolutionBefore&&settings.Dpi==dpiBefore&&settings.DirectX==directXBefore&&settings.Cache==cacheBefore&&settings.ShaderCache==shaderBefore,"Recommendation preserves resolution DPI and renderer choices");
// Every entry recorded in LoadedValues must match a fresh registry read of the same key under the
// settings target.
Click("Reload installed values");Check(settings.LoadedValues.All(v=>WindowsHost.RegRead(settings.Target,v.Key)==v.Value),"Reload restores actual installed settings in controls");
Check(engine.Journal.Entries.Count==journal,"Studio control editing and reload do not apply settings");
// Sets a draft CPU value that is guaranteed to differ from the current one: 1, or 2 when it was
// already 1.
var cpuBefore=settings.Cpu;settings.Cpu=cpuBefore!=1?1:2;
Navigate("Backups & Restore");Navigate("GameLoop Studio");
// The expectation depends on the config. If the loaded config has VMCpuCount, navigating away and
// back must bring the CPU back to cpuBefore. If it lacks that value, the draft must remain and the
// registry must still have no VMCpuCount value.
Check(GameLoopConfig.Has(settings,"VMCpuCount")?settings.Cpu==cpuBefore:settings.Cpu!=cpuBefore&&!WindowsHost.RegRead(settings.Target,"VMCpuCount").Exists,"Studio keeps an unsaved CPU draft without inventing a missing GameLoop registry value");
Navigate("Live Monitor");UpdateLayout();
Check(!Descendants<CheckBox>(body).Any(c=>c.Content?.ToString()?.Contains("Watch GameLoop")??false),"Inaccessible GameLoop priority watcher is removed");
Click("Start recording");Check(sessionStart.HasValue&&engine.Journal.Entries.Count==journal,"Session starts recording without applying settings");
// A Tick between start and end ensures the summary has at least one measured sample to report.
await Tick();Click("End recording");
Check(!sessionStart.HasValue&&lastSummary.Contains("measured samples")&&engine.Journal.Entries.Count==journal,"Session ends with a measured summary and unchanged journal");
// Two ticks about 1.05 s apart, so at least two telemetry samples exist.
Navigate("Live Monitor");await Tick();await Task.Delay(1050);await Tick();
Check(samples.Count>=2&&samples.Last().RamPercent>0,"Live Windows telemetry samples");
ToggleOverlay();
// Checks the live field and also a fresh SessionPreferences.Load, which proves the enabled state
// was written out, not just held in memory.
Check((overlay?.IsVisible??false)&&sessionPreferences.MiniHudEnabled&&SessionPreferences.Load().MiniHudEnabled,"Mini HUD opens and saves its enabled state");
Check(overlay!=null&&new[]{"GPU USAGE","CPU TEMP","GPU TEMP","FRAME TIME","AVAILABLE RAM","PROCESSES"}.All(label=>Descendants<TextBlock>(overlay).Any(t=>t.Text==label)),"Mini HUD includes the extended Dashboard readings");
if(overlay!=null)CaptureWindow(overlay,"Mini-HUD");
ToggleOverlay();Check(overlay?.IsVisible==false&&!sessionPreferences.MiniHudEnabled,"Mini HUD hides and saves its disabled state");
// The hotkey status is logged as INFO, so an unregistered hotkey never fails the run.
Check(desktop!=null,"Native tray initialized");result.Add("INFO "+desktop?.HotkeyStatus);
Navigate("Backups & Restore");CancelNextDialog();Click("Clear completed history");Check(engine.Journal.Entries.Count==journal,"Cancel history clear");
Navigate("Activity Log");UpdateLayout();
// The first editable TextBox is taken as the log filter. A query that matches nothing must leave
// the first read-only box, the log output, empty.
Descendants<TextBox>(this).First(t=>!t.IsReadOnly).Text="NO_MATCH_QA";
Check(Descendants<TextBox>(this).First(t=>t.IsReadOnly).Text=="","Log filtering");
Navigate("Dashboard");await Tick();
Check(dashboardLabels.ContainsKey("network")&&dashboardLabels.ContainsKey("uptime")&&dashboardLabels.ContainsKey("storage"),"Six dashboard metrics connected");
Check(!Descendants<TextBlock>(body).Any(t=>t.Text=="Prepare & Launch"),"Dashboard no longer shows Prepare & Launch");
// Thirteen charts are expected, and each of the listed keys must appear as the first item of at
// least one of them.
Check(charts.Count==13&&new[]{"cpu","ram","gpu","disk","cpu-temp","gpu-temp","fps","down","up","uptime"}.All(key=>charts.Any(c=>c.Item1==key)),"Reference dashboard includes measured charts for all visible metrics and history");
foreach(var caption in new[]{"Review Optimizations","Scan System","Backups & Restore"})Check(Descendants<Button>(body).Any(b=>Descendants<TextBlock>(b).Any(t=>t.Text==caption)),"Dashboard quick action: "+caption);
// About four seconds of ticks fill the chart history before the screenshot.
for(int n=0;n<4;n++){await Task.Delay(1000);await Tick();}
Say("Live Windows monitoring · Select a quick action to continue");Capture("Dashboard");
Check(new[]{"gpu-temp","fps","frame-ms"}.All(dashboardLabels.ContainsKey),"GPU temperature FPS and frame interval cards on Overview");
Click("Temperature & FPS");await Tick();UpdateLayout();
// The thermal view must hold exactly these four charts, in this order.
Check(thermalDashboard&&charts.Select(c=>c.Item1).SequenceEqual(new[]{"cpu-temp","gpu-temp","fps","frame-ms"}),"Dashboard thermal tab routes four supported-source charts");
Check(dashboardLabels["fps"].Text=="Unavailable","FPS stays unavailable without real capture");
Check(!Descendants<TextBlock>(body).Any(t=>t.Text?.Contains("Automatic frame monitoring")??false),"Dashboard thermal view omits frame control section while keeping its charts");
Capture("Dashboard-Temperature-FPS");
Navigate("Live Monitor");
Check(new[]{"Enable automatic FPS","Pause FPS","Readings & sources","Export measured samples"}.All(caption=>Descendants<Button>(body).Any(b=>b.Content?.ToString()==caption)),"Automatic frame-monitor controls remain available in Live Monitor");
// The help dialog is cancelled, and page must still read Live Monitor afterwards.
CancelNextDialog();Click("Readings & sources");Check(page=="Live Monitor","Readings help returns to Live Monitor");
Click("Enable automatic FPS");await Task.Delay(2200);await Tick();
// Only with administrator rights: waits up to ten more seconds while capture is active and has no
// FPS yet.
if(WindowsHost.Admin)for(int n=0;n<10&&telemetry.Frames.Active&&!telemetry.Frames.ReadDetailed().Fps.HasValue;n++){await Task.Delay(1000);await Tick();}
var frames=telemetry.Frames.ReadDetailed();
Check(telemetry.Frames.IsAutomatic&&!string.IsNullOrWhiteSpace(frames.Status),"Automatic FPS starts without a separate setup dialog");
// Either there is no FPS value, or both FPS and frame time are positive. A reading of zero fails
// this check.
Check(!frames.Fps.HasValue||frames.Fps>0&&frames.FrameMs>0,"FPS is unavailable or backed by positive real intervals");
result.Add("INFO Automatic FPS: "+frames.Status);
Click("Pause FPS");await Idle();await Tick();
Check(!telemetry.Frames.Active&&!telemetry.Frames.IsAutomatic&&!telemetry.Frames.Read().Item1.HasValue,"Pause FPS stops only the owned capture and clears readings");
// A second Pause while nothing is active must not throw and must leave capture off.
Click("Pause FPS");await Idle();Check(!telemetry.Frames.Active,"Repeated FPS pause is safe");
Navigate("Dashboard");Click("Overview");Check(!thermalDashboard&&charts.Count==13,"Overview tab returns to reference metric graphs and history");
Navigate("Gameloop Cleaner");UpdateLayout();Capture("Cleaner-Warnings");
foreach(var action in new[]{"Destroy","Cache Cleaner","Clean Gameloop Completely"}){CancelNextDialog();Click(action);Check(engine.Journal.Entries.Count==journal,"Cleaner warning Cancel leaves settings untouched: "+action);}
var checkedTyped=false;
// Queued at ApplicationIdle, so it runs inside the modal loop started by ConfirmRemoval on the
// next line. It types "QA" into the dialog's first TextBox, sets the flag, and closes the dialog
// without confirming.
Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>{var dialog=System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w=>w!=this&&w!=overlay&&w!=gameHud&&w.Owner==this&&w.IsVisible);if(dialog==null)return;var box=Descendants<TextBox>(dialog).FirstOrDefault();if(box!=null){box.Text="QA";checkedTyped=true;}dialog.Close();}));
// Passes only when the confirmation returned false and the typing callback actually ran.
Check(!ConfirmRemoval("QA dialog only · no removal plan will execute")&checkedTyped,"Typed removal confirmation can be safely cancelled");
Navigate("Install Gameloop");UpdateLayout();Capture("Installers");
// Exactly one instructions button must exist, and the guide text file must be present in the
// Installers folder next to the executable.
Check(Descendants<Button>(body).Count(b=>b.Content?.ToString()=="Install Instructions")==1&&File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory,"Installers","Chinese_GameLoop_Installation_Guide.txt")),"Chinese TGB guide is bundled beside its installer");
foreach(var installer in new[]{"Open Install 32 Bit GameLoop","Open Install 32 Bit TGB GameLoop"}){CancelNextDialog();Click(installer);Check(engine.Journal.Entries.Count==journal,"Cancel installer warning: "+installer);}
Navigate("Dashboard");ToggleGameHud();
// The HUD must not take focus when shown, must still accept hit testing so it can be dragged, and
// must have its enabled state saved to disk.
Check(gameHud!=null&&!gameHud.ShowActivated&&gameHud.IsHitTestVisible&&sessionPreferences.GameFpsEnabled&&SessionPreferences.Load().GameFpsEnabled,"Persistent Game FPS overlay accepts drag input without activation and saves its enabled state");
// The pattern requires a Border whose Child is a StackPanel holding exactly two TextBlocks, in a
// window at most 132 wide.
Check(gameHud!=null&&gameHud.Width<=132&&gameHud.Content is Border{Child:StackPanel hudPanel}&&hudPanel.Children.OfType<TextBlock>().Count()==2,"Game FPS overlay keeps only its label and FPS value in a compact panel");
if(gameHud!=null)CaptureWindow(gameHud,"Game-FPS-Overlay");
// Disabling must set gameHud to null, not just hide it.
ToggleGameHud();Check(gameHud==null&&!sessionPreferences.GameFpsEnabled,"Game FPS overlay can be disabled without stopping ordinary capture");
var maximize=Descendants<Button>(this).First(b=>AutomationProperties.GetName(b)=="Maximize or restore");
// The same button toggles between maximized and normal, so two clicks are checked in sequence.
maximize.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));Check(WindowState==WindowState.Maximized,"Custom titlebar maximize");
maximize.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));Check(WindowState==WindowState.Normal,"Custom titlebar restore");
var chrome=System.Windows.Shell.WindowChrome.GetWindowChrome(this);
// The caption height must be 41, and the maximize button must be marked hit-testable inside the
// chrome so it still receives clicks.
Check(chrome?.CaptionHeight==41&&System.Windows.Shell.WindowChrome.GetIsHitTestVisibleInChrome(maximize),"Native draggable titlebar keeps window controls clickable");
var titlebar=Descendants<DockPanel>(this).First(p=>p.Tag?.ToString()=="DraggableTitlebar");
// Hit-tests a point at 60% of the width and half the height. A non-null result shows that the
// blank area has a background that receives input.
Check(titlebar.Background!=null&&titlebar.InputHitTest(new System.Windows.Point(titlebar.ActualWidth*0.6,titlebar.ActualHeight*0.5))!=null,"Blank titlebar surface receives mouse hits outside logo");
// Shrinks the window to 1120×720 for a compact capture, then restores 1360×900.
Width=1120;Height=720;UpdateLayout();Capture("Dashboard-Compact");Check(((FrameworkElement)Content).ActualWidth>=1100,"Compact window layout renders");
Width=1360;Height=900;UpdateLayout();
// Clearing rig forces the My Rig page to load again. The idle wait lets navigation start the
// loading task before it is awaited.
rig=null;Navigate("My Rig");await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);
if(rigLoadingTask!=null)await rigLoadingTask;
UpdateLayout();
Check(rig!=null&&new[]{"Memory modules","Attached displays","USB devices","Input devices","Network adapters","Audio devices"}.All(section=>Descendants<TextBlock>(body).Any(t=>t.Text==section)),"My Rig loads actual hardware and inline peripheral sections");
// RigText is called once for each substring and must not contain either property name.
Check(!RigText().Contains("SerialNumber")&&!RigText().Contains("PNPDeviceID"),"My Rig export excludes serial properties");
Capture("My-Rig-Actual");
var actualRig=rig;
// Replaces only the CPU section, using a record copy with new lines, so the processor art changes.
// actualRig is put back right after the capture.
rig=rig.Select(section=>section.Name!="CPU"?section:section with{Lines=new[]{"Intel(R) Core(TM) i7-12700K\nPhysical cores: 12"}}).ToArray();
Navigate("My Rig");UpdateLayout();
Check(Descendants<System.Windows.Shapes.Rectangle>(body).Any(item=>AutomationProperties.GetName(item)=="Intel processor art"),"Intel hardware displays Intel processor art");
Capture("My-Rig-Intel");rig=actualRig;Navigate("My Rig");
// A 20 ms timer counts ticks while the backend sleeps 350 ms on its worker. At least 5 ticks shows
// the dispatcher kept running; up to about 17 are possible. A tab click is also raised during the
// wait.
var pulses=0;var pulse=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(20)};pulse.Tick+=(_,_)=>pulses++;pulse.Start();
var slow=Backend<bool>("QA responsiveness check",()=>{Thread.Sleep(350);return true;});
navigation["Dashboard"].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
await slow;pulse.Stop();
Check(pulses>=5&&page=="Dashboard","Slow backend work keeps dispatcher and tab navigation responsive");
// Cancels any monitor left running and waits up to 3 s for analyzerCancel to clear before starting
// a fresh one.
analyzerCancel?.Cancel();
for(int n=0;n<30&&analyzerCancel!=null;n++)await Task.Delay(100);
// Turns monitoring on for 6 s, then turns it off only if it is still running, and waits up to 3 s
// for it to stop.
Navigate("Network Analyzer");networkTab="Real-time monitoring";Navigate(page);Click("Turn on");await Task.Delay(6000);
if(analyzerCancel!=null){Navigate(page);Click("Turn off");}
for(int n=0;n<30&&analyzerCancel!=null;n++)await Task.Delay(100);
Check(analyzerCancel==null,"Network monitor start/stop lifecycle");Capture("Network-Analyzer-Measured");
foreach(var tab in new[]{"Scanner","Ping for games","Tools","Real-time monitoring"}){Click(tab);Check(networkTab==tab&&body.Children.Count>0,"Network analyzer subtab: "+tab);}
Navigate("DNS Optimizer");
// Snapshot of each adapter's DNS configuration, keyed by adapter id. After the ranking is
// cancelled, every adapter must read back the same value.
var adapters=DnsOptimizer.Adapters().ToDictionary(a=>a.Id,a=>DnsOptimizer.Read(a.Id));
Click("Rank DNS servers");Click("Cancel DNS test");
// Polls up to 30 times at 100 ms for the cancelled benchmark to clear dnsBusy.
for(int n=0;n<30&&dnsBusy;n++)await Task.Delay(100);
Check(!dnsBusy&&adapters.All(v=>DnsOptimizer.Read(v.Key)==v.Value),"DNS benchmark Cancel never changes adapter configuration");
Navigate("Optimizer");
Check(!Descendants<TextBlock>(body).Any(t=>t.Text=="Game session & hardware profiles"||t.Text=="Connection quality"),"Optimizer relocates session and network blocks without removing modules");
Navigate("GameLoop Studio");
Check(Descendants<Button>(body).Any(b=>b.Content?.ToString()=="720p"),"Studio contains hardware profile selections");
Check(Descendants<Button>(body).Any(b=>b.Content?.ToString()?.Contains("Make your Joystick Faster",StringComparison.Ordinal)??false)&&Descendants<Button>(body).Any(b=>b.Content?.ToString()?.Contains("Restore your original settings",StringComparison.Ordinal)??false),"Studio exposes scoped joystick speed and restore actions");
Navigate("Dashboard");
Check(!Descendants<TextBlock>(body).Any(t=>t.Text=="Session controls"),"Dashboard omits session controls while retaining readings");
Check(!navigation.ContainsKey("Gaming Session"),"Redundant Gaming Session navigation is removed");
Navigate("GameLoop");
// Two passes with UpdateLayout between them. The inner expander's content only enters the visual
// tree once its parent is expanded and laid out.
foreach(var expander in Descendants<Expander>(body).Where(e=>e.Header?.ToString()=="More session controls"))expander.IsExpanded=true;
UpdateLayout();
foreach(var expander in Descendants<Expander>(body).Where(e=>e.Header?.ToString()=="Automation & recovery"))expander.IsExpanded=true;
UpdateLayout();
Check(Descendants<CheckBox>(body).Any(c=>c.Content?.ToString()=="Auto-prepare session on GameLoop launch"),"Existing session automation remains available on GameLoop page");
Check(Descendants<Button>(body).Any(b=>b.Content?.ToString()?.Contains("Launch GameLoop Normally")??false)&&!Descendants<Button>(body).Any(b=>b.Content?.ToString()=="Install Instructions"),"GameLoop retains its main launch button");
// The expected launch label depends on the detected edition. Only one of the two checks runs.
if(installedGameLoop?.Edition=="GameLoop Global")Check(!Descendants<Button>(body).Any(b=>AutomationProperties.GetName(b)=="Change launch source")&&Descendants<TextBlock>(body).Any(t=>t.Text=="●  GLOBAL APPMARKET LAUNCH"),"Global launch uses the detected AppMarket without a shortcut prompt");
else Check(Descendants<TextBlock>(body).Any(t=>t.Text=="●  TGB ANDROID ENGINE LAUNCH"),"TGB launch uses its selected installed Android engine");
Navigate("RAM Cleaner");
// Waits up to 5 s, 100 polls at 50 ms, for the app list to finish loading.
for(int n=0;n<100&&ramAppsLoading;n++)await Task.Delay(50);
UpdateLayout();
Check(Descendants<ToggleButton>(body).Any(b=>AutomationProperties.GetName(b)=="Auto Cleaner"),"RAM automation switch exists");
// With an empty or null app list, the check passes without looking for row buttons.
Check((ramApps?.Length??0)==0||Descendants<Button>(body).Any(b=>b.Content?.ToString() is "Select" or "Selected"),"RAM app rows have selection buttons");
Capture("RAM-Cleaner-Final");
// Saves the trim, allow and close lists and edits them through the first listed app. It then
// writes the saved trim and allow lists back and saves the preferences.
if(ramApps is{Length:>0}){var appPath=ramApps[0].Path;var trimBefore=sessionPreferences.TrimApps.ToArray();var allowBefore=sessionPreferences.AllowApps.ToArray();var closeBefore=sessionPreferences.CloseApps.ToArray();
SetRamSelection(appPath,true,false);Check(sessionPreferences.TrimApps.Contains(appPath)&&sessionPreferences.CloseApps.SequenceEqual(closeBefore),"RAM selection persists independently of close list");
SetRamSelection(appPath,true,true);Check(sessionPreferences.AllowApps.Contains(appPath),"Keep-open exclusion is saved");
sessionPreferences.TrimApps=trimBefore;sessionPreferences.AllowApps=allowBefore;sessionPreferences.Save();}
networkTab="Tools";Navigate("Network Analyzer");
Check(new[]{"MTR","Ping","TCP Ping","Start test"}.All(caption=>Descendants<Button>(body).Any(b=>b.Content?.ToString()==caption)||Descendants<TextBlock>(body).Any(t=>t.Text==caption)),"Network diagnostic tools retained and connected");
Capture("Network-Tools-Final");
networkTab="Real-time monitoring";Navigate("RAM Cleaner");
// gameSessionActive must still be false after the cancel.
CancelNextDialog();Click("Clean selected apps…");await pendingCancel;Check(!gameSessionActive,"RAM cleaner Cancel sends no close requests");
CancelNextDialog();Click("Configure app list");await pendingCancel;Check(!gameSessionActive,"RAM app configuration Cancel leaves processes running");
// Builds graphics bytes from a test fixture, not from a device. The value 9 has no known label, so
// the check expects the fallback text for it.
pubgBytes=FeatureTests.SaveFixture(false,new GraphicsProfile(9,4,6,4,null),true);pubgChoice=PubgGraphics.Read(pubgBytes);
Navigate("Graphics Editor");
Check(Descendants<ComboBox>(body).Count(c=>c.SelectedItem is GraphicsChoice)==4&&Descendants<TextBlock>(body).Any(t=>t.Text=="Unknown PUBG option (9)")&&Descendants<TextBlock>(body).Any(t=>t.Text=="90 FPS"),"Known PUBG FPS labels and unknown fallback appear without generic saved-value labels");
// Takes the first combo on the page as the FPS choice. Selecting value 7 must update the prepared
// choice without writing anything.
var fpsBox=Descendants<ComboBox>(body).First();fpsBox.SelectedItem=fpsBox.Items.Cast<GraphicsChoice>().First(q=>q.Value==7);
Check(pubgChoice.BattleFps==7,"Graphics control prepares a verified FPS edit");
// Navigates again to rebuild the page, then selects 6 to show that this value is still offered
// after the edit to 7.
Navigate("Graphics Editor");fpsBox=Descendants<ComboBox>(body).First();fpsBox.SelectedItem=fpsBox.Items.Cast<GraphicsChoice>().First(q=>q.Value==6);
Check(pubgChoice.BattleFps==6,"Original captured FPS stays available after a draft edit");
pubgBytes=null;pubgChoice=null;
pubgBytes=PubgGraphics.Edit(FeatureTests.SaveFixture(true,null,true),new GraphicsProfile(5,5,7,7,false));pubgChoice=PubgGraphics.Read(pubgBytes);
// The target uses a loopback address and a fixture status. The Apply button must stay disabled,
// and nothing may be written.
pubgTarget=new PubgTarget("unused","127.0.0.1:5555","fixture","unused");graphicsStatus="QA fixture only · no connected game";
Navigate("Graphics Editor");Click("Ultra HD · 120");
Check(pubgChoice.BattleQuality==6&&pubgChoice.LobbyFps==8,"Graphics preset prepares independent choices without writing");
Capture("Graphics-Editor-Fixture");
var applyGraphics=Descendants<Button>(body).First(b=>b.Content?.ToString()=="Apply to PUBG Active.sav");
Check(!applyGraphics.IsEnabled&&!graphicsBusy&&engine.Journal.Entries.Count==journal,"Graphics apply stays blocked without a live verified Android connection");
// Clears the fixture state so later pages do not show fixture data.
pubgBytes=null;pubgChoice=null;pubgTarget=null;
// Cancels the background-priority review dialog, then waits for idle so any follow-up work runs
// before the journal is checked.
Navigate("Optimizer");CancelNextDialog();ProcessAction();await pendingCancel;await Idle();
Check(engine.Journal.Entries.Count==journal,"Background-priority app review Cancel leaves journal and priorities untouched");
Navigate("GameLoop Studio");Click("720p");
// The 720p profile must set the resolution to 1280x720, keep the page in place, and add no journal
// entries.
Check(page=="GameLoop Studio"&&settings.Resolution=="1280x720"&&engine.Journal.Entries.Count==journal,"Low-end profile survives navigation and remains unapplied");
// Runs automatic FPS for about three seconds at 1536×1024 before the final dashboard capture.
Width=1536;Height=1024;profile="Custom";Navigate("Live Monitor");Click("Enable automatic FPS");await Idle();await Task.Delay(3000);await Tick();
Navigate("Dashboard");Say("Live Windows readings · no simulated telemetry");Capture("Dashboard-Final");
Width=1536;Height=1000;UpdateLayout();networkMode="Internet";
// Saves a snapshot of each listed page, with "-RC7" appended to the file name.
foreach(var name in new[]{"Optimizer","Live Monitor","RAM Cleaner","My Rig","Graphics Editor","Network Analyzer","GameLoop"}){Navigate(name);UpdateLayout();Capture(name.Replace(" ","-")+"-RC7");}
Width=1000;Height=640;UpdateLayout();Capture("Dashboard-720p-Friendly");
// At 1000×640, the Close button's top-left corner, converted to window coordinates, is used to
// check that the whole button fits inside the window.
var closeButton=Descendants<Button>(this).First(b=>AutomationProperties.GetName(b)=="Close");var corner=closeButton.TranslatePoint(new System.Windows.Point(0,0),this);
Check(corner.X>=0&&corner.X+closeButton.ActualWidth<=ActualWidth&&corner.Y+closeButton.ActualHeight<=ActualHeight,"Caption controls fit compact low-end display layout");
Width=1360;Height=900;UpdateLayout();
// Snapshot of the keyboard repeat state, compared after the finally clause has undone every
// keyboard journal entry.
var keyboardBefore=SystemTweaks.ReadKeyboard();
// Turning the switch on must give a repeat delay of 0 and a speed of 31, read back from the
// serialized value.
try{await ToggleOptimizerDirect("keyboard",true);var repeat=JsonSerializer.Deserialize<KeyboardRepeat>(SystemTweaks.ReadKeyboard().Data);
Check(repeat.Delay==0&&repeat.Speed==31,"Optimizer keyboard switch applies fastest supported Windows repeat values");
Navigate("Optimizer");Check(featureSwitches["keyboard"].IsChecked==(ModuleHasAppliedBackup("keyboard")||ModuleAlreadyConfigured("keyboard")),"Keyboard switch reflects verified owned or pre-existing active state");}
finally{var owned=engine.Journal.Entries.Where(c=>c.Module=="keyboard"&&c.Status!="restored").ToArray();if(owned.Length!=0)engine.Restore(owned);optimizerAlreadySet.Remove("keyboard");}
Check(SystemTweaks.ReadKeyboard()==keyboardBefore,"Optimizer keyboard switch restores exact original values after QA");
var keyboardOriginal=SystemTweaks.ReadKeyboard();
// Writes the fastest values directly and invalidates the cached readback, so the switch treats
// them as already set before being turned off.
try{var fastest=new ValueState(true,"KeyboardRepeat",JsonSerializer.Serialize(new KeyboardRepeat(0,31)));SystemTweaks.WriteKeyboard(fastest);InvalidateOptimizerReadback("keyboard");
// Turning off a value that was already on must give delay 1 and speed 20, and must leave an
// applied backup under "optimizer-off:keyboard".
await ToggleOptimizerDirect("keyboard",false);var off=JsonSerializer.Deserialize<KeyboardRepeat>(SystemTweaks.ReadKeyboard().Data);
Check(off.Delay==1&&off.Speed==20&&ModuleHasAppliedBackup("optimizer-off:keyboard"),"Pre-existing ON keyboard switch applies a reversible OFF value");
// Turning the switch back on must restore the exact earlier value and must leave no applied backup
// under that module.
await ToggleOptimizerDirect("keyboard",true);
Check(SystemTweaks.ReadKeyboard()==fastest&&!ModuleHasAppliedBackup("optimizer-off:keyboard"),"Switching ON restores the exact previous fastest keyboard value");}
finally{var owned=engine.Journal.Entries.Where(c=>c.Module=="optimizer-off:keyboard"&&c.Status!="restored").ToArray();if(owned.Length!=0)engine.Restore(owned);SystemTweaks.WriteKeyboard(keyboardOriginal);InvalidateOptimizerReadback("keyboard");}
// This section runs only when neither the emulator nor its launcher is running and at least one
// config target exists. Otherwise it is skipped silently.
if(!WindowsHost.EmulatorRunning&&!WindowsHost.GameLoopLauncherRunning&&GameLoopConfig.Targets().Length!=0){
settings.LoadedTarget="";
try{await ToggleOptimizerDirect("resources",true);Navigate("Optimizer");
Check(featureSwitches["resources"].IsChecked==false&&featureSwitches["resources"].IsEnabled,"CPU and RAM remain an explicit Studio tool, not a misleading binary switch");
// Reloads the settings, then calls the direct apply with no edits. The returned message must point
// to the Studio, and the module must not be marked already set.
GameLoopConfig.Load(settings,null);var message=await ApplyOptimizerDirect("resources",false);
Check(message.Contains("Choose the CPU and RAM settings in GameLoop Studio")&&!optimizerAlreadySet.Contains("resources"),"Global resources without edits do not report already configured");
// Flips the cache flag to create an unsaved edit before turning on the graphics switch. The
// finally clause undoes any journal entries and reloads the settings.
settings.Cache=!settings.Cache;
try{await ToggleOptimizerDirect("graphics",true);Navigate("Optimizer");Check(featureSwitches["graphics"].IsChecked==false&&featureSwitches["graphics"].IsEnabled,"Graphics preferences remain an explicit Studio tool");}
finally{var owned=engine.Journal.Entries.Where(c=>c.Module=="graphics"&&c.Status!="restored").ToArray();if(owned.Length!=0)engine.Restore(owned);optimizerAlreadySet.Remove("graphics");GameLoopConfig.Load(settings,null);Check(owned.All(c=>c.Status=="restored"),"Graphics QA edits restore from saved originals");}}
finally{var owned=engine.Journal.Entries.Where(c=>c.Module=="resources"&&c.Status!="restored").ToArray();if(owned.Length!=0)engine.Restore(owned);optimizerAlreadySet.Remove("resources");GameLoopConfig.Load(settings,null);}}
}catch(Exception error){result.Add("FAIL UI harness: "+error);}
// Still reached after an exception, because the catch only adds a FAIL line. The results file is
// written and busy is cleared before the window is closed.
File.WriteAllLines(System.IO.Path.Combine(folder,"results.txt"),result);busy=false;Close();
// Exits with code 1 if any recorded line starts with "FAIL ", otherwise 0.
System.Windows.Application.Current.Shutdown(result.Any(r=>r.StartsWith("FAIL "))?1:0);}
/// <summary>
/// Every element of type T below root in the visual tree, depth first. Only the visual tree is
/// walked: template parts appear once the template is applied, and content of collapsed expanders
/// does not appear.
/// </summary>
static IEnumerable<T> Descendants<T>(DependencyObject root) where T:DependencyObject
{for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++){var child=VisualTreeHelper.GetChild(root,i);if(child is T match)yield return match;foreach(var inner in Descendants<T>(child))yield return inner;}}
/// <summary>
/// Returns exactly what Descendants returns for the same root and type.
/// </summary>
static IEnumerable<T> FindVisuals<T>(DependencyObject root) where T:DependencyObject=>Descendants<T>(root);
/// <summary>
/// True when d sits inside a button. Text runs are not visuals, so their logical parent is followed.
/// </summary>
static bool HasButtonAncestor(DependencyObject d)
{for(DependencyObject? current=d;current!=null;current=current is Visual or System.Windows.Media.Media3D.Visual3D?VisualTreeHelper.GetParent(current):LogicalTreeHelper.GetParent(current))if(current is ButtonBase)return true;return false;}
}
