/*
 * Holds one recovered message as an immutable positional record; its nullable long fields can be
 * null, which differs from zero.
 */
namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;

public sealed record HarmonyAlitaMessage(
    string Talker,
    long? LocalId,
    long? SvrId,
    long? CreateTime,
    long? SortSeq,
    long? Status,
    long? Type,
    long? AppMsgType,
    long? FromDevice,
    long? IsSender,
    long? Flag,
    string Source,
    string Content,
    string SenderUsername,
    string ResolvedMediaPath,
    string ResolvedThumbPath,
    string ShardName)
{
    /// <summary>
    /// Because it is outside the primary constructor, SourcePath is not part of deconstruction, yet
    /// it still counts in equality and printing.
    /// </summary>
    public string? SourcePath { get; init; }
}
