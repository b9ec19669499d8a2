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
