namespace WeChatDecrypt.Desktop.Models;

/// <summary>One row of an optional module table, with its provenance and its values by column.</summary>
public sealed record OptionalModuleRecord
{
    public string AccountIsolationKey { get; init; } = string.Empty;
    public OptionalModuleKind Module { get; init; }
    public string SourceDatabaseRole { get; init; } = string.Empty;
    public string SourceDatabasePath { get; init; } = string.Empty;
    public string SourceTable { get; init; } = string.Empty;
    public long SourceRowId { get; init; }
    public string CanonicalKey { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, OptionalModuleValue> Values { get; init; } =
        new Dictionary<string, OptionalModuleValue>(StringComparer.Ordinal);
}
