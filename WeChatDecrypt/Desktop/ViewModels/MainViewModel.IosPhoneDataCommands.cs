/*
 * Drives the iPhone backup phone-data section of the main window: commands that switch between
 * data domains, refresh, page through photos, pick a backup root and export the visible domain to
 * CSV. Choosing a domain records it and the navigation key, then starts a background load. A load
 * version counter, the account generation and the store reference let loads check whether they are
 * still current. Backup root lookups are cached per account key. Static helpers map backup items
 * to export records and build failure text, and a reset clears every collection, selection and
 * count. Licensing state is read through from the license, auth and delivery-gate objects.
 */
using System.Windows.Input;
using Microsoft.Win32;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core.Licensing;
using WeChatDecrypt.Recovery.Core.Models;
using WeChatDecrypt.Recovery.Core.PersonalData;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// 主窗口的视图模型。
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Each of these command properties is assigned once in InitializeCommands2, and the private
    /// setter keeps bindings from replacing it.
    /// </summary>
    public ICommand ShowIosCallsCommand
    {
        get;
        private set;
    }

    public ICommand ShowIosPhotosCommand
    {
        get;
        private set;
    }

    public ICommand ShowIosNotesCommand
    {
        get;
        private set;
    }

    public ICommand ShowIosVoiceMemosCommand
    {
        get;
        private set;
    }

    public ICommand ShowIosCalendarCommand
    {
        get;
        private set;
    }

    public ICommand ShowIosRemindersCommand
    {
        get;
        private set;
    }

    public ICommand ShowIosBookmarksCommand
    {
        get;
        private set;
    }

    public ICommand RefreshIosPhoneDataCommand
    {
        get;
        private set;
    }

    public ICommand ExportIosContactsCsvCommand
    {
        get;
        private set;
    }

    public ICommand ExportIosCallsCsvCommand
    {
        get;
        private set;
    }

    public ICommand ExportIosSmsCsvCommand
    {
        get;
        private set;
    }

    public ICommand ExportIosNotesCsvCommand
    {
        get;
        private set;
    }

    public ICommand ExportIosVoiceMemosCsvCommand
    {
        get;
        private set;
    }

    public ICommand ExportIosCalendarCsvCommand
    {
        get;
        private set;
    }

    public ICommand ExportIosRemindersCsvCommand
    {
        get;
        private set;
    }

    public ICommand ExportIosBookmarksCsvCommand
    {
        get;
        private set;
    }

    public ICommand ExportIosDeletedPhotosCommand
    {
        get;
        private set;
    }

    public ICommand PickIosBackupRootCommand
    {
        get;
        private set;
    }

    /// <summary>
    /// Builds every command in the phone-data section. The navigation and refresh commands are
    /// wrapped by TrackCommand, while the export, load-more and pick commands are assigned
    /// directly. The enable predicates read live view-model state, so they have to be evaluated
    /// again before a state change shows up in the UI.
    /// </summary>
    private void InitializeCommands2()
    {
        ShowIosContactsCommand = TrackCommand(new RelayCommand(() => SelectIosPhoneDataDomain(IosPhoneDataDomain.Contacts)));
        ShowIosSmsCommand = TrackCommand(new RelayCommand(() => SelectIosPhoneDataDomain(IosPhoneDataDomain.Sms)));
        ShowIosCallsCommand = TrackCommand(new RelayCommand(() => SelectIosPhoneDataDomain(IosPhoneDataDomain.Calls)));
        ShowIosPhotosCommand = TrackCommand(new RelayCommand(() => SelectIosPhoneDataDomain(IosPhoneDataDomain.Photos)));
        ShowIosNotesCommand = TrackCommand(new RelayCommand(() => SelectIosPhoneDataDomain(IosPhoneDataDomain.Notes)));
        ShowIosVoiceMemosCommand = TrackCommand(new RelayCommand(() => SelectIosPhoneDataDomain(IosPhoneDataDomain.VoiceMemos)));
        ShowIosCalendarCommand = TrackCommand(new RelayCommand(() => SelectIosPhoneDataDomain(IosPhoneDataDomain.Calendar)));
        ShowIosRemindersCommand = TrackCommand(new RelayCommand(() => SelectIosPhoneDataDomain(IosPhoneDataDomain.Reminders)));
        ShowIosBookmarksCommand = TrackCommand(new RelayCommand(() => SelectIosPhoneDataDomain(IosPhoneDataDomain.Bookmarks)));
        // Refresh is enabled only for an iOS backup account, and only while the window is not busy
        // and no phone-data load is running.
        RefreshIosPhoneDataCommand = TrackCommand(new AsyncRelayCommand(RefreshIosPhoneDataAsync, () => SelectedAccount is { IsIosBackupAccount: true } && !IsBusy && !IsIosPhoneDataLoading));
        // Every export predicate requires its own domain to be the selected one. Only the export
        // for the domain on screen can be enabled, and only for an iOS backup account that is not
        // busy or loading.
        ExportIosContactsCsvCommand = new AsyncRelayCommand(
            ExportContactsCsvAsync,
            () => SelectedIosPhoneDataDomain == IosPhoneDataDomain.Contacts
                  && SelectedAccount is { IsIosBackupAccount: true }
                  && !IsBusy
                  && !IsIosPhoneDataLoading);
        ExportIosCallsCsvCommand = new AsyncRelayCommand(
            ExportCallsCsvAsync,
            () => SelectedIosPhoneDataDomain == IosPhoneDataDomain.Calls
                  && SelectedAccount is { IsIosBackupAccount: true }
                  && !IsBusy
                  && !IsIosPhoneDataLoading);
        ExportIosSmsCsvCommand = new AsyncRelayCommand(
            IosPhoneDataExportSmsAsync,
            () => SelectedIosPhoneDataDomain == IosPhoneDataDomain.Sms
                  && SelectedAccount is { IsIosBackupAccount: true }
                  && !IsBusy
                  && !IsIosPhoneDataLoading);
        ExportIosNotesCsvCommand = new AsyncRelayCommand(
            ExportNotesCsvAsync,
            () => SelectedIosPhoneDataDomain == IosPhoneDataDomain.Notes
                  && SelectedAccount is { IsIosBackupAccount: true }
                  && !IsBusy
                  && !IsIosPhoneDataLoading);
        ExportIosVoiceMemosCsvCommand = new AsyncRelayCommand(
            ExportVoiceMemosCsvAsync,
            () => SelectedIosPhoneDataDomain == IosPhoneDataDomain.VoiceMemos
                  && SelectedAccount is { IsIosBackupAccount: true }
                  && !IsBusy
                  && !IsIosPhoneDataLoading);
        ExportIosCalendarCsvCommand = new AsyncRelayCommand(
            ExportCalendarCsvAsync,
            () => SelectedIosPhoneDataDomain == IosPhoneDataDomain.Calendar
                  && SelectedAccount is { IsIosBackupAccount: true }
                  && !IsBusy
                  && !IsIosPhoneDataLoading);
        ExportIosRemindersCsvCommand = new AsyncRelayCommand(
            ExportRemindersCsvAsync,
            () => SelectedIosPhoneDataDomain == IosPhoneDataDomain.Reminders
                  && SelectedAccount is { IsIosBackupAccount: true }
                  && !IsBusy
                  && !IsIosPhoneDataLoading);
        ExportIosBookmarksCsvCommand = new AsyncRelayCommand(
            ExportBookmarksCsvAsync,
            () => SelectedIosPhoneDataDomain == IosPhoneDataDomain.Bookmarks
                  && SelectedAccount is { IsIosBackupAccount: true }
                  && !IsBusy
                  && !IsIosPhoneDataLoading);
        // Deleted-photo export adds one more condition: the deleted-only photo filter must be
        // switched on.
        ExportIosDeletedPhotosCommand = new AsyncRelayCommand(
            IosPhoneDataExportPhotosAsync,
            () => SelectedIosPhoneDataDomain == IosPhoneDataDomain.Photos
                  && ShowOnlyDeletedIosPhotos
                  && SelectedAccount is { IsIosBackupAccount: true }
                  && !IsBusy
                  && !IsIosPhoneDataLoading);
        // Load-more stays enabled while some filtered cards are still hidden. For example, with
        // 300 catalog cards and 240 visible it is enabled; after the next page makes all 300
        // visible it turns off.
        LoadMoreIosPhotosCommand = new RelayCommand(
            AppendNextPhotoPage,
            () => SelectedIosPhoneDataDomain == IosPhoneDataDomain.Photos
                  && !IsIosPhoneDataLoading
                  && iosPhotoVisibleCount < iosPhotoCatalogCards.Count);
        // No enable predicate is passed here, unlike the other async commands.
        PickIosBackupRootCommand = new AsyncRelayCommand(PickIosBackupRootAsync);
    }

    /// <summary>
    /// Returns without doing anything unless the selected account is an iOS backup account.
    /// Otherwise it hides the extended content, shows the phone-data panel and starts a load for
    /// the chosen domain.
    /// </summary>
    private void SelectIosPhoneDataDomain(IosPhoneDataDomain domain)
    {
        if (SelectedAccount is not { IsIosBackupAccount: true })
        {
            return;
        }

        IsExtendedContentVisible = false;
        SelectedIosPhoneDataDomain = domain;
        IsIosPhoneDataVisible = true;
        // The navigation key is the localized prefix followed by the enum name, so choosing Notes
        // gives the prefix plus "Notes". The change notification for ActiveNavKey is then raised
        // explicitly.
        ActiveNavKey = LocalizedText.LocalizedStrings.IosPhoneDataNavPrefix() + domain;
        OnPropertyChanged(nameof(ActiveNavKey));
        // The load task is discarded, so the command returns at once while loading carries on. The
        // first argument is always false here. The second is true only for Contacts, Calls, Sms
        // and Photos.
        _ = LoadIosPhoneDataAsync(
            false,
            domain is IosPhoneDataDomain.Contacts
                or IosPhoneDataDomain.Calls
                or IosPhoneDataDomain.Sms
                or IosPhoneDataDomain.Photos);
    }

    /// <summary>
    /// Returns the backup root for an account, caching the result per account key. Null results are
    /// cached too, so a failed lookup is not repeated and the diagnostic line is written only once
    /// per key. On a cache miss it first reads the root registered for the display path in the
    /// default registry file, then passes both values to the locator.
    /// </summary>
    private string? ResolveBackupRoot(string accountKey, string displayPath)
    {
        if (iosBackupRootLookupCache.TryGetValue(accountKey, out var cachedBackupRoot))
        {
            return cachedBackupRoot;
        }

        var registeredBackupRoot = IosBackupAccountRegistry.GetRegisteredBackupRoot(
            IosBackupAccountRegistry.DefaultRegistryFilePath,
            displayPath);
        var backupRoot = IosBackupRootLocator.FindBackupRoot(
            displayPath,
            registeredBackupRoot);
        iosBackupRootLookupCache[accountKey] = backupRoot;
        if (backupRoot is null)
        {
            DiagnosticLog += "请选择 iPhone 备份根目录或备份文件夹：" + displayPath + Environment.NewLine;
        }

        return backupRoot;
    }

    /// <summary>
    /// Decides whether a load may start. A disposed view model or a non-iOS account always blocks
    /// it. Otherwise a forced refresh always proceeds, and a normal load needs both loading and
    /// busy to be false. Examples: account true, force false, loading true gives false; the same
    /// with force true gives true.
    /// </summary>
    internal static bool CanStartPhoneDataLoad(
        bool hasIosAccount,
        bool forceRefresh,
        bool isLoading,
        bool isBusy,
        bool isDisposed)
    {
        return hasIosAccount && !isDisposed && (forceRefresh || !isLoading && !isBusy);
    }

    /// <summary>
    /// Sets the account's entry to null instead of removing it, so the key stays present with a
    /// null value. It throws on a null dictionary or a blank key, and otherwise always returns
    /// true.
    /// </summary>
    internal static bool ClearBackupRootOverride(IDictionary<string, string?> rootsByAccountKey, string accountKey)
    {
        ArgumentNullException.ThrowIfNull(rootsByAccountKey, LocalizedText.LocalizedStrings.RootsArgumentName());
        ArgumentException.ThrowIfNullOrWhiteSpace(accountKey, LocalizedText.LocalizedStrings.AccountKeyArgumentName());
        rootsByAccountKey[accountKey] = null;
        return true;
    }

    /// <summary>
    /// Compares all three pairs by reference identity, not by value. Two nulls in a pair count as a
    /// match, and a new but equal store counts as a different session.
    /// </summary>
    internal static bool IsSameLoadSession(
        CancellationTokenSource? activeCancellation,
        CancellationTokenSource? cancellation,
        WeChatAccountInfo? selectedAccount,
        WeChatAccountInfo? account,
        IOfflineDataStore? activeStore,
        IOfflineDataStore? store)
    {
        return ReferenceEquals(activeCancellation, cancellation)
               && ReferenceEquals(selectedAccount, account)
               && ReferenceEquals(activeStore, store);
    }

    /// <summary>
    /// Normalizes each name, sorts by the selected key using ordinal comparison, and joins the
    /// results with the localized separator after the prefix. An empty list produces only the
    /// prefix.
    /// </summary>
    internal static string JoinSortedNames(IReadOnlyList<string> names)
    {
        return LocalizedText.LocalizedStrings.SortedNamesPrefix()
               + string.Join(
                   LocalizedText.LocalizedStrings.NameSeparator(),
                   names.Select(DelegateCache.FilterPredicates.NormalizeName)
                        .OrderBy(DelegateCache.FilterPredicates.SelectSortKey, StringComparer.Ordinal));
    }

    /// <summary>
    /// A null or blank reason is replaced by the localized unknown-reason text. The
    /// database-missing reason gets its own suffix, and the reason text is left out. Any other
    /// reason is wrapped between the failure prefix and suffix after the label.
    /// </summary>
    private static string FormatFailureMessage(string label, string? failureReason)
    {
        var reason = string.IsNullOrWhiteSpace(failureReason)
            ? LocalizedText.LocalizedStrings.UnknownFailureReason()
            : failureReason;
        if (!string.Equals(reason, LocalizedText.LocalizedStrings.DatabaseMissingReason(), StringComparison.Ordinal))
        {
            return label + LocalizedText.LocalizedStrings.FailureReasonPrefix() + reason + LocalizedText.LocalizedStrings.FailureReasonSuffix();
        }

        return label + LocalizedText.LocalizedStrings.DatabaseMissingSuffix();
    }

    /// <summary>
    /// Maps a note item to an export record with a fixed localized source path. Null optional texts
    /// become empty strings, while the ID, title, decode flag, time and deletion flags are copied
    /// as they are.
    /// </summary>
    internal static IosNoteRecord ToNoteRecord(IosNoteItem item)
    {
        return new IosNoteRecord
        {
            SourceDatabasePath = LocalizedText.LocalizedStrings.NotesSourceDatabasePath(),
            NoteId = item.NoteId,
            Title = item.Title,
            Summary = item.Summary ?? string.Empty,
            BodyText = item.BodyText ?? string.Empty,
            BodyDecoded = item.BodyDecoded,
            BodySource = item.BodySource ?? string.Empty,
            ModifiedTime = item.ModifiedUnixSeconds,
            MarkedForDeletion = item.MarkedForDeletion,
            IsDeleted = item.IsDeleted,
            RecoverySource = item.RecoverySource ?? string.Empty
        };
    }

    /// <summary>
    /// Same pattern for voice memos: the item's Path becomes RelativePath, and null path or
    /// recovery source become empty strings.
    /// </summary>
    internal static IosVoiceMemoRecord ToVoiceMemoRecord(IosVoiceMemoItem item)
    {
        return new IosVoiceMemoRecord
        {
            SourceDatabasePath = LocalizedText.LocalizedStrings.VoiceMemosSourceDatabasePath(),
            RecordingId = item.RecordingId,
            Label = item.Label,
            RelativePath = item.Path ?? string.Empty,
            DurationSeconds = item.DurationSeconds,
            RecordedTime = item.RecordedUnixSeconds,
            EvictedTime = item.EvictedUnixSeconds,
            IsDeleted = item.IsDeleted,
            RecoverySource = item.RecoverySource ?? string.Empty
        };
    }

    /// <summary>
    /// Null description, calendar title and location fields become empty strings; the summary,
    /// times and all-day flag are copied unchanged.
    /// </summary>
    internal static IosCalendarEventRecord ToCalendarEventRecord(IosCalendarEventItem item)
    {
        return new IosCalendarEventRecord
        {
            SourceDatabasePath = LocalizedText.LocalizedStrings.CalendarSourceDatabasePath(),
            RowId = item.RowId,
            Summary = item.Summary,
            Description = item.Description ?? string.Empty,
            StartTime = item.StartUnixSeconds,
            EndTime = item.EndUnixSeconds,
            AllDay = item.AllDay,
            CalendarTitle = item.CalendarTitle ?? string.Empty,
            LocationTitle = item.LocationTitle ?? string.Empty,
            LocationAddress = item.LocationAddress ?? string.Empty
        };
    }

    /// <summary>
    /// Unlike the other mappers, the source database path comes from the caller instead of a fixed
    /// localized value.
    /// </summary>
    internal static IosReminderRecord ToReminderRecord(IosReminderItem item, string sourceDatabasePath)
    {
        return new IosReminderRecord
        {
            SourceDatabasePath = sourceDatabasePath,
            ReminderId = item.ReminderId,
            Title = item.Title,
            Notes = item.Notes ?? string.Empty,
            CreatedTime = item.CreatedUnixSeconds,
            ModifiedTime = item.ModifiedUnixSeconds,
            DueTime = item.DueUnixSeconds,
            CompletedTime = item.CompletedUnixSeconds,
            Completed = item.Completed,
            Flagged = item.Flagged,
            MarkedForDeletion = item.MarkedForDeletion
        };
    }

    /// <summary>
    /// Bookmark fields are copied without any null replacement; only the source path is fixed.
    /// </summary>
    internal static IosBookmarkRecord ToBookmarkRecord(IosBookmarkItem item)
    {
        return new IosBookmarkRecord
        {
            SourceDatabasePath = LocalizedText.LocalizedStrings.BookmarksSourceDatabasePath(),
            BookmarkId = item.BookmarkId,
            Title = item.Title,
            Url = item.Url,
            Hidden = item.Hidden
        };
    }

    /// <summary>
    /// A load is current only if it is not cancelled and its version still matches the shared
    /// counter. The account generation, the selected account and the store must also be unchanged,
    /// the last two compared by reference. The counter is read with Interlocked.Read so the 64-bit
    /// value is read atomically. A reset bumps the counter, which makes every earlier load return
    /// false here.
    /// </summary>
    private bool IsLoadStillCurrent(
        WeChatAccountInfo account,
        OfflineDataStore store,
        int generation,
        long loadVersion,
        CancellationToken cancellationToken)
    {
        return !cancellationToken.IsCancellationRequested
               && loadVersion == Interlocked.Read(ref iosPhoneDataLoadVersion)
               && generation == accountGeneration
               && ReferenceEquals(account, SelectedAccount)
               && ReferenceEquals(store, offlineDataStore);
    }

    /// <summary>
    /// Rebuilds the full catalog from the loaded records, keeping only deleted photos when that
    /// filter is on. It then clears the visible list, shows the first page and selects the first
    /// card. If nothing matches, the selection becomes null.
    /// </summary>
    private void ApplyPhotoFilter()
    {
        IEnumerable<IosPhotoRecord> records = iosPhotoRecords;
        if (ShowOnlyDeletedIosPhotos)
        {
            records = records.Where(DelegateCache.FilterPredicates.IsDeletedPhoto);
        }

        iosPhotoCatalogCards.Clear();
        foreach (var record in records)
        {
            iosPhotoCatalogCards.Add(new IosPhotoCard(record, iosPhotoCardSource));
        }

        iosPhotoVisibleCount = 0;
        IosPhotoCards.Clear();
        AppendNextPhotoPage();
        SelectedIosPhotoCard = IosPhotoCards.FirstOrDefault();
        UpdateIosPhotoPagingState();
    }

    /// <summary>
    /// Adds up to 120 more catalog cards to the visible list. With 250 cards, successive calls add
    /// indexes 0–119, then 120–239, then the last 10, and any further call returns early without
    /// changing the paging state.
    /// </summary>
    private void AppendNextPhotoPage()
    {
        var start = iosPhotoVisibleCount;
        if (start >= iosPhotoCatalogCards.Count)
        {
            return;
        }

        var count = Math.Min(120, iosPhotoCatalogCards.Count - start);
        for (var index = start; index < start + count; index++)
        {
            IosPhotoCards.Add(iosPhotoCatalogCards[index]);
        }

        iosPhotoVisibleCount = start + count;
        UpdateIosPhotoPagingState();
    }

    /// <summary>
    /// This and the four wrappers below only pass the domain's localized title, file prefix, item
    /// label, empty-status text and export delegate to ExportRecordsAsync.
    /// </summary>
    private Task ExportNotesCsvAsync()
    {
        return ExportRecordsAsync(
            LocalizedText.LocalizedStrings.NotesExportTitle(),
            LocalizedText.LocalizedStrings.NotesExportFilePrefix(),
            LocalizedText.LocalizedStrings.NotesExportItemLabel(),
            LocalizedText.LocalizedStrings.NotesExportEmptyStatus(),
            DelegateCache.FilterPredicates.ExportNotesAsync);
    }

    private Task ExportVoiceMemosCsvAsync()
    {
        return ExportRecordsAsync(
            LocalizedText.LocalizedStrings.VoiceMemosExportTitle(),
            LocalizedText.LocalizedStrings.VoiceMemosExportFilePrefix(),
            LocalizedText.LocalizedStrings.VoiceMemosExportItemLabel(),
            LocalizedText.LocalizedStrings.VoiceMemosExportEmptyStatus(),
            DelegateCache.FilterPredicates.ExportVoiceMemosAsync);
    }

    private Task ExportCalendarCsvAsync()
    {
        return ExportRecordsAsync(
            LocalizedText.LocalizedStrings.CalendarExportTitle(),
            LocalizedText.LocalizedStrings.CalendarExportFilePrefix(),
            LocalizedText.LocalizedStrings.CalendarExportItemLabel(),
            LocalizedText.LocalizedStrings.CalendarExportEmptyStatus(),
            DelegateCache.FilterPredicates.ExportCalendarEventsAsync);
    }

    private Task ExportRemindersCsvAsync()
    {
        return ExportRecordsAsync(
            LocalizedText.LocalizedStrings.RemindersExportTitle(),
            LocalizedText.LocalizedStrings.RemindersExportFilePrefix(),
            LocalizedText.LocalizedStrings.RemindersExportItemLabel(),
            LocalizedText.LocalizedStrings.RemindersExportEmptyStatus(),
            DelegateCache.FilterPredicates.ExportRemindersAsync);
    }

    private Task ExportBookmarksCsvAsync()
    {
        return ExportRecordsAsync(
            LocalizedText.LocalizedStrings.BookmarksExportTitle(),
            LocalizedText.LocalizedStrings.BookmarksExportFilePrefix(),
            LocalizedText.LocalizedStrings.BookmarksExportItemLabel(),
            LocalizedText.LocalizedStrings.BookmarksExportEmptyStatus(),
            DelegateCache.FilterPredicates.ExportBookmarksAsync);
    }

    /// <summary>
    /// The suggested file name is the prefix, a separator, the current local time in the localized
    /// format and the CSV extension. It returns null when the dialog is cancelled or closed,
    /// because ShowDialog then returns false or null rather than true.
    /// </summary>
    private static string? ShowSaveFileDialog(string title, string fileNamePrefix)
    {
        var dialog = new SaveFileDialog
        {
            Title = LocalizedText.LocalizedStrings.SaveDialogTitlePrefix() + title,
            FileName = fileNamePrefix
                       + LocalizedText.LocalizedStrings.FileNameSeparator()
                       + DateTime.Now.ToString(LocalizedText.LocalizedStrings.FileTimestampFormat())
                       + LocalizedText.LocalizedStrings.CsvExtension(),
            DefaultExt = LocalizedText.LocalizedStrings.CsvExtension(),
            AddExtension = true,
            OverwritePrompt = true,
            Filter = LocalizedText.LocalizedStrings.CsvFileFilter()
        };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        return dialog.FileName;
    }

    /// <summary>
    /// A lighter version of IsLoadStillCurrent that skips the cancellation and version checks. It
    /// stays true across a reset that only bumps the version, as long as the generation, account
    /// and store are unchanged.
    /// </summary>
    private bool IsCurrentLoad(WeChatAccountInfo account, OfflineDataStore store, int generation)
    {
        return generation == accountGeneration
               && ReferenceEquals(account, SelectedAccount)
               && ReferenceEquals(store, offlineDataStore);
    }

    /// <summary>
    /// Each cancellation source is taken out of its field before it is cancelled and disposed, so
    /// the field holds null rather than a disposed source. Bumping the version makes any load still
    /// running fail IsLoadStillCurrent. The panel stays visible only if the selected account is
    /// still an iOS backup.
    /// </summary>
    private void ResetIosPhoneData()
    {
        var loadCancellation = iosPhoneDataLoadCancellation;
        iosPhoneDataLoadCancellation = null;
        CancelAndDispose(loadCancellation);
        var smsCancellation = iosSmsLoadCancellation;
        iosSmsLoadCancellation = null;
        CancelAndDispose(smsCancellation);
        iosPhoneDataRefreshPending = false;
        Interlocked.Increment(ref iosPhoneDataLoadVersion);
        if (SelectedAccount is not { IsIosBackupAccount: true })
        {
            IsIosPhoneDataVisible = false;
        }

        IosContacts.Clear();
        IosCalls.Clear();
        IosSmsConversations.Clear();
        IosSmsMessages.Clear();
        IosPhotoCards.Clear();
        IosNotes.Clear();
        IosVoiceMemos.Clear();
        IosCalendarEvents.Clear();
        IosReminders.Clear();
        IosBookmarks.Clear();
        iosPhotoRecords.Clear();
        iosPhotoCatalogCards.Clear();
        iosPhotoVisibleCount = 0;
        // The photo card source is dropped and the catalog is marked as not loaded, together with
        // the records and paging position.
        iosPhotoCardSource = null;
        iosPhotoCatalogLoaded = false;
        SelectedIosContact = null;
        SelectedIosCall = null;
        SelectedIosSmsConversation = null;
        SelectedIosPhotoCard = null;
        SelectedIosNote = null;
        SelectedIosVoiceMemo = null;
        SelectedIosCalendarEvent = null;
        SelectedIosReminder = null;
        SelectedIosBookmark = null;
        IosContactsCount = 0;
        IosCallsCount = 0;
        IosSmsCount = 0;
        IosPhotosCount = 0;
        IosDeletedPhotosCount = 0;
        IosNotesCount = 0;
        IosVoiceMemosCount = 0;
        IosCalendarCount = 0;
        IosRemindersCount = 0;
        IosBookmarksCount = 0;
        IosPhoneDataCountsAvailable = false;
        ShowIosBackupRootGuidance = false;
        ShowOnlyDeletedIosPhotos = false;
        IsIosPhoneDataLoading = false;
        IosSmsConversationStatus = string.Empty;
        IosPhoneDataStatus = LocalizedText.LocalizedStrings.IosPhoneDataIdleStatus();
    }

    /// <summary>
    /// Raises change notifications for nine property names taken from localized strings, then for
    /// ActiveNavKey.
    /// </summary>
    private void NotifyIosPropertiesChanged()
    {
        OnPropertyChanged(LocalizedText.LocalizedStrings.IosNavigationPropertyName1());
        OnPropertyChanged(LocalizedText.LocalizedStrings.IosNavigationPropertyName2());
        OnPropertyChanged(LocalizedText.LocalizedStrings.IosNavigationPropertyName3());
        OnPropertyChanged(LocalizedText.LocalizedStrings.IosNavigationPropertyName4());
        OnPropertyChanged(LocalizedText.LocalizedStrings.IosNavigationPropertyName5());
        OnPropertyChanged(LocalizedText.LocalizedStrings.IosNavigationPropertyName6());
        OnPropertyChanged(LocalizedText.LocalizedStrings.IosNavigationPropertyName7());
        OnPropertyChanged(LocalizedText.LocalizedStrings.IosNavigationPropertyName8());
        OnPropertyChanged(LocalizedText.LocalizedStrings.IosNavigationPropertyName9());
        OnPropertyChanged(nameof(ActiveNavKey));
    }

    public LicenseService License => licenseService;

    public AuthClient Auth => authClient;

    /// <summary>
    /// Built again from the license service and auth client on every read.
    /// </summary>
    public string LicenseStatusText => ProductShell.BuildHeaderLicenseText(licenseService, authClient);

    public bool IsLicenseActive => deliveryGate.HasAnyMembership;

    /// <summary>
    /// Always the inverse of IsLicenseActive, which is true when the delivery gate reports any
    /// membership.
    /// </summary>
    public bool IsPreviewRestricted => !IsLicenseActive;

    public bool IsAuthLoggedIn => authClient.IsLoggedIn;

    public bool HasFullMembership => deliveryGate.HasFullMembership;

    /// <summary>
    /// Asks the fingerprint provider for the short machine hash on every read, without caching it
    /// here.
    /// </summary>
    public string LicenseMachineHash => MachineFingerprintProvider.GetShortMachineHash();
}
