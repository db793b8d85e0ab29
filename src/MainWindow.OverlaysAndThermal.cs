/*
 * Builds several parts of the main window: a picker for lowering app priority, on/off controls for
 * the two desktop overlays (Mini HUD and Game FPS), the dashboard tab header, and the temperature
 * and FPS cards and charts. The header control and the dashboard tiles store their switches and
 * state labels in shared fields, and RefreshOverlayControls rewrites all of them from the current
 * overlay state, so both views show the same thing. Thermal cards register their value and hint
 * text blocks through DashValue by id, and chart polylines are added to the charts list so
 * RefreshCharts can redraw them from the collected samples. Frame capture start and stop run
 * through BackendAction.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GameloopFix;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Loads the visible processes on the backend, then shows a modal checkbox list and passes the
    /// chosen processes to engine.Plan with the "background" action and current settings. The
    /// chosen list is built up as boxes are clicked rather than read back from the boxes
    /// afterwards. A process whose CanSet is false gets a disabled box and cannot be picked.
    /// </summary>
    private async Task ProcessActionCore() {
        var items = await Backend("Finding eligible visible applications…", () => WindowsHost.Processes(false));
        var picks = new List<ProcessTarget>(); bool applyPicks = false;
        var picker = Dialog("Choose apps to lower priority");
        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(T("Only selected user applications will be changed. Their original priorities are backed up before modification.", 14, "#ECECEF"));
        foreach (var p in items) {
            var box = new CheckBox { Content = p.ToString(), IsEnabled = p.CanSet };
            // Each click alternates the box state, so an add is always followed by a remove before
            // the same process can be added again, and picks mirrors the checked boxes.
            box.Click += (_, _) => { if (box.IsChecked == true) picks.Add(p); else picks.Remove(p); };
            body.Children.Add(box);
        }
        if (items.Count == 0) body.Children.Add(T("No eligible applications found.", 14, "#ECECEF"));
        // An empty selection shows a message and keeps the dialog open. applyPicks is set before
        // Close because ShowDialog returns the same way for any close, and this flag is the only
        // sign that the user confirmed.
        body.Children.Add(B("Apply to selected apps", () => { if (picks.Count == 0) { Say("Select at least one app."); return; } applyPicks = true; picker.Close(); }));
        picker.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        picker.ShowDialog();
        // Closing the dialog any other way leaves applyPicks false, and nothing is planned.
        if (applyPicks) await ReviewPlan("background", engine.Plan("background", settings, picks));
    }
    /// <summary>
    /// Builds a caption, an ON/OFF label and a switch inside a bordered box. mini chooses which
    /// overlay the switch controls and which pair of header fields receives the controls. The
    /// switch starts unchecked and the label starts at OFF. The click handler only toggles the
    /// overlay and never sets the label or IsChecked itself, so the display depends on
    /// RefreshOverlayControls running after the toggle.
    /// </summary>
    private Border HeaderOverlayControl(string title, bool mini) {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var labels = new StackPanel { Margin = new Thickness(0, 0, 9, 0) };
        var caption = T(title, 11, "#F0F6F8"); caption.FontWeight = FontWeights.SemiBold; caption.Margin = new Thickness(0);
        labels.Children.Add(caption); var state = T("OFF", 9, "#9CAFB9"); state.Margin = new Thickness(0); labels.Children.Add(state); panel.Children.Add(labels);
        var toggle = new ToggleButton { Style = (Style)FindResource("OptimizationSwitch"), VerticalAlignment = VerticalAlignment.Center, IsChecked = false, ToolTip = title + " on or off" };
        AutomationProperties.SetName(toggle, title + " toggle");
        toggle.Click += (_, _) => { if (mini) ToggleOverlay(); else ToggleGameHud(); };
        panel.Children.Add(toggle);
        // Keeping these references is what lets RefreshOverlayControls update this control later;
        // building a second header control of the same kind replaces the earlier references.
        if (mini) { headerMiniToggle = toggle; headerMiniState = state; } else { headerFpsToggle = toggle; headerFpsState = state; }
        return new Border { Child = panel, MinWidth = 140, Background = Brush("#14252D"), BorderBrush = Brush("#36505B"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 3, 8, 0) };
    }
    /// <summary>
    /// Lays out the overlay card on three columns: a star-sized first column holding the icon, text
    /// and logo, and two fixed 242-pixel columns for the Mini HUD and Game FPS tiles. With glass
    /// set, the grid height is fixed at 82, the background is fully transparent, only a bottom
    /// border is drawn and corners are square; otherwise the height follows the content and the
    /// card gets a full rounded border.
    /// </summary>
    private Border OverlaySettingsCard(bool glass = false) {
        var card = new Grid { Height = glass ? 82 : double.NaN, Margin = glass ? new Thickness(0) : new Thickness(0,0,0,12) }; card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(242) }); card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(242) });
        var marker = Icon("layers", 38, "#FF193B", false); marker.HorizontalAlignment = HorizontalAlignment.Left; marker.VerticalAlignment = VerticalAlignment.Center; marker.Margin = new Thickness(18,0,0,0); card.Children.Add(marker);
        var text = new StackPanel { Margin = new Thickness(80, 9, 8, 7) }; var kicker = T("DESKTOP OVERLAYS", 10, "#F22B4B"); kicker.FontWeight = FontWeights.SemiBold; kicker.Margin = new Thickness(0,0,0,5); text.Children.Add(kicker); var title = T("Visible state, one-click control", 15, "#ECF5F8"); title.FontWeight = FontWeights.SemiBold; title.Margin = new Thickness(0,0,0,3); text.Children.Add(title); text.Children.Add(T("Your choice is remembered. Missing measurements remain unavailable.", 10, "#8FA7B2")); card.Children.Add(text);
        var brandLogo = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/GameloopFix-logo.png")), Width = 70, Height = 70, Stretch = Stretch.Uniform, Opacity = 0.88 }; brandLogo.HorizontalAlignment = HorizontalAlignment.Right; brandLogo.VerticalAlignment = VerticalAlignment.Center; brandLogo.Margin = new Thickness(0, 4, 20, 4);
        card.Children.Add(brandLogo);
        // Keeps the logo square and scaled to the card. Width is the card height minus 4, clamped
        // to 32–86: a height of 82 gives 78, and a height of 30 gives 32. The right margin is 7%
        // of the card width, clamped to 12–48: a width of 400 gives 28, and a width of 900 gives
        // 63, capped at 48.
        card.SizeChanged += (_, e) => { brandLogo.Width = Math.Clamp(e.NewSize.Height - 4, 32, 86); brandLogo.Height = brandLogo.Width; brandLogo.Margin = new Thickness(0, 4, Math.Clamp(e.NewSize.Width * 0.07, 12, 48), 4); };
        // Each tile is a DashboardToggles card placed on this grid.
        void OverlayTile(int column, string title, string note, bool mini) => new DashboardToggles { owner = this, grid = card, brandLogo = brandLogo }.AddToggle(column, title, note, mini);
        // Columns 1 and 2 are the two fixed-width columns; mini is true only for the Mini HUD
        // tile, which decides which overlay that tile toggles.
        OverlayTile(1, "Mini HUD", "desktop stats panel", true); OverlayTile(2, "Game FPS", "desktop overlay", false);
        var result = new Border { Child = card, Background = Brush(glass ? "#00101E25" : "#101E25"), BorderBrush = Brush(glass ? "#47616D" : "#2A3D47"), BorderThickness = glass ? new Thickness(0,0,0,1) : new Thickness(1), CornerRadius = new CornerRadius(glass ? 0 : 8), Margin = glass ? new Thickness(0,0,0,3) : new Thickness(0,0,0,12) };
        // Runs after the tiles exist, so the newly created dashboard switches show the current
        // overlay state at once instead of their defaults.
        RefreshOverlayControls();
        return result;
    }
    /// <summary>
    /// Mini counts as on only when overlay exists and is visible, while FPS counts as on whenever
    /// gameHud is non-null, whatever its visibility. Any control that has not been built yet is
    /// null and skipped, so this can run before either view exists. Header labels get the bare ON
    /// or OFF text with a green or grey colour. Dashboard labels keep their colour and get the
    /// state plus a description suffix, for example "ON · desktop stats panel".
    /// </summary>
    private void RefreshOverlayControls() { bool mini = overlay?.IsVisible == true, fps = gameHud is not null; foreach (var t in new[] { headerMiniToggle, dashboardMiniToggle }) if (t != null) t.IsChecked = mini; foreach (var t in new[] { headerFpsToggle, dashboardFpsToggle }) if (t != null) t.IsChecked = fps; foreach (var t in new[] { headerMiniState }) if (t != null) { t.Text = mini ? "ON" : "OFF"; t.Foreground = Brush(mini ? "#91E9BC" : "#9CAFB9"); } foreach (var t in new[] { headerFpsState }) if (t != null) { t.Text = fps ? "ON" : "OFF"; t.Foreground = Brush(fps ? "#91E9BC" : "#9CAFB9"); } if (dashboardMiniState != null) dashboardMiniState.Text = (mini ? "ON" : "OFF") + " · desktop stats panel"; if (dashboardFpsState != null) dashboardFpsState.Text = (fps ? "ON" : "OFF") + " · desktop overlay"; }
    /// <summary>
    /// Rebuilds both tab buttons each time it is called, after clearing dashboardTabs. Each button
    /// stores its flag in thermalDashboard and navigates to Dashboard. The button whose flag equals
    /// the current thermalDashboard gets the red highlight, so the highlight reflects the state at
    /// the time this method runs.
    /// </summary>
    private void DashboardHeader() { var p = dashboardTabs; p.Children.Clear(); foreach (var item in new[] { ("Overview", false), ("Temperature & FPS", true) }) { var b = B(item.Item1, () => { thermalDashboard = item.Item2; Navigate("Dashboard"); }); b.Background = Brush(thermalDashboard == item.Item2 ? "#E71A3D" : "#0D1C23"); b.BorderBrush = Brush(thermalDashboard == item.Item2 ? "#F63353" : "#334B56"); b.Padding = new Thickness(18, 8, 18, 8); b.MinWidth = 176; b.MinHeight = 38; b.FontSize = 11; b.Margin = new Thickness(4,0,4,0); p.Children.Add(b); }
    }
    /// <summary>
    /// Adds a row of four equal-width cards to body. Each card starts with "Unavailable" and a
    /// hint. The value and hint text blocks are created through DashValue under id and id +
    /// "-hint", and those keys are how later updates find them.
    /// </summary>
    private void ThermalCards() {
        var grid = new Grid(); for (int i=0;i<4;i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var (id, title, icon, tag) in new[]{("cpu-temp","CPU TEMPERATURE","\uE950","SENSOR"),("gpu-temp","GPU TEMPERATURE","\uE9CA","SENSOR"),("fps","PRESENTATION FPS","\uE7FC","APPLICATION"),("frame-ms","FRAME INTERVAL","\uE823","MILLISECONDS")}) {
            var card = new StackPanel();
            var top = new DockPanel(); var unit = T(tag, 8, "#858F9E"); unit.Margin = new Thickness(8,1,0,0); DockPanel.SetDock(unit, Dock.Right); top.Children.Add(unit);
            var left = new StackPanel { Orientation = Orientation.Horizontal }; var iconText = DashboardIcon(icon, 13); iconText.Margin = new Thickness(0,0,8,0); left.Children.Add(iconText);
            var tTitle = T(title, 10, "#B4BDCA"); tTitle.Margin = new Thickness(0,1,0,0); left.Children.Add(tTitle); top.Children.Add(left); card.Children.Add(top);
            // The hint depends on the id: both temperature ids, cpu-temp and gpu-temp, contain
            // "temp" and get the sensor hint, while fps and frame-ms get the frame-events hint.
            card.Children.Add(DashValue(id, "Unavailable", 27, "#F4F7F9")); var hint = DashValue(id + "-hint", id.Contains("temp") ? "Checking hardware sensor" : "Waiting for active frame events", 10, "#8C97A6"); hint.MaxHeight = 36; hint.TextWrapping = TextWrapping.Wrap; card.Children.Add(hint);
            // The column comes from grid.Children.Count read before the add, so the cards land in
            // columns 0 to 3 in array order. Every card except frame-ms gets a 10-pixel right gap,
            // and only the fps card gets the purple tint.
            var outer = DashboardPanel(card, new Thickness(16,14,16,12)); outer.Background = new LinearGradientBrush(Brush(id=="fps" ? "#231D29" : "#191C24").Color, Brush("#13161C").Color, 45); outer.BorderBrush = Brush(id=="fps" ? "#493140" : "#2B303B"); outer.Margin = new Thickness(0,0,id!="frame-ms" ? 10 : 0,12); Grid.SetColumn(outer,grid.Children.Count); grid.Children.Add(outer);
        }
        body.Children.Add(grid);
    }
    /// <summary>
    /// Adds four chart panels to body, one per metric, each holding a Polyline registered in charts
    /// under the metric id for RefreshCharts to fill.
    /// </summary>
    private void ThermalDetails() {
        var grid = new Grid(); for (int i=0;i<4;i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int col=0;
        foreach (var (id, title, unit) in new[]{("cpu-temp","CPU temperature","°C"),("gpu-temp","GPU temperature","°C"),("fps","Presentation FPS","FPS"),("frame-ms","Frame interval","ms")}) {
            var panel = new StackPanel(); var head = new DockPanel(); var u = T(unit, 10, "#7F8C9D"); DockPanel.SetDock(u, Dock.Right); head.Children.Add(u); head.Children.Add(T(title, 12, "#CFD6E0")); panel.Children.Add(head);
            // Point positions depend on canvas size, so a resize redraws from the latest sample
            // when any sample exists. ClipToBounds keeps out-of-range points from drawing outside
            // the chart. col < 3 gives every panel except the last a right gap.
            var canvas = new Canvas { Height = 170, Background = Brush("#101218"), ClipToBounds = true }; var line = new Polyline { Stroke = Brush(id.Contains("temp") ? "#F35A72" : "#7CCEBE"), StrokeThickness = 1.8 }; canvas.Children.Add(line); charts.Add((id,line)); canvas.SizeChanged += (_,_)=>{ if(samples.Count>0)RefreshCharts(samples.Last()); }; panel.Children.Add(canvas); var outer = DashboardPanel(panel); outer.Margin=new Thickness(0,0,col<3?12:0,12); Grid.SetColumn(outer,col++); grid.Children.Add(outer);
        }
        body.Children.Add(grid);
        body.Children.Add(T("Last 60 seconds · Live samples every 0.5 seconds (3 seconds in lightweight mode) · Temperatures refresh every 5 seconds · Missing readings leave gaps.", 11, "#8793A2"));
        // Card returns a panel, and a second, smaller paragraph about sensor sources is added to
        // it.
        Card("Read your session", "Frame interval is the measured time between presentations. Lower and more consistent intervals usually feel smoother. Missing or stale frames stay unavailable.").Children.Add(T("CPU sensors use integrated LibreHardwareMonitor. Setup installs the bundled, signed PawnIO driver by default for supported CPU sensors. GPU temperature uses the installed NVIDIA graphics driver. Readings stay unavailable if hardware or access is unsupported. The Game FPS overlay remains on the desktop when enabled and shows Waiting when no fresh frames exist; exclusive fullscreen can hide desktop overlays.", 11, "#9BA6B6"));
    }
    /// <summary>
    /// Starts automatic frame capture using presentMonPath on the backend; the returned text is the
    /// message reported when the call finishes.
    /// </summary>
    private void ConfigureFrameCapture() => BackendAction("Starting frame capture…", () => { telemetry.Frames.StartAutomatic(presentMonPath); return "Automatic frame capture requested. Current status appears above."; });
    private void PauseFrameCapture() => BackendAction("Stopping frame capture…", () => { telemetry.Frames.Stop(); return "FPS monitoring paused."; });
    private void SensorHelp() => ShowText("Readings & sources", "Live mode requests actual samples every 0.5 seconds; lightweight mode uses 3 seconds. Slow/unavailable sources can leave gaps instead of invented points.\n\nCPU usage uses the native Windows Processor Utility (_Total) counter used by Task Manager, with busy time as a fallback only when that counter is unavailable. Utility can exceed 100% under CPU boost, so the display caps at 100%; sampling times can differ between apps.\n\nGPU usage: Windows GPU Engine counters show the busiest physical 3D engine. If unavailable, measured NVIDIA driver utilization or LibreHardwareMonitor AMD core load is used; the source is identified in the readings. System disk: Windows-volume active time, calculated from LogicalDisk % Idle Time.\n\nMemory: Windows physical used/available RAM. Committed memory and process/thread/handle counts come from GetPerformanceInfo. GameLoop memory is the sum of renderer working sets; shared pages can overlap, and a running process that cannot be read stays unavailable.\n\nCPU temperature: integrated LibreHardwareMonitor 0.9.6. Setup installs the bundled, signed PawnIO driver by default. The app attempts real sensor reads even when PawnIO is absent. No estimated temperatures are shown. If setup reports a driver failure, use Enable CPU sensor support and restart this app. A Windows restart may be required.\n\nGPU temperature: installed NVIDIA driver or LibreHardwareMonitor AMD core sensor. Unsupported GPUs show Unavailable. Temperature sources refresh in the background every 5 seconds; data older than 15 seconds becomes unavailable.\n\nFPS: integrated PresentMon observes actual Windows presentation events over a 2-second window. While GameLoop is active, the dashboard and Live Monitor use its renderer only, even when another application is in front. When GameLoop is closed, automatic monitoring can follow other graphics applications and identifies the application. When enabled, the Game FPS overlay remains visible on the desktop; it follows GameLoop when active and otherwise shows its measured FPS or — FPS when frames are missing. Emulators can present repeated frames, so presentation FPS may differ from the game's counter. Missing/stale events stay unavailable. Exclusive fullscreen can hide the desktop overlay. CSV exports identify sources.");
    /// <summary>
    /// Lowercases the title and tests keywords in a fixed order, so the first match wins: "Network
    /// Monitor" gives "net" because the network test comes before monitor, "Hardware Monitor" gives
    /// "chip", "Activity Log" gives "file", and a title with no keyword gives "gear". Because the
    /// tests use substrings, any title containing "log", such as "Dialog", also gives "file".
    /// </summary>
    private static string PageIcon(string title) { var c=title.ToLowerInvariant(); return c.Contains("memory")||c.Contains("ram")?"ram":c.Contains("network")||c.Contains("connection")||c.Contains("dns")?"net":c.Contains("graphics")||c.Contains("preset")||c.Contains("battle")?"gpu":c.Contains("hardware")||c.Contains("processor")?"chip":c.Contains("record")||c.Contains("monitor")?"monitor":c.Contains("backup")||c.Contains("recovery")?"disk":c.Contains("log")?"file":"gear"; }

    /// <summary>
    /// Matches the exact, case-sensitive page name; any name not listed, including a name with a
    /// different case, falls through to the default text.
    /// </summary>
    private static string PageDescription(string name) => name switch { "Dashboard" => "Manage your emulator performance, monitor hardware and prepare for a smooth gaming session.", "Network Analyzer" => "Monitor connection health, inspect latency and run network diagnostics.", "Graphics Editor" => "Repeat graphics changes with fresh capture, automatic backup and verified transfer.", "Optimizer" => "A focused optimization library. Review supported changes and keep their saved originals.", "Gaming Session" => "Prepare your launch, manage session controls and record measured performance.", "GameLoop" => "Your installed emulator, launch settings and related tools in one place.", "My Rig" => "Every detected component in a compact layout. Your hardware, Windows and firmware in one place.", "RAM Cleaner" => "Choose apps directly. Trim their working sets while keeping your applications open.", "DNS Optimizer" => "Compare measured DNS responses and review changes for your selected adapter.", "GameLoop Studio" => "Hardware profiles and detected emulator settings, saved with readback verification.", "Advance Optimization" => "All original optimization files, grouped by category and verified before launch.", "Live Monitor" => "Real Windows readings, measured histories and exportable samples.", "Backups & Restore" => "Inspect saved originals, verify current values and recover your configuration.", "Activity Log" => "Your local history of actions, measurements and verification results.", "Gameloop Cleaner" => "Review detected GameLoop components before every sensitive action.", "Install Gameloop" => "Choose from your bundled GameLoop installers and verify their files.", _ => "GameloopFix — By Lorveza" }; }
