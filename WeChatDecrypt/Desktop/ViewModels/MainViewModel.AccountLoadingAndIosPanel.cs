/*
 * Loads a selected account's workspace and the iOS backup data panels into one view model, and
 * turns import and scan results into status text and an appended diagnostic log. An account load
 * runs in stages and, after each await, checks that the same account is still selected, clearing
 * content and stopping if not. The shared _isRefreshSuppressedAfterDeletion flag gates most
 * stages: a load clears it on entry and again at the end only while its account is still selected. The
 * raw-JSON refresh walks each export domain, fingerprints freshly built cards and swaps a bound
 * collection only when the fingerprint differs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Desktop.Views;
using WeChatDecrypt.Recovery.Core.IosBackup;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Builds one status line from two independent tasks, the structured import and the digest
    /// scan, and appends their statistics to DiagnosticLog. The four status branches cover every
    /// success combination of the two tasks. When one side fails and its error text is null, that
    /// side falls back to a placeholder text. The log part is only appended, never assigned, so
    /// text from earlier runs stays above it.
    /// </summary>
    private void ReportImportResults(WeChatAccountInfo account, string accountRoot, IosBackupImportResult? importResult, string? importError, MessageSaveResult? structuredSaveResult, MessageSaveResult? messageSaveResult, LsmDigestScanReport? digestReport)
    {
        // Parsed needs a non-null result whose ParseSucceeded is true; a null result counts as a
        // failed import.
        var parsed = importResult != null && importResult.ParseSucceeded;
        // The property pattern is false for a null report, so a missing report counts as not
        // scanned rather than throwing.
        var scanned = digestReport is { Success: true };

        if (parsed && scanned)
        {
            // Counts version segments flagged as duplicate candidates. This count is what the
            // status shows, not digestReport.DuplicateCount, which is logged separately below.
            // Example: three versions with two flagged shows 2 here, whatever DuplicateCount
            // holds.
            long count = digestReport!.Versions.Count(x => x.IsDuplicateCandidate);
            StatusMessage =
                $"iPhone 备份加载完成：{importResult!.Messages.Count} 条正常 / {importResult.PendingDecodeMessages.Count} 条待解码 / {importResult.FriendRequests.Count} 条请求 / {importResult.Contacts.Count} 个联系人；" +
                $"摘要版本段 {digestReport.ParsedVersions} 个，发现 {count} 个重复候选（仅聊天记录，不含所有数据类型）。";
        }
        else if (parsed)
        {
            // Only the import succeeded: shows the structured message count plus the scan's error
            // text, or a placeholder when the report is null or carries no message.
            StatusMessage =
                $"iPhone 备份加载完成：{importResult!.Messages.Count} 条结构化消息；摘要版本段暂未完成：{digestReport?.ErrorMessage ?? "未生成扫描结果"}";
        }
        else if (scanned)
        {
            // Only the scan succeeded. importError can still be null here, in which case the
            // unknown-error placeholder is shown.
            StatusMessage =
                $"摘要版本段已完成；结构化消息加载失败：{importError ?? "未知错误"}。";
        }
        else
        {
            // Neither task succeeded. Each half falls back on its own, so a null report and a null
            // importError put two placeholder texts into one line.
            StatusMessage =
                $"加载完成（{importError ?? "未知错误"}）；摘要版本段：{digestReport?.ErrorMessage ?? "未生成扫描结果"}。";
        }

        // Writes the section header first, so that every run's statistics are grouped under a
        // heading in the accumulating log.
        DiagnosticLog += "\n\n【iOS 备份两道任务】";
        DiagnosticLog += $"\n账号 ID：{account.AccountId}\n输出目录：{accountRoot}";

        // Import details are logged only when parsing succeeded; otherwise the counters on the
        // result are not read at all.
        if (parsed)
        {
            // Shows raw, parsed and filtered contact rows next to the final count, so the log
            // reveals at which stage contacts were dropped.
            DiagnosticLog += $"\n联系人：{importResult!.Contacts.Count}（原始 {importResult.RawContactRows}，解析 {importResult.ParsedContactRows}，过滤 {importResult.RejectedContactRows}）\n";
            DiagnosticLog += $"正常消息：{importResult.Messages.Count}\n";
            DiagnosticLog += $"待解码消息：{importResult.PendingDecodeMessages.Count}\n";
            DiagnosticLog += $"请求消息：{importResult.FriendRequests.Count}\n";
            // The cache section is written only when the import produced one. It and the two save
            // results share a three-part layout: rows added, duplicates within this run, and keys
            // that are unique across runs.
            if (importResult.Cache != null)
                DiagnosticLog += $"cache_db：新增 {importResult.Cache.AddedCount}，本次事件内重复 {importResult.Cache.TrueDuplicateCount}，跨事件去重键 {importResult.Cache.CacheUniqueCount}\n";
            // Both save results are optional arguments. A null one writes no line at all, rather
            // than a line of zeros.
            if (structuredSaveResult != null)
                DiagnosticLog += $"structured_db 新分组：新增 {structuredSaveResult.AddedCount}，本次事件内重复 {structuredSaveResult.TrueDuplicateCount}，跨事件去重键 {structuredSaveResult.CacheUniqueCount}\n";
            if (messageSaveResult != null)
                DiagnosticLog += $"message_db 新分组：新增 {messageSaveResult.AddedCount}，本次事件内重复 {messageSaveResult.TrueDuplicateCount}，跨事件去重键 {messageSaveResult.CacheUniqueCount}\n";

            // Writes one line per source database. The reason suffix appears only for a non-empty
            // ErrorReason; otherwise the line simply ends with a newline.
            foreach (var db in importResult.Databases)
            {
                DiagnosticLog += $"源表 {db.RelativePath}: 原始 {db.RawRows}，解析 {db.DecodedMessageRows}，待解码 {db.PendingDecodeRows}，请求 {db.FriendRequestRows}，拒绝 {db.RejectedRows}"
                    + (string.IsNullOrEmpty(db.ErrorReason) ? "\n" : $"；原因：{db.ErrorReason}\n");
            }
        }
        else
        {
            // When parsing failed, only the error or the placeholder is logged, and no import
            // counters are printed.
            DiagnosticLog += $"\n结构化消息任务失败：{importError ?? "未知错误"}";
        }

        if (scanned)
        {
            // Both group counts are computed again from Versions rather than reused from the
            // status branch. They are logged beside the report's own DuplicateCount and
            // NewCandidateCount totals, so the two kinds of figures can be compared.
            long count = digestReport!.Versions.Count(x => x.IsDuplicateCandidate);
            long newCandidate = digestReport.Versions.Count(x => x.IsNewCandidate);
            DiagnosticLog += $"\n\n【iOS 摘要版本任务】版本段 {digestReport.ParsedVersions}；重复 {digestReport.DuplicateCount}；新候选 {digestReport.NewCandidateCount}；去重组 {count}；新候选去重组 {newCandidate}；新增证据 {digestReport.EvidenceAdded}；累计证据 {digestReport.EvidenceTotal}\n";
        }
        else
        {
            // The failure note states that the structured task is unaffected, which matches the
            // import section above being written independently of the scan.
            DiagnosticLog += $"\n\n扫描报告：{digestReport?.ErrorMessage ?? "未生成扫描结果"}。结构化消息任务不受影响。";
        }
    }
    /// <summary>
    /// Loads everything shown for one account in stages. After each await it checks that the
    /// account is still SelectedAccount; if not, it clears the selected content and returns,
    /// leaving the workspace to the newer load. IsBusy and the suppression flag are reset only by a
    /// load whose account is still selected, so an outdated load cannot clear a newer load's busy
    /// state.
    /// </summary>
    private async Task LoadAccountDataAsync(WeChatAccountInfo account)
    {
        // Cleared on entry so the guarded blocks below run. RefreshAsync and every guarded block
        // below test this flag.
        _isRefreshSuppressedAfterDeletion = false;
        // Yields so the caller resumes before any work starts. The selection is checked right
        // after, so when selections change quickly, the earlier loads exit here.
        await Task.Yield();
        if (account.AccountId != SelectedAccount?.AccountId)
        {
            // Clears the content so the previous account's panels don't stay on screen under the
            // new selection.
            ClearSelectedAccountContent();
            return;
        }

        IsBusy = true;
        // The photo pool, the visible cards and both paging counters are reset together. This lets
        // the remaining-count arithmetic (pool count minus loaded count) start from zero for the
        // new account.
        photoCards.Clear();
        IosPhotoCards.Clear();
        _iosPhotosLoadedCount = 0;
        _deletedIosPhotoCardPool.Clear();
        _deletedIosPhotosLoadedCount = 0;

        try
        {
            // Resolves the account's output root and its navigation read model; every later stage
            // uses one or both.
            var (accountRoot, navigation) = await ResolveWorkspaceReadModelAsync(account);
            // The raw iOS JSON panels are refreshed before the history projection. RefreshAsync
            // returns at once unless the suppression flag is clear and the selected account is an
            // iOS backup account.
            await RefreshAsync();

            // A false result only writes a debug line, and loading continues with the sessions as
            // they were resolved.
            var historyReady = await PreparePrettyHistoryReadyAsync(account, navigation);
            if (!historyReady) {
                System.Diagnostics.Debug.WriteLine("Pretty history projection failed or timed out; all account metadata will use the history-owned display ordering authority.");
            }
            if (!_isRefreshSuppressedAfterDeletion)
            {
                // Publishes the resolved sessions and the session totals, but only while the
                // suppression flag is clear.
                PublishSessionSnapshot(navigation.Sessions);
                NotifySessionContentTotalsChanged();
            }

            // This check is repeated after each stage that awaits or does long synchronous work,
            // because another account can be selected at any of these points.
            if (account.AccountId != SelectedAccount?.AccountId)
            {
                ClearSelectedAccountContent();
                return;
            }

            if (!_isRefreshSuppressedAfterDeletion)
            {
                // Enrichment receives historyReady, so it can tell whether the projection finished
                // before it starts.
                TryStartBackgroundSessionEnrichment(account, navigation.Sessions, historyReady);

                // Publishing at Background priority lets pending input and rendering run before
                // the completed snapshot and the account counts are pushed.
                await _dispatcher.InvokeAsync(() =>
                {
                    PublishCompletedSessionSnapshot(navigation.Sessions);
                    OnAccountCountsChanged();
                }, System.Windows.Threading.DispatcherPriority.Background);
            }

            var cacheLookup = new WeChatLocalCacheLookupService(accountRoot).Lookup(account.WeChatId, account.ObfuscatedWeChatId);
            var melon = new MelonPawsLookupService(accountRoot).Lookup(account.WeChatId, account.ObfuscatedWeChatId);
            if (account.AccountId != SelectedAccount?.AccountId)
            {
                ClearSelectedAccountContent();
                return;
            }

            if (!_isRefreshSuppressedAfterDeletion)
            {
                // Builds a case-insensitive set of names already found. It takes the original
                // names of current records whose Type does not contain the group character, adds
                // the highlight names, and drops blank entries. Example: a current one-to-one
                // record named "A" puts "a" into the set.
                var foundPeerNames = DeletedFriendRecords.Where(item => !item.Type.Contains("群", StringComparison.OrdinalIgnoreCase)).Select(item => item.OriginalName).Concat(DeletedFriendHighlightNames).Where(item => !string.IsNullOrWhiteSpace(item)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Records from both lookups replace the list. A record is kept when its Wxid is
                // blank or its OriginalName is not in the set, and the combined order is then
                // reversed. Example: with "a" in the set, a looked-up record named "A" that has a
                // Wxid is dropped, while the same name with a blank Wxid is kept.
                DeletedFriendRecords = Enumerable.Reverse(cacheLookup.Records.Concat(melon.Records)
                    .Where(item => string.IsNullOrWhiteSpace(item.Wxid) || !foundPeerNames.Contains(item.OriginalName)))
                    .ToList();
            }
            if (account.AccountId != SelectedAccount?.AccountId) {
                ClearSelectedAccountContent();
                return;
            }
            if (!_isRefreshSuppressedAfterDeletion)
            {
                // Looks in the chat-files folder under the app root, and falls back to the app
                // root itself when that folder is missing.
                var weChatFiles = Path.Combine(OutputManager.GetAppRoot(), "WeChat", "WeChat Files");
                if (!Directory.Exists(weChatFiles)) weChatFiles = OutputManager.GetAppRoot();
                // The progress callback is marshalled synchronously to the dispatcher at
                // Background priority, so OperationHint is updated on the UI thread while the
                // lookup runs.
                FileEvidenceItems = new FileEvidenceLookupService().Lookup(account.WeChatId, accountRoot, weChatFiles, memo =>
                    _dispatcher.Invoke(() => OperationHint = memo, DispatcherPriority.Background));
                // App-brand records are read from the account root only.
                AppBrandRecords = new AppBrandLookupService().Lookup(accountRoot);
                // For accounts that have the iOS backup subdirectory, FileEvidenceItems is
                // assigned again from the archived files folder. This replaces the items from the
                // first lookup.
                if (Directory.Exists(Path.Combine(accountRoot, OutputManager.IosBackupSubdirectory)))
                {
                    var archivedFiles = Path.Combine(Path.Combine(accountRoot, "ios-backup"), "files");
                    FileEvidenceItems = new FileEvidenceLookupService().Lookup(account.WeChatId, accountRoot, archivedFiles);
                }
            }
            if (account.AccountId != SelectedAccount?.AccountId) {
                ClearSelectedAccountContent();
                return;
            }

            if (!_isRefreshSuppressedAfterDeletion)
            {
                // Sessions are cloned, so the preload builds the read model from copies and never
                // changes the instances already published to the UI.
                var materializedSessions = navigation.Sessions.Select(item => item.Clone()).ToList();
                // The preload runs through ReadWorkspaceProjectionDispatcherGate.
                // PreloadSessionsAsync closes the store connection afterwards even when building
                // fails.
                await ReadWorkspaceProjectionDispatcherGate.RunAsync(() => PreloadSessionsAsync(navigation.ReadModel, materializedSessions));
                if (account.AccountId != SelectedAccount?.AccountId)
                {
                    ClearSelectedAccountContent();
                    return;
                }

                // Reports counts when either lookup succeeded. The first count is the number of
                // records from both lookups. The second is the cache lookup's RecoveredFieldCount
                // plus the number of melon records whose MessageCount is above zero.
                if (cacheLookup.Success || melon.Success)
                {
                    // Example: 3 cache records, 2 melon records, 5 recovered fields and one melon
                    // record with messages give 5 and 6. The #,0 format groups thousands, so 1200
                    // prints as 1,200.
                    StatusMessage = $"\u6e05\u7406\u75d5\u8ff9\u5df2\u8ba2\u6b63 {cacheLookup.Records.Count + melon.Records.Count} \u5904\uff0c\u6062\u590d {cacheLookup.RecoveredFieldCount + melon.Records.Count(x => x.MessageCount > 0):#,0} \u9879";
                }
                else if (!cacheLookup.NotApplicable ||
                         !melon.NotApplicable)
                {
                    // Neither lookup succeeded, but at least one applies to this account, so a
                    // hint text is shown instead. When both report NotApplicable, StatusMessage is
                    // left unchanged.
                    StatusMessage = "\u6e05\u7406\u75d5\u8ff9\u6b63\u5728\u5c1d\u8bd5\u66f4\u65e9\u7684\u5907\u4efd\u6216\u66f4\u5339\u914d\u7684\u672c\u673a\u7f13\u5b58";
                }
            }
            // An empty session list assigns DiagnosticLog outright instead of appending to it,
            // after one more selection check.
            if (navigation.Sessions.Count == 0)
            {
                if (account.AccountId != SelectedAccount?.AccountId)
                {
                    ClearSelectedAccountContent();
                    return;
                }
                // The session count written here is always zero, since this branch runs only for
                // an empty list.
                DiagnosticLog =
                    $"账号 ID：{account.AccountId}\n" +
                    $"输出目录：{accountRoot}\n" +
                    $"会话：{navigation.Sessions.Count}\n" +
                    "没有找到可展示的结构化会话。";
            }
        }
        catch (OperationCanceledException) when (account.AccountId != SelectedAccount?.AccountId)
        {
            // The exception filter catches a cancellation only when the selection has moved on. A
            // cancellation for the still-selected account, and any other exception, propagate to
            // the caller after the finally block runs.
            System.Diagnostics.Debug.WriteLine(
                "Selected account changed while loading its content; the cancelled load no longer owns the workspace.");
            ClearSelectedAccountContent();
        }
        finally
        {
            // Only the load that still owns the selection clears the flag and IsBusy. Otherwise
            // the newer load keeps them set until it finishes.
            if (account.AccountId == SelectedAccount?.AccountId)
            {
                _isRefreshSuppressedAfterDeletion = false;
                IsBusy = false;
            }
        }
    }
    /// <summary>
    /// Repairs and projects the given fallback messages for display on the thread pool, then closes
    /// the store's connection in every case. The token can only stop the projection from starting;
    /// once started, it runs to completion. Because of ConfigureAwait(false), the rest of the
    /// method does not resume on the UI thread.
    /// </summary>
    private static async Task<IReadOnlyList<MessageInfo>> LoadSessionMessagesAsync(
        IOfflineDataStore offlineStore,
        SessionInfo session,
        IReadOnlyList<MessageInfo> fallbackMessages,
        CancellationToken cancellationToken)
    {
        try
        {
            return await Task.Run(
                () => RecordDisplayProjection.RepairAndProject(session.IsGroup, fallbackMessages),
                cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Closing uses CancellationToken.None, so it still runs after the caller's token is
            // cancelled. A cancellation exception from the close is swallowed, so it cannot
            // replace the projection's result or exception.
            try { await Task.Run(() => offlineStore.CloseConnection(), CancellationToken.None); }
            catch (OperationCanceledException) {}
        }
    }

    /// <summary>
    /// Builds the store's read model from the sessions on the thread pool. It closes the connection
    /// afterwards whether or not the build threw, and any build exception still reaches the caller.
    /// </summary>
    private static async Task PreloadSessionsAsync(IOfflineDataStore offlineStore, List<SessionInfo> sessions)
    {
        try
        {
            await Task.Run(() => offlineStore.BuildReadModel(sessions));
        }
        finally
        {
            await Task.Run(() => offlineStore.CloseConnection());
        }
    }
    /// <summary>
    /// Optional password source. When set, it replaces the interactive dialog both here and in
    /// PromptIosBackupPassword. It receives the backup name and may return null.
    /// </summary>
    internal Func<string, string>? BackupPasswordProvider { get; set; }

    /// <summary>
    /// Loads the backup's decryption manifest on the thread pool, asking for a password through the
    /// provider when one is needed. It then logs whether the backup was encrypted. The token only
    /// prevents the load from starting, and exceptions from loading propagate to the caller.
    /// </summary>
    private async Task<IosBackupDecryptor?> DecryptBackupAsync(
        string backupPath,
        string label,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        // log is invoked with ?., so a null callback just skips logging.
        log?.Invoke($"正在加载解密文件清单\u2026\u300c{backupPath}\u300d");
        // An explicit provider wins. Otherwise the dialog prompt is used, and that prompt checks
        // the provider again itself.
        var passwordProvider = BackupPasswordProvider ?? PromptIosBackupPassword;
        var decryptor = await Task.Run(() =>
            LoadForDecryption(backupPath, label, passwordProvider), cancellationToken);

        // Reaching this point means loading returned without throwing, so the encrypted branch
        // logs the password as accepted.
        if (decryptor is not null)
        {
            log?.Invoke("加密备份 — 已验证密码");
        }
        else
        {
            log?.Invoke("备份未加密 — 正在跳过解密");
        }

        return decryptor;
    }
    /// <summary>
    /// Returns the provider's answer when a provider is set. Otherwise it shows a modal password
    /// window and returns its password, or null when the dialog closes without a true result, for
    /// example when the user cancels.
    /// </summary>
    private string? PromptIosBackupPassword(string backupName)
    {
        if (BackupPasswordProvider != null) return BackupPasswordProvider(backupName);
        // The window must be created on the UI thread, so calls from other threads are marshalled.
        var uiDispatcher = Application.Current?.Dispatcher;
        if (uiDispatcher != null && !uiDispatcher.CheckAccess())
            return uiDispatcher.Invoke(() => PromptIosBackupPassword(backupName));
        // Application.Current or its MainWindow can be null, and then the dialog opens without an
        // owner.
        var owner = Application.Current?.MainWindow;
        var dlg = new IosBackupPasswordWindow(backupName)
        {
            Owner = owner
        };
        if (dlg.ShowDialog() != true) return null;
        return dlg.EnteredPassword;
    }
    /// <summary>
    /// Reloads every default iOS export domain in order, renders each into its bound card
    /// collection, and ends with a summary of the merged exports. Before and after each await it
    /// stops when the suppression flag is raised or the selected account is no longer an iOS backup
    /// account. Any exception ends the whole refresh and is shown in IosPhoneDataStatus, unless the
    /// same stop condition holds. One example is GetProperty on a missing JSON property.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            var exports = IosPhoneDataExportService.DefaultExports;
            for (int i = 0; i < exports.Length; i++)
            {
                // Checked at the top of every domain, so changing the selection stops the loop
                // before the next domain is read.
                if (_isRefreshSuppressedAfterDeletion ||
                    SelectedAccount?.IsIosBackupAccount != true)
                    return;

                var export = exports[i];
                // The status shows the domain and its 1-based position; for example, the third of
                // nine exports shows 3/9.
                IosPhoneDataStatus = $"正在读取 iPhone 原始 JSON：{export.Domain}（{i + 1}/{exports.Length}）\u2026";
                // Each iteration reloads the present exports on the thread pool and takes the
                // latest entry for this domain.
                var result = await Task.Run(() => IosPhoneDataExportService.LoadIfPresent().LatestByDomain[export.Domain]);
                // The awaited read can take long enough for the selection to change, so the stop
                // condition is checked again before anything is rendered.
                if (_isRefreshSuppressedAfterDeletion ||
                    SelectedAccount?.IsIosBackupAccount != true)
                    return;

                IosPhoneDataStatus = $"正在渲染 iPhone 原始 JSON：{export.Domain}\u2026";

                // Every case follows the same scheme. It builds fresh cards on the thread pool and
                // joins them into a fingerprint, with U+001F between records and U+001E between
                // fields. It builds the same kind of string from the cards already shown. Only
                // when the two differ does it replace the collection inside
                // IosPhoneDataOperationGate, and it raises the domain's change notification either
                // way.
                string newStr, oldStr;
                switch (export.Domain)
                {
                    case "com.apple.AddressBook":
                        // GetProperty throws when "contacts" is missing, and the catch block then
                        // ends the whole refresh.
                        var contacts = result.Value.Root.GetProperty("contacts");
                        newStr = await Task.Run(() =>
                        {
                            var list = new List<IosContactCard>();
                            foreach (var contact in contacts.EnumerateArray())
                            {
                                IosContactCard card = default!;
                                // Joins non-blank emails with the enumeration comma. An absent or
                                // non-array emails value gives an empty string. Example: ["p", "",
                                // "q"] becomes "p、q".
                                string emailText = contact.TryGetProperty("emails", out var emails) && emails.ValueKind == JsonValueKind.Array
                                    ? string.Join("、", emails.EnumerateArray().Select(IosPhoneDataJsonHelper.StringValue).Where(x => !string.IsNullOrWhiteSpace(x)))
                                    : "";
                                // A blank name gets the no-name placeholder, so the list never
                                // shows an empty title.
                                card = new IosContactCard
                                {
                                    SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(contact, "id")],
                                    DisplayName = string.IsNullOrWhiteSpace(IosPhoneDataJsonHelper.StringValue(contact, "name"))
                                        ? "（无姓名）" : IosPhoneDataJsonHelper.StringValue(contact, "name"),
                                    OtherInformation = emailText
                                };
                                list.Add(card);
                            }
                            // The fingerprint covers the identity, the display fields and the
                            // source location, so a change in any of them leads to a rebuild.
                            return string.Join("\u001f", list.Select(item =>
                                $"{item.SourceRecord.RecordIdentity}\u001e{item.DisplayName}\u001e{item.OtherInformation}\u001e{item.SourceRecord.ExportFilePath}\u001e{item.SourceRecord.SourceRelativePath}\u001e{item.SourceRecord.SourceTable}\u001e{item.SourceRecord.SourceField}\u001e{item.SourceRecord.SourceValueText}"));
                        });
                        oldStr = string.Join("\u001f", IosContacts.Select(old =>
                            $"{old.SourceRecord.RecordIdentity}\u001e{old.DisplayName}\u001e{old.OtherInformation}\u001e{old.SourceRecord.ExportFilePath}\u001e{old.SourceRecord.SourceRelativePath}\u001e{old.SourceRecord.SourceTable}\u001e{old.SourceRecord.SourceField}\u001e{old.SourceRecord.SourceValueText}"));
                        if (newStr != oldStr)
                        {
                            // The stop condition is checked again inside the gate, because the
                            // selection can change while waiting to enter it.
                            await IosPhoneDataOperationGate.RunReplacementAsync(async () =>
                            {
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                // The collection is cleared once before parsing and again just
                                // before it is refilled from the parsed list.
                                IosContacts.Clear();
                                var list = await Task.Run(() =>
                                {
                                    var parsedList = new List<IosContactCard>();
                                    foreach (var contact in contacts.EnumerateArray())
                                    {
                                    string emailText = contact.TryGetProperty("emails", out var emails) && emails.ValueKind == JsonValueKind.Array
                                        ? string.Join("、", emails.EnumerateArray().Select(IosPhoneDataJsonHelper.StringValue).Where(x => !string.IsNullOrWhiteSpace(x)))
                                        : "";
                                    // The shown card appends "；时间：" and the export time when one
                                    // exists. Example: email text "p" and time t give "p；时间：t".
                                    string time = IosPhoneDataJsonHelper.DateValue(contact, "exportedAt");
                                    var item = new IosContactCard
                                    {
                                            SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(contact, "id")],
                                            DisplayName = string.IsNullOrWhiteSpace(IosPhoneDataJsonHelper.StringValue(contact, "name"))
                                            ? "（无姓名）" : IosPhoneDataJsonHelper.StringValue(contact, "name"),
                                            OtherInformation = emailText + (string.IsNullOrWhiteSpace(time) ? "" : $"；时间：{time}")
                                        };
                                        parsedList.Add(item);
                                    }
                                    // Sorted by display name, ignoring case under the current
                                    // culture.
                                    return parsedList.OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
                                });
                                // Parsing awaited the thread pool, so the stop condition is
                                // checked again before the bound collection is touched.
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosContacts.Clear();
                                foreach (var item in list)
                                    IosContacts.Add(item);
                            });
                        }
                        // Raised even when nothing changed, so the contact-dependent bindings
                        // refresh after every pass.
                        RaiseIosContactsChanged();
                        break;

                    case "com.apple.CallHistory":
                        // The "recentCalls" array must exist; otherwise GetProperty throws and the
                        // refresh ends in the catch block.
                        var calls = result.Value.Root.GetProperty("recentCalls");
                        newStr = await Task.Run(() =>
                        {
                            var list = new List<IosCallCard>();
                            foreach (var call in calls.EnumerateArray())
                                {
                                    // A blank or missing address is shown as the anonymous
                                    // placeholder. The call's service value is stored in
                                    // BytesText.
                                    string? address = IosPhoneDataJsonHelper.StringValue(call, "address");
                                    var item = new IosCallCard
                                    {
                                        SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(call, "id")],
                                        DisplayName = string.IsNullOrWhiteSpace(address) ? "（无号码/匿名）" : address,
                                        BytesText = IosPhoneDataJsonHelper.StringValue(call, "service"),
                                        DateTimeText = IosPhoneDataJsonHelper.DateValue(call, "date")
                                    };
                                    list.Add(item);
                                }
                            // The call fingerprint includes the source SerialNumber instead of the
                            // table and field used for contacts.
                            return string.Join("\u001f", list.Select(item =>
                                $"{item.SourceRecord.RecordIdentity}\u001e{item.DisplayName}\u001e{item.BytesText}\u001e{item.DateTimeText}\u001e{item.SourceRecord.ExportFilePath}\u001e{item.SourceRecord.SerialNumber}"));
                        });
                        oldStr = string.Join("\u001f", IosCalls.Select(old =>
                            $"{old.SourceRecord.RecordIdentity}\u001e{old.DisplayName}\u001e{old.BytesText}\u001e{old.DateTimeText}\u001e{old.SourceRecord.ExportFilePath}\u001e{old.SourceRecord.SerialNumber}"));
                        if (newStr != oldStr)
                        {
                            await IosPhoneDataOperationGate.RunReplacementAsync(async () =>
                            {
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosCalls.Clear();
                                var calls = result.Value.Root.GetProperty("recentCalls");
                                var list = await Task.Run(() =>
                                {
                                    var parsedList = new List<IosCallCard>();
                                    foreach (var call in calls.EnumerateArray())
                                    {
                                        string address = IosPhoneDataJsonHelper.StringValue(call, "address");
                                        var item = new IosCallCard
                                        {
                                            SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(call, "id")],
                                            DisplayName = string.IsNullOrWhiteSpace(address) ? "（无号码/匿名）" : address,
                                            BytesText = IosPhoneDataJsonHelper.StringValue(call, "service"),
                                            DateTimeText = IosPhoneDataJsonHelper.DateValue(call, "date")
                                        };
                                        parsedList.Add(item);
                                    }
                                    // Calls keep the export order, unlike contacts, notes, events,
                                    // reminders and bookmarks, which are sorted.
                                    return parsedList;
                                });
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosCalls.Clear();
                                foreach (var item in list)
                                    IosCalls.Add(item);
                            });
                        }
                        RaiseIosCallsChanged();
                        break;
                    case "com.apple.MobileSMS":
                        // The "conversations" array is required, just as each other domain
                        // requires its own top-level array.
                        var conversations = result.Value.Root.GetProperty("conversations");
                        newStr = await Task.Run(() =>
                        {
                            var list = new List<IosSmsConversationCard>();
                            foreach (var conversation in conversations.EnumerateArray())
                            {
                                // The message count is the length of the "messages" array, or 0
                                // when it is absent or not an array. Only the count is kept on the
                                // card, not the messages.
                                int messageCount = conversation.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array ? messages.GetArrayLength() : 0;
                                IosSmsConversationCard card = new();
                                card.SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(conversation, "id")];
                                card.ChatGuid = IosPhoneDataJsonHelper.StringValue(conversation, "chatGuid");
                                card.DisplayName = IosPhoneDataJsonHelper.StringValue(conversation, "title");
                                // Participants are joined the same way as contact emails, with
                                // blanks skipped.
                                card.Participants = conversation.TryGetProperty("participants", out var participants) && participants.ValueKind == JsonValueKind.Array
                                    ? string.Join("、", participants.EnumerateArray().Select(IosPhoneDataJsonHelper.StringValue).Where(x => !string.IsNullOrWhiteSpace(x)))
                                    : "";
                                // Example: 3 messages with participants "p" and "q" give "3
                                // 条消息；参与者：p、q". With no participants, only the count text remains.
                                card.PreviewText = $"{messageCount} 条消息" + (string.IsNullOrWhiteSpace(card.Participants) ? "" : $"；参与者：{card.Participants}");
                                card.LastMessageTimeText = IosPhoneDataJsonHelper.DateValue(conversation, "lastMessageDate");
                                list.Add(card);
                            }
                            return string.Join("\u001f", list.Select(item =>
                                $"{item.SourceRecord.RecordIdentity}\u001e{item.ChatGuid}\u001e{item.DisplayName}\u001e{item.PreviewText}\u001e{item.LastMessageTimeText}\u001e{item.SourceRecord.ExportFilePath}"));
                        });
                        oldStr = string.Join("\u001f", IosSmsConversations.Select(old =>
                            $"{old.SourceRecord.RecordIdentity}\u001e{old.ChatGuid}\u001e{old.DisplayName}\u001e{old.PreviewText}\u001e{old.LastMessageTimeText}\u001e{old.SourceRecord.ExportFilePath}"));
                        if (newStr != oldStr)
                        {
                            await IosPhoneDataOperationGate.RunReplacementAsync(async () =>
                            {
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosSmsConversations.Clear();
                                var conversations = result.Value.Root.GetProperty("conversations");
                                var list = await Task.Run(() =>
                                {
                                    var parsedList = new List<IosSmsConversationCard>();
                                    foreach (var conversation in conversations.EnumerateArray())
                                    {
                                        int messageCount = conversation.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array ? messages.GetArrayLength() : 0;
                                        IosSmsConversationCard card = new();
                                        card.SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(conversation, "id")];
                                        card.ChatGuid = IosPhoneDataJsonHelper.StringValue(conversation, "chatGuid");
                                        card.DisplayName = IosPhoneDataJsonHelper.StringValue(conversation, "title");
                                        card.Participants = conversation.TryGetProperty("participants", out var participants) && participants.ValueKind == JsonValueKind.Array
                                            ? string.Join("、", participants.EnumerateArray().Select(IosPhoneDataJsonHelper.StringValue).Where(x => !string.IsNullOrWhiteSpace(x)))
                                            : "";
                                        card.PreviewText = $"{messageCount} 条消息" + (string.IsNullOrWhiteSpace(card.Participants) ? "" : $"；参与者：{card.Participants}");
                                        card.LastMessageTimeText = IosPhoneDataJsonHelper.DateValue(conversation, "lastMessageDate");
                                        parsedList.Add(card);
                                    }
                                    return parsedList;
                                });
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosSmsConversations.Clear();
                                foreach (var conversation in list)
                                    IosSmsConversations.Add(conversation);
                            });
                        }
                        // Raised after each pass whether or not the conversation list was
                        // replaced.
                        RaiseIosSmsConversationsChanged();
                        break;
                    case "com.apple.mobileslideshow":
                        var assets = result.Value.Root.GetProperty("assets");
                        newStr = await Task.Run(() =>
                        {
                            // Keeps only assets that have a "photo" property and orders them by
                            // the raw addedDate string, newest first. Assets whose date is missing
                            // or null get a null key and sort after all dated assets.
                            var orderedAssets = assets.EnumerateArray()
                                .Where(asset => asset.TryGetProperty("photo", out _))
                                .OrderByDescending(asset => asset.TryGetProperty("addedDate", out var date) && date.ValueKind != JsonValueKind.Null ? date.GetString() : null)
                                .ToList();
                            // The list is pre-sized to the filtered asset count.
                            var list = new List<IosPhotoCard>(orderedAssets.Count);
                            foreach (var asset in orderedAssets)
                            {
                                string original = IosPhoneDataJsonHelper.StringValue(asset, "originalFilename");
                                // Path.GetFileName strips any directory part; for example,
                                // "a/b/x.heic" becomes "x.heic".
                                string fileName = Path.GetFileName(original);
                                list.Add(new IosPhotoCard
                                {
                                    HasPhoto = true,
                                    PhotoFileName = string.IsNullOrWhiteSpace(fileName) ? $"IMG_{list.Count + 1:D4}.jpg" : fileName,
                                    KindText = IosPhoneDataJsonHelper.StringValue(asset, "kind"),
                                    AddedTimeText = IosPhoneDataJsonHelper.DateValue(asset, "addedDate"),
                                    CachedImage = null,
                                    IsDeletedPhoto = false,
                                    HasThumbnail = asset.TryGetProperty("thumbnailBytes", out var tb) && tb.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(tb.GetString())
                                });
                            }
                            return string.Join("\u001f", list.Select(item =>
                                $"{item.PhotoFileName}\u001e{item.KindText}\u001e{item.AddedTimeText}\u001e{item.HasPhoto}\u001e{item.IsDeletedPhoto}"));
                        });
                        // The old fingerprint is built from the whole photo pool, not from the
                        // currently paged IosPhotoCards.
                        oldStr = string.Join("\u001f", photoCards.Select(item =>
                            $"{item.PhotoFileName}\u001e{item.KindText}\u001e{item.AddedTimeText}\u001e{item.HasPhoto}\u001e{item.IsDeletedPhoto}"));
                        if (newStr != oldStr)
                        {
                            // Replacing photos resets the pool, the visible cards and both paging
                            // counters, and raises the paging properties before any parsing
                            // starts.
                            await IosPhoneDataOperationGate.RunReplacementAsync(async () =>
                            {
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                photoCards.Clear();
                                IosPhotoCards.Clear();
                                _iosPhotosLoadedCount = 0;
                                _deletedIosPhotoCardPool.Clear();
                                _deletedIosPhotosLoadedCount = 0;
                                RaiseIosPhotoCommandsChanged();
                                var assets = result.Value.Root.GetProperty("assets");
                                // Filtering and ordering run on the thread pool, while the card
                                // loop below runs after the await.
                                var orderedAssets = await Task.Run(() =>
                                    assets.EnumerateArray()
                                        .Where(asset => asset.TryGetProperty("photo", out _))
                                        .OrderByDescending(asset => asset.TryGetProperty("addedDate", out var date) && date.ValueKind != JsonValueKind.Null ? date.GetString() : null)
                                        .ToList());
                                var list = new List<IosPhotoCard>(orderedAssets.Count);
                                foreach (var asset in orderedAssets)
                                {
                                    // The stop condition is tested for every asset; if it holds,
                                    // the method returns and leaves the pool empty.
                                    if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                    string original = IosPhoneDataJsonHelper.StringValue(asset, "originalFilename");
                                    string fileName = Path.GetFileName(original);
                                    var card = new IosPhotoCard
                                    {
                                        HasPhoto = true,
                                        PhotoFileName = string.IsNullOrWhiteSpace(fileName) ? $"IMG_{list.Count + 1:D4}.jpg" : fileName,
                                        KindText = IosPhoneDataJsonHelper.StringValue(asset, "kind"),
                                        AddedTimeText = IosPhoneDataJsonHelper.DateValue(asset, "addedDate"),
                                        CachedImage = null,
                                        IsDeletedPhoto = false,
                                        HasThumbnail = asset.TryGetProperty("thumbnailBytes", out var tb) && tb.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(tb.GetString())
                                    };
                                    list.Add(card);
                                }
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                // After the pool is filled, the first IosPhotoBatchSize cards are
                                // paged in and the visible list is rebuilt. The load-more count
                                // then reports the rest.
                                photoCards.AddRange(list);
                                _iosPhotosLoadedCount = 0;
                                LoadNextIosPhotos(IosPhotoBatchSize);
                                RebuildIosPhotoCards();
                            }, IosPhotoCardPoolCount > 0);
                        }
                        // Raised after every pass, including the one where the fingerprints
                        // matched.
                        RaiseIosPhotosChanged();
                        break;
                    case "com.apple.mobilenotes":
                        var notes = result.Value.Root.GetProperty("notes");
                        newStr = await Task.Run(() =>
                        {
                            var list = new List<IosNoteCard>();
                            foreach (var note in notes.EnumerateArray())
                            {
                                // fullText can be null, which controls the placeholder text
                                // further down.
                                string? fullText = IosPhoneDataJsonHelper.StringValue(note, "fullText");
                                var rawDateStr = IosPhoneDataJsonHelper.StringValue(note, "latestNoteUpdateDate");
                                // The update date is kept when it is non-blank and either contains
                                // the fixed sentinel timestamp text or parses as a DateTime under
                                // the current culture. Otherwise latestContentChangeDate replaces
                                // it. Example: a blank or unparseable value falls back to the
                                // content-change date.
                                if (string.IsNullOrWhiteSpace(rawDateStr) || 
                                    (!rawDateStr.Contains("1969-01-01T00:00:00.000Z") && 
                                     !DateTime.TryParse(rawDateStr, out _)))
                                {
                                    rawDateStr = IosPhoneDataJsonHelper.StringValue(note, "latestContentChangeDate");
                                }

                                // A null fullText gives the no-summary placeholder for both the
                                // preview and the content, while AppData keeps the raw null.
                                // IsLocked and IsDeleted are always false for these cards.
                                var item = new IosNoteCard
                                {
                                    SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(note, "id")],
                                    FriendlyId = IosPhoneDataJsonHelper.StringValue(note, "appleId"),
                                    DisplayName = IosPhoneDataJsonHelper.StringValue(note, "title"),
                                    CreatedTimeText = IosPhoneDataJsonHelper.DateValue(note, "cloudCreationDate"),
                                    ModifiedTimeText = IosPhoneDataJsonHelper.DateValue(note, "cloudUpdateDate"),
                                    TruncatedPreview = fullText ?? "（无文字摘要）",
                                    StringContent = fullText ?? "（无文字摘要）",
                                    IsLocked = false,
                                    AppData = fullText,
                                    AccountName = IosPhoneDataJsonHelper.StringValue(note, "folderName"),
                                    MediaCount = IosPhoneDataJsonHelper.IntValue(note, "attachmentSummaryCount"),
                                    IsDeleted = false,
                                    RawModificationTimeText = rawDateStr
                                };
                                list.Add(item);
                            }
                            // The note fingerprint includes the full text twice over (preview and
                            // content), so any change to the text triggers a rebuild.
                            return string.Join("\u001f", list.Select(item =>
                                $"{item.SourceRecord.RecordIdentity}\u001e{item.FriendlyId}\u001e{item.DisplayName}\u001e{item.CreatedTimeText}\u001e{item.ModifiedTimeText}\u001e{item.TruncatedPreview}\u001e{item.StringContent}\u001e{item.AppData}\u001e{item.AccountName}\u001e{item.MediaCount}\u001e{item.IsDeleted}\u001e{item.RawModificationTimeText}"));
                        });
                        oldStr = string.Join("\u001f", IosNotes.Select(old =>
                            $"{old.SourceRecord.RecordIdentity}\u001e{old.FriendlyId}\u001e{old.DisplayName}\u001e{old.CreatedTimeText}\u001e{old.ModifiedTimeText}\u001e{old.TruncatedPreview}\u001e{old.StringContent}\u001e{old.AppData}\u001e{old.AccountName}\u001e{old.MediaCount}\u001e{old.IsDeleted}\u001e{old.RawModificationTimeText}"));
                        if (newStr != oldStr)
                        {
                            await IosPhoneDataOperationGate.RunReplacementAsync(async () =>
                            {
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosNotes.Clear();
                                var notes = result.Value.Root.GetProperty("notes");
                                var list = await Task.Run(() =>
                                {
                                    var parsedList = new List<IosNoteCard>();
                                    foreach (var note in notes.EnumerateArray())
                                    {
                                        string fullText = IosPhoneDataJsonHelper.StringValue(note, "fullText");
                                        var rawDateStr = IosPhoneDataJsonHelper.StringValue(note, "latestNoteUpdateDate");
                                        if (string.IsNullOrWhiteSpace(rawDateStr) || 
                                            (!rawDateStr.Contains("1969-01-01T00:00:00.000Z") && 
                                             !DateTime.TryParse(rawDateStr, out _)))
                                        {
                                            rawDateStr = IosPhoneDataJsonHelper.StringValue(note, "latestContentChangeDate");
                                        }

                                        var item = new IosNoteCard
                                        {
                                            SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(note, "id")],
                                            FriendlyId = IosPhoneDataJsonHelper.StringValue(note, "appleId"),
                                            DisplayName = IosPhoneDataJsonHelper.StringValue(note, "title"),
                                            CreatedTimeText = IosPhoneDataJsonHelper.DateValue(note, "cloudCreationDate"),
                                            ModifiedTimeText = IosPhoneDataJsonHelper.DateValue(note, "cloudUpdateDate"),
                                            TruncatedPreview = fullText ?? "（无文字摘要）",
                                            StringContent = fullText ?? "（无文字摘要）",
                                            IsLocked = false,
                                            AppData = fullText,
                                            AccountName = IosPhoneDataJsonHelper.StringValue(note, "folderName"),
                                            MediaCount = IosPhoneDataJsonHelper.IntValue(note, "attachmentSummaryCount"),
                                            IsDeleted = false,
                                            RawModificationTimeText = rawDateStr
                                        };
                                        parsedList.Add(item);
                                    }
                                    // Sorted by ModifiedTimeText as case-insensitive ordinal text,
                                    // newest first. The order follows the formatted string, not a
                                    // parsed time, and equal strings fall back to ordering by
                                    // title.
                                    return parsedList.OrderByDescending(item => item.ModifiedTimeText, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
                                });
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosNotes.Clear();
                                foreach (var item in list)
                                    IosNotes.Add(item);
                            });
                        }
                        RaiseIosNotesChanged();
                        break;
                    case "com.apple.VoiceMemos":
                        var recordings = result.Value.Root.GetProperty("recordings");
                        newStr = await Task.Run(() =>
                        {
                            var list = new List<IosVoiceMemoCard>();
                            foreach (var record in recordings.EnumerateArray())
                            {
                                var item = new IosVoiceMemoCard
                                {
                                    SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(record, "id")],
                                    Duration = IosPhoneDataJsonHelper.StringValue(record, "duration"),
                                    CreatedTimeText = IosPhoneDataJsonHelper.DateValue(record, "date"),
                                    HasFile = record.TryGetProperty("hasFile", out var f) && f.ValueKind == JsonValueKind.True
                                };
                                list.Add(item);
                            }
                            // The fingerprint leaves out HasFile, so a change only in whether a
                            // file exists does not trigger a rebuild.
                            return string.Join("\u001f", list.Select(item =>
                                $"{item.SourceRecord.RecordIdentity}\u001e{item.Duration}\u001e{item.CreatedTimeText}\u001e{item.SourceRecord.ExportFilePath}"));
                        });
                        oldStr = string.Join("\u001f", IosVoiceMemos.Select(old =>
                            $"{old.SourceRecord.RecordIdentity}\u001e{old.Duration}\u001e{old.CreatedTimeText}\u001e{old.SourceRecord.ExportFilePath}"));
                        if (newStr != oldStr)
                        {
                            await IosPhoneDataOperationGate.RunReplacementAsync(async () =>
                            {
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosVoiceMemos.Clear();
                                var recordings = result.Value.Root.GetProperty("recordings");
                                var list = await Task.Run(() =>
                                {
                                    var parsedList = new List<IosVoiceMemoCard>();
                                    foreach (var record in recordings.EnumerateArray())
                                    {
                                        var item = new IosVoiceMemoCard
                                        {
                                            SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(record, "id")],
                                            Duration = IosPhoneDataJsonHelper.StringValue(record, "duration"),
                                            CreatedTimeText = IosPhoneDataJsonHelper.DateValue(record, "date"),
                                            HasFile = record.TryGetProperty("hasFile", out var f) && f.ValueKind == JsonValueKind.True
                                        };
                                        parsedList.Add(item);
                                    }
                                    return parsedList;
                                });
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosVoiceMemos.Clear();
                                foreach (var item in list)
                                    IosVoiceMemos.Add(item);
                            });
                        }
                        RaiseIosVoiceMemosChanged();
                        break;
                    case "com.apple.mobilecal":
                        var events = result.Value.Root.GetProperty("events");
                        newStr = await Task.Run(() =>
                        {
                            var list = new List<IosCalendarEventCard>();
                            foreach (var evt in events.EnumerateArray())
                            {
                                list.Add(new IosCalendarEventCard
                                {
                                    SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(evt, "id")],
                                    DisplayName = IosPhoneDataJsonHelper.StringValue(evt, "title"),
                                    IsAllDay = evt.TryGetProperty("isAllDay", out var allDay) && allDay.ValueKind == JsonValueKind.True,
                                    StartTimeText = IosPhoneDataJsonHelper.DateValue(evt, "startDate"),
                                    EndTimeText = IosPhoneDataJsonHelper.DateValue(evt, "endDate"),
                                    AlertDate = IosPhoneDataJsonHelper.DateValue(evt, "firstAlarmDate"),
                                    Location = IosPhoneDataJsonHelper.StringValue(evt, "location"),
                                    RepeatRules = IosPhoneDataJsonHelper.StringValue(evt, "recurrence")
                                });
                            }
                            // The event fingerprint covers every displayed field, including the
                            // alarm date, location and recurrence text.
                            return string.Join("\u001f", list.Select(item =>
                                $"{item.SourceRecord.RecordIdentity}\u001e{item.DisplayName}\u001e{item.IsAllDay}\u001e{item.StartTimeText}\u001e{item.EndTimeText}\u001e{item.AlertDate}\u001e{item.Location}\u001e{item.RepeatRules}"));
                        });
                        oldStr = string.Join("\u001f", IosCalendarEvents.Select(old =>
                            $"{old.SourceRecord.RecordIdentity}\u001e{old.DisplayName}\u001e{old.IsAllDay}\u001e{old.StartTimeText}\u001e{old.EndTimeText}\u001e{old.AlertDate}\u001e{old.Location}\u001e{old.RepeatRules}"));
                        if (newStr != oldStr)
                        {
                            await IosPhoneDataOperationGate.RunReplacementAsync(async () =>
                            {
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosCalendarEvents.Clear();
                                var events = result.Value.Root.GetProperty("events");
                                var list = await Task.Run(() =>
                                {
                                    var parsedList = new List<IosCalendarEventCard>();
                                    foreach (var evt in events.EnumerateArray())
                                    {
                                        parsedList.Add(new IosCalendarEventCard
                                        {
                                        SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(evt, "id")],
                                        DisplayName = IosPhoneDataJsonHelper.StringValue(evt, "title"),
                                        IsAllDay = evt.TryGetProperty("isAllDay", out var allDay) && allDay.ValueKind == JsonValueKind.True,
                                            StartTimeText = IosPhoneDataJsonHelper.DateValue(evt, "startDate"),
                                            EndTimeText = IosPhoneDataJsonHelper.DateValue(evt, "endDate"),
                                            AlertDate = IosPhoneDataJsonHelper.DateValue(evt, "firstAlarmDate"),
                                            Location = IosPhoneDataJsonHelper.StringValue(evt, "location"),
                                            RepeatRules = IosPhoneDataJsonHelper.StringValue(evt, "recurrence")
                                        });
                                    }
                                    // Events are sorted by parsed start time, earliest first. A
                                    // start text that ParseIosDisplayTime cannot parse gets
                                    // DateTime.MaxValue and goes last, and ties are ordered by
                                    // title.
                                    return parsedList.OrderBy(item => ParseIosDisplayTime(item.StartTimeText) ?? DateTime.MaxValue).ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
                                });
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosCalendarEvents.Clear();
                                foreach (var item in list)
                                    IosCalendarEvents.Add(item);
                            });
                        }
                        RaiseIosCalendarEventsChanged();
                        break;
                    case "com.apple.reminders":
                        var reminders = result.Value.Root.GetProperty("reminders");
                        newStr = await Task.Run(() =>
                        {
                            var list = new List<IosReminderCard>();
                            foreach (var reminder in reminders.EnumerateArray())
                            {
                                // Uses modifiedDate, or else createdDate, when the value is
                                // non-blank and, after trimming and lower-casing, is not the
                                // default-date text, "nil" or "null". Otherwise completionDate is
                                // taken as it is, and a null result becomes an empty string.
                                // Example: a modifiedDate of "nil" with a valid createdDate gives
                                // the createdDate.
                                var dateStr = (
                                    (IosPhoneDataJsonHelper.DateValue(reminder, "modifiedDate") is string s && !string.IsNullOrWhiteSpace(s) && s.Trim().ToLowerInvariant() is not "0001-01-01t00:00:00z" and not "nil" and not "null") ? s :
                                    (IosPhoneDataJsonHelper.DateValue(reminder, "createdDate") is string s2 && !string.IsNullOrWhiteSpace(s2) && s2.Trim().ToLowerInvariant() is not "0001-01-01t00:00:00z" and not "nil" and not "null" ? s2 :
                                    IosPhoneDataJsonHelper.DateValue(reminder, "completionDate")
                                )) ?? "";
                                var item = new IosReminderCard
                                {
                                    SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(reminder, "id")],
                                    ListName = IosPhoneDataJsonHelper.StringValue(reminder, "list"),
                                    DisplayName = IosPhoneDataJsonHelper.StringValue(reminder, "title"),
                                    IsCompleted = reminder.TryGetProperty("isCompleted", out var c) && c.ValueKind == JsonValueKind.True,
                                    CompletedAtText = IosPhoneDataJsonHelper.DateValue(reminder, "completionDate"),
                                    ScheduledTimeText = IosPhoneDataJsonHelper.DateValue(reminder, "dueDate"),
                                    ModifiedTimeText = dateStr
                                };
                                list.Add(item);
                            }
                            return string.Join("\u001f", list.Select(item =>
                                $"{item.SourceRecord.RecordIdentity}\u001e{item.ListName}\u001e{item.DisplayName}\u001e{item.IsCompleted}\u001e{item.CompletedAtText}\u001e{item.ScheduledTimeText}\u001e{item.ModifiedTimeText}"));
                        });
                        oldStr = string.Join("\u001f", IosReminders.Select(old =>
                            $"{old.SourceRecord.RecordIdentity}\u001e{old.ListName}\u001e{old.DisplayName}\u001e{old.IsCompleted}\u001e{old.CompletedAtText}\u001e{old.ScheduledTimeText}\u001e{old.ModifiedTimeText}"));
                        if (newStr != oldStr)
                        {
                            await IosPhoneDataOperationGate.RunReplacementAsync(async () =>
                            {
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosReminders.Clear();
                                var reminders = result.Value.Root.GetProperty("reminders");
                                var list = await Task.Run(() =>
                                {
                                    var parsedList = new List<IosReminderCard>();
                                    foreach (var reminder in reminders.EnumerateArray())
                                    {
                                        var dateStr = (
                                            (IosPhoneDataJsonHelper.DateValue(reminder, "modifiedDate") is string s && !string.IsNullOrWhiteSpace(s) && s.Trim().ToLowerInvariant() is not "0001-01-01t00:00:00z" and not "nil" and not "null") ? s :
                                            (IosPhoneDataJsonHelper.DateValue(reminder, "createdDate") is string s2 && !string.IsNullOrWhiteSpace(s2) && s2.Trim().ToLowerInvariant() is not "0001-01-01t00:00:00z" and not "nil" and not "null" ? s2 :
                                            IosPhoneDataJsonHelper.DateValue(reminder, "completionDate")
                                        )) ?? "";
                                        var item = new IosReminderCard
                                        {
                                            SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(reminder, "id")],
                                            ListName = IosPhoneDataJsonHelper.StringValue(reminder, "list"),
                                            DisplayName = IosPhoneDataJsonHelper.StringValue(reminder, "title"),
                                            IsCompleted = reminder.TryGetProperty("isCompleted", out var c) && c.ValueKind == JsonValueKind.True,
                                            CompletedAtText = IosPhoneDataJsonHelper.DateValue(reminder, "completionDate"),
                                            ScheduledTimeText = IosPhoneDataJsonHelper.DateValue(reminder, "dueDate"),
                                            ModifiedTimeText = dateStr
                                        };
                                        parsedList.Add(item);
                                    }
                                    // Sorts newest first by the parsed modified time, falling back
                                    // to the parsed due time. Reminders with neither time
                                    // parseable get DateTime.MinValue and go to the end, and ties
                                    // are ordered by title.
                                    return parsedList.OrderByDescending(item => ParseIosDisplayTime(item.ModifiedTimeText) ?? ParseIosDisplayTime(item.ScheduledTimeText) ?? DateTime.MinValue).ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
                                });
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosReminders.Clear();
                                foreach (var item in list)
                                    IosReminders.Add(item);
                            });
                        }
                        RaiseIosRemindersChanged();
                        break;
                    case "com.apple.SafariBookmarks":
                        var bookmarks = result.Value.Root.GetProperty("bookmarks");
                        newStr = await Task.Run(() =>
                        {
                            var list = new List<IosBookmarkCard>();
                            foreach (var bookmark in bookmarks.EnumerateArray())
                            {
                                list.Add(new IosBookmarkCard
                                {
                                    SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(bookmark, "id")],
                                    DisplayName = IosPhoneDataJsonHelper.StringValue(bookmark, "title"),
                                    UrlString = IosPhoneDataJsonHelper.StringValue(bookmark, "url"),
                                    OwnerApplicationId = "Safari"
                                });
                            }
                            return string.Join("\u001f", list.Select(item =>
                                $"{item.SourceRecord.RecordIdentity}\u001e{item.DisplayName}\u001e{item.UrlString}\u001e{item.OwnerApplicationId}"));
                        });
                        oldStr = string.Join("\u001f", IosBookmarks.Select(old =>
                            $"{old.SourceRecord.RecordIdentity}\u001e{old.DisplayName}\u001e{old.UrlString}\u001e{old.OwnerApplicationId}"));
                        if (newStr != oldStr)
                        {
                            await IosPhoneDataOperationGate.RunReplacementAsync(async () =>
                            {
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosBookmarks.Clear();
                                var bookmarks = result.Value.Root.GetProperty("bookmarks");
                                var list = await Task.Run(() =>
                                {
                                    var parsedList = new List<IosBookmarkCard>();
                                    foreach (var bookmark in bookmarks.EnumerateArray())
                                    {
                                        parsedList.Add(new IosBookmarkCard
                                        {
                                        SourceRecord = result.Value.RecordById[IosPhoneDataJsonHelper.StringValue(bookmark, "id")],
                                        DisplayName = IosPhoneDataJsonHelper.StringValue(bookmark, "title"),
                                        UrlString = IosPhoneDataJsonHelper.StringValue(bookmark, "url"),
                                        OwnerApplicationId = "Safari"
                                        });
                                    }
                                    // Bookmarks are sorted by title, ignoring case under the
                                    // current culture.
                                    return parsedList.OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
                                });
                                if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true) return;
                                IosBookmarks.Clear();
                                foreach (var item in list)
                                    IosBookmarks.Add(item);
                            });
                        }
                        RaiseIosBookmarksChanged();
                        break;
                }
            }

            // After all domains are processed, the merged export view provides the file count and
            // the record total across envelopes. Example: 2 files whose envelopes hold 10 and 5
            // records give 2 and 15.
            var merged = IosPhoneDataExportService.LoadMerged();
            if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true)
                return;
            IosPhoneDataStatus = $"iPhone 原始 JSON 已加载：{merged.Sources.Count} 个文件，{merged.Envelopes.Sum(envelope => envelope.Records.Count)} 条可追溯原始记录";

            // When the deleted-only filter is on, the visible photo cards are rebuilt once more
            // after every domain has loaded.
            if (ShowOnlyDeletedIosPhotos)
            {
                RebuildIosPhotoCards();
            }
        }
        catch (Exception ex)
        {
            // The error is not shown when the refresh was stopped or the account is no longer an
            // iOS backup account.
            if (_isRefreshSuppressedAfterDeletion || SelectedAccount?.IsIosBackupAccount != true)
                return;
            IosPhoneDataStatus = $"iPhone 原始 JSON 加载失败：{ex.Message}";
        }

    }
    /// <summary>
    /// The phone-data navigation entry appears only for iOS backup accounts; with no selection, the
    /// comparison gives false.
    /// </summary>
    public bool ShowIosPhoneDataNav => SelectedAccount?.IsIosBackupAccount == true;

    private bool isIosPhoneDataVisible;

    /// <summary>
    /// Showing the phone data hides the deleted-friends clue view. Any change to this property
    /// re-evaluates ShowSessionWorkspace.
    /// </summary>
    public bool IsIosPhoneDataVisible
    {
        get => isIosPhoneDataVisible;
        private set
        {
            if (SetProperty(ref isIosPhoneDataVisible, value))
            {
                if (value)
                {
                    IsDeletedFriendsClueVisible = false;
                }
                OnPropertyChanged(nameof(ShowSessionWorkspace));
            }
        }
    }

    /// <summary>
    /// The session workspace shows only when the extended, phone-data and deleted-friends views are
    /// all hidden.
    /// </summary>
    public bool ShowSessionWorkspace => !IsExtendedContentVisible && !IsIosPhoneDataVisible && !IsDeletedFriendsClueVisible;
    private bool isIosPhoneDataLoading;

    public bool IsIosPhoneDataLoading
    {
        get => isIosPhoneDataLoading;
        private set => SetProperty(ref isIosPhoneDataLoading, value);
    }

    /// <summary>
    /// Contacts is the domain selected at start.
    /// </summary>
    private IosPhoneDataDomain selectedIosPhoneDataDomain = IosPhoneDataDomain.Contacts;

    /// <summary>
    /// Changing the domain raises the panel flags and the page title through
    /// RaiseIosPhoneDataPropertiesChanged.
    /// </summary>
    public IosPhoneDataDomain SelectedIosPhoneDataDomain
    {
        get => selectedIosPhoneDataDomain;
        private set
        {
            if (SetProperty(ref selectedIosPhoneDataDomain, value))
            {
                RaiseIosPhoneDataPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// At most one panel flag is true at a time, because each compares against the single selected
    /// domain and all of them require the phone-data view to be visible.
    /// </summary>
    public bool ShowIosContactsPanel => IsIosPhoneDataVisible && SelectedIosPhoneDataDomain == IosPhoneDataDomain.Contacts;
    public bool ShowIosSmsPanel => IsIosPhoneDataVisible && SelectedIosPhoneDataDomain == IosPhoneDataDomain.Sms;
    public bool ShowIosCallsPanel => IsIosPhoneDataVisible && SelectedIosPhoneDataDomain == IosPhoneDataDomain.Calls;
    public bool ShowIosPhotosPanel => IsIosPhoneDataVisible && SelectedIosPhoneDataDomain == IosPhoneDataDomain.Photos;
    public bool ShowIosNotesPanel => IsIosPhoneDataVisible && SelectedIosPhoneDataDomain == IosPhoneDataDomain.Notes;
    public bool ShowIosVoiceMemosPanel => IsIosPhoneDataVisible && SelectedIosPhoneDataDomain == IosPhoneDataDomain.VoiceMemos;
    public bool ShowIosCalendarPanel => IsIosPhoneDataVisible && SelectedIosPhoneDataDomain == IosPhoneDataDomain.Calendar;
    public bool ShowIosRemindersPanel => IsIosPhoneDataVisible && SelectedIosPhoneDataDomain == IosPhoneDataDomain.Reminders;
    public bool ShowIosBookmarksPanel => IsIosPhoneDataVisible && SelectedIosPhoneDataDomain == IosPhoneDataDomain.Bookmarks;

    /// <summary>
    /// Enum values not listed here fall back to the generic phone-data title.
    /// </summary>
    public string IosPhoneDataPageTitle => SelectedIosPhoneDataDomain switch
    {
        IosPhoneDataDomain.Contacts => "通讯录",
        IosPhoneDataDomain.Sms => "短信与 iMessage",
        IosPhoneDataDomain.Calls => "电话记录",
        IosPhoneDataDomain.Photos => "照片",
        IosPhoneDataDomain.Notes => "备忘录",
        IosPhoneDataDomain.VoiceMemos => "录音",
        IosPhoneDataDomain.Calendar => "日历",
        IosPhoneDataDomain.Reminders => "提醒事项",
        IosPhoneDataDomain.Bookmarks => "Safari 书签",
        _ => "手机数据"
    };

    /// <summary>
    /// Backing field of IosPhoneDataStatus. It starts with the loading text, which RefreshAsync
    /// overwrites on its first domain.
    /// </summary>
    private string iosBackupLabel = "正在读取 iPhone 原始 JSON…";

    public string IosPhoneDataStatus
    {
        get => iosBackupLabel;
        private set => SetProperty(ref iosBackupLabel, value);
    }

    private bool iosPhoneDataCountsAvailable;

    public bool IosPhoneDataCountsAvailable
    {
        get => iosPhoneDataCountsAvailable;
        private set => SetProperty(ref iosPhoneDataCountsAvailable, value);
    }

    private long iosContactsCount;

    public long IosContactsCount
    {
        get => iosContactsCount;
        private set => SetProperty(ref iosContactsCount, value);
    }

    private long iosSmsCount;
    public long IosSmsCount
    {
        get => iosSmsCount;
        private set => SetProperty(ref iosSmsCount, value);
    }

    private long iosCallsCount;
    public long IosCallsCount
    {
        get => iosCallsCount;
        private set => SetProperty(ref iosCallsCount, value);
    }

    private long iosPhotosCount;
    public long IosPhotosCount
    {
        get => iosPhotosCount;
        private set => SetProperty(ref iosPhotosCount, value);
    }

    private long iosDeletedPhotosCount;
    public long IosDeletedPhotosCount
    {
        get => iosDeletedPhotosCount;
        // CanExportIosDeletedPhotos depends on this count, so a change here raises that property
        // as well.
        private set
        {
            if (SetProperty(ref iosDeletedPhotosCount, value))
            {
                OnPropertyChanged(nameof(CanExportIosDeletedPhotos));
            }
        }
    }

    private long iosNotesCount;
    public long IosNotesCount
    {
        get => iosNotesCount;
        private set => SetProperty(ref iosNotesCount, value);
    }

    private long iosVoiceMemosCount;
    public long IosVoiceMemosCount
    {
        get => iosVoiceMemosCount;
        private set => SetProperty(ref iosVoiceMemosCount, value);
    }

    private long iosCalendarCount;
    public long IosCalendarCount
    {
        get => iosCalendarCount;
        private set => SetProperty(ref iosCalendarCount, value);
    }

    private long iosRemindersCount;
    public long IosRemindersCount
    {
        get => iosRemindersCount;
        private set => SetProperty(ref iosRemindersCount, value);
    }

    private long iosBookmarksCount;
    public long IosBookmarksCount
    {
        get => iosBookmarksCount;
        private set => SetProperty(ref iosBookmarksCount, value);
    }

    private bool showIosBackupRootGuidance;
    public bool ShowIosBackupRootGuidance
    {
        get => showIosBackupRootGuidance;
        private set => SetProperty(ref showIosBackupRootGuidance, value);
    }

    public string IosBackupRootGuidanceText => "当前是苹果 iphone 手机数据面板，请加载目标微信目录，例如：\n" +
        @"C:\Users\用户名\Backup\示例设备(0000000000000000…\0000000000000000000000000000000000000000";
    private bool showOnlyDeletedIosPhotos;
    /// <summary>
    /// Each toggle rebuilds the visible photo cards from the pool.
    /// </summary>
    public bool ShowOnlyDeletedIosPhotos
    {
        get => showOnlyDeletedIosPhotos;
        set
        {
            if (SetProperty(ref showOnlyDeletedIosPhotos, value))
            {
                RebuildIosPhotoCards();
            }
        }
    }

    /// <summary>
    /// Export requires at least one deleted photo, no root guidance on screen, no export already
    /// running, and an iOS backup account. Only the deleted-count setter raises this property in
    /// this code.
    /// </summary>
    public bool CanExportIosDeletedPhotos
    {
        get
        {
            return IosDeletedPhotosCount > 0 && !ShowIosBackupRootGuidance && !isIosPhotoExportRunning && (SelectedAccount?.IsIosBackupAccount == true);
        }
    }

    /// <summary>
    /// Backing field of IosSmsConversationStatus. It starts with a prompt to pick a conversation.
    /// </summary>
    private string iosStatus = "请选择会话以查看记录。";

    public string IosSmsConversationStatus
    {
        get => iosStatus;
        private set => SetProperty(ref iosStatus, value);
    }

    /// <summary>
    /// The collections are private fields exposed as get-only properties, so bindings always see
    /// the same instances. Refreshes clear and refill them rather than assigning new collections.
    /// </summary>
    private readonly ObservableCollection<IosContactCard> contactCards = new();
    private readonly ObservableCollection<IosCallCard> callCards = new();
    private readonly ObservableCollection<IosSmsConversationCard> smsConversationCards = new();
    /// <summary>
    /// Bubbles for the selected SMS conversation; RefreshAsync does not fill them.
    /// </summary>
    private readonly ObservableCollection<IosSmsBubble> smsBubbles = new();
    /// <summary>
    /// IosPhotoCards holds only the visible page, while photoCards holds the full pool that paging
    /// draws from.
    /// </summary>
    private readonly ObservableCollection<IosPhotoCard> photoCardItems = new();

    public ObservableCollection<IosContactCard> IosContacts => contactCards;
    public ObservableCollection<IosCallCard> IosCalls => callCards;
    public ObservableCollection<IosSmsConversationCard> IosSmsConversations => smsConversationCards;
    public ObservableCollection<IosSmsBubble> IosSmsMessages => smsBubbles;
    public ObservableCollection<IosPhotoCard> IosPhotoCards => photoCardItems;
    /// <summary>
    /// The pool count is the total number of photo cards available to page in.
    /// </summary>
    public int IosPhotoCardPoolCount => photoCards.Count;
    /// <summary>
    /// Pool count minus cards already paged in. Example: 250 in the pool with 100 loaded leaves
    /// 150, and the button reads 加载更多 150 张; the N0 format groups thousands.
    /// </summary>
    public int IosPhotosRemainingCount => photoCards.Count - _iosPhotosLoadedCount;
    /// <summary>
    /// The load-more button disappears once every pooled card has been paged in.
    /// </summary>
    public bool ShowLoadMoreIosPhotos => IosPhotosRemainingCount > 0;
    public string LoadMoreIosPhotosButtonText => $"加载更多 {IosPhotosRemainingCount:N0} 张";
    public ICommand LoadMoreIosPhotosCommand { get; private set; } = null!;

    /// <summary>
    /// Raises every paging-derived property and the load-more command's CanExecute. It must follow
    /// any change to the pool or to the loaded count, as in the photo replacement. The cast leaves
    /// the command alone if it is not a RelayCommand.
    /// </summary>
    private void RaiseIosPhotoCommandsChanged()
    {
        OnPropertyChanged(nameof(IosPhotoCardPoolCount));
        OnPropertyChanged(nameof(IosPhotosRemainingCount));
        OnPropertyChanged(nameof(ShowLoadMoreIosPhotos));
        OnPropertyChanged(nameof(LoadMoreIosPhotosButtonText));
        (LoadMoreIosPhotosCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Private collections for the remaining panels, exposed the same way as the ones above.
    /// </summary>
    private readonly ObservableCollection<IosNoteCard> noteCards = new();
    private readonly ObservableCollection<IosVoiceMemoCard> voiceMemoCards = new();
    private readonly ObservableCollection<IosCalendarEventCard> calendarEventCards = new();
    private readonly ObservableCollection<IosReminderCard> reminderCards = new();
    private readonly ObservableCollection<IosBookmarkCard> bookmarkCards = new();

    public ObservableCollection<IosNoteCard> IosNotes => noteCards;
    public ObservableCollection<IosVoiceMemoCard> IosVoiceMemos => voiceMemoCards;
    public ObservableCollection<IosCalendarEventCard> IosCalendarEvents => calendarEventCards;
    public ObservableCollection<IosReminderCard> IosReminders => reminderCards;
    public ObservableCollection<IosBookmarkCard> IosBookmarks => bookmarkCards;

    private IosContactCard? selectedIosContact;

    /// <summary>
    /// The selection properties are plain two-way properties with no side effects, except for the
    /// SMS conversation below.
    /// </summary>
    public IosContactCard? SelectedIosContact
    {
        get => selectedIosContact;
        set => SetProperty(ref selectedIosContact, value);
    }

    private IosCallCard? selectedIosCall;
    public IosCallCard? SelectedIosCall
    {
        get => selectedIosCall;
        set => SetProperty(ref selectedIosCall, value);
    }

    private IosSmsConversationCard? selectedIosSmsConversation;
    public IosSmsConversationCard? SelectedIosSmsConversation
    {
        get => selectedIosSmsConversation;
        set
        {
            // A new conversation starts loading its messages. Setting the same value again loads
            // nothing, because SetProperty reports no change.
            if (SetProperty(ref selectedIosSmsConversation, value))
            {
                LoadSmsConversationMessagesAsync(value);
            }
        }
    }

    private IosPhotoCard? selectedIosPhotoCard;
    public IosPhotoCard? SelectedIosPhotoCard
    {
        get => selectedIosPhotoCard;
        set => SetProperty(ref selectedIosPhotoCard, value);
    }

    private IosNoteCard? selectedIosNote;
    public IosNoteCard? SelectedIosNote
    {
        get => selectedIosNote;
        set => SetProperty(ref selectedIosNote, value);
    }

    private IosVoiceMemoCard? selectedIosVoiceMemo;
    public IosVoiceMemoCard? SelectedIosVoiceMemo
    {
        get => selectedIosVoiceMemo;
        set => SetProperty(ref selectedIosVoiceMemo, value);
    }

    private IosCalendarEventCard? selectedIosCalendarEvent;
    public IosCalendarEventCard? SelectedIosCalendarEvent
    {
        get => selectedIosCalendarEvent;
        set => SetProperty(ref selectedIosCalendarEvent, value);
    }

    private IosReminderCard? selectedIosReminder;
    public IosReminderCard? SelectedIosReminder
    {
        get => selectedIosReminder;
        set => SetProperty(ref selectedIosReminder, value);
    }

    private IosBookmarkCard? selectedIosBookmark;
    public IosBookmarkCard? SelectedIosBookmark
    {
        get => selectedIosBookmark;
        set => SetProperty(ref selectedIosBookmark, value);
    }

    /// <summary>
    /// Navigation commands with private setters, so only this class assigns them.
    /// </summary>
    public ICommand ShowIosContactsCommand { get; private set; } = null!;
    public ICommand ShowIosSmsCommand { get; private set; } = null!;
}
