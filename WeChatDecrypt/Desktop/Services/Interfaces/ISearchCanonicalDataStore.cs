using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>
/// Supplies canonical messages and contacts as full lists, with no paging parameters.
/// </summary>
public interface ISearchCanonicalDataStore
{
    Task<IReadOnlyList<MessageInfo>> GetCanonicalMessagesForSearchAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ContactInfo>> GetCanonicalContactsForSearchAsync(CancellationToken cancellationToken = default);
}
