/*
 * Immutable record holding a backup mode, its argument list and a reason text, all required.
 */
namespace WeChatDecrypt.Recovery.Core.IosBackup;

public sealed record IosBackupPlan
{
    public required IosBackupMode Mode { get; init; }
    public required IReadOnlyList<string> Arguments { get; init; }
    public required string Reason { get; init; }
}
