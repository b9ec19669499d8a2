/*
 * Immutable report records carry recovered reminders and bookmarks with their counts and
 * diagnostics, along with encrypted-note metadata. Each report's list properties replace the
 * positional ones with read-only copies taken at construction, so a finished report never changes
 * along with the caller's lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record IosRemindersReport(
    IReadOnlyList<string> DatabasePaths,
    string StoreGeneration,
    bool Succeeded,
    string FailureReason,
    int TotalCount,
    int CompletedCount,
    int MarkedForDeletionCount,
    IReadOnlyList<IosReminderItem> Reminders,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// ToArray copies the caller's list and AsReadOnly blocks casting back to a mutable array. A
    /// null argument throws here, and a with-expression reuses this copy.
    /// </summary>
    public IReadOnlyList<string> DatabasePaths { get; } = Array.AsReadOnly(DatabasePaths.ToArray());

    public IReadOnlyList<IosReminderItem> Reminders { get; } = Array.AsReadOnly(Reminders.ToArray());

    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}

public sealed record IosBookmarkItem(
    long BookmarkId,
    string Title,
    string Url,
    bool Hidden);

public sealed record IosBookmarksReport(
    string DatabasePath,
    bool Succeeded,
    string FailureReason,
    int TotalRows,
    int FolderCount,
    IReadOnlyList<IosBookmarkItem> Bookmarks,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Same snapshot rule as the reminders report, so bookmark items stay fixed after construction.
    /// </summary>
    public IReadOnlyList<IosBookmarkItem> Bookmarks { get; } = Array.AsReadOnly(Bookmarks.ToArray());

    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}

public sealed record IosEncryptedNoteItem(
    long RecordId,
    string Title,
    string PasswordHint,
    long ModifiedUnixSeconds);
