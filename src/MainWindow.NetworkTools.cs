/*
 * Builds the network-test part of the window: a toolbar for MTR, Ping or TCP Ping, a status panel,
 * a log or graph of results, export and copy actions, plus the DNS restore command and helpers for
 * reference-art brushes and caution text. The page holds no live state of its own. Every control
 * writes window fields (toolMode, toolHost, toolCount, toolPort, toolGraph, toolOutput,
 * toolStatus, toolCancel, toolCompletedIdentity) and calls Navigate(page) to rebuild from them.
 * RunNetworkTool sets toolCancel while a test runs, which switches which of Start and Cancel is
 * enabled. It then stores the runner's output and status, which the status rows and DrawToolGraph
 * parse back out of text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Automatic mode goes through the review-plan flow with a DNS change whose target state is
    /// automatic DNS with no servers. Otherwise it replays the adapter's journaled DNS originals.
    /// </summary>
    private async void RestoreDns(bool automatic)
    {
        try
        {
            // Throws when no adapter is usable, so the catch reports it through Fail.
            AdapterChoice adapter = DnsOptimizer.RequireAdapter(dnsAdapter);
            if (automatic)
            {
                await ReviewPlan("Automatic DNS on " + adapter.Name, new List<Change> {
                    new(){Module="dns",Kind="dns",Target=adapter.Id,Name="IPv4 name resolution",After=new ValueState(true,"DnsConfig",JsonSerializer.Serialize(new DnsConfig(true,Array.Empty<string>())))}});
            }
            else
            {
                // Only unrestored DNS entries for this adapter's Id qualify, so a restored
                // original is not applied twice.
                Change[] entries = engine.Journal.Entries.Where(e => e.Kind=="dns" && e.Target==adapter.Id && e.Status!="restored").ToArray();
                if (entries.Length==0) { Say("No saved DNS original for this adapter."); return; }
                if (Confirm("Restore adapter DNS",adapter.Name+"\nRestore the saved automatic/static IPv4 DNS configuration?")) Say(await Backend("Restoring original adapter DNS…",()=>engine.Restore(entries)));
            }
            // Reached after either branch unless the no-entries return fired. The page is rebuilt
            // only when Network Analyzer is showing.
            dnsCurrent.Remove(adapter.Id);
            if(page=="Network Analyzer")Navigate(page);
        } catch (Exception ex) { Fail(ex); }
    }
    /// <summary>
    /// Rebuilds the whole tools page from the tool fields. Each handler changes a field and calls
    /// Navigate(page) rather than editing controls in place.
    /// </summary>
    private void NetworkTools()
    {
        StackPanel card = PremiumCard("Network tools",null,"net");
        Grid toolbar=NetworkToolbar(card);toolbar.Margin=new Thickness(0);
        var toolActions=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};toolbar.Children.Add(toolActions);
        var toolLabel=T("Choose your test",14,"#ECECEF");toolLabel.FontWeight=FontWeights.SemiBold;toolLabel.VerticalAlignment=VerticalAlignment.Center;toolLabel.Margin=new Thickness(0,0,15,0);toolActions.Children.Add(toolLabel);
        foreach(string mode in new[]{"MTR","Ping","TCP Ping"})
        {
            // Highlights the mode matching toolMode. Clicking one switches the mode and rebuilds,
            // which adds or removes the port box.
            var b=B(mode,()=>{toolMode=mode;Navigate(page);});b.Margin=new Thickness(0,0,8,0);if(mode==toolMode)Accent(b);toolActions.Children.Add(b);
        }
        StackPanel fields=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center};
        Grid.SetColumn(fields,1);toolbar.Children.Add(fields);
        toolbar.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        toolbar.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        // Below 1180 pixels of toolbar width the fields get a 92-pixel top margin, so they sit
        // under the mode buttons instead of beside them.
        toolbar.SizeChanged+=(_,_)=>{if(fields!=null)fields.Margin=new Thickness(0,toolbar.Children.Contains(fields)&&toolbar.ActualWidth<1180?92:0,0,0);};
        TextBox hostBox=new TextBox{Text=toolHost,Width=190,Height=40,VerticalAlignment=VerticalAlignment.Center,ToolTip="Host IP or name",Margin=new Thickness(0,0,8,0),VerticalContentAlignment=VerticalAlignment.Center};
        TextBox host=hostBox;
        // Stores the trimmed host on every keystroke, so the text survives the rebuilds that
        // Navigate causes.
        host.TextChanged+=(_,_)=>toolHost=host.Text.Trim();fields.Children.Add(host);
        // Items are boxed ints, so a toolCount outside 4, 8 or 16 leaves nothing selected. The
        // handler parses the item's text back to an int.
        var c=new ComboBox{ItemsSource=new object[]{4,8,16},SelectedItem=toolCount,Width=75,MinWidth=75,Height=40,VerticalAlignment=VerticalAlignment.Center,ToolTip="Probe count",Margin=new Thickness(0,0,8,0)};ComboBox count=c;
        count.SelectionChanged+=(_,_)=>{if(int.TryParse(count.SelectedItem?.ToString(),out int n))toolCount=n;};fields.Children.Add(count);
        // The port picker exists only in TCP Ping mode. In other modes toolPort keeps its last
        // value and is still passed to the runner.
        if(toolMode=="TCP Ping")
        {
            var p=new ComboBox{ItemsSource=new object[]{80,443,8080},SelectedItem=toolPort,Width=85,MinWidth=85,Height=40,VerticalAlignment=VerticalAlignment.Center,ToolTip="TCP port",Margin=new Thickness(0,0,8,0)};ComboBox port=p;
            port.SelectionChanged+=(_,_)=>{if(int.TryParse(port.SelectedItem?.ToString(),out int n))toolPort=n;};fields.Children.Add(port);
        }
        // Start and Cancel are enabled from toolCancel at build time. RunNetworkTool rebuilds the
        // page when a test starts and ends, so they flip.
        Button start=B("Start test",RunNetworkTool);Accent(start);start.Height=40;start.VerticalAlignment=VerticalAlignment.Center;start.Margin=new Thickness(0,0,8,0);start.IsEnabled=toolCancel==null;fields.Children.Add(start);
        Button stop=B("Cancel test",()=>toolCancel?.Cancel());stop.Height=40;stop.VerticalAlignment=VerticalAlignment.Center;stop.Margin=new Thickness(0);stop.IsEnabled=toolCancel!=null;fields.Children.Add(stop);

        var primary=Row(PremiumCard("Primary connection",null,"net"));
        AdapterChoice[] adapters=DnsOptimizer.Adapters();
        var adapterName=T(adapters.FirstOrDefault()?.Name??"No active adapter",13,"#ECECEF");adapterName.FontWeight=FontWeights.SemiBold;adapterName.Margin=new Thickness(0,3,15,7);primary.Children.Add(adapterName);
        primary.Children.Add(Chip(adapters.Length==0?"Unavailable":"Detected network",false));
        var detail=T(string.Join(" · ",adapters.Select(a=>a.ToString())),11,"#91A3AF");detail.Margin=new Thickness(12,4,0,0);primary.Children.Add(detail);
        var split=new Grid{Margin=new Thickness(0,0,0,15)};split.ColumnDefinitions.Add(new(){Width=new GridLength(280)});split.ColumnDefinitions.Add(new(){Width=new GridLength(18)});split.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});body.Children.Add(split);
        var status=new StackPanel();var heading=T(toolMode+" status",15,"#ECECEF");heading.FontWeight=FontWeights.SemiBold;heading.Margin=new Thickness(0,0,0,15);status.Children.Add(heading);
        // A status starting with "Replies " counts as a measured result. Otherwise the pill shows
        // only the first line of toolStatus, such as "Ready" or an error.
        bool good=toolStatus.StartsWith("Replies ");var pill=T(toolCancel!=null?"●  Measuring…":good?"●  Measured diagnostic results":toolStatus.Split('\n')[0],12,good?"#7CE9BD":"#ACBDC8");pill.FontWeight=FontWeights.SemiBold;pill.TextAlignment=TextAlignment.Center;pill.Margin=new Thickness(0);status.Children.Add(new Border{Background=Brush(good?"#123029":"#13212A"),BorderBrush=Brush(good?"#225544":"#34464E"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(20),Padding=new Thickness(10),Child=pill,Margin=new Thickness(0,0,0,5)});
        // A status line's value after its prefix, else "—" (NetworkToolScope.StatusValue).
        string Value(string prefix)=>new NetworkToolScope{window=this}.StatusValue(prefix);
        // The "Replies " value is read as received/sent: "7/8" gives received 7, sent 8, shown as
        // "8 / 7" with 1 missing. Any other shape gives "—" in both rows.
        string summary=Value("Replies ");int missing=0;string[] counts=summary.Split('/');bool parsedCounts=counts.Length==2&&int.TryParse(counts[0],out int received)&&int.TryParse(counts[1],out int cap);
        // The TryParse checks above already succeeded, so these Parse calls cannot throw.
        if(parsedCounts)missing=int.Parse(counts[1])-int.Parse(counts[0]);
        NetValueRow(status,"Sent / received",parsedCounts?counts[1]+" / "+counts[0]:"—",true,10);
        NetValueRow(status,"No reply",parsedCounts?missing.ToString():"—",true,10);
        NetValueRow(status,"Failure",Value("No reply / failure "),true,10);
        NetValueRow(status,"Average",Value("Average "),true,10);
        NetValueRow(status,"Lowest",Value("Lowest "),true,10);
        NetValueRow(status,"Highest",Value("Highest "),true,10);
        if(toolCompletedIdentity.Length>0)status.Children.Add(T("Last result: "+toolCompletedIdentity,10,"#8096A3"));
        status.Children.Add(T("Timeouts can mean filtering. TCP measures connect time; intermediate hop loss does not prove forwarded traffic loss.",10,"#8096A3"));
        split.Children.Add(PremiumSurface(status,19,new Thickness(0)));

        StackPanel right=new StackPanel();var rHeader=NetworkToolbar(right);var results=T("Results",15,"#ECECEF");results.FontWeight=FontWeights.SemiBold;rHeader.Children.Add(results);
        var viewButtons=new StackPanel{Orientation=Orientation.Horizontal};Grid.SetColumn(viewButtons,1);rHeader.Children.Add(viewButtons);
        foreach(string view in new[]{"Log","Graph"}){var b=B(view,()=>{toolGraph=view=="Graph";Navigate(page);});b.Margin=new Thickness(0,0,0,0);b.Padding=new Thickness(11,7,11,7);if(toolGraph==(view=="Graph"))Accent(b);viewButtons.Children.Add(b);}
        // The graph reads the canvas width, so it is redrawn on every size change, including the
        // first layout pass.
        if(toolGraph)
        {var canvas=new Canvas{Height=285,ClipToBounds=true};canvas.SizeChanged+=(_,_)=>DrawToolGraph(canvas);right.Children.Add(canvas);right.Children.Add(T("Only measured replies are plotted. Missing replies leave gaps.",10,"#8096A3"));}
        else{var log=T(toolOutput,12,"#ACBDC8");log.FontFamily=new FontFamily("Consolas");log.LineHeight=22;log.Margin=new Thickness(0,12,0,10);right.Children.Add(new ScrollViewer{Content=log,MaxHeight=360,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});}
        var tr=PremiumSurface(right,19,new Thickness(0));Grid.SetColumn(tr,2);split.Children.Add(tr);

        var RowB=Row(PremiumCard("Connection tools",null,"net"));
        RowB.Children.Add(B("Export test results",ExportNetworkTool));
        RowB.Children.Add(B("Export probe log",ExportNetwork));
        // Literal backtick-r-backtick-n sequences, in the heading joiner and anywhere in
        // toolOutput, become CRLF; any remaining backtick-r becomes CR.
        RowB.Children.Add(B("Copy test results",()=>Clipboard.SetText((BuildReport()+"\r\nNetwork test`r`n"+toolOutput).Replace("`r`n","\r\n").Replace("`r","\r"))));
        RowB.Children.Add(B("Open Windows network settings",()=>Process.Start(new ProcessStartInfo("ms-settings:network-status"){UseShellExecute=true})));
        // Resets the stored output, status, view and last-result label, then rebuilds the page.
        RowB.Children.Add(B("Clear measured history",()=>{toolOutput="No saved measurements. Run a test to append new results.";toolStatus="Ready";toolGraph=false;toolCompletedIdentity="";Navigate(page);}));
        RowB.Children.Add(B("DNS Optimizer",()=>{page="DNS Optimizer";Navigate(page);}));
        NetworkDiagnosticsSurface();
    }
    /// <summary>
    /// Heading of the copied test results; the caller appends the test log.
    /// </summary>
    private string BuildReport()=>string.Join("\r\n","GameloopFix network test",DateTime.Now.ToString("F"),toolCompletedIdentity,toolStatus);
    /// <summary>
    /// The tool log writes times with "F1" in the current culture, so they are read back the same way.
    /// </summary>
    private static bool vp(string text,out double value)=>double.TryParse(text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out value);
    /// <summary>The window that the Tools closure classes act on.</summary>
    private sealed partial class NetworkToolScope{public MainWindow window;}
    /// <summary>
    /// Writes only the raw tool log, without the BuildReport heading that Copy test results adds.
    /// Nothing is written if the dialog is dismissed.
    /// </summary>
    private void ExportNetworkTool(){var d=new SaveFileDialog{FileName="GameloopFix-network-test.txt",Filter="Text|*.txt"};if(d.ShowDialog(this)==true)File.WriteAllText(d.FileName,toolOutput);}
    /// <summary>
    /// Turns toolOutput back into points. "N: 12.3 ms" ping lines and "Hop N … avg X ms" lines give
    /// values. Other lines starting "N: " or "Hop N" give null gaps, and all remaining lines are
    /// ignored.
    /// </summary>
    private void DrawToolGraph(Canvas canvas)
    {
        canvas.Children.Clear();string[] lines=toolOutput.Split('\n');List<double?> values=new();
        foreach(string line in lines)
        {
            // The number pattern accepts both '.' and ',' because vp parses with the current
            // culture's decimal separator.
            var ping=System.Text.RegularExpressions.Regex.Match(line,@"^\d+: (?<ms>[0-9.,]+) ms");
            if(ping.Success&&vp(ping.Groups["ms"].Value,out double value))values.Add(value);
            else if(System.Text.RegularExpressions.Regex.IsMatch(line,@"^\d+: "))values.Add(null);
            else{var hop=System.Text.RegularExpressions.Regex.Match(line,@"^Hop\s+\d+.*avg (?<ms>[0-9.,]+) ms");if(hop.Success&&vp(hop.Groups["ms"].Value,out value))values.Add(value);else if(System.Text.RegularExpressions.Regex.IsMatch(line,@"^Hop\s+\d+"))values.Add(null);}
        }
        // The scale top is the largest value plus 15%, rounded up to a multiple of 10 and at least
        // 10. For example, a 42 ms peak gives 48.3, which rounds up to 50. The plot spans y 15 to
        // Height−30, which is 255 for the 285-pixel canvas.
        double width=Math.Max(60,canvas.ActualWidth),max=Math.Max(10,Math.Ceiling((values.Count==0?0:values.Max(v=>v??0))*1.15/10)*10),left=40,bottom=canvas.Height-30,top=15;
        // Draws five dashed gridlines, top to bottom, labelled max down to 0. With max 50 the
        // labels are 50, 25 and 0 at the top, middle and bottom lines.
        for(int i=0;i<=4;i++){double y=top+(bottom-top)*i/4;canvas.Children.Add(new Line{X1=left,Y1=y,X2=width-12,Y2=y,Stroke=Brush("#293138"),StrokeDashArray=new DoubleCollection{2,5}});var r=T((max*(4-i)/4).ToString("F0"),10,"#84939C");Canvas.SetTop(r,y-8);canvas.Children.Add(r);}
        // Gridlines stay even when nothing parsed, and the message replaces the curve.
        if(values.Count==0){var text=T("No measured replies available for this view",12,"#91A3AF");Canvas.SetLeft(text,left+10);Canvas.SetTop(text,110);canvas.Children.Add(text);return;}
        Polyline? curve=null;
        for(int i=0;i<values.Count;i++)
        {
            // Points are spread evenly from x=40 to width−16, and a single value sits at the left
            // edge. For example, with 5 values and width 600, the step is 136 pixels.
            double x=left+(width-left-16)*(values.Count==1?0:(double)i/(values.Count-1));
            // A missing reply ends the current polyline, so the next reply starts a new one and
            // leaves a visible gap.
            if(values[i] is not double ms){curve=null;continue;}
            curve??=new Polyline{Stroke=Brush("#B66AF3"),StrokeThickness=1.8};
            // Adds each new polyline to the canvas once, when it is created.
            if(!canvas.Children.Contains(curve))canvas.Children.Add(curve);
            // Inverts the value so larger times sit higher. For example, 25 ms with max 50 lands
            // at 255 − 240×0.5 = 135.
            double y=bottom-(bottom-top)*ms/max;curve.Points.Add(new Point(x,y));
            var dot=new Ellipse{Width=5,Height=5,Fill=Brush("#B66AF3")};Canvas.SetLeft(dot,x-2.5);Canvas.SetTop(dot,y-2.5);canvas.Children.Add(dot);
            // Labels each sample with its 1-based position under the axis, including those next to
            // gaps.
            var number=T((i+1).ToString(),10,"#84939C");Canvas.SetLeft(number,x-3);Canvas.SetTop(number,bottom+4);canvas.Children.Add(number);
        }
    }
    private async void RunNetworkTool()
    {
        // A test is already running while toolCancel is set, so a second start is ignored.
        if(toolCancel!=null)return;
        string host;try{host=ValidateEndpoint(toolHost);}catch(Exception ex){Fail(ex);return;}
        // Copies the settings so edits made during the run do not change the test in progress.
        string mode=toolMode;int count=toolCount;int portValue=toolPort;
        using CancellationTokenSource cts=new();toolCancel=cts;toolStatus="Measuring…";if(page=="Network Analyzer")Navigate(page);
        try
        {
            // Cancel test calls Cancel on this token through toolCancel.
            var result=await NetworkToolRunner.Run(mode,host,count,portValue,cts.Token);
            // Replaces the stored log and status with the runner's result, and records mode and
            // host for the "Last result" line.
            toolOutput=result.Output;toolStatus=result.Status;toolCompletedIdentity=mode+" · "+host;
            engine.Log(mode+" diagnostic completed.");
        }
        catch(OperationCanceledException){toolStatus="Cancelled · no network settings changed";}
        catch(Exception ex){toolStatus="Unavailable: "+ex.Message;}
        finally{toolCancel=null;if(!quitting&&page=="Network Analyzer")Navigate(page);}
    }
    /// <summary>
    /// Shows a region of the packed reference image, given in image pixels because of Absolute
    /// units, stretched to fill the target. Opacity defaults to 0.8.
    /// </summary>
    private static ImageBrush AdvancedReferenceArt(Rect source,double opacity=.8)
    {
        var brush=new ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Reference-Advance.png")))
        {Viewbox=source,ViewboxUnits=BrushMappingMode.Absolute,Stretch=Stretch.Fill,Opacity=opacity};
        return brush;
    }
    /// <summary>
    /// Same cropping as AdvancedReferenceArt on the optimizer image, with opacity fixed at 0.72.
    /// </summary>
    private static ImageBrush OptimizerReferenceArt(Rect source)
    {
        var brush=new ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Reference-Optimizer.png")))
        {Viewbox=source,ViewboxUnits=BrushMappingMode.Absolute,Stretch=Stretch.Fill,Opacity=.72};
        return brush;
    }
    /// <summary>
    /// Returns the module's caution text from ModuleCaution, or a generic warning when the id has
    /// no entry.
    /// </summary>
    private static string Caution(string id)=>ModuleCaution.GetValueOrDefault(id,"you have not checked the feature's compatibility and recovery steps.");
}
