/*
 * Runs account-level background tasks for the main view model: linking QQ NT media into an Android
 * acquisition account's offline store, refreshing cached-message and recovered-evidence counts,
 * loading iOS phone-data counts, opening the account merge review dialog, and choosing which
 * account to select. The long-running operations set IsImporting on entry and clear it in finally
 * blocks. The count refreshes guard against stale results before writing any property. They either
 * compare a captured generation and store against accountGeneration and offlineDataStore, or ask
 * an isCurrent callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MediaResolving;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Desktop.Views;
using WeChatDecrypt.Recovery.Core.Models;
using LocalizedStrings = LocalizedText.LocalizedStrings;

namespace WeChatDecrypt.Desktop.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        private async Task ImportAndroidAcquisitionToLogicalAccountAsync(WeChatAccountInfo accountInfo)
        {
            // IsImporting is raised before any work and cleared in the finally block, so it drops
            // back even after an early return or a caught exception.
            IsImporting = true;
            StatusMessage = LocalizedStrings.bCi();
            AppendDiagnostic(LocalizedStrings.bCJ());

            try
            {
                var ntDataDirectory = QqMediaIndex.ResolveNtDataDirectory(accountInfo.DbDirectory);
                // Without a resolved NT data directory there is nothing to link, so the method
                // reports the DbDirectory and returns; the finally block still clears IsImporting.
                if (ntDataDirectory == null)
                {
                    StatusMessage = LocalizedStrings.bCj();
                    AppendDiagnostic(LocalizedStrings.bCK() + accountInfo.DbDirectory + LocalizedStrings.bCk());
                    return;
                }

                // Searches every matching subfolder under the temp directory for the named
                // database file and keeps the one written most recently. When none exists,
                // msgDbPath is null and is passed on as null. If the temp subfolder itself is
                // missing, GetDirectories throws and the catch block reports it.
                var msgDbPath = Directory.GetDirectories(
                        Path.Combine(Path.GetTempPath(), LocalizedStrings.UJ()),
                        LocalizedStrings.bCL(),
                        SearchOption.AllDirectories)
                    .Select(path => Path.Combine(path, LocalizedStrings.V1xmepkiAEbNl9IjnhF()))
                    .Where(File.Exists)
                    .OrderByDescending(File.GetLastWriteTime)
                    .FirstOrDefault();
                // The destination store is the account's own database file, located through its
                // DataIsolationKey.
                var file = CacheKeyBuilder.AccountDatabasePath(accountInfo.DataIsolationKey);
                var destination = new OfflineDataStore(file);

                var link = await new QqMediaIndex().LinkStoreAsync(destination, ntDataDirectory, msgDbPath);

                // The extra suffix is added only when images were skipped for lacking an MD5, e.g.
                // SkippedNoMd5 = 3 appends it, while 0 appends an empty string.
                StatusMessage = LocalizedStrings.bCl() + link.ImagesLinked + LocalizedStrings.bCM() + link.NotFound + LocalizedStrings.bCm() + link.SkippedNoMd5 + (link.SkippedNoMd5 > 0
                    ? LocalizedStrings.bCN()
                    : string.Empty);
                AppendDiagnostic($"{LocalizedStrings.bCn()}{ntDataDirectory}{LocalizedStrings.bCO()}{msgDbPath ?? LocalizedStrings.adU()}{LocalizedStrings.eY()}{LocalizedStrings.bCo()}{link.ImagesLinked}{LocalizedStrings.bCP()}{link.NotFound}{LocalizedStrings.eY()}{LocalizedStrings.Bqe()}{link.SkippedNoMd5}{LocalizedStrings.Es()}");
                // Reloads data so the newly linked media show up; this runs only when linking
                // succeeded.
                await RefreshDataAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = LocalizedStrings.bCp() + ex.Message;
                // The diagnostic keeps the stack trace, while the status line shows only the
                // message.
                AppendDiagnostic(LocalizedStrings.bCQ() + ex.Message + LocalizedStrings.Es() + ex.StackTrace + LocalizedStrings.Es());
            }
            finally
            {
                IsImporting = false;
            }
        }

        private async Task RefreshCacheCountsAsync(IOfflineDataStore store, int generation)
        {
            try
            {
                // Logical views skip the count refresh entirely.
                if (IsLogicalView)
                {
                    return;
                }

                // Both queries run on the thread pool one after the other, and no result is
                // applied until both finish.
                var totalCount = await Task.Run(() => store.GetTotalCachedMessageCountAsync());
                var countsByType = await Task.Run(() => store.GetCachedMessageCountsByTypeAsync());
                // The selection may have changed during the awaits. If the generation moved on or
                // the store was replaced, the counts belong to an old account and are dropped.
                if (generation != accountGeneration || !ReferenceEquals(store, offlineDataStore))
                {
                    return;
                }

                cachedMessageCountsByType = countsByType;
                TotalCachedMessageCount = totalCount;
                UpdateCachedCountSummary();
                // Raises change notifications so bound views re-read the updated counts.
                OnPropertyChanged(LocalizedStrings.aZm());
                OnPropertyChanged(LocalizedStrings.aZN());
                OnPropertyChanged(LocalizedStrings.aZn());
                OnPropertyChanged(LocalizedStrings.aZO());
                OnPropertyChanged(LocalizedStrings.aZo());

                // Recovered-evidence counts come only from the concrete OfflineDataStore; other
                // IOfflineDataStore implementations leave RecoveredEvidenceTotalCount unchanged.
                if (store is OfflineDataStore offlineStore)
                {
                    var isAndroidAcquisition = SelectedAccount?.IsAndroidAcquisitionAccount ?? false;
                    // No selected account counts as not being an Android acquisition.
                    var recoveredCount = await Task.Run(() => offlineStore.GetRecoveredEvidenceTotalCountAsync(isAndroidAcquisition));
                    // Checked again because another await has passed since the first check.
                    if (generation == accountGeneration && ReferenceEquals(offlineStore, offlineDataStore))
                    {
                        RecoveredEvidenceTotalCount = recoveredCount;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures only reach the diagnostics; nothing is rethrown to the caller.
                AppendDiagnostic(LocalizedStrings.bCq() + ex.Message + LocalizedStrings.Es());
            }
        }

        private async Task<bool> RunStoreCheckAsync(OfflineDataStore store, CancellationToken cancellationToken, Func<bool> isCurrent)
        {
            // The four queries run in sequence and share the token; cancellation and exceptions
            // propagate to the caller, since nothing here catches them.
            var (contacts, calls) = await store.GetIosContactsCallsCountsAsync(cancellationToken);
            var sms = await store.GetIosSmsCountAsync(cancellationToken);
            var (photos, deletedPhotos, _) = await store.GetIosPhotoCountsAsync(cancellationToken);
            var (notes, voiceMemos, calendar, reminders, bookmarks) = await store.GetIosExtendedDataCountsAsync(cancellationToken);
            // isCurrent is consulted once, after all queries. Results for a selection that changed
            // meanwhile are discarded and false is returned; otherwise all counts are written
            // together with the availability flag.
            if (!isCurrent())
            {
                return false;
            }

            IosContactsCount = contacts;
            IosCallsCount = calls;
            IosSmsCount = sms;
            IosPhotosCount = photos;
            IosDeletedPhotosCount = deletedPhotos;
            IosNotesCount = notes;
            IosVoiceMemosCount = voiceMemos;
            IosCalendarCount = calendar;
            IosRemindersCount = reminders;
            IosBookmarksCount = bookmarks;
            IosPhoneDataCountsAvailable = true;
            return true;
        }

        private async Task OpenAccountMergeReviewAsync()
        {
            // isMergeReviewOpen keeps a second review dialog from opening while one is already
            // shown.
            if (!CanSwitchAccount || isMergeReviewOpen)
            {
                return;
            }

            isMergeReviewOpen = true;
            IsImporting = true;
            try
            {
                try
                {
                    var inventory = AccountMergeSourceInventory.Create(
                        Accounts.ToArray(),
                        AndroidWechatBackupAccountRegistry.Load(AndroidWechatBackupAccountRegistry.DefaultRegistryFilePath),
                        IosBackupAccountRegistry.Load(IosBackupAccountRegistry.DefaultRegistryFilePath),
                        account => account.AccountId);
                    var workflow = new AccountMergeWorkflow(
                        LogicalAccountRegistry.DefaultRegistryFilePath,
                        Path.Combine(CacheKeyBuilder.DataDirectory(), LocalizedStrings.DA()),
                        null);
                    // The review view model is disposed when the inner try block exits, which is
                    // after ShowDialog returns.
                    using var reviewViewModel = new AccountMergeReviewViewModel(inventory, workflow);
                    var reviewWindow = new AccountMergeReviewWindow(reviewViewModel);
                    // The owner is the currently active window, or null when no window is active
                    // or no Application exists.
                    reviewWindow.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
                    reviewWindow.ShowDialog();
                    StatusMessage = LocalizedStrings.bCR();
                }
                catch (Exception ex)
                {
                    StatusMessage = LocalizedStrings.bCr();
                    // Only the exception's type name is logged, not its message.
                    AppendDiagnostic(LocalizedStrings.bCS() + ex.GetType().Name + LocalizedStrings.Es());
                }
            }
            finally
            {
                isMergeReviewOpen = false;
                IsImporting = false;
            }

            // Accounts are reloaded after the flags are cleared, whether the review succeeded or
            // failed.
            await ReloadAccountsAsync();
        }

        private static async Task<bool> TrySelectResolvedAccountAsync(
            IReadOnlyList<WeChatAccountInfo> accounts,
            WeChatAccountInfo selected,
            WeChatAccountInfo candidate,
            bool forceSelect,
            Func<WeChatAccountInfo, Task<bool>> selector,
            Action onSelected)
        {
            // A null target means there is nothing to select, so the method returns false without
            // calling selector or onSelected.
            var target = ResolveTargetAccount(accounts, selected, candidate);
            if (target == null)
            {
                return false;
            }

            // The selector is skipped only when the target is the candidate itself and forceSelect
            // is true. For example, target == candidate with forceSelect false still runs the
            // selector, and a false result returns before onSelected.
            if (!ReferenceEquals(target, candidate) || !forceSelect)
            {
                if (!await selector(target))
                {
                    return false;
                }
            }

            onSelected();
            return true;
        }
    }
}
