/*
 * Positional record carrying Adb, Serial, Version and Root strings with value equality.
 */
namespace GameloopFix;

public record PubgTarget(string Adb,string Serial,string Version,string Root);
