/*
 * Two immutable records: tags carrying local and server ids, and bindings that link a tag to a
 * favorite through both ids.
 */
namespace WeChatDecrypt.Desktop.Models;

public sealed record FavoriteTagRecord
{
    public long LocalId { get; init; }
    public long ServerId { get; init; }
    public string Name { get; init; } = string.Empty;
    public long Sequence { get; init; }
}

public sealed record FavoriteTagBindingRecord
{
    public long TagLocalId { get; init; }
    public long TagServerId { get; init; }
    public long FavoriteLocalId { get; init; }
    public long FavoriteServerId { get; init; }
    public int OperationCode { get; init; }
}
