/*
 * Exports recovered phone data (contacts, calls, SMS) and extended data (notes, folders,
 * calendars, events, photos, albums, call and voice recordings) as eleven .csv tables plus a
 * summary.json of counts. ExportAsync writes every file into a fresh hidden staging directory
 * beside the target. It then either renames that staging directory into place when the target is
 * absent, or moves its files one by one into the existing target. Summarize builds the count
 * record used for summary.json, and ToCells turns each row's values into strings for the shared
 * CSV writer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.PersonalData;

namespace Records;

internal static class PersonalDataExporter
{
    /// <summary>
    /// DeletedSmsCount counts messages flagged IsDeleted, while RecoveredSmsCount counts those
    /// whose RecoverySource equals the deleted-SMS source constant, so one message may be counted
    /// in both, either or neither.
    /// </summary>
    internal static ExportSummary Summarize(
        PersonalDataRecoveryReport data,
        HarmonyExtendedDataReport harmonyData)
    {
        return new ExportSummary(
            data.Contacts.Count,
            data.Calls.Count,
            data.Sms.Count,
            data.Sms.Count(item => item.IsDeleted),
            data.Sms.Count(item => item.RecoverySource == PersonalDataRecoveryReport.DeletedSmsRecoverySource),
            harmonyData.Notes.Count,
            harmonyData.NoteFolders.Count,
            harmonyData.Calendars.Count,
            harmonyData.CalendarEvents.Count,
            harmonyData.Photos.Count,
            harmonyData.Photos.Count(item => item.IsDeleted),
            harmonyData.PhotoAlbums.Count,
            harmonyData.CallRecordings.Count,
            harmonyData.DeletedVoiceRecordings.Count);
    }

    internal static async Task ExportAsync(
        string outputDirectory,
        PersonalDataRecoveryReport data,
        HarmonyExtendedDataReport harmonyData,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Path.GetDirectoryName returns null for a root path such as "C:\", so a root is rejected
        // as a target.
        var parent = Path.GetDirectoryName(outputDirectory)
            ?? throw new ArgumentException("手机数据导出目录必须包含父目录。", nameof(outputDirectory));
        // The target and several of its parents may not exist yet, so the walk climbs to the
        // nearest directory that does and checks that path instead.
        var existingAncestor = new DirectoryInfo(outputDirectory);
        while (!existingAncestor.Exists && existingAncestor.Parent != null)
        {
            existingAncestor = existingAncestor.Parent;
        }

        // When the check fails, export stops before any directory is created.
        if (!MediaExporter.HasNoReparsePoints(existingAncestor.FullName))
        {
            throw new IOException("手机数据导出目录不可写。");
        }

        Directory.CreateDirectory(parent);
        // The GUID in "N" format gives 32 hex digits, making the name unique; keeping it in the
        // same parent lets the later Directory.Move act as a rename, which would fail across
        // volumes.
        var stagingDirectory = Path.Combine(parent, $".qqchatpro_phone_export_{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingDirectory);
        // Records files already moved into an existing target, so the catch block can remove
        // exactly those.
        var backupFiles = new List<string>();
        try
        {
            // Multi-valued phones and emails are joined with a newline into a single cell.
            await WriteTableAsync(
                "contacts.csv",
                "姓名,手机号,电话号码,邮箱,已删除,恢复来源",
                data.Contacts.Select(item => ToCells(
                    item.Name, item.PrimaryPhone, string.Join('\n', item.Phones), string.Join('\n', item.Emails),
                    item.IsDeleted,
                    item.RecoverySource))).ConfigureAwait(false);
            await WriteTableAsync(
                "call_history.csv",
                "号码,联系人,时间_Unix毫秒,时长_秒,类型_原始值,已删除,恢复来源",
                data.Calls.Select(item => ToCells(
                    item.Number, item.Name, item.DateUnixMs, item.DurationSeconds, item.CallType,
                    item.IsDeleted, item.RecoverySource))).ConfigureAwait(false);
            await WriteTableAsync(
                "sms.csv",
                "地址,内容,时间_Unix毫秒,类型_原始值,已删除,恢复来源",
                data.Sms.Select(item => ToCells(
                    item.Address, item.Body, item.DateUnixMs, item.SmsType, item.IsDeleted,
                    item.RecoverySource))).ConfigureAwait(false);

            await WriteTableAsync(
                "harmony_notes.csv",
                "ID,文件夹ID,标题,内容,创建时间_Unix毫秒,修改时间_Unix毫秒,已删除",
                harmonyData.Notes.Select(item => ToCells(item.Id, item.FolderId, item.Title, item.Content, item.CreateTime, item.ModifyTime, item.IsDeleted))).ConfigureAwait(false);
            await WriteTableAsync(
                "harmony_note_folders.csv",
                "ID,名称,创建时间_Unix毫秒,修改时间_Unix毫秒,已删除",
                harmonyData.NoteFolders.Select(item => ToCells(item.Id, item.Name, item.CreateTime, item.ModifyTime, item.IsDeleted))).ConfigureAwait(false);
            await WriteTableAsync(
                "harmony_calendars.csv",
                "ID,名称,显示名称,账户",
                harmonyData.Calendars.Select(item => ToCells(item.Id, item.Name, item.DisplayName, item.AccountName))).ConfigureAwait(false);
            await WriteTableAsync(
                "harmony_calendar_events.csv",
                "ID,标题,描述,地点,开始时间_Unix毫秒,结束时间_Unix毫秒,全天事件,已删除",
                harmonyData.CalendarEvents.Select(item => ToCells(item.Id, item.Title, item.Description, item.Location, item.StartTime, item.EndTime, item.AllDay, item.IsDeleted))).ConfigureAwait(false);
            await WriteTableAsync(
                "harmony_photos.csv",
                "ID,显示名称,标题,媒体类型,大小_字节,MIME类型,添加时间_Unix秒,修改时间_Unix秒,拍摄时间_Unix毫秒,移入回收站时间_Unix毫秒,删除时间_Unix秒,相对路径,已删除",
                harmonyData.Photos.Select(item => ToCells(
                    item.Id, item.DisplayName, item.Title, item.MediaType, item.SizeBytes, item.MimeType,
                    item.DateAdded, item.DateModified, item.DateTaken, item.DateTrashed, item.DateDeleted,
                    item.RelativePath, item.IsDeleted))).ConfigureAwait(false);
            await WriteTableAsync(
                "harmony_photo_albums.csv",
                "ID,名称,照片视频总数,图片数,视频数",
                harmonyData.PhotoAlbums.Select(item => ToCells(item.Id, item.Name, item.Count, item.ImageCount, item.VideoCount))).ConfigureAwait(false);
            await WriteTableAsync(
                "harmony_call_recordings.csv",
                "ID,文件路径,显示名称,标题,电话号码,时长_毫秒,添加时间_秒,已删除",
                harmonyData.CallRecordings.Select(item => ToCells(item.Id, item.FilePath, item.DisplayName, item.Title, item.PhoneNumber, item.Duration, item.DateAdded, item.IsDeleted))).ConfigureAwait(false);
            await WriteTableAsync(
                "harmony_deleted_voice_recordings.csv",
                "ID,标题,文件路径,添加时间_秒,大小_字节,时长_毫秒,删除时间_秒,联系人",
                harmonyData.DeletedVoiceRecordings.Select(item => ToCells(item.Id, item.Title, item.FilePath, item.DateAdded, item.SizeBytes, item.Duration, item.DeleteTime, item.PhoneNumber))).ConfigureAwait(false);

            await File.WriteAllTextAsync(
                Path.Combine(stagingDirectory, "summary.json"),
                System.Text.Json.JsonSerializer.Serialize(Summarize(data, harmonyData), new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                cancellationToken).ConfigureAwait(false);
            // Last cancellation point before anything appears at the destination.
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(outputDirectory))
            {
                // The whole staging directory becomes the output, so the finally block then finds
                // nothing to delete.
                Directory.Move(stagingDirectory, outputDirectory);
                return;
            }

            // Ordinal ordering makes the move order deterministic. File.Move without overwrite
            // throws if a file of that name already exists, which stops the loop and rolls back
            // the files moved so far.
            foreach (var stagingFile in Directory.EnumerateFiles(stagingDirectory).OrderBy(path => path, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var targetFile = Path.Combine(outputDirectory, Path.GetFileName(stagingFile));
                File.Move(stagingFile, targetFile);
                backupFiles.Add(targetFile);
            }
        }
        catch
        {
            // Only files this run moved are deleted; files that were in the target beforehand are
            // left as they were.
            foreach (var backupFile in backupFiles)
            {
                File.Delete(backupFile);
            }

            throw;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, discarding any staged files that
            // were never moved.
            HarmonyBackupReader.TryDeleteDirectory(stagingDirectory);
        }

        // Local function captures stagingDirectory and cancellationToken, so every table lands in
        // staging and honours the same token.
        Task WriteTableAsync(string fileName, string header, IEnumerable<string[]> rows) =>
            IosPhoneDataCsvExport.WriteCsvAsync(Path.Combine(stagingDirectory, fileName), header, rows, cancellationToken);
    }

    /// <summary>
    /// A null value yields an empty cell; invariant culture keeps numbers like 1.5 from becoming
    /// "1,5" on other locales, and booleans become "True" or "False".
    /// </summary>
    private static string[] ToCells(params object[] values)
    {
        return values.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).ToArray();
    }

    /// <summary>
    /// Counts serialized into summary.json; with default options the property names appear exactly
    /// as declared.
    /// </summary>
    internal sealed record ExportSummary(
        int ContactCount,
        int CallCount,
        int SmsCount,
        int DeletedSmsCount,
        int RecoveredSmsCount,
        int NoteCount,
        int NoteFolderCount,
        int CalendarCount,
        int CalendarEventCount,
        int PhotoCount,
        int DeletedPhotoCount,
        int PhotoAlbumCount,
        int CallRecordingCount,
        int DeletedVoiceRecordingCount);
}
