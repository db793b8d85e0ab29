/*
 * Builds parts of the main window's interface in code: the navigation header with its window
 * buttons and a title bar you can drag, the route diagram page with its option rows, and the ping
 * and tool panels. Most methods create controls, wire click handlers to shared fields such as
 * networkTab, toolMode, toolHost, networkProbe and the various cancellation sources, and then call
 * Navigate or RefreshNetwork. Several grids switch between a wide and a stacked layout in their
 * SizeChanged handlers when their width crosses a threshold. Two of the panels share networkProbe,
 * so only one ping runs at a time across them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Fills the header: one navigation button per page, one plain button per dashboard tab, then
    /// the window buttons. It also makes the header area drag and maximize the window, and moves
    /// dashboardTabs below the header when the header is narrow.
    /// </summary>
    void chrome(Grid header,StackPanel badges,StackPanel nav,StackPanel tabs,IEnumerable<(string Name,string Glyph)> pages,IEnumerable<string> tabNames)
    {
        // Records which layout dashboardTabs currently has, so the grid placement is changed only
        // when the width crosses 900 and not on every resize.
        bool tabsBelow=false;
        void Item(string name,string glyph)
        {
            // Opening Network Analyzer from the side navigation always resets its sub-tab to
            // Dashboard before navigating.
            Button button=B(name,()=>
            {
                if(name=="Network Analyzer")networkTab="Dashboard";
                Navigate(name);
            });
            button.Style=(Style)FindResource("NavigationButton");
            StackPanel content=new() { Orientation=Orientation.Horizontal };
            FrameworkElement icon=Icon(glyph,19,"#C6D1D9",true);
            icon.Margin=new(0,0,9,0);
            content.Children.Add(icon);
            // The longer "Advance Optimization" label uses size 10; every other label uses size
            // 11.
            content.Children.Add(new TextBlock { Text=name,FontSize=name=="Advance Optimization"?10:11,VerticalAlignment=VerticalAlignment.Center });
            button.Content=content;
            AutomationProperties.SetName(button,name);
            // The dictionary indexer overwrites any earlier entry, so a repeated page name keeps
            // only its last button in navigation, although both buttons are still added to nav.
            navigation[name]=button;
            nav.Children.Add(button);
        }
        foreach((string name,string glyph) in pages)Item(name,glyph);
        // Tab buttons only navigate. They are not stored in navigation and get no icon or style.
        foreach(string name in tabNames)tabs.Children.Add(B(name,()=>Navigate(name)));
        badges.Children.Add(B("Minimize",()=>WindowState=WindowState.Minimized));
        badges.Children.Add(B("Maximize",()=>WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized));
        badges.Children.Add(B("Close",()=>Close()));
        badges.Children.Add(B("Hide",()=>Hide()));
        Button discord=new() { Content="Discord" };
        // Opens the link through the shell, so the default browser handles it. Any failure goes to
        // Fail and does not escape the click handler.
        discord.Click+=(_,_)=>
        {
            try{Process.Start(new ProcessStartInfo("https://discord.com/users/000000000000000000") { UseShellExecute=true });}
            catch(Exception ex){Fail(ex);}
        };
        badges.Children.Add(discord);
        header.MouseLeftButtonDown+=(_,e)=>
        {
            // Clicks that land on a button inside the header must not start a drag or toggle the
            // window size.
            if(e.OriginalSource is DependencyObject source&&HasButtonAncestor(source))return;
            // A double-click on the header toggles between maximized and normal, the same as the
            // Maximize button.
            if(e.ClickCount==2)
            {
                WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;
                return;
            }
            // When a maximized window is dragged, it is restored and moved so the cursor stays at
            // the same relative x position. For example, clicking at x=960 in a 1920-wide window
            // gives ratio 0.5; with RestoreBounds width 1000, Left becomes screen.X-500.
            if(WindowState==WindowState.Maximized)
            {
                Point position=e.GetPosition(this);
                double ratio=position.X/ActualWidth;
                Point screen=PointToScreen(position);
                // PointToScreen returns device pixels, while Left and Top are in
                // device-independent units. The composition target's transform converts between
                // them, and the identity matrix is used when there is no presentation source.
                Matrix transform=PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice??Matrix.Identity;
                screen=transform.Transform(screen);
                // RestoreBounds is read before WindowState changes, so the width used is the one
                // the window will have once restored.
                double width=RestoreBounds.Width;
                WindowState=WindowState.Normal;
                Left=screen.X-width*ratio;
                // Caps the vertical offset at 25, so a click low in a tall header still leaves the
                // restored window's top near the cursor.
                Top=screen.Y-Math.Min(position.Y,25);
            }
            // DragMove throws InvalidOperationException if the left button is no longer pressed;
            // that case is ignored.
            try{DragMove();}
            catch(InvalidOperationException){}
        };
        header.SizeChanged+=(_,_)=>
        {
            bool below=header.ActualWidth<900;
            // The title's width limit is updated on every resize. For example, a 1000-wide header
            // with 300-wide badges gives 688, and the limit never drops below 120.
            title.MaxWidth=Math.Max(120,header.ActualWidth-badges.ActualWidth-12);
            if(below==tabsBelow)return;
            tabsBelow=below;
            // Below 900 the tabs move to their own row 2 and span all three columns; otherwise
            // they sit in row 0, column 1.
            Grid.SetRow(dashboardTabs,below?2:0);
            Grid.SetColumn(dashboardTabs,below?0:1);
            Grid.SetColumnSpan(dashboardTabs,below?3:1);
            dashboardTabs.Margin=below?new Thickness(0,4,0,5):new Thickness(0);
        };
    }
    /// <summary>
    /// One node of a route diagram: an icon circle, the title, the detail and an optional time.
    /// </summary>
    void RouteNode(Panel items,string title,string detail,string? ms,string icon)
    {
        StackPanel panel=new() { Width=85,HorizontalAlignment=HorizontalAlignment.Center };
        // The "Your PC" node gets a green icon and border, "Destination" a red border, and hop
        // nodes neutral colours.
        FrameworkElement glyph=Icon(icon,24,title=="Your PC"?"#39DFA4":"#B9D0DC",true);
        glyph.HorizontalAlignment=HorizontalAlignment.Center;
        Border circle=new() { Child=glyph,Width=44,Height=44,CornerRadius=new(23),BorderThickness=new(1.5),BorderBrush=Brush(title=="Your PC"?"#2AE3A7":title=="Destination"?"#F5354D":"#58707D"),Background=Brush("#11232B"),HorizontalAlignment=HorizontalAlignment.Center,Margin=new(0,0,0,4) };
        panel.Children.Add(circle);
        TextBlock titleText=T(title,11,"#ECECEF");titleText.FontWeight=FontWeights.SemiBold;titleText.TextAlignment=TextAlignment.Center;titleText.TextWrapping=TextWrapping.Wrap;
        panel.Children.Add(titleText);
        TextBlock detailText=T(detail,9,"#97ACB9");detailText.TextAlignment=TextAlignment.Center;detailText.TextWrapping=TextWrapping.Wrap;
        panel.Children.Add(detailText);
        // The time line is added only when ms is given. The first and last nodes pass null; hops
        // pass either a time or "No reply".
        if(ms!=null)
        {
            TextBlock metric=T(ms,10,"#54DCA8");
            metric.TextAlignment=TextAlignment.Center;
            panel.Children.Add(metric);
        }
        items.Children.Add(panel);
    }
    void NetworkArrow(Panel items)
    {
        TextBlock arrow=T("──›",14,"#AFBDC4");
        arrow.VerticalAlignment=VerticalAlignment.Center;
        // The bottom margin of 17 lifts the arrow so it lines up with the icon circles rather than
        // the middle of the whole node column.
        arrow.Margin=new(0,0,0,17);
        items.Children.Add(arrow);
    }
    /// <summary>
    /// One option row: the label on the left and its action button on the right.
    /// </summary>
    void NetworkAction(Panel options,string label,string button,Action action)
    {
        // The label stays in the toolbar's default column 0 and the action button is placed in
        // column 1.
        Grid toolbar=NetworkToolbar(options);
        toolbar.Margin=new(0);
        TextBlock text=T(label,11,"#ECECEF");text.VerticalAlignment=VerticalAlignment.Center;
        toolbar.Children.Add(text);
        Button manage=B(button,action);
        manage.Height=27;manage.Padding=new(8,2,8,2);manage.Margin=new(0,1,0,1);
        Grid.SetColumn(manage,1);
        toolbar.Children.Add(manage);
    }
    /// <summary>An empty surface; its Child is set later.</summary>
    static Border Surface(Thickness margin)=>PremiumSurface(null!,15,margin);
    /// <summary>A label over a value, like the Dashboard's BEFORE/AFTER blocks.</summary>
    static StackPanel Data(string label,string value){StackPanel data=new();data.Children.Add(T(label,10,"#A1B5C0"));data.Children.Add(T(value,12,"#ECECEF"));return data;}
    /// <summary>
    /// Gives text boxes the same 30-high, left-spaced look as the combo boxes next to them.
    /// </summary>
    static TextBox Input(string text)=>new() { Text=text,Height=30,VerticalContentAlignment=VerticalAlignment.Center,Margin=new(10,0,0,0) };
    /// <summary>
    /// Builds the route page. It adds a header row of controls, a middle grid holding the diagram
    /// made from routeHops, a lower grid of two empty surfaces, a footer with the baseline/now
    /// values and a trace button, and three option rows. The diagram shows the hops as they are
    /// when this runs.
    /// </summary>
    void route(StackPanel routeItems,ComboBox window,StackPanel options)
    {
        void Node(string title,string detail,string? ms,string icon)=>RouteNode(routeItems,title,detail,ms,icon);
        void Arrow()=>NetworkArrow(routeItems);
        void Option(string label,string button,Action action)=>NetworkAction(options,label,button,action);
        Grid hero=new() { Margin=new(0,0,0,10) };
        hero.ColumnDefinitions.Add(new() { Width=new(1,GridUnitType.Star) });
        hero.ColumnDefinitions.Add(new() { Width=GridLength.Auto });
        StackPanel controls=new() { Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,4,0,0) };
        // Null until the first SizeChanged, so the first resize always applies one of the two
        // layouts.
        bool?compactHero=null;
        hero.SizeChanged+=(_,_)=>
        {
            bool compact=hero.ActualWidth<1080;
            if(compactHero==compact)return;
            compactHero=compact;
            hero.RowDefinitions.Clear();
            hero.ColumnDefinitions[0].Width=new(1,GridUnitType.Star);
            // In the stacked layout the second column collapses to zero and the controls move to
            // row 1 of column 0, aligned left.
            hero.ColumnDefinitions[1].Width=compact?new GridLength(0):GridLength.Auto;
            if(compact)
            {
                hero.RowDefinitions.Add(new() { Height=GridLength.Auto });
                hero.RowDefinitions.Add(new() { Height=GridLength.Auto });
                Grid.SetColumn(controls,0);Grid.SetRow(controls,1);
                controls.HorizontalAlignment=HorizontalAlignment.Left;
                controls.Margin=new(0,8,0,0);
            }
            else
            {
                Grid.SetColumn(controls,1);Grid.SetRow(controls,0);
                controls.HorizontalAlignment=HorizontalAlignment.Right;
                controls.Margin=new(0);
            }
        };
        // MTR switches the analyzer to its Tools tab in MTR mode. The host is routeTarget, or
        // networkComparisonTarget when routeTarget is empty.
        controls.Children.Add(B("MTR",()=>{toolMode="MTR";toolHost=routeTarget.Length>0?routeTarget:networkComparisonTarget;networkTab="Tools";Navigate("Network Analyzer");}));
        // Export lists each measured hop with its time rounded to whole milliseconds (23.6 becomes
        // "24 ms"), or "No reply". With no hops it shows a hint instead.
        controls.Children.Add(B("Export",()=>ShowText("Measured route to "+(routeTarget.Length>0?routeTarget:networkComparisonTarget),routeHops.Length==0?"Run Trace Route to measure hops first.":string.Join("\n",routeHops.Select(h=>$"Hop {h.Number}: {h.Address} · {(h.Milliseconds.HasValue?h.Milliseconds.Value.ToString("F0")+" ms":"No reply")}"))+"\n\nThis diagnostic path may differ from gameplay traffic.")));
        controls.Children.Add(window);
        window.SelectionChanged+=(_,_)=>
        {
            // Selection index 0, 1 or 2 maps to a 1, 5 or 15 minute window, and the network view
            // is refreshed at once.
            networkMinutes=new[] { 1,5,15 }[window.SelectedIndex];
            RefreshNetwork();
        };
        // Sets the wide placement up front; the SizeChanged handler may move the controls later.
        Grid.SetColumn(controls,1);
        hero.Children.Add(controls);
        Grid middle=new();
        middle.ColumnDefinitions.Add(new() { Width=new(1,GridUnitType.Star) });
        middle.ColumnDefinitions.Add(new() { Width=new(14) });
        middle.ColumnDefinitions.Add(new() { Width=new(1,GridUnitType.Star) });
        bool?compactMiddle=null;
        Border graphSurface=Surface(new(0,8,0,0));
        middle.SizeChanged+=(_,_)=>
        {
            bool compact=middle.ActualWidth<1050;
            if(compactMiddle==compact)return;
            compactMiddle=compact;
            middle.RowDefinitions.Clear();
            middle.ColumnDefinitions[0].Width=new GridLength(1,GridUnitType.Star);
            // Stacked mode collapses the gutter and third column, so the graph surface drops to
            // row 1 of column 0. Wide mode keeps it in column 2 and widens column 0 to 1.85 star.
            middle.ColumnDefinitions[1].Width=compact?new GridLength(0):new GridLength(14);
            middle.ColumnDefinitions[2].Width=compact?new GridLength(0):new GridLength(1,GridUnitType.Star);
            if(compact)
            {
                middle.RowDefinitions.Add(new() { Height=GridLength.Auto });
                middle.RowDefinitions.Add(new() { Height=GridLength.Auto });
                Grid.SetColumn(graphSurface,0);Grid.SetRow(graphSurface,1);
                graphSurface.Margin=new(0,8,0,0);
            }
            else
            {
                Grid.SetColumn(graphSurface,2);Grid.SetRow(graphSurface,0);
                graphSurface.Margin=new(0);
                middle.ColumnDefinitions[0].Width=new GridLength(1.85,GridUnitType.Star);
            }
        };
        graphSurface.Child=routeItems;
        // Every size change of the graph surface triggers RefreshNetwork.
        graphSurface.SizeChanged+=(_,_)=>RefreshNetwork();
        Grid.SetColumn(graphSurface,2);
        middle.Children.Add(graphSurface);
        // With n hops this adds n+1 arrows and n+2 nodes: the PC, one per hop, and the
        // destination.
        Node("Your PC","This PC",null,"\uE77B");
        foreach(RouteHop hop in routeHops)
        {
            Arrow();
            Node("Hop "+hop.Number,$"{hop.Address}",hop.Milliseconds.HasValue?hop.Milliseconds.Value.ToString("F0")+" ms":"No reply","\uE8FB");
        }
        Arrow();
        Node("Destination",routeTarget.Length>0?routeTarget:networkComparisonTarget,null,"\uEA18");
        Grid lower=new() { Margin=new(0,10,0,0) };
        // Odd columns are 12-pixel-wide star gutters at first; the resize handler replaces them
        // with fixed 12-pixel gutters.
        foreach(double width in new double[]{1,12,1.15,12,1.35})lower.ColumnDefinitions.Add(new() { Width=new(width,GridUnitType.Star) });
        bool?compactLower=null;
        Border uSurface=Surface(new(0));
        Border oSurface=Surface(new(0));
        lower.SizeChanged+=(_,_)=>
        {
            bool compact=lower.ActualWidth<1100;
            if(compactLower==compact)return;
            compactLower=compact;
            lower.RowDefinitions.Clear();
            for(int i=0;i<5;i++)
            {
                ColumnDefinition column=lower.ColumnDefinitions[i];
                // Stacked: only column 0 keeps a width. Wide: the odd columns are fixed 12-pixel
                // gutters, column 0 is 1 star, column 2 is 1.35 star and column 4 is 1.15 star.
                column.Width=compact?(i==0?new GridLength(1,GridUnitType.Star):new GridLength(0)):(i%2==1?new GridLength(12):new GridLength(i==2?1.35:i==0?1:1.15,GridUnitType.Star));
            }
            if(compact)
            {
                // Three auto rows put the two surfaces in rows 1 and 2, below whatever sits in row
                // 0.
                for(int r=0;r<3;r++)lower.RowDefinitions.Add(new() { Height=GridLength.Auto });
                Grid.SetColumn(uSurface,0);Grid.SetColumn(oSurface,0);
                Grid.SetRow(uSurface,1);Grid.SetRow(oSurface,2);
                uSurface.Margin=new(0,8,0,0);oSurface.Margin=new(0,8,0,0);
            }
            else
            {
                Grid.SetColumn(uSurface,2);Grid.SetColumn(oSurface,4);
                Grid.SetRow(uSurface,0);Grid.SetRow(oSurface,0);
                uSurface.Margin=new(0);oSurface.Margin=new(0);
            }
        };
        lower.Children.Add(uSurface);lower.Children.Add(oSurface);
        Grid footer=new() { Margin=new(0,10,0,0) };
        footer.ColumnDefinitions.Add(new() { Width=new(1.5,GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new() { Width=new(1,GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new() { Width=new(1,GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new() { Width=GridLength.Auto });
        bool?compactFooter=null;
        StackPanel before=Data("Baseline","—"),after=Data("Now","—");
        // The button works as a toggle. With no analysis running it sets Internet mode and starts
        // one; otherwise it cancels the running analysis through analyzerCancel. Its label stays
        // the same.
        Button run=B("Run Trace Route",()=>
        {
            if(analyzerCancel==null)
            {
                networkMode="Internet";
                StartAnalyzer("");
                return;
            }
            analyzerCancel.Cancel();
        });
        footer.SizeChanged+=(_,_)=>
        {
            bool compact=footer.ActualWidth<900;
            if(compactFooter==compact)return;
            compactFooter=compact;
            footer.RowDefinitions.Clear();
            if(compact)
            {
                // Stacked: the help text keeps row 0 and column 0, and the baseline, now and
                // button take rows 1 to 3 of that column.
                for(int i=0;i<4;i++)footer.RowDefinitions.Add(new() { Height=GridLength.Auto });
                for(int i=0;i<4;i++)footer.ColumnDefinitions[i].Width=i==0?new GridLength(1,GridUnitType.Star):new GridLength(0);
                Grid.SetColumn(before,0);Grid.SetColumn(after,0);Grid.SetColumn(run,0);
                Grid.SetRow(before,1);Grid.SetRow(after,2);Grid.SetRow(run,3);
                run.HorizontalAlignment=HorizontalAlignment.Left;run.Margin=new(0,8,0,0);
            }
            else
            {
                footer.ColumnDefinitions[0].Width=new(1.5,GridUnitType.Star);
                footer.ColumnDefinitions[1].Width=new(1,GridUnitType.Star);
                footer.ColumnDefinitions[2].Width=new(1,GridUnitType.Star);
                footer.ColumnDefinitions[3].Width=GridLength.Auto;
                Grid.SetColumn(before,1);Grid.SetColumn(after,2);Grid.SetColumn(run,3);
                Grid.SetRow(before,0);Grid.SetRow(after,0);Grid.SetRow(run,0);
                run.HorizontalAlignment=HorizontalAlignment.Stretch;run.Margin=new(0);
            }
        };
        // Initial wide placement; the help text is added without a column and stays in column 0.
        Grid.SetColumn(before,1);Grid.SetColumn(after,2);Grid.SetColumn(run,3);
        footer.Children.Add(T("Switch to \"Route\" tab to run an MTR analysis and better understand your connection.",11,"#9BB1BD"));
        footer.Children.Add(before);footer.Children.Add(after);footer.Children.Add(run);
        Option("Network Analyzer","Open",()=>Navigate("Network Analyzer"));
        Option("Network connection optimization","Open DNS optimizer",()=>{networkTab="DNS Optimizer";Navigate("Network Analyzer");});
        // The Run or Stop label is chosen once, when the row is built. The click handler checks
        // comparisonCancel again each time it is clicked.
        Option("Network Comparison",comparisonCancel==null?"Run":"Stop",()=>
        {
            if(comparisonCancel!=null)
            {
                comparisonCancel.Cancel();
                return;
            }
            RunNetworkComparison();
        });
        options.Children.Add(hero);options.Children.Add(middle);options.Children.Add(lower);options.Children.Add(footer);
    }
    /// <summary>
    /// Adds the tool toolbar with the host box, packet count choice and a stop button. The field
    /// group moves under the toolbar when it is narrower than 950.
    /// </summary>
    void dashboardTools(StackPanel options)
    {
        Grid toolbar=NetworkToolbar(options);
        toolbar.Margin=new(0);
        StackPanel fields=new() { Orientation=Orientation.Horizontal,Margin=new(0,0,18,0) };
        Grid.SetRow(fields,0);
        Grid.SetColumn(fields,1);
        // Unlike the other grids there is no cached flag here, so the placement is reapplied on
        // every resize.
        toolbar.SizeChanged+=(_,_)=>
        {
            bool compact=toolbar.ActualWidth<950;
            Grid.SetRow(fields,compact?1:0);
            Grid.SetColumn(fields,compact?0:1);
            Grid.SetColumnSpan(fields,compact?2:1);
            fields.HorizontalAlignment=compact?HorizontalAlignment.Left:HorizontalAlignment.Right;
            fields.Margin=new(0,compact?12:0,0,0);
        };
        TextBlock hostLabel=T("Host:",12,"#ECECEF");hostLabel.Width=50;hostLabel.VerticalAlignment=VerticalAlignment.Center;
        fields.Children.Add(hostLabel);
        // Each edit is written straight into toolHost, so the next tool run uses the current text.
        TextBox host=Input(toolHost);host.Width=210;host.TextChanged+=(_,_)=>toolHost=host.Text;
        fields.Children.Add(host);
        ComboBox count=new() { Width=45,Height=30,VerticalContentAlignment=VerticalAlignment.Center,Margin=new(10,0,0,0) };
        // The count box offers 15, 30 and 50 and starts with toolCount selected. toolCount changes
        // only when an int item is selected.
        foreach(int value in new[] { 15,30,50 })count.Items.Add(value);count.SelectedItem=toolCount;
        count.SelectionChanged+=(_,_)=>{if(count.SelectedItem is int value)toolCount=value;};
        fields.Children.Add(count);
        fields.Children.Add(T("Packets",12,"#ECECEF"));

        // The label is fixed from toolMode when the toolbar is built. Stop cancels toolCancel only
        // if a tool run has set it.
        Button stop=B(toolMode=="MTR"?"Stop MTR":"Stop Traceroute",()=>toolCancel?.Cancel());
        fields.Children.Add(stop);
        toolbar.Children.Add(fields);
    }
    /// <summary>
    /// Builds a single row with a target box, Run Ping and Stop, plus a result line below it.
    /// </summary>
    void networkPing(StackPanel panel)
    {
        StackPanel line=new() { Orientation=Orientation.Horizontal };
        line.Children.Add(T("Target host or IP:",12,"#ECECEF"));
        TextBox input=new() { Text=networkProbeTarget,Width=170,Height=30,VerticalContentAlignment=VerticalAlignment.Center,Margin=new(10,0,0,0) };line.Children.Add(input);
        TextBlock result=T("",11,"#9BB1BD");
        // start is filled in after Ping is declared. Ping runs only from that button's click, so
        // start is set by then.
        Button start=null!;
        async void Ping()
        {
            // networkProbe is shared with networkPingControls, so a second test from either panel
            // is refused while one is running.
            if(networkProbe!=null){Say("A connection test is already running.");return;}
            CancellationTokenSource cancel=new();
            networkProbe=cancel;start.IsEnabled=false;result.Text="Measuring… ICMP replies may be blocked by the endpoint.";
            // The box's current text is used at run time; networkProbeTarget only sets the
            // starting text. Only a successful result is passed to engine.Log.
            try{string text=await NetworkDiagnostics.Probe(input.Text,cancel.Token);result.Text=text;engine.Log(result.Text);}
            catch(OperationCanceledException){result.Text="Cancelled. No network settings were changed.";}
            catch(Exception ex){result.Text="Diagnostic unavailable: "+ex.Message;}
            finally{networkProbe=null;start.IsEnabled=true;cancel.Dispose();}
        }
        // Stop cancels whichever probe is running, even one started from the other panel.
        start=B("Run Ping",()=>Ping());
        Button stop=B("Stop",()=>networkProbe?.Cancel());
        line.Children.Add(start);line.Children.Add(stop);
        panel.Children.Add(line);panel.Children.Add(result);
    }
    /// <summary>
    /// Same ping flow as networkPing, laid out as a grid whose action buttons drop below the target
    /// when the row is narrower than 950. It also has a mode box containing only Ping, and a DNS
    /// Optimizer shortcut.
    /// </summary>
    void networkPingControls(StackPanel panel)
    {
        Grid row=new();
        row.ColumnDefinitions.Add(new() { Width=new(1,GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width=GridLength.Auto });
        StackPanel actions=new() { Orientation=Orientation.Horizontal };
        row.SizeChanged+=(_,_)=>
        {
            bool compact=row.ActualWidth<950;
            Grid.SetRow(actions,compact?1:0);
            Grid.SetColumn(actions,compact?0:1);
            Grid.SetColumnSpan(actions,compact?2:1);
            actions.HorizontalAlignment=compact?HorizontalAlignment.Left:HorizontalAlignment.Right;
            actions.Margin=new(0,compact?10:0,0,0);
        };
        StackPanel target=new() { Orientation=Orientation.Horizontal };
        target.Children.Add(T("Target host or IP:",12,"#ECECEF"));
        TextBox input=new() { Text=networkProbeTarget,Width=170,Height=30,VerticalContentAlignment=VerticalAlignment.Center,Margin=new(10,0,0,0) };target.Children.Add(input);
        ComboBox mode=new();mode.Items.Add("Ping");mode.SelectedIndex=0;mode.Width=88;mode.Height=30;mode.Margin=new(10,0,0,0);target.Children.Add(mode);
        TextBlock result=T("",11,"#9BB1BD");
        Button start=null!;
        async void Ping()
        {
            if(networkProbe!=null){Say("A connection test is already running.");return;}
            CancellationTokenSource cancel=new();
            // Clears the previous result and disables Run until the finally block sets
            // networkProbe back to null and disposes the token source.
            networkProbe=cancel;start.IsEnabled=false;result.Text="Measuring… ICMP replies may be blocked by the endpoint.";
            try{string text=await NetworkDiagnostics.Probe(input.Text,cancel.Token);result.Text=text;engine.Log(result.Text);}
            catch(OperationCanceledException){result.Text="Cancelled. No network settings were changed.";}
            catch(Exception ex){result.Text="Diagnostic unavailable: "+ex.Message;}
            finally{networkProbe=null;start.IsEnabled=true;cancel.Dispose();}
        }
        start=B("Run Ping",()=>Ping());
        Button cancel=B("Stop",()=>networkProbe?.Cancel());
        // This navigates to "DNS Optimizer" directly, unlike the option row in route, which sets
        // networkTab and opens Network Analyzer.
        Button specific=B("DNS Optimizer",()=>Navigate("DNS Optimizer"));
        actions.Children.Add(start);actions.Children.Add(cancel);actions.Children.Add(specific);
        // Starts in the wide placement; the row's SizeChanged handler moves the actions to row 1
        // when the row is narrow.
        Grid.SetColumn(target,0);Grid.SetColumn(actions,1);
        row.Children.Add(target);row.Children.Add(actions);panel.Children.Add(row);panel.Children.Add(result);
    }
}
