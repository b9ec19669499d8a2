/*
 * Holds an account lookup outcome; implicit conversion to WeChatAccountInfo returns Account only
 * when available and non-null, otherwise throws BackupRecoveryException with ErrorMessage or
 * fallback text.
 */
using WeChatDecrypt.Recovery.Core.Models;

namespace AdbBackup;

internal sealed record AccountContext2(bool IsAvailable, WeChatAccountInfo? Account, string? ErrorMessage, bool IsDecrypted, bool IsCompleted, int RetryCount, int MaxRetries, bool IsLocked)
{
    public static implicit operator WeChatAccountInfo(AccountContext2 context)
        => context.IsAvailable && context.Account is not null ? context.Account : throw new BackupRecoveryException(context.ErrorMessage ?? Localization.UiStrings.fF(), null);
}
