/*
 * Immutable record of how a general record links to chat messages; with no initializers it reports
 * status "independent" and holds no ids or targets.
 */
namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Describes how a general record participates in chat-message ownership.
/// </summary>
public sealed record GeneralMessageAssociation
{
    public string Status { get; init; } = "independent";
    public IReadOnlyList<long> ServerIds { get; init; } = [];
    public string SessionName { get; init; } = string.Empty;
    /// <summary>
    /// Nullable so that "no local message id" stays distinct from an id of zero.
    /// </summary>
    public long? MessageLocalId { get; init; }
    public IReadOnlyList<GeneralMessageTarget> Targets { get; init; } = [];
    public int UnresolvedReferenceCount { get; init; }
    public string FailureReason { get; init; } = string.Empty;
}
