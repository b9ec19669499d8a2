namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Identifies a message row that a general record is associated with.
/// </summary>
public sealed record GeneralMessageTarget
{
    public string SourceDatabasePath { get; init; } = string.Empty;
    public string SourceTable { get; init; } = string.Empty;
    /// <summary>
    /// Local row id within SourceTable at SourceDatabasePath, stored separately from ServerId.
    /// </summary>
    public long SourceLocalId { get; init; }
    public long ServerId { get; init; }
    public string ConversationUsername { get; init; } = string.Empty;
}
