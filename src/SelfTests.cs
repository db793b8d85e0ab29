/*
 * Runs the application's built-in self-test suite and returns an exit code: 1 if any recorded line
 * starts with FAIL, otherwise 0. Each check is a lambda passed to the local Test helper, which
 * turns any exception into a FAIL line so later checks still run. All checks share one fresh
 * temporary directory, and Fresh gives each journal its own numbered JSON file. Journal rules are
 * checked against the in-memory FakeHost and, in some checks, the real registry, files and
 * processes. Checks that need an installed or running GameLoop return early without it. Two
 * further suites are appended before the report is written to test-results.txt beside the
 * executable.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace GameloopFix;

/// <summary>
/// All run state lives in locals of Run. The static FileVault.TestDirectory and
/// PriorityAccess.TestPath are the exceptions: they are redirected into the temporary directory
/// while the checks that need them run.
/// </summary>
public static class SelfTests
{
    public static int Run()
    {
        // Collects one line per check in execution order. Lines are prefixed PASS, FAIL or INFO,
        // and only FAIL lines affect the exit code.
        var results = new List<string>();
        // A GUID in "N" format (32 hex digits, no dashes) makes the directory unique per run, so
        // files left by earlier runs cannot satisfy or break these checks.
        string dir = Path.Combine(Path.GetTempPath(), "GameloopFix-Tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Points file captures into the temporary directory until it is cleared again before the
        // thermal checks. The capture and tamper checks depend on this, because they write blobs
        // under TestDirectory directly.
        FileVault.TestDirectory = Path.Combine(dir, "vault");
        int i = 0;
        // Each call consumes the next counter value, so successive journals get 0.json, 1.json and
        // so on and never read each other's entries. Checks that need to reopen the same journal
        // build their paths themselves.
        Journal Fresh(IChangeHost h) => new(Path.Combine(dir, (i++) + ".json"), h);
        // Isolates each check. An exception, including a failed Assert, is caught and recorded
        // with its full text, so one failure never stops the remaining checks.
        void Test(string name, Action body)
        {
            try { body(); results.Add("PASS " + name); }
            catch (Exception ex) { results.Add("FAIL " + name + ": " + ex); }
        }
        // Only a present reading is range-checked. A null reading is accepted and reported as
        // INFO, because the check exists to catch out-of-range values, not to require the counter.
        Test("Native Windows CPU utility remains within displayed percentage range", () =>
        {
            using var cpu = new PdhCpuUtility();
            // Waits before the first Read so the utility has an interval to measure. The check
            // then accepts either a value within 0 to 100 or no value.
            Thread.Sleep(600);
            double? value = cpu.Read();
            if (value.HasValue)
                Assert(double.IsFinite(value.Value) && value.Value >= 0 && value.Value <= 100);
            results.Add("INFO Native CPU utility " + (value.HasValue ? $"{value:F1}%" : "unavailable; busy-time fallback applies"));
        });
        Test("NVIDIA and AMD GPU readings use valid core temperature and utilization", () =>
        {
            // The NVIDIA text is two comma-separated numbers. "59, 52" must give 59 and 52 as
            // temperature and utilization. "N/A, 103" must give neither: one field is not a number
            // and the other is above 100, and both values are discarded together.
            var nvidia = ThermalSensors.ParseNvidiaMetrics("59, 52");
            Assert(nvidia.Item1 == 59 && nvidia.Item2 == 52);
            var invalid = ThermalSensors.ParseNvidiaMetrics("N/A, 103");
            Assert(!invalid.Item1.HasValue && !invalid.Item2.HasValue);
            // The AMD sample list includes decoys: memory load 88, hot-spot temperature 81 and D3D
            // load 31. Only the "GPU Core" temperature (62) and "GPU Core" load (47) may be
            // chosen, whatever their position in the list.
            var amd = ThermalSensors.SelectAmdMetrics(new (string,
                LibreHardwareMonitor.Hardware.SensorType, double?)[]
            {
                ("GPU Memory", LibreHardwareMonitor.Hardware.SensorType.Load, 88),
                ("GPU Hot Spot", LibreHardwareMonitor.Hardware.SensorType.Temperature, 81),
                ("GPU Core", LibreHardwareMonitor.Hardware.SensorType.Temperature, 62),
                ("D3D 3D", LibreHardwareMonitor.Hardware.SensorType.Load, 31),
                ("GPU Core", LibreHardwareMonitor.Hardware.SensorType.Load, 47)
            });
            Assert(amd.Item1 == 62 && amd.Item2 == 47);
        });
        Test("GameLoop hostless loopback ADB serial is local, remote serials remain excluded", () =>
        {
            // A serial with an empty host, such as ":5555", counts as local, as do the loopback
            // address and the emulator-NNNN form. The check also covers the ports 5554, 5556 and
            // 7555, beyond the usual 5555.
            Assert(AdbTools.LocalSerial(":5555") && AdbTools.LocalSerial(":5554"));
            Assert(AdbTools.LocalSerial("127.0.0.1:5555") && AdbTools.LocalSerial("emulator-5554"));
            Assert(AdbTools.LocalSerial(":5556") && AdbTools.LocalSerial(":7555"));
            // Port 0, a LAN address and a bare non-network serial must all be classified as
            // non-local.
            Assert(!AdbTools.LocalSerial(":0") && !AdbTools.LocalSerial("192.168.1.10:5555") && !AdbTools.LocalSerial("serial123"));
        });
        Test("TGB ADB discovery selects only supported local emulator listeners", () =>
        {
            // The listener list mixes cases on purpose. Loopback 5557 and 7555, and Any on 5555,
            // are valid; 5037 on loopback and 5556 on a LAN address are not. The expected result,
            // 5555, 5557, 7555, is in ascending port order and excludes the last two.
            var ports = GameLoopConnection.CandidateLocalPorts(
            [
                new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 5557),
                new System.Net.IPEndPoint(System.Net.IPAddress.Any, 5555),
                new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 7555),
                new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 5037),
                new System.Net.IPEndPoint(System.Net.IPAddress.Parse("192.168.1.9"), 5556)
            ]);
            Assert(ports.SequenceEqual([5555, 5557, 7555]));
        });
        Test("GameLoop ADB reset retires exact old backup and permits a fresh connection setup", () =>
        {
            var host = new FakeHost { Value = WindowsHost.Dword(1) };
            var journal = Fresh(host);
            const string target = "HKCU|64|Software\\Tencent\\MobileGamePC";
            var enable = GameLoopConnection.PlanEnableAdb(target, host.Value);
            Assert(journal.Apply(enable));
            // Simulates the value being set back to its starting 1 behind the journal.
            // RetireResetAdb must recognise the exact old Before and mark that entry restored
            // without writing to the host.
            host.Value = WindowsHost.Dword(1);
            Assert(GameLoopConnection.RetireResetAdb(journal, target, host.Value));
            Assert(enable.Status == "restored" && host.Value == WindowsHost.Dword(1));
            var next = GameLoopConnection.PlanEnableAdb(target, host.Value);
            Assert(journal.Apply(next));
            // After retirement a fresh plan must be applied as a new change. Exactly one live
            // entry remains, and the host is back at Dword(0).
            Assert(journal.Entries.Count(e => e.Status != "restored") == 1 && host.Value == WindowsHost.Dword(0));
            // A value of 2 matches neither the old Before nor the planned After. RetireResetAdb
            // must refuse to retire the entry and return false.
            host.Value = WindowsHost.Dword(2); // external reconfiguration
            Assert(!GameLoopConnection.RetireResetAdb(journal, target, host.Value));
        });
        Test("Fresh graphics rebase retains first original and latest unrelated game bytes", () =>
        {
            // A save fixture is edited twice with different graphics profiles. Between the two
            // edits, the final byte is flipped to stand for game data changed outside the graphics
            // fields.
            byte[] source = FeatureTests.SaveFixture(true, null, true);
            var host = new FakeHost { Value = SaveState(source) };
            var journal = Fresh(host);
            journal.ApplyFreshPubg(Change(source, new GraphicsProfile(5, 5, 7, 7, false)));
            byte[] afterGraphics = Convert.FromBase64String(host.Value.Data);
            // XOR with 1 flips the lowest bit of the last byte. This gives a guaranteed different
            // value without depending on its content.
            afterGraphics[^1] ^= 1;
            host.Value = SaveState(afterGraphics);
            journal.ApplyFreshPubg(Change(afterGraphics, new GraphicsProfile(6, 6, 8, 8, false)));
            byte[] final = Convert.FromBase64String(host.Value.Data);
            // The second graphics edit must keep the externally flipped byte, so it rebases on the
            // current save rather than on the first After.
            Assert(final[^1] == afterGraphics[^1]);
            // Only one entry may exist. Its Before must stay the very first source, and the
            // intermediate externally edited save is recorded as its single revision.
            Assert(journal.Entries.Single().Before == SaveState(source) && journal.Entries.Single().Revisions.Single() == SaveState(afterGraphics));
            // Restoring that entry must bring back the original source bytes, not the later
            // revision.
            journal.Restore(journal.Entries.Single());
            Assert(host.Value == SaveState(source));
        });
        Test("Fresh graphics still blocks stale review and non-graphics edits", () =>
        {
            byte[] source = FeatureTests.SaveFixture(true, null, true);
            var host = new FakeHost { Value = ReviewState(source) };
            var journal = Fresh(host);
            // This builds a change whose After contains a non-graphics edit in the last byte.
            // ApplyFreshPubg must throw IOException and create no entry.
            byte[] edited = PubgGraphics.Edit(source, new GraphicsProfile(5, 5, 7, 7, false));
            edited[^1] ^= 1;
            bool blocked = false;
            try { journal.ApplyFreshPubg(new Change { Kind = "pubg-save", ExpectedBefore = ReviewState(source), After = ReviewState(edited) }); }
            catch (IOException) { blocked = true; }
            Assert(blocked && journal.Entries.Count == 0);
            byte[] ordinary = (byte[])source.Clone();
            ordinary[^1] ^= 1;
            blocked = false;
            // The second case reviews a stale save that differs from the host. It must also be
            // rejected, and the host keeps the real source.
            try { journal.ApplyFreshPubg(new Change { Kind = "pubg-save", ExpectedBefore = ReviewState(ordinary), After = ReviewState(PubgGraphics.Edit(ordinary, new GraphicsProfile(5, 5, 7, 7, false))) }); }
            catch (IOException) { blocked = true; }
            Assert(blocked && host.Value == ReviewState(source));
        });
        Test("RAM cleaner requires game pressure cooldown and opt-in", () =>
        {
            // The first call is the only true case. Each later call changes one input: either
            // boolean false, pressure 50 below the threshold 85, or 1 minute elapsed against the
            // cooldown of 10.
            Assert(RamTrimmer.Due(true, true, 90, 85, TimeSpan.FromMinutes(10), 10));
            Assert(!RamTrimmer.Due(false, true, 90, 85, TimeSpan.FromMinutes(10), 10));
            Assert(!RamTrimmer.Due(true, false, 90, 85, TimeSpan.FromMinutes(10), 10));
            Assert(!RamTrimmer.Due(true, true, 50, 85, TimeSpan.FromMinutes(10), 10));
            Assert(!RamTrimmer.Due(true, true, 90, 85, TimeSpan.FromMinutes(1), 10));
        });
        Test("RAM trim keeps an owned helper running and rejects recycled identity", () =>
        {
            // Starts a real PowerShell helper that allocates 64 MB and writes one byte every 4096
            // bytes, so the pages are committed. It prints "ready" and then sleeps 20 seconds so
            // it stays alive to be trimmed.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                ArgumentList = { "-NoProfile", "-Command", "$buffer = New-Object byte[] (64MB); for($index=0;$index -lt $buffer.Length;$index+=4096){$buffer[$index]=1}; Write-Output ready; Start-Sleep -Seconds 20" }
            })!;
            try
            {
                // Blocks until the helper reports that its memory is touched. Trimming before then
                // would measure nothing useful.
                Assert(process.StandardOutput.ReadLine() == "ready");
                string identity = WindowsHost.IdentityOf(process);
                bool rejected = false;
                // An identity made of the real PID plus ":1" stands for a recycled PID with a
                // different start. TrimProcess must refuse it with InvalidOperationException.
                try { RamTrimmer.TrimProcess(process, process.Id + ":1"); }
                catch (InvalidOperationException) { rejected = true; }
                Assert(rejected);
                RamTrimmer.TrimProcess(process, identity);
                process.Refresh();
                // Trimming with the true identity must leave the helper running. The finally below
                // kills it in either outcome, so no helper outlives the check.
                Assert(!process.HasExited);
            }
            finally { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); }
        });
        Test("Network Ping TCP and MTR tools measure loopback and invalid inputs fail", () =>
        {
            using var cts = new CancellationTokenSource();
            // GetAwaiter().GetResult() rethrows the original exception instead of an
            // AggregateException. This lets the later catch blocks match ArgumentException and
            // OperationCanceledException directly.
            Assert(Task.Run(() => NetworkToolRunner.Run("Ping", "127.0.0.1", 1, 443, cts.Token)).GetAwaiter().GetResult().Status.Contains("Replies 1/1"));
            // MTR with one probe against loopback must report a first hop line and a single reply
            // out of one.
            var mtr = Task.Run(() => NetworkToolRunner.Run("MTR", "127.0.0.1", 1, 443, cts.Token)).GetAwaiter().GetResult();
            Assert(mtr.Output.Contains("Hop  1") && mtr.Output.Contains("1/1 replies"));
            // Port 0 lets the OS pick a free loopback port. It is read back after Start, so TCP
            // Ping has a real listener to reach.
            using var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            try
            {
                int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                Assert(Task.Run(() => NetworkToolRunner.Run("TCP Ping", "127.0.0.1", 1, port, cts.Token)).GetAwaiter().GetResult().Status.Contains("Replies 1/1"));
            }
            finally { probe.Stop(); }
            bool rejected = false;
            // A URL is not an accepted host. Ping must reject it with ArgumentException before any
            // probing.
            try { Task.Run(() => NetworkToolRunner.Run("Ping", "https://bad", 4, 443, cts.Token)).GetAwaiter().GetResult(); }
            catch (ArgumentException) { rejected = true; }
            Assert(rejected);
            // The token is passed to the tool, not to Task.Run, so the OperationCanceledException
            // expected next must come from NetworkToolRunner checking the already-cancelled token.
            cts.Cancel();
            bool canceled = false;
            try { Task.Run(() => NetworkToolRunner.Run("MTR", "127.0.0.1", 1, 443, cts.Token)).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { canceled = true; }
            Assert(canceled);
        });
        Test("Actual priority denials are scoped to process birth and can be explicitly rechecked", () =>
        {
            // Redirects the remembered-denial store into the temporary directory. The finally
            // resets it, so later code sees the normal location.
            PriorityAccess.TestPath = Path.Combine(dir, "priority-capability.json");
            try
            {
                // The identity strings share PID 999 and differ only in the part after the colon.
                // A denial recorded for "999:123" must not apply to "999:124".
                PriorityAccess.RememberDenied("999:123");
                Assert(PriorityAccess.Denied("999:123") && !PriorityAccess.Denied("999:124"));
                // Recheck must forget remembered denials, so the same identity is no longer
                // treated as denied.
                PriorityAccess.Recheck();
                Assert(!PriorityAccess.Denied("999:123"));
            }
            finally { PriorityAccess.TestPath = null; }
        });
        Test("Apply / reload / restore absent value", () =>
        {
            // FakeHost starts with an absent value. Applying the default change must store exactly
            // its After.
            var host = new FakeHost(); var j = Fresh(host); var c = Change();
            Assert(j.Apply(c)); Assert(host.Value == c.After);
            // Restoring must return to absence, not to an empty or zero value, and mark the entry
            // "restored".
            j.Restore(c); Assert(!host.Value.Exists); Assert(c.Status == "restored");
        });
        Test("Original string type preserved", () =>
        {
            var host = new FakeHost { Value = WindowsHost.Text("old") }; var j = Fresh(host);
            // The original is a string "old" while the default change writes a DWORD 1. Restore
            // must bring back the string type, not just a matching textual value.
            var c = Change(); j.Apply(c); j.Restore(c); Assert(host.Value == WindowsHost.Text("old"));
        });
        Test("No-op creates no backup", () =>
        {
            var host = new FakeHost { Value = WindowsHost.Dword(1) }; var j = Fresh(host);
            // The host already holds Dword(1), the default After. Apply must report false and
            // record nothing.
            Assert(!j.Apply(Change())); Assert(j.Entries.Count == 0);
        });
        // A stored entry whose Before equals its After records no real change. It must not stop a
        // new change of the same name when the host value has since become something else.
        Test("Legacy no-op journal entry cannot block a newly selected model", () =>
        {
            var oldValue = WindowsHost.Text("XIAOMI");
            var conflict = WindowsHost.Text("ASUS");
            var host = new FakeHost { Value = conflict };
            string path = Path.Combine(dir, "legacy-model.json");
            // Writes the journal file directly with one "studio" entry marked applied. This way
            // the Journal constructor loads it as pre-existing state.
            File.WriteAllText(path, JsonSerializer.Serialize(new[] { new Change {
                Module = "studio", Target = "test", Name = "VMDeviceManufacturer",
                Before = oldValue, After = oldValue, Status = "applied"
            } }));
            var journal = new Journal(path, host);
            var next = new Change { Module = "model", Target = "test", Name = "VMDeviceManufacturer",
                ExpectedBefore = conflict, After = WindowsHost.Text("Samsung") };
            // The new "model" change expects the current ASUS value. Apply must succeed by
            // retiring the stale entry (status "restored") and adding a second entry whose Before
            // is ASUS.
            Assert(journal.Apply(next));
            // The second entry's Before is ASUS, so restoring it must bring back ASUS rather than
            // the older XIAOMI.
            Assert(journal.Entries.Count == 2 && journal.Entries[0].Status == "restored" && journal.Entries[1].Before == conflict);
            journal.Restore(journal.Entries[1]);
            Assert(host.Value == conflict);
        });
        Test("Joystick speed and restore patches change only four recognized attributes and are repeatable", () =>
        {
            // Builds one keymap mode for the com.tencent.ig item with WASD CrossKey at speed 0.
            // The missing flag adds HideTipsAlways, so the four modes are not byte-identical.
            string one(string n, string x, string y, string o, string s, bool missing) =>
                $"<Item ApkName=\"com.tencent.ig\"><KeyMapMode ModeID=\"{n}\"><KeyMappingEx ItemName=\"WASD\" " +
                $"Point_X=\"{x}\" Point_Y=\"{y}\" Description=\"移动\" MiniVisiable=\"false\" MiniDisable=\"false\" " +
                $"{(missing ? "HideTipsAlways=\"1\" " : "")}Type=\"CrossKey\" speed=\"0\" UP_AsciiCode=\"87\" DOWN_AsciiCode=\"83\" " +
                $"LEFT_AsciiCode=\"65\" RIGHT_AsciiCode=\"68\" Offset=\"{o}\" ShiftOffset=\"{s}\"/></KeyMapMode></Item>";
            // Four modes differ in position and offsets. Four unrelated "other" items are appended
            // so the patch must also leave foreign items untouched.
            string document =
                one("1", "0.158594", "0.751389", "0.070258", "0.100000", false) +
                one("2", "0.160938", "0.756944", "0.070258", "0.100000", true) +
                one("3", "0.160938", "0.756944", "0.070258", "0.050000", true) +
                one("4", "0.141425", "0.835810", "0.069590", "0.060000", true) +
                string.Concat(Enumerable.Repeat("<Item ApkName=\"other\"/>", 4));
            byte[] source = System.Text.Encoding.UTF8.GetBytes(document);
            byte[] patched = JoystickSpeed.Patch(source);
            byte[] expected = System.Text.Encoding.UTF8.GetBytes(document.Replace("speed=\"0\"", "speed=\"120\"", StringComparison.Ordinal));
            byte[] restored = JoystickSpeed.RestorePatch(patched);
            // Checks four properties at once. Patching turns every speed="0" into speed="120".
            // Patching again changes nothing. RestorePatch undoes the patch exactly, and restoring
            // twice also changes nothing.
            Assert(patched.SequenceEqual(expected) && JoystickSpeed.Patch(patched).SequenceEqual(patched) &&
                restored.SequenceEqual(source) && JoystickSpeed.RestorePatch(restored).SequenceEqual(restored));
            // Only the first speed is changed to 120, a partly patched file. RestorePatch must
            // still return the fully original source.
            int speedAt = document.IndexOf("speed=\"0\"", StringComparison.Ordinal);
            string fasterBefore = document[..speedAt] + "speed=\"120\"" + document[(speedAt + "speed=\"0\"".Length)..];
            Assert(JoystickSpeed.RestorePatch(System.Text.Encoding.UTF8.GetBytes(fasterBefore)).SequenceEqual(source));
            // Point_X is moved by one unit in the last digit. Patching must still succeed and
            // change only the speed values.
            string unknownView = document.Replace("Point_X=\"0.158594\"", "Point_X=\"0.158595\"", StringComparison.Ordinal);
            Assert(System.Text.Encoding.UTF8.GetString(JoystickSpeed.Patch(System.Text.Encoding.UTF8.GetBytes(unknownView))) == unknownView.Replace("speed=\"0\"", "speed=\"120\"", StringComparison.Ordinal));
            bool malformed = false;
            // Changing the UP key code from 87 to 90 makes the layout unrecognised. Patch must
            // throw IOException rather than guess.
            try { JoystickSpeed.Patch(System.Text.Encoding.UTF8.GetBytes(document.Replace("UP_AsciiCode=\"87\"", "UP_AsciiCode=\"90\"", StringComparison.Ordinal))); }
            catch (IOException) { malformed = true; }
            Assert(malformed);
        });
        Test("Global GameLoop joystick layout changes only its four WASD speed values", () =>
        {
            string one(string n, string x, string y, string o, string s, bool missing) =>
                $"<KeyMapMode ModeID=\"{n}\"><KeyMappingEx ItemName=\"WASD\" " +
                $"Point_X=\"{x}\" Point_Y=\"{y}\" Description=\"移动\" MiniVisiable=\"false\" MiniDisable=\"false\" " +
                $"{(missing ? "HideTipsAlways=\"1\" " : "")}Type=\"CrossKey\" speed=\"0\" UP_AsciiCode=\"87\" DOWN_AsciiCode=\"83\" " +
                $"LEFT_AsciiCode=\"65\" RIGHT_AsciiCode=\"68\" Offset=\"{o}\" ShiftOffset=\"{s}\"/></KeyMapMode>";
            string global = one("1", "0.158594", "0.751389", "0.070258", "0.100000", false) +
                            one("2", "0.160938", "0.756944", "0.070258", "0.100000", true) +
                            one("3", "0.160938", "0.756944", "0.070258", "0.050000", true) +
                            one("4", "0.160938", "0.756944", "0.070258", "0.060000", true);
            // The layout sits in the com.tencent.ig item after an unrelated launcher item. Only
            // its four speeds may change.
            string document = "<Item ApkName=\"com.android.launcherex\"/><Item ApkName=\"com.tencent.ig\">" + global + "</Item>";
            byte[] source = System.Text.Encoding.UTF8.GetBytes(document);
            byte[] patched = JoystickSpeed.Patch(source);
            Assert(patched.SequenceEqual(System.Text.Encoding.UTF8.GetBytes(document.Replace("speed=\"0\"", "speed=\"120\"", StringComparison.Ordinal))));
            Assert(JoystickSpeed.RestorePatch(patched).SequenceEqual(source));
            string unknownView = document.Replace("Point_X=\"0.160938\"", "Point_X=\"0.160939\"", StringComparison.Ordinal);
            Assert(System.Text.Encoding.UTF8.GetString(JoystickSpeed.Patch(System.Text.Encoding.UTF8.GetBytes(unknownView))) ==
                unknownView.Replace("speed=\"0\"", "speed=\"120\"", StringComparison.Ordinal));
            bool malformed = false;
            // Renumbering the fourth mode to 5 breaks the expected mode set. Patch must refuse
            // with IOException.
            try { JoystickSpeed.Patch(System.Text.Encoding.UTF8.GetBytes(document.Replace("ModeID=\"4\"", "ModeID=\"5\"", StringComparison.Ordinal))); }
            catch (IOException) { malformed = true; }
            Assert(malformed);
        });
        Test("Joystick journal supports repeated faster and scoped restore cycles", () =>
        {
            // Needs the installed joystick file, so the check returns with PASS when it is absent.
            // It reads the file but never writes it; all writes go to FakeHost.
            if (!File.Exists(JoystickSpeed.TargetPath))
                return;
            // Normalises the installed file back to its unpatched form first. The fast and
            // restored states are then derived from a known baseline.
            byte[] source = JoystickSpeed.RestorePatch(File.ReadAllBytes(JoystickSpeed.TargetPath));
            byte[] fastOne = JoystickSpeed.Patch(source);
            byte[] restoredOne = JoystickSpeed.RestorePatch(fastOne);
            var host = new FakeHost { Value = new ValueState(true, "FileBytes", Convert.ToBase64String(source)) };
            var journal = Fresh(host);
            var expected = new ValueState(true, "FileBytes", Convert.ToBase64String(source));
            var fast = new ValueState(true, "FileBytes", Convert.ToBase64String(fastOne));
            var restored = new ValueState(true, "FileBytes", Convert.ToBase64String(restoredOne));
            Assert(journal.Apply(Change(expected, fast)));
            // Moving from fast to restored updates the same entry rather than adding a second one.
            // The single entry must keep the first Before and take the newest After.
            Assert(journal.Apply(Change(fast, restored)));
            Assert(host.Value == restored && journal.Entries.Count == 1 && journal.Entries[0].Before == expected &&
                journal.Entries[0].After == restored);
            // Further faster and restore cycles keep the one entry, and its Before still points at
            // the original baseline.
            Assert(journal.Apply(Change(restored, fast)) && journal.Apply(Change(fast, restored)));
            Assert(host.Value == restored && journal.Entries[0].Before == expected);
            journal.Restore(journal.Entries[0]);
            Assert(host.Value == expected);

            // A second journal starts from an already fast file. Here the first original is fast,
            // and restoring returns to fast, not to the unpatched baseline.
            var laterChange = new FakeHost { Value = fast };
            var laterJournal = Fresh(laterChange);
            Assert(laterJournal.Apply(Change(fast, restored)) && laterChange.Value == restored &&
                laterJournal.Entries.Single().Before == fast);
            laterJournal.Restore(laterJournal.Entries.Single());
            Assert(laterChange.Value == fast);

            // Builds an entry with a pending write from restored to fast. ExpectedSource must
            // report restored as the source, and must do the same when there is no pending write
            // and After is restored.
            var pending = Change(fast, restored);
            pending.Before = fast;
            pending.PendingFrom = restored;
            pending.After = fast;
            Assert(JoystickSpeed.ExpectedSource(pending, fast) == restored);
            pending.PendingFrom = null;
            pending.After = restored;
            Assert(JoystickSpeed.ExpectedSource(pending, fast) == restored);
        });
        Test("Installed joystick file matches the supported WASD layout without writing", () =>
        {
            if (!File.Exists(JoystickSpeed.TargetPath))
                return;
            // A read-only check on the installed file: Patch must accept its layout, and patching
            // the result again must leave it unchanged.
            byte[] patched = JoystickSpeed.Patch(File.ReadAllBytes(JoystickSpeed.TargetPath));
            Assert(JoystickSpeed.Patch(patched).SequenceEqual(patched));
        });
        Test("Write failure retains original", () =>
        {
            // FailWrite makes Write throw before storing anything. Apply must still leave an entry
            // marked "recovery-needed", so the original stays recorded.
            var host = new FakeHost { FailWrite = true }; var j = Fresh(host);
            try { j.Apply(Change()); } catch (IOException) { }
            Assert(j.Entries.Single().Status == "recovery-needed");
            // After writes work again, restoring that entry must bring back the original absence.
            host.FailWrite = false; j.Restore(j.Entries.Single()); Assert(!host.Value.Exists);
        });
        Test("Read-back mismatch is failure", () =>
        {
            // IgnoreWrite accepts the write but keeps the old value. The read-back after writing
            // differs from After, and Apply must treat that as a failure.
            var host = new FakeHost { IgnoreWrite = true }; var j = Fresh(host);
            try { j.Apply(Change()); } catch (IOException) { }
            Assert(j.Entries.Single().Status == "recovery-needed");
        });
        Test("External modification blocks restore", () =>
        {
            var host = new FakeHost(); var j = Fresh(host); var c = Change(); j.Apply(c);
            host.Value = WindowsHost.Dword(9);
            // The host value becomes 9 behind the journal. Restore must throw IOException, leave 9
            // in place and keep the entry unrestored.
            try { j.Restore(c); } catch (IOException) { }
            Assert(host.Value == WindowsHost.Dword(9)); Assert(c.Status != "restored");
        });
        Test("Repeat RAM 8/12/16 changes preserve first original and restore", () =>
        {
            var host = new FakeHost { Value = WindowsHost.Dword(4096) }; var j = Fresh(host);
            // Five successive sizes go 8192, 12288, 16384, then 8192 and 16384 again. Each is
            // applied to the same target and name, and each must be written.
            foreach (int after in new[] { 8192, 12288, 16384, 8192, 16384 })
            {
                var c = Change(); c.After = WindowsHost.Dword(after);
                Assert(j.Apply(c)); Assert(host.Value == c.After);
            }
            // Every repeat must reuse one entry, whose Before stays the first value 4096.
            Assert(j.Entries.Count == 1 && j.Entries[0].Before == WindowsHost.Dword(4096));
            j.Restore(j.Entries[0]); Assert(host.Value == WindowsHost.Dword(4096));
        });
        Test("Concurrent journal edits serialize durable writes and retain one original", () =>
        {
            var host = new FakeHost { Value = WindowsHost.Dword(4096) }; var j = Fresh(host);
            // Runs 24 Applies in parallel against one journal, each writing 100+n. Whatever order
            // they run in, only one entry may exist, with the original 4096 and status "applied".
            Parallel.For(0, 24, n => { var c = Change(); c.After = WindowsHost.Dword(100 + n); j.Apply(c); });
            Assert(j.Entries.Count == 1 && j.Entries[0].Before == WindowsHost.Dword(4096) && j.Entries[0].Status == "applied");
            j.Restore(j.Entries[0]); Assert(host.Value == WindowsHost.Dword(4096));
        });
        Test("Repeat-write failure survives reload and restores first original", () =>
        {
            var host = new FakeHost { Value = WindowsHost.Dword(4096) };
            string path = Path.Combine(dir, "repeat-failure.json");
            var j = new Journal(path, host);
            j.Apply(Change());
            // The first Apply has moved the value to Dword(1). The next write to 12288 fails.
            host.FailWrite = true; var next = Change(); next.After = WindowsHost.Dword(12288);
            try { j.Apply(next); } catch (IOException) { }
            host.FailWrite = false;
            var reloaded = new Journal(path, host);
            // After reopening from disk, the entry must record the failed write's starting point,
            // Dword(1), as PendingFrom. Restoring must still reach the first original 4096.
            Assert(reloaded.Entries[0].PendingFrom == WindowsHost.Dword(1));
            reloaded.Restore(reloaded.Entries[0]);
            Assert(host.Value == WindowsHost.Dword(4096));
        });
        Test("Repeat write refuses external conflict", () =>
        {
            var host = new FakeHost();
            var j = Fresh(host); j.Apply(Change());
            host.Value = WindowsHost.Dword(9);
            var next = Change(); next.After = WindowsHost.Dword(12);
            bool rejected = false;
            try { j.Apply(next); } catch (IOException) { rejected = true; }
            // An external value of 9 appears before a repeat edit. Apply must refuse, leave 9, and
            // keep the entry's After at the last value this journal wrote.
            Assert(rejected && host.Value == WindowsHost.Dword(9) && j.Entries[0].After == WindowsHost.Dword(1));
        });
        Test("Reviewed stale value is rejected before any mutation or backup", () =>
        {
            var host = new FakeHost { Value = WindowsHost.Dword(8) };
            var j = Fresh(host);
            var change = Change();
            change.ExpectedBefore = WindowsHost.Dword(12);
            bool rejected = false;
            try { j.Apply(change); } catch (IOException) { rejected = true; }
            // The reviewed ExpectedBefore 12 differs from the host's 8. The change must be
            // rejected before any write or entry.
            Assert(rejected && host.Value == WindowsHost.Dword(8) && j.Entries.Count == 0);
        });
        Test("Repeat edit transfers module ownership while retaining first original", () =>
        {
            var host = new FakeHost { Value = WindowsHost.Dword(16) };
            var j = Fresh(host);
            var first = Change(); first.Module = "studio"; j.Apply(first);
            var tweak = Change(); tweak.Module = "resources"; tweak.After = WindowsHost.Dword(8);
            j.Apply(tweak);
            // A later change from another module takes over the single entry. Restore must still
            // return the original 16.
            Assert(j.Entries[0].Module == "resources" && j.Entries[0].Before == WindowsHost.Dword(16));
            j.Restore(j.Entries[0]); Assert(host.Value == WindowsHost.Dword(16));
        });
        Test("Clear history retains active backup", () =>
        {
            var host = new FakeHost(); var j = Fresh(host); j.Apply(Change());
            // ClearCompleted removes only finished entries. The active entry stays until it has
            // been restored.
            j.ClearCompleted(); Assert(j.Entries.Count == 1);
            j.Restore(j.Entries[0]); j.ClearCompleted(); Assert(j.Entries.Count == 0);
        });
        Test("Persistent recovery after reopening journal", () =>
        {
            var host = new FakeHost(); string path = Path.Combine(dir, "persist.json");
            var j = new Journal(path, host); j.Apply(Change());
            // A second Journal over the same file must load the entry written by the first, and
            // restore it to absence.
            var reopened = new Journal(path, host); reopened.Restore(reopened.Entries[0]);
            Assert(!host.Value.Exists);
        });
        Test("Uninstall preparation restores only its isolated journaled value", () =>
        {
            string fixture = Path.Combine(dir, "uninstall-fixture"); Directory.CreateDirectory(fixture);
            using var host = new WindowsHost();
            string table = "Software\\GameloopFixUninstallTest-" + Guid.NewGuid().ToString("N");
            try
            {
                // Creates a uniquely named HKCU key with a real DWORD 17. The finally deletes the
                // whole tree even if an assertion fails.
                using (var tracked = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(table))
                    tracked!.SetValue("Owned", 17, Microsoft.Win32.RegistryValueKind.DWord);
                var owned = new Journal(Path.Combine(fixture, "backups.json"), host);
                var change = new Change { Module = "test-fixture", Target = "HKCU|64|" + table, Name = "Owned", After = WindowsHost.Dword(31) };
                owned.Apply(change);
                Assert(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(table)!.GetValue("Owned") is int value && value == 31);
                // Exit code 0 means every entry in the fixture's backups.json was restored. The
                // registry must show 17 again, and the reloaded journal must be all "restored".
                Assert(ReleaseMaintenance.PrepareUninstall(fixture) == 0);
                Assert(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(table)!.GetValue("Owned") is int restored && restored == 17);
                Assert(new Journal(Path.Combine(fixture, "backups.json"), host).Entries.All(e => e.Status == "restored"));
            }
            finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(table, false); }
        });
        Test("Uninstall conflict is reportable without preserving app state", () =>
        {
            string fixture = Path.Combine(dir, "uninstall-conflict"); Directory.CreateDirectory(fixture);
            string table = "Software\\GameloopFixUninstallConflict-" + Guid.NewGuid().ToString("N");
            using var host = new WindowsHost();
            try
            {
                using var tracked = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(table)!;
                tracked.SetValue("Owned", 17, Microsoft.Win32.RegistryValueKind.DWord);
                var owned = new Journal(Path.Combine(fixture, "backups.json"), host);
                owned.Apply(new Change { Module = "test-fixture", Target = "HKCU|64|" + table, Name = "Owned", After = WindowsHost.Dword(31) });
                // Sets the value to 43 behind the journal, after it wrote 31, which creates a
                // restore conflict.
                tracked.SetValue("Owned", 43, Microsoft.Win32.RegistryValueKind.DWord);
                // The conflict must give exit code 3 and leave 43 untouched. It must also write a
                // log in the fixture folder stating that the state will be removed.
                Assert(ReleaseMaintenance.PrepareUninstall(fixture) == 3);
                Assert(Convert.ToInt32(tracked.GetValue("Owned")) == 43);
                Assert(File.ReadAllText(Path.Combine(fixture, "uninstall-prepare.log")).Contains("will be removed"));
            }
            finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(table, false); }
        });
        // Runs three separate journal sessions over one file. Each starts from a different
        // original 9, 10 and 11, applies 30+i, then reopens and restores all entries newest first.
        Test("Repeated journal reuse preserves each run's original state", () =>
        {
            var host = new FakeHost { Value = WindowsHost.Dword(9) };
            string path = Path.Combine(dir, "repeated-runs.json");
            for (int i = 0; i < 3; i++)
            {
                var original = WindowsHost.Dword(9 + i);
                host.Value = original;
                var run = new Journal(path, host);
                var change = Change(); change.After = WindowsHost.Dword(30 + i);
                Assert(run.Apply(change));
                var reloaded = new Journal(path, host);
                // Restoring newest first returns each value to the state before its own entry. The
                // original of run i is then current, and the file holds i+1 entries.
                foreach (var entry in reloaded.Entries.AsEnumerable().Reverse()) reloaded.Restore(entry);
                Assert(host.Value == original && reloaded.Entries.Count == i + 1 && reloaded.Entries.All(e => e.Status == "restored"));
            }

            // The last run begins from 11, left by the third restore. A failed write adds a
            // recovery entry, and restoring everything in reverse must still end at 11.
            var failed = new Journal(path, host);
            host.FailWrite = true;
            try { failed.Apply(Change()); } catch (IOException) { }
            host.FailWrite = false;
            var recovery = new Journal(path, host);
            foreach (var entry in recovery.Entries.AsEnumerable().Reverse()) recovery.Restore(entry);
            Assert(host.Value == WindowsHost.Dword(11) && recovery.Entries.All(e => e.Status == "restored"));
        });
        Test("Corrupt journal refuses initialization", () =>
        {
            string path = Path.Combine(dir, "corrupt.json"); File.WriteAllText(path, "invalid");
            bool rejected = false;
            // Unparseable journal content must make the constructor throw JsonException instead of
            // starting with an empty history.
            try { new Journal(path, new FakeHost()); } catch (JsonException) { rejected = true; }
            Assert(rejected);
        });
        Test("Real Windows registry typed round trip", () =>
        {
            string key = "Software\\GameloopFixTest-" + Guid.NewGuid().ToString("N");
            var host = new WindowsHost();
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key)!;
                // Uses ExpandString with an unexpanded %TEMP% so the round trip must keep both the
                // kind and the literal text.
                k.SetValue("Original", "%TEMP%", Microsoft.Win32.RegistryValueKind.ExpandString);
                var j = Fresh(host);
                var c = new Change { Target = "HKCU|64|" + key, Name = "Original", After = WindowsHost.Dword(2) };
                j.Apply(c); j.Restore(c);
                Assert(k.GetValueKind("Original") == Microsoft.Win32.RegistryValueKind.ExpandString);
                // Applying to a missing value creates it, and restoring must delete it again
                // rather than leave a zero DWORD.
                var absent = new Change { Target = "HKCU|64|" + key, Name = "Absent", After = WindowsHost.Dword(3) };
                j.Apply(absent); j.Restore(absent);
                Assert(!k.GetValueNames().Contains("Absent"));
            }
            finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false); host.Dispose(); }
        });
        Test("Real file quarantine and restore", () =>
        {
            var host = new WindowsHost(); var j = Fresh(host);
            string target = Path.Combine(dir, "original.txt"), backup = Path.Combine(dir, "quarantine.txt");
            File.WriteAllText(target, "restore-me");
            // Kind "file" moves Target to the path in Name. The After text binds that move to the
            // hash of the file's current contents.
            var c = new Change { Kind = "file", Target = target, Name = backup, After = WindowsHost.Text("quarantine:" + WindowsHost.Hash(target)) };
            // Applying must move the file out, and restoring must move it back and leave no backup
            // behind.
            j.Apply(c); Assert(!File.Exists(target) && File.Exists(backup));
            j.Restore(c); Assert(File.ReadAllText(target) == "restore-me" && !File.Exists(backup));
        });
        Test("Real file restore refuses overwrite", () =>
        {
            var host = new WindowsHost(); var j = Fresh(host);
            string target = Path.Combine(dir, "conflict.txt"), backup = Path.Combine(dir, "conflict-backup.txt");
            File.WriteAllText(target, "one");
            var c = new Change { Kind = "file", Target = target, Name = backup, After = WindowsHost.Text("quarantine:" + WindowsHost.Hash(target)) };
            // A new file now sits at the original path. Restore must not overwrite it, and the
            // quarantined copy must stay.
            j.Apply(c); File.WriteAllText(target, "two");
            try { j.Restore(c); } catch (IOException) { }
            Assert(File.ReadAllText(target) == "two" && File.Exists(backup));
        });
        Test("Original and reviewed system modules are registered without duplicates", () =>
        {
            // Module ids must be unique. The comparison of distinct ids with the array length
            // detects any duplicate.
            Assert(Engine.Modules.Select(m => m.Id).Distinct().Count() == Engine.Modules.Length);
            Assert(new[] { "game-mode", "power", "resources", "graphics", "visual", "background", "cleanup" }
                .All(id => Engine.Modules.Any(m => m.Id == id)));
            // Every system tweak module must have a description and be registered in
            // Engine.Modules.
            Assert(SystemTweaks.Modules.All(m => !string.IsNullOrWhiteSpace(m.Description) && Engine.Modules.Contains(m)));
        });
        Test("Invalid CPU selection rejected", () =>
        {
            bool rejected = false;
            // A CPU count of 0 must fail validation with ArgumentException.
            try { Engine.Validate(new Settings { Cpu = 0 }); }
            catch (ArgumentException) { rejected = true; }
            Assert(rejected);
        });
        Test("Real memory reading in range", () =>
        {
            // Reads live totals; only basic sanity is checked, a positive total and available not
            // above total.
            var (total, available) = WindowsHost.Memory();
            Assert(total > 0 && available <= total);
        });
        Test("Real process priority restore and PID reuse guard", () =>
        {
            using var p = System.Diagnostics.Process.GetCurrentProcess();
            using var host = new WindowsHost(); var j = Fresh(host);
            // The target is the current process's identity, and the change lowers its priority to
            // BelowNormal.
            var c = new Change { Kind = "priority", Target = WindowsHost.IdentityOf(p), After = WindowsHost.Text("BelowNormal") };
            var original = host.Read(c);
            // The finally writes the original priority back directly, so a failed Restore cannot
            // leave the process lowered.
            try { j.Apply(c); j.Restore(c); Assert(host.Read(c) == original); }
            finally { host.Write(c, original); }
            // Pairing the live PID with a wrong suffix stands for a PID that was reused. Reading
            // it must throw IOException.
            var old = new Change { Kind = "priority", Target = p.Id + ":1" };
            bool rejected = false; try { host.Read(old); } catch (IOException) { rejected = true; }
            Assert(rejected);
        });
        Test("Animation registry failure rolls runtime and stored preference back", () =>
        {
            var original = WindowsAnimation.Read();
            var before = JsonSerializer.Deserialize<AnimationSnapshot>(original.Data)!;
            // Targets the opposite of the current state: if animation is off (Enabled 0) the
            // change turns it on, and if it is on the change turns it off.
            var change = WindowsAnimation.Desired(before.Enabled == 0);
            bool observedRuntimeChange = false, rejected = false;
            try
            {
                // The injected writer runs after the runtime setting changed but before the
                // registry is written. It records whether exactly that split state is visible,
                // then fails.
                WindowsAnimation.RegistryWriterForTest = _ =>
                {
                    var current = JsonSerializer.Deserialize<AnimationSnapshot>(WindowsAnimation.Read().Data)!;
                    observedRuntimeChange = current.Enabled != before.Enabled && current.Registry == before.Registry;
                    throw new IOException("Injected registry write failure after runtime change");
                };
                try { WindowsAnimation.Write(change); }
                catch (IOException) { rejected = true; }
                // Write must roll the runtime change back, so a fresh Read equals the snapshot
                // taken before.
                Assert(rejected && observedRuntimeChange && WindowsAnimation.Read() == original);
            }
            finally
            {
                // Removes the hook and, if anything drifted, writes the original back so Windows
                // keeps its real setting.
                WindowsAnimation.RegistryWriterForTest = null;
                if (WindowsAnimation.Read() != original) WindowsAnimation.Write(original);
            }
        });
        Test("Invalid animation state is rejected without changing Windows", () =>
        {
            var original = WindowsAnimation.Read();
            var snapshot = JsonSerializer.Deserialize<AnimationSnapshot>(original.Data)!;
            // An Enabled value of 3 is outside the accepted states. Write must reject it before
            // changing anything.
            var invalid = new ValueState(true, "Animation", JsonSerializer.Serialize(
                new AnimationSnapshot(3, snapshot.Registry)));
            bool rejected = false;
            try { WindowsAnimation.Write(invalid); }
            catch (ArgumentException) { rejected = true; }
            Assert(rejected && WindowsAnimation.Read() == original);
        });
        Test("Network byte counters convert to rates", () =>
        {
            var first = new Dictionary<string, (long, long)> { ["nic"] = (1000, 500) };
            var second = new Dictionary<string, (long, long)> { ["nic"] = (5096, 2548) };
            // Over 2 seconds, received grows 5096-1000=4096 bytes and sent 2548-500=2048 bytes,
            // giving 2048 and 1024 bytes per second.
            var (download, upload) = NetworkRates.Calculate(first, second, 2);
            Assert(download == 2048 && upload == 1024);
        });
        Test("Network first sample stays unavailable", () =>
        {
            // Without an earlier sample for the adapter there is no interval, so both rates must
            // be null rather than computed from zero.
            var result = NetworkRates.Calculate(
                new Dictionary<string, (long Received, long Sent)>(),
                new Dictionary<string, (long, long)> { ["nic"] = (10, 5) }, 1);
            Assert(result.Download == null && result.Upload == null);
        });
        Test("Network counter reset never shows negative traffic", () =>
        {
            // Counters that went down (100 to 1) show a reset. The rate must be unavailable
            // instead of negative.
            var result = NetworkRates.Calculate(
                new Dictionary<string, (long, long)> { ["nic"] = (100, 50) },
                new Dictionary<string, (long, long)> { ["nic"] = (1, 1) }, 1);
            Assert(result.Download == null && result.Upload == null);
        });
        Test("Network new adapters do not create fake traffic spikes", () =>
        {
            // An adapter seen only in the second sample has no baseline, so its 100,000 bytes must
            // not count as traffic.
            var result = NetworkRates.Calculate(
                new Dictionary<string, (long, long)> { ["old"] = (100, 100) },
                new Dictionary<string, (long, long)> { ["new"] = (100_000, 100_000) }, 1);
            Assert(result.Download == null);
        });
        Test("Network zero elapsed interval stays unavailable", () =>
        {
            var data = new Dictionary<string, (long, long)> { ["nic"] = (100, 50) };
            // An elapsed time of 0 would divide by zero, so the rate must be null.
            var result = NetworkRates.Calculate(data, data, 0);
            Assert(result.Download == null);
        });
        Test("Advanced catalog contains only three available maintenance tools", () =>
        {
            // Exactly three entries, all available with usage text, and their actions must be
            // exactly shaders, capture and restore-capture.
            Assert(AdvancedCatalog.All.Length == 3 && AdvancedCatalog.All.All(f => f.Available && !string.IsNullOrWhiteSpace(f.Usage)));
            Assert(AdvancedCatalog.All.Select(f => f.Action).ToHashSet().SetEquals(["shaders", "capture", "restore-capture"]));
        });
        Test("Removed and unknown optimization modules fail explicitly", () =>
        {
            using var host = new WindowsHost();
            var engine = new Engine();
            // Each listed id, including the made-up "invented", must be refused by Plan with
            // ArgumentException.
            foreach (string id in new[] { "audio", "pubg", "network", "memory", "timer", "priority", "invented" })
            {
                bool rejected = false;
                try { engine.Plan(id, new Settings(), null); }
                catch (ArgumentException) { rejected = true; }
                Assert(rejected);
            }
        });
        Test("Actual installed configuration loads without changing stored values", () =>
        {
            string[] targets = GameLoopConfig.Targets();
            var settings = new Settings();
            // With no installed targets, Load must report false and leave Target empty.
            if (targets.Length == 0)
            {
                Assert(!GameLoopConfig.Load(settings, null) && settings.Target == "");
                return;
            }
            // Snapshots every known field from the registry first. After Load, the registry must
            // be unchanged and LoadedValues must match the snapshot.
            var before = GameLoopConfig.Fields.ToDictionary(name => name, name => WindowsHost.RegRead(targets[0], name));
            Assert(GameLoopConfig.Load(settings, targets[0]) && settings.LoadedTarget == targets[0]);
            Assert(before.All(pair => WindowsHost.RegRead(settings.Target, pair.Key) == pair.Value &&
                settings.LoadedValues[pair.Key] == pair.Value));
            // If the first target is under HKCU, every target must be. A mixed list is allowed
            // only when the first is not HKCU.
            if (targets[0].StartsWith("HKCU|", StringComparison.Ordinal))
                Assert(targets.All(t => t.StartsWith("HKCU|", StringComparison.Ordinal)));
        });
        Test("Unchanged installed configuration produces no write plan", () =>
        {
            var settings = new Settings();
            // Loading and planning with nothing edited must produce an empty plan.
            if (GameLoopConfig.Load(settings, null)) Assert(GameLoopConfig.Plan("studio", settings).Count == 0);
            else Assert(settings.LoadedTarget == "");
        });
        Test("Edited CPU allocation plans only that setting", () =>
        {
            var settings = new Settings();
            if (!GameLoopConfig.Load(settings, null) || !GameLoopConfig.Has(settings, "VMCpuCount")) return;
            int original = settings.Cpu;
            // Worked example: a stored 4 becomes 3. A stored 1 becomes 2 when at least two
            // processors exist; on one processor it stays 1 and the check returns.
            settings.Cpu = original == 1 ? Math.Min(2, Environment.ProcessorCount) : original - 1;
            if (settings.Cpu == original) return;
            var changes = GameLoopConfig.Plan("resources", settings);
            Assert(changes.Count == 1 && changes[0].Name == "VMCpuCount" && changes[0].After == WindowsHost.Dword(settings.Cpu));
        });
        Test("Edited cache flag preserves unrelated renderer values", () =>
        {
            var settings = new Settings();
            if (!GameLoopConfig.Load(settings, null) || !GameLoopConfig.HasFlag(settings, "LocalShaderCacheEnabled")) return;
            settings.Cache = !settings.Cache;
            var changes = GameLoopConfig.Plan("graphics", settings);
            // Flipping only the local cache flag must plan just that field and none of the listed
            // renderer fields.
            Assert(changes.Count == 1 && changes[0].Name == "LocalShaderCacheEnabled");
            Assert(!changes.Any(c => new[] { "VSyncEnabled", "EnableGLESv3", "RenderOptimizeEnabled",
                "ForceDirectX", "ShaderCacheEnabled" }.Contains(c.Name)));
        });
        Test("Existing GameLoop DPI, VSync, GLES3 and render optimization each plan one verified field", () =>
        {
            foreach (var (name, apply) in new (string, Action<Settings>)[]
            {
                ("VMDPI", s => s.Dpi = s.Dpi == 320 ? 400 : 320),
                ("VSyncEnabled", s => s.VSync = !s.VSync),
                ("EnableGLESv3", s => s.Gles3 = !s.Gles3),
                ("RenderOptimizeEnabled", s => s.RenderOptimization = !s.RenderOptimization)
            })
            {
                var settings = new Settings();
                if (!GameLoopConfig.Load(settings, null)) continue;
                // VMDPI is checked as a value and the others as flags. Fields missing from the
                // installed configuration are skipped.
                if (name == "VMDPI" ? !GameLoopConfig.Has(settings, name) : !GameLoopConfig.HasFlag(settings, name)) continue;
                apply(settings);
                var changes = GameLoopConfig.Plan("studio", settings);
                // Each single edit plans one change whose ExpectedBefore equals the live registry
                // value, so a stale write can be caught.
                Assert(changes.Count == 1 && changes[0].Name == name &&
                    changes[0].ExpectedBefore == WindowsHost.RegRead(settings.Target, name));
            }
        });
        Test("Additional TGB engine switches plan only their existing registry values", () =>
        {
            foreach (var (name, apply) in new (string, Action<Settings>)[]
            {
                ("GraphicsCardEnabled", s => s.DedicatedGpu = !s.DedicatedGpu),
                ("AdbDisable", s => s.AdbDebug = !s.AdbDebug),
                ("RootEnabled", s => s.RootAccess = !s.RootAccess)
            })
            {
                var settings = new Settings();
                if (!GameLoopConfig.Load(settings, null) || !GameLoopConfig.HasFlag(settings, name)) continue;
                apply(settings);
                var changes = GameLoopConfig.Plan("studio", settings);
                Assert(changes.Count == 1 && changes[0].Name == name &&
                    changes[0].ExpectedBefore == WindowsHost.RegRead(settings.Target, name));
            }
            var aa = new Settings();
            if (GameLoopConfig.Load(aa, null) && GameLoopConfig.Has(aa, "FxaaQuality"))
            {
                int current = aa.AntiAliasing;
                // Only levels 0 to 2 are exercised: 0 becomes 1 and any other value becomes 0.
                if (current is >= 0 and <= 2)
                {
                    aa.AntiAliasing = aa.AntiAliasing == 0 ? 1 : 0;
                    var changes = GameLoopConfig.Plan("studio", aa);
                    Assert(changes.Count == 1 && changes[0].Name == "FxaaQuality");
                }
            }
        });
        Test("Resolution plan preserves current DPI and resources", () =>
        {
            var settings = new Settings();
            if (!GameLoopConfig.Load(settings, null) || !GameLoopConfig.Has(settings, "VMResWidth") ||
                !GameLoopConfig.Has(settings, "VMResHeight")) return;
            settings.Resolution = settings.Resolution == "1280x720" ? "1920x1080" : "1280x720";
            var changes = GameLoopConfig.Plan("resolution", settings);
            // Switching between 1280x720 and 1920x1080 may change width, height or both, and
            // nothing else.
            Assert(changes.Count > 0 && changes.All(c => c.Name is "VMResWidth" or "VMResHeight"));
        });
        Test("Stale edited configuration snapshot is rejected before writing", () =>
        {
            var settings = new Settings();
            if (!GameLoopConfig.Load(settings, null) || !GameLoopConfig.Has(settings, "VMCpuCount")) return;
            int editedCpu = settings.Cpu;
            // Makes the loaded snapshot disagree with the registry while the setting itself is
            // unchanged. For example, registry 4 with snapshot 1 and Cpu 4. Planning must throw
            // IOException and leave the registry value as it was.
            settings.LoadedValues["VMCpuCount"] = WindowsHost.Dword(editedCpu == 1 ? 2 : 1);
            settings.Cpu = editedCpu;
            bool rejected = false;
            try { GameLoopConfig.Plan("resources", settings); }
            catch (IOException) { rejected = true; }
            Assert(rejected && WindowsHost.RegRead(settings.Target, "VMCpuCount") == WindowsHost.Dword(editedCpu));
        });
        Test("Recommendation edits CPU and RAM without resetting graphics", () =>
        {
            // Graphics fields are set to distinctive values so any reset by Recommend would show
            // up.
            var settings = new Settings { Resolution = "2048x1536", Dpi = 400, DirectX = false, Cache = false, ShaderCache = false };
            GameLoopConfig.Recommend(settings);
            Assert(settings.Resolution == "2048x1536" && settings.Dpi == 400 && !settings.DirectX &&
                !settings.Cache && !settings.ShaderCache);
        });
        Test("Unsupported configuration target is rejected", () =>
        {
            // A key path not known as a GameLoop target must be refused with IOException.
            var settings = new Settings { Target = "HKCU|64|Software\\InventedGameLoop" };
            bool rejected = false;
            try { GameLoopConfig.EnsureLoaded(settings); }
            catch (IOException) { rejected = true; }
            Assert(rejected);
        });
        Test("Resolution parser accepts current 4 by 3 and rejects malformed bounds", () =>
        {
            var valid = GameLoopConfig.ValidateResolution("2048x1536");
            Assert(valid == (2048, 1536));
            // Each string breaks a different rule: wrong separator, zero size, width 7681, height
            // 99999, negative width, and three parts.
            foreach (string value in new[] { "1920;1080", "0x0", "7681x4320", "1280x99999", "-1x720", "1920x1080x1" })
            {
                bool rejected = false;
                try { GameLoopConfig.ValidateResolution(value); }
                catch (ArgumentException) { rejected = true; }
                Assert(rejected);
            }
        });
        // The guard can only be tested live. Without a running emulator an INFO line is recorded
        // instead of a result.
        if (WindowsHost.EmulatorRunning)
        {
            Test("Running emulator detection blocks configuration and file mutations", () =>
            {
                Assert(WindowsHost.Processes(true).Count > 0);
                // Covers a registry change, a file change and a file-content change.
                // EnsureChangeAllowed must block each while the emulator runs.
                foreach (var change in new[]
                {
                    new Change { Module = "resources", Target = "HKCU|64|Software\\Tencent\\MobileGamePC", Name = "VMCpuCount" },
                    new Change { Module = "cleanup", Kind = "file", Target = "unused" },
                    new Change { Module = "pl-savrestore", Kind = "file-content", Target = "unused" }
                })
                {
                    bool rejected = false;
                    try { WindowsHost.EnsureChangeAllowed(change); }
                    catch (IOException) { rejected = true; }
                    Assert(rejected);
                }
            });
        }
        else results.Add("INFO Live running-emulator guard not exercised: GameLoop is not running.");
        Test("Exact local file capture and journal restore round trip", () =>
        {
            string path = Path.Combine(dir, "Active.sav");
            byte[] bytes = [0, 1, 2, 250, 255];
            File.WriteAllBytes(path, bytes);
            // Captures the exact bytes, including 250 and 255, before the file is overwritten with
            // text.
            var capture = FileVault.Capture(path);
            File.WriteAllText(path, "changed");
            var host = new WindowsHost(); var journal = Fresh(host);
            // The restore plan writes the captured bytes back. Restoring the journal entry undoes
            // that and brings back "changed".
            var change = FileVault.RestorePlan(capture);
            change.Module = "test-fixture";
            journal.Apply(change);
            Assert(File.ReadAllBytes(path).SequenceEqual(bytes));
            journal.Restore(change);
            Assert(File.ReadAllText(path) == "changed");
        });
        Test("File content restore preserves original absence", () =>
        {
            string path = Path.Combine(dir, "absent-sav");
            var host = new WindowsHost(); var journal = Fresh(host);
            Change change = new()
            {
                Kind = "file-content",
                Target = path,
                After = new ValueState(true, "FileBytes", Convert.ToBase64String([1, 2]))
            };
            // The path did not exist before, so restoring the file-content entry must delete the
            // file again.
            journal.Apply(change);
            Assert(File.Exists(path));
            journal.Restore(change);
            Assert(!File.Exists(path));
        });
        Test("File content conflict is retained without overwrite", () =>
        {
            string path = Path.Combine(dir, "content-conflict");
            File.WriteAllText(path, "old");
            var host = new WindowsHost(); var journal = Fresh(host);
            Change change = new()
            {
                Kind = "file-content",
                Target = path,
                After = new ValueState(true, "FileBytes", Convert.ToBase64String([1, 2]))
            };
            journal.Apply(change);
            File.WriteAllText(path, "outside");
            // Content written by another party after Apply must block Restore, so "outside"
            // survives and the entry stays unrestored.
            try { journal.Restore(change); } catch (IOException) { }
            Assert(File.ReadAllText(path) == "outside" && change.Status != "restored");
        });
        Test("Tampered capture is rejected", () =>
        {
            string path = Path.Combine(dir, "tamper.sav"); File.WriteAllText(path, "original");
            var capture = FileVault.Capture(path);
            // Overwrites the stored blob named after the capture Id. RestorePlan must detect that
            // the blob no longer matches and throw IOException.
            File.WriteAllText(Path.Combine(FileVault.TestDirectory!, capture.Id + ".bin"), "tampered");
            bool rejected = false;
            try { FileVault.RestorePlan(capture); } catch (IOException) { rejected = true; }
            Assert(rejected);
        });
        Test("Binary file previews never expose the full payload", () =>
        {
            // A 10,000-byte payload must be summarised in under 150 characters, with the byte
            // count formatted as "10,000".
            string text = StateDisplay.Format(new ValueState(true, "FileBytes", Convert.ToBase64String(new byte[10_000])));
            Assert(text.Length < 150 && text.Contains("10,000"));
        });
        // Clears the capture redirect, since no later check uses the vault.
        FileVault.TestDirectory = null;
        // 39 is valid, while 0, NaN and 999 must all become null.
        Test("Temperature validation rejects non-readings", () => Assert(ThermalSensors.Valid(39) == 39 && ThermalSensors.Valid(0) == null && ThermalSensors.Valid(double.NaN) == null && ThermalSensors.Valid(999) == null));
        Test("Frame intervals calculate measured presentation rate", () =>
        {
            var frames = new FrameWindow(42);
            var now = DateTime.UtcNow;
            frames.Add("Application,ProcessID,SwapChainAddress,MsBetweenPresents", now);
            // Two 10 ms present intervals for process 42 give 1000/10 = 100 frames per second and
            // a 10 ms frame time.
            frames.Add("game.exe,42,0x1,10", now); frames.Add("game.exe,42,0x1,10", now);
            var measured = frames.Read(now);
            Assert(measured.Fps == 100 && measured.FrameMs == 10);
        });
        Test("FPS never mixes process or swap-chain rates", () =>
        {
            var frames = new FrameWindow(42);
            var now = DateTime.UtcNow;
            frames.Add("Application,ProcessID,SwapChainAddress,MsBetweenPresents", now);
            for (int i = 0; i < 3; i++) frames.Add("game.exe,42,0x1,20", now);
            for (int i = 0; i < 2; i++) frames.Add("game.exe,42,0x2,1", now);
            frames.Add("other.exe,99,0x1,1", now);
            // Only one swap chain of process 42 may count. Its 20 ms intervals give 50, which the
            // 1 ms intervals of another swap chain and of process 99 must not change.
            Assert(frames.Read(now).Fps == 50);
        });
        Test("Stale frames become unavailable rather than zero or frozen FPS", () =>
        {
            var frames = new FrameWindow(42);
            var now = DateTime.UtcNow;
            frames.Add("ProcessID,SwapChainAddress,MsBetweenPresents", now);
            frames.Add("42,0x1,10", now); frames.Add("42,0x1,10", now);
            // The same 10 ms samples read three seconds later must yield null, not 100 or 0.
            Assert(frames.Read(now.AddSeconds(3)).Fps == null);
        });
        Test("Invalid frame intervals and missing schemas are rejected", () =>
        {
            var frames = new FrameWindow(42);
            var now = DateTime.UtcNow;
            // A data row before any header cannot be mapped to columns and must be ignored.
            frames.Add("42,0x1,10", now);
            Assert(frames.Read(now).Fps == null);
            frames.Add("ProcessID,SwapChainAddress,MsBetweenPresents", now);
            // NaN, zero, negative, infinite and non-numeric intervals must all be discarded,
            // leaving no rate.
            foreach (string bad in new[] { "NaN", "0", "-5", "Infinity", "oops" }) frames.Add("42,0x1," + bad, now);
            Assert(frames.Read(now).Fps == null);
        });
        Test("Quoted CSV names and reordered metrics parse correctly", () =>
        {
            var frames = new FrameWindow(42);
            var now = DateTime.UtcNow;
            // Columns are in a different order, and the application name contains a quoted comma.
            // Two 20 ms intervals must still give 50.
            frames.Add("Application,MsBetweenPresents,SwapChainAddress,ProcessID", now);
            frames.Add("\"game, test.exe\",20,0x1,42", now);
            frames.Add("\"game, test.exe\",20,0x1,42", now);
            Assert(frames.Read(now).Fps == 50);
        });
        Test("FPS capture defaults unavailable and stop is idempotent", () =>
        {
            using var sample = new FpsCapture();
            // A capture that was never started is inactive and reports no FPS. Calling Stop twice
            // must not throw.
            Assert(!sample.Active && !sample.Read().Fps.HasValue);
            sample.Stop(); sample.Stop();
            Assert(!sample.Read().Fps.HasValue);
        });
        Test("Ten supplied premium model IDs are retained exactly", () =>
        {
            // The device list must hold these ten model strings in this exact order.
            Assert(Engine.Devices.Select(d => d.Model).SequenceEqual(new[] {
                "22081212C", "ASUS_AI2401", "ASUS_AI2201", "NX809J", "SM-S918B",
                "SM-S928B", "CPH2449", "V2320A", "KTUS-A0", "ASUS_I005DA"
            }));
        });
        Test("Premium profiles fit emulator custom manufacturer/model limits", () =>
        {
            // Each maker and model must be 1 to 20 characters.
            Assert(Engine.Devices.All(d => d.Maker.Length is > 0 and <= 20 && d.Model.Length is > 0 and <= 20));
        });
        Test("Every final premium model plan changes only real custom fields and restores typed Windows fixture values", () =>
        {
            string target = "HKCU|64|" + @"Software\GameloopFix-ModelFixture-" + Guid.NewGuid().ToString("N");
            using var host = new WindowsHost();
            try
            {
                // The target string splits on '|' into hive, view and key path. Index 2 is the key
                // path used to create the fixture key.
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(target.Split('|')[2])!;
                key.SetValue("VMDeviceManufacturer", "XIAOMI");
                key.SetValue("VMDeviceModel", "22081212C");
                key.SetValue("VMPhoneDevice", "Legacy label preserved");
                foreach (var selected in Engine.Devices)
                {
                    var settings = new Settings
                    {
                        Target = target,
                        Device = selected,
                        LoadedDevice = new Device("Fixture previous model", "fixture", "fixture", "fixture")
                    };
                    foreach (string name in new[] { "VMDeviceManufacturer", "VMDeviceModel", "VMPhoneDevice" })
                        settings.LoadedValues[name] = WindowsHost.RegRead(target, name);
                    // The reader passed in gives the live fixture values, so planning can compare
                    // them with the loaded snapshot.
                    var changes = GameLoopConfig.PlanEdited("studio", settings, n => WindowsHost.RegRead(target, n));
                    Assert(changes.All(c => c.Name is "VMDeviceManufacturer" or "VMDeviceModel" or "VMPhoneDevice"));
                    // A new journal per device keeps each device's entries apart. The finally
                    // restores them newest first, so the next device starts from the fixture
                    // values.
                    var journal = Fresh(host);
                    try
                    {
                        foreach (var change in changes) journal.Apply(change);
                        Assert(WindowsHost.RegRead(target, "VMDeviceManufacturer") == WindowsHost.Text(selected.Maker) &&
                            WindowsHost.RegRead(target, "VMDeviceModel") == WindowsHost.Text(selected.Model) &&
                            WindowsHost.RegRead(target, "VMPhoneDevice") == WindowsHost.Text(DeviceCatalog.ProfileName(selected)));
                    }
                    finally
                    {
                        // ToArray copies the reversed entries before restoring, so changes to
                        // Entries during Restore cannot affect the loop.
                        foreach (var change in journal.Entries.AsEnumerable().Reverse().ToArray()) journal.Restore(change);
                    }
                    // After every device, maker and model must be back at the fixture values
                    // XIAOMI and 22081212C.
                    Assert(WindowsHost.RegRead(target, "VMDeviceModel") == WindowsHost.Text("22081212C") &&
                        WindowsHost.RegRead(target, "VMDeviceManufacturer") == WindowsHost.Text("XIAOMI"));
                }
            }
            finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(target.Split('|')[2], false); }
        });
        Test("Premium model planner rejects stale and missing custom fields", () =>
        {
            var settings = new Settings { LoadedDevice = Engine.Devices[0], Device = Engine.Devices[1] };
            settings.LoadedValues["VMDeviceManufacturer"] = WindowsHost.Text("XIAOMI");
            settings.LoadedValues["VMDeviceModel"] = WindowsHost.Text("22081212C");
            bool rejected = false;
            // The reader returns a value different from the loaded snapshot, so the plan must be
            // refused as stale.
            try { GameLoopConfig.PlanEdited("studio", settings, _ => WindowsHost.Text("outside change")); }
            catch (IOException) { rejected = true; }
            Assert(rejected);
            settings.LoadedValues.Remove("VMDeviceModel"); rejected = false;
            // The reader now agrees with the snapshot, but one loaded field is missing. Planning
            // must still be refused.
            try { GameLoopConfig.PlanEdited("studio", settings, n => settings.LoadedValues[n]); }
            catch (IOException) { rejected = true; }
            Assert(rejected);
        });
        Test("iPad resolutions have their own complete 4:3 list", () =>
        {
            var selected = new ResolutionChoice("2048x1536", null);
            Assert(selected.ToString().Contains("2048"));
            Assert((GameLoopConfig.ValidateResolution(selected.Value) == (2048, 1536)));
            // There must be eight iPad entries, each recognised as iPad, and no normal resolution
            // recognised as iPad.
            Assert(GameLoopConfig.IpadResolutions.Length == 8 &&
                GameLoopConfig.IpadResolutions.All(GameLoopConfig.IsIpadResolution) &&
                !GameLoopConfig.NormalResolutions.Any(GameLoopConfig.IsIpadResolution));
        });
        Test("Supplied AIO runtime installers remain hash-verified", () =>
        {
            // Verify runs first and fails the check by throwing. The count assertion then pins the
            // list at 12 files, all applicable.
            AioRuntimesPackage.Verify();
            Assert(AioRuntimesPackage.Files.Length == 12 && AioRuntimesPackage.Applicable.Length == 12);
        });
        Test("Bundled Tencent and sensor setups pass pinned SHA256", () =>
        {
            foreach (var setup in BundledSetups.All) Assert(File.Exists(BundledSetups.Verify(setup)));
        });
        Test("Tampered setup definition cannot launch", () =>
        {
            bool rejected = false;
            // Copying a real setup with only its hash replaced must fail verification, so the
            // definition cannot be launched.
            try { BundledSetups.Verify(BundledSetups.All[0] with { Hash = "bad" }); }
            catch (IOException) { rejected = true; }
            Assert(rejected);
        });
        Test("Permanent removal rejects missing typed confirmation before any action", () =>
        {
            bool rejected = false;
            // "yes" is not the required typed confirmation. Remove must throw before acting on the
            // plan, which is empty anyway.
            try { GameLoopCleaner.Remove(new RemovalPlan("", [], [], [], []), "yes"); }
            catch (IOException) { rejected = true; }
            Assert(rejected);
        });
        Test("Cleaner refuses broad Windows and Tencent parent folders", () =>
        {
            foreach (string unsafeRoot in new[]
            {
                Path.GetPathRoot(dir)!,
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Path.GetTempPath(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tencent")
            })
            {
                bool rejected = false;
                // The drive root, the Windows folder, the temp folder and the Tencent folder under
                // LocalApplicationData must each be refused as a directory to clean.
                try { GameLoopCleaner.ValidateDirectory(unsafeRoot, Path.Combine(dir, "TxGameAssistant")); }
                catch (IOException) { rejected = true; }
                Assert(rejected);
            }
        });
        Test("Cleaner root must include an AppMarket installation marker", () =>
        {
            bool rejected = false;
            // The folder here has no AppMarket\AppMarket.exe marker, so it must not count as an
            // installation.
            try { GameLoopCleaner.ValidateInstall(Path.Combine(dir, "TxGameAssistant")); }
            catch (IOException) { rejected = true; }
            Assert(rejected);
        });
        Test("Cleaner cache planner selects supported fixture caches, excludes game data, and round-trips bytes", () =>
        {
            string game = Path.Combine(dir, "cache-fixture", "TxGameAssistant");
            string shader = Path.Combine(game, "ui", "ShaderCache", "shader.bin");
            string unrelated = Path.Combine(game, "ui", "game-save.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(shader)!);
            Directory.CreateDirectory(Path.Combine(game, "AppMarket"));
            File.WriteAllText(Path.Combine(game, "AppMarket", "AppMarket.exe"), "fixture");
            File.WriteAllText(shader, "shader bytes"); File.WriteAllText(unrelated, "keep");
            // The marker file is created so the folder looks installed. Of the two files, only the
            // one under ShaderCache may be collected as a cache.
            var planned = GameLoopCleaner.CollectCacheFiles(game)
                .Where(c => GameLoopCleaner.Within(c.Target, game)).ToArray();
            // Exactly one file is planned, and it is the shader file. game-save.bin must not be
            // planned.
            Assert(planned.Length == 1 && planned[0].Target == shader);
            using var host = new WindowsHost(); var journal = Fresh(host);
            var change = planned[0]; change.Module = "isolated-cache-fixture";
            try
            {
                journal.Apply(change);
                Assert(!File.Exists(shader) && File.ReadAllText(unrelated) == "keep");
            }
            finally
            {
                // Restores newest first in a finally, so the shader file comes back even if the
                // assertion above failed.
                foreach (var restored in journal.Entries.AsEnumerable().Reverse().ToArray()) journal.Restore(restored);
            }
            Assert(File.ReadAllText(shader) == "shader bytes" && File.ReadAllText(unrelated) == "keep");
        });
        Test("Bounded permanent remover deletes only its reviewed fixture tree", () =>
        {
            string parent = Path.Combine(dir, "removal-fixture");
            string game = Path.Combine(parent, "TxGameAssistant");
            string personalFile = Path.Combine(parent, "personal.txt");
            Directory.CreateDirectory(Path.Combine(game, "ui", "nested"));
            Directory.CreateDirectory(Path.Combine(game, "AppMarket"));
            File.WriteAllText(Path.Combine(game, "AppMarket", "AppMarket.exe"), "fixture only");
            File.WriteAllText(Path.Combine(game, "ui", "nested", "cache.bin"), "fixture cache");
            File.WriteAllText(personalFile, "keep");
            GameLoopCleaner.ValidateInstall(game);
            // Deletes the reviewed tree with itself as the allowed root. The sibling personal.txt
            // outside it must survive.
            GameLoopCleaner.DeleteReviewedDirectory(game, game);
            Assert(!Directory.Exists(game) && File.ReadAllText(personalFile) == "keep");
        });
        Test("Cleaner rejects a reparse point before deleting any fixture files", () =>
        {
            string parent = Path.Combine(dir, "link-fixture");
            string game = Path.Combine(parent, "TxGameAssistant");
            string outside = Path.Combine(parent, "outside");
            string link = Path.Combine(game, "linked");
            Directory.CreateDirectory(game); Directory.CreateDirectory(outside);
            File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
            try
            {
                // Creates a directory junction inside the game folder that points outside it, and
                // checks that it really is a junction.
                PowerShellBridge.Run("$null=New-Item -ItemType Junction -Path $d.link -Target $d.target; if((Get-Item -LiteralPath $d.link -Force).LinkType -ne 'Junction'){throw 'Junction fixture not created'}", new { link, target = outside });
                Assert((File.GetAttributes(link) & FileAttributes.ReparsePoint) != 0);
                bool rejected = false;
                // Deletion must refuse on finding the reparse point. The game folder and the file
                // behind the junction must stay.
                try { GameLoopCleaner.DeleteReviewedDirectory(game, game); }
                catch (IOException) { rejected = true; }
                Assert(rejected && Directory.Exists(game) && File.ReadAllText(Path.Combine(outside, "keep.txt")) == "keep");
            }
            finally { if (Directory.Exists(link)) Directory.Delete(link, false); }
        });
        Test("Cleaner path scope does not accept prefix siblings", () =>
        {
            string target = Path.Combine(dir, "TxGameAssistant");
            // "-other" siblings and paths that leave through ".." must not count as inside, even
            // though their text starts with the root.
            Assert(GameLoopCleaner.Within(Path.Combine(target, "ui", "aow.exe"), target) &&
                !GameLoopCleaner.Within(target + "-other\\file", target) &&
                !GameLoopCleaner.Within(Path.Combine(target, "..", "outside"), target));
        });
        Test("Destroy terminates an owned fixture and preserves an unrelated same-name process", () =>
        {
            string game = Path.Combine(dir, "process-fixture", "TxGameAssistant");
            string owned = Path.Combine(game, "AppMarket", "AppMarket.exe");
            string unrelated = Path.Combine(dir, "unrelated", "AppMarket.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(owned)!);
            Directory.CreateDirectory(Path.GetDirectoryName(unrelated)!);
            // Copies of cmd.exe named AppMarket.exe are placed inside and outside the fixture
            // install. This gives two processes with the same name.
            File.Copy(Path.Combine(Environment.SystemDirectory, "cmd.exe"), owned);
            File.Copy(Path.Combine(Environment.SystemDirectory, "cmd.exe"), unrelated);
            using var target = StartFixture(owned);
            using var other = StartFixture(unrelated);
            try
            {
                var targetProcess = new CleanerProcess(target.Id, WindowsHost.IdentityOf(target), "AppMarket", owned);
                var otherProcess = new CleanerProcess(other.Id, WindowsHost.IdentityOf(other), "AppMarket", unrelated);
                // Destroy gets both processes but may end only the one whose executable lies under
                // the game root.
                GameLoopCleaner.Destroy([targetProcess, otherProcess], game);
                Assert(target.HasExited && !other.HasExited);
            }
            finally
            {
                if (!target.HasExited) target.Kill();
                if (!other.HasExited) other.Kill();
            }
        });
        Test("Destroy rejects a recycled process identity without killing its fixture", () =>
        {
            string game = Path.Combine(dir, "recycle-fixture", "TxGameAssistant");
            string owned = Path.Combine(game, "AppMarket", "AppMarket.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(owned)!);
            File.Copy(Path.Combine(Environment.SystemDirectory, "cmd.exe"), owned);
            // "/k" with redirected input keeps cmd waiting, so the process stays alive until it is
            // killed.
            using var target = Process.Start(new ProcessStartInfo(owned, "/k") { UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
            try
            {
                // The identity's suffix does not match the live process, so Destroy must leave it
                // running.
                var stale = new CleanerProcess(target.Id, target.Id + ":1", "AppMarket", owned);
                GameLoopCleaner.Destroy([stale], game);
                Assert(!target.HasExited);
            }
            finally { if (!target.HasExited) target.Kill(); }
        });
        Test("Network diagnostics separate loss and jitter", () =>
        {
            // Five probes with one missing give 4 replies, 20 % loss and an average of
            // (10+20+40+50)/4 = 30. The test expects a jitter of 10.
            var summary = NetworkDiagnostics.Summarize(new double?[] { 10, 20, null, 40, 50 });
            Assert(summary.Sent == 5 && summary.Replies == 4 && summary.LossPercent == 20 &&
                summary.AverageMs == 30 && summary.JitterMs == 10);
        });
        Test("No ICMP replies cannot become zero latency", () =>
        {
            // Two probes with no replies must give 100 % loss and no average or jitter, rather
            // than 0 ms.
            var summary = NetworkDiagnostics.Summarize(new double?[2]);
            Assert(summary.LossPercent == 100 && !summary.AverageMs.HasValue && !summary.JitterMs.HasValue);
        });
        Test("Network probe rejects command/URL endpoint input", () =>
        {
            bool rejected = false;
            // An input containing a URL scheme and a semicolon must be refused with
            // ArgumentException before any probe.
            try { NetworkDiagnostics.Probe("https://bad/;cmd", CancellationToken.None).GetAwaiter().GetResult(); }
            catch (ArgumentException) { rejected = true; }
            Assert(rejected);
        });
        Test("Tiny FPS HUD clamps within game client on negative-coordinate displays", () =>
        {
            // The client spans negative x up to 0. The expected position -144 equals 0-132-12, and
            // the second expectation is 12.
            var position = GameFpsHud.Position(-1920, 0, 0, 1080, 132, 32);
            Assert(position.Item1 == -144 && position.Item2 == 12);
            // The client here is smaller than the 132x32 HUD, so the position is expected at (0,
            // 0).
            position = GameFpsHud.Position(0, 0, 80, 20, 132, 32);
            Assert(position.Item1 == 0 && position.Item2 == 0);
        });
        Test("GameLoop-only FPS never fabricates a reading without a capture", () =>
        {
            using var capture = new FpsCapture();
            Assert(!capture.ReadGameLoop().Fps.HasValue && !capture.ReadGameLoop().FrameMs.HasValue);
        });
        Test("Global frame selection stays in the verified aow engine family", () =>
        {
            var now = DateTime.UtcNow;
            // The snapshot's pid list contains 10, 20 and 21; process 99 is outside it.
            var snapshot = new GameLoopRuntimeSnapshot(10, 20, new[] { 10, 20, 21 });
            var candidates = new[]
            {
                new FrameCandidate(99, "aow_exe.exe", "foreign", 144, 7, 90, now),
                new FrameCandidate(20, "aow_exe.exe", "engine", 60, 16, 30, now),
                new FrameCandidate(21, "aow_exe.exe", "helper", 75, 13, 40, now),
                new FrameCandidate(10, "AndroidEmulatorEn.exe", "window", 30, 33, 10, now)
            };
            // With no preference, the foreign 144 FPS process 99 is ignored and pid 21 is chosen.
            // With preference 20, that process must be chosen instead.
            Assert(GameLoopRuntime.ChooseFrame(candidates, snapshot, null)?.ProcessId == 21);
            Assert(GameLoopRuntime.ChooseFrame(candidates, snapshot, 20)?.ProcessId == 20);
            // When the second snapshot field is null, no frame may be chosen, even though
            // candidate 10 is in the list.
            Assert(GameLoopRuntime.ChooseFrame(candidates, new GameLoopRuntimeSnapshot(10, null, new[] { 10 }), null) == null);
        });
        // The launch checks share the same temporary directory; the feature suite takes no
        // directory.
        results.AddRange(GameLoopLaunchTests.Run(dir));
        results.AddRange(FeatureTests.Run());
        string report = string.Join(Environment.NewLine, results);
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "test-results.txt"), report);
        // INFO lines never count as failures. Only a line starting with FAIL makes the exit code
        // 1.
        return results.Any(x => x.StartsWith("FAIL")) ? 1 : 0;
    }

    /// <summary>
    /// Throws a plain Exception, which Test catches and records as a FAIL line.
    /// </summary>
    static void Assert(bool v) { if (!v) throw new Exception("Assertion failed"); }
    /// <summary>
    /// Every call targets the same Target and Name. Repeated calls therefore address one journaled
    /// value, and its default After of Dword(1) is the no-op value in the no-op check.
    /// </summary>
    static Change Change() => new() { Target = "test", Name = "value", After = WindowsHost.Dword(1) };
    static ValueState SaveState(byte[] bytes) => new(true, "PubgSave", Convert.ToBase64String(bytes));
    /// <summary>
    /// Expects the unedited source and writes the graphics edit of it, using a fixed target and
    /// name.
    /// </summary>
    static Change Change(byte[] source, GraphicsProfile profile) => new()
    {
        Kind = "pubg-save", Target = "fixture", Name = "Active.sav",
        ExpectedBefore = SaveState(source), After = SaveState(PubgGraphics.Edit(source, profile))
    };
    /// <summary>
    /// Uses the same PubgSave kind and base64 encoding as SaveState, so comparing states compares
    /// the raw save bytes.
    /// </summary>
    static ValueState ReviewState(byte[] bytes) => new(true, "PubgSave", Convert.ToBase64String(bytes));
    /// <summary>
    /// The joystick change pairs an expected state with an After state.
    /// </summary>
    static Change Change(ValueState expected, ValueState after) => new()
    {
        Module = "joystick-speed", Kind = "joystick-xml", Target = "fixture", Name = "Four WASD speed values",
        ExpectedBefore = expected, After = after
    };
    /// <summary>
    /// Starts an executable with "/k" and redirected streams so the fixture stays alive until
    /// killed.
    /// </summary>
    static Process StartFixture(string path) => Process.Start(new ProcessStartInfo(path, "/k") { UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
    /// <summary>
    /// An in-memory IChangeHost holding one value for every change. Journal rules can be checked
    /// without the registry or files.
    /// </summary>
    sealed class FakeHost : IChangeHost
    {
        /// <summary>
        /// FailWrite makes Write throw before storing. IgnoreWrite makes it accept silently while
        /// keeping the old value, so a read-back check sees a mismatch.
        /// </summary>
        public bool FailWrite, IgnoreWrite;
        /// <summary>
        /// Starts absent with kind "None", which stands for a value that does not exist yet.
        /// </summary>
        public ValueState Value = new(false, "None", "");
        /// <summary>
        /// Ignores the change and returns the single shared value, so every target and name read
        /// the same state.
        /// </summary>
        public ValueState Read(Change c) => Value;
        public void Write(Change c, ValueState v)
        {
            if (FailWrite) throw new IOException("Injected failure");
            if (!IgnoreWrite) Value = v;
        }
    }
}
