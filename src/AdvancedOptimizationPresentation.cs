/*
 * Supplies the English labels, icon keys and one-line descriptions shown for the advanced
 * optimization files and categories, and checks that every shipped item has them. All three tables
 * are keyed by the on-disk file or category name and compared with ordinal, case-insensitive
 * matching. DisplayName only relabels a file and falls back to its own name, while For must find a
 * description and throws when it cannot. Validate uses both the category table and For, so a
 * manifest or package entry without presentation details fails with InvalidDataException, and the
 * message names the first offending item.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace GameloopFix;

public static class AdvancedOptimizationPresentation
{
    /// <summary>
    /// Maps shipped file names to the English names shown in the UI, and only DisplayName reads it.
    /// Keys are the names as they exist on disk, not the translated ones, so Files and For still
    /// look up the original name. Because the comparer ignores case, "limpeza 01.bat" finds the
    /// "LIMPEZA 01.BAT" entry. Some values also normalise the extension, for example ".BAT" becomes
    /// ".bat", but this affects the label only. The file that runs keeps its real name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EnglishNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["10 Desabilitar Mitigations.cmd"] = "Disable Windows Mitigations.cmd",
        ["CleanPCandEmulador.bat"] = "Clean PC and Emulator.bat",
        ["Deletar Arquivos de Logs.bat"] = "Delete System Log Files.bat",
        ["Deletar Arquivos Temporarios.bat"] = "Delete Temporary Files.bat",
        ["Desabilitar compressor de memoria.cmd"] = "Disable Memory Compression.cmd",
        ["Desabilitar Serviços.cmd"] = "Disable Windows Services.cmd",
        ["Desabilitar_Servicos.cmd"] = "Disable Windows Services - Alternate.cmd",
        ["Desativar hibernação.cmd"] = "Disable Hibernation.cmd",
        ["Latência BCD Tweaks.cmd"] = "Latency Boot Tweaks.cmd",
        ["Limpador de Cache.bat"] = "Cache Cleaner.bat",
        ["LIMPEZA .BAT.bat"] = "Full System Cleanup.bat",
        ["LIMPEZA 01.BAT"] = "System Cleanup 01.bat",
        ["LIMPEZA 02.BAT"] = "System Cleanup 02.bat",
        ["Limpeza automática.bat"] = "Automatic Cleanup.bat",
        ["LIMPEZA DNS.bat"] = "Temporary and Prefetch Cleanup.bat",
        ["LIMPEZA FPS.BAT"] = "FPS Cleanup.bat",
        ["LIMPEZA TWIC.BAT"] = "System Cleanup TWIC.bat",
        ["Melhor pra fps (pior pra inputlag).bat"] = "Favor FPS - Higher Input Lag.bat",
        ["Melhor pra inputlag (pior pra fps).bat"] = "Favor Input Response - Lower FPS.bat",
        ["melhorar fps.bat"] = "Improve FPS Boot Settings.bat",
        ["Memory Optmizer.bat"] = "Memory Optimizer.bat",
        ["script-completo.bat"] = "Complete Cleanup Script.bat",
        ["SEGREDO PRA MELHORAR MUITO A SENSI.bat"] = "Input Boot Tweaks.bat",
        ["SEGREDO.bat"] = "Temporary Files and Event Log Cleanup.bat",
        ["SÓ PRA WINDOWNS 10.bat"] = "Windows 10 Cleanup.bat",
        ["Tweaks de Registro.reg"] = "Registry Tweaks.reg",
        ["Win32PrioritySeperation.reg"] = "Win32 Priority Separation.reg",
        ["install_all.bat"] = "Install Visual C++ Runtimes.bat"
    };

    /// <summary>
    /// Pairs each category name with an icon key (first argument) and a description (second
    /// argument). Validate requires this key set to line up with
    /// AdvancedOptimizationPackage.Categories, so adding or renaming a category there needs a
    /// matching entry here. An extra entry here makes the counts differ and fails validation. Name
    /// matching ignores case, so a package name that differs only in capitalisation still
    /// validates.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AdvancedCategoryInfo> Categories =
        new Dictionary<string, AdvancedCategoryInfo>(StringComparer.OrdinalIgnoreCase)
        {
            ["CPU Priority"] = new("chip", "Game task scheduling and CPU priority registry values."),
            ["RAM Optimization"] = new("ram", "Memory compression, service-host split thresholds and paging values."),
            ["GPU"] = new("gpu", "Game task GPU priority and display-driver registry values."),
            ["Gaming & FPS"] = new("gamepad", "Game task, Game DVR and boot configuration changes."),
            ["Display & Input"] = new("monitor", "Display-adapter registry threshold setting."),
            ["Input & Latency"] = new("clock", "Timer, boot and multimedia responsiveness commands."),
            ["Network & DNS"] = new("net", "DNS cache flush and a separate temporary-file cleanup script."),
            ["Boot & BCD"] = new("power", "Windows boot and timer configuration scripts; restart may be needed."),
            ["Services & Windows Features"] = new("tools", "Service, feature, mitigation and Windows responsiveness changes."),
            ["Cleanup & Cache"] = new("trash", "Temporary files, update cache, logs and browser data cleanup."),
            ["Windows & General"] = new("gear", "Windows policies, Explorer, game task and cleanup commands."),
            ["Runtime Installer"] = new("file", "Runs external Visual C++ installers if their EXEs are available."),
            ["Restore Defaults"] = new("restore", "Original reset files for selected registry and service values.")
        };

    /// <summary>
    /// Holds the icon key and description for each individual file, keyed by the on-disk name,
    /// including the untranslated ones. The descriptions state what each script or .reg file does.
    /// Where a name suggests more than the file does, the text says so, as for "LIMPEZA DNS.bat"
    /// and "Disable Core Parking.reg". Any manifest file that is neither listed here nor matched by
    /// the "NGB Ram.reg" pattern in For makes For, and therefore Validate, throw. Near-duplicate
    /// names such as "Clear Temp.bat", "Clear_Temp.bat" and "ClearTemp.bat" each need their own
    /// key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AdvancedFileInfo> Files =
        new Dictionary<string, AdvancedFileInfo>(StringComparer.OrdinalIgnoreCase)
        {
            ["BCD Edit.cmd"] = new("power", "Changes boot timer, hypervisor, security and processor options with BCDEdit."),
            ["BCD Tweaks.cmd"] = new("power", "Changes several Windows boot timer and platform clock options."),
            ["BCD_FPS.bat"] = new("power", "Applies the supplied boot timer and synchronization profile for FPS."),
            ["BCD_INPUT.bat"] = new("power", "Applies the supplied boot timer and synchronization profile for input."),
            ["BCDEdit Tweaks.cmd"] = new("power", "Changes BCDEdit timer, clock and boot behavior values."),
            ["Delay_Monitor.bat"] = new("clock", "Changes boot timer, virtualization and platform settings via BCDEdit."),
            ["Latência BCD Tweaks.cmd"] = new("clock", "Applies the supplied BCDEdit latency and timer configuration."),
            ["Latency BCD Tweaks.cmd"] = new("clock", "Applies the supplied BCDEdit latency and timer configuration."),
            ["CleanPCandEmulador.bat"] = new("trash", "Deletes Windows/user temp, Prefetch, emulator logs and event logs."),
            ["Clear Cache Files.bat"] = new("cache", "Stops update services; clears update cache, temp and C: log files."),
            ["Clear Temp.bat"] = new("trash", "Clears temporary files, Prefetch and Windows event logs."),
            ["Clear_Temp.bat"] = new("trash", "Clears temporary files, Prefetch and Windows event logs."),
            ["ClearTemp.bat"] = new("trash", "Clears temporary files, Prefetch and Windows event logs."),
            ["Deletar Arquivos de Logs.bat"] = new("file", "Recursively deletes .log files from the system drive."),
            ["Deletar Arquivos Temporarios.bat"] = new("trash", "Deletes and recreates user and Windows temporary folders."),
            ["Delete Log Files.cmd"] = new("file", "Recursively deletes .log files from the system drive."),
            ["Delete Temporary Files.cmd"] = new("trash", "Deletes and recreates user and Windows temporary folders."),
            ["Delete Update Cache.cmd"] = new("cache", "Stops Windows Update services and removes SoftwareDistribution cache."),
            ["Limpador de Cache.bat"] = new("cache", "Clears temporary files and all Windows event logs."),
            ["LIMPEZA .BAT.bat"] = new("trash", "Closes browsers and deletes browser storage, caches, logs and temp files."),
            ["LIMPEZA 01.BAT"] = new("trash", "Clears temp, Prefetch and selected legacy Windows cache paths."),
            ["LIMPEZA 02.BAT"] = new("trash", "Deletes and recreates temp and Prefetch folders."),
            ["Limpeza automática.bat"] = new("trash", "Clears temporary files, Prefetch and Windows event logs."),
            ["LIMPEZA FPS.BAT"] = new("trash", "Clears temp, Prefetch and selected legacy Windows cache paths."),
            ["LIMPEZA TWIC.BAT"] = new("trash", "Deletes and recreates temp and Prefetch folders."),
            ["AMD CPU Priority.reg"] = new("chip", "Writes Windows Games task scheduling and priority values."),
            ["Intel CPU Priority.reg"] = new("chip", "Writes Games task priority, affinity, background and clock values."),
            ["Monitor 1ms.reg"] = new("monitor", "Sets a display-adapter stutter threshold registry value; does not measure latency."),
            ["melhorar fps.bat"] = new("power", "Runs BCDEdit commands, including virtualization and NX boot changes."),
            ["Boost FPS 1.reg"] = new("gamepad", "Writes Games task priority and disables Game DVR values."),
            ["Game Optimizations.reg"] = new("gamepad", "Writes Windows multimedia Games task scheduling values."),
            ["GPU Priority.reg"] = new("gpu", "Writes Games task GPU priority and scheduling values."),
            ["GPU Tweaks.reg"] = new("gpu", "Writes GraphicsDrivers and NVIDIA driver DPC registry values."),
            ["Input Delay Reduction.bat"] = new("clock", "Changes BCDEdit timer, virtualization and boot security settings."),
            ["Latency Optimizations.cmd"] = new("clock", "Changes dynamic tick and platform clock/tick BCDEdit values."),
            ["Lower Latency.bat"] = new("clock", "Sets Windows multimedia SystemResponsiveness to zero."),
            ["Melhor pra fps (pior pra inputlag).bat"] = new("clock", "Sets BCDEdit TSC synchronization policy to enhanced."),
            ["Melhor pra inputlag (pior pra fps).bat"] = new("clock", "Sets BCDEdit TSC synchronization policy to legacy."),
            ["Monitor Latency.bat"] = new("monitor", "Sets two DXGKrnl monitor latency tolerance registry values to zero."),
            ["SEGREDO PRA MELHORAR MUITO A SENSI.bat"] = new("clock", "Changes BCDEdit timer, virtualization and boot settings."),
            ["SEGREDO.bat"] = new("trash", "Deletes temp and Prefetch files and clears Windows event logs."),
            ["LIMPEZA DNS.bat"] = new("trash", "Cleans temp, Prefetch and legacy paths; does not flush DNS."),
            ["Pause FlushDNS.cmd"] = new("net", "Runs ipconfig /flushdns to clear the Windows DNS resolver cache."),
            ["Desabilitar compressor de memoria.cmd"] = new("ram", "Disables Windows memory compression using PowerShell."),
            ["Memory Optmizer.bat"] = new("ram", "Writes paging, prefetch, memory management and filesystem registry values."),
            ["Reset to Default.reg"] = new("restore", "Restores the supplied service-host split threshold registry value."),
            ["Enable Bluetooth Services.reg"] = new("restore", "Sets Bluetooth service start types from the supplied reset file."),
            ["Enable Download Maps Manager.reg"] = new("restore", "Sets MapsBroker service start type from the supplied reset file."),
            ["Enable Extra Unnecessary Services.reg"] = new("restore", "Sets four Windows service start types to manual."),
            ["Enable Printer Services.reg"] = new("restore", "Restores Print Spooler and PrintNotify service start types."),
            ["Enable Transparency.reg"] = new("restore", "Restores Windows transparency preference in the current user registry."),
            ["Enable Xbox Services.reg"] = new("restore", "Restores supplied Xbox service start types."),
            ["Win32PrioritySeparation.reg"] = new("restore", "Restores the supplied Win32PrioritySeparation registry value."),
            ["Default Cursor Blink Rate.reg"] = new("restore", "Restores the supplied cursor blink rate registry value."),
            ["Default Enable Prefetcher.reg"] = new("restore", "Restores the supplied Prefetcher registry value."),
            ["Default Games.reg"] = new("restore", "Resets Windows Games task priority and scheduling values."),
            ["Default Hibernate Enabled.reg"] = new("restore", "Restores the supplied hibernation registry value."),
            ["Default Maintenance Disabled.reg"] = new("restore", "Deletes the MaintenanceDisabled registry value."),
            ["Default Network Usage.reg"] = new("restore", "Sets the Ndu service start type to the supplied default."),
            ["Default Power Throttling.reg"] = new("restore", "Deletes the PowerThrottlingOff registry value."),
            ["Default Processor Scheduling.reg"] = new("restore", "Restores the supplied processor scheduling registry value."),
            ["Default Set CTCP.reg"] = new("restore", "Deletes two supplied NSI registry values."),
            ["Default Split Threshold.reg"] = new("restore", "Restores the supplied service-host split threshold value."),
            ["Default Superfetch.reg"] = new("restore", "Changes Superfetch event logging; does not restart the SysMain service."),
            ["install_all.bat"] = new("file", "Runs Visual C++ installer EXEs; those EXEs were not in the supplied archive."),
            ["10 Desabilitar Mitigations.cmd"] = new("shield", "Disables available Windows process mitigations system-wide."),
            ["Desabilitar Serviços.cmd"] = new("tools", "Stops and disables a supplied list of Windows services."),
            ["Desabilitar_Servicos.cmd"] = new("tools", "Stops and disables a supplied list of Windows services."),
            ["Desativar hibernação.cmd"] = new("power", "Runs powercfg to disable Windows hibernation."),
            ["Boost PC Responsiveness.reg"] = new("clock", "Changes multimedia responsiveness and desktop timeout registry values."),
            ["Disable Bluetooth Services.reg"] = new("tools", "Disables the supplied Bluetooth services through start types."),
            ["Disable Core Parking.reg"] = new("gamepad", "Changes Games task priority values; does not set CPU core parking."),
            ["Disable Download Maps Manager.reg"] = new("tools", "Disables the MapsBroker service through its start type."),
            ["Disable DVR 1.reg"] = new("gamepad", "Disables the supplied Windows Game DVR registry value."),
            ["Disable Extra Unnecessary Services.reg"] = new("tools", "Disables FontCache, WIA, diagnostics and related services."),
            ["Disable Printer Services.reg"] = new("tools", "Disables Print Spooler and PrintNotify service start types."),
            ["Disable Transparency.reg"] = new("monitor", "Turns off Windows transparency in current user preferences."),
            ["Disable Xbox Services.reg"] = new("gamepad", "Disables the supplied Xbox services through start types."),
            ["Thread Priority.reg"] = new("chip", "Writes thread priority values under USB, NDIS and NVIDIA driver keys."),
            ["Win32PrioritySeperation.reg"] = new("chip", "Changes the Windows process priority separation registry value."),
            ["Windows 10 Disable Services.bat"] = new("tools", "Runs sc commands to disable a supplied list of Windows services."),
            ["Optimize ALL Windows Settings.bat"] = new("gear", "Writes Windows sync, Game DVR, telemetry and suggestion registry values."),
            ["script-completo.bat"] = new("trash", "Closes browsers and deletes browser storage, caches, logs and temp files."),
            ["SÓ PRA WINDOWNS 10.bat"] = new("trash", "Clears temp, Prefetch and selected legacy Windows paths."),
            ["Tweaks de Registro.reg"] = new("gear", "Writes game scheduling, menu, power, network and application registry values."),
            ["Win Fast.reg"] = new("gear", "Changes Explorer context menu, hover, timeout and policy values."),
            ["Win10 Fix.reg"] = new("tools", "Changes Windows Update service configuration values.")
        };

    /// <summary>
    /// Gets the label by a case-insensitive lookup in EnglishNames and otherwise returns file.Name
    /// unchanged, so it never throws for an unknown file. For example, "SEGREDO.bat" becomes
    /// "Temporary Files and Event Log Cleanup.bat", while "BCD Edit.cmd" has no entry and is shown
    /// as "BCD Edit.cmd".
    /// </summary>
    public static string DisplayName(AdvancedOptimizationFile file) =>
        EnglishNames.TryGetValue(file.Name, out var english) ? english : file.Name;

    /// <summary>
    /// Resolves a description in two steps: the RAM-profile name pattern first, then the Files
    /// table. A file matching the pattern therefore needs no table entry.
    /// </summary>
    public static AdvancedFileInfo For(AdvancedOptimizationFile file)
    {
        // The anchored pattern needs the whole name to be one or more digits followed directly by
        // "GB Ram.reg", with case ignored. "16GB Ram.reg" matches. "16 GB Ram.reg" does not
        // because of the space, and "GB Ram.reg" does not because it has no digits.
        if (Regex.IsMatch(file.Name, @"^\d+GB Ram\.reg$", RegexOptions.IgnoreCase))
        {
            // Takes the text before the first 'G' as the size label. For example, "16GB Ram.reg"
            // splits into "16" and "B Ram.reg", which produces the description "...profile labeled
            // 16 GB."
            var gb = file.Name.Split('G')[0];
            return new("ram", $"Sets the service-host split threshold profile labeled {gb} GB.");
        }
        // A missing entry becomes an InvalidDataException that names the file. Callers therefore
        // get an exception rather than a blank description, and Validate relies on this to reject
        // incomplete manifests.
        return Files.TryGetValue(file.Name, out var info)
            ? info : throw new InvalidDataException($"Missing Advance Optimization description: {file.Name}");
    }

    /// <summary>
    /// Checks the presentation data against the package categories and the given manifest. It
    /// returns normally only when every check passes and throws at the first problem.
    /// </summary>
    public static void Validate(AdvancedOptimizationManifest manifest)
    {
        // Fails when the counts differ or when any package category has no key here. Together
        // these conditions catch a missing category on either side when the package lists distinct
        // names. For example, thirteen entries here against twelve package categories fail on the
        // count check alone.
        if (Categories.Count != AdvancedOptimizationPackage.Categories.Length ||
            AdvancedOptimizationPackage.Categories.Any(c => !Categories.ContainsKey(c)))
            throw new InvalidDataException("An Advance Optimization category needs presentation details.");
        // The result is discarded. For is called only for its exception, so the first manifest
        // file without a description stops validation and is named in the message.
        foreach (var file in manifest.Files) _ = For(file);
    }
}
