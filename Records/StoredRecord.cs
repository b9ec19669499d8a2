/*
 * Immutable positional record carrying an ordinal, a title, a summary and two long values.
 */
namespace Records;

internal sealed record StoredRecord(
    int Ordinal,
    string Title,
    string Summary,
    long CreatedAt,
    long UpdatedAt);
