using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GameloopFix;

/// <summary>
/// The memory budget the GameLoop engine logged when it launched. Studio's RAM verification
/// compares it with the requested VMMemorySizeInMB, because the guest's own total is smaller.
/// </summary>
public sealed record EngineLaunchBudget(int MemoryMb, DateTime LoggedAt) {
    // A memory keyword and then, later on the same line, an integer followed by "MB".
    private static readonly Regex MemoryLine = new(@"(?:memory|\bmem\b|\bram\b).*?(\d+)\s*MB\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Reads the newest *.log under the install root; throws IOException when none states the budget.</summary>
    public static EngineLaunchBudget Read(string root) {
        FileInfo log = new DirectoryInfo(root).EnumerateFiles("*.log", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTime).FirstOrDefault()
            ?? throw new IOException("No GameLoop engine log was found in " + root + ".");
        // The running engine keeps its log open for writing, so share both ways.
        using StreamReader reader = new(new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return Parse(reader.ReadToEnd(), log.LastWriteTime)
            ?? throw new IOException("The newest GameLoop engine log (" + log.Name + ") states no memory budget.");
    }

    /// <summary>The last line that states the engine's memory wins; null when no line does.</summary>
    public static EngineLaunchBudget? Parse(string text, DateTime loggedAt) {
        Match? last = text.Split('\n').Select(line => MemoryLine.Match(line)).LastOrDefault(m => m.Success);
        return last == null ? null : new(int.Parse(last.Groups[1].Value, CultureInfo.InvariantCulture), loggedAt);
    }
}
