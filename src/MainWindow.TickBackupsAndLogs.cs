/*
 * Runs the window's periodic monitoring loop and builds its recovery, activity-log and mini-HUD
 * views. Tick reads a telemetry sample off the UI thread and appends it to the rolling history.
 * While a recording is active it also appends an FPS-enriched copy to the session list, which
 * StopSession later summarizes. Each tick then redraws labels, dashboard, charts and HUDs, and
 * runs deferred maintenance jobs that are throttled by retry timestamps and guarded by the shared
 * busy flags. Backups and Logs rebuild their pages from the change journal and the log file,
 * re-rendering through Navigate or a local Render callback.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    // Ends the measured segment and reports whether FPS was truly available.
    private void StopSession(bool show)
    {
        // With no recording active this returns at once, so a repeated call leaves lastSummary and
        // lastBenchmark as they were.
        if (sessionStart is null) return;
        // Each metric keeps only the samples where it was measured, and an empty array prints a
        // dash or "Unavailable" instead of calling Average or Max, which throw on an empty
        // sequence.
        double[] cpu = sessionSamples.Where(s => s.Cpu is not null).Select(s => s.Cpu!.Value).ToArray();
        double[] ram = sessionSamples.Where(s => s.EmulatorMb is not null).Select(s => s.EmulatorMb!.Value).ToArray();
        double[] fps = sessionSamples.Where(s => s.Fps is not null).Select(s => s.Fps!.Value).ToArray();
        // Summarize receives the whole session list, including samples whose FPS or other fields
        // are null.
        lastBenchmark = SessionComparison.Summarize(sessionSamples);
        double[] temp = sessionSamples.Where(s => s.GpuTemp is not null).Select(s => s.GpuTemp!.Value).ToArray();
        lastSummary = $"Recorded {DateTime.Now - sessionStart:hh\\:mm\\:ss} · {sessionSamples.Count} measured samples\nCPU average {(cpu.Length > 0 ? cpu.Average().ToString("F1") : "—")}% · peak {(cpu.Length > 0 ? cpu.Max().ToString("F1") : "—")}%\nPeak GameLoop process memory {(ram.Length > 0 ? ram.Max().ToString("F0") : "Unavailable")} MB\nGameLoop presentation FPS average {(fps.Length > 0 ? fps.Average().ToString("F1") : "Unavailable")} · {fps.Length} FPS samples\nGPU temperature peak {(temp.Length > 0 ? temp.Max().ToString("F0") : "Unavailable")} °C\nRecording comparisons use only the verified GameLoop frame source. CSV exports retain the dashboard's automatically selected application sources.";
        engine.Log(lastSummary);
        // Clearing sessionStart stops Tick from appending session samples, but sessionSamples
        // itself is not emptied here.
        sessionStart = null;
        if (show) Say(lastSummary);
    }

    private async Task Tick()
    {
        // A tick that fires while a previous tick is still awaiting, or while an action, graphics
        // job, session transition or RAM clean holds its flag, returns at once, so ticks never
        // overlap with themselves or with those operations.
        if (closeRequested || busy || actionBusy || graphicsBusy || sessionTransition || ramCleaning) return;
        busy = true;
        try
        {
            // The telemetry read runs on the thread pool, and the continuation resumes on the UI
            // thread so the controls below can be touched.
            Sample s = await Task.Run(telemetry.Read);
            samples.Add(s);
            // History is capped at 3600 samples by dropping the oldest; at a one-second interval
            // that is one hour.
            if (samples.Count > 3600) samples.RemoveAt(0);
            if (sessionStart is not null)
            {
                // The recorded copy replaces FPS, frame time and source with the GameLoop frame
                // reading, while the rolling history keeps the sample as read.
                FpsReading f = telemetry.Frames.ReadGameLoop();
                sessionSamples.Add(s with { Fps = f.Fps, FrameMs = f.FrameMs, FpsSource = f.Status });
                if (sessionSamples.Count > 3600) sessionSamples.RemoveAt(0);
            }
            live.Text = PageDescription(page);
            live.ToolTip = $"LIVE · {s.Time:T} · GameLoop RAM {s.EmulatorMb?.ToString("F0") ?? "—"} MB · {(sessionStart is null ? "Ready" : "Recording")}";
            // Each label shows its metric with one decimal and a percent sign, or a dash when the
            // metric is null for this sample.
            foreach ((string key, TextBlock value) in labels) value.Text = Value(key, s) is { } u ? Value(key, s)!.Value.ToString("F1") + "%" : "—";
            UpdateDashboard(s);
            RefreshCharts(s);
            if (overlay?.IsVisible == true)
            {
                // The HUD reports "needs attention" when any journal entry has a status other than
                // applied or restored.
                string state = engine.Journal.Entries.Any(e => e.Status != "applied" && e.Status != "restored") ? "needs attention" : "ready";
                overlay.Update(s, state);
            }
            gameHud?.Update(telemetry.Frames.ReadGameLoop(), telemetry.Frames.ReadDetailed());
            await SessionWatch();
            await RamWatch();
            RefreshNetwork();
            RefreshNetworkEmulatorStatus();
            RefreshGraphicsConnection();
            RefreshStudioInstalledValues();
            // Automatic Android debugging is retried at most once every 10 seconds. The next retry
            // time is set before the attempt, so a failing or throwing attempt also waits, and
            // actionBusy makes the later steps of this tick skip while the call runs.
            if (App.AutomaticAdbForThisLaunch && InstallerAdb.Pending && DateTime.UtcNow >= nextAutomaticAdbRetry && !graphicsBusy)
            {
                nextAutomaticAdbRetry = DateTime.UtcNow.AddSeconds(10);
                actionBusy = true;
                try
                {
                    int code = await Task.Run(InstallerAdb.TryApplyPending);
                    // Code 0 means applied and verified, and clears the restart notice flag. Code
                    // 3 means saved while GameLoop is open and is announced only once until a
                    // later success. Any other code simply retries after the interval.
                    if (code == 0)
                    {
                        automaticAdbRestartNotified = false;
                        engine.Log("Android debugging preference enabled and verified automatically.");
                        Say("Android debugging is ready for the next GameLoop launch.");
                        if (page == "GameLoop Studio") RefreshStudioInstalledValues();
                    }
                    else if (code == 3 && !automaticAdbRestartNotified)
                    {
                        automaticAdbRestartNotified = true;
                        engine.Log("Android debugging saved while GameLoop is open; active Android connection may require restart.");
                        Say("Android debugging is on. If Graphics Editor is disconnected, restart GameLoop Android when ready.");
                    }
                }
                finally { actionBusy = false; }
            }
            // The Studio recheck waits until the emulator process is gone and runs at most every 5
            // seconds. The timestamp is set first, so an exception is logged and retried after the
            // same delay.
            if (StudioVerification.NeedsRestartRecheck && !WindowsHost.EmulatorRunning && DateTime.UtcNow >= nextStudioRestartRecheck && !actionBusy && !graphicsBusy)
            {
                nextStudioRestartRecheck = DateTime.UtcNow.AddSeconds(5);
                actionBusy = true;
                try
                {
                    int repaired = await Task.Run(() => StudioVerification.RecheckAfterEmulatorStops(engine));
                    engine.Log($"Studio settings checked after Android closed; {repaired} preferences restored for the next launch.");
                    Say("GameLoop Studio settings are ready for the next Android launch. AppMarket can stay open.");
                }
                catch (Exception ex) { engine.Log($"Studio restart recheck pending: {ex.Message}"); }
                finally { actionBusy = false; }
            }

            // The joystick choice made while Android was active is finished only
            // after the emulator process exits.
            if (JoystickSpeed.Pending && !WindowsHost.EmulatorRunning && DateTime.UtcNow >= nextStudioRestartRecheck && !actionBusy && !graphicsBusy)
            {
                // This shares nextStudioRestartRecheck with the Studio recheck. When that recheck
                // ran in this tick it has just pushed the time 5 seconds ahead, so the joystick
                // step waits for a later tick.
                nextStudioRestartRecheck = DateTime.UtcNow.AddSeconds(5);
                actionBusy = true;
                try
                {
                    string message = await Task.Run(() => JoystickSpeed.ApplyPending(engine.Journal));
                    // An empty message means there was nothing to report, so nothing is logged or
                    // announced.
                    if (message.Length > 0)
                    {
                        engine.Log(message);
                        Say("Joystick response is ready for the next Android launch.");
                    }
                }
                catch (Exception ex) { engine.Log($"Joystick restart choice pending: {ex.Message}"); }
                finally { actionBusy = false; }
            }
        }
        catch (Exception ex) { Say("Monitoring/action unavailable: " + ex.Message); engine.Log("MONITOR " + ex.Message); }
        finally { busy = false; }
    }

    /// <summary>
    /// Redraws every main and side chart from the rolling history as a 60-second window ending at
    /// the newest sample.
    /// </summary>
    private void RefreshCharts(Sample s)
    {
        // Each polyline's parent must be a Canvas, because the cast throws otherwise.
        foreach ((string metric, Polyline line) in charts.Concat(sideCharts))
        {
            Canvas canvas = (Canvas)line.Parent;
            PointCollection points = [];
            // The window is measured from the newest sample's timestamp, not from the clock, so a
            // stalled sampler still shows its last minute.
            DateTime cutoff = s.Time.AddSeconds(-60);
            Sample[] visible = samples.Where(a => a.Time >= cutoff).ToArray();
            // Network charts scale to the peak of download plus upload with 15% headroom and a
            // floor of 1024, so a 2000 peak gives 2300. The listed absolute metrics scale to their
            // own peak times 1.15 with a floor of 1. Temperatures use a fixed 125 and everything
            // else uses 100.
            double maxValue = metric is "down" or "up" ? Math.Max(1024, visible.Select(a => (a.DownBps ?? 0) + (a.UpBps ?? 0)).DefaultIfEmpty().Max() * 1.15)
                : metric is "fps" or "frame-ms" or "emulator" or "uptime" or "commit" or "available-ram" or "disk-free" or "processes"
                    ? Math.Max(1, visible.Select(a => Value(metric, a) ?? 0).DefaultIfEmpty().Max() * 1.15)
                    : metric.Contains("temp") ? 125 : 100;
            for (int i = 0; i < visible.Length; i++)
            {
                double? v = Value(metric, visible[i]);
                // A gap counts as a break when it exceeds the larger of 1.25 seconds and 2.5 timer
                // intervals; with a one-second interval, samples 3 seconds apart break the line.
                bool sampleTimeGap = i > 0 && (visible[i].Time - visible[i - 1].Time).TotalSeconds > Math.Max(1.25, timer.Interval.TotalSeconds * 2.5);
                bool frameSourceChanged = i > 0 && metric is "fps" or "frame-ms" && visible[i].FpsSource != visible[i - 1].FpsSource;
                // A polyline draws one continuous path, so a null value, time gap or frame-source
                // change discards everything before it and only the newest unbroken run stays
                // visible.
                if (v is null || sampleTimeGap || frameSourceChanged) points.Clear();
                // X maps 0 to 60 seconds across the canvas width, which is at least 1. Y is
                // inverted, so a value of 50 against a maximum of 100 on a 200-high canvas lands
                // at y = 100; values outside 0 to max clamp to the edges.
                if (v is { } number && double.IsFinite(number))
                    points.Add(new Point((visible[i].Time - cutoff).TotalSeconds * Math.Max(1, canvas.ActualWidth) / 60, canvas.Height * (1 - Math.Clamp(number / maxValue, 0, 1))));
            }
            line.Points = points;
            if (chartFills.TryGetValue(line, out Polygon? fill))
            {
                // The filled area is the terminal telemetry's translucent
                // under-curve, anchored to this chart's real baseline.
                PointCollection area = [];
                // The fill drops from the first point to the baseline, follows the curve, and
                // drops again at the last point; with no points the polygon is empty.
                if (points.Count > 0)
                {
                    area.Add(new Point(points[0].X, canvas.Height));
                    foreach (Point point in points) area.Add(point);
                    area.Add(new Point(points[^1].X, canvas.Height));
                }
                fill.Points = area;
            }
        }
    }

    private void Backups()
    {
        StackPanel p = Card("Recovery center", "Each entry preserves original value and type. Restore checks for outside changes. Failed or conflicting entries remain available.");
        WrapPanel top = Row(p);
        // Restore all gathers every entry not yet restored, in journal order, and passes them to
        // engine.Restore only after confirmation.
        top.Children.Add(B("Restore all active", () => { Change[] act = engine.Journal.Entries.Where(c => c.Status != "restored").ToArray(); if (Confirm("Restore all", $"Restore {act.Length} entries in reverse order?")) BackendAction("Restoring saved originals…", () => engine.Restore(act), true); }));
        top.Children.Add(B("Clear completed history", () => { if (Confirm("Clear completed history", "Remove only entries already restored and verified? Active backups and quarantined files are preserved.")) { engine.Journal.ClearCompleted(); Navigate(page); } }));
        top.Children.Add(B("Open backup folder", () => Process.Start(new ProcessStartInfo(WindowsHost.StateDir) { UseShellExecute = true })));
        // The maintenance tools write the shader-cleanup and pl-savrestore entries listed below.
        // A tool's switch only selects it for "Run selected"; Run tool runs that tool alone.
        UniformGrid tools = new() { Columns = 3 };
        // Each card's run callback runs only that feature's id, and the verify callback is
        // supplied for two slots.
        foreach (AdvancedFeature f in AdvancedCatalog.All)
            tools.Children.Add(FeatureCard(f.Id, f.Title, f.Category, f.Description, f.Usage, f.Status, f.Available, advancedSelected, () => RunAdvanced([f.Id]), () => VerifyAdvanced(f), () => VerifyAdvanced(f), () => RestoreAdvanced(f)));
        p.Children.Add(tools);
        Row(p).Children.Add(B("Run selected", () => RunAdvanced([.. advancedSelected])));
        // The journal is reversed so the newest entries appear first.
        Change[] changes = engine.Journal.Entries.AsEnumerable().Reverse().ToArray();
        // The page count is a ceiling division by 20, so 45 entries give 3 pages and an empty
        // journal still gives 1.
        int pages = Math.Max(1, (changes.Length + 19) / 20);
        // Clamping keeps the page valid after the journal shrinks, for example after clearing
        // completed history.
        backupPage = Math.Clamp(backupPage, 0, pages - 1);
        WrapPanel pager = Row(p);
        p.Children.Add(T($"History page {backupPage + 1} of {pages} · {changes.Length} saved entries", 11, "#ECECEF"));
        // The page buttons only move backupPage and rebuild the whole view through Navigate.
        var previousPage = B("Previous page", () => { backupPage--; Navigate(page); });
        previousPage.IsEnabled = backupPage > 0;
        pager.Children.Add(previousPage);
        var nextPage = B("Next page", () => { backupPage++; Navigate(page); });
        nextPage.IsEnabled = backupPage + 1 < pages;
        pager.Children.Add(nextPage);
        foreach (Change entry in changes.Skip(backupPage * 20).Take(20))
        {
            StackPanel card = Card(entry.Module + " / " + entry.Status, $"{entry.Created.ToLocalTime():g}\n{entry.Target}\n{entry.Name}");
            card.Children.Add(T("Original: " + StateDisplay.Format(entry.Before) + "\nApplied: " + StateDisplay.Format(entry.After), 12, "#ECECEF"));
            if (entry.Error.Length > 0) card.Children.Add(T(entry.Error, 12, "#F5BE78"));
            WrapPanel b = Row(card);
            b.Children.Add(B("Verify", () => BackendAction("Verifying saved entry…", () => engine.Journal.Verify(entry), false)));
            // Restored entries get no Restore button, and the confirmation shows the entry's
            // target and name.
            if (entry.Status != "restored") b.Children.Add(B("Restore", () => { if (Confirm("Restore entry", entry.Target + "\n" + entry.Name)) BackendAction("Restoring saved original…", () => engine.Restore(new[] { entry }), true); }));
        }
        if (engine.Journal.Entries.Count == 0) p.Children.Add(T("No changes have been recorded yet.", 14, "#ECECEF"));
    }

    private void Logs()
    {
        StackPanel p = PremiumCard("Activity log", "Search actions, measurements and recovery events recorded on this PC.", "file");
        // The log is read once to build the stat tiles, so their counts reflect the file as it was
        // when the page was built.
        string[] allLines = File.Exists(engine.LogPath) ? File.ReadAllLines(engine.LogPath) : [];
        UniformGrid stats = new()
        {
            Columns = 3,
            Margin = new Thickness(0, 0, 0, 14)
        };
        // Matches are case-insensitive substrings, so a line containing both RESTORE and RECOVERY
        // counts once under RECOVERY.
        foreach ((string label, int value, string note) in new[]
        {
            ("ALL EVENTS", allLines.Length, "Local action history"),
            ("ERRORS", allLines.Count(x => x.Contains("ERROR", StringComparison.OrdinalIgnoreCase)), "Needs review"),
            ("RECOVERY", allLines.Count(x => x.Contains("RESTORE", StringComparison.OrdinalIgnoreCase) || x.Contains("RECOVERY", StringComparison.OrdinalIgnoreCase)), "Restore and backup actions")
        })
        {
            Border tile = StatTile(label, value.ToString(), note);
            // Every tile except the last gets a 12-unit right gap.
            tile.Margin = new Thickness(0, 0, label == "RECOVERY" ? 0 : 12, 0);
            stats.Children.Add(tile);
        }
        p.Children.Add(stats);

        Grid filters = new()
        {
            Margin = new Thickness(0, 0, 0, 12)
        };
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBox filter = new TextBox { ToolTip = "Search activity log", Height = 38, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        AutomationProperties.SetName(filter, "Search activity log");
        filters.Children.Add(filter);
        ComboBox category = new ComboBox { Width = 170, Height = 38, ItemsSource = new[] { "All events", "Errors", "Recovery", "Changes", "Measurements" }, SelectedIndex = 0 };
        Grid.SetColumn(category, 1);
        filters.Children.Add(category);
        p.Children.Add(filters);
        TextBlock summary = T("Reading local activity…", 11, "#A4B8C3");
        summary.Margin = new Thickness(0, 0, 0, 10);
        p.Children.Add(summary);
        // The viewer height is the window height minus 470, clamped to between 280 and 460; a
        // 900-high window gives 430 and a 700-high window gives 280.
        TextBox text = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 11,
            Height = Math.Clamp((ActualHeight > 0 ? ActualHeight : Height) - 470, 280, 460),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brush("#081218"),
            BorderBrush = Brush("#2B424D"),
            Padding = new Thickness(13, 11, 13, 11)
        };
        p.Children.Add(text);
        // Re-reads the log file, so Refresh and Clear show its current text.
        void Render() => RefreshActivityLog(category, filter, text, summary);
        // Typing in the search box or changing the category re-renders from the file through the
        // same callback.
        filter.TextChanged += (_, _) => Render();
        category.SelectionChanged += (_, _) => Render();
        Render();
        var actions = Row(p);
        Button refreshLog = B("Refresh", Render);
        Accent(refreshLog);
        actions.Children.Add(refreshLog);
        // Only the currently filtered text is copied, not the whole log.
        actions.Children.Add(B("Copy visible log", () => { WindowsHost.SetText(text.Text); Say("Visible log copied."); }));
        actions.Children.Add(B("Export visible log", () =>
        {
            Microsoft.Win32.SaveFileDialog d = new() { FileName = "gameloopfix-log.txt", Filter = "Text file|*.txt|All files|*.*" };
            if (d.ShowDialog() == true) { WindowsHost.WriteNoFollow(d.FileName, text.Text); Say("Log exported."); }
        }));
        actions.Children.Add(B("Open log folder", () => Process.Start(new ProcessStartInfo(WindowsHost.StateDir) { UseShellExecute = true })));
        // The log file is overwritten with empty text and then re-rendered; the stat tiles above
        // keep their earlier counts.
        actions.Children.Add(B("Clear log", () => { if (Confirm("Clear log", "Remove log text? Backups and their export history are kept.")) { WindowsHost.WriteNoFollow(engine.LogPath, ""); Render(); } }));
    }

    private void ShowMiniHud()
    {
        // The HUD window is created once and reused, so the closing handler is attached only once.
        if (overlay is null)
        {
            overlay = new MiniHud(ToggleOverlay);
            // Closing the HUD only hides it; the main app keeps running
            // unless it is quitting.
            overlay.Closing += (_, e) =>
            {
                if (quitting) return;
                // Unless the app is quitting, closing is cancelled and turned into a hide, and the
                // disabled preference is saved.
                e.Cancel = true;
                overlay.Hide();
                sessionPreferences.MiniHudEnabled = false;
                sessionPreferences.Save();
                RefreshOverlayControls();
            };
        }
        overlay.Show();
        // The latest sample seeds the HUD with "ready" until the next tick computes the journal
        // state.
        if (samples.Count > 0) overlay.Update(samples[^1], "ready");
        RefreshOverlayControls();
    }

    // The compact title-bar button opens a menu with both overlay switches.
    private void ToggleCompactOverlay() => new ChromeLayout { owner = this, overlayMenuButton = compactOverlayButton! }.ShowOverlayMenu();

    /// <summary>
    /// The toggle decides by the HUD's current visibility, and the show path refreshes the overlay
    /// controls inside ShowMiniHud.
    /// </summary>
    private void ToggleOverlay()
    {
        if (overlay?.IsVisible == true)
        {
            overlay.Hide();
            sessionPreferences.MiniHudEnabled = false;
            sessionPreferences.Save();
            RefreshOverlayControls();
            Say("Mini HUD disabled.");
        }
        else
        {
            ShowMiniHud();
            sessionPreferences.MiniHudEnabled = true;
            sessionPreferences.Save();
            Say("Mini HUD enabled and remembered.");
        }
    }

    private static ImageBrush RigReferencePicture(Rect crop)
    {
        // The pack URI loads the bundled image. Absolute viewbox units mean the crop is given in
        // the image's own coordinates rather than as 0 to 1 fractions.
        ImageBrush brush = new(new BitmapImage(new Uri("pack://application:,,,/Assets/Reference-MyRig.png")))
        {
            Viewbox = crop,
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill
        };
        return brush;
    }

    /// <summary>
    /// Returns "AMD" or "Intel" by a case-insensitive match on the first line of the first CPU
    /// entry, checking AMD first, and "CPU" when there are no entries or neither name matches; for
    /// example "AMD Ryzen 7\n8 cores" returns "AMD".
    /// </summary>
    internal static string RigProcessorBrand(IEnumerable<string> cpuDetails)
    {
        // Only the first line of the CPU details carries the processor name;
        // the PC illustration needs the CPU vendor.
        string? name = cpuDetails
            .Select(line => line.Split('\n', 2)[0])
            .FirstOrDefault();
        if (name?.Contains("AMD", StringComparison.OrdinalIgnoreCase) == true) return "AMD";
        if (name?.Contains("Intel", StringComparison.OrdinalIgnoreCase) == true) return "Intel";
        return "CPU";
    }
}
