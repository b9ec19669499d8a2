/*
 * Two result records: one for a recovered encrypted notes database, and one that gathers the
 * per-artifact iOS reports with the discovered files and diagnostics. Each redeclares its list
 * parameters as read-only properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record IosEncryptedNotesReport(
    string DatabasePath,
    bool Succeeded,
    string? FailureReason,
    int EncryptedCount,
    IReadOnlyList<IosEncryptedNoteItem> Notes,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Record equality compares this wrapper by reference, so two reports with identical notes
    /// still differ; a null argument makes ToArray throw.
    /// </summary>
    public IReadOnlyList<IosEncryptedNoteItem> Notes { get; } = Array.AsReadOnly(Notes.ToArray());

    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}

public sealed record IosLeappArtifactsReport(
    string BackupRoot,
    string SourceLayout,
    IReadOnlyList<string> DiscoveredFiles,
    IosRecentDeletedSmsReport SmsRecentlyDeleted,
    IosCalendarReport Calendar,
    IosRemindersReport Reminders,
    IosBookmarksReport Bookmarks,
    IosEncryptedNotesReport EncryptedNotes,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// The nested reports are kept as passed; only the two string lists are copied.
    /// </summary>
    public IReadOnlyList<string> DiscoveredFiles { get; } = Array.AsReadOnly(DiscoveredFiles.ToArray());

    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}
