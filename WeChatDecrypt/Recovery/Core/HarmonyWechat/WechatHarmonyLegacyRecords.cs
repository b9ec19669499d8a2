/*
 * Immutable positional records hold feed posts, media entries, and deleted-record candidates
 * located by shard, table, page number and in-page offset.
 */
namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;
public sealed record HarmonyAlitaSnsPost(long? SnsId, string UserName, long? Flag, long? Type, long? CreateTime, string ContentText, int RawObjectLength);
public sealed record HarmonyAlitaMediaEntry(string FilePath, string BaseName, string Kind, long SizeBytes, string TalkerHash, string SvrId, string Suffix);
public sealed record HarmonyAlitaDeletedCandidate(string ShardName, string TableName, int PageNumber, int OffsetInPage, string RecordSha256, string Preview)
{
    /// <summary>
    /// Not a positional parameter, so deconstruction leaves it out; set it by initializer or
    /// with-expression. It still counts in equality.
    /// </summary>
    public string SourcePath { get; init; }
}
