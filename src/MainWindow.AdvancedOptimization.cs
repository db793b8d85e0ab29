/*
 * Builds the Advanced Optimization page and runs its actions. The page loads and validates the
 * verified manifest, reads the run history, draws a header, stat tiles and a notice, then hands
 * searching and listing to an AdvancedFilesView. The action handlers run one original file, a
 * whole category or the AIO runtime installers, or apply the recommended plan. The shared
 * advancedRunning set and the advancedBatchRunning flag stop runs from overlapping, and each
 * handler navigates back to the page so it redraws with the current state. ModuleAlreadyConfigured
 * caches readback results per module id for ten seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The category tiles of the Advanced page: the package categories plus the AIO runtimes tile.
    /// </summary>
    static readonly string[] AdvancedDisplayCategories = [.. AdvancedOptimizationPackage.Categories, "AIO Runtimes"];
    /// <summary>
    /// Rebuilds the whole page on every navigation. If the library can't be loaded or validated, it
    /// shows a single card and stops.
    /// </summary>
    void AdvancedPage()
    {
        body.Margin = new Thickness(0, 3, 0, 0);
        // Per-render state is reset first so controls and counters from an earlier build of the
        // page are not carried over.
        featureSwitches.Clear();
        advancedVisibleFiles = 0;
        AdvancedOptimizationManifest manifest;
        AdvancedOptimizationRun[] completedRuns;
        try
        {
            // Loading and validation share one try. An access failure gets its own card; any other
            // exception shows its message as the card text.
            manifest = AdvancedOptimizationPackage.LoadVerified();
            AdvancedOptimizationPresentation.Validate(manifest);
        }
        catch (UnauthorizedAccessException)
        {
            // An administrator who still gets an access error is told the file permissions are
            // damaged. Anyone else is asked to restart elevated.
            var permissionCard = PremiumCard("Advanced Optimization access needed",
                WindowsHost.Admin
                    ? "The installed file permissions are damaged. Run the updated V1.2 setup to repair this library."
                    : "This protected library requires Administrator access. Restart GameLoopFix as administrator to open it.",
                "file");
            // The restart button is only added when not elevated, because elevation is what the
            // non-admin message asks for.
            if (!WindowsHost.Admin) permissionCard.Children.Add(B("Restart as Administrator", Elevate));
            return;
        }
        catch (Exception ex)
        {
            PremiumCard("Advanced Optimization files unavailable", ex.Message, "file");
            return;
        }
        string? historyError = null;
        // A history failure does not block the page. Runs become empty, and historyError later
        // shows the completed tile as "—" and replaces the explanation text.
        try { completedRuns = AdvancedOptimizationHistory.Load(manifest); }
        catch (Exception ex) { completedRuns = []; historyError = ex.Message; }
        // The completed set ignores case, so a recorded path that differs from the manifest only
        // in letter case still counts as done.
        var completed = completedRuns.Select(r => r.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var top = new Grid { Margin = new Thickness(0, 0, 0, 6), ClipToBounds = true };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var hero = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var eyebrow = T("MISSION CONTROL PLUS  /  ORIGINAL FILE LIBRARY", 10, "#62E0D0");
        eyebrow.FontWeight = FontWeights.Bold; eyebrow.Margin = new Thickness(0,0,0,7); hero.Children.Add(eyebrow);
        var refined = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var refinedTitle = T("Your optimization command center", 24, "#F2F8FB");
        refinedTitle.FontWeight = FontWeights.Bold; refinedTitle.Margin = new Thickness(0,0,12,0);
        refined.Children.Add(refinedTitle); hero.Children.Add(refined);
        hero.Children.Add(T("Explore every supplied file, see what it does and track completed runs.", 12, "#A9BDC7"));
        var heroBadges = new WrapPanel { Margin = new Thickness(0, 9, 0, 0) };
        // Extensions are compared with exact uppercase literals, so ".BAT" and ".CMD" count as
        // scripts and only ".REG" counts as registry.
        foreach (var b in new[] { ($"{AdvancedDisplayCategories.Length} CATEGORIES", true),
            ($"{manifest.Files.Count(f => f.Extension is ".BAT" or ".CMD")} SCRIPTS", false),
            ($"{manifest.Files.Count(f => f.Extension == ".REG")} REGISTRY", false) })
        { var chip = Chip(b.Item1, b.Item2); chip.Margin = new Thickness(0,0,9,5); heroBadges.Children.Add(chip); }
        hero.Children.Add(heroBadges);
        var heroRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,10,0,0) };
        var recommendBtn = B("Apply Recommended", ApplyAdvancedRecommended);
        recommendBtn.Tag = "Apply advanced recommended"; recommendBtn.MinWidth = 195; recommendBtn.Height = 43;
        recommendBtn.Background = Brush("#ED173C"); recommendBtn.Foreground = Brush("#FFFFFF"); recommendBtn.BorderBrush = Brush("#FF4662");
        heroRow.Children.Add(recommendBtn);
        var proof = T("5 settings · backup + verification", 10, "#AEC1CB"); proof.VerticalAlignment = VerticalAlignment.Center; proof.Margin = new Thickness(12,0,0,0);
        heroRow.Children.Add(proof); hero.Children.Add(heroRow); top.Children.Add(hero);
        // The signal card receives the completed run count, the total file count, and whether
        // history failed to load.
        var signal = AdvancedSignalCard(completedRuns.Length, manifest.Files.Length, historyError != null);
        signal.Margin = new Thickness(20,0,0,0); Grid.SetColumn(signal, 1); top.Children.Add(signal); var topShell = GameLoopReferenceSurface(top, new Thickness(14, 14, 14, 14), new Thickness(0,0,0,11), true); body.Children.Add(topShell);

        var stats = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, -12, 12) };
        stats.Children.Add(StatTile("COMPLETED ORIGINAL RUNS", historyError == null ? completedRuns.Length.ToString() : "—",
            "Unique files with a zero process exit code"));
        stats.Children.Add(StatTile("VERIFIED ORIGINAL FILES", manifest.Files.Length.ToString(),
            "Hash checked before launch"));
        stats.Children.Add(StatTile("CATEGORIES", AdvancedDisplayCategories.Length.ToString(), "Original files + AIO runtimes"));
        stats.Children.Add(StatTile("RUNNING NOW", advancedRunning.Count.ToString(), "Original file processes"));
        // Every stat child is cast to Border, so StatTile must return a Border or this loop throws
        // InvalidCastException.
        foreach (Border card in stats.Children)
        {
            card.Padding = new Thickness(12, 7, 12, 7);
            card.BorderBrush = Brush("#B01733");
        }
        body.Children.Add(stats);
        // The text swaps to the history error when the history could not be read, which explains
        // the "—" in the completed tile.
        var proofCopy = T(historyError == null
            ? "Signal Board records each unchanged original file after its process exits with code 0. Batch commands and Windows effects are not individually verified. Recommended applies 5 separate settings with backup and readback in Backups & Restore."
            : "Run history unavailable: " + historyError + ". Original files remain available; completed counts are hidden until history is repaired.", 10, "#9EB4C0");
        proofCopy.TextWrapping = TextWrapping.Wrap; proofCopy.VerticalAlignment = VerticalAlignment.Center;
        var proofGrid = new Grid();
        proofGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(37) });
        proofGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var proofIcon = Icon("file", 18, "#F42A48", false);
        proofIcon.VerticalAlignment = VerticalAlignment.Center; proofIcon.HorizontalAlignment = HorizontalAlignment.Center; proofGrid.Children.Add(proofIcon);
        Grid.SetColumn(proofCopy, 1); proofGrid.Children.Add(proofCopy);
        body.Children.Add(new Border { Child = proofGrid, Height = 32, Background = Brush("#0C1B24"), BorderBrush = Brush("#354C58"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Margin = new Thickness(0,0,0,10) });

        var searchRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        // The box starts from advancedFileSearch, so a rebuilt page shows the query stored in that
        // field.
        var search = new TextBox { Tag = "Advanced file search", Text = advancedFileSearch, Height = 40, Margin = new Thickness(0),
            Padding = new Thickness(12, 5, 12, 5), VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brush("#0A151B"), Foreground = Brush("#E9F1F5"),
            CaretBrush = Brush("#E9F1F5"), SelectionBrush = Brush("#AAE93255"), BorderBrush = Brush("#EA1738"),
            BorderThickness = new Thickness(1), ToolTip = "Search English names, original filenames, categories or descriptions" };
        searchRow.Children.Add(search);
        var resultRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var resultSummary = T("", 11, "#91AAB7");
        resultSummary.VerticalAlignment = VerticalAlignment.Center;
        var results = new StackPanel();
        // The view keeps references to the search box, results panel, summary and completed set,
        // and redraws the list from them.
        var view = new AdvancedFilesView { window = this, search = search, results = results, manifest = manifest, resultSummary = resultSummary, completedPaths = completed };
        // The button is created with the view's ResetFilter callback and then stored back on the
        // view, so the view can update it.
        var all = B("← Back to categories", view.ResetFilter);
        view.all = all;
        all.Tag = "Advanced all categories"; all.Height = 38; all.MinWidth = 178; all.Margin = new Thickness(0, 0, 14, 0);
        all.Background = Brush("#18303A"); all.BorderBrush = Brush("#4C808A"); all.Foreground = Brush("#A9FFF1");
        DockPanel.SetDock(all, Dock.Left);
        resultRow.Children.Add(all); resultRow.Children.Add(resultSummary);
        body.Children.Add(searchRow); body.Children.Add(resultRow); body.Children.Add(results);
        // The handler is attached after Text was set in the initializer, so the starting value
        // does not trigger it. Render draws the first result list.
        search.TextChanged += view.OnSearchChanged;
        view.Render();
    }
    /// <summary>
    /// Because the method is async void, every failure is caught here and passed to Fail; nothing
    /// reaches the caller.
    /// </summary>
    async void ApplyAdvancedRecommended()
    {
        try
        {
            // The manifest is reloaded and verified again rather than reusing the one the page
            // drew from.
            var manifest = await Backend("Verifying original optimization files…", AdvancedOptimizationPackage.LoadVerified);
            var plan = AdvancedOptimizationPackage.RecommendedPlan(manifest);
            var details = await Backend("Reading recommended settings…", () =>
            {
                // Current values are read into ExpectedBefore before the confirmation, so the
                // dialog shows them and ApplyRecommended receives the same plan objects.
                foreach (var change in plan) change.ExpectedBefore = engine.Host.Read(change);
                return "Apply the settings represented by these unchanged originals:\n" +
                    string.Join("\n", AdvancedOptimizationPackage.RecommendedOriginals.Select(Path.GetFileName)) + "\n\n" +
                    string.Join("\n\n", plan.Select(c => c.Name + "\nCurrent: " + StateDisplay.Format(c.ExpectedBefore) + "\nRecommended: " + StateDisplay.Format(c.After))) +
                    "\n\nOriginal values will be saved in Backups & Restore. No other archive files will run. Performance results vary by PC.";
            });
            // Declining the dialog returns before anything is written.
            if (!Confirm("Apply Recommended", details)) return;
            var result = await Backend("Applying and verifying recommended settings…",
                () => AdvancedOptimizationPackage.ApplyRecommended(engine, plan));
            Navigate("Advance Optimization"); Say(result);
        }
        catch (Exception ex) { Fail(ex); }
    }
    /// <summary>
    /// Runs a single original file. A run counts as completed only when the process exits with code
    /// 0.
    /// </summary>
    async void ApplyAdvancedOriginal(AdvancedOptimizationFile file)
    {
        // The request is ignored while a batch is running or while this same file is already
        // running.
        if (advancedBatchRunning || advancedRunning.Contains(file.Path)) return;
        var risk = file.Category switch { "Boot & BCD" => "This file changes Windows boot configuration and may require a restart.", "Services & Windows Features" => "This file can change Windows services or security settings.", "Cleanup & Cache" => "This file can delete temporary files, logs or caches.", "Runtime Installer" => "This script references Visual C++ installer files that were not included in the supplied archive.", _ => "This file can change Windows settings. Its effects depend on the original file content." };
        if (!Confirm("Apply setting", file.Path + "\n\n" + risk + "\n\nGameLoopFix will apply this setting by running the exact, byte-verified supplied file as administrator. Complete any Windows or original-script prompts.")) return;
        // The path is added before navigating so the redrawn page shows the file as running. The
        // finally block removes it whatever the outcome.
        advancedRunning.Add(file.Path); Navigate("Advance Optimization");
        try
        {
            Say("Running original file: " + file.Name + " · complete its prompts");
            int code = await AdvancedOptimizationPackage.RunOriginalAsync(file);
            // A nonzero exit becomes an IOException, so the history write below is skipped and
            // Fail reports the code.
            if (code != 0) throw new IOException(file.Name + " exited with code " + code + ". No completed run was recorded.");
            // The manifest is verified again after the process ends, and the completed run is
            // recorded against that fresh result.
            AdvancedOptimizationHistory.Record(AdvancedOptimizationPackage.LoadVerified(), file);
            engine.Log("Original Advanced Optimization file exited with code 0: " + file.Path);
            Say("Completed original-file run: " + file.Name + " · Windows effects were not individually verified");
        }
        catch (Exception ex) { Fail(ex); }
        finally { advancedRunning.Remove(file.Path); if (!quitting && page == "Advance Optimization") Navigate(page); }
    }
    async void ApplyAdvancedCategory(string category, AdvancedOptimizationManifest manifest)
    {
        // Stricter than the single-file check: nothing at all may be running.
        if (advancedBatchRunning || advancedRunning.Count > 0) return;
        // Files are sorted by display name, then by path, ignoring case, so they run in a stable,
        // readable order.
        var files = manifest.Files.Where(f => f.Category == category).OrderBy(AdvancedOptimizationPresentation.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(f => f.Path, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // An empty category returns without showing any dialog.
        if (files.Length == 0) return;
        string risk = category switch { "Boot & BCD" => "These files can change Windows boot configuration. A restart may be required.", "Cleanup & Cache" => "These files can permanently delete logs, cache and temporary data.", "Services & Windows Features" => "These files can change services and Windows security settings.", "Restore Defaults" => "These files reset selected settings and may undo earlier tuning.", _ => "These original files can change Windows settings and may not have an automatic restore." };
        if (!Confirm($"Apply all · {category}", $"Run all {files.Length} byte-verified original files in this category, one after another?\n\n{risk}\n\nThe batch stops on the first nonzero process exit. A zero exit does not prove every command inside a script succeeded.")) return;
        advancedBatchRunning = true; Navigate("Advance Optimization");
        // completed counts only files that exited with 0. It feeds both the progress text and the
        // stop message.
        var completed = 0;
        try
        {
            foreach (var file in files)
            {
                // Each file is added and removed inside its own finally, so the set is cleared
                // even when the batch stops partway.
                advancedRunning.Add(file.Path);
                try
                {
                    Say($"Running {completed + 1}/{files.Length}: {file.Name}");
                    int code = await AdvancedOptimizationPackage.RunOriginalAsync(file);
                    if (code != 0) throw new IOException(file.Name + " exited with code " + code);
                    AdvancedOptimizationHistory.Record(AdvancedOptimizationPackage.LoadVerified(), file);
                    engine.Log("Original Advanced Optimization file exited with code 0: " + file.Path);
                    completed++;
                }
                finally { advancedRunning.Remove(file.Path); }
            }
            Say($"Completed {completed}/{files.Length} original-file runs in {category}. Individual Windows effects were not verified.");
        }
        catch (Exception ex) { Fail(new IOException($"Stopped after {completed}/{files.Length} files in {category}. " + ex.Message, ex)); }
        finally { advancedBatchRunning = false; if (!quitting && page == "Advance Optimization") Navigate(page); }
    }
    /// <summary>
    /// Installs the bundled runtimes as a batch. It uses the same guard and flag as a category run,
    /// so no other run can start meanwhile.
    /// </summary>
    async void ApplyAioRuntimes()
    {
        if (advancedBatchRunning || advancedRunning.Count > 0) return;
        if (!Confirm("Install AIO Runtimes", "Run the supplied Microsoft Visual C++ redistributables one by one? GameLoopFix verifies every bundled installer before launching it, checks each process exit code, and stops on failure. Windows may request administrator access and a restart.")) return;
        advancedBatchRunning = true; Navigate("Advance Optimization");
        try
        {
            // Each progress message is passed to the UI thread through Dispatcher.Invoke before
            // Say shows it.
            var result = await AioRuntimesPackage.InstallAllAsync(message => Dispatcher.Invoke(() => Say(message)));
            // Newlines are flattened so the result fits on one log line. The full text is shown in
            // a dialog.
            engine.Log("AIO Runtimes sequential install completed: " + result.Replace('\n', ' '));
            ShowText("AIO Runtimes result", result);
        }
        catch (Exception ex) { Fail(ex); }
        finally { advancedBatchRunning = false; if (!quitting && page == "Advance Optimization") Navigate(page); }
    }
    /// <summary>
    /// Maps feature actions to journal module ids. The four listed actions have fixed ids; any
    /// other action uses the feature's own Id.
    /// </summary>
    static string AdvancedJournalId(AdvancedFeature f) => f.Action switch { "priority" => "priority", "shaders" => "shader-cleanup", "cleanup" => "cleanup", "studio" => "studio", _ => f.Id };
    /// <summary>
    /// Only these actions have journaled backups that Restore and Verify can compare. Everything
    /// else is treated as an on-demand action.
    /// </summary>
    static bool JournalAction(AdvancedFeature f) => new[] { "priority", "shaders", "cleanup", "studio", "mmcss", "fso", "compression", "adb-animation", "adb-pointer", "restore-capture" }.Contains(f.Action);
    void RestoreAdvanced(AdvancedFeature f)
    {
        if (!f.Available) { ShowText(f.Title, f.Status + "\n" + f.Usage); return; }
        // Local captures use their own restore path instead of the module journal.
        if (f.Action == "capture") { RestoreLocalCapture(); return; }
        if (JournalAction(f)) RestoreModule(AdvancedJournalId(f));
        else ShowText(f.Title, "This action does not create a setting backup. " + f.Usage + "\n\nUse Backups & Restore for journaled changes; Windows manages changes made in its own Settings app.");
    }
    void VerifyAdvanced(AdvancedFeature f)
    {
        if (!f.Available) { ShowText(f.Title, f.Status + "\n" + f.Usage); return; }
        if (f.Action == "capture")
        {
            // Every capture goes through RestorePlan as a check. If one throws, the exception
            // leaves this method and the summary text is not shown.
            var captures = FileVault.List();
            foreach (var c in captures) FileVault.RestorePlan(c);
            ShowText(f.Title, $"{captures.Length} local captures checked. All recorded capture hashes match. No target file was changed."); return;
        }
        if (!JournalAction(f)) { ShowText(f.Title, "This is an on-demand action with no journaled setting to compare.\n\n" + f.Usage); return; }
        VerifyModule(AdvancedJournalId(f));
    }
    bool ModuleAlreadyConfigured(string id)
    {
        // A module waiting for recovery, or one whose "optimizer-off:" backup is applied, never
        // counts as configured.
        if (ModuleNeedsRecovery(id)) return false;
        if (ModuleHasAppliedBackup("optimizer-off:" + id)) return false;
        // These four ids are answered only from optimizerAlreadySet, with no fresh readback.
        if (id is "resources" or "graphics" or "cleanup" or "background")
            return optimizerAlreadySet.Contains(id);
        // A cached answer younger than ten seconds is reused. A read taken at t is returned at
        // t+4s, but a call at t+12s reads again.
        if (optimizerCurrentReadback.TryGetValue(id, out var cached) && DateTime.UtcNow - cached.When < TimeSpan.FromSeconds(10))
            return cached.Already;
        var already = false;
        try
        {
            var changes = engine.Plan(id, settings.Copy());
            // True only when the plan has at least one change and every current value equals its
            // After value. An empty plan gives false.
            already = changes.Count > 0 && changes.All(change => engine.Host.Read(change) == change.After);
        }
        catch { }
        // The result is cached even when false, and the set is updated to match, so the set
        // follows the latest readback.
        optimizerCurrentReadback[id] = (DateTime.UtcNow, already);
        if (already) optimizerAlreadySet.Add(id); else optimizerAlreadySet.Remove(id);
        return already;
    }

    /// <summary>
    /// Removes the cached readback and the configured mark for this id. For the four set-only ids,
    /// this makes them read as not configured until something adds them back.
    /// </summary>
    void InvalidateOptimizerReadback(string id)
    {
        optimizerCurrentReadback.Remove(id);
        optimizerAlreadySet.Remove(id);
    }
}
