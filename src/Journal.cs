using System.IO;
using System.Text.Json;

namespace GameloopFix;

/// <summary>
/// The backup journal: every applied change keeps its first original, so it can be restored or
/// verified later. One lock serializes Apply, Restore and every save, and each save goes to a
/// temp file that is flushed before it replaces the journal file.
/// </summary>
public sealed class Journal
{
    readonly string path;
    readonly IChangeHost host;
    readonly object gate = new();
    public List<Change> Entries { get; }

    /// <summary>
    /// A missing file starts an empty journal; a file that cannot be parsed throws JsonException
    /// instead of starting empty, so no backup is silently dropped.
    /// </summary>
    public Journal(string path, IChangeHost host)
    {
        this.path = path; this.host = host;
        Entries = File.Exists(path) ? JsonSerializer.Deserialize<List<Change>>(File.ReadAllText(path)) ?? new() : new();
    }

    Change? Active(Change c) => Entries.LastOrDefault(e => e.Status != "restored" && e.Kind == c.Kind && e.Target == c.Target && e.Name == c.Name);

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        { JsonSerializer.Serialize(stream, Entries); stream.Flush(true); }
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Returns false, with no entry, when the value is already the planned one. A repeat write on
    /// an active entry merges into it: the first original stays and the later module owns it. The
    /// entry is saved as "recovery-needed" before the write, so a failed or cut-off write can still
    /// be restored; the original exception is rethrown.
    /// </summary>
    public bool Apply(Change c)
    {
        lock (gate)
        {
            var current = host.Read(c);
            if (c.ExpectedBefore is not null && c.ExpectedBefore != current)
                throw new IOException("The value changed after it was reviewed. Review it again before applying.");
            var entry = Active(c);
            // An old entry that recorded no change cannot block a new one.
            if (entry is not null && entry.Before == entry.After) { entry.Status = "restored"; Save(); entry = null; }
            if (current == c.After) return false;
            if (entry is not null)
            {
                if (current != entry.After) throw new IOException("The value was changed outside GameloopFix; its backup is kept as it is.");
                entry.PendingFrom = current; entry.After = c.After; entry.Module = c.Module;
            }
            else { c.Before = current; c.Created = DateTime.UtcNow; Entries.Add(c); entry = c; }
            try
            {
                entry.Status = "recovery-needed"; entry.Error = ""; Save();
                host.Write(entry, entry.After);
                if (host.Read(entry) != entry.After) throw new IOException("The written value did not read back.");
            }
            catch (Exception ex) { entry.Status = "recovery-needed"; entry.Error = ex.Message; Save(); throw; }
            entry.PendingFrom = null; entry.Status = "applied"; Save();
            if (entry != c) c.Status = entry.Status;
            return true;
        }
    }

    /// <summary>
    /// A graphics edit reviewed against a fresh read of the save. Only the graphics fields may
    /// differ from the reviewed bytes. Game bytes changed since the last edit become the entry's
    /// After (kept as a revision), so the edit keeps them and Before stays the first original.
    /// </summary>
    public void ApplyFreshPubg(Change c)
    {
        lock (gate)
        {
            if (c.Kind != "pubg-save" || c.ExpectedBefore is null) throw new ArgumentException("A reviewed graphics save is required.");
            var current = host.Read(c);
            if (current != c.ExpectedBefore) throw new IOException("The game save changed after it was reviewed. Capture it again.");
            var after = Convert.FromBase64String(c.After.Data);
            if (!PubgGraphics.Edit(Convert.FromBase64String(c.ExpectedBefore.Data), PubgGraphics.Read(after)).SequenceEqual(after))
                throw new IOException("The planned save changes more than graphics settings.");
            var entry = Active(c);
            if (entry is not null && current != entry.After) { entry.Revisions.Add(current); entry.After = current; Save(); }
            Apply(c);
        }
    }

    /// <summary>
    /// Writes the first original back. When it is already back the entry closes without a write;
    /// a value that is neither the applied nor the pending one was changed outside and is refused.
    /// </summary>
    public void Restore(Change c)
    {
        lock (gate)
        {
            var entry = Entries.Contains(c) ? c : Active(c);
            if (entry is null || entry.Status == "restored") return;
            var current = host.Read(entry);
            var before = entry.Before ?? new ValueState(false, "None", "");
            if (current != before)
            {
                if (current != entry.After && current != entry.PendingFrom)
                    throw new IOException("The value was changed outside GameloopFix; restore refused.");
                host.Write(entry, before);
                if (host.Read(entry) != before) throw new IOException("The restored value did not read back.");
            }
            entry.PendingFrom = null; entry.Status = "restored"; entry.Error = ""; Save();
            if (entry != c) c.Status = entry.Status;
        }
    }

    /// <summary>
    /// A priority entry whose process ("pid:ticks") has ended, or whose PID now belongs to another
    /// process, has nothing left to restore: it is closed without a write.
    /// </summary>
    public bool RetireEndedProcess(Change c)
    {
        lock (gate)
        {
            if (c.Kind != "priority" || c.Status == "restored") return false;
            var x = c.Target.Split(':');
            bool ended;
            try { using var p = System.Diagnostics.Process.GetProcessById(int.Parse(x[0])); ended = p.StartTime.ToUniversalTime().Ticks != long.Parse(x[1]); }
            catch (ArgumentException) { ended = true; }
            if (!ended) return false;
            c.Status = "restored"; c.Error = "Process ended; its priority needs no restore."; Save();
            return true;
        }
    }

    public void ClearCompleted() { lock (gate) { Entries.RemoveAll(e => e.Status == "restored"); Save(); } }

    /// <summary>
    /// Compares the live value with the one the entry should show: After while it is active, Before
    /// once it is restored. Never throws; the text is shown to the user.
    /// </summary>
    public string Verify(Change c)
    {
        try
        {
            var current = host.Read(c);
            var restored = c.Status == "restored";
            var expected = restored ? c.Before ?? new ValueState(false, "None", "") : c.After;
            if (current == expected) return restored ? "original is back: " + StateDisplay.Format(current) : "verified: " + StateDisplay.Format(current);
            return "changed outside GameloopFix: expected " + StateDisplay.Format(expected) + ", found " + StateDisplay.Format(current);
        }
        catch (Exception ex) { return "could not be read: " + ex.Message; }
    }
}
