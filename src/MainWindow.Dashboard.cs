/*
 * Builds the dashboard page by appending panels in a fixed top-to-bottom order to the shared body
 * panel: header, glass overlay deck, then either the thermal view or the usage cards, metric
 * cards, quick actions, history and session row, and hardware summary. Live readings are shown by
 * text blocks made through DashValue under string ids such as "cpu-hint", "graph-down" or
 * "session-state", and by charts made through HistoryChart under history keys. The window width
 * read at build time picks between a wide and a narrow layout, so changing size needs a rebuild to
 * change the grids. BytesRate turns a byte-per-second rate into display text.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.NetworkInformation;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds everything in one pass; the order of body.Children.Add calls is the on-screen order,
    /// so moving a block moves that section.
    /// </summary>
    private void BuildDashboard()
    {
        QueueRendererCapabilities();
        DashboardHeader();
        body.Children.Add(DashboardGlassDeck(OverlaySettingsCard(glass: true)));
        // The thermal dashboard returns early, so none of the usage, metric, quick action, history
        // or hardware sections are added in that mode.
        if (thermalDashboard) { ThermalCards(); ThermalDetails(); return; }
        // ActualWidth is 0 before the first layout pass, so the requested Width is used instead;
        // for example a 1000-wide window gives 2 columns and a 1280-wide one gives 4.
        var columns = (ActualWidth > 0 ? ActualWidth : Width) >= 1200 ? 4 : 2;
        var cardsGrid = new Grid();
        for (var column = 0; column < columns; column++) cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Integer division sizes the rows for exactly four cards: 4 columns give 1 row and 2
        // columns give 2 rows; a column count that does not divide 4 would drop cards.
        for (var row = 0; row < 4 / columns; row++) cardsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Each tuple is id, title, icon glyph, history key; the storage card is the one whose
        // history key ("disk") differs from its id.
        var cards = new[] { ("cpu", "CPU USAGE", "\uE950", "cpu"), ("ram", "MEMORY", "\uE964", "ram"), ("gpu", "GPU USAGE", "\uE7F4", "gpu"), ("storage", "SYSTEM DISK", "\uEDA2", "disk") };
        for (var index = 0; index < cards.Length; index++)
        {
            var (id, title, symbol, history) = cards[index];
            var cardStack = new StackPanel();
            var head = new DockPanel();
            var icon = DashboardIcon(symbol, 23); icon.Width = 55;
            head.Children.Add(icon);
            var titles = new StackPanel();
            var cardTitle = T(title, 12, "#ECECEF");
            cardTitle.FontWeight = System.Windows.FontWeights.SemiBold; cardTitle.Margin = new Thickness(0);
            titles.Children.Add(cardTitle);
            var valueStrip = new DockPanel();
            var value = DashValue(id, "—", 30, "#F4F7F9");
            value.FontWeight = System.Windows.FontWeights.Bold;
            valueStrip.Children.Add(value);
            // Only the CPU hint starts with fixed explanatory text; the other hints show a waiting
            // message until filled in through their "-hint" id.
            var hintDock = DashValue(id + "-hint", id == "cpu" ? "Overall PC usage" : "Waiting for measurement", 10, "#B0C4CF");
            hintDock.Margin = new Thickness(10, 13, 0, 0); hintDock.MaxHeight = 26; hintDock.VerticalAlignment = VerticalAlignment.Center;
            valueStrip.Children.Add(hintDock);
            titles.Children.Add(valueStrip);
            head.Children.Add(titles);
            cardStack.Children.Add(head);
            // The history key, not the card id, chooses the chart series, so the storage card
            // plots "disk".
            cardStack.Children.Add(HistoryChart(history, 49, "#F23A4E", false));
            var lastSixty = T("LAST 60 SECONDS", 8, "#94A9B4"); lastSixty.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; lastSixty.Margin = new Thickness(0, 2, 0, 0);
            cardStack.Children.Add(lastSixty);
            var compactCard = DashboardPanel(cardStack, new Thickness(12, 10, 12, 8));
            // Every card but the last in its row gets a 9-unit right gap; with 2 columns, index 2
            // goes to column 0, row 1 with a gap, and index 3 to column 1, row 1 without one.
            compactCard.Margin = new Thickness(0, 0, index % columns < columns - 1 ? 9 : 0, 9);
            Grid.SetColumn(compactCard, index % columns); Grid.SetRow(compactCard, index / columns);
            cardsGrid.Children.Add(compactCard);
        }
        body.Children.Add(cardsGrid);
        var metricsGrid = new Grid();
        // All five metric cards fit in one row in the wide layout; the narrow layout uses 3
        // columns.
        var visibleMetricCards = columns == 4 ? 5 : 3;
        for (var column = 0; column < visibleMetricCards; column++) metricsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Ceiling division of 5 cards by the column count: (5 + 3 - 1) / 3 = 2 rows when narrow,
        // (5 + 5 - 1) / 5 = 1 row when wide.
        for (var row = 0; row < (5 + visibleMetricCards - 1) / visibleMetricCards; row++) metricsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The network card is titled DOWNLOAD and plots the "down" history, the same key used by
        // the download graph further down.
        var metrics = new[] { ("cpu-temp", "CPU TEMPERATURE", "\uE950", "cpu-temp"), ("gpu-temp", "GPU TEMPERATURE", "\uE9CA", "gpu-temp"), ("fps", "PRESENTATION FPS", "\uE7FC", "fps"), ("network", "DOWNLOAD", "\uE896", "down"), ("uptime", "UPTIME", "\uE823", "uptime") };
        for (var index = 0; index < metrics.Length; index++)
        {
            var (id, title, symbol, history) = metrics[index];
            var content = new StackPanel();
            var header = new DockPanel();
            var icon = DashboardIcon(symbol, 20); icon.Width = 28;
            header.Children.Add(icon);
            var label = T(title, 10, "#ECECEF"); label.FontWeight = System.Windows.FontWeights.SemiBold; label.Margin = new Thickness(0, 3, 0, 0);
            header.Children.Add(label);
            content.Children.Add(header);
            var itemValue = DashValue(id, "—", 22, "#F4F7F9");
            itemValue.FontWeight = System.Windows.FontWeights.SemiBold; itemValue.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            content.Children.Add(itemValue);
            content.Children.Add(HistoryChart(history, 34, "#F23A4E", false));
            // The cards are compact, so only the most relevant source line is kept visible.
            var hint = DashValue(id + "-hint", "Waiting for source", 9, "#93A9B5"); hint.MaxHeight = 12; hint.TextTrimming = TextTrimming.CharacterEllipsis; hint.Margin = new Thickness(0, 2, 0, 0);
            var bottomRow = new DockPanel();
            // Only the FPS card gets a frame-time value; it is docked right and added before the
            // hint, so the hint, as the last DockPanel child, fills the remaining width.
            if (id == "fps")
            {
                var latency = DashValue("frame-ms", "—", 9, "#F4F7F9");
                latency.Margin = new Thickness(4, 0, 0, 0);
                DockPanel.SetDock(latency, Dock.Right);
                bottomRow.Children.Add(latency);
            }
            bottomRow.Children.Add(hint);
            content.Children.Add(bottomRow);
            var metricCard = DashboardPanel(content, new Thickness(11, 8, 11, 6));
            metricCard.Margin = new Thickness(0, 0, index % visibleMetricCards < visibleMetricCards - 1 ? 9 : 0, 9);
            Grid.SetColumn(metricCard, index % visibleMetricCards); Grid.SetRow(metricCard, index / visibleMetricCards);
            metricsGrid.Children.Add(metricCard);
        }
        body.Children.Add(metricsGrid);
        DashboardQuickActions();
        var lowerGrid = new Grid();
        // The history card takes 1.85 parts of the width and the session card 1 part.
        lowerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.85, GridUnitType.Star) });
        lowerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var historyStack = new StackPanel();
        var historyHeader = new DockPanel();
        var historyRange = T("LAST 60 SECONDS", 9, "#91A8B5");
        DockPanel.SetDock(historyRange, Dock.Right);
        historyHeader.Children.Add(historyRange);
        var historyTitle = T("▥  Performance history", 14, "#ECECEF");
        historyTitle.FontWeight = System.Windows.FontWeights.SemiBold;
        historyHeader.Children.Add(historyTitle);
        historyStack.Children.Add(historyHeader);
        var graphs = new Grid();
        for (var column = 0; column < 4; column++) graphs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var graphIndex = 0;
        // The cpu, ram and down history keys are also used by cards above, so these graphs chart
        // the same series at a larger height.
        foreach (var (history, caption) in new[] { ("cpu", "CPU"), ("ram", "MEMORY"), ("down", "DOWNLOAD"), ("up", "UPLOAD") })
        {
            var graphStack = new StackPanel();
            var graphHeader = new DockPanel();
            var graphValue = DashValue("graph-" + history, "—", 12, "#F4F7F9");
            graphValue.FontWeight = System.Windows.FontWeights.SemiBold;
            DockPanel.SetDock(graphValue, Dock.Right);
            graphHeader.Children.Add(graphValue);
            var graphLabel = T(caption, 10, "#ECECEF");
            graphLabel.FontWeight = System.Windows.FontWeights.SemiBold;
            graphHeader.Children.Add(graphLabel);
            graphStack.Children.Add(graphHeader);
            graphStack.Children.Add(HistoryChart(history, 66, "#F23A4E", false));
            var graphCard = DashboardPanel(graphStack, new Thickness(7, 6, 7, 6));
            // All four graphs but the last get a 6-unit right gap.
            graphCard.Margin = new Thickness(0, 0, graphIndex < 3 ? 6 : 0, 0);
            Grid.SetColumn(graphCard, graphIndex++);
            graphs.Children.Add(graphCard);
        }
        historyStack.Children.Add(graphs);
        var historyCard = DashboardPanel(historyStack, new Thickness(11));
        historyCard.Margin = new Thickness(0, 0, 10, 9);
        lowerGrid.Children.Add(historyCard);
        var session = new StackPanel();
        var sessionTitle = T("◴  Session & recovery", 14, "#ECECEF");
        sessionTitle.FontWeight = System.Windows.FontWeights.SemiBold; sessionTitle.Margin = new Thickness(0, 0, 0, 3);
        session.Children.Add(sessionTitle);
        var sessionText = T("Monitor your GameLoop session and quick recovery tools.", 10, "#A8BDC8");
        sessionText.Margin = new Thickness(0, 0, 0, 3);
        session.Children.Add(sessionText);
        // Each row pairs a caption with a value text block docked right, reachable through its
        // key.
        foreach (var (caption, key) in new[] { ("GameLoop status", "session-state"), ("Emulator memory", "session-memory"), ("Recovery state", "recovery-state") })
        {
            var rowPanel = new DockPanel { Margin = new Thickness(0, 1, 0, 2) };
            var rowValue = DashValue(key, "—", 11, "#F4F7F9");
            rowValue.Margin = new Thickness(0);
            DockPanel.SetDock(rowValue, Dock.Right);
            rowPanel.Children.Add(rowValue);
            var rowLabel = T(caption, 10, "#CAD8E0");
            rowLabel.Margin = new Thickness(0);
            rowPanel.Children.Add(rowLabel);
            session.Children.Add(rowPanel);
        }
        var recovery = B("⟳   Open recovery", () => Navigate("Backups & Restore"));
        recovery.FontSize = 10;
        recovery.Padding = new Thickness(12, 6, 12, 6);
        recovery.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        recovery.Margin = new Thickness(0);
        session.Children.Add(recovery);
        var sessionCard = DashboardPanel(session, new Thickness(12, 9, 12, 8));
        Grid.SetColumn(sessionCard, 1);
        lowerGrid.Children.Add(sessionCard);
        body.Children.Add(lowerGrid);
        body.Children.Add(DashboardHardware());
    }

    /// <summary>
    /// Builds the frame-monitoring panel with one button per action, followed by a one-line status
    /// text, and appends it to the body.
    /// </summary>
    private void FrameControls()
    {
        var stack = new StackPanel();
        var header = new DockPanel();
        var title = T("▥   Automatic frame monitoring", 14, "#ECECEF");
        title.FontWeight = System.Windows.FontWeights.SemiBold; title.Margin = new Thickness(0, 0, 0, 3);
        header.Children.Add(title);
        stack.Children.Add(header);
        // In the wide layout a 6-column uniform grid gives each of the six actions an equal cell;
        // below 1200 the buttons wrap instead.
        System.Windows.Controls.Panel buttons = (ActualWidth > 0 ? ActualWidth : Width) >= 1200 ? new UniformGrid { Columns = 6 } : new WrapPanel();
        var actions = new (string, Action)[]
        {
            ("Enable automatic FPS", new Action(ConfigureFrameCapture)),
            ("Pause FPS", new Action(PauseFrameCapture)),
            ("Readings & sources", new Action(SensorHelp)),
            ("Export measured samples", new Action(ExportSamples)),
            ("Game FPS overlay", new Action(ToggleGameHud)),
            ("Enable CPU sensor support", new Action(() => OpenSetup(BundledSetups.All[2])))
        };
        foreach (var (caption, action) in actions)
        {
            var button = B(caption, action);
            button.Padding = new Thickness(12, 7, 12, 7);
            button.Margin = new Thickness(0, 2, 7, 2);
            button.FontSize = 10;
            button.MinWidth = 135;
            buttons.Children.Add(button);
        }
        stack.Children.Add(buttons);
        // The status line is trimmed with an ellipsis at 12 units high, so longer messages written
        // under "capture-status" are cut to one line.
        var captureStatus = DashValue("capture-status", "Follows actual application presentation events; the game's own FPS counter can differ.", 9, "#93AAB6");
        captureStatus.Margin = new Thickness(0, 1, 0, 0); captureStatus.MaxHeight = 12; captureStatus.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(captureStatus);
        body.Children.Add(DashboardPanel(stack, new Thickness(12, 8, 12, 5)));
    }

    /// <summary>
    /// Builds a row of three equal-width card buttons, each with an icon, heading, two-line
    /// description and a right-pointing arrow.
    /// </summary>
    private void DashboardQuickActions()
    {
        var actions = new Grid();
        for (var column = 0; column < 3; column++) actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var cards = new[]
        {
            ("\uE713", "Review Optimizations", "Check and apply recommended settings\nfor the best experience.", new Action(() => Navigate("Optimizer"))),
            ("\uE721", "Scan System", "Scan your PC hardware\nfor system information.", new Action(async () => { await LoadRig(); Navigate("My Rig"); })),
            ("\uE8F1", "Backups & Restore", "Create backups or restore your\nprevious configuration.", new Action(() => Navigate("Backups & Restore")))
        };
        for (var index = 0; index < cards.Length; index++)
        {
            var (symbol, title, detail, action) = cards[index];
            var content = new DockPanel();
            var arrow = T("›", 27, "#DDE8EF");
            DockPanel.SetDock(arrow, Dock.Right);
            content.Children.Add(arrow);
            var icon = DashboardIcon(symbol, 29);
            icon.Foreground = Brush("#DDE8EF");
            icon.Margin = new Thickness(0, 0, 18, 0);
            content.Children.Add(icon);
            var texts = new StackPanel();
            var heading = T(title, 13, "#ECECEF");
            heading.FontWeight = System.Windows.FontWeights.SemiBold; heading.Margin = new Thickness(0, 0, 0, 3);
            texts.Children.Add(heading);
            var description = T(detail, 11, "#AFC5D0"); description.Margin = new Thickness(0);
            texts.Children.Add(description);
            content.Children.Add(texts);
            // The button is created with the title as its caption, and then its content is
            // replaced by the composed icon and text layout.
            var button = B(title, action);
            button.Content = content;
            // An angle of 0 draws the gradient left to right, from the lighter to the darker
            // shade.
            button.Background = new LinearGradientBrush(Brush("#0B1720").Color, Brush("#061019").Color, 0);
            button.BorderBrush = Brush("#38515E");
            button.Padding = new Thickness(14);
            // The first two cards get a 10-unit right gap and the third sits flush with the edge.
            button.Margin = new Thickness(0, 0, index < 2 ? 10 : 0, 9);
            button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            Grid.SetColumn(button, index);
            actions.Children.Add(button);
        }
        body.Children.Add(actions);
    }

    /// <summary>
    /// Returns the hardware summary panel with five equal cells instead of adding it to the body,
    /// so the caller decides where it goes.
    /// </summary>
    private Border DashboardHardware()
    {
        var stack = new StackPanel();
        var title = T("▤   Your hardware", 14, "#ECECEF");
        title.FontWeight = System.Windows.FontWeights.SemiBold;
        stack.Children.Add(title);

        var grid = new Grid();
        for (var column = 0; column < 5; column++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var driveText = "Unavailable";
        try
        {
            // The drive is the root of the path holding the Windows folder; any failure while
            // reading it leaves the text as "Unavailable".
            var drive = new DriveInfo(System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))!);
            // Dividing by 2^30 gives binary gigabytes rounded to whole numbers; for example
            // 512,000,000,000 bytes show as 477 GB.
            driveText = $"{drive.TotalSize / 1073741824d:F0} GB · {drive.AvailableFreeSpace / 1073741824d:F0} GB free";
        }
        catch { }
        var cells = new[]
        {
            ("SYSTEM", "\uE7F4", Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows"),
            ("CPU", "\uE950", ShortHardware(hardware, 3)), ("RAM", "\uE964", $"{WindowsHost.Memory().Item1 / 1073741824d:F1} GB"),
            ("GPU", "\uE7F4", ShortHardware(hardware, 4)), ("SYSTEM DRIVE", "\uEDA2", driveText)
        };
        for (var index = 0; index < cells.Length; index++)
        {
            var (label, symbol, value) = cells[index];
            var cell = new StackPanel();
            cell.Children.Add(DashboardIcon(symbol, 19));
            var labelText = T(label, 9, "#ECECEF"); labelText.FontWeight = System.Windows.FontWeights.SemiBold;
            cell.Children.Add(labelText);
            // Long hardware names are limited to about three lines at this size and cut with an
            // ellipsis.
            var valueText = T(value, 10, "#D0E0E9"); valueText.MaxHeight = 42; valueText.TextTrimming = TextTrimming.CharacterEllipsis;
            cell.Children.Add(valueText);
            var border = DashboardPanel(cell, new Thickness(7, 6, 7, 3));
            // Every cell but the fifth gets a 5-unit right gap.
            border.Margin = new Thickness(0, 0, index < 4 ? 5 : 0, 0);
            Grid.SetColumn(border, index);
            grid.Children.Add(border);
        }
        stack.Children.Add(grid);
        return DashboardPanel(stack, new Thickness(11, 8, 11, 9));
    }

    /// <summary>
    /// Formats a rate in binary units: a null rate shows a dash, 512 shows "512 B/s", 1536 shows
    /// "1.5 KB/s" and 2,621,440 shows "2.5 MB/s".
    /// </summary>
    private static string BytesRate(double? rate)
    {
        if (rate is not double value) return "—";
        // Checked from the largest unit down, so each value uses the biggest unit it reaches, with
        // 1048576 being 2^20 bytes.
        if (value >= 1048576) return $"{value / 1048576:F1} MB/s";
        if (value >= 1024) return $"{value / 1024:F1} KB/s";
        return $"{value:F0} B/s";
    }
}
