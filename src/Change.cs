namespace GameloopFix;

/// <summary>
/// One setting's value as the host read it. Data holds the value serialized as JSON (or Base64 for
/// file kinds); the record's value equality is what conflict and read-back checks compare.
/// </summary>
public record ValueState(bool Exists, string Kind, string Data);

/// <summary>
/// A planned or journaled change. Entries are identity objects: the change passed to
/// Journal.Apply is the entry the journal keeps, so callers read its Status afterwards.
/// </summary>
public sealed class Change
{
    public string Module { get; set; } = "";
    /// <summary>
    /// Changes planned without a Kind are registry changes, as are older journal entries without one.
    /// </summary>
    public string Kind { get; set; } = "registry";
    public string Target { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// The value the user reviewed. Apply refuses when the live value no longer matches it.
    /// </summary>
    public ValueState? ExpectedBefore { get; set; }
    /// <summary>
    /// The first original, set by the journal and kept through repeat writes.
    /// </summary>
    public ValueState? Before { get; set; }
    public ValueState After { get; set; } = null!;
    /// <summary>
    /// The live value when a repeat write started; cleared once that write is read back.
    /// </summary>
    public ValueState? PendingFrom { get; set; }
    /// <summary>
    /// Outside values that a fresh graphics edit was rebased on.
    /// </summary>
    public List<ValueState> Revisions { get; set; } = new();
    public string Status { get; set; } = "planned";
    public string Error { get; set; } = "";
    public DateTime Created { get; set; }
}
