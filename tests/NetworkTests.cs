using System.IO;
using Xunit;

namespace GameloopFix.Tests;

/// <summary>
/// The network back end that runs without Windows: ping summaries, DNS packets, ranking and the
/// DnsConfig state. The only traffic is the DNS benchmark against 127.0.0.1; NetworkRoute and
/// NetworkToolRunner stop at MainWindow.ValidateEndpoint on Linux and are left to the Windows run.
/// </summary>
public class NetworkTests
{
    static readonly DnsProvider Cloudflare = DnsOptimizer.Providers[0];

    [Fact]
    public async Task SummarySeparatesLossAverageAndJitterAndProbeRefusesUrls()
    {
        // 5 sent, 4 replies; jitter only spans unbroken pairs 10→20 and 40→50.
        var s = NetworkDiagnostics.Summarize([10, 20, null, 40, 50]);
        Assert.Equal(new PingSummary(5, 4, 30, 10, 20), s);
        // No replies is 100 % no-reply, never zero latency.
        Assert.Equal(new PingSummary(2, 0, null, null, 100), NetworkDiagnostics.Summarize(new double?[2]));
        // The input is refused before any gateway or endpoint is pinged.
        await Assert.ThrowsAsync<ArgumentException>(() => NetworkDiagnostics.Probe("https://bad/;cmd", CancellationToken.None));
    }

    [Fact]
    public void QueryBuildsOneAQuestionWithIdnLabels()
    {
        var q = DnsOptimizer.Query("Bücher.example.", 0xBEEF);
        Assert.Equal(new byte[] { 0xBE, 0xEF, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, q[..12]);
        var name = "xn--bcher-kva";
        Assert.Equal(name.Length, q[12]);
        Assert.Equal(name, System.Text.Encoding.ASCII.GetString(q, 13, name.Length).ToLowerInvariant());
        Assert.Equal(new byte[] { 7, (byte)'e', (byte)'x', (byte)'a', (byte)'m', (byte)'p', (byte)'l', (byte)'e', 0, 0, 1, 0, 1 }, q[(13 + name.Length)..]);
        // Only a bare DNS name is queried: no IP address or URL.
        foreach (var bad in new[] { "1.1.1.1", "https://example.com" })
            Assert.Throws<ArgumentException>(() => DnsOptimizer.Query(bad, 1));
    }

    /// <summary>The query with QR set, one answer whose name points back at the question.</summary>
    static byte[] Reply(byte[] query, int type = 1, int rdLength = 4, byte rcode = 0)
    {
        var r = query.ToList();
        r[2] = 0x81; r[3] = (byte)(0x80 | rcode); r[7] = 1;
        r.AddRange(new byte[] { 0xC0, 12, 0, (byte)type, 0, 1, 0, 0, 0, 60, 0, (byte)rdLength });
        r.AddRange(new byte[rdLength]);
        return r.ToArray();
    }

    [Fact]
    public void ValidResponseNeedsAnEchoedAAnswer()
    {
        var q = DnsOptimizer.Query("example.com", 0x1234);
        Assert.True(DnsOptimizer.ValidResponse(Reply(q), q));
        Assert.False(DnsOptimizer.ValidResponse(Reply(q, type: 5, rdLength: 6), q));   // CNAME only
        Assert.False(DnsOptimizer.ValidResponse(Reply(q, rcode: 2), q));               // SERVFAIL
        Assert.False(DnsOptimizer.ValidResponse(Reply(q)[..^2], q));                   // cut short
        var otherId = Reply(q); otherId[1] ^= 1;
        Assert.False(DnsOptimizer.ValidResponse(otherId, q));
        var otherQuestion = Reply(q); otherQuestion[13] = (byte)'x';
        Assert.False(DnsOptimizer.ValidResponse(otherQuestion, q));
        var truncated = Reply(q); truncated[2] |= 0x02;
        Assert.False(DnsOptimizer.ValidResponse(truncated, q));
        var wildPointer = Reply(q); wildPointer[q.Length + 1] = 0xFF;
        Assert.False(DnsOptimizer.ValidResponse(wildPointer, q));
    }

    [Fact]
    public async Task BenchmarkQueriesTheResolverFourTimesCountingOnlyValidAnswers()
    {
        // A resolver on 127.0.0.1 (port 53 is fixed in QueryOnce, so the test runs as root) that
        // answers two queries with an A record and the rest with SERVFAIL.
        using var resolver = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 53));
        var answered = 0;
        _ = Task.Run(async () => { while (true) { var q = await resolver.ReceiveAsync(); await resolver.SendAsync(++answered <= 2 ? Reply(q.Buffer) : Reply(q.Buffer, rcode: 2), q.RemoteEndPoint); } });
        var result = await DnsOptimizer.Benchmark(Cloudflare with { Primary = "127.0.0.1" }, "example.com", CancellationToken.None);
        Assert.Equal((2, 4, 2), (result.Successes, result.Attempts, result.Samples!.Length));
        Assert.True(result.MinimumMs <= result.QueryMs && result.QueryMs <= result.MaximumMs);
        Assert.Contains("no valid A answer", result.Detail);
    }

    [Fact]
    public void RankPutsFullSuccessFirstThenSuccessesThenSpeed()
    {
        DnsBenchmark Row(string name, double? ms, int ok) => new(Cloudflare with { Name = name }, ms, null, ok, 4, "");
        var ranked = DnsOptimizer.Rank([Row("fast-partial", 5, 3), Row("slow-full", 40, 4), Row("none", null, 0), Row("fast-full", 12, 4), Row("slow-partial", 9, 2)]);
        Assert.Equal(new[] { "fast-full", "slow-full", "fast-partial", "slow-partial", "none" }, ranked.Select(r => r.Provider.Name));
    }

    [Fact]
    public void AdaptersShowNameAndDescriptionSkipLoopbackAndRefuseUnknownIds()
    {
        Assert.Equal("Ethernet · Intel(R) I211", new AdapterChoice("{0}", "Ethernet", "Intel(R) I211").ToString());
        Assert.DoesNotContain(DnsOptimizer.Adapters(), a => a.Name == "lo");
        var gone = Guid.NewGuid().ToString("B");
        Assert.Throws<IOException>(() => DnsOptimizer.RequireAdapter(gone));
        // Read checks the adapter before it opens the registry.
        Assert.Throws<IOException>(() => DnsOptimizer.Read(gone));
    }

    [Fact]
    public void AdapterPowerNormalizesCodesAndKeepsNames()
    {
        Assert.Equal(new[] { "Unsupported", "Disabled", "Enabled", "Inactive", "Enabled", "Unknown (7)" },
            new[] { "0", "1", "2", "3", "Enabled", "7" }.Select(AdapterPower.Normalize));
    }
}
