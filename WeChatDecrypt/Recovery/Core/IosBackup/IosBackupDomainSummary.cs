/*
 * Holds one domain's row in an inspection: its identity, category, display name, and its file and
 * directory counts.
 */
namespace WeChatDecrypt.Recovery.Core.IosBackup;

public sealed class IosBackupDomainSummary
{
    public required string Domain { get; init; }

    public required IosBackupDomainCategory Category { get; init; }

    public required string DisplayName { get; init; }

    public long FileCount { get; init; }

    public long DirectoryCount { get; init; }
}
