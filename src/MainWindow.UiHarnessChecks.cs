/*
 * Supplies the matchers, selectors and builders behind a WPF window's pages. Small predicates find
 * controls by displayed text, header, automation name or tag. The graphics selectors replace the
 * immutable pubgChoice record one field at a time. SeriesValue maps a metric key to a Sample
 * reading for charts and labels. The activity-log methods filter lines read from engine.LogPath.
 * RigCardLayout places hardware cards into grids and records each section it places in the
 * rigHandled set shared with the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Rectangle = System.Windows.Shapes.Rectangle;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using UIElement = System.Windows.UIElement;

namespace GameloopFix
{
    public sealed partial class MainWindow : Window
    {
        private static bool IsReadOnlyBox(TextBox t) => t.IsReadOnly;

        /// <summary>
        /// The comparison is exact and case-sensitive, so any change to the displayed label makes
        /// this return false.
        /// </summary>
        private static bool IsPrepareAndLaunchLabel(TextBlock t) => t.Text == "Prepare & Launch";

        private static string SeriesKey((string Key, Polyline Line) series) => series.Key;

        /// <summary>
        /// A null Text falls through to false instead of throwing.
        /// </summary>
        private static bool IsFrameMonitoringLabel(TextBlock t) => t.Text?.Contains("Automatic frame monitoring") ?? false;

        private static bool IsInstallInstructionsButton(Button b) => b.Content?.ToString() == "Install Instructions";

        private static bool IsMaximizeButton(Button b) => AutomationProperties.GetName(b) == "Maximize or restore";

        private static bool IsDraggableTitlebar(DockPanel p) => p.Tag?.ToString() == "DraggableTitlebar";

        /// <summary>
        /// Sections other than "CPU" come back unchanged. For "CPU", the with-expression returns a
        /// copy whose Lines holds a single fixed entry, with the name and core count in one string
        /// split by a newline; the passed record itself is left as it was.
        /// </summary>
        private static RigSection WithReferenceProcessor(RigSection section)
        {
            if (section.Name != "CPU")
                return section;
            return section with { Lines = new[] { "Intel(R) Core(TM) i7-12700K\nPhysical cores: 12" } };
        }

        private static bool IsIntelProcessorArt(Rectangle item) => AutomationProperties.GetName(item) == "Intel processor art";

        /// <summary>
        /// Blocks the calling thread for 350 ms and always returns true, so it can sit inside a
        /// boolean condition chain; called on the UI thread, the window stops responding for that
        /// time.
        /// </summary>
        private static bool PauseBriefly()
        {
            Thread.Sleep(350);
            return true;
        }

        private static string AdapterId(AdapterChoice adapter) => adapter.Id;

        private static ValueState ReadAdapterDns(AdapterChoice adapter) => DnsOptimizer.Read(adapter.Id);

        /// <summary>
        /// Compares the adapter's current DNS state, read again by the id stored in Key, with the
        /// value saved earlier, using ValueState's equality.
        /// </summary>
        private static bool IsDnsUnchanged(KeyValuePair<string, ValueState> saved) => DnsOptimizer.Read(saved.Key) == saved.Value;

        private static bool IsProfileOrConnectionHeading(TextBlock t) => t.Text == "Game session & hardware profiles" || t.Text == "Connection quality";

        private static bool Is720pButton(Button b) => b.Content?.ToString() == "720p";

        /// <summary>
        /// The substring match is ordinal and case-sensitive; a button with null content yields
        /// false.
        /// </summary>
        private static bool IsJoystickButton(Button b) => b.Content?.ToString()?.Contains("Make your Joystick Faster", StringComparison.Ordinal) ?? false;

        private static bool IsRestoreOriginalButton(Button b) => b.Content?.ToString()?.Contains("Restore your original settings", StringComparison.Ordinal) ?? false;

        private static bool IsSessionControlsHeading(TextBlock t) => t.Text == "Session controls";

        private static bool IsMoreSessionControls(Expander e) => e.Header?.ToString() == "More session controls";

        private static bool IsAutomationAndRecovery(Expander e) => e.Header?.ToString() == "Automation & recovery";

        private static bool IsAutoPrepareCheckBox(CheckBox c) => c.Content?.ToString() == "Auto-prepare session on GameLoop launch";

        private static bool IsLaunchNormallyButton(Button b) => b.Content?.ToString()?.Contains("Launch GameLoop Normally") ?? false;

        private static bool IsChangeLaunchSourceButton(Button b) => AutomationProperties.GetName(b) == "Change launch source";

        private static bool IsGlobalAppMarketLabel(TextBlock t) => t.Text == "●  GLOBAL APPMARKET LAUNCH";

        private static bool IsAndroidEngineLabel(TextBlock t) => t.Text == "●  TGB ANDROID ENGINE LAUNCH";

        private static bool IsAutoCleanerToggle(ToggleButton b) => AutomationProperties.GetName(b) == "Auto Cleaner";

        /// <summary>
        /// Accepts both states of the same button, so it is found whether or not it is currently
        /// selected.
        /// </summary>
        private static bool IsSelectButton(Button b)
        {
            string? label = b.Content?.ToString();
            return label == "Select" || label == "Selected";
        }

        private static bool HasGraphicsChoice(ComboBox c) => c.SelectedItem is GraphicsChoice;

        private static bool IsUnknownPubgOption(TextBlock t) => t.Text == "Unknown PUBG option (9)";

        private static bool Is90FpsLabel(TextBlock t) => t.Text == "90 FPS";

        private static bool IsGraphicsValue(GraphicsChoice choice, int value) => choice.Value == value;

        private static bool IsApplyToActiveSavButton(Button b) => b.Content?.ToString() == "Apply to PUBG Active.sav";

        private static bool IsCloseButton(Button b) => AutomationProperties.GetName(b) == "Close";

        /// <summary>
        /// These Change filters treat any status other than "restored", including null, as still
        /// active.
        /// </summary>
        private static bool IsActiveKeyboardChange(Change c) => c.Module == "keyboard" && c.Status != "restored";

        private static bool IsActiveOptimizerOffKeyboardChange(Change c) => c.Module == "optimizer-off:keyboard" && c.Status != "restored";

        private static bool IsActiveGraphicsChange(Change c) => c.Module == "graphics" && c.Status != "restored";

        private static bool IsRestoredChange(Change c) => c.Status == "restored";

        private static bool IsActiveResourcesChange(Change c) => c.Module == "resources" && c.Status != "restored";

        /// <summary>
        /// The trailing space in the prefix means a result such as "FAILED" does not count as a
        /// failure.
        /// </summary>
        private static bool IsFailureResult(string result) => result.StartsWith("FAIL ");

        /// <summary>
        /// Matches by numeric value only; the label is ignored.
        /// </summary>
        private static bool IsCurrentOption((string Label, int Value) option, int current) => option.Value == current;

        /// <summary>
        /// One quality and one frame rate fill both the lobby and battle fields; the preset's Name
        /// and Note are not used. Navigate is then called with the current page value.
        /// </summary>
        private void ApplyGraphicsPreset((string Name, int Quality, int Fps, string Note) preset)
        {
            pubgChoice = new GraphicsProfile(preset.Quality, preset.Quality, preset.Fps, preset.Fps, false);
            Navigate(page);
        }

        /// <summary>
        /// battle true compares against BattleFps, false against LobbyFps.
        /// </summary>
        private bool IsSelectedFps(GraphicsChoice choice, bool battle) =>
            choice.Value == (battle ? pubgChoice.BattleFps : pubgChoice.LobbyFps);

        /// <summary>
        /// Only one field of the record changes. For example, with LobbyFps 60 and BattleFps 90,
        /// SelectFps(choice valued 120, true) gives BattleFps 120 while LobbyFps stays 60. The
        /// result is then written back to pubgChoice.
        /// </summary>
        private void SelectFps(GraphicsChoice choice, bool battle)
        {
            GraphicsProfile profile = pubgChoice with { };
            if (battle)
                profile = profile with { BattleFps = choice.Value };
            else
                profile = profile with { LobbyFps = choice.Value };
            pubgChoice = profile;
        }

        private bool IsSelectedQuality(GraphicsChoice choice, bool battle) =>
            choice.Value == (battle ? pubgChoice.BattleQuality : pubgChoice.LobbyQuality);

        /// <summary>
        /// Same pattern as SelectFps, applied to BattleQuality or LobbyQuality.
        /// </summary>
        private void SelectQuality(GraphicsChoice choice, bool battle)
        {
            GraphicsProfile profile = pubgChoice with { };
            if (battle)
                profile = profile with { BattleQuality = choice.Value };
            else
                profile = profile with { LobbyQuality = choice.Value };
            pubgChoice = profile;
        }

        /// <summary>
        /// Any key not listed, including "disk" or a misspelt key, falls to sample.Disk. A null
        /// reading in the sample comes back as null rather than zero.
        /// </summary>
        private static double? SeriesValue(string key, Sample sample) => key switch
        {
            "cpu" => sample.Cpu,
            "ram" => sample.RamPercent,
            "gpu" => sample.Gpu,
            "down" => sample.DownBps,
            "up" => sample.UpBps,
            "uptime" => sample.UptimeSeconds,
            "cpu-temp" => sample.CpuTemp,
            "gpu-temp" => sample.GpuTemp,
            "fps" => sample.Fps,
            "frame-ms" => sample.FrameMs,
            "emulator" => sample.EmulatorMb,
            "available-ram" => sample.RamAvailableGb,
            "commit" => sample.CommitGb,
            "disk-free" => sample.DiskFreeGb,
            "processes" => sample.ProcessCount,
            _ => sample.Disk
        };

        // The chart and label name for SeriesValue.
        private static double? Value(string metric, Sample s) => SeriesValue(metric, s);

        /// <summary>
        /// A missing reading becomes 0, so a chart point is plotted at zero instead of being
        /// skipped.
        /// </summary>
        private static double SeriesPoint(string key, Sample sample) => SeriesValue(key, sample).GetValueOrDefault();

        /// <summary>
        /// The cutoff is inclusive: a sample stamped exactly at the cutoff counts as recent.
        /// </summary>
        private static bool IsRecentSample(Sample sample, DateTime cutoff) => sample.Time >= cutoff;

        /// <summary>
        /// Reads the whole log, or uses an empty set when the file is absent. The category and the
        /// case-insensitive filter text are applied, and TakeLast keeps only the newest 1500
        /// matches. An empty filter matches every line. The error count covers all records, not
        /// just the shown ones. For example, 2000 lines with 30 errors under "All events" shows
        /// 1500 of 2000 and reports 30 errors.
        /// </summary>
        private void RefreshActivityLog(ComboBox category, TextBox filter, TextBox text, TextBlock summary)
        {
            string[] records = File.Exists(engine.LogPath) ? File.ReadLines(engine.LogPath).ToArray() : Array.Empty<string>();
            // With no selection the kind defaults to "All events", which ActivityLineMatches
            // treats as match-all through its default arm.
            string kind = category.SelectedItem?.ToString() ?? "All events";
            string[] shown = records
                .Where(line => ActivityLineMatches(kind, line) && line.Contains(filter.Text, StringComparison.OrdinalIgnoreCase))
                .TakeLast(1500)
                .ToArray();
            text.Text = string.Join("\n", shown);
            int errors = records.Count(line => line.Contains("ERROR", StringComparison.OrdinalIgnoreCase));
            summary.Text = $"{shown.Length} shown  ·  {records.Length} total records  ·  {errors} recorded errors";
        }

        /// <summary>
        /// All checks ignore case, so "changed" also matches "CHANGED". A line can fall into
        /// several categories, and any unlisted kind matches every line.
        /// </summary>
        private static bool ActivityLineMatches(string kind, string line) => kind switch
        {
            "Errors" => line.Contains("ERROR", StringComparison.OrdinalIgnoreCase),
            "Recovery" => line.Contains("RESTORE", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("RECOVERY", StringComparison.OrdinalIgnoreCase),
            "Changes" => line.Contains("APPLY", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("changed", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("verified", StringComparison.OrdinalIgnoreCase),
            "Measurements" => line.Contains("FPS", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("recorded", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("probe", StringComparison.OrdinalIgnoreCase),
            _ => true
        };

        /// <summary>
        /// Copies only the currently filtered and truncated text, not the full log file.
        /// </summary>
        private void CopyActivityLog(TextBox text)
        {
            Clipboard.SetText(text.Text);
            Say("Visible log copied.");
        }

        /// <summary>
        /// Saves the visible filtered text; cancelling the dialog writes nothing, and an existing
        /// file of that name is overwritten.
        /// </summary>
        private void SaveActivityLog(TextBox text)
        {
            SaveFileDialog dialog = new() { FileName = "GameloopFix-activity.txt", Filter = "Text|*.txt" };
            if (dialog.ShowDialog(this) == true)
                File.WriteAllText(dialog.FileName, text.Text);
        }

        private void OpenActivityLogFolder()
        {
            // Creating the directory first means the shell has a folder to open even when nothing
            // has been logged yet.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(engine.LogPath)!);
            // UseShellExecute hands the folder path to the shell, which opens it in the default
            // file browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.GetDirectoryName(engine.LogPath)!) { UseShellExecute = true });
        }

        private void ClearActivityLog(ComboBox category, TextBox filter, TextBox text, TextBlock summary)
        {
            // Returns without touching the file if the user declines.
            if (!Confirm("Clear local log", "Remove the activity log? Backup entries will be preserved."))
                return;
            // Truncates the log to empty rather than deleting it; this method touches only the
            // file at LogPath. The refresh that follows shows zero records.
            File.WriteAllText(engine.LogPath, "");
            RefreshActivityLog(category, filter, text, summary);
        }

        /// <summary>
        /// As an async void method, any exception from LoadRig is raised on the dispatcher rather
        /// than returned to a caller.
        /// </summary>
        private async void RefreshRigSpecs()
        {
            await LoadRig();
        }

        private async void DetectRig()
        {
            try
            {
                await LoadRig();
            }
            finally
            {
                // Cleared in finally so the flag is reset whether LoadRig completes or throws.
                rigAutoQueued = false;
            }
        }

        private void CopySpecs()
        {
            // Specs must be loaded first; this IOException is the signal when rig is still null.
            if (rig == null)
                throw new IOException("Refresh Specs first.");
            Clipboard.SetText(RigText());
            Say("Specs copied; serial identifiers are excluded.");
        }

        private void ExportSpecs()
        {
            // Same rig-loaded precondition as CopySpecs; cancelling the dialog writes nothing.
            if (rig == null)
                throw new IOException("Refresh Specs first.");
            SaveFileDialog dialog = new() { FileName = "GameloopFix-MyRig.txt", Filter = "Text|*.txt" };
            if (dialog.ShowDialog(this) == true)
                File.WriteAllText(dialog.FileName, RigText());
        }

        /// <summary>
        /// Concatenates the lines of every section with this name, in list order. rig is
        /// dereferenced directly, so this must only run after specs are loaded.
        /// </summary>
        private string[] Rig(string section) =>
            rig.Where(s => s.Name == section).SelectMany(s => s.Lines).ToArray();

        /// <summary>
        /// Runs one RigCardLayout pass over the page's rig fields. The same rigHandled set is passed
        /// so the generic-card loop sees the sections this card marks.
        /// </summary>
        private StackPanel RigSectionFor(int column, string title, string icon, params string[] sections) =>
            new RigCardLayout { owner = this, handled = rigHandled, referenceLayout = rigReferenceLayout, processorBrand = rigProcessorBrand, columns = rigColumns, first = rigFirst, second = rigSecond, third = rigThird, centerBottom = rigCenterBottom, extras = rigExtras }.AddCard(column, title, icon, sections);

        /// <summary>
        /// Holds copies of the window's rig layout fields for a single card pass; handled is the
        /// same set object as the window's rigHandled, so additions here are visible there.
        /// </summary>
        private sealed class RigCardLayout
        {
            public MainWindow owner = null!;
            public HashSet<string> handled = new();
            public bool referenceLayout;
            public string processorBrand = "";
            public StackPanel[] columns = Array.Empty<StackPanel>();
            public Grid first = null!;
            public Grid second = null!;
            public StackPanel centerBottom = null!;
            public Grid third = null!;
            public StackPanel extras = null!;

            /// <summary>
            /// True for sections not yet claimed by any card built with the shared set.
            /// </summary>
            public bool IsUnhandled(RigSection section) => !handled.Contains(section.Name);

            /// <summary>
            /// Marks the sections as handled before building anything. It returns the inner card
            /// panel, not the surface, so the caller can append rows to it. In the plain layout,
            /// column must be a valid index into columns.
            /// </summary>
            public StackPanel AddCard(int column, string title, string icon, params string[] sections)
            {
                foreach (string section in sections)
                    handled.Add(section);

                StackPanel card = new();
                FrameworkElement heading = PremiumTitle(title, icon);
                heading.Margin = new Thickness(0, 0, 0, 8);
                card.Children.Add(heading);
                bool processor = title == "Processor";

                // Plain layout: the processor picture, if any, goes inside the card, and the card
                // is wrapped and stacked into the chosen column.
                if (!referenceLayout)
                {
                    if (processor)
                        card.Children.Add(RigProcessorPicture(processorBrand, 78, 86));
                    columns[column].Children.Add(PremiumSurface(card, 15, new Thickness(0, 0, 0, 13)));
                    return card;
                }

                // The card content is shifted 104 px right to leave room for the processor
                // picture, and the heading is pulled back by the same amount so it stays at the
                // left edge.
                if (processor)
                {
                    card.Margin = new Thickness(104, 0, 0, 0);
                    heading.Margin = new Thickness(-104, 0, 0, 8);
                }

                // A local function that appends a fixed art rectangle to this card. The Rect's
                // size sets the rectangle, and the whole Rect goes to RigReferencePicture. Hit
                // testing is off so clicks pass through the art.
                void AddReferenceArt(Rect area, double bottomMargin)
                {
                    Rectangle art = new()
                    {
                        Width = area.Width,
                        Height = area.Height,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Fill = RigReferencePicture(area),
                        Margin = new Thickness(0, 0, 0, bottomMargin),
                        IsHitTestVisible = false
                    };
                    card.Children.Add(art);
                }

                if (title == "Graphics card")
                    AddReferenceArt(new Rect(682, 266, 224, 79), 5);
                if (title == "Motherboard & BIOS")
                    AddReferenceArt(new Rect(993, 260, 110, 91), 2);

                UIElement body = card;
                if (processor)
                {
                    // The picture is added before the card, so the Grid draws the card over it;
                    // its 6 px left offset places it inside the 104 px gap made above.
                    Grid overlay = new();
                    FrameworkElement picture = RigProcessorPicture(processorBrand, 90, 98);
                    picture.HorizontalAlignment = HorizontalAlignment.Left;
                    picture.VerticalAlignment = VerticalAlignment.Top;
                    picture.Margin = new Thickness(6, 47, 0, 0);
                    overlay.Children.Add(picture);
                    overlay.Children.Add(card);
                    body = overlay;
                }

                // Slots 0–3 fill the first row and 4–6 the second. Slots 7 and 9 go to the third
                // row at columns 0 and 2. Audio and USB share slot 8 in the centre, and any other
                // title gets 10.
                int slot = title switch
                {
                    "Processor" => 0,
                    "Graphics card" => 1,
                    "Motherboard & BIOS" => 2,
                    "Storage devices" => 3,
                    "Memory modules" => 4,
                    "Firmware & security" => 5,
                    "Attached displays" => 6,
                    "Network hardware" => 7,
                    "Windows & devices" => 9,
                    "Audio hardware" => 8,
                    "USB devices" => 8,
                    _ => 10
                };
                // Minimum height follows the slot. For example, "Motherboard & BIOS" (slot 2) gets
                // 248, "Firmware & security" (slot 5) gets 235, Audio 112, USB 88, and Network,
                // Windows or unknown titles 200.
                double minHeight = slot < 4 ? 248 : slot < 7 ? 235 : title == "Audio hardware" ? 112 : title == "USB devices" ? 88 : 200;
                // The last card in each row gets no right margin; every other card keeps a 12 px
                // gap to its neighbour.
                bool lastInRow = slot is 3 or 6 or 9;

                // Bottom padding is 3 for the first two rows and 9 for the rest.
                Border surface = owner.GameLoopReferenceSurface(body,
                    new Thickness(12, 9, 12, slot < 7 ? 3 : 9),
                    new Thickness(0, 0, lastInRow ? 0 : 12, 0), true);
                surface.MinHeight = minHeight;

                // Slot 8 goes into the centerBottom StackPanel with no column, so Audio and USB
                // cards stack vertically there, and unknown titles collect in extras.
                if (slot < 4)
                {
                    Grid.SetColumn(surface, slot);
                    first.Children.Add(surface);
                }
                else if (slot < 7)
                {
                    Grid.SetColumn(surface, slot - 4);
                    second.Children.Add(surface);
                }
                else if (slot == 8)
                {
                    centerBottom.Children.Add(surface);
                }
                else if (slot == 7 || slot == 9)
                {
                    Grid.SetColumn(surface, slot == 7 ? 0 : 2);
                    third.Children.Add(surface);
                }
                else
                {
                    extras.Children.Add(surface);
                }
                return card;
            }
        }

        /// <summary>
        /// Flips the session: stops it if active, otherwise starts it.
        /// </summary>
        private void ToggleNetworkSession()
        {
            if (networkSessionActive)
            {
                StopNetworkSession();
                return;
            }
            StartNetworkSession();
        }

        /// <summary>
        /// Adds one stat cell to the strip. Column 0 is the emulator reading: green when the
        /// emulator is running, red when not. Other columns use a neutral colour.
        /// </summary>
        private void AddNetworkStat(Grid strip, bool emulator, int column, string label, string value, string note = "")
        {
            StackPanel cell = new() { Margin = new Thickness(14, 0, 12, 0), MinHeight = 43 };
            TextBlock caption = T(label, 11, "#A1B2BD");
            caption.Margin = new Thickness(0, 0, 0, 4);
            cell.Children.Add(caption);
            TextBlock reading = T(value, 15, column == 0 ? emulator ? "#3BE6A2" : "#FF6D81" : "#E7F0F4");
            reading.FontWeight = FontWeights.SemiBold;
            reading.Margin = new Thickness(0);
            cell.Children.Add(reading);
            // Only the column-0 reading is stored; each call for column 0 replaces the earlier
            // reference.
            if (column == 0)
                networkEmulatorStatus = reading;
            if (note.Length > 0)
                cell.Children.Add(T(note, 9, "#8095A3"));
            Border frame = new()
            {
                Child = cell,
                BorderBrush = Brush("#30434D"),
                BorderThickness = new Thickness(0, 0, column == 5 ? 0 : 1, 0)
            };
            Grid.SetColumn(frame, column);
            strip.Children.Add(frame);
        }

        /// <summary>
        /// Only the emulator line depends on the argument; the endpoint and diagnostics text is
        /// fixed.
        /// </summary>
        private void ShowGameLoopConnection(bool emulator)
        {
            ShowText("GameLoop connection", "Emulator process: " + (emulator ? "Running" : "Not running") +
                "\nVerified PUBG Mobile endpoint: Not detected\nRegion, game ping, game packet loss and per-process connections are unavailable without a verified game flow. Public DNS probes are shown separately as Internet diagnostics.");
        }
    }
}
