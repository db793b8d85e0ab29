/*
 * Builds the gaming-session cards that the window adds to its shared `body` panel, plus the
 * history charts that register their polylines in the `charts`, `sideCharts` and `chartFills`
 * collections for `RefreshCharts` to draw. Both launch cards use the same profile picker: any
 * named profile other than Custom replaces the `selected` module ids with those under a risk
 * threshold. Both launch buttons lead to `ReviewSession(true)`. The hardware card compares the
 * chosen display profile with the installed GameLoop configuration, which is read into a separate
 * Settings instance. `HardwareOptions` caches per-profile CPU and RAM values in
 * `sessionPreferences`, and every picker change saves them and calls `Navigate(page)` again so the
 * card is rebuilt from the new values.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
namespace GameloopFix;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a fixed-height chart canvas. `sidebar` selects a thinner stroke and which list the
    /// polyline joins under `key`; the fill polygon is linked to its line through `chartFills`, so
    /// the refresh code can find both.
    /// </summary>
    Canvas HistoryChart(string key, double height, string color = "#F23A4E", bool sidebar = false)
    {
        var c = new Canvas { Height = height, Background = Brush("#081216"), ClipToBounds = true };
        var fill = new Polygon { Fill = new LinearGradientBrush(Color.FromArgb(65, 242, 58, 78), Color.FromArgb(5, 242, 58, 78), 90), StrokeThickness = 0 };
        var line = new Polyline { Stroke = Brush(color), StrokeThickness = sidebar ? 1.3 : 1.8 };
        c.Children.Add(fill); c.Children.Add(line); chartFills[line] = fill;
        if (sidebar) sideCharts.Add((key, line)); else charts.Add((key, line));
        // Grid lines depend on `ActualWidth`, so they are rebuilt on every resize. Removing all
        // `Line` children first keeps repeated resizes from stacking duplicate grids.
        c.SizeChanged += (_, _) => {
            foreach (var g in c.Children.OfType<Line>().ToArray()) c.Children.Remove(g);
            // Four horizontal lines at fifths of the height, inserted at index 0 so they sit
            // behind the fill and polyline added earlier. `Math.Max(1, …)` keeps X2 positive
            // before the first layout; with height 100 they fall at 20, 40, 60 and 80.
            for (var i = 1; i < 5; i++) c.Children.Insert(0, new Line { X1 = 0, Y1 = height * i / 5, X2 = Math.Max(1, c.ActualWidth), Y2 = height * i / 5, Stroke = Brush("#31444D"), StrokeThickness = .5, StrokeDashArray = [2, 3] });
            // Eleven vertical lines at twelfths of the width, also inserted at the bottom of the
            // z-order.
            for (var i = 1; i < 12; i++) c.Children.Insert(0, new Line { X1 = c.ActualWidth * i / 12, Y1 = 0, X2 = c.ActualWidth * i / 12, Y2 = height, Stroke = Brush("#31444D"), StrokeThickness = .5, StrokeDashArray = [2, 3] });
            // Redraws with the newest sample so the polyline fits the new width. With no samples
            // yet, only the grid shows.
            if (samples.Count > 0) RefreshCharts(samples.Last());
        };
        return c;
    }
    /// <summary>
    /// The Gaming Session page gets the larger hero layout instead of this compact four-column
    /// banner.
    /// </summary>
    void PrepareLaunchCard()
    {
        if (page == "Gaming Session") { SessionLaunchHero(); return; }
        var grid = new Grid { ClipToBounds = true };
        // The star weights 1.45 : 1 : 1.15 : 0.8 share the width among the title text, the profile
        // picker, the launch button and the brand mark.
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1.45, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1.15, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(0.8, GridUnitType.Star) });
        // Decorative diagonals span all four columns and ignore hit testing, so they never block
        // clicks on the controls drawn above them.
        var decoration = new Canvas { IsHitTestVisible = false, Opacity = .75 };
        Grid.SetColumnSpan(decoration, 4); grid.Children.Add(decoration);
        // Each stroke runs 90 px right while rising 95 px. The strokes at x 790 and 1000 are red,
        // and only 790 is 3 px thick.
        foreach (var x in new[] { 30, 130, 230, 720, 790, 860, 930, 1000, 1070, 1140 }) decoration.Children.Add(new Line { X1 = x, Y1 = 95, X2 = x + 90, Y2 = 0, Stroke = Brush(x is 790 or 1000 ? "#FF0929" : "#27343A"), StrokeThickness = x == 790 ? 3 : 1 });
        var text = new StackPanel { Margin = new Thickness(15, 8, 14, 8) };
        text.Children.Add(new Border { Width = 24, Height = 3, Background = Brush("#FF1230"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) });
        var title = T("Prepare & Launch", 29, "#ECECEF"); title.FontWeight = FontWeights.Bold; title.Margin = new Thickness(0, 0, 0, 3); text.Children.Add(title);
        text.Children.Add(T("Review selected apps and settings.", 12, "#C3D6E0")); grid.Children.Add(text);
        var profilePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0) };
        var profileLabel = T("▧  Profile", 13, "#ECECEF"); profileLabel.FontWeight = FontWeights.SemiBold; profilePanel.Children.Add(profileLabel);
        var profileChoice = new ComboBox { ItemsSource = new[] { "Safe", "Balanced", "MaximumPerformance", "Custom" }, SelectedItem = profile, Margin = new Thickness(0), MinWidth = 110, ToolTip = "Selects optimization actions for review; launch does not silently apply global settings." };
        // Choosing Custom keeps the current module selection. Any other name clears it and adds
        // each module whose Risk is at most 0 (Safe), 1 (Balanced) or 2 (any other name, such as
        // MaximumPerformance). For example, Balanced selects risk-0 and risk-1 modules only.
        profileChoice.SelectionChanged += (_, _) => { if (profileChoice.SelectedItem is string name) { profile = name; if (name != "Custom") { selected.Clear(); foreach (var m in Engine.Modules.Where(m => m.Risk <= (name == "Safe" ? 0 : name == "Balanced" ? 1 : 2))) selected.Add(m.Id); } } };
        profilePanel.Children.Add(profileChoice); Grid.SetColumn(profilePanel, 1); grid.Children.Add(profilePanel);
        var button = B("▶   Prepare & Launch", () => ReviewSession(true)); button.FontSize = 16; button.FontWeight = FontWeights.Bold; button.Padding = new Thickness(16, 14, 16, 14); button.Margin = new Thickness(8, 8, 14, 8); button.VerticalAlignment = VerticalAlignment.Center; button.Background = new LinearGradientBrush(Brush("#FF152F").Color, Brush("#D1001B").Color, 90); button.BorderBrush = Brush("#FF344A");
        Grid.SetColumn(button, 2); grid.Children.Add(button);
        var mark = BrandMark(94); mark.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(mark, 3); grid.Children.Add(mark);
        body.Children.Add(DashboardPanel(grid, new Thickness(10, 3, 10, 3)));
    }
    void SessionLaunchHero()
    {
        // Two-column hero: the text takes the remaining width and the picker plus button size to
        // their content.
        var stack = new StackPanel(); stack.Children.Add(PremiumTitle("Game session", "play"));
        var grid = new Grid(); grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); stack.Children.Add(grid);
        var left = new StackPanel(); var heading = T("Prepare & Launch", 26, "#ECECEF"); heading.FontWeight = FontWeights.SemiBold; heading.Margin = new Thickness(0, 0, 0, 8); left.Children.Add(heading);
        var description = T("Review selected apps and supported settings before playing.", 12, "#91A3AF"); description.Margin = new(0); left.Children.Add(description);
        grid.Children.Add(left);
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var profileChoice = new ComboBox { ItemsSource = new[] { "Safe", "Balanced", "MaximumPerformance", "Custom" }, SelectedItem = profile, Margin = new Thickness(0, 0, 8, 0), MinWidth = 145, MinHeight = 39, ToolTip = "Selects actions for review. Launch does not silently apply global settings." };
        // Same selection rule as the compact card's picker, so both layouts produce identical
        // module sets for a given profile.
        profileChoice.SelectionChanged += (_, _) => { if (profileChoice.SelectedItem is string name) { profile = name; if (name != "Custom") { selected.Clear(); foreach (var m in Engine.Modules.Where(m => m.Risk <= (name == "Safe" ? 0 : name == "Balanced" ? 1 : 2))) selected.Add(m.Id); } } };
        right.Children.Add(profileChoice);
        var button = Accent(B("▶   Prepare & Launch", () => ReviewSession(true))); button.Margin = new Thickness(0); button.MinHeight = 39; right.Children.Add(button);
        Grid.SetColumn(right, 1); grid.Children.Add(right);
        var surface = PremiumSurface(stack, 15); surface.Padding = new Thickness(19, 19, 19, 35); surface.BorderBrush = Brush("#5D2838");
        surface.Background = new LinearGradientBrush(new GradientStopCollection { new GradientStop(Brush("#1D222A").Color, 0), new GradientStop(Brush("#15131C").Color, .65), new GradientStop(Brush("#3D1221").Color, 1) }, new Point(0, 0), new Point(1, 1));
        body.Children.Add(surface);
    }

    void LowEndProfileCard()
    {
        var stack = new StackPanel(); stack.Children.Add(PremiumTitle("Hardware profiles", "chip"));
        // Falls back to the first profile (720p) when the saved key matches none of the
        // definitions.
        var recommended = SessionHardwareProfiles.FirstOrDefault(p => p.Key == sessionPreferences.HardwareProfile) ?? SessionHardwareProfiles[0];
        var options = HardwareOptions(recommended);
        var installedSettings = new Settings();
        // The installed configuration is read into a fresh Settings object, so the Studio's
        // working `settings` are not overwritten. The current target is passed only when
        // `Targets()` still lists it; otherwise null is passed.
        var installedLoaded = GameLoopConfig.Load(installedSettings, GameLoopConfig.Targets().Contains(settings.Target) ? settings.Target : null);
        // Editable and existing both require all four VM keys; one missing key disables the apply
        // button.
        var installedEditable = installedLoaded && new[] { "VMCpuCount", "VMMemorySizeInMB", "VMResWidth", "VMResHeight" }.All(n => GameLoopConfig.CanEditNumber(installedSettings, n));
        var installedExists = installedLoaded && new[] { "VMCpuCount", "VMMemorySizeInMB", "VMResWidth", "VMResHeight" }.All(n => GameLoopConfig.Has(installedSettings, n));
        // A match needs the saved resolution, CPU and RAM to all equal the prepared profile.
        var profilesMatch = installedExists && installedSettings.Resolution == recommended.Resolution && installedSettings.Cpu == options.Cpu && installedSettings.Ram == options.Ram;
        var summary = new UniformGrid { Columns = 3 }; stack.Children.Add(summary);
        var states = new[] { (recommended.Tier, recommended.Title, recommended.Note),
            ("INSTALLED", installedExists ? installedSettings.Resolution.Replace("x", " × ") : "Not saved", installedExists ? "Current GameLoop preference" : installedLoaded ? "Choose values in Studio" : "No supported configuration detected"),
            ("PREPARED", $"{options.Cpu} CPU / {options.Ram / 1024.0:0.#} GB", profilesMatch ? "Matches saved Windows values" : "Ready for review and apply") };
        for (var i = 0; i < states.Length; i++)
        {
            var tile = StatTile(states[i].Item1, states[i].Item2, states[i].Item3); tile.MinHeight = 142; tile.Margin = new Thickness(0, 0, i == states.Length - 1 ? 0 : 15, 0); summary.Children.Add(tile);
        }
        var label = T("SELECT DISPLAY PROFILE", 10, "#90A5B1"); label.Margin = new Thickness(0, 16, 0, 8); stack.Children.Add(label);
        var hardwareProfileChoices = new UniformGrid { Columns = 4 }; stack.Children.Add(hardwareProfileChoices);
        foreach (var item in SessionHardwareProfiles)
        {
            var option = item;
            // Storing the key, saving and re-navigating rebuilds this card, so the tiles, the
            // accent highlight and the pickers reflect the new choice.
            var button = B(option.Key == "iPad" ? "iPad view" : option.Key, () => { sessionPreferences.HardwareProfile = option.Key; sessionPreferences.Save(); Navigate(page); });
            button.MinHeight = 37; button.Margin = new Thickness(0, 0, 7, 0); button.ToolTip = option.Note + " · " + option.Resolution.Replace("x", " × ");
            if (option.Key == recommended.Key) Accent(button);
            hardwareProfileChoices.Children.Add(button);
        }
        var choices = new WrapPanel { Margin = new Thickness(0, 13, 0, 0) }; stack.Children.Add(choices);
        // Offers 1 up to the logical processor count, capped at 64, then appends the cached value
        // so an out-of-range saved CPU stays selectable. For example, 8 processors with a cached
        // 12 gives 1–8 and 12.
        var cpuOptions = Enumerable.Range(1, Math.Min(64, Math.Max(1, Environment.ProcessorCount))).Append(options.Cpu).Distinct().Cast<object>();
        Combo(choices, "Logical processors", cpuOptions, options.Cpu, value => { options.Cpu = (int)value; sessionPreferences.Save(); Navigate(page); });
        // 80% of the first value from `Memory()`, divided by 1024 twice for comparison with the
        // megabyte sizes. A 16 GiB figure gives 13107, so sizes up to 12288 are offered.
        var memoryLimitMb = (int)(WindowsHost.Memory().Item1 * 0.80 / 1024 / 1024);
        var ramOptions = new[] { 2048, 4096, 6144, 8192, 12288, 16384 }.Where(m => m <= memoryLimitMb).Append(options.Ram).Distinct().Select(m => new RamChoice(m)).Cast<object>();
        // Assigning `options.Ram` mutates the instance cached by `HardwareOptions`, so the
        // following `Save` stores the change.
        Combo(choices, "RAM allocation", ramOptions, new RamChoice(options.Ram), value => { options.Ram = ((RamChoice)value).Mb; sessionPreferences.Save(); Navigate(page); });
        // The first true condition wins: a match, then no configuration, then unsupported keys,
        // then a running emulator, then the default prepared message.
        var state = profilesMatch ? "Saved Windows preferences match this profile. Restart GameLoop, then verify actual Android values." :
            !installedLoaded ? "No GameLoop configuration detected. Select a supported installation in GameLoop Studio." :
            !installedEditable ? "This GameLoop installation does not support these CPU, RAM and resolution controls." :
            WindowsHost.EmulatorRunning ? "Prepared only. Close GameLoop before applying this profile." :
            "Prepared only. Applying saves CPU, RAM and resolution; restart GameLoop and verify the running emulator.";
        stack.Children.Add(T(state, 11, profilesMatch ? "#91CDB5" : "#A6B7C1"));
        var actions = new WrapPanel { Margin = new Thickness(0, 13, 0, 0) }; stack.Children.Add(actions);
        // Apply is offered only when the installed keys are editable, the values differ from the
        // saved ones and the emulator is closed.
        var apply = Accent(B("Apply selected profile", ApplySelectedHardwareProfile)); apply.IsEnabled = installedEditable && !profilesMatch && !WindowsHost.EmulatorRunning; actions.Children.Add(apply);
        // Loads the installed configuration into the Studio's `settings`, or throws when none is
        // found. It then writes the 720p profile's CPU and RAM with a fixed 1280x720 resolution
        // and marks the four keys edited. `Navigate` is called before and after the values are
        // set, and the second call redraws Studio with them. Nothing is written to GameLoop here.
        actions.Children.Add(B("Review low-end profile", () => { if (!GameLoopConfig.Load(settings, null)) throw new IOException("No installed GameLoop configuration detected."); Navigate("GameLoop Studio"); var o = HardwareOptions(SessionHardwareProfiles[0]); settings.Cpu = o.Cpu; settings.Ram = o.Ram; settings.Resolution = "1280x720"; settings.MarkEdited("VMCpuCount", "VMMemorySizeInMB", "VMResWidth", "VMResHeight"); Navigate("GameLoop Studio"); Say("720p choices loaded in Studio. Close GameLoop, review and save. No settings changed yet."); }));
        actions.Children.Add(B("Open GameLoop Studio", () => Navigate("GameLoop Studio")));
        // Uniform right spacing is applied after all three action buttons exist.
        foreach (var button in actions.Children.OfType<Button>()) button.Margin = new Thickness(0, 0, 8, 0);
        var advanced = new Expander { Header = "More optimization tools", FontSize = 10, Margin = new Thickness(0, 4, 0, 0) }; stack.Children.Add(advanced);
        var advancedActions = new WrapPanel(); advanced.Content = advancedActions;
        advancedActions.Children.Add(B("RAM Cleaner", () => Navigate("RAM Cleaner")));
        advancedActions.Children.Add(B("DNS Optimizer", () => Navigate("DNS Optimizer")));
        advancedActions.Children.Add(B("Network Analyzer", () => Navigate("Network Analyzer")));
        body.Children.Add(PremiumSurface(stack, 19, new Thickness(0, 0, 0, 15)));
    }
    void SessionControlCard()
    {
        var stack = new StackPanel();
        stack.Children.Add(PremiumTitle("Session controls", "gear"));
        SessionControls(stack);
        body.Children.Add(PremiumSurface(stack, 19, new Thickness(0, 0, 0, 15)));
    }
    /// <summary>
    /// The four display profiles, in picker order. [0] is the 720p low-end default; the keys drive
    /// the HardwareOptions tiers and the "iPad" special cases, and iPad's 1440x1080 is the 4:3 view
    /// best suited to 1080p monitors.
    /// </summary>
    static readonly HardwareProfileDef[] SessionHardwareProfiles =
    [
        new("720p", "720p", "1280x720", "LOW-END", "Lightest load for low-end PCs"),
        new("1080p", "1080p", "1920x1080", "MID-RANGE", "Full HD for mid-range PCs"),
        new("2K", "2K", "2560x1440", "HIGH-END", "Sharpest 16:9 view for strong GPUs"),
        new("iPad", "iPad view", "1440x1080", "MID-RANGE", "4:3 view, best for 1080p monitors"),
    ];
    /// <summary>
    /// Returns the cached options for the profile key when present. Otherwise it derives defaults,
    /// clamps them to this machine and caches them, so later calls and picker edits share the same
    /// object.
    /// </summary>
    SessionHardwareOptions HardwareOptions(HardwareProfileDef definition)
    {
        // The dictionary is created lazily with case-insensitive keys, so "2k" and "2K" share one
        // entry.
        sessionPreferences.HardwareProfiles ??= new(StringComparer.OrdinalIgnoreCase);
        // A null entry is treated as missing and recomputed rather than returned.
        if (sessionPreferences.HardwareProfiles.TryGetValue(definition.Key, out var saved) && saved is not null) return saved;
        // iPad and any unknown key fall through to the 1080p-style request of 6 CPUs and 8192 MB.
        var requestedCpu = definition.Key switch { "720p" => 4, "1080p" => 6, "2K" => 8, _ => 6 };
        var requestedRam = definition.Key switch { "720p" => 6144, "1080p" => 8192, "2K" => 12288, _ => 8192 };
        var memoryLimitMb = (int)(WindowsHost.Memory().Item1 * 0.80 / 1024 / 1024);
        var availableModules = new[] { 2048, 4096, 6144, 8192, 12288, 16384 }.Where(value => value <= memoryLimitMb).ToArray();
        // Picks the largest allowed size at or below the request. If all allowed sizes are larger,
        // it uses the smallest one, and 2048 when none fits. An 8 GiB figure gives a 6553 MB
        // limit, so 2K's 12288 request becomes 6144; below a 2560 MB figure the limit is under
        // 2048, so the result is 2048.
        var validRam = availableModules.Length == 0 ? 2048 : availableModules.Where(value => value <= requestedRam).DefaultIfEmpty(availableModules[0]).Max();
        // CPU is the request capped at the processor count, with at least one counted. A
        // 4-processor host asking for 8 gets 4.
        var value = new SessionHardwareOptions { Cpu = Math.Min(Math.Max(1, Environment.ProcessorCount), requestedCpu), Ram = validRam };
        // Cached in memory only; it persists when a later `sessionPreferences.Save()` runs.
        sessionPreferences.HardwareProfiles[definition.Key] = value;
        return value;
    }
}
