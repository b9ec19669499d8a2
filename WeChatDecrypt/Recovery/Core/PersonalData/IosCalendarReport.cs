/*
 * Records the outcome of reading one calendar database and snapshots its event and diagnostic
 * lists into read-only arrays at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// Calendar extraction report.
/// </summary>
public sealed record IosCalendarReport(
    string? DatabasePath,
    bool Succeeded,
    string? FailureReason,
    int TotalCount,
    int AllDayCount,
    IReadOnlyList<IosCalendarEventItem> Events,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Copying means later changes to the caller's list never show here; a null list throws.
    /// </summary>
    public IReadOnlyList<IosCalendarEventItem> Events { get; } = Array.AsReadOnly(Events.ToArray());

    /// <summary>
    /// Copied the same way as events.
    /// </summary>
    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}
