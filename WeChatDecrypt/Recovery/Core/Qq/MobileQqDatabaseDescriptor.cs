/*
 * What the layout detector learnt of one database of a QQ-family backup, the platforms it knows,
 * how far a database could be read, the record container labels and the message kinds that the
 * body parser tells apart.
 */
namespace WeChatDecrypt.Recovery.Core.Qq;

public enum MobileQqPlatform
{
    Android,
    Ios,
    HarmonyOS,
}

public enum DatabaseReadStatus
{
    PlaintextReadable,
    EncryptedOrOpaque,
    Unreadable,
}

public enum QqMessageKind
{
    Unknown,
    Text,
    Face,
    Image,
    Sticker,
    Voice,
    Video,
    File,
    Reply,
    Forward,
    AppJson,
    RedPacket,
    GrayTip,
    GroupHint,
    Mixed,
}

public sealed record MobileQqDatabaseDescriptor
{
    public required string Path { get; init; }

    public required MobileQqPlatform Platform { get; init; }

    public required MobileQqDatabaseKind Kind { get; init; }

    public string? AccountId { get; init; }

    public bool IsCloneDomain { get; init; }
}

public static class MobileQqContainerKind
{
    public const string LiveSqliteRow = "live-sqlite-row";
    public const string CarvedSqlitePayload = "carved-sqlite-payload";
}
