using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AdbBackup;
using Caching;
using ComInterop;
using Records;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core.IosBackup;
using WeChatDecrypt.Recovery.Core.Models;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Desktop.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// One-click recovery of one account: every session's anti-recall archive rows that the message
    /// tables no longer hold are reconciled against the stored message identities, and the new
    /// deleted candidates are saved to the cache as recovered messages.
    /// </summary>
    private sealed class ImportRunContext
    {
        public OfflineDataStore Store = null!;
        public WeChatAccountInfo Account = null!;
        public IReadOnlyDictionary<string, DatabaseKeyInfo> DatabaseKeys2 = new Dictionary<string, DatabaseKeyInfo>();
        public CancellationToken CancelToken;

        internal async Task<ImportSession> RunImport()
        {
            var recovered = new List<MessageInfo>();
            foreach (var session in await Store.GetOfflineSessionsAsync(CancelToken))
            {
                var rows = await Store.QueryLiveArchiveRowsNotInDatabaseAsync(session.Username, CancelToken);
                if (rows.Count == 0)
                {
                    continue;
                }

                var candidates = rows.Select(row => LiveArchiveCandidateAdapter.ToCandidate(row, session.Username)).ToList();
                var identities = await Store.GetMessageIdentitiesAsync(session.Username, CancelToken);
                var report = RecoveredMessageReconciler.Reconcile(candidates, identities);
                recovered.AddRange(report.Items
                    .Where(item => item.Class == ReconcileClass.NewDeletedCandidate)
                    .Select(item => ToRecoveredMessage(item.Candidate, session.Username)));
            }

            var save = await Store.SaveMessagesWithResultAsync(recovered, true, CancelToken);
            var result = new ImportResult
            {
                Success = true,
                TotalMessages = recovered.Count,
                MessageReconciliation = new MessageImportReconciliation { Cache = save },
            };
            return new ImportSession(PhaseKind.Two, Account.DbDirectory, result);
        }

        private static MessageInfo ToRecoveredMessage(CarvedMessageCandidate candidate, string username) => new()
        {
            Username = username,
            Content = candidate.ContentText ?? string.Empty,
            MessageType = (int)(candidate.LocalTypeRaw ?? 1),
            IsSender = candidate.IsSender ?? false,
            SenderName = candidate.Provenance.SenderId ?? string.Empty,
            CreateTime = candidate.CreateTime ?? 0,
            ServerId = candidate.ServerId ?? 0,
            SourceLocalId = candidate.LocalId ?? 0,
            SourceDatabasePath = candidate.Provenance.SourceFile,
        };
    }
}

public partial class MainViewModel
{
    private readonly VoicePlaybackPreparer voicePlayer = new();

    /// <summary>The sessions that hold messages to export.</summary>
    private static List<SessionInfo> FilterExportableSessions(IEnumerable<SessionInfo> sessions) =>
        sessions.Where(session => session.MessageCount > 0 && !string.IsNullOrWhiteSpace(session.Username)).ToList();

    /// <summary>The recovered evidence rows the export may include: the Android media evidence of the store.</summary>
    private static async Task<IReadOnlyList<RecoveredEvidenceRecord>> LoadEvidenceRecordsAsync(IOfflineDataStore? store, IReadOnlyList<SessionInfo> sessions)
    {
        if (store is not OfflineDataStore offline)
        {
            return Array.Empty<RecoveredEvidenceRecord>();
        }

        return await offline.GetAndroidMediaEvidenceAsync(null, int.MaxValue, 0);
    }

    /// <summary>A CSV file for the CSV format, else a folder for the package or the web pages; null when cancelled.</summary>
    private static string? PickExportPath(ExportChatFormat format, WeChatAccountInfo account)
    {
        if (format == ExportChatFormat.Csv)
        {
            return PromptSaveFilePath(account.AccountId + ".csv", "CSV (*.csv)|*.csv");
        }

        var folder = BrowseForFolder();
        return folder.Length == 0 ? null : folder;
    }

    /// <summary>The media of the shown conversation, exported beside the chats.</summary>
    private MediaExportSession? ResolveAccountImageKey(WeChatAccountInfo account) =>
        SelectedSession is { } session
            ? new MediaExportSession { Username = session.Username, DisplayName = session.DisplayName, Messages = Messages.ToList() }
            : null;
}

/// <summary>What a media export wrote and what it could not.</summary>
public sealed class MediaExportResult
{
    public string MediaRootDirectory { get; init; } = string.Empty;
    public int MediaMessageCount { get; set; }
    public int CopiedCount { get; set; }
    public List<MediaExportMissingEntry> MissingEntries { get; } = new();
}

/// <summary>One media message whose file the export could not write.</summary>
public sealed class MediaExportMissingEntry
{
    public string Session { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string Time { get; init; } = string.Empty;
    public string MessageType { get; init; } = string.Empty;
    public string? FileName { get; init; }
    public string Reason { get; init; } = string.Empty;
}

/// <summary>A voice file that could not be made playable, and why.</summary>
public sealed class VoicePlaybackException : Exception
{
    public VoicePlaybackException(VoicePlaybackFailureKind kind, string? message = null)
        : base(message ?? kind.ToString()) => Kind = kind;

    public VoicePlaybackFailureKind Kind { get; }
}

/// <summary>
/// Makes a voice message playable: WAV, AAC and MP3 play as they are; SILK and AMR need a decoder
/// that the program does not carry, so they are reported as unsupported.
/// </summary>
internal sealed class VoicePlaybackPreparer
{
    public Task<string> PreparePlaybackAsync(string sourcePath, string playbackDirectory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(sourcePath))
        {
            throw new VoicePlaybackException(VoicePlaybackFailureKind.SourceMissing);
        }

        var format = VoicePlaybackService.DetectFormat(sourcePath);
        if (format is VoiceContainerFormat.Wave or VoiceContainerFormat.Aac
            || string.Equals(Path.GetExtension(sourcePath), ".mp3", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(sourcePath);
        }

        throw new VoicePlaybackException(VoicePlaybackFailureKind.UnsupportedFormat);
    }
}

public partial class MainViewModel
{
    private sealed partial class BackupPrepareCapture
    {
        public string BackupPath = string.Empty;
        public string AccountId = string.Empty;
        public string DeviceKey = string.Empty;
        public IProgress<string>? PrepareProgress;
        public CancellationToken PrepareCancellation;
    }

    /// <summary>
    /// Runs an Android import under the cancellation source that CancelAndroidWechatBackupCommand
    /// cancels; the source is released when the import ends.
    /// </summary>
    private async Task<AndroidImportRequest> RunWithProgressAsync(
        Func<CancellationToken, Task<AndroidImportRequest>> import,
        IProgress<FileRecordWithKind> progress)
    {
        using var cancellation = new CancellationTokenSource();
        importCancelSource = cancellation;
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        try
        {
            return await import(cancellation.Token);
        }
        finally
        {
            if (ReferenceEquals(importCancelSource, cancellation))
            {
                importCancelSource = null;
            }

            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Reports an Android import and, when it brought messages, selects the account it registered.</summary>
    private async Task<AndroidImportRequest> ReloadAccountAsync(AndroidImportRequest result, System.Diagnostics.Stopwatch stopwatch, WeChatAccountInfo? fallbackAccount)
    {
        stopwatch.Stop();
        var (status, diagnostic) = BuildSummaryPair(result, stopwatch.Elapsed);
        StatusMessage = status;
        DiagnosticLog += diagnostic;
        var account = result.GetAccount() ?? fallbackAccount;
        if (result.GetIncludeMessages() && account is not null)
        {
            await ApplyAccountOnUiThread(account);
        }

        return result;
    }

    /// <summary>
    /// Recovers the main WeChat of the chosen Xiaomi backup snapshot: the snapshot is staged in an
    /// owned operation folder (under the target folder when one was given), and the acquirer
    /// extracts and imports it with the IMEI entered for the backup.
    /// </summary>
    private async Task<AndroidImportRequest> ImportBackupWithCancelAsync(
        ExportCoordinator coordinator,
        LookupResult lookup,
        string? targetFolder,
        IProgress<FileRecordWithKind> progress,
        CancellationToken cancellationToken)
    {
        await using var operationRoot = await WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup.AndroidBackupOwnedOperationRoot.CreateAsync(
            targetFolder ?? DataPaths.GetTempDirectory(),
            cancellationToken);
        var session = new AndroidBackupSession(operationRoot, lookup.Key.Slot.DeviceId);
        await using var payload = await coordinator.StageAsync(lookup, session.TransferWorkRoot, progress, cancellationToken);
        return await new AndroidBackupAcquirer().RecoverAsync(
            payload,
            session,
            AndroidWechatBackupImei,
            lookup.Key.Slot.DeviceId,
            DataPaths.GetDatabaseDirectory(),
            progress,
            cancellationToken);
    }

    /// <summary>
    /// The third-party wizard's import of a HarmonyOS backup into the WeChat workspace: the backup's
    /// WeChat module is prepared into the program's database folder and the account it holds is selected.
    /// </summary>
    private async Task<AndroidImportRequest> DecryptAsync(string backupPath, string password, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        AndroidImportRequest request;
        try
        {
            var prepared = await HarmonyBackupReader.PrepareAsync(
                backupPath,
                password,
                DataPaths.GetDatabaseDirectory(),
                DataPaths.GetTempDirectory(),
                progress,
                null,
                cancellationToken);
            request = CreateInitialState(prepared.FailureReason ?? string.Empty);
            request.SetPrepareResult(prepared);
            request.SetIncludeMessages(prepared.Success);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            request = CreateInitialState(ErrorClassifier.GetUserMessage(ex));
        }

        return await ReloadAccountAsync(request, stopwatch, null);
    }
}

/// <summary>The backup folder an open reads.</summary>
internal sealed class IosBackupSource
{
    public string RootDirectory { get; init; } = string.Empty;
}

/// <summary>The manifest database an opened backup is read through.</summary>
internal sealed record BackupOpenResult(bool Success, string ManifestDatabasePath, string? ErrorReason);

/// <summary>Opens an iPhone backup: through the decrypted manifest copy when a decryptor unlocked it, else its own Manifest.db.</summary>
internal static class IosBackupOpener
{
    public static BackupOpenResult Open(string sourceRoot, string backupPath, CancellationToken cancellationToken, IosBackupDecryptor? decryptor)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var root = string.IsNullOrWhiteSpace(backupPath) ? sourceRoot : backupPath;
        var manifest = decryptor?.DecryptedManifestDatabasePath ?? Path.Combine(root, "Manifest.db");
        return File.Exists(manifest)
            ? new BackupOpenResult(true, manifest, null)
            : new BackupOpenResult(false, manifest, IosBackupNames.ManifestDatabaseMissingText);
    }
}
