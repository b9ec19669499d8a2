/*
 * Turns duplicate-file groups and large-file entries into selectable list rows, and captures a
 * file's path and size for display. Both row types tell their owner about selection changes
 * through a callback given at construction. The snapshot reads the file size once, when it is
 * built.
 */
using System;
using System.IO;
using WeChatDecrypt.Desktop.ViewModels;

namespace App.DiskPhotos
{
    /// <summary>
    /// One row per group of identical files, with one path kept and the rest listed as duplicates.
    /// </summary>
    internal sealed class DuplicateFileGroupViewModel : ViewModelBase
    {
        private readonly Action _notifySelectionChanged;
        private bool _isSelected;
        private readonly global::WeChatDecrypt.Recovery.Core.SystemToolbox.DuplicateFileGroup _model;

        public DuplicateFileGroupViewModel(global::WeChatDecrypt.Recovery.Core.SystemToolbox.DuplicateFileGroup model, Action notifySelectionChanged)
        {
            _model = model;
            _notifySelectionChanged = notifySelectionChanged;
        }

        public global::WeChatDecrypt.Recovery.Core.SystemToolbox.DuplicateFileGroup Group => _model;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The owner's callback runs only when the value really changes, so repeated sets
                // with the same value do not trigger a recount.
                if (SetProperty(ref _isSelected, value, nameof(IsSelected)))
                {
                    _notifySelectionChanged();
                }
            }
        }

        public string FileSizeText => MaintenanceViewModel.FormatBytes(_model.FileSizeBytes);

        public string KeepPath => _model.KeepPath;

        public int DuplicateCount => _model.DuplicatePaths.Count;

        /// <summary>
        /// ToString() here uses the current culture, unlike the invariant "N0" used for item counts
        /// elsewhere.
        /// </summary>
        public string DuplicateCountText => "副本 " + DuplicateCount.ToString() + " 个";

        public string ReclaimableText => MaintenanceViewModel.FormatBytes(_model.ReclaimableBytes);

        /// <summary>
        /// An empty duplicate list shows a "no copies found" message, so the row never indexes into
        /// an empty list.
        /// </summary>
        public string FirstDuplicatePath => _model.DuplicatePaths.Count > 0
            ? _model.DuplicatePaths[0]
            : "未找到副本文件";
    }

    /// <summary>
    /// Same selection-and-callback pattern as the duplicate row, over a single large file.
    /// </summary>
    internal sealed class LargeFileEntryViewModel : ViewModelBase
    {
        private readonly Action _notifySelectionChanged;
        private bool _isSelected;
        private readonly global::WeChatDecrypt.Recovery.Core.SystemToolbox.LargeFileEntry _model;

        public LargeFileEntryViewModel(global::WeChatDecrypt.Recovery.Core.SystemToolbox.LargeFileEntry model, Action notifySelectionChanged)
        {
            _model = model;
            _notifySelectionChanged = notifySelectionChanged;
        }

        public global::WeChatDecrypt.Recovery.Core.SystemToolbox.LargeFileEntry Entry => _model;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value, nameof(IsSelected)))
                {
                    _notifySelectionChanged();
                }
            }
        }

        public string FullPath => _model.FullPath;

        public string Name => _model.Name;

        public string KindLabel => _model.KindLabel;

        public long SizeBytes => _model.SizeBytes;

        public string SizeText => MaintenanceViewModel.FormatBytes(_model.SizeBytes);
    }
}

namespace AdbBackup
{
    /// <summary>
    /// Holds a file's path and the length read when the snapshot was created; later changes to the
    /// file are not reflected.
    /// </summary>
    internal sealed class FileSnapshot
    {
        public FileSnapshot(string path)
        {
            Path = path;
            long size = 0;
            // FileNotFoundException derives from IOException, so a missing file also lands in the
            // catch and yields length 0. Other exceptions, such as those for a malformed path, are
            // not caught here.
            try
            {
                size = new FileInfo(path).Length;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // A length of 0 can mean either an empty file or one that could not be read.
            Length = size;
        }

        public string Path { get; }

        public string FileName => System.IO.Path.GetFileName(Path);

        public long Length { get; }

        public string SizeText => App.DiskPhotos.MaintenanceViewModel.FormatBytes(Length);
    }
}
