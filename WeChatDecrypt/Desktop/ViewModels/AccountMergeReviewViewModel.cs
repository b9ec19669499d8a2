/*
 * Builds a review screen over merge sources copied from an inventory at construction, then runs
 * either detection or the user's resolution of one pending pair through the workflow, one
 * operation at a time. Both paths go through ExecuteAsync, which owns a per-run cancellation
 * source, rebuilds PendingPairs and Groups from each workflow result and sets Status. Resolution
 * is allowed only after a successful result that did not require registry review, and only for a
 * row instance still present in PendingPairs whose two source ids are indexed. Dispose marks the
 * instance and cancels any run, and any result that arrives afterwards is dropped.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// Coordinates fresh, user-driven mmsrccode merge evidence without performing any
/// filesystem, database, registry or network work during construction.
/// </summary>
public sealed class AccountMergeReviewViewModel : ViewModelBase, IDisposable
{
    private readonly AccountMergeWorkflow _workflow;
    private readonly MergeWorkflowSource[] _sources;
    /// <summary>
    /// Maps SourceId to its review source with ordinal comparison; ToDictionary throws on duplicate
    /// SourceIds, so the inventory's ids must be unique.
    /// </summary>
    private readonly Dictionary<string, MergeReviewSource> _sourceIndex;
    /// <summary>
    /// Non-null only while ExecuteAsync runs, which lets Cancel reach the current operation.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private bool _isBusy;
    private bool _disposed;
    /// <summary>
    /// Set by each successful result that does not require registry review and cleared by any
    /// non-cancellation failure; CanResolve depends on it.
    /// </summary>
    private bool _hasFreshDetection;
    private bool _requiresRegistryReview;
    private string _status = string.Empty;

    public AccountMergeReviewViewModel(
        MergeReviewInventory inventory,
        AccountMergeWorkflow workflow)
    {
        _workflow = workflow;
        // ToArray copies the inventory lists, so the counts shown here do not follow later changes
        // to the inventory.
        Sources = Array.AsReadOnly(inventory.Sources.ToArray());
        Exclusions = Array.AsReadOnly(inventory.Exclusions.ToArray());
        _sources = Sources.Select(static source => source.Source).ToArray();
        _sourceIndex = Sources.ToDictionary(
            static source => source.Source.SourceId,
            StringComparer.Ordinal);

        // DetectAsync checks CanDetect again, so a stale command state only yields a completed
        // task.
        DetectCommand = new AsyncRelayCommand(
            _ => DetectAsync(),
            _ => CanDetect);
        CancelCommand = new RelayCommand(
            Cancel,
            () => IsBusy);
        LinkCommand = CreateResolutionCommand(MergeUserChoice.Link);
        SeparateCommand = CreateResolutionCommand(MergeUserChoice.Separate);
        LaterCommand = CreateResolutionCommand(MergeUserChoice.Later);

        // _sources never changes, so with no sources CanDetect stays false for the object's whole
        // lifetime.
        if (_sources.Length == 0)
        {
            _status = "尚未选择可供比对的账户目录";
        }
    }

    public IReadOnlyList<MergeReviewSource> Sources { get; }
    public IReadOnlyList<MergeExcludedSource> Exclusions { get; }
    public ObservableCollection<MergePendingReviewItem> PendingPairs { get; } = [];
    public ObservableCollection<MergeGroupReviewItem> Groups { get; } = [];

    public ICommand DetectCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand LinkCommand { get; }
    public ICommand SeparateCommand { get; }
    public ICommand LaterCommand { get; }

    public bool IsBusy => _isBusy;
    public bool CanDetect => !_isBusy && !_disposed && _sources.Length != 0;
    public bool CanResolve =>
        _hasFreshDetection &&
        !_isBusy &&
        !_disposed &&
        !_requiresRegistryReview;
    public bool RequiresRegistryReview => _requiresRegistryReview;

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string SourceSummary =>
        $"已选用 {Sources.Count} 个候选目录；已跳过 {Exclusions.Count} 个目录";

    public string PendingTitle => $"待确认伙伴对（{PendingPairs.Count}）";
    public string GroupsTitle => $"稳定账户组（{Groups.Count}）";

    /// <summary>
    /// The command parameter is the row; any other parameter disables the command and does nothing
    /// if executed.
    /// </summary>
    private ICommand CreateResolutionCommand(MergeUserChoice choice) =>
        new AsyncRelayCommand(
            parameter => (parameter as MergePendingReviewItem) is { } item
                ? ResolveAsync(item, choice)
                : Task.CompletedTask,
            parameter => parameter is MergePendingReviewItem item && CanResolveRow(item));

    public Task DetectAsync() => CanDetect
        ? ExecuteAsync(
            cancellationToken => _workflow.DetectAsync(_sources, cancellationToken),
            "正在比对已选用的目录……")
        : Task.CompletedTask;

    public Task ResolveAsync(MergePendingReviewItem row, MergeUserChoice choice)
    {
        if (!CanResolveRow(row))
        {
            return Task.CompletedTask;
        }

        return ExecuteAsync(
            cancellationToken => _workflow.ResolvePendingAsync(
                _sources,
                row.Pair,
                choice,
                cancellationToken),
            "正在保存您的选择……");
    }

    /// <summary>
    /// Reference equality accepts only the exact row instance currently shown, so rows from an
    /// earlier result are rejected once PendingPairs is rebuilt, and rows with an unindexed side
    /// cannot be resolved.
    /// </summary>
    private bool CanResolveRow(MergePendingReviewItem row) =>
        CanResolve &&
        PendingPairs.Any(item => ReferenceEquals(item, row)) &&
        _sourceIndex.ContainsKey(row.Pair.PairA) &&
        _sourceIndex.ContainsKey(row.Pair.PairB);

    private async Task ExecuteAsync(
        Func<CancellationToken, Task<MergeWorkflowResult>> operation,
        string statusMessage)
    {
        // A call made during a run or after disposal returns without starting anything.
        if (_isBusy || _disposed)
        {
            return;
        }

        _isBusy = true;
        _cancellation = new CancellationTokenSource();
        Status = statusMessage;
        // Raised before the await so bound buttons disable while the operation runs.
        RaiseCommandStates();
        try
        {
            // Resuming on the captured context keeps updates to the bound collections and
            // properties on the UI thread.
            var result = await operation(_cancellation.Token).ConfigureAwait(true);
            // A Dispose during the await drops the result without touching any state.
            if (_disposed)
            {
                return;
            }

            _requiresRegistryReview = result.RequiresRegistryReview;
            // A result that requires registry review leaves nothing resolvable until another
            // successful run.
            _hasFreshDetection = !_requiresRegistryReview;
            PendingPairs.Clear();
            Groups.Clear();
            foreach (var pending in result.VisiblePendingPairs)
            {
                // Unknown ids leave null here; the row is still shown, with a fallback label and a
                // blocker asking for a new comparison.
                _sourceIndex.TryGetValue(pending.PairA, out var left);
                _sourceIndex.TryGetValue(pending.PairB, out var right);
                var leftLabel = SourceLabel(left);
                var rightLabel = SourceLabel(right);
                // The score gets at most two decimals in the current culture, e.g. 0.8567 shows as
                // 0.86 and 1 shows as 1.
                var strength = $"F1 {pending.Score.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)}（F2 {pending.QueuedAtTicks}）";
                var evidence = $"重叠联系人：{pending.PeerCountA} / {pending.PeerCountB}";
                var blocker = pending.BlockedBy.Contains("competing_partner_context")
                    ? "该伙伴已有其他待确认候选，必须明确选择"
                    : "需要您明确选择";
                if (left is null || right is null)
                {
                    blocker = "候选目录状态已变化；请重新比对并重新打开审核窗口";
                }
                PendingPairs.Add(new MergePendingReviewItem(
                    pending,
                    $"{leftLabel}  ↔  {rightLabel}",
                    $"{strength}；{evidence}",
                    blocker) { LeftSource = left, RightSource = right });
            }

            // Only logical accounts with two or more members are listed as groups.
            foreach (var group in result.Snapshot.LogicalAccounts.Where(static item => item.Members.Count > 1))
            {
                Groups.Add(new MergeGroupReviewItem(
                    $"{group.Members.Count} 个目录",
                    string.Join(" · ", group.Members.Select(member => SourceLabel(_sourceIndex.GetValueOrDefault(member.SourceId))))));
            }

            Status = RequiresRegistryReview
                ? "请先检视敏感目录 ACL；安全模式不会转账或合并目录。"
                : $"比对完成：{PendingPairs.Count} 对需要确认，{Groups.Count} 个组。";

            // The blocked-join count is appended to either status message.
            if (result.Proposal.BlockedJoins.Count > 0)
            {
                Status += $" 阻断 {result.Proposal.BlockedJoins.Count} 个冲突连接。";
            }

            // These titles are computed from collection counts and get no other change
            // notification.
            OnPropertyChanged(nameof(PendingTitle));
            OnPropertyChanged(nameof(GroupsTitle));
        }
        catch (OperationCanceledException)
        {
            if (!_disposed)
            {
                Status = "已取消；管理器没有做任何未经确认的更改。";
            }
        }
        catch (Exception error)
        {
            // The previous rows remain visible but cannot be resolved until a later success.
            _hasFreshDetection = false;
            if (!_disposed)
            {
                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // their arm must come before the IOException arm.
                var explanation = error switch
                {
                    TimeoutException => "比对超时；请重新选择目录后重试。",
                    FileNotFoundException or DirectoryNotFoundException =>
                        "账户目录已不可用；请重新选择。",
                    Microsoft.Data.Sqlite.SqliteException =>
                        "选中的目录不是可读的账户数据库；请重新选择。",
                    IOException or UnauthorizedAccessException =>
                        "无法读取选中的目录；请检查 Windows 文件权限。",
                    InvalidOperationException or ArgumentException =>
                        "选中的目录已变化或不能用于此操作；请重新比对。",
                    _ => $"比对未完成：{error.GetType().Name}"
                };
                Status = explanation;
            }
        }
        finally
        {
            // Also runs on the disposed early return, so _isBusy is reset on every exit path.
            _cancellation?.Dispose();
            _cancellation = null;
            _isBusy = false;
            if (!_disposed)
            {
                RaiseCommandStates();
            }
        }
    }

    private static string SourceLabel(MergeReviewSource? source) =>
        source?.Label ?? "未识别目录";

    private void RaiseCommandStates()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanDetect));
        OnPropertyChanged(nameof(CanResolve));
        OnPropertyChanged(nameof(RequiresRegistryReview));
        // Makes WPF re-query CanExecute for commands subscribed to RequerySuggested, such as
        // AsyncRelayCommand.
        CommandManager.InvalidateRequerySuggested();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before cancelling so the running ExecuteAsync sees it when its await ends.
        _disposed = true;
        Cancel();
    }

    public void Cancel()
    {
        try
        {
            // An ObjectDisposedException from an already disposed source is ignored, so Cancel
            // never throws here.
            _cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
