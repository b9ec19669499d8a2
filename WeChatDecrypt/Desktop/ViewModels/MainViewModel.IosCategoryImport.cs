/*
 * Imports the selected categories from an iPhone backup folder into the offline store and builds
 * one human-readable summary line per category. Categories that come from the same source are
 * grouped, so each group parses once and every selected member reuses that result: contacts with
 * calls, notes with voice memos, and calendar with reminders and bookmarks. SMS and photos each
 * have their own step. Groups run one after another in a fixed order, each inside its own try
 * block, so a failure in one group never stops the later groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core.PersonalData;
using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Within this method, Path is the backup folder string parameter, not System.IO.Path. The
    /// boolean flags only decide which groups run and which lines are written. If every flag is
    /// false, the method returns an empty list.
    /// </summary>
    private static async Task<List<string>> CollectExportFilesAsync(string Path, OfflineDataStore store, bool Contacts, bool Calls, bool Sms, bool Photos, bool Notes, bool Voice, bool CalendarEvts, bool Reminders, bool Bookmarks)
    {
        // Summary lines appear in the order the steps finish, which always matches the order of
        // the code below.
        var lines = new List<string>();

        // One parse serves both categories, so selecting both does not read the backup twice.
        if (Contacts || Calls)
        {
            try
            {
                var result = await IosContactsCallsParser.ParseAsync(Path);
                // A failed parse writes a single combined line, even when both contacts and calls
                // were selected.
                if (!result.ParseSucceeded)
                {
                    lines.Add($"Contacts/calls: not imported ({result.ErrorReason ?? "Unknown"})");
                }
                else
                {
                    if (Contacts)
                    {
                        var save = await store.SaveIosContactsAsync(result.ContactRecords);
                        lines.Add($"Contacts: {result.ContactRecords.Count}, inserted {save.AddedCount}, duplicates {save.TrueDuplicateCount}");
                    }
                    if (Calls)
                    {
                        // Call history has its own availability check, so contacts can import
                        // while calls are reported as absent. A null reason is shown as "Not
                        // present" rather than "Unknown".
                        if (result.Calls.IsAvailable)
                        {
                            var save = await store.SaveIosCallsAsync(result.CallRecords);
                            lines.Add($"Calls: {result.CallRecords.Count}, inserted {save.AddedCount}, duplicates {save.TrueDuplicateCount}");
                        }
                        else
                        {
                            lines.Add($"Calls: not imported ({result.Calls.ErrorReason ?? "Not present"})");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A throw after the contacts line was added keeps that line and appends this one.
                // For example, if calls saving fails, the list holds the contacts line followed by
                // this failure line.
                lines.Add($"Contacts/call parse failed: {ex.Message}");
            }
        }

        if (Sms)
        {
            try
            {
                // Unlike the other categories, this service receives the store and does its own
                // saving, so there is no separate Save call here.
                var result = await IosSmsImportService.ImportAsync(Path, store);
                // Cache can be null, and the inserted and duplicate counts then show 0 even when
                // rows were parsed.
                lines.Add(
                    result.ParseSucceeded
                        ? $"SMS/iMessage: parsed {result.ParsedMessageRows} rows in {result.Conversations.Count} conversations, inserted {result.Cache?.AddedCount ?? 0} ({result.Cache?.TrueDuplicateCount ?? 0} duplicates)"
                        : $"SMS/iMessage: not imported ({result.ErrorReason ?? "Unknown"})");
            }
            catch (Exception ex)
            {
                lines.Add($"SMS/iMessage import failed: {ex.Message}");
            }
        }

        if (Photos)
        {
            try
            {
                var result = await IosPhotoLibraryParser.ParseAsync(Path);
                if (!result.ParseSucceeded)
                {
                    lines.Add($"Photos: not imported ({result.ErrorReason ?? "Unknown"})");
                }
                else
                {
                    var save = await store.SaveIosPhotosAsync(result.Records);
                    // DeletedAssetCount is reported on its own and is not part of the saved
                    // counts.
                    lines.Add($"Photos: {result.Records.Count}, {result.DeletedAssetCount} deleted assets, inserted {save.AddedCount}, duplicates {save.TrueDuplicateCount}");
                }
            }
            catch (Exception ex)
            {
                lines.Add($"Photos import failed: {ex.Message}");
            }
        }

        if (Notes || Voice)
        {
            try
            {
                // The scan is called without await, so it runs synchronously on the calling thread
                // before any save in this group starts.
                var report = IosExtendedArtifactsParser.ScanBackupDirectory(Path);
                if (Notes)
                {
                    if (report.Notes.Succeeded)
                    {
                        // Scanned notes are converted to store records before saving. The found
                        // count comes from the scan, while inserted and duplicate counts come from
                        // the store.
                        var save = await store.SaveIosNotesAsync(report.Notes.Notes.Select(ToNoteRecord).ToArray());
                        lines.Add($"Notes: {report.Notes.Notes.Count}, inserted {save.AddedCount}, duplicates {save.TrueDuplicateCount}");
                    }
                    else
                    {
                        // Failure lines go through AppendFailureReason with the scan's reason,
                        // rather than inline formatting like the earlier groups.
                        lines.Add(AppendFailureReason("Notes: not imported", report.Notes.FailureReason));
                    }
                }

                if (Voice)
                {
                    if (report.VoiceMemos.Succeeded)
                    {
                        var save = await store.SaveIosVoiceMemosAsync(report.VoiceMemos.Recordings.Select(ToVoiceMemoRecord).ToArray());
                        lines.Add($"Voice memos: {report.VoiceMemos.Recordings.Count}, inserted {save.AddedCount}, duplicates {save.TrueDuplicateCount}");
                    }
                    else
                    {
                        lines.Add(AppendFailureReason("Voice memos: not imported", report.VoiceMemos.FailureReason));
                    }
                }
            }
            catch (Exception ex)
            {
                // This single line covers both notes and voice memos, whichever was still pending
                // when the exception was thrown.
                lines.Add($"Extended personal data import failed: {ex.Message}");
            }
        }

        if (CalendarEvts || Reminders || Bookmarks)
        {
            try
            {
                // One synchronous scan serves all three categories in this group.
                var report = IosLeappExtendedArtifactsParser.ScanBackupDirectory(Path);
                if (CalendarEvts)
                {
                    if (report.Calendar.Succeeded)
                    {
                        var save = await store.SaveIosCalendarEventsAsync(report.Calendar.Events.Select(ToCalendarEventRecord).ToArray());
                        lines.Add($"Calendar: {report.Calendar.Events.Count} ({report.Calendar.AllDayCount} all-day), inserted {save.AddedCount}, duplicates {save.TrueDuplicateCount}");
                    }
                    else
                    {
                        lines.Add(AppendFailureReason("Calendar: not imported", report.Calendar.FailureReason));
                    }
                }

                if (Reminders)
                {
                    if (report.Reminders.Succeeded)
                    {
                        // The joined database path list is built once and attached to every
                        // reminder record, so all reminders from one import share the same source
                        // text.
                        var databaseSources = JoinSortedItems(report.Reminders.DatabasePaths);
                        var save = await store.SaveIosRemindersAsync(report.Reminders.Reminders.Select(new ReminderMapContext { ReminderOwnerId = databaseSources }.MapIosReminder).ToArray());
                        lines.Add($"Reminders: {report.Reminders.Reminders.Count} ({report.Reminders.CompletedCount} completed), inserted {save.AddedCount}, duplicates {save.TrueDuplicateCount}");
                    }
                    else
                    {
                        lines.Add(AppendFailureReason("Reminders: not imported", report.Reminders.FailureReason));
                    }
                }

                if (Bookmarks)
                {
                    if (report.Bookmarks.Succeeded)
                    {
                        var save = await store.SaveIosBookmarksAsync(report.Bookmarks.Bookmarks.Select(ToBookmarkRecord).ToArray());
                        lines.Add($"Bookmarks: {report.Bookmarks.Bookmarks.Count}, inserted {save.AddedCount}, duplicates {save.TrueDuplicateCount}");
                    }
                    else
                    {
                        lines.Add(AppendFailureReason("Bookmarks: not imported", report.Bookmarks.FailureReason));
                    }
                }
            }
            catch (Exception ex)
            {
                // Lines already added for calendar or reminders stay in the list ahead of this
                // failure line.
                lines.Add($"Calendar/reminders/bookmarks import failed: {ex.Message}");
            }
        }

        // The caller receives lines only and has no separate success flag, so every outcome,
        // including exceptions, is reported as text.
        return lines;
    }
}
