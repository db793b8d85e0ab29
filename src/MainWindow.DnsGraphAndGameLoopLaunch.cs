/*
 * Handles custom DNS entry and single-provider benchmarking, plots DNS latency samples on a
 * canvas, toggles the in-game FPS overlay, builds the GameLoop page and polls renderer
 * capabilities for the dashboard. Window fields carry the shared state: the busy flags (dnsBusy,
 * gameLoopGuestChecking, rendererChecking), cached results (dnsResults, installedGameLoop,
 * rendererCapabilities) and connection text. Pages are plain rebuilds, so each async operation
 * updates those fields first and then calls Navigate again to redraw the page it belongs to. Page
 * builders read the cached fields and may start a background check, which later triggers another
 * rebuild.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;
using WFDialogResult = System.Windows.Forms.DialogResult;
using WFFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

using WFNotifyIcon = System.Windows.Forms.NotifyIcon;
using WFContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WFToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WFToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using WFApplication = System.Windows.Forms.Application;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Validates the two typed addresses, wraps them in a DnsProvider, marks it as the selected and
    /// custom provider, then benchmarks it alone through RunOneDns.
    /// </summary>
    void AddCustomDns()
    {
        // Both addresses must parse and be IPv4, so an IPv6 address such as "::1" is rejected.
        // Because of short-circuiting, the secondary address is parsed only after the primary
        // passes.
        if (!IPAddress.TryParse(customDnsPrimary, out var primary) || primary.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            !IPAddress.TryParse(customDnsSecondary, out var secondary) || secondary.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        { Say("Enter valid primary and secondary IPv4 addresses."); return; }
        // The parsed addresses are re-serialised with ToString, so stored values are in canonical
        // form. A blank or whitespace name falls back to "Custom DNS".
        var p = new DnsProvider(string.IsNullOrWhiteSpace(customDnsName) ? "Custom DNS" : customDnsName.Trim(),
            primary.ToString(), secondary.ToString(), "Custom", "User supplied resolvers", "+", "#687D89");
        // Selection is keyed by the primary address string, the same key RunOneDns uses to replace
        // earlier results.
        dnsSelected = p.Primary;
        customProvider = p;
        RunOneDns(p);
    }

    /// <summary>
    /// This is async void, so every exception is caught inside. The dnsBusy flag makes a second
    /// call return at once while a benchmark is running.
    /// </summary>
    async void RunOneDns(DnsProvider provider)
    {
        if (dnsBusy) return;
        // The using disposes the token source when the method ends, after the finally block has
        // already cleared dnsCancel.
        using var cancel = new CancellationTokenSource();
        // Flags are set and the analyzer page is shown before the await, so the page renders in
        // its busy state and dnsCancel is available to cancel the run.
        dnsCancel = cancel; dnsBusy = true; dnsMeasuredAt = DateTime.Now; dnsResultDomain = dnsDomain; Navigate("Network Analyzer");
        try
        {
            var r = await DnsOptimizer.Benchmark(provider, dnsDomain, cancel.Token);
            // Drops any earlier result with the same primary address and appends the new one, so
            // each provider appears once and the latest test moves to the end.
            dnsResults = [.. dnsResults.Where(x => x.Provider.Primary != provider.Primary), r];
            Say($"{provider.Name}: {r.Successes}/{r.Attempts} valid DNS answers.");
        }
        catch (OperationCanceledException) { Say("DNS test cancelled."); }
        catch (Exception ex) { Fail(ex); }
        finally { dnsCancel = null; dnsBusy = false; if (page == "Network Analyzer") Navigate(page); }
    }

    /// <summary>
    /// Redraws the whole graph from dnsResults: a five-line grid with value labels, then one
    /// polyline and one legend entry per provider.
    /// </summary>
    void DrawDnsGraph(Canvas canvas)
    {
        canvas.Children.Clear();
        // Only results that have samples are plotted, and at most the first five in list order.
        var shown = dnsResults.Where(r => r.Samples is { Length: > 0 }).Take(5).ToArray();
        // The plot area is inset 35 px left, 15 px right, 13 px top and 27 px from the bottom.
        // Width comes from ActualWidth with a 100 px floor, while height comes from the Height
        // property.
        double w = Math.Max(100, canvas.ActualWidth), h = canvas.Height, left = 35, right = 15, top = 13, bottom = h - 27;
        // The axis top is the largest sample times 1.2, rounded up to a multiple of 10, with a
        // minimum of 20. For example, a max of 47 gives 56.4, which becomes 60. A max of 10 gives
        // 12, which becomes 20. With no samples the result is 20.
        double maxValue = Math.Max(20, Math.Ceiling(shown.SelectMany(r => r.Samples).DefaultIfEmpty(0).Max() * 1.2 / 10) * 10);
        for (int line = 0; line <= 4; line++)
        {
            double y = top + (bottom - top) * line / 4;
            canvas.Children.Add(new Line { X1 = left, Y1 = y, X2 = w - right, Y2 = y, Stroke = Brush("#293740"), StrokeDashArray = [2, 5] });
            var label = T(((maxValue * (4 - line)) / 4).ToString("F0"), 9, "#8098A6"); Canvas.SetTop(label, y - 7); canvas.Children.Add(label);
        }
        // The grid and scale are already drawn, so the empty state shows a hint over an empty
        // grid.
        if (shown.Length == 0) { var empty = T("Run comparison to plot actual DNS samples", 11, "#91A5B0"); Canvas.SetLeft(empty, 45); Canvas.SetTop(empty, 70); canvas.Children.Add(empty); return; }
        for (int row = 0; row < shown.Length; row++)
        {
            var r = shown[row]; var poly = new Polyline { Stroke = Brush(r.Provider.Color), StrokeThickness = 1.7 };
            // Samples spread evenly from left to right. Math.Max(1, ...) avoids dividing by zero
            // for a single sample, which lands at the left edge. Y is inverted, so a 0 ms sample
            // sits on the bottom line and a sample equal to maxValue sits on the top line.
            for (int i = 0; i < r.Samples.Length; i++) poly.Points.Add(new(left + (w - left - right) * i / Math.Max(1, r.Samples.Length - 1), bottom - (bottom - top) * r.Samples[i] / maxValue));
            canvas.Children.Add(poly);
            // Legend entries sit 115 px apart along the bottom strip, in the same order as the
            // polylines.
            var marker = T($"● {r.Provider.Name}", 9, r.Provider.Color); Canvas.SetLeft(marker, left + row * 115); Canvas.SetTop(marker, h - 16); canvas.Children.Add(marker);
        }
    }

    /// <summary>
    /// Does nothing if the HUD already exists. Otherwise it starts frame capture if needed and
    /// opens the HUD at the saved position. Its callback writes the new position back to
    /// sessionPreferences and saves it. The HUD is then seeded with current frame readings.
    /// </summary>
    void ShowGameFps()
    {
        if (gameHud is not null) return;
        // Capture must be active before the HUD is seeded, or the first readings would come from
        // an inactive source.
        if (!telemetry.Frames.Active) ConfigureFrameCapture();
        gameHud = new GameFpsHud(sessionPreferences.GameFpsX, sessionPreferences.GameFpsY, (x, y) =>
        {
            sessionPreferences.GameFpsX = x; sessionPreferences.GameFpsY = y; sessionPreferences.Save();
        });
        gameHud.Update(telemetry.Frames.ReadGameLoop(), telemetry.Frames.ReadDetailed());
        RefreshOverlayControls();
    }

    /// <summary>
    /// The enable and disable paths each persist GameFpsEnabled and save immediately, so the choice
    /// survives a restart.
    /// </summary>
    void ToggleGameHud()
    {
        if (gameHud is { })
        {
            gameHud.Close();
            // Clearing the field is what lets ShowGameFps create a new HUD next time, since it
            // returns early while gameHud is set.
            gameHud = null;
            sessionPreferences.GameFpsEnabled = false;
            sessionPreferences.Save();
            RefreshOverlayControls();
            Say("Game FPS overlay disabled.");
            return;
        }
        ShowGameFps();
        sessionPreferences.GameFpsEnabled = true;
        sessionPreferences.Save();
        Say("Game FPS overlay enabled and remembered. It remains visible on the desktop; missing frames show — FPS. Exclusive fullscreen can hide desktop overlays.");
    }

    /// <summary>
    /// Builds the GameLoop page into body. If detection throws, it shows only a card with refresh
    /// and locate actions and returns before any other section is built.
    /// </summary>
    void GameLoopLegacyPage()
    {
        // When a visual fixture is set it replaces real detection.
        try { installedGameLoop = gameLoopVisualFixture ?? GameLoopLauncher.Detect(); }
        catch (Exception ex)
        {
            installedGameLoop = null;
            var missing = PremiumCard("Installed emulator", $"GameLoop could not be detected: {ex.Message}", "nav-gameloop");
            missing.Children.Add(Accent(B("Refresh detection", RefreshGameLoop)));
            missing.Children.Add(B("Locate TGB / Global AppMarket.exe", LocateGameLoopInstallation));
            return;
        }
        var install = installedGameLoop;
        var global = install.Edition == "GameLoop Global";
        var currentTarget = "Choose an installed Android engine";
        // Resolves the executable the launch would use and shows only its file name. With a
        // fixture, the launcher path is used for Global and the emulator path otherwise. Any
        // resolution error becomes the displayed text instead of stopping the page.
        try { currentTarget = Path.GetFileName((gameLoopVisualFixture != null ? (global ? install.Launcher : install.Emulator) : global ? GameLoopLauncher.GlobalLaunch(install).Selection.Path : GameLoopLauncher.TgbLaunch(install).Selection.Path)); }
        catch (Exception ex) { currentTarget = "Unavailable: " + ex.Message; }
        var card = PremiumCard("Installed emulator", null, "gameloop");
        var installs = GameLoopLauncher.DetectAll().Select(i => new GameLoopInstallChoice(i)).ToArray();
        // The installation picker appears only when more than one install is detected. It
        // preselects the entry whose root matches the current install, ignoring case.
        if (installs.Length > 1)
            Combo(card, "Detected installation", installs.Cast<object>(), installs.First(c => c.Installation.Root.Equals(install.Root, StringComparison.OrdinalIgnoreCase)), v => SelectGameLoopInstallation((GameLoopInstallChoice)v));
        if (!global)
        {
            GameLoopEngineChoice[] engines = GameLoopLauncher.TgbEngines(install);
            // The engine picker is only for TGB installs, and only when there is a real choice
            // between engines.
            if (engines.Length > 1)
            {
                var selectedEngine = GameLoopLauncher.SelectedTgbEngine(install);
                Combo(card, "TGB Android engine (32-bit / 64-bit)", engines.Cast<object>(), selectedEngine, v => SelectTgbEngine((GameLoopEngineChoice)v));
            }
        }
        card.Children.Add(B("Add another TGB / Global installation", LocateGameLoopInstallation));
        var installRow = new DockPanel { Margin = new Thickness(0, 0, 0, 13) };
        var detected = T($"●  {install.Edition} detected", 11, "#78E3B8"); detected.FontWeight = FontWeights.SemiBold; detected.Margin = new(0);
        DockPanel.SetDock(detected, Dock.Right); installRow.Children.Add(detected);
        installRow.Children.Add(T("Versions are read from installed files on this PC.", 11, "#96ACB8"));
        card.Children.Add(installRow);
        var runtime = GameLoopRuntime.Capture(install.Root, false);
        // Uses two columns below 1120 px of window width and four otherwise. ActualWidth is 0
        // before the first layout, so Width is used in that case.
        var tiles = new UniformGrid { Columns = (ActualWidth > 0 ? ActualWidth : Width) < 1120 ? 2 : 4, Margin = new Thickness(0, 0, 0, 8) };
        // Local helper that closes over tiles and adds a caption, value and detail stack as one
        // surface.
        void Tile(string caption, string value, string detail)
        {
            var tile = new StackPanel();
            tile.Children.Add(T(caption, 10, "#8EA5B0"));
            tile.Children.Add(T(value, 14, "#ECECEF"));
            tile.Children.Add(T(detail, 10, "#96ACB8"));
            tiles.Children.Add(PremiumSurface(tile, 12, new Thickness(0, 0, 8, 8)));
        }
        // When the installed files cannot tell the architecture, the live guest reading is shown
        // instead. This happens only if the emulator window is running and the connection text
        // starts with "Connected".
        var architecture = install.AndroidEngineArchitecture == "Unknown" && runtime.WindowPid is not null && gameLoopConnection.StartsWith("Connected", StringComparison.Ordinal)
            ? gameLoopGuest : install.AndroidEngineArchitecture;
        Tile("Edition", install.Edition, "Installed product metadata");
        Tile("Launcher version", install.LauncherVersion, "AppMarket.exe");
        Tile("Emulator version", install.EmulatorVersion, Path.GetFileName(install.Emulator));
        Tile("Android engine", architecture, install.AndroidEngineArchitecture == "Unknown" ? "Verified running Android guest when connected" : "Installed rootfs architecture");
        card.Children.Add(tiles);

        var details = new StackPanel();
        DividedRow(details, "Install folder", T(install.Root, 11, "#ECECEF"), null);
        DividedRow(details, "Runtime status", T(runtime.WindowPid is not null ? "Selected emulator running" : "Not running", 11, "#ECECEF"), null);
        if (global) DividedRow(details, "Main Android engine", T(runtime.EnginePid is int emulatorEngine ? $"aow_exe.exe · PID {emulatorEngine}" : "Not linked yet", 11, "#ECECEF"), null);
        card.Children.Add(details);

        // Uses the same 1120 px threshold as the tiles: narrow windows stack the two panels in
        // rows, wider ones split them 1.25:1 in columns.
        bool stacked = (ActualWidth > 0 ? ActualWidth : Width) < 1120;
        var layout = new Grid();
        if (stacked)
        {
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        else
        {
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        body.Children.Add(layout);

        var launcher = new StackPanel();
        // The right margin is applied only side by side, to separate the launcher from the
        // connection panel.
        var launcherSurface = PremiumSurface(launcher, 19, new Thickness(0, 0, stacked ? 0 : 14, 15));
        layout.Children.Add(launcherSurface);
        launcher.Children.Add(PremiumTitle("Launch GameLoop", "play"));
        launcher.Children.Add(T(global ? "Global GameLoop opens through this installation's AppMarket.exe." : "TGB starts this installation's AndroidEmulatorEn.exe with the selected Android engine.", 12, "#9FB4C0"));
        var actionGrid = new Grid { Margin = new Thickness(0, 18, 0, 11) };
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var main = Accent(B("▷   Launch GameLoop Normally", () => LaunchGameLoopNormally(true)));
        main.FontSize = 15; main.MinHeight = 55; main.Padding = new Thickness(18, 13, 18, 13); main.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(main, 0); actionGrid.Children.Add(main);
        launcher.Children.Add(actionGrid);
        var helpers = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        // Opens the install root through the shell. A null Process result is turned into an
        // exception, so GameLoopHub reports a failure instead of success.
        helpers.Children.Add(B("Open install folder", () => GameLoopHub("Open folder", i => Process.Start(new ProcessStartInfo { FileName = i.Root, UseShellExecute = true }) ?? throw new("Explorer did not start."), global ? "Install folder opened." : "TGB install folder opened.")));
        // The label is chosen when the page is built. The action removes both desktop and Start
        // Menu links if either exists, and otherwise creates them, so one button toggles the pair.
        helpers.Children.Add(B(GameLoopLauncher.OwnedShortcut() ? "Remove desktop shortcut" : "Create desktop shortcut", () => GameLoopHub("Desktop shortcut", i => { var s = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Gameloop Fix.lnk"); var m = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft/Windows/Start Menu/Programs/Gameloop Fix.lnk"); if (File.Exists(s) || File.Exists(m)) { File.Delete(s); File.Delete(m); return "Owned desktop and Start Menu shortcuts removed."; } GameLoopLauncher.CreateDesktopShortcut(null, i); return "Owned desktop and Start Menu shortcuts made by Gameloop Fix."; }, "Desktop shortcut updated.")));
        foreach (Button item in helpers.Children.OfType<Button>()) item.Margin = new Thickness(0, 0, 8, 0);
        launcher.Children.Add(helpers);
        var targetSurface = new StackPanel { Margin = new Thickness(0, 5, 0, 0) };
        targetSurface.Children.Add(T(global ? "●  GLOBAL APPMARKET LAUNCH" : "●  TGB ANDROID ENGINE LAUNCH", 10, "#74D9AD"));
        targetSurface.Children.Add(T(currentTarget, 12, "#D9E6EB"));
        launcher.Children.Add(PremiumSurface(targetSurface, 12, new Thickness(0)));

        var connection = new StackPanel();
        var row = PremiumSurface(connection, 19, new Thickness(0, 0, 0, 15));
        // Places the connection panel in the second row when stacked, or in the second column
        // otherwise.
        if (stacked) Grid.SetRow(row, 1); else Grid.SetColumn(row, 1);
        layout.Children.Add(row);
        connection.Children.Add(PremiumTitle("Connection & version details", "net"));
        DividedRow(connection, "Android connection", T(gameLoopConnection, 11, "#ECECEF"), null);
        DividedRow(connection, "Android guest 32/64-bit", T(gameLoopGuest, 11, "#ECECEF"), null);
        DividedRow(connection, "Emulator process", T(global && runtime.Running ? "Window + main engine linked" : runtime.WindowPid != null ? "Selected emulator running" : "Not running", 11, "#ECECEF"), null);
        DividedRow(connection, "Launch target", T(currentTarget, 11, "#ECECEF"), null);
        var connectionActions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var reconnect = B("Reconnect", new Action(ReadGameLoopGuest)); connectionActions.Children.Add(reconnect);
        connection.Children.Add(connectionActions);
        connection.Children.Add(T("Guest architecture is read from verified GameLoop Android when connected.", 10, "#8EA5B0"));

        var tools = PremiumCard("GameLoop tools", null, "tools");
        var tool = new UniformGrid { Columns = 4 };
        // Each tuple holds the button caption, the page to navigate to, and the tooltip text.
        var toolItems = new[] { ("GameLoop Studio","GameLoop Studio","CPU · RAM · resolution · device"), ("Graphics Editor","Graphics Editor","PUBG settings and backups"), ("Live Monitor","Live Monitor","Performance recording and live readings"), ("Gameloop Cleaner","Gameloop Cleaner","Installed component review") };
        foreach (var (name, destination, hint) in toolItems)
        {
            var b = B(name, () => Navigate(destination)); var item = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            item.Children.Add(Icon(NavigationIconKey(destination), 20, "#D9E8EF", true)); var label = T(name, 12, "#ECECEF"); label.Margin = new(9, 0, 0, 0); item.Children.Add(label); b.Content = item; b.ToolTip = hint;
            b.Padding = new Thickness(13, 18, 13, 18); b.Margin = new Thickness(0, 0, 9, 0); tool.Children.Add(b);
        }
        tools.Children.Add(tool);

        SessionControlCard();

        // Starts the guest check automatically only for a real install whose emulator window is
        // running, when the connection has not been checked and no check is in flight, and never
        // in a "--ui-test" run. The task is discarded because it handles its own errors.
        if (gameLoopVisualFixture is null && runtime.WindowPid is not null && gameLoopConnection == "Not checked" &&
            !gameLoopGuestChecking && !Environment.GetCommandLineArgs().Contains("--ui-test"))
            _ = ReadGameLoopGuestAsync(install.Root);
    }

    /// <summary>
    /// Reads the guest architecture off the UI thread and records it only if the detected install
    /// still has the same root. Any failure marks the connection as unavailable. The page is
    /// redrawn afterwards.
    /// </summary>
    async Task ReadGameLoopGuestAsync(string root)
    {
        // Set before the await so that page rebuilds in the meantime skip starting a second check.
        gameLoopGuestChecking = true;
        try
        {
            var architecture = await Task.Run(GameLoopLauncher.GuestArchitecture);
            // The user may switch installations while the guest check is running.
            if (GameLoopLauncher.Detect().Root.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                gameLoopGuest = architecture;
                gameLoopConnection = "Connected to verified local GameLoop";
            }
        }
        catch { gameLoopConnection = "Unavailable"; gameLoopGuest = "Connect to check"; }
        finally { gameLoopGuestChecking = false; }
        // Redraws only after the flag is cleared in finally, so the rebuilt page sees the final
        // connection state.
        if (page == "GameLoop") Navigate("GameLoop");
    }

    /// <summary>
    /// Lets the user pick an AppMarket.exe by hand. Cancelling the dialog returns silently, and
    /// registration errors go to Fail.
    /// </summary>
    void LocateGameLoopInstallation()
    {
        var dialog = new OpenFileDialog { Title = "Locate TGB or Global AppMarket.exe", Filter = "GameLoop AppMarket|AppMarket.exe", CheckFileExists = true, Multiselect = false };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            installedGameLoop = GameLoopLauncher.RegisterLauncher(dialog.FileName);
            // Clears the saved target before reloading config, so a target from the previous
            // installation is not reused.
            settings.Target = "";
            GameLoopConfig.Load(settings, null);
            Navigate("GameLoop");
            Say($"Selected {installedGameLoop.Edition} installation: {installedGameLoop.Root}");
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Uses the cached install, or detects one and caches it. The launch selection is resolved only
    /// so its path can be logged. Errors from detection or start propagate to the caller, and any
    /// normal return is true.
    /// </summary>
    bool LaunchGameLoopNormally(bool navigate = false)
    {
        var install = installedGameLoop ?? (installedGameLoop = GameLoopLauncher.Detect());
        var selection = install.Edition == "GameLoop Global" ? GameLoopLauncher.GlobalLaunch(install).Selection : GameLoopLauncher.TgbLaunch(install).Selection;
        GameLoopLauncher.Start(null, install);
        engine.Log("GameLoop launch requested: " + selection.Path);
        Say("GameLoop emulator launch requested.");
        if (navigate) Navigate("GameLoop");
        return true;
    }

    /// <summary>
    /// Opens the bundled TGB guide from the app's Installers folder in Notepad, throwing if the
    /// file is absent or Notepad did not start.
    /// </summary>
    void OpenTgbGuide()
    {
        var guide = Path.Combine(AppContext.BaseDirectory, "Installers", "Chinese_GameLoop_Installation_Guide.txt");
        if (!File.Exists(guide))
            throw new FileNotFoundException("Bundled Chinese TGB guide is missing.", guide);

        var psi = new ProcessStartInfo("notepad.exe") { UseShellExecute = true };
        psi.ArgumentList.Add(guide);
        // The using only releases the Process handle; Notepad keeps running.
        using var process = Process.Start(psi);
        if (process is null) throw new IOException("Notepad did not start.");
    }

    /// <summary>
    /// Shows a modal chooser and returns the picked launch selection, or null if the user cancels
    /// or closes the window. A failed pick shows its message in red and leaves the dialog open for
    /// another try.
    /// </summary>
    GameLoopLaunchSelection? ChooseGameLoopLaunch(GameLoopInstallation install)
    {
        GameLoopLaunchSelection? selected = null;
        var choice = Dialog("Choose GameLoop launch source");
        choice.Width = 550; choice.Height = 270;
        var p = new StackPanel { Margin = new Thickness(22) };
        p.Children.Add(T("How do you normally start this GameLoop installation?", 17, "#ECECEF"));
        p.Children.Add(T("Choose your working shortcut or the emulator's executable. This is saved for future runs.", 12, "#9EB2BD"));
        var problem = T("", 11, "#F58998"); problem.TextWrapping = TextWrapping.Wrap; problem.Margin = new(0,8,0,0);
        var actions = new WrapPanel { Margin = new(0,19,0,0) };
        actions.Children.Add(B("Shortcut location", () =>
        {
            try { selected = GameLoopLauncher.KeptShortcutSelection(install); choice.Close(); }
            catch (Exception ex) { problem.Text = ex.Message; }
        }));
        actions.Children.Add(B("Select .exe", () =>
        {
            var dialog = new OpenFileDialog { Title = "Select GameLoop launch executable", Filter = "Executable files (*.exe)|*.exe", CheckFileExists = true, Multiselect = false };
            // The chooser window is the owner, so the file dialog stays above it.
            if (dialog.ShowDialog(choice) != true) return;
            try { selected = GameLoopLauncher.ManualSelection(install, dialog.FileName, "User-selected executable"); choice.Close(); }
            catch (Exception ex) { problem.Text = ex.Message; }
        }));
        actions.Children.Add(B("Cancel", choice.Close));
        foreach (Button b in actions.Children.OfType<Button>()) { b.Padding = new(14,10,14,10); b.Margin = new(0,0,8,0); }
        p.Children.Add(actions);
        p.Children.Add(problem);
        choice.Content = p;
        // Blocks until one of the button handlers closes the window. The handlers set selected
        // through the closure before closing.
        choice.ShowDialog();
        return selected;
    }

    /// <summary>
    /// Clearing the cache forces a fresh Detect on rebuild. Resetting the connection to "Not
    /// checked" lets the page start the automatic guest check again if the emulator is running.
    /// </summary>
    void RefreshGameLoop()
    {
        installedGameLoop = null;
        gameLoopConnection = "Not checked";
        gameLoopGuest = "Connect to check";
        Navigate("GameLoop");
    }

    /// <summary>
    /// True only when at least one renderer row exists and none can be set. Null or empty
    /// capabilities count as not blocked.
    /// </summary>
    bool RendererPriorityBlocked => rendererCapabilities is { Length: > 0 } rows && rows.All(r => !r.CanSet);

    /// <summary>
    /// Throttles reads to one every 10 seconds and skips while one is running. The read is posted
    /// to the dispatcher, so it runs after the current UI work.
    /// </summary>
    void QueueRendererCapabilities()
    {
        if (!rendererChecking && (DateTime.Now - rendererChecked).TotalSeconds > 10)
            Dispatcher.BeginInvoke(new Action(ReadRendererCapabilities));
    }

    /// <summary>
    /// Refreshes the renderer list on a worker thread. It redraws the dashboard after the first
    /// read or when the blocked state flips. A failed read is only logged and leaves
    /// rendererChecked unchanged.
    /// </summary>
    async void ReadRendererCapabilities()
    {
        if (rendererChecking) return;
        rendererChecking = true;
        // Snapshots the state before the read, so the finally block can tell whether the dashboard
        // needs redrawing.
        bool was = RendererPriorityBlocked, empty = rendererCapabilities is null;
        try { rendererCapabilities = await Task.Run(GameSessionApps.Renderers); rendererChecked = DateTime.Now; }
        catch (Exception ex) { engine.Log("Renderer access: " + ex.Message); }
        finally
        {
            rendererChecking = false;
            // Skips redrawing while the app is quitting or when another page is showing.
            if (!quitting && (empty || was != RendererPriorityBlocked) && page == "Dashboard") Navigate(page);
        }
    }
}
