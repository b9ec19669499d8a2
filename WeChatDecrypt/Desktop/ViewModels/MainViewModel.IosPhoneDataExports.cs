/*
 * Runs the iOS backup exports: text messages to a CSV file, one category through a caller-supplied
 * query, and photos copied into a picked folder. Each export first captures the selected account,
 * the offline data store and the account version, then asks for a destination. It re-checks that
 * snapshot after each dialog and await, so work for an account the user has left sets no status.
 * Exports run inside a lease from BeginDeliveryForModule; a null lease ends the export.
 * RunDeliveryAsync gets the same snapshot check as a predicate, and exceptions inside the export
 * body are caught and shown in IosPhoneDataStatus.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.IosBackup;
using UiStrings = Localization.UiStrings;

namespace WeChatDecrypt.Desktop.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>iOS 手机短信导出。</summary>
        private async Task IosPhoneDataExportSmsAsync()
        {
            var account = this.SelectedAccount;
            if (account == null || this.offlineDataStore is not OfflineDataStore dataStore) return;

            // Snapshot of the account version, compared later through IsSameLoadGeneration to
            // notice an account switch during any dialog or await.
            var generation = this.accountVersion;

            var csvPath = PromptSaveFilePath(UiStrings.IosPhoneDataSmsFileName, UiStrings.IosPhoneDataSmsCsvFilter);
            if (csvPath == null) return;
            // Checked again because the save dialog blocks, and the account may have changed while
            // it was open.
            if (!IsSameLoadGeneration(account, dataStore, generation)) return;

            // The lease is disposed asynchronously on every exit after this line, including the
            // early returns below.
            await using var lease = await BeginDeliveryForModule(UiStrings.IosPhoneDataDialogTitle, UiStrings.IosPhoneDataDialogMessage);
            // A null lease ends the export without touching the status.
            if (lease == null || !IsSameLoadGeneration(account, dataStore, generation)) return;
            try
            {
                var conversations = await dataStore.GetIosSmsConversationsAsync();
                if (!IsSameLoadGeneration(account, dataStore, generation)) return;
                // Only the conversation list is passed in; the exporter fetches message pages
                // itself through GetIosSmsPageAsync, and its returned count goes into the status
                // text.
                var count = await IosPhoneDataCsvExport.ExportSmsAsync(
                    csvPath, conversations, dataStore.GetIosSmsPageAsync);
                // The file is already written here; this check only decides whether the status is
                // updated, while delivery below runs either way with its own check.
                if (IsSameLoadGeneration(account, dataStore, generation))
                {
                    IosPhoneDataStatus = UiStrings.IosPhoneDataExportedCountPrefix
                                         + count.ToString(UiStrings.CountFormat())
                                         + UiStrings.IosPhoneDataSmsExportedTo
                                         + csvPath;
                    StatusMessage = AppendLicenseWatermark(UiStrings.IosPhoneDataSmsDone);
                }

                await RunDeliveryAsync(lease, () => IsSameLoadGeneration(account, dataStore, generation));
            }
            catch (Exception ex)
            {
                // Failures from the query, the CSV export or delivery all end up here.
                if (IsSameLoadGeneration(account, dataStore, generation))
                    IosPhoneDataStatus = UiStrings.IosPhoneDataSmsFailed + ex.Message;
            }
        }

        /// <summary>iOS 手机数据按类别导出到文件。</summary>
        private async Task IosPhoneDataExportCsvAsync(
            string prefix,
            string fileFilter,
            Func<OfflineDataStore, string, Task<long>> queryFunc,
            string countLabel,
            string statusText)
        {
            var account = this.SelectedAccount;
            if (account == null || this.offlineDataStore is not OfflineDataStore dataStore) return;

            var generation = this.accountVersion;

            // The default file name joins the shared export prefix with the category prefix, so
            // each category suggests its own name.
            var outputPath = PromptSaveFilePath(UiStrings.IosPhoneDataExportFileNamePrefix + prefix, fileFilter);
            if (outputPath == null) return;
            if (!IsSameLoadGeneration(account, dataStore, generation)) return;

            await using var lease = await BeginDeliveryForModule(UiStrings.IosPhoneDataDialogTitle, UiStrings.IosPhoneDataDialogMessage);
            if (lease == null || !IsSameLoadGeneration(account, dataStore, generation)) return;
            try
            {
                // queryFunc both writes outputPath and returns the item count, so the caller
                // chooses the category and supplies the matching countLabel and statusText.
                var count = await queryFunc(dataStore, outputPath);
                if (IsSameLoadGeneration(account, dataStore, generation))
                {
                    IosPhoneDataStatus = UiStrings.IosPhoneDataExportedCountPrefix
                                         + count.ToString(UiStrings.CountFormat())
                                         + UiStrings.ItemSeparator
                                         + countLabel
                                         + UiStrings.IosPhoneDataExportedTo
                                         + outputPath;
                    StatusMessage = AppendLicenseWatermark(statusText);
                }

                await RunDeliveryAsync(lease, () => IsSameLoadGeneration(account, dataStore, generation));
            }
            catch (Exception ex)
            {
                // prefix puts the category name in the failure text, so the user can tell which
                // export failed.
                if (IsSameLoadGeneration(account, dataStore, generation))
                    IosPhoneDataStatus = prefix + UiStrings.IosPhoneDataExportFailed + ex.Message;
            }
        }

        /// <summary>iOS 照片导出</summary>
        private async Task IosPhoneDataExportPhotosAsync()
        {
            var account = this.SelectedAccount;
            // Unlike the other two exports, only accounts flagged as iOS backups get past this
            // check.
            if (account == null || !account.IsIosBackupAccount || this.offlineDataStore is not OfflineDataStore dataStore) return;

            var generation = this.accountVersion;

            // The backup root is resolved from the account's isolation key and parent directory;
            // null shows guidance and ends before any picker opens.
            var backupRoot = ResolveBackupRoot(account.DataIsolationKey, GetAccountParentDirectory(account));
            if (backupRoot == null)
            {
                ShowIosBackupRootGuidance = true;
                IosPhoneDataStatus = UiStrings.IosBackupRootMissing;
                return;
            }

            // Encryption is probed before the folder picker, so an encrypted backup ends the
            // export with only a status message.
            if (IosBackupEncryption.Probe(backupRoot).IsEncrypted)
            {
                IosPhoneDataStatus = UiStrings.IosBackupEncrypted;
                return;
            }

            var folderPicker = new OpenFolderDialog { Title = UiStrings.IosPhoneDataPickFolder };
            if (folderPicker.ShowDialog() != true) return;
            if (!IsSameLoadGeneration(account, dataStore, generation)) return;

            await using var lease = await BeginDeliveryForModule(UiStrings.IosPhoneDataDialogTitle, UiStrings.IosPhoneDataDialogMessage);
            if (lease == null || !IsSameLoadGeneration(account, dataStore, generation)) return;
            // The loading flag is set only once the lease is held; the finally block clears it
            // only if the account version is unchanged, so another account's loading state is left
            // alone.
            IsIosPhoneDataLoading = true;
            IosPhoneDataStatus = UiStrings.IosPhoneDataLoading;
            try
            {
                var photos = await dataStore.GetIosPhotosAsync(true);
                var destinationRoot = folderPicker.FolderName;
                // Task.Run moves copying and hashing off the UI thread and unwraps the returned
                // task, so result is the completed export result.
                var photoExport = new PhotoExportContext
                {
                    Photos2 = photos,
                    OutputDirectory = destinationRoot,
                    ScanContext = new IosExportScope { Path = backupRoot, Owner = this, Account = account, DataStore = dataStore, Mode = generation }
                };
                var result = await Task.Run(photoExport.ExportPhotos);
                // A failed export returns here without delivery, though the finally block still
                // clears the loading flag.
                if (!result.ExportSucceeded)
                {
                    if (IsSameLoadGeneration(account, dataStore, generation))
                        IosPhoneDataStatus = UiStrings.IosPhoneDataPhotoExportFailed
                                             + (result.ErrorReason ?? UiStrings.IosPhoneDataMediaExportFallbackError);
                    return;
                }

                if (IsSameLoadGeneration(account, dataStore, generation))
                {
                    IosPhoneDataStatus =
                        UiStrings.IosPhoneDataPhotoExportSummary(
                            result.CopiedCount,
                            result.SkippedExistingCount,
                            result.SkippedMissingCount,
                            result.HashMismatchCount,
                            result.ManifestPath);
                    // The diagnostic log gets a summary line with the input and failure counts,
                    // which the status summary leaves out, then one entry per failure.
                    DiagnosticLog +=
                        UiStrings.IosPhoneDataPhotoExportLogSummary(
                            result.InputCount,
                            result.CopiedCount,
                            result.SkippedExistingCount,
                            result.SkippedMissingCount,
                            result.Failures.Count,
                            result.HashMismatchCount);
                    foreach (var failure in result.Failures)
                        DiagnosticLog += UiStrings.LogPlainItem(failure);
                    StatusMessage = AppendLicenseWatermark(UiStrings.IosPhotoExportDone);
                }

                // Delivery runs only when HasDeliveredResult is true.
                if (result.HasDeliveredResult)
                {
                    await RunDeliveryAsync(lease, () => IsSameLoadGeneration(account, dataStore, generation));
                }
            }
            catch (Exception ex)
            {
                // Here only the account version is compared, not the full IsSameLoadGeneration
                // check.
                if (generation == this.accountVersion)
                    IosPhoneDataStatus = UiStrings.IosPhoneDataPhotoExportError + ex.Message;
            }
            finally
            {
                if (generation == this.accountVersion)
                    IsIosPhoneDataLoading = false;
            }
        }
    }
}
