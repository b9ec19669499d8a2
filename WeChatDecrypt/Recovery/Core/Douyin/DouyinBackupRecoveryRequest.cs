/*
 * Holds the inputs for one whole-backup import: the backup and work folders, an optional key or
 * passphrase, per-database page and record limits, and a column-count range defaulting to 2
 * through 32.
 */
namespace WeChatDecrypt.Recovery.Core.Douyin;

/// <summary>Request for importing a whole Douyin backup.</summary>
public sealed record DouyinBackupRecoveryRequest
{
    public required string BackupRoot { get; init; }

    public required string WorkRoot { get; init; }

    public string? KeyOrPassphrase { get; init; }

    public int MaxPagesPerDatabase { get; init; }
    public int MaxRecordsPerDatabase { get; init; }
    public int MinColumns { get; init; } = 2;
    public int MaxColumns { get; init; } = 32;
}
