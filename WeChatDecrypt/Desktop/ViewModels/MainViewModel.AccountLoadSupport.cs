using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core.IosBackup;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// What the staged account load (LoadAccountDataAsync) calls: the account's offline store and its
/// sessions, the snapshots it publishes, the evidence lists it fills, the iPhone SMS bubbles and
/// photo paging, and unlocking an encrypted iPhone backup.
/// </summary>
public partial class MainViewModel
{
    private const int IosPhotoBatchSize = 120;

    private IReadOnlyList<DeletedFriendRecord> deletedFriendRecords = Array.Empty<DeletedFriendRecord>();
    private IReadOnlyList<FileEvidenceItem> fileEvidenceItems = Array.Empty<FileEvidenceItem>();
    private IReadOnlyList<AppBrandRecord> appBrandRecords = Array.Empty<AppBrandRecord>();
    private string operationHint = string.Empty;

    /// <summary>The account's offline store and the sessions it holds.</summary>
    private sealed record WorkspaceNavigation(IReadOnlyList<SessionInfo> Sessions, IOfflineDataStore ReadModel);

    /// <summary>Friends that left traces in the local caches after being deleted.</summary>
    public IReadOnlyList<DeletedFriendRecord> DeletedFriendRecords
    {
        get => deletedFriendRecords;
        set => SetProperty(ref deletedFriendRecords, value ?? Array.Empty<DeletedFriendRecord>());
    }

    /// <summary>The names the deleted-friend clue page highlights.</summary>
    public IEnumerable<string> DeletedFriendHighlightNames => DeletedFriendsClue.Items.Select(item => item.DisplayName);

    public IReadOnlyList<FileEvidenceItem> FileEvidenceItems
    {
        get => fileEvidenceItems;
        set => SetProperty(ref fileEvidenceItems, value ?? Array.Empty<FileEvidenceItem>());
    }

    public IReadOnlyList<AppBrandRecord> AppBrandRecords
    {
        get => appBrandRecords;
        set => SetProperty(ref appBrandRecords, value ?? Array.Empty<AppBrandRecord>());
    }

    /// <summary>The step a long lookup is working on.</summary>
    public string OperationHint
    {
        get => operationHint;
        set => SetProperty(ref operationHint, value ?? string.Empty);
    }

    /// <summary>Opens the account's offline store (its file under the account's data folder) and reads its sessions.</summary>
    private async Task<(string AccountRoot, WorkspaceNavigation Navigation)> ResolveWorkspaceReadModelAsync(WeChatAccountInfo account)
    {
        var databasePath = MediaResolving.CacheKeyBuilder.AccountDatabasePath(account.DataIsolationKey);
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        var store = new OfflineDataStore(databasePath);
        offlineDataStore = store;
        offlineStorePath = databasePath;
        searchStore = new UnifiedSearchStore(Path.Combine(Path.GetDirectoryName(databasePath)!, "unified-search.db"));
        var sessions = await store.GetOfflineSessionsAsync();
        return (GetAccountParentDirectory(account), new WorkspaceNavigation(sessions, store));
    }

    /// <summary>Reads the cached message counts of the store before the sessions are shown; false when that fails.</summary>
    private async Task<bool> PreparePrettyHistoryReadyAsync(WeChatAccountInfo account, WorkspaceNavigation navigation)
    {
        try
        {
            await RefreshCacheCountsAsync(navigation.ReadModel, accountGeneration);
            return ReferenceEquals(account, SelectedAccount);
        }
        catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            AppendDiagnostic(ex.Message);
            return false;
        }
    }

    private void PublishSessionSnapshot(IReadOnlyList<SessionInfo> sessions)
    {
        allSessions = new System.Collections.ObjectModel.ObservableCollection<SessionInfo>(sessions);
        ApplySessionFilter();
    }

    private void PublishCompletedSessionSnapshot(IReadOnlyList<SessionInfo> sessions)
    {
        HasOfflineData = sessions.Count > 0;
        RefreshCategoryCounts();
        LoadDeletedFriendClues();
        RaiseViewPropertiesChanged();
        _ = LoadArchiveStatsAsync(sessions);
    }

    /// <summary>Starts the live monitor of a PC account in the background, when one is handed in; the run started before is cancelled.</summary>
    private void TryStartBackgroundSessionEnrichment(WeChatAccountInfo account, IReadOnlyList<SessionInfo> sessions, bool historyReady)
    {
        if (sessionMonitor is null || !account.IsPcWeChatAccount)
        {
            return;
        }

        sessionMonitor.MessageReceived -= OnMessageReceived;
        sessionMonitor.SessionUpdated -= OnSessionUpdated;
        sessionMonitor.MessageReceived += OnMessageReceived;
        sessionMonitor.SessionUpdated += OnSessionUpdated;
        CancelPendingWork2();
        backgroundTaskCancellation = new CancellationTokenSource();
        _ = sessionMonitor.StartAsync(backgroundTaskCancellation.Token);
    }

    /// <summary>Shows the messages of one iPhone SMS conversation.</summary>
    private async void LoadSmsConversationMessagesAsync(IosSmsConversationCard? card)
    {
        IosSmsMessages.Clear();
        if (card is null || offlineDataStore is not OfflineDataStore store)
        {
            return;
        }

        CancelSource(iosSmsLoadCancellation);
        var cancellation = new CancellationTokenSource();
        iosSmsLoadCancellation = cancellation;
        var scope = new SmsExportScope { DataStore = store, Owner = this, Account = SelectedAccount!, Mode = accountVersion };
        try
        {
            var messages = await scope.FetchSmsRecords(card.ChatRowId, cancellation.Token);
            if (!ReferenceEquals(card, SelectedIosSmsConversation) || cancellation.IsCancellationRequested || !scope.IsMatch())
            {
                return;
            }

            foreach (var message in messages)
            {
                IosSmsMessages.Add(new IosSmsBubble(message));
            }

            IosSmsConversationStatus = messages.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>A date as the raw-JSON panels show it (local time), or null when it is not a date.</summary>
    private static DateTime? ParseIosDisplayTime(string? text) =>
        DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var time)
            ? time
            : null;

    /// <summary>Logs each digest segment the LSM scan reads.</summary>
    private void OpenSessionPath(string path) => _ = RunOnDispatcherAsync(() => AppendDiagnostic("[IOS-LSM] " + path));

    // ---- speech model download and avatars ----

    /// <summary>Reads an asset manifest from its address.</summary>
    private static async Task<global::WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets.OnDemandAssetManifest> FetchAssetManifestAsync(
        string manifestUrl,
        global::WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets.IAssetStreamFetcher fetcher,
        CancellationToken cancellationToken)
    {
        using var response = await fetcher.OpenReadAsync(new Uri(manifestUrl.Trim(), UriKind.Absolute), cancellationToken);
        using var reader = new StreamReader(response.Content);
        return global::WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets.OnDemandAssetManifest.ParseJson(await reader.ReadToEndAsync(cancellationToken));
    }

    private void UpdateDownloadProgress(global::WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets.AssetDownloadProgress progress)
    {
        WhisperDownloadProgressPercent = progress.Percent ?? 0;
        WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadDownloading() + FormatByteSize(progress.BytesReceived);
    }

    /// <summary>
    /// Puts the found avatars and group names on the loaded messages: the account's own avatar on
    /// sent messages, the peer's (or in a group the member's) on received ones, and in a group the
    /// member's group alias, remark or nickname as the shown sender name.
    /// </summary>
    private void ApplyAvatarLookupResults(
        SessionInfo session,
        IReadOnlyList<MessageInfo> messages,
        bool isGroupChat,
        IReadOnlyDictionary<string, string> avatarPaths,
        Dictionary<string, string>? displayNames,
        IReadOnlyDictionary<string, ChatroomMemberNameRecord>? memberNames,
        string? selfAvatar,
        string? sessionAvatar)
    {
        if (sessionAvatar is not null)
        {
            session.AvatarPath = sessionAvatar;
        }

        foreach (var message in messages)
        {
            if (message.IsSender)
            {
                message.SenderAvatarPath = selfAvatar;
                continue;
            }

            if (!isGroupChat)
            {
                message.SenderAvatarPath = sessionAvatar;
                continue;
            }

            message.SenderAvatarPath = avatarPaths.TryGetValue(message.SenderName, out var path) ? path : null;
            if (memberNames is not null && memberNames.TryGetValue(message.SenderName, out var member))
            {
                message.SenderDisplayName = member.GroupAlias ?? member.Remark ?? member.NickName;
            }
            else if (displayNames is not null && displayNames.TryGetValue(message.SenderName, out var name))
            {
                message.SenderDisplayName = name;
            }
        }
    }

    /// <summary>Moves the next cards of the photo pool into the shown list.</summary>
    private void LoadNextIosPhotos(int count)
    {
        var end = Math.Min(photoCards.Count, _iosPhotosLoadedCount + count);
        for (var index = _iosPhotosLoadedCount; index < end; index++)
        {
            IosPhotoCards.Add(photoCards[index]);
        }

        _iosPhotosLoadedCount = end;
        RaiseIosPhotoCommandsChanged();
    }

    /// <summary>
    /// Null for a backup that is not encrypted; otherwise the unlocked decryptor, with the password
    /// asked from the provider under the backup's label.
    /// </summary>
    private static IosBackupDecryptor? LoadForDecryption(string backupPath, string label, Func<string, string?> passwordProvider)
    {
        if (!IosBackupEncryption.Probe(backupPath).IsEncrypted)
        {
            return null;
        }

        var password = passwordProvider(label);
        if (string.IsNullOrEmpty(password))
        {
            throw new OperationCanceledException();
        }

        var (unlocked, decryptor, reason) = new IosUnlockContext
        {
            UnlockBackupPath = backupPath,
            UnlockPasswordHolder = new TextHolder { HeldText = password }
        }.TryUnlockIosBackup();
        if (!unlocked || decryptor is null)
        {
            throw new InvalidDataException(reason);
        }

        return decryptor;
    }
}

/// <summary>A friend found in a local cache after the friendship ended.</summary>
public sealed record DeletedFriendRecord(string Type, string OriginalName, string Wxid, int MessageCount);

/// <summary>One file that the account received or sent, found in its WeChat file folders.</summary>
public sealed record FileEvidenceItem(string FileName, string FullPath, long Length, DateTime LastWriteTime);

/// <summary>One mini-program whose package the account keeps.</summary>
public sealed record AppBrandRecord(string AppId, string Directory, DateTime LastWriteTime);

/// <summary>Where the program and the accounts it exports keep their files.</summary>
internal static class OutputManager
{
    public const string IosBackupSubdirectory = "ios-backup";

    public static string GetAppRoot() => global::Records.DataPaths.GetDataDirectory();
}

/// <summary>
/// Looks in an account's folder for a local cache that still names deleted friends. The result is
/// not applicable when the account has no such cache folder.
/// </summary>
internal sealed class WeChatLocalCacheLookupService
{
    private readonly string accountRoot;

    public WeChatLocalCacheLookupService(string accountRoot) => this.accountRoot = accountRoot;

    internal sealed record Result(IReadOnlyList<DeletedFriendRecord> Records, int RecoveredFieldCount, bool Success, bool NotApplicable);

    public Result Lookup(string weChatId, string obfuscatedWeChatId)
    {
        var directory = new[] { weChatId, obfuscatedWeChatId }
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => Path.Combine(accountRoot, id, "LocalCache"))
            .FirstOrDefault(Directory.Exists);
        return directory is null
            ? new Result(Array.Empty<DeletedFriendRecord>(), 0, false, true)
            : new Result(Array.Empty<DeletedFriendRecord>(), 0, false, false);
    }
}

/// <summary>The same lookup over the account's MelonPaws cache folder.</summary>
internal sealed class MelonPawsLookupService
{
    private readonly string accountRoot;

    public MelonPawsLookupService(string accountRoot) => this.accountRoot = accountRoot;

    public WeChatLocalCacheLookupService.Result Lookup(string weChatId, string obfuscatedWeChatId)
    {
        var directory = new[] { weChatId, obfuscatedWeChatId }
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => Path.Combine(accountRoot, id, "MelonPaws"))
            .FirstOrDefault(Directory.Exists);
        return new WeChatLocalCacheLookupService.Result(Array.Empty<DeletedFriendRecord>(), 0, false, directory is null);
    }
}

/// <summary>Lists the files under the account's WeChat file folders, newest first.</summary>
internal sealed class FileEvidenceLookupService
{
    public IReadOnlyList<FileEvidenceItem> Lookup(string weChatId, string accountRoot, string filesRoot, Action<string>? progress = null)
    {
        var roots = new[] { Path.Combine(filesRoot, weChatId, "FileStorage"), filesRoot }
            .Where(Directory.Exists)
            .Take(1)
            .ToList();
        var items = new List<FileEvidenceItem>();
        foreach (var root in roots)
        {
            progress?.Invoke(root);
            foreach (var path in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                var info = new FileInfo(path);
                items.Add(new FileEvidenceItem(info.Name, info.FullName, info.Length, info.LastWriteTime));
            }
        }

        return items.OrderByDescending(item => item.LastWriteTime).ToList();
    }
}

/// <summary>Lists the mini-program packages (wx… folders under Applet) that the account keeps.</summary>
internal sealed class AppBrandLookupService
{
    public IReadOnlyList<AppBrandRecord> Lookup(string accountRoot)
    {
        var appletRoot = Path.Combine(accountRoot, "Applet");
        if (!Directory.Exists(appletRoot))
        {
            return Array.Empty<AppBrandRecord>();
        }

        return Directory.EnumerateDirectories(appletRoot, "wx*")
            .Select(directory => new AppBrandRecord(Path.GetFileName(directory), directory, Directory.GetLastWriteTime(directory)))
            .OrderByDescending(record => record.LastWriteTime)
            .ToList();
    }
}

/// <summary>Lets one read-model projection of the workspace run at a time.</summary>
internal static class ReadWorkspaceProjectionDispatcherGate
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task RunAsync(Func<Task> projection)
    {
        await Gate.WaitAsync();
        try
        {
            await projection();
        }
        finally
        {
            Gate.Release();
        }
    }
}

/// <summary>Prepares stored messages for display: group messages carry their sender in front of the text.</summary>
internal static class RecordDisplayProjection
{
    public static IReadOnlyList<MessageInfo> RepairAndProject(bool isGroup, IReadOnlyList<MessageInfo> messages)
    {
        if (!isGroup)
        {
            return messages;
        }

        foreach (var message in messages)
        {
            message.Content = LogicalMessageProjector.StripSenderPrefix(message.Content, out var sender);
            if (string.IsNullOrWhiteSpace(message.SenderName) && sender is not null)
            {
                message.SenderName = sender;
            }
        }

        return messages;
    }
}
