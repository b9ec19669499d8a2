using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.IosBackup;

/// <summary>
/// Aggregate outcome of carving one iOS TDB file. <see cref="Messages"/>
/// can contain live rows, carved rows, or both; the counts split them
/// into separate categories.
/// <para><see cref="Notes"/> is the operator-facing context surface.</para>
/// </summary>
public sealed record IosTdbRecoveryReport
{
    /// <summary>Path of the file carved.</summary>
    public required string SourcePath { get; init; }

    /// <summary>SHA-256 of the source file.</summary>
    public string SourceSha256 { get; init; }

    /// <summary>True iff the SHA was unchanged across the read.</summary>
    public bool SourceUnchanged { get; init; }

    /// <summary>SQLite page size.</summary>
    public int PageSize { get; init; }

    /// <summary>Number of pages the file contains.</summary>
    public int TotalPages { get; init; }

    /// <summary>Chat tables discovered, e.g. <c>Chat_&lt;md5&gt;</c>.</summary>
    public required IReadOnlyList<string> ChatTables { get; init; }

    /// <summary>Recovered message records.</summary>
    public required IReadOnlyList<IosTdbMessageRecord> Messages { get; init; }

    /// <summary>Count of live records.</summary>
    public int LiveCount { get; init; }

    /// <summary>Count of carved records.</summary>
    public int CarvedCount { get; init; }

    /// <summary>Count of known-context candidates skipped.</summary>
    public int SkippedKnownCount { get; init; }

    /// <summary>Count of duplicate records suppressed.</summary>
    public int DuplicateCount { get; init; }

    /// <summary>Count of candidates that could not be attributed.</summary>
    public int UnattributedCandidates { get; init; }

    /// <summary>
    /// Non-null when recovery was cancelled or failed.
    /// </summary>
    public string? FailureReason { get; init; }

    /// <summary>
    /// Operator-facing context surface.
    /// </summary>
    public required IReadOnlyList<string> Notes { get; init; }

    /// <summary>True iff there is no failure reason.</summary>
    public bool Succeeded => FailureReason is null;
}
