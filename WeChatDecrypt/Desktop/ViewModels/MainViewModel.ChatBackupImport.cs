/*
 * Imports a decrypted iOS chat backup into an offline store, imports an Android backup, and
 * provides the helpers these imports use. The iOS path parses the folder. Only when parsing
 * succeeds does it save pending messages and friend requests, clean up pending entries, log media
 * counts and reload the account. A digest scan of the same folder always follows, and its report
 * is returned with the parse outcome. Failures are written to DiagnosticLog rather than thrown. A
 * shared gate lets one guarded operation run at a time, and a dispatcher helper moves actions onto
 * the UI thread.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AdbBackup;
using Caching;
using ComInterop;
using Records;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Any element may be null. Result stays null if ImportAsync throws, the two save results stay
    /// null unless parsing succeeded, and LsmReport is null when the scan throws.
    /// </summary>
    private async Task<(IosBackupImportResult? Result, string? ParseError, MessageSaveResult? MsgSave, MessageSaveResult? FriendSave, LsmDigestScanReport? LsmReport)> ImportIosBackupAsync(WeChatAccountInfo account, string folderPath, OfflineDataStore store)
    {
        IosBackupImportResult? result = null;
        string? parseError = null;
        MessageSaveResult? msgSave = null;
        MessageSaveResult? friendSave = null;

        try
        {
            IosBackupImportResult parseResult = await IosBackupImportService.ImportAsync(folderPath, store);
            result = parseResult;

            if (!parseResult.ParseSucceeded)
            {
                // A null ErrorReason still yields non-null error text, so a set ParseError always
                // marks a failure, whether from parsing or from an exception.
                parseError = parseResult.ErrorReason ?? "未知错误";
                DiagnosticLog += $"[IOSParser] 解析解密失败: {parseError}{Environment.NewLine}";
            }
            else
            {
                StatusMessage = "正在将 iPhone 解密数据载入本地库并结合多媒体文件...";

                msgSave = await store.SaveIosPendingMessagesAsync(result.PendingDecodeMessages, CancellationToken.None);
                friendSave = await store.SaveIosFriendRequestsAsync(result.FriendRequests, CancellationToken.None);

                // The decoded messages are passed in so the store can drop matching pending
                // entries; the count is logged only when it is positive.
                long cleanupCount = await store.DeleteIosPendingMessagesAsync(result.Messages, CancellationToken.None);
                if (cleanupCount > 0)
                {
                    DiagnosticLog += $"[IOSClean] 已彻底清理原始暂存盲文 {cleanupCount} 条。{Environment.NewLine}";
                }

                // The media line is logged only when Media exists and at least one count is above
                // zero, so an import without media adds nothing.
                if (result.Media != null && (result.Media.ImagesLinked > 0 || result.Media.VideosLinked > 0 || result.Media.VoicesLinked > 0 || result.Media.FilesCopied > 0))
                {
                    DiagnosticLog += $"[IOSMedia] 图: {result.Media.ImagesLinked}, 视频: {result.Media.VideosLinked}, 语音: {result.Media.VoicesLinked}, 文件: {result.Media.FilesCopied}.{Environment.NewLine}";
                }

                await LoadAccountDataAsync(account, store);
            }
        }
        catch (Exception ex)
        {
            parseError = ex.Message;
            DiagnosticLog += $"[IOSError] {ex.Message}{Environment.NewLine} stack: {ex.StackTrace}{Environment.NewLine}";
        }

        // This runs after both success and failure, because the scan sits outside the try block.
        StatusMessage = "正在自动检测并恢复离线残留 LSM 消息...";
        LsmDigestScanReport? lsmReport = await ScanDigestAsync(folderPath, store);
        return (result, parseError, msgSave, friendSave, lsmReport);
    }

    private async Task<LsmDigestScanReport?> ScanDigestAsync(string folderPath, OfflineDataStore store)
    {
        try
        {
            var lsmService = new LsmDigestRecoveryService(folderPath, store);
            lsmService.ProgressReport += OpenSessionPath;
            // Task.Run starts the recovery on the thread pool, so ProgressReport handlers may fire
            // off the UI thread.
            return await Task.Run(() => lsmService.RunRecoveryAsync(force: false));
        }
        catch (Exception ex)
        {
            DiagnosticLog += $"[IOS-LSM][ERROR] scan failed: {ex.Message}{Environment.NewLine} stack: {ex.StackTrace}{Environment.NewLine}";
            return null;
        }
    }

    private static async Task RunOnDispatcherAsync(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // The action runs inline when there is no application dispatcher or the caller is already
        // on its thread. Otherwise it is queued at Background priority, and the await completes
        // once it has run.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        await dispatcher.InvokeAsync(action, DispatcherPriority.Background);
    }

    private async Task RunGuardedAsync(Func<Task> action, CancellationToken cancellationToken)
    {
        // The action is wrapped to return a throwaway false, so the single generic overload owns
        // all gate handling.
        await RunGuardedAsync<bool>(
            async () =>
            {
                await action();
                return false;
            },
            cancellationToken);
    }

    private async Task<ImportSession> RunGuardedAsync(Func<Task<ImportSession>> action, CancellationToken cancellationToken)
    {
        return await RunGuardedAsync<ImportSession>(action, cancellationToken);
    }

    private async Task<T> RunGuardedAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken)
    {
        // The wait comes before the try, so a cancellation during the wait throws without
        // releasing a slot that was never taken.
        await operationGate.WaitAsync(cancellationToken);

        try
        {
            return await action();
        }
        finally
        {
            operationGate.Release();
        }
    }

    private async Task<AndroidImportRequest> ImportBackupAsync(ExportCoordinator coordinator, LookupResult lookup, string filePath, IProgress<FileRecordWithKind> progress)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        IsImporting = true;

        AndroidImportRequest result;
        try
        {
            result = await RunWithProgressAsync(
                cancellationToken => ImportBackupWithCancelAsync(coordinator, lookup, filePath, progress, cancellationToken),
                progress);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the timer is stopped and the exception is rethrown, so the account
            // reload at the end is skipped.
            stopwatch.Stop();
            StatusMessage = "导入已取消。";
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes an error state carrying a user-facing message, and the
            // reload still runs with that state.
            result = CreateInitialState(ErrorClassifier.GetUserMessage(ex));
        }
        finally
        {
            // IsImporting is cleared on every path, including cancellation.
            IsImporting = false;
        }

        return await ReloadAccountAsync(result, stopwatch, null);
    }
}
