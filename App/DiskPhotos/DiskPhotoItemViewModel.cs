/*
 * Wraps one recovered disk photo candidate for display, turning its raw fields into localized
 * labels for name, folder, size, status, category, format and source, and offering a keyword
 * filter. Selection is its only mutable state, and when it changes the item passes itself to the
 * callback given at construction so the owner can react.
 */
using System.IO;
using Localization;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.Recovery;
using WeChatDecrypt.Recovery.Core.Recovery.Universal;

namespace App.DiskPhotos;

internal sealed class DiskPhotoItemViewModel : ViewModelBase
{
    /// <summary>
    /// Receives this item each time IsSelected changes to a different value.
    /// </summary>
    private readonly Action<DiskPhotoItemViewModel> _selectionChangedCallback;
    private bool _isSelected;

    public DiskPhotoItemViewModel(
        DiskPhotoCandidateItem item,
        Action<DiskPhotoItemViewModel> selectionChangedCallback)
    {
        _selectionChangedCallback = selectionChangedCallback;
        Candidate = item;
    }

    public DiskPhotoCandidateItem Candidate { get; }
    /// <summary>
    /// Expects Sha256 to hold at least 12 characters, or the range slice throws.
    /// </summary>
    public string ShortSha256 => Candidate.Sha256[..12];
    public string FileName
    {
        get
        {
            string fileName = Path.GetFileName(Candidate.DisplayPath);
            // Falls back to the full display path when it ends in a separator and so yields an
            // empty name.
            return !string.IsNullOrEmpty(fileName) ? fileName : Candidate.DisplayPath;
        }
    }

    public string FolderPath
    {
        get
        {
            string path = Candidate.DisplayPath;
            // Both separator kinds are checked so mixed paths work; for example "a/b\c.jpg" gives
            // index 3 and folder "a/b".
            int slashIndex = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            // An index of 0 (only a leading separator) or -1 (no separator) maps to the localized
            // root label.
            return slashIndex <= 0 ? UiStrings.PhotoCandidateRootPath : path[..slashIndex];
        }
    }

    /// <summary>
    /// Thresholds are binary: 1536 bytes falls in the kilobyte branch and shows 1.5 in the kilobyte
    /// format, while anything from 1024^3 bytes up is shown in gigabytes.
    /// </summary>
    public string SizeText =>
        Candidate.SizeBytes < 1024 * 1024
            ? (Candidate.SizeBytes < 1024 ? $"{Candidate.SizeBytes}{UiStrings.SizeByte}" : $"{(Candidate.SizeBytes / 1024.0).ToString(UiStrings.SizeKilobyteFormat)}{UiStrings.SizeKilobyte}")
            : (Candidate.SizeBytes < 1024 * 1024 * 1024 ? $"{(Candidate.SizeBytes / (1024.0 * 1024.0)).ToString(UiStrings.SizeLargeFormat)}{UiStrings.SizeMegabyte}" : $"{(Candidate.SizeBytes / (1024.0 * 1024.0 * 1024.0)).ToString(UiStrings.SizeLargeFormat)}{UiStrings.SizeGigabyte}");
    public bool IsRemoved => Candidate.IsDeleted;
    public bool IsIntact => !Candidate.IsDeleted;
    public string StatusLabel => Candidate.IsDeleted ? UiStrings.PhotoCandidateDeleted : UiStrings.PhotoCandidateAvailable;
    public string StatusDescription => Candidate.IsDeleted ? UiStrings.PhotoCandidateResidue : UiStrings.PhotoCandidateNormal;
    public string CategoryLabel => Candidate.Category switch
    {
        DiskRecoveryFileCategory.Image => UiStrings.PhotoCandidateCategoryImage,
        DiskRecoveryFileCategory.Video => UiStrings.PhotoCandidateCategoryVideo,
        DiskRecoveryFileCategory.Database => UiStrings.PhotoCandidateCategoryDatabase,
        DiskRecoveryFileCategory.Voice => UiStrings.PhotoCandidateCategoryVoice,
        DiskRecoveryFileCategory.Attachment => UiStrings.PhotoCandidateCategoryAttachment,
        _ => UiStrings.PhotoCandidateCategoryOther
    };
    public string FormatLabel => Candidate.Format.Length > 0 ? Candidate.Format.ToUpperInvariant() : UiStrings.PhotoCandidateFormatUnknown;
    public string CategoryDisplay => CategoryLabel;

    public bool MatchesSearch(string keyword)
    {
        // Any match among name, full path or format counts, ignoring case.
        return FileName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
               Candidate.DisplayPath.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
               Candidate.Format.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both MFT source kinds share one label, and FAT is shown with its signature text.
    /// </summary>
    public string SourceLabel => Candidate.SourceKind switch
    {
        DiskPhotoSourceKind.SignatureCarving => UiStrings.PhotoCandidateSignatureCarvingText,
        DiskPhotoSourceKind.FileSystemMft => UiStrings.PhotoCandidateMftText,
        DiskPhotoSourceKind.FileSystemMftMetadata => UiStrings.PhotoCandidateMftText,
        DiskPhotoSourceKind.FileSystemExt4 => UiStrings.PhotoCandidateExt4Text,
        DiskPhotoSourceKind.FileSystemApfs => UiStrings.PhotoCandidateApfsText,
        DiskPhotoSourceKind.FileSystemFat => UiStrings.PhotoCandidateFatSignatureText,
        DiskPhotoSourceKind.VmdkFlatContainer => UiStrings.PhotoCandidateVmdkText,
        DiskPhotoSourceKind.VolumeRootDirectory => UiStrings.PhotoCandidateFileSizeText,
        DiskPhotoSourceKind.VirtualContainerSuspected => UiStrings.PhotoCandidateVirtualText,
        _ => UiStrings.PhotoCandidateGenericFilesystemText
    };

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetProperty returns true only on a real change, so assigning the current value again
            // skips the callback.
            if (SetProperty(ref _isSelected, value))
            {
                _selectionChangedCallback(this);
            }
        }
    }
}
