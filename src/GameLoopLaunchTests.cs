/*
 * Builds a throwaway GameLoop install tree under the test directory, fills it with copies of the
 * running executable, and runs a series of named checks against GameLoopLauncher, GameLoopConfig,
 * GameLoopConnection and WindowsHost, producing one PASS or FAIL line per check. The
 * launch-selection file in WindowsHost.StateDir is captured as bytes first, and the finally block
 * puts it back or removes it, so the checks can overwrite it freely. The checks share the fixture
 * and run in order, so later ones rely on files earlier ones created, such as the ui folder and
 * AOW_Rootfs_100. A failing check never stops the rest.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace GameloopFix;

/// <summary>GameLoop launch selection regression tests.</summary>
public static class GameLoopLaunchTests
{
    /// <summary>Runs isolated launch-selection checks.</summary>
    public static IEnumerable<string> Run(string testDirectory)
    {
        var results = new List<string>();
        // The exact, case-sensitive "--self-test" argument must be present, because the checks
        // below overwrite the selection file in StateDir and only restore it when the run ends.
        if (!Environment.GetCommandLineArgs().Contains("--self-test", StringComparer.Ordinal))
            throw new InvalidOperationException("GameLoop launch fixtures require isolated self-test state.");
        var fixture = Path.Combine(testDirectory, "game-loop-launch-fixtures");
        var root = Path.Combine(fixture, "TxGameAssistant");
        var launcher = Path.Combine(root, "AppMarket", "AppMarket.exe");
        // This sibling folder's name starts with the root folder's full name, so a plain
        // string-prefix test would wrongly place other.exe inside the installation; the selection
        // checks expect it to be rejected.
        var outside = Path.Combine(fixture, "TxGameAssistant-copy", "other.exe");
        var link = Path.Combine(fixture, "working-shortcut.lnk");
        var otherLink = Path.Combine(fixture, "foreign-shortcut.lnk");
        var selectionPath = Path.Combine(WindowsHost.StateDir, "gameloop-launch.json");
        // A null snapshot means no selection file existed, and the finally block then deletes any
        // file the checks left instead of rewriting it.
        var saved = File.Exists(selectionPath) ? File.ReadAllBytes(selectionPath) : null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(launcher)!);
            Directory.CreateDirectory(Path.GetDirectoryName(outside)!);
            // Copying the running executable gives the fixture a genuine PE binary. A null
            // ProcessPath throws inside the try, so cleanup still runs before the exception leaves
            // Run.
            File.Copy(Environment.ProcessPath ?? throw new IOException("Test executable unavailable."), launcher, true);
            File.Copy(launcher, outside, true);
            // The Android engine path under ui is not created here; the later checks derive
            // edition and root variants from this value with `with`.
            var install = new GameLoopInstallation(root, launcher, Path.Combine(root, "ui", "AndroidEmulatorEx.exe"), "Fixture", "1", "1", "64-bit");
            // InstallRootOf is expected to return the parent of an AppMarket or ui folder,
            // matching the AppMarket name case-insensitively, and otherwise the launcher's own
            // folder.
            Run("GameLoop root detection handles nested and flat launcher layouts", results, () =>
            {
                Assert(GameLoopLauncher.InstallRootOf(launcher) == root, "Nested AppMarket root incorrect.");
                Assert(GameLoopLauncher.InstallRootOf(Path.Combine(root, "ui", "AppMarket.exe")) == root, "Nested ui root incorrect.");
                Assert(GameLoopLauncher.InstallRootOf(Path.Combine(root, "AppMarket.exe")) == root, "Flat install root incorrect.");
                Assert(GameLoopLauncher.InstallRootOf(Path.Combine(root, "APPMARKET", "AppMarket.exe")) == root, "AppMarket folder comparison is case-sensitive.");
            });
            Run("GameLoop PE reader identifies real binary and rejects malformed file", results, () =>
            {
                string binary = GameLoopLauncher.PeArchitecture(launcher);
                // Any of the three architecture strings passes because the result depends on how
                // the test executable was built; a text file must give "Unknown" rather than
                // throw.
                Assert(binary is "32-bit" or "64-bit" or "ARM64", "Fixture executable architecture unavailable.");
                var invalid = Path.Combine(fixture, "not-a-binary.exe");
                File.WriteAllText(invalid, "not a PE file");
                Assert(GameLoopLauncher.PeArchitecture(invalid) == "Unknown", "Malformed executable misidentified.");
            });
            Run("TGB and Global settings follow each installation's product metadata", results, () =>
            {
                var config = Path.Combine(root, "ui", "Config.ini");
                Directory.CreateDirectory(Path.GetDirectoryName(config)!);
                // The config has KeyName in both Product and Engine sections, and only the Product
                // value may count; the edition name must not decide the key, and a Global edition
                // with no config falls back to MobileGamePC.
                var tgb = install with { Edition = "TGB Chinese" };
                File.WriteAllText(config, "[Product]\nKeyName = MobileGamePC\n[Engine]\nKeyName = TxGameAssistant\n");
                Assert(GameLoopConfig.ProductKeyName(tgb) == "MobileGamePC", "TGB product key was inferred from the edition instead of the installed config.");
                File.WriteAllText(config, "[Product]\nKeyName = TxGameAssistant\n");
                Assert(GameLoopConfig.ProductKeyName(tgb) == "TxGameAssistant", "Selected TGB product key was not read.");
                var global = install with { Edition = "GameLoop Global" };
                File.Delete(config);
                Assert(GameLoopConfig.ProductKeyName(global) == "MobileGamePC", "Missing Global metadata did not use the safe Global default.");
            });
            Run("Installer ADB targets only a unique HKCU key for each installed product", results, () =>
            {
                // Targets are encoded as hive|view|subkey. MatchingUserTarget must return the
                // single HKCU entry for the product: an HKLM match is ignored, another product's
                // key is never substituted, and two HKCU views of the same key give null rather
                // than a pick.
                var global = @"HKCU|64|Software\Tencent\MobileGamePC";
                var tgb = @"HKCU|64|Software\Tencent\TxGameAssistant";
                var machine = @"HKLM|64|Software\Tencent\MobileGamePC";
                Assert(GameLoopConfig.MatchingUserTarget("MobileGamePC", new[] { machine, global, tgb }) == global,
                    "Global ADB target was not scoped to its user key.");
                Assert(GameLoopConfig.MatchingUserTarget("TxGameAssistant", new[] { machine, global, tgb }) == tgb,
                    "TGB ADB target was not scoped to its user key.");
                Assert(GameLoopConfig.MatchingUserTarget("MobileGamePC", new[] { machine, tgb }) is null,
                    "A missing Global preference was silently redirected to TGB.");
                Assert(GameLoopConfig.MatchingUserTarget("MobileGamePC", new[] { global, @"HKCU|32|Software\Tencent\MobileGamePC" }) is null,
                    "Ambiguous user views were silently selected.");
            });
            Run("Installed Android engine architecture is independent of Windows launcher", results, () =>
            {
                var backend = Path.Combine(root, "AOW_Rootfs_100");
                Directory.CreateDirectory(backend);
                var config = Path.Combine(backend, "comp_ver.conf");
                // comp_ver.conf must name the same architecture for ui and rootfs: x64 in both
                // gives "64-bit", x86 in both gives "32-bit", and a mismatch gives "Unknown".
                File.WriteAllText(config, "{\"ui\":{\"comp_ver\":\"x64\"},\"rootfs\":{\"comp_ver\":\"x64\"}}");
                Assert(GameLoopLauncher.InstalledAndroidArchitecture(root) == "64-bit", "64-bit engine was not recognized.");
                File.WriteAllText(config, "{\"ui\":{\"comp_ver\":\"x86\"},\"rootfs\":{\"comp_ver\":\"x86\"}}");
                Assert(GameLoopLauncher.InstalledAndroidArchitecture(root) == "32-bit", "32-bit engine was not recognized.");
                File.WriteAllText(config, "{\"ui\":{\"comp_ver\":\"x64\"},\"rootfs\":{\"comp_ver\":\"x86\"}}");
                Assert(GameLoopLauncher.InstalledAndroidArchitecture(root) == "Unknown", "Conflicting engine metadata was presented as a verified bitness.");
            });
            Run("TGB remembers only verified architecture for the unchanged installed rootfs", results, () =>
            {
                var backend = Path.Combine(root, "AOW_Rootfs_100");
                // With the metadata file removed, only the remembered value can supply an
                // architecture. 100 matches the AOW_Rootfs_100 folder, and the recorded value must
                // apply only while rootfs.bin keeps its current content.
                File.Delete(Path.Combine(backend, "comp_ver.conf"));
                var rootfs = Path.Combine(backend, "rootfs.bin");
                File.WriteAllBytes(rootfs, [1, 2, 3, 4]);
                Assert(GameLoopLauncher.InstalledAndroidArchitecture(root) == "Unknown", "A rootfs without verified metadata was guessed.");
                GameLoopLauncher.RememberVerifiedTgbArchitecture(root, 100, "32-bit");
                Assert(GameLoopLauncher.InstalledAndroidArchitecture(root) == "32-bit"
                    && GameLoopLauncher.TgbEngines(install).Single().Architecture == "32-bit",
                    "Verified TGB architecture was not shown for its installed engine.");
                // Appending bytes changes rootfs.bin, so the architecture remembered for its old
                // content must stop being reported.
                File.AppendAllText(rootfs, "updated");
                Assert(GameLoopLauncher.InstalledAndroidArchitecture(root) == "Unknown", "Changed TGB rootfs reused stale architecture.");
            });
            Run("Global launches its detected AppMarket while TGB launches its selected Android engine", results, () =>
            {
                var androidEn = Path.Combine(root, "ui", "AndroidEmulatorEn.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(androidEn)!);
                // TgbLaunch is expected to pick this ui\AndroidEmulatorEn.exe copy and pass "-vm
                // 100", where 100 comes from the single AOW_Rootfs_100 folder.
                File.Copy(launcher, androidEn, true);
                var global = install with { Edition = "GameLoop Global" };
                var globalLaunch = GameLoopLauncher.GlobalLaunch(global);
                Assert(globalLaunch.Selection.Path == launcher
                    && globalLaunch.Selection.Root == root
                    && globalLaunch.Arguments == "",
                    "Global launch did not use this installation's AppMarket.exe.");
                // The base install has Edition "Fixture", which GlobalLaunch must refuse;
                // TgbLaunch accepts it, but it must refuse the "GameLoop Global" variant.
                AssertRejected(() => GameLoopLauncher.GlobalLaunch(install));
                var tgbLaunch = GameLoopLauncher.TgbLaunch(install);
                Assert(tgbLaunch.Selection.Path == androidEn
                    && tgbLaunch.Selection.Root == root
                    && tgbLaunch.Arguments == "-vm 100",
                    "TGB launch did not select its installed Android engine.");
                AssertRejected(() => GameLoopLauncher.TgbLaunch(global));
                // A second rootfs folder leaves two candidate engines, so TgbLaunch must refuse to
                // choose. The folder is removed again so the later checks still see a single
                // engine.
                Directory.CreateDirectory(Path.Combine(root, "AOW_Rootfs_101"));
                AssertRejected(() => GameLoopLauncher.TgbLaunch(install));
                Directory.Delete(Path.Combine(root, "AOW_Rootfs_101"));
            });
            Run("Graphics connection changes only disabled ADB with an exact original", results, () =>
            {
                var user = @"HKCU|64|Software\Tencent\MobileGamePC";
                // PlanEnableAdb reads the current AdbDisable DWORD: 1 yields a change to 0 with
                // ExpectedBefore 1, 0 yields null, and any other value, such as 3 below, throws
                // IOException.
                var change = GameLoopConnection.PlanEnableAdb(user, WindowsHost.Dword(1));
                Assert(change is not null && change.Name == "AdbDisable" && change.ExpectedBefore == WindowsHost.Dword(1)
                    && change.After == WindowsHost.Dword(0), "ADB enable change is not scoped.");
                // Only module graphics-connection, an HKCU target, name AdbDisable and After 0
                // together pass; each negative case below changes exactly one of these.
                Assert(WindowsHost.IsLiveAdbPreference(change), "The one safe live ADB preference was blocked.");
                Assert(!WindowsHost.IsLiveAdbPreference(new Change { Module = "resources", Target = user, Name = "AdbDisable", After = WindowsHost.Dword(0) })
                    && !WindowsHost.IsLiveAdbPreference(new Change { Module = "graphics-connection", Target = user, Name = "VMCpuCount", After = WindowsHost.Dword(0) })
                    && !WindowsHost.IsLiveAdbPreference(new Change { Module = "graphics-connection", Target = user.Replace("HKCU", "HKLM"), Name = "AdbDisable", After = WindowsHost.Dword(0) })
                    && !WindowsHost.IsLiveAdbPreference(new Change { Module = "graphics-connection", Target = user, Name = "AdbDisable", After = WindowsHost.Dword(1) }),
                    "A different GameLoop setting or machine key was allowed while the emulator is open.");
                Assert(GameLoopConnection.PlanEnableAdb(user, WindowsHost.Dword(0)) is null, "Already enabled ADB should not be rewritten.");
                var rejected = false;
                try { GameLoopConnection.PlanEnableAdb(user, WindowsHost.Dword(3)); }
                catch (IOException) { rejected = true; }
                Assert(rejected, "Unknown ADB value was overwritten.");
            });
            Run("Live Studio writes are limited to selected GameLoop preferences", results, () =>
            {
                var user = @"HKCU|64|Software\Tencent\TxGameAssistant";
                // Modules studio and resolution may write the named HKCU values while Android is
                // running; the resources module, an HKLM target or an unknown value name must each
                // be refused.
                Assert(WindowsHost.IsLiveStudioChange(new Change { Module = "studio", Target = user, Name = "VMCpuCount", After = WindowsHost.Dword(8) })
                    && WindowsHost.IsLiveStudioChange(new Change { Module = "resolution", Target = user, Name = "VMResWidth", After = WindowsHost.Dword(1920) }),
                    "Studio engine and resolution preferences were blocked while Android is open.");
                Assert(!WindowsHost.IsLiveStudioChange(new Change { Module = "resources", Target = user, Name = "VMCpuCount", After = WindowsHost.Dword(8) })
                    && !WindowsHost.IsLiveStudioChange(new Change { Module = "studio", Target = user.Replace("HKCU", "HKLM"), Name = "VMCpuCount", After = WindowsHost.Dword(8) })
                    && !WindowsHost.IsLiveStudioChange(new Change { Module = "studio", Target = user, Name = "UnexpectedValue", After = WindowsHost.Dword(8) }),
                    "An unrelated or machine-wide setting was allowed as a live Studio write.");
            });
            Run("GameLoop .exe selection persists and is read back in QA state", results, () =>
            {
                // Read must return a selection equal to what Save returned. The StateDir check
                // confirms these writes land in a directory ending in qa-state.
                var saved = GameLoopLauncher.Save(launcher, install);
                Assert(saved.Path == launcher && GameLoopLauncher.Read(install) == saved, "Saved .exe selection did not round-trip.");
                Assert(WindowsHost.StateDir.EndsWith("qa-state", StringComparison.OrdinalIgnoreCase), "Selection did not stay in QA state.");
            });
            Run("GameLoop launch selection rejects prefix sibling, missing and non-exe", results, () =>
            {
                AssertRejected(() => GameLoopLauncher.Save(outside, install));
                AssertRejected(() => GameLoopLauncher.Save(Path.Combine(root, "missing.exe"), install));
                var document = Path.Combine(root, "readme.txt");
                File.WriteAllText(document, "fixture");
                AssertRejected(() => GameLoopLauncher.Save(document, install));
                // This relies on the earlier round-trip check having saved the launcher; each of
                // the three rejected saves must leave that selection in place.
                Assert(GameLoopLauncher.Read(install)?.Path == launcher, "Rejected selection replaced saved source.");
            });
            Run("GameLoop shortcut selection resolves only installed target", results, () =>
            {
                // The link to the launcher lies inside the installation and is accepted; the link
                // to the prefix-sibling copy must be rejected without replacing the saved link.
                CreateShortcut(link, launcher);
                CreateShortcut(otherLink, outside);
                var saved = GameLoopLauncher.Save(link, install);
                Assert(GameLoopLauncher.Read(install) == saved, "Safe shortcut did not round-trip.");
                AssertRejected(() => GameLoopLauncher.Save(otherLink, install));
                Assert(GameLoopLauncher.Read(install) == saved, "Foreign shortcut replaced saved source.");
            });
            Run("GameLoop changed shortcut target invalidates saved selection", results, () =>
            {
                GameLoopLauncher.Save(link, install);
                // Simulates a changed shortcut target and expects the safe resolver to clear it.
                CreateShortcut(link, outside);
                // Read re-resolves the saved shortcut, so a target that now points outside the
                // installation must yield null.
                Assert(GameLoopLauncher.Read(install) is null, "Changed shortcut still considered valid.");
            });
            Run("GameLoop corrupt and different-install selections require first-use choice", results, () =>
            {
                GameLoopLauncher.Save(launcher, install);
                // A selection saved for one root must not be returned for an installation with
                // another Root, and unparsable JSON must make Read return null rather than throw.
                Assert(GameLoopLauncher.Read(install with { Root = Path.Combine(fixture, "different-install") }) is null, "Selection crossed installations.");
                File.WriteAllText(selectionPath, "{corrupt-json");
                Assert(GameLoopLauncher.Read(install) is null, "Corrupt selection was accepted.");
            });
        }
        finally
        {
            // The state directory is created again before the snapshot is restored, so writing the
            // bytes back cannot fail for lack of a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(selectionPath)!);
            if (saved is null) { if (File.Exists(selectionPath)) File.Delete(selectionPath); }
            else File.WriteAllBytes(selectionPath, saved);
            // Recursive delete removes every fixture file, copies and shortcuts included, whether
            // or not the checks passed.
            if (Directory.Exists(fixture)) Directory.Delete(fixture, true);
        }
        return results;
    }

    /// <summary>
    /// Any exception from the body becomes a FAIL line holding the whole exception text, stack
    /// trace included, and the remaining checks still run.
    /// </summary>
    private static void Run(string name, List<string> results, Action body)
    {
        try
        {
            body();
            results.Add("PASS " + name);
        }
        catch (Exception ex)
        {
            results.Add("FAIL " + name + ": " + ex);
        }
    }

    /// <summary>
    /// A plain Exception carries the message, which Run then records in the FAIL line.
    /// </summary>
    internal static void Assert(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    /// <summary>
    /// Only IOException counts as rejection. Any other exception reaches Run as a FAIL with its own
    /// text, and a normal return fails with the generic message.
    /// </summary>
    internal static void AssertRejected(Action action)
    {
        var rejected = false;
        try { action(); }
        catch (IOException) { rejected = true; }
        Assert(rejected, "Unsafe launch source was accepted.");
    }

    internal static void CreateShortcut(string shortcut, string target)
    {
        // The WScript.Shell COM object is late-bound through dynamic, so a missing ProgID surfaces
        // as IOException, the same type the rejection checks treat as refusal.
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Windows shortcut service unavailable.");
        dynamic shell = Activator.CreateInstance(type)!;
        dynamic link = shell.CreateShortcut(shortcut);
        try
        {
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            // Save writes the .lnk file to disk; the finally releases both COM objects even when
            // setting a property throws.
            link.Save();
        }
        finally { Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
    }
}
