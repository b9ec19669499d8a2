/*
 * Immutable outcome of one inspection, with an optional exact length and issue offset.
 */
namespace WeChatDecrypt.Recovery.Core.Media;

public sealed record MediaInspectionResult(
    MediaInspectionStatus Status,
    MediaContainerFormat Format,
    long? ExactLength,
    MediaInspectionIssueCode IssueCode = default,
    long? IssueOffset = null)
{
    public MediaInspectionResult(MediaInspectionStatus status, MediaContainerFormat format, MediaInspectionIssueCode issue)
        : this(status, format, null, issue)
    {
    }
}
