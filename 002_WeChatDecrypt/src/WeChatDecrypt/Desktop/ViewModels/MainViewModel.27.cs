using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using AdbBackup;
using Caching;
using ComInterop;
using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// The Android WeChat backup import: the chosen backup folder's account id is detected, the backup
/// is prepared with the IMEI the workspace holds (or, with none, with the keys the backup itself
/// carries), and the prepared account is registered and selected (reusing the listed instance of the same account).
/// </summary>
public partial class MainViewModel
{
    private ICommand? importAndroidWechatBackupCommand;

    public ICommand ImportAndroidWechatBackupCommand =>
        importAndroidWechatBackupCommand ??= new AsyncRelayCommand(ImportAndroidWechatBackupAsync, () => !IsImporting);

    private ICommand? linkQqMediaCommand;

    /// <summary>Links the selected account's QQ images in nt_data to its messages (ImportAndroidAcquisitionToLogicalAccountAsync).</summary>
    public ICommand LinkQqMediaCommand =>
        linkQqMediaCommand ??= new AsyncRelayCommand(
            () => ImportAndroidAcquisitionToLogicalAccountAsync(SelectedAccount!),
            () => SelectedAccount is not null && !IsImporting);

    private async Task ImportAndroidWechatBackupAsync()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var backupPath = dialog.FolderName;
        var accountId = await Task.Run(new AndroidAccountIdContext { AccountIdSourcePath = backupPath }.DetectAndroidAccountId);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        IsImporting = true;
        AndroidImportRequest request;
        try
        {
            request = await RunWithProgressAsync(
                cancellationToken => PrepareAndroidWechatBackupAsync(backupPath, accountId, cancellationToken),
                new Progress<FileRecordWithKind>());
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "导入已取消。";
            return;
        }
        catch (Exception ex)
        {
            request = CreateInitialState(ErrorClassifier.GetUserMessage(ex));
        }
        finally
        {
            IsImporting = false;
        }

        await ReloadAccountAsync(request, stopwatch, null);
        if (request.GetIncludeMessages())
        {
            var entry = AndroidWechatBackupAccountRegistry.Register(
                AndroidWechatBackupAccountRegistry.DefaultRegistryFilePath, request.GetPrepareResult()!.Session!.SourceFile, accountId);
            new AccountSelectionContext { OwnerViewModel = this, SelectedAccountInfo = AndroidWechatBackupAccountRegistry.CreateAccountInfo(entry) }.ApplySelectedAccount();
        }
    }

    private async Task<AndroidImportRequest> PrepareAndroidWechatBackupAsync(string backupPath, string accountId, CancellationToken cancellationToken)
    {
        var prepared = string.IsNullOrWhiteSpace(AndroidWechatBackupImei)
            ? await new RecoveryPrepareContext { RecoveryBackupPath = backupPath, RecoveryAccountId = accountId, RecoveryCancellation = cancellationToken }.PrepareRecoveryAsync()
            : await new BackupPrepareCapture
            {
                BackupPath = backupPath,
                AccountId = accountId,
                DeviceKey = AndroidWechatBackupImei,
                PrepareProgress = new Progress<string>(AppendDiagnostic),
                PrepareCancellation = cancellationToken
            }.PrepareBackupAsync();
        if (!prepared.Success)
        {
            return CreateInitialState(prepared.FailureReason ?? string.Empty);
        }

        return new AndroidImportRequest(
            true, null, prepared, ResultKind.Success, false, false, false, false, null,
            prepared.MessageCount, prepared.AddedMessageCount, prepared.FirstEvidence, prepared.ReusedExistingSnapshot);
    }
}
