/*
 * Immutable records carry scan settings into a cleanup and report shredding and cleanup outcomes
 * back; required init properties make callers supply every root directory list.
 */
using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

public sealed record ShredResult(
    int ShreddedFiles,
    long ShreddedBytes,
    IReadOnlyList<string> FailedPaths);

public sealed record CleanupScanOptions
{
    public required string UserProfileRoot { get; init; }
    public required IReadOnlyList<string> TempDirectories { get; init; }
    public double MinTempAgeHours { get; init; } = 24;
    public required IReadOnlyList<string> ChatCacheRootDirectories { get; init; }
    public required IReadOnlyList<string> DedupRootDirectories { get; init; }
    /// <summary>
    /// The default is 1 MiB (1,048,576 bytes); the 1L keeps the product in long arithmetic.
    /// </summary>
    public long DedupMinFileBytes { get; init; } = 1L * 1024 * 1024;
    public required IReadOnlyList<string> LargeFileRootDirectories { get; init; }
    /// <summary>
    /// The default is 100 MiB (104,857,600 bytes).
    /// </summary>
    public long LargeFileMinBytes { get; init; } = 100L * 1024 * 1024;
    public int LargeFileTopCount { get; init; } = 50;
    public bool IncludeWindowsUpdateCache { get; init; } = true;
    public bool IncludeBrowserCaches { get; init; } = true;
    public bool IncludeCrashDumps { get; init; } = true;
    public bool IncludeHibernationFile { get; init; } = true;
}

/// <summary>
/// Holds both performed counts (DeletedItems, ReclaimedBytes) and projected counts
/// (WouldDeleteItems, WouldReclaimBytes) beside the DryRun flag, so one shape reports either kind
/// of run.
/// </summary>
public sealed record CleanupExecutionResult(
    bool DryRun,
    int DeletedItems,
    long ReclaimedBytes,
    int WouldDeleteItems,
    long WouldReclaimBytes,
    IReadOnlyList<string> SkippedPaths,
    IReadOnlyList<string> BlockedPaths,
    IReadOnlyList<string> FailedPaths);
