/*
 * Two async workflows of the main window view model share its bound status properties and the
 * AppendDiagnostic log. The speech-model download first reads on-demand asset settings. When a
 * manifest URL is configured, the manifest can replace the Whisper base descriptor. The download
 * is refused when the descriptor lacks a URL or a valid SHA-256. Otherwise the work goes to
 * OnDemandAssetManager, and each result status becomes status text and a log line. The avatar
 * loader gathers usernames from the open session, the account and group senders, queries the data
 * store, then applies the results on the UI thread only if that session is still current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Records;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core.Models;
using WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// 主窗口 ViewModel
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Runs one download of the Whisper base model, reporting through WhisperDownloadStatusText,
    /// WhisperDownloadProgressPercent and IsDownloadingWhisperModel instead of throwing.
    /// </summary>
    private async Task TryDownloadWhisperBaseAsync()
    {
        // While a download is running, a second call returns at once and does nothing.
        if (IsDownloadingWhisperModel)
        {
            return;
        }

        // The source is kept in a local so the finally block can tell whether the shared field
        // still refers to this run.
        var cts = new CancellationTokenSource();
        try
        {
            whisperDownloadCancellation = cts;
            IsDownloadingWhisperModel = true;
            WhisperDownloadProgressPercent = 0;
            WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadChecking();

            var settings = OnDemandAssetSettings.Load();
            // The descriptor built from local settings is used unchanged when no manifest URL is
            // configured.
            var descriptor = settings.CreateWhisperBaseAsset();

            using var fetcher = new HttpAssetStreamFetcher();

            if (!string.IsNullOrWhiteSpace(settings.ManifestUrl))
            {
                WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadFetchingManifest();
                var manifest = await FetchAssetManifestAsync(settings.ManifestUrl, fetcher, cts.Token);
                // The catalog is passed with its Whisper entry replaced by the settings
                // descriptor, so the manifest is applied on top of local settings, with
                // settings.BaseUrl as the base.
                var overrides = OnDemandAssetManifest.ApplyManifest(
                    OnDemandAssetCatalog.All.Select(asset => string.Equals(asset.Id, descriptor.Id, StringComparison.OrdinalIgnoreCase) ? descriptor : asset).ToArray(),
                    manifest,
                    settings.BaseUrl);
                // The lookup matches the catalog's WhisperBaseModel id. First throws if the
                // manifest result has no such entry, and the general catch below reports that.
                descriptor = overrides.First(d => d.Id.Equals(OnDemandAssetCatalog.WhisperBaseModel.Id, StringComparison.OrdinalIgnoreCase));
            }

            // Without a download URL there is nothing to fetch. Without a well-formed expected
            // SHA-256 the file cannot be checked, so both cases stop before any download.
            if (string.IsNullOrWhiteSpace(descriptor.DownloadUrl) ||
                !OnDemandAssetValidation.IsValidSha256Hex(descriptor.ExpectedSha256))
            {
                // The status text puts the directory from DataPaths.GetFileDirectory between two
                // localized fragments.
                WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadManifestNoSource() + DataPaths.GetFileDirectory() + Localization.UiStrings.VoiceDownloadManifestNoSourceHint();
                AppendDiagnostic(Localization.UiStrings.LogModelSkippedPrefix() + WhisperDownloadStatusText + Localization.UiStrings.LogSuffix());
                return;
            }

            WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadDownloading();
            var manager = new OnDemandAssetManager();
            // Progress<T> delivers reports through the synchronization context captured here, so
            // UpdateDownloadProgress runs there rather than on the download thread.
            var progress = new Progress<AssetDownloadProgress>(UpdateDownloadProgress);

            // The shared fetcher is reused here, so the manifest request and the model download go
            // through one HttpAssetStreamFetcher that is disposed when the method ends.
            var result = await manager.EnsureDownloadedAsync(
                descriptor,
                DataPaths.GetDataDirectory(),
                fetcher,
                progress,
                cts.Token);

            // Only Downloaded and AlreadyValid set the progress to 100. AlreadyValid is the only
            // case that writes no diagnostic line.
            switch (result.Status)
            {
                case AssetDownloadStatus.Downloaded:
                    WhisperDownloadProgressPercent = 100;
                    WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadReady() + Path.GetFileName(result.LocalPath);
                    // The log line records the local path, the formatted size and the hash the
                    // manager actually computed, as proof of what was stored.
                    AppendDiagnostic(string.Concat(
                        Localization.UiStrings.LogModelDownloadedPrefix(),
                        result.LocalPath,
                        Localization.UiStrings.LogModelDownloadedSizeLabel(),
                        FormatByteSize(result.BytesWritten),
                        Localization.UiStrings.LogModelDownloadedShaLabel(),
                        result.ActualSha256,
                        Localization.UiStrings.LogModelDownloadedSuffix()));
                    break;
                case AssetDownloadStatus.AlreadyValid:
                    WhisperDownloadProgressPercent = 100;
                    WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadAlreadyReady();
                    break;
                case AssetDownloadStatus.Cancelled:
                    WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadCancelled();
                    AppendDiagnostic(Localization.UiStrings.LogModelCancelled());
                    break;
                case AssetDownloadStatus.Failed:
                    WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadFailed() + result.Message;
                    AppendDiagnostic(Localization.UiStrings.LogModelFailedPrefix() + result.Message + Localization.UiStrings.LogSuffix());
                    break;
                case AssetDownloadStatus.ChecksumMismatch:
                    WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadChecksumMismatch() + result.Message;
                    AppendDiagnostic(Localization.UiStrings.LogModelChecksumPrefix() + result.Message + Localization.UiStrings.LogSuffix());
                    break;
                case AssetDownloadStatus.SizeMismatch:
                    WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadSizeMismatch() + result.Message;
                    AppendDiagnostic(Localization.UiStrings.LogModelSizeMismatchPrefix() + result.Message + Localization.UiStrings.LogSuffix());
                    break;
                case AssetDownloadStatus.ManifestInvalid:
                    WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadManifestInvalid() + result.Message;
                    AppendDiagnostic(Localization.UiStrings.LogModelManifestInvalidPrefix() + result.Message + Localization.UiStrings.LogSuffix());
                    break;
                case AssetDownloadStatus.InvalidDescriptor:
                    WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadInvalidDescriptor() + result.Message;
                    AppendDiagnostic(Localization.UiStrings.LogModelInvalidDescriptorPrefix() + result.Message + Localization.UiStrings.LogSuffix());
                    break;
                // Catches any status not listed above, so new enum values still produce a message.
                default:
                    WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadFetchFailed() + result.Message;
                    AppendDiagnostic(Localization.UiStrings.LogModelUnknownPrefix() + result.Message + Localization.UiStrings.LogSuffix());
                    break;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // The when filter only treats cancellation as user cancellation when this run's source
            // was cancelled. Other OperationCanceledException instances fall through to the
            // general error branch.
            WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadCancelled();
            AppendDiagnostic(Localization.UiStrings.LogModelCancelled());
        }
        catch (Exception ex)
        {
            WhisperDownloadStatusText = Localization.UiStrings.VoiceDownloadError() + ex.Message;
            AppendDiagnostic(Localization.UiStrings.LogModelExceptionPrefix() + ex.Message + Localization.UiStrings.LogSuffix());
        }
        finally
        {
            // The shared field is cleared only while it still points at this run's source, so a
            // source stored by a later run is left alone.
            if (ReferenceEquals(whisperDownloadCancellation, cts))
            {
                whisperDownloadCancellation = null;
            }
            IsDownloadingWhisperModel = false;
            // Disposed last, after the field no longer exposes it.
            cts.Dispose();
        }
    }

    /// <summary>
    /// Loads avatar paths and group display names for the given messages, then hands them to
    /// ApplyAvatarLookupResults. Results are discarded if the session changed meanwhile.
    /// </summary>
    private async Task LoadNativeContactAvatarsAsync(
        WeChatAccountInfo account,
        string dataPath,
        int generation,
        IOfflineDataStore dataStore,
        ISessionMonitorService monitorService,
        SessionInfo monitoredSession,
        CancellationToken timelineToken,
        List<MessageInfo> messages)
    {
        // Returns early when there are no messages or the store cannot supply avatars.
        if (messages.Count == 0 || dataStore is not IAvatarDataStore avatarDataStore)
        {
            return;
        }

        try
        {
            var isGroupChat = monitoredSession.IsGroup;
            // The case-insensitive set removes duplicates, so each name is queried once.
            var usernames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(monitoredSession.Username))
            {
                usernames.Add(monitoredSession.Username);
            }
            // Values from EnumerateAccountPaths are treated as usernames and later used as keys
            // into the avatar map.
            foreach (var username in EnumerateAccountPaths(account))
            {
                usernames.Add(username);
            }
            // In groups, every non-self sender name is added, so member avatars come back in the
            // same query.
            if (isGroupChat)
            {
                foreach (var message in messages)
                {
                    if (!message.IsSender && !string.IsNullOrWhiteSpace(message.SenderName))
                    {
                        usernames.Add(message.SenderName);
                    }
                }
            }

            var avatarPaths = await avatarDataStore.GetAvatarPathsAsync(usernames, timelineToken);
            Dictionary<string, string>? chatroomMemberBase = null;
            IReadOnlyDictionary<string, ChatroomMemberNameRecord>? chatroomMemberRecords = null;
            if (isGroupChat)
            {
                var dispatcher = Application.Current?.Dispatcher;
                // BuildUsernameDisplayMap runs directly when there is no dispatcher or the caller
                // is already on it. Otherwise it is marshalled to the dispatcher at Background
                // priority.
                chatroomMemberBase = dispatcher is null || dispatcher.CheckAccess()
                    ? BuildUsernameDisplayMap()
                    : await dispatcher.InvokeAsync(BuildUsernameDisplayMap, DispatcherPriority.Background);

                if (dataStore is IChatroomMemberDataStore chatroomMemberDataStore)
                {
                    // Only sender names that pass LooksLikeWeChatAccountReference are sent to the
                    // member-name query.
                    var senderUsernames = messages
                        .Where(m => !m.IsSender && LooksLikeWeChatAccountReference(m.SenderName))
                        .Select(m => m.SenderName!)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // An empty set skips the query, leaving chatroomMemberRecords null.
                    if (senderUsernames.Count > 0)
                    {
                        chatroomMemberRecords = await chatroomMemberDataStore.GetChatroomMemberNamesAsync(
                            monitoredSession.Username,
                            senderUsernames,
                            timelineToken);
                    }
                }
            }

            // The awaits above may have outlasted the conversation they were for. This check
            // compares every captured input against the current state, and on a mismatch the
            // results are dropped.
            if (!IsSessionCurrent(
                account,
                dataPath,
                generation,
                dataStore,
                monitorService,
                monitoredSession,
                timelineToken))
            {
                return;
            }

            // The first account identity, in enumeration order, that has an avatar wins. If none
            // does, selfAvatar stays null.
            string? selfAvatar = null;
            foreach (var username in EnumerateAccountPaths(account))
            {
                if (avatarPaths.TryGetValue(username, out var path))
                {
                    selfAvatar = path;
                    break;
                }
            }
            // sender stays null when the session username has no avatar entry.
            avatarPaths.TryGetValue(monitoredSession.Username, out var sender);

            Action apply = () => ApplyAvatarLookupResults(
                monitoredSession,
                messages,
                isGroupChat,
                avatarPaths,
                chatroomMemberBase,
                chatroomMemberRecords,
                selfAvatar,
                sender);

            // ApplyAvatarLookupResults is invoked on the UI dispatcher, or directly when there is
            // none or the call is already on it.
            var uiDispatcher = Application.Current?.Dispatcher;
            if (uiDispatcher is null || uiDispatcher.CheckAccess())
            {
                apply();
            }
            else
            {
                await uiDispatcher.InvokeAsync(apply, DispatcherPriority.Background);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation is swallowed silently by the catch above. Any other failure is logged
            // and not rethrown, so a failed avatar load never interrupts the timeline.
            AppendDiagnostic(Localization.UiStrings.LogLoadAvatarFailedPrefix() + ex.Message + Localization.UiStrings.LogSuffix());
        }
    }
}
