namespace WeChatDecrypt.Desktop.Models;

/// <summary>Coverage state for one discovered encrypted database file.</summary>
public enum DatabaseCoverageState
{
    /// <summary>A relational file name was supplied, but no matching file exists.</summary>
    MissingFile,
    /// <summary>The file reference escapes the supplied non-ciphertext account boundary.</summary>
    OutsideAccountRoot,
    /// <summary>No candidate was supplied and no standard WeChat key exists.</summary>
    MissingKey,
    /// <summary>Supplied candidates did not decrypt or verify the page-1 HMAC header.</summary>
    InvalidKey,
    /// <summary>A verified key exists but the complete database could not be staged for decryption.</summary>
    DecryptFailed,
    /// <summary>A decrypted staging file could not be opened as a SQLite database.</summary>
    SqliteOpenFailed,
    /// <summary><c>PRAGMA quick_check</c> reported one or more integrity issues.</summary>
    IntegrityCheckFailed,
    /// <summary>SQLite could not count physical table records.</summary>
    RecordCountFailed,
    /// <summary>The file is smaller than one SQLite page and cannot be opened safely.</summary>
    SkippedTooSmall,
    /// <summary>A unique candidate key decrypted the database and SQLite opened it successfully.</summary>
    Ready
}

/// <summary>Optional post-decrypt database health check scope.</summary>
public enum DatabaseQuickCheckScope
{
    /// <summary>Skip SQLite integrity validation after decryption.</summary>
    None,
    /// <summary>Run the complete SQLite quick_check, including indexes and internal pages.</summary>
    FullDatabase,
    /// <summary>Validate only logical table pages for large databases such as media_0.db.</summary>
    PhysicalTables
}

/// <summary>Coverage row for one database in one supplied account directory.</summary>
public sealed record DatabaseKeyCoverageItem
{
    /// <summary>Relative relational file name, such as db_storage/message/message_0.db.</summary>
    public required string FileName { get; init; }
    /// <summary>Absolute local file path. This value is retained for in-process UI output only.</summary>
    public string? FilePath { get; init; }
    /// <summary>File byte length when a file exists.</summary>
    public long? FileBytes { get; init; }
    /// <summary>Coverage conclusion explaining whether decryption can proceed.</summary>
    public required DatabaseCoverageState State { get; init; }
    /// <summary>Unique same-directory key-store entry whose direct wxid matches this file, when available.</summary>
    public string? DirectStoreMatchIdentifier { get; init; }
    /// <summary>Number of same-directory key-store entries decrypting this file. Values greater than one are ambiguous.</summary>
    public int SameDirectoryStoreMatchCount { get; init; }
    /// <summary>One-time salt read only for diagnostic/business consistency, not exposed to the UI.</summary>
    public string? SaltHex { get; init; }
}

/// <summary>Account coverage summary retained for the current process only.</summary>
public sealed record DatabaseKeyCoverageResult
{
    /// <summary>Source account directory selected by the caller.</summary>
    public required string DatabaseDirectory { get; init; }
    /// <summary>Canonical ordered relational manifest.</summary>
    public required IReadOnlyList<DatabaseKeyCoverageItem> Items { get; init; }
    /// <summary>Whether the source root is under an exact role-named WeChat Files account directory.</summary>
    public required bool IsInsideWeChatFilesAccountRoot { get; init; }
}
