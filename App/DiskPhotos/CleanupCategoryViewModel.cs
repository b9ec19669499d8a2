/*
 * Wraps cleanup-category reports and app-data footprint records for display and selection in a
 * disk maintenance view. Each view model holds its record read-only and derives display text from
 * it on each read. Byte sizes are formatted by MaintenanceViewModel.FormatBytes. A category view
 * model reports selection changes through a callback its owner supplies, while a footprint view
 * model only raises its own property change.
 */
using System;
using System.Globalization;
using WeChatDecrypt.Desktop.ViewModels;

namespace App.DiskPhotos;

/// <summary>
/// Selection starts on only for the Safe tier, so a bulk clean covers the low-risk categories
/// unless the user opts in to others.
/// </summary>
internal sealed class CleanupCategoryViewModel : ViewModelBase
{
    private bool _isSelected;
    private readonly global::WeChatDecrypt.Recovery.Core.SystemToolbox.CleanupCategoryReport _model;
    private readonly Action _notifySelectionChanged;

    public CleanupCategoryViewModel(global::WeChatDecrypt.Recovery.Core.SystemToolbox.CleanupCategoryReport model, Action notifySelectionChanged)
    {
        _model = model;
        // The callback is kept so the owner can recompute totals whenever this item's selection
        // flips.
        _notifySelectionChanged = notifySelectionChanged;
        // Setting the field directly skips SetProperty, so building the item neither raises a
        // change nor calls the owner's callback.
        _isSelected = model.Tier == global::WeChatDecrypt.Recovery.Core.SystemToolbox.CleanupRiskTier.Safe;
    }

    public global::WeChatDecrypt.Recovery.Core.SystemToolbox.CleanupCategoryReport Report => _model;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The callback fires only when SetProperty reports an actual change, so setting the
            // same value again does not notify the owner.
            if (SetProperty(ref _isSelected, value, nameof(IsSelected)))
            {
                _notifySelectionChanged();
            }
        }
    }

    public string Title => _model.Title;

    public string Description => _model.Description;

    public string ReclaimableText => MaintenanceViewModel.FormatBytes(_model.ReclaimableBytes);

    /// <summary>
    /// "N0" with the invariant culture groups thousands with commas and drops decimals, so 12345
    /// items shows as "12,345项".
    /// </summary>
    public string ItemCountText => _model.ItemCount.ToString("N0", CultureInfo.InvariantCulture) + "项";

    public bool RequiresAdmin => _model.RequiresAdmin;

    public bool IsSafeTier => _model.Tier == global::WeChatDecrypt.Recovery.Core.SystemToolbox.CleanupRiskTier.Safe;

    /// <summary>
    /// Tier values outside the three listed ones fall through to the "unknown" label instead of
    /// throwing.
    /// </summary>
    public string RiskLabel => _model.Tier switch
    {
        global::WeChatDecrypt.Recovery.Core.SystemToolbox.CleanupRiskTier.Safe => "安全",
        global::WeChatDecrypt.Recovery.Core.SystemToolbox.CleanupRiskTier.Attention => "注意",
        global::WeChatDecrypt.Recovery.Core.SystemToolbox.CleanupRiskTier.HighRisk => "高风险",
        _ => "未知"
    };

    public string ActionHint => IsSafeTier
        ? "可一键清理，风险最低"
        : "需逐项确认，建议先备份";
}

/// <summary>
/// Unlike the category item, this one takes no callback, so its selection changes reach only
/// bindings on this object.
/// </summary>
internal sealed class AppDataFootprintViewModel : ViewModelBase
{
    private bool _isSelected;
    private readonly global::WeChatDecrypt.Recovery.Core.SystemToolbox.AppDataFootprint _footprint;

    public AppDataFootprintViewModel(global::WeChatDecrypt.Recovery.Core.SystemToolbox.AppDataFootprint footprint)
    {
        _footprint = footprint;
    }

    public global::WeChatDecrypt.Recovery.Core.SystemToolbox.AppDataFootprint Footprint => _footprint;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value, nameof(IsSelected));
    }

    public string DisplayName => _footprint.DisplayName;

    public string SourcePath => _footprint.SourcePath;

    public long TotalBytes => _footprint.TotalBytes;

    public string TotalSizeText => MaintenanceViewModel.FormatBytes(_footprint.TotalBytes);

    public string CacheBreakdownText => $"聊天记录 {MaintenanceViewModel.FormatBytes(_footprint.CoreChatBytes)} · 缓存 {MaintenanceViewModel.FormatBytes(_footprint.CacheBytes)} · 收到的文件 {MaintenanceViewModel.FormatBytes(_footprint.ReceivedFilesBytes)}";

    public string FileCountText => _footprint.FileCount.ToString("N0", CultureInfo.InvariantCulture) + "个文件";

    public bool IsProcessRunning => _footprint.IsProcessRunning;

    public string StatusText => _footprint.IsProcessRunning ? "运行中" : "未运行";
}
