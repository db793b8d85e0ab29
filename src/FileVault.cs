/*
 * Keeps local copies of files so they can later be written back. Capture checks the path for
 * reparse points, reads at most 16 MB, and stores the bytes as a GUID-named .bin blob beside a
 * .json sidecar holding the full target path, the blob's hash and a UTC time. List loads every
 * sidecar, newest first. RestorePlan checks the id and re-hashes the blob before turning its bytes
 * into a base64 file-content Change.
 */
namespace GameloopFix;

using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

public record FileCapture(string Id, string Target, string Hash, DateTime Created)
{
    public override string ToString()
    {
        return $"{Created.ToLocalTime():g} · {Path.GetFileName(Target)} · {Target}";
    }
}

public static class FileVault
{
    /// <summary>
    /// When set, replaces the state-folder location for every blob and sidecar.
    /// </summary>
    internal static string? TestDirectory;
    static string Dir => TestDirectory ?? Path.Combine(WindowsHost.StateDir, "file-vault");

    public static FileCapture Capture(string file)
    {
        WindowsHost.EnsureNoReparse(file);
        byte[] bytes = ReadBytes(file);
        Directory.CreateDirectory(Dir);
        string id = Guid.NewGuid().ToString("N");
        string blob = Path.Combine(Dir, id + ".bin");
        File.WriteAllBytes(blob, bytes);
        // The hash is taken from the written blob, so RestorePlan compares against what is
        // actually on disk.
        var capture = new FileCapture(id, Path.GetFullPath(file), WindowsHost.Hash(blob), DateTime.UtcNow);
        string meta = Path.Combine(Dir, id + ".json");
        // Write the sidecar BEFORE it can be listed: atomic publish.
        File.WriteAllText(meta + ".tmp", JsonSerializer.Serialize(capture));
        // The sidecar is renamed into place only after it is fully written, so List's *.json
        // search never reads a partial file.
        File.Move(meta + ".tmp", meta);
        return capture;
    }

    /// <summary>Bounded read.</summary>
    public static byte[] ReadBytes(string file)
    {
        WindowsHost.EnsureNoReparse(file);
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked before copying: 16 * 1024 * 1024 = 16,777,216 bytes; larger files
        // throw.
        if (stream.Length > 16 * 1024 * 1024)
        {
            throw new IOException("Local capture/restore is limited to files up to 16 MB.");
        }
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    public static FileCapture[] List()
    {
        if (!Directory.Exists(Dir))
        {
            return [];
        }
        return Directory.GetFiles(Dir, "*.json")
            .Select(f => JsonSerializer.Deserialize<FileCapture>(File.ReadAllText(f))!)
            .OrderByDescending(c => c.Created).ToArray();
    }

    /// <summary>Rebuilds the exact set-back action from verified local custody.</summary>
    public static Change RestorePlan(FileCapture capture)
    {
        // The "N" format allows only 32 hex digits, so the id cannot add separators and move the
        // blob path out of Dir.
        if (!Guid.TryParseExact(capture.Id, "N", out _))
        {
            throw new IOException("Invalid capture identity.");
        }
        string blob = Path.Combine(Dir, capture.Id + ".bin");
        // A changed or replaced blob stops the restore here rather than producing a Change.
        if (WindowsHost.Hash(blob) != capture.Hash)
        {
            throw new IOException("Captured file hash no longer matches.");
        }
        WindowsHost.EnsureNoReparse(capture.Target);
        return new Change { Module = "pl-savrestore", Kind = "file-content", Target = capture.Target, After = new ValueState(true, "FileBytes", Convert.ToBase64String(ReadBytes(blob))) };
    }
}
