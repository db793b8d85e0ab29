/*
 * Builds the Optimizer page of the main window and runs its actions: profile cards, a category
 * filter, search, selection tools, and per-module analyze, apply, toggle, verify and restore. The
 * shared fields profile, selected, optimizerAlreadySet and optimizerCurrentReadback hold the page
 * state, and most state changes call Navigate(page) to rebuild the page from them. Apply paths
 * build a plan with engine.Plan, engine.PlanOff or engine.Cleanup and run it through Backend with
 * a progress message. They then read each target back through engine.Host.Read and compare it with
 * the requested After value. Journal entries whose Module is either an id or "optimizer-off:" plus
 * that id are the active backups. Restore paths pass those entries to engine.Restore, and the
 * state queries inspect them to decide what a card switch shows.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DrawingColor = System.Drawing.Color;
using WinForms = System.Windows.Forms;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Renders the page into body. The header, profile cards and filters go into one surface, and
    /// the Selection tools expander goes into a second surface added after it.
    /// </summary>
    private void Optimizer()
    {
        body.Margin = new Thickness(0, 5, 0, 0);
        var wrap = new StackPanel { ToolTip = "Profile cards prepare a choice. Apply selected to make reviewed changes. Individual switches show verified state and restore saved originals when turned off." };
        body.Children.Add(GameLoopReferenceSurface(wrap, new Thickness(15, 11, 15, 4), new Thickness(0, 0, 0, 18), true));
        var title = PremiumTitle("System Performance Enhancements", "gear");
        title.Margin = new Thickness(0, 0, 0, 2);
        wrap.Children.Add(title);
        wrap.Children.Add(T("Choose an optimization preset or customize individual settings. Review supported changes and keep their saved originals.", 11, "#A9BDC8"));
        var outer = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 2, 0, 11) };
        outer.Children.Add(OptimizerProfileCard("Default", "Restore only changes managed by GameLoopFix to their individually saved originals.", "restore", () => SelectOptimizerProfile("Default")));
        outer.Children.Add(OptimizerProfileCard("High Performance", "Prepare eligible supported performance tweaks. Unsupported changes are skipped and reported.", "power", () => SelectOptimizerProfile("High Performance")));
        outer.Children.Add(OptimizerProfileCard("Custom", "Use each card switch independently and inspect the verified current state.", "gear", () => SelectOptimizerProfile("Custom")));
        wrap.Children.Add(outer);
        var head = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 2, 0, 6) };
        var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        DockPanel.SetDock(controls, Dock.Right);
        head.Children.Add(controls);
        var search = new TextBox { Text = optimizerSearch, Width = 230, Height = 38, Margin = new Thickness(0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "Search optimizations by name, category, description or usage" };
        System.Windows.Automation.AutomationProperties.SetName(search, "Search optimizations");
        controls.Children.Add(LibrarySearch(search, "Search optimizations"));
        // The label follows the current profile, and ApplySelectedModules branches on that same
        // profile. Custom applies the explicit selection, while Default and High Performance apply
        // their own rules.
        var apply = B(profile == "Custom" ? "Apply selected" : "Apply profile", () => ApplySelectedModules());
        Accent(apply);
        apply.Margin = new Thickness(0);
        controls.Children.Add(apply);
        var filters = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(filters);
        // The options are "All" followed by each distinct module category in module order. Picking
        // one stores it in category and rebuilds the page through Navigate.
        filters.Children.Add(LibraryPicker("Category", new[] { "All" }.Concat(Engine.Modules.Select(m => m.Category).Distinct()).Cast<object>(), category, 127, v => { category = (string)v; Navigate(page); }));
        wrap.Children.Add(head);
        var actions = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        // Select all and Clear selection also switch the profile to Custom, so the apply button
        // then acts on the edited selection. Analyze selected only reads values and leaves the
        // profile as it is.
        foreach (var (label, act) in new[] { ("Select all", (Action)(() => { foreach (var m in Engine.Modules) selected.Add(m.Id); profile = "Custom"; Navigate(page); })), ("Clear selection", () => { selected.Clear(); profile = "Custom"; Navigate(page); }), ("Analyze selected", () => Analyze(selected)) })
        {
            var b = B(label, act);
            b.FontSize = 10;
            b.Padding = new Thickness(10, 5, 10, 5);
            b.Margin = new Thickness(0, 0, 7, 0);
            actions.Children.Add(b);
        }
        var selectionTools = new Expander { Header = "Selection tools", Content = actions, FontSize = 10, Foreground = Brush("#91A5B1") };
        // Typing stores the query and filters the existing cards in place instead of rebuilding
        // the whole page through Navigate.
        search.TextChanged += (_, _) => { optimizerSearch = search.Text; FilterOriginalCards(); };
        BuildOriginalCards();
        body.Children.Add(PremiumSurface(selectionTools, 15));

    }

    /// <summary>
    /// Builds one profile card as a button. It is highlighted with a thicker red border when
    /// profile equals name exactly. Its content is a grid with a fixed 58-pixel icon column and a
    /// star column for the wrapping title and description.
    /// </summary>
    private Button OptimizerProfileCard(string name, string description, string icon, Action choose)
    {
        var button = B(name, choose);
        System.Windows.Automation.AutomationProperties.SetName(button, name + " optimizer profile");
        button.MinHeight = 95;
        button.Padding = new Thickness(13);
        button.Margin = new Thickness(0, 0, 12, 0);
        button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        button.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
        bool active = profile == name;
        button.Background = Brush(active ? "#480C1C" : "#101E28");
        button.BorderBrush = Brush(active ? "#FF2448" : "#3A5260");
        button.BorderThickness = new Thickness(active ? 2 : 1);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var iconView = Icon(icon, 34, "#F31C40");
        iconView.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        grid.Children.Add(iconView);
        var copy = new StackPanel();
        var title = T(name, 15, "#ECECEF");
        title.FontWeight = FontWeights.Bold;
        copy.Children.Add(title);
        var detail = T(description, 11, "#AABFC9");
        detail.TextWrapping = TextWrapping.Wrap;
        detail.Margin = new Thickness(0, 5, 0, 0);
        copy.Children.Add(detail);
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);
        button.Content = grid;
        return button;
    }

    /// <summary>
    /// Only modules with Risk 0 or 1 qualify, and cleanup is always excluded. For example, a module
    /// with Risk 2 is never prepared by the High Performance profile.
    /// </summary>
    private static bool HighPerformanceEligible(Module module) => module.Risk <= 1 && module.Id != "cleanup";

    /// <summary>
    /// Always empties the selection first. High Performance then refills it with every eligible
    /// module, while Default and Custom leave it empty. The page is rebuilt afterwards so the
    /// active card and the apply button label update.
    /// </summary>
    private void SelectOptimizerProfile(string choice)
    {
        profile = choice;
        selected.Clear();
        if (choice == "High Performance")
            foreach (var module in Engine.Modules.Where(HighPerformanceEligible)) selected.Add(module.Id);
        Navigate(page);
    }

    /// <summary>
    /// SelectedItem is set before the SelectionChanged handler is attached, so the initial choice
    /// does not call changed. A null selection is ignored. Only the picker named "Category" gets
    /// the text template.
    /// </summary>
    private ComboBox LibraryPicker(string name, IEnumerable<object> options, object chosen, double width, Action<object> changed)
    {
        var combo = new ComboBox { Width = width, Height = 38, MinWidth = 0, MinHeight = 0, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, ToolTip = name };
        System.Windows.Automation.AutomationProperties.SetName(combo, name);
        foreach (var option in options) combo.Items.Add(option);
        combo.SelectedItem = chosen;
        if (name == "Category")
        {
            var template = new FrameworkElementFactory(typeof(TextBlock));
            template.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding { Converter = new LibraryCategoryDisplay() });
            combo.ItemTemplate = new DataTemplate { VisualTree = template };
        }
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem != null) changed(combo.SelectedItem); };
        return combo;
    }

    /// <summary>
    /// Shows a Category picker item ("All" or a category name) as its text; the picker is never
    /// written back through it.
    /// </summary>
    private sealed class LibraryCategoryDisplay : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// A null item is shown as an empty string rather than failing.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value?.ToString() ?? "";
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Overlays a hint label on the text box inside a Grid sized to the input. The label does not
    /// take hit tests, so clicks still reach the box. It is Hidden rather than Collapsed while text
    /// is present, and reappears when the text is emptied.
    /// </summary>
    private FrameworkElement LibrarySearch(TextBox input, string hint)
    {
        var host = new Grid { Width = input.Width, Height = input.Height, Margin = new Thickness(0, 0, 8, 0) };
        host.Children.Add(input);
        var label = T("⌕   " + hint, 11, "#91A8B5");
        label.IsHitTestVisible = false;
        label.Margin = new Thickness(13, 0, 0, 0);
        label.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        label.Visibility = string.IsNullOrEmpty(input.Text) ? Visibility.Visible : Visibility.Hidden;
        host.Children.Add(label);
        input.TextChanged += (_, _) => label.Visibility = string.IsNullOrEmpty(input.Text) ? Visibility.Visible : Visibility.Hidden;
        return host;
    }

    /// <summary>
    /// Copies the ids and the settings before the first await, so later edits to the live selection
    /// or settings do not affect this run. It only plans and reads values and applies nothing. A
    /// failure on one id becomes a line in the report and does not stop the others.
    /// </summary>
    private async void Analyze(IEnumerable<string> ids)
    {
        var chosen = ids.ToArray(); var snapshot = settings.Copy();
        try
        {
            string text = await Backend("Analyzing current settings…", () =>
            {
                var lines = new List<string>();
                foreach (var id in chosen)
                {
                    try
                    {
                        // Background processes are not planned here; only the number of selectable
                        // user applications is reported.
                        if (id == "background") { lines.Add(id + ": " + WindowsHost.Processes(false).Count + " selectable user applications; explicit selection required"); continue; }
                        var plan = id == "cleanup" ? engine.Cleanup(false) : engine.Plan(id, snapshot);
                        // For example, a plan with 4 changes where 3 current reads already equal
                        // After produces "id: 4 targets; 3 already match".
                        lines.Add($"{id}: {plan.Count} targets; {plan.Count(c => engine.Host.Read(c) == c.After)} already match");
                    }
                    catch (Exception ex) { lines.Add(id + ": unavailable — " + ex.Message); }
                }
                // An empty selection produces a prompt instead of an empty report.
                return lines.Count == 0 ? "Select at least one module." : string.Join("\n\n", lines);
            });
            ShowText("Read-only analysis", text);
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// Collects the unrestored entries of both the module and its optimizer-off variant before
    /// calling Backend, then reports engine.Journal.Verify for each entry on its own line.
    /// </summary>
    private async void VerifyModule(string id)
    {
        var entries = engine.Journal.Entries.Where(c => (c.Module == id || c.Module == "optimizer-off:" + id) && c.Status != "restored").ToArray();
        try
        {
            string report = await Backend("Verifying saved changes…", () => entries.Length == 0 ? "No active backup for this module. Use Analyze to inspect current values." : string.Join("\n", entries.Select(c => c.Name + ": " + engine.Journal.Verify(c))));
            ShowText("Verification", report);
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// Restores the same set of entries that VerifyModule checks, after a confirmation that lists
    /// each entry's Name and Target. BackendAction is asked to refresh the page afterwards.
    /// </summary>
    private void RestoreModule(string id)
    {
        var entries = engine.Journal.Entries.Where(c => (c.Module == id || c.Module == "optimizer-off:" + id) && c.Status != "restored").ToArray();
        if (entries.Length == 0) { Say("No active backup for this module."); return; }
        if (Confirm("Restore original values", string.Join("\n", entries.Select(c => c.Name + " / " + c.Target))))
            BackendAction("Restoring original settings…", () => engine.Restore(entries), refresh: true);
    }

    /// <summary>
    /// Returns true only when at least one unrestored entry exists, every such entry has Status
    /// "applied", and every target still reads back its After value. Any other status, a drifted
    /// value, or a read exception makes it false.
    /// </summary>
    private bool ModuleHasAppliedBackup(string id)
    {
        var entries = engine.Journal.Entries.Where(c => c.Module == id && c.Status != "restored").ToArray();
        if (entries.Length == 0 || entries.Any(c => c.Status != "applied")) return false;
        try { return entries.All(c => engine.Host.Read(c) == c.After); } catch { return false; }
    }

    /// <summary>
    /// True when the id or its optimizer-off variant still has unrestored entries that do not pass
    /// ModuleHasAppliedBackup. Examples are an entry whose status is not "applied", or a target
    /// changed outside the app.
    /// </summary>
    private bool ModuleNeedsRecovery(string id) => new[] { id, "optimizer-off:" + id }.Any(module => engine.Journal.Entries.Any(c => c.Module == module && c.Status != "restored") && !ModuleHasAppliedBackup(module));

    /// <summary>
    /// A verified optimizer-off backup forces the switch off. Otherwise the switch is on when a
    /// verified backup exists or ModuleAlreadyConfigured reports true.
    /// </summary>
    private bool OptimizerIsOn(string id) => !ModuleHasAppliedBackup("optimizer-off:" + id) && (ModuleHasAppliedBackup(id) || ModuleAlreadyConfigured(id));

    /// <summary>The state an instant-switch card names, read from what OptimizerIsOn reads.</summary>
    private string OptimizerState(string id) => !OptimizerIsOn(id) ? "Off / ready" : ModuleHasAppliedBackup(id) ? "Applied / verified" : "Custom value";

    /// <summary>
    /// Default restores recorded changes. The other profiles apply modules one by one through
    /// ApplyOptimizerDirect with notify false and collect a combined report.
    /// </summary>
    private async void ApplySelectedModules()
    {
        if (profile == "Default")
        {
            // Safety contract: Default is the explicit recovery profile. It
            // restores only supported changes recorded earlier by this app, each
            // from its own captured original value. It never scans for a generic
            // Windows/GameLoop default or applies a fixed optimization recipe.
            var managed = Engine.Modules.SelectMany(m => new[] { m.Id, "optimizer-off:" + m.Id }).ToHashSet();
            // Covers both the on and off journal names of every module. For example, a module
            // "power" matches entries for "power" and for "optimizer-off:power".
            var entries = engine.Journal.Entries.Where(c => managed.Contains(c.Module) && c.Status != "restored").ToArray();
            if (entries.Length == 0) { Say("No GameLoopFix-managed optimizer changes need restoration. Existing Windows choices were left untouched."); return; }
            if (!Confirm("Restore optimizer defaults", $"Restore {entries.Length} saved optimizer changes to their individually captured originals?")) return;
            try
            {
                string result = await Backend("Restoring saved optimizer originals…", () => engine.Restore(entries));
                // After restoring, the cached already-set and readback state is cleared so the
                // cards are rebuilt from fresh reads.
                selected.Clear(); optimizerAlreadySet.Clear(); optimizerCurrentReadback.Clear(); Navigate("Optimizer"); ShowText("Default profile · verified restoration", result);
            }
            catch (Exception e) { Fail(e); }
            return;
        }
        // High Performance recomputes its eligible set here and does not read selected. Custom
        // uses the selection as it stands.
        var ids = (profile == "High Performance" ? Engine.Modules.Where(HighPerformanceEligible).Select(m => m.Id) : selected).ToArray();
        if (ids.Length == 0) { Say("Use an individual card switch or select modules first."); return; }
        var report = new List<string>();
        foreach (var id in ids)
        {
            // The power module is skipped and reported when no high performance plan is installed,
            // instead of being attempted.
            if (id == "power" && !SystemTweaks.HasHighPerformancePlan()) { report.Add("High performance plan: skipped because it is not installed."); continue; }
            // Ids are applied in sequence. A failure is logged and reported as skipped, and the
            // remaining ids still run.
            try { report.Add(id + ": " + await ApplyOptimizerDirect(id, false)); }
            catch (Exception e) { engine.Log("PROFILE ERROR " + id + ": " + e.Message); report.Add(id + ": skipped — " + e.Message); }
        }
        // The page may have changed while the applies were awaited, so it is rebuilt only if the
        // Optimizer page is still shown and the app is not quitting.
        if (!quitting && page == "Optimizer") Navigate(page);
        ShowText(profile + " profile results", string.Join("\n\n", report));
    }

    /// <summary>
    /// Turning on first restores any active optimizer-off backup, which returns the prior setting
    /// instead of applying a new plan. Turning off restores the module's own backups when they
    /// exist. Otherwise it plans and applies an explicit off state.
    /// </summary>
    private async Task ToggleOptimizerDirect(string id, bool enable)
    {
        if (enable)
        {
            var off = engine.Journal.Entries.Where(c => c.Module == "optimizer-off:" + id && c.Status != "restored").ToArray();
            if (off.Length > 0)
            {
                string text = await Backend("Restoring the prior active " + id + " setting…", () => engine.Restore(off));
                InvalidateOptimizerReadback(id); Say(text); return;
            }
            await ApplyOptimizerDirect(id);
        }
        else
        {
            var entries = engine.Journal.Entries.Where(c => c.Module == id && c.Status != "restored").ToArray();
            if (entries.Length > 0)
            {
                string text = await Backend("Restoring original " + id + " settings…", () => engine.Restore(entries));
                Say(text);
                // The cached readback is dropped only when no unrestored entries remain for the
                // module.
                if (!engine.Journal.Entries.Any(c => c.Module == id && c.Status != "restored")) InvalidateOptimizerReadback(id);
                return;
            }
            // Apply the planned off state instead of treating absence of a saved
            // ON-backup as a successful no-op.
            var plan = await Backend("Preparing the off state for " + id + "…", () => engine.PlanOff(id));
            string applied = await Backend("Switching off and verifying " + id + "…", () => engine.Apply(plan));
            InvalidateOptimizerReadback(id); Say(applied);
            // The result text is checked for failures. For example, "2 failed." opens the
            // attention dialog, while "0 failed." does not.
            if (applied.Contains("failed.", StringComparison.Ordinal) && !applied.Contains("0 failed.", StringComparison.Ordinal)) ShowText("Optimization needs attention", applied);
        }
    }

    /// <summary>
    /// Returns a status message and shows it only when notify is true. ApplySelectedModules passes
    /// false so it can build one combined report instead.
    /// </summary>
    private async Task<string> ApplyOptimizerDirect(string id, bool notify = true)
    {
        if (id == "background") { await ProcessActionCore(); return "Reviewed application priority choices."; }
        var snapshot = settings.Copy(); bool optimizerProfile = profile is "Default" or "High Performance";
        // Resources and graphics need a loaded GameLoop configuration. If none is loaded, a load
        // is tried on the snapshot copy, and an IOException is thrown when it fails.
        var plan = await Backend("Checking " + id + " targets…", () => { if ((id is "resources" or "graphics") && string.IsNullOrEmpty(snapshot.LoadedTarget) && !GameLoopConfig.Load(snapshot)) throw new IOException("No supported GameLoop configuration was detected. Open GameLoop Studio after installing GameLoop."); return id == "cleanup" ? engine.Cleanup(false) : engine.Plan(id, snapshot); });
        // An empty plan makes no change. Only modules other than cleanup, resources and graphics
        // are marked as already configured.
        if (plan.Count == 0)
        {
            string message = id == "cleanup" ? "No eligible cleanup targets found; no changes made." : id is "resources" or "graphics" ? "Choose the " + (id == "resources" ? "CPU and RAM" : "graphics") + " settings in GameLoop Studio, then review and save them." : "Already configured on this PC. No GameLoopFix-managed change or backup was created.";
            // Only an actual analysis of the current machine may mark a control
            // as already configured. Optimizer Default deliberately plans
            // nothing and must not turn every card into an unreadable ON guess.
            if (id is not "cleanup" and not "resources" and not "graphics") optimizerAlreadySet.Add(id);
            if (notify) Say(message); return message;
        }
        // Cleanup targets always go through the confirmation preview instead of being applied
        // directly.
        if (id == "cleanup") { await ReviewPlan(id, plan); return "Reviewed eligible quarantine targets."; }
        var (result, applied) = await Backend("Applying and verifying " + id + "…", () =>
        {
            string text = engine.Apply(plan);
            // A change counts as verified only if its target reads back equal to After; a read
            // exception counts as unverified.
            bool verified = plan.All(c => { try { return engine.Host.Read(c) == c.After; } catch { return false; } });
            return (text, verified);
        });
        InvalidateOptimizerReadback(id);
        // Re-applying an already requested value deliberately creates no backup.
        // After confirmation, record it as already configured rather than making
        // the card switch look ineffective or implying there is an original to restore.
        if (applied && !ModuleHasAppliedBackup(id)) optimizerAlreadySet.Add(id);
        // After a verified resources or graphics apply, the live settings are reloaded from the
        // GameLoop configuration rather than the snapshot.
        if (applied && id is "resources" or "graphics") GameLoopConfig.Load(settings);
        if (notify) Say(result + (optimizerAlreadySet.Contains(id) ? "\nAlready configured on this PC; there is no GameloopFix original to restore." : ""));
        if (result.Contains("failed.", StringComparison.Ordinal) && !result.Contains("0 failed.", StringComparison.Ordinal)) ShowText("Optimization needs attention", result);
        return result;
    }

    /// <summary>
    /// Handles each id in sequence, and each id has its own try, so a failure is shown through Fail
    /// and the loop moves on. Background opens the process review. Resources and graphics go
    /// through GameLoop Studio. Every other id is planned and sent to ReviewPlan.
    /// </summary>
    private async void ApplyModules(string[] ids)
    {
        foreach (var id in ids)
        {
            try
            {
                if (id == "background") { await ProcessActionCore(); continue; }
                if (id is "resources" or "graphics")
                {
                    // Never stack another generic recipe onto Studio's generated
                    // configuration.
                    if (string.IsNullOrEmpty(settings.LoadedTarget) && !GameLoopConfig.Load(settings)) throw new IOException("No installed GameLoop configuration detected.");
                    // When nothing has been edited and PlanEdited finds no difference from the
                    // current registry values under settings.Target, the user is sent to Studio to
                    // choose values instead of saving.
                    if (settings.EditedFields.Count == 0 && GameLoopConfig.PlanEdited(id, settings, n => WindowsHost.RegRead(settings.Target, n)).Count == 0)
                    {
                        Navigate("GameLoop Studio");
                        Say("Choose the " + (id == "resources" ? "CPU and RAM" : "graphics") + " settings in Studio, then review and save them.");
                        continue;
                    }
                    await SaveStudioCore(id);
                    continue;
                }
                var snapshot = settings.Copy();
                var plan = await Backend("Preparing " + id + "…", () => id == "cleanup" ? engine.Cleanup(false) : engine.Plan(id, snapshot));
                await ReviewPlan(id, plan);
            }
            catch (Exception e) { Fail(e); }
        }
    }

    /// <summary>
    /// An async void entry point, so exceptions from the review are caught here and shown through
    /// Fail.
    /// </summary>
    private async void ApplyPlan(string name, List<Change> plan)
    {
        try { await ReviewPlan(name, plan); } catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// Returns false for an empty plan or a declined confirmation. After applying, it returns
    /// whether every target reads back its After value. Unlike ApplyOptimizerDirect, a read
    /// exception here is not caught and reaches the caller.
    /// </summary>
    private async Task<bool> ReviewPlan(string name, List<Change> plan)
    {
        if (plan.Count == 0) { Say("No eligible targets found; no changes made."); return false; }
        string preview = await Backend("Reading current values for review…", () => Preview(plan));
        if (!Confirm("Apply " + name, preview)) return false;
        Say(await Backend("Applying and verifying " + name + "…", () => engine.Apply(plan)));
        return await Backend("Checking every applied value…", () => plan.All(c => engine.Host.Read(c) == c.After));
    }

    /// <summary>
    /// Fills ExpectedBefore only when it is still null, so the first value read is kept on the
    /// Change objects across repeated previews of the same plan.
    /// </summary>
    private string Preview(IEnumerable<Change> plan)
        => string.Join("\n\n", plan.Select(c => { c.ExpectedBefore ??= engine.Host.Read(c); return $"{c.Kind}: {c.Target}\n{c.Name}\nCurrent: {StateDisplay.Format(c.ExpectedBefore)}\nRequested: {StateDisplay.Format(c.After)}"; }))
           + "\n\nFirst originals are preserved across repeated edits. Outside changes block a stale apply. Successful changes remain applied if another item fails; use Backups & Restore to undo them.";

    /// <summary>
    /// An async void wrapper that routes any exception from the process review to Fail.
    /// </summary>
    private async void ProcessAction() { try { await ProcessActionCore(); } catch (Exception e) { Fail(e); } }
}
