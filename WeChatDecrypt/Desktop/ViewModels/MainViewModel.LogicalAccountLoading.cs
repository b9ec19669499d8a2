/*
 * Loads chat data for the main window from the logical read store along two paths: the account
 * overview (sessions, avatars, per-type counts) and one fifty-message page of a single session
 * with its sender avatars and display names. Both paths capture accountVersion and the current
 * store before awaiting, and drop their results if either has changed meanwhile, so a late reply
 * never overwrites a newer account. Each load owns a cancellation source kept in a shared field.
 * Its finally block clears the loading state only while that field still holds its own source,
 * which leaves a newer load's state intact.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private async Task LoadSessionPageAsync(SessionInfo session, int pageIndex, string? cursor)
    {
        // Snapshot of accountVersion; comparing it after each await discards a page read for an
        // account that was switched away from during the read.
        var generation = accountVersion;
        var store = logicalReadStore;
        if (store is null || session is null) return;

        CancelArchiveScan();
        using var cts = new CancellationTokenSource();
        try
        {
            // Storing the source here lets a later cancel stop this read, because its token goes
            // to both store calls.
            importCancelSource = cts;
            isMessagesLoading = true;
            RaiseViewPropertiesChanged();

            // Page zero starts a new view, so the list is emptied at once; other pages keep the
            // old rows visible until the replacement below.
            if (pageIndex == 0)
                Messages.Clear();

            string filter = ActiveMessageTypeFilter;
            // Maps the active filter label to a numeric message type; a label matching none of the
            // four leaves the type null.
            int? messageType = filter == Localization.UiStrings.PE() ? 1
                : filter == Localization.UiStrings.dD() ? 3
                : filter == Localization.UiStrings.dh() ? 34
                : filter == Localization.UiStrings.rG() ? 49
                : null;
            LogicalMessageQuery query = new LogicalMessageQuery(messageType, appliedChatDateStart, appliedChatDateEnd, false, null);
            var page = await store.ReadPageAsync(session, pageIndex, 50, cursor, query, cts.Token);
            if (logicalReadStore is null || generation != accountVersion) return;

            // The page is reversed before projection, so rows appear in the opposite order to the
            // store's page, and grouping runs on that reversed order.
            var projector = new LogicalMessagePageProjector { ReadStore = store, Owner = this, Revision = generation, Session = session, Cancellation = cts };
            var messages = page.Messages.Reverse().Select(projector.ProjectMessage).ToList();
            UpdateMessageGrouping(messages, session.IsGroup, null, null);

            // One presentation read covers every sender name on the page plus the session's own
            // username, which one-to-one chats use as the sender below.
            var presentation = await store.ReadPresentationAsync(session, messages.SelectMany(projector.GetSenderNames).Append(session.Username), cts.Token);
            if (logicalReadStore is null || generation != accountVersion) return;

            foreach (var msg in messages)
            {
                // In a group each message's own sender is used; otherwise every message is
                // attributed to the session's username.
                var senderUsername = session.IsGroup ? msg.SenderName : session.Username;
                // The first sender name with a known avatar wins; if none matches, the projected
                // avatar path stays.
                foreach (var avatarId in projector.GetSenderNames(msg))
                {
                    if (presentation.Avatars.TryGetValue(avatarId, out var avatarPath))
                    {
                        msg.SenderAvatarPath = avatarPath;
                        break;
                    }
                }
                // Prefers the group alias, then the remark, then the nickname, skipping blank
                // ones; for example, an empty alias and remark "Bob" give "Bob", and all blank
                // falls back to the raw username.
                if (presentation.Members.TryGetValue(senderUsername, out var member))
                    msg.SenderDisplayName = new[] { member.GroupAlias, member.Remark, member.NickName }
                        .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? senderUsername;
            }

            Messages.Clear();
            foreach (var m in messages)
                Messages.Add(m);

            logicalPageIndex = pageIndex;
            logicalTotalCount = page.TotalCount;
            // The page's revision becomes the cursor handed back on the next read.
            logicalCursor = page.Revision;
            StatusMessage = Localization.UiStrings.baE() + messages.Count + Localization.UiStrings.bae() +
                page.DecodedCount + Localization.UiStrings.baF() + (page.TotalCount - page.DecodedCount) + Localization.UiStrings.Nq();
        }
        catch (LogicalMessageRevisionChangedException)
        {
            // A changed revision resets the view to page zero with no cursor, but only while the
            // account is still current.
            if (logicalReadStore is not null && generation == accountVersion)
            {
                Messages.Clear();
                logicalPageIndex = 0;
                logicalCursor = null;
                StatusMessage = Localization.UiStrings.baf();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (logicalReadStore is not null && generation == accountVersion)
            {
                Messages.Clear();
                StatusMessage = Localization.UiStrings.baG() + ex.Message;
            }
        }
        finally
        {
            // Only the load that still owns the field may clear it, so a newer load's spinner is
            // not switched off early.
            if (ReferenceEquals(importCancelSource, cts))
            {
                importCancelSource = null;
                isMessagesLoading = false;
                RaiseViewPropertiesChanged();
            }
        }
    }

    private async Task OpenSourceAsync(
        string username,
        int offset,
        string? cursor = null)
    {
        // First throws if no session matches the username case-insensitively, and nothing here
        // catches that.
        anchorSession = allSessions.First(session => string.Equals(session.Username, username, StringComparison.OrdinalIgnoreCase));
        OnPropertyChanged(Localization.UiStrings.awR());
        await LoadSessionPageAsync(anchorSession, offset, cursor);
    }

    private async Task<bool> LoadLogicalAccountAsync()
    {
        var store = logicalReadStore;
        if (store is null) return false;
        var generation = accountVersion;
        // Any earlier overview load is cancelled before this one claims extractionCancelSource.
        extractionCancelSource?.Cancel();
        using var cts = new CancellationTokenSource();
        try
        {
            extractionCancelSource = cts;
            isMessagesLoading = true;
            RaiseViewPropertiesChanged();
            var snapshot = await store.LoadAsync(cts.Token);
            // Besides the version, the store instance itself must still be the active one.
            if (!ReferenceEquals(store, logicalReadStore) || generation != accountVersion) return false;
            var presentation = await store.ReadPresentationAsync(
                new SessionInfo(), snapshot.Sessions.Select(static s => s.Username), cts.Token);
            if (!ReferenceEquals(store, logicalReadStore) || generation != accountVersion) return false;
            foreach (var session in snapshot.Sessions)
            {
                if (presentation.Avatars.TryGetValue(session.Username, out var avatarPath))
                    session.AvatarPath = avatarPath;
            }
            // The new collection is installed first, so the count refresh and filter that follow
            // work on it.
            allSessions = new ObservableCollection<SessionInfo>(snapshot.Sessions);
            SetSessionSource(allSessions);
            RefreshCategoryCounts();
            LoadDeletedFriendClues();
            ApplySessionFilter();
            HasOfflineData = snapshot.Sessions.Count > 0;
            messageTypeCounts = snapshot.TypeCounts;
            TotalCachedMessageCount = snapshot.TotalDecodedMessages;
            RefreshStatusProperties();
            IsArchivedDeletedEvidenceOpen = false;
            ArchivedDeletedEvidenceItems.Clear();
            ArchiveCoverageText = Localization.UiStrings.bag();
            StatusMessage = Localization.UiStrings.baH() + snapshot.Sessions.Count + Localization.UiStrings.bah() +
                snapshot.TotalDecodedMessages.ToString(Localization.UiStrings.Jq()) + Localization.UiStrings.baI();
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation reports failure and leaves the view untouched.
            return false;
        }
        catch (Exception ex)
        {
            // Clearing on error checks only that the store is still active; unlike the success
            // path, the account version is not compared.
            if (ReferenceEquals(store, logicalReadStore))
            {
                allSessions.Clear();
                LoadDeletedFriendClues();
                Messages.Clear();
                ApplySessionFilter();
                HasOfflineData = false;
                TotalCachedMessageCount = 0;
                StatusMessage = Localization.UiStrings.bai() + ex.Message;
            }
            return false;
        }
        finally
        {
            if (ReferenceEquals(extractionCancelSource, cts))
            {
                extractionCancelSource = null;
                isMessagesLoading = false;
                RaiseViewPropertiesChanged();
            }
        }
    }
}
