/*
 * Immutable records for one found file and for one scan progress snapshot.
 */
using WeChatDecrypt.Recovery.Core.Recovery.Universal;

namespace WeChatDecrypt.Recovery.Core.Recovery;

public sealed record DiskPhotoCandidateItem(
    string Id,
    string DisplayPath,
    string Format,
    long SizeBytes,
    string Sha256,
    DiskPhotoSourceKind SourceKind,
    bool IsDeleted)
{
    /// <summary>
    /// Computed from Format on each read; having no backing field, it takes no part in record
    /// equality.
    /// </summary>
    public DiskRecoveryFileCategory Category  => UniversalFileCatalog.GetCategoryByExtension(Format);
}

public sealed record DiskScanProgress(
    DiskPhotoFileSystemKind FileSystem,
    string Phase,
    long ScannedBytes,
    long TotalBytes,
    int FoundCount);
