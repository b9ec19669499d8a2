namespace WeChatDecrypt.Recovery.Core.Douyin;

/// <summary>
/// <para>
/// Describes the root and file structure of a discovered Douyin backup.
/// </para>
/// </summary>
public sealed record DouyinBackupLayout
{
    /// <summary>Path to the backup root directory being inspected.</summary>
    public required string Root { get; init; }

    /// <summary>Douyin backup evidence files found under <see cref="Root"/>.</summary>
    public required IReadOnlyList<string> Evidence { get; init; }

    /// <summary>Douyin database files found under <see cref="Root"/>.</summary>
    public required IReadOnlyList<string> Databases { get; init; }

    /// <summary><c>true</c> when the root was recognised as a Douyin backup.</summary>
    public bool IsDouyinBackup { get; init; }
}
