/*
 * Toggles the speed attribute of the PUBG WASD joystick mappings in GameLoop's TVM_100.xml between
 * 0 and 120. Apply and Restore take one of two paths. While the emulator runs, they only write a
 * marker file, which ApplyPending replays later. Otherwise they read the file, produce the new
 * bytes with PatchTo and give the before and after states to the journal, then read the file back
 * to verify it. PatchTo validates the whole document and rewrites only the four matched speed
 * attributes. WriteState makes the byte swap only if the file still holds the expected source
 * bytes.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace GameloopFix;

// GameLoop stores its matchmaking/speed preset in TVM_100.xml. The parser accepts
// only a bounded structure: one Global or four TGB PUBG items and their WASD
// CrossKey mapping. Interval 120 is the already-proven GameLoop preset; changing
// only speed="0" to speed="120" is deliberately minimal.
// GameLoop keeps its mapping database open while its emulator is active. The
// default action therefore writes only a small pending marker. The pending
// choice is applied after the emulator has closed, with the complete document
// validated again and the change verified.
public static class JoystickSpeed {
    public static string TargetPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AndroidTbox", "TVM_100.xml");
    private static string PendingPath => Path.Combine(WindowsHost.StateDir, "joystick-restart-pending.txt");
    /// <summary>
    /// The marker's existence alone means a choice is queued; its content, "0" or "120", is read
    /// only by ApplyPending.
    /// </summary>
    public static bool Pending => File.Exists(PendingPath);
    private static void RequireAndroidStopped() {
        // GameLoop can hold this mapping open after its visible window is hidden.
        // Check the real Android-VM process, not just the UI.
        if (WindowsHost.EmulatorRunning) {
            throw new IOException("The Android emulator is still running. The joystick choice will be applied after it closes.");
        }
    }

    /// <summary>
    /// Only checks that the target exists; the XML is not validated until the choice is applied. A
    /// later call overwrites any earlier queued choice.
    /// </summary>
    private static string Queue(int speed) {
        if (!File.Exists(TargetPath)) {
            throw new FileNotFoundException("GameLoop joystick mappings are missing; no change was queued.", TargetPath);
        }
        Directory.CreateDirectory(WindowsHost.StateDir);
        File.WriteAllText(PendingPath, speed.ToString(CultureInfo.InvariantCulture));
        return "Joystick choice saved. Restart only the Android emulator to activate it; AppMarket can stay open. GameLoopFix will apply and verify the choice when Android closes.";
    }

    /// <summary>
    /// Returns an empty string when nothing is queued; it throws while the emulator runs, so the
    /// marker survives for a later attempt.
    /// </summary>
    public static string ApplyPending(Journal journal) {
        RequireAndroidStopped();
        if (!Pending) return "";
        string choice = File.ReadAllText(PendingPath).Trim();
        string result = choice == "120" ? Apply(journal) : choice == "0" ? Restore(journal)
            : throw new IOException("Pending joystick choice is invalid; no file was changed.");
        // The marker is deleted only after Apply or Restore returns, so an invalid choice or a
        // failed apply leaves it in place.
        File.Delete(PendingPath);
        return result;
    }
    // GameLoop names fields inconsistently across builds and writes either a
    // self-closing mapping or a pair. Match the WASD tag generically, then verify
    // every supported WASD occurrence instead of depending on whitespace/order.
    private static readonly Regex MappingTag = new("<KeyMappingEx\\b[^>]*>", RegexOptions.CultureInvariant | RegexOptions.Singleline);
    /// <summary>
    /// Matches only an attribute already holding 0 or 120; the \b keeps it from matching the tail
    /// of a longer name such as "xspeed".
    /// </summary>
    private static readonly Regex Speed = new("\\bspeed=\"(?:0|120)\"", RegexOptions.CultureInvariant);
    /// <summary>
    /// Throws on invalid bytes instead of substituting replacement characters, so corrupt input is
    /// rejected rather than silently rewritten.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Sorted ModeID list that the four WASD mappings must match exactly, one mapping per mode.
    /// </summary>
    private static readonly string[] Modes = ["1", "2", "3", "4"];
    /// <summary>
    /// A missing attribute reads as an empty string, so every comparison below fails instead of
    /// throwing.
    /// </summary>
    private static string Attribute(XElement node, string name) => (string?)node.Attribute(name) ?? "";

    public static byte[] Patch(byte[] original) => PatchTo(original, 120);
    public static byte[] RestorePatch(byte[] original) => PatchTo(original, 0);

    /// <summary>
    /// Validates in layers before editing: size, UTF-8, well-formed XML, item structure, the PUBG
    /// items, the four WASD mappings and their values, then the raw tags. Any failure throws
    /// IOException, so callers never receive a partial patch. Patching a file that already holds
    /// the target speed returns identical bytes.
    /// </summary>
    private static byte[] PatchTo(byte[] original, int desiredSpeed) {
        if (desiredSpeed is not 0 and not 120) throw new ArgumentOutOfRangeException(nameof(desiredSpeed));
        // 1_048_576 bytes is 1 MiB; an empty file is rejected as well.
        if (original.Length == 0 || original.Length > 1_048_576) {
            throw new IOException("TVM_100.xml has an unexpected size; no changes made.");
        }
        // The BOM is skipped for decoding and prepended again at the end, so its presence or
        // absence is kept exactly.
        bool bom = original.AsSpan().StartsWith(new byte[] {0xef, 0xbb, 0xbf});
        string text;
        try {
            text = Utf8.GetString(original, bom ? 3 : 0, original.Length - (bom ? 3 : 0));
        } catch (DecoderFallbackException) {
            throw new IOException("TVM_100.xml is not valid UTF-8; no changes made.");
        }
        XDocument doc;
        try {
            // The file holds several top-level Item elements without a single root, so it is
            // wrapped in a synthetic root to parse. The wrapper is used only for validation and
            // never written.
            doc = XDocument.Parse("<GameLoopFixValidation>" + text + "</GameLoopFixValidation>", LoadOptions.PreserveWhitespace);
        } catch (XmlException ex) {
            throw new IOException("TVM_100.xml structure differs from the supported sample; no changes made.", ex);
        }
        XElement[] items = doc.Root!.Elements().ToArray();
        if (items.Length == 0 || items.Any(x => x.Name.LocalName != "Item")) {
            throw new IOException("TVM_100.xml has a different item structure; no changes made.");
        }
        XElement[] global = items.Where(x => Attribute(x, "ApkName") == "com.tencent.ig").ToArray();
        // One matching item is the Global layout and four are the TGB layout; any other count,
        // including zero, is refused.
        if (global.Length is not 1 and not 4) {
            throw new IOException("Expected one Global or four TGB PUBG keymapping items in TVM_100.xml; no changes made.");
        }
        XElement[] mappings = global.SelectMany(x => x.Descendants("KeyMappingEx"))
            .Where(x => Attribute(x, "ItemName") == "WASD").ToArray();
        // Collected across all PUBG items. Sorting the parent ModeIDs and comparing them with
        // Modes rejects duplicates and gaps; for example, modes 1, 1, 3, 4 do not equal 1–4.
        if (mappings.Length != 4 || !mappings.Select(m => Attribute(m.Parent!, "ModeID")).OrderBy(x => x).SequenceEqual(Modes)) {
            throw new IOException("Expected one PUBG WASD mapping for each of modes 1–4; no changes made.");
        }
        foreach (XElement m in mappings) {
            // Requires a CrossKey bound to 87, 83, 65, 68 (ASCII W, S, A, D) and a speed of 0 or
            // 120. The four position fields must parse as finite numbers from 0 to 1.
            bool expected = Attribute(m, "Type") == "CrossKey"
                && Attribute(m, "UP_AsciiCode") == "87" && Attribute(m, "DOWN_AsciiCode") == "83"
                && Attribute(m, "LEFT_AsciiCode") == "65" && Attribute(m, "RIGHT_AsciiCode") == "68"
                && Attribute(m, "speed") is "0" or "120"
                && new[] {"Point_X","Point_Y","Offset","ShiftOffset"}.All(name =>
                    double.TryParse(Attribute(m, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                    && double.IsFinite(v) && v >= 0 && v <= 1);
            if (!expected) throw new IOException($"PUBG WASD mapping {Attribute(m.Parent!, "ModeID")} has unsupported controls or values; no changes made.");
        }
        // The publicly known safe preset for this GameLoop build is 120. WASD is the
        // selected joystick control. Preserve every other mapping, file spelling, and
        // unrelated byte, including the optional UTF-8 BOM.
        Match[] tags = MappingTag.Matches(text).Cast<Match>()
            .Where(m => m.Value.Contains("ItemName=\"WASD\"", StringComparison.Ordinal)).ToArray();
        // The XDocument only validates; the edit is a regex over the original text, so spacing,
        // quoting and attribute order survive. Tags are counted across the whole file, so a WASD
        // tag belonging to another app also pushes the count away from 4.
        if (tags.Length != 4 || tags.Any(m => Speed.Matches(m.Value).Count != 1)) {
            throw new IOException("WASD speed attributes have a different format or another app owns a WASD tag; no changes made.");
        }
        int index = 0;
        // Replaces speed only inside WASD tags and returns every other tag unchanged. The index
        // counts replaced tags as a second check against the earlier count.
        string patched = MappingTag.Replace(text, match => {
            if (!match.Value.Contains("ItemName=\"WASD\"", StringComparison.Ordinal)) return match.Value;
            index++;
            return Speed.Replace(match.Value, $"speed=\"{desiredSpeed}\"");
        });
        if (index != 4) throw new IOException("WASD mapping count changed during validation; no changes made.");
        byte[] encoded = Utf8.GetBytes(patched);
        return bom ? [.. new byte[] {0xef,0xbb,0xbf}, .. encoded] : encoded;
    }

    /// <summary>
    /// Captures the whole file as Base64 in a FileBytes state, the form that Apply compares on
    /// read-back and WriteState decodes.
    /// </summary>
    public static ValueState ReadState(string path) {
        if (!File.Exists(path)) throw new FileNotFoundException("TVM_100.xml is missing; no changes made.", path);
        byte[] data = File.ReadAllBytes(path);
        if (data.Length > 1_048_576) throw new IOException("TVM_100.xml is unexpectedly large; no changes made.");
        return new ValueState(true, "FileBytes", Convert.ToBase64String(data));
    }

    // GameLoop may rewrite this large document while retaining a backup. A valid
    // current state may legitimately be After if the user toggles without
    // restarting the watcher, otherwise it must be the remembered Before state.
    // Preserve that provenance while still staging the other half of the toggle.
    internal static ValueState ExpectedSource(Change change, ValueState value) => value == change.After
        ? (change.PendingFrom ?? change.Before) : change.After;

    public static void WriteState(Change change, ValueState value) {
        RequireAndroidStopped();
        // Only a FileBytes state for this exact target path can be written; the path is normalised
        // and compared case-insensitively.
        if (!value.Exists || value.Kind != "FileBytes" || !string.Equals(Path.GetFullPath(change.Target), Path.GetFullPath(TargetPath), StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("Only the existing TVM_100.xml may be updated.");
        }
        byte[] expected = Convert.FromBase64String(value.Data);
        if (expected.Length == 0 || expected.Length > 1_048_576) throw new IOException("Invalid TVM_100.xml content length.");
        // FileShare.None holds an exclusive lock from the comparison through the write, so no
        // other process can change the file between the check and the overwrite.
        using var stream = new FileStream(change.Target, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        byte[] current = new byte[stream.Length]; stream.ReadExactly(current);
        // Writing the After bytes requires the file to hold PendingFrom, or Before when that is
        // null. Writing any other value, such as Before during an undo, requires the file to hold
        // After.
        ValueState expectedSource = ExpectedSource(change, value);
        if (!current.AsSpan().SequenceEqual(Convert.FromBase64String(expectedSource.Data))) throw new IOException("TVM_100.xml changed or is in use. Original backup retained; no overwrite performed.");
        // Truncating first means a shorter new file leaves no trailing old bytes. Flush(true)
        // pushes the data to disk before returning.
        stream.Position = 0; stream.SetLength(0); stream.Write(expected); stream.Flush(true);
    }

    public static string Apply(Journal journal) {
        // While the emulator runs, only the marker is written.
        if (WindowsHost.EmulatorRunning) return Queue(120);
        string path = TargetPath;
        if (!File.Exists(path)) throw new FileNotFoundException("TVM_100.xml is missing; joystick speed was not changed.", path);
        // Opening and at once disposing with FileShare.None only tests that no other process holds
        // the file; the lock is released before reading.
        try { using var exclusive = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None); }
        catch (IOException ex) { throw new IOException("TVM_100.xml is in use or cannot be locked. Close GameLoop and retry; no changes made.", ex); }
        ValueState before = ReadState(path);
        byte[] data = Convert.FromBase64String(before.Data);
        byte[] patched = Patch(data);
        // Patch returns identical bytes when every WASD speed is already 120, so no journal entry
        // is created.
        if (data.AsSpan().SequenceEqual(patched)) return "Joystick is already set to 120 in all four supported WASD mappings. File left unchanged.";
        var change = new Change { Module = "joystick-speed", Kind = "joystick-xml", Target = path,
            Name = "Four WASD speed values", ExpectedBefore = before, After = new ValueState(true, "FileBytes", Convert.ToBase64String(patched)) };
        journal.Apply(change);
        // Reads the file again and compares it with the patched bytes to confirm they were written
        // exactly.
        if (ReadState(path) != change.After) throw new IOException("Joystick speed read-back did not match the four intended changes. Backup retained for recovery.");
        return "Four WASD speed values changed from 0 to 120 and verified. Start the Android emulator to load the mapping; AppMarket can stay open.";
    }

    public static string Restore(Journal journal) {
        if (WindowsHost.EmulatorRunning) return Queue(0);
        string path = TargetPath;
        if (!File.Exists(path)) throw new FileNotFoundException("TVM_100.xml is missing; joystick settings were not restored.", path);
        try { using var exclusive = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None); }
        catch (IOException ex) { throw new IOException("TVM_100.xml is in use or cannot be locked. Close GameLoop and retry; no changes made.", ex); }
        ValueState before = ReadState(path);
        byte[] data = Convert.FromBase64String(before.Data);
        byte[] restored = RestorePatch(data);
        // Looks for a still-unrestored entry for this file and name; SingleOrDefault throws if
        // more than one matches.
        Change? pendingFix = journal.Entries.SingleOrDefault(c => c.Kind == "joystick-xml"
            && c.Target.Equals(path, StringComparison.OrdinalIgnoreCase) && c.Name == "Four WASD speed values" && c.Status != "restored");
        if (data.AsSpan().SequenceEqual(restored)) {
            // If the file is already at 0 and equals that entry's Before state, the entry is
            // handed to journal.Restore so it no longer counts as outstanding.
            if (pendingFix?.Before == before) { journal.Restore(pendingFix); return "The four WASD speed values are already 0. The saved joystick backup was marked restored."; }
            return "The four supported WASD speed values are already 0. File left unchanged.";
        }
        var change = new Change { Module = "joystick-speed", Kind = "joystick-xml", Target = path,
            Name = "Four WASD speed values", ExpectedBefore = before, After = new ValueState(true, "FileBytes", Convert.ToBase64String(restored)) };
        // Restoring is a new forward change from the current bytes to the 0 version, not a replay
        // of the saved backup, so other content GameLoop changed in the file is kept.
        journal.Apply(change);
        if (ReadState(path) != change.After) throw new IOException("Joystick restore read-back did not match the four intended changes. Backup retained for recovery.");
        return "The four supported WASD speed values were set to 0 and the complete file was read back. The previous file is saved in Backups & Restore.";
    }
}
