using System;
using System.IO;
using System.Linq;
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

    private ICommand? importQqAccountCommand;

    /// <summary>Registers a QQ NT database folder under the QQ number typed beside the button, and imports its decrypted message database.</summary>
    public ICommand ImportQqAccountCommand =>
        importQqAccountCommand ??= new AsyncRelayCommand(ImportQqAccountAsync, () => !IsImporting && !string.IsNullOrWhiteSpace(QqAccountNumber));

    private string qqAccountNumber = string.Empty;

    public string QqAccountNumber { get => qqAccountNumber; set => SetProperty(ref qqAccountNumber, value ?? string.Empty); }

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

    /// <summary>
    /// The picked folder is registered (QqAccountRegistry.Register), listed and selected as
    /// EnterQqWorkspace does, and its decrypted message database is imported into the account's
    /// offline store; the media link then runs on the selected account.
    /// </summary>
    private async Task ImportQqAccountAsync()
    {
        var folder = BrowseForFolder();
        if (folder.Length == 0)
        {
            return;
        }

        var account = QqAccountRegistry.Register(QqAccountRegistry.DefaultRegistryFilePath, QqAccountNumber, folder);
        var listed = Accounts.FirstOrDefault(existing => string.Equals(existing.DataIsolationKey, account.DataIsolationKey, StringComparison.OrdinalIgnoreCase));
        if (listed is null)
        {
            Accounts.Add(account);
            AddVisibleAccount(account);
        }

        SelectedAccount = listed ?? account;
        IsImporting = true;
        try
        {
            var storePath = MediaResolving.CacheKeyBuilder.AccountDatabasePath(account.DataIsolationKey);
            Directory.CreateDirectory(Path.GetDirectoryName(storePath)!);
            await new QqImportService().ImportDecryptedDatabaseAsync(
                Path.Combine(folder, WeChatDecrypt.Recovery.Core.Qq.QqSourceSchema.DatabasePath),
                new OfflineDataStore(storePath),
                QqAccountNumber,
                progress: new Progress<string>(message => StatusMessage = message));
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsImporting = false;
        }

        await RefreshDataAsync();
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
