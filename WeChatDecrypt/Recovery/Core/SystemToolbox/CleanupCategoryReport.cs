/*
 * Positional records that only carry cleanup scan results to their callers; being records, they
 * compare by value and check nothing about the values they hold.
 */
namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

public sealed record CleanupCategoryReport(
    CleanupRiskTier Tier,
    string CategoryId,
    string Title,
    string Description,
    bool DefaultChecked,
    bool RequiresAdmin,
    long ReclaimableBytes,
    int ItemCount,
    IReadOnlyList<CleanupTargetItem> Items);

/// <summary>
/// IsDirectory defaults to false, so file targets can leave it out.
/// </summary>
public sealed record CleanupTargetItem(
    string FullPath,
    long SizeBytes,
    DateTimeOffset LastModifiedUtc,
    string Reason,
    bool IsDirectory = false);

public sealed record DuplicateFileGroup(
    string Sha256,
    long FileSizeBytes,
    string KeepPath,
    IReadOnlyList<string> DuplicatePaths,
    long ReclaimableBytes);

public sealed record LargeFileEntry(
    string FullPath,
    string Name,
    string Extension,
    string KindLabel,
    long SizeBytes,
    DateTimeOffset LastModifiedUtc);
