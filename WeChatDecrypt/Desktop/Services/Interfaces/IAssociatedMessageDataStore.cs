using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>Provides original message snapshots for association indexing.</summary>
public interface IAssociatedMessageDataStore
{
    /// <summary>Returns matching rows keyed by the caller-requested source identity.</summary>
    Task<IReadOnlyDictionary<MessageSourceKey, AssociatedMessageSnapshot>> GetMessageSnapshotsBySourceAsync(
        IReadOnlyCollection<MessageSourceKey> sources,
        CancellationToken cancellationToken = default);
}
