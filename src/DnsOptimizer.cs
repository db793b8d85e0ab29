/*
 * Measures public IPv4 DNS resolvers and applies a chosen pair to a single network adapter.
 * Adapters come from the live interface list and are re-checked by identity before every read or
 * write. The current setting is read from the adapter's Tcpip registry key and packed as a
 * "DnsConfig" JSON state. Writes go through a PowerShell script and are confirmed by reading the
 * state back. Benchmarks build raw DNS A queries, send them over UDP, check each reply's header
 * and answer records, and pair the timings with ICMP pings to the primary server.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace GameloopFix;

/// <summary>
/// A resolver pair: Primary and Secondary are IPv4 literals, and Primary is the one benchmarked and
/// pinged.
/// </summary>
public record DnsProvider(
    string Name,
    string Primary,
    string Secondary,
    string Category,
    string Detail,
    string Symbol,
    string Color)
{
    /// <summary>The provider list's combo shows the name, as the device model combo does.</summary>
    public override string ToString() => Name;
}
/// <summary>
/// Result for one provider: Successes counts valid answers out of Attempts, QueryMs is their
/// average, and Samples holds each timing in milliseconds.
/// </summary>
public record DnsBenchmark(
    DnsProvider Provider,
    double? QueryMs,
    double? PingMs,
    int Successes,
    int Attempts,
    string Detail,
    double? MinimumMs = null,
    double? MaximumMs = null,
    double[]? Samples = null);
/// <summary>An active IPv4 adapter; Id is NetworkInterface.Id (the interface GUID on Windows).</summary>
public record AdapterChoice(string Id, string Name, string Description)
{
    // The adapter combos show the record itself, so this is the text the user sees.
    public override string ToString() => $"{Name} · {Description}";
}
/// <summary>The "DnsConfig" state: Automatic is DHCP-assigned DNS with no servers.</summary>
public record DnsConfig(bool Automatic, string[] Servers);

/// <summary>Adapter-scoped DNS selection with UDP query and ping measurement.</summary>
public static class DnsOptimizer
{
    /// <summary>
    /// PowerShell prefix that binds $a to the adapter whose InterfaceGuid equals $d.Id, comparing
    /// both as GUIDs so case and brace style do not matter, and hidden adapters are included. It
    /// throws unless exactly one adapter matches, and it ends with "; " so a script can be appended
    /// directly.
    /// </summary>
    internal const string SelectAdapter =
        "$a=Get-NetAdapter -IncludeHidden | Where-Object { [guid]$_.InterfaceGuid -eq [guid]$d.Id }; " +
        "if(@($a).Count -ne 1){throw 'Adapter identity changed'}; ";
    /// <summary>
    /// The ten resolver pairs offered to the user; benchmarks test only the Primary address of
    /// each.
    /// </summary>
    public static readonly DnsProvider[] Providers =
    {
        new("Cloudflare", "1.1.1.1", "1.0.0.1", "Privacy", "Standard resolver · no content filtering", "☁", "#F48120"),
        new("Google Public DNS", "8.8.8.8", "8.8.4.4", "General", "Standard public resolver", "G", "#4285F4"),
        new("Quad9", "9.9.9.9", "149.112.112.112", "Privacy", "Malware blocking and DNSSEC", "9", "#AB57D3"),
        new("OpenDNS", "208.67.222.222", "208.67.220.220", "General", "Cisco OpenDNS public resolvers", "O", "#E77936"),
        new("AdGuard DNS", "94.140.14.14", "94.140.15.15", "Privacy", "Default public filtering for ads and trackers", "A", "#68C884"),
        new("CleanBrowsing", "185.228.168.9", "185.228.169.9", "Privacy", "Free Security Filter · malware and phishing", "▣", "#E9A45F"),
        new("Control D", "76.76.2.0", "76.76.10.0", "General", "Free unfiltered resolver · no account needed", "∞", "#B161D8"),
        new("Comodo Secure DNS", "8.26.56.26", "8.20.247.20", "Privacy", "Comodo public security resolver", "C", "#D54851"),
        new("Cloudflare Security", "1.1.1.2", "1.0.0.2", "Privacy", "Cloudflare Families malware blocking", "☁", "#F48120"),
        new("UncensoredDNS", "91.239.100.100", "89.233.43.71", "Privacy", "Anycast primary; Denmark unicast secondary", "U", "#3ABAC5")
    };

    /// <summary>
    /// Lists interfaces that are up, are neither loopback nor tunnel, and report IPv4 support.
    /// Supports() can throw for some interfaces, so those are treated as unsupported and dropped
    /// rather than failing the whole list.
    /// </summary>
    public static AdapterChoice[] Adapters() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is not NetworkInterfaceType.Loopback
                and not NetworkInterfaceType.Tunnel && n.OperationalStatus == OperationalStatus.Up)
            .Where(n => { try { return n.Supports(NetworkInterfaceComponent.IPv4); } catch { return false; } })
            .Select(n => new AdapterChoice(n.Id, n.Name, n.Description))
            .ToArray();
    /// <summary>
    /// Matches the id case-insensitively against the live adapter list, so an adapter that has gone
    /// down or been removed since it was picked is refused with an IOException.
    /// </summary>
    public static AdapterChoice RequireAdapter(string id) =>
        Adapters().SingleOrDefault(n => n.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ??
        throw new IOException("The selected adapter is no longer connected. Re-select it; no other adapter will be changed.");
    private static string Key(string id)
    {
        // The id must parse as a GUID; reformatting with "B" gives the braced form used as the
        // registry subkey name, whatever casing or brace style the caller passed.
        if (!Guid.TryParse(id, out var guid))
            throw new IOException("Invalid adapter identity.");
        return @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + guid.ToString("B");
    }
    public static ValueState Read(string id)
    {
        // Refuses adapters that are no longer up before touching the registry.
        _ = RequireAdapter(id);
        // The 64-bit view is opened explicitly so a 32-bit process still reads the real Tcpip key.
        using var parent = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = parent.OpenSubKey(Key(id)) ??
            throw new IOException("IPv4 adapter settings unavailable.");
        var raw = key.GetValue("NameServer");
        // A missing NameServer value is accepted as automatic; any non-string type, such as
        // multi-string, is refused rather than reinterpreted.
        if (raw != null && raw is not string)
            throw new IOException("Existing DNS value has an unsupported type; no configuration will be guessed.");
        var values = (raw as string ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var value in values)
            if (!IPAddress.TryParse(value, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
                throw new IOException("Existing IPv4 DNS settings have an unsupported format; original configuration was not guessed.");
        // No static servers means Automatic is true; this is the same shape Desired builds, so
        // states from the two can be compared.
        return new(true, "DnsConfig", JsonSerializer.Serialize(new DnsConfig(values.Length == 0, values)));
    }
    /// <summary>
    /// Target state for a provider: static, with Primary first and Secondary second.
    /// </summary>
    public static ValueState Desired(DnsProvider provider) =>
        new(true, "DnsConfig", JsonSerializer.Serialize(
            new DnsConfig(false, new[] { provider.Primary, provider.Secondary })));
    public static void Write(string id, ValueState value)
    {
        // Checked before anything else, so a non-admin call changes nothing.
        if (!WindowsHost.Admin) throw new UnauthorizedAccessException("Changing adapter DNS requires administrator access.");
        var adapter = RequireAdapter(id);
        // The state must be a well-formed DnsConfig: at most eight IPv4 servers, with Automatic
        // true exactly when the list is empty.
        if (value.Kind != "DnsConfig") throw new IOException("Invalid DNS backup.");
        var dns = JsonSerializer.Deserialize<DnsConfig>(value.Data) ?? throw new IOException("Invalid DNS state.");
        if (dns.Servers.Length > 8 || (!dns.Automatic && dns.Servers.Length == 0) ||
            (dns.Automatic && dns.Servers.Length != 0) ||
            dns.Servers.Any(s => !IPAddress.TryParse(s, out var a) || a.AddressFamily != AddressFamily.InterNetwork))
            throw new IOException("Unsupported IPv4 DNS state.");
        // The anonymous object supplies the Id, Automatic and Servers fields that the script reads
        // through $d. Automatic resets the adapter to DHCP-assigned servers; otherwise the static
        // list is set. -ErrorAction Stop makes a failed set end the script instead of continuing.
        PowerShellBridge.Run(SelectAdapter +
            "$v=Get-DnsClientServerAddress -InterfaceIndex $a.ifIndex -AddressFamily IPv4; " +
            "if($d.Automatic){$v | Set-DnsClientServerAddress -ResetServerAddresses -ErrorAction Stop}" +
            "else{$v | Set-DnsClientServerAddress -ServerAddresses @($d.Servers) -ErrorAction Stop}",
            new { Id = adapter.Id, dns.Automatic, dns.Servers });
        // Reads the registry again and compares the result with the requested state, so a write
        // that was silently not applied surfaces as an error.
        if (Read(id) != value) throw new IOException("DNS settings did not read back as requested. Original backup retained.");
    }
    internal static byte[] Query(string domain, ushort id)
    {
        // A trailing root dot is dropped. CheckHostName then rejects IP literals, URLs and ports,
        // and 253 characters is the DNS name length limit.
        domain = domain.Trim().TrimEnd('.');
        if (Uri.CheckHostName(domain) != UriHostNameType.Dns || domain.Length > 253)
            throw new ArgumentException("Enter a DNS hostname, without a URL, port or IP address.");
        using var stream = new MemoryStream();
        // 12-byte DNS header: the 16-bit id in big-endian order, flags 0x0100 (recursion desired),
        // one question, and zero answer, authority and additional records.
        stream.Write(new byte[] { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
        foreach (var label in domain.Split('.'))
        {
            // Each label is IDN-mapped to its ASCII form and written as a length byte followed by
            // its bytes. "example.com" becomes 7 "example" 3 "com".
            var ascii = Encoding.ASCII.GetBytes(new IdnMapping().GetAscii(label));
            if (ascii.Length is < 1 or > 63) throw new ArgumentException("Invalid DNS label.");
            stream.WriteByte((byte)ascii.Length);
            stream.Write(ascii);
        }
        // Root label terminator, then QTYPE 1 (A) and QCLASS 1 (IN).
        stream.Write(new byte[] { 0, 0, 1, 0, 1 });
        return stream.ToArray();
    }
    internal static bool ValidResponse(byte[] response, byte[] query)
    {
        // Rejects the reply unless the id matches and the QR bit is set. It must also have TC
        // clear, RCODE 0 and exactly one question, which must be a byte-for-byte echo of the
        // query's question. At least one answer record is required.
        if (response.Length < query.Length ||
            response[0] != query[0] || response[1] != query[1] ||
            (response[2] & 0x80) == 0 ||
            (response[2] & 0x02) != 0 || (response[3] & 0x0f) != 0 ||
            response[4] != 0 || response[5] != 1 ||
            (response[6] == 0 && response[7] == 0) ||
            !response.AsSpan(12, query.Length - 12).SequenceEqual(query.AsSpan(12)))
            return false;

        // Because the question was checked to match the query, the answer records start exactly at
        // query.Length.
        var q = query.Length;
        var answers = (response[6] << 8) | response[7];
        // Answer counts above 128 are refused before the loop so a forged count cannot drive a
        // long walk.
        if (answers > 128) return false;
        var sawA = false;
        for (var i = 0; i < answers; i++)
        {
            var labelSteps = 0;
            while (true)
            {
                // Walks the owner name one label at a time; more than 128 steps fails the parse.
                if (q >= response.Length || ++labelSteps > 128) return false;
                var length = response[q++];
                if (length == 0) break;
                // A byte with the top two bits set starts a two-byte compression pointer, which
                // ends the name. The pointer is only checked to lie inside the buffer and is never
                // followed.
                if ((length & 0xc0) == 0xc0)
                {
                    if (q >= response.Length) return false;
                    var pointer = ((length & 0x3f) << 8) | response[q++];
                    if (pointer >= response.Length) return false;
                    break;
                }
                if (length > 63 || q + length > response.Length) return false;
                q += length;
            }
            // Each record then has 10 fixed bytes: type (2), class (2), TTL (4) and RDLENGTH (2).
            // The TTL is skipped.
            if (q + 10 > response.Length) return false;
            var type = (response[q] << 8) | response[q + 1];
            var dnsClass = (response[q + 2] << 8) | response[q + 3];
            var rdLength = (response[q + 8] << 8) | response[q + 9];
            q += 10;
            if (q + rdLength > response.Length) return false;
            // Only an IN-class A record with a 4-byte address counts. Authority and additional
            // sections are never parsed.
            if (type == 1 && dnsClass == 1 && rdLength == 4) sawA = true;
            q += rdLength;
        }
        return sawA;
    }
    public static async Task<double> QueryOnce(string server, string domain, CancellationToken cancel)
    {
        // Random 16-bit transaction id drawn from the cryptographic generator; ValidResponse
        // requires the reply to echo it.
        var id = (ushort)RandomNumberGenerator.GetInt32(0, 65536);
        var query = Query(domain, id);
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        // Connecting the socket fixes the remote end, so receives only accept datagrams from that
        // server's port 53.
        udp.Connect(IPAddress.Parse(server), 53);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // A 2 s timeout linked to the caller's token; expiry surfaces as
        // OperationCanceledException, which Benchmark tells apart from user cancellation.
        timeout.CancelAfter(2000);
        // Only the send and receive are timed, not socket setup or query building.
        var watch = Stopwatch.StartNew();
        await udp.SendAsync(query, timeout.Token);
        var response = await udp.ReceiveAsync(timeout.Token);
        watch.Stop();
        if (!ValidResponse(response.Buffer, query))
            throw new IOException("DNS server returned no valid A answer (or a truncated/error response).");
        return watch.Elapsed.TotalMilliseconds;
    }

    public static async Task<DnsBenchmark> Benchmark(DnsProvider provider, string domain, CancellationToken cancel)
    {
        // Builds a throwaway query only to validate the hostname, so bad input throws
        // ArgumentException before any network traffic.
        Query(domain, 0);
        var times = new List<double>();
        var pingTimes = new List<double>();
        var errors = new List<string>();
        for (var i = 0; i < 4; i++)
        {
            cancel.ThrowIfCancellationRequested();
            // One of four rounds, each a DNS query followed by a ping. A timeout or socket or
            // parse error is recorded as a message and the loop continues. Cancellation by the
            // caller propagates.
            try { times.Add(await QueryOnce(provider.Primary, domain, cancel)); }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { errors.Add("DNS timeout"); }
            catch (Exception ex) when (ex is SocketException or IOException) { errors.Add(ex.Message); }
            using (var ping = new Ping())
            {
                try
                {
                    // Empty-payload ping with a 1 s timeout; a non-success status or PingException
                    // simply leaves no ping sample.
                    var reply = await ping.SendPingAsync(provider.Primary, TimeSpan.FromMilliseconds(1000), Array.Empty<byte>(), null, cancel);
                    if (reply.Status == IPStatus.Success) pingTimes.Add(reply.RoundtripTime);
                }
                catch (PingException) { }
                // 100 ms pause between rounds, cancellable by the caller.
                await Task.Delay(100, cancel);
            }
        }
        // With all four answers valid, Detail is a fixed summary; otherwise it joins the distinct
        // error messages. For example, two timeouts give "DNS timeout" once.
        return new(provider,
            times.Count > 0 ? times.Average() : null,
            pingTimes.Count > 0 ? pingTimes.Average() : null,
            times.Count, 4, times.Count == 4
                ? "4/4 valid DNS answers · repeated primary-server queries"
                : string.Join("; ", errors.Distinct()),
            times.Count > 0 ? times.Min() : null,
            times.Count > 0 ? times.Max() : null,
            times.ToArray());
    }

    /// <summary>
    /// Providers with every attempt valid come first, then more successes, then lower average. For
    /// example, 4/4 at 30 ms ranks above 4/4 at 40 ms, which ranks above 3/4 at 10 ms. A null
    /// average sorts last within its group.
    /// </summary>
    public static DnsBenchmark[] Rank(IEnumerable<DnsBenchmark> rows) =>
        rows.OrderByDescending(r => r.Successes == r.Attempts)
            .ThenByDescending(r => r.Successes)
            .ThenBy(r => r.QueryMs ?? double.MaxValue)
            .ToArray();
}
