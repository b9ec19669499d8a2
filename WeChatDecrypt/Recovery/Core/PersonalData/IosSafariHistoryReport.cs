/*
 * Holds the outcome of reading one browser history database: its path, whether reading worked and
 * why not, each visit with its deleted flag and recovery source, and diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record IosSafariVisitItem(
    long VisitId,
    long ItemId,
    string? Url,
    string? Title,
    long VisitCount,
    long VisitUnixSeconds,
    bool IsDeleted,
    string RecoverySource);

public sealed record IosSafariHistoryReport(
    string? DatabasePath,
    bool Succeeded,
    string? FailureReason,
    IReadOnlyList<IosSafariVisitItem> Visits,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Copying into a read-only array snapshots the caller's list, so later changes to it never
    /// show here; a null list throws.
    /// </summary>
    public IReadOnlyList<IosSafariVisitItem> Visits { get; } = Array.AsReadOnly(Visits.ToArray());
    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}
