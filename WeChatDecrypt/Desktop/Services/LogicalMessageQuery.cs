/*
 * Carries the filters for a paged message request, the page returned with its counts and revision
 * string, and the exception for a database change during paging.
 */
namespace WeChatDecrypt.Desktop.Services;

public sealed record LogicalMessageQuery(
    int? MessageType = null,
    DateTime? From = null,
    DateTime? Through = null,
    bool IncludeIosSupplements = false,
    string? SourceFilter = null);

public sealed record LogicalMessagePage(
    IReadOnlyList<ProjectedLogicalMessage> Messages,
    int TotalCount,
    int Offset,
    string Revision,
    bool HasMore,
    int ProjectionRows,
    int HydratedRows)
{
    public int DecodedCount { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary, so it is not null when no counts are set.
    /// </summary>
    public IReadOnlyDictionary<int, long> TypeCounts { get; init; }
        = new Dictionary<int, long>();
}

/// <summary>
/// Handlers that catch InvalidOperationException also catch this.
/// </summary>
public sealed class LogicalMessageRevisionChangedException : InvalidOperationException
{
    public LogicalMessageRevisionChangedException()
        : base("The local message database changed while paging. Reopen the chat.")
    {
    }
}
