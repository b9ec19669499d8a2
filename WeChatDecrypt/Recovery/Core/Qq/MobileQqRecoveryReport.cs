/*
 * Immutable results of a recovery run: the report holds the backup's location and layout, the
 * database states, the live and carved messages and the notes, plus one statistics entry per
 * platform. Required members must be set at construction, and unset counts and flags stay zero or
 * false.
 */
namespace WeChatDecrypt.Recovery.Core.Qq;

/// <summary>
/// As a record, two entries with the same platform and counts compare equal.
/// </summary>
public sealed record MobileQqPlatformStatistics
{
    public required MobileQqPlatform Platform { get; init; }

    public int DatabaseCount { get; init; }

    public int LiveMessageCount { get; init; }

    public int CarvedRecordCount { get; init; }
}

public sealed record MobileQqRecoveryReport
{
    public required string BackupRoot { get; init; }

    public required MobileQqBackupLayout Layout { get; init; }

    public required IReadOnlyList<MobileQqDatabaseStatus> Databases { get; init; }

    public required IReadOnlyList<MobileQqLiveMessage> LiveMessages { get; init; }

    public required IReadOnlyList<MobileQqCarvedRecord> CarvedRecords { get; init; }

    public int DuplicateLiveCount { get; init; }

    public required IReadOnlyList<MobileQqPlatformStatistics> PlatformStatistics { get; init; }

    public bool AllSourcesUnchanged { get; init; }

    public required IReadOnlyList<string> Notes { get; init; }
}
