/*
 * Checks and runs the bundled Visual C++ runtime installers from a fixed folder under the
 * application directory. Each Files entry gives an installer name, the expected value of
 * WindowsHost.Hash for it, and its silent-install arguments. Applicable narrows the list to the
 * x86 installers on a 32-bit OS. InstallAllAsync verifies the whole set first, re-hashes each file
 * just before launch, runs the installers elevated one at a time in list order, and returns a
 * per-installer summary.
 */
using System.Diagnostics;
using System.IO;

namespace GameloopFix;

public sealed record AioRuntime(string Name, string Sha256, string Arguments);

public static class AioRuntimesPackage
{
    public static string Root => Path.Combine(AppContext.BaseDirectory, "AdvancedOptimization", "AioRuntimes");

    /// <summary>
    /// On a 64-bit OS every entry is used, both x86 and x64. Otherwise only names containing "_x86"
    /// (case ignored) are kept, so the twelve listed installers shrink to six.
    /// </summary>
    public static AioRuntime[] Applicable => Environment.Is64BitOperatingSystem ? Files :
        [.. Files.Where(f => f.Name.Contains("_x86", StringComparison.OrdinalIgnoreCase))];

    public static void Verify()
    {
        WindowsHost.EnsureNoReparse(Root);
        foreach (var f in Applicable)
        {
            var path = Path.Combine(Root, f.Name);
            WindowsHost.EnsureNoReparse(path);
            // A missing file and a hash mismatch raise the same IOException naming the installer.
            // The hex comparison ignores case, so upper- and lowercase digests both match.
            if (!File.Exists(path) || !WindowsHost.Hash(path).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"AIO runtime installer is missing or changed: {f.Name}");
        }
    }

    public static async Task<string> InstallAllAsync(Action<string> progress)
    {
        // Verifying everything up front means nothing is launched if any applicable installer is
        // missing or different. The later per-file check catches a file that changed between this
        // check and its launch.
        Verify();
        var result = new List<string>();
        var restart = false;
        foreach (var file in Applicable)
        {
            var path = Path.Combine(Root, file.Name);
            if (!WindowsHost.Hash(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Installer changed before launch: {file.Name}");
            progress($"Installing {file.Name}…");
            // Verb "runas" requests elevation, which needs UseShellExecute to be true. The working
            // directory is set to the installer folder.
            var startInfo = new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = file.Arguments,
                WorkingDirectory = Root
            };
            // Process.Start can return null here, and that case is treated as a failed launch.
            using var process = Process.Start(startInfo) ?? throw new IOException($"Windows did not start {file.Name}");
            await process.WaitForExitAsync();
            // Exit code 3010 is reported as "restart requested" and sets the restart flag. Exit
            // code 1638 is reported as a newer version already installed. Any other nonzero code
            // throws and lists the installers that already finished, and those are not undone.
            if (process.ExitCode == 3010) restart = true;
            else if (process.ExitCode != 0 && process.ExitCode != 1638)
                throw new IOException($"{file.Name} exited with code {process.ExitCode}. Completed before failure: {string.Join(", ", result)}");
            result.Add($"{file.Name}{(process.ExitCode == 1638 ? " (newer version already installed)" : process.ExitCode == 3010 ? " (restart requested)" : " (installed)")}");
        }
        // For example, codes 0 then 3010 for installers a and b give "a (installed)\nb (restart
        // requested)\nRestart Windows to finish runtime setup."
        return string.Join("\n", result) + (restart ? "\nRestart Windows to finish runtime setup." : "");
    }

    /// <summary>
    /// The list order is the install order, oldest runtime first with x86 before x64 in each pair.
    /// The arguments differ between installer generations and are passed as given.
    /// </summary>
    public static readonly AioRuntime[] Files =
    [
        new("vcredist2005_x86.exe", "4EE4DA0FE62D5FA1B5E80C6E6D88A4A2F8B3B140C35DA51053D0D7B72A381D29", "/q"),
        new("vcredist2005_x64.exe", "0551A61C85B718E1FA015B0C3E3F4C4EEA0637055536C00E7969286B4FA663E0", "/q"),
        new("vcredist2008_x86.exe", "6B3E4C51C6C0E5F68C8A72B497445AF3DBF976394CBB62AA23569065C28DEEB6", "/qb"),
        new("vcredist2008_x64.exe", "B811F2C047A3E828517C234BD4AA4883E1EC591D88FAD21289AE68A6915A6665", "/qb"),
        new("vcredist2010_x86.exe", "67313B3D1BC86E83091E8DE22981F14968F1A7FB12EB7AD467754C40CD94CC3D", "/passive /norestart"),
        new("vcredist2010_x64.exe", "CC7EC044218C72A9A15FCA2363BAED8FC51095EE3B2A7593476771F9EBA3D223", "/passive /norestart"),
        new("vcredist2012_x86.exe", "B924AD8062EAF4E70437C8BE50FA612162795FF0839479546CE907FFA8D6E386", "/passive /norestart"),
        new("vcredist2012_x64.exe", "681BE3E5BA9FD3DA02C09D7E565ADFA078640ED66A0D58583EFAD2C1E3CC4064", "/passive /norestart"),
        new("vcredist2013_x86.exe", "53B605D1100AB0A88B867447BBF9274B5938125024BA01F5105A9E178A3DCDBD", "/passive /norestart"),
        new("vcredist2013_x64.exe", "A4BBA7701E355AE29C403431F871A537897C363E215CAFE706615E270984F17C", "/passive /norestart"),
        new("vcredist2015_2017_2019_2022_x86.exe", "0C09F2611660441084CE0DF425C51C11E147E6447963C3690F97E0B25C55ED64", "/passive /norestart"),
        new("vcredist2015_2017_2019_2022_x64.exe", "CC0FF0EB1DC3F5188AE6300FAEF32BF5BEEBA4BDD6E8E445A9184072096B713B", "/passive /norestart")
    ];
}
