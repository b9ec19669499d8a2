/*
 * Holds the photo-library view models. IosPhotoRecord carries one asset's fields, and IosPhotoCard
 * turns a record into display strings plus an optional thumbnail path resolved under the backup
 * root. IosPhotoLibraryResult gathers records, rejection reasons and warnings together with row
 * and file counts. Code in the same assembly fills it through the internal AddRecord, AddRejection
 * and AddWarning methods and the internal setters. Callers can then read ParseSucceeded and
 * IsBalanced to check the outcome.
 */
using System;
using System.Collections.Generic;
using WeChatDecrypt.Core.Ios;
using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.Models;

public sealed partial class IosPhotoCard
{
    /// <summary>
    /// Set at most once, in the constructor, and left null unless every thumbnail condition there
    /// holds.
    /// </summary>
    private readonly string? _thumbnailPath;

    public IosPhotoCard(IosPhotoRecord record, string backupRootDirectory)
    {
        Record = record;
        // A path is resolved only when the backup root is not blank, the file is present, FileId
        // is non-empty and the media type matches the image value regardless of case. Videos,
        // missing files and an empty root all leave the thumbnail null.
        if (!string.IsNullOrWhiteSpace(backupRootDirectory)
            && record.IsFilePresent
            && record.FileId.Length > 0
            && string.Equals(record.MediaType, IosPhotoKnownValues.MediaTypeImage, StringComparison.OrdinalIgnoreCase))
        {
            _thumbnailPath = IosPhotoLibraryParser.ResolveBackupPath(backupRootDirectory, record.FileId);
        }
    }

    public IosPhotoRecord Record { get; }
    public string? ThumbnailPath => _thumbnailPath;
    /// <summary>
    /// Until something assigns it, HasThumbnail follows whether a path was resolved. Once it is
    /// assigned, the stored value wins even when it disagrees with ThumbnailPath, so assigning
    /// false hides a resolved thumbnail.
    /// </summary>
    public bool HasThumbnail { get => hasThumbnail ?? _thumbnailPath != null; set => hasThumbnail = value; }
    public string FileName => Record.FileName;
    public bool IsDeleted => Record.IsDeleted;
    public bool IsPhotoDataResidual => Record.IsPhotoDataResidual;
    public string ResidualKind => Record.ResidualKind;
    public bool IsVideo => string.Equals(Record.MediaType, IosPhotoKnownValues.MediaTypeVideo, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The checks run in order: video, then cloud-only placeholder, then present file, then missing
    /// file. A cloud-only video therefore still gets the short-video text.
    /// </summary>
    public string PlaceholderText => IsVideo ? SharedStrings.Cs("性能页.IosPhotoBackupView.ngb", """短视频""", """短视频""")
        : Record.IsCloudPlaceholder ? SharedStrings.Cs("性能页.IosPhotoBackupView.IsjN", "仅云端占位文件，备份内没有对应媒体数据", "仅云端占位文件，备份内没有对应媒体数据")
        : Record.IsFilePresent ? SharedStrings.Cs("性能页.IosPhotoBackupView.ncN", """图片""", """图片""") : SharedStrings.Cs("性能页.IosPhotoBackupView.IsjO", "媒体文件不在当前备份中", "媒体文件不在当前备份中");
    public string MediaTypeLabel
    {
        get
        {
            // The residual check comes before the video check, so a residual video is labelled as
            // residual data rather than as a video.
            if (IsPhotoDataResidual)
                return SharedStrings.Cs("性能页.IosPhotoBackupView.IsjP", "照片数据残留文件", "照片数据残留文件");
            return IsVideo ? SharedStrings.Cs("性能页.IosPhotoBackupView.ngb", """短视频""", """短视频""") : SharedStrings.Cs("性能页.IosPhotoBackupView.pq", "照片", "照片");
        }
    }
    /// <summary>
    /// A non-positive creation time gives an empty string. Otherwise the unix seconds are converted
    /// to local time before formatting.
    /// </summary>
    public string DateText => Record.DateCreatedTime <= 0 ? string.Empty : DateTimeOffset.FromUnixTimeSeconds(Record.DateCreatedTime).ToLocalTime().ToString(SharedStrings.Cs("性能页.SmsDbView.IsjX", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm"));
    public string FileSizeText
    {
        get
        {
            long size = Record.FileSize;
            if (size <= 0) return string.Empty;
            // Thresholds are powers of 1024, and the division is done in double with one decimal.
            // For example, 1536 bytes gives 1.5 KB, 1048576 gives 1.0 MB, and 1023 stays as 1023
            // B.
            if (size >= 1024L * 1024 * 1024) return (size / 1024.0 / 1024 / 1024).ToString(SharedStrings.Cs("性能页.Monitors.aAE", "F1", "F1")) + " GB";
            if (size >= 1024L * 1024) return (size / 1024.0 / 1024).ToString(SharedStrings.Cs("性能页.PerformanceWorkflowService.mg", "F1", "F1")) + " MB";
            if (size >= 1024) return (size / 1024.0).ToString(SharedStrings.Cs("性能页.PerformanceWorkflowService.mg", "F1", "F1")) + " KB";
            return size.ToString() + " B";
        }
    }
    /// <summary>
    /// Both sides must be positive or nothing is shown; a 4032 by 3024 image reads "4032 x 3024".
    /// </summary>
    public string DimensionText => Record.Width <= 0 || Record.Height <= 0 ? string.Empty : Record.Width + " x " + Record.Height;
    /// <summary>
    /// The duration is shown as minutes and seconds, with hours in front from one hour on, and the
    /// fraction dropped, so 95.4 seconds gives 1:35. Non-video records and non-positive durations
    /// give an empty string.
    /// </summary>
    public string DurationText => IsVideo && Record.DurationSeconds > 0
        ? TimeSpan.FromSeconds(Record.DurationSeconds).ToString(Record.DurationSeconds >= 3600
            ? SharedStrings.Cs("性能页.App.aZpA", """h\:mm\:ss""", """h\:mm\:ss""")
            : SharedStrings.Cs("性能页.App.aZpl", """m\:ss""", """m\:ss"""))
        : string.Empty;
    /// <summary>
    /// Follows the same rules as DateText: empty for non-positive times, local time otherwise.
    /// </summary>
    public string TrashedDateText => Record.TrashedTime <= 0 ? string.Empty : DateTimeOffset.FromUnixTimeSeconds(Record.TrashedTime).ToLocalTime().ToString(SharedStrings.Cs("性能页.SmsDbView.IsjX", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm"));
}

public sealed partial class IosPhotoRecord
{
    public string FileId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string AssetDirectory { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    /// <summary>
    /// New records default to the image media type, so a record whose type is never set is treated
    /// as an image for thumbnails and labels.
    /// </summary>
    public string MediaType { get; set; } = IosPhotoKnownValues.MediaTypeImage;
    public long AssetId { get; set; }
    public int AssetSubtype { get; set; }
    public long DateCreatedTime { get; set; }
    public long TrashedTime { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double DurationSeconds { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsHidden { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsPhotoDataResidual { get; set; }
    public string ResidualKind { get; set; } = string.Empty;
    public bool IsFilePresent { get; set; }
    public bool IsCloudPlaceholder { get; set; }
    public bool IsOrphanedFile { get; set; }
    public bool IsLivePhotoComplement { get; set; }
    public long FileSize { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string UniformTypeIdentifier { get; set; } = string.Empty;
    public string SourceBackupPath { get; set; } = string.Empty;
    /// <summary>
    /// Returns null for non-positive times. Unlike the card's local-time text, the value keeps a
    /// zero UTC offset.
    /// </summary>
    public DateTimeOffset? DateCreated => DateCreatedTime <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(DateCreatedTime);
    public DateTimeOffset? TrashedDate => TrashedTime <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(TrashedTime);
}

public sealed class IosPhotoLibraryResult
{
    private readonly System.Collections.Generic.List<IosPhotoRecord> _records = new();
    /// <summary>
    /// Keys compare ordinally, so reasons that differ only in letter case are counted separately.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, long> _rejectionReasons = new(StringComparer.Ordinal);
    private readonly System.Collections.Generic.List<string> _warnings = new();

    public string? ErrorReason { get; internal set; }
    public long RawAssetRows { get; internal set; }
    public long ParsedAssetRows { get; internal set; }
    public long RejectedAssetRows { get; internal set; }
    public long PresentAssetFileCount { get; internal set; }
    public long MissingAssetFileCount { get; internal set; }
    public long DcimFileCount { get; internal set; }
    public long DcimLinkedFileCount { get; internal set; }
    public long DcimOrphanFileCount { get; internal set; }
    public long LivePhotoComplementCount { get; internal set; }
    public long PhotoDataResidualCount { get; internal set; }
    public long DeletedAssetCount { get; internal set; }
    public long HashedBytes { get; internal set; }
    public IReadOnlyList<IosPhotoRecord> Records => _records;
    public IReadOnlyDictionary<string, long> RejectionReasons => _rejectionReasons;
    public IReadOnlyList<string> Warnings => _warnings;
    /// <summary>
    /// True whenever ErrorReason is null or empty, regardless of what the counts say.
    /// </summary>
    public bool ParseSucceeded => string.IsNullOrEmpty(ErrorReason);
    /// <summary>
    /// All three equations must hold. For example, 10 raw rows split into 8 parsed plus 2 rejected,
    /// the 8 parsed split into 6 present plus 2 missing, and the DCIM files split the same way into
    /// linked and orphan.
    /// </summary>
    public bool IsBalanced => RawAssetRows == ParsedAssetRows + RejectedAssetRows
        && ParsedAssetRows == PresentAssetFileCount + MissingAssetFileCount
        && DcimFileCount == DcimLinkedFileCount + DcimOrphanFileCount;

    /// <summary>
    /// Every count stays zero, so an error result is still balanced while ParseSucceeded is false
    /// for a non-empty reason.
    /// </summary>
    internal static IosPhotoLibraryResult FromError(string reason) => new()
    {
        ErrorReason = reason
    };

    /// <summary>
    /// Adding a record leaves ParsedAssetRows and the file counts unchanged; those are set
    /// separately through their setters.
    /// </summary>
    internal void AddRecord(IosPhotoRecord record) => _records.Add(record);

    internal void AddRejection(string reason)
    {
        RejectedAssetRows++;
        // Each call bumps the total and that reason's tally together, so two rejections for the
        // same reason leave RejectedAssetRows at 2 and that reason at 2.
        _rejectionReasons[reason] = _rejectionReasons.TryGetValue(reason, out var count) ? count + 1 : 1;
    }

    internal void AddWarning(string warning) => _warnings.Add(warning);
}
