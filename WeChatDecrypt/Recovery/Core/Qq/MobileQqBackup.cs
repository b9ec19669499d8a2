namespace WeChatDecrypt.Recovery.Core.Qq;

/// <summary>
/// A local QQ Mobile backup root and what was found in it.
/// </summary>
public sealed record MobileQqBackupLayout
{
    /// <summary>
    /// Resolved backup root.
    /// </summary>
    public required string Root { get; init; }

    /// <summary>
    /// Whether the folder matches the QQ Mobile backup layout.
    /// </summary>
    public bool IsMobileQqBackup { get; init; }

    /// <summary>
    /// Evidence files found in the root.
    /// </summary>
    public required IReadOnlyList<string> Evidence { get; init; }

    /// <summary>
    /// Encrypted database files discovered under the root.
    /// </summary>
    public required IReadOnlyList<MobileQqDatabaseDescriptor> Databases { get; init; }

    /// <summary>
    /// Accounts discovered under the backup root.
    /// </summary>
    public required IReadOnlyList<MobileQqAccount> Accounts { get; init; }
}

/// <summary>
/// One QQ account installation discovered under a backup root.
/// </summary>
public sealed record MobileQqAccount
{
    /// <summary>
    /// Device platform of the installation.
    /// </summary>
    public required MobileQqPlatform Platform { get; init; }

    /// <summary>
    /// QQ account id for this installation, or null when it is unknown.
    /// </summary>
    public string? AccountId { get; init; }

    /// <summary>
    /// True when the installation belongs to a clone domain.
    /// </summary>
    public bool IsCloneDomain { get; init; }

    /// <summary>
    /// Encrypted database paths owned by this account.
    /// </summary>
    public required IReadOnlyList<string> DatabasePaths { get; init; }
}
