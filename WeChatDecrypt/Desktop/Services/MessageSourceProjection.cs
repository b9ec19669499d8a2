/*
 * Stores the per-message results of the projection pipeline and hands them to the UI, either whole
 * or one page at a time.
 */
using System.Runtime.CompilerServices;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// One logical-message result assigned by the projection pipeline.
/// </summary>
public sealed record ProjectedLogicalMessage(
    string LogicalKey,
    MessageInfo Primary,
    string ContentFingerprint,
    IReadOnlyList<MessageSourceContribution> Sources,
    bool ContentConflict,
    bool DirectionConflict,
    bool SuspectedDuplicate);

/// <summary>
/// Immutable UI-ready projection of logical messages.
/// </summary>
public sealed class LogicalMessageProjection
{
    private readonly IReadOnlyList<ProjectedLogicalMessage> _messages;

    /// <summary>
    /// Only code in the same assembly can build a projection, and the given list is kept by
    /// reference.
    /// </summary>
    internal LogicalMessageProjection(IReadOnlyList<ProjectedLogicalMessage> messages)
    {
        _messages = messages;
    }

    public IReadOnlyList<ProjectedLogicalMessage> Messages => _messages;

    public IReadOnlyList<ProjectedLogicalMessage> Page(int offset, int count)
    {
        // Negative arguments throw instead of being handled quietly by Skip and Take.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // A short or empty page comes back when the range runs past the end: with 10 messages,
        // offset 8 and count 5 give 2.
        return Array.AsReadOnly(Messages.Skip(offset).Take(count).ToArray());
    }
}
