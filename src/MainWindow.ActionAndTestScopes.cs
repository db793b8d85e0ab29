/*
 * Nested helper classes that hold the controls and state that MainWindow's event handlers and
 * lambdas need, so each handler works on fields instead of captured locals. The graphics,
 * hardware-profile and DNS scopes write user choices into the owner's shared settings or DNS
 * fields, and then mark fields edited, re-navigate or redraw. PlanRunScope asks the owner's engine
 * to build a change plan from a settings snapshot, applies it, and checks the host values against
 * each change's After value. SelfTestScope and its companions drive the live UI in a self-test,
 * logging PASS/FAIL lines and saving PNG screenshots. Every scope's fields must be set before its
 * methods run, since none of them checks for null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds the rendering controls and their page; each handler copies one control's state into
    /// the owner's settings. GetValueOrDefault turns an indeterminate (null) check box into false.
    /// The handler then passes the matching preference key to MarkRenderingEdited.
    /// </summary>
    private sealed class GraphicsOptionsScope
    {
        public ComboBox device;
        public CheckBox dx;
        public CheckBox cache;
        public CheckBox shader;
        public CheckBox vsync;
        public CheckBox gles;
        public CheckBox optimized;
        public StudioPage page;

        internal void DeviceChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection change that leaves nothing selected, or selects something that is not a
            // Device, changes nothing.
            if (device.SelectedItem is Device selected)
            {
                page.owner.settings.Device = selected;
                // Both the model flag and the visible top Apply button are needed for the change
                // to show as unsaved.
                page.owner.settings.ModelEdited = true;
                page.topApply.Visibility = Visibility.Visible;
            }
        }

        internal void DirectXChanged(object sender, RoutedEventArgs e)
        {
            page.owner.settings.DirectX = dx.IsChecked.GetValueOrDefault();
            page.MarkRenderingEdited(new[] { "ForceDirectX" });
        }

        internal void CacheChanged(object sender, RoutedEventArgs e)
        {
            page.owner.settings.Cache = cache.IsChecked.GetValueOrDefault();
            page.MarkRenderingEdited(new[] { "LocalShaderCacheEnabled" });
        }

        internal void ShaderCacheChanged(object sender, RoutedEventArgs e)
        {
            page.owner.settings.ShaderCache = shader.IsChecked.GetValueOrDefault();
            page.MarkRenderingEdited(new[] { "ShaderCacheEnabled" });
        }

        internal void VSyncChanged(object sender, RoutedEventArgs e)
        {
            page.owner.settings.VSync = vsync.IsChecked.GetValueOrDefault();
            page.MarkRenderingEdited(new[] { "VSyncEnabled" });
        }

        internal void GlesChanged(object sender, RoutedEventArgs e)
        {
            page.owner.settings.Gles3 = gles.IsChecked.GetValueOrDefault();
            page.MarkRenderingEdited(new[] { "EnableGLESv3" });
        }

        internal void RenderOptimizationChanged(object sender, RoutedEventArgs e)
        {
            page.owner.settings.RenderOptimization = optimized.IsChecked.GetValueOrDefault();
            page.MarkRenderingEdited(new[] { "RenderOptimizeEnabled" });
        }
    }

    private sealed class PlanScope
    {
        public MainWindow owner;
        public string module;
    }

    private sealed class PlanRunScope
    {
        public Settings snapshot;
        public List<Change> plan;
        public PlanScope scope;

        /// <summary>
        /// The owner and module come from the shared PlanScope, so several runs can reuse one scope
        /// with different snapshots.
        /// </summary>
        internal List<Change> BuildPlan()
        {
            return scope.owner.engine.Plan(scope.module, snapshot, null);
        }

        /// <summary>
        /// Uses the plan field, not a fresh BuildPlan result, so the caller must store the built
        /// plan there first.
        /// </summary>
        internal string ApplyPlan()
        {
            return scope.owner.engine.Apply(plan);
        }

        internal bool PlanApplied()
        {
            // An empty plan counts as not applied. Otherwise every change must read back from the
            // host equal to its After value.
            if (plan.Count > 0)
                return plan.All(c => scope.owner.engine.Host.Read(c) == c.After);
            return false;
        }
    }

    /// <summary>
    /// Fills the three-row hardware summary (title, resolution, CPU/RAM) plus the optional chip
    /// label, engine line and sync badge. values and notes need at least three entries each.
    /// </summary>
    private sealed class HardwareSummaryScope
    {
        public MainWindow owner;
        public TextBlock[] values;
        public TextBlock[] notes;
        public TextBlock chipLabel;
        public TextBlock engineText;
        public TextBlock syncText;
        public Border syncBadge;

        internal bool MatchesResolution(HardwareProfileDef profile)
        {
            return profile.Resolution == owner.settings.Resolution;
        }

        internal void Refresh()
        {
            // profile stays null for a resolution with no session profile, and the title then
            // falls back to "Custom resolution".
            HardwareProfileDef profile = SessionHardwareProfiles.FirstOrDefault(p => p.Resolution == owner.settings.Resolution);
            var resolution = GameLoopConfig.ValidateResolution(owner.settings.Resolution);
            // A row is pending when the values loaded from storage differ from the current
            // settings once both are in the host's DWORD form. The resolution is first passed
            // through ValidateResolution.
            bool resolutionPending = owner.settings.LoadedValues.GetValueOrDefault("VMResWidth") != WindowsHost.Dword(resolution.Item1)
                || owner.settings.LoadedValues.GetValueOrDefault("VMResHeight") != WindowsHost.Dword(resolution.Item2);
            bool hardwarePending = owner.settings.LoadedValues.GetValueOrDefault("VMCpuCount") != WindowsHost.Dword(owner.settings.Cpu)
                || owner.settings.LoadedValues.GetValueOrDefault("VMMemorySizeInMB") != WindowsHost.Dword(owner.settings.Ram);
            // The iPad check wins over a matching profile title.
            string title = GameLoopConfig.IsIpadResolution(owner.settings.Resolution) ? "iPad view" : profile?.Title ?? "Custom resolution";
            SetRow(0, title, Describe(resolutionPending, "VMResWidth", "VMResHeight"));
            // For example, "1920x1080" shows as "1920 × 1080".
            SetRow(1, owner.settings.Resolution.Replace("x", " × "), Describe(resolutionPending, "VMResWidth", "VMResHeight"));
            // RAM is stored in MB and shown in GB with at most one decimal: 4096 gives "4 GB" and
            // 1536 gives "1.5 GB".
            SetRow(2, $"{owner.settings.Cpu} CPU / {(owner.settings.Ram / 1024d):0.#} GB", Describe(hardwarePending, "VMCpuCount", "VMMemorySizeInMB"));
            if (chipLabel != null)
                chipLabel.Text = $"{owner.settings.Cpu}C\n{(owner.settings.Ram / 1024d):0.#}GB";
            // Detect failing for any reason only changes the engine line; the rest of the summary
            // is already filled in.
            try
            {
                GameLoopInstallation installation = GameLoopLauncher.Detect();
                engineText.Text = installation.Edition + "  ·  " + installation.AndroidEngineArchitecture + " Android";
            }
            catch
            {
                engineText.Text = "GameLoop installation unavailable";
            }
            // The badge follows the whole settings edit state, not just the hardware fields
            // checked above.
            bool pending = owner.settings.EditedFields.Count > 0 || owner.settings.ModelEdited;
            syncText.Text = pending ? "●  Pending changes" : "●  Saved values synced";
            syncText.Foreground = MainWindow.Brush(pending ? "#FFD498" : "#A9DCCB");
            syncBadge.Background = MainWindow.Brush(pending ? "#302518" : "#102B28");
            syncBadge.BorderBrush = MainWindow.Brush(pending ? "#95734C" : "#326658");
        }

        internal void SetRow(int index, string value, string note)
        {
            values[index].Text = value;
            notes[index].Text = note;
        }

        /// <summary>
        /// Picks the status note for a group of fields. If any field is not yet stored, the note is
        /// DRAFT until every field in the group has been edited, then PENDING create. Otherwise
        /// pending changes give PENDING apply, and a clean group is SAVED or, once
        /// StudioVerification confirms it for the target, VERIFIED. Example: a stored VMCpuCount
        /// with VMMemorySizeInMB missing and only the CPU edited gives DRAFT.
        /// </summary>
        internal string Describe(bool pending, params string[] fields)
        {
            if (fields.Any(f => !GameLoopConfig.Has(owner.settings, f)))
            {
                if (!fields.All(f => owner.settings.EditedFields.Contains(f)))
                    return "DRAFT · Choose values to save";
                return "PENDING · Save to create preference";
            }
            if (pending)
                return "PENDING · Save to apply";
            if (!StudioVerification.WasVerified(owner.settings.Target, fields))
                return "SAVED · Installed preference";
            return "VERIFIED · Active emulator";
        }
    }

    private sealed class HardwareProfileOption
    {
        public HardwareProfileDef option;
        public HardwareSummaryScope summary;

        /// <summary>
        /// Copies a session hardware profile into settings for review only; nothing reaches
        /// GameLoop until the user saves.
        /// </summary>
        internal void Load()
        {
            SessionHardwareOptions hardware = summary.owner.HardwareOptions(option);
            summary.owner.settings.Resolution = option.Resolution;
            summary.owner.settings.Cpu = hardware.Cpu;
            summary.owner.settings.Ram = hardware.Ram;
            // Marking all four VM fields edited makes the summary notes and badge show the profile
            // as pending.
            summary.owner.settings.MarkEdited(new[] { "VMResWidth", "VMResHeight", "VMCpuCount", "VMMemorySizeInMB" });
            summary.owner.sessionPreferences.HardwareProfile = option.Key;
            // The chosen profile key is saved at once, so it is remembered even if the settings
            // are never saved.
            summary.owner.sessionPreferences.Save();
            // Navigating to the current page rebuilds it from the updated settings.
            summary.owner.Navigate(summary.owner.page);
            summary.owner.Say(option.Title + " loaded for review. Save settings to apply it to GameLoop.");
        }
    }

    private sealed class SelfTestScope
    {
        /// <summary>
        /// One line per check, each starting with "PASS " or "FAIL ".
        /// </summary>
        public List<string> result;
        public MainWindow owner;
        public Task pendingCancel;
        /// <summary>
        /// Directory where Capture and CaptureWindow write their PNG files.
        /// </summary>
        public string folder;

        internal void Check(bool condition, string name)
        {
            result.Add((condition ? "PASS " : "FAIL ") + name);
        }

        internal void Click(string content)
        {
            // A button matches on its content text or on its automation name, so icon-only buttons
            // can also be found.
            bool matches(Button b) => b.Content?.ToString() == content || AutomationProperties.GetName(b) == content;
            // Buttons inside collapsed expanders are not in the visual tree, so every expander is
            // opened and layout updated before the second search.
            if (!FindVisuals<Button>(owner).Any(matches))
            {
                foreach (Expander expander in FindVisuals<Expander>(owner).ToArray())
                    expander.IsExpanded = true;
                owner.UpdateLayout();
            }
            // First throws if no button matches even after expanding, which stops the test run
            // there.
            FindVisuals<Button>(owner).First(matches).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>
        /// The returned task is kept in pendingCancel so the caller can start the action that opens
        /// the dialog and await the cancel later.
        /// </summary>
        internal void StartPreviewCancel()
        {
            pendingCancel = CancelPreviewAsync();
        }

        internal async Task CancelPreviewAsync()
        {
            // Polls every 10 ms, up to 500 times (about five seconds), for any visible window
            // other than the owner and its overlay.
            for (int wait = 0; wait < 500; wait++)
            {
                await Task.Delay(10);
                Window dialog = Application.Current.Windows.Cast<Window>()
                    .FirstOrDefault(w => w != owner && w != owner.overlay && w.IsVisible);
                if (dialog != null)
                {
                    // Prefers the dialog's own Cancel button so its cancel handling runs; a dialog
                    // without one is simply closed.
                    Button cancel = FindVisuals<Button>(dialog).FirstOrDefault(b => b.Content?.ToString() == "Cancel");
                    if (cancel != null)
                        cancel.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    else
                        dialog.Close();
                    return;
                }
            }
            // Reached only when no dialog appeared within the polling window.
            result.Add("FAIL expected preview dialog");
        }

        internal async Task WaitForActionAsync()
        {
            // Waits up to 1000 × 10 ms (about ten seconds). Awaiting Task.Delay lets the
            // dispatcher keep running, which the check below depends on.
            for (int wait = 0; wait < 1000 && owner.actionBusy; wait++)
                await Task.Delay(10);
            Check(!owner.actionBusy, "Background action completes without blocking dispatcher");
        }

        internal void Capture(string name)
        {
            // Layout is updated first so controls changed just before the capture are rendered
            // with their final sizes.
            owner.UpdateLayout();
            var content = (FrameworkElement)owner.Content;
            // Rendered at 96 DPI with sizes cut to whole pixels. File.Create below replaces any
            // earlier PNG of the same name.
            var bitmap = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(Path.Combine(folder, name + ".png")))
                encoder.Save(stream);
        }

        /// <summary>
        /// Same as Capture but renders the given window, such as a dialog, instead of the owner's
        /// content.
        /// </summary>
        internal void CaptureWindow(Window window, string name)
        {
            window.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(Path.Combine(folder, name + ".png")))
                encoder.Save(stream);
        }

        internal bool IsBodyViewer(ScrollViewer viewer)
        {
            return viewer.Content == owner.body;
        }

        internal bool IsNetworkHeaderTab(Button button)
        {
            // Compares the style by reference with the NetworkHeaderTab resource; FindResource
            // throws if that resource is absent.
            return button.Style == owner.FindResource("NetworkHeaderTab");
        }

        internal bool MatchesRegistry(KeyValuePair<string, ValueState> pair)
        {
            // Compares the live registry value under the settings target with the expected state.
            return WindowsHost.RegRead(owner.settings.Target, pair.Key) == pair.Value;
        }

        internal bool OverlayShows(string name)
        {
            return FindVisuals<TextBlock>(owner.overlay).Any(t => t.Text == name);
        }

        internal bool HasChart(string key)
        {
            return owner.charts.Any(c => c.Item1 == key);
        }

        internal bool HasBodyButton(string caption)
        {
            return FindVisuals<Button>(owner.body).Any(b => b.Content?.ToString() == caption);
        }

        internal bool HasRigSection(string name)
        {
            return owner.rig.Any(s => s.Name == name);
        }

        internal bool HasBodyAction(string caption)
        {
            return FindVisuals<Button>(owner.body).Any(b => b.Content?.ToString() == caption);
        }
    }

    /// <summary>
    /// State for the removal-page test: the model and RAM combo boxes it inspects, a flag set when
    /// the typed confirmation was checked, and a counter for timer ticks.
    /// </summary>
    private sealed class RemovalTestScope
    {
        public ComboBox models;
        public ComboBox ram;
        public bool checkedTyped;
        public int pulses;
        public SelfTestScope test;

        internal bool ModelListed(Device device)
        {
            return models.Items.Contains(device);
        }

        internal bool IsRamBox(Border border)
        {
            // A RAM box is a Border named "Box" whose solid fill has the same color as the RAM
            // combo box background; a non-solid fill never matches.
            return border.Name == "Box"
                && border.Background is SolidColorBrush brush
                && brush.Color == ((SolidColorBrush)ram.Background).Color;
        }

        internal void CheckRemovalConfirmation()
        {
            Window dialog = Application.Current.Windows.Cast<Window>()
                .First(w => w.Title == "Final warning — Remove GameLoop permanently");
            Button remove = FindVisuals<Button>(dialog).First(b => b.Content?.ToString() == "Remove permanently");
            TextBox phrase = FindVisuals<TextBox>(dialog).First();
            test.Check(!remove.IsEnabled, "Permanent removal starts disabled");
            // The phrase check is case-sensitive: the lowercase phrase must keep the button
            // disabled and only the exact uppercase phrase enables it.
            phrase.Text = "remove gameloop";
            test.Check(!remove.IsEnabled, "Incorrect typed removal phrase stays blocked");
            phrase.Text = "REMOVE GAMELOOP";
            test.Check(remove.IsEnabled, "Exact typed removal phrase enables final button");
            test.Capture("Cleaner-Page");
            // The dialog is cancelled rather than confirmed, so the test never starts a removal.
            FindVisuals<Button>(dialog).First(b => b.Content?.ToString() == "Cancel")
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Set last, so the caller can tell whether every check above ran.
            checkedTyped = true;
        }

        /// <summary>
        /// Event handler that counts pulses; the test reads pulses afterwards.
        /// </summary>
        internal void CountPulse(object sender, EventArgs e)
        {
            pulses++;
        }
    }

    private sealed class AdvancedCategoryScope
    {
        public string groupName;

        internal bool IsCategoryButton(Button button)
        {
            // Category buttons are found by their Tag text, which has the group name after a fixed
            // prefix.
            return button.Tag?.ToString() == "Advanced category: " + groupName;
        }

        internal bool InCategory(AdvancedOptimizationFile file)
        {
            return file.Category == groupName;
        }
    }

    private sealed class CaptionScope
    {
        public string caption;

        /// <summary>
        /// Searches every TextBlock inside the button, so captions nested in templates or panels
        /// are found too.
        /// </summary>
        internal bool HasCaption(Button button)
        {
            return FindVisuals<TextBlock>(button).Any(IsCaption);
        }

        internal bool IsCaption(TextBlock text)
        {
            return text.Text == caption;
        }
    }

    /// <summary>The table row that Place puts the next cell in.</summary>
    private struct RowPosition { public int row; }

    private sealed partial class DnsPageScope
    {
        /// <summary>
        /// Holds the DNS page's controls and selection, plus the last compact or wide choice for
        /// each responsive area.
        /// </summary>
        public MainWindow owner;
        public ComboBox adapterChoice;
        public DnsBenchmark[] ranked;
        public Grid table;
        public DnsProvider providerSelected;
        public DnsBenchmark selectedResult;
        public Canvas plot;
        public Grid header;
        /// <summary>
        /// Null until the first resize, so the first SizeChanged always applies a layout.
        /// </summary>
        public bool? compactHeader;
        public StackPanel right;
        public Grid filterSurface;
        public bool? compactFilters;
        public StackPanel testSettings;
        public Grid columns;
        public bool? compactColumns;
        public StackPanel rightColumn;
        public Grid footer;
        public bool? compactFooter;
        public StackPanel current;
        public StackPanel restore;

        internal bool IsCurrentAdapter(AdapterChoice adapter)
        {
            return adapter.Id == owner.dnsAdapter;
        }

        internal bool IsActiveAdapter(AdapterChoice adapter)
        {
            return adapter.Id == owner.dnsAdapter;
        }

        internal void AdapterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (adapterChoice.SelectedItem is AdapterChoice choice)
            {
                // The page is rebuilt by navigating again, so it shows data for the newly chosen
                // adapter.
                owner.dnsAdapter = choice.Id;
                owner.Navigate("Network Analyzer");
            }
        }

        internal void CancelTest()
        {
            // Does nothing when no test is running.
            owner.dnsCancel?.Cancel();
        }

        internal void ShowSettingsInfo()
        {
            owner.ShowText("DNS comparison settings", "Each provider receives four A queries for " + owner.dnsDomain + " to its primary IPv4 resolver. Queries are made sequentially per provider, with two-second timeout; ICMP is measured separately. DNS reliability is valid replies / four attempts. Warm caches may affect times. Results are local to this test and do not predict PUBG Mobile game ping.");
        }

        internal int RankOf(DnsProvider provider)
        {
            // Providers are matched by primary address. One missing from the ranked results gets
            // int.MaxValue, so ordering by rank puts it after every ranked provider.
            int index = Array.FindIndex(ranked, r => r.Provider.Primary == provider.Primary);
            return index >= 0 ? index : int.MaxValue;
        }

        internal void Place(int column, UIElement element, ref RowPosition position)
        {
            Grid.SetRow(element, position.row);
            Grid.SetColumn(element, column);
            table.Children.Add(element);
        }

        internal bool IsSelectedProvider(DnsProvider provider)
        {
            return provider.Primary == owner.dnsSelected;
        }

        internal bool IsSelectedResult(DnsBenchmark result)
        {
            return result.Provider.Primary == providerSelected.Primary;
        }

        internal void ApplySelected()
        {
            owner.ApplyDns(providerSelected);
        }

        internal void TestSelected()
        {
            owner.RunOneDns(providerSelected);
        }

        internal void ShowSelectedDetails()
        {
            // Missing result values go through DnsValue as null, and an untested provider shows
            // "Not tested" as its result.
            owner.ShowText(providerSelected.Name, $"Primary: {providerSelected.Primary}\nSecondary: {providerSelected.Secondary}\nType: {providerSelected.Category}\n{providerSelected.Detail}\n\nMeasured DNS: {DnsValue(selectedResult?.QueryMs)}\nMinimum: {DnsValue(selectedResult?.MinimumMs)}\nMaximum: {DnsValue(selectedResult?.MaximumMs)}\nICMP: {DnsValue(selectedResult?.PingMs)}\nResult: {selectedResult?.Detail ?? "Not tested"}");
        }

        internal void PlotResized(object sender, SizeChangedEventArgs e)
        {
            // The graph is redrawn on each resize because its drawing depends on the canvas size.
            owner.DrawDnsGraph(plot);
        }

        internal bool IsChosenAdapter(AdapterChoice adapter)
        {
            return adapter.Id == owner.dnsAdapter;
        }

        internal void ReadCurrent()
        {
            owner.ReadDnsCurrent(owner.dnsAdapter);
        }

        internal void RestoreSaved()
        {
            // false restores the saved DNS and true returns the adapter to automatic DNS.
            owner.RestoreDns(false);
        }

        internal void RestoreAutomatic()
        {
            owner.RestoreDns(true);
        }

        internal void HeaderResized(object sender, SizeChangedEventArgs e)
        {
            // Below 1070 px the header stacks the right-hand panel under the title; the layout is
            // rebuilt only when this compact state changes.
            bool compact = header.ActualWidth < 1070;
            if (compactHeader == compact)
                return;
            compactHeader = compact;
            header.RowDefinitions.Clear();
            // In compact mode column 1 is reduced to zero width and the panel moves to row 1 of
            // column 0, aligned left with a small top gap.
            header.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            header.ColumnDefinitions[1].Width = compact ? new GridLength(0) : GridLength.Auto;
            if (compact)
            {
                header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumn(right, 0);
                Grid.SetRow(right, 1);
                right.HorizontalAlignment = HorizontalAlignment.Left;
                right.Margin = new Thickness(0, 8, 0, 0);
                return;
            }
            // Wide mode puts the panel back in column 1, row 0, aligned right. The row definitions
            // cleared above leave the grid with a single row.
            Grid.SetColumn(right, 1);
            Grid.SetRow(right, 0);
            right.HorizontalAlignment = HorizontalAlignment.Right;
            right.Margin = new Thickness(0);
        }

        internal void FiltersResized(object sender, SizeChangedEventArgs e)
        {
            // Same switch as the header, at 1040 px, moving the test-settings panel under the
            // filters.
            bool compact = filterSurface.ActualWidth < 1040;
            if (compactFilters == compact)
                return;
            compactFilters = compact;
            filterSurface.RowDefinitions.Clear();
            filterSurface.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            filterSurface.ColumnDefinitions[1].Width = compact ? new GridLength(0) : GridLength.Auto;
            if (compact)
            {
                filterSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                filterSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumn(testSettings, 0);
                Grid.SetRow(testSettings, 1);
                testSettings.HorizontalAlignment = HorizontalAlignment.Left;
                testSettings.Margin = new Thickness(0, 7, 0, 0);
                return;
            }
            Grid.SetColumn(testSettings, 1);
            Grid.SetRow(testSettings, 0);
            testSettings.HorizontalAlignment = HorizontalAlignment.Right;
            testSettings.Margin = new Thickness(0);
        }
    }
}
