using System.Windows.Input;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// The commands that start the workspace's entry methods which no command or window started:
/// the chat export, removing an imported account, the two backup wizards, the speech-model
/// download, the account merge review, re-importing an iPhone backup and opening a search hit.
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
            () => ReimportIosBackupAsync(SelectedAccount!),
            () => SelectedAccount is { IsIosBackupAccount: true } && !IsImporting);
        OpenUnifiedSearchResultCommand = new AsyncRelayCommand(OpenUnifiedSearchResultAsync);
    }
}
