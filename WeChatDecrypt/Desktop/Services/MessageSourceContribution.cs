/*
 * Two immutable positional records that tie a message to its source id, channel and cache path,
 * plus database, table and row ids.
 */
namespace WeChatDecrypt.Desktop.Services;

public sealed record PhysicalMessageCopy(
    string SourceId,
    MemberChannel Channel,
    string CachePath,
    Models.MessageInfo Message);

public sealed record MessageSourceContribution(
    string SourceId,
    MemberChannel Channel,
    string CachePath,
    long RowId,
    string SourceDatabaseRole,
    string SourceDatabasePath,
    string SourceTable,
    long SourceLocalId);
