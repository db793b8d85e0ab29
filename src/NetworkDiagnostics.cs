/*
 * Sends eight ICMP echoes each to the local IPv4 gateway and to a user-entered host, then builds a
 * text report of replies, no-reply percentage, mean round-trip time and jitter for each. Probe
 * checks the endpoint, looks up the gateway, records one nullable slot per echo and passes each
 * host's array to Summarize, which shares no state with it.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace GameloopFix;

// Pure summary of echo replies. Nulls are echo failures, not zero-latency replies.
// Jitter is the mean of the absolute differences between consecutive RTTs.
public static class NetworkDiagnostics
{
    public static PingSummary Summarize(double?[] values)
    {
        double[] replies = values.Where(v => v.HasValue).Select(v => v.Value).ToArray();
        // Only adjacent pairs where both replied give a delta, so [10, null, 14, 20] yields just
        // one delta of 6, and jitter is 6.
        double[] deltas = values.Zip(values.Skip(1), (a, b) => a.HasValue && b.HasValue ? Math.Abs(a.Value - b.Value) : (double?)null)
            .Where(v => v.HasValue).Select(v => v!.Value).ToArray();
        // Loss counts every slot, so 6 replies out of 8 gives 25.0%. An empty array gives 0% loss
        // with null average and jitter.
        return new(values.Length, replies.Length, replies.Length == 0 ? null : replies.Average(),
            deltas.Length == 0 ? null : deltas.Average(), values.Length == 0 ? 0 : 100.0 * (values.Length - replies.Length) / values.Length);
    }

    public static async Task<string> Probe(string endpoint, CancellationToken cancel)
    {
        endpoint = endpoint.Trim();
        // Rejects input that CheckHostName cannot classify as an IP address or hostname, such as a
        // URL or host:port text.
        if (endpoint.Length > 253 || Uri.CheckHostName(endpoint) == UriHostNameType.Unknown)
            throw new ArgumentException("Enter an IP address or a hostname, without a URL or port.");
        string? gateway = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().GatewayAddresses).Select(g => g.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any))?.ToString();
        var report = new System.Text.StringBuilder(
            "NETWORK DIAGNOSTIC · " + DateTime.Now.ToString("g") + "\nICMP probe only. This is not PUBG server latency or a hit-registration benchmark. Hosts can block/deprioritize ICMP.\n");
        // Distinct probes a host only once when the endpoint equals the gateway, and that host is
        // then labelled as the local gateway.
        foreach (string? host in new[] { gateway, endpoint }.Where(h => h != null).Distinct())
        {
            const int sent = 8; double?[] values = new double?[sent]; using var ping = new Ping();
            for (int i = 0; i < sent; i++)
            {
                cancel.ThrowIfCancellationRequested();
                // Each echo waits up to 1200 ms. A failed status or a PingException leaves the
                // slot null, so it counts as a no-reply, while cancellation still ends the whole
                // probe.
                try { var reply = await ping.SendPingAsync(host!, 1200); if (reply.Status == IPStatus.Success) values[i] = reply.RoundtripTime; } catch (PingException) { }
                await Task.Delay(150, cancel);
            }
            var s = Summarize(values);
            report.AppendLine($"\n{(host == gateway ? "Local gateway" : "Selected endpoint")}: {host}" +
                $"\nReplies {s.Replies}/{s.Sent} · No-reply {s.LossPercent:F1}%" +
                $"\nAverage {s.AverageMs?.ToString("F1") ?? "Unavailable"} ms · jitter {s.JitterMs?.ToString("F1") ?? "Unavailable"} ms");
        }
        report.AppendLine("\nFor unstable readings: use Ethernet where possible, pause downloads, choose PUBG's nearest region, and compare before/after during similar traffic. Stable ICMP cannot guarantee bullet registration; game servers, Wi-Fi congestion, frame timing and routing can all matter. No network settings were changed.");
        return report.ToString();
    }
}
public record NetworkPoint(DateTime Time, string Target, double? Ms, string Status);
