using WeChatDecrypt.Recovery.Core;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Carries read-only context shared during one parse batch.
/// </summary>
public sealed class GeneralRecordParseContext
{
    public string AccountIsolationKey { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty collection, so a batch without messages still needs no null check.
    /// </summary>
    public IReadOnlyCollection<MessageInfo> CanonicalMessages { get; init; } = [];
}
