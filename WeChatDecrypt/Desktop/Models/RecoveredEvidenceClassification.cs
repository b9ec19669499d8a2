namespace WeChatDecrypt.Desktop.Models;

public static class RecoveredEvidenceClassification
{
    /// <summary>
    /// These are underscored tokens, unlike the hyphenated RecoveredEvidenceIdentitySource values.
    /// Keep the separator when adding.
    /// </summary>
    public const string Duplicate = "duplicate";
    public const string Conflict = "conflict";
    public const string NewCandidate = "new_candidate";
    public const string Rejected = "rejected";
    public const string LiveArchive = "live_archive";
    public const string ArchivedDeleted = "archived_deleted";
}
