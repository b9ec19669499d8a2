/*
 * Pairs a PC account identifier with its cache path.
 */
namespace WeChatDecrypt.Desktop.Models;

public sealed class PcAccountCacheRef
{
    public required string AccountId { get; init; }
    public required string CachePath { get; init; }
}
