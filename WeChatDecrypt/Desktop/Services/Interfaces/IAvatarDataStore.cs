using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>Persists avatar mappings in the selected export database.</summary>
public interface IAvatarDataStore
{
    /// <summary>Replaces the selected export avatar projection transactionally.</summary>
    Task<AvatarSaveResult> ReplaceAvatarsAsync(IEnumerable<AvatarMediaRecord> avatars, CancellationToken cancellationToken = default);

    /// <summary>Returns display avatar paths keyed by contact username.</summary>
    Task<IReadOnlyDictionary<string, string>> GetAvatarPathsAsync(IEnumerable<string> usernames, CancellationToken cancellationToken = default);
}
