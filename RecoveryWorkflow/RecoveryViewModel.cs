using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Caching;
using ComInterop;
using WeChatDecrypt.Desktop.ViewModels;

namespace RecoveryWorkflow
{
    /// <summary>
    /// Drives the recovery screen in three steps: scan for sources, load the chosen source's pages,
    /// then recover one page. Only one step runs at a time, guarded by IsBusy.
    /// </summary>
    internal sealed class RecoveryViewModel : ViewModelBase
    {
        private readonly Func<CancellationToken, Task<SnapshotSet>> _scanProfilesAsync;
        private readonly Func<LookupKey, CancellationToken, Task<SnapshotView>> _catalogLoader;
        private readonly Func<LookupResult, string?, IProgress<FileRecordWithKind>, Task<AndroidImportRequest>> _recoverAsync;
        private readonly ICommand _selectOutputFolderCommand;

        private SnapshotSet? _scan;
        private SnapshotView? _catalog;
        private bool _catalogLoaded;
        private IReadOnlyList<SlotInfo> _entries = Array.Empty<SlotInfo>();
        private IReadOnlyList<EntryStats> _pages = Array.Empty<EntryStats>();
        private int _selectedEntryIndex = -1;
        private int _selectedPageIndex = -1;
        private string _filter = string.Empty;
        private string _statusText = L10n.T("WRV_STATUS_SCANNING");
        private string _summaryText = string.Empty;
        private string _errorText = L10n.T("WRV_NO_CONV_SUMMARY");
        private string _progressText = string.Empty;
        private long _bytesDone;
        private long _bytesTotal;
        private bool _isIdle = true;
        private bool _isBusy;
        private bool _isFinished;

        internal RecoveryViewModel(
            Func<CancellationToken, Task<SnapshotSet>> scanProfilesAsync,
            Func<LookupKey, CancellationToken, Task<SnapshotView>> catalogLoader,
            Func<LookupResult, string?, IProgress<FileRecordWithKind>, Task<AndroidImportRequest>> recoverAsync,
            ICommand selectOutputFolderCommand)
        {
            _scanProfilesAsync = scanProfilesAsync ?? throw new ArgumentNullException(nameof(scanProfilesAsync));
            _catalogLoader = catalogLoader ?? throw new ArgumentNullException(nameof(catalogLoader));
            _recoverAsync = recoverAsync ?? throw new ArgumentNullException(nameof(recoverAsync));
            _selectOutputFolderCommand = selectOutputFolderCommand ?? throw new ArgumentNullException(nameof(selectOutputFolderCommand));
            // Every command is disabled while busy. Loading pages needs a selected entry, and
            // recovering needs a selected page.
            LoadCatalogCommand = new AsyncRelayCommand(LoadCatalogAsync, () => !IsBusy);
            LoadPageCommand = new AsyncRelayCommand(LoadPageAsync, () => !IsBusy && !(SelectedEntryIndex < 0));
            RecoverCommand = new AsyncRelayCommand(RecoverAsync, () => !IsBusy && !(SelectedPageIndex < 0));
        }

        public IReadOnlyList<SlotInfo> Entries
        {
            get => _entries;
            private set => SetProperty(ref _entries, value);
        }

        public IReadOnlyList<EntryStats> Pages
        {
            get => _pages;
            private set => SetProperty(ref _pages, value);
        }

        public int SelectedEntryIndex
        {
            get => _selectedEntryIndex;
            set
            {
                // A new entry makes the loaded catalog and pages stale, so they are cleared before
                // a page can be recovered from them.
                if (SetProperty(ref _selectedEntryIndex, value))
                {
                    _catalog = null;
                    Pages = Array.Empty<EntryStats>();
                    SelectedPageIndex = -1;
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public int SelectedPageIndex
        {
            get => _selectedPageIndex;
            set
            {
                if (SetProperty(ref _selectedPageIndex, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string Filter
        {
            get => _filter;
            set => SetProperty(ref _filter, value ?? string.Empty);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public string SummaryText
        {
            get => _summaryText;
            private set => SetProperty(ref _summaryText, value);
        }

        public string ErrorText
        {
            get => _errorText;
            private set => SetProperty(ref _errorText, value);
        }

        public string ProgressText
        {
            get => _progressText;
            private set => SetProperty(ref _progressText, value);
        }

        public long BytesDone { get => _bytesDone; private set => SetProperty(ref _bytesDone, value); }

        public long BytesTotal { get => _bytesTotal; private set => SetProperty(ref _bytesTotal, value); }

        public bool IsIdle { get => _isIdle; private set => SetProperty(ref _isIdle, value); }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsFinished
        {
            get => _isFinished;
            private set => SetProperty(ref _isFinished, value);
        }

        public ICommand LoadCatalogCommand { get; }

        public ICommand LoadPageCommand { get; }

        public ICommand RecoverCommand { get; }

        public ICommand OpenCommand => _selectOutputFolderCommand;

        internal async Task LoadCatalogAsync()
        {
            // Also guarded here because the methods are internal and can be called without going
            // through the command's CanExecute.
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            IsFinished = false;
            SummaryText = string.Empty;
            StatusText = L10n.T("WRV_STATUS_SCANNING");
            try
            {
                SnapshotSet scan = await _scanProfilesAsync(CancellationToken.None);
                _scan = scan;
                // Forces the next page load to rescan, so the index is checked against a fresh
                // slot list.
                _catalogLoaded = false;
                Entries = scan.Slots;
                _catalog = null;
                Pages = Array.Empty<EntryStats>();
                SelectedEntryIndex = -1;
                SelectedPageIndex = -1;
                StatusText = Entries.Count == 0
                    ? L10n.T("WRV_STATUS_NONE_FOUND")
                    : L10n.T("WRV_STATUS_FOUND");
            }
            catch (Exception)
            {
                StatusText = L10n.T("WRV_STATUS_SCAN_FAILED");
            }
            finally
            {
                IsBusy = false;
            }
        }

        internal async Task LoadPageAsync()
        {
            if (IsBusy || SelectedEntryIndex < 0)
            {
                return;
            }

            IsBusy = true;
            IsFinished = false;
            SummaryText = string.Empty;
            StatusText = L10n.T("WRV_STATUS_LOADING");
            // Captured before any await, so a selection change during the rescan does not change
            // which entry is opened.
            int index = SelectedEntryIndex;
            try
            {
                // Runs on the first page load after every scan. It refreshes the slots and rejects
                // an index that no longer fits.
                if (_scan == null || !_catalogLoaded)
                {
                    _scan = await _scanProfilesAsync(CancellationToken.None);
                    Entries = _scan.Slots;
                    if (index < 0 || index >= Entries.Count)
                    {
                        SelectedEntryIndex = -1;
                        StatusText = L10n.T("WRV_STATUS_ENTRY_MISSING");
                        return;
                    }

                    // Writes the field directly to skip the setter's reset of catalog and pages.
                    // It still raises the notification even if the value did not change.
                    _selectedEntryIndex = index;
                    OnPropertyChanged(nameof(SelectedEntryIndex));
                }

                LookupKey key = _scan.OpenKey(index);
                _catalog = await _catalogLoader(key, CancellationToken.None);
                _catalogLoaded = true;
                Pages = _catalog.Stats;
                SelectedPageIndex = -1;
                StatusText = Pages.Count == 0
                    ? L10n.T("WRV_STATUS_LOADED_EMPTY")
                    : L10n.T("WRV_STATUS_LOADED");
            }
            catch (Exception)
            {
                // Clears the catalog so RecoverAsync refuses to run against a catalog that failed
                // to load.
                _catalog = null;
                Pages = Array.Empty<EntryStats>();
                SelectedPageIndex = -1;
                StatusText = L10n.T("WRV_STATUS_LOAD_FAILED");
            }
            finally
            {
                IsBusy = false;
            }
        }

        internal async Task RecoverAsync()
        {
            // Needs a loaded catalog as well as a page index, because the index refers to that
            // catalog's Stats.
            if (IsBusy || _catalog == null || SelectedPageIndex < 0)
            {
                return;
            }

            IsBusy = true;
            IsFinished = false;
            SummaryText = string.Empty;
            StatusText = L10n.T("WRV_STATUS_RECOVERING");
            try
            {
                LookupResult entry = _catalog.OpenEntry(SelectedPageIndex);
                // Filter holds the optional target folder. Blank or whitespace becomes null, and
                // anything else is trimmed.
                string? target = string.IsNullOrWhiteSpace(Filter) ? null : Filter.Trim();
                // Calls ApplyProgress directly on whichever thread reports, without posting back
                // to a captured context.
                var progress = new ActionProgress<FileRecordWithKind>(ApplyProgress);
                AndroidImportRequest result = await _recoverAsync(entry, target, progress);
                ApplyResult(result);
            }
            catch (OperationCanceledException)
            {
                StatusText = L10n.T("WRV_STATUS_CANCELED");
                SummaryText = L10n.T("WRV_SUMMARY_CANCELED");
                ErrorText = L10n.T("WRV_NO_CONV_SUMMARY");
            }
            catch (Exception)
            {
                StatusText = L10n.T("WRV_STATUS_DONE_FAIL");
                SummaryText = L10n.T("WRV_SUMMARY_FAILED");
                ErrorText = L10n.T("WRV_NO_CONV_SUMMARY");
            }
            finally
            {
                IsBusy = false;
                // Set on success, cancel and failure alike, so the view always sees the run end.
                IsFinished = true;
            }
        }

        private void ApplyProgress(FileRecordWithKind progress)
        {
            ProgressText = LocalizeProgress(progress.Path);
            // Negative values are clamped to 0. For example, Size -5 with Timestamp 1000 shows 0
            // of 1000.
            BytesDone = Math.Max(0L, progress.Size);
            BytesTotal = Math.Max(0L, progress.Timestamp);
            // A total of zero or less is treated as unknown, so the view shows the idle state.
            IsIdle = progress.Timestamp <= 0;
        }

        private void ApplyResult(AndroidImportRequest result)
        {
            // Messages plus avatars gives the fallback warning, messages alone gives the plain
            // warning, and otherwise the messages-done status is used.
            StatusText = result.GetIncludeMessages()
                ? result.GetIncludeAvatars()
                    ? L10n.T("WRV_STATUS_DONE_WARN_FALLBACK")
                    : L10n.T("WRV_STATUS_DONE_WARN")
                : L10n.T("WRV_STATUS_DONE_MSGS");
            // Suffixes are appended in a fixed order: files, then databases, then cache.
            if (result.GetIncludeFiles())
            {
                StatusText += L10n.T("WRV_STATUS_SUFFIX_FILES");
            }

            if (result.GetIncludeDatabases())
            {
                StatusText += L10n.T("WRV_STATUS_SUFFIX_DATABASES");
            }

            if (result.GetIncludeCache())
            {
                StatusText += L10n.T("WRV_STATUS_SUFFIX_CACHE");
            }

            string separator = L10n.T("WRV_SUMMARY_SEPARATOR");
            // With retries 3 and timeout 30, the summary starts with the retries label, 3, the
            // timeout label, 30 and the separator, followed by one yes/no flag per option.
            SummaryText =
                $"{L10n.T("WRV_SUMMARY_RETRIES")}{result.GetRetryCount()}{L10n.T("WRV_SUMMARY_TIMEOUT")}{result.GetTimeoutSeconds()}{separator}" +
                $"{L10n.T("WRV_SUMMARY_OVERWRITE")}{FormatFlag(result.GetOverwriteExisting())}{separator}" +
                $"{L10n.T("WRV_SUMMARY_AVATARS")}{FormatFlag(result.GetIncludeAvatars())}{separator}" +
                $"{L10n.T("WRV_SUMMARY_FILES")}{FormatFlag(result.GetIncludeFiles())}{separator}" +
                $"{L10n.T("WRV_SUMMARY_DATABASES")}{FormatFlag(result.GetIncludeDatabases())}{separator}" +
                $"{L10n.T("WRV_SUMMARY_CACHE")}{FormatFlag(result.GetIncludeCache())}";
            ErrorText = L10n.T("WRV_NO_CONV_SUMMARY");
        }

        private static string LocalizeProgress(string stage) => L10n.ApplyBackendStage(stage);

        private static string FormatFlag(bool value)
        {
            if (!value)
            {
                return L10n.T("WRV_FLAG_NO");
            }

            return L10n.T("WRV_FLAG_YES");
        }

        /// <summary>
        /// Forwards each report synchronously to the handler. Its constructor rejects a null
        /// handler.
        /// </summary>
        private sealed class ActionProgress<T> : IProgress<T>
        {
            private readonly Action<T> _handler;

            internal ActionProgress(Action<T> handler)
            {
                _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            }

            public void Report(T value)
            {
                _handler(value);
            }
        }
    }
}
