/*
 * Saves edited GameLoop emulator preferences in a fixed order: plan, confirm, apply, then verify.
 * It then records the result and reloads the live settings from what is installed. It also builds
 * the Studio page's hardware summary and preset buttons, restarts the emulator, relaunches the app
 * elevated, and runs headless capture modes that render pages to PNG and write result files.
 * Saving works on a copy of the settings, and each backend step runs through Backend with its own
 * status text. The summary builder returns a refresh delegate so the tiles can be updated in
 * place. Every capture mode stops the timer, switches to explicit shutdown and exits with code 0
 * or 1 from its results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Wrapper for UI handlers. SaveStudioCore catches every exception itself, so nothing escapes
    /// this async void.
    /// </summary>
    private async void SaveStudio(string module)
    {
        await SaveStudioCore(module, null);
    }

    /// <summary>
    /// When prepared is given, that Settings object is saved instead of the live settings. Either
    /// way only a copy is used from here on.
    /// </summary>
    private async Task SaveStudioCore(string module, Settings? prepared = null)
    {
        try
        {
            // The copy fixes the values, so planning, applying and verifying all see the same
            // choices even if the user edits the page while a backend step is awaited.
            var snapshot = (prepared ?? settings).Copy();
            // An empty plan ends here without a confirmation prompt. The page is redrawn so it
            // reflects the current state.
            var plan = await Backend<System.Collections.Generic.List<Change>>("Preparing GameLoop preferences…", () => PlanStudio(snapshot, module));
            if (plan.Count == 0)
            {
                Navigate(page);
                Say("No edited GameLoop preferences need saving.");
                return;
            }
            // Cancelling the confirmation returns before ApplyStudio runs, so nothing is written.
            if (!Confirm("Apply GameLoop settings", StudioReview.Preview(snapshot, plan)))
                return;
            await Backend<string>("Applying GameLoop settings…", () => ApplyStudio(snapshot, plan, module));
            // A failed verification becomes an exception. The catch then reports it through Fail,
            // and the verification record, profile sync and reload below are all skipped.
            if (!await Backend<bool>("Checking saved GameLoop preferences…", () => VerifyStudio(snapshot, plan)))
                throw new IOException("Some GameLoop settings did not verify after applying. Your previous choices are available in Backups & Restore.");
            // Read after applying. It only chooses between the restart message and the start
            // message.
            var running = WindowsHost.EmulatorRunning;
            // Stores the target and plan with StudioVerification. Restart later calls
            // RecheckAfterEmulatorStops once the emulator has closed.
            StudioVerification.Save(snapshot.Target, plan);
            SyncStudioProfile(snapshot);
            // Reloads the live settings from what is now installed, so the redrawn page shows
            // saved values rather than the draft.
            GameLoopConfig.Load(settings, null);
            Navigate(page);
            var message = running
                ? "Settings saved and verified. Restart only the Android emulator to activate them; AppMarket can stay open. GameLoopFix will check the saved choices again after Android closes."
                : "Settings saved and verified. Start the Android emulator to load them; AppMarket can stay open.";
            Say(message);
            ShowText("GameLoop settings saved", message);
        }
        catch (Exception failure) { Fail(failure); }
    }

    // SaveStudioCore's three steps and the profile summary, over the scopes in MainWindow.28.cs.
    private List<Change> PlanStudio(Settings snapshot, string module) => new PlanRunScope { snapshot = snapshot, scope = new PlanScope { owner = this, module = module } }.BuildPlan();
    /// <summary>
    /// Gets the module, like PlanStudio. VerifyStudio below builds its PlanScope without one.
    /// </summary>
    private string ApplyStudio(Settings snapshot, List<Change> plan, string module) => new PlanRunScope { snapshot = snapshot, plan = plan, scope = new PlanScope { owner = this, module = module } }.ApplyPlan();
    private bool VerifyStudio(Settings snapshot, List<Change> plan) => new PlanRunScope { snapshot = snapshot, plan = plan, scope = new PlanScope { owner = this } }.PlanApplied();
    /// <summary>
    /// Used as the predicate that finds the session profile matching the current settings in
    /// StudioProfileOverview.
    /// </summary>
    private bool MatchesStudioSettings(HardwareProfileDef profile) => new HardwareSummaryScope { owner = this }.MatchesResolution(profile);
    /// <summary>
    /// Hands the summary's text blocks and sync badge to HardwareSummaryScope.Refresh, which writes
    /// the current values into them.
    /// </summary>
    private void RefreshStudioSummary(TextBlock[] values, TextBlock[] notes, TextBlock? chipLabel, TextBlock engineText, TextBlock syncText, Border syncBadge) =>
        new HardwareSummaryScope { owner = this, values = values, notes = notes, chipLabel = chipLabel, engineText = engineText, syncText = syncText, syncBadge = syncBadge }.Refresh();
    /// <summary>
    /// Click action of each preset button built in StudioProfileOverview.
    /// </summary>
    private void SelectStudioProfile(HardwareProfileDef option) => new HardwareProfileOption { option = option, summary = new HardwareSummaryScope { owner = this } }.Load();

    /// <summary>
    /// Shows saved preferences that changed outside the page while Studio is open and nothing is
    /// edited, so unsaved edits are never replaced. Detection is throttled to once every 2 s,
    /// because the Tick calls this every time.
    /// </summary>
    private void RefreshStudioInstalledValues()
    {
        // Returns early off the Studio page, when any field or the model is edited, or within 2 s
        // of the last check. For example, a tick 1.5 s after the last check returns here, while
        // one at 2.1 s goes on.
        if (page != "GameLoop Studio" || settings.EditedFields.Count > 0 || settings.ModelEdited || DateTime.UtcNow - studioLastAutoSyncUtc < TimeSpan.FromSeconds(2))
            return;
        // The stamp is set before loading, so even a load that throws is retried no more than once
        // every 2 s.
        studioLastAutoSyncUtc = DateTime.UtcNow;
        var fresh = new Settings();
        // Loads into a throwaway Settings so the live one is untouched. The current target is
        // passed only while Targets() still lists it; otherwise null is passed.
        GameLoopConfig.Load(fresh, GameLoopConfig.Targets().Contains(settings.Target) ? settings.Target : null);
        // Nothing changed if the loaded target matches and every freshly loaded key has the same
        // value as before. For example, a fresh VMCpuCount of "4" against a stored "8" fails the
        // check and triggers a reload.
        if (fresh.LoadedTarget == settings.LoadedTarget && fresh.LoadedValues.All(v => settings.LoadedValues.GetValueOrDefault(v.Key) == v.Value))
            return;
        // Only now is the live settings object reloaded. Navigate then rebuilds the page from it.
        GameLoopConfig.Load(settings, null);
        Navigate(page);
    }

    /// <summary>
    /// Adds the summary grid and the preset row to card. Returns the refresh delegate so the caller
    /// can update the tiles later without rebuilding them.
    /// </summary>
    private Action StudioProfileOverview(Panel card)
    {
        var current = SessionHardwareProfiles.FirstOrDefault(MatchesStudioSettings);
        // An iPad resolution takes priority over any matching profile. With neither, the key is
        // "Custom", which highlights a preset only if one has that key.
        var activeKey = GameLoopConfig.IsIpadResolution(settings.Resolution) ? "iPad" : current?.Key ?? "Custom";
        var summary = new Grid { Margin = new Thickness(0, 0, 0, 11) };
        // The left column gets 0.94 of the width and the right column 1.06.
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.94, GridUnitType.Star) });
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.06, GridUnitType.Star) });
        var tiles = new Border[3];
        var values = new TextBlock[3];
        var notes = new TextBlock[3];
        TextBlock? chipLabel = null;
        var labels = new[] { "DISPLAY PROFILE", "RESOLUTION", "CPU / MEMORY" };
        // Tiles are built in label order. Only tile 2 returns a chip label, so chipLabel ends up
        // as that one.
        for (var index = 0; index < 3; index++)
        {
            var tile = StudioSummaryTile(index, labels[index], out values[index], out notes[index], out var chip);
            if (chip != null)
                chipLabel = chip;
            tiles[index] = tile;
        }
        // Tile 0, the tall primary tile, fills the left column alone.
        tiles[0].Margin = new Thickness(0, 0, 9, 0);
        summary.Children.Add(tiles[0]);

        // The right column is a 2x2 grid: tiles 1 and 2 sit in row 0, and the engine and sync
        // badges in row 1.
        var details = new Grid();
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(details, 1);
        summary.Children.Add(details);
        tiles[1].Margin = new Thickness(0, 0, 5, 0);
        details.Children.Add(tiles[1]);
        tiles[2].Margin = new Thickness(5, 0, 0, 0);
        Grid.SetColumn(tiles[2], 1);
        details.Children.Add(tiles[2]);

        // Starts empty. The refresh delegate fills it, just as it fills the tile values and notes.
        var engineText = T("", 11, "#FF9AAF");
        engineText.FontWeight = FontWeights.SemiBold;
        engineText.VerticalAlignment = VerticalAlignment.Center;
        var engineBadge = new Border
        {
            Child = engineText,
            Background = Brush("#26141F"),
            BorderBrush = Brush("#A72B47"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 8, 5, 0)
        };
        Grid.SetRow(engineBadge, 1);
        details.Children.Add(engineBadge);

        var syncText = T("", 11, "#A9DCCB");
        syncText.FontWeight = FontWeights.SemiBold;
        syncText.VerticalAlignment = VerticalAlignment.Center;
        var syncBadge = new Border
        {
            Child = syncText,
            Background = Brush("#102B28"),
            BorderBrush = Brush("#326658"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(5, 8, 0, 0)
        };
        Grid.SetColumn(syncBadge, 1);
        Grid.SetRow(syncBadge, 1);
        details.Children.Add(syncBadge);
        card.Children.Add(summary);

        // The closure keeps these exact elements, so each later call rewrites them in place.
        Action refresh = () => RefreshStudioSummary(values, notes, chipLabel, engineText, syncText, syncBadge);
        // Called once now so the tiles show values before the page is first drawn.
        refresh();

        var presets = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 10) };
        // One button per session profile, four to a row.
        foreach (var option in SessionHardwareProfiles)
        {
            // The "iPad" profile is labelled "iPad view"; every other profile shows its key.
            var button = B(option.Key == "iPad" ? "iPad view" : option.Key, () => SelectStudioProfile(option));
            button.Margin = new Thickness(0, 0, 8, 0);
            button.MinHeight = 36;
            button.ToolTip = option.Tier + " · " + option.Note;
            // Only the button whose key equals activeKey, as computed when the page was built, is
            // accented.
            if (option.Key == activeKey)
                Accent(button);
            presets.Children.Add(button);
        }
        card.Children.Add(presets);
        return refresh;
    }

    /// <summary>
    /// Builds one summary tile: a gradient surface, decorative art chosen by index, and a caption,
    /// value and note. The value and note blocks go out for the refresh to fill. Only index 2 also
    /// returns the chip label.
    /// </summary>
    private static Border StudioSummaryTile(int index, string label, out TextBlock value, out TextBlock note, out TextBlock? chipLabel)
    {
        chipLabel = null;
        var surface = new Grid { ClipToBounds = true };
        // Angle 0 makes the gradient run left to right, into a colour that differs for the
        // resolution tile.
        surface.Background = new LinearGradientBrush(Brush("#07131B").Color, Brush(index == 1 ? "#172837" : "#191B26").Color, 0);
        // Fixed 142x82 art on the right. It is not hit-testable, so it never takes clicks, and the
        // surface's ClipToBounds crops it to the tile.
        var art = new Canvas
        {
            Width = 142,
            Height = 82,
            HorizontalAlignment = HorizontalAlignment.Right,
            Opacity = 0.82,
            IsHitTestVisible = false
        };
        if (index == 0)
        {
            // Four parallel diagonals, each rising 76 units to the right across the full height.
            // The one starting at 78 is drawn thicker and in a stronger colour.
            foreach (var x in new[] { 18, 48, 78, 108 })
                art.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = x,
                    Y1 = 82,
                    X2 = x + 76,
                    Y2 = 0,
                    Stroke = Brush(x == 78 ? "#8B2035" : "#3D2431"),
                    StrokeThickness = x == 78 ? 2 : 1
                });
            art.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 54,
                Height = 54,
                Fill = Brush("#26313B"),
                Stroke = Brush("#7A2031"),
                StrokeThickness = 2,
                Opacity = 0.7,
                Margin = new Thickness(65, 14, 0, 0)
            });
        }
        else if (index == 1)
        {
            // Two overlapping triangles with a short highlight line near the peak of the second.
            art.Children.Add(new System.Windows.Shapes.Polygon
            {
                Points = new PointCollection { new Point(0, 82), new Point(43, 23), new Point(80, 82) },
                Fill = Brush("#243746"),
                Stroke = Brush("#536C79"),
                StrokeThickness = 1
            });
            art.Children.Add(new System.Windows.Shapes.Polygon
            {
                Points = new PointCollection { new Point(47, 82), new Point(108, 6), new Point(142, 82) },
                Fill = Brush("#1B303F"),
                Stroke = Brush("#435D6B"),
                StrokeThickness = 1
            });
            art.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 100,
                Y1 = 17,
                X2 = 108,
                Y2 = 6,
                Stroke = Brush("#A8BAC5"),
                StrokeThickness = 2
            });
        }
        else
        {
            // The chip is rotated -18 degrees about its own centre, because the origin is 0.5,
            // 0.5.
            var chip = new Border
            {
                Width = 75,
                Height = 64,
                Background = Brush("#27343E"),
                BorderBrush = Brush("#A62C3E"),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(6),
                RenderTransform = new RotateTransform(-18),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            // Empty here. The refresh delegate writes its text.
            chipLabel = new TextBlock
            {
                Foreground = Brush("#EAF4F8"),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                LineHeight = 17
            };
            chip.Child = chipLabel;
            Canvas.SetLeft(chip, 62);
            Canvas.SetTop(chip, 7);
            art.Children.Add(chip);
        }
        surface.Children.Add(art);

        // Index 0 gets a wider left margin here, and below a larger icon, caption, value and note,
        // which sets it apart as the primary tile.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(index == 0 ? 19 : 14, 8, 12, 8) };
        var heading = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = Icon(index == 2 ? "chip" : "monitor", index == 0 ? 23 : 19, index == 1 ? "#FF2945" : "#AFC9D5", true);
        icon.Margin = new Thickness(0, 0, 8, 0);
        heading.Children.Add(icon);
        var caption = T(label, index == 0 ? 11 : 9, "#A8BAC4");
        caption.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(caption);
        text.Children.Add(heading);
        value = T("", index == 0 ? 25 : 17, "#F5FAFC");
        value.FontWeight = FontWeights.Bold;
        value.Margin = new Thickness(0, index == 0 ? 11 : 4, 0, 0);
        text.Children.Add(value);
        note = T("", index == 0 ? 11 : 9, "#A8BAC4");
        note.Margin = new Thickness(0, index == 0 ? 9 : 3, 0, 0);
        text.Children.Add(note);
        surface.Children.Add(text);

        // Tile 0 is 133 high and the others 87, so the right column's two small tiles plus the
        // badge row sit beside the large tile.
        return new Border
        {
            Child = surface,
            Height = index == 0 ? 133 : 87,
            CornerRadius = new CornerRadius(7),
            BorderBrush = Brush(index == 1 ? "#314857" : "#8B2639"),
            BorderThickness = new Thickness(index == 0 ? 2 : 1)
        };
    }

    /// <summary>
    /// Matches profiles by exact resolution only. The first match's key is stored, or "Custom" when
    /// none matches.
    /// </summary>
    private void SyncStudioProfile(Settings saved)
    {
        var profile = SessionHardwareProfiles.FirstOrDefault(p => p.Resolution == saved.Resolution);
        sessionPreferences.HardwareProfile = profile?.Key ?? "Custom";
        if (profile != null)
        {
            // Writes the saved CPU and RAM into the options object HardwareOptions returns for the
            // matched profile, before the preferences are saved.
            var options = HardwareOptions(profile);
            options.Cpu = saved.Cpu;
            options.Ram = saved.Ram;
        }
        sessionPreferences.Save();
    }

    /// <summary>
    /// Lazy lookup. A found path is cached in exe, while a null or empty result makes the next call
    /// search again.
    /// </summary>
    private string Exe()
    {
        if (string.IsNullOrEmpty(exe))
            exe = WindowsHost.FindExe();
        return exe;
    }

    private async void Restart()
    {
        if (!Confirm("Restart Android emulator", "Save your game first. GameLoopFix will close only the selected Android emulator and check your saved settings. TGB reopens directly; for Global, launch the game again from the still-open AppMarket."))
            return;
        // busy stays true for the whole restart and is cleared in finally, even on failure.
        busy = true;
        try
        {
            DesktopTools.CloseEmulator();
            // Polls up to 12 times, one second apart, so it waits about 12 s at most for the
            // emulator to exit.
            for (var attempt = 0; attempt < 12 && WindowsHost.EmulatorRunning; attempt++)
                await Task.Delay(1000);
            // Still running after the wait ends the restart with an error. Nothing is killed.
            if (WindowsHost.EmulatorRunning)
                throw new IOException("GameLoop Android is still running. No processes were force-killed.");
            // The recheck runs on the thread pool so the window stays responsive.
            await Task.Run(() => StudioVerification.RecheckAfterEmulatorStops(engine));
            // GameLoop Global with the launcher still open returns without relaunching. Any other
            // case falls through to LaunchGameLoopNormally(false).
            if (GameLoopLauncher.Detect().Edition == "GameLoop Global" && WindowsHost.GameLoopLauncherRunning)
            {
                Say("Settings ready. Launch the game again from the still-open AppMarket; it does not need to restart.");
                return;
            }
            LaunchGameLoopNormally(false);
        }
        catch (Exception failure) { Fail(failure); }
        finally { busy = false; }
    }

    private void Elevate()
    {
        if (WindowsHost.Admin)
        {
            Say("Already running as administrator.");
            return;
        }
        // Refuses to elevate while a usage recording is running, because this instance is about to
        // exit.
        if (sessionStart.HasValue)
            throw new IOException("End the current usage recording before restarting as administrator.");
        if (!Confirm("Restart as administrator", "Close this instance and start GameloopFix with a Windows administrator prompt? Existing backups stay available."))
            return;
        // The path goes inside a single-quoted PowerShell string, where a quote is written twice.
        // A folder named it's becomes it''s.
        var path = Environment.ProcessPath!.Replace("'", "''");
        // A hidden PowerShell waits 2 s and then uses Start-Process with RunAs, which brings up
        // the Windows administrator prompt. The delay gives RequestExit time to close this
        // instance first.
        Process.Start(new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-NoProfile", "-Command", "Start-Sleep -Seconds 2; Start-Process -FilePath '" + path + "' -Verb RunAs" }
        });
        RequestExit();
    }

    /// <summary>
    /// The page name is the argument after captureIndex, or Dashboard when there is none. With
    /// arguments exe, a switch at index 1 and "My Rig", captureIndex 1 selects "My Rig".
    /// </summary>
    private async Task CaptureReferencePage(int captureIndex)
    {
        // Explicit shutdown stops Close() from ending the app before Shutdown(exit) sets the exit
        // code. Stopping the timer means only the Tick calls below change the page.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        timer.Stop();

        var arguments = Environment.GetCommandLineArgs();
        var target = captureIndex + 1 < arguments.Length ? arguments[captureIndex + 1] : "Dashboard";
        var folder = Path.Combine(AppContext.BaseDirectory, "ui-reference-review");
        Directory.CreateDirectory(folder);
        // Stays 1 unless every step up to the PASS line completes.
        var exit = 1;
        try
        {
            // The two listed pages are captured at 800x852 and every other page at 1672x941.
            Width = target is "Gameloop Cleaner" or "Install Gameloop" ? 800 : 1672;
            Height = target is "Gameloop Cleaner" or "Install Gameloop" ? 852 : 941;
            WindowState = WindowState.Normal;
            if (target == "GameLoop")
            {
                // A safe, detected GameLoop state for review only; do not write preferences or files.
                gameLoopVisualFixture = new GameLoopInstallation(
                    @"D:\Program Files\TxGameAssistant",
                    Path.Combine(@"D:\Program Files\TxGameAssistant", "AppMarket.exe"),
                    Path.Combine(@"D:\Program Files\TxGameAssistant", "ui", "AndroidEmulatorEx.exe"),
                    "GameLoop Global", "3.71.3146.81", "3.91.5372.81", "64-bit");
                status.Text = "VISUAL QA FIXTURE · No installed GameLoop was changed";
            }
            // Data for these pages is loaded before Navigate, so the page is built with it.
            if (target == "My Rig")
                await LoadRig();
            if (target == "RAM Cleaner")
                ramApps = await Task.Run(GameSessionApps.List);
            Navigate(target);
            // Awaiting an empty action at ApplicationIdle waits until the dispatcher has finished
            // its pending higher-priority work, such as layout and rendering.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // These two pages get 120 ticks, 500 ms apart, which is about a minute of samples.
            // Other pages just wait 400 ms.
            if (target is "Dashboard" or "Live Monitor")
                for (var sample = 0; sample < 120; sample++) { await Tick(); await Task.Delay(500); }
            else await Task.Delay(400);
            UpdateLayout();
            // AddMarkerLayout writes one line for each of these texts, giving its position or
            // MISSING.
            var markers = new[] { "GameLoop Studio", "CPU & MEMORY", "DISPLAY & DEVICE", "PUBG MOBILE game settings", "Joystick response", "Review & save settings", "Apply Settings", "Launch & maintenance", "Game connection", "Quick presets", "Fine-tune · battle and lobby", "Session controls", "GameLoop tools", "Installed emulator", "Launch GameLoop", "Connection & version details", "System Performance Enhancements", "Default", "High Performance", "Custom", "All categories", "Apply selected", "Windows Game Mode", "High performance plan", "CPU & RAM allocation", "Normal Resolutions", "iPad View Resolutions", "Render DPI", "Premium models", "Logical processors", "RAM allocation", "DirectX+ rendering preference", "Render optimization", "Android root access", "Anti-aliasing", "Reload installed values" };
            var layout = new System.Collections.Generic.List<string>();
            AddMarkerLayout(markers, layout);
            // Each top-level body element gets a SECTION line. For a Border whose child is a Grid,
            // the elements in that grid's StackPanel columns also get SECTIONCHILD lines. A child
            // that throws is skipped, and the rest are still written.
            foreach (var child in body.Children.OfType<FrameworkElement>())
                try
                {
                    var position = child.TranslatePoint(new Point(0, 0), this);
                    layout.Add($"SECTION {child.GetType().Name}\t{position.X:F1}\t{position.Y:F1}\t{child.ActualWidth:F1}\t{child.ActualHeight:F1}");
                    if (child is Border card && card.Child is Grid grid)
                        foreach (var column in grid.Children.OfType<StackPanel>())
                            foreach (var descendant in column.Children.OfType<FrameworkElement>())
                            {
                                var descendantPosition = descendant.TranslatePoint(new Point(0, 0), this);
                                layout.Add($"SECTIONCHILD {descendant.GetType().Name}\t{descendantPosition.X:F1}\t{descendantPosition.Y:F1}\t{descendant.ActualWidth:F1}\t{descendant.ActualHeight:F1}");
                            }
                }
                catch { }
            // The TSV name replaces only spaces, while the PNG name below also replaces "&" with
            // "and".
            File.WriteAllLines(Path.Combine(folder, target.Replace(" ", "-") + "-layout.tsv"), layout);
            var visual = (FrameworkElement)Content!;
            // Rendering at 96 DPI makes the bitmap's pixel size equal the content's size in
            // device-independent units.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            var safe = target.Replace(" ", "-").Replace("&", "and");
            using (var output = File.Create(Path.Combine(folder, safe + ".png")))
                encoder.Save(output);
            // The result file is overwritten on each run, with PASS and the bitmap size here, or
            // FAIL and the exception text in the catch.
            File.WriteAllText(Path.Combine(folder, "last-result.txt"), "PASS " + target + " " + bitmap.PixelWidth + "x" + bitmap.PixelHeight);
            exit = 0;
        }
        catch (Exception failure) { File.WriteAllText(Path.Combine(folder, "last-result.txt"), "FAIL " + target + " " + failure); }
        finally { Close(); Application.Current.Shutdown(exit); }
    }

    /// <summary>
    /// Saves two Studio pictures: the installed values first, then an iPad draft built from edited
    /// settings.
    /// </summary>
    private async Task CaptureStudioPreview()
    {
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        timer.Stop();
        var folder = Path.Combine(AppContext.BaseDirectory, "studio-preview");
        Directory.CreateDirectory(folder);
        var report = new System.Collections.Generic.List<string>();
        try
        {
            // This previews the actual redesigned page inside the application's
            // bounds. It intentionally does not capture unrelated applications
            // in front of the desktop.
            Width = 1536;
            Height = 1000;
            Navigate("GameLoop Studio");
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            Capture("Studio-Installed");

            // This is still only an editable preview. No install, pull, push,
            // service restart or rendering-preference write occurs here.
            settings.Resolution = "1600x1200";
            // CPU is capped at 8 or the machine's processor count, whichever is lower; 6
            // processors gives 6.
            settings.Cpu = Math.Min(8, Environment.ProcessorCount);
            settings.Ram = 8192;
            // Flags the four VM fields as edited so the page is rebuilt showing a draft instead of
            // installed values.
            settings.MarkEdited("VMResWidth", "VMResHeight", "VMCpuCount", "VMMemorySizeInMB");
            Navigate("GameLoop Studio");
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            Capture("Studio-iPad-Draft");
        }
        catch (Exception failure) { report.Add("FAIL " + failure); }
        finally
        {
            // Written in finally, so a failure still leaves a results file. Any FAIL line makes
            // the exit code 1, even after a passing first capture.
            File.WriteAllLines(Path.Combine(folder, "results.txt"), report);
            Close();
            Application.Current.Shutdown(report.Any(line => line.StartsWith("FAIL")) ? 1 : 0);
        }

        // Local function sharing folder and report with the method. Each call adds one PASS line.
        void Capture(string safe)
        {
            UpdateLayout();
            var visual = (FrameworkElement)Content!;
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            // The using declaration closes the file when Capture returns.
            using var output = File.Create(Path.Combine(folder, safe + ".png"));
            encoder.Save(output);
            report.Add($"PASS {safe} {bitmap.PixelWidth}x{bitmap.PixelHeight}");
        }
    }

    /// <summary>
    /// --screenshots-only: the harness's page screenshots without its checks. Every sidebar page is
    /// opened, given one telemetry tick and saved under the harness's file names.
    /// </summary>
    private async Task CaptureUiReview()
    {
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        timer.Stop();
        var folder = Path.Combine(AppContext.BaseDirectory, "ui-test-results");
        Directory.CreateDirectory(folder);
        var report = new System.Collections.Generic.List<string>();
        // SelfTestScope.Capture is the harness's page capture: layout, then Content to folder/name.png.
        var capture = new SelfTestScope { owner = this, folder = folder };
        // Iterates over a copy of the keys. Each page has its own try, so one failing page is
        // recorded and the loop goes on.
        foreach (var name in navigation.Keys.ToArray())
            try
            {
                Navigate(name);
                await Tick();
                // The page's entrance animation runs for up to 180 ms; wait it out as CaptureReferencePage does.
                await Task.Delay(400);
                // "Backups & Restore" becomes Backups-and-Restore.png, as in the harness.
                var safe = name.Replace(" ", "-").Replace("&", "and");
                capture.Capture(safe);
                // At 96 DPI the picture has the content's size in pixels.
                var visual = (FrameworkElement)Content!;
                // Reads the size after capturing, so the reported size is the one that was
                // rendered.
                report.Add($"PASS {safe} {(int)visual.ActualWidth}x{(int)visual.ActualHeight}");
            }
            catch (Exception failure) { report.Add("FAIL " + name + " " + failure); }
        // Not in a finally. A failure that escapes the per-page try skips the results file and the
        // shutdown.
        File.WriteAllLines(Path.Combine(folder, "results.txt"), report);
        Close();
        Application.Current.Shutdown(report.Any(line => line.StartsWith("FAIL")) ? 1 : 0);
    }

    /// <summary>
    /// One layout line per marker: the first visible text or content control showing exactly that
    /// text, with its position in the window and its size as in the SECTION lines, or MISSING.
    /// </summary>
    private void AddMarkerLayout(string[] markers, System.Collections.Generic.List<string> layout)
    {
        foreach (var marker in markers)
        {
            // A TextBlock with exactly the marker text is tried first. Failing that, a
            // ContentControl whose Content is that exact string. Either way it must be visible.
            var found = (FrameworkElement?)Descendants<TextBlock>(this).FirstOrDefault(t => t.IsVisible && t.Text == marker)
                ?? Descendants<ContentControl>(this).FirstOrDefault(c => c.IsVisible && c.Content as string == marker);
            // MISSING keeps one line per marker, so the output always lines up with the marker
            // list.
            if (found == null) { layout.Add("MISSING " + marker); continue; }
            var position = found.TranslatePoint(new Point(0, 0), this);
            layout.Add($"MARKER {marker}\t{position.X:F1}\t{position.Y:F1}\t{found.ActualWidth:F1}\t{found.ActualHeight:F1}");
        }
    }
}
