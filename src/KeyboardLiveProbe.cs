/*
 * Exercises the journal's keyboard-repeat path against live Windows settings. It applies two
 * changes and checks the readback, undoes the second, applies twice again, and in finally undoes
 * every outstanding entry in reverse. Returns 1 if the report contains FAIL, otherwise 0.
 */
using System.IO;
using System.Text.Json;

namespace GameloopFix;

// Live packaging check for the bundled runtime: switches the Windows keyboard
// repeat settings ON, OFF and ON again, reads each state back, then restores
// the captured original values and writes the results next to the program.
public static class KeyboardLiveProbe {
    public static int Run() {
        // The recovery.json journal sits beside results.txt, so a run leaves its journal available
        // for inspection.
        string outputDirectory = Path.Combine(AppContext.BaseDirectory, "keyboard-live-results");
        Directory.CreateDirectory(outputDirectory);
        string results = Path.Combine(outputDirectory, "results.txt");
        using var host = new WindowsHost();
        ValueState original = SystemTweaks.ReadKeyboard();
        KeyboardRepeat captured = JsonSerializer.Deserialize<KeyboardRepeat>(original.Data)!;
        var journal = new Journal(Path.Combine(outputDirectory, "recovery.json"), host);
        string report = "";
        try {
            // Differs from the captured values in both fields, so the first Apply is a real
            // change; for example, captured delay 0 and speed 31 give 1 and 30.
            var changed = new KeyboardRepeat(captured.Delay == 0 ? 1u : 0u,
                captured.Speed == 31 ? 30u : 31u);
            journal.Apply(new Change { Module = "keyboard-live-qa", Kind = "keyboard",
                Target = "user", Name = "repeat",
                After = new ValueState(true, nameof(KeyboardRepeat), JsonSerializer.Serialize(changed)) });
            var fastest = new ValueState(true, nameof(KeyboardRepeat),
                JsonSerializer.Serialize(new KeyboardRepeat(0, 31)));
            journal.Apply(new Change { Module = "keyboard-live-qa", Kind = "keyboard",
                Target = "user", Name = "repeat", After = fastest });
            // Only this second change is undone, and the check that follows requires that to bring
            // back the captured original rather than the intermediate values.
            Change second = journal.Entries.Last();
            if (host.Read(new Change { Kind = "keyboard", Target = "user", Name = "repeat" }) != fastest)
                throw new IOException("Minimum delay and maximum repeat speed did not read back.");
            journal.Restore(second);
            if (SystemTweaks.ReadKeyboard() != original) throw new IOException("OFF did not restore the captured original keyboard values.");
            journal.Apply(new Change { Module = "keyboard-live-qa", Kind = "keyboard",
                Target = "user", Name = "repeat", After = new ValueState(true, nameof(KeyboardRepeat), JsonSerializer.Serialize(changed)) });
            journal.Apply(new Change { Module = "keyboard-live-qa", Kind = "keyboard",
                Target = "user", Name = "repeat", After = fastest });
            if (host.Read(new Change { Kind = "keyboard", Target = "user", Name = "repeat" }) != fastest)
                throw new IOException("Second ON did not read back fastest Windows repeat values.");
            report = "PASS Keyboard ON → OFF → ON readback: delay 0 (minimum) and repeat speed 31 (maximum).";
        } catch (Exception ex) {
            report = "FAIL " + ex;
        } finally {
            try {
                // Undoes later changes first; ToArray takes a snapshot of the outstanding entries
                // before any restore runs.
                foreach (Change entry in journal.Entries.Where(e => e.Status != "restored").Reverse().ToArray()) journal.Restore(entry);
                if (SystemTweaks.ReadKeyboard() != original) throw new IOException("Original keyboard values did not restore.");
                report += "\nPASS Exact original keyboard settings restored.";
            } catch (Exception ex) { report += "\nFAIL Restoration needs attention: " + ex; }
            File.WriteAllText(results, report);
        }
        // A FAIL from either the test or the cleanup makes the exit code 1.
        return report.Contains("FAIL", StringComparison.Ordinal) ? 1 : 0;
    }
}
