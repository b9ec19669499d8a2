namespace WeChatDecrypt.Recovery.Core.Native;

/// <summary>How a work-copy item was captured; database parts carry "database", "wal" or "shm".</summary>
public static class SqliteSnapshotKind
{
    /// <summary>A plain file copy, not a database snapshot.</summary>
    public const string TextCandidates = "text-candidates";
}
