/*
 * Runs one of three reachability tests ("Ping", "TCP Ping" or "MTR") against a host's first IPv4
 * address and returns a short summary plus a detailed text log. Ping and TCP Ping make a single
 * pass of count probes. MTR repeats the pass with TTL 1, 2, … up to 20 and stops after the first
 * hop that returns a Success reply. Each probe yields milliseconds or null, and
 * NetworkDiagnostics.Summarize turns those into per-hop and overall figures. Cancellation is
 * checked before every probe and during the 100 ms gap between probes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace GameloopFix;

public static class NetworkToolRunner
{
    public static async Task<NetworkToolResult> Run(string mode, string host, int count, int port, CancellationToken cancel)
    {
        host = MainWindow.ValidateEndpoint(host);
        if (mode != "Ping" && mode != "TCP Ping" && mode != "MTR") throw new ArgumentException("Unsupported test.");
        // The port is range-checked in every mode, even though only TCP Ping uses it.
        if (count < 1 || count > 16 || port < 1 || port > 65535) throw new ArgumentOutOfRangeException();
        // Only the first IPv4 address is probed, so a host that resolves only to IPv6 fails here.
        IPAddress address = (await Dns.GetHostAddressesAsync(host, cancel))
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? throw new InvalidOperationException("No IPv4 address resolved.");
        var text = new StringBuilder($"{mode}: {host} ({address})\n");
        var all = new List<double?>();
        int maxHops = mode == "MTR" ? 20 : 1;
        for (int ttl = 1; ttl <= maxHops; ttl++)
        {
            var hop = new List<double?>();
            // The label keeps the last probe's outcome, and in MTR it becomes the label on the
            // hop's line.
            string label = "No responding hop";
            bool reached = false;
            for (int i = 0; i < count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                double? ms = null;
                if (mode == "TCP Ping")
                {
                    using var tcp = new TcpClient(AddressFamily.InterNetwork);
                    // A linked source lets the 1200 ms connect timeout be told apart from caller
                    // cancellation; the when filter lets a real cancel propagate.
                    using var op = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    op.CancelAfter(1200);
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        await tcp.ConnectAsync(address, port, op.Token);
                        ms = sw.Elapsed.TotalMilliseconds;
                        label = "Connected";
                    }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { label = "Connect timeout"; }
                    catch (SocketException e) { label = e.SocketErrorCode.ToString(); }
                }
                else
                {
                    using var ping = new Ping();
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        // In MTR the TTL equals the hop number, so the router at that distance
                        // answers TtlExpired with its own address; the other mode uses TTL 128.
                        var reply = await ping.SendPingAsync(address, TimeSpan.FromMilliseconds(1200), new byte[32], new PingOptions(mode == "MTR" ? ttl : 128, false), cancel);
                        label = reply.Address?.ToString() ?? reply.Status.ToString();
                        // A TtlExpired reply is timed with the local stopwatch, so that figure
                        // also includes send overhead.
                        if (reply.Status == IPStatus.Success || (mode == "MTR" && reply.Status == IPStatus.TtlExpired)) ms = reply.Status == IPStatus.Success ? reply.RoundtripTime : sw.Elapsed.TotalMilliseconds;
                        // Only a Success reply marks the destination as reached, which ends MTR
                        // after this hop.
                        if (reply.Status == IPStatus.Success) reached = true;
                    }
                    catch (PingException e) { label = e.InnerException?.Message ?? e.Message; }
                }
                hop.Add(ms);
                if (mode != "MTR") text.AppendLine($"{i + 1}: {(ms.HasValue ? $"{ms:F1} ms" : "No reply / failed")} · {label}");
                await Task.Delay(100, cancel);
            }
            all.AddRange(hop);
            var hs = NetworkDiagnostics.Summarize(hop.ToArray());
            if (mode == "MTR") text.AppendLine($"Hop {ttl,2} · {label} · {hs.Replies}/{hs.Sent} replies · avg {hs.AverageMs?.ToString("F1") ?? "—"} ms · no reply {hs.LossPercent:F0}%");
            if (reached && mode == "MTR") break;
        }
        var s = NetworkDiagnostics.Summarize(all.ToArray());
        // Failed probes are left out here; when nothing replied, the lowest and highest values
        // show as a dash.
        double[] values = all.Where(v => v.HasValue).Select(v => v!.Value).ToArray();
        string summary = mode == "MTR" ? "Hop probing complete · see per-hop results" :
            $"Replies {s.Replies}/{s.Sent}\nNo reply / failure {s.LossPercent:F1}%\nAverage {s.AverageMs?.ToString("F1") ?? "—"} ms\nLowest {(values.Length == 0 ? "—" : values.Min().ToString("F1"))} ms\nHighest {(values.Length == 0 ? "—" : values.Max().ToString("F1"))} ms";
        text.AppendLine("\nICMP filtering is possible. TCP results measure successful connects. No network settings changed.");
        return new NetworkToolResult(summary, text.ToString());
    }
}
