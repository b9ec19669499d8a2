namespace WeChatDecrypt.Recovery.Core.GenericSqlite;

/// <summary>
/// How far one SQLite shard of a backup could be opened: plain, encrypted (opened with a profile
/// key), decrypted, partly decrypted, waiting for a key, or not supported.
/// </summary>
public enum SqliteShardCryptoState
{
    Plaintext = 0,
    Encrypted = 1,
    Decrypted = 2,
    PartialDecryption = 3,
    NeedsKey = 4,
    Unsupported = 5,
    UnsupportedProfile = 6
}
