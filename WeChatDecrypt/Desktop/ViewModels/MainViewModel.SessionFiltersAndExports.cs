using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// The members that the other pieces call and none of them declares: session list loading and
/// filtering, live-monitor handlers, message filters and cursors, the iPhone panel's loading and
/// CSV exports, and the extended-content exports.
/// </summary>
public partial class MainViewModel
{
    /// <summary>Bumped by every extended-content load, so a superseded one drops its results.</summary>
    private long loadVersion;

    private IReadOnlyDictionary<int, long> cachedMessageCountsByType = new Dictionary<int, long>();

    /// <summary>The anti-recall archive of the live monitor; released with the account.</summary>
    private IDisposable? antiRecallArchive;

    /// <summary>Deleted messages that the archive scan found for the open session.</summary>
    public ObservableCollection<MessageInfo> ArchivedDeletedEvidenceItems { get; } = new();

    /// <summary>Singleton of the delegate holder whose methods the LINQ queries and exports take.</summary>
    private static class DelegateCache
    {
        internal static readonly DelegateMethods FilterPredicates = new();
    }

    private sealed partial class DelegateMethods
    {
        internal string NormalizeName(string name) => (name ?? string.Empty).Trim();

        internal string SelectSortKey(string name) => name;

        internal bool IsDeletedPhoto(IosPhotoRecord record) => record.IsDeleted;
    }

    // ---- sessions ----

    /// <summary>Reads the account's sessions from the offline store (or the live monitor) and shows the first page.</summary>
    private async Task LoadSessionsAsync(bool keepPage)
    {
        var store = offlineDataStore;
        var monitor = sessionMonitor;
        var generation = accountVersion;
        if (store is null && monitor is null)
        {
            return;
        }

        isLoadingSessions = true;
        try
        {
            IReadOnlyList<SessionInfo> sessions = store is not null
                ? await store.GetOfflineSessionsAsync()
                : await monitor!.GetSessionsAsync();
            if (generation != accountVersion || !ReferenceEquals(store, offlineDataStore))
            {
                return;
            }

            var page = currentPage;
            allSessions = new ObservableCollection<SessionInfo>(sessions);
            HasOfflineData = store is not null && allSessions.Count > 0;
            RefreshCategoryCounts();
            LoadDeletedFriendClues();
            ApplySessionFilter();
            if (keepPage)
            {
                GoToSessionPage(page);
            }
        }
        finally
        {
            isLoadingSessions = false;
        }
    }

    /// <summary>Shows the sessions whose name, remark or user name contains the search text.</summary>
    private void ApplySessionFilter()
    {
        var keyword = SearchText.Trim();
        IReadOnlyList<SessionInfo> filtered = keyword.Length == 0
            ? allSessions.ToList()
            : allSessions.Where(session =>
                    session.DisplayName.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                    || session.Remark.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                    || session.Username.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                .ToList();
        SetSessionSource(filtered);
    }

    private void RefreshCategoryCounts() => NotifySessionContentTotalsChanged();

    /// <summary>The deleted-friends view analyses the clues built from the account's deleted-contact sessions (none once they are cleared).</summary>
    private void LoadDeletedFriendClues() => DeletedFriendsClue.Load(allSessions.Where(session => session.IsDeletedContact).Select(DelegateCache.FilterPredicates.BuildDeletedFriendClue).ToList());

    private Task RefreshDataAsync() => LoadSessionsAsync(true);

    /// <summary>Re-reads the sessions and counts of the loaded account.</summary>
    private async Task IsReadyAsync()
    {
        await LoadSessionsAsync(true);
        if (offlineDataStore is { } store)
        {
            await RefreshCacheCountsAsync(store, accountGeneration);
        }
    }

    private void OnMessageReceived(object? sender, MessageInfo message)
    {
        void Apply()
        {
            if (SelectedSession is { } session && string.Equals(session.Username, message.Username, StringComparison.OrdinalIgnoreCase))
            {
                Messages.Add(message);
            }
        }

        _ = RunOnDispatcherAsync(Apply);
    }

    private void OnSessionUpdated(object? sender, SessionInfo session)
    {
        void Apply()
        {
            var existing = allSessions.FirstOrDefault(candidate => string.Equals(candidate.Username, session.Username, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                allSessions.Remove(existing);
            }

            allSessions.Insert(0, session);
            ApplySessionFilter();
        }

        _ = RunOnDispatcherAsync(Apply);
    }

    private void OnSelfPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SearchText))
        {
            RefreshDisplay();
        }
    }

    // ---- message filters and paging cursors ----

    /// <summary>The message type id of a type-filter label, or null for none.</summary>
    private static int? ResolveMessageTypeId(string filter) =>
        filter == Localization.UiStrings.PE() ? 1
        : filter == Localization.UiStrings.dD() ? 3
        : filter == Localization.UiStrings.dh() ? 34
        : filter == Localization.UiStrings.rG() ? 49
        : null;

    private static List<MessageInfo> FilterMessagesByType(IEnumerable<MessageInfo> messages, string filter)
    {
        var type = ResolveMessageTypeId(filter);
        return type is null ? messages.ToList() : messages.Where(message => message.MessageType == type).ToList();
    }

    /// <summary>Messages from the start day to the end of the end day, local time.</summary>
    private static List<MessageInfo> FilterMessagesByDate(IEnumerable<MessageInfo> messages, DateTime? start, DateTime? end)
    {
        long? from = start.HasValue ? new DateTimeOffset(start.Value.Date).ToUnixTimeSeconds() : null;
        long? to = end.HasValue ? new DateTimeOffset(end.Value.Date.AddDays(1)).ToUnixTimeSeconds() : null;
        return messages.Where(message => (from is null || message.CreateTime >= from) && (to is null || message.CreateTime < to)).ToList();
    }

    private static bool MatchesSearchTarget(MessageInfo message, UnifiedSearchResult result) =>
        result.TargetLocalId is long localId
        && message.SourceLocalId == localId
        && (string.IsNullOrEmpty(result.TargetTable) || string.Equals(message.SourceTable, result.TargetTable, StringComparison.Ordinal));

    /// <summary>
    /// Trims a page read with one row more than wanted. When the extra row was there, more messages
    /// lie beyond the page, and the cursor of the page's outer edge is returned; otherwise null.
    /// Older pages are returned oldest first.
    /// </summary>
    private static OfflineDataStore.MessageFilterKind? TakeEdgeMessage(List<MessageInfo> page, int limit, bool after)
    {
        if (page.Count <= limit)
        {
            return null;
        }

        if (after)
        {
            page.RemoveRange(limit, page.Count - limit);
            return OfflineDataStore.MessageFilterKind.FromMessage(page[^1]);
        }

        page.RemoveRange(0, page.Count - limit);
        return OfflineDataStore.MessageFilterKind.FromMessage(page[0]);
    }

    // ---- iPhone panel ----

    private Task RefreshIosPhoneDataAsync() => LoadIosPhoneDataAsync(true, true);

    /// <summary>Announces the shown photo page and the load-more state after the page changed.</summary>
    private void UpdateIosPhotoPagingState()
    {
        RaiseIosPhotoCommandsChanged();
        RaiseIosPhotosChanged();
        (LoadMoreIosPhotosCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Rebuilds the shown photo cards: from the store's photo records (through the deleted-only
    /// filter) when the store holds photos, else from the paged-in cards of the raw-JSON pool.
    /// </summary>
    private void RebuildIosPhotoCards()
    {
        if (photoRecords.Count > 0 || photoCards.Count == 0)
        {
            iosPhotoRecords.Clear();
            iosPhotoRecords.AddRange(photoRecords);
            iosPhotoCardSource = iosPhotoBackupRoot ?? string.Empty;
            ApplyPhotoFilter();
            return;
        }

        IosPhotoCards.Clear();
        foreach (var card in photoCards.Take(_iosPhotosLoadedCount).Where(card => !ShowOnlyDeletedIosPhotos || card.IsDeletedPhoto))
        {
            IosPhotoCards.Add(card);
        }

        UpdateIosPhotoPagingState();
    }

    private static bool IsPhotoMissing(IosPhotoRecord record) => !record.IsFilePresent;

    private Task ExportContactsCsvAsync() =>
        IosPhoneDataExportCsvAsync(
            Localize("ContactsExportFilePrefix"),
            Localize("CsvFileFilter"),
            async (store, path) => await IosPhoneDataCsvExport.ExportContactsAsync(path, await store.GetIosContactsAsync()),
            Localize("ContactsExportItemLabel"),
            Localize("ContactsExportDoneStatus"));

    private Task ExportCallsCsvAsync() =>
        IosPhoneDataExportCsvAsync(
            Localize("CallsExportFilePrefix"),
            Localize("CsvFileFilter"),
            async (store, path) => await IosPhoneDataCsvExport.ExportCallsAsync(path, await store.GetIosCallsAsync()),
            Localize("CallsExportItemLabel"),
            Localize("CallsExportDoneStatus"));

    /// <summary>The category exports: the title names the save dialog, the empty status ends a store with nothing to write.</summary>
    private async Task ExportRecordsAsync(
        string title,
        string fileNamePrefix,
        string itemLabel,
        string emptyStatus,
        Func<OfflineDataStore, string, Task<long>> exporter)
    {
        var account = SelectedAccount;
        if (account is null || offlineDataStore is not OfflineDataStore dataStore)
        {
            IosPhoneDataStatus = emptyStatus;
            return;
        }

        var generation = accountVersion;
        var outputPath = ShowSaveFileDialog(title, fileNamePrefix);
        if (outputPath is null || !IsSameLoadGeneration(account, dataStore, generation))
        {
            return;
        }

        await using var lease = await BeginDeliveryForModule(title, emptyStatus);
        if (lease is null || !IsSameLoadGeneration(account, dataStore, generation))
        {
            return;
        }

        try
        {
            var count = await exporter(dataStore, outputPath);
            if (!IsSameLoadGeneration(account, dataStore, generation))
            {
                return;
            }

            IosPhoneDataStatus = count == 0
                ? emptyStatus
                : count.ToString(CultureInfo.CurrentCulture) + itemLabel + " → " + outputPath;
            StatusMessage = AppendLicenseWatermark(IosPhoneDataStatus);
            await RunDeliveryAsync(lease, () => IsSameLoadGeneration(account, dataStore, generation));
        }
        catch (Exception ex)
        {
            IosPhoneDataStatus = title + ": " + ex.Message;
        }
    }

    // ---- extended content ----

    private Task LoadExtendedContentAsync() => RefreshExtendedContentAsync();

    private Task ExportExtendedContentJsonAsync() => ExportExtendedContentAsync(ExtendedContentExportFormat.Json, "JSON (*.json)|*.json", ".json");

    private Task ExportExtendedContentCsvAsync() => ExportExtendedContentAsync(ExtendedContentExportFormat.Csv, "CSV (*.csv)|*.csv", ".csv");

    /// <summary>Writes every record of the selected domain through ExtendedContentExportService.</summary>
    private async Task ExportExtendedContentAsync(ExtendedContentExportFormat format, string filter, string extension)
    {
        var account = SelectedAccount;
        if (account is null || offlineDataStore is not IExtendedContentDataStore store)
        {
            return;
        }

        var domain = SelectedExtendedContentDomain;
        var generation = accountVersion;
        var outputPath = PromptSaveFilePath(domain + extension, filter);
        if (outputPath is null || !IsSameLoadGeneration(account, offlineDataStore, generation))
        {
            return;
        }

        await using var lease = await BeginDeliveryForModule(GetDomainDisplayName(domain), ExtendedContentStatus);
        if (lease is null)
        {
            return;
        }

        try
        {
            var result = await new ExtendedContentExportService().ExportAsync(store, domain, format, outputPath);
            ExtendedContentStatus = AppendLicenseWatermark(result.RecordCount.ToString(CultureInfo.CurrentCulture) + " → " + result.OutputPath);
            await RunDeliveryAsync(lease, () => IsSameLoadGeneration(account, offlineDataStore, generation));
        }
        catch (Exception ex)
        {
            ExtendedContentStatus = ex.Message;
        }
    }

    private async Task<ExtendedContentPaymentPresentation?> GetPaymentPresentationAsync(ExtendedContentRecord record)
    {
        if (paymentPresentationCache.TryGetValue(record.CanonicalKey, out var cached))
        {
            return cached;
        }

        var references = ExtendedContentPaymentService.CollectReferences(new[] { record });
        IReadOnlyDictionary<MessageSourceKey, AssociatedMessageSnapshot> snapshots = new Dictionary<MessageSourceKey, AssociatedMessageSnapshot>();
        if (references.Count > 0 && offlineDataStore is IAssociatedMessageDataStore associated)
        {
            snapshots = await associated.GetMessageSnapshotsBySourceAsync(references, CancellationToken.None);
        }

        return ExtendedContentPaymentService.BuildPresentation(record, BuildUsernameDisplayMap(), snapshots);
    }


    // ---- message grouping and archive evidence ----

    /// <summary>
    /// A time header opens a message that comes more than five minutes after the one before it (or
    /// the previous page's last message); in a group, the sender's name shows when the sender changes.
    /// </summary>
    private static void UpdateMessageGrouping(IList<MessageInfo> messages, bool isGroup, string? accountId, MessageInfo? previous)
    {
        const long TimeGroupGapSeconds = 5 * 60;
        foreach (var message in messages)
        {
            message.ShowTimeGroup = previous is null || message.CreateTime - previous.CreateTime > TimeGroupGapSeconds;
            message.ShowSenderName = isGroup
                && !message.IsSender
                && (previous is null || previous.IsSender || !string.Equals(previous.SenderName, message.SenderName, StringComparison.Ordinal) || message.ShowTimeGroup);
            previous = message;
        }
    }

    /// <summary>Collects the loaded messages whose recalled text was recovered as the session's deletion evidence.</summary>
    private Task ScanDeletedMessagesAsync(WeChatAccountInfo account, IReadOnlyList<MessageInfo> messages, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var evidence = messages.Where(message => !string.IsNullOrEmpty(message.RecoveredRecalledText)).ToList();
        return RunOnDispatcherAsync(() =>
        {
            ArchivedDeletedEvidenceItems.Clear();
            foreach (var message in evidence)
            {
                ArchivedDeletedEvidenceItems.Add(message);
            }
        });
    }

    /// <summary>Brings the session's message count up to what the load found, then puts the avatars and group names on the messages.</summary>
    private Task LoadSessionArchiveAsync(
        WeChatAccountInfo account,
        string dataPath,
        int generation,
        IOfflineDataStore? store,
        ISessionMonitorService? monitor,
        SessionInfo session,
        IReadOnlyList<MessageInfo> messages,
        CancellationToken cancellationToken)
    {
        if (IsSessionCurrent(account, dataPath, generation, store, monitor, session, cancellationToken) && messages.Count > session.MessageCount)
        {
            session.MessageCount = messages.Count;
        }

        return LoadNativeContactAvatarsAsync(account, dataPath, generation, store!, monitor!, session, cancellationToken, messages.ToList());
    }

    /// <summary>Shows the number of deletion-evidence messages on the session's row.</summary>
    private Task LoadArchivedMessagesAsync(IOfflineDataStore? store, SessionInfo session, IReadOnlyList<MessageInfo> messages, CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested && ReferenceEquals(store, offlineDataStore))
        {
            session.ArchivedDeletedCount = ArchivedDeletedEvidenceItems.Count;
        }

        return Task.CompletedTask;
    }

    /// <summary>Rescans the open session's loaded messages for deletion evidence.</summary>
    private void StartArchiveScan()
    {
        CancelArchiveScan();
        if (SelectedAccount is { } account)
        {
            extractionCancelSource = new CancellationTokenSource();
            _ = ScanDeletedMessagesAsync(account, Messages.ToList(), extractionCancelSource.Token);
        }
    }

    // ---- search and accounts ----

    private void SetSearchDetail(UnifiedSearchResult result, string detail)
    {
        StatusMessage = detail;
        AppendDiagnostic(result.CanonicalKey + ": " + detail);
    }

    /// <summary>Loads the account; with force it reloads even when it is already the loaded one.</summary>
    private async Task ActivateAccountAsync(WeChatAccountInfo account, bool force)
    {
        if (!force && ReferenceEquals(account, loadedAccount))
        {
            return;
        }

        loadedAccount = account;
        await LoadAccountDataAsync(account);
    }

    /// <summary>Reloads the account after its store was refilled by an import.</summary>
    private async Task LoadAccountDataAsync(WeChatAccountInfo account, OfflineDataStore store)
    {
        if (ReferenceEquals(store, offlineDataStore))
        {
            await LoadAccountDataAsync(account);
        }
    }

    /// <summary>The candidate when the list still holds it, else the selected account when it does, else null.</summary>
    private static WeChatAccountInfo? ResolveTargetAccount(IReadOnlyList<WeChatAccountInfo> accounts, WeChatAccountInfo? selected, WeChatAccountInfo? candidate)
    {
        WeChatAccountInfo? Find(WeChatAccountInfo? account) => account is null
            ? null
            : accounts.FirstOrDefault(item => string.Equals(item.DataIsolationKey, account.DataIsolationKey, StringComparison.Ordinal));
        return Find(candidate) ?? Find(selected);
    }

    /// <summary>
    /// Loads the selected iPhone domain; counts first when asked, the cards of the shown domain always.
    /// A count refresh starts even while another load runs or the view model is busy.
    /// </summary>
    private async Task LoadIosPhoneDataAsync(bool refreshCounts, bool suppressStatus)
    {
        var account = SelectedAccount;
        var store = offlineDataStore as OfflineDataStore;
        if (!CanStartPhoneDataLoad(account is { IsIosBackupAccount: true } && store is not null, refreshCounts, IsIosPhoneDataLoading, IsBusy, isDisposed: false))
        {
            return;
        }

        var generation = accountGeneration;
        IsIosPhoneDataLoading = true;
        try
        {
            if (refreshCounts)
            {
                await RunStoreCheckAsync(store!, CancellationToken.None, new SelectionStateCheck { SelectionToken = generation, SelectionOwnerViewModel = this, SelectionAccount = account, SelectionStore = store }.IsSelectionCurrent);
            }

            await LoadIosPhoneDataForAccountAsync(account!, store!, generation, suppressStatus);
        }
        finally
        {
            if (generation == accountGeneration)
            {
                IsIosPhoneDataLoading = false;
            }
        }
    }

    // ---- text ----

    /// <summary>The reason text of a failed Android import; an empty reason reads as unknown.</summary>
    private static string LocalizeReason(string? reason) =>
        string.IsNullOrWhiteSpace(reason)
            ? (App.CurrentLanguage == "zh" ? "未知原因" : "unknown reason")
            : reason;
}
