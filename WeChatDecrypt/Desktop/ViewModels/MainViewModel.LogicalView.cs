using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MediaResolving;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using LocalizedStrings = LocalizedText.LocalizedStrings;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// The merged (logical) account view and its data source choice. The merged view reads the logical
/// account that holds the selected account through LoadLogicalAccountAsync; choosing one of its
/// sources shows that source's own account through LoadViewSourceAsync.
/// </summary>
public partial class MainViewModel
{
    private ICommand? openLogicalViewCommand;

    public ICommand OpenLogicalViewCommand =>
        openLogicalViewCommand ??= new AsyncRelayCommand(OpenLogicalViewAsync, () => CanSwitchAccount && SelectedAccount is not null);

    /// <summary>The data source shown; choosing another one of ViewSources switches to its account.</summary>
    public AccountSourceChoice? SelectedAccountSource
    {
        get => selectedAccountSource;
        set
        {
            if (value is not null && !ReferenceEquals(value, selectedAccountSource))
            {
                _ = LoadViewSourceAsync(value);
            }
        }
    }

    /// <summary>Opens the merged view whose sources hold the selected account, as the merge review recorded it.</summary>
    private async Task OpenLogicalViewAsync()
    {
        var account = SelectedAccount;
        if (account is null || !CanSwitchAccount)
        {
            return;
        }

        AccountViewChoice? view;
        try
        {
            var inventory = AccountMergeSourceInventory.Create(
                Accounts.ToArray(),
                AndroidWechatBackupAccountRegistry.Load(AndroidWechatBackupAccountRegistry.DefaultRegistryFilePath),
                IosBackupAccountRegistry.Load(IosBackupAccountRegistry.DefaultRegistryFilePath),
                item => global::Records.DataPaths.GetAccountCacheDatabasePath(item.DataIsolationKey));
            var filter = new LogicalMemberFilter { SourceChoices = new Dictionary<string, AccountSourceChoice>(StringComparer.Ordinal) };
            foreach (var reviewSource in inventory.Sources)
            {
                if (Accounts.FirstOrDefault(new CachePathFilter { ReviewSource = reviewSource }.MatchesCachePath) is { } sourceAccount)
                {
                    filter.SourceChoices[reviewSource.Source.SourceId] = new AccountSourceChoice(reviewSource.Source.SourceId, sourceAccount);
                }
            }

            view = LogicalAccountRegistry.Read(LogicalAccountRegistry.DefaultRegistryFilePath).LogicalAccounts
                .Where(filter.AllMembersHaveSource)
                .Select(entry =>
                {
                    var sources = entry.Members.Select(filter.GetSourceChoice).ToList();
                    return new AccountViewChoice(
                        string.Join(" + ", sources.Select(source => source.DisplayName)),
                        entry.LogicalId,
                        sources,
                        sources.Select(source => inventory.Sources.First(item => item.Source.SourceId == source.SourceId).Source).ToList());
                })
                .FirstOrDefault(new AccountSourceMatcher { KnownAccounts = new[] { account } }.HasMatchingSource);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            // A conflicting inventory or a registry that can't be read leaves the current view.
            StatusMessage = ex.Message;
            return;
        }

        if (view is null)
        {
            StatusMessage = App.CurrentLanguage == "zh" ? "当前账号不在任何已合并的账号中" : "The selected account is in no merged account";
            return;
        }

        ViewSources.Clear();
        foreach (var source in view.Sources)
        {
            ViewSources.Add(source);
        }

        selectedAccountSource = null;
        OnPropertyChanged(nameof(SelectedAccountSource));
        var workflow = new AccountMergeWorkflow(
            LogicalAccountRegistry.DefaultRegistryFilePath,
            Path.Combine(CacheKeyBuilder.DataDirectory(), LocalizedStrings.DA()),
            null);
        logicalReadStore = new LogicalAccountReadStore(
            workflow, view.Inventory, view.LogicalId, view.Sources[0].SourceId, view.Sources.Select(source => source.SourceId));
        OnPropertyChanged(nameof(IsLogicalView));
        await LoadLogicalAccountAsync();
    }

    /// <summary>Shows each session's archived deletion-evidence count and where the live archive begins.</summary>
    private async Task LoadArchiveStatsAsync(IReadOnlyList<SessionInfo> sessions)
    {
        if (offlineDataStore is not OfflineDataStore store || SelectedAccount is not { } account)
        {
            return;
        }

        var check = new SelectionStateCheck { SelectionToken = accountGeneration, SelectionOwnerViewModel = this, SelectionAccount = account, SelectionStore = store };
        var stats = new OfflineStatsContext { StatsDataStore = store };
        try
        {
            var counts = await stats.LoadArchivedDeletedCounts();
            if (!check.IsSelectionCurrentCheck())
            {
                return;
            }

            foreach (var session in sessions)
            {
                if (counts.TryGetValue(session.Username, out var count))
                {
                    session.ArchivedDeletedCount = (int)count;
                }
            }

            var start = await stats.LoadLiveArchiveStartTime();
            if (check.IsSelectionCurrentGuard())
            {
                ArchiveCoverageText = start is { } seconds
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture)
                    : string.Empty;
            }
        }
        catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            AppendDiagnostic(ex.Message);
        }
    }
}
