/*
 * Runs the optional game session: deciding when to trim memory, closing a saved list of apps
 * normally, applying a journaled priority to GameLoop renderer processes, and later restoring
 * those priorities and reopening apps on request. The watch methods poll renderers and start,
 * extend or end a session; the other methods back the settings and dialog controls. Shared fields
 * tie them together: sessionTransition blocks overlapping session work, priorityManaged holds
 * renderer identities already handled this session, dismissedSessionProcesses stops auto-prepare
 * from restarting on renderers that were running when a session ended, and closedApps remembers
 * what may be reopened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace GameloopFix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns without acting unless auto-trim is on, no other action is running and the
        /// cooldown has passed; the cooldown never drops below five minutes, so a saved
        /// TrimCooldown of 2 still waits 5.
        /// </summary>
        private async Task RamWatch()
        {
            if (!sessionPreferences.AutoTrim || ramCleaning || actionBusy || graphicsBusy || sessionTransition
                || Environment.GetCommandLineArgs().Contains("--ui-test")
                || (DateTime.UtcNow - lastTrimAttempt).TotalMinutes < Math.Max(5, sessionPreferences.TrimCooldown)) return;
            // Used memory is compared with a threshold clamped to 75–95 percent; for example total
            // 16000 and available 3000 gives 81.25 percent, which passes a saved threshold of 70
            // because it is raised to 75. A total of zero returns early instead of dividing by it.
            var (total, available) = WindowsHost.Memory(); if (total == 0 || 100.0 * (total - available) / total < Math.Clamp(sessionPreferences.TrimThreshold, 75, 95)) return;
            // Trimming happens only while at least one renderer process is found.
            if ((await Task.Run(GameSessionApps.Renderers)).Length > 0) CleanRam(true);
        }
        private async void ConfigureApps()
        {
            ManagedApp[] choices;
            // Detection runs through Backend; on failure the error is reported and no dialog
            // opens.
            try { choices = await Backend("Detecting session applications…", GameSessionApps.List); }
            catch (Exception exception) { Fail(exception); return; }
            var window = Dialog("Choose session apps");
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(T("Choose normal-close apps and essential exclusions", 18, "#ECECEF"));
            panel.Children.Add(T("Save one-time selections for future sessions. Neither option closes an app now. Entries use full executable paths, not just names.", 12, "#A8B2C2"));
            // The checkboxes edit these copies, so Cancel discards changes and only Save writes
            // them back to the preferences.
            var close = new HashSet<string>(sessionPreferences.CloseApps, StringComparer.OrdinalIgnoreCase);
            var allow = new HashSet<string>(sessionPreferences.AllowApps, StringComparer.OrdinalIgnoreCase);
            // Several running instances of one executable share a path, so grouping keeps one row
            // per path, taking the first instance.
            foreach (var app in choices.GroupBy(a => a.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
            {
                var row = new StackPanel { Margin = new Thickness(0, 5, 0, 7) }; row.Children.Add(T(app + "\n" + app.Path, 12, "#ECECEF"));
                var choice = new WrapPanel();
                var addClose = new CheckBox { Content = "Close normally in session", IsChecked = close.Contains(app.Path) };
                addClose.Click += (_, _) => { if (addClose.IsChecked == true) close.Add(app.Path); else close.Remove(app.Path); };
                // A path may be checked in both lists; the session filters drop any path on the
                // essential list, so it is never closed.
                var keep = new CheckBox { Content = "Essential · never close", IsChecked = allow.Contains(app.Path) };
                keep.Click += (_, _) => { if (keep.IsChecked == true) allow.Add(app.Path); else allow.Remove(app.Path); };
                choice.Children.Add(addClose); choice.Children.Add(keep);
                row.Children.Add(choice);
                panel.Children.Add(row);
            }
            // Save turns the sets into arrays, persists them, and re-navigates when the RAM
            // Cleaner page is showing so its counts refresh.
            var buttons = Row(panel); buttons.Children.Add(B("Save app selections", () => { sessionPreferences.CloseApps = [.. close]; sessionPreferences.AllowApps = [.. allow]; sessionPreferences.Save(); window.Close(); Say("Session app paths and exclusions saved. No apps were closed."); if (page == "RAM Cleaner") Navigate(page); })); buttons.Children.Add(B("Cancel", () => window.Close()));
            window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; window.ShowDialog();
        }
        private void SessionControls(Panel panel)
        {
            QueueRendererCapabilities();
            var configure = B("Choose session apps", ConfigureApps);
            configure.Margin = new Thickness(0);
            DividedRow(panel, "Selected apps", configure, sessionPreferences.CloseApps.Length + " on close list · essential exclusions retained");
            // When renderer priority is blocked the box offers only a placeholder item and is
            // disabled.
            ComboBox priorityChoice = new() { ItemsSource = RendererPriorityBlocked ? new object[] { "Protected / unavailable" } : new object[] { "Normal", "AboveNormal", "High" }, SelectedItem = RendererPriorityBlocked ? "Protected / unavailable" : sessionPreferences.Priority, MinWidth = 170, Margin = new Thickness(0), IsEnabled = !RendererPriorityBlocked, ToolTip = RendererPriorityBlocked ? "Windows denies changes for these protected GameLoop processes." : "Only applies to verified GameLoop renderers when Windows allows it." };
            // Only the three real priority names are saved, so selecting the placeholder never
            // reaches the preferences.
            priorityChoice.SelectionChanged += (_, _) => { if (priorityChoice.SelectedItem is "Normal" or "AboveNormal" or "High") { sessionPreferences.Priority = (string)priorityChoice.SelectedItem; sessionPreferences.Save(); } };
            DividedRow(panel, "Renderer priority", priorityChoice, "Only where Windows permits it");
            // The switch callback does nothing; the Click handler added below saves the value so
            // it can ask for confirmation first and uncheck on refusal.
            var automatic = SwitchCheck("Auto-prepare session on GameLoop launch", sessionPreferences.Automatic, _ => { });
            // This switch is fixed on and disabled; it only displays that priorities are restored
            // on exit.
            var restore = SwitchCheck("Restore temporary priorities on exit", true, _ => { });
            restore.IsEnabled = false; restore.ToolTip = "Saved temporary priorities are always restored when the app exits. Recovery remains available if Windows denies access.";
            panel.Children.Add(restore);
            // The timer interval changes immediately as well as being saved: 3 seconds in
            // lightweight mode, otherwise 1.
            var light = SwitchCheck("Lightweight monitoring (3 seconds, fewer animations)", sessionPreferences.Lightweight, v => { sessionPreferences.Lightweight = v; sessionPreferences.Save(); timer.Interval = TimeSpan.FromSeconds(v ? 3 : 1); });
            panel.Children.Add(light);
            automatic.ToolTip = "Separate from RAM Cleaner: requests normal close only for your saved session close list, then applies supported priorities.";
            var automation = new StackPanel(); panel.Children.Add(new Expander { Header = "Automation & recovery", Content = automation });
            automatic.Click += (_, _) => { var enabled = automatic.IsChecked == true; if (enabled && !Confirm("Enable session automation", "This separate session feature requests NORMAL CLOSE for your saved session close list on GameLoop launch. RAM Cleaner selections still keep apps open. Essential exclusions win and save-work prompts remain. Enable session auto-prepare?")) { automatic.IsChecked = false; return; } sessionPreferences.Automatic = enabled; sessionPreferences.Save(); };
            automation.Children.Add(automatic);
            var actions = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) }; automation.Children.Add(actions);
            // Rechecking resets rendererChecked to MinValue so the next capability query is not
            // skipped as recent.
            foreach (var action in new[] { ("End optimization session & restore", (Action)EndGameSession), ("Reopen closed apps…", ReopenApps), ("Recheck priority access", () => { PriorityAccess.Recheck(); rendererChecked = DateTime.MinValue; QueueRendererCapabilities(); Say("Previous denials cleared for a fresh reviewed attempt. No priorities were changed."); }) })
            {
                var button = B(action.Item1, action.Item2); button.FontSize = 10; button.Padding = new Thickness(10, 7, 10, 7); actions.Children.Add(button);
            }
            var note = T(sessionNote, 10, "#8096A3"); note.Margin = new Thickness(0, 7, 0, 0); automation.Children.Add(note);
        }
        private async void ReviewSession(bool launch)
        {
            ManagedApp[] discovered, apps;
            try { discovered = await Backend("Reviewing selected applications…", GameSessionApps.List); }
            catch (Exception exception) { Fail(exception); return; }
            // The busy check comes after the await because another session action can start while
            // the list is being built; the error is reported through Fail.
            if (sessionTransition) { Fail(new IOException("A session action is already running.")); return; }
            // Only paths on the close list and not on the essential list are kept; with CloseApps
            // {A, B}, AllowApps {B} and A, B, C running, only A is closed.
            apps = discovered.Where(a => sessionPreferences.CloseApps.Contains(a.Path, StringComparer.OrdinalIgnoreCase) && !sessionPreferences.AllowApps.Contains(a.Path, StringComparer.OrdinalIgnoreCase)).ToArray();
            var details = "Normal close requests:\n" + (apps.Length == 0 ? "None selected" : string.Join("\n", apps.Select(a => a.ToString()))) + "\n\nRenderer priority: " + (RendererPriorityBlocked ? "Protected / unavailable — will be skipped" : sessionPreferences.Priority) + "\nNo force-kills. Save-work prompts stay open. Original priorities are backed up and restored when the session ends.";
            if (!Confirm(launch ? "Prepare & Launch" : "Clean selected apps", details)) return;
            GameLoopInstallation install = null;
            GameLoopLaunchSelection source = null;
            if (launch)
            {
                // The detected installation is cached in installedGameLoop; the edition string
                // picks the global or the other launch path, and only the selection part of the
                // returned pair is used.
                try { install = installedGameLoop ?? (installedGameLoop = GameLoopLauncher.Detect()); source = install.Edition == "GameLoop Global" ? GameLoopLauncher.GlobalLaunch(install).Item1 : GameLoopLauncher.TgbLaunch(install).Item1; }
                catch (Exception exception) { Fail(exception); return; }
            }
            await BeginGameSession(apps, launch, install, source);
        }
        /// <summary>
        /// Ignored while any session, action or graphics work runs; the flag is held until the
        /// finally block so watch passes skip their own work meanwhile.
        /// </summary>
        private async Task BeginGameSession(ManagedApp[] apps, bool launch, GameLoopInstallation install = null, GameLoopLaunchSelection source = null)
        {
            if (sessionTransition || actionBusy || graphicsBusy) return;
            sessionTransition = true;
            var priority = sessionPreferences.Priority;
            // Clearing priorityManaged lets every current renderer be considered again for this
            // session.
            priorityManaged.Clear();
            // The priority is read on the UI thread before Task.Run. Each close request is
            // isolated so one failing app adds an error line and the others still run. Closed apps
            // are then recorded once per path, the session is marked active and old dismissals
            // cleared before any launch, and the capability cache is reset so the controls reflect
            // the new state.
            try { var summaries = await Task.Run(() => { var messages = new List<string>(); foreach (var app in apps) { try { messages.Add(GameSessionApps.RequestClose(app)); } catch (Exception exception) { messages.Add(app.Name + ": " + exception.Message); } } messages.Add(ApplyRendererPriority(priority)); return messages; }); foreach (var app in apps) if (!closedApps.Any(a => a.Path == app.Path)) closedApps.Add(app); gameSessionActive = true; dismissedSessionProcesses.Clear(); if (launch) { if (install is null || source is null) throw new IOException("A valid GameLoop launch source is required."); GameLoopLauncher.Start(source, install); engine.Log("GameLoop session launch requested: " + source.Path); } rendererChecked = DateTime.MinValue; QueueRendererCapabilities(); sessionNote = string.Join("\n", summaries.Append("Optimization session active. Renderer priority applies only to verified GameLoop executables. See Activity Log and recovery for individual results.")); engine.Log(sessionNote); Say(sessionNote); }
            catch (Exception exception) { Fail(exception); }
            finally { sessionTransition = false; }
        }
        /// <summary>
        /// Passing known reuses renderers already enumerated by the caller; otherwise they are
        /// listed here. The result is the summary line either way.
        /// </summary>
        private string ApplyRendererPriority(string priority, ProcessTarget[] known = null)
        {
            int changed = 0, unchanged = 0, skipped = 0;
            foreach (var renderer in known ?? GameSessionApps.Renderers())
            {
                // Each renderer identity is handled at most once per session: protected ones count
                // as skipped and, like applied or failed ones, are marked managed so later passes
                // leave them alone.
                if (priorityManaged.Contains(renderer.Identity)) continue; if (!renderer.CanSet) { skipped++; priorityManaged.Add(renderer.Identity); continue; }
                // The change goes through the journal, which stores the earlier value for
                // restoration; Apply returning false counts as already matching.
                var change = new Change { Module = "game-session", Kind = "priority", Target = renderer.Identity, Name = renderer.Name, After = WindowsHost.Text(priority) };
                try { if (engine.Journal.Apply(change)) changed++; else unchanged++; }
                catch (Exception exception)
                {
                    skipped++; engine.Log("Renderer priority unavailable: " + exception.Message);
                    // After a failure, the newest unrestored priority entry for the same target is
                    // restored only when the value read back equals its Before value; any error in
                    // that step is ignored.
                    var previous = engine.Journal.Entries.LastOrDefault(e => e.Kind == "priority" && e.Target == renderer.Identity && e.Status != "restored");
                    if (previous is not null) try { if (engine.Host.Read(previous) == previous.Before) engine.Journal.Restore(previous); } catch { }
                }
                finally { priorityManaged.Add(renderer.Identity); }
            }
            var summary = $"Renderer priority: {changed} changed and read back; {unchanged} already match; {skipped} protected/unavailable and skipped.";
            // Nothing is logged when no renderer was seen, but the summary is still returned.
            if (changed + unchanged + skipped > 0) engine.Log(summary); return summary;
        }
        private async Task SessionWatch()
        {
            if (actionBusy || graphicsBusy || sessionTransition || ramCleaning || (!gameSessionActive && !sessionPreferences.Automatic) || Environment.GetCommandLineArgs().Contains("--ui-test")) return;
            // Busy flags and closeRequested are checked again after the await because state can
            // change while renderers are enumerated.
            var renderers = await Task.Run(GameSessionApps.Renderers); if (actionBusy || graphicsBusy || sessionTransition || ramCleaning || closeRequested) return;
            // Dismissals for renderers that no longer exist are dropped, so a newly started
            // renderer can trigger auto-prepare again.
            dismissedSessionProcesses.RemoveWhere(id => renderers.All(p => p.Identity != id));
            // Auto-prepare starts a session without launching when at least one renderer was not
            // dismissed, using the same close-minus-essential filter as the review dialog.
            if (!gameSessionActive && sessionPreferences.Automatic && renderers.Any(p => !dismissedSessionProcesses.Contains(p.Identity)))
            {
                var apps = await Task.Run(GameSessionApps.List); if (actionBusy || graphicsBusy || closeRequested) return;
                await BeginGameSession(apps.Where(a => sessionPreferences.CloseApps.Contains(a.Path, StringComparer.OrdinalIgnoreCase) && !sessionPreferences.AllowApps.Contains(a.Path, StringComparer.OrdinalIgnoreCase)).ToArray(), false);
            }
            else if (gameSessionActive)
            {
                // While active, new renderers receive the priority and managed ones are skipped;
                // once no renderer remains, the session ends only if some renderer was handled, so
                // a session that never saw one stays active.
                if (renderers.Length > 0)
                {
                    sessionTransition = true; var priority = sessionPreferences.Priority;
                    try { await Task.Run(() => ApplyRendererPriority(priority, renderers)); }
                    finally { sessionTransition = false; }
                }
                else if (priorityManaged.Count > 0) EndGameSession();
            }
        }
        private string RestoreSessionPriorities()
        {
            // Every unrestored entry from this module is collected, including ones left from
            // earlier sessions.
            var entries = engine.Journal.Entries.Where(e => e.Module == "game-session" && e.Status != "restored").ToArray();
            foreach (var entry in entries)
            {
                // Entries whose process has ended are retired instead of restored; an error while
                // retiring falls through to a normal restore.
                try { if (engine.Journal.RetireEndedProcess(entry)) continue; } catch { }
                engine.Restore(new[] { entry });
            }
            // Statuses are read after restoring, so this variable actually holds the count still
            // not restored; with three entries and two restored, the message reports 2
            // restored/retired and 1 needing recovery.
            var restored = entries.Count(e => e.Status != "restored");
            return $"Session ended · {entries.Length - restored} priority entries restored/retired · {restored} need recovery. Apps were not silently reopened.";
        }
        private void EndGameSessionOnExit()
        {
            // Synchronous variant for exit: it restores priorities without Backend and records no
            // dismissals.
            sessionNote = RestoreSessionPriorities(); engine.Log(sessionNote);
            gameSessionActive = false; priorityManaged.Clear();
        }
        private async void EndGameSession()
        {
            try
            {
                // Restoring and listing renderers run together in Backend; renderers still running
                // are then dismissed so SessionWatch does not auto-prepare again for the same
                // processes.
                var (summary, renderers) = await Backend("Restoring original session priorities…", () => (RestoreSessionPriorities(), GameSessionApps.Renderers()));
                foreach (var renderer in renderers) dismissedSessionProcesses.Add(renderer.Identity);
                gameSessionActive = false; priorityManaged.Clear(); sessionNote = summary; engine.Log(sessionNote); Say(sessionNote);
            }
            catch (Exception exception) { Fail(exception); }
        }
        private async void ReopenApps()
        {
            // A snapshot of closedApps is used because the list is changed while apps are
            // relaunched.
            ManagedApp[] candidates = closedApps.ToArray(), apps;
            try
            {
                // Apps whose path is currently running are left out, compared without case, and
                // duplicates by path are removed.
                apps = await Backend("Checking which selected apps are closed…", () => { var running = GameSessionApps.List(); return candidates.Where(a => !running.Any(p => p.Path.Equals(a.Path, StringComparison.OrdinalIgnoreCase))).DistinctBy(a => a.Path, StringComparer.OrdinalIgnoreCase).ToArray(); });
            }
            catch (Exception exception) { Fail(exception); return; }
            if (apps.Length == 0) { Say("No closed app paths to reopen."); return; } if (!Confirm("Reopen apps", string.Join("\n", apps.Select(a => a.Path)) + "\n\nThis opens executables only. Previous documents, tabs and unsaved work are not guaranteed to return.")) return;
            // Each app must exist and pass EnsureNoReparse before launch; it leaves closedApps
            // only after a successful start, while failures are logged and the loop goes on.
            foreach (var app in apps)
                try { if (!File.Exists(app.Path)) throw new IOException("Executable missing"); WindowsHost.EnsureNoReparse(app.Path); Process.Start(new ProcessStartInfo(app.Path) { UseShellExecute = true }); closedApps.RemoveAll(a => a.Path == app.Path); }
                catch (Exception exception) { engine.Log("Reopen " + app.Name + ": " + exception.Message); }
            Say("Selected app launch requests completed; see activity log for failures.");
        }
        private bool GraphicsReconnectDue()
        {
            // No reconnect is due while graphics work runs or a pubgTarget is already set.
            if (graphicsBusy || pubgTarget is not null) return false;
            try
            {
                var installation = GameLoopLauncher.Detect();
                var pid = GameLoopRuntime.Capture(installation.Root, false).WindowPid;
                // A new attempt is a visible window pid that differs from the last attempt's pid,
                // or an installation root that changed.
                var newAttempt = pid is not null && (pid != graphicsLastAttemptWindowPid || !installation.Root.Equals(graphicsLastAttemptRoot, StringComparison.OrdinalIgnoreCase));
                // Otherwise the check repeats every 10 seconds while a window pid exists and every
                // 60 without one; detection errors fall back to the 60-second rule.
                return newAttempt || DateTime.UtcNow - graphicsLastChecked >= TimeSpan.FromSeconds(pid is null ? 60 : 10);
            }
            catch { return DateTime.UtcNow - graphicsLastChecked >= TimeSpan.FromSeconds(60); }
        }
        /// <summary>
        /// Viewbox is in absolute pixels, so source picks a region of the packaged image, which is
        /// stretched to fill the target.
        /// </summary>
        private static ImageBrush GraphicsReferenceArt(Rect source, double opacity = 0.8) => new(new BitmapImage(new Uri("pack://application:,,,/Assets/Reference-Graphics.png"))) { Viewbox = source, ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill, Opacity = opacity };
        /// <summary>
        /// Horizontal ramp from fully transparent at the left edge to opaque black at 35 percent
        /// width, staying opaque to the right.
        /// </summary>
        private static Brush GraphicsArtFade() => new LinearGradientBrush(new GradientStopCollection { new(Color.FromArgb(0, 0, 0, 0), 0), new(Color.FromArgb(255, 0, 0, 0), 0.35), new(Color.FromArgb(255, 0, 0, 0), 1) }, new Point(0, 0), new Point(1, 0));
    }
}
