/*
 * Shows deleted-friend clues from DeletedFriendClueAnalyzer as rows that can be filtered, and
 * blocks row actions and export unless an optional DeliveryGate reports membership for the
 * DeletedFriends module. Load builds one row per summary item. ApplyFilter then asks the analyzer
 * which items match the current filter and keeps the rows wrapping those items.
 * RefreshMembershipPresentation re-reads membership and pushes the restriction flag into every
 * row. ExportToAsync writes to a temporary file on a worker thread, checks membership again, and
 * moves the file over the destination while holding a delivery lease. The lease is completed on
 * success and aborted otherwise, and an interlocked flag lets only one export run at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Desktop.ViewModels;
public sealed class DeletedFriendsClueViewModel : ViewModelBase
{
    public const string ComplianceText = "仅从本机历史数据库残余联系人、共同群聊与消息索引提取可核实线索，全程离线只读，不主动探测服务器";
    public const string AddBackAdviceText = "优先通过共同群聊发起好友申请或备注身份；已支持把该好友历史聊天与转账打包为证据时间线";
    private static readonly string PreviewRestrictedMessage = ProductShell.BuildModuleUpgradePrompt(ModuleAccess.DeletedFriends);

    /// <summary>
    /// A null gate counts as no membership in both the constructor and
    /// RefreshMembershipPresentation, so a view model built without one stays restricted and
    /// ExportToAsync refuses to export.
    /// </summary>
    private readonly DeliveryGate? deliveryGate;
    private DeletedFriendClueSummary summary = new();
    private IReadOnlyList<DeletedFriendClueRow> rows = Array.Empty<DeletedFriendClueRow>();
    /// <summary>
    /// Holds the same row objects as rows, filtered. Per-row state such as IsSharedGroupExpanded
    /// therefore survives filter changes, but not a new Load.
    /// </summary>
    private IReadOnlyList<DeletedFriendClueRow> items = Array.Empty<DeletedFriendClueRow>();
    private DeletedFriendClueFilter filter = DeletedFriendClueFilter.All;
    private bool isPreviewRestricted;
    private string status = string.Empty;
    /// <summary>
    /// Holds 0 when idle and 1 while an export runs. ExportToAsync claims it with
    /// Interlocked.CompareExchange and CanExport reads it with Volatile.Read.
    /// </summary>
    private int exporting;

    public DeletedFriendsClueViewModel()
        : this(null)
    {
    }

    public DeletedFriendsClueViewModel(DeliveryGate? gate)
    {
        deliveryGate = gate;
        // Membership is read once here; later changes are seen only when
        // RefreshMembershipPresentation is called.
        isPreviewRestricted = gate is null || !gate.HasModuleMembership(ModuleAccess.DeletedFriends);
        RequestUnlockCommand = new RelayCommand(() => UnlockRequested?.Invoke(this, EventArgs.Empty), null);
        RequestRemoteSupportCommand = new RelayCommand(() => RemoteSupportRequested?.Invoke(this, EventArgs.Empty), null);
        CopyWeChatIdCommand = new AsyncRelayCommand(CopyWeChatIdAsync);
        InspectSharedGroupCommand = new AsyncRelayCommand(InspectSharedGroupAsync);
        OpenChatCommand = new AsyncRelayCommand(OpenChatAsync);
    }

    public event EventHandler? UnlockRequested;

    public event EventHandler? RemoteSupportRequested;

    public event EventHandler<DeletedFriendClueItem>? OpenChatRequested;

    public ICommand RequestUnlockCommand { get; }

    public ICommand RequestRemoteSupportCommand { get; }

    public ICommand CopyWeChatIdCommand { get; }

    public ICommand InspectSharedGroupCommand { get; }

    public ICommand OpenChatCommand { get; }

    public bool IsPreviewRestricted => isPreviewRestricted;

    public IReadOnlyList<DeletedFriendClueRow> Items => items;

    public int TotalCount => summary.TotalCount;

    public int SearchableWeChatIdCount => summary.SearchableWeChatIdCount;

    public int WithSharedGroupCount => summary.WithSharedGroupCount;

    public int WithHistoryCount => summary.WithHistoryCount;

    public bool IsEmpty => items.Count == 0;

    public bool CanExport => !IsPreviewRestricted && TotalCount > 0 && Volatile.Read(ref exporting) == 0;

    public string StatusText
    {
        get => status;
        private set => SetProperty(ref status, value);
    }

    public string HeaderTitle => IsPreviewRestricted ? "已删除好友预览" : "已删除好友线索";

    public string PreviewSummaryPillText => $"已发现 {TotalCount} 个线索";

    public string TotalSummaryText => $"{TotalCount} 个线索";

    public string UnlockBannerText =>
        $"本机已发现 {TotalCount} 个已删除好友的可核实线索，其中 {SearchableWeChatIdCount} 个含可搜索微信号，{WithSharedGroupCount} 个可从共同群聊重新发起申请。{PreviewRestrictedMessage}";

    public string FilterAllText => $"全部（{TotalCount}）";

    public string FilterSearchableText => $"可搜索微信号（{SearchableWeChatIdCount}）";

    public string FilterSharedGroupText => $"共同群聊可申请（{WithSharedGroupCount}）";

    public string FilterHistoryText => $"有聊天记录（{WithHistoryCount}）";

    /// <summary>
    /// Separates "nothing was found at all" from "the current filter hides every clue".
    /// </summary>
    public string EmptyStateText => summary.TotalCount == 0
        ? "未在当前账号的联系人资料与消息索引中发现可核实的已删除好友线索。"
        : "当前筛选条件下没有已删除好友线索。";

    public bool IsFilterAll
    {
        get => filter == DeletedFriendClueFilter.All;
        set
        {
            // A false assignment is ignored, so clearing one filter option never changes the
            // filter; only setting another option to true does. The same pattern holds for the
            // three properties below.
            if (value)
            {
                SetFilter(DeletedFriendClueFilter.All);
            }
        }
    }

    public bool IsFilterSearchable
    {
        get => filter == DeletedFriendClueFilter.SearchableWeChatId;
        set
        {
            if (value)
            {
                SetFilter(DeletedFriendClueFilter.SearchableWeChatId);
            }
        }
    }

    public bool IsFilterSharedGroup
    {
        get => filter == DeletedFriendClueFilter.SharedGroup;
        set
        {
            if (value)
            {
                SetFilter(DeletedFriendClueFilter.SharedGroup);
            }
        }
    }

    public bool IsFilterHistory
    {
        get => filter == DeletedFriendClueFilter.HasHistory;
        set
        {
            if (value)
            {
                SetFilter(DeletedFriendClueFilter.HasHistory);
            }
        }
    }

    public void Load(IEnumerable<DeletedFriendClueInput> inputs)
    {
        Load(DeletedFriendClueAnalyzer.Analyze(inputs));
    }

    public void Load(DeletedFriendClueSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        this.summary = summary;
        // Each new row takes the current restriction flag. Replacing every row also drops any
        // expanded shared-group state from the previous load.
        rows = summary.Items.Select(CreateRow).ToArray();
        // The rows must exist before filtering, because ApplyFilter picks from rows.
        ApplyFilter();
        NotifySummaryChanged();
        StatusText = summary.TotalCount == 0
            ? "未发现已删除好友的可核实线索。"
            : $"已从本机发现 {summary.TotalCount} 个已删除好友线索。";
        // Makes WPF query CanExecute again on bound commands, since export availability depends on
        // TotalCount.
        CommandManager.InvalidateRequerySuggested();
    }

    public void RefreshMembershipPresentation()
    {
        SetPreviewRestriction(deliveryGate is null || !deliveryGate.HasModuleMembership(ModuleAccess.DeletedFriends));
    }

    private void SetPreviewRestriction(bool restricted)
    {
        // Returning early when nothing changed avoids collapsing rows and raising notifications
        // for no reason.
        if (isPreviewRestricted == restricted)
        {
            return;
        }

        isPreviewRestricted = restricted;
        foreach (var row in rows)
        {
            row.IsPreviewRestricted = restricted;
            if (restricted)
            {
                // Restricted rows are collapsed so shared-group details are not left visible.
                row.IsSharedGroupExpanded = false;
            }
        }

        OnPropertyChanged(nameof(IsPreviewRestricted));
        OnPropertyChanged(nameof(HeaderTitle));
        OnPropertyChanged(nameof(CanExport));
        CommandManager.InvalidateRequerySuggested();
        if (!restricted)
        {
            StatusText = "当前会员已支持解锁已删除好友导出。";
        }
    }

    /// <summary>File name the save dialog proposes, stamped with the time of the request.</summary>
    public string SuggestedExportFileName => $"已删除好友线索_{DateTime.Now:yyyyMMdd_HHmmss}";

    public async Task<bool> ExportToAsync(string path, bool asHtml, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            StatusText = "导出路径无效。";
            return false;
        }

        // A local copy, so a Load during the awaits below cannot change which summary is exported.
        var summary = this.summary;
        if (summary.TotalCount == 0)
        {
            StatusText = EmptyStateText;
            return false;
        }

        // Membership is re-read just before exporting rather than trusting the flag set at
        // construction.
        RefreshMembershipPresentation();
        if (deliveryGate is null || IsPreviewRestricted)
        {
            StatusText = PreviewRestrictedMessage;
            return false;
        }

        // If another export already holds the flag, this returns false without touching status. It
        // returns before the try, so the finally below does not reset the other export's flag.
        if (Interlocked.CompareExchange(ref exporting, 1, 0) != 0)
        {
            return false;
        }

        DeliveryLease? exportLease = null;
        try
        {
            // CanExport now reads false because the flag is 1.
            OnPropertyChanged(nameof(CanExport));
            cancellationToken.ThrowIfCancellationRequested();
            // GetFullPath throws ArgumentException on a malformed path; the catch below turns that
            // into a status message.
            var destinationPath = Path.GetFullPath(path);
            exportLease = await deliveryGate.BeginLeaseAsync(DeliveryChannel.Export, ModuleAccess.DeletedFriends);
            if (!exportLease.Allowed)
            {
                StatusText = exportLease.DenyMessage;
                return false;
            }

            // GetDirectoryName returns null for a root path, so the full path itself is used as
            // the directory.
            var directory = Path.GetDirectoryName(destinationPath) ?? destinationPath;
            // The temporary file sits beside the destination, so the final step is a move within
            // one directory. The Guid makes the name unique.
            var tempPath = Path.Combine(directory, $".wechat-deleted-friends-{Guid.NewGuid():N}.tmp");
            var tempFileOwned = false;
            try
            {
                await Task.Run(async () =>
                {
                    // A restricted view has returned above, so the export is the unrestricted one.
                    var content = asHtml
                        ? DeletedFriendClueAnalyzer.ExportHtml(summary, isPreviewRestricted: false)
                        : DeletedFriendClueAnalyzer.ExportCsv(summary, isPreviewRestricted: false);
                    cancellationToken.ThrowIfCancellationRequested();
                    // CreateNew fails if the name already exists. tempFileOwned becomes true only
                    // after creation succeeds, so the cleanup never deletes a file this call did
                    // not create.
                    await using var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
                    tempFileOwned = true;
                    // A UTF8Encoding built with false writes no byte-order mark.
                    await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    await writer.WriteAsync(content.AsMemory(), cancellationToken);
                }, cancellationToken);

                // Membership is checked a second time after writing but before the file appears
                // under its real name. If membership was lost, the finally deletes the temporary
                // file and the lease is aborted.
                RefreshMembershipPresentation();
                if (IsPreviewRestricted)
                {
                    StatusText = PreviewRestrictedMessage;
                    return false;
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Passing true overwrites an existing file at the destination.
                File.Move(tempPath, destinationPath, true);
                tempFileOwned = false;
            }
            finally
            {
                if (tempFileOwned)
                {
                    File.Delete(tempPath);
                }
            }

            // The lease is completed only after the file is in place. A failed completion appends
            // its message to the success text but still returns true, because the file was
            // written.
            var completion = await exportLease.CompleteAsync();
            StatusText = "已成功导出已删除好友线索 " + (asHtml ? "HTML" : "CSV") + "：" + Path.GetFileName(destinationPath);
            if (!completion.Success)
            {
                StatusText = StatusText + "；交付确认未完成: " + completion.Message;
            }

            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            StatusText = "已取消作废的已删除好友导出操作。";
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            StatusText = "导出失败: " + ex.Message;
            return false;
        }
        finally
        {
            // Any early return or exception that leaves the lease Active (reserved, not settled) aborts it here, so a
            // reservation is never left open.
            if (exportLease is { Allowed: true, State: DeliveryLeaseState.Active })
            {
                await exportLease.AbortAsync();
            }
            // The flag is cleared on every path that entered the try, and the notification that
            // follows lets CanExport become true again.
            Volatile.Write(ref exporting, 0);
            OnPropertyChanged(nameof(CanExport));
        }
    }

    private Task CopyWeChatIdAsync(object? parameter)
    {
        if (parameter is not DeletedFriendClueRow row)
        {
            return Task.CompletedTask;
        }

        if (IsPreviewRestricted)
        {
            StatusText = PreviewRestrictedMessage;
            return Task.CompletedTask;
        }

        try
        {
            // Clipboard.SetText can throw when the clipboard is busy, so the catch below turns any
            // exception into a retry message.
            Clipboard.SetText(row.PreferredWeChatId);
            StatusText = "已复制" + row.DisplayName + "的微信号，可在添加朋友中手动验证。";
        }
        catch (Exception)
        {
            StatusText = "复制失败，请刷新剪贴板权限后重试。";
        }

        return Task.CompletedTask;
    }

    private Task InspectSharedGroupAsync(object? parameter)
    {
        // In preview mode, or when the parameter is not a row, the command does nothing and leaves
        // status unchanged.
        if (IsPreviewRestricted || parameter is not DeletedFriendClueRow row)
        {
            return Task.CompletedTask;
        }

        row.IsSharedGroupExpanded = !row.IsSharedGroupExpanded;
        // Example: a row with a shared group that was collapsed becomes expanded and the status
        // shows its group detail. A second call collapses it again. A row without a shared group
        // still toggles, but the status says it has none.
        StatusText = row.HasSharedGroup
            ? row.IsSharedGroupExpanded
                ? "已查看共同群聊来源：" + row.SharedGroupDetailText
                : "已收起 " + row.DisplayName + " 的共同群聊来源"
            : "共同群聊来源界面已选中：" + row.DisplayName + "（暂无共同群聊）";

        return Task.CompletedTask;
    }

    private Task OpenChatAsync(object? parameter)
    {
        // Handlers receive the analyzer's item, not the row wrapper.
        if (!IsPreviewRestricted && parameter is DeletedFriendClueRow row)
        {
            OpenChatRequested?.Invoke(this, row.Item);
        }

        return Task.CompletedTask;
    }

    private void SetFilter(DeletedFriendClueFilter value)
    {
        if (filter == value)
        {
            return;
        }

        filter = value;
        OnPropertyChanged(nameof(IsFilterAll));
        OnPropertyChanged(nameof(IsFilterSearchable));
        OnPropertyChanged(nameof(IsFilterSharedGroup));
        OnPropertyChanged(nameof(IsFilterHistory));
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Matching relies on DeletedFriendClueItem equality. Rows keep their load order whatever
        // order Filter returns.
        var visibleItems = DeletedFriendClueAnalyzer.Filter(summary, filter).ToHashSet();
        items = rows.Where(row => visibleItems.Contains(row.Item)).ToArray();
        OnPropertyChanged(nameof(Items));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyStateText));
    }

    private void NotifySummaryChanged()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(SearchableWeChatIdCount));
        OnPropertyChanged(nameof(WithSharedGroupCount));
        OnPropertyChanged(nameof(WithHistoryCount));
        OnPropertyChanged(nameof(CanExport));
        OnPropertyChanged(nameof(HeaderTitle));
        OnPropertyChanged(nameof(TotalSummaryText));
        OnPropertyChanged(nameof(UnlockBannerText));
        OnPropertyChanged(nameof(FilterAllText));
        OnPropertyChanged(nameof(FilterSearchableText));
        OnPropertyChanged(nameof(FilterSharedGroupText));
        OnPropertyChanged(nameof(FilterHistoryText));
        OnPropertyChanged(nameof(PreviewSummaryPillText));
    }

    private DeletedFriendClueRow CreateRow(DeletedFriendClueItem item)
    {
        // New rows take the restriction flag current at load time; SetPreviewRestriction updates
        // them later.
        return new DeletedFriendClueRow(item, IsPreviewRestricted);
    }
}
