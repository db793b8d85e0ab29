/*
 * Builds the emulator Studio page inside the window's body panel and wires every control to one
 * StudioPage instance that holds the editing logic. Before building, it reloads the configuration
 * when the loaded target is stale or no longer listed. Each control's callback goes through a
 * small set of local functions at the end of Studio(), which route to StudioPage methods such as
 * MarkEdited, ApplyNow or SaveResolution. Controls are enabled only when GameLoopConfig reports
 * their key as editable. Renderer switches mark their key and apply at once, while combo choices
 * only mark or set values until an apply or save button runs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GameloopFix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>The Studio page: GameLoop engine, display, joystick and PUBG MOBILE settings on one canvas.</summary>
        void Studio()
        {
// One StudioPage serves the whole page. All local handlers below capture it, so it must exist
// before any control is created.
var studio = new StudioPage { owner = this };
// The target list is read once and used twice: to decide whether to reload and to decide whether
// any editing controls are built.
string[] tgTargets = GameLoopConfig.Targets();
// Reloads when the settings were loaded for a different target than the one selected, or when the
// selected target is no longer among the detected ones.
if (settings.LoadedTarget != settings.Target || !tgTargets.Contains(settings.Target)) GameLoopConfig.Load(settings,null);

// Stores the parsed path geometry in the checkbox's Tag. The label in Content is left as it is.
void StudioGlyph(CheckBox control, string path) { control.Tag = Geometry.Parse(path); }

var studioPage = new StackPanel();
// The surface is attached to the body before studioPage is filled. Children added later still
// appear because the panel is held by reference.
body.Children.Add(GameLoopReferenceSurface(studioPage,new Thickness(16,6,16,12),new Thickness(0,0,0,9),true));
var studioIntro = PremiumTitle("GameLoop Studio","gear"); studioIntro.Margin=new Thickness(0,0,0,2); studioPage.Children.Add(studioIntro);
var studioNote = T("Saved GameLoop preferences appear automatically and refresh while this page is open. Unsaved edits stay in place. You can apply while Android is running; restart only the emulator to activate new settings.",11,"#AAC0CB"); studioNote.MaxWidth=620; studioNote.HorizontalAlignment=HorizontalAlignment.Left; studioNote.TextWrapping=TextWrapping.Wrap;
studioPage.Children.Add(studioNote);
// ---- Instant action row, positioned at the upper right under the title bar. ----

var tgTopApply = Accent(B("Apply Settings", () => SaveGameLoopConfig(includeResolution:false)));
// StudioPage keeps this button so it can show or hide it later as edits come and go.
studio.topApply = tgTopApply;
tgTopApply.HorizontalAlignment=HorizontalAlignment.Right; tgTopApply.Width=360; tgTopApply.Height=45; tgTopApply.FontSize=14; tgTopApply.Margin=new Thickness(0,2,0,13);
// Shown only while there are pending edits: at least one edited field or an edited model.
// Otherwise it is collapsed and takes no space.
tgTopApply.Visibility=settings.EditedFields.Count>0 || settings.ModelEdited ? Visibility.Visible : Visibility.Collapsed;
// The summary is built in studioPage now, and the returned Action lets StudioPage redraw it after
// a change.
Action tgSummaryRefreshed = StudioProfileOverview(studioPage);
studio.refreshSummary = tgSummaryRefreshed;
studioPage.Children.Add(tgTopApply);
// The installation is matched by comparing its launcher path to exe, ignoring case. If no entry
// matches, the edition banner is skipped.
var selectedGameLoop = GameLoopLauncher.DetectAll().FirstOrDefault(item=>string.Equals(item.Launcher,exe,StringComparison.OrdinalIgnoreCase));
// When no installation path matches exe, the label and grid are not added at all.
if(selectedGameLoop!=null){
    var selectedEditionLabel=T("SELECTED GAMELOOP INSTALLATION",10,"#A6BAC6"); selectedEditionLabel.Margin=new Thickness(0,1,0,3); studioPage.Children.Add(selectedEditionLabel);
    var selectedEditionGrid=new Grid{Height=28}; selectedEditionGrid.Background=Brush("#08131C");
    selectedEditionGrid.Children.Add(new Border{BorderBrush=Brush("#365160"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(4)});
    var selectedEdition=T(selectedGameLoop.Edition+"  ·  Android "+selectedGameLoop.AndroidEngineArchitecture,11,"#EAF2F6"); selectedEdition.Margin=new Thickness(11,5,0,0); selectedEditionGrid.Children.Add(selectedEdition);
    studioPage.Children.Add(selectedEditionGrid);
}
// This warning is added whenever GameLoopConfig reports a shared-key fallback, whatever else the
// page shows.
if(GameLoopConfig.SharedKeyFallback()) studioPage.Children.Add(T("This TGB/Global combination exposes a shared Tencent settings key. GameLoopFix can edit the selected key, but the emulator installations may read the same values. Verify the choice in each emulator after saving.",12,"#F5BE78"));

// Shown when the saved display name and the manufacturer/model values disagree. The device combo
// and the review button below are the repair path.
if(!GameLoopConfig.ModelSelectionIsConsistent(settings)) studioPage.Children.Add(T("Model mismatch detected: GameLoop's saved display name differs from its manufacturer/model values. Choose a Premium Model, then Review selected model to repair all three fields together.",12,"#F5BE78"));

// With no detected target, only this message is shown. None of the editing controls in the else
// branch are created, though the launch card below still is.
if(tgTargets.Length==0) studioPage.Children.Add(T("An existing GameLoop configuration was not detected. No configuration values will be invented.",13,"#F5BE78"));
else{
// Presence checks, not editability checks. A missing field only triggers the notice; whether a
// control is enabled is decided per key further down.
bool hasTgCpuMemory=GameLoopConfig.Has(settings,"VMCpuCount")&&GameLoopConfig.Has(settings,"VMMemorySizeInMB");
bool hasTgResolution=GameLoopConfig.Has(settings,"VMResWidth")&&GameLoopConfig.Has(settings,"VMResHeight");
if(!hasTgCpuMemory||!hasTgResolution) studioPage.Children.Add(T("This installed GameLoop edition has not saved every engine value yet. Choose CPU, RAM and resolution here, then Review & save. GameLoopFix creates only the fields you edit, backs up their original absent state, and reads them back. Restart only the emulator and verify its active settings after saving.",12,"#F5BE78"));
// The message depends on whether the emulator is running when the page is built. It does not
// change while the page stays open.
studioPage.Children.Add(T(WindowsHost.EmulatorRunning ? "Android is running. Apply now; the saved choices load after you restart only the emulator. AppMarket can stay open." : "Review edited settings before saving. AppMarket can stay open.",12,"#83CDB6"));

// ---- Studio controls: CPU and RAM on the left, all emulator/graphics controls
//      grouped compactly below them; resolution and device choices on the right. ----

bool narrowStudio = (ActualWidth>0?ActualWidth:Width) < 1120;
var tgGrid=new Grid{Margin=new Thickness(0,8,0,15)};
if(narrowStudio){tgGrid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});tgGrid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});}
else{tgGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});tgGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});}
studioPage.Children.Add(tgGrid);
// The inner gap is on the right side in the wide layout and on the bottom in the narrow one, so
// the two halves never double their spacing.
var left=new StackPanel{Margin=new Thickness(0,0,(narrowStudio?0:6),(narrowStudio?10:0))}; tgGrid.Children.Add(left);
var vm=new StackPanel(); var vmTitle=PremiumTitle("CPU & MEMORY","chip"); vmTitle.Margin=new Thickness(0,0,0,2); vm.Children.Add(vmTitle); vm.Children.Add(T("Configure logical processors, memory allocation and rendering behavior.",10,"#A4BAC6")); left.Children.Add(GameLoopReferenceSurface(vm,new Thickness(15,13,15,13),new Thickness(0),true)); var right=new StackPanel{Margin=new Thickness((narrowStudio?0:6),0,0,0)};
// The right half goes in row 1 when stacked and in column 1 when side by side. The left half stays
// at the default row 0 / column 0.
if(narrowStudio) Grid.SetRow(right,1); else Grid.SetColumn(right,1); tgGrid.Children.Add(right);
var display=new StackPanel(); var displayTitle=PremiumTitle("DISPLAY & DEVICE","monitor"); displayTitle.Margin=new Thickness(0,0,0,2); display.Children.Add(displayTitle); var displayText=T("Set GameLoop display resolution, DPI and device profile.",10,"#A4BAC6"); displayText.Margin=new Thickness(0,-6,0,0); display.Children.Add(displayText); right.Children.Add(GameLoopReferenceSurface(display,new Thickness(15,9,15,4),new Thickness(0,0,0,8),true));

var vmChoices=new UniformGrid{Columns=2}; vm.Children.Add(vmChoices);
bool cpuOk=GameLoopConfig.CanEditNumber(settings,"VMCpuCount");
// Offers 1 to min(64, host processors), then appends the saved count and removes duplicates, so
// the current value is always selectable. With 8 host cores and a saved 12, the list is 1…8, 12.
// The int arrives boxed in SetSetting.
Control cpu=Combo(vmChoices,"Logical processors",Enumerable.Range(1,Math.Min(64,Environment.ProcessorCount)).Append(settings.Cpu).Distinct().Cast<object>(),settings.Cpu,v=>SetSetting("VMCpuCount",(int)v)); cpu.IsEnabled=cpuOk;
bool ramOk=GameLoopConfig.CanEditNumber(settings,"VMMemorySizeInMB");
// Duplicates are removed on the raw megabyte values before wrapping. A saved 8192 therefore
// appears once, while a saved 3000 is added at the end.
Control ram=Combo(vmChoices,"RAM allocation",new[]{2048,4096,6144,8192,12288,16384}.Append(settings.Ram).Distinct().Select(m=>new RamChoice(m)).Cast<object>(),new RamChoice(settings.Ram),v=>SetSetting("VMMemorySizeInMB",((RamChoice)v).Mb)); ram.IsEnabled=ramOk;

// Dedicated WASD speed controls: only the four supported WASD values change.
var joystick=new StackPanel{};
var joystickTitle=PremiumTitle("Joystick response","gamepad"); joystickTitle.Margin=new Thickness(0,0,0,2);
joystick.Children.Add(joystickTitle);
var joystickText=T("Set the four supported WASD mappings to 120; restore returns them to 0.",10,"#94AAB6"); joystickText.LineHeight=14; joystick.Children.Add(joystickText);
var joystickButtons=new WrapPanel{Margin=new Thickness(0,4,0,0)};
var fasterJoystick=Accent(B("⚡  Make your Joystick Faster",()=>MakeJoystickFaster()));
fasterJoystick.ToolTip="Changes only the four supported WASD speed values from 0 to 120. If Android is running, the change is queued until it closes.";
fasterJoystick.Height=33; fasterJoystick.Margin=new Thickness(0,2,6,2); fasterJoystick.Padding=new Thickness(9,3,9,3);
var restoreJoystick=B("↩  Restore your original settings",()=>RestoreJoystickSettings());
restoreJoystick.ToolTip="Returns the four supported WASD speed values to 0. Other XML content is preserved."; restoreJoystick.Height=33; restoreJoystick.Margin=new Thickness(0,2,0,2); restoreJoystick.Padding=new Thickness(9,3,9,3);
joystickButtons.Children.Add(fasterJoystick); joystickButtons.Children.Add(restoreJoystick);
joystick.Children.Add(joystickButtons);

// Resolution is separated by use: a conventional desktop ratio and a curated
// iPad-style view.
bool currentIpadResolution=GameLoopConfig.IsIpadResolution(settings.Resolution);
// The current resolution goes into exactly one list: the normal list when it is not an iPad
// resolution, otherwise the iPad list below.
var normalResolutions=GameLoopConfig.NormalResolutions.Concat(currentIpadResolution?Array.Empty<string>():new[]{settings.Resolution}).Distinct().Select(r=>new ResolutionChoice(r,null)).ToArray();
// iPad choices carry a usage label from IpadResolutionUse. Normal choices above carry null.
var ipadResolutions=GameLoopConfig.IpadResolutions.Concat(currentIpadResolution?new[]{settings.Resolution}:Array.Empty<string>()).Distinct().Select(r=>new ResolutionChoice(r,GameLoopConfig.IpadResolutionUse(r))).ToArray();
var resRow=Row(display);
bool canResolution=GameLoopConfig.CanEditNumber(settings,"VMResWidth")&&GameLoopConfig.CanEditNumber(settings,"VMResHeight");
// Only the combo whose list contains the current resolution gets a selection. The other starts
// with FirstOrDefault's null. Both combos write the same settings.Resolution, so the last pick
// wins.
var normalResolution=Combo(resRow,"Normal Resolutions",normalResolutions.Cast<object>(),normalResolutions.FirstOrDefault(c=>c.Value==settings.Resolution),r=>{var c=(ResolutionChoice)r; settings.Resolution=c.Value;});
normalResolution.IsEnabled=canResolution; normalResolution.MinWidth=160;
var ipadResolution=Combo(resRow,"iPad View Resolutions",ipadResolutions.Cast<object>(),ipadResolutions.FirstOrDefault(c=>c.Value==settings.Resolution),r=>{var c=(ResolutionChoice)r; settings.Resolution=c.Value;});
// Both resolution combos need width and height to be editable, because a resolution always changes
// both fields.
ipadResolution.IsEnabled=canResolution; ipadResolution.MinWidth=215; ipadResolution.MaxDropDownHeight=420;
bool canDpi=GameLoopConfig.CanEditNumber(settings,"VMDPI");
// Same pattern as CPU: fixed densities plus the saved value, duplicates removed. The callback
// writes settings.Dpi directly.
var dpi=Combo(resRow,"Render DPI",new[]{160,240,320,400,480}.Append(settings.Dpi).Distinct().Cast<object>(),settings.Dpi,v=>settings.Dpi=(int)v); dpi.IsEnabled=canDpi; dpi.MinWidth=115;

// Appending the saved device keeps an unlisted current profile selectable and selected.
var devices=Engine.Devices.Append(settings.Device).Distinct().ToArray();
var model=new Grid{Height=33,Margin=new Thickness(0,3,0,3)};
model.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(122)});
model.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
var deviceLabel=T("Premium models",11,"#A8BDC8"); deviceLabel.Margin=new Thickness(0); deviceLabel.VerticalAlignment=VerticalAlignment.Center; model.Children.Add(deviceLabel);
var device=new ComboBox{ItemsSource=devices.Cast<object>().ToArray(),SelectedItem=settings.Device,Width=342,MinWidth=0,MinHeight=32,Margin=new Thickness(0),HorizontalAlignment=HorizontalAlignment.Left};
// A device change touches three text fields, so the combo is enabled only when all three are
// editable.
device.SelectionChanged+=UpdateDeviceChoice; device.IsEnabled=new[]{"VMDeviceManufacturer","VMDeviceModel","VMPhoneDevice"}.All(k=>GameLoopConfig.CanEditText(settings,k));
Grid.SetColumn(device,1); model.Children.Add(device); display.Children.Add(model);
var deviceNote=T("Custom Android identity profiles · Uses the names and model IDs supplied by Jordan Pike. Compatibility varies by game; these profiles do not guarantee FPS unlocks or improved hit registration. Restart only the emulator after saving.",11,"#929298"); deviceNote.Margin=new Thickness(0); display.Children.Add(deviceNote);

var pubgTuning=new StackPanel();
var pubgTitle=PremiumTitle("PUBG MOBILE game settings","gamepad"); pubgTitle.Margin=new Thickness(0,0,0,2);
pubgTuning.Children.Add(pubgTitle);
var pubgRow=Row(pubgTuning);
var pubgDefinitions=new[]{new GameSettingChoice(0,"SD 720P"),new GameSettingChoice(1,"HD 1080P"),new GameSettingChoice(2,"FHD 2K")};
// An installed value outside 0–2 is put first with a keep-unchanged label. For example, a saved 3
// yields "Installed value (3) · keep unchanged" followed by the three standard choices, and it is
// the one preselected.
if(!pubgDefinitions.Any(c=>c.Value==settings.GameDefinition)) pubgDefinitions=new[]{new GameSettingChoice(settings.GameDefinition,"Installed value ("+settings.GameDefinition+") · keep unchanged")}.Concat(pubgDefinitions).ToArray();
// The key name passed here decides which settings property SetGameSetting writes.
var pubgDefinition=Combo(pubgRow,"Game Definition",pubgDefinitions.Cast<object>(),pubgDefinitions.FirstOrDefault(c=>c.Value==settings.GameDefinition),v=>SetGameSetting("com.tencent.ig_ContentScale",((GameSettingChoice)v).Value));
pubgDefinition.IsEnabled=GameLoopConfig.CanEditNumber(settings,"com.tencent.ig_ContentScale");
var pubgGraphicsDefinitions=new[]{new GameSettingChoice(-1,"Automatic"),new GameSettingChoice(0,"Smooth"),new GameSettingChoice(1,"Balanced"),new GameSettingChoice(2,"HD")};
// Same rule as the definition list, over the range −1 to 2 with Automatic at −1.
if(!pubgGraphicsDefinitions.Any(c=>c.Value==settings.GameGraphicsQuality)) pubgGraphicsDefinitions=new[]{new GameSettingChoice(settings.GameGraphicsQuality,"Installed value ("+settings.GameGraphicsQuality+") · keep unchanged")}.Concat(pubgGraphicsDefinitions).ToArray();
var pubgGraphics=Combo(pubgRow,"Graphics Quality",pubgGraphicsDefinitions.Cast<object>(),pubgGraphicsDefinitions.FirstOrDefault(c=>c.Value==settings.GameGraphicsQuality),v=>SetGameSetting("com.tencent.ig_RenderQuality",((GameSettingChoice)v).Value));
pubgGraphics.IsEnabled=GameLoopConfig.CanEditNumber(settings,"com.tencent.ig_RenderQuality");
var pubgText=T("Only edited PUBG preferences are saved. Reopen GameLoop Game settings to verify them.",10,"#94AAB6"); pubgText.Margin=new Thickness(0); pubgTuning.Children.Add(pubgText);
var pubgSurface=new Grid{ClipToBounds=true};
// The picture is added first so it sits beneath the controls. It does not take clicks, and the
// clipping grid hides what its negative margins push past the card edge.
pubgSurface.Children.Add(new System.Windows.Controls.Image{Source=new BitmapImage(new Uri("pack://application:,,,/Assets/Studio-soldier-v1.png")),Width=265,Height=155,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,-22,-20,0),Opacity=.42,IsHitTestVisible=false});
pubgSurface.Children.Add(pubgTuning); right.Children.Add(GameLoopReferenceSurface(pubgSurface,new Thickness(15,4,15,4),new Thickness(0,0,0,5),true));


var directX=new CheckBox{Content="DirectX+ rendering preference",IsChecked=settings.DirectX}; directX.IsEnabled=GameLoopConfig.CanEditFlag(settings,"ForceDirectX");
// The order on each click is: store the new state in settings, mark the key through SetSetting
// (which reaches the default branch), mark it again through Mark, then ApplyNow. So a toggle is
// applied immediately.
directX.Click+=(_,__)=>{settings.DirectX=(bool)directX.IsChecked; SetSetting("ForceDirectX",settings.DirectX); Mark("ForceDirectX",(bool)directX.IsChecked?"1":"0");SaveGameLoopConfig(includeResolution:false);};directX.Style=(Style)FindResource("PremiumCheckSwitch");
directX.Margin=new Thickness(0,5,0,1); StudioGlyph(directX,"M1 5L8 1L15 5V13L8 17L1 13Z M1 5L8 9L15 5 M8 9V17"); vm.Children.Add(directX);
var cache=new CheckBox{Content="Render cache",IsChecked=settings.Cache}; cache.IsEnabled=GameLoopConfig.CanEditFlag(settings,"LocalShaderCacheEnabled");
cache.Click+=(_,__)=>{settings.Cache=(bool)cache.IsChecked; SetSetting("LocalShaderCacheEnabled",settings.Cache); Mark("LocalShaderCacheEnabled",(bool)cache.IsChecked?"1":"0");SaveGameLoopConfig(includeResolution:false);};cache.Style=(Style)FindResource("PremiumCheckSwitch");
cache.Margin=new Thickness(0,1,0,1); StudioGlyph(cache,"M1 5L8 1L15 5L8 9Z M1 9L8 13L15 9 M1 13L8 17L15 13"); vm.Children.Add(cache);
var shader=new CheckBox{Content="Enforce global render cache",IsChecked=settings.ShaderCache}; shader.IsEnabled=GameLoopConfig.CanEditFlag(settings,"ShaderCacheEnabled");
shader.Click+=(_,__)=>{settings.ShaderCache=(bool)shader.IsChecked; SetSetting("ShaderCacheEnabled",settings.ShaderCache); Mark("ShaderCacheEnabled",(bool)shader.IsChecked?"1":"0");SaveGameLoopConfig(includeResolution:false);};shader.Style=(Style)FindResource("PremiumCheckSwitch");
shader.Margin=new Thickness(0,1,0,1); StudioGlyph(shader,"M1 5L8 1L15 5L8 9Z M1 9L8 13L15 9 M1 13L8 17L15 13"); vm.Children.Add(shader);
// SwitchCheck passes the bool to SetSetting, which routes GraphicsCardEnabled to
// OnDedicatedGpuChanged. Unlike the renderer switches above, nothing here calls ApplyNow.
var dedicated=SwitchCheck("Prioritize dedicated GPU",settings.DedicatedGpu,v=>SetSetting("GraphicsCardEnabled",v)); dedicated.IsEnabled=GameLoopConfig.CanEditFlag(settings,"GraphicsCardEnabled");dedicated.Margin=new Thickness(0,1,0,1);
StudioGlyph(dedicated,"M1 2H15V15H1Z M4 5H7V8H4Z M10 5H13 M10 8H13 M4 11H13"); vm.Children.Add(dedicated);
var vsync=new CheckBox{Content="Vertical sync",IsChecked=settings.VSync}; vsync.IsEnabled=GameLoopConfig.CanEditFlag(settings,"VSyncEnabled");
vsync.Click+=(_,__)=>{settings.VSync=(bool)vsync.IsChecked; SetSetting("VSyncEnabled",settings.VSync); Mark("VSyncEnabled",(bool)vsync.IsChecked?"1":"0");SaveGameLoopConfig(includeResolution:false);};vsync.Style=(Style)FindResource("PremiumCheckSwitch");
vsync.Margin=new Thickness(0,1,0,1); StudioGlyph(vsync,"M14 6A6 6 0 1 0 13 12 M14 2V6H10 M8 4V9L11 11"); vm.Children.Add(vsync);
var gles=new CheckBox{Content="OpenGL ES 3 support",IsChecked=settings.Gles3}; gles.IsEnabled=GameLoopConfig.CanEditFlag(settings,"EnableGLESv3");
gles.Click+=(_,__)=>{settings.Gles3=(bool)gles.IsChecked; SetSetting("EnableGLESv3",settings.Gles3); Mark("EnableGLESv3",(bool)gles.IsChecked?"1":"0");SaveGameLoopConfig(includeResolution:false);};gles.Style=(Style)FindResource("PremiumCheckSwitch");
gles.Margin=new Thickness(0,1,0,1); StudioGlyph(gles,"M8 1A7 7 0 1 0 8 15A7 7 0 1 0 8 1 M8 4V12 M4 8H12"); vm.Children.Add(gles);
var optimized=new CheckBox{Content="Render optimization",IsChecked=settings.RenderOptimization}; optimized.IsEnabled=GameLoopConfig.CanEditFlag(settings,"RenderOptimizeEnabled");
optimized.Click+=(_,__)=>{settings.RenderOptimization=(bool)optimized.IsChecked; SetSetting("RenderOptimizeEnabled",settings.RenderOptimization); Mark("RenderOptimizeEnabled",(bool)optimized.IsChecked?"1":"0");SaveGameLoopConfig(includeResolution:false);};optimized.Style=(Style)FindResource("PremiumCheckSwitch");
optimized.Margin=new Thickness(0,1,0,1); StudioGlyph(optimized,"M8 1A7 7 0 1 0 8 15A7 7 0 1 0 8 1 M8 4V12 M4 8H12"); vm.Children.Add(optimized);
// The switch value is passed as it is to the AdbDisable key, and SetSetting hands it to
// OnAdbChanged.
var adb=SwitchCheck("ADB debugging",settings.AdbDebug,v=>SetSetting("AdbDisable",v)); adb.IsEnabled=GameLoopConfig.CanEditFlag(settings,"AdbDisable"); adb.ToolTip="Required for Graphics Editor and Android readback. Save it now; restart only the Android emulator if this session does not connect.";adb.Margin=new Thickness(0,1,0,1);
StudioGlyph(adb,"M6 1H10L11 3L14 4L15 7L14 10L11 11L10 15H6L5 11L2 10L1 7L2 4L5 3Z M8 5A3 3 0 1 0 8 11A3 3 0 1 0 8 5"); vm.Children.Add(adb);
var root=SwitchCheck("Android root access",settings.RootAccess,v=>SetSetting("RootEnabled",v)); root.IsEnabled=GameLoopConfig.CanEditFlag(settings,"RootEnabled");root.Margin=new Thickness(0,1,0,1);
StudioGlyph(root,"M2 1H14V15H2Z M5 4H11 M5 8H11 M5 12H11"); vm.Children.Add(root);
// The anti-aliasing combo is added only when FxaaQuality is editable and the saved value is 0, 1
// or 2. For any other value the row is left out entirely. The choice is written to
// settings.AntiAliasing.
if(GameLoopConfig.CanEditNumber(settings,"FxaaQuality") && Enumerable.Range(0,3).Contains(settings.AntiAliasing))
    Combo(pubgTuning,"Anti-aliasing",
      new object[]{ new AliasingChoice(0,"Off"),
                    new AliasingChoice(1,"Balanced"),
                    new AliasingChoice(2,"Ultra") },
      new AliasingChoice(settings.AntiAliasing,settings.AntiAliasing switch{1=>"Balanced",2=>"Ultra",_=>"Off"}),
      v=>settings.AntiAliasing=((AliasingChoice)v).Value);
// Added last to the left column, so the joystick card sits below the CPU and memory card with its
// switches.
left.Children.Add(GameLoopReferenceSurface(joystick,new Thickness(15,11,15,11),new Thickness(0,8,0,0),true));
var row=Row(studioPage);
// Uses the same width-and-height rule as the resolution combos. It saves through SaveResolution
// rather than ApplyNow.
var saveRes=B("Save resolution only",()=>SaveGameLoopConfig(includeResolution:true)); saveRes.IsEnabled=GameLoopConfig.CanEditNumber(settings,"VMResWidth")&&GameLoopConfig.CanEditNumber(settings,"VMResHeight"); row.Children.Add(saveRes);
// Goes through the same ApplyNow path as the top Apply button. It is gated like the device combo.
var apply=B("Review selected model…",()=>SaveGameLoopConfig(includeResolution:false)); apply.IsEnabled=new[]{"VMDeviceManufacturer","VMDeviceModel","VMPhoneDevice"}.All(k=>GameLoopConfig.CanEditText(settings,k)); row.Children.Add(apply);
// The named arguments are accepted but not used by the local function, which always calls
// Recommend.
row.Children.Add(B("Load conservative recommendation",()=>ApplyRecommendedVm(applyNow:false,quietMissing:false)));
row.Children.Add(B("Reload installed values",()=>LoadGameLoopConfig()));
row.Children.Add(B("Verify running emulator",()=>VerifyGameLoopLiveState()));
}

// ---- Launch and maintenance. ----
var gameLoop=new Func<bool>(()=>{
    bool global=false;
    try{
        if(this.installedGameLoop==null)
            this.installedGameLoop=GameLoopLauncher.Detect();
        var detected=this.installedGameLoop;
        // Only the exact edition string counts as global. A null detection throws on .Edition, is
        // caught, and leaves false.
        global=detected.Edition=="GameLoop Global";
    }catch{}
    return global;
})();

var target=Card("Launch & maintenance",null);
// Global installs show a fixed label. Otherwise the card shows the executable path, or a
// not-detected note when exe is empty.
target.Children.Add(T(gameLoop?"Detected Global Android emulator":(string.IsNullOrEmpty(exe)?"Executable not detected":exe),12,"#929298"));
// Manual AppMarket selection is offered only when the global edition was not detected.
var path=Row(target); if(!gameLoop)path.Children.Add(B("Select AppMarket.exe",()=>SelectExecutable())); path.Children.Add(B("Launch / focus",()=>LaunchGameLoop()));
path.Children.Add(B("Restart safely",()=>Restart()));
var maintain=Row(target); maintain.Children.Add(B("Review shader quarantine",()=>RestoreSupersededShader()));
maintain.Children.Add(B("Create GameLoop shortcut",()=>CreateGameLoopShortcut()));
maintain.Children.Add(B("Remove owned shortcut",()=>RemoveGameLoopShortcut()));

// ---- The page's handlers: local functions over the one StudioPage, declared here at the top
//      level so the launch card can use them as well as the editing controls. ----
// Local functions cannot be overloaded, so the value arrives boxed.
void SetSetting(string name, object value)
{
    // Keys with a dedicated StudioPage handler get typed values unboxed here. A value of the wrong
    // type for its key throws an InvalidCastException.
    switch (name)
    {
        case "VMCpuCount": studio.OnCpuChanged(value); break;
        // The boxed int is unboxed and wrapped, so the handler receives a RamChoice rather than a
        // raw number.
        case "VMMemorySizeInMB": studio.OnRamChanged(new RamChoice((int)value)); break;
        case "GraphicsCardEnabled": studio.OnDedicatedGpuChanged((bool)value); break;
        case "AdbDisable": studio.OnAdbChanged((bool)value); break;
        case "RootEnabled": studio.OnRootChanged((bool)value); break;
        // The renderer switches' click handlers have already set their property.
        default: studio.MarkEdited(name); break;
    }
}
void SetGameSetting(string name, int value)
{
    // Any key other than ContentScale is treated as graphics quality.
    if (name == "com.tencent.ig_ContentScale") settings.GameDefinition = value; else settings.GameGraphicsQuality = value;
    studio.MarkEdited(name);
}
// The value is ignored; only the key name is marked.
void Mark(string name, string value) => studio.MarkEdited(name);
// A new GraphicsOptionsScope is built for each selection change, bound to the combo that raised it
// and to the shared StudioPage.
void UpdateDeviceChoice(object sender, SelectionChangedEventArgs e) => new GraphicsOptionsScope { device = (ComboBox)sender, page = studio }.DeviceChanged(sender, e);
// includeResolution picks between the two save paths: true saves only the resolution, false
// applies the pending edits.
void SaveGameLoopConfig(bool includeResolution) { if (includeResolution) studio.SaveResolution(); else studio.ApplyNow(); }
void MakeJoystickFaster() => studio.ApplyJoystickSpeed();
void RestoreJoystickSettings() => studio.RestoreJoystickSpeed();
// Both parameters are ignored. Every caller gets the same Recommend call.
void ApplyRecommendedVm(bool applyNow = false, bool quietMissing = false) => studio.Recommend();
// Reload is the only route that replaces unsaved edits with installed values.
void LoadGameLoopConfig() => studio.Reload();
void VerifyGameLoopLiveState() => studio.VerifyRuntime();
// Reached only from the launch card's select button, which exists only for non-global installs.
void SelectExecutable() => studio.ChooseAppMarket();
// The button labelled as a shader quarantine review calls InstallShaders.
void RestoreSupersededShader() => studio.InstallShaders();
void CreateGameLoopShortcut() => studio.CreateShortcut();
void RemoveGameLoopShortcut() => studio.RemoveShortcut();
}

    }
}
