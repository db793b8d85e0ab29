/*
 * Builds the borderless main window in code. The title bar holds the brand and the caption
 * buttons. The sidebar holds an FPS card, navigation and a footer with collapsible live readings
 * and a Discord card. The main area has an image header, a floating hero layer drawn above it, a
 * status line and the scrolling page body. BuildShell places fields created elsewhere (title,
 * live, status, body, dashboardTabs, referenceFps) into this tree and hands the main panels to a
 * ChromeLayout kept in chromeLayout. Size changes are merged into one background pass by
 * RefreshBrandArt, and EnableResponsiveBounds ties the size limits to the current monitor's work
 * area.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace GameloopFix;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each field element it places already gets a parent here, so a second call on the same window
    /// would try to add them again, and WPF rejects a child that already has a parent with
    /// InvalidOperationException.
    /// </summary>
    private void BuildShell()
    {
        Title = "GameLoopFix — By Jordan";
        var workArea=SystemParameters.WorkArea;
        // The minimum size is held between 760 and 800 wide and between 480 and 620 high. For a
        // 1366x728 work area: 1366-32=1334, Max(760,1334)=1334, Min(800,1334)=800; 728-32=696,
        // capped to 620. For a 700-wide area: 668, then Max gives 760.
        MinWidth=Math.Min(800,Math.Max(760,workArea.Width-32));MinHeight=Math.Min(620,Math.Max(480,workArea.Height-32));
        // The start size fills the work area less 20, capped at 1672x941 and never below the
        // minimum. At 1920 wide: 1900, capped to 1672; at 1366 wide: 1346.
        Width=Math.Max(MinWidth,Math.Min(1672,workArea.Width-20));Height=Math.Max(MinHeight,Math.Min(941,workArea.Height-20));
        // With WindowStyle.None there is no system frame, so CanResize only works through the
        // WindowChrome resize border set below.
        base.Icon=new BitmapImage(new Uri("pack://application:,,,/Assets/GameloopFix-logo.png"));WindowStartupLocation=WindowStartupLocation.CenterScreen;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.CanResize;
        Background=Brush("#05080D");Foreground=Brush("#F5F7FB");FontFamily=new FontFamily("Segoe UI");UseLayoutRounding=true;SnapsToDevicePixels=true;
        TextOptions.SetTextFormattingMode(this,TextFormattingMode.Display);TextOptions.SetTextRenderingMode(this,TextRenderingMode.ClearType);
        // CaptionHeight matches the 41 px first grid row, so the whole title bar acts as the
        // window's drag area. The 5 px border keeps edge resizing on the frameless window.
        WindowChrome.SetWindowChrome(this,new WindowChrome{CaptionHeight=41,ResizeBorderThickness=new Thickness(5),CornerRadius=new CornerRadius(0),GlassFrameThickness=new Thickness(0)});
        // A 2x2 grid: row 0 is the 41 px title bar and row 1 the content. Column 0 is the 210 px
        // sidebar and column 1 the main area.
        var root=new Grid{Background=Brush("#05080D")};root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(41)});root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});root.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(210)});root.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});Content=root;
        var titlebar=new Border{Background=Brush("#070A0F"),BorderBrush=Brush("#58101C"),BorderThickness=new Thickness(0,0,0,1)};Grid.SetColumnSpan(titlebar,2);root.Children.Add(titlebar); var titlebarGrid=new Grid{Tag="DraggableTitlebar"}; titlebar.Child=titlebarGrid;
        // In a Grid, later children draw on top, so this art added first stays behind the title
        // dock.
        titlebarGrid.Children.Add(ReferenceAngleArt(41));

        // A fully transparent brush, unlike a null background, makes the empty parts of the dock
        // hit-testable.
        var titleDock=new DockPanel{LastChildFill=true,Margin=new Thickness(17,0,12,0),Background=Brush("#00000000"),Tag="DraggableTitlebar"}; titlebarGrid.Children.Add(titleDock);

        controls=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};DockPanel.SetDock(controls,Dock.Right);titleDock.Children.Add(controls);
        // The Mini HUD button starts collapsed. It is kept both in compactOverlayButton and in the
        // local that is handed to ChromeLayout at the end.
        Button? overlayMenuButton=null;overlayMenuButton=Box("◉","Mini HUD and Game FPS",ToggleCompactOverlay);compactOverlayButton=overlayMenuButton;compactOverlayButton.Visibility=Visibility.Collapsed;
        Box("⚙","Administrator settings",Elevate);Box("♛","Help and support",OpenReferenceHelp);
        // The maximize button toggles between Maximized and Normal from the current WindowState.
        Box("—","Minimize",()=>WindowState=WindowState.Minimized);Box("□","Maximize or restore",()=>WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized);Box("×","Close",()=>Close());
        var brand=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center}; brand.Children.Add(BrandMark(32)); var brandText=new StackPanel{Margin=new Thickness(9,0,0,0),VerticalAlignment=VerticalAlignment.Center}; brandText.Children.Add(BrandName(19)); var subtitle=T("By Jordan",10,"#B8C7D1");subtitle.Margin=new Thickness(2,-3,0,0);brandText.Children.Add(subtitle); brand.Children.Add(brandText); titleDock.Children.Add(brand);

        var sidebarContent=new DockPanel{Background=Brush("#00000000")};
        var sidebar=new Grid();
        // The art is added before sidebarContent, so it sits under the navigation.
        sidebar.Children.Add(ReferenceSidebarArt());
        sidebar.Children.Add(sidebarContent);
        // No column is set, so the sidebar takes column 0 of row 1.
        var border=new Border{Child=sidebar,Background=Brush("#070C12"),BorderBrush=Brush("#7C0C20"),BorderThickness=new Thickness(0,0,1,0)};Grid.SetRow(border,1);root.Children.Add(border);

        // Docked top before the footer and the navigation, so the FPS card keeps its 57 px height
        // and the scrolling navigation gets what remains.
        fpsShell=new Border{Height=57,Margin=new Thickness(18,24,13,8),Padding=new Thickness(12,7,12,7),BorderBrush=Brush("#E81434"),BorderThickness=new Thickness(1.5),Background=Brush("#0A1018"),CornerRadius=new CornerRadius(8)};DockPanel.SetDock(fpsShell,Dock.Top);sidebarContent.Children.Add(fpsShell);
        // The star column holds the label and value, and the fixed 66 px column holds the small
        // FPS chart.
        var fpsGrid=new Grid();fpsGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});fpsGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(66)});fpsShell.Child=fpsGrid;
        var fpsText=new StackPanel();var fpsTitle=T("GAME FPS",10,"#FF2447");fpsTitle.FontWeight=FontWeights.SemiBold;fpsTitle.Margin=new Thickness(0,0,0,1);fpsText.Children.Add(fpsTitle);fpsText.Children.Add(referenceFps);fpsGrid.Children.Add(fpsText);
        var fpsChart=HistoryChart("fps",30,"#F61335",true);fpsChart.Margin=new Thickness(0,6,0,0);Grid.SetColumn(fpsChart,1);fpsGrid.Children.Add(fpsChart);
        // Docked bottom and added before the navigation ScrollViewer, so the footer keeps its
        // natural height and the navigation fills the space between the card and the footer.
        var footer=new StackPanel{Margin=new Thickness(9,9,9,27)};DockPanel.SetDock(footer,Dock.Bottom);sidebarContent.Children.Add(footer);
        footer.Children.Add(new Border{Height=1,Background=Brush("#A50B28"),Margin=new Thickness(0,0,0,7)});

        var readouts=new StackPanel();
        // Starts collapsed, so the CPU, RAM and Disk rows and the tray button stay hidden until it
        // is expanded.
        var readingsPanel=new Expander{Header="Live Readings",Content=readouts,IsExpanded=false,Foreground=Brush("#DCEAF2"),FontSize=12,Margin=new Thickness(12,0,0,3)};
        footer.Children.Add(readingsPanel);
        // Each row has a 42 px name, a star-width chart and a 43 px value. Both the chart and
        // sidebarLabels use the same key, "cpu", "ram" or "disk".
        foreach(var id in new[]{"cpu","ram","disk"})
        {
            var row=new Grid{Margin=new Thickness(0,3,0,3)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(42)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(43)});
            // "disk" is shown as "Disk" while the others are upper-cased to "CPU" and "RAM". The
            // value starts as a dash and is kept in sidebarLabels under the id.
            row.Children.Add(T(id=="disk"?"Disk":id.ToUpperInvariant(),10,"#DDE7ED"));var local=T("—",10,"#ECECEF");local.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;Grid.SetColumn(local,2);row.Children.Add(local);sidebarLabels[id]=local;
            var chart=HistoryChart(id,22,"#F23A4E",true);chart.Margin=new Thickness(2,1,5,0);Grid.SetColumn(chart,1);row.Children.Add(chart);readouts.Children.Add(row);
        }
        sidebarActive.Foreground=Brush("#91A2AB");sidebarActive.FontSize=9;readouts.Children.Add(sidebarActive);
        // Hide, not Close, so the window and its state stay alive while out of view.
        var tray=B("Hide to tray",()=>Hide());tray.FontSize=10;tray.Padding=new Thickness(7,4,7,4);tray.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;tray.Margin=new Thickness(0,8,0,0);readouts.Children.Add(tray);

        // These two pages go into navigation before the main pages. OpenReferenceHelp's OrderBy on
        // a bool is stable and sorts false before true, so they are listed last and the others
        // keep their key order.
        foreach(var name in new[]{"Activity Log","Backups & Restore"})
        {
            var button=B(name,()=>Show(name));navigation[name]=button;footer.Children.Add(ReferenceNavButton(button,name,NavigationIconKey(name)));
        }
        // Help & Support is not registered in navigation, so it gets no entry in its own help
        // text. Its icon key is given directly.
        var settings=B("Help & Support",OpenReferenceHelp);footer.Children.Add(ReferenceNavButton(settings,"Help & Support","shield"));

        // The gradient runs at angle 0, from left to right.
        var contact=new Button{Height=65,Margin=new Thickness(3,12,3,1),Padding=new Thickness(10,8,9,8),Background=new LinearGradientBrush(Brush("#334BFF").Color,Brush("#1344E5").Color,0),BorderBrush=Brush("#4C69FF"),BorderThickness=new Thickness(1),HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch,ToolTip="Give your suggestion or contact Jordan on Discord"};
        AutomationProperties.SetName(contact,"Give your suggestion on Discord");
        var contactDock=new DockPanel();
            var discordLogo=new Image{Source=new BitmapImage(new Uri("pack://application:,,,/Assets/discord.png")),Width=32,Height=32,Margin=new Thickness(0,0,10,0)};DockPanel.SetDock(discordLogo,Dock.Left);contactDock.Children.Add(discordLogo);
            var forwardArrow=T("›",25,"#FFFFFF");forwardArrow.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(forwardArrow,Dock.Right);contactDock.Children.Add(forwardArrow);
        var contactText=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
        var contactTitle=T("Join our Discord",11,"#FFFFFF");contactTitle.FontWeight=FontWeights.SemiBold;contactTitle.Margin=new Thickness(0);contactText.Children.Add(contactTitle);
        var contactSubtitle=T("Get support and updates",9,"#DCE5FF");contactSubtitle.Margin=new Thickness(0);contactText.Children.Add(contactSubtitle);contactDock.Children.Add(contactText);
        contact.Content=contactDock;
        // The click goes through ShowDiscord, which builds a ChromeLayout with only its owner set.
        contact.Click+=(_,_)=>ShowDiscord();footer.Children.Add(contact);

        var nav=new StackPanel();
        foreach(var name in new[]{"Dashboard","GameLoop","Graphics Editor","GameLoop Studio","Optimizer","Advance Optimization","Live Monitor","My Rig","Network Analyzer","RAM Cleaner","Gameloop Cleaner","Install Gameloop"})
        {
            // Only the shown label changes for the two Gameloop pages. The dictionary key, the
            // Show argument and the icon key keep the original spelling.
            var button=B(name,()=>Show(name));navigation[name]=button;nav.Children.Add(ReferenceNavButton(button,name==string.Intern("Gameloop Cleaner")?"GameLoop Cleaner":(name=="Install Gameloop"?"Install GameLoop":name),NavigationIconKey(name)));
        }
        // FindResource throws if the "PremiumScrollViewer" style is not in the resources. Added
        // last, this ScrollViewer fills the space between the FPS card and the footer.
        sidebarContent.Children.Add(new ScrollViewer{Style=(Style)FindResource("PremiumScrollViewer"),Content=nav,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});

        var main=new DockPanel{Margin=new Thickness(23,0,17,0)};Grid.SetRow(main,1);Grid.SetColumn(main,1);root.Children.Add(main);
        // The relative Viewbox crops the image to the band from 27% to 56% of its height, across
        // the full width, and stretches it to fill the header. For a 1000 px tall image that is
        // rows 270 to 560.
        var referenceHeaderArt=new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Assets/Dashboard-geometry-v1.png")))
        {
            Stretch=Stretch.Fill,
            ViewboxUnits=BrushMappingMode.RelativeToBoundingBox,
            Viewbox=new Rect(0d,0.270d,1d,0.290d)
        };
        var referenceHeaderGrid=new Grid{ClipToBounds=true,Background=referenceHeaderArt};
        var referenceHeader=new Border{Height=132,Background=Brush("#080B11"),BorderBrush=Brush("#B20C28"),BorderThickness=new Thickness(0,0,0,1),Margin=new Thickness(0,0,0,8),Child=referenceHeaderGrid};
        this.referenceHeader=referenceHeader;
        DockPanel.SetDock(referenceHeader,Dock.Top);main.Children.Add(referenceHeader);
	
	// Spans both rows of column 1 with the same side margins as main, so it lines up with the
	// header. At Z-index 2 it draws over the title bar and header, and since it is not
	// hit-testable, clicks pass through to them.
	var floatingHero=new Grid{Height=340,Margin=new Thickness(23,0,17,0),VerticalAlignment=VerticalAlignment.Top,IsHitTestVisible=false,ClipToBounds=true};Grid.SetRow(floatingHero,0);Grid.SetRowSpan(floatingHero,2);Grid.SetColumn(floatingHero,1);Panel.SetZIndex(floatingHero,2);root.Children.Add(floatingHero);
        var referenceHeaderSmoke=BrandMark(137);referenceEmblem=referenceHeaderSmoke;referenceHeaderSmoke.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;referenceHeaderSmoke.VerticalAlignment=VerticalAlignment.Top;referenceHeaderSmoke.Margin=new Thickness(0,31,510,0);floatingHero.Children.Add(referenceHeaderSmoke);
        // The opacity mask fades the left and right 10% of the image to transparent. The image
        // starts collapsed and is kept in advancedHeaderArt.
        var advancedHeaderSection=new System.Windows.Shapes.Rectangle{Width=545,Height=268,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,70,335,0),Fill=new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Assets/Advance-Hero-Reference.png"))){Stretch=Stretch.Fill},OpacityMask=new LinearGradientBrush(new GradientStopCollection{new GradientStop(Color.FromArgb(0,0,0,0),0),new GradientStop(Color.FromArgb(255,0,0,0),0.1),new GradientStop(Color.FromArgb(255,0,0,0),0.9),new GradientStop(Color.FromArgb(0,0,0,0),1)},new Point(0,0),new Point(1,0)),Visibility=Visibility.Collapsed,IsHitTestVisible=false};advancedHeaderArt=advancedHeaderSection;floatingHero.Children.Add(advancedHeaderSection);
		studioHeaderSoldier=new Image {Source=new BitmapImage(new Uri("pack://application:,,,/Assets/Studio-soldier-v1.png")),Width=330,Height=160,Stretch=Stretch.Uniform,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,19,378,0),Visibility=Visibility.Collapsed};floatingHero.Children.Add(studioHeaderSoldier);
        var referenceSlogan=new StackPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,102,70,0)};this.referenceSlogan=referenceSlogan;
        var headerPrimaryBadge=T("P  L  A  Y    B  E  Y  O  N  D    L  I  M  I  T  S",15,"#FAFAFC");headerPrimaryBadge.FontWeight=FontWeights.Bold;headerPrimaryBadge.FontStyle=FontStyles.Italic;headerPrimaryBadge.Margin=new Thickness(0);referenceSlogan.Children.Add(headerPrimaryBadge);
        var headerSecondaryBadge=T("O P T I M I Z E   »   S T A B I L I Z E   »   D O M I N A T E",8,"#C9D5DE");headerSecondaryBadge.Margin=new Thickness(0);referenceSlogan.Children.Add(headerSecondaryBadge);floatingHero.Children.Add(referenceSlogan);
        var referenceHeaderRow=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(8,10,0,0)};referenceHeaderGrid.Children.Add(referenceHeaderRow);
        referencePageIcon.Width=45;referencePageIcon.Height=44;referencePageIcon.Margin=new Thickness(0,1,10,0);referenceHeaderRow.Children.Add(referencePageIcon);
        // title and live are fields; they are sized and styled here and stacked beside the page
        // icon.
        var referenceHeaderText=new StackPanel();title.FontSize=29;title.FontWeight=FontWeights.Bold;title.Margin=new Thickness(0);referenceHeaderText.Children.Add(title);
        // live is capped at 690 px and ends in an ellipsis rather than pushing into the account
        // controls on the right.
        live.FontSize=11;live.Foreground=Brush("#CEDCE5");live.Margin=new Thickness(0,1,0,0);live.MaxWidth=690;live.TextTrimming=TextTrimming.CharacterEllipsis;referenceHeaderText.Children.Add(live);
        referenceHeaderRow.Children.Add(referenceHeaderText);
        var referenceAccount=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,8,7,0)};this.referenceUtility=referenceAccount;referenceHeaderGrid.Children.Add(referenceAccount);
        activeBadge.FontSize=10;activeBadge.FontWeight=FontWeights.SemiBold;activeBadge.Foreground=Brush("#FF4562");referenceAccount.Children.Add(new Border{Child=activeBadge,MinWidth=180,Padding=new Thickness(13,9,13,9),Margin=new Thickness(0,0,10,0),Background=Brush("#240610"),BorderBrush=Brush("#EB123A"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(5)});
        referenceAccount.Children.Add(HeaderOverlayControl("Mini HUD",true));referenceAccount.Children.Add(HeaderOverlayControl("Game FPS",false));
	    dashboardTabs.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;dashboardTabs.VerticalAlignment=VerticalAlignment.Bottom;dashboardTabs.Margin=new Thickness(0,0,0,4);referenceHeaderGrid.Children.Add(dashboardTabs);
        // Docked bottom before the body ScrollViewer, so the status line stays visible and the
        // body fills the rest.
        status.FontSize=10;status.Foreground=Brush("#90A8B6");status.Margin=new Thickness(1,2,0,4);status.Text="Ready · Actual readings only";DockPanel.SetDock(status,Dock.Bottom);main.Children.Add(status);
        // With horizontal scrolling disabled, the body is measured at the viewport width, so it
        // wraps instead of scrolling sideways.
        main.Children.Add(new ScrollViewer{Style=(Style)FindResource("PremiumScrollViewer"),Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
        // The element references ChromeLayout needs for relayout are captured once here. The
        // null-forgiving marks cover locals that were set earlier in this method.
        chromeLayout=new ChromeLayout{owner=this,controls=controls,overlayMenuButton=overlayMenuButton!,root=root,fpsShell=fpsShell!,footer=footer,contact=contact,nav=nav,main=main,floatingHero=floatingHero};
        root.SizeChanged+=(_,_)=>RefreshBrandArt();
        // These handlers only see events raised after this call. SourceInitialized fires once,
        // when the window handle is created.
        EnableResponsiveBounds();
    }

    // BuildShell's title-bar buttons and its layout, kept for the resize pass.
    StackPanel controls=null!;
    /// <summary>
    /// Stays null until the end of BuildShell; the queued pass in RefreshBrandArt reaches it
    /// through ?.
    /// </summary>
    ChromeLayout? chromeLayout;
    /// <summary>
    /// Adds one caption button to the title bar; call order is the left-to-right order on screen.
    /// </summary>
    Button Box(string caption,string tooltip,Action action)=>new ChromeLayout{owner=this,controls=controls}.AddCaptionButton(caption,tooltip,action);
    /// <summary>
    /// Sidebar navigation by page name. The Network Analyzer always opens on its Dashboard tab.
    /// </summary>
    void Show(string name)=>new ChromeLayout{owner=this}.NavigateFromMenu(name);
    /// <summary>
    /// Passes this window as the sender with fresh event args, the way a click would.
    /// </summary>
    void ShowDiscord()=>new ChromeLayout{owner=this}.OpenContact(this,new RoutedEventArgs());
    /// <summary>
    /// The sidebar icon of each page; every page has its own shape. Any other name is returned as
    /// it is, and Icon draws its crosshair for it.
    /// </summary>
    static string NavigationIconKey(string page)=>page switch{"Dashboard"=>"nav-home","GameLoop"=>"nav-gameloop","Graphics Editor"=>"nav-gpu","GameLoop Studio"=>"nav-sliders","Optimizer"=>"nav-gauge","Advance Optimization"=>"nav-play","Live Monitor"=>"nav-live-monitor","My Rig"=>"nav-desktop","Network Analyzer"=>"nav-wifi","RAM Cleaner"=>"nav-ram","Gameloop Cleaner"=>"nav-broom","Install Gameloop"=>"nav-download","Activity Log"=>"nav-document","Backups & Restore"=>"nav-database","DNS Optimizer"=>"nav-globe",_=>page};
    /// <summary>
    /// Help & Support: what each sidebar page is for, where the activity log and backups are kept,
    /// and where to ask for support.
    /// </summary>
    void OpenReferenceHelp()=>ShowText("Help & Support",string.Join("\n\n",navigation.Keys.OrderBy(name=>name is "Activity Log" or "Backups & Restore").Select(name=>name+" — "+PageDescription(name)))+"\n\nThe activity log and the saved originals of every change are kept in "+WindowsHost.StateDir+".\n\nFor support and updates, use the \"Join our Discord\" card at the bottom of the sidebar.");
    /// <summary>
    /// Resize events come in bursts, so one layout pass is queued at a time. The pass relays out
    /// the shell only when the width crosses 1180 or 850 px, the thresholds of OnRootSizeChanged
    /// and UpdateHeaderResponsive.
    /// </summary>
    void RefreshBrandArt()
    {
        // The flag is set before queuing, so further resize events in the same burst return here.
        if(resizeQueued)return;resizeQueued=true;
        // The flag is cleared first, so a resize during the pass can queue another. Background
        // priority runs after pending layout and input, so ActualWidth is current. The width maps
        // to a band: 1400 gives 0, 1000 gives 1 and 800 gives 2. Relayout runs only when the band
        // differs from responsiveMode.
        Dispatcher.BeginInvoke(()=>{resizeQueued=false;int mode=ActualWidth>=1180?0:ActualWidth>=850?1:2;if(mode==responsiveMode)return;responsiveMode=mode;chromeLayout?.OnRootSizeChanged(this,null!);},DispatcherPriority.Background);
    }
    /// <summary>
    /// The minimum size above is clamped once to the primary work area, and a borderless window
    /// would maximise over the taskbar. Whenever the window is created, moved or changes DPI, its
    /// maximum and minimum sizes follow the work area of the monitor it is on.
    /// </summary>
    void EnableResponsiveBounds()
    {
        void Fit()
        {
            // Screen.FromHandle picks the monitor that holds the largest part of the window.
            var area=Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle).WorkingArea;
            // WorkingArea is in device pixels; the window sizes are device-independent units.
            var size=(PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice??Matrix.Identity).Transform(new Vector(area.Width,area.Height));
            MaxWidth=size.X;MaxHeight=size.Y;
            // Same clamp as at the start of BuildShell, now for this monitor. For 1707 units:
            // 1675, then capped to 800.
            MinWidth=Math.Min(800,Math.Max(760,size.X-32));MinHeight=Math.Min(620,Math.Max(480,size.Y-32));
            // New size limits can move the window's width into another band, so a layout pass is
            // queued.
            RefreshBrandArt();
        }
        SourceInitialized+=(_,_)=>Fit();LocationChanged+=(_,_)=>Fit();DpiChanged+=(_,_)=>Fit();
    }
}
