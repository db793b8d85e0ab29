/*
 * Builds the Network Analyzer dashboard: a header with session controls, a six-cell status band, a
 * route diagram beside a live latency graph, three lower panels, and a before/after comparison
 * footer. Each section is wrapped by GameLoopReferenceSurface and appended to body in that order.
 * Building reads shared window state such as routeHops, routeNote, analyzerCancel,
 * comparisonCancel, networkMinutes and the comparison results, and stores the chart and several
 * text blocks in fields so RefreshNetwork can update them in place. The Start/Stop and Refresh
 * buttons rebuild the whole page through ShowPage instead of patching controls. SizeChanged
 * handlers on four grids call ApplyCompactForWidth, which moves panels between side-by-side and
 * stacked layouts only when a width threshold is crossed.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GameloopFix;

public sealed partial class MainWindow
{
    /// <summary>
    /// Every call creates fresh controls and reassigns the chart and text fields, so those fields
    /// point at the newest build. The layout flags are locals, so a rebuilt page starts with no
    /// layout chosen until its grids get a nonzero width.
    /// </summary>
    private void NetworkDashboard()
    {
        // 1. PAGE HEADER — connection state and workflow controls
        Grid hero = new()
        {
            Margin = new Thickness(0),
            MinHeight = 55
        };
        // The star column gives the title block the leftover width, and the Auto column is sized
        // to the controls placed in column 1.
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel heroIdentity = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        heroIdentity.Children.Add(Icon("net", 36, "#FF2945", true));
        StackPanel heroText = new() { Margin = new Thickness(11, 0, 0, 0) };
        TextBlock heroTitle = T("GameLoop Network Dashboard", 18, "#ECECEF");
        heroTitle.FontWeight = FontWeights.Bold;
        heroText.Children.Add(heroTitle);
        heroText.Children.Add(T("Monitor your connection, analyze routes and review network settings for GameLoop and PUBG Mobile.", 11, "#98ABB8"));
        heroIdentity.Children.Add(heroText);
        hero.Children.Add(heroIdentity);

        StackPanel controls = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        StackPanel selector = new() { Margin = new Thickness(0, 0, 7, 0) };
        selector.Children.Add(T("SELECT GAME / PROFILE", 9, "#91AAB8"));
        StackPanel selected = new() { Orientation = Orientation.Horizontal };
        selected.Children.Add(Icon("nav-gamepad", 17, "#DDE9EF", true));
        TextBlock selectedText = T("GameLoop (PUBG Mobile)  ⌄", 11, "#ECECEF");
        selectedText.Margin = new Thickness(7, 0, 0, 0);
        selected.Children.Add(selectedText);
        selector.Children.Add(new Border
        {
            Child = selected,
            Background = Brush("#0B1820"),
            BorderBrush = Brush("#2B4654"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 6, 8, 6)
        });
        controls.Children.Add(selector);
        // The label is picked from networkSessionActive when the page is built, so it changes only
        // when the page is rebuilt.
        Button networkCheck = Accent(B(networkSessionActive ? "Stop Network Check" : "Start Network Check",
            ToggleNetworkSession));
        networkCheck.Margin = new Thickness(12, 0, 8, 0);
        controls.Children.Add(networkCheck);
        controls.Children.Add(B("Restore Defaults", RestoreNetworkDefaults));
        // In wide layout the controls sit in the Auto column on row 0. The hero compact callback
        // moves them to row 1 and spans both columns.
        Grid.SetColumn(controls, 1);
        hero.Children.Add(controls);
        body.Children.Add(GameLoopReferenceSurface(hero, new(9, 6, 9, 6), new(0, 0, 0, 8),
            true));

        // 2. CONNECTION SUMMARY — one product-language state band
        StackPanel summary = new();
        Grid summaryHeader = NetworkToolbar(summary);
        summaryHeader.Margin = new(0, 0, 0, 2);
        summaryHeader.Children.Add(PremiumTitle("GameLoop Status", "gameloop"));
        // Read once per page build; afterwards the timer refreshes the GameLoop cell, which
        // AddNetworkStat keeps in networkEmulatorStatus.
        bool emulator = WindowsHost.EmulatorRunning;
        // The local function captures the emulator flag read above, so every cell in the band is
        // built with the same running state.
        void NetworkStatus(Grid strip, int column, string label, string value, string note) => AddNetworkStat(strip, emulator, column, label, value, note);
        Grid networkStrip = new() { Margin = new(0, 4, 0, 0) };
        // The first column is weighted 1.65 against five columns of 1. Out of 6.65 stars, the
        // GameLoop cell gets 1.65/6.65, about 25% of the strip, and each other cell gets about
        // 15%.
        for (int i = 0; i < 6; i++)
            networkStrip.ColumnDefinitions.Add(new()
            {
                Width = new GridLength(i == 0 ? 1.65 : 1, GridUnitType.Star)
            });
        NetworkStatus(networkStrip, 0, "GameLoop",
            emulator ? "●  EMULATOR RUNNING" : "●  DISCONNECTED",
            "Game endpoint is not verified");
        // These five cells start with placeholder values. Only the GameLoop cell has a value
        // derived from live state at build time.
        NetworkStatus(networkStrip, 1, "Server region", "Not detected", "");
        NetworkStatus(networkStrip, 2, "Game server ping", "Unavailable", "");
        NetworkStatus(networkStrip, 3, "Jitter", "Unavailable", "");
        NetworkStatus(networkStrip, 4, "Game packet loss", "Unavailable", "");
        NetworkStatus(networkStrip, 5, "Game connections", "Not measured", "");
        summary.Children.Add(networkStrip);
        Button exportSummary = B("View details", ExportNetworkSummaryAsync);
        exportSummary.HorizontalAlignment = HorizontalAlignment.Right;
        exportSummary.Margin = new Thickness(0);
        Grid.SetColumn(exportSummary, 1);
        summaryHeader.Children.Add(exportSummary);
        body.Children.Add(GameLoopReferenceSurface(summary, new(12), new(0, 0, 0, 11),
            true));

        // 3. DIAGNOSTICS — route, latency, health and adapter actions
        Grid networkMiddle = new() { Margin = new(0, 0, 0, 8) };
        // The middle grid has the route panel in column 0, a 14 px gutter, and the graph in column
        // 2. At 1180 px, 1166 px remain after the gutter, so the route gets about 757 px
        // (1.85/2.85) and the graph about 409 px.
        networkMiddle.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(1.85, GridUnitType.Star)
        });
        networkMiddle.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(14)
        });
        networkMiddle.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        body.Children.Add(networkMiddle);

        StackPanel route = new();
        Grid routeHeader = NetworkToolbar(route);
        routeHeader.Children.Add(PremiumTitle("Network Route Diagram", "net"));
        StackPanel routeActions = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(routeActions, 1);
        routeHeader.Children.Add(routeActions);
        routeActions.Children.Add(Accent(B("Trace Route", TraceNetworkRoute)));
        // Starts pathping through the shell in its own window, with -n to skip name lookups and -q
        // 5 to send five queries per hop toward 8.8.8.8. Its output is not read back into this
        // page.
        routeActions.Children.Add(B("MTR Test",
            () => Process.Start(new ProcessStartInfo("pathping", "-n -q 5 8.8.8.8")
            {
                UseShellExecute = true
            })));
        // Lists every hop in routeHops, not only the ones drawn in the diagram. With no hops, only
        // routeNote and the heading are shown.
        routeActions.Children.Add(B("View Full Route",
            () => ShowText("Tracert 8.8.8.8", routeNote + "\nAddresses:\n" +
                string.Join("\n", routeHops.Select(h => $"{h.Number}  {h.Address}")))));
        // Horizontal scrolling lets a long route overflow sideways, while the disabled vertical
        // bar keeps the diagram on one row.
        ScrollViewer routeScroller = new()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MinHeight = 120
        };
        StackPanel networkRouteItems = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        };
        routeScroller.Content = networkRouteItems;
        route.Children.Add(routeScroller);
        RouteNode(networkRouteItems, "Your PC", "Local device", null, "monitor");
        NetworkArrow(networkRouteItems);
        // Takes the first IPv4 gateway from interfaces that are up, skipping 0.0.0.0. When several
        // adapters have gateways, interface enumeration order decides which one is shown; none
        // gives null and the "Not detected" text.
        IPAddress gateway = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().GatewayAddresses)
            .Select(g => g.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork &&
                !a.Equals(IPAddress.Any));
        RouteNode(networkRouteItems, "Local gateway", gateway?.ToString() ?? "Not detected", null, "net");
        // The diagram condenses the route to the first three hops, a "More hops" node, and the
        // last hop. With 3 hops all three are drawn; with 4, hops 1–3 and hop 4 are drawn; with 7,
        // hops 1–3, "3 additional" (7 − 4) and hop 7 are drawn.
        foreach (RouteHop hop in routeHops.Take(3))
        {
            NetworkArrow(networkRouteItems);
            // A null time shows "No reply"; other times are rounded with F0, so 12.6 becomes "13
            // ms".
            RouteNode(networkRouteItems, hop.Destination ? "Destination" : $"Hop {hop.Number}", hop.Address,
                hop.Milliseconds is null ? "No reply" : hop.Milliseconds.Value.ToString("F0") + " ms",
                hop.Destination ? "shield" : "chip");
        }
        // The threshold is 4 because three leading hops plus the last hop are drawn individually,
        // so Length − 4 counts exactly the hidden middle hops.
        if (routeHops.Length > 4)
        {
            NetworkArrow(networkRouteItems);
            RouteNode(networkRouteItems, "More hops", $"{routeHops.Length - 4} additional", null, "disk");
        }
        if (routeHops.Length > 3)
        {
            NetworkArrow(networkRouteItems);
            // This is only reached when there are more than three hops, so the last hop is never
            // one of the three already drawn.
            RouteHop last = routeHops[^1];
            RouteNode(networkRouteItems, last.Destination ? "Destination" : $"Hop {last.Number}", last.Address,
                last.Milliseconds is null ? "No reply" : last.Milliseconds.Value.ToString("F0") + " ms",
                last.Destination ? "shield" : "chip");
        }
        // With no trace yet, a placeholder destination built from networkComparisonTarget keeps
        // the diagram ending at an endpoint.
        if (routeHops.Length == 0)
        {
            NetworkArrow(networkRouteItems);
            RouteNode(networkRouteItems, "Destination", networkComparisonTarget + " · untraced", null, "shield");
        }
        route.Children.Add(T(routeNote + " Diagnostic path may differ from gameplay traffic.",
            10, "#91A6B2"));
        // Clipping keeps the decorative image inside the panel. The image is added before route,
        // so it renders behind the route controls.
        Grid routePanelGrid = new() { ClipToBounds = true };
        // The Viewbox cuts a 300×177 region at (710, 449) of the asset in absolute units and
        // stretches it into 390×177, so it is widened 1.3 times and not scaled vertically. The
        // mask runs from transparent on the left to opaque at 35% of the width. Disabling hit
        // testing lets clicks reach the route buttons underneath.
        routePanelGrid.Children.Add(new Rectangle
        {
            Width = 390,
            Height = 177,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 112, 0),
            Fill = new ImageBrush
            {
                ImageSource = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/Reference-Network.png")),
                Viewbox = new Rect(710, 449, 300, 177),
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.Fill,
                Opacity = 0.75
            },
            OpacityMask = new System.Windows.Media.LinearGradientBrush([
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 0),
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(255, 0, 0, 0), 0.35),
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(255, 0, 0, 0), 1)
            ], new System.Windows.Point(0, 0), new System.Windows.Point(1, 0)),
            IsHitTestVisible = false
        });
        routePanelGrid.Children.Add(route);
        Border routePanel = GameLoopReferenceSurface(routePanelGrid, new(10),
            new(0), true);
        networkMiddle.Children.Add(routePanel);

        StackPanel graph = new();
        Grid graphHeader = NetworkToolbar(graph);
        graphHeader.Children.Add(PremiumTitle("Live Latency Graph", "net"));
        StackPanel graphActions = new()
        {
            Orientation = Orientation.Horizontal
        };
        Grid.SetColumn(graphActions, 1);
        graphHeader.Children.Add(graphActions);
        // The label reflects analyzerCancel at build time. The handler clears the field after
        // cancelling so the next click starts a new analyzer, then rebuilds the page so the label
        // matches again.
        graphActions.Children.Add(B(analyzerCancel is null ? "Start" : "Stop",
            () =>
            {
                if (analyzerCancel is not null)
                {
                    analyzerCancel.Cancel();
                    analyzerCancel = null;
                }
                else
                {
                    // StartAnalyzer creates analyzerCancel itself and keeps probing across page
                    // rebuilds until it is cancelled.
                    networkMode = "Internet";
                    StartAnalyzer("");
                }
                // The rebuild is what swaps the button between Start and Stop.
                ShowPage("Network");
            }));
        // Maps 1 to index 0 and 5 to index 1. Any other networkMinutes value, not only 15, selects
        // the 15-minute entry.
        ComboBox window = new()
        {
            ItemsSource = new[] { "Last 1 minute", "Last 5 minutes", "Last 15 minutes" },
            SelectedIndex = networkMinutes == 1 ? 0 : networkMinutes == 5 ? 1 : 2,
            Width = 135,
            Margin = new Thickness(7, 0, 0, 0)
        };
        // The handler is attached after SelectedIndex is set, so building the page does not
        // trigger a refresh. A user change maps the index back to 1, 5 or 15 minutes and redraws
        // in place without rebuilding.
        window.SelectionChanged += (_, _) =>
        {
            networkMinutes = window.SelectedIndex == 0 ? 1 : window.SelectedIndex == 1 ? 5 : 15;
            RefreshNetwork();
        };
        graphActions.Children.Add(window);
        // These fields are what RefreshNetwork later writes into, and each rebuild points them at
        // the new controls.
        networkLegend = T("● Cloudflare 1.1.1.1     ● Google 8.8.8.8", 10, "#AFBDC8");
        graph.Children.Add(networkLegend);
        networkSummary = T("No measured samples", 10, "#91A6B2");
        networkSummary.Visibility = Visibility.Collapsed;
        graph.Children.Add(networkSummary);
        networkChart = new() { Height = 115 };
        networkChart.Background = Brush("#0B141A");
        networkChart.ClipToBounds = true;
        // Redrawing on size change also covers the first layout, when the chart goes from zero to
        // its real size.
        networkChart.SizeChanged += (_, _) => RefreshNetwork();
        graph.Children.Add(networkChart);
        networkStatistics = T("Avg. — ms    |    Min. — ms    |    Max. — ms", 10,
            "#91A6B2");
        graph.Children.Add(networkStatistics);
        Border graphPanel = GameLoopReferenceSurface(graph, new(10), new(0),
            true);
        Grid.SetColumn(graphPanel, 2);
        networkMiddle.Children.Add(graphPanel);

        Grid networkLower = new() { Margin = new Thickness(0, 0, 0, 6) };
        // Panels go in columns 0, 2 and 4 with 12 px gutters, out of 3.5 stars in total. At 1150
        // px, 1126 px remain, about 322 px per star, giving roughly 322, 434 and 370 px.
        networkLower.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        networkLower.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(12)
        });
        networkLower.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(1.35, GridUnitType.Star)
        });
        networkLower.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(12)
        });
        networkLower.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(1.15, GridUnitType.Star)
        });
        body.Children.Add(networkLower);

        StackPanel quality = new();
        quality.Children.Add(PremiumTitle("Connection Diagnostics", "net"));
        networkDetails = T("ICMP no-reply is not verified game packet loss.", 10,
            "#839AA8");
        networkDetails.Margin = new Thickness(0, 3, 0, 3);
        // Each build reassigns the same four keys, so networkHealthValues holds the rows from the
        // latest page.
        foreach (string name in new[] { "Latency", "Jitter", "No-reply probes", "Spikes" })
            networkHealthValues[name] = NetValueRow(quality, name, "—", true, 3);
        quality.Children.Add(networkDetails);
        // By the stated rule, 96 of 100 replies with a 12 ms mean change counts as good, while 94
        // of 100 replies does not, whatever the RTT change.
        TextBlock stabilityThreshold = T("Stability: ≥95% replies and ≤15 ms mean RTT change.", 9, "#839AA8");
        stabilityThreshold.Margin = new Thickness(0);
        stabilityThreshold.ToolTip = "Good: at least 95% replies and mean consecutive RTT change at most 15 ms; " +
            "otherwise limited/unstable. Requires measured samples.";
        quality.Children.Add(stabilityThreshold);
        Border qualityPanel = GameLoopReferenceSurface(quality, new(8), new(0),
            true);
        networkLower.Children.Add(qualityPanel);
        StackPanel usage = new();
        usage.Children.Add(PremiumTitle("Active Network Usage", "net"));
        usage.Children.Add(T("Process                       Download       Upload          Total", 10,
            "#B9C8D0"));
        usage.Children.Add(new Border { BorderBrush = Brush("#293A44"), BorderThickness = new(0, 0, 0, 1), Margin = new Thickness(0, 5, 0, 8) });
        try
        {
            // This is a single snapshot taken at build time, covering connections from all
            // processes. The established count is a subset of the total length.
            TcpConnectionInformation[] tcp = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpConnections();
            TextBlock systemTcp = T($"System TCP (all processes): {tcp.Count(c => c.State == TcpState.Established)} established · {tcp.Length} total",
                10, "#A8C6D0");
            systemTcp.Margin = new Thickness(0, 0, 0, 4);
            usage.Children.Add(systemTcp);
        }
        catch (NetworkInformationException) { usage.Children.Add(T("System TCP inventory unavailable", 10, "#91A6B2")); }
        TextBlock throughputNote = T("Per-process throughput unavailable from the current Windows data source. No bandwidth values are estimated.",
            11, "#91A6B2");
        throughputNote.Margin = new Thickness(0, 3, 0, 4);
        usage.Children.Add(throughputNote);
        // Refresh rebuilds the whole page, so TCP counts, the gateway and the emulator state are
        // all read again.
        usage.Children.Add(B("Refresh", () => ShowPage("Network"))); 
        Border usagePanel = GameLoopReferenceSurface(usage, new(8), new(0),
            true);
        Grid.SetColumn(usagePanel, 2);
        networkLower.Children.Add(usagePanel);

        StackPanel options = new();
        options.Children.Add(PremiumTitle("Network Optimization Options", "gear"));
        CheckBox qos = SwitchCheck("GameLoop network priority (QoS)", false, _ => { });
        qos.Margin = new(0);
        qos.IsEnabled = false;
        qos.ToolTip = "Disabled: verified PUBG traffic cannot be separated reliably from all emulator traffic. No policy is installed.";
        options.Children.Add(qos);
        NetworkAction(options, "Network adapter diagnostics", "Inspect", ShowAdapterDiagnostics);
        // Card adds its surface to body, so the power card sits between the lower panels and the
        // comparison footer.
        AdapterPowerCard();
        NetworkAction(options, "Network congestion detection", "Analyze", ShowCongestionDiagnostics);
        NetworkAction(options, "Safe network recommendations", "View", ShowNetworkRecommendations);
        // ShowPage maps "Diagnostics" to the DNS Optimizer tab.
        NetworkAction(options, "DNS Optimization", "Open", () => ShowPage("Diagnostics"));
        TextBlock qosNote = T("QoS unavailable until game traffic is verified. Diagnostics do not change Windows settings.", 9,
            "#91A6B2");
        qosNote.Margin = new Thickness(0, 3, 0, 0);
        options.Children.Add(qosNote);
        Border optionsPanel = GameLoopReferenceSurface(options, new(8), new(0),
            true);
        Grid.SetColumn(optionsPanel, 4);
        networkLower.Children.Add(optionsPanel);

        // 4. COMPARISON — before/after workflow
        Grid networkFooter = new();
        // The footer columns hold the title in 1.5 stars, before and after in one star each, and
        // the button in the trailing Auto column.
        networkFooter.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(1.5, GridUnitType.Star)
        });
        networkFooter.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        networkFooter.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        networkFooter.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        StackPanel comparePanel = new();
        comparePanel.Children.Add(PremiumTitle("Before & After Comparison", "net"));
        comparePanel.Children.Add(T(networkSessionNote, 10, "#AABCC6"));
        networkFooter.Children.Add(comparePanel);
        StackPanel before = new();
        before.Children.Add(T("BEFORE · " + networkComparisonTarget, 10, "#A1B5C0"));
        // These texts are not kept in fields, so new comparison results appear only after the page
        // is rebuilt.
        before.Children.Add(T(ComparisonValue(networkBefore), 12, "#ECECEF"));
        Grid.SetColumn(before, 1);
        networkFooter.Children.Add(before);
        StackPanel after = new();
        after.Children.Add(T("AFTER · same endpoint", 10, "#A1B5C0"));
        after.Children.Add(T(ComparisonValue(networkAfter), 12, "#ECECEF"));
        Grid.SetColumn(after, 2);
        networkFooter.Children.Add(after);
        // The label comes from comparisonCancel at build time. The cancel branch clears the field
        // and returns without rebuilding the page.
        Button networkRun = B(comparisonCancel is null ? "Run Comparison Test" : "Cancel Test",
            () =>
            {
                if (comparisonCancel is not null)
                {
                    comparisonCancel.Cancel();
                    comparisonCancel = null;
                    return;
                }

                // Measures a baseline only when none exists, then "after" on the same endpoint.
                RunNetworkComparison();
            });
        networkRun.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(networkRun, 3);
        networkFooter.Children.Add(networkRun);
        body.Children.Add(GameLoopReferenceSurface(networkFooter, new(10),
            new(0), true));
        // Null means no layout has been applied yet. The flags live in the closures and are passed
        // by ref, so each grid remembers its own current mode.
        bool? networkCompactHero = null, networkCompactMiddle = null, networkCompactLower = null, networkCompactFooter = null;
        // Below 1058 px the controls drop to a second row spanning both columns, with an 8 px gap
        // above them.
        hero.SizeChanged += (_, _) => ApplyCompactForWidth(ref networkCompactHero, hero, controls, 1058,
            () =>
            {
                Grid.SetRow(controls, 1);
                Grid.SetColumnSpan(controls, 2);
                controls.Margin = new Thickness(0, 8, 0, 0);
            },
            () =>
            {
                Grid.SetRow(controls, 0);
                Grid.SetColumnSpan(controls, 1);
                controls.Margin = new Thickness(0);
            });
        // Below 1180 px both panels span all three columns, with route in row 0 and graph in row
        // 2. Row 1 is an empty Auto row of zero height. In wide mode there are no row definitions,
        // so the graph's row index of 2 falls back to the single implicit row.
        networkMiddle.SizeChanged += (_, _) => ApplyCompactForWidth(ref networkCompactMiddle, networkMiddle,
            routePanel, 1180, () =>
            {
                SetPanelColumn(routePanel, 0, 0, 3);
                SetPanelColumn(graphPanel, 2, 0, 3);
                networkMiddle.Margin = new Thickness(0, 0, 0, 12);
            }, () =>
            {
                SetPanelColumn(routePanel, 0, 0, 1);
                SetPanelColumn(graphPanel, 2, 2, 1);
                networkMiddle.Margin = new Thickness(0, 0, 0, 8);
            });
        // Below 1150 px the three panels stack in rows 0, 2 and 4, each spanning all five columns.
        // Rows 1 and 3 stay empty Auto rows.
        networkLower.SizeChanged += (_, _) => ApplyCompactForWidth(ref networkCompactLower, networkLower,
            qualityPanel, 1150, () =>
            {
                SetPanelColumn(qualityPanel, 0, 0, 5);
                SetPanelColumn(usagePanel, 2, 0, 5);
                SetPanelColumn(optionsPanel, 4, 0, 5);
                networkLower.Margin = new Thickness(0, 0, 0, 12);
            }, () =>
            {
                SetPanelColumn(qualityPanel, 0, 0, 1);
                SetPanelColumn(usagePanel, 2, 2, 1);
                SetPanelColumn(optionsPanel, 4, 4, 1);
                networkLower.Margin = new Thickness(0, 0, 0, 6);
            });
        // Below 980 px the title spans all four columns in row 0, before and after share row 1
        // with two columns each, and the button moves to row 2. The wide callback resets every
        // row, column and span it set.
        networkFooter.SizeChanged += (_, _) => ApplyCompactForWidth(ref networkCompactFooter, networkFooter,
            comparePanel, 980, () =>
            {
                Grid.SetColumn(comparePanel, 0); Grid.SetColumnSpan(comparePanel, 4);
                Grid.SetColumn(before, 0); Grid.SetColumnSpan(before, 2);
                Grid.SetRow(before, 1); Grid.SetColumn(after, 2);
                Grid.SetColumnSpan(after, 2); Grid.SetRow(after, 1);
                Grid.SetRow(networkRun, 2); Grid.SetColumn(networkRun, 0);
            }, () =>
            {
                Grid.SetColumn(comparePanel, 0); Grid.SetColumnSpan(comparePanel, 1); Grid.SetRow(comparePanel, 0);
                Grid.SetColumn(before, 1); Grid.SetColumnSpan(before, 1); Grid.SetRow(before, 0);
                Grid.SetColumn(after, 2); Grid.SetColumnSpan(after, 1); Grid.SetRow(after, 0);
                Grid.SetRow(networkRun, 0); Grid.SetColumn(networkRun, 3);
            });
        // This runs after the chart, statistics text and health rows for this build exist.
        RefreshNetwork();
    }

    /// <summary>
    /// "Network" re-renders the analyzer on its current tab (the Dashboard here); "Diagnostics"
    /// opens the DNS Optimizer tab.
    /// </summary>
    private void ShowPage(string name) => Navigate(name == "Diagnostics" ? "DNS Optimizer" : "Network Analyzer");

    /// <summary>
    /// "View details" on the status band: the band's items for the emulator state at click time.
    /// </summary>
    private void ExportNetworkSummaryAsync() => ShowGameLoopConnection(WindowsHost.EmulatorRunning);

    /// <summary>
    /// Switches a grid between its compact and wide layouts once per threshold crossing, like the
    /// route and DNS pages. A width of 0 comes before the first layout and is ignored. Compact mode
    /// gets one Auto row per column, enough for the rows the compact callbacks use; wide mode has
    /// no explicit rows, so every panel falls back to the single implicit row.
    /// </summary>
    private static void ApplyCompactForWidth(ref bool? state, Grid grid, FrameworkElement first, double threshold, Action compact, Action wide)
    {
        // Before the first layout the width is 0. Returning here leaves the state unchanged, so
        // the first real width still applies a layout.
        if (grid.ActualWidth == 0)
            return;
        bool isCompact = grid.ActualWidth < threshold;
        // Nothing happens while the width stays on one side of the threshold. With 1180, a resize
        // from 1200 to 1190 does no work, while 1190 to 1170 switches to compact.
        if (state == isCompact)
            return;
        state = isCompact;
        // Rows are cleared on every switch so wide mode has none and compact mode starts from a
        // fresh set.
        grid.RowDefinitions.Clear();
        if (isCompact)
            foreach (ColumnDefinition _ in grid.ColumnDefinitions)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        (isCompact ? compact : wide)();
    }

    /// <summary>
    /// Sets row, column and span together, in that argument order, so a panel never keeps a stale
    /// span from the other layout.
    /// </summary>
    private static void SetPanelColumn(UIElement panel, int row, int column, int span)
    {
        Grid.SetRow(panel, row);
        Grid.SetColumn(panel, column);
        Grid.SetColumnSpan(panel, span);
    }
}
