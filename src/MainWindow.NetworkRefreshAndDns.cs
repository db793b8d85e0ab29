/*
 * Draws the Network Analyzer latency chart and builds the DNS configuration page, and runs the DNS
 * reads, benchmarks and apply steps behind them. RefreshNetwork filters the shared networkHistory
 * to the current time window and display targets, then draws gridlines, reply markers and latency
 * lines on a canvas and fills the health fields from the first target group. DnsPage builds
 * controls whose handlers write shared fields such as dnsAdapter, dnsSelected and dnsDomain.
 * ReadDnsCurrent and RunDns update dnsCurrent and dnsResults asynchronously and call Navigate
 * again so the page shows the new state.
 */
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GameloopFix;

public sealed partial class MainWindow
{
    void RefreshNetwork()
    {
        // Returns early unless the analyzer page is showing and all three required controls exist.
        if (page != "Network Analyzer" || networkChart is null || networkSummary is null || networkDetails is null) return;
        // The cutoff is the chart's left edge; for example, networkMinutes 5 at 12:00:00 gives
        // 11:55:00.
        DateTime now = DateTime.Now, cutoff = now.AddMinutes(-networkMinutes);
        string[] displayTargets;
        try
        {
            // Custom mode uses the trimmed text as its only target. Gateway mode takes up to two
            // distinct IPv4 gateways from interfaces that are up, excluding 0.0.0.0. With no
            // gateway the array is empty, so no points match and the empty state is drawn.
            displayTargets = networkMode == "Internet" ? ["1.1.1.1", "8.8.8.8"]
                : networkMode == "Custom" ? [analyzerCustom.Trim()]
                : NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).SelectMany(n => n.GetIPProperties().GatewayAddresses).Select(a => a.Address).Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(System.Net.IPAddress.Any)).Select(a => a.ToString()).Distinct().Take(2).ToArray();
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // When gateway lookup throws, the chart and all readouts are cleared to placeholders
            // rather than left showing earlier data.
            networkChart.Children.Clear();
            networkSummary.Text = "Gateway unavailable";
            foreach (var z in networkHealthValues.Values) z.Text = "—";
            if (networkStatistics is not null) networkStatistics.Text = "Avg. — ms    |    Min. — ms    |    Max. — ms";
            networkDetails.Text = "Windows gateway details are temporarily unavailable. Monitoring will retry the display on its next refresh.";
            return;
        }
        var points = networkHistory.Where(p => p.Time >= cutoff && displayTargets.Contains(p.Target, StringComparer.OrdinalIgnoreCase)).ToArray();
        networkChart.Children.Clear();
        var groups = points.GroupBy(p => p.Target).OrderBy(g => g.Key == "8.8.8.8" ? 0 : 1).ToArray();
        // The Y scale is the highest reply plus 12%, rounded up to a multiple of 10, with a floor
        // of 40. For example, 83 ms gives 92.96, which rounds up to 100. No-reply samples count as
        // 0. The plot is inset 44 px left, 14 px right, 24 px top and 34 px above the canvas
        // bottom.
        double max = Math.Max(40, Math.Ceiling((points.Length == 0 ? 0 : points.Max(p => p.Ms ?? 0)) * 1.12 / 10) * 10), width = Math.Max(60, networkChart.ActualWidth), height = networkChart.Height, left = 44, right = 14, top = 24, bottom = height - 34, plotW = Math.Max(1, width - left - right), plotH = bottom - top;
        for (int i = 0; i <= 4; i++)
        {
            // There are five gridlines, from i=0 at the top to i=4 at the bottom. Labels run from
            // max down to 0, and time labels fall at quarters of the window.
            double y = top + plotH * i / 4;
            networkChart.Children.Add(new Line { X1 = left, Y1 = y, X2 = width - right, Y2 = y, Stroke = Brush("#293138"), StrokeThickness = 1, StrokeDashArray = [2, 5] });
            var ly = T((max * (4 - i) / 4).ToString("F0"), 10, "#84939C"); ly.Margin = new(0); Canvas.SetLeft(ly, 3); Canvas.SetTop(ly, y - 7); networkChart.Children.Add(ly);
            // The time label is shifted 22 px left to centre it, then clamped so it stays between
            // the plot's left edge and 55 px from the canvas's right edge.
            double x = left + plotW * i / 4; var lx = T(cutoff.AddMinutes(networkMinutes * i / 4d).ToString("HH:mm:ss"), 9, "#84939C"); lx.Margin = new(0); Canvas.SetLeft(lx, Math.Min(width - 55, Math.Max(left, x - 22))); Canvas.SetTop(lx, height - 15); networkChart.Children.Add(lx);
        }
        // Axes and gridlines are already drawn, so the empty state still shows the scaffold.
        if (points.Length == 0)
        {
            networkSummary.Text = "No measured samples"; foreach (var z in networkHealthValues.Values) z.Text = "—"; if (networkStatistics is not null) networkStatistics.Text = "Avg. — ms    |    Min. — ms    |    Max. — ms";
            var empty = T("Start monitoring to collect real observations", 11, "#8096A3"); Canvas.SetLeft(empty, left + 15); Canvas.SetTop(empty, 110); networkChart.Children.Add(empty); return;
        }
        var summaries = new List<string>();
        int rowIndex = 0;
        foreach (var group in groups)
        {
            var rows = group.ToArray();
            // Summarize receives the no-reply entries as nulls, but min and max below are taken
            // from replies only.
            var summary = NetworkDiagnostics.Summarize(rows.Select(p => p.Ms).ToArray());
            var good = rows.Where(p => p.Ms.HasValue).Select(p => p.Ms!.Value).ToArray();
            // A spike is a reply above whichever is larger: 20 ms, or the group's average plus 20.
            // An average of 30 gives a threshold of 50 ms, and an average of 0 gives 20 ms.
            int spikes = good.Length == 0 ? 0 : good.Count(v => v > Math.Max(20, good.Average() + 20));
            summaries.Add($"{group.Key}\nAverage {F(summary.AverageMs)} ms  ·  min {(good.Length == 0 ? "—" : good.Min().ToString("F0"))}  ·  max {(good.Length == 0 ? "—" : good.Max().ToString("F0"))}\nNo reply {summary.LossPercent:F1}%  ·  {summary.Replies}/{summary.Sent} replies\nJitter {F(summary.JitterMs)} ms  ·  spikes {spikes}");
            // Only the first group fills the health panel, the source line and the statistics bar.
            if (rowIndex == 0)
            {
                networkHealthValues["Latency"].Text = F(summary.AverageMs) + " ms";
                networkHealthValues["No-reply probes"].Text = summary.LossPercent.ToString("F1") + "%";
                networkHealthValues["Jitter"].Text = F(summary.JitterMs) + " ms";
                networkHealthValues["Spikes"].Text = spikes.ToString();
                networkDetails.Text = "Source: " + group.Key + "\nICMP no-reply is not proof of game packet loss.";
                if (networkStatistics is not null) networkStatistics.Text = $"Avg. {F(summary.AverageMs)} ms    |    Min. {(good.Length == 0 ? "—" : good.Min().ToString("F0"))} ms    |    Max. {(good.Length == 0 ? "—" : good.Max().ToString("F0"))} ms";
            }

            foreach (var p in rows)
            {
                // Each sample gets a small square along the bottom: amber for no reply, green for
                // a reply. Each later group's row sits 7 px higher.
                var mark = new Rectangle { Width = 6, Height = 6, RadiusX = 1.5, RadiusY = 1.5, Fill = Brush(p.Ms == null ? "#BC8734" : "#147C6B") };
                // X is the fraction of the window elapsed times the plot width. A sample 150 s
                // into a 300 s window lands at half the plot width.
                Canvas.SetLeft(mark, left + (p.Time - cutoff).TotalSeconds / (networkMinutes * 60) * plotW);
                Canvas.SetTop(mark, bottom - 5 - rowIndex * 7);
                networkChart.Children.Add(mark);
            }
            string stroke = group.Key == "8.8.8.8" ? "#B66AF3" : group.Key == "1.1.1.1" ? "#E7B15D" : "#FF3650";
            Polyline? segment = null;
            foreach (var p in rows)
            {
                // A no-reply ends the current line, so the next reply starts a new Polyline and
                // the gap stays visible.
                if (p.Ms is not { } value) { segment = null; continue; }
                if (segment is null)
                {
                    segment = new Polyline { Stroke = Brush(stroke), StrokeThickness = group.Key == "1.1.1.1" ? 1 : 1.7 };
                    networkChart.Children.Add(segment);
                }
                // Y is inverted so that a value equal to max sits at the top edge and 0 sits at
                // the bottom.
                segment.Points.Add(new(left + (p.Time - cutoff).TotalSeconds / (networkMinutes * 60) * plotW, top + plotH * (1 - value / max)));
            }
            rowIndex++;
        }
        // A null analyzerCancel labels the data as recorded; otherwise it is shown as live.
        networkSummary.Text = points.All(p => p.Ms == null) ? "No successful replies" : analyzerCancel is null ? "●  Recorded observations" : "●  Monitoring live observations";
        networkDetails.ToolTip = string.Join("\n\n", summaries) + "\n\nSpikes = >20 ms above this window's average. No-reply can mean ICMP filtering.";
        SetNetworkLegend(groups.Select(group => group.Key));
        // Formats a nullable value to one decimal place, or shows a dash when it is null.
        static string F(double? v) => v is { } x ? x.ToString("F1") : "—";
    }
    void SetNetworkLegend(IEnumerable<string> targets)
    {
        if (networkLegend is null) return;
        networkLegend.Inlines.Clear();
        foreach (var target in targets)
        {
            // The two well-known addresses get names, and any other target is shown as its raw
            // address. The colours match the strokes used in the chart.
            string name = target == "8.8.8.8" ? "Google" : target == "1.1.1.1" ? "Cloudflare" : target;
            string colour = target == "8.8.8.8" ? "#B66AF3" : target == "1.1.1.1" ? "#E7B15D" : "#FF3650";
            networkLegend.Inlines.Add(new Run("● ") { Foreground = Brush(colour) });
            networkLegend.Inlines.Add(new Run(name + "    "));
        }
    }
    /// <summary>
    /// Takes only the last 1500 history entries, with times in round-trip ISO 8601 form.
    /// </summary>
    string NetworkLog() => "ICMP observations only; not game packet-loss proof.\n" + string.Join("\n", networkHistory.TakeLast(1500).Select(p => $"{p.Time:O} {p.Target} {(p.Ms is { } v ? v.ToString("F1") : "no reply")} ms {p.Status}"));
    /// <summary>
    /// Writes the file only when the dialog returns true.
    /// </summary>
    void ExportNetwork() { var d = new SaveFileDialog { FileName = "GameloopFix-network.txt", Filter = "Text|*.txt" }; if (d.ShowDialog(this) == true) File.WriteAllText(d.FileName, NetworkLog()); }
    async void ReadDnsCurrent(string id)
    {
        // HashSet.Add returns false when a read for this adapter is already running, so concurrent
        // reads for the same adapter are dropped.
        if (!dnsReading.Add(id)) return;
        // The read runs on the thread pool, and its result is stored with the read time. DnsPage
        // uses that time for its 30-second staleness check.
        try { dnsCurrent[id] = (DateTime.Now, await Task.Run(() => DnsOptimizer.Read(id))); }
        catch (Exception error) { engine.Log("DNS state unavailable: " + error.Message); }
        finally
        {
            dnsReading.Remove(id);
            // Redraws only if the same adapter and a DNS tab are still showing and a value was
            // stored. A failed read does not redraw, because a redraw would schedule yet another
            // read from DnsPage.
            if (!quitting && page == "Network Analyzer" && networkTab is "DNS Optimizer" or "DNS Server Comparison" && dnsAdapter == id && dnsCurrent.ContainsKey(id)) Navigate(page);
        }
    }
    void DnsPage()
    {
        var box = PremiumCard("DNS configuration", "Review your selected adapter and apply or restore a chosen IPv4 DNS provider.", "net");
        var row = NetworkToolbar(box); var adapters = DnsOptimizer.Adapters();
        // Falls back to the first adapter, or to an empty string when there are none, if the
        // stored id is no longer listed.
        if (!adapters.Any(a => a.Id == dnsAdapter)) dnsAdapter = adapters.FirstOrDefault()?.Id ?? "";
        var adapterBox = new StackPanel(); var adapterLabel = T("Network adapter", 11, "#91A3AF"); adapterLabel.Margin = new Thickness(0, 0, 0, 6); adapterBox.Children.Add(adapterLabel); var adapterChoice = new ComboBox { ItemsSource = adapters, SelectedItem = adapters.FirstOrDefault(a => a.Id == dnsAdapter), MaxWidth = 550, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 15, 0) };
        adapterChoice.SelectionChanged += (_, _) => { if (adapterChoice.SelectedItem is AdapterChoice a) { dnsAdapter = a.Id; Navigate(page); } };
        adapterBox.Children.Add(adapterChoice); row.Children.Add(adapterBox);
        // The hostname is saved on every keystroke without rebuilding the page.
        var domainBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center }; domainBox.Children.Add(T("Test hostname", 11, "#91A3AF")); var domain = new TextBox { Text = dnsDomain, Width = 260, Height = 40, VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Margin = new(0), ToolTip = "Hostname used in benchmark; query results can be warm-cache responses" }; domain.TextChanged += (_, _) => dnsDomain = domain.Text; domainBox.Children.Add(domain); Grid.SetColumn(domainBox, 1); row.Children.Add(domainBox);
        var actions = Row(box);
        var measure = B(dnsBusy ? "Measuring DNS…" : "Rank DNS servers", RunDns); Accent(measure); measure.IsEnabled = !dnsBusy; actions.Children.Add(measure);
        var cancel = B("Cancel DNS test", () => dnsCancel?.Cancel()); cancel.IsEnabled = dnsBusy; actions.Children.Add(cancel);
        actions.Children.Add(B("Restore original adapter DNS", () => RestoreDns(false))); actions.Children.Add(B("Use automatic DNS", () => RestoreDns(true)));
        var select = Row(box); select.Children.Add(T("Select DNS provider", 12, "#A8BAC4"));
        // Preselects the provider whose Primary matches dnsSelected, or the first provider if none
        // matches.
        var providerBox = new ComboBox { ItemsSource = DnsOptimizer.Providers, SelectedItem = DnsOptimizer.Providers.FirstOrDefault(x => x.Primary == dnsSelected) ?? DnsOptimizer.Providers[0], MinWidth = 260, Margin = new Thickness(7, 0, 7, 0) };
        providerBox.SelectionChanged += (_, _) => { if (providerBox.SelectedItem is DnsProvider x) dnsSelected = x.Primary; };
        select.Children.Add(providerBox);
        select.Children.Add(Accent(B("Apply selected DNS", () => { if (providerBox.SelectedItem is DnsProvider x) ApplyDns(x); })));
        box.Children.Add(T("Four A queries per primary server · fully successful tests rank first · secondary servers and DoH/DoT are not benchmarked", 10, "#8096A3"));
        // The chip appears once a run has started, and reads as provisional while the benchmark is
        // still going.
        if (dnsMeasuredAt is { } measured) box.Children.Add(Chip((dnsBusy ? "Provisional ranking" : "Measured ranking") + " · " + dnsResultDomain + " · " + measured.ToString("g"), false));
        if (!string.IsNullOrEmpty(dnsAdapter))
        {
            if (dnsCurrent.TryGetValue(dnsAdapter, out var state))
            {
                // The cached read holds its settings as JSON in Data, which is parsed into a
                // DnsConfig here.
                var config = System.Text.Json.JsonSerializer.Deserialize<DnsConfig>(state.Item2.Data);
                box.Children.Add(T("Current adapter IPv4 DNS   " + (config!.Automatic ? "Automatic (DHCP)" : string.Join(" / ", config.Servers)) + "   ·   read " + state.Item1.ToString("T"), 11, "#ACBDC8"));
            }
            else box.Children.Add(T(dnsReading.Contains(dnsAdapter) ? "Reading adapter DNS…" : "Adapter DNS state not yet available", 12, "#ECECEF"));
            string id = dnsAdapter;
            // Schedules a read when the cache is missing or older than 30 seconds. BeginInvoke
            // defers it until after this page is built.
            if (!dnsCurrent.TryGetValue(id, out var current) || (DateTime.Now - current.Item1).TotalSeconds > 30)
                Dispatcher.BeginInvoke(() => ReadDnsCurrent(id));
            // Removing the cached entry first makes the page show the reading state while the new
            // read runs.
            actions.Children.Add(B("Refresh current DNS", () => { dnsCurrent.Remove(dnsAdapter); ReadDnsCurrent(dnsAdapter); }));
        }
        var cmp = B("Open DNS Server Comparison", () => { networkTab = "DNS Server Comparison"; Navigate("Network Analyzer"); }); cmp.Margin = new(0, 12, 0, 0); box.Children.Add(cmp);
    }
    async void RunDns()
    {
        if (dnsBusy) return;
        // Disposal happens after the finally block, so dnsCancel is cleared before the token
        // source is disposed.
        using var cts = new System.Threading.CancellationTokenSource();
        dnsCancel = cts;
        // Results are reset and the time is stamped at the start, so the page can show a
        // provisional ranking straight away.
        dnsBusy = true; dnsResultDomain = dnsDomain; dnsMeasuredAt = DateTime.Now; dnsResults = [];
        if (page == "Network Analyzer") Navigate("Network Analyzer");
        try
        {
            var results = new List<DnsBenchmark>();
            foreach (var provider in DnsOptimizer.Providers)
            {
                // Providers are measured one at a time. After each one, dnsResults gets a fresh
                // copy so the partial ranking can be shown.
                results.Add(await DnsOptimizer.Benchmark(provider, dnsResultDomain, cts.Token));
                dnsResults = [.. results];
                if (page == "Network Analyzer") Navigate("Network Analyzer");
            }
            Say("DNS benchmark completed. Fastest is specific to this test and time.");
        }
        catch (OperationCanceledException) { Say("DNS benchmark cancelled. Adapter settings unchanged."); }
        catch (Exception error) { Fail(error); }
        finally { dnsBusy = false; dnsCancel = null; if (page == "Network Analyzer") Navigate("Network Analyzer"); }
    }
    async void ApplyDns(DnsProvider provider)
    {
        // The change goes through ReviewPlan as a single dns item. Afterwards the cached adapter
        // state is dropped so the next render reads it again.
        try { var adapter = DnsOptimizer.RequireAdapter(dnsAdapter); await ReviewPlan("DNS on " + adapter.Name, [new() { Module = "dns", Kind = "dns", Target = adapter.Id, Name = "IPv4 name resolution", After = DnsOptimizer.Desired(provider) }]); dnsCurrent.Remove(adapter.Id); if (page == "Network Analyzer") Navigate("Network Analyzer"); }
        catch (Exception error) { Fail(error); }
    }
}
