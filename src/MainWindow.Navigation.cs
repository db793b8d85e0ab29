/*
 * Switches the main window between named pages and provides small shared UI helpers. Navigate
 * stores the page name, rebuilds the header title with a red accent, sizes the header art, and
 * clears the body and the per-page label and chart collections. It then restyles the navigation
 * buttons, calls the matching page builder, and replays the newest sample so the new page shows
 * data at once. UpdateHeaderResponsive reads the stored page and the window width, so it must run
 * after the page is set. Confirm and ShowText open modal dialogs owned by this window.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
namespace GameloopFix;
public sealed partial class MainWindow:Window
{
 void Navigate(string name)
 {if(quitting)return;
  // "DNS Optimizer" has no page of its own: it is remembered as networkTab and shown inside
  // Network Analyzer.
  if(name=="DNS Optimizer"){networkTab=name;name="Network Analyzer";}
  // The config is reloaded only when arriving at Studio from another page, so navigating to Studio
  // again keeps unsaved edits.
  if(name=="GameLoop Studio"&&page!=name)GameLoopConfig.Load(settings,null);
  page=name;
  live.Text=PageDescription(name);
  dashboardTabs.Visibility=name=="Dashboard"?Visibility.Visible:Visibility.Collapsed;
  title.Inlines.Clear();
  // accent is the trailing word drawn in red, and the title is split with name[..^accent.Length],
  // so "Graphics Editor" becomes "Graphics " plus a red "Editor".
  var accent=name switch{"Graphics Editor"=>"Editor","GameLoop Studio"=>"Studio","Advance Optimization"=>"Optimization","Live Monitor"=>"Monitor","RAM Cleaner"=>"Cleaner","Gameloop Cleaner"=>"Cleaner",_=>null};
  // These three pages show text that differs from their name, or put the red part first.
  if(name=="GameLoop")
  {title.Inlines.Add(new Run("Game"));title.Inlines.Add(new Run("Loop"){Foreground=Brush("#FF1742")});}
  else if(name=="Gameloop Cleaner")
  {title.Inlines.Add(new Run("GameLoop "));title.Inlines.Add(new Run("Cleaner"){Foreground=Brush("#FF1742")});}
  else if(name=="Install Gameloop")
  {title.Inlines.Add(new Run("Install "){Foreground=Brush("#FF1742")});title.Inlines.Add(new Run("GameLoop"));}
  else if(accent is null)title.Text=name;
  else{title.Inlines.Add(new Run(name[..^accent.Length]));title.Inlines.Add(new Run(accent){Foreground=Brush("#FF1742")});}
  // Every journal entry whose status is anything other than "restored" counts as active.
  var activeCount=engine.Journal.Entries.Count(c=>c.Status is not "restored");
  activeBadge.Text=$"◆  {activeCount} protected changes";
  if(referenceHeader is not null)
  {
   // The heights are 138 for Studio, 132 for Dashboard and 128 elsewhere, and the negative bottom
   // margins pull the body up under the header art.
   referenceHeader.Height=name=="GameLoop Studio"?138:name=="Dashboard"?132:128;
   referenceHeader.Margin=name=="Dashboard"?new Thickness(0,0,0,8):name=="GameLoop Studio"?new Thickness(0,0,0,-54):name=="Network Analyzer"?new Thickness(0,0,0,-50):new Thickness(0,0,0,-47);
  }
  // This runs after page is assigned because the emblem and slogan sizes depend on the current
  // page.
  UpdateHeaderResponsive();
  if(referenceEmblem is not null)referenceEmblem.Visibility=name is "GameLoop Studio" or "Advance Optimization"?Visibility.Collapsed:Visibility.Visible;
  if(advancedHeaderArt is not null)advancedHeaderArt.Visibility=name=="Advance Optimization"?Visibility.Visible:Visibility.Collapsed;
  if(studioHeaderSoldier is not null)studioHeaderSoldier.Visibility=name=="GameLoop Studio"?Visibility.Visible:Visibility.Collapsed;
  // Listed pages share fixed icon keys, and any other page falls back to its navigation icon key.
  referencePageIcon.Content=Icon(name switch{"Dashboard" or "Optimizer" or "Graphics Editor" or "GameLoop Studio" or "Advance Optimization" or "Live Monitor"=>"gear","GameLoop"=>"gamepad","My Rig"=>"monitor","Network Analyzer"=>"net","RAM Cleaner"=>"chip",_=>NavigationIconKey(name)},40,"#FF1538",false);
  referencePageIcon.Visibility=name is "Gameloop Cleaner" or "Install Gameloop"?Visibility.Collapsed:Visibility.Visible;
  referencePageIcon.Margin=name switch{"GameLoop" or "Graphics Editor" or "Live Monitor" or "Network Analyzer" or "My Rig"=>new Thickness(0,1,20,0),"RAM Cleaner"=>new Thickness(0,1,2,0),_=>new Thickness(0,1,10,0)};
  body.Children.Clear();
  body.Margin=new Thickness(0);
  // Chart lines are dropped, but chartFills entries keyed by a side chart survive, so side charts
  // keep their fills across pages.
  charts.Clear();chartFills.Where(p=>!sideCharts.Any(s=>s.Item2==p.Key)).Select(p=>p.Key).ToList().ForEach(k=>chartFills.Remove(k));
  labels.Clear();dashboardLabels.Clear();dashboardBars.Clear();
  foreach(var item in navigation)
  {var selected=item.Key==name;item.Value.Background=selected?new LinearGradientBrush(Brush("#620719").Color,Brush("#B50B2B").Color,0):Brush("#00000000");item.Value.BorderBrush=Brush(selected?"#FF1936":"#00000000");item.Value.Foreground=Brush(selected?"#FFFFFF":"#BDCED9");item.Value.FontWeight=selected?FontWeights.SemiBold:FontWeights.Normal;}
  // A name with no case here leaves the body empty.
  switch(name)
  {
   case "Dashboard":Dashboard();break;
   case "Optimizer":Optimizer();break;
   case "Advance Optimization":AdvancedPage();break;
   case "GameLoop Studio":Studio();break;
   case "GameLoop":GameLoopPage();break;
   case "Live Monitor":Monitor();break;
   case "Backups & Restore":Backups();break;
   case "Activity Log":Logs();break;
   case "Gameloop Cleaner":CleanerPage();break;
   case "Install Gameloop":InstallPage();break;
   case "My Rig":MyRig();break;
   case "Network Analyzer":NetworkAnalyzer();break;
   case "RAM Cleaner":RamCleaner();break;
   case "Graphics Editor":GraphicsEditor();break;
  }
  // The page builders registered fresh labels and charts, so the last sample is replayed now
  // instead of waiting for the next one.
  if(samples.Count>0){UpdateDashboard(samples.Last());RefreshCharts(samples.Last());}
  // The slide-in is skipped before load, in lightweight mode, when system animations are off, or
  // under --ui-test.
  if(IsLoaded&&!sessionPreferences.Lightweight&&SystemParameters.ClientAreaAnimation&&!Environment.GetCommandLineArgs().Contains("--ui-test"))
  {body.BeginAnimation(OpacityProperty,new DoubleAnimation(.30,1,TimeSpan.FromMilliseconds(170)));body.RenderTransform=new TranslateTransform();((TranslateTransform)body.RenderTransform).BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(7,0,TimeSpan.FromMilliseconds(180)){EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseOut}});}
 }
 void UpdateHeaderResponsive()
 {
  // Compact means narrower than 1180; a width of 0 before layout counts as not compact.
  var compact=ActualWidth>0&&ActualWidth<1180;
  if(referenceUtility is not null)referenceUtility.Visibility=compact?Visibility.Collapsed:Visibility.Visible;
  if(compactOverlayButton is not null)compactOverlayButton.Visibility=compact?Visibility.Visible:Visibility.Collapsed;
  // For example, at width 800 the emblem is 110 square with a right margin of 180, and at 1000 the
  // margin is 220.
  if(referenceEmblem is FrameworkElement emblem)
  {var size=compact?110:page is "Dashboard"?137:155;emblem.Width=size;emblem.Height=size;emblem.Margin=compact?new Thickness(0,8,ActualWidth<850?180:220,0):new Thickness(0,page is "Dashboard"?46:27,page is "Dashboard"?580:570,0);}
  if(referenceSlogan is not null)
  {
   referenceSlogan.Margin=compact?new Thickness(0,88,25,0):new Thickness(0,88,page is "Dashboard"?100:125,0);
   // The slogan is expected to hold two TextBlocks, a main line and a smaller second line.
   if(referenceSlogan.Children.Count>1)
   {
    if(referenceSlogan.Children[0] is TextBlock first)first.FontSize=compact?(ActualWidth<850?9:11):15;
    if(referenceSlogan.Children[1] is TextBlock second)second.FontSize=compact?7:9;
   }
  }
  title.FontSize=compact?24:27;
 }
 void Dashboard() => BuildDashboard();
 /// <summary>
 /// Builds four metric boxes, each showing "—" until a sample arrives, and registers each value
 /// under its key in labels. Sparkline charts are added only on the Dashboard page.
 /// </summary>
 void MetricCards()
 {var gridRow=Row(Card("Live telemetry","Actual Windows measurements. First samples and unavailable counters show —."));
  foreach(var(key,name)in new[]{("cpu","CPU"),("ram","Memory"),("gpu","GPU usage"),("disk","Disk busy")})
  {var box=new StackPanel{Width=170,Margin=new Thickness(0,0,10,0)};
   box.Children.Add(T(name,12,"#929298"));var value=T("—",26,"#F32345");box.Children.Add(value);gridRow.Children.Add(box);
   labels.Add((key,value));
   if(page is "Dashboard")
   {var host=new Canvas{Height=40};host.Background=Brush("#0E0D11");host.ClipToBounds=true;var line=new Polyline{Stroke=Brush("#F32345"),StrokeThickness=1.5};host.Children.Add(line);box.Children.Add(host);charts.Add((key,line));}}
 }
 Window Dialog(string name){return new Window{Title=name,Owner=this,Width=760,Height=540,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brush("#111115"),Foreground=Brush("#ECECEF")};}
 /// <summary>
 /// Returns true only when Confirm is clicked; Cancel or closing the window leaves ok false.
 /// ShowDialog blocks until the dialog closes.
 /// </summary>
 bool Confirm(string name,string details)
 {var w=Dialog(name);bool ok=false;var panel=new DockPanel{Margin=new Thickness(20)};var buttons=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};
  buttons.Children.Add(B("Cancel",()=>w.Close()));buttons.Children.Add(B("Confirm",()=>{ok=true;w.Close();}));DockPanel.SetDock(buttons,Dock.Bottom);panel.Children.Add(buttons);
  panel.Children.Add(new ScrollViewer{Content=T(details,13,"#ECECEF"),VerticalScrollBarVisibility=ScrollBarVisibility.Auto});w.Content=panel;w.ShowDialog();return ok;
 }
 /// <summary>
 /// Shows text in a read-only, wrapping, scrollable box inside a modal dialog.
 /// </summary>
 void ShowText(string name,string text){var w=Dialog(name);w.Content=new TextBox{Text=text,IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(20)};w.ShowDialog();}
}
