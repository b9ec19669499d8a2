namespace WeChatDecrypt.Recovery.Core.DiskImages.Fat;

/// <summary>
/// Media file inside FAT transient recovery.
/// </summary>
public sealed record FatMediaItem(
    string Id,
    string DisplayPath,
    string Format,
    long SizeBytes,
    string Sha256,
    FatMediaSourceKind SourceKind,
    bool IsDeleted);
