/*
 * Runs live checks against the real machine and writes PASS, SKIP, FAIL and INFO lines to
 * results.txt in a new timestamped folder, returning 1 when any FAIL line was recorded. The
 * hardware scan and the DNS benchmark run on every call; the changing checks run only when mutate
 * is true and the process is elevated. Most changing checks go through ApplyReadRestore, which
 * reads the original, applies through a Journal kept in its own numbered file, checks the
 * readback, undoes the entries and confirms the original is back. The last check reopens every
 * journal file to confirm nothing is left outstanding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GameloopFix;

/// <summary>Guarded empirical checks. Mutating checks require administrator access.</summary>
public static class FeatureLiveProbe
{
    /// <summary>
    /// Returns 0 when no FAIL line was recorded, otherwise 1; it also returns 1 at once when mutate
    /// is requested without administrator access.
    /// </summary>
    public static int Run(bool mutate)
    {
        // The folder name has one-second resolution, so two runs in the same second share one
        // folder; CreateDirectory does not fail when the folder already exists.
        var dir = Path.Combine(AppContext.BaseDirectory, "feature-live-results", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(dir);
        // Overwritten on every run so it always holds the path of the newest result folder.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "feature-live-latest.txt"), dir);
        var lines = new List<string>();
        using var host = new WindowsHost();
        // Numbers the journal files so that each journal gets its own file, which the final check
        // finds through the journal-*.json pattern.
        int seq = 0;
        // Rewrites the whole results file each time, so the file always matches the full list
        // gathered so far.
        void Save() => File.WriteAllLines(Path.Combine(dir, "results.txt"), lines);
        // NotSupportedException is recorded as SKIP with only its message, and any other exception
        // as FAIL with the full exception text. Saving after each check keeps earlier results on
        // disk if a later check stops the process.
        void Check(string name, Action work)
        {
            try { work(); lines.Add("PASS " + name); }
            catch (NotSupportedException e) { lines.Add("SKIP " + name + ": " + e.Message); }
            catch (Exception e) { lines.Add("FAIL " + name + ": " + e); }
            Save();
        }
        void ApplyReadRestore(Change change)
        {
            // The original is read before the journal exists, so the final comparison does not
            // depend on what the journal recorded.
            var original = host.Read(change);
            var journal = new Journal(Path.Combine(dir, $"journal-{seq++}.json"), host);
            try
            {
                var changed = journal.Apply(change);
                // Require throws IOException, which Check records as FAIL, but the finally block
                // still undoes the change first.
                Require(host.Read(change) == change.After, "Requested value not read back");
                // Apply returning false means the value was already set; the check still passes,
                // and the line only notes it.
                if (!changed) lines.Add("INFO Already set: " + change.Module + " / " + change.Name);
            }
            finally
            {
                // Undoes entries newest first from a reversed copy, so later changes are rolled
                // back before the earlier ones they were layered on.
                foreach (var done in journal.Entries.AsEnumerable().Reverse().ToArray()) journal.Restore(done);
            }
            Require(host.Read(change) == original, "Exact original did not restore");
        }

        Check("Real hardware scan exposes RAM modules, CPU and displays", () =>
        {
            // Blocks on the async scan because Check takes a synchronous action.
            var sections = RigScanner.Scan(CancellationToken.None).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(dir, "hardware.json"), JsonSerializer.Serialize(sections, new JsonSerializerOptions { WriteIndented = true }));
            // Each source is judged by text inside its section lines, so a section that is present
            // but has no matching line still fails.
            Require(sections.Any(s => s.Name == "CPU" && s.Lines.Any(l => l.Contains("Physical cores:"))), "CPU source unavailable");
            Require(sections.Any(s => s.Name == "Memory modules" && s.Lines.Any(l => l.Contains("GB"))), "RAM source unavailable");
            Require(sections.Any(s => s.Name == "Attached displays" && s.Lines.Any(l => l.Contains("×"))), "Display source unavailable");
        });
        Check("Public DNS measurements use valid query responses and preserve adapter configuration", () =>
        {
            var originalAdapters = DnsOptimizer.Adapters().ToDictionary(a => a.Id, a => DnsOptimizer.Read(a.Id));
            // Benchmarks every provider at the same time against example.com and waits for all of
            // them.
            var results = Task.WhenAll(DnsOptimizer.Providers.Select(p => DnsOptimizer.Benchmark(p, "example.com", CancellationToken.None))).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(dir, "dns-benchmark.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
            // A null timing prints as Unavailable instead of a number.
            foreach (var result in results)
                lines.Add($"INFO {result.Provider.Name}: DNS {(result.QueryMs is double q ? q.ToString("F2") : "Unavailable")} ms; ping {(result.PingMs is double p ? p.ToString("F2") : "Unavailable")} ms; valid answers {result.Successes}/{result.Attempts}");
            // One provider with at least one valid answer is enough to pass.
            Require(results.Any(r => r.Successes > 0), "No valid public DNS answers received; live network environment may block UDP 53");
            Require(originalAdapters.All(a => DnsOptimizer.Read(a.Key) == a.Value), "Read-only benchmark changed adapter settings");
        });
        // The read-only results are already in lines and are saved together with this failure
        // before returning.
        if (mutate && !WindowsHost.Admin)
        {
            lines.Add("FAIL Mutating live checks require administrator access. No privileged changes attempted.");
            Save();
            return 1;
        }
        if (mutate) Check("Keyboard repeat changes both runtime values and restores exactly", () =>
        {
            var journalResult = SystemTweaks.ReadKeyboard();
            var original = JsonSerializer.Deserialize<KeyboardRepeat>(journalResult.Data)!;
            // Each value is flipped so it always differs from the original: delay 0 becomes 1 and
            // any other delay becomes 0, and speed 31 becomes 30 and any other speed becomes 31.
            // For example, delay 2 and speed 31 become delay 0 and speed 30.
            ApplyReadRestore(new Change { Module = "keyboard", Kind = "keyboard", Target = "user", Name = "repeat", After = new(true, "KeyboardRepeat", JsonSerializer.Serialize(new KeyboardRepeat(original.Delay == 0 ? 1u : 0u, original.Speed == 31 ? 30u : 31u))) });
        });
        if (mutate)
        {
            foreach (var id in new[] { "game-mode", "visual", "power" })
                Check(id + " optimizer switch applies, reads back and restores", () =>
                {
                    var engine = new Engine();
                    // Plans each optimizer with default Settings and round-trips every planned
                    // change separately.
                    foreach (var change in engine.Plan(id, new Settings())) ApplyReadRestore(change);
                });
            Check("Background recording preferences change and restore", () =>
            {
                foreach (var change in SystemTweaks.Plan("recording")) ApplyReadRestore(change);
            });
            Check("Current power-plan core-parking indices change and restore", () =>
            {
                var active = WindowsHost.Power();
                var original = JsonSerializer.Deserialize<CoreParking>(SystemTweaks.ReadParking(active).Data)!;
                // AC and DC are each set to 100, or to 99 when they are already 100, so the new
                // value always differs.
                ApplyReadRestore(new Change { Module = "unpark", Kind = "core-parking", Target = active, Name = "minimum unparked cores", After = new(true, "CoreParking", JsonSerializer.Serialize(new CoreParking(original.Ac == 100 ? 99u : 100u, original.Dc == 100 ? 99u : 100u))) });
            });
            Check("NTFS policy changes and original value restores", () =>
            {
                var original = JsonSerializer.Deserialize<int>(SystemTweaks.ReadNtfs().Data);
                // 1 becomes 0 and any other value becomes 1.
                ApplyReadRestore(new Change { Module = "ntfs-access", Kind = "ntfs-policy", Target = "system", Name = "last-access", After = WindowsHost.Dword(original == 1 ? 0 : 1) });
            });
            foreach (var id in new[] { "sysmain", "indexing", "gpu-preference" })
                Check(id + " supported changes/readback/original restore", () =>
                {
                    foreach (var change in SystemTweaks.Plan(id)) ApplyReadRestore(change);
                });
            Check("Selected adapter DNS applies repeatedly then restores original mode/addresses", () =>
            {
                // Picks the first adapter whose interface has a gateway; if there is none, First
                // throws and Check records FAIL.
                var adapter = DnsOptimizer.Adapters().First(a => NetworkInterface.GetAllNetworkInterfaces().First(n => n.Id == a.Id).GetIPProperties().GatewayAddresses.Count > 0);
                var original = DnsOptimizer.Read(adapter.Id);
                var journal = new Journal(Path.Combine(dir, $"journal-{seq++}.json"), host);
                try
                {
                    // Three different providers are applied one after another in the same journal,
                    // and each is checked right after it is applied.
                    foreach (var provider in new[] { DnsOptimizer.Providers[1], DnsOptimizer.Providers[0], DnsOptimizer.Providers[2] })
                    {
                        journal.Apply(new Change { Module = "dns", Kind = "dns", Target = adapter.Id, Name = "IPv4 name resolution", After = DnsOptimizer.Desired(provider) });
                        Require(DnsOptimizer.Read(adapter.Id) == DnsOptimizer.Desired(provider), "DNS repeated change failed");
                    }
                }
                finally { foreach (var done in journal.Entries.AsEnumerable().Reverse().ToArray()) journal.Restore(done); }
                // Compared with the value read before the journal was created, not with any value
                // recorded in the journal.
                Require(DnsOptimizer.Read(adapter.Id) == original, "DNS original restore failed");
            });
            Check("Owned helper priority uses first original across repeated changes", () =>
            {
                // A child PowerShell that sleeps for 30 seconds gives the check its own process to
                // change; a null result from Start becomes an IOException.
                using var helper = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command Start-Sleep -Seconds 30") { UseShellExecute = false, CreateNoWindow = true }) ?? throw new IOException("Owned helper failed");
                var journal = new Journal(Path.Combine(dir, $"journal-{seq++}.json"), host);
                var change = new Change { Module = "game-session", Kind = "priority", Target = WindowsHost.IdentityOf(helper), Name = "owned test helper", After = WindowsHost.Text("AboveNormal") };
                // Read before either change so it can be compared after both have been undone.
                var original = host.Read(change);
                try
                {
                    journal.Apply(change);
                    journal.Apply(new Change { Module = change.Module, Kind = change.Kind, Target = change.Target, Name = change.Name, After = WindowsHost.Text("High") });
                    Require(host.Read(change) == WindowsHost.Text("High"), "Priority did not change");
                    // Undoes entries here inside the try, so the helper is still running for the
                    // restore and readback; the finally block then kills it.
                    foreach (var done in journal.Entries.ToArray()) journal.Restore(done);
                    Require(host.Read(change) == original, "Priority did not restore");
                }
                finally { if (!helper.HasExited) { helper.Kill(); helper.WaitForExit(5000); } }
            });
            Check("Supported selected-adapter sleep policy round trip", () =>
            {
                var adapter = DnsOptimizer.Adapters().First(a => NetworkInterface.GetAllNetworkInterfaces().First(n => n.Id == a.Id).GetIPProperties().GatewayAddresses.Count > 0);
                var original = JsonSerializer.Deserialize<AdapterPowerState>(AdapterPower.Read(adapter.Id).Data)!;
                // Opposite flips only Enabled and Disabled; when neither setting has one of those
                // values, desired equals original.
                var desired = new AdapterPowerState(Opposite(original.SelectiveSuspend), Opposite(original.DeviceSleepOnDisconnect));
                // Recorded as SKIP, because Check treats NotSupportedException separately from
                // FAIL.
                if (desired == original) throw new NotSupportedException("This adapter exposes no Enabled/Disabled sleep control; nothing changed.");
                ApplyReadRestore(new Change { Module = "network-power", Kind = "adapter-power", Target = adapter.Id, Name = "supported sleep policies", After = new(true, "AdapterPower", JsonSerializer.Serialize(desired)) });
                lines.Add("INFO Policy readback/restore verified with NoRestart. Driver activation after restart is a separate check.");
            });
            Check("All mutating feature test journals are fully restored", () =>
            {
                // Loads each journal file in this run's folder again, so an entry that was applied
                // but never undone shows up here.
                foreach (var file in Directory.GetFiles(dir, "journal-*.json"))
                {
                    var journal = new Journal(file, host);
                    Require(journal.Entries.All(e => e.Status == "restored"), "Outstanding recovery in " + file);
                }
            });
        }
        else lines.Add("INFO Privileged live apply/restore checks were not requested in this read-only run.");
        Save();
        return lines.Any(l => l.StartsWith("FAIL ")) ? 1 : 0;
    }

    /// <summary>
    /// Throws IOException rather than NotSupportedException, so a failed requirement is always
    /// recorded as FAIL, never SKIP.
    /// </summary>
    internal static void Require(bool value, string message)
    {
        if (!value) throw new IOException(message);
    }

    /// <summary>
    /// Enabled becomes Disabled and Disabled becomes Enabled; any other value, such as an empty
    /// string, comes back unchanged.
    /// </summary>
    internal static string Opposite(string value) => value == "Enabled" ? "Disabled" : value == "Disabled" ? "Enabled" : value;
}
