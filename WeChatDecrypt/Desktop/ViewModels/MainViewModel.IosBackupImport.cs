using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.IosBackup;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// The iPhone backup import behind ReimportIosBackupCommand: the phone's own data (contacts, calls,
/// SMS, photos, notes, voice memos, calendar, reminders, bookmarks) is read from the account's
/// backup root first, an encrypted backup being unlocked with its password, and the WeChat data is
/// re-imported after it. An iPhone backup's WeChat account folder is added to the workspace here too.
/// </summary>
public partial class MainViewModel
{
    private ICommand? addIosBackupAccountCommand;

    public ICommand AddIosBackupAccountCommand =>
        addIosBackupAccountCommand ??= new AsyncRelayCommand(AddIosBackupAccountAsync, () => !IsImporting);

    /// <summary>
    /// Registers the picked WeChat account folder of an iPhone backup with its detected owner and
    /// selects it; its import is then the re-import command's.
    /// </summary>
    private async Task AddIosBackupAccountAsync()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var picker = new FolderPickerContext { ProbeBackupPath = dialog.FolderName };
        if (!IosBackupAccountRegistry.IsIosBackupAccountRoot(picker.ProbeBackupPath))
        {
            StatusMessage = "所选目录不是 iPhone 备份中的微信账号目录：" + picker.ProbeBackupPath;
            return;
        }

        var detection = await Task.Run(picker.DetectIosOwner);
        AppendDiagnostic(await Task.Run(picker.FindIosBackupRoot) ?? IosBackupRootLocator.BackupRootNeededGuidance);
        SelectedAccount = RegisterIosBackupAccount(picker.ProbeBackupPath, detection).Account;
    }

    private async Task ImportIosBackupWithPhoneDataAsync(WeChatAccountInfo account)
    {
        IsImporting = true;
        try
        {
            await ImportIosPhoneDataAsync(account);
        }
        finally
        {
            IsImporting = false;
        }

        await ReimportIosBackupAsync(account);
    }

    /// <summary>
    /// Without a backup root, or when the password is not given or refused, only a status is
    /// shown and the WeChat import still follows. A newer phone-data load cancels this import.
    /// </summary>
    private async Task ImportIosPhoneDataAsync(WeChatAccountInfo account)
    {
        if (offlineDataStore is not OfflineDataStore store)
        {
            return;
        }

        var backupRoot = ResolveBackupRoot(account.DataIsolationKey, GetAccountParentDirectory(account));
        if (backupRoot is null)
        {
            IosPhoneDataStatus = IosBackupRootLocator.BackupRootNeededGuidance;
            return;
        }

        var cancellation = new CancellationTokenSource();
        var previousCancellation = iosPhoneDataCancellation;
        iosPhoneDataCancellation = cancellation;
        CancelSource(previousCancellation);
        var phoneImport = new IosPhoneImportContext
        {
            PhoneImportOwner = this,
            PhoneImportCancellation = cancellation,
            PhoneImportAccount = account,
            PhoneImportStore = store,
            PhoneImportBackupPath = backupRoot,
            PhoneImportToken = cancellation.Token,
            ImportContactsEnabled = true,
            ImportCallsEnabled = true
        };
        try
        {
            using var decryptor = await DecryptBackupAsync(backupRoot, Path.GetFileName(backupRoot), AppendDiagnostic, cancellation.Token);
            var opened = new IosBackupOpenContext
            {
                BackupSource = new IosBackupSource { RootDirectory = backupRoot },
                OpenBackupPath = backupRoot,
                OpenDecryptor = decryptor
            }.OpenIosBackup();
            if (!opened.Success)
            {
                phoneImport.SetIosPhoneStatus(opened.ErrorReason ?? opened.ManifestDatabasePath);
                return;
            }

            phoneImport.PhoneImportManifestPath = opened.ManifestDatabasePath;
            List<string> lines;
            if (decryptor is null)
            {
                lines = await new AggregatedImportContext
                {
                    AggregatedBackupPath = backupRoot,
                    AggregatedStore = store,
                    AggregatedFlagOne = true,
                    AggregatedFlagTwo = true,
                    AggregatedFlagThree = true,
                    AggregatedFlagFour = true,
                    AggregatedFlagFive = true,
                    AggregatedFlagSix = true,
                    AggregatedFlagSeven = true,
                    AggregatedFlagEight = true,
                    AggregatedFlagNine = true
                }.RunAggregatedImport();
            }
            else
            {
                // The encrypted backup's services read contacts, calls, SMS and photos only.
                phoneImport.PhoneImportDecryptor = decryptor;
                if (!phoneImport.HasManifestDatabase())
                {
                    phoneImport.SetIosPhoneStatus(IosBackupRootLocator.BackupRootNeededGuidance);
                    return;
                }

                var writer = new IosImportStatusWriter
                {
                    SuccessMessages = new List<string>(),
                    FailureMessages = new List<string>(),
                    PhoneImportContextRef = phoneImport
                };
                await writer.RunImportStep("通讯录/通话记录", writer.RunPhotoImport);
                await writer.RunImportStep("短信", writer.RunSmsImport);
                await writer.RunImportStep("照片", writer.RunContactsCallsImport);
                lines = writer.SuccessMessages.Concat(writer.FailureMessages).ToList();
            }

            foreach (var line in lines)
            {
                AppendDiagnostic(line);
            }

            phoneImport.SetIosPhoneStatus(string.Join("；", lines));
        }
        catch (OperationCanceledException)
        {
            phoneImport.SetIosPhoneStatus("已取消 iPhone 备份解锁");
        }
        catch (Exception ex)
        {
            phoneImport.SetIosPhoneStatus(ex.Message);
        }
        finally
        {
            if (ReferenceEquals(iosPhoneDataCancellation, cancellation))
            {
                iosPhoneDataCancellation = null;
            }

            cancellation.Dispose();
        }
    }
}
