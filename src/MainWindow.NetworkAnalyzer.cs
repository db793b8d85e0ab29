/*
 * Builds the network analyzer page and runs its ICMP probes. NetworkAnalyzer rebuilds the page
 * from the shared fields networkTab, networkMode, networkMinutes and analyzerCustom each time
 * Navigate(page) runs, and the tab and mode buttons set those fields and then navigate again. Live
 * monitoring (StartAnalyzer) and the quality test (networkDiagnostic) both append NetworkPoint
 * samples to networkHistory, keep only the newest 3600, and call RefreshNetwork. analyzerCancel
 * and networkProbe show which run is active. The quality test stops monitoring before it probes,
 * and the end of monitoring rebuilds the page.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
namespace GameloopFix;
public sealed partial class MainWindow
{
    void NetworkAnalyzer()
    {
        // Drops the references to the previous build's controls. The tabs that return early
        // (Dashboard, both DNS tabs, Scanner and Tools) leave these fields null, and
        // networkHealthValues is refilled further down only on the monitoring tabs.
        networkSummary = null; networkDetails = null; networkChart = null; networkStatistics = null; networkLegend = null;
        networkHealthValues.Clear();
        var segment = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(new Border { BorderBrush = Brush("#E51B3B"), BorderThickness = new(0, 0, 0, 1), Margin = new(0d, -3d, 0d, 8d), Child = segment });
        // Each tab sets networkTab and rebuilds the page. "Ping for games" forces Custom mode only
        // while monitoring is off, so a running monitor's targets still match the mode shown.
        foreach (var name in new[] { "Dashboard", "Real-time monitoring", "Scanner", "Ping for games", "Tools", "DNS Optimizer", "DNS Server Comparison" })
        { var tab = B(name, () => { networkTab = name; if (name == "Ping for games" && analyzerCancel == null) networkMode = "Custom"; Navigate(page); }); tab.Style = (Style)FindResource("NetworkHeaderTab"); tab.Tag = name == networkTab ? "active" : ""; segment.Children.Add(tab); }
        if (networkTab == "Dashboard") { NetworkDashboard(); return; }
        if (networkTab == "DNS Optimizer") { DnsPage(); return; }
        if (networkTab == "DNS Server Comparison") { DnsComparisonPage(); return; }
        if (networkTab == "Scanner")
        {
            var card = PremiumCard("Local connection inventory", "Read-only adapter and TCP inventory on this PC.", "net");
            foreach (var a in DnsOptimizer.Adapters())
            {
                // Matches the adapter to its live interface by Id to read the gateway and DNS
                // addresses that this row shows.
                var p = NetworkInterface.GetAllNetworkInterfaces().First(n => n.Id == a.Id).GetIPProperties();
                var row = new StackPanel(); var name = T(a.Name, 14, "#ECECEF"); name.FontWeight = FontWeights.SemiBold; row.Children.Add(name);
                row.Children.Add(T(a.Description, 11, "#91A3AF"));
                NetValueRow(row, "Gateway", string.Join(", ", p.GatewayAddresses.Select(g => g.Address)));
                NetValueRow(row, "DNS", string.Join(", ", p.DnsAddresses), padding: 10);
                card.Children.Add(NetworkInner(row, new(15), new(0, 5, 0, 10)));
            }
            // Counts every TCP table entry, then the subset in the Established state, for the
            // summary chip.
            var tcp = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();
            card.Children.Add(Chip($"{tcp.Length} active TCP entries · {tcp.Count(x => x.State == TcpState.Established)} established", false)); return;
        }
        if (networkTab == "Tools") { NetworkTools(); return; }
        // The tabs that reach this point ("Real-time monitoring" and "Ping for games") share the
        // monitoring layout below.
        var controls = PremiumCard("Live connection", null, "net"); var toolbar = NetworkToolbar(controls);
        var controlsLeft = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var monitorLabel = T("Monitor your internet service", 14, "#ECECEF"); monitorLabel.FontWeight = FontWeights.SemiBold; monitorLabel.VerticalAlignment = VerticalAlignment.Center; monitorLabel.Margin = new(0d, 0d, 9d, 0d); controlsLeft.Children.Add(monitorLabel);
        // The label depends on analyzerCancel when the page is built. StartAnalyzer navigates
        // after setting analyzerCancel and again in its finally, so the button flips between Turn
        // on and Turn off. analyzerCustom is read at click time, not at build time.
        var monitor = analyzerCancel == null ? B("Turn on", () => StartAnalyzer(analyzerCustom)) : B("Turn off", () => analyzerCancel?.Cancel());
        monitor.Margin = new(0d, 0d, 9d, 0d); monitor.ToolTip = analyzerCancel == null ? "Start monitoring" : "Stop monitoring"; controlsLeft.Children.Add(monitor);
        var status = T("Public IP   Hidden", 11, "#91A3AF"); status.VerticalAlignment = VerticalAlignment.Center; status.Margin = new(0d); controlsLeft.Children.Add(status);
        toolbar.Children.Add(controlsLeft);
        var logs = B("View logs", () => ShowText("Probe log", NetworkLog())); logs.Margin = new(0d); logs.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(logs, 1); toolbar.Children.Add(logs);
        toolbar.Margin = new(0d, 0d, 0d, 20d);

        var analyzer = PremiumCard("Internet observations", null, "net");
        // Only recolours the background when PremiumCard placed the card inside a Border.
        if (analyzer.Parent is Border analyzerBackground) analyzerBackground.Background = new LinearGradientBrush(Brush("#111D24").Color, Brush("#1B141E").Color, 15d);
        var analyzerToolbar = NetworkToolbar(analyzer); analyzerToolbar.Margin = new(0d, 0d, 0d, 20d);
        var tabs = new StackPanel { Orientation = Orientation.Horizontal }; analyzerToolbar.Children.Add(tabs);
        // The mode cannot change while monitoring runs, because StartAnalyzer picks its targets
        // from networkMode only once, at start.
        foreach (var name in new[] { "Internet", "Gateway", "Custom" })
        { var b = B(name == "Custom" ? "Custom endpoint" : name, () => { if (analyzerCancel != null) { Say("Stop monitoring before changing endpoints."); return; } networkMode = name; Navigate(page); }); b.Margin = new(0d, 0d, 8d, 0d); if (networkMode == name) Accent(b); tabs.Children.Add(b); }
        var analyzerActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(analyzerActions, 1); analyzerToolbar.Children.Add(analyzerActions);
        var help = B("⚙ Settings", () => ShowText("Monitoring settings", "Internet probes: Cloudflare 1.1.1.1 and Google 8.8.8.8. Gateway uses detected IPv4 gateways. Interval: one second plus probe time; timeout: 1.2 seconds. No-reply can be filtering. Choose Custom for your own identified endpoint."));
        help.Margin = new(0d, 0d, 8d, 0d); analyzerActions.Children.Add(help);
        // Maps the stored minutes to an index. A value other than 1 or 5 selects "15 minutes".
        var windowSelector = new ComboBox { ItemsSource = new[] { "1 minute", "5 minutes", "15 minutes" }, SelectedIndex = networkMinutes == 1 ? 0 : networkMinutes == 5 ? 1 : 2, MinWidth = 100, Width = 100, Margin = new(0d), ToolTip = "History window (minutes)" };
        // Maps the index back to minutes (index 1 gives 5) and redraws without rebuilding the
        // page.
        windowSelector.SelectionChanged += (_, _) => { networkMinutes = new[] { 1, 5, 15 }[windowSelector.SelectedIndex]; RefreshNetwork(); }; analyzerActions.Children.Add(windowSelector);
        if (networkMode == "Custom")
        {
            var custom = new TextBox { Text = analyzerCustom, ToolTip = "IP address or hostname · no URL or port", Width = 350, HorizontalAlignment = HorizontalAlignment.Left };
            // Stores each keystroke in analyzerCustom. The text is checked only when monitoring
            // starts, or when the quality test falls back to it.
            custom.TextChanged += (_, _) => analyzerCustom = custom.Text;
            analyzer.Children.Add(T("Identified custom endpoint", 11, "#ECECEF"));
            analyzer.Children.Add(custom);
        }
        if (networkTab == "Ping for games") analyzer.Children.Add(T("Use an endpoint you can identify. Public DNS timings are never labelled PUBG ping.", 12, "#DDB889"));
        var split = new Grid();
        // A fixed 280 px values column, an 18 px gap, and a star column that gives the chart the
        // remaining width.
        split.ColumnDefinitions.Add(new() { Width = new GridLength(280) });
        split.ColumnDefinitions.Add(new() { Width = new GridLength(18) });
        split.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        analyzer.Children.Add(split);

        // Left column: connection health values.
        var values = new StackPanel();
        var analysisToolbar = NetworkToolbar(values);
        analysisToolbar.Margin = new(0d, 0d, 0d, 12d);
        var health = T("Connection health", 15, "#ECECEF"); health.FontWeight = FontWeights.SemiBold; analysisToolbar.Children.Add(health);
        // Shows "Live" with the active style only while monitoring runs. Otherwise the values come
        // from recorded history.
        var liveness = Chip(analyzerCancel == null ? "Recorded" : "Live", analyzerCancel != null); liveness.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(liveness, 1); analysisToolbar.Children.Add(liveness);
        networkSummary = T("No measured samples", 12, "#7CE9BD"); networkSummary.FontWeight = FontWeights.SemiBold; networkSummary.TextAlignment = TextAlignment.Center; networkSummary.Margin = new(0d);
        values.Children.Add(new Border { Background = Brush("#123029"), BorderBrush = Brush("#225544"), BorderThickness = new(1), CornerRadius = new(20), Padding = new(9), Margin = new(0d, 0d, 0d, 2d), Child = networkSummary });
        // Keeps each value TextBlock under its label so later updates can find it. Each value
        // shows "—" until then.
        foreach (var name in new[] { "Latency", "No-reply probes", "Jitter", "Spikes" })
            networkHealthValues[name] = NetValueRow(values, name, "—", false, 13d);

        networkDetails = T("ICMP no-reply is not proof of game packet loss.", 10, "#8096A3");
        networkDetails.Margin = new(0d, 15d, 0d, 0d); values.Children.Add(networkDetails);
        var valuesBox = NetworkInner(values, new(18), new(0d));
        split.Children.Add(valuesBox);

        // Right column: latency chart.
        var visuals = new StackPanel();
        var visualToolbar = NetworkToolbar(visuals); visualToolbar.Margin = new(0d, 0d, 0d, 13d);
        var chartVisualizationTitle = T("Latency chart", 15, "#ECECEF"); chartVisualizationTitle.FontWeight = FontWeights.SemiBold; visualToolbar.Children.Add(chartVisualizationTitle);
        networkLegend = T("", 10, "#91A4B3"); networkLegend.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(networkLegend, 1); visualToolbar.Children.Add(networkLegend);
        // Internet mode probes two public resolvers, so it shows two legend entries. Gateway mode
        // may probe up to two gateways but shows a single label.
        SetNetworkLegend(networkMode == "Internet" ? new[] { "8.8.8.8", "1.1.1.1" } : new[] { networkMode == "Gateway" ? "Gateway" : "Custom endpoint" });
        // Redraws whenever the canvas is resized, so the plot follows the available width.
        networkChart = new Canvas { Height = 240, Background = Brush("#0B1218"), ClipToBounds = true }; networkChart.SizeChanged += (_, _) => RefreshNetwork(); visuals.Children.Add(networkChart);
        networkStatistics = T("Avg. — ms    |    Min. — ms    |    Max. — ms", 11, "#91A4B3"); networkStatistics.Margin = new(0d, 8d, 0d, 0d); visuals.Children.Add(networkStatistics);
        var visualBox = NetworkInner(visuals, new(18), new(0d)); Grid.SetColumn(visualBox, 2); split.Children.Add(visualBox);
        // Fills the new controls from the existing networkHistory, then appends the diagnostics
        // card below the analyzer.
        RefreshNetwork();
        NetworkDiagnosticsSurface();
    }

    /// <summary>
    /// Builds a two-column grid: a star column for left content and an auto column for
    /// right-aligned items placed with Grid.SetColumn(x, 1). The grid is attached to parent before
    /// it is returned.
    /// </summary>
    Grid NetworkToolbar(Panel parent)
    { var g = new Grid { Margin = new(0d, 0d, 0d, 10d) }; g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); g.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); parent.Children.Add(g); return g; }
    Border NetworkInner(UIElement content, Thickness padding, Thickness margin) { var b = new Border { Background = Brush("#0B141A"), BorderBrush = Brush("#2A3740"), BorderThickness = new(1), CornerRadius = new(8), Padding = padding, Margin = margin }; b.Child = content; return b; }
    TextBlock NetValueRow(Panel parent, string label, string value, bool line = true, double padding = 10)
    {
        var g = NetworkToolbar(parent); g.Margin = new(0d);
        var l = T(label, 11, "#91A3AF"); l.Margin = new(0d, padding, 12d, padding); g.Children.Add(l);
        var v = T(value, 11, "#ECECEF"); v.FontWeight = FontWeights.SemiBold; v.Margin = new(0d, padding, 0d, padding); v.HorizontalAlignment = HorizontalAlignment.Right; v.TextAlignment = TextAlignment.Right; Grid.SetColumn(v, 1); g.Children.Add(v);
        // NetworkToolbar has already added g to parent, so it is taken out and re-added inside a
        // Border that draws a bottom rule when line is true. The value TextBlock is returned so
        // callers can update it later.
        parent.Children.Remove(g); parent.Children.Add(new Border { BorderBrush = Brush("#22323B"), BorderThickness = new(0, 0, 0, line ? 1 : 0), Child = g }); return v;
    }

    void NetworkDiagnosticsSurface()
    {
        var control = PremiumCard("Connection diagnostics", null, "net");
        var row = NetworkToolbar(control);
        var copy = new StackPanel();
        var title = T("Connection Quality", 13, "#ECECEF"); title.FontWeight = FontWeights.SemiBold; copy.Children.Add(title);
        copy.Children.Add(T("Measured gateway and identified endpoint diagnostics", 11, "#91A3AF"));
        row.Children.Add(copy);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var input = new TextBox { Text = "1.1.1.1", Width = 190, ToolTip = "Diagnostic endpoint IP or hostname · not a PUBG server", Margin = new(0d, 0d, 10d, 0d) };
        actions.Children.Add(input); Grid.SetColumn(actions, 1); row.Children.Add(actions);
        // Two auto rows let the action group drop below the text on narrow layouts.
        row.RowDefinitions.Add(new() { Height = GridLength.Auto }); row.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Below 660 px the actions move to row 1, column 0. A width of zero, before the first
        // layout pass, keeps them side by side.
        row.SizeChanged += (_, _) => { var narrow = row.ActualWidth > 0 && row.ActualWidth < 660d; if (narrow) { Grid.SetColumn(actions, 0); Grid.SetRow(actions, 1); } else { Grid.SetColumn(actions, 1); Grid.SetRow(actions, 0); } };
        var result = T("Ready · eight probes per destination", 11, "#91A3AF"); result.Margin = new(0d, 5d, 0d, 7d); control.Children.Add(result);
        // start is declared first so the click handler can pass its own button. The task is
        // discarded because networkDiagnostic catches its own errors.
        Button start = null!; start = B("Test connection quality", () => _ = networkDiagnostic(input, result, start));
        // networkQuality records this page's result line and button, so a test that outlives a
        // rebuild can switch to the new pair. Cancel acts only on networkProbe, not on monitoring.
        Accent(start); start.Margin = new(0d); actions.Children.Add(start); networkQuality = (result, start); var cancel = B("Cancel network test", () => networkProbe?.Cancel()); cancel.Margin = new(8d, 0d, 0d, 0d); actions.Children.Add(cancel);
        var controls = Row(control); controls.Children.Add(B("Export probe log", ExportNetwork)); controls.Children.Add(B("DNS Optimizer", () => { networkTab = "DNS Optimizer"; Navigate(page); }));
        control.Children.Add(T("ICMP is a diagnostic observation. No-reply can mean filtering and does not prove PUBG packet loss.", 10, "#8096A3"));
    }

    /// <summary>
    /// The connection quality test. Its cancel source is networkProbe, shared with the ping panels,
    /// so only one probe runs at a time across the window.
    /// </summary>
    async Task networkDiagnostic(TextBox input, TextBlock result, Button start)
    {
        // networkProbe is set before the first await, so a second click during the test is refused
        // here.
        if (networkProbe != null) { Say("A connection test is already running."); return; }
        using var cancel = new CancellationTokenSource(); networkProbe = cancel;
        // The button stays disabled until the finally block, so test runs cannot overlap. Any
        // live monitoring is stopped first; its finally rebuilds the page, so once it has ended
        // the test goes on with the rebuilt page's result line and button.
        start.IsEnabled = false; if (analyzerCancel != null) { analyzerCancel.Cancel(); while (analyzerCancel != null) await Task.Delay(100); (result, start) = networkQuality ?? (result, start); start.IsEnabled = false; } result.Text = "Testing…";
        try { var gateways = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).SelectMany(n => n.GetIPProperties().GatewayAddresses).Select(a => a.Address).Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(IPAddress.Any)).Select(a => a.ToString()).Distinct().Take(2).ToArray(); var targets = String.IsNullOrWhiteSpace(input.Text) ? new[] { ValidateEndpoint(analyzerCustom) } : new[] { ValidateEndpoint(input.Text) }.Concat(gateways).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var rows = new List<(string, NetworkPoint[])>();
            // Sends eight probes one after another per target, each with a 1.2 s timeout, so a
            // silent target takes about 9.6 s. A non-Success status is stored with null Ms and the
            // status name. A PingException stores its inner exception type.
            foreach (var endpoint in targets) { using var ping = new Ping(); var points = new List<NetworkPoint>(); for (var i = 0; i < 8; i++) try { var reply = await ping.SendPingAsync(endpoint, TimeSpan.FromMilliseconds(1200), Array.Empty<byte>(), null, cancel.Token); points.Add(new(DateTime.Now, endpoint, reply.Status == IPStatus.Success ? reply.RoundtripTime : null, reply.Status.ToString())); } catch (PingException exception) { points.Add(new(DateTime.Now, endpoint, null, exception.InnerException?.GetType().Name ?? "Probe unavailable")); } rows.Add((endpoint, [.. points])); }
            // Checked after probing, so a cancel that raised no exception reports "Cancelled"
            // instead of recording partial rows.
            if (cancel.IsCancellationRequested) { result.Text = "Cancelled"; return; }
            Quality(rows); result.Text = String.Join(" · ", rows.Select(r => $"{r.Item1}: {Stats(r.Item2).rating}"));
        }
        catch (OperationCanceledException) { result.Text = "Cancelled"; }
        catch (Exception error) { result.Text = "Network test unavailable: " + error.Message; engine.Log("Network quality: " + error.Message); }
        finally { networkProbe = null; start.IsEnabled = true; }
    }
    /// <summary>
    /// Another name for networkProbe. It has no state of its own.
    /// </summary>
    System.Threading.CancellationTokenSource? networkDiagnosticCancel => networkProbe;
    /// <summary>
    /// The verdict for one target, by the Dashboard's stability rule: at least 95% replies and at
    /// most 15 ms mean RTT change is "Good".
    /// </summary>
    static (PingSummary Summary, string rating) Stats(NetworkPoint[] points)
    { var summary = NetworkDiagnostics.Summarize(points.Select(p => p.Ms).ToArray()); return (summary, summary.Replies == 0 ? "No replies" : summary.LossPercent <= 5 && summary.JitterMs <= 15 ? "Good" : "Limited/unstable"); }
    /// <summary>
    /// Records a quality run in networkHistory (newest 3600 points, as the monitor keeps), which
    /// the tiles and "Export probe log" read.
    /// </summary>
    void Quality(List<(string, NetworkPoint[])> rows)
    {
        // Appends the points in target order, then trims from the front. Example: 3590 stored plus
        // two rows of eight gives 3606, so the oldest 6 are removed.
        foreach (var (_, points) in rows) networkHistory.AddRange(points);
        if (networkHistory.Count > 3600) networkHistory.RemoveRange(0, networkHistory.Count - 3600);
        engine.Log("Network quality: " + String.Join(" · ", rows.Select(r => $"{r.Item1} {Stats(r.Item2).Summary.Replies}/{r.Item2.Length} replies")));
        RefreshNetwork();
    }

    /// <summary>
    /// Because the method is async void, every failure must be handled inside it: target errors go
    /// to Fail, and probe-loop errors are logged and reported.
    /// </summary>
    async void StartAnalyzer(string custom)
    {
        if (analyzerCancel != null) { Say("Monitoring is already running."); return; }
        string[] targets;
        try
        {
            // Targets are fixed for the whole run. Gateway mode takes up to two distinct IPv4
            // gateways of interfaces that are up. Custom mode validates the text first.
            targets = networkMode == "Internet" ? ["1.1.1.1", "8.8.8.8"] : networkMode == "Gateway"
                ? NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses).Select(a => a.Address)
                .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(IPAddress.Any))
                .Select(a => a.ToString()).Distinct().Take(2).ToArray()
                : [ValidateEndpoint(custom)];
            // An empty gateway list is turned into an error so it takes the same Fail path as an
            // invalid custom endpoint.
            if (targets.Length == 0) throw new IOException("No active IPv4 gateway detected.");
        }
        catch (Exception failure) { Fail(failure); return; }
        // analyzerCancel is set before navigating, so the rebuilt page shows "Turn off" and
        // "Live".
        using var cts = new CancellationTokenSource(); analyzerCancel = cts; engine.Log("Network analyzer started: " + networkMode);
        if (page == "Network Analyzer") Navigate(page);
        try
        {
            while (!cts.IsCancellationRequested)
            {
                // Pings all targets in parallel and adds each round's points together. A round
                // lasts as long as its slowest probe, at most 1.2 s, plus the 1 s delay below.
                var points = await Task.WhenAll(targets.Select(async target => { using var ping = new Ping(); try { var reply = await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(1200), Array.Empty<byte>(), null, cts.Token); return new NetworkPoint(DateTime.Now, target, reply.Status == IPStatus.Success ? reply.RoundtripTime : null, reply.Status.ToString()); } catch (PingException p) { return new NetworkPoint(DateTime.Now, target, null, p.InnerException?.GetType().Name ?? "Probe unavailable"); } }));
                networkHistory.AddRange(points);
                if (networkHistory.Count > 3600) networkHistory.RemoveRange(0, networkHistory.Count - 3600);
                RefreshNetwork();
                // The delay observes the token, so a cancel during the wait throws
                // OperationCanceledException and ends the loop at once.
                await Task.Delay(1000, cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception failure) { engine.Log("Network analyzer: " + failure.Message); Say("Monitoring stopped: " + failure.Message); }
        finally { analyzerCancel = null; if (page == "Network Analyzer") Navigate(page); }
    }
    internal static string ValidateEndpoint(string value)
    { value = value.Trim(); if (value.Length > 253 || Uri.CheckHostName(value) == UriHostNameType.Unknown) throw new ArgumentException("Enter an IP address or hostname, without a URL or port."); return value; }
}
