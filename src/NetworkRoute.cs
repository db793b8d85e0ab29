/*
 * Traces the route to a host's first IPv4 address by sending echoes with TTL 1 through 20 and
 * recording one RouteHop per TTL. The loop stops at the first reply from the destination, so at
 * most 20 hops are returned.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace GameloopFix;

public record RouteHop(int Number, string Address, double? Milliseconds, string Status, bool Destination);

public static class NetworkRoute
{
    public static async Task<RouteHop[]> Trace(string host, CancellationToken cancellation)
    {
        host = MainWindow.ValidateEndpoint(host);
        IPAddress[] resolved = await Dns.GetHostAddressesAsync(host, cancellation);
        IPAddress address = resolved.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            ?? throw new InvalidOperationException("The destination has no IPv4 address.");
        var hops = new List<RouteHop>();
        for (int ttl = 1; ttl <= 20; ttl++)
        {
            cancellation.ThrowIfCancellationRequested();
            using var ping = new Ping();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var response = await ping.SendPingAsync(address, TimeSpan.FromMilliseconds(1200), new byte[32],
                    new PingOptions(ttl, false), cancellation);
                // TtlExpired means an intermediate router answered. Any other status is recorded
                // as No Response with no time.
                bool replied = response.Status == IPStatus.Success || response.Status == IPStatus.TtlExpired;
                bool destination = response.Status == IPStatus.Success;
                hops.Add(new(ttl, replied ? response.Address?.ToString() ?? "Unknown Hop" : "No Response",
                    replied ? (destination ? response.RoundtripTime : watch.Elapsed.TotalMilliseconds) : null,
                    response.Status.ToString(), destination));
                if (destination) break;
            }
            catch (PingException ex) { hops.Add(new(ttl, "No Response", null, ex.InnerException?.Message ?? ex.Message, false)); }
        }
        return hops.ToArray();
    }
}
public record NetworkToolResult(string Status, string Output);
