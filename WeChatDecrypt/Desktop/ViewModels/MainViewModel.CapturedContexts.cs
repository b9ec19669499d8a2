using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using MediaResolving;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using DesktopSessionRecord = WeChatDecrypt.Desktop.Models.SessionInfo;
using IosBackupDecryptor = WeChatDecrypt.Recovery.Core.IosBackup.IosBackupDecryptor;
using IosReminderItem = WeChatDecrypt.Recovery.Core.PersonalData.IosReminderItem;
using AndroidWechatBackupRecoveryService = WeChatDecrypt.Desktop.Services.AndroidWechatBackupRecoveryService;
using AndroidWechatBackupAccountRegistry = WeChatDecrypt.Desktop.Services.AndroidWechatBackupAccountRegistry;
using AndroidWechatBackupPrepareResult = WeChatDecrypt.Desktop.Services.AndroidWechatBackupPrepareResult;
using AndroidWechatBackupProgress = WeChatDecrypt.Desktop.Services.AndroidWechatBackupProgress;
using AndroidAcquisitionAccountRegistry = WeChatDecrypt.Desktop.Services.AndroidAcquisitionAccountRegistry;
using IosBackupAccountRegistry = WeChatDecrypt.Desktop.Services.IosBackupAccountRegistry;
using IosBackupRootLocator = WeChatDecrypt.Desktop.Services.IosBackupRootLocator;
using IosEncryptedBackupPhoneDataService = WeChatDecrypt.Desktop.Services.IosEncryptedBackupPhoneDataService;
using IosEncryptedBackupSmsService = WeChatDecrypt.Desktop.Services.IosEncryptedBackupSmsService;
using OfflineDataStore = WeChatDecrypt.Desktop.Services.OfflineDataStore;
using SnsLocalMediaItem = WeChatDecrypt.Desktop.Services.SnsLocalMediaItem;
using SnsLocalMediaPresentation = WeChatDecrypt.Desktop.Services.SnsLocalMediaPresentation;
using ExtendedContentDisplayFormatter = WeChatDecrypt.Desktop.Services.ExtendedContentDisplayFormatter;
using ExtendedContentPaymentService = WeChatDecrypt.Desktop.Services.ExtendedContentPaymentService;
using LocalizedStrings = LocalizedText.LocalizedStrings;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        private sealed partial class BackupPrepareCapture
        {
            internal Task<AndroidWechatBackupPrepareResult> PrepareBackupAsync() {
                return AndroidBackupPreparer.PrepareAsync(BackupPath, this.AccountId, this.DeviceKey, CacheKeyBuilder.DataDirectory(), AndroidWechatBackupAccountRegistry.DefaultRegistryFilePath, PrepareProgress, null, PrepareCancellation);
            }
        }
        private sealed class AccountSelectionContext
        {
            public MainViewModel OwnerViewModel;
            public WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo SelectedAccountInfo;
            public AccountSelectionContext()
            {
            }
            /// <summary>
            /// Reuses the instance already in Accounts whose DataIsolationKey matches, so the same
            /// account is never added twice and later ReferenceEquals checks against
            /// SelectedAccount see one object.
            /// </summary>
            internal void ApplySelectedAccount()
            {
                WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo account = OwnerViewModel.Accounts.FirstOrDefault(MatchesDataIsolationKey) ?? SelectedAccountInfo;
                if (!OwnerViewModel.Accounts.Contains(account))
                {
                    OwnerViewModel.Accounts.Add(account);
                    OwnerViewModel.AddVisibleAccount(account);
                }

                // Checked separately because an account already in Accounts skips the branch above
                // but may still be missing from VisibleAccounts.
                if (!OwnerViewModel.VisibleAccounts.Contains(account))
                {
                    OwnerViewModel.VisibleAccounts.Add(account);
                }

                // Writes the backing field directly, so no notification fires. The three property
                // changes below must be raised by hand.
                OwnerViewModel.preferredAccount = account;
                OwnerViewModel.OnPropertyChanged(nameof(OwnerViewModel.SelectedAccount));
                OwnerViewModel.OnPropertyChanged(nameof(OwnerViewModel.AccountCountLabel));
                OwnerViewModel.OnPropertyChanged(nameof(OwnerViewModel.AccountSelectorTitle));
                OwnerViewModel.UpdateAccountListState();
            }
            /// <summary>
            /// Ordinal, case-sensitive comparison. Two accounts whose keys are both null also
            /// match, because string.Equals(null, null) is true.
            /// </summary>
            internal bool MatchesDataIsolationKey(WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo account) =>
                string.Equals(account.DataIsolationKey, SelectedAccountInfo.DataIsolationKey, StringComparison.Ordinal);
        }
        private sealed class RecoveryPrepareContext
        {
            public string RecoveryBackupPath;
            public string RecoveryAccountId;
            public System.Threading.CancellationToken RecoveryCancellation;
            public RecoveryPrepareContext()
            {
            }
            internal Task<AndroidWechatBackupPrepareResult> PrepareRecoveryAsync() {
                // No progress reporter is passed; only the captured token can stop preparation.
                return AndroidBackupPreparer.PrepareAsync(RecoveryBackupPath, this.RecoveryAccountId, string.Empty, CacheKeyBuilder.DataDirectory(), AndroidWechatBackupAccountRegistry.DefaultRegistryFilePath, null, null, RecoveryCancellation);
            }
        }
        private sealed class MediaActionContext
        {
            public MainViewModel MediaOwnerViewModel;
            public bool MediaFlagA;
            public bool MediaUseSave;
            public MediaActionContext()
            {
            }
            /// <summary>
            /// Returns null unless the parameter is a SnsLocalMediaItem and that exact instance is
            /// in the current selection. An item left over from an earlier selection resolves to
            /// nothing.
            /// </summary>
            internal MessageInfo ResolveMediaMessage(object parameter) {
                MediaItemMatcher matcher = new MediaItemMatcher();
                matcher.TargetMediaItem = parameter as SnsLocalMediaItem;
                if (matcher.TargetMediaItem is null || !MediaOwnerViewModel.SelectedSnsLocalMedia.Any(matcher.IsTargetMediaItem)) {
                    return null;
                }

                return SnsLocalMediaPresentation.CreateAction(
                    matcher.TargetMediaItem,
                    MediaOwnerViewModel.SelectedExtendedContentRecord,
                    MediaOwnerViewModel.SelectedAccount?.DataIsolationKey,
                    MediaFlagA);
            }

            /// <summary>
            /// The action is resolved again at execution time rather than reused from CanExecute.
            /// When the command cannot run, the call does nothing and still completes
            /// synchronously.
            /// </summary>
            internal Task ExecuteMediaAction(object parameter) {
                MessageInfo action = ResolveMediaMessage(parameter);
                // MediaUseSave picks the save command; otherwise the open command is used.
                ICommand command = MediaUseSave ? MediaOwnerViewModel.SaveMediaFileCommand : MediaOwnerViewModel.OpenMediaFileCommand;
                if (action != null && command != null && command.CanExecute(action))
                {
                    command.Execute(action);
                }

                return Task.CompletedTask;
            }

            /// <summary>
            /// Applies the same checks as ExecuteMediaAction, so enabled state and execution agree.
            /// </summary>
            internal bool CanExecuteMediaAction(object parameter) {
                MessageInfo action = ResolveMediaMessage(parameter);
                if (action == null)
                    return false;
                ICommand command = MediaUseSave ? MediaOwnerViewModel.SaveMediaFileCommand : MediaOwnerViewModel.OpenMediaFileCommand;
                return command != null && command.CanExecute(action);
            }
        }
        private sealed class MediaItemMatcher
        {
            public SnsLocalMediaItem TargetMediaItem;
            public MediaItemMatcher()
            {
            }
            /// <summary>
            /// Reference identity, so an equal but separate item does not match.
            /// </summary>
            internal bool IsTargetMediaItem(SnsLocalMediaItem item) => ReferenceEquals(item, TargetMediaItem);
        }
        private sealed class ExtendedContentLoader
        {
            public CancellationTokenSource LoadCancellationSource;
            public Dictionary<string, string> ReferenceTextMap;
            public MainViewModel LoaderOwnerViewModel;
            public WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo LoaderAccountInfo;
            public string LoaderBackupPath;
            public int LoaderPageIndex;
            public IExtendedContentDataStore LoaderDataStore;
            public ExtendedContentDomain LoaderDomain;
            public long LoaderOffset;
            public IReadOnlyList<ExtendedContentRecord> LoadedRecords;
            public IReadOnlyDictionary<MessageSourceKey, AssociatedMessageSnapshot> AssociatedSnapshots;
            public Dictionary<string, ExtendedContentPaymentPresentation> PaymentPresentations;
            public List<ExtendedContentRecord> DisplayRecords;
            public Dictionary<ExtendedContentDomain, long> DomainTotalCounts;
            public Dictionary<ExtendedContentDomain, long> DomainArchivedCounts;
            public ExtendedContentLoader()
            {
            }
            internal List<MessageSourceKey> CollectReferenceKeys() {
                return ExtendedContentPaymentService.CollectReferences(LoadedRecords);
            }
            /// <summary>
            /// Cancellation is checked once per record. A record that yields no payment
            /// presentation is still shown.
            /// </summary>
            internal void BuildDisplayRecords() {
                foreach (ExtendedContentRecord record in LoadedRecords)
                {
                    LoadCancellationSource.Token.ThrowIfCancellationRequested();
                    ExtendedContentPaymentPresentation presentation = ExtendedContentPaymentService.BuildPresentation(record, ReferenceTextMap, AssociatedSnapshots);
                    if (presentation != null)
                    {
                        // Keyed by CanonicalKey. A later record with the same key overwrites the
                        // earlier presentation.
                        PaymentPresentations[record.CanonicalKey] = presentation;
                    }
                    DisplayRecords.Add(WithDisplayText(record, ReferenceTextMap, presentation));
                }
            }

            internal void ApplyLoadedContent() {
                // Stale loads are dropped here, before any owner state is touched. A cancelled or
                // superseded load never overwrites newer results.
                if (!LoaderOwnerViewModel.IsCurrentLoadValid(LoaderAccountInfo, LoaderBackupPath, LoaderPageIndex, LoaderDataStore, LoaderDomain, LoaderOffset, LoadCancellationSource.Token))
                {
                    return;
                }

                LoaderOwnerViewModel.RebuildDomainSummaries(DomainTotalCounts, DomainArchivedCounts);
                LoaderOwnerViewModel.allRecords.Clear();
                LoaderOwnerViewModel.allRecords.AddRange(DisplayRecords);
                // Add cannot hit a duplicate here: the cache was just cleared and the source is a
                // dictionary with unique keys.
                LoaderOwnerViewModel.paymentCache.Clear();
                foreach (KeyValuePair<string, ExtendedContentPaymentPresentation> kv in PaymentPresentations)
                {
                    LoaderOwnerViewModel.paymentCache.Add(kv.Key, kv.Value);
                }

                // The indexers throw KeyNotFoundException unless both count maps contain
                // LoaderDomain.
                LoaderOwnerViewModel.SelectedExtendedContentTotalCount = DomainTotalCounts[LoaderDomain];
                LoaderOwnerViewModel.hiddenRecordCount = DomainArchivedCounts[LoaderDomain];
                // Selection is cleared because the old record may not exist in the reloaded list.
                // The filter runs last, so it sees the complete new records and payment cache.
                LoaderOwnerViewModel.SelectedExtendedContentRecord = null;
                LoaderOwnerViewModel.ApplyExtendedContentFilter();
            }
        }
        private sealed class TechnicalRecordFilter
        {
            public ExtendedContentDomain FilterDomain;
            public TechnicalRecordFilter()
            {
            }
            /// <summary>
            /// Keeps the count only for technical keys, so summing the projection gives the
            /// technical total. With {"a": 5 technical, "b": 3 not}, the sum is 5.
            /// </summary>
            internal long SelectTechnicalCount(KeyValuePair<string, long> kv) => ExtendedContentDisplayFormatter.IsTechnicalRecord(FilterDomain, kv.Key) ? kv.Value : 0L;
        }
        private sealed class RecordFilterState
        {
            public string SearchKeyword;
            public RecordFilterState()
            {
            }
            /// <summary>
            /// A record matches when any of title, summary or search text contains the keyword.
            /// </summary>
            internal bool MatchesSearchKeyword(ExtendedContentRecord record) => ContainsIgnoreCase(record.Title, SearchKeyword) || ContainsIgnoreCase(record.Summary, SearchKeyword) || ContainsIgnoreCase(record.SearchText, SearchKeyword);
        }
        private sealed class AccountLoadContext
        {
            public MainViewModel AccountOwnerViewModel;
            public WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo AccountLoadInfo;
            public string AccountBackupPath;
            public int AccountPageIndex;
            public IExtendedContentDataStore AccountDataStore;
            public ExtendedContentDomain AccountDomain;
            public AccountLoadContext()
            {
            }
            /// <summary>
            /// Only reports whether the captured scope is still current; it loads nothing.
            /// </summary>
            internal bool LoadAccountContent() => AccountOwnerViewModel.IsCurrentScope(AccountLoadInfo, AccountBackupPath, AccountPageIndex, AccountDataStore, AccountDomain);
        }
        private sealed class FolderPickerContext
        {
            public string ProbeBackupPath;
            public FolderPickerContext()
            {
            }
            internal WeChatDecrypt.Desktop.Services.IosBackupAccountRegistry.OwnerDetection DetectIosOwner() =>
                IosBackupAccountRegistry.DetectOwner(ProbeBackupPath);
            internal string FindIosBackupRoot() =>
                IosBackupRootLocator.FindBackupRoot(ProbeBackupPath, null);
        }
        private sealed class IosBackupAccountMatcher
        {
            public string MatchDbDirectory;
            public IosBackupAccountMatcher()
            {
            }
            /// <summary>
            /// Unlike the Android match, DbDirectory is compared as stored, with no path
            /// normalisation. Only case differences are ignored.
            /// </summary>
            internal bool MatchesIosBackupAccount(WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo account) => account.IsIosBackupAccount
                && string.Equals(account.DbDirectory, MatchDbDirectory, StringComparison.OrdinalIgnoreCase);
        }
        private sealed class SessionUsernameMatcher
        {
            public string MatchUsername;
            public SessionUsernameMatcher()
            {
            }
            /// <summary>
            /// Ordinal, case-sensitive username match.
            /// </summary>
            internal bool MatchesSessionUsername(DesktopSessionRecord session) => session.Username == MatchUsername;
        }
        private sealed class AccountMatchState
        {
            public string MatchDirectoryPath;
            public AccountMatchState()
            {
            }
            /// <summary>
            /// DbDirectory is made absolute and its trailing separator is removed before the
            /// case-insensitive compare. For example, C:\data\wx\ becomes C:\data\wx.
            /// MatchDirectoryPath must already be in that form. GetFullPath is evaluated only for
            /// Android acquisition accounts.
            /// </summary>
            internal bool MatchesAndroidAccountDirectory(WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo account) => account.IsAndroidAcquisitionAccount
                && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(account.DbDirectory)), MatchDirectoryPath, StringComparison.OrdinalIgnoreCase);
        }
        private sealed class LsmScanContext
        {
            public global::WeChatDecrypt.Desktop.Services.LsmDigestRecoveryService LsmRecoveryService;
            public LsmScanContext()
            {
            }
            /// <summary>
            /// Uses the default token, so the scan cannot be cancelled.
            /// </summary>
            internal Task<LsmDigestScanReport> ScanLsmDigestAsync() => LsmRecoveryService.ScanAsync(default);
        }
        private sealed class TextHolder
        {
            public string HeldText;
            public TextHolder()
            {
            }
        }
        private sealed class IosUnlockContext
        {
            public string UnlockBackupPath;
            /// <summary>
            /// The password is read through the holder when unlocking runs, so it takes the text
            /// held at that moment.
            /// </summary>
            public TextHolder UnlockPasswordHolder;
            public IosUnlockContext()
            {
            }
            /// <summary>
            /// Folds the out parameters into a tuple. Decryptor and Message come back from
            /// TryUnlock whether or not it succeeded.
            /// </summary>
            internal (bool Success, IosBackupDecryptor Decryptor, string Message) TryUnlockIosBackup() {
                bool unlocked = IosBackupDecryptor.TryUnlock(UnlockBackupPath, UnlockPasswordHolder.HeldText, out IosBackupDecryptor decryptor, out string message);
                return (unlocked, decryptor, message);
            }
        }
        private sealed class IosBackupOpenContext
        {
            public IosBackupSource BackupSource;
            public string OpenBackupPath;
            public IosBackupDecryptor OpenDecryptor;
            public IosBackupOpenContext()
            {
            }
            /// <summary>
            /// Runs with CancellationToken.None, so opening cannot be cancelled.
            /// </summary>
            internal BackupOpenResult OpenIosBackup() => IosBackupOpener.Open(
                BackupSource.RootDirectory,
                OpenBackupPath,
                CancellationToken.None,
                OpenDecryptor);
        }
        private sealed class IosOwnerDetectContext
        {
            public string OwnerDetectPath;
            public IosOwnerDetectContext()
            {
            }
            internal IosBackupAccountRegistry.OwnerDetection DetectOwnerFromBackup() =>
                IosBackupAccountRegistry.DetectOwner(OwnerDetectPath);
        }
        private sealed class AndroidAccountIdContext
        {
            public string AccountIdSourcePath;
            public AndroidAccountIdContext()
            {
            }
            internal string DetectAndroidAccountId() =>
                AndroidAcquisitionAccountRegistry.DetectAccountId(AccountIdSourcePath);
        }
        private sealed class SessionUserFilter
        {
            public string FilterUsername;
            public SessionUserFilter()
            {
            }
            /// <summary>
            /// Ordinal, case-sensitive username match.
            /// </summary>
            internal bool MatchesFilterUsername(DesktopSessionRecord session) => session.Username == FilterUsername;
        }
        private sealed class OfflineStatsContext
        {
            public OfflineDataStore StatsDataStore;
            public OfflineStatsContext()
            {
            }
            internal Task<IReadOnlyDictionary<string, long>> LoadArchivedDeletedCounts() => StatsDataStore.GetArchivedDeletedCountsBySessionAsync(default);
            /// <summary>
            /// Null means the store has no live archive start time.
            /// </summary>
            internal Task<long?> LoadLiveArchiveStartTime() => StatsDataStore.GetLiveArchiveStartTimeAsync(default);
        }
        private sealed class SelectionStateCheck
        {
            public int SelectionToken;
            public MainViewModel SelectionOwnerViewModel;
            public WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo SelectionAccount;
            public OfflineDataStore SelectionStore;
            public SelectionStateCheck()
            {
            }
            /// <summary>
            /// A load stays current only while all three hold: same generation number, same account
            /// instance and same store instance. Any account switch or store replacement makes it
            /// stale.
            /// </summary>
            internal bool IsSelectionCurrent() => SelectionToken == SelectionOwnerViewModel.accountGeneration
                && ReferenceEquals(SelectionAccount, SelectionOwnerViewModel.SelectedAccount)
                && ReferenceEquals(SelectionStore, SelectionOwnerViewModel.offlineDataStore);
            internal bool IsSelectionCurrentCheck() => SelectionToken == SelectionOwnerViewModel.accountGeneration
                && ReferenceEquals(SelectionAccount, SelectionOwnerViewModel.SelectedAccount)
                && ReferenceEquals(SelectionStore, SelectionOwnerViewModel.offlineDataStore);
            internal bool IsSelectionCurrentGuard() => SelectionToken == SelectionOwnerViewModel.accountGeneration
                && ReferenceEquals(SelectionAccount, SelectionOwnerViewModel.SelectedAccount)
                && ReferenceEquals(SelectionStore, SelectionOwnerViewModel.offlineDataStore);
        }
        private sealed class IosPhoneImportContext
        {
            public MainViewModel PhoneImportOwner;
            public CancellationTokenSource PhoneImportCancellation;
            public WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo PhoneImportAccount;
            public OfflineDataStore PhoneImportStore;
            public IosBackupDecryptor PhoneImportDecryptor;
            public string PhoneImportManifestPath;
            public string PhoneImportBackupPath;
            public CancellationToken PhoneImportToken;
            public bool ImportContactsEnabled;
            public bool ImportCallsEnabled;
            public IosPhoneImportContext()
            {
            }
            internal bool IsPhoneImportCurrent() => IsSameLoadSession(
                PhoneImportOwner.iosPhoneDataCancellation,
                PhoneImportCancellation,
                PhoneImportOwner.SelectedAccount,
                PhoneImportAccount,
                PhoneImportOwner.offlineDataStore,
                PhoneImportStore);
            /// <summary>
            /// A status from a superseded import is dropped, so it cannot overwrite the status of
            /// the current one.
            /// </summary>
            internal void SetIosPhoneStatus(string status) {
                if (!IsPhoneImportCurrent()) return;
                PhoneImportOwner.IosPhoneDataStatus = status;
            }
            internal bool HasManifestDatabase() =>
                File.Exists(PhoneImportDecryptor.DecryptedManifestDatabasePath) || File.Exists(PhoneImportManifestPath);
        }
        private sealed class IosImportStatusWriter
        {
            public List<string> SuccessMessages;
            public List<string> FailureMessages;
            public IosPhoneImportContext PhoneImportContextRef;
            public IosImportStatusWriter()
            {
            }
            internal async Task RunSmsImport()
            {
                IosSmsParseResult sms = await IosEncryptedBackupSmsService.ImportAsync(
                    PhoneImportContextRef.PhoneImportBackupPath,
                    PhoneImportContextRef.PhoneImportDecryptor,
                    PhoneImportContextRef.PhoneImportStore,
                    PhoneImportContextRef.PhoneImportToken);
                if (sms.ParseSucceeded)
                    SuccessMessages.Add($"{LocalizedStrings.bAH()}{sms.ParsedMessageRows.ToString(LocalizedStrings.Jq())}{LocalizedStrings.Nq()}");
                else FailureMessages.Add(LocalizedStrings.bKW() + sms.ErrorReason);
            }
            /// <summary>
            /// One call imports contacts and calls together. Each enabled domain is then reported
            /// on its own, and both share result.ErrorReason.
            /// </summary>
            internal async Task RunPhotoImport()
            {
                IosContactsCallsResult result =
                    await IosEncryptedBackupPhoneDataService.ImportContactsAndCallsAsync(
                        PhoneImportContextRef.PhoneImportBackupPath,
                        PhoneImportContextRef.PhoneImportDecryptor,
                        PhoneImportContextRef.PhoneImportStore,
                        PhoneImportContextRef.ImportContactsEnabled,
                        PhoneImportContextRef.ImportCallsEnabled,
                        PhoneImportContextRef.PhoneImportToken);
                if (PhoneImportContextRef.ImportContactsEnabled)
                    RecordContactsCallsStatus(LocalizedStrings.bAa(), LocalizedStrings.bKx(), result.Contacts, result.ErrorReason, LocalizedStrings.TS());
                if (PhoneImportContextRef.ImportCallsEnabled)
                    RecordContactsCallsStatus(LocalizedStrings.oV(), LocalizedStrings.bKY(), result.Calls, result.ErrorReason, LocalizedStrings.tA());
            }
            /// <summary>
            /// Imports the photo library; the reported count is the number of parsed records.
            /// </summary>
            internal async Task RunContactsCallsImport()
            {
                IosPhotoLibraryResult result =
                    await IosEncryptedBackupPhoneDataService.ImportPhotosAsync(
                        PhoneImportContextRef.PhoneImportBackupPath,
                        PhoneImportContextRef.PhoneImportDecryptor,
                        PhoneImportContextRef.PhoneImportStore,
                        PhoneImportContextRef.PhoneImportToken);
                if (result.ParseSucceeded)
                    SuccessMessages.Add($"{LocalizedStrings.bKw()}{result.Records.Count.ToString(LocalizedStrings.Jq())}{LocalizedStrings.avU()}");
                else FailureMessages.Add(LocalizedStrings.bKX() + result.ErrorReason);
            }
            /// <summary>
            /// Cancellation and staleness both end the whole import with
            /// OperationCanceledException. Any other exception is recorded as a failure, with only
            /// its type name, and later steps still run.
            /// </summary>
            internal async Task RunImportStep(string label, Func<Task> step)
            {
                PhoneImportContextRef.PhoneImportToken.ThrowIfCancellationRequested();
                if (!PhoneImportContextRef.IsPhoneImportCurrent())
                    throw new OperationCanceledException();
                try
                {
                    await step();
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { FailureMessages.Add(label + LocalizedStrings.BwJ() + ex.GetType().Name); }
            }
            internal void RecordContactsCallsStatus(string label, string unit, IosContactsCallsDomainStats stats, string error, string skippedReason)
            {
                // A call-wide error takes precedence over the per-domain reason. Only when both
                // are null is the domain reported as successful.
                string reason = error ?? stats.ErrorReason;
                if (reason == null)
                {
                    SuccessMessages.Add($"{label}{LocalizedStrings.eY()}{stats.ParsedRows.ToString(LocalizedStrings.Jq())}{LocalizedStrings.eY()}{unit}");
                    return;
                }
                // A reason equal to skippedReason (ordinal string equality) is reported as skipped
                // instead of as a failure with the reason appended.
                FailureMessages.Add(reason == skippedReason ? label + LocalizedStrings.Bwj() : label + LocalizedStrings.BwJ() + reason);
            }
        }
        private sealed class AggregatedImportContext
        {
            public string AggregatedBackupPath;
            public OfflineDataStore AggregatedStore;
            public bool AggregatedFlagOne;
            public bool AggregatedFlagTwo;
            public bool AggregatedFlagThree;
            public bool AggregatedFlagFour;
            public bool AggregatedFlagFive;
            public bool AggregatedFlagSix;
            public bool AggregatedFlagSeven;
            public bool AggregatedFlagEight;
            public bool AggregatedFlagNine;
            public AggregatedImportContext()
            {
            }
            /// <summary>
            /// The nine flags are passed by position, so their order must match the parameter order
            /// of CollectBackupFilesAsync.
            /// </summary>
            internal Task<List<string>> RunAggregatedImport() => CollectExportFilesAsync(
                AggregatedBackupPath,
                AggregatedStore,
                AggregatedFlagOne,
                AggregatedFlagTwo,
                AggregatedFlagThree,
                AggregatedFlagFour,
                AggregatedFlagFive,
                AggregatedFlagSix,
                AggregatedFlagSeven,
                AggregatedFlagEight,
                AggregatedFlagNine);
        }
        private sealed class ReminderMapContext
        {
            public string ReminderOwnerId;
            public ReminderMapContext()
            {
            }
            /// <summary>
            /// Every mapped reminder is stamped with the same owner id.
            /// </summary>
            internal IosReminderRecord MapIosReminder(IosReminderItem item) => ToReminderRecord(item, ReminderOwnerId);
        }
        private sealed partial class OfflineStoreHolder
        {
            public string HeldBackupPath;
            public OfflineDataStore HeldOfflineStore;
            public OfflineStoreHolder()
            {
            }
        }
    }
}
