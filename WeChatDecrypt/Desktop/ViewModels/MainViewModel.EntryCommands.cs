using System.Windows.Input;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// The commands that start the workspace's entry methods which no command or window started:
/// the chat export, removing an imported account, the two backup wizards, the speech-model
/// download, the account merge review, re-importing an iPhone backup, the global search and opening
/// a search hit.
/// </summary>
public partial class MainViewModel
{
    public ICommand ExportSelectedSessionsCommand { get; private set; } = null!;
    public ICommand RemoveSelectedAccountCommand { get; private set; } = null!;
    public ICommand OpenThirdPartyBackupRecoveryCommand { get; private set; } = null!;
    public ICommand OpenXiaomiMainWechatRecoveryCommand { get; private set; } = null!;
    public ICommand DownloadWhisperModelCommand { get; private set; } = null!;
    public ICommand CancelWhisperDownloadCommand { get; private set; } = null!;
    public ICommand OpenAccountMergeReviewCommand { get; private set; } = null!;
    public ICommand ReimportIosBackupCommand { get; private set; } = null!;
    public ICommand OpenUnifiedSearchResultCommand { get; private set; } = null!;
    public ICommand RunGlobalSearchCommand { get; private set; } = null!;

    /// <summary>The hits of the last search across messages, favourites, contacts and Moments.</summary>
    public System.Collections.ObjectModel.ObservableCollection<UnifiedSearchResult> GlobalSearchResults { get; } = new();

    private void InitializeEntryCommands()
    {
        ExportSelectedSessionsCommand = new AsyncRelayCommand(ExportSelectedSessionAsync, () => HasOfflineData && !IsExportingSessions);
        RemoveSelectedAccountCommand = new RelayCommand(RemoveSelectedAccount, IsRemovableAccountSelected);
        OpenThirdPartyBackupRecoveryCommand = new AsyncRelayCommand(OpenThirdPartyBackupRecoveryAsync, () => !IsImporting);
        OpenXiaomiMainWechatRecoveryCommand = new AsyncRelayCommand(OpenXiaomiMainWechatRecoveryAsync, () => !IsImporting);
        DownloadWhisperModelCommand = new AsyncRelayCommand(TryDownloadWhisperBaseAsync, () => !IsDownloadingWhisperModel);
        CancelWhisperDownloadCommand = new RelayCommand(() => whisperDownloadCancellation?.Cancel(), () => IsDownloadingWhisperModel);
        OpenAccountMergeReviewCommand = new AsyncRelayCommand(OpenAccountMergeReviewAsync, () => CanSwitchAccount);
        ReimportIosBackupCommand = new AsyncRelayCommand(
            () => ImportIosBackupWithPhoneDataAsync(SelectedAccount!),
            () => SelectedAccount is { IsIosBackupAccount: true } && !IsImporting);
        OpenUnifiedSearchResultCommand = new AsyncRelayCommand(OpenUnifiedSearchResultAsync);
        RunGlobalSearchCommand = new AsyncRelayCommand(RunGlobalSearchAsync, () => IsSearchMode && searchStore is not null);
    }

    /// <summary>Searches the account's search index for the query; the hits replace the last ones.</summary>
    private async Task RunGlobalSearchAsync()
    {
        GlobalSearchResults.Clear();
        var account = SelectedAccount;
        var store = searchStore;
        if (account is null || store is null || !IsSearchMode)
        {
            return;
        }

        var generation = accountVersion;
        var hits = await store.SearchAsync(account.DataIsolationKey, GlobalSearchQuery);
        if (generation != accountVersion || !ReferenceEquals(store, searchStore))
        {
            return;
        }

        foreach (var hit in hits)
        {
            GlobalSearchResults.Add(hit);
        }

        OnPropertyChanged(nameof(IsSearchMode));
        StatusMessage = hits.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
    }
}
