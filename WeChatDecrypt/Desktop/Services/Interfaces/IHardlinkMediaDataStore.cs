using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

public interface IHardlinkMediaDataStore
{
    /// <summary>
    /// Replaces the stored hardlink media set with the given records.
    /// </summary>
    Task<HardlinkMediaSaveResult> ReplaceHardlinkMediaAsync(
        IEnumerable<HardlinkMediaRecord> records,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<HardlinkMediaRecord>> GetHardlinkMediaAsync(
        string? mediaKind = null,
        bool resolvedOnly = false,
        CancellationToken cancellationToken = default);
}
