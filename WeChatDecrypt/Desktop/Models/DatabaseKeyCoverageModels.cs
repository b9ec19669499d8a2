namespace WeChatDecrypt.Desktop.Models;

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
