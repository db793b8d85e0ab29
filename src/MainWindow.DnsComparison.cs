/*
 * Builds the DNS comparison page into body from state kept on the window: the chosen adapter, the
 * active filter, the latest dnsResults, the selected provider and cached adapter readings. A
 * header offers an adapter picker and Start/Stop buttons, then filter buttons and an optional
 * custom-server form. Below sit a ranking table and a side panel with the selected provider, a
 * latency graph, a recommendation, the current DNS settings and restore buttons. Filter buttons
 * change dnsFilter and dnsCustomVisible and then call Navigate(page), so every state change is
 * shown by building the page again. A DnsPageScope created for each build holds the controls and
 * values its handlers need.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Path = System.IO.Path;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    private void DnsComparisonPage()
    {
        // If the remembered adapter id is no longer listed, fall back to the first adapter, or to
        // "" when there are none; the empty id later selects the "No active IPv4 adapter" text.
        var adapters = DnsOptimizer.Adapters();
        if (!adapters.Any(a => a.Id == dnsAdapter))
            dnsAdapter = adapters.FirstOrDefault()?.Id ?? "";
        // The page's handlers live on one scope per build, holding the controls they lay out.
        var scope = new DnsPageScope { owner = this };

        var header = scope.header = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(Icon("net", 38, "#FF2945", true));
        var words = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        var heading = T("DNS Server Comparison", 21, "#ECECEF"); heading.FontWeight = FontWeights.Bold;
        words.Children.Add(heading);
        words.Children.Add(T("Test and rank public DNS servers using actual responses on this PC.", 11, "#9DAFBB"));
        title.Children.Add(words);
        header.Children.Add(title);
        var right = scope.right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(right, 1);
        header.Children.Add(right);
        var adapterChoice = scope.adapterChoice = new ComboBox { ItemsSource = adapters, SelectedItem = adapters.FirstOrDefault(a => a.Id == dnsAdapter), MinWidth = 240, MaxWidth = 300, Margin = new Thickness(0, 0, 10, 0), ToolTip = "Network adapter to configure" };
        adapterChoice.SelectionChanged += scope.AdapterChanged;
        right.Children.Add(adapterChoice);
        // Label and enabled state are read from dnsBusy once, at build time, so Start is disabled
        // and Stop enabled only in a page built while a test runs.
        var measure = Accent(B(dnsBusy ? "Measuring DNS…" : "▶  Start DNS Comparison", RunDns)); measure.IsEnabled = !dnsBusy; right.Children.Add(measure);
        // Stop cancels dnsCancel, the token the running DNS test listens to.
        var stop = B("Stop Test", () => { dnsCancel?.Cancel(); Say("Stopping active tests…"); }); stop.IsEnabled = dnsBusy; right.Children.Add(stop);
        body.Children.Add(PremiumSurface(header, 8, new Thickness(0, 0, 0, 8)));

        var filterSurface = scope.filterSurface = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        filterSurface.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        filterSurface.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var filters = new WrapPanel(); filterSurface.Children.Add(filters);
        foreach (var item in new[] { "All Servers", "Recommended", "Privacy Focused", "Gaming Focused", "Custom" })
        {
            // The first filter shows a count: with N built-in providers and a custom one defined,
            // the label reads "All Servers (N+1)". A click stores the filter, shows the custom
            // form only for "Custom" and rebuilds through Navigate(page).
            var f = item; var button = B(f == "All Servers" ? $"All Servers ({DnsOptimizer.Providers.Length + (customProvider is null ? 0 : 1)})" : f, () => { dnsFilter = f; dnsCustomVisible = f == "Custom"; Navigate(page); });
            // Only the button matching the current dnsFilter gets the accent style.
            button.Margin = new Thickness(0, 0, 7, 0); if (dnsFilter == f) Accent(button); filters.Children.Add(button);
        }
        var testSettings = scope.testSettings = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        Grid.SetColumn(testSettings, 1); filterSurface.Children.Add(testSettings);
        testSettings.Children.Add(T("DNS Response + ICMP Ping   ·   4 queries/server", 10, "#A9BDC8"));
        testSettings.Children.Add(B("⚙ Settings", scope.ShowSettingsInfo));
        body.Children.Add(filterSurface);

        if (dnsCustomVisible)
        {
            var add = new StackPanel { Orientation = Orientation.Horizontal };
            // Each box writes back to its field on every keystroke, so typed values survive a
            // rebuild; the two addresses are trimmed but the label is not.
            var name = new TextBox { Text = customDnsName, Width = 150, ToolTip = "Provider label" }; name.TextChanged += (_, _) => customDnsName = name.Text;
            var p = new TextBox { Text = customDnsPrimary, Width = 150, ToolTip = "Primary IPv4 DNS" }; p.TextChanged += (_, _) => customDnsPrimary = p.Text.Trim();
            var s = new TextBox { Text = customDnsSecondary, Width = 150, ToolTip = "Secondary IPv4 DNS" }; s.TextChanged += (_, _) => customDnsSecondary = s.Text.Trim();
            add.Children.Add(name); add.Children.Add(p); add.Children.Add(s); add.Children.Add(B("Add custom server", AddCustomDns));
            body.Children.Add(PremiumSurface(add));
        }

        var columns = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        // Ranking and side columns share width at 1.65 to 1, with a fixed 10 px gutter between
        // them.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.65, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(columns);
        // Horizontal scrolling preserves readable columns on very narrow windows.
        var rankingPanel = new StackPanel();
        var table = new Grid { MinWidth = 760 };
        // Star widths total 820, so each column gets its share of the table's width, e.g. "DNS
        // Server" gets 180/820 of at least 760 px.
        foreach (var width in new[] { 35, 180, 145, 115, 95, 90, 95, 65 }) table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        // The header occupies row 0 at a fixed 36 px; data rows take their index from
        // RowDefinitions.Count, so the first provider lands in row 1.
        var headers = new[] { "#", "DNS Server", "IP Address", "DNS Response", "ICMP Ping", "Reliability", "Status", "Use" }; table.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
        for (var i = 0; i < headers.Length; i++) { var h = T(headers[i], 10, "#A8BCC8"); h.FontWeight = FontWeights.SemiBold; h.Margin = new Thickness(8, 9, 3, 3); Grid.SetColumn(h, i); table.Children.Add(h); }
        // Only results with at least one valid answer are ranked, so a fully failed resolver never
        // receives a rank number.
        var ranked = scope.ranked = DnsOptimizer.Rank(dnsResults.Where(r => r.Successes > 0));
        var shownProviders = DnsOptimizer.Providers.AsEnumerable(); if (customProvider is not null) shownProviders = shownProviders.Append(customProvider);
        // "Recommended" replaces the list with at most the top three ranked providers whose every
        // attempt succeeded; it is empty until a test has run.
        if (dnsFilter == "Recommended") shownProviders = ranked.Where(r => r.Successes == r.Attempts).Take(3).Select(r => r.Provider);
        if (dnsFilter == "Privacy Focused") shownProviders = shownProviders.Where(p => p.Category == "Privacy");
        // "Gaming Focused" always yields an empty list, so only its hint text appears.
        if (dnsFilter == "Gaming Focused") shownProviders = Array.Empty<DnsProvider>(); // no numeric reductions are asserted
        if (dnsFilter == "Custom") shownProviders = shownProviders.Where(p => p.Category == "Custom");
        // Order the current result set first; unavailable or unmeasured entries remain below measured ranks.
        var visibleProviders = shownProviders.OrderBy(scope.RankOf).ThenBy(p => Array.FindIndex(DnsOptimizer.Providers, x => x.Primary == p.Primary)).ToArray();
        if (visibleProviders.Length == 0)
        {
            // The hint depends on the filter; any filter other than Gaming or Recommended that
            // ends up empty prompts for a custom server.
            var hint = T(dnsFilter == "Gaming Focused" ? "No resolver has verified game-latency benefits. Compare measured DNS results instead." : dnsFilter == "Recommended" ? "Run DNS Comparison to generate recommendations." : "Add a custom IPv4 DNS server above.", 12, "#9EB2BE"); hint.Margin = new Thickness(10, 20, 0, 20); rankingPanel.Children.Add(hint);
        }
        DnsProvider providerSelected;
        foreach (var provider in visibleProviders)
        {
            // Results are matched by primary address. Rank is the 1-based position in ranked, so
            // an unranked provider gets FindIndex's -1 plus 1, which is 0, and shows "—".
            var result = dnsResults.FirstOrDefault(r => r.Provider.Primary == provider.Primary); var rank = Array.FindIndex(ranked, r => r.Provider.Primary == provider.Primary) + 1; var row = table.RowDefinitions.Count; table.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            // Stripes alternate by row parity; since data starts at row 1, the first provider gets
            // the odd-row colour.
            var zebra = new Border { Background = Brush(row % 2 == 0 ? "#0A151C" : "#10202A"), BorderBrush = Brush("#223640"), BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetRow(zebra, row); Grid.SetColumnSpan(zebra, 8); table.Children.Add(zebra);
            Add(0, T(rank > 0 ? rank.ToString() : "—", 11, "#ECECEF")); var mark = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center }; mark.Children.Add(ProviderMark(provider)); var name = T(provider.Name, 11, "#ECECEF"); name.FontWeight = FontWeights.SemiBold; mark.Children.Add(name); Add(1, mark);
            // Reliability is the success share, e.g. 3 of 4 answers gives "75%". Status is
            // "Untested" with no result, "Unavailable" with zero successes, "Measured" when all
            // attempts succeeded and "Partial" otherwise.
            Add(2, T(provider.Primary, 11, "#BDD1DC")); var rate = result is null ? "—" : $"{100.0 * result.Successes / result.Attempts:F0}%"; var status = result is null ? "Untested" : (result.Successes == 0 ? "Unavailable" : result.Successes == result.Attempts ? "Measured" : "Partial");
            // Reliability is green only for an existing result with every attempt valid; untested
            // rows also fall into the amber branch.
            Add(3, T(DnsValue(result?.QueryMs), 11, result?.QueryMs is null ? "#8398A5" : "#34DDA4")); Add(4, T(DnsValue(result?.PingMs), 11, "#A7C3D3")); Add(5, T(rate, 11, result?.Successes == result?.Attempts && result is not null ? "#35E0A3" : "#D4A961")); Add(6, Chip(status, status == "Measured"));
            // Use stays enabled for untested providers and is disabled, at 48% opacity, only when
            // the latest test got no valid answer.
            var use = B("Use", () => SelectDns(provider)); var useText = T("Use", 10, "#FFFFFF"); useText.TextAlignment = TextAlignment.Center; useText.FontWeight = FontWeights.SemiBold; use.Content = new Border { Child = useText, Background = new LinearGradientBrush(Brush("#FF273E").Color, Brush("#CC0620").Color, 45), CornerRadius = new CornerRadius(5), MinWidth = 50, Padding = new Thickness(8, 6, 8, 6) }; use.Background = Brush("#00000000"); use.BorderThickness = new Thickness(0); use.Padding = new Thickness(0); use.Margin = new Thickness(1, 2, 1, 2); use.MinWidth = 52; use.IsEnabled = result is null || result.Successes > 0; use.Opacity = use.IsEnabled ? 1 : .48; use.ToolTip = use.IsEnabled ? "Review and apply this DNS pair" : "This resolver returned no valid answer in the latest test"; Add(7, use);
            // A transparent row button selects/inspects the complete row. The final
            // Use button remains a separate Apply control and owns clicks on Use.
            var rowButton = new Button { Background = Brush("#00000000"), BorderThickness = new Thickness(0), ToolTip = "Select " + provider.Name, Cursor = WpfCursors.Hand };
            // The row button spans columns 0 to 6 only, so it does not cover the Use button in
            // column 7. The click stores the provider in dnsSelected, which the fresh render reads
            // for the side panel.
            Grid.SetRow(rowButton, row); Grid.SetColumnSpan(rowButton, 7); AnalyzeDns(rowButton, provider); table.Children.Add(rowButton);
            // The local function captures this iteration's row, placing each cell in the row just
            // added.
            void Add(int column, UIElement e) { Grid.SetRow(e, row); Grid.SetColumn(e, column); table.Children.Add(e); }
        }
        // The table's 760 px minimum width brings up the horizontal bar on narrow windows;
        // vertical scrolling is turned off here.
        rankingPanel.Children.Add(new ScrollViewer { Content = table, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        // The footnote appears only after a measurement; "g" formats its time as a short date and
        // time in the current culture.
        if (dnsMeasuredAt is not null)
            rankingPanel.Children.Add(T($"Measured {dnsMeasuredAt:g} · {dnsResultDomain} · DNS query and ICMP are separate observations", 10, "#90A6B2"));
        columns.Children.Add(PremiumSurface(rankingPanel, 10, new Thickness(0)));

        var rightColumn = new StackPanel(); Grid.SetColumn(rightColumn, 2); columns.Children.Add(rightColumn);
        // Selection falls back in order: the built-in provider with dnsSelected as primary, then
        // the custom provider if it matches, then the first built-in, so at least one built-in
        // provider must exist.
        providerSelected = scope.providerSelected = DnsOptimizer.Providers.FirstOrDefault(p => p.Primary == dnsSelected) ?? (customProvider?.Primary == dnsSelected ? customProvider : null) ?? DnsOptimizer.Providers[0];
        var selected = new StackPanel();
        var selectedTitle = T("Selected DNS Server", 14, "#ECECEF"); selectedTitle.FontWeight = FontWeights.Bold; selected.Children.Add(selectedTitle);
        var pick = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 12) }; pick.Children.Add(ProviderMark(providerSelected));
        var tags = new StackPanel(); var selectedName = T(providerSelected.Name, 14, "#ECECEF"); selectedName.FontWeight = FontWeights.SemiBold; tags.Children.Add(selectedName); tags.Children.Add(T(providerSelected.Primary, 11, "#B4C8D4")); pick.Children.Add(tags); selected.Children.Add(pick);
        // Null results render as the placeholder DnsValue returns and "—" for reliability, so an
        // untested selection still fills every row.
        var selectedResult = scope.selectedResult = dnsResults.FirstOrDefault(r => r.Provider.Primary == providerSelected.Primary);
        NetValueRow(selected, "DNS Response", DnsValue(selectedResult?.QueryMs), true); NetValueRow(selected, "ICMP Ping", DnsValue(selectedResult?.PingMs), true); NetValueRow(selected, "Reliability", selectedResult is null ? "—" : $"{selectedResult.Successes}/{selectedResult.Attempts} valid", true); NetValueRow(selected, "Service", providerSelected.Detail, true);
        // View details shows the selected provider and its latest result as text.
        var selectedButtons = Row(selected); var set = Accent(B("Set as DNS", () => ApplyDns(providerSelected))); set.IsEnabled = selectedResult is null || selectedResult.Successes > 0; selectedButtons.Children.Add(set); selectedButtons.Children.Add(B("Test this server", () => RunOneDns(providerSelected))); selectedButtons.Children.Add(B("View details", scope.ShowSelectedDetails)); rightColumn.Children.Add(PremiumSurface(selected, 10, new Thickness(0, 0, 0, 8)));
        // The graph is redrawn on every size change of the canvas, including its first layout, so
        // it tracks the column width.
        var graph = new StackPanel(); graph.Children.Add(PremiumTitle("Latency Comparison Graph", "net")); var plot = new Canvas { Height = 135, Background = Brush("#0B141A"), ClipToBounds = true }; plot.SizeChanged += (_, _) => DrawDnsGraph(plot); graph.Children.Add(plot); graph.Children.Add(T("DNS query samples only · no simulated history. ICMP is shown in the table.", 9, "#8AA0AC")); rightColumn.Children.Add(PremiumSurface(graph, 10, new Thickness(0)));
        var footer = new Grid(); footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) }); footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The winner is the best-ranked provider with all attempts valid; its average is shown to
        // one decimal, e.g. 12.34 ms becomes "12.3 ms".
        var recs = new StackPanel(); recs.Children.Add(PremiumTitle("Recommendations", "gear")); var winnerResult = ranked.FirstOrDefault(r => r.Successes == r.Attempts); var recommendation = T(winnerResult is null ? "Run DNS Comparison to generate recommendations." : $"{winnerResult.Provider.Name} averaged {winnerResult.QueryMs:F1} ms with {winnerResult.Successes}/{winnerResult.Attempts} valid DNS answers in this local test. DNS choice does not guarantee lower game ping.", 11, "#A9C1CA"); recommendation.TextWrapping = TextWrapping.Wrap; recommendation.Margin = new Thickness(0, 0, 15, 0); recs.Children.Add(recommendation); footer.Children.Add(recs);
        var current = new StackPanel(); current.Children.Add(PremiumTitle("Current DNS Settings", "net"));
        // An empty dnsAdapter means no adapter was listed at build time.
        if (dnsAdapter.Length > 0)
        {
            // Display already-read adapter state; never run a blocking netsh/WMI
            // query while rendering the page. Refresh only if missing or stale.
            if (dnsCurrent.TryGetValue(dnsAdapter, out var observed))
            {
                // The cached reading is a pair of time and payload; its Data is JSON deserialized
                // into a DnsConfig. Automatic shows as DHCP, otherwise the servers are joined as
                // "a / b".
                var state = JsonSerializer.Deserialize<DnsConfig>(observed.Item2.Data);
                // First cannot miss here because dnsAdapter was reset at the top to a listed id or
                // to "", which skips this branch.
                var text = T((state?.Automatic == true ? "Automatic (DHCP)" : string.Join(" / ", state?.Servers ?? Array.Empty<string>())) + " · " + adapters.First(a => a.Id == dnsAdapter).Name, 11, "#B4CBD4");
                text.TextWrapping = TextWrapping.Wrap; text.Margin = new Thickness(0, 0, 15, 0); current.Children.Add(text);
            }
            else current.Children.Add(T("Reading adapter DNS…", 11, "#A2B4BE"));
            // A read is queued when none is cached or the cached one is older than 30 seconds,
            // e.g. one taken 31 s ago. BeginInvoke runs ReadCurrent on the dispatcher after this
            // build returns.
            if (!dnsCurrent.TryGetValue(dnsAdapter, out var currentObservation) || (DateTime.Now - currentObservation.Item1).TotalSeconds > 30)
                _ = Dispatcher.BeginInvoke(scope.ReadCurrent);
        }
        else current.Children.Add(T("No active IPv4 adapter", 11, "#A2B4BE"));
        // Current settings fill the middle footer column, between recommendations and the restore
        // buttons.
        Grid.SetColumn(current, 1); footer.Children.Add(current);
        var restore = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Restore replays the journal's saved original for this adapter and says so when none was
        // saved; Automatic reviews a change to DHCP-assigned DNS.
        restore.Children.Add(B("Restore Original DNS", () => RestoreDns(false)));
        // Both restore buttons share RestoreDns; the flag picks the automatic path over the saved
        // original.
        restore.Children.Add(B("Use Automatic DNS", () => RestoreDns(true)));
        Grid.SetColumn(restore, 2); footer.Children.Add(restore); body.Children.Add(PremiumSurface(footer, 15));
        // Resize handlers are attached only after the header and filter bar hold all their
        // children, so the scope sees the finished controls.
        header.SizeChanged += scope.HeaderResized; filterSurface.SizeChanged += scope.FiltersResized;
        // Columns and FooterLayout are called once the columns and footer are fully populated.
        Columns(columns, rightColumn); FooterLayout(footer, current, restore);
    }
}
