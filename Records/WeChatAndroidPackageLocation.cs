namespace Records;

/// <summary>
/// Where an Android WeChat package's databases lie after extraction: the message databases and
/// every database shard found beside them, as full or package-relative paths.
/// </summary>
internal sealed record WeChatAndroidPackageLocation(
    IReadOnlyList<string> MessageDatabases,
    IReadOnlyList<string> ShardDatabases);
