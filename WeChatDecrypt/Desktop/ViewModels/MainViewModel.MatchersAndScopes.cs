/*
 * Nested helper classes for the main view model that each hold a few captured values and expose
 * small predicates, projections and async callbacks used by LINQ queries and background tasks.
 * BuildDeletedFriendClue turns a session into a deleted-friend clue input, and the Export*CsvAsync
 * methods read iOS records from an OfflineDataStore and pass them to IosPhoneDataCsvExport.
 * Several context classes store the owner, account, data store and mode seen when work began, and
 * ask the owner's IsSameLoadGeneration whether those still hold. LogicalMessagePageProjector checks that a
 * message page still matches the owner's state and turns merged logical messages into read-only
 * MessageInfo objects labelled with their source accounts. The remaining classes compare source
 * ids, usernames, cache paths and account membership.
 */
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.Models;
using WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

namespace WeChatDecrypt.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private sealed partial class DelegateMethods
    {
        /// <summary>
        /// Username, display name and message count are copied unchanged; only the alias and the
        /// timestamp are normalized, and the evidence list always holds exactly one UiStrings
        /// value.
        /// </summary>
        internal WeChatDecrypt.Recovery.Core.Recovery.DeletedFriendClueInput BuildDeletedFriendClue(WeChatDecrypt.Desktop.Models.SessionInfo session)
        {
            WeChatDecrypt.Recovery.Core.Recovery.DeletedFriendClueInput clue = new WeChatDecrypt.Recovery.Core.Recovery.DeletedFriendClueInput();
            clue.UserName = session.Username;
            string alias = session.Alias;
            // The alias is kept only when it is non-null, not blank and does not start with the
            // string from UiStrings.lP() (compared ignoring case); otherwise the clue gets an
            // empty string, never null. For example, an alias of "   " becomes empty.
            clue.Alias = alias != null && !string.IsNullOrWhiteSpace(alias) && !alias.StartsWith(global::Localization.UiStrings.lP(), System.StringComparison.OrdinalIgnoreCase) ? alias : string.Empty;
            clue.DisplayName = session.DisplayName;
            clue.HistoricalMessageCount = session.MessageCount;
            System.Nullable<System.DateTime> lastMessageTime = session.LastMessageTime;
            if (lastMessageTime.HasValue)
            {
                System.DateTime time = lastMessageTime.GetValueOrDefault();
                // For offline sessions, a time whose Kind is Unspecified is marked as UTC before
                // wrapping, so a 12:00 value becomes 12:00 with a zero offset; for non-offline
                // sessions the DateTimeOffset constructor reads an Unspecified or Local time with
                // the local machine offset.
                clue.LatestMessageTimestamp = new System.DateTimeOffset(session.IsOffline && time.Kind == System.DateTimeKind.Unspecified ? System.DateTime.SpecifyKind(time, System.DateTimeKind.Utc) : time);
            }
            else
            {
                // A session without a last message time gives a clue with a null timestamp.
                clue.LatestMessageTimestamp = null;
            }

            clue.EvidenceSources = new string[] { global::Localization.UiStrings.Bwb() };
            return clue;
        }

        internal System.Nullable<System.DateTime> GetLastMessageTime(WeChatDecrypt.Desktop.Models.SessionInfo session)
        {
            return session.LastMessageTime;
        }

        internal string GetDisplayName(WeChatDecrypt.Desktop.Models.SessionInfo session)
        {
            return session.DisplayName;
        }

        /// <summary>
        /// Same result as GetDisplayName: both return DisplayName with no fallback to the username
        /// when it is empty.
        /// </summary>
        internal string GetDisplayLabel(WeChatDecrypt.Desktop.Models.SessionInfo session)
        {
            return session.DisplayName;
        }

        internal string GetUsername(WeChatDecrypt.Desktop.Models.SessionInfo session)
        {
            return session.Username;
        }

        internal bool MatchesAssetId(WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets.OnDemandAssetDescriptor asset)
        {
            // Ordinal comparison, so the asset id must match the UiStrings value exactly,
            // including case.
            return string.Equals(asset.Id, global::Localization.UiStrings.adA(), System.StringComparison.Ordinal);
        }

        /// <summary>
        /// The records are fully fetched from the store before the exporter is called; the long
        /// returned is whatever the exporter returns. The four methods below follow the same
        /// pattern for their record types.
        /// </summary>
        internal async System.Threading.Tasks.Task<long> ExportBookmarksAsync(WeChatDecrypt.Desktop.Services.OfflineDataStore dataStore, string exportPath)
        {
            return await WeChatDecrypt.Desktop.Services.IosPhoneDataCsvExport.ExportBookmarksAsync(exportPath, await dataStore.GetIosBookmarksAsync());
        }

        internal async System.Threading.Tasks.Task<long> ExportCalendarEventsAsync(WeChatDecrypt.Desktop.Services.OfflineDataStore dataStore, string exportPath)
        {
            return await WeChatDecrypt.Desktop.Services.IosPhoneDataCsvExport.ExportCalendarEventsAsync(exportPath, await dataStore.GetIosCalendarEventsAsync());
        }

        internal async System.Threading.Tasks.Task<long> ExportNotesAsync(WeChatDecrypt.Desktop.Services.OfflineDataStore dataStore, string exportPath)
        {
            return await WeChatDecrypt.Desktop.Services.IosPhoneDataCsvExport.ExportNotesAsync(exportPath, await dataStore.GetIosNotesAsync());
        }

        internal async System.Threading.Tasks.Task<long> ExportRemindersAsync(WeChatDecrypt.Desktop.Services.OfflineDataStore dataStore, string exportPath)
        {
            return await WeChatDecrypt.Desktop.Services.IosPhoneDataCsvExport.ExportRemindersAsync(exportPath, await dataStore.GetIosRemindersAsync(default));
        }

        internal async System.Threading.Tasks.Task<long> ExportVoiceMemosAsync(WeChatDecrypt.Desktop.Services.OfflineDataStore dataStore, string exportPath)
        {
            return await WeChatDecrypt.Desktop.Services.IosPhoneDataCsvExport.ExportVoiceMemosAsync(exportPath, await dataStore.GetIosVoiceMemosAsync());
        }
    }

    /// <summary>
    /// Holds the owner, account, data store and mode captured together; IsMatch passes all of them
    /// to the owner's IsSameLoadGeneration.
    /// </summary>
    private sealed class AccountMatchContext
    {
        public MainViewModel Owner;
        public WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo Account;
        public WeChatDecrypt.Desktop.Services.OfflineDataStore DataStore;
        /// <summary>
        /// Passed through unchanged to IsSameLoadGeneration; its meaning is defined there.
        /// </summary>
        public int Mode;

        internal bool IsMatch()
        {
            return Owner.IsSameLoadGeneration(Account, DataStore, Mode);
        }
    }

    /// <summary>
    /// Same fields and the same generation check as AccountMatchContext.
    /// </summary>
    private sealed class AccountMatchContextAlt
    {
        public MainViewModel Owner;
        public WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo Account;
        public WeChatDecrypt.Desktop.Services.OfflineDataStore DataStore;
        public int Mode;

        internal bool IsMatch()
        {
            return Owner.IsSameLoadGeneration(Account, DataStore, Mode);
        }
    }

    private sealed class SmsExportScope
    {
        public WeChatDecrypt.Desktop.Services.OfflineDataStore DataStore;
        public MainViewModel Owner;
        public WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo Account;
        public int Mode;

        /// <summary>
        /// The offset and cancellation token are forwarded unchanged; the store decides what the
        /// offset selects.
        /// </summary>
        internal System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<WeChatDecrypt.Desktop.Models.IosSmsRecord>> FetchSmsRecords(long offset, System.Threading.CancellationToken cancellationToken)
        {
            return DataStore.GetIosSmsRecordsAsync(offset, cancellationToken);
        }

        internal bool IsMatch()
        {
            return Owner.IsSameLoadGeneration(Account, DataStore, Mode);
        }
    }

    private sealed class AccountScanContext
    {
        public MainViewModel Owner;
        public WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo Account;
        public WeChatDecrypt.Desktop.Services.OfflineDataStore DataStore;
        public int Mode;

        internal bool IsMatch()
        {
            return Owner.IsSameLoadGeneration(Account, DataStore, Mode);
        }
    }

    /// <summary>
    /// Adds a Path to the generation check; PhotoExportContext reads this Path as the source
    /// location for the photo export.
    /// </summary>
    private sealed class IosExportScope
    {
        public string Path;
        public MainViewModel Owner;
        public WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo Account;
        public WeChatDecrypt.Desktop.Services.OfflineDataStore DataStore;
        public int Mode;

        internal bool IsMatch()
        {
            return Owner.IsSameLoadGeneration(Account, DataStore, Mode);
        }
    }

    private sealed class PhotoExportContext
    {
        public System.Collections.Generic.IReadOnlyList<WeChatDecrypt.Desktop.Models.IosPhotoRecord> Photos2;
        public string OutputDirectory;
        public MainViewModel.IosExportScope ScanContext;

        /// <summary>
        /// ScanContext must be set before this is called, since its Path is read here.
        /// </summary>
        internal System.Threading.Tasks.Task<WeChatDecrypt.Desktop.Services.IosPhotoExportService.Result> ExportPhotos()
        {
            return WeChatDecrypt.Desktop.Services.IosPhotoExportService.ExportAsync(ScanContext.Path, Photos2, OutputDirectory);
        }
    }

    private sealed class SessionFilterContext
    {
        public string Username;

        internal bool MatchesUsername(WeChatDecrypt.Desktop.Models.SessionInfo session)
        {
            // String equality is ordinal and case-sensitive; a null session username matches only
            // a null Username.
            return session.Username == Username;
        }
    }

    private sealed class MessageSourceFilter
    {
        public WeChatDecrypt.Desktop.Models.MessageInfo Message;

        internal bool MatchesSourceId(AccountSourceChoice source)
        {
            // True when the choice's source id equals the primary source id recorded on the
            // captured message.
            return source.SourceId == Message.LogicalPrimarySourceId;
        }

        internal bool MatchesSessionUsername(WeChatDecrypt.Desktop.Models.SessionInfo session)
        {
            return session.Username == Message.Username;
        }
    }

    private sealed class LogicalMemberFilter
    {
        public System.Collections.Generic.Dictionary<string, AccountSourceChoice> SourceChoices;
        public System.Collections.Generic.HashSet<WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo> ExcludedAccounts;
        public System.Func<WeChatDecrypt.Desktop.Services.LogicalMember, bool> MemberHasSourceFilter;
        public System.Func<WeChatDecrypt.Desktop.Services.LogicalAccountEntry, bool> EntryPredicate;
        public System.Func<WeChatDecrypt.Desktop.Services.LogicalMember, AccountSourceChoice> MemberToChoice;
        public System.Func<WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo, bool> ExcludedFilter;

        /// <summary>
        /// True only when the entry has more than one member and every member's SourceId is a key
        /// in SourceChoices. A single-member or empty entry returns false even if its source is
        /// known; members with ids A and B against choices {A} also return false. The predicate is
        /// built once and stored in MemberHasSourceFilter.
        /// </summary>
        internal bool AllMembersHaveSource(WeChatDecrypt.Desktop.Services.LogicalAccountEntry entry)
        {
            if (entry.Members.Count > 1)
            {
                return System.Linq.Enumerable.All<WeChatDecrypt.Desktop.Services.LogicalMember>(entry.Members, MemberHasSourceFilter ?? (MemberHasSourceFilter = new System.Func<WeChatDecrypt.Desktop.Services.LogicalMember, bool>(this.HasSourceChoice)));
            }

            return false;
        }

        internal bool HasSourceChoice(WeChatDecrypt.Desktop.Services.LogicalMember member)
        {
            return SourceChoices.ContainsKey(member.SourceId);
        }

        internal AccountSourceChoice GetSourceChoice(WeChatDecrypt.Desktop.Services.LogicalMember member)
        {
            // The dictionary indexer throws when the id is missing, so callers need the
            // HasSourceChoice check first.
            return SourceChoices[member.SourceId];
        }

        internal bool IsNotExcluded(WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo account)
        {
            // HashSet membership uses the equality of WeChatAccountInfo.
            return !ExcludedAccounts.Contains(account);
        }
    }

    private sealed class CachePathFilter
    {
        public WeChatDecrypt.Desktop.Services.MergeReviewSource ReviewSource;

        internal bool MatchesCachePath(WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo account)
        {
            // Compares the account files directory built from the account's DataIsolationKey with
            // the review source's cache path, ignoring case; the strings must otherwise match
            // exactly, so a trailing separator on only one side makes them unequal.
            return string.Equals(global::Records.DataPaths.GetAccountCacheDatabasePath(account.DataIsolationKey), ReviewSource.Source.CachePath, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class AccountSourceMatcher
    {
        public System.Collections.Generic.IReadOnlyCollection<WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo> KnownAccounts;
        public System.Func<AccountSourceChoice, bool> SourceMatcher;

        internal bool HasMatchingSource(AccountViewChoice view)
        {
            // True when any of the view's sources has an Account found in KnownAccounts; a view
            // with no sources gives false. The predicate is built once and stored in
            // SourceMatcher.
            return System.Linq.Enumerable.Any<AccountSourceChoice>(view.Sources, SourceMatcher ?? (SourceMatcher = new System.Func<AccountSourceChoice, bool>(this.IsKnownAccount)));
        }

        internal bool IsKnownAccount(AccountSourceChoice source)
        {
            return System.Linq.Enumerable.Contains(KnownAccounts, source.Account);
        }
    }

    private sealed class LogicalMessagePageProjector
    {
        public WeChatDecrypt.Desktop.Services.LogicalAccountReadStore ReadStore;
        public MainViewModel Owner;
        public int Revision;
        public WeChatDecrypt.Desktop.Models.SessionInfo Session;
        public System.Threading.CancellationTokenSource Cancellation;
        public System.Func<WeChatDecrypt.Desktop.Services.MessageSourceContribution, string> SourceLabelSelector;

        internal bool IsStillCurrent()
        {
            // The page stays current only while the owner still uses the same read store instance,
            // the account version is unchanged, the same session object is selected and the token
            // is not cancelled; any change makes this false.
            return ReadStore == Owner.logicalReadStore && Revision == Owner.accountVersion && Session == Owner.SelectedSession && !Cancellation.IsCancellationRequested;
        }

        internal WeChatDecrypt.Desktop.Models.MessageInfo ProjectMessage(WeChatDecrypt.Desktop.Services.ProjectedLogicalMessage projected)
        {
            WeChatDecrypt.Desktop.Models.MessageInfo message = projected.Primary;
            message.IsLogicalReadOnly = true;
            // The first source counts as the primary one, so every projected message needs at
            // least one source or the index throws.
            message.LogicalPrimarySourceId = projected.Sources[0].SourceId;
            // For a group whose primary source has a nonzero Channel, the content is replaced by
            // StripSenderPrefix's result, and the name it outputs fills SenderName only when that
            // is blank and the name is not null.
            if (Session.IsGroup && projected.Sources[0].Channel != 0)
            {
                string senderName;
                message.Content = WeChatDecrypt.Desktop.Services.LogicalMessageProjector.StripSenderPrefix(message.Content, out senderName);
                if (string.IsNullOrWhiteSpace(message.SenderName) && senderName != null)
                {
                    message.SenderName = senderName;
                }
            }

            // The label starts with the UiStrings.BwC() value, followed by each source's account
            // id (or raw source id) joined with the UiStrings.Od() value. Distinct removes
            // repeats, so two sources that resolve to the same account id show it once. The
            // selector is built once and stored.
            message.LogicalSourceLabel = string.Concat(global::Localization.UiStrings.BwC(), string.Join(global::Localization.UiStrings.Od(), System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select<WeChatDecrypt.Desktop.Services.MessageSourceContribution, string>(projected.Sources, SourceLabelSelector ?? (SourceLabelSelector = new System.Func<WeChatDecrypt.Desktop.Services.MessageSourceContribution, string>(this.GetSourceAccountId))))));
            // Flag texts are appended in a fixed order: suspected duplicate, then content
            // conflict, then direction conflict.
            if (projected.SuspectedDuplicate)
            {
                message.LogicalSourceLabel += global::Localization.UiStrings.Bwc();
            }
            if (projected.ContentConflict)
            {
                message.LogicalSourceLabel += global::Localization.UiStrings.BwD();
            }
            if (projected.DirectionConflict)
            {
                message.LogicalSourceLabel += global::Localization.UiStrings.Bwd();
                // A direction conflict also marks the message's direction as unknown.
                message.IsDirectionUnknown = true;
            }

            // File, thumbnail, resource and recovered recalled text are cleared on every projected
            // message, so none of them are shown for merged read-only messages.
            message.FilePath = null;
            message.ThumbnailPath = null;
            message.ResourceId = null;
            message.RecoveredRecalledText = null;
            return message;
        }

        internal string GetSourceAccountId(WeChatDecrypt.Desktop.Services.MessageSourceContribution contribution)
        {
            MainViewModel.SourceIdMatcher matcher = new MainViewModel.SourceIdMatcher();
            matcher.Source = contribution;
            // Takes the first view source whose SourceId equals the contribution's; with no match,
            // or a null AccountId, the contribution's own SourceId is used.
            return System.Linq.Enumerable.FirstOrDefault<AccountSourceChoice>(Owner.ViewSources, new System.Func<AccountSourceChoice, bool>(matcher.MatchesSourceIdOf))?.Account.AccountId ?? matcher.Source.SourceId;
        }

        /// <summary>
        /// A received message yields one name: the sender name in a group, else the session
        /// username. A sent message looks up the view source matching its primary source id; with
        /// no match the result is empty, otherwise it is the account's paths plus the owner value
        /// when the owner namespace is MacOsWeChatId.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<string> GetSenderNames(WeChatDecrypt.Desktop.Models.MessageInfo message)
        {
            MainViewModel.PrimarySourceMatcher matcher = new MainViewModel.PrimarySourceMatcher();
            matcher.Message = message;
            if (!matcher.Message.IsSender)
            {
                return new string[] { Session.IsGroup ? matcher.Message.SenderName : Session.Username };
            }

            WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo account = System.Linq.Enumerable.FirstOrDefault<AccountSourceChoice>(Owner.ViewSources, new System.Func<AccountSourceChoice, bool>(matcher.MatchesPrimarySource))?.Account;
            if (account == null)
            {
                return System.Array.Empty<string>();
            }

            return System.Linq.Enumerable.Concat(MainViewModel.EnumerateAccountPaths(account), account.Owner.Namespace == WeChatDecrypt.Recovery.Core.Models.OwnerNamespace.MacOsWeChatId ? new string[] { account.Owner.Value } : System.Array.Empty<string>());
        }
    }

    private sealed class SourceIdMatcher
    {
        public WeChatDecrypt.Desktop.Services.MessageSourceContribution Source;

        internal bool MatchesSourceIdOf(AccountSourceChoice choice)
        {
            // Plain string equality on source ids, ordinal and case-sensitive.
            return choice.SourceId == Source.SourceId;
        }
    }

    private sealed class PrimarySourceMatcher
    {
        public WeChatDecrypt.Desktop.Models.MessageInfo Message;

        internal bool MatchesPrimarySource(AccountSourceChoice choice)
        {
            // Compares against LogicalPrimarySourceId, which ProjectMessage sets from the first
            // source.
            return choice.SourceId == Message.LogicalPrimarySourceId;
        }
    }
}
