using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>
/// Stores extended content per domain; every method is scoped to one ExtendedContentDomain.
/// </summary>
public interface IExtendedContentDataStore
{
    /// <summary>
    /// Replaces the domain's stored records with the given set instead of appending to them.
    /// </summary>
    Task<ExtendedContentReplaceResult> ReplaceExtendedContentAsync(
        ExtendedContentDomain domain,
        IEnumerable<ExtendedContentRecord> records,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Paged read, e.g. limit 100 with offset 200 skips the first 200 records.
    /// </summary>
    Task<IReadOnlyList<ExtendedContentRecord>> GetExtendedContentAsync(
        ExtendedContentDomain domain,
        int limit = 100,
        int offset = 0,
        CancellationToken cancellationToken = default);

    Task<ExtendedContentRecord?> GetExtendedContentAsync(
        ExtendedContentDomain domain,
        string canonicalKey,
        CancellationToken cancellationToken = default);

    Task<long> GetExtendedContentCountAsync(
        ExtendedContentDomain domain,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, long>> GetExtendedContentTableCountsAsync(
        ExtendedContentDomain domain,
        CancellationToken cancellationToken = default);
}
