/*
 * Runs the emulator cleanup actions and owns the window's lifetime. It launches the bundled
 * cleaner BAT scripts, force-closes reviewed processes, quarantines cache files, and performs a
 * permanent removal that needs typed confirmation. It also holds the window's shared state and
 * wires its Loaded and Closing handlers. Each action asks through Confirm, runs its scan or work
 * through Backend or Task.Run, and reports through Say or Fail. The busy flags are shared: B
 * refuses most clicks while an action runs, and Closing defers the exit until FinishPendingClose
 * sees every flag clear. Closing the window only hides it to the tray unless RequestExit or a test
 * or capture argument is present.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Drawing = System.Drawing;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Nothing is launched unless the warning is accepted. Any exception from Launch goes to Fail,
    /// which logs it, updates the status line and shows a message box.
    /// </summary>
    void LaunchCacheScript()
    {
        if (!Confirm("Warning — supplied Cache Cleaner BAT", "Launch the original 2 Cache-Cleaner.bat as administrator?\n\nIt deletes Windows/user Temp and Prefetch contents, flushes DNS, then releases and renews network addresses. Internet may briefly disconnect. These changes are outside GameLoopFix backups. The BAT file itself is unchanged.")) return;
        try { BundledCleanerScripts.Launch("2 Cache-Cleaner.bat"); Say("Original Cache Cleaner BAT launched. Follow its Command Prompt; GameLoopFix does not track script completion."); }
        catch (Exception exception) { Fail(exception); }
    }

    void LaunchRemovalScript()
    {
        if (!Confirm("Are you sure? — complete GameLoop cleaner", "Open the original complete GameLoop cleaner BAT?\n\nIt immediately force closes named processes and can delete GameLoop, shared Tencent data, registry keys, services and Temp folders across drives. This is permanent and is not covered by GameLoopFix backups. The BAT file itself is unchanged.")) return;
        try { BundledCleanerScripts.Launch("3 Clean Gameloop Completely from your computer.bat"); Say("Original complete GameLoop cleaner BAT launched. GameLoopFix does not track script completion."); }
        catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Asks twice: first a general warning, then a list of the processes actually found. The method
    /// is async void, so every await is wrapped in its own try and failures end in Fail rather than
    /// escaping.
    /// </summary>
    async void DestroyGameLoop()
    {
        if (!Confirm("Warning — Destroy GameLoop", "Do you want to review force closing GameLoop? Unsaved progress may be lost. This cannot resume your current game. Continue to review identified processes; Cancel makes no changes.")) return;
        List<CleanerProcess> processes;
        string root;
        // The install root and the process list come from the same background call, so Destroy
        // later receives the root that was used to identify these processes.
        try { (root, processes) = await Backend("Identifying GameLoop processes…", () => { var folder = GameLoopCleaner.InstallRoot(); return (folder, GameLoopCleaner.Processes(folder)); }); }
        catch (Exception exception) { Fail(exception); return; }
        // An empty list still shows this dialog, with a note about administrator access. Accepting
        // it passes the empty list on to Destroy.
        if (!Confirm("Confirm reviewed GameLoop processes", "Force close only these reviewed GameLoop processes?\nUnsaved progress may be lost.\n\n" + (processes.Count == 0 ? "No identifiable processes found. Protected processes may need administrator access." : string.Join("\n", processes.Select(p => $"{p.Name} · PID {p.Pid}"))))) return;
        // Say sets status.Text before it is logged, so the log records the message returned by
        // Destroy; swapping the two calls would log the previous status.
        try { Say(await Backend("Stopping reviewed GameLoop processes…", () => GameLoopCleaner.Destroy(processes, root))); engine.Log(status.Text); }
        catch (Exception exception) { Fail(exception); }
    }

    async void CleanGameLoopCache()
    {
        if (!Confirm("Warning — Cache Cleaner", "Do you want to review and quarantine GameLoop's supported cache files?\n\nClose GameLoop first. Shaders may rebuild at the next launch. PUBG's Android private cache is excluded. Files can be restored through Backups & Restore; this does not immediately free disk space.")) return;
        try
        {
            // The cache plan is built from the install root on a background task. Any exception
            // from either call lands in the catch below.
            var plan = await Backend("Scanning supported GameLoop cache files…", () => GameLoopCleaner.CachePlan(GameLoopCleaner.InstallRoot()));
            // An empty plan returns here, so ReviewPlan is only opened when there is something to
            // quarantine.
            if (plan.Count == 0) { Say("No supported GameLoop cache files found. Nothing changed; PUBG Android cache was not cleaned."); return; }
            await ReviewPlan("gameloop-cache", plan);
        }
        catch (Exception exception) { Fail(exception); }
    }

    async void RemoveGameLoop()
    {
        if (!Confirm("Warning — Permanent GameLoop removal", "Do you want to review permanent GameLoop removal?\n\nThis can delete the emulator, installed games and dedicated download files. Close GameLoop first. This is not recoverable through ordinary Backups & Restore. You will see the exact removal scope and must type REMOVE GAMELOOP before anything is deleted.")) return;
        try
        {
            // PreviewRemoval only lists what would be removed. Nothing is deleted until
            // ConfirmRemoval returns true.
            var plan = await Backend("Preparing exact GameLoop removal scope…", GameLoopCleaner.PreviewRemoval);
            // Each section joins its collection with newlines, so an empty collection leaves its
            // heading with nothing under it.
            var details = "PERMANENT DELETION — emulator, games and dedicated data\n\nFolders:\n" + string.Join("\n", plan.Directories)
                + "\n\nExact registry keys:\n" + string.Join("\n", plan.RegistryTargets)
                + "\n\nOwned services:\n" + string.Join("\n", plan.Services)
                + "\n\nOwned shortcuts:\n" + string.Join("\n", plan.Shortcuts)
                + "\n\nYour settings backups are retained, but deleted program/game files cannot be restored. Unverified paths/drivers and shared Tencent data are excluded. Type REMOVE GAMELOOP to continue.";
            // ExecuteRemoval is async void and is not awaited. It handles its own exceptions and
            // its own busy flag, so this catch only covers the preview and the dialog.
            if (ConfirmRemoval(details)) ExecuteRemoval(plan);
        }
        catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Shows a modal dialog and returns true only when the Remove button is clicked with the exact
    /// phrase. Cancel, or closing the dialog any other way, leaves approved false.
    /// </summary>
    bool ConfirmRemoval(string details)
    {
        var dialog = Dialog("Final warning — Remove GameLoop permanently");
        var approved = false;
        var root = new DockPanel { Margin = new Thickness(20) };
        var question = new StackPanel();
        question.Children.Add(T("Type REMOVE GAMELOOP", 12, "#F5BE78"));
        var input = new TextBox { Margin = new Thickness(0,0,0,8) };
        question.Children.Add(input);
        var row = Row(question);
        // The "Cancel" label is exempt from the busy check in B, so this button works even while
        // an action runs.
        row.Children.Add(B("Cancel", dialog.Close));
        // The handler checks the text again rather than relying only on the button being enabled.
        // The comparison is exact and case-sensitive, with no trimming.
        var remove = B("Remove permanently", () => { if (input.Text != "REMOVE GAMELOOP") return; approved = true; dialog.Close(); });
        remove.IsEnabled = false;
        // The button is enabled only while the text matches exactly. For example, "remove
        // gameloop" or a trailing space keeps it disabled.
        input.TextChanged += (_,_) => remove.IsEnabled = input.Text == "REMOVE GAMELOOP";
        row.Children.Add(remove);
        // The question panel is docked to the bottom before the ScrollViewer is added. As the last
        // child, the scroller fills the remaining space above it.
        DockPanel.SetDock(question, Dock.Bottom);
        root.Children.Add(question);
        root.Children.Add(new ScrollViewer { Content = T(details, 13), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        dialog.Content = root;
        dialog.ShowDialog();
        return approved;
    }

    /// <summary>
    /// Sets busy for the whole removal, so B rejects most other actions and a close request waits
    /// until the finally block clears the flag.
    /// </summary>
    async void ExecuteRemoval(RemovalPlan plan)
    {
        busy = true;
        try
        {
            // Frame capture is stopped before anything is deleted and is not restarted in this
            // method.
            telemetry.Frames.Stop();
            // The confirmation phrase is passed to Remove as well, and the removal runs on a
            // thread-pool task.
            var results = await Task.Run(() => GameLoopCleaner.Remove(plan, "REMOVE GAMELOOP"));
            engine.Log(results);
            Say("Removal completed with individual results. Inspect the report for failures or exclusions.");
            ShowText("GameLoop removal results", results);
            // The found executable path is cleared because the removal may have deleted it. The
            // config is then reloaded with a null argument.
            exe = "";
            GameLoopConfig.Load(settings, null);
        }
        catch (Exception exception) { Fail(exception); }
        finally { busy = false; }
    }

    /// <summary>
    /// Shared services for this window: the engine supplies the log, journal and host used during
    /// shutdown, and telemetry supplies frame capture.
    /// </summary>
    readonly Engine engine = new(); readonly Settings settings = new(); readonly Telemetry telemetry = new();
    readonly Dictionary<string, TextBlock> dashboardLabels = new();
    readonly Dictionary<string, ProgressBar> dashboardBars = new();
    readonly Dictionary<string, TextBlock> sidebarLabels = new();
    readonly Dictionary<string, ProgressBar> sidebarBars = new();
    readonly TextBlock activeBadge = new();
    readonly TextBlock sidebarActive = new();
    readonly WrapPanel dashboardTabs = new() { HorizontalAlignment = HorizontalAlignment.Center };
    readonly Dictionary<Polyline, Polygon> chartFills = new();
    readonly List<(string Metric, Polyline Line)> sideCharts = new();
    string dnsFilter = "All Servers";
    string dnsSelected = "Cloudflare";
    string customDnsName = "Custom DNS";
    string customDnsPrimary = "";
    string customDnsSecondary = "";
    string gameLoopGuest = "Connect to check";
    string gameLoopConnection = "Not checked";
    readonly SessionPreferences sessionPreferences = SessionPreferences.Load();
    /// <summary>
    /// priorityManaged and closedApps track process changes made by an optimization session;
    /// sessionNote is the text shown for it.
    /// </summary>
    readonly HashSet<string> priorityManaged = new(); readonly List<ManagedApp> closedApps = new(); readonly HashSet<string> dismissedSessionProcesses = new(); string sessionNote = "No optimization session yet.";
    DateTime lastTrimAttempt = DateTime.MinValue;
    string ramNote = "No memory trimming performed.";
    string graphicsStatus = "Not connected";
    DateTime graphicsLastChecked = DateTime.MinValue;
    string graphicsConnectionDetail = "Not connected";
    string graphicsLastAttemptRoot = "";
    DateTime nextAutomaticAdbRetry = DateTime.MinValue;
    DateTime nextStudioRestartRecheck = DateTime.MinValue;
    readonly StackPanel body = new(); readonly TextBlock status = new(); readonly TextBlock title = new();
    /// <summary>
    /// The interval starts at 500 ms and is reset on Loaded according to the Lightweight
    /// preference.
    /// </summary>
    readonly TextBlock live = new(); readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    readonly List<Sample> samples = new(); readonly List<(string Metric, Polyline Line)> charts = new();
    readonly List<(string Text, TextBlock Label)> labels = new(); readonly Dictionary<string, Button> navigation = new();
    string page = "Dashboard", hardware = "Reading system information…", exe = "", lastSummary = "No completed session yet.";
    readonly List<Sample> sessionSamples = new();
    string profile = "Custom", category = "All"; readonly HashSet<string> selected = new();
    string networkComparisonTarget = "1.1.1.1";
    string networkProbeTarget = "1.1.1.1";
    string networkSessionNote = "Ready · No network settings changed";
    RouteHop[] routeHops = Array.Empty<RouteHop>();
    string routeTarget = "";
    string routeNote = "Run Trace Route to inspect an actual diagnostic path.";
    string networkTab = "Dashboard", networkMode = "Internet"; int networkMinutes = 1;
    string analyzerCustom = "", dnsResultDomain = "";
    readonly List<NetworkPoint> networkHistory = new(); DnsBenchmark[] dnsResults = Array.Empty<DnsBenchmark>();
    readonly Dictionary<string, TextBlock> networkHealthValues = new();
    string dnsAdapter = "", dnsDomain = "example.com";
    /// <summary>
    /// Each DNS reading is kept with the time it was observed.
    /// </summary>
    readonly Dictionary<string, (DateTime Observed, ValueState State)> dnsCurrent = new();
    readonly HashSet<string> dnsReading = new();
    string toolMode = "Ping", toolHost = "8.8.8.8", toolOutput = "No test yet.", toolStatus = "Ready";
    int toolCount = 4, toolPort = 443;
    string toolCompletedIdentity = "";
    /// <summary>
    /// advancedRunning compares names ignoring case, while advancedSelected uses the default
    /// case-sensitive comparer.
    /// </summary>
    readonly HashSet<string> advancedSelected = new(), advancedRunning = new(StringComparer.OrdinalIgnoreCase);
    string advancedFileSearch = "", advancedFileCategory = "All categories";
    readonly Dictionary<string, System.Windows.Controls.Primitives.ToggleButton> featureSwitches = new();
    string optimizerSearch = "";
    readonly HashSet<string> optimizerAlreadySet = new();
    readonly Dictionary<string, (DateTime When, bool Already)> optimizerCurrentReadback = new();
    string presentMonPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Tools", "PresentMon-2.3.1-x64.exe");
    readonly ContentControl referencePageIcon = new();
    readonly TextBlock referenceFps = new() { Text = "— FPS", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brush("#FFFFFF") };
    int responsiveMode = -1;
    DateTime studioLastAutoSyncUtc = DateTime.MinValue;
    public MainWindow()
    {
        // The Tick's automatic ADB step then writes backups.json through this window's journal.
        InstallerAdb.Journal = engine.Journal;
        // The shell is built in the constructor, before any handlers that navigate into it are
        // attached.
        BuildShell();
        // The dashboard is rebuilt only when the width crosses 1200 pixels. For example, 1180 to
        // 1250 changes false to true and navigates; 1250 to 1300 does nothing.
        SizeChanged += (_, e) => { if (IsLoaded && page == "Dashboard" && e.PreviousSize.Width >= 1200 != e.NewSize.Width >= 1200) Navigate(page); };
        Loaded += async (_, _) =>
        {
            // The desktop integration gets callbacks for the overlay, the Live Monitor page and
            // exit. Its hotkey status goes into the startup log.
            desktop = new(this, ToggleOverlay, () => Navigate("Live Monitor"), RequestExit);
            engine.Log("Started V1. " + desktop.HotkeyStatus);
            // Reading the hardware runs on the thread pool, so the window stays responsive while
            // the page shows the placeholder text.
            var hardwareTask = Task.Run(WindowsHost.Hardware);
            hardware = await hardwareTask;
            // A failed executable search is only logged. exe then stays empty.
            try { exe = WindowsHost.FindExe(); }
            catch (Exception exception) { engine.Log(exception.Message); }
            // Navigates again now that the hardware text and the exe path are known.
            Navigate(page);
            try { telemetry.Frames.StartAutomatic(System.IO.Path.Combine(AppContext.BaseDirectory, "Tools", "PresentMon-2.3.1-x64.exe")); }
            catch (Exception exception) { engine.Log("FPS " + exception.Message); }
            // Lightweight mode ticks every 3 seconds instead of every 0.5 seconds.
            timer.Interval = TimeSpan.FromSeconds(sessionPreferences.Lightweight ? 3 : 0.5);
            timer.Tick += async (_, _) => await Tick();
            timer.Start();
            // The mini HUD and the game FPS overlay are skipped only for --ui-test; the capture
            // modes still open them if they are enabled.
            if (!Environment.GetCommandLineArgs().Contains("--ui-test"))
            {
                if (sessionPreferences.MiniHudEnabled) ShowMiniHud();
                if (sessionPreferences.GameFpsEnabled) ShowGameFps();
            }
            // The UI harness and the capture modes start once the window is up; RunUiHarness picks
            // the capture mode itself.
            if (Environment.GetCommandLineArgs().Any(a => a is "--ui-test" or "--reference-capture" or "--studio-only" or "--screenshots-only")) await RunUiHarness();
        };
        Closing += (_, e) =>
        {
            // Once quitting is set, later Closing events pass straight through without running the
            // cleanup again.
            if (quitting) return;
            // Outside a tray Exit request or a UI test or capture run, closing only hides the
            // window, and the process keeps running in the tray.
            if (!exitRequested && !Environment.GetCommandLineArgs().Any(a => a is "--ui-test" or "--reference-capture" or "--studio-only" or "--screenshots-only"))
            {
                e.Cancel = true;
                Hide();
                Say("Running in the system tray. Use its Exit menu to close GameloopFix.");
                return;
            }
            // While any action is running, the close is cancelled and retried later by
            // FinishPendingClose.
            if (busy || actionBusy || graphicsBusy || sessionTransition || ramCleaning)
            {
                e.Cancel = true;
                if (!closeRequested)
                {
                    // closeRequested makes sure repeated close attempts start only one waiter. The
                    // timer is stopped so no new ticks begin.
                    closeRequested = true;
                    timer.Stop();
                    Say("Finishing the current action, then closing safely…");
                    _ = FinishPendingClose();
                }
                return;
            }
            try
            {
                timer.Stop();
                // Every cancellation source is optional, so only the ones that were created are
                // cancelled.
                networkProbe?.Cancel(); analyzerCancel?.Cancel(); dnsCancel?.Cancel(); toolCancel?.Cancel(); rigCancel?.Cancel(); routeCancel?.Cancel(); comparisonCancel?.Cancel();
                StopSession(false);
                EndGameSessionOnExit();
                // Process priorities still held in the journal are restored before the host is
                // disposed.
                var heldPriorities = engine.Journal.Entries.Where(c => c.Kind == "priority" && c.Status != "restored").ToArray();
                if (heldPriorities.Length > 0) engine.Log(engine.Restore(heldPriorities));
                engine.Host.Dispose();
            }
            catch (Exception exception) { engine.Log("EXIT RECOVERY: " + exception.Message); }
            // quitting is set before the child windows close, so later Closing events on this
            // window skip the logic above.
            quitting = true;
            overlay?.Close();
            gameHud?.Close();
            desktop?.Dispose();
            telemetry.Dispose();
        };
        // The Dashboard is shown at construction. Loaded navigates again to whatever page is
        // current by then.
        Navigate("Dashboard");
    }
    /// <summary>
    /// Converts color strings such as "#F5BE78" into brushes. The converter throws on text it
    /// cannot parse.
    /// </summary>
    static SolidColorBrush Brush(string c) => (SolidColorBrush)new BrushConverter().ConvertFromString(c)!;
    /// <summary>
    /// Polls every 100 ms until all busy flags are clear. It then resets closeRequested and calls
    /// Close, which reenters Closing and now runs the cleanup, unless quitting was already set.
    /// </summary>
    async Task FinishPendingClose()
    {
        while (busy || actionBusy || graphicsBusy || sessionTransition || ramCleaning) await Task.Delay(100);
        if (!quitting) { closeRequested = false; Close(); }
    }
    /// <summary>
    /// Setting exitRequested stops Closing from hiding the window to the tray.
    /// </summary>
    void RequestExit() { exitRequested = true; Close(); }
    static TextBlock T(string s, double size = 14, string color = "#ECECEF") => new() { Text = s, FontSize = size, Foreground = Brush(color), Margin = new(0, 3, 0, 7) };
    /// <summary>
    /// The variable is declared before it is assigned, so the click handler can refer to its own
    /// button in the navigation check.
    /// </summary>
    Button B(string s, Action action)
    {
        Button? button = null;
        button = new() { Content = s };
        button.Click += (_, _) =>
        {
            try
            {
                // While an action runs, only navigation buttons and window or stop controls still
                // work: the labels —, □, ×, Cancel, "Turn off", and any label starting with "Stop
                // " or "Cancel ". Everything else only gets a status message.
                if ((actionBusy || graphicsBusy || sessionTransition || ramCleaning) && !navigation.ContainsValue(button!) && s != "—" && s != "□" && s != "×" && s != "Cancel" && s != "Turn off" && !s.StartsWith("Stop ") && !s.StartsWith("Cancel "))
                {
                    Say("An action is running. You can switch tabs; wait before starting another change.");
                    return;
                }
                // Exceptions from the action are caught here, so every button built through B
                // reports failures through Fail.
                action();
            }
            catch (Exception ex) { Fail(ex); }
        };
        return button;
    }
    void Fail(Exception ex) { engine.Log("ERROR " + ex.Message); Say("Action failed: " + ex.Message); MessageBox.Show(this, ex.Message, "GameloopFix — action failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
    void Say(string s) => status.Text = s;
    internal void OpenDashboard() => Navigate("Dashboard");
    internal void OpenPage(string name) => Navigate(name);
    internal void ShowStatus(string text) => Say(text);
    StackPanel Card(string heading, string? description = null) =>
        PremiumCard(heading, description, PageIcon(heading));
    static WrapPanel Row(Panel parent) { var r = new WrapPanel(); parent.Children.Add(r); return r; }
    /// <summary>
    /// Builds a labeled combo box and adds it to the parent. The choices are copied into an array,
    /// and changed is never called with a null selection.
    /// </summary>
    ComboBox Combo(Panel parent, string label, IEnumerable<object> choices, object value, Action<object> changed)
    {
        var box = new StackPanel { Margin = new(0, 0, 12, 0) }; box.Children.Add(T(label, 12, "#929298"));
        var c = new ComboBox { ItemsSource = choices.ToArray(), SelectedItem = value }; box.Children.Add(c); parent.Children.Add(box);
        c.SelectionChanged += (_, _) => { if (c.SelectedItem != null) changed(c.SelectedItem); };
        return c;
    }
}
