namespace GameloopFix.Tests;

/// <summary>
/// One setting held in memory, as the program's SelfTests FakeHost holds it. Fail makes the next
/// writes throw; Writes counts the writes that went through.
/// </summary>
sealed class ValueHost : IChangeHost
{
    public ValueState Value = new(false, "None", "");
    public Exception? Fail;
    public int Writes;
    public ValueState Read(Change c) => Value;
    public void Write(Change c, ValueState v) { if (Fail is not null) throw Fail; Writes++; Value = v; }
}

/// <summary>
/// Points WindowsHost.StateDir (XDG_DATA_HOME on Linux) at a fresh temp folder until disposed;
/// tests that use it are in the "StateDir" collection, so only one changes the variable at a time.
/// </summary>
sealed class TempStateDir : IDisposable
{
    readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public DirectoryInfo Folder { get; }
    public TempStateDir(string prefix)
    {
        Folder = Directory.CreateTempSubdirectory(prefix);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder.FullName);
    }
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Folder.Delete(true);
    }
}
