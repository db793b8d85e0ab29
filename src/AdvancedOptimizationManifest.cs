/*
 * Shapes of a package manifest: the source archive with its hash and file count, and each listed
 * file's path, category and SHA-256, with Name and an upper-cased Extension derived from Path.
 */
namespace GameloopFix;

public sealed class AdvancedOptimizationFile
{
    public string Path { get; set; } = "";
    public string Name => System.IO.Path.GetFileName(Path);
    public string Category { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Extension => System.IO.Path.GetExtension(Path).ToUpperInvariant();
}

public sealed class AdvancedOptimizationManifest
{
    public string SourceArchive { get; set; } = "";
    public string ArchiveSha256 { get; set; } = "";
    public int FileCount { get; set; }
    public AdvancedOptimizationFile[] Files { get; set; } = [];
}
