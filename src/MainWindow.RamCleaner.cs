/*
 * Builds the RAM Cleaner page of the main window and runs memory trimming for the apps the user
 * picked. The app list loads lazily. RamCleaner draws with whatever ramApps holds, and when it is
 * null it queues LoadRamApps, which scans on a worker thread and then navigates back to the page.
 * Trim and keep-open choices live in sessionPreferences.TrimApps and AllowApps. ConfigureRamApps
 * edits copies of them and writes them back only on save, while SetRamSelection toggles one path
 * at once. CleanRam snapshots both lists, runs RamTrimmer off the UI thread, keeps its message in
 * ramNote and clears ramApps so the next render scans again.
 */
namespace GameloopFix;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs as async void, so it must catch its own errors. On failure it stores an empty array
    /// rather than leaving null, because RamCleaner only schedules a scan while ramApps is null.
    /// </summary>
    async void LoadRamApps()
    {
        // Re-entry guard: a second call while a scan is in flight returns at once instead of
        // starting a parallel scan.
        if (ramAppsLoading) return;
        ramAppsLoading = true;
        // The scan runs on the thread pool. The await then resumes on the UI thread, so ramApps is
        // assigned where the page code reads it.
        try { ramApps = await Task.Run(GameSessionApps.List); }
        catch (Exception error) { engine.Log("App scan: " + error.Message); ramApps = Array.Empty<ManagedApp>(); }
        finally { ramAppsLoading = false; if (!quitting && page == "RAM Cleaner") Navigate(page); }
    }

    /// <summary>
    /// Builds one memory summary card: decorative slanted stripes on the right, an icon in a fixed
    /// left column, and label, value and note stacked beside it. index picks the icon: 0 is chip, 1
    /// is database, anything else is disk.
    /// </summary>
    Border RamReferenceTile(string label, string value, string note, int index)
    {
        Grid card = new() { ClipToBounds = true };

        Canvas waves = new()
        {
            Width = 118,
            Height = 78,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsHitTestVisible = false
        };
        // Three parallel stripes, each shifted 19 units right. Stripe 0 runs x 42→96, stripe 1
        // runs 61→115, and stripe 2 runs 80→134, past the 118-wide canvas, where the card's
        // ClipToBounds cuts it off. The middle stripe is drawn thicker, brighter and more opaque.
        for (int i = 0; i < 3; i++)
        {
            Line wave = new()
            {
                X1 = 42 + (i * 19),
                Y1 = 77,
                X2 = 96 + (i * 19),
                Y2 = 0,
                Stroke = Brush(i == 1 ? "#F11B3E" : "#A81331"),
                StrokeThickness = i == 1 ? 9 : 6,
                Opacity = i == 1 ? 0.50 : 0.32
            };
            waves.Children.Add(wave);
        }
        card.Children.Add(waves);

        Grid content = new() { Margin = new Thickness(15, 0, 12, 0) };
        // A fixed 78-unit column holds the 62-wide icon frame with spare space; the star column
        // gives the text the rest of the width.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        card.Children.Add(content);

        Border iconFrame = new()
        {
            Width = 62,
            Height = 61,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brush("#28101A"),
            CornerRadius = new CornerRadius(8),
            Child = Icon(index == 0 ? "chip" : index == 1 ? "database" : "disk", 42, "#F7193D")
        };
        content.Children.Add(iconFrame);

        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        TextBlock title = T(label, 10, "#AFC4CF"); title.Margin = new Thickness(0, 0, 0, 2); text.Children.Add(title);
        TextBlock amount = T(value, 20, "#FFFFFF"); amount.FontWeight = FontWeights.Bold; amount.Margin = new Thickness(0); text.Children.Add(amount);
        TextBlock detail = T(note, 10, "#A9BDC8"); detail.Margin = new Thickness(0, 2, 0, 0); text.Children.Add(detail);
        Grid.SetColumn(text, 1); content.Children.Add(text);

        Border surface = new()
        {
            Child = card,
            Height = 78,
            Background = new LinearGradientBrush(Brush("#111F29").Color, Brush("#0A141D").Color, 0),
            BorderBrush = Brush("#374B59"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5)
        };
        return surface;
    }

    /// <summary>
    /// Appends four surfaces to body in order: memory overview, auto cleaner settings, searchable
    /// app list, and last action. The memory figures are read once here, so they only change when
    /// the page is rebuilt.
    /// </summary>
    void RamCleaner()
    {
        (ulong total, ulong availableBytes) = WindowsHost.Memory();
        StackPanel diagnosticStage = new();
        body.Children.Add(GameLoopReferenceSurface(diagnosticStage, new Thickness(15, 8, 15, 5), new Thickness(0, -15d, 0, 12)));

        FrameworkElement memoryTitle = PremiumTitle("Memory Overview", "ram");
        memoryTitle.Margin = new Thickness(0, 0, 0, 5);
        diagnosticStage.Children.Add(memoryTitle);
        diagnosticStage.Children.Add(T("Real-time memory usage and available resources.", 10, "#A1B9C6"));
        UniformGrid currentOverview = new() { Columns = 3, Margin = new Thickness(0, 7, 0, 0) };
        diagnosticStage.Children.Add(currentOverview);
        (string Label, string Value, string Note)[] memoryTiles = new[]
        {
            ("MEMORY USED", $"{(total - availableBytes) / 1073741824.0:F1} GB", "Physical memory in use"),
            ("AVAILABLE", $"{availableBytes / 1073741824.0:F1} GB", "Windows manages allocation"),
            ("TOTAL MEMORY", $"{total / 1073741824.0:F1} GB", "Detected physical memory")
        };
        // Every tile gets a 12-unit right gap except the last, so the three columns stay flush
        // with the panel's right edge.
        for (int index = 0; index < memoryTiles.Length; index++)
        {
            Border tile = RamReferenceTile(memoryTiles[index].Label, memoryTiles[index].Value, memoryTiles[index].Note, index);
            tile.Margin = new Thickness(0, 0, index == memoryTiles.Length - 1 ? 0 : 12, 0);
            currentOverview.Children.Add(tile);
        }
        // The share used is guarded against a zero total to avoid dividing by zero. With 16 GB
        // total and 4 GB available, the bar shows 75.
        diagnosticStage.Children.Add(new ProgressBar
        {
            Maximum = 100,
            Value = total == 0 ? 0 : 100.0 * (total - availableBytes) / total,
            Height = 14,
            Margin = new Thickness(0, 8, 0, 3)
        });
        DockPanel bar = new();
        TextBlock consumed = T($"{(total == 0 ? 0 : 100.0 * (total - availableBytes) / total):F0}% used ({(total - availableBytes) / 1073741824.0:F1} GB)", 10, "#B9CDD7");
        bar.Children.Add(consumed);
        TextBlock free = T($"{(total == 0 ? 0 : 100.0 * availableBytes / total):F0}% available ({availableBytes / 1073741824.0:F1} GB)", 10, "#B9CDD7");
        free.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(free, Dock.Right);
        bar.Children.Add(free);
        diagnosticStage.Children.Add(bar);
        WrapPanel manualRow = Row(diagnosticStage); manualRow.Margin = new Thickness(0, 5, 0, 0);
        Button clean = Accent(B("Clean selected apps…", () => CleanRam(false))); clean.Height = 44; manualRow.Children.Add(clean);
        // Clears the cached list, redraws, then starts a scan. If a scan was already queued or
        // running, LoadRamApps's loading flag turns the extra call into a no-op.
        Button refresh = B("Refresh memory & apps", () => { ramApps = null; Navigate("RAM Cleaner"); LoadRamApps(); }); refresh.Height = 44; manualRow.Children.Add(refresh);
        Button configure = B("Configure app list", ConfigureRamApps); configure.Height = 44; manualRow.Children.Add(configure);
        Button reopen = B("Reopen closed apps…", ReopenApps); reopen.Height = 44; manualRow.Children.Add(reopen);


        StackPanel controllerStage = new();
        body.Children.Add(GameLoopReferenceSurface(controllerStage, new Thickness(15, 7, 15, 11), new Thickness(0, 0, 0, 11)));
        DockPanel automaticHeader = new() { Margin = new Thickness(0, 0, 0, 5) };
        controllerStage.Children.Add(automaticHeader);
        ToggleButton auto = new()
        {
            Style = (Style)FindResource("OptimizationSwitch"),
            IsChecked = sessionPreferences.AutoTrim,
            ToolTip = "Trim only selected background applications while GameLoop is running.",
            Height = 34
        };
        AutomationProperties.SetName(auto, "Auto Cleaner");
        // The toggle saves at once and redraws the page, so the stored preference and the switch
        // never disagree.
        auto.Click += (_, _) => { sessionPreferences.AutoTrim = auto.IsChecked == true; sessionPreferences.Save(); Navigate("RAM Cleaner"); };
        DockPanel.SetDock(auto, Dock.Right);
        automaticHeader.Children.Add(auto);

        StackPanel automatic = new();
        automatic.Children.Add(PremiumTitle("Auto Cleaner", "gear"));
        TextBlock automaticNote = T("Clean memory automatically while keeping your applications open.", 10, "#91A3AF");
        automaticNote.Margin = new Thickness(0);
        automatic.Children.Add(automaticNote);
        automaticHeader.Children.Add(automatic);
        UniformGrid status = new() { Columns = 2 };
        controllerStage.Children.Add(status);
        StackPanel trigger = new() { Margin = new Thickness(0, 0, 8, 0) };
        TextBlock triggerLabel = T("TRIGGER", 10, "#90A5B1"); triggerLabel.Margin = new Thickness(0); trigger.Children.Add(triggerLabel);
        TextBlock triggerValue = T("GameLoop running + memory pressure", 12, "#ECECEF"); triggerValue.Margin = new Thickness(0);
        trigger.Children.Add(new Border
        {
            Child = triggerValue,
            Padding = new Thickness(13, 5, 13, 5),
            BorderBrush = Brush("#2B3D47"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Background = Brush("#0C161D")
        });
        status.Children.Add(trigger);
        StackPanel action = new() { Margin = new Thickness(7, 0, 0, 0) };
        TextBlock actionLabel = T("ACTION", 10, "#90A5B1"); actionLabel.Margin = new Thickness(0); action.Children.Add(actionLabel);
        TextBlock actionValue = T("Trim selected apps · keep running", 12, "#ECECEF"); actionValue.Margin = new Thickness(0);
        action.Children.Add(new Border
        {
            Child = actionValue,
            Padding = new Thickness(13, 5, 13, 5),
            BorderBrush = Brush("#2B3D47"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Background = Brush("#0C161D")
        });
        status.Children.Add(action);
        WrapPanel thresholds = Row(controllerStage); thresholds.Margin = new Thickness(0, 3, 0, 0);
        // The stored threshold is clamped into 75–95, the range of the offered values, so a saved
        // 70 shows as 75. The callback saves each new choice immediately.
        ComboBox threshold = Combo(thresholds, "Memory threshold (%)", new object[] { 75, 80, 85, 90, 95 }, Math.Clamp(sessionPreferences.TrimThreshold, 75, 95), v => { sessionPreferences.TrimThreshold = (int)v; sessionPreferences.Save(); });
        ComboBox cooldown = Combo(thresholds, "Cooldown (minutes)", new object[] { 5, 10, 15, 30 }, sessionPreferences.TrimCooldown, v => { sessionPreferences.TrimCooldown = (int)v; sessionPreferences.Save(); });
        // Removes the margin from the label placed before each dropdown. The pattern checks make
        // this do nothing if the dropdown is not in a StackPanel whose first child is a TextBlock.
        foreach (ComboBox dropdown in new[] { threshold, cooldown }) { dropdown.Height = 31; if (dropdown.Parent is StackPanel holder && holder.Children[0] is TextBlock label) label.Margin = new Thickness(0); }
        TextBlock safety = T("Only your selected background apps. Keep-open exclusions win. Active foreground, GameLoop and system processes are skipped.", 10, "#8FA4B1"); safety.Margin = new Thickness(0);
        controllerStage.Children.Add(safety);


        StackPanel applicationSearch = new();
        body.Children.Add(GameLoopReferenceSurface(applicationSearch, new Thickness(15, 7, 15, 7), new Thickness(0, 0, 0, 4)));
        DockPanel app = new() { Margin = new Thickness(0, 0, 0, 7) };
        TextBox search = new() { Width = 230, Height = 36, Padding = new Thickness(10, 5, 10, 5), ToolTip = "Search applications", Tag = "Search applications...", Margin = new Thickness(0) };
        DockPanel.SetDock(search, Dock.Right); app.Children.Add(search);
        StackPanel appText = new();
        FrameworkElement appTitle = PremiumTitle("Applications", "monitor");
        appTitle.Margin = new Thickness(0, 0, 0, 2); appText.Children.Add(appTitle);
        TextBlock appSubtitle = T("Manage background applications and free up memory.", 10, "#A1B9C6");
        appSubtitle.Margin = new Thickness(0);
        appText.Children.Add(appSubtitle);
        app.Children.Add(appText);
        applicationSearch.Children.Add(app);
        StackPanel list = new(); applicationSearch.Children.Add(new Border { Child = new ScrollViewer { Content = list, Height = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, BorderBrush = Brush("#293B46"), BorderThickness = new Thickness(1), Background = Brush("#0D171E"), CornerRadius = new CornerRadius(6) });
        // The list is rebuilt from the search text on every keystroke; the first render below
        // fills it before any typing.
        search.TextChanged += (_, _) => RenderRamList(list, search);
        RenderRamList(list, search);
        // Queues the scan on the dispatcher instead of starting it inline, so the page finishes
        // building first. It only fires while no list is cached.
        if (ramApps == null) Dispatcher.BeginInvoke(LoadRamApps);

        Grid noteGrid = new() { Height = 37 };
        noteGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        noteGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        FrameworkElement lastAction = PremiumTitle("Last cleaner action", "gear");
        noteGrid.Children.Add(lastAction);
        StackPanel note = new() { VerticalAlignment = VerticalAlignment.Center };
        // ramNote holds the message from the last CleanRam run, success or failure.
        note.Children.Add(T(ramNote, 10, "#AFC5D0"));
        note.Children.Add(T("Released pages return to Windows; apps can reload them as needed.", 9, "#8096A3"));
        Grid.SetColumn(note, 1); noteGrid.Children.Add(note);
        body.Children.Add(GameLoopReferenceSurface(noteGrid, new Thickness(8, 5, 8, 5), new Thickness(0, 0, 0, 0)));
    }
    /// <summary>
    /// Adds or removes one path in either the keep-open list (essential) or the trim list. The set
    /// is rebuilt case-insensitively, so adding a path that differs only in letter case changes
    /// nothing, and removal matches regardless of case. The change is saved immediately.
    /// </summary>
    void SetRamSelection(string path, bool enabled, bool essential)
    {
        HashSet<string> container = new(essential ? sessionPreferences.AllowApps : sessionPreferences.TrimApps, StringComparer.OrdinalIgnoreCase);
        if (enabled) container.Add(path); else container.Remove(path);
        if (essential) sessionPreferences.AllowApps = container.ToArray();
        else sessionPreferences.TrimApps = container.ToArray();
        sessionPreferences.Save();
    }

    /// <summary>
    /// Icons by executable path, case-insensitive like the rest of the page; null marks a failed
    /// lookup.
    /// </summary>
    static readonly Dictionary<string, ImageSource?> applicationIcons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Failures are cached as null too, so a path whose icon cannot be read is not retried. The
    /// cache is static, shared by every window, and never trimmed.
    /// </summary>
    static ImageSource? ApplicationIcon(string path)
    {
        if (applicationIcons.TryGetValue(path, out ImageSource? icon)) return icon;
        ImageSource? created = null;
        try
        {
            using System.Drawing.Icon? associated = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (associated != null)
            {
                // Turns the icon handle into a WPF bitmap scaled to 32×32.
                BitmapSource source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    associated.Handle,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(32, 32));
                // Freezing makes the bitmap read-only, so it can be reused from the shared cache
                // across renders.
                source.Freeze();
                created = source;
            }
        }
        catch { }
        applicationIcons[path] = created;
        return created;
    }

    /// <summary>
    /// Shows a modal editor for both lists. Checkbox clicks only change the local sets close and
    /// allow; preferences change only when Save is pressed, so Cancel or closing the window
    /// discards the edits.
    /// </summary>
    async void ConfigureRamApps()
    {
        ManagedApp[] apps;
        // If detection throws, Fail reports the error and no dialog opens.
        try { apps = await Backend("Detecting session applications…", GameSessionApps.List); } catch (Exception error) { Fail(error); return; }
        Window window = Dialog("Choose RAM cleaner apps"); StackPanel panel = new() { Margin = new Thickness(20) };
        panel.Children.Add(T("Choose memory-trim apps and exclusions", 18, "#ECECEF"));
        panel.Children.Add(T("Apps remain open. Selected paths are used only for memory trimming. Essential exclusions also protect session close requests.", 12, "#A8B2C2"));
        HashSet<string> close = new(sessionPreferences.TrimApps, StringComparer.OrdinalIgnoreCase);
        HashSet<string> allow = new(sessionPreferences.AllowApps, StringComparer.OrdinalIgnoreCase);
        // Entries are grouped by path ignoring case and the first of each group is kept, so one
        // executable gets one row even when several instances run.
        foreach (ManagedApp app in apps.GroupBy(a => a.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
        {
            StackPanel item = new() { Margin = new Thickness(0, 5, 0, 7) };
            // The row heading is the app's string form followed by its full path on a second line.
            item.Children.Add(T(app + "\n" + app.Path, 12, "#ECECEF"));
            WrapPanel roles = new();
            // The two boxes are independent, so a path can be checked in both lists at once.
            CheckBox closeBox = new() { Content = "Trim working set · keep running", IsChecked = close.Contains(app.Path) };
            closeBox.Click += (_, _) => { if (closeBox.IsChecked == true) close.Add(app.Path); else close.Remove(app.Path); };
            CheckBox keep = new() { Content = "Keep open · exclude from trimming", IsChecked = allow.Contains(app.Path) };
            keep.Click += (_, _) => { if (keep.IsChecked == true) allow.Add(app.Path); else allow.Remove(app.Path); };
            roles.Children.Add(closeBox); roles.Children.Add(keep); item.Children.Add(roles); panel.Children.Add(item);
        }
        WrapPanel actions = Row(panel);
        // Save overwrites both preference arrays with the local sets, persists them and closes the
        // dialog. It redraws only if the main window is still on the RAM Cleaner page.
        actions.Children.Add(B("Save cleaner selections", () => { sessionPreferences.TrimApps = close.ToArray(); sessionPreferences.AllowApps = allow.ToArray(); sessionPreferences.Save(); window.Close(); Say("Cleaner app paths and exclusions saved. Apps remain open."); if (page == "RAM Cleaner") Navigate(page); }));
        actions.Children.Add(B("Cancel", () => window.Close()));
        // ShowDialog blocks until the dialog closes, and the checkbox lambdas keep working on the
        // captured sets until then.
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; window.ShowDialog();
    }

    /// <summary>
    /// Trims the selected apps. automatic is true for the background trigger, which skips the
    /// confirmation prompt that manual runs show.
    /// </summary>
    async void CleanRam(bool automatic)
    {
        // Any other running cleaner, action, graphics job or session change makes this a silent
        // no-op, so two operations never overlap.
        if (ramCleaning || actionBusy || graphicsBusy || sessionTransition) return;
        if (!automatic && !Confirm("Trim selected apps — keep apps open", "Trim working sets of your selected background apps? Apps remain open. GameLoop, foreground apps and essential exclusions are skipped. Pages may be reloaded as apps resume, causing temporary slowdown. No force close or guaranteed FPS boost.")) return;
        // The attempt time is stamped in UTC before the trim starts, so it is recorded even when
        // the trim fails.
        ramCleaning = true; lastTrimAttempt = DateTime.UtcNow;
        // Both lists are copied into new arrays, so the worker thread sees a fixed snapshot even
        // if preferences change during the run.
        string[] paths = sessionPreferences.TrimApps.ToArray();
        string[] excludes = sessionPreferences.AllowApps.ToArray();
        // On success, the result is logged, shown, and kept in ramNote for the last-action panel.
        // ramApps is cleared so the next render scans again. The finally block always drops the
        // busy flag, even after a failure.
        try { ramNote = await Task.Run(() => RamTrimmer.Run(paths, excludes)); engine.Log(ramNote); Say(ramNote); ramApps = null; }
        catch (Exception error) { ramNote = "Cleaner failed: " + error.Message; engine.Log(ramNote); Say(ramNote); }
        finally { ramCleaning = false; if (page == "RAM Cleaner") Navigate(page); }
    }
}
