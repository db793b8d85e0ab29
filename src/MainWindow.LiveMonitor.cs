/*
 * Builds the live telemetry page of the main window and runs the recording, CSV export and
 * baseline features behind it. Monitor lays out a header, a grid of sixteen metric cards and a
 * reading-sources panel, then calls MonitorFrameControls and PerformanceRecordingCard to add the
 * frame-capture buttons and the recording controls below them. Each value, hint and chart is
 * created through DashValue or HistoryChart under a string id such as "cpu" or "cpu-hint".
 * Recording state is held in sessionStart, sessionSamples, lastBenchmark and lastSummary.
 * StartSession, SaveBaseline and the end-recording buttons call Navigate(page) to rebuild the
 * page, so the status tiles and enabled buttons match that state.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace GameloopFix
{
    public sealed partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Appends the whole monitor page to body in a fixed top-to-bottom order: header, metric
        /// grid, sources panel, frame controls, recording card. The grid's column count is read
        /// from the window width only while this runs, so a resize does not change it until the
        /// page is built again.
        /// </summary>
        private void Monitor()
        {
            body.Margin = new(0,5,0,0);
            var header = new Grid { Height = 86 };
            header.ColumnDefinitions.Add(new() { Width = new(85) });
            header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var monitorIcon = Icon("monitor", 48, "#F6183D");
            monitorIcon.HorizontalAlignment = WpfHorizontalAlignment.Center;
            monitorIcon.VerticalAlignment = WpfVerticalAlignment.Center;
            header.Children.Add(monitorIcon);

            var titles = new StackPanel { VerticalAlignment = WpfVerticalAlignment.Center };
            var titleHeading = T("Live system telemetry", 17, "#ECECEF"); titleHeading.FontWeight = FontWeights.Bold; titles.Children.Add(titleHeading);
            titles.Children.Add(T("CPU, memory, graphics, storage and network measurements from your PC.", 10, "#A8C3D0"));
            // Registered under "monitor-cadence", so the shown rate can be replaced by id. Its
            // first text depends on sessionPreferences.Lightweight.
            var cadence = DashValue("monitor-cadence",
                sessionPreferences.Lightweight ? "Lightweight · 3 second samples" : "Live · 0.5 second samples",
                10, "#D8EAF1");
            cadence.Margin = new(0,5,0,0);
            titles.Children.Add(cadence);
            Grid.SetColumn(titles, 1);
            header.Children.Add(titles);
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = WpfVerticalAlignment.Bottom, Margin = new(0,0,0,6) };
            var sensorHelpButton = B("Readings & sources", SensorHelp); sensorHelpButton.Height = 35; sensorHelpButton.Margin = new(0,0,8,0); actions.Children.Add(sensorHelpButton);
            var exportSamplesButton = Accent(B("Export measured samples", ExportSamples)); exportSamplesButton.Height = 35; actions.Children.Add(exportSamplesButton);
            Grid.SetColumn(actions, 2);
            header.Children.Add(actions);
            // The negative top margin of -10 pulls the header surface up into the body's 5-unit
            // top margin set above.
            body.Children.Add(GameLoopReferenceSurface(header, new(8,7,12,7), new(0,-10,0,10), true));

            // ActualWidth is 0 before the window's first layout pass, so the declared Width is
            // used instead.
            var width = ActualWidth > 0 ? ActualWidth : Width;
            // Four columns when the width is 1200 or more, otherwise two, for example 1100 gives
            // 2.
            var columns = width >= 1200 ? 4 : 2;
            var grid = new Grid { Margin = new(0,0,0,9) };
            for (var i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new() { Width=new(1,GridUnitType.Star)});
            // Each tuple holds the element id, card title, history key, hint text and icon name.
            // An empty history key makes the chart use the id instead (see the HistoryChart call).
            var cards = new[] {
                ("cpu","CPU USAGE","cpu","Overall PC usage","chip"),
                ("ram","PHYSICAL MEMORY","ram","Used / total RAM","ram"),
                ("gpu","GPU USAGE","gpu","Windows 3D engine or GPU hardware sensor","gpu"),
                ("storage","SYSTEM DISK","disk","Windows-volume active time","disk"),
                ("cpu-temp","CPU TEMPERATURE","cpu-temp","Waiting for hardware sensor","thermometer"),
                ("gpu-temp","GPU TEMPERATURE","gpu-temp","Waiting for hardware sensor","thermometer"),
                ("fps","PRESENTATION FPS","fps","Waiting for fresh frames","gauge"),
                ("frame-ms","FRAME INTERVAL","frame-ms","Measured presentation interval","bar-chart"),
                ("network","DOWNLOAD","down","Gateway network adapters","download"),
                ("upload","UPLOAD","up","Gateway network adapters","upload"),
                ("emulator","GAMELOOP MEMORY","emulator","Renderer working sets","gamepad"),
                ("available-ram","AVAILABLE MEMORY","available-ram","Immediately available physical RAM","ram"),
                ("commit","COMMITTED MEMORY","commit","Used / system commit limit","database"),
                ("disk-free","SYSTEM DRIVE FREE","","Space available to this user","disk"),
                ("uptime","WINDOWS UPTIME","","Since Windows started","clock"),
                ("processes","PROCESSES","","Live Windows process count","gear"),
            };
            // Ceiling division for the row count. Sixteen cards over 4 columns give (16+3)/4 = 4
            // rows, and over 2 columns give (16+1)/2 = 8 rows, so every row is full.
            var rows = (cards.Length+columns-1)/columns;
            for (var i=0;i<rows;i++) grid.RowDefinitions.Add(new(){ Height=GridLength.Auto});
            for (var i=0;i<cards.Length;i++)
            {
                var(id,title,history,hint,dir)=cards[i];
                var row = new Grid { Height = 104 };
                row.ColumnDefinitions.Add(new() { Width = new(45) });
                row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                var ic = Icon(dir, 27, "#FF1941");
                ic.HorizontalAlignment = WpfHorizontalAlignment.Center; ic.VerticalAlignment = WpfVerticalAlignment.Top; ic.Margin = new(0,5,0,0);
                row.Children.Add(ic);
                var sp = new StackPanel();
                var titleLine = new Grid { Height = 17 };
                titleLine.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                titleLine.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                var titleText = T(title,9,"#B6D3E0"); titleText.FontWeight = FontWeights.SemiBold; titleText.VerticalAlignment = WpfVerticalAlignment.Center; titleLine.Children.Add(titleText);
                // The hint gets its own id, the card id plus "-hint", for example "cpu-hint", so
                // it can change separately from the value. Ellipsis trimming keeps long hints
                // inside the card.
                var hintText = DashValue(id + "-hint", hint, 9, "#9FC0CE"); hintText.TextTrimming=TextTrimming.CharacterEllipsis; hintText.HorizontalAlignment=WpfHorizontalAlignment.Right; hintText.VerticalAlignment=WpfVerticalAlignment.Center; hintText.Margin=new(8,0,0,0); Grid.SetColumn(hintText,1); titleLine.Children.Add(hintText);
                sp.Children.Add(titleLine);
                // Registered under the bare card id with a dash placeholder, which stays until a
                // reading replaces it.
                var valueText = DashValue(id,"—",20,"#F4F7F9"); valueText.FontWeight = FontWeights.Bold; valueText.Margin = new(0,0,0,2); sp.Children.Add(valueText);
                // The chart key can differ from the card id. The "network" card plots the "down"
                // history, while "disk-free" has no key and plots "disk-free".
                var chart = HistoryChart(history.Length > 0 ? history : id, 47, "#F23A4E");
                chart.Margin = new(0,1,8,0); sp.Children.Add(chart);
                Grid.SetColumn(sp,1);row.Children.Add(sp);
                // Every card except the last in a row gets a 7-unit right gap, so the grid's right
                // edge lines up. With 4 columns, i=3 gives 3%4 == 3 and a right margin of 0.
                var card = GameLoopReferenceSurface(row, new(4,5,7,5), new(0,0,i%columns==columns-1?0:7,7), true);
                // Cards are placed row by row. With 4 columns, card 5 goes to column 5%4 = 1 and
                // row 5/4 = 1.
                Grid.SetColumn(card,i%columns);Grid.SetRow(card,i/columns);grid.Children.Add(card);
            }
            body.Children.Add(grid);

            var sensorDetails = new Grid { MinHeight = 79 };
            sensorDetails.ColumnDefinitions.Add(new() { Width = new(220) });
            sensorDetails.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var sourceHeading = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            sourceHeading.Children.Add(Icon("file", 29, "#F7193D"));
            var sourceText = T("Reading sources", 15, "#ECECEF"); sourceText.FontWeight = FontWeights.Bold; sourceText.Margin = new(12,3,0,0); sourceHeading.Children.Add(sourceText);
            sensorDetails.Children.Add(sourceHeading);
            var sourceTimes = new StackPanel { VerticalAlignment = WpfVerticalAlignment.Center };
            sourceTimes.Children.Add(DashValue("monitor-clock","Waiting for the first sample",10,"#B8CAD4"));
            // Starts with the current telemetry.CounterStatus text instead of a waiting message.
            sourceTimes.Children.Add(DashValue("counter-status",telemetry.CounterStatus,10,"#91AAB8"));
            sourceTimes.Children.Add(DashValue("capture-status","Waiting for fresh frame events",10,"#91AAB8"));
            sourceTimes.Children.Add(DashValue("monitor-system","Windows process, thread and handle counts",10,"#91AAB8"));
            var sourceNote = T("Last 60 seconds · Every plotted point is a real sample. Missing values break the line. Temperature sources refresh every 5 seconds; their age is shown.",9,"#91AAB8");
            sourceNote.TextTrimming = TextTrimming.CharacterEllipsis;
            sourceTimes.Children.Add(sourceNote);
            Grid.SetColumn(sourceTimes,1); sensorDetails.Children.Add(sourceTimes);
            body.Children.Add(GameLoopReferenceSurface(sensorDetails, new(11,5,11,5), new(0,0,0,6), true));

            // Both of these append to body, so this call order puts the frame controls above the
            // recording card.
            MonitorFrameControls();
            PerformanceRecordingCard();
        }

        /// <summary>
        /// One row holding a fixed 300-wide heading and six equal columns, one for each action
        /// button.
        /// </summary>
        private void MonitorFrameControls()
        {
            var frameCard = new Grid { Height = 34 };
            frameCard.ColumnDefinitions.Add(new() { Width = new(300) });
            for (var i = 0; i < 6; i++) frameCard.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var heading = new StackPanel { VerticalAlignment = WpfVerticalAlignment.Center };
            var headingText = T("Automatic frame monitoring", 13, "#ECECEF"); headingText.FontWeight = FontWeights.Bold; heading.Children.Add(headingText);
            heading.Children.Add(T("GameLoop · Automatic detection active", 9, "#99B1BF"));
            frameCard.Children.Add(heading);
            // The last action opens the setup at index 2 of BundledSetups.All.
            var actionSpecs = new[] { ("Enable automatic FPS",new Action(ConfigureFrameCapture)), ("Pause FPS",new Action(PauseFrameCapture)), ("Readings & sources",new Action(SensorHelp)), ("Export measured samples",new Action(ExportSamples)), ("Game FPS overlay",new Action(ToggleGameHud)), ("Enable CPU sensor support",new Action(()=>OpenSetup(BundledSetups.All[2]))) };
            // The column counter starts at 1 because column 0 holds the heading, so the six
            // buttons fill columns 1 to 6.
            var column = 1; foreach (var (text, action) in actionSpecs) { var button = B(text, action); button.Height = 31; button.Padding = new(4,3,4,3); button.Margin = new(0,0,6,0); button.FontSize = 9; Grid.SetColumn(button, column++); frameCard.Children.Add(button); }
            body.Children.Add(GameLoopReferenceSurface(frameCard, new(8,5,3,5), new(0,0,0,6), true));
        }

        /// <summary>
        /// If the save dialog is cancelled, nothing is written. Otherwise any existing file at the
        /// chosen path is replaced with a header line and one line for each entry in samples.
        /// </summary>
        private void ExportSamples()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "GameloopFix-telemetry.csv", Filter = "CSV|*.csv" };
            if (dialog.ShowDialog(this) != true) return;
            // The header names and the interpolated fields must stay in the same order, 30 columns
            // each. Time uses the round-trip "O" format. Process, thread and handle counts and
            // EmulatorRunning are written with default formatting instead of U or C.
            File.WriteAllLines(dialog.FileName, new[] { "time,cpu_percent,ram_percent,ram_gb,emulator_mb,gpu_usage_percent,system_volume_active_percent,download_bytes_sec,upload_bytes_sec,uptime_sec,disk_free_gb,disk_total_gb,cpu_temp_c,gpu_temp_c,application_present_fps,frame_interval_ms,cpu_source,cpu_temp_source,gpu_temp_source,frame_source,ram_available_gb,ram_total_gb,commit_gb,commit_limit_gb,process_count,thread_count,handle_count,gameloop_running,sensor_age_sec,counter_source" }
                .Concat(samples.Select(s => $"{s.Time:O},{U(s.Cpu)},{U(s.RamPercent)},{U(s.RamGb)},{U(s.EmulatorMb)},{U(s.Gpu)},{U(s.Disk)},{U(s.DownBps)},{U(s.UpBps)},{U(s.UptimeSeconds)},{U(s.DiskFreeGb)},{U(s.DiskTotalGb)},{U(s.CpuTemp)},{U(s.GpuTemp)},{U(s.Fps)},{U(s.FrameMs)},{C(s.CpuSource)},{C(s.CpuTempSource)},{C(s.GpuTempSource)},{C(s.FpsSource)},{U(s.RamAvailableGb)},{U(s.RamTotalGb)},{U(s.CommitGb)},{U(s.CommitLimitGb)},{s.ProcessCount},{s.ThreadCount},{s.HandleCount},{s.EmulatorRunning},{U(s.SensorAgeSeconds)},{C(s.CounterSource)}")));
            Say("Measured samples and reading sources exported.");
        }

        /// <summary>
        /// A number cell in invariant culture; a missing reading is an empty cell, never 0.
        /// </summary>
        static string U(double? value) => value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        /// <summary>
        /// A quoted text cell with inner quotes doubled, so a source holding commas (PresentMon
        /// messages) stays one column; CsvFields.Parse reads it back.
        /// </summary>
        static string C(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// The baseline is a single JSON file in the state directory, so saving again replaces the
        /// earlier one.
        /// </summary>
        static string BaselinePath => Path.Combine(WindowsHost.StateDir, "session-baseline.json");

        private void SaveBaseline()
        {
            // The same two-frame-sample floor as Compare, so a baseline that can never be compared
            // is not saved.
            if (lastBenchmark is not { FrameSamples: >= 2 }) throw new IOException("Record a session with at least two real GameLoop frame samples before saving a baseline.");
            // Creates the state directory on first use. If it already exists, nothing changes.
            Directory.CreateDirectory(WindowsHost.StateDir);
            // Serializes the whole lastBenchmark object, so CompareBaseline can read it back as a
            // SessionBenchmark.
            File.WriteAllText(BaselinePath, JsonSerializer.Serialize(lastBenchmark));
            engine.Log("Performance baseline saved: " + BaselinePath);
            Say("Last recording saved as baseline.");
            // Rebuilding the page shows Saved in the BASELINE tile.
            Navigate(page);
        }

        /// <summary>
        /// Only checks that a recording exists, not the two-sample floor. The page's compare button
        /// is enabled only when that floor is met and the baseline file exists, so ReadAllText
        /// normally finds a file.
        /// </summary>
        private void CompareBaseline()
        {
            if (lastBenchmark is null) throw new IOException("Complete a recording before comparing it with the baseline.");
            // A file that deserializes to null, such as the JSON literal null, is reported as
            // unreadable instead of being passed on.
            var baseline = JsonSerializer.Deserialize<SessionBenchmark>(File.ReadAllText(BaselinePath)) ?? throw new IOException("The saved baseline is unreadable.");
            // The saved baseline is passed first and the latest recording second.
            ShowText("Compare with baseline", SessionComparison.Compare(baseline, lastBenchmark));
        }

        /// <summary>
        /// Adds the recording status row, then a collapsible details section. Both read
        /// sessionStart, sessionSamples, lastBenchmark and the baseline file only while the page is
        /// built.
        /// </summary>
        private void PerformanceRecordingCard()
        {
            var card = new Grid { Height = 37 };
            card.ColumnDefinitions.Add(new() { Width = new(224) });
            for (var i = 0; i < 3; i++) card.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            card.ColumnDefinitions.Add(new() { Width = new(140) });
            var heading = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = WpfVerticalAlignment.Center };
            heading.Children.Add(Icon("monitor", 27, "#F7193D"));
            var title = T("Performance recording", 13, "#ECECEF"); title.FontWeight = FontWeights.Bold; title.Margin=new(10,3,0,0); heading.Children.Add(title);
            card.Children.Add(heading);
            // While a recording runs, this counts the session samples that have an FPS value.
            // Otherwise it shows the last benchmark's FrameSamples, or 0 if there is none. For
            // example, 10 samples with 7 FPS readings show 7.
            var fpsCount = sessionStart != null ? sessionSamples.Count(s => s.Fps != null) : lastBenchmark?.FrameSamples ?? 0;
            // BASELINE only checks that the file exists, not that it can be read.
            var values = new[] { ("STATUS", sessionStart != null ? "Recording" : "Not recording"), ("FRAME SAMPLES", $"{fpsCount}"), ("BASELINE", File.Exists(BaselinePath) ? "Saved" : "—")};
            for (var i=0;i<values.Length;i++)
            {
                var tile = new Border { BorderBrush=Brush("#304D5A"), BorderThickness=new(1), CornerRadius=new(4), Margin=new(0,0,8,0) };
                var line = new DockPanel { Margin = new(0,3,8,3) };
                var name=T(values[i].Item1,9,"#9BB7C4"); name.VerticalAlignment=WpfVerticalAlignment.Center; line.Children.Add(name);
                var value=T(values[i].Item2,10,"#E5F3F8"); value.FontWeight=FontWeights.SemiBold; value.Margin=new(12,0,0,0); value.VerticalAlignment=WpfVerticalAlignment.Center; line.Children.Add(value);
                // Tiles fill columns 1 to 3. Column 0 is the heading and column 4 is the button.
                tile.Child = line; Grid.SetColumn(tile,i+1);card.Children.Add(tile);
            }
            // One button that toggles recording. The end path calls Navigate itself, and
            // StartSession rebuilds the page on its own.
            var sessionButton=Accent(B(sessionStart != null ? "End recording" : "Start recording",()=>{if(sessionStart!=null){StopSession(true);Navigate(page);} else StartSession();})); sessionButton.Height=32; sessionButton.Margin=new(0,2,0,2); Grid.SetColumn(sessionButton,4);card.Children.Add(sessionButton);
            body.Children.Add(GameLoopReferenceSurface(card, new(8,4,8,4), new(0,0,0,6), true));

            var recordActions = new StackPanel{ Orientation = System.Windows.Controls.Orientation.Horizontal, Margin=new(0,0,0,4) };
            recordActions.Children.Add(B("Start recording", StartSession));
            // Always rebuilds the page after StopSession(true), whether or not a recording was
            // running.
            recordActions.Children.Add(B("End recording", () => { StopSession(true); Navigate(page); }));
            // A null lastBenchmark makes the comparison null, which is not true, so the button
            // stays disabled. It also needs at least 2 frame samples and an existing baseline
            // file.
            var compareButton=B("Compare with baseline", CompareBaseline); compareButton.IsEnabled=lastBenchmark?.FrameSamples>=2 && File.Exists(BaselinePath); recordActions.Children.Add(compareButton);
            recordActions.Children.Add(B("Export measured samples", ExportSamples));
            // Applies the same spacing to every button in the row after they have all been added.
            foreach(var child in recordActions.Children.OfType<System.Windows.Controls.Button>()) child.Margin=new(0,0,8,0);
            var detailsExpander = new Expander { Header = "Recording details", FontSize = 10, Margin = new(0,0,0,15) };
            var detailsStack = new StackPanel();
            detailsStack.Children.Add(recordActions);
            detailsStack.Children.Add(T(lastSummary, 12, "#91A3AF"));
            // Uses the same two-frame-sample floor that SaveBaseline enforces, so the button is
            // disabled exactly when saving would throw.
            var save=B("Save last recording as baseline",SaveBaseline); save.IsEnabled=lastBenchmark?.FrameSamples>=2; detailsStack.Children.Add(save);
            detailsStack.Children.Add(T("Record actual CPU, memory, application FPS and GPU temperature samples while you play. The latest 3,600 samples are retained; recording does not change system settings.",11,"#91A3AF"));
            detailsStack.Children.Add(T("Only samples received during this recording enter the summary. Missing sensors and inaccessible process memory remain unavailable. FPS is the real application presentation rate; an emulator can present repeated frames, so it may differ from the game's own FPS counter.", 11, "#91A3AF"));
            detailsStack.Children.Add(T(desktop?.HotkeyStatus ?? "Hotkeys initializing", 11, "#91A3AF"));
            detailsExpander.Content = detailsStack;
            body.Children.Add(detailsExpander);
        }

        /// <summary>
        /// Refuses a second start while sessionStart is set. Otherwise it records the local start
        /// time, drops samples from any earlier session and rebuilds the page so the button reads
        /// End recording.
        /// </summary>
        private void StartSession()
        {
            if (sessionStart != null) { Say("A recording is already running."); return; }
            sessionStart=DateTime.Now; sessionSamples.Clear(); engine.Log("Usage recording started");
            Say("Usage recording started. System settings were not changed.");
            Navigate(page);
        }
    }
}
