/*
 * Holds the data carried by unified search: a document built for indexing, a scored result
 * returned by a query, and the counts from a rebuild pass. A document and a result share the same
 * locating fields (conversation, contact, favorite, target database, table and local id), and
 * IsResolved with a reason string records whether those fields lead to an item. The classes are
 * mutable and have no logic beyond their empty-string defaults.
 */
namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// One indexable entry; SourceDatabasePath, SourceTable and SourceRowId name the row it came from,
/// apart from the Target fields that point at what a result opens.
/// </summary>
public sealed class UnifiedSearchDocument
{
    /// <summary>
    /// These start as string.Empty, so a new instance exposes no null text; the setters store any
    /// value as given, with no check.
    /// </summary>
    private string canonicalKey = string.Empty;
    private string sourceDatabaseRole = string.Empty;
    private string sourceDatabasePath = string.Empty;
    private string sourceTable = string.Empty;
    private string title = string.Empty;
    private string body = string.Empty;
    private string keywords = string.Empty;

    public UnifiedSearchDomain Domain { get; set; }
    public string CanonicalKey
    {
        get => canonicalKey;
        set => canonicalKey = value;
    }
    public string SourceDatabaseRole
    {
        get => sourceDatabaseRole;
        set => sourceDatabaseRole = value;
    }
    public string SourceDatabasePath
    {
        get => sourceDatabasePath;
        set => sourceDatabasePath = value;
    }
    public string SourceTable
    {
        get => sourceTable;
        set => sourceTable = value;
    }
    public long SourceRowId { get; set; }
    public string Title
    {
        get => title;
        set => title = value;
    }
    public string Body
    {
        get => body;
        set => body = value;
    }
    /// <summary>
    /// Keywords is one string, not a list.
    /// </summary>
    public string Keywords
    {
        get => keywords;
        set => keywords = value;
    }
    public long SortTime { get; set; }
    public string? ConversationUsername { get; set; }
    public string? ContactUsername { get; set; }
    public long? FavoriteLocalId { get; set; }
    public string? TargetDatabasePath { get; set; }
    public string? TargetTable { get; set; }
    public long? TargetLocalId { get; set; }
    /// <summary>
    /// FailureReason goes with IsResolved and is nullable, so it can stay null.
    /// </summary>
    public bool IsResolved { get; set; }
    public string? FailureReason { get; set; }
}

/// <summary>
/// A ranked hit; Rank is a double and DocumentId a long.
/// </summary>
public sealed class UnifiedSearchResult
{
    private string canonicalKey = string.Empty;
    private string title = string.Empty;
    private string snippet = string.Empty;

    public long DocumentId { get; set; }
    public UnifiedSearchDomain Domain { get; set; }
    public string CanonicalKey
    {
        get => canonicalKey;
        set => canonicalKey = value;
    }
    public string Title
    {
        get => title;
        set => title = value;
    }
    public string Snippet
    {
        get => snippet;
        set => snippet = value;
    }
    public long SortTime { get; set; }
    public double Rank { get; set; }
    public string? ConversationUsername { get; set; }
    public string? ContactUsername { get; set; }
    public long? FavoriteLocalId { get; set; }
    public string? TargetDatabasePath { get; set; }
    public string? TargetTable { get; set; }
    public long? TargetLocalId { get; set; }
    public bool IsResolved { get; set; }
    public string? ResolutionReason { get; set; }
}

/// <summary>
/// Outcome of a rebuild: four per-document change counts as ints, plus DocumentCount and
/// FtsRowCount as longs.
/// </summary>
public sealed class UnifiedSearchRebuildResult
{
    public int AddedCount { get; set; }
    public int UpdatedCount { get; set; }
    public int DeletedCount { get; set; }
    public int UnchangedCount { get; set; }
    public long DocumentCount { get; set; }
    public long FtsRowCount { get; set; }
}
