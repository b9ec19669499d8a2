/*
 * Holds the outcome of one Android backup extraction: a status, an issue when it fails,
 * diagnostics, metrics and, on success, an artifact lease. Only the internal factories can build
 * an instance. They make sure a success carries an artifact and no issue, and that every other
 * status carries an issue whose Code is not None and no artifact. Diagnostics and metrics go
 * through Copy on the way in, so later changes to the caller's list do not reach a built result.
 * CreateFrom rebuilds a failure from another failure by running it back through CreateFailure.
 */
using System.Text;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

public sealed record class AndroidBackupExtractResult
{
    private AndroidBackupExtractResult(
        AndroidBackupExtractStatus status,
        AndroidBackupIssue? issue,
        IReadOnlyList<AndroidBackupDiagnostic> diagnostics,
        AndroidBackupMetrics metrics,
        AndroidBackupArtifactLease? artifact)
    {
        Status = status;
        Issue = issue;
        Diagnostics = diagnostics;
        Metrics = metrics;
        Artifact = artifact;
    }

    public AndroidBackupExtractStatus Status { get; }

    public AndroidBackupIssue? Issue { get; }

    public IReadOnlyList<AndroidBackupDiagnostic> Diagnostics { get; }

    public AndroidBackupMetrics Metrics { get; }

    public AndroidBackupArtifactLease? Artifact { get; }

    /// <summary>
    /// The artifact is required and is stored as the same instance; only the diagnostics and
    /// metrics are passed through Copy.
    /// </summary>
    internal static AndroidBackupExtractResult CreateSuccess(
        IReadOnlyList<AndroidBackupDiagnostic> diagnostics,
        AndroidBackupMetrics metrics,
        AndroidBackupArtifactLease artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        return new AndroidBackupExtractResult(
            AndroidBackupExtractStatus.Success,
            issue: null,
            Snapshot(diagnostics),
            Snapshot(metrics),
            artifact);
    }

    internal static AndroidBackupExtractResult CreateFailure(
        AndroidBackupExtractStatus status,
        AndroidBackupIssue issue,
        IReadOnlyList<AndroidBackupDiagnostic> diagnostics,
        AndroidBackupMetrics metrics)
    {
        // Success is refused here so that a result with no artifact can never report success;
        // after this, a null issue or one whose Code is None is refused too.
        if (status is AndroidBackupExtractStatus.Success)
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        ArgumentNullException.ThrowIfNull(issue);
        if (issue.Code is AndroidBackupIssueCode.None)
        {
            throw new ArgumentException("A non-success result requires an issue.", nameof(issue));
        }

        return new AndroidBackupExtractResult(
            status,
            issue.Clone(),
            Snapshot(diagnostics),
            Snapshot(metrics),
            artifact: null);
    }

    internal static AndroidBackupExtractResult CreateFrom(AndroidBackupExtractResult original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // Each check matches what CreateFailure enforces, and any result holding an Artifact is
        // rejected so no lease is carried into the rebuilt result.
        if (original.Status is AndroidBackupExtractStatus.Success
            || original.Issue is null
            || original.Issue.Code is AndroidBackupIssueCode.None
            || original.Artifact is not null)
        {
            throw new ArgumentException(
                "The original result must be a non-success result without artifact ownership.",
                nameof(original));
        }

        return CreateFailure(
            original.Status,
            original.Issue,
            original.Diagnostics,
            original.Metrics);
    }

    private static IReadOnlyList<AndroidBackupDiagnostic> Snapshot(
        IReadOnlyList<AndroidBackupDiagnostic> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        // Every entry is passed through Copy and the array is wrapped read-only so callers cannot
        // cast it back and change it; a null entry throws ArgumentException, and an empty list
        // gives an empty result.
        return Array.AsReadOnly(
            diagnostics
                .Select(diagnostic => (diagnostic ?? throw new ArgumentException(
                    "Android backup diagnostics cannot contain null entries.",
                    nameof(diagnostics)))
                    .Copy())
                .ToArray());
    }

    private static AndroidBackupMetrics Snapshot(AndroidBackupMetrics metrics)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        return metrics.Copy();
    }

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(AndroidBackupExtractResult));
        builder.Append(" { ");
        // PrintMembers always returns true, so the text always has a space before the closing
        // brace, e.g. "AndroidBackupExtractResult { Status = Success, Issue = , ... }", where a
        // null Issue adds nothing.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly used up, which stops
        // deep recursion through nested ToString calls.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(nameof(Status));
        builder.Append(" = ");
        builder.Append(Status.ToString());
        builder.Append(", ");
        builder.Append(nameof(Issue));
        builder.Append(" = ");
        builder.Append(Issue?.ToString());
        builder.Append(", ");
        builder.Append(nameof(Diagnostics));
        builder.Append(" = ");
        // Appended as an object, so this prints the read-only collection's own ToString, not its
        // entries.
        builder.Append(Diagnostics);
        builder.Append(", ");
        builder.Append(nameof(Metrics));
        builder.Append(" = ");
        builder.Append(Metrics.ToString());
        builder.Append(", ");
        builder.Append(nameof(Artifact));
        builder.Append(" = ");
        builder.Append(Artifact?.ToString());
        return true;
    }
}
