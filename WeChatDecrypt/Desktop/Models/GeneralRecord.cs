namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// A single schema-free row exposed by the generalized database browser.
/// </summary>
public sealed record GeneralRecord
{
    /// <summary>
    /// Gets the key used to keep data from different accounts isolated.
    /// </summary>
    public string AccountIsolationKey { get; init; } = string.Empty;

    /// <summary>
    /// Source fields default to empty strings and zero, so a record built without them still holds
    /// no nulls.
    /// </summary>
    public string SourceDatabaseRole { get; init; } = string.Empty;
    public string SourceDatabasePath { get; init; } = string.Empty;
    public string SourceTable { get; init; } = string.Empty;
    /// <summary>
    /// Row id within SourceTable of the database at SourceDatabasePath; together the three locate
    /// the original row.
    /// </summary>
    public long SourceRowId { get; init; }

    /// <summary>
    /// Gets the canonical identity of the row.
    /// </summary>
    public string CanonicalIdentity { get; init; } = string.Empty;

    /// <summary>
    /// Gets textual fields keyed by the column name.
    /// </summary>
    public IReadOnlyDictionary<string, string> TextFields { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Gets integer fields keyed by the column name. A null value is 
    /// <see langword="null"/>.
    /// </summary>
    public IReadOnlyDictionary<string, long?> IntegerFields { get; init; } =
        new Dictionary<string, long?>(StringComparer.Ordinal);

    /// <summary>
    /// Gets blob metadata and previews keyed by the column name.
    /// </summary>
    public IReadOnlyDictionary<string, GeneralBlobDescriptor> BlobFields { get; init; } =
        new Dictionary<string, GeneralBlobDescriptor>(StringComparer.Ordinal);

    /// <summary>
    /// Defaults to a fresh association with status "independent", no server ids and no targets,
    /// rather than null.
    /// </summary>
    public GeneralMessageAssociation MessageAssociation { get; init; } = new();

    /// <summary>
    /// Returns a text column, or an empty string when the column is not present.
    /// </summary>
    public string GetText(string columnName) =>
        TextFields.TryGetValue(columnName, out var value) ? value : string.Empty;

    /// <summary>
    /// Returns an integer column, or <see langword="null"/> when the column is not present
    /// or is SQL NULL.
    /// </summary>
    public long? GetInteger(string columnName) =>
        IntegerFields.TryGetValue(columnName, out var value) ? value : null;
}
