using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

public interface IUnifiedSearchStore
{
    /// <summary>
    /// Rebuild starts the account's index from the given documents; AddDocumentsAsync adds to it
    /// instead.
    /// </summary>
    Task<UnifiedSearchRebuildResult> RebuildAsync(
        string accountKey,
        IEnumerable<UnifiedSearchDocument> documents,
        CancellationToken cancellationToken = default);

    Task<UnifiedSearchRebuildResult> AddDocumentsAsync(
        string accountKey,
        IEnumerable<UnifiedSearchDocument> documents,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<UnifiedSearchResult>> SearchAsync(
        string accountKey,
        string query,
        UnifiedSearchDomain? domain = null,
        int limit = 100,
        int offset = 0,
        CancellationToken cancellationToken = default);

    Task<long> CountDocumentsAsync(string accountKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts FTS rows apart from documents, so both totals can be compared.
    /// </summary>
    Task<long> CountFtsRowsAsync(string accountKey, CancellationToken cancellationToken = default);
}
